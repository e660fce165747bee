/*
 * Declares what a provider's session offers: connecting and logging in, reconnecting, looking up
 * service entities and machines, and sending agent jobs. The provider hands out instances.
 * GetHiddenNativeInstance gives the hypervisor's own session object, which for Hyper-V is the WMI
 * scope.
 */
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Jobs;
using Selriza.Logging.Messaging;

namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// A session with one hypervisor or agent, made by its IVirtualAPIProvider.
    /// </summary>
    public interface IVirtualClient : INativeHidingInstance
    {
        IVirtualAPIProvider APIProvider { get; }
        IMessageCenter MessageCenter { get; set; }
        CaldeTiaProxyServiceClient Proxy { get; }
        string ProductName { get; }
        bool IsLimitedLicense { get; }
        string Username { get; }
        string Password { get; }
        string ServiceAddress { get; }
        string SessionFile { get; set; }
        string LocalFolder { get; set; }
        int ServiceTimeout { get; set; }

        void Connect(string servername, ushort serviceport, bool https, ProductDetectionMode mode);
        /// <summary>
        /// On Hyper-V, Login only stores the credentials that Connect passes to a remote host, so
        /// it has to run before Connect, as GetVirtualClient does.
        /// </summary>
        void Login(string username, string password);
        void Disconnect();
        void Refresh();
        void RefreshConnection();
        void EnsureClusterConnection(InfrastructureNode infrastructureNode, VMachine vMachine, IVirtualMachine virtualmachine);

        List<string> GetRegisteredLicenses();
        IEnumerable<object> GetServiceEntity<T>();
        IEnumerable<object> GetServiceEntity<T>(string filter);
        object GetServiceEntityView(object id);
        object GetDefaultServiceEntity<T>();
        object GetDefaultServiceEntity<T>(string filter);
        object GetUntypedServiceEntity(string name, string filter);
        List<string> GetIntrinsicRawData(object sourceitem, string type, string intrinsicsubtype);

        /// <summary>
        /// On Hyper-V, UniqueId matches the WMI Name property and ByName matches ElementName; null
        /// comes back when nothing matches.
        /// </summary>
        IVirtualMachine GetVirtualMachine(string filter, VirtualMachineSearchMode searchmode = VirtualMachineSearchMode.ByName);

        Job SendJobCommand(string target, string method);
        Job SendJobCommand(string target, string method, VariableCollection arguments);
        Job SendJobCommand(string target, string method, VariableCollection arguments, bool async);
        Job SendJobCommand(Job job);
    }
}
