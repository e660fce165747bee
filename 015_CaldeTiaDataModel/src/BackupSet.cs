using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;
using CaldeTia.DataModel.Agents;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents the base backup set agent object
    /// </summary>
    public class BackupSet : StorableObject
    {
        #region Constructor
        /// <summary>
        /// Default Constructor
        /// </summary>
        public BackupSet()
        {
            // Every nested object is created here so a new set is usable without null checks. New
            // sets start on schedule.
            this.AlertMailing = new Mailing();
            this.Schedule = new ScheduleConfiguration();
            this.Schedule.StartMode = BackupSetStartMode.OnSchedule;
            this.Source = new BackupSource();
            this.Target = new BackupTarget();
            // MaxValue means no result-check window has been set.
            this.StartDateCheck = DateTime.MaxValue;
            this.EndDateCheck = DateTime.MaxValue;
            this.ExecutionStatistics = new List<GlobalStatisic>();
            this.Type = TargetElementType.Backup;
            this.Publishing = new Publish();
            // Enabled by default for new sets.
            this.RoundRobinClusterAgent = true;
        }
        #endregion
        #region Properties
        /// <summary>
        /// Returns a weight depending on type, where original backups would return higher than copy and virtual backup sets
        /// </summary>
        public int TypeWeight
        {
            // Only plain Backup sets get weight 1. Every other type gets 0, so sorting by weight
            // descending puts original backups first.
            get
            {
                switch(Type)
                {
                    case TargetElementType.Backup:
                        return 1;
                    default:
                        return 0;
                }
            }
        }
        /// <summary>
        /// Decides if this Backup Set has enabled Publish mode to a source Offsite location
        /// </summary>
        public Publish Publishing { get; set; }
        /// <summary>
        /// Gets or sets the advanced mode for this backup set. 
        /// IF === FALSE: will be where FailOnDiskVerifyFail === true and ForceHTTP &amp;&amp; ForceVDDK &amp;&amp; VeryfyDisks
        /// Enabled IgnoreVDDKErrors should be true in reverse.
        /// It will be enabled by default on data centers
        /// </summary>
        public bool EnableAdvancedMode { get; set; }
        /// <summary>
        /// Determines if we should fail on disk verify fail (enabled at UI level when using default mode)
        /// </summary>
        public bool FailOnDiskVerifyFail { get; set; }
        /// <summary>
        /// Determines if the backup set is set to verify the disks after backup
        /// </summary>
        public bool VerifyDisks { get; set; }
        /// <summary>
        /// Gets or sets if we should force use of the Managed API byminus using VDDK functions
        /// </summary>
        public bool ForceManagedAPI { get; set; }
        /// <summary>
        /// Gets or sets if we should force using the Virtual Consolidated Backups technology to backup the files
        /// only for physical file systems, it's SLOW, but use this if VDDK Fails
        /// </summary>
        public bool ForceVCB { get; set; }
        /// <summary>
        /// Determines if the Backup Set has accepted to transfer data to offsite locations, between clouds, etc and is aware of it.
        /// </summary>
        public bool TermsAreAccepted { get; set; }
        /// <summary>
        /// If enabled the operation will be run only for this time
        /// </summary>
        public bool SingleRun { get; set; }
        /// <summary>
        /// Indexing is disabled on this particular operation
        /// </summary>
        public bool DisableIndexing { get; set; }
        /// <summary>
        /// Determines if the backup set is disabled or not
        /// </summary>
        public bool Disabled { get; set; }
        /// <summary>
        /// Gets or sets the type of backup element that this operation belongs to
        /// </summary>
        public TargetElementType Type { get; set; }
        /// <summary>
        /// What's the start mode of the schedule plan for this backup set
        /// </summary>
        public BackupSetStartMode StartMode { get { return Schedule.StartMode; } }
        /// <summary>
        /// A complete schedule plan for the operative system
        /// </summary>
        public ScheduleConfiguration Schedule { get; set; }
        /// <summary>
        /// Unique ID used to group multiple machines into a single backup operation, shared with <see cref="BackupOperation"/> so the server
        /// is able to group by start date and operation type
        /// </summary>
        public string BackupRunGUID { get; set; }
        /// <summary>
        /// Gets or sets the name of the backup
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Free text that does not affect execution.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// execution group marker
        /// </summary>
        public string ExecutionGroup { get; set; }
        /// <summary>
        /// Gets or sets the e-mail settings
        /// </summary>
        public Mailing AlertMailing { get; set; }
        /// <summary>
        /// Gets or sets the source of the data to backup up
        /// </summary>
        public BackupSource Source { get; set; }
        /// <summary>
        /// Gets or sets the target output
        /// </summary>
        public BackupTarget Target { get; set; }
        /// <summary>
        /// Gets the last time that this plan has been executed
        /// </summary>
        public DateTime LastRun { get { return Schedule.LastRun; } }
        /// <summary>
        /// Gets when's the next execution time
        /// </summary>
        public DateTime NextRun { get { return Schedule.NextRun; } }
        /// <summary>
        /// Gets the status of the last run
        /// </summary>
        public BackupOperationResult Status { get { return Schedule.Status; } }
        /// <summary>
        /// Date (start) to retrieve real results for this operation
        /// </summary>
        public DateTime StartDateCheck { get; set; }
        /// <summary>
        /// Date (end) to retrieve real results for this operation
        /// </summary>
        public DateTime EndDateCheck { get; set; }
        /// <summary>
        /// Statistics by execution: only 2 are required for now
        /// </summary>
        public List<GlobalStatisic> ExecutionStatistics { get; set; }
        /// <summary>
        /// Shows if this backupset can be retried in case of failure, automatically. (Done on machines)
        /// </summary>
        public bool AutoRetry { get; set; }
        /// <summary>
        /// Force an incremental smart transfer (worse than P2P)
        /// </summary>
        public bool NegotiateShareTranfer { get; set; }
        /// <summary>
        /// Defaults to true in the constructor.
        /// </summary>
        public bool RoundRobinClusterAgent { get; set; }

        /// <summary>
        /// Forces lazy dedup
        /// </summary>
        public bool ForceLazyDedup { get; set; }

        #endregion
        #region Methods
        /// <summary>
        /// Throws NullReferenceException if Schedule has been set to null, as do StartMode,
        /// LastRun, NextRun and Status.
        /// </summary>
        public override string ToString()
        {
            return this.Name + " - Enabled:" + !this.Disabled + " - " + Schedule.ToString();
        }
        #endregion
    }
}
