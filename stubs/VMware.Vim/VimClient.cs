// Stand-in for the vSphere SDK client (VMware.Vim): the session and the managed views that
// CaldeTia.Virtual calls. A vSphere server commands other machines and is not rebuilt here, so
// every call that would reach one fails with VimServerUnavailableException and the caller's own
// failure path runs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;

namespace VMware.Vim
{
    public class VimServerUnavailableException : NotSupportedException
    {
        public VimServerUnavailableException()
            : base("No vSphere server is reachable: VMware.Vim is a stand-in in this build.")
        {
        }
    }

    public class ManagedObjectReference
    {
        public string Type { get; set; }
        public string Value { get; set; }

        public override string ToString()
        {
            return Type + "-" + Value;
        }
    }

    public class AboutInfo
    {
        public string FullName { get; set; }
    }

    public class ServiceContent
    {
        public AboutInfo About { get; set; }
        public ManagedObjectReference LicenseManager { get; set; }
        public ManagedObjectReference GuestOperationsManager { get; set; }
    }

    public class VimClient
    {
        public string ServiceUrl { get; private set; }
        public int ServiceTimeout { get; set; }
        public ServiceContent ServiceContent { get; private set; }

        /// <summary>
        /// Always throws here, while the SDK opens a connection to the server, so ServiceUrl and
        /// ServiceContent stay null on every client.
        /// </summary>
        public void Connect(string server, VMware.Vim.Option.CommunicationProtocol protocol, int port)
        {
            throw new VimServerUnavailableException();
        }

        public void Login(string username, string password)
        {
            throw new VimServerUnavailableException();
        }

        /// <summary>
        /// Does nothing, since no session is ever opened in this stub.
        /// </summary>
        public void Disconnect()
        {
        }

        public void SaveSession(string file)
        {
            throw new VimServerUnavailableException();
        }

        public ViewBase GetView(ManagedObjectReference moRef, string[] properties)
        {
            throw new VimServerUnavailableException();
        }

        public IList<EntityViewBase> FindEntityViews(Type viewType, ManagedObjectReference beginEntity, NameValueCollection filter, string[] properties)
        {
            throw new VimServerUnavailableException();
        }
    }

    public class ViewBase
    {
        public ViewBase()
        {
        }

        public ViewBase(VimClient client, ManagedObjectReference moRef)
        {
            Client = client;
            MoRef = moRef;
        }

        public VimClient Client { get; set; }
        public ManagedObjectReference MoRef { get; set; }

        /// <summary>
        /// Throws instead of reloading the view's properties from the server, as the SDK does, so a
        /// view keeps only the values its caller set.
        /// </summary>
        public void UpdateViewData()
        {
            throw new VimServerUnavailableException();
        }
    }

    public class EntityViewBase : ViewBase
    {
        public EntityViewBase()
        {
        }

        public EntityViewBase(VimClient client, ManagedObjectReference moRef) : base(client, moRef)
        {
        }
    }

    public class ManagedEntity : EntityViewBase
    {
        public string Name { get; set; }
        public ManagedObjectReference Parent { get; set; }
    }

    public class Datacenter : ManagedEntity
    {
    }

    public class Datastore : ManagedEntity
    {
    }

    public class ResourcePool : ManagedEntity
    {
        public ManagedObjectReference[] Vm { get; set; }
    }

    public class VirtualApp : ResourcePool
    {
    }

    public class Folder : ManagedEntity
    {
        public string[] ChildType { get; set; }

        public ManagedObjectReference CreateVM(VirtualMachineConfigSpec config, ManagedObjectReference pool, ManagedObjectReference host)
        {
            throw new VimServerUnavailableException();
        }
    }

    public class HostSystem : ManagedEntity
    {
        public HostConfigInfo Config { get; set; }
        public HostListSummary Summary { get; set; }
    }

    public class HostConfigInfo
    {
        public AboutInfo Product { get; set; }
    }

    public class HostListSummary
    {
        public ManagedObjectReference Host { get; set; }
    }

    public class KeyValue
    {
        public string Key { get; set; }
        public string Value { get; set; }
    }

    public class KeyAnyValue
    {
        public string Key { get; set; }
        public object Value { get; set; }
    }

    public class LicenseManagerLicenseInfo
    {
        public string Name { get; set; }
        public string EditionKey { get; set; }
        public KeyAnyValue[] Properties { get; set; }
    }

    public class LicenseManager : ViewBase
    {
        public LicenseManagerLicenseInfo[] Licenses { get; set; }
    }

    public class Event
    {
        public DateTime CreatedTime { get; set; }
    }

    public class VmPoweredOnEvent : Event
    {
    }

    public class EventFilterSpec
    {
    }

    public class EventHistoryCollector : ViewBase
    {
        public Event[] ReadNextEvents(int maxCount)
        {
            throw new VimServerUnavailableException();
        }

        public void DestroyCollector()
        {
            throw new VimServerUnavailableException();
        }
    }

    public class GuestAuthentication
    {
        public bool InteractiveSession { get; set; }
    }

    public class NamePasswordAuthentication : GuestAuthentication
    {
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class GuestFileAttributes
    {
        public DateTime? AccessTime { get; set; }
        public DateTime? ModificationTime { get; set; }
    }

    public class GuestWindowsFileAttributes : GuestFileAttributes
    {
        public DateTime? CreateTime { get; set; }
        public bool? Hidden { get; set; }
        public bool? ReadOnly { get; set; }
    }

    public class GuestOperationsManager : ViewBase
    {
        public GuestOperationsManager(VimClient client, ManagedObjectReference moRef) : base(client, moRef)
        {
        }

        public ManagedObjectReference FileManager { get; set; }
    }

    public class GuestFileManager : ViewBase
    {
        public GuestFileManager(VimClient client, ManagedObjectReference moRef) : base(client, moRef)
        {
        }

        public string InitiateFileTransferToGuest(ManagedObjectReference vm, GuestAuthentication auth, string guestFilePath, GuestFileAttributes fileAttributes, long fileSize, bool overwrite)
        {
            throw new VimServerUnavailableException();
        }
    }
}

namespace VMware.Vim.Option
{
    public enum CommunicationProtocol
    {
        HTTP,
        HTTPS
    }
}
