namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// How a provider's disks are named and read: read sizes are in the unit its Read takes.
    /// </summary>
    public class FileAccessParameters
    {
        public string HardDisk { get; set; }
        public string MachineConfiguration { get; set; }
        public uint MaxDiskReadPerCall { get; set; }
        public uint CRCSampleSizePerCall { get; set; }
        public uint TransportableMaxReadPerCall { get; set; }
        public uint SectorsSizePerRead { get; set; }
        public uint SmartCopyReadSize { get; set; }
        public uint DiskSectorMultiplier { get; set; }

        public string HardDiskWildcard
        {
            get { return "*" + HardDisk; }
        }
    }
}
