namespace test
{
    /// <summary>
    /// State of the receive parser in RcvDeal, kept across datagrams.
    /// </summary>
    public static class PK
    {
        public static int state;
        public static int len;
        public static int index;
        public static byte xr;
        public static byte[] buf = new byte[25];
    }
}
