using System.Collections.Generic;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.Common
{
    public interface IVirtualDisk
    {
        long CapacityInKB { get; }
        bool HasQueryableChanges { get; }
        VirtualDiskInfo DiskInfo { get; }

        /// <summary>
        /// The areas changed since changeid, in the unit the provider reads in; null when no
        /// change list can be had.
        /// </summary>
        List<DiskChange> GetDiskChanges(IVirtualMachine vm, IVirtualClient client, string changeid, string disk, string lastfolder, IMessageCenter messagecenter, VirtualLibraryOptions voptions);
        string GetBaseFileName();
    }
}
