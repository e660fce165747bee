/*
 * Wraps a vSphere snapshot managed object as an IVirtualMachineSnapshot. Members read the
 * snapshot's already loaded view, so call UpdateViewData before treating Config or other
 * properties as current.
 */
using System.Collections.Generic;
using System.Linq;
using CaldeTia.Virtual.Common;
using VMware.Vim;

namespace CaldeTia.Virtual.VMWare
{
    /// <summary>
    /// A snapshot of a VMware machine. Its disks are those of the configuration frozen in the
    /// snapshot.
    /// </summary>
    public class VMWareVirtualMachineSnapshot : IVirtualMachineSnapshot
    {
        private VirtualMachineSnapshot _nativeInstance;

        public VMWareVirtualMachineSnapshot(VirtualMachineSnapshot native)
        {
            _nativeInstance = native;
        }

        public string ReferenceID
        {
            // This is the managed object identifier on the server, not the snapshot's display
            // name.
            get { return _nativeInstance.MoRef.Value; }
        }

        public void UpdateViewData()
        {
            _nativeInstance.UpdateViewData();
        }

        public void Rename(string newname)
        {
            _nativeInstance.RenameSnapshot(newname, null);
        }

        public IEnumerable<IVirtualDisk> GetDiskDevices()
        {
            return GetDiskDevices(null);
        }

        public IEnumerable<IVirtualDisk> GetDiskDevices(IVirtualMachine owner)
        {
            // Walks the frozen hardware list, keeps only VirtualDisk devices and wraps each with
            // the given owner, which is null from the parameterless overload; ToList builds the
            // list once, so callers never re-read the view.
            return _nativeInstance.Config.Hardware.Device.OfType<VirtualDisk>().Select(x => (IVirtualDisk)new VMWareVirtualDisk(x, owner)).ToList();
        }

        public object GetHiddenNativeInstance()
        {
            return _nativeInstance;
        }
    }
}
