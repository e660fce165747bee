using CaldeTia.DataModel;

namespace CaldeTia.Virtual.VMWare.V50
{
    /// <summary>
    /// Provider for VDDK 5.0 nodes. The disk library wrapper offers one API for 5.0 and 5.5, so
    /// all behaviour comes from the 5.5 library with the same node.
    /// </summary>
    public class VMWare50VirtualLibrary : V55.VMWare55VirtualLibrary
    {
        public VMWare50VirtualLibrary(InfrastructureNode node) : base(node)
        {
        }
    }
}
