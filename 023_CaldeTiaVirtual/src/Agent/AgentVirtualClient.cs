/*
 * Wraps a desktop agent as a virtual client: connecting and logging in only store their values,
 * and most entity queries return null. GetVirtualMachine looks up the machine on the provider's
 * LastHypervisor and wraps it with this client. Every SendJobCommand overload builds a Job that
 * runs against the shared DesktopAgent field. That field is empty until
 * AgentVirtualMachine.UpdateViewData loads it, so jobs, disk devices and machine descriptions need
 * that call to come first.
 */
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.DataServices.Client;
using CaldeTia.Jobs;
using CaldeTia.Virtual.Common;
using Selriza.Logging.Messaging;
using Selriza.Plugins;

namespace CaldeTia.Virtual.Agent
{
    public class AgentVirtualClient : BaseVirtualEntity, IVirtualClient, INativeHidingInstance
    {
        /// <summary>
        /// Set from outside, by AgentVirtualMachine.UpdateViewData when it is null. Job commands,
        /// AgentVirtualDisk, Upload and the library's remote Read and Write all use this agent.
        /// </summary>
        public DesktopAgent DesktopAgent;

        public AgentVirtualClient(IVirtualAPIProvider provider)
        {
            APIProvider = provider;
        }

        public void Disconnect()
        {
            
        }

        /// <summary>
        /// Agents are reached through their DesktopAgent record; the address is only kept.
        /// </summary>
        public void Connect(string servername, ushort serviceport, bool https, ProductDetectionMode mode)
        {
            ServiceAddress = (https ? "https://" : "http://") + servername + ":" + serviceport;
        }

        public void Login(string username, string password)
        {
            Username = username;
            Password = password;
        }

        public void RefreshConnection()
        {
            
        }

        public void Refresh()
        {
            RefreshConnection();
        }

        public int ServiceTimeout { get; set; }

        public string SessionFile { get; set; }

        public bool IsLimitedLicense { get; private set; }

        public string Username { get; private set; }

        public string Password { get; private set; }

        public string ServiceAddress { get; private set; }

        public string LocalFolder { get; set; }

        public void EnsureClusterConnection(InfrastructureNode infrastructureNode, VMachine vMachine, IVirtualMachine virtualmachine)
        {
            
        }

        public IEnumerable<object> GetServiceEntity<T>()
        {
            return null;
        }

        public IEnumerable<object> GetServiceEntity<T>(string filter)
        {
            return null;
        }

        public object GetServiceEntityView(object id)
        {
            return null;
        }

        public List<string> GetIntrinsicRawData(object sourceitem, string type, string intrinsicsubtype)
        {
            return null;
        }

        public object GetUntypedServiceEntity(string name, string filter)
        {
            return null;
        }

        public object GetDefaultServiceEntity<T>()
        {
            return null;
        }

        public object GetDefaultServiceEntity<T>(string filter)
        {
            return null;
        }

        public IVirtualMachine GetVirtualMachine(string filter, VirtualMachineSearchMode searchmode)
        {
            // Lists the machines of the node passed to the provider's Initialize and picks the
            // first whose GUID equals filter exactly. The searchmode argument is ignored.
            var machines = CaldeTiaServiceClient.Instance.GetInfrastructureNodeVirtualMachines(APIProvider.LastHypervisor);
            var machine = machines.Where(d => d.GUID == filter).FirstOrDefault();
            return new AgentVirtualMachine(machine, this);
        }

        public List<string> GetRegisteredLicenses()
        {
            return null;
        }

        public string ProductName
        {
            get { return "CaldeTia Agent Virtual Client"; }
        }

        public IMessageCenter MessageCenter { get; set; }

        public IVirtualAPIProvider APIProvider { get; private set; }

        public CaldeTiaProxyServiceClient Proxy { get; private set; }

        public object GetHiddenNativeInstance()
        {
            return null;
        }

        public Job SendJobCommand(string target, string method)
        {
            // The shorter overloads fill in an empty VariableCollection and a synchronous call.
            return SendJobCommand(target, method, new VariableCollection(), false);
        }

        public Job SendJobCommand(string target, string method, VariableCollection arguments)
        {
            return SendJobCommand(target, method, arguments, false);
        }

        public Job SendJobCommand(string target, string method, VariableCollection arguments, bool async)
        {
            return SendJobCommand(new Job
            {
                Target = target,
                Method = method,
                Arguments = arguments,
                Async = async
            });
        }

        public Job SendJobCommand(Job job)
        {
            // Each overload ends here. The job runs against DesktopAgent, and the returned Job
            // carries the results, such as the Results map that Backup reads.
            return OnOffNetworkExecution.ExecuteJob(job, DesktopAgent);
        }
    }
}
