using System;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Identifies a cloud instance and the backup it carries.
    /// </summary>
    public class CloudDataInformation
    {
        /// <summary>
        /// Sets Auth and returns this same instance so calls can be chained, for example
        /// info.Clone().ToAuth(key). It does not return a copy.
        /// </summary>
        public CloudDataInformation ToAuth(string data)
        {
            this.Auth = data;
            return this;
        }

        /// <summary>
        /// Gets or sets the backup serial that identifies components of a given backup
        /// </summary>
        public string Serial { get; set; }
        /// <summary>
        /// Gets or sets the e-mail to signin
        /// </summary>
        public string InstanceName { get; set; }
        /// <summary>
        /// Gets or sets the machine name as an instance identifier
        /// </summary>
        public string MachineName { get; set; }
        /// <summary>
        /// Determines what's the type of this instance (0 backups, 1 history, 2 current, 4 staging, )
        /// </summary>
        public TargetElementType Type { get; set; }
        /// <summary>
        /// Gets or sets AUTH key for the backup preflight packet AUTH)
        /// </summary>
        public string Auth { get; set; }
        /// <summary>
        /// Gets or sets the file to dump the header information (useful to restore an entire snapshot structure)
        /// </summary>
        public string File { get; set; }
        /// <summary>
        /// Gets or sets the container to where should the data be located (by order or by serial)
        /// </summary>
        public string Container { get; set; }
        /// <summary>
        /// Gets or sets the size of the partition (not the disks, but of the partition)
        /// </summary>
        public long Size { get; set; }
        /// <summary>
        /// Gets or sets the size of the disks on the machine in bytes, usually the header
        /// </summary>
        public ulong DiskSize { get; set; }
        /// <summary>
        /// Is this instance being connected to via CRC level?
        /// </summary>
        public bool IsCRCMode { get; set; }
        /// <summary>
        /// Determines if the current backup is currently running in a staging area. Some functions, like
        /// read and sync can not happen until the agent is active again.
        /// </summary>
        public bool IsStaged { get; set; }
        /// <summary>
        /// Gets or sets the SanId of the rollback points
        /// </summary>
        public int RollbackIndex { get; set; }
        /// <summary>
        /// Determines the machine technology (physical / virtual)
        /// </summary>
        public NodeTechnology MachineTechnology { get; set; }
        /// <summary>
        /// Clones the current cloud data information object
        /// </summary>
        /// <returns></returns>
        public CloudDataInformation Clone()
        {
            // Shallow copy. Value and string fields become independent, and the class holds no
            // mutable reference fields.
            return (CloudDataInformation)base.MemberwiseClone();
        }
    }
}
