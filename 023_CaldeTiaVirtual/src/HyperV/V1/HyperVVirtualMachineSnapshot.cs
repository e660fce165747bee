/*
 * Adds nothing to the V2 snapshot; the WMI object and owning machine pass straight to its
 * constructor.
 */
using System.Management;

namespace CaldeTia.Virtual.HyperV.V1 {

	public class HyperVVirtualMachineSnapshot : CaldeTia.Virtual.HyperV.V2.HyperVVirtualMachineSnapshot {
		public HyperVVirtualMachineSnapshot( ManagementObject native, CaldeTia.Virtual.Common.IVirtualMachine owner )
			: base( native, owner ) { }
	} //end: Class
} //end: Namespace
