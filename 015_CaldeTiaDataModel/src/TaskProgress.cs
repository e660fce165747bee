using System;
using CaldeTia.DataStore.Model;
using CaldeTia.DataModel.Exchange;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents the progress of a running backup
    /// </summary>
    public class TaskProgress : StorableObject
    {
        /// <summary>
        /// Leaves Key null and Max and Progress zero.
        /// </summary>
        public TaskProgress() { }

        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="backup">the backup to monitor</param>
        /// <param name="max">the calculated max value</param>
        public TaskProgress(BackupSet backup, int max)
            : this(backup)
        {
            // The backup constructor runs first to set Key, then Max is assigned.
            Max = max;
        }
        /// <summary>
        /// Ctor
        /// </summary>
        /// <param name="backup">the backup to monitor</param>
        public TaskProgress(BackupSet backup)
        {
           // The key is "BACKUP_" plus the backup id, e.g. 7 gives "BACKUP_7". backup must not be
           // null.
           Key = "BACKUP_" + backup.UniqueID;
           
        }

        public TaskProgress(EDBFileRequest request)
        {
            // The key is "EDB" plus the client id, with no separator.
            Key = "EDB" + request.ClientId.ToString();
        }

        /// <summary>
        /// Lets any caller choose its own key.
        /// </summary>
        public TaskProgress(int max, string key)
        {
            Max = max;
            Key = key;
        }

        #region Public Properties
        /// <summary>
        /// The Identifier this process is working on e.g. backup ID
        /// </summary>
        public String Key { get; set; }

        /// <summary>
        /// the progress -> the customer can then fancy-up the mouse progress...
        /// </summary>
        public Int32 Progress { get; set; }

        /// <summary>
        /// the maximum amount of space or the maximum value of the progress should be set to this
        /// </summary>
        public Int32 Max { get; set; }

        #endregion
    }
}
