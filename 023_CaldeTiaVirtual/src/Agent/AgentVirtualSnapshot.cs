/*
 * Wraps an AgentVirtualMachine as its snapshot. Disks and ReferenceID are read from the machine,
 * and renaming and refreshing do nothing.
 */
using System.Collections.Generic;
using CaldeTia.Virtual.Common;

namespace CaldeTia.Virtual.Agent
{
    public class AgentVirtualSnapshot : IVirtualMachineSnapshot, INativeHidingInstance
    {
        private AgentVirtualMachine _Machine;

        public AgentVirtualSnapshot(AgentVirtualMachine machine)
        {
            _Machine = machine;
        }

        public void UpdateViewData(AgentVirtualMachine machine)
        {
            // Swaps the machine that later calls read from.
            _Machine = machine;
        }

        public IEnumerable<IVirtualDisk> GetDiskDevices(IVirtualMachine owner)
        {
            // Uses the machine passed in, not the one held, so a snapshot can list another owner's
            // disks.
            return owner.GetDiskDevices();
        }

        public IEnumerable<IVirtualDisk> GetDiskDevices()
        {
            return _Machine.GetDiskDevices();
        }

        public string ReferenceID
        {
            get { return _Machine.ReferenceID; }
        }

        public void UpdateViewData()
        {
            
        }

        /// <summary>
        /// Agent snapshots are volume shadow copies made per disk and carry no name.
        /// </summary>
        public void Rename(string newname)
        {
        }

        public object GetHiddenNativeInstance()
        {
            return null;
        }
    }
}
