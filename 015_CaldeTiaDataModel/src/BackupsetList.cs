using System.Collections.Generic;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// A strong grouped object that combines a virtual machine with a backup set or a backup set
    /// </summary>
    public class BackupsetList
    {
        /// <summary>
        /// The backup set to use
        /// </summary>
        public BackupSet Backup { get; set; }
        /// <summary>
        /// If populated, the machines to take into account
        /// </summary>
        public List<VMachine> Machines { get; set; }
    }
}
