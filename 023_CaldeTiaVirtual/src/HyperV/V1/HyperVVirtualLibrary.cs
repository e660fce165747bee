/*
 * Version 1 Hyper-V library that reuses the V2 library unchanged.
 */
namespace CaldeTia.Virtual.HyperV.V1 {
	public class HyperVVirtualLibrary : CaldeTia.Virtual.HyperV.V2.HyperVVirtualLibrary {
		public HyperVVirtualLibrary( CaldeTia.DataModel.InfrastructureNode node )
			: base( node ) {
		}
	}
}
