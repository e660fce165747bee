using System;
using System.Collections.Generic;
using CaldeTia.DataStore.Model;
using System.Xml.Serialization;
using CaldeTia.DataModel.Agents;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents a backup operation (instance)
    /// </summary>
    public class BackupOperation : StorableObject
    {
        #region Constructor
        /// <summary>
        /// Collections are created here so callers can add to them without null checks. Start and
        /// end use MinValue to mean "not yet set".
        /// </summary>
        public BackupOperation()
        {
            this.SourceFiles = new List<string>();
            this.ChangeIDs = new List<string>();
            this.StartDate = DateTime.MinValue;
            this.EndDate = DateTime.MinValue;
            this.ParentBackupType = TargetElementType.Backup;
            this.IndexedEDBFiles = new List<VFileSystemEntry>();
        }
        #endregion

        #region Properties
        /// <summary>
        /// Runtime timing only. These two values are lost when the operation is serialized.
        /// </summary>
        [XmlIgnore] // we don't need to store those in a serialization process
        public DateTime StartOp { get; set; }
        [XmlIgnore] // we don't need to store those in a serialization process
        public DateTime EndOp { get; set; }
        /// <summary>
        /// Gets or sets the type of the backup operation based on the backup engine type (in string format, fast type inferring)
        /// </summary>
        public string BaseType { get; set; }
        /// <summary>
        /// Copied alongside the plugin's own SupportsSmartCopy flag.
        /// </summary>
        public bool SupportsSmartCopy { get; set; }
        /// <summary>
        /// The execution order of this backup operation
        /// </summary>
        public int ExecutionOrder { get; set; }
        /// <summary>
        /// For backup types that use plugins 
        /// </summary>
        public BasePlugin Plugin { get; set; }
        /// <summary>
        /// Determines if this operation reads or write disk or not
        /// </summary>
        public bool IsDiskOperation { get; set; }
        /// <summary>
        /// Files indexed by EDBIndex
        /// </summary>
        public List<VFileSystemEntry> IndexedEDBFiles { get; set; }
        /// <summary>
        /// Gets or sets the backup set associated to this operation instance
        /// </summary>
        public TargetElementType ParentBackupType { get; set; }
        /// <summary>
        /// Gets or sets the unique Backup Run GUID, used to identify a run of one backup set across multiple VMs
        /// </summary>
        public string BackupRunGUID { get; set; }
        /// <summary>
        /// Gets or sets the start date (important to report actual date on changes and snapshot IDs)
        /// </summary>
        public DateTime StartDate { get; set; }
        /// <summary>
        /// Gets or sets the end date of the backup operation
        /// </summary>
        public DateTime EndDate { get; set; }
        /// <summary>
        /// Gets or sets the working result of the backup operation
        /// </summary>
        public BackupOperationResult Result { get; set; }
        /// <summary>
        /// Gets or sets the current run mode of the backup operation
        /// </summary>
        public DayRunMode RunMode { get; set; }
        /// <summary>
        /// The percent of completion of the task
        /// </summary>
        public int Progress { get; set; }
        /// <summary>
        /// Gets or sets the original location of the files to keep safe
        /// </summary>
        public List<string> SourceFiles { get; set; }
        /// <summary>
        /// Gets or sets a catalog of changes, useed to connect to a changed block tracking API VSQReader and VMWare
        /// </summary>
        public List<string> ChangeIDs { get; set; }
        /// <summary>
        /// Gets or sets the target folder in the file system where do we need to backup the files
        /// </summary>
        public string TargetFolder { get; set; }
        /// <summary>
        /// Gets or sets the final folder (useful under MirrorBackup operations), but could be ignored at all
        /// </summary>
        public string FinalFolder { get; set; }
        /// <summary>
        /// Gets or sets the result of the operation
        /// </summary>
        public string ResultText { get; set; }
        /// <summary>
        /// The size in megabytes of the current disk being backed up
        /// </summary>
        public float FilesTotalSize { get; set; }
        /// <summary>
        /// Gets or sets the guid of the virtual machine
        /// </summary>
        public string VirtualMachineGUID { get; set; }
        /// <summary>
        /// Gets or sets the virtual machine Id
        /// </summary>
        public int VirtualMachineID { get; set; }
        /// <summary>
        /// Gets or sets the virtual machine NodeId
        /// </summary>
        public int NodeId { get; set; }
        /// <summary>
        /// number of times this operation has failed or retried
        /// </summary>
        public int CleanRetry { get; set; }
        /// <summary>
        /// Determines if the I/O operation has been cleaned after a reboot
        /// </summary>
        public bool Cleaned { get; set; }
        /// <summary>
        /// Gets or sets the data center to execute this backup group
        /// </summary>
        public string DataCenterProductLine { get; set; }
        /// <summary>
        /// Determines the expected execution time
        /// </summary>
        public double ExpectedExecutionTime { get; set; }
        /// <summary>
        /// Determines how many times an operation has been re-tried
        /// </summary>
        public int RetryCount { get; set; }
        /// <summary>
        /// Determines if the machine was off before starting the backup
        /// </summary>
        public bool MachineWasOff { get; set; }
        /// <summary>
        /// Determines if the backup operation has been skipped before been run
        /// </summary>
        public bool Skipped { get; set; }
        /// <summary>
        /// Gets or sets the versión of the executor of this operation
        /// </summary>
        public string ExecutorVersion { get; set; }
        /// <summary>
        /// Gets the version in long format
        /// </summary>
        public long ExecutorVersionL
        {
            // Dots and slashes are removed before parsing, so "5.2.10" becomes 5210. Versions with
            // different part widths therefore do not compare reliably.
            get
            {
                // A null, empty or non-numeric version, or one too long for a long, ends in the
                // catch and returns 0.
                try
                {
                    return long.Parse(ExecutorVersion.Replace(".", string.Empty).Replace("/", string.Empty));
                }
                catch
                {
                    return 0;
                }
            }
        }
        /// <summary>
        /// Gets or sets the results that must be sent directly to the server
        /// </summary>
        [XmlIgnore]
        public List<BasePlugin> EndActionPlugins { get; set; }
        /// <summary>
        /// Gets or sets the results that must be sent directly to the server
        /// </summary>
        [XmlIgnore]
        public List<BasePlugin> PrepareForActionPlugins { get; set; }
        /// <summary>
        /// Determines in wich snapshot this job should be executed
        /// </summary>
        public string SnapshotName { get; set; }
        /// <summary>
        /// List of notes for this operation
        /// </summary>
        [XmlIgnore]
        public List<LogEntry> Notes { get; set; }
        /// <summary>
        /// The same as notes but mandatory to be logged
        /// </summary>
        [XmlIgnore]
        public List<LogEntry> MandatoryNotes { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Adds a new note to this operation
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <returns>The message inserted</returns>
        public string AddNote(string message)
        {
            // Notes, MandatoryNotes and the plugin lists are not created by the constructor and
            // are XmlIgnored, so after deserialization they are null until first used.
            if (this.Notes == null)
            {
                this.Notes = new List<LogEntry>();
            }
            // The timestamp is local time, taken when the note is added. The message is returned
            // so a caller can log it and store it in one expression.
            this.Notes.Add(new LogEntry() { CreationDate = DateTime.Now, Text = message });
            return message;
        }
        /// <summary>
        /// Adds a new mandatory note
        /// </summary>
        /// <param name="message">The message to log</param>
        /// <returns>The message inserted</returns>
        public string AddMandatoryNotes(string message)
        {
            if (this.MandatoryNotes == null)
            {
                this.MandatoryNotes = new List<LogEntry>();
            }
            // Same lazy creation as AddNote, in a separate list that callers treat as always
            // logged.
            this.MandatoryNotes.Add(new LogEntry() { CreationDate = DateTime.Now, Text = message });
            return message;
        }
        #endregion
    }
}
