/*
 * Adds nothing to the V2 machine: the WMI object and client go straight to its constructor, so
 * every behavior, even Version, is V2's.
 */
using System.Management;
using Selriza.Windows.Serialization;

namespace CaldeTia.Virtual.HyperV.V1 {

	// http://msdn.microsoft.com/en-us/library/cc136994.aspx

	public class HyperVVirtualMachine : CaldeTia.Virtual.HyperV.V2.HyperVVirtualMachine {
		public HyperVVirtualMachine( ManagementObject nativevm, CaldeTia.Virtual.Common.IVirtualClient client )
			: base( nativevm, client ) {
		} //end: Constructor
	} //end: Class
} //end: Namespace
