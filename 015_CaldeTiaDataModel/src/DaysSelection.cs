/*
 * Holds a weekly schedule that gives each weekday its own DayRunMode. The *Any properties report
 * whether a day runs in any mode. GetFullRunModes flattens the week into text, and SetFullWeek
 * marks every day Complete. GetDateRunmode picks the mode for a given date by its day of week.
 */
using System;

namespace CaldeTia.DataModel
{
    public class DaysSelection
    {
        public DayRunMode Sunday { get; set; }
        public DayRunMode Monday { get; set; }
        public DayRunMode Tuesday { get; set; }
        public DayRunMode Wednesday { get; set; }
        public DayRunMode Thursday { get; set; }
        public DayRunMode Friday { get; set; }
        public DayRunMode Saturday { get; set; }

        /// <summary>
        /// Each of these seven flags is true for every mode except None, so callers only need to
        /// ask whether the day runs at all, not in which mode.
        /// </summary>
        public bool SundayAny { get { return this.Sunday != DayRunMode.None; } }
        public bool MondayAny { get { return this.Monday != DayRunMode.None; } }
        public bool TuesdayAny { get { return this.Tuesday != DayRunMode.None; } }
        public bool WednesdayAny { get { return this.Wednesday != DayRunMode.None; } }
        public bool ThursdayAny { get { return this.Thursday != DayRunMode.None; } }
        public bool FridayAny { get { return this.Friday != DayRunMode.None; } }
        public bool SaturdayAny { get { return this.Saturday != DayRunMode.None; } }

        /// <summary>
        /// Produces seven mode names with six ';' separators, always in Sunday-first order, for
        /// example "Complete;None;None;None;None;None;Complete". A parser of this string must
        /// follow the same order. Saturday is converted by string concatenation instead of an
        /// explicit ToString call, which gives the same text.
        /// </summary>
        public string GetFullRunModes()
        {
            return this.Sunday.ToString() + ";" +
                   this.Monday.ToString() + ";" +
                   this.Tuesday.ToString() + ";" +
                   this.Wednesday.ToString() + ";" +
                   this.Thursday.ToString() + ";" +
                   this.Friday.ToString() + ";" +
                   this.Saturday;
        }

        /// <summary>
        /// After this call all seven days, Saturday included, are Complete, and every *Any flag is
        /// true.
        /// </summary>
        public void SetFullWeek()
        {
            this.Sunday = this.Monday = this.Tuesday = this.Wednesday = this.Thursday = this.Friday = DayRunMode.Complete;
            this.Saturday = DayRunMode.Complete;
        }

        /// <summary>
        /// Only the DayOfWeek of the argument is used, so the time of day and DateTimeKind have no
        /// effect. The trailing None is reached only for a DayOfWeek value outside the seven named
        /// ones.
        /// </summary>
        public DayRunMode GetDateRunmode(DateTime dateTime)
        {
            switch (dateTime.DayOfWeek)
            {
                case DayOfWeek.Sunday:
                    return this.Sunday;
                case DayOfWeek.Monday:
                    return this.Monday;
                case DayOfWeek.Tuesday:
                    return this.Tuesday;
                case DayOfWeek.Wednesday:
                    return this.Wednesday;
                case DayOfWeek.Thursday:
                    return this.Thursday;
                case DayOfWeek.Friday:
                    return this.Friday;
                case DayOfWeek.Saturday:
                    return this.Saturday;
            }
            return DayRunMode.None;
        }
    }
}
