using System.Windows.Forms;

namespace test
{
    /// <summary>
    /// The eight timers of one unit as stored in devperiod.
    /// </summary>
    public class Period
    {
        public int[] tstate = new int[8];
        public long[] ton = new long[8];
        public long[] toff = new long[8];
    }

    /// <summary>
    /// The timer controls of the device management page, filled by fill_periodControl.
    /// </summary>
    public class PeriodControls
    {
        public CheckBox[] chk_ton = new CheckBox[8];
        public CheckBox[] chk_toff = new CheckBox[8];
        public DateTimePicker[] tonDate = new DateTimePicker[8];
        public DateTimePicker[] tonTime = new DateTimePicker[8];
        public DateTimePicker[] toffDate = new DateTimePicker[8];
        public DateTimePicker[] toffTime = new DateTimePicker[8];
        public CheckBox[,] chk_week = new CheckBox[4, 7];
    }
}
