// Stand-in for the IPAddressControlLib IP address box, which no package registry serves: a
// UserControl of four number fields with dots between them.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace IPAddressControlLib
{
    public class IPAddressControl : UserControl
    {
        private TextBox[] fields = new TextBox[4];
        private Label[] dots = new Label[3];

        public IPAddressControl()
        {
            BackColor = SystemColors.Window;
            BorderStyle = BorderStyle.Fixed3D;
            for (int i = 0; i < 4; i++)
            {
                fields[i] = new TextBox();
                fields[i].BorderStyle = BorderStyle.None;
                // Here a field takes any three characters; the library's control accepts only
                // digits and keeps each field within 0 to 255.
                fields[i].MaxLength = 3;
                fields[i].TextAlign = HorizontalAlignment.Center;
                fields[i].TextChanged += delegate { OnTextChanged(EventArgs.Empty); };
                Controls.Add(fields[i]);
                if (i < 3)
                {
                    dots[i] = new Label();
                    dots[i].Text = ".";
                    Controls.Add(dots[i]);
                }
            }
            Size = new Size(84, 20);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            int w = ClientSize.Width / 4;
            for (int i = 0; i < 4; i++)
            {
                fields[i].SetBounds(w * i, 1, w - 4, ClientSize.Height - 2);
                if (i < 3)
                    dots[i].SetBounds(w * i + w - 4, 1, 4, ClientSize.Height - 2);
            }
        }

        /// <summary>
        /// The four fields joined by dots; "..." when all four are empty.
        /// </summary>
        public override string Text
        {
            get { return String.Join(".", Array.ConvertAll(fields, f => f.Text)); }
            set
            {
                string[] parts = (value ?? "").Split('.');
                for (int i = 0; i < 4; i++)
                    fields[i].Text = i < parts.Length ? parts[i] : "";
            }
        }
    }
}
