/*
 * A machine snapshot as its provider sees it: its id, renaming, and the disks it holds.
 */
using System.Collections.Generic;

namespace CaldeTia.Virtual.Common
{
    public interface IVirtualMachineSnapshot : INativeHidingInstance
    {
        string ReferenceID { get; }

        void UpdateViewData();
        void Rename(string newname);
        IEnumerable<IVirtualDisk> GetDiskDevices();
        IEnumerable<IVirtualDisk> GetDiskDevices(IVirtualMachine owner);
    }
}
