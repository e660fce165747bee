using System;
using System.Text.RegularExpressions;
using Selriza.Portable.Extensions;

namespace CaldeTia.Localization.Helpers
{
    /// <summary>
    /// Sizes, durations and names as shown to the user.
    /// </summary>
    public static class UserDataPresenter
    {
        public static string GetSize(double bytes)
        {
            return bytes.GetSize();
        }

        public static string GetSizeFromKB(double kilobytes)
        {
            return GetSize(kilobytes * 1024);
        }

        /// <summary>
        /// Gigabytes with two decimals, without unit.
        /// </summary>
        public static string GetGBFromBytes(double bytes)
        {
            return (bytes / 1073741824).ToString("#,##0.00");
        }

        public static string GetGBs(double bytes)
        {
            return GetGBFromBytes(bytes) + " GB";
        }

        public static string GetTransferSpeed(double bytes, TimeSpan elapsed)
        {
            return bytes.GetTransferSpeed(elapsed);
        }

        public static string GetTimeLapse(TimeSpan elapsed)
        {
            return elapsed.ToElapsed();
        }

        /// <summary>
        /// Time from the date until now, e.g. "2 days" or, with ago, "2 days ago".
        /// </summary>
        public static string GetDateLapse(DateTime date, bool ago)
        {
            var lapse = DateTime.Now - date;
            string text;
            if (lapse.TotalDays >= 1)
                text = (int)lapse.TotalDays + " days";
            else if (lapse.TotalHours >= 1)
                text = (int)lapse.TotalHours + " hours";
            else
                text = (int)lapse.TotalMinutes + " minutes";
            return ago ? text + " ago" : text;
        }

        /// <summary>
        /// "SmartCopyUpload" becomes "Smart Copy Upload".
        /// </summary>
        public static string SplitCamelCase(string text)
        {
            return Regex.Replace(text, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
    }
}
