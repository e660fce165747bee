/*
 * Records when each keyed task last fired; TaskShouldRun returns true once the given hours have
 * passed and restarts that clock, so each interval fires only once.
 */
using System;
using System.Collections.Generic;

namespace CaldeTia.Server.Technologies
{
    public class MultiSchedule
    {
        public Dictionary<string, DateTime> ScheduledTasks = new Dictionary<string, DateTime>();

        public MultiSchedule AddScheduledTask(string key)
        {
            ScheduledTasks.Add(key, DateTime.Now);
            return this;
        }

        public MultiSchedule ForceTrigger(string key)
        {
            // Backdating by a year makes the next check pass for any interval up to 8760 hours.
            ScheduledTasks[key] = DateTime.Now.AddYears(-1);
            return this;
        }

        public bool TaskShouldRun(string key, double maxelapshours)
        {
            if (DateTime.Now.Subtract(ScheduledTasks[key]).TotalHours >= maxelapshours)
            {
                ScheduledTasks[key] = DateTime.Now;
                return true;
            }
            return false;
        }
    }
}
