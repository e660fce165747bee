using System;

namespace Selriza.Portable.Extensions
{
    public static class TimeSpans
    {
        /// <summary>
        /// Elapsed time as "d.hh:mm:ss" (days only when there are any).
        /// </summary>
        public static string ToElapsed(this TimeSpan elapsed)
        {
            return elapsed.Days > 0 ? elapsed.ToString(@"d\.hh\:mm\:ss") : elapsed.ToString(@"hh\:mm\:ss");
        }
    }
}
