using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;
using System.Xml.Serialization;
using System.Linq;
namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents a service window security entry to allow a PackageOperation to happen
    /// </summary>
    public class ServiceWindow :StorableObject
    {
        #region Properties
        /// <summary>
        /// The identifier to see where is this schedule shared (fast. otherwise it would repeat N times in each place
        /// where this is used)
        /// </summary>
        public string Key { get; set; }
        /// <summary>
        /// To what operation applies?
        /// </summary>
        public PackageOperationType Type { get; set; }
        /// <summary>
        /// Set by the server, a marker if attached to a running window or not
        /// </summary>
        public bool IsRunningWindow { get; set; }
        /// <summary>
        /// Determines if only the start schedule is the one that counts, not the duration
        /// </summary>
        public bool ScheduleOnlyStart { get; set; }
        /// <summary>
        /// The service window schedules
        /// </summary>
        public List<ServiceSchedule> Schedules { get; set; }
        /// <summary>
        /// Date of last run
        /// </summary>
        public DateTime LastRun { get; set; }
        #endregion
        #region Constructor
        /// <summary>
        /// Default Constructor
        /// </summary>
        public ServiceWindow()
        {
            this.Schedules = new List<ServiceSchedule>();
        }

        /// <summary>
        /// True once today's start time has been reached in any schedule for the current weekday,
        /// in local time. Duration is not checked, so the window stays open until midnight. No
        /// schedules means it may never run.
        /// </summary>
        public bool MayRun()
        {
            if (this.Schedules == null || this.Schedules.Count == 0)
                return false;
            // The Where is lazy, so DateTime.Now is evaluated for each schedule as the loop runs.
            // A check that crosses midnight can compare against two different days.
            var matches = this.Schedules.Where(x => x.Day == DateTime.Now.DayOfWeek);
            foreach (var match in matches)
            {
                var now = DateTime.Now;
                // Compares hour, then minute, then second. For example, a start of 09:30:00
                // matches from 09:30:00 onward.
                if (now.Hour > match.Start.Hours ||
                    (now.Hour == match.Start.Hours && (now.Minute > match.Start.Minutes ||
                    (now.Minute == match.Start.Minutes && now.Second >= match.Start.Seconds))))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// These day flags throw if Schedules has been set to null, even though MayRun tolerates
        /// null.
        /// </summary>
        public bool Monday { get { return Schedules.Where(x => x.Day == DayOfWeek.Monday).Any(); } }
        public bool Tuesday { get { return Schedules.Where(x => x.Day == DayOfWeek.Tuesday).Any(); } }
        public bool Wednesday { get { return Schedules.Where(x => x.Day == DayOfWeek.Wednesday).Any(); } }
        public bool Thursday { get { return Schedules.Where(x => x.Day == DayOfWeek.Thursday).Any(); } }
        public bool Friday { get { return Schedules.Where(x => x.Day == DayOfWeek.Friday).Any(); } }
        public bool Saturday { get { return Schedules.Where(x => x.Day == DayOfWeek.Saturday).Any(); } }
        public bool Sunday { get { return Schedules.Where(x => x.Day == DayOfWeek.Sunday).Any(); } }
        #endregion
    }
    /// <summary>
    /// Represent a schedule on a service window
    /// </summary>
    public class ServiceSchedule
    {
        /// <summary>
        /// Defaults to a start of 00:00 with a duration of 8.
        /// </summary>
        public ServiceSchedule()
        {
            this.Start = new Time();
            this.Duration = 8;
        }
        /// <summary>
        /// Compared with DateTime.Now.DayOfWeek, so the day is taken from local time.
        /// </summary>
        public DayOfWeek Day { get; set; }
        public Time Start { get; set; }
        /// <summary>
        /// The unit is not fixed here, and MayRun does not read this value.
        /// </summary>
        public double Duration { get; set; }
    }
}
