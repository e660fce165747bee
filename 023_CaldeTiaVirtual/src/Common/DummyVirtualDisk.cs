using System.Collections.Generic;
using System.IO;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// A disk known only by the info it is given, such as the file of a restored disk.
    /// </summary>
    public class DummyVirtualDisk : IVirtualDisk
    {
        public VirtualDiskInfo DiskInfo { get; set; }

        public long CapacityInKB
        {
            get { return DiskInfo.FileSize / 1024; }
        }

        public bool HasQueryableChanges
        {
            get { return false; }
        }

        public List<DiskChange> GetDiskChanges(IVirtualMachine vm, IVirtualClient client, string changeid, string disk, string lastfolder, IMessageCenter messagecenter, VirtualLibraryOptions voptions)
        {
            return null;
        }

        public string GetBaseFileName()
        {
            return Path.GetFileName(DiskInfo.FileName);
        }
    }
}
