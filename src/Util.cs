using System;
using System.IO;

namespace test
{
    public static class Util
    {
        private static readonly object log_lock = new object();

        /// <summary>
        /// Appends a time-stamped line to log.txt beside the program.
        /// </summary>
        public static void xlog(string s)
        {
            lock (log_lock)
            {
                File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log.txt"),
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + s + Environment.NewLine);
            }
        }

        private static readonly DateTime epoch = new DateTime(1970, 1, 1);

        /// <summary>
        /// Seconds from 1970-01-01 on the same clock as dt, so UnixTime2DateTime gives dt back.
        /// </summary>
        public static long DateTime2UnixTime(DateTime dt)
        {
            return (long)(dt - epoch).TotalSeconds;
        }

        public static DateTime UnixTime2DateTime(string s)
        {
            return epoch.AddSeconds(long.Parse(s));
        }

        public static string ByteArrayToHexString(byte[] data)
        {
            return BitConverter.ToString(data).Replace("-", " ");
        }
    }
}
