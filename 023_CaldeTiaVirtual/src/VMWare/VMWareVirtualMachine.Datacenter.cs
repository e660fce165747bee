using VMware.Vim;

namespace CaldeTia.Virtual.VMWare
{
    public partial class VMWareVirtualMachine
    {
        /// <summary>
        /// Returns the datacenter that holds the machine: the first Datacenter up its chain of
        /// parents.
        /// </summary>
        private Datacenter GetVirtualMachineDataCenter()
        {
            var client = (VimClient)Client.GetHiddenNativeInstance();
            var parent = _nativeInstance.Parent;
            while (parent != null && parent.Type != "Datacenter")
                parent = ((ManagedEntity)client.GetView(parent, new[] { "parent" })).Parent;

            return parent == null ? null : (Datacenter)client.GetView(parent, new[] { "name" });
        }
    }
}
