using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Enum names are written into the tracking query string through ToString, so renaming a member
    /// changes the reported term.
    /// </summary>
    public enum AuditTypes { CloudBackupOperationEnd, BackupOperationEnd, CloudMailboxRestoreOperationEnd, CloudDiskRestoreOperationEnd,
        CLOUD_RBM_OperationEnd, BACKUP_RBM_OperationEnd, CLOUD_MBOX_OperationEnd,
        None, Profiling, InstantBackup, HyperV_Successfull_Op, HyperV_Failed_Op, VMW_Successfull_Backup, VMW_Failed_Backup
    }
    /// <summary>
    /// Represents an audit token for pixel tracking
    /// </summary>
    public class AuditToken
    {
        /// <summary>
        /// Gets or sets the type of audit
        /// </summary>
        public AuditTypes Type { get; set; }
        /// <summary>
        /// Gets or sets the original source of the promotion campaign
        /// </summary>
        public string Source { get; set; }
        /// <summary>
        /// The source of the promotion campaign could not be found
        /// </summary>
        public bool SourceFailed { get; set; }
        /// <summary>
        /// Gets or sets the value (result) of the audit task
        /// </summary>
        public int Value { get; set; }
        /// <summary>
        /// Gets the object as a URL query string template part
        /// </summary>
        /// <returns>The object as URL</returns>
        public string GetAsURL()
        {
            // Source is inserted without URL encoding. A null Source produces an empty utm_source
            // value.
            return string.Format("utm_source={0}&utm_medium=Install&utm_term={1}&utm_campaign=ServerAnalytics", 
                Source, this.Type.ToString());
        }
    }
}
