/*
 * Snapshot types for reporting server state. ServerStatus bundles system alerts, the current
 * backup and pending tasks with their counts. BackupStatus describes one running backup and its
 * machines. RunningStatus gives one target's progress against a maximum.
 */
using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class ServerStatus
    {
        public List<LogEntry> SystemAlerts { get; set; }

        public BackupStatus CurrentBackup { get; set; }

        public Int32 BackupsCount { get; set; }

        public List<RunningStatus> PendingTasks { get; set; }

        /// <summary>
        /// Set separately from PendingTasks; nothing here keeps the two in step.
        /// </summary>
        public Int32 PendingTasksCount { get; set; }

    }

    public class BackupStatus
    {
        public TaskProgress Progress { get; set; }
        public string Name { get; set; }
        public string ExecutionMode { get; set; }
        public List<RunningStatus> CurrentMachines { get; set; }
        public DateTime Start { get; set; }
        public Boolean IsDisasterRecovery { get; set; }
    }

    public class RunningStatus
    {
        public string TargetName { get; set; }
        public Int32 Progress { get; set; }
        public Int32 Max { get; set; }
        public string Mode { get; set; }
    }
}
