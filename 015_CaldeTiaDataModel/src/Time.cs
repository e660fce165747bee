using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Custom Type to choose miliarty timeformat
    /// </summary>
    public class Time
    {
        public Time(int hours, int minutes, int seconds)
        {
            // Only upper bounds are checked. Negative values pass, and the parameterless
            // constructor skips the check entirely.
            if (hours > 23 || minutes > 59 || seconds > 59)
                throw new ArgumentException("Invalid time specified");

            this.Hours = hours;
            this.Minutes = minutes;
            this.Seconds = seconds;
        }

        /// <summary>
        /// ASP.NET MVC requires empty ctor!
        /// </summary>
        public Time()
        {

        }
        public int Hours { get; set; }
        public int Minutes { get; set; }
        public int Seconds { get; set; }
    }
}
