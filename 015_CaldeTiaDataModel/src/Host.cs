/*
 * Connection and inventory data for a virtualization node. HostSSHConnection holds SSH credentials
 * with a default port of 22. ParentChild is a key/value record tagged with a parent and a subtype,
 * and InfrastructureNode keeps four lists of them. InfrastructureNode also formats itself for
 * display, falls back to its own credentials for SSH, and builds an http URL from its name and
 * port.
 */
using System.Collections.Generic;
using CaldeTia.DataStore.Model;

namespace CaldeTia.DataModel
{
    public class HostSSHConnection
    {
        public HostSSHConnection()
        {
            Port = 22;
        }
        public string UserName { set; get; }
        public string Password { get; set; }
        public int Port { get; set; }
    }

    public class ParentChild
    {
        public string Parent { get; set; }
        public string Key { get; set; }
        public string Value { get; set; }
        public int SubType { get; set; }
    }

    public class InfrastructureNode : StorableObject
    {
        /// <summary>
        /// Sets HTTPS on 443 and empty lists. It leaves SShConnection null and VLibMajor and
        /// VLibMinor at 0, unlike the three-argument constructor.
        /// </summary>
        public InfrastructureNode()
        {
            this.Protocol = NodeProtocol.HTTPS;
            this.Port = 443;
            this.VMFolders = new List<ParentChild>();
            this.DataStores = new List<ParentChild>();
            this.ResourcePools = new List<ParentChild>();
            this.Hosts = new List<ParentChild>();
        }

        /// <summary>
        /// Besides name and credentials, this constructor sets VLib 5.0 and creates an SSH
        /// connection with port 22 and no user name. Through GetSSHConnection, that empty user name
        /// means the node's own credentials are used.
        /// </summary>
        public InfrastructureNode(string VCenterName,string VCenterUser,string VCenterPass)
        {
            this.Protocol = NodeProtocol.HTTPS;
            this.Port = 443;
            this.Name = VCenterName;
            this.UserName = VCenterUser;
            this.Password = VCenterPass;
            this.VMFolders = new List<ParentChild>();
            this.DataStores = new List<ParentChild>();
            this.ResourcePools = new List<ParentChild>();
            this.Hosts = new List<ParentChild>();
            VLibMajor = 5;
            VLibMinor = 0;
            this.SShConnection = new HostSSHConnection();
        }

        public bool IsCluster { get; set; }
        public TransferModeEnum TransferMode { get; set; }
        public HostSSHConnection SShConnection { set; get; }
        public List<ParentChild> VMFolders { set; get; }
        public List<ParentChild> DataStores { set; get; }
        public List<ParentChild> ResourcePools { set; get; }
        public List<ParentChild> Hosts { set; get; }
        public ScheduledRefreshStatus RefreshStatus { set; get; }
        public string RefreshStatusResult { set; get; }             
        public string Name { get; set; }
        public string ProductLineID { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public NodeProtocol Protocol { get; set; }
        public int Port { get; set; }
        public NodeTechnology Technology { get; set; }       
        public uint VLibMajor { get; set; }
        public uint VLibMinor { get; set; }
        public string VlibDir { get; set; }

        /// <summary>
        /// VMware nodes show protocol and port, for example "esx1 (VMWare - HTTPS:443)". Every
        /// other Technology value is labeled "(HyperV)".
        /// </summary>
        public string ToFullString()
        {
            if (Technology == NodeTechnology.VMWare)
                return Name + " (VMWare - " + Protocol.ToString() + ":" + Port.ToString() + ")";
            return Name + " (HyperV)"; 
        }

        public override string ToString()
        {
            return Name;
        }

        public bool IsLocalHost { get; set; }

        /// <summary>
        /// The stored connection is returned only if it has a user name. Otherwise a new connection
        /// is built from the node's UserName and Password with the default port 22, so a custom
        /// port on a stored connection that has no user name is not carried over. The stored value
        /// is never replaced.
        /// </summary>
        public HostSSHConnection GetSSHConnection()
        {
            HostSSHConnection result = SShConnection;
            if (result == null || string.IsNullOrEmpty(result.UserName))
                result = new HostSSHConnection() { UserName = UserName, Password = Password };         
            return result;
        }

        public bool IsLimitedLicense { get; set; }

        public string GetProxyUrl()
        {
            return "http://" + Name + ":" + Port.ToString();
        }
    }
}
