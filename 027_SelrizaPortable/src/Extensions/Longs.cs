/*
 * Byte-count helpers for long and ulong. Size and speed texts go through Floats and come back to
 * FormatSize here.
 */
using System;

namespace Selriza.Portable.Extensions
{
    public static class Longs
    {
        static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

        /// <summary>
        /// Size in the largest unit under 1024, e.g. 1536 gives "1.50 KB".
        /// </summary>
        public static string GetSize(this long value)
        {
            return Floats.GetSize(value);
        }

        public static string GetSize(this ulong value)
        {
            return Floats.GetSize(value);
        }

        internal static string FormatSize(double value)
        {
            int unit = 0;
            // Each step divides by 1024 and the loop stops at PB, so larger values stay in PB;
            // Math.Abs lets negative sizes scale too.
            while (Math.Abs(value) >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }
            // Plain bytes show no decimals, e.g. 512 gives "512 bytes"; separators follow the
            // current culture.
            return unit == 0 ? value.ToString("#,##0") + " " + Units[0] : value.ToString("#,##0.00") + " " + Units[unit];
        }

        public static string GetTransferSpeed(this long value, TimeSpan elapsed)
        {
            return Floats.GetTransferSpeed(value, elapsed);
        }

        public static string GetTransferSpeed(this ulong value, TimeSpan elapsed)
        {
            return Floats.GetTransferSpeed(value, elapsed);
        }

        public static byte[] GetBytes(this ulong value)
        {
            // Byte order is the machine's, as BitConverter uses it.
            return BitConverter.GetBytes(value);
        }

        /// <summary>
        /// Rounds value up to a whole number of blocks (blocksize = 2^powerfactor).
        /// </summary>
        public static long GreaterRemainder(this long value, long blocksize, int powerfactor)
        {
            // blocksize must equal 2^powerfactor, because both the mask and the shift rely on it.
            // E.g. 5000, 4096, 12: 5000 & 4095 = 904, so (5000 >> 12) + 1 = 2 blocks, which gives
            // 8192.
            if ((value & (blocksize - 1)) == 0) return value;
            return ((value >> powerfactor) + 1) * blocksize;
        }
    }
}
