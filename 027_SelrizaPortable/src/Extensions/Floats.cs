using System;

namespace Selriza.Portable.Extensions
{
    public static class Floats
    {
        public static string GetSize(this double value)
        {
            return Longs.FormatSize(value);
        }

        /// <summary>
        /// Bytes per second over the elapsed time, e.g. "12.00 MB/s".
        /// </summary>
        public static string GetTransferSpeed(this double value, TimeSpan elapsed)
        {
            if (elapsed.TotalSeconds <= 0)
                return Longs.FormatSize(0) + "/s";
            return Longs.FormatSize(value / elapsed.TotalSeconds) + "/s";
        }
    }
}
