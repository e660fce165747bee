using System.Collections.Generic;
using CaldeTia.DataModel.Agents;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// Represents a backup of a given file in the list of backup items
    /// </summary>
    public class BackupSourceItem
    {
        /// <summary>
        /// Gets or sets the identifier of the node
        /// </summary>
        public int NodeId { get; set; }
        /// <summary>
        /// Gets or sets the GUID of the virtual machine to backup; useful when you need to protect multiple machines, but only one of them
        /// </summary>
        public string VirtualMachineGUID { get; set; }
        /// <summary>
        /// Gets or sets the name of the virtual machine
        /// </summary>
        public string VirtualMachineName { get; set; }
        /// <summary>
        /// Gets or sets the list of disks to backup
        /// </summary>
        public List<string> DisksGUID { get; set; }
        /// <summary>
        /// Gets or sets the list of plugins to load during the purge of this virtual machine
        /// </summary>
        public List<BasePlugin> Plugins { get; set; }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public BackupSourceItem()
        {
            // Plugins is not created here and may be null.
            this.DisksGUID = new List<string>();
        }
    }
}
