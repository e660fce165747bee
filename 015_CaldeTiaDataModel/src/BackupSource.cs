using System.Collections.Generic;

namespace CaldeTia.DataModel
{
	/// <summary>
	/// Represents the source of all files to backup up separated by virtual machine and disk;
    /// Paths: 
    /// VMWare	->	NodeGuid (VM-12)	-	ScsiYName (SCSI0:0 or SCSI0:1)
    /// Hyper-v	->	VMACPI				-	Path(e:\hyperv\vdisk0n.vmdk) or disk partition frame
    /// Files	->	SourceFolder			-	File.Name
	/// </summary>
	public class BackupSource
    {
        /// <summary>
        /// Gets or sets the items to backup
        /// </summary>
        public List<BackupSourceItem> Items { get; set; }
        /// <summary>
        /// Gets or sets the maximum amount of disks read at the same time
        /// </summary>
        public int MaximumThreads { get; set; }
        /// <summary>
        /// Off by default.
        /// </summary>
        public bool SkipOffMachines { get; set; }
        /// <summary>
        /// Default Constructor
        /// </summary>
        public BackupSource()
        {
            // By default, up to 5 disks are read in parallel.
            this.Items = new List<BackupSourceItem>();
            this.MaximumThreads = 5;
        }
    }
}
