using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Die Schedule Konfiguration
    /// </summary>
    public class ScheduleConfiguration
    {
        /// <summary>
        /// The number of minutes between time steps
        /// </summary>
        public int EveryMinute { get; set; }

        /// <summary>
        /// The number of hours between time steps
        /// </summary>
        public int EveryHour { get; set; }

        /// <summary>
        /// Built from EveryHour and EveryMinute with zero seconds. With the defaults 0 and 15 it is
        /// 00:15:00. Minutes above 59 carry over, so 0 and 90 give 01:30:00. TimeNext only moves
        /// forward when this is positive.
        /// </summary>
        public TimeSpan Every
        {
            get
            {
                return new TimeSpan(this.EveryHour, this.EveryMinute, 0);
            }
        }
        /// <summary>
        /// Standard ctor, initializes all values
        /// </summary>
        public ScheduleConfiguration()
        {
            // Defaults are an on-demand start, a 22:45 slot, a 15-minute timer, no known next or
            // last run, and fallback on.
            StartMode = BackupSetStartMode.OnDemand;
            Days = new DaysSelection();
            StartHour = 22;
            StartMinute = 45;
            Status = BackupOperationResult.Unknown;
            NextRun = DateTime.MinValue;
            LastRun = DateTime.MinValue;
            AutoFallBack = true;
            EveryMinute = 15;
            EveryHour = 0;
        }
        #region Public Properties

        public BackupSetStartMode StartMode { get; set; }
        public DaysSelection Days { get; set; }
        public Int32 StartHour { get; set; }
        public Int32 StartMinute { get; set; }

        /// <summary>
        /// The next time the backup is scheduled to run
        /// </summary>
        public DateTime NextRun { get; set; }

        /// <summary>
        /// the last successful run of the backup
        /// </summary>
        public DateTime LastRun { get; set; }

        /// <summary>
        /// Status of the backup run
        /// </summary>
        public BackupOperationResult Status { get; set; }

        /// <summary>
        /// Falls back to the next day if the backup
        /// is still runing when the next one should start
        /// </summary>
        public Boolean AutoFallBack { get; set; }

        #endregion

        /// <summary>
        /// Indicator that there is new and not applied settings
        /// applies for client update
        /// </summary>
        public Boolean HasChanged { get; set; }

        #region Methods

        /// <summary>
        /// Update the next run date. Changes depending on the current set start mode.
        /// </summary>
        public void UpdateNextRunDate()
        {
            //Reset for every run
            NextRun = DateTime.MinValue;
            
            // OnDemand and ASAP keep NextRun at DateTime.MinValue, which ToString reports as
            // "Unknown".
            if (StartMode == BackupSetStartMode.OnDemand
                || StartMode == BackupSetStartMode.ASAP)
                return;

            switch (StartMode)
            {                    
                case BackupSetStartMode.OnSchedule:
                    ScheduleNext();
                    break;
                case BackupSetStartMode.OnTimer:
                    TimeNext();
                    break;
            }
        }
        /// <summary>
        /// Sets the next run time according to hour, minute and days rule
        /// </summary>
        private void ScheduleNext() 
        { 
            DateTime now = DateTime.Now;

            // Today's date at StartHour:StartMinute. An hour outside 0..23 or a minute outside
            // 0..59 throws ArgumentOutOfRangeException.
            DateTime next = new DateTime(now.Year, DateTime.Now.Month, DateTime.Now.Day, StartHour, StartMinute, 0);

            //If we have a still running run around, push it an hour back
            if (Status == BackupOperationResult.InProgress)
                next = next.AddHours(-1);

            // Tries today and up to nine following days. If none is an enabled day that is still
            // ahead, NextRun stays DateTime.MinValue.
            for (int i = 0; i < 10; i++)
            {
                if (i != 0) next = next.AddDays(1);

                var rm = Days.GetDateRunmode(next);

                if (rm == DayRunMode.None) continue;

                // Skips any candidate time that is already in the past.
                if (DateTime.Now.Subtract(next).TotalHours > 0) continue;

                //If our schedule would fit to continue we have to extend the gap
                if (Status == BackupOperationResult.InProgress) next = next.AddHours(1);

                // While InProgress, the hour taken off earlier is added back here, so the stored
                // time is the configured slot. The shifted time only took part in the past check.
                NextRun = next;

                break;
            }
        }

        /// <summary>
        /// Set the next run time according to the TimeFrames in the config
        /// </summary>
        private void TimeNext()
        {
            // Counts from now, not from LastRun, and keeps adding Every until it reaches a day
            // whose run mode is not None.
            DateTime next = DateTime.Now;
            DateTime weekAhead = next.AddDays(7);
            int steps = 0;
            next = next.Add(Every);

            while (Days.GetDateRunmode(next) == DayRunMode.None)
            {
                // A step that does not move forward, or no enabled day reached after a full week
                // and several steps: NextRun stays unknown.
                if (Every <= TimeSpan.Zero || (next > weekAhead && ++steps > 7)) return;
                next = next.Add(Every);
            }

            NextRun = next;
        }

        /// <summary>
        /// Compares only the start time, the mode and the weekday "Any" flags. EveryHour,
        /// EveryMinute and run state are ignored. check must not be null.
        /// </summary>
        public Boolean SameAs(ScheduleConfiguration check)
        {
            return StartHour == check.StartHour
                && StartMinute == check.StartMinute
                && StartMode == check.StartMode
                && Days.MondayAny == check.Days.MondayAny
                && Days.FridayAny == check.Days.FridayAny
                && Days.SaturdayAny == check.Days.SaturdayAny
                && Days.SundayAny == check.Days.SundayAny
                && Days.ThursdayAny == check.Days.ThursdayAny
                && Days.TuesdayAny == check.Days.TuesdayAny
                && Days.WednesdayAny == check.Days.WednesdayAny;
        }

        public string ToSignature()
        {
            switch (StartMode)
            {
                case BackupSetStartMode.OnDemand:
                    return "OnDemand";
                case BackupSetStartMode.ASAP:
                    return "User Requested";
                case BackupSetStartMode.OnSchedule:
                    // Values are not zero-padded, so 22:05 is shown as "22:5".
                    return "Scheduled. Starts at " + StartHour + ":" + StartMinute;
                case BackupSetStartMode.OnTimer:
                    return "Timer. Every " + EveryHour + ":" + EveryMinute;
                default:
                    return String.Empty;
            }
        }
        #endregion

        public override string ToString()
        {
            // NextRun is printed with the current culture's month name, e.g. "03/Mar/2024
            // 22:45:00".
            return StartMode + " - Next Run:" + (NextRun == DateTime.MinValue ? "Unknown" : NextRun.ToString("dd/MMM/yyyy HH:mm:ss"));
        }
    }
}
