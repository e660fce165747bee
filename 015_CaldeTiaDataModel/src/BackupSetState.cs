using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents a backup set's state associated to a remote agents, send via report
    /// </summary>
    public class BackupSetState
    {
        /// <summary>
        /// The unique identifier of the ID in the system
        /// </summary>
        public int UniqueId { get; set; }
        /// <summary>
        /// Gets or sets the Start Mode of the agent
        /// </summary>
        public BackupSetStartMode StartMode { get; set; }
        /// <summary>
        /// Gets or sets the status of the agent
        /// </summary>
        public BackupOperationResult Status { get; set; }
        /// <summary>
        /// Gets or sets the time of the next run operation
        /// </summary>
        public DateTime NextRun { get; set; }
        /// <summary>
        /// Gets or sets the time of the last run operation
        /// </summary>
        public DateTime LastRun { get; set; }
    }
}
