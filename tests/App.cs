using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;
using NUnit.Framework;

namespace test.Tests
{
    /// <summary>
    /// Starts the program once for the whole run, as Program.Main does, on a UI thread of its own,
    /// and lets the tests act on its form as a user would.
    /// </summary>
    [SetUpFixture]
    public class App
    {
        public static Form1 Form;
        static Thread ui;
        const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

        [OneTimeSetUp]
        public void Start()
        {
            ui = new Thread(() => typeof(Form1).Assembly.GetType("test.Program").GetMethod("Main", Any).Invoke(null, null));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Wait(() => (Form = Forms().OfType<Form1>().FirstOrDefault()) != null && Form.IsHandleCreated);
            Until(() => Get<object>("devControl") != null);
        }

        [OneTimeTearDown]
        public void Stop()
        {
            Later(() => Form.Close());
            Answer(DialogResult.OK);
            ui.Join(10000);
        }

        public static T Ui<T>(Func<T> f) { return (T)Form.Invoke(f); }
        public static void Ui(Action a) { Form.Invoke(a); }
        public static void Later(Action a) { Form.BeginInvoke(a); }

        public static T Get<T>(string name) { return (T)typeof(Form1).GetField(name, Any).GetValue(Form); }
        public static DevControl[] Units { get { return Get<DevControl[]>("devControl"); } }
        public static PeriodControls Timers { get { return Get<PeriodControls>("periodControls"); } }
        public static List<T> List<T>(string name) { return Get<List<T>>(name); }

        public static object Call(string method, params object[] args)
        {
            return Ui(() => typeof(Form1).GetMethod(method, Any).Invoke(Form, args));
        }

        public static void Click(string button) { Click(Get<Control>(button)); }

        /// <summary>
        /// A user's click: OnClick, so a check box toggles before its Click handlers run.
        /// </summary>
        public static void Click(Control c)
        {
            Ui(() => typeof(Control).GetMethod("OnClick", Any).Invoke(c, new object[] { EventArgs.Empty }));
        }

        public static void Page(int i) { Ui(() => Get<TabControl>("tc").SelectedIndex = i); }

        public static object Setting(string name)
        {
            var settings = (System.Configuration.ApplicationSettingsBase)typeof(Form1).Assembly
                .GetType("test.Properties.Settings").GetProperty("Default").GetValue(null);
            settings.Reload();
            return settings[name];
        }

        /// <summary>
        /// Waits for the condition, read on the UI thread.
        /// </summary>
        public static void Until(Func<bool> cond, int ms = 15000, [CallerLineNumber] int line = 0)
        {
            Wait(() => Ui(cond), ms, line);
        }

        static void Wait(Func<bool> cond, int ms = 15000, [CallerLineNumber] int line = 0)
        {
            var sw = Stopwatch.StartNew();
            while (!cond())
            {
                if (sw.ElapsedMilliseconds > ms)
                    Assert.Fail("timed out waiting at line " + line);
                Thread.Sleep(50);
            }
        }

        static Form[] Forms()
        {
            try { return Application.OpenForms.Cast<Form>().ToArray(); }
            catch (InvalidOperationException) { return new Form[0]; }
        }

        /// <summary>
        /// Waits for a dialog other than a main form, closes it with the given answer and
        /// returns the message it showed.
        /// </summary>
        public static string Answer(DialogResult r, Action<Form> fill = null)
        {
            Form d = null;
            Wait(() => (d = Forms().FirstOrDefault(f => !(f is Form1) && f.Visible)) != null);
            string text = (string)d.GetType().GetField("msgbox_text", Any)?.GetValue(d);
            d.Invoke(new Action(() =>
            {
                if (fill != null) fill(d);
                d.DialogResult = r;
            }));
            Wait(() => !Forms().Contains(d));
            return text;
        }

        /// <summary>
        /// Answers a file dialog with the given file name.
        /// </summary>
        public static void ChooseFile(string path)
        {
            Answer(DialogResult.OK, d =>
            {
                var all = new List<Control>();
                var todo = new Stack<Control>(d.Controls.Cast<Control>());
                while (todo.Count > 0) { var c = todo.Pop(); all.Add(c); foreach (Control k in c.Controls) todo.Push(k); }
                all.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
                all.OfType<Button>().First(b => b.Text.Contains("Open") || b.Text.Contains("Save")).PerformClick();
            });
        }

        public static void Sql(string sql, params object[] args)
        {
            Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        public static long Count(string sql, params object[] args)
        {
            return Convert.ToInt64(Run(sql, args, cmd => cmd.ExecuteScalar()));
        }

        static T Run<T>(string sql, object[] args, Func<SQLiteCommand, T> f)
        {
            using (var c = new SQLiteConnection("Data Source=devlist.db;Version=3;"))
            {
                c.Open();
                using (var cmd = new SQLiteCommand(sql, c))
                {
                    for (int i = 0; i < args.Length; i++)
                        cmd.Parameters.AddWithValue("@" + i, args[i]);
                    return f(cmd);
                }
            }
        }

        /// <summary>
        /// Lists exactly these units (named after their addresses, no timers) and rebuilds the
        /// list and the real-time page from the table, as a start of the program would.
        /// </summary>
        public static void Devices(params string[] ips)
        {
            Sql("delete from devlist");
            Sql("delete from devperiod");
            foreach (string ip in ips)
                Sql("insert into devlist (name, devip) values (@0, @0)", ip);
            Call("devlist_fill");
        }
    }

    /// <summary>
    /// The device stand-in, run for the given addresses, with the lines it prints.
    /// </summary>
    public class Stub : IDisposable
    {
        Process p;
        List<string> lines = new List<string>();

        public Stub(params string[] ips)
        {
            p = Process.Start(new ProcessStartInfo("mono", "DeviceStub.exe " + string.Join(" ", ips))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = TestContext.CurrentContext.TestDirectory
            });
            p.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
            p.BeginOutputReadLine();
            var sw = Stopwatch.StartNew();
            while (Lines().Length == 0 && sw.ElapsedMilliseconds < 10000)
                Thread.Sleep(20);
        }

        public string[] Lines()
        {
            lock (lines) return lines.ToArray();
        }

        /// <summary>
        /// The lines of one unit.
        /// </summary>
        public string[] Of(string ip)
        {
            return Lines().Where(l => l.StartsWith(ip + " ")).ToArray();
        }

        /// <summary>
        /// The unit's state after the last command it took.
        /// </summary>
        public string State(string ip)
        {
            return Of(ip).LastOrDefault() ?? "";
        }

        public void Dispose()
        {
            p.Kill();
            p.WaitForExit();
        }
    }
}
