using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// State of one snapshot transferred to the cloud, identified by NetworkId.
    /// </summary>
    public class CloudBackupOperation
    {
        /// <summary>
        /// The state of the snapshot, is pending?, Backup is running? Has failed? Last snapshot succeeded, with/without errors or skipped
        /// </summary>
        public BackupOperationResult Result { get; set; }
        /// <summary>
        /// The NetworkID of the snapshot file
        /// </summary>
        public int NetworkId { get; set; }
        /// <summary>
        /// Gets or sets the last time this has been updated
        /// </summary>
        public DateTime LastUpdate { get; set; }
        /// <summary>
        /// Gets or sets the final size of this snapshot (files included)
        /// </summary>
        public float Size { get; set; }
    }
}
