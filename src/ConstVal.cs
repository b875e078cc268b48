namespace constval
{
    /// <summary>
    /// Protocol constants of the UDP link to the network power sequencers.
    /// </summary>
    public static class ConstVal
    {
        // The units listen on DEV_PORT; the program binds HOST_PORT on every local address.
        public const int DEV_PORT = 6000;
        public const int HOST_PORT = 6001;

        // Frame headers: 0x55 short command, 0x56 long command and delay reply, 0x57 status
        // reply, 0x54 acknowledge.
        public const byte HEAD_SHORT = 0x55;
        public const byte HEAD_LONG = 0x56;
        public const byte HEAD_STATUS = 0x57;
        public const byte HEAD_ACK = 0x54;

        public const byte CMD_CHECK = 0xB0;
        public const byte CMD_SEQ = 0xA1;
        public const byte CMD_ALL = 0xA2;
        public const byte CMD_CH = 0xA3;
        public const byte CMD_MASK = 0xA4;
        public const byte CMD_JL = 0xA5;
        public const byte CMD_TMR = 0xA6;
        public const byte CMD_DELAY = 0xA7;
        public const byte CMD_JL_SW = 0xA8;
    }
}
