/*
 * Plain data for one virtual disk; the Hyper-V disk sets FileName and Uuid to the same image path,
 * and sets Unsupported when that path is empty.
 */
namespace CaldeTia.Virtual.Common
{
    public class VirtualDiskInfo
    {
        public string FileName { get; set; }
        public long FileSize { get; set; }
        public string Uuid { get; set; }
        public string ChangeId { get; set; }
        public string DiskMode { get; set; }
        public bool Unsupported { get; set; }
        public string OriginalType { get; set; }
        public int UnitNumber { get; set; }
        public int BusNumber { get; set; }
        public string ControllerTypeString { get; set; }
    }
}
