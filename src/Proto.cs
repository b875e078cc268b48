/*
 * Each public method returns the finished bytes of one command for MyUdp.send. All of them except
 * dev_save use the six-byte short frame with two parameter bytes, while dev_save sends the
 * caller's data as the body under the long header.
 */
using constval;

namespace test
{
    /// <summary>
    /// Builds the command frames: header, unit address 00, command, body, and last a byte that
    /// makes the XOR of all bytes after the header zero.
    /// </summary>
    public static class Proto
    {
        internal static byte[] frame(byte head, byte cmd, byte[] body)
        {
            // Four bytes surround the body: header, address left at 0, command and checksum.
            byte[] f = new byte[body.Length + 4];
            f[0] = head;
            f[2] = cmd;
            body.CopyTo(f, 3);
            // The last byte starts at zero, so XOR-ing bytes 1 to n-2 into it leaves their XOR
            // there; check() thus becomes 55 00 B0 00 00 B0.
            for (int i = 1; i < f.Length - 1; i++)
                f[f.Length - 1] ^= f[i];
            return f;
        }

        private static byte[] cmd(byte cmd, byte p1, byte p2)
        {
            return frame(ConstVal.HEAD_SHORT, cmd, new byte[] { p1, p2 });
        }

        public static byte[] check() { return cmd(ConstVal.CMD_CHECK, 0, 0); }
        public static byte[] dev_check() { return cmd(ConstVal.CMD_DELAY, 0, 0); }
        public static byte[] dev_save(byte[] data) { return frame(ConstVal.HEAD_LONG, ConstVal.CMD_DELAY, data); }
        public static byte[] tmr_on() { return cmd(ConstVal.CMD_TMR, 1, 0); }
        public static byte[] tmr_off() { return cmd(ConstVal.CMD_TMR, 0, 0); }
        public static byte[] open() { return cmd(ConstVal.CMD_SEQ, 1, 0); }
        public static byte[] close() { return cmd(ConstVal.CMD_SEQ, 0, 0); }
        public static byte[] open_all() { return cmd(ConstVal.CMD_ALL, 1, 0); }
        public static byte[] close_all() { return cmd(ConstVal.CMD_ALL, 0, 0); }
        /// <summary>
        /// ch goes out unchanged as the first parameter and the on or off flag as the second.
        /// </summary>
        public static byte[] open_ch(byte ch) { return cmd(ConstVal.CMD_CH, ch, 1); }
        public static byte[] close_ch(byte ch) { return cmd(ConstVal.CMD_CH, ch, 0); }
        public static byte[] mask(byte ch) { return cmd(ConstVal.CMD_MASK, ch, 1); }
        public static byte[] unmask(byte ch) { return cmd(ConstVal.CMD_MASK, ch, 0); }
        public static byte[] jl(byte pos) { return cmd(ConstVal.CMD_JL, pos, 1); }
        public static byte[] not_jl(byte pos) { return cmd(ConstVal.CMD_JL, pos, 0); }
        public static byte[] jl_sw() { return cmd(ConstVal.CMD_JL_SW, 0, 0); }
    }
}
