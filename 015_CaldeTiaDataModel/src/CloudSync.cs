namespace CaldeTia.DataModel
{
    /// <summary>
    /// Entry for a cloud instance to a cloud sync target
    /// </summary>
    public class CloudSync
    {
        /// <summary>
        /// Gets or sets the target instance network ID (between -1 and INT.MAX)
        /// </summary>
        public int TargetNetworkId { get; set; }
        /// <summary>
        /// Determines if we should remove the local files from the cloud instance
        /// </summary>
        public bool RemoveLocalFiles { get; set; }

        /// <summary>
        /// Determines if the sync should happen on staging area or directly
        /// </summary>
        public bool AllowStaging { get; set; }
    }
}
