using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents the target backup endpoint
    /// </summary>
    public class BackupTarget
    {
        /// <summary>
        /// Default Constructor
        /// </summary>
        public BackupTarget()
        {
            // Defaults: keep 5 days of history, folders named by date and time, and wait for all
            // other sets. KeepOnly stays 0.
            this.RemoveIfOlderThanDays = 5;
            this.Cloud = new CloudSync();
            this.HistoryMode = HistoryModeEnum.DateTime;
            this.WaitForAllOtherBackupsets = true;
        }

        /// <summary>
        /// The history mode used to save snapshot folders
        /// </summary>
        public HistoryModeEnum HistoryMode { get; set; }
        /// <summary>
        /// Keeps only x snapshots per backup set
        /// </summary>
        public int KeepOnly { get; set; }
        /// <summary>
        /// Removes older than days
        /// </summary>
        public int RemoveIfOlderThanDays { get; set; }
        /// <summary>
        /// Gets or sets if we should use the sparse disk mode
        /// </summary>
        public bool SparseDiskMode { get; set; }
        /// <summary>
        /// Forces the use of HTTP vs HTTPS
        /// </summary>
        public bool ForceHTTP { get; set; }
        /// <summary>
        /// Gets or sets the temporary folder to restore files
        /// </summary>
        public string Folder { get; set; }
        /// <summary>
        /// Gets or sets transacted mode for this backup set
        /// </summary>
        public bool Transacted { get; set; }
        /// <summary>
        /// Gets or sets where the transacted data should be copied to
        /// </summary>
        public string TemporaryFolder { get; set; }
        /// <summary>
        /// Internal folder, set only by the backup engine only, do not use!
        /// </summary>
        public string InternalTemporaryFolder { get; set; }
        /// <summary>
        /// A set of cloud synchorization options to replicate this backup target into another cloud target
        /// </summary>
        public CloudSync Cloud { get; set; }
        /// <summary>
        /// Determines if the backup source should WAIT for all other backup operations. So, if it depends of more backup operations to complete 
        /// or only on the biggest one
        /// </summary>
        public bool WaitForAllOtherBackupsets { get; set; }
    }
}
