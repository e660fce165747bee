using System;
using System.Collections.Generic;
using Selriza.Logging.Messaging;
using System.IO;
using System.Linq;
using System.Management;
using CaldeTia.DataModel;
using VMware.Vim;
using CaldeTia.Virtual.Common;
using Selriza.Plugins;
using System.Runtime.CompilerServices;
using Selriza.Portable.Extensions;

namespace CaldeTia.Virtual.VMWare
{
    /// <summary>
    /// Represents a VMWare implementation of a virtual machine.
    /// </summary>
    /// <remarks>
    /// Notes: The following setting should be added to the .vmx configuration file of machines using disk tracking:
    /// ctkenabled="true"
    /// scsi[0:N].ctkenabled="true"
    /// </remarks>
    public partial class VMWareVirtualMachine : IVirtualMachine, INativeHidingInstance, IDisposable
    {
        /// <summary>
        /// Native instance of the machine.
        /// </summary>
        private VirtualMachine _nativeInstance;
        /// <summary>
        /// Device states on the EXPLODED state.
        /// </summary>
        /// <remarks>
        /// Devices are volatile on the explosion of a snapshot.
        /// </remarks>
        private IVirtualMachineSnapshot _currentSnapshot;
        /// <summary>
        /// Out-Of-Scope message sender.
        /// </summary>
        private IMessageSender _msgSender;
        /// <summary>
        /// Last machine boot time.
        /// </summary>
        private DateTime _lastBoot = DateTime.MinValue;

        /// <summary>
        /// Default constructor.
        /// </summary>
        public VMWareVirtualMachine()
        {

        }

        /// <summary>
        /// Initialization constructor
        /// </summary>
        public VMWareVirtualMachine(VirtualMachine native, IVirtualClient client)
        {
            _nativeInstance = native;
            if (client != null)
            {
                _msgSender = client.MessageCenter;               
            }
            Client = client;
        }

        public void UpdateViewData()
        {
            if (!EnsureSession()) return;
            _nativeInstance.UpdateViewData();
        }

        public System.DateTime LastBoot
        {
            get
            {
                // The result is cached after the first call that finds a power-on event. While
                // none is found, every call scans the whole event history again.
                if (_lastBoot != DateTime.MinValue) return _lastBoot;

                var collector = _nativeInstance.GetAllEventsView(null);
                try
                {
                // Events are read in pages of 100 until an empty or null page comes back. The last
                // power-on event read wins, so the result depends on the order the collector
                // returns.
                var events = collector.ReadNextEvents(100);
                int idx = 0;

                while(events != null && events.Length > 0)
                {
                    // Plain and DRS power-on events both count, since the DRS event derives
                    // from the plain one.
                    if (events[idx] is VmPoweredOnEvent)
                        _lastBoot = events[idx].CreatedTime;

                    idx++;
                    if (idx >= events.Length)
                    {
                        idx = 0;
                        events = collector.ReadNextEvents(100);
                    }
                }
                }
                finally
                {
                    collector.DestroyCollector();
                }
                return _lastBoot;
            }
        }

        public string OSName
        {
            get { return _nativeInstance.Config.GuestFullName; }
        }

        public string FullHostPath
        {
            get { return string.Empty; }
        }

        public string Version
        {
            get { return _nativeInstance.Config.Version; }
        }

        public bool IsHost
        {
            get { return false; }
        }

        public string Name
        {
            get { return _nativeInstance.Name; }
        }

        public string Description
        {
            get { return string.Empty; }
        }

        public IVirtualClient Client { get; set; }

        public string ConfigurationFile
        {
            get { return string.Empty; }
        }

        public string Storage
        {
            get { return string.Empty; }
        }

        public string Folder
        {get
            { return string.Empty; }
        }        

        public bool CreateSnapshot(string snaspshotname)
        {
            if (!EnsureSession()) return false;

            // Assumes _msgSender was set by the constructor or Create. A null client leaves it
            // null, and this line would then throw.
            _msgSender.SendMessage("Creating snapshot.");
            try
            {
                // The first try asks for a quiesced snapshot without memory. If anything fails, it
                // retries once without quiescing, so a guest without tools still gets a
                // crash-consistent snapshot.
                _nativeInstance.CreateSnapshot(snaspshotname,
                                  "CaldeTia Snapshot - " + DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss"),
                                  false,
                                  true);

                _msgSender.SendMessage("Snapshot successfully created with quiescence.");
                return true;
            }
            catch
            {
                try
                {
                    _nativeInstance.CreateSnapshot(snaspshotname,
                                  "CaldeTia Snapshot - " + DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss"),
                                  false,
                                  false);

                    _msgSender.SendMessage("Snapshot successfully created WITHOUT quiescence.");
                    return true;
                }
                catch (Exception e2)
                {
                    _msgSender.SendError("Snapshot creation failed. Error was :" + e2.ToStringComplete());
                    return false;
                }
            }
        }

        public void RemoveSnapshot(string snapshotname, bool removeall)
        {
            if (!EnsureSession()) return;

            if (_nativeInstance == null || _nativeInstance.Snapshot == null) return;

            _msgSender.SendMessage("Removing virtual machine snapshot.");
            bool isremoved = false;

            try
            {
                VirtualMachineSnapshot snapshot = null;
                // The whole tree is searched depth-first for the name. The loop body always exits
                // on its first pass, so it acts as an if.
                FindSnapshot(_nativeInstance.Snapshot.RootSnapshotList, snapshotname, ref snapshot);
                while (snapshot != null)
                {
                    try
                    {
                        // The first true removes the snapshot's children as well, and the second
                        // asks for consolidation.
                        snapshot.RemoveSnapshot(true, true);
                        isremoved = true;
                        break;

                    }
                    catch (Exception e)
                    {
                        _msgSender.SendError("Failed to remove snapshot. Error was :" + e.ToStringComplete());
                        return;
                    }
                }
            }
            catch (Exception)
            {
            }

            try
            {
                if (!isremoved && removeall)
                {
                    // With removeall, if the named snapshot was not found or not removed, the
                    // current snapshot is removed instead, whatever its name.
                    VirtualMachineSnapshot ss = new VirtualMachineSnapshot((VimClient)Client.GetHiddenNativeInstance(), _nativeInstance.Snapshot.CurrentSnapshot);
                    ss.RemoveSnapshot(true, true);
                    isremoved = true;
                }
            }
            catch (Exception e)
            {
                _msgSender.SendError("Could not remove machine snapshot. Error was: " + e.ToStringComplete());
                return;
            }
            //avoid the api to remove all snapshots, for some reason the emthod does not work on esx archives
            //removing single ones does the trick for now. Ideally the game should never create more than the default 1.
            try
            {
                // Because the fallback above always sets isremoved or returns, this line runs only
                // when no removal succeeded and no exception was raised, which the shown code
                // never reaches.
                if (removeall && !isremoved)
                    _nativeInstance.RemoveAllSnapshots(true);
            }
            catch (Exception e)
            {
                _msgSender.SendError("Could not remove machine snapshot. Error was: " + e.ToStringComplete());
            }
        }

        public IVirtualMachineSnapshot FindSnapshot(string snaspshotname)
        {
            VirtualMachineSnapshot v = null;
            try
            {
                VirtualMachineSnapshotTree[] trees = null;
                try
                {
                    // A machine without snapshots can have a null Snapshot. The exception is
                    // swallowed, and the null tree then throws in the foreach, which the outer
                    // catch absorbs, so the method returns null.
                    trees = _nativeInstance.Snapshot.RootSnapshotList;
                }
                catch
                {
                }
                FindSnapshot(trees, snaspshotname, ref v);
            }
            catch { }
            
            if (v == null) return null;
            return new VMWareVirtualMachineSnapshot(v);
        }        

        private void FindSnapshot(VirtualMachineSnapshotTree[] snapshots, string snaspshotname, ref VirtualMachineSnapshot v)
        {
            // A null child list throws here, and the caller's catch stops the search for that
            // branch only.
            foreach (var snapshot in snapshots)
            {
                try
                {
                    if (snapshot.Name == snaspshotname)
                    {
                        v = new VirtualMachineSnapshot((VimClient)Client.GetHiddenNativeInstance(), snapshot.Snapshot);
                        // break only ends this level of the loop. The outer levels keep recursing,
                        // and a later match with the same name overwrites v.
                        break;
                    }
                    FindSnapshot(snapshot.ChildSnapshotList, snaspshotname, ref v);
                }
                catch{}
            }
        }

        public string SnapshotReferenceID
        {
            // This throws when the machine has no current snapshot. SnapshotState can be checked
            // first.
            get { return _nativeInstance.Snapshot.CurrentSnapshot.Value.ToString(); }
        }

        public IVirtualMachineSnapshot Snapshot
        {
            get
            {
                // The snapshot wrapper is cached. After the snapshot changes, use
                // RefreshSnapshotViewData or GetSnapshotInstance to rebuild it.
                if (_currentSnapshot == null)
                    _currentSnapshot = GetSnapshotInstance(_nativeInstance.Client);

                return _currentSnapshot;
            }
        }

        /// <summary>
        /// Refreshes snapshot view data with the current one.
        /// </summary>
        public IVirtualMachineSnapshot RefreshSnapshotViewData(IVirtualClient client)
        {
            if (!EnsureSession()) return null;

            // Snapshot view data is refreshed only for running machines, and null is returned
            // otherwise.
            if (!IsPoweredOn)
                return null;

            try
            {
                // This call replaces _currentSnapshot as a side effect, and the next lines rely on
                // that.
                GetSnapshotInstance(client);
                if (_msgSender != null)
                    _msgSender.SendMessage("Updating snapshot view data.");
                _currentSnapshot.UpdateViewData();
                return _currentSnapshot;
            }
            catch (Exception e)
            {
                _msgSender.SendError("RefreshSnapshotViewData failed. Error was : "+ e.ToStringComplete());
            }
            return null;
        }

        /// <summary>
        /// Returns a snapshot instance.
        /// </summary>
        public IVirtualMachineSnapshot GetSnapshotInstance(IVirtualClient client)
        {            
            // The client passed in replaces the stored Client for all later calls.
            Client = client;
            return GetSnapshotInstance((VimClient)client.GetHiddenNativeInstance());
        }

        /// <summary>
        /// Creates an snapshot instance from an existing Vimclient.
        /// </summary>
        private IVirtualMachineSnapshot GetSnapshotInstance(VimClient client)
        {
            _currentSnapshot = new VMWareVirtualMachineSnapshot(new VirtualMachineSnapshot(client, _nativeInstance.Snapshot.CurrentSnapshot));
            return _currentSnapshot;
        }

        public string SnapshotState
        {
            get {
                if (_nativeInstance == null) return "vm=null";
                if (_nativeInstance.Snapshot == null) return "vm.Snapshot==null";
                if (_nativeInstance.Snapshot.CurrentSnapshot == null) return "vm.Snapshot.CurrentSnapshot==null";
                if (string.IsNullOrEmpty(_nativeInstance.Snapshot.CurrentSnapshot.Value)) return "vm.Snapshot.CurrentSnapshot.Value==empty";
                return "valid";
            }
        }

        public IEnumerable<IVirtualDisk> GetDiskDevices()
        {
            if (!EnsureSession()) return null;
            // While a snapshot is loaded, its disks are reported instead of the live
            // configuration, because the devices can differ after the snapshot is taken.
            if (_currentSnapshot != null)
                return _currentSnapshot.GetDiskDevices(this);
            
            var l = new List<IVirtualDisk>();
            
            foreach (var device in _nativeInstance.Config.Hardware.Device)
                if (device is VirtualDisk)
                    l.Add(new VMWareVirtualDisk((VirtualDisk)device, this));
            
            return l;
        }

        public void Consolidate()
        {
            if (!EnsureSession()) return;
            _nativeInstance.ConsolidateVMDisks();
        }

        private bool EnsureSession()
        {
            try
            {
                // Refresh is used as a session check. Any exception is reported and turns into a
                // false, silent no-op for the caller.
                Client.Refresh();
                return true;
            }
            catch(Exception e)
            {
                if (_msgSender != null)
                    _msgSender.SendError(e.Message);
                return false;
            }
        }

        public void PowerOff()
        {
            if (!IsPoweredOn) return;
            _nativeInstance.PowerOffVM();
        }

        public bool IsPoweredOn
        {
            get
            {
                return _nativeInstance.Runtime.PowerState == VirtualMachinePowerState.poweredOn;
            }
        }

        public string MachineInternalUniqueId
        {
            get { return _nativeInstance.Config.Uuid; }
        }

        public string ReferenceID
        {
            get
            {
                return _nativeInstance.MoRef.Value;
            }
        }

        public string ReferenceState
        {
            get {
                if (_nativeInstance == null) return "vm=null";
                if (_nativeInstance.MoRef == null) return "vm.Moref==null";
                if (string.IsNullOrEmpty(_nativeInstance.MoRef.Value)) return "vm.Moref.Value==empty";
                return "valid";
            }
        }

        public object GetHiddenNativeInstance()
        {
            return _nativeInstance;
        }

        /// <summary>
        /// Enables the persistent changes tracking mechanism on the virutal machine.
        /// </summary>
        /// <remarks>
        /// From VMWare: After you enable changed block tracking on a virtual machine,
        /// the .ctk file monitors the virtual machine and stores metadata about the
        /// disk changes and some files are added to the virtual machine directory
        /// The changed block tracking mechanism works on block data rather than
        /// on individual files. When several small changes have occurred in many locations
        /// throughout a disk, or data has been moved or re-organized within a file, the
        /// entire file is copied to the .delta.vmdk file as all blocks within the file
        /// have changed.
        /// </remarks>
        public void EnableDiskChangesTracking()
        {
            SetSetting("ctkEnabled", "true");
            // ctkEnabled must be set both for the whole machine and for each disk. The per-disk
            // key is built from the bus number of the disk's controller plus the unit number.
            // Example: a controller on bus 0 and unit 1 give scsi0:1.ctkEnabled. All disks are
            // assumed to be on scsi-named controllers, and a missing controller throws.
            foreach (var disk in _nativeInstance.Config.Hardware.Device.Where(x=>x is VirtualDisk))
            {
                SetSetting("scsi" + _nativeInstance.Config.Hardware.Device.Where(d=>d.Key==disk.ControllerKey).Select(x=>(VirtualController)x).FirstOrDefault().BusNumber + ":"+disk.UnitNumber+".ctkEnabled", "true");
            }
        }

        /// <summary>
        /// Setting to enable quiescing on the guest as a requisite to liquid backup.
        /// </summary>
        /// <remarks>
        /// Snapshots with quiesce on are said to be "application quiet" meaning having
        /// virtual disks in such a state that would allow to run applications on them
        /// like if it where running as a normal operating system without being crashed.
        /// disk.enableUUID setting is required for windows machines and is understook to
        /// be the method to tell the OS he shoould participate in "syncs" this tool is
        /// a requisite
        /// </remarks>
        public void EnableQuiescing(bool enable)
        {
            // bool.ToString() gives "True" or "False", so the value is lowercased to the form the
            // vmx uses.
            SetSetting("disk.EnableUUID", enable.ToString().ToLower());
        }       

        /// <summary>
        /// Sets one vmconfig parameter
        /// </summary>
        public void SetSetting(string name, string value)
        {
            //first we check if the setting is not in the machine settins
            foreach (var setting in _nativeInstance.Config.ExtraConfig)
            {
                // The comparison is case- and whitespace-insensitive and needs both key and value
                // to match. The same key with a different value is written again.
                if (setting.Key.ToLower().Trim() == name.ToLower().Trim()
                    && setting.Value.ToString().ToLower().Trim() == value.ToLower().Trim())
                    //the setting is already there, no configuration needed
                    return;
            }

            var configSpec = new VirtualMachineConfigSpec();
            var setting2 = new OptionValue();
            setting2.Key = name;
            setting2.Value = value;
            configSpec.ExtraConfig = new OptionValue[1];
            configSpec.ExtraConfig[0] = setting2;
            try
            {
                // Only the single changed option is sent. ExtraConfig entries not listed in the
                // spec are left unchanged.
                _nativeInstance.ReconfigVM(configSpec);
            }
            catch (Exception e)
            {
                // Reconfiguration failures caused by the licence are ignored silently. On such
                // hosts the setting is simply not applied.
                if (e.ToString().IndexOf("Current license") != -1) return;
                if (e.ToString().IndexOf("RestrictedVersion") != -1) return;

                MessageManager.Instance.Send(MessageType.Error, this, "Rconfiguration of setting [" + name + "] to [" + value + "] failed for machine " + _nativeInstance.Name + ". Error was:" + e.ToStringComplete());
            }
        }

        #region IVirtualMachine Members

        /// <summary>
        /// Creates a virtual machine from the current instance.
        /// </summary>
        public CreateResult Create(IVirtualClient client, List<Variable> diskspec, string configfolder, string machinename, string hostfolder, string hostdatastore, string hostresourcepool)
        {
            // "^" is passed as the pool name when none is given, so the client looks up its
            // default resource pool by that name.
            if (string.IsNullOrEmpty(hostresourcepool))
                hostresourcepool = "^";

            _msgSender = client.MessageCenter;
            
            Folder folder = (Folder)client.GetDefaultServiceEntity<Folder>(hostfolder);
            Datastore datastore = (Datastore)client.GetDefaultServiceEntity<Datastore>(hostdatastore);
            VMware.Vim.HostSystem hostserver = (VMware.Vim.HostSystem)client.GetDefaultServiceEntity<VMware.Vim.HostSystem>();
            ResourcePool pool = (ResourcePool)client.GetDefaultServiceEntity<ResourcePool>(hostresourcepool);

            //machine specification loading configuration and disk data
            VirtualMachineConfigSpec spec = LoadMachineConfiguration(configfolder);
            // The returned disk list is not used. Only the exceptions from a missing or unreadable
            // disks.xml reach the caller.
            LoadMachineDisks(configfolder);
            // The spec is rebuilt against the target datastore before either path runs, but only
            // the API path uses it. The SSH path rewrites the raw vmx instead.
            spec = GetVMConfigAsLocal(spec, diskspec, machinename, datastore);

            //create the virtual machine, various methods are used depending on the license.
            //free hypervisors do not expose the needed APIs, therefore we must go direclty
            //to the ESX and manipulate the machine files directly.
            if (client.IsLimitedLicense)
            {
                using (var ssh = GetSSHClient(client))
                {
                    // The folder path is quoted for the shell. The vmx path stays unquoted here
                    // because SFTP takes it as a plain path, and it is quoted only where it is
                    // passed to vim-cmd.
                    var machinefolder = QuoteShellArgument("/vmfs/volumes/" + hostdatastore + "/" + machinename);
                    var machinevmx = "/vmfs/volumes/" + hostdatastore + "/" + machinename + "/" + machinename+".vmx";
                    ExecSsh(ssh, client, "Creating virtual machine folder container " + machinefolder, "mkdir " + machinefolder);
                    // The first .vmx in the config folder is used. First() throws when the folder
                    // has none, so the export must have been run before this.
                    var vmxfile = Path.GetFileName(Directory.GetFiles(configfolder, "*.vmx").First());
                    var vmconfig = TranslateVMX(File.ReadAllLines(Path.Combine(configfolder, vmxfile)), diskspec, machinename);
                    // The vmx is staged in a temp file so SFTP can stream it from disk. The temp
                    // file is not deleted afterwards.
                    var tfile = Path.GetTempFileName();                    
                    
                    File.WriteAllText(tfile, vmconfig);
                    client.MessageCenter.SendMessage("Uploading virtual machine vmx data to "+machinevmx);
                    using (var sftp = new Renci.SshNet.SftpClient(ssh.ConnectionInfo))
                    {
                        sftp.Connect();
                        using (var fs = File.OpenRead(tfile))
                        {
                            // The true argument lets the upload overwrite an existing vmx at the
                            // same path.
                            sftp.UploadFile(fs, machinevmx, true);
                        }
                    }
                    // The machine shows up on the host only after this registration. Until then
                    // the folder and vmx are plain files on the datastore.
                    ExecSsh(ssh, client, "Configuration completed. Registering virtual machine on host", "vim-cmd solo/registervm " + QuoteShellArgument(machinevmx));
                }
                //vm registration is triggered by the ssh commands, wich at this point should be
                //completed.
                client.MessageCenter.SendMessage("Machine registration complete.");
            }
            else
            {
                //API capable hypervisors
                client.MessageCenter.SendMessage("Creating virtual machine on host (API direct mode). Pool=" + hostresourcepool + ". Host="+hostserver.MoRef + ". DataStore="+hostdatastore);
                // The call is on the API path, so a null folder, pool or host from the lookups
                // throws here.
                folder.CreateVM(spec, pool.MoRef, hostserver.MoRef);
            }            
            //no exceptions imply success for all cases, we're good here.
            return CreateResult.CreatedFinal;
        }

        /// <summary>
        /// Wraps a value in single quotes for use as one argument of a remote shell command.
        /// </summary>
        private static string QuoteShellArgument(string value)
        {
            // Each embedded single quote becomes '\'' so the value stays one argument. Example:
            // a'b becomes 'a'\''b'. A null value becomes ''.
            return "'" + (value ?? string.Empty).Replace("'", "'\\''") + "'";
        }

        public string TranslateVMX(string[] lines, List<Variable> diskspec, string machinename)
        {
            var res = new List<string>();

            foreach (var line in lines)
            {
                // nvram and swap-file entries are dropped so the host regenerates them for the new
                // machine. Any line containing these words anywhere is removed, not just its key.
                if (line.IndexOf("nvram") == -1 && line.IndexOf("sched.swap.derivedName") == -1)
                {
                    // IndexOf(...)==0 means the line starts with the key, and the match is
                    // case-sensitive.
                    if (line.IndexOf("displayName") == 0) res.Add("displayName = \""+machinename+"\"");
                    else if (line.IndexOf("extendedConfigFile") == 0) res.Add("extendedConfigFile = \""+machinename+".vmxf\"");
                    else
                        res.Add(line);
                }
            }

            for (var i = 0; i < res.Count; i++)
            {
                // The search is case-insensitive, so both fileName and filename keys match. It
                // only considers lines on ide or scsi devices.
                if (res[i].ToLower().IndexOf(".filename") != -1)
                {
                    //find the record
                    if (res[i].StartsWith("ide", StringComparison.OrdinalIgnoreCase) || res[i].StartsWith("scsi", StringComparison.OrdinalIgnoreCase))
                    {
                        //with a VMW Snapshot is the VMDK named 1_{GUID} so we can check for it and the unmodified records.
                        var filename = res[i].Substring(res[i].IndexOf("=") + 1);
                        filename = filename.Replace("\"", string.Empty).Trim();

                        // weight is the 1-based position of the item in diskspec, and it must
                        // match the counter prefix that FixVMXContents wrote. Example: the second
                        // item with Key "disk.vmdk" matches a filename of "2_disk.vmdk".
                        int weight = 1;
                        foreach (var item in diskspec)
                        {
                            //do we have specifications for the disk file ?
                            if (filename.Equals(weight + "_" + item.Key, StringComparison.OrdinalIgnoreCase) ||
                                filename.Equals(item.UniqueKey, StringComparison.OrdinalIgnoreCase))
                            {
                                // Everything before the first "=" is kept and only the value is
                                // replaced, so the device key stays the same.
                                res[i] = res[i].Substring(0, res[i].IndexOf("=")) + " = \"" + item.Value + "\"";
                                break;
                            }
                            weight++;
                        }
                    }
                }
            }

            // The output uses CRLF line endings no matter what the input used.
            return string.Join("\r\n", res);
        }

        public void Realize(IVirtualClient client, string machinename, string hostdatastore)
        {

        }

        private Renci.SshNet.ConnectionInfo GetConnectionInfo(IVirtualClient client)
        {
            var conn = client.APIProvider.LastHypervisor.GetSSHConnection();
            var kbauth = new Renci.SshNet.KeyboardInteractiveAuthenticationMethod(conn.UserName);
            kbauth.AuthenticationPrompt += (s, e) =>
            {
                foreach (var prompt in e.Prompts)
                {
                    if (prompt.Request.ToLower().IndexOf("password") != -1)
                        prompt.Response = conn.Password;
                }
            };

            var ssh = new Renci.SshNet.ConnectionInfo(client.APIProvider.LastHypervisor.Name, conn.Port, conn.UserName,
                                                        new Renci.SshNet.PasswordAuthenticationMethod(conn.UserName, conn.Password),
                                                        kbauth);

            return ssh;
        }

        private Renci.SshNet.SshClient GetSSHClient(IVirtualClient client)
        {
            client.MessageCenter.SendMessage("Connecting trough SSH to " + client.APIProvider.LastHypervisor.Name);
            var i = GetConnectionInfo(client);
            var ssh = new Renci.SshNet.SshClient(i);
            ssh.Connect();
            return ssh;
        }

        private string ExecSsh(Renci.SshNet.SshClient ssh, IVirtualClient client, string description, string command)
        {
            client.MessageCenter.SendMessage(description);
            var res = ssh.RunCommand(command);
            client.MessageCenter.SendMessage(client.APIProvider.LastHypervisor.Name + "(SSH):" +( string.IsNullOrEmpty(res.Result) ? "Ok.":res.Result.Replace("\n", " ")));
            return res.Result;
        }

        /// <summary>
        /// Saves the virtual machine configuration to a local folder
        /// </summary>
        /// <remarks>
        /// When using the HTTP method some problems may occur because the API is not
        /// foreseeing individual cases:
        /// 1) A limited license exists and the SSH must be used instead
        /// 2) .cfg files MUST be saved, otherwise only the first boot can be used.
        /// </remarks>
        public void ExportMachineConfig(string targetfolder, VMachine machinedata, InfrastructureNode host)
        {
            _msgSender.SendMessage("Saving machine configuration data to " + targetfolder);

            string vmxenpoint = Client.ServiceAddress;
            vmxenpoint = vmxenpoint.Substring(0, vmxenpoint.LastIndexOf("sdk") - 1);
            vmxenpoint = vmxenpoint + "/folder/" + GetVMX() + "?dcPath=" + GetVirtualMachineDataCenter().Name + "&dsName=" + GetVirtualMachineDataStore();
            vmxenpoint = vmxenpoint.Replace(" ", "%20");
            // Spaces, underscores and backslashes are escaped by hand, and other characters are
            // left unescaped.
            vmxenpoint = vmxenpoint.Replace("_", "%5f");
            vmxenpoint = vmxenpoint.Replace("\\", "%5c");

            try
            {
                var localvmx = Path.Combine(targetfolder, _nativeInstance.Name + ".vmx");
                System.Net.WebClient dw = new System.Net.WebClient();
                dw.Credentials = new System.Net.NetworkCredential(Client.Username, Client.Password);
                // This downloads the vmx through the host's /folder file URL with the client
                // credentials. Any failure here is swallowed, so the export continues with only
                // the XML spec.
                dw.DownloadFile(vmxenpoint, localvmx);

                FixVMXContents(localvmx, machinedata, host, VMXFixMode.LocalRun);
            }
            catch (Exception)
            {
            }
            try
            {
                // The XML spec and disk list are written even if the vmx download failed.
                SaveConfiguration(targetfolder, machinedata, Client);
            }
            catch (Exception ex)
            {
                this._msgSender.SendMessage(MessageType.Error, "SaveConfiguration failed. [REPORT] Error was:" + ex.ToStringComplete());
            }
        }

        /// <summary>
        /// Translates a machine configuration according to its target destination
        /// </summary>
        private void FixVMXContents(string localvmx, VMachine machinedata, InfrastructureNode host, VMXFixMode mode)
        {
            //LocalRun mode: fixes relative path to absolute and controllerN:M to its virtual counterpart.
            //Restore ode: Fixes relative path to absolute.
            var lines = File.ReadAllLines(localvmx);
            // counter follows the order of machinedata.Disks and increases even when a disk's key
            // is not found. This keeps the "N_" prefixes lined up with the diskspec weight in
            // TranslateVMX.
            int counter = 1;
            string key;

            //for deployments, all disk are deployed without the wrapping machine folder, as the deployment
            //mechanism is purely feature/load based. The resulting VMX will have controller:dev records pointing
            //to absolute paths in the datastore root. This will be translated to controller:dev to local path
            //bindings on deployment.
            foreach (var l in machinedata.Disks)
            {
                //Disk file name record: controller type + bus number + ":" + device number
                key = l.ControllerType.ToString().ToLower() + l.BusNumber.ToString() + ":" + l.DeviceNumber.ToString() + ".fileName";
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith(key, StringComparison.OrdinalIgnoreCase))
                    {
                        //We need to find the disk:filename and replaced either for absolute or virtual controller path.
                        if (host.IsLimitedLicense)
                        {
                            //Need to replace absolute name with device path
                            lines[i] = key + " = \"" + l.ControllerType.ToString().ToLower() + l.BusNumber.ToString() + "-" + l.DeviceNumber.ToString() + "-" + l.BusNumber.ToString() + "-" + l.PhysicalFile + "\"";
                        }
                        else
                        {
                            lines[i] = key + " = \"" + counter.ToString() + "_" + l.PhysicalFile + "\"";
                        }
                        //no need to search more within these lines for this disk.
                        break;
                    }
                }
                counter++;
            }
            File.WriteAllLines(localvmx, lines);
        }

        /// <summary>
        /// Returns the VMX file path for the current machine in the relative VMWare directory notation
        /// </summary>
        private string GetVMX()
        {
            try
            {
                // Removes the "[datastore]" prefix to leave a path relative to the datastore. Any
                // error returns an empty string, which leaves the URL without a file path.
                return _nativeInstance.Config.Files.VmPathName.Replace("[" + GetVirtualMachineDataStore() + "]", "").Trim();
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Returns the virtual machine running datastore
        /// </summary>
        private string GetVirtualMachineDataStore()
        {
            try
            {
                foreach (var item in _nativeInstance.Config.DatastoreUrl)
                {
                    // The datastore is the one whose bracketed name starts the vmx path.
                    if (_nativeInstance.Config.Files.VmPathName.IndexOf("[" + item.Name + "]") == 0)
                        return item.Name;                    
                }
            }
            catch { }
            return string.Empty;
        }

        /// <summary>
        /// Decodes the VDisk configuration files given by an input directory
        /// </summary>
        /// <returns>May return null</returns>
        public List<VDisk> LoadMachineDisks(string sourcefolder)
        {
            return Selriza.Windows.Serialization.Xml.Load<List<VDisk>>(Path.Combine(sourcefolder, "disks.xml"));
        }

        /// <summary>
        /// Decodes the VMconfig configuration file given by a local directory
        /// </summary>
        /// <returns>May return null</returns>
        public VirtualMachineConfigSpec LoadMachineConfiguration(string sourcefolder)
        {
            return Selriza.Windows.Serialization.Xml.LoadTypes<VirtualMachineConfigSpec>(Path.Combine(sourcefolder, "vmconfig.xml"), GetSerializableTypes());
        }

        /// <summary>
        /// Saves the current virtual machine configuration into a local folder
        /// </summary>
        /// <param name="outputfolder">Target folder</param>
        public void SaveConfiguration(string outputfolder, VMachine vmachine, IVirtualClient client)
        {
            SaveVMSpec(Path.Combine(outputfolder, "vmconfig.xml"), GetConfiguration());
            Selriza.Windows.Serialization.Xml.Save(Path.Combine(outputfolder, "disks.xml"), GetVDisks());
        }

        /// <summary>
        /// Saves the current configuration to the specified file
        /// </summary>
        /// <param name="filename">Output file path</param>
        public void SaveVMSpec(string filename, VirtualMachineConfigSpec config)
        {
            Selriza.Windows.Serialization.Xml.SaveTypes(filename, config, GetSerializableTypes());
        }

        private Type[] GetSerializableTypes()
        {
            return new Type[]{
                    typeof(VirtualBusLogicController),
                    typeof(VirtualEthernetCardNetworkBackingInfo),
                    typeof(VirtualEthernetCardLegacyNetworkBackingInfo),
                    typeof(VirtualEthernetCardDistributedVirtualPortBackingInfo),
                    typeof(VirtualE1000),
                    typeof(VirtualE1000e),
                    typeof(VirtualVmxnet2),
                    typeof(VirtualVmxnet3),
                    typeof(VirtualEthernetCard),
                    typeof(DistributedVirtualPort),
                    typeof(DistributedVirtualSwitchPortConnection),
                    typeof(VirtualSoundCardDeviceBackingInfo),
                    typeof(VirtualSoundCard),
                    typeof(VirtualSoundBlaster16),
                    typeof(VirtualDisk),
                    typeof(VirtualDiskFlatVer2BackingInfo),
                    typeof(VirtualDiskRawDiskMappingVer1BackingInfo),
                    typeof(VirtualDiskSparseVer2BackingInfo),
                    typeof(VirtualCdromRemoteAtapiBackingInfo),
                    typeof(VirtualCdromRemotePassthroughBackingInfo),
                    typeof(VirtualCdromAtapiBackingInfo),
                    typeof(VirtualCdromIsoBackingInfo),
                    typeof(VirtualCdromPassthroughBackingInfo),
                    typeof(VirtualCdrom),
                    typeof(VirtualLsiLogicController),
                    typeof(VirtualLsiLogicSASController),
                    typeof(VirtualPCNet32),
                    typeof(VirtualIDEController),
                    typeof(ConcurrentAccess),
                    typeof(ToolsImageNotAvailable),
                    typeof(VmToolsUpgradeFault),
                    typeof(FileAlreadyExists)};
        }

        /// <summary>
        /// Gets the virtual machine disk files
        /// </summary>
        private List<VDisk> GetVDisks()
        {
            List<VDisk> dsks = new List<VDisk>();

            VirtualDevice[] list = null;
            try
            {
                // When a snapshot exists, its frozen device list is used, so the exported disk
                // files are those of the snapshot. Any failure falls back to the live
                // configuration.
                if (_nativeInstance.Snapshot != null && _nativeInstance.Snapshot.CurrentSnapshot != null)
                {
                    var s = new VirtualMachineSnapshot((VimClient)Client.GetHiddenNativeInstance(), _nativeInstance.Snapshot.CurrentSnapshot);
                    s.UpdateViewData();
                    list = s.Config.Hardware.Device;
                }
                else
                    list = _nativeInstance.Config.Hardware.Device;
            }
            catch
            {
                list = _nativeInstance.Config.Hardware.Device;
            }

            foreach (var device in list)
            {
                if (device is VirtualDisk)
                {   
                    VirtualDiskInfo dsk = new VMWareVirtualDisk((VirtualDisk)device, this).DiskInfo;
                    var file = dsk.FileName;
                    // Only the file name after the last "/" is kept, and the datastore and folder
                    // parts are dropped.
                    file = file.Substring(file.LastIndexOf("/") + 1);
                    dsks.Add(new VDisk() { GUID=dsk.Uuid, PhysicalFile=file });
                }
            }

            return dsks;
        }

        /// <summary>
        /// Translates a machine configuration to be used as an standalone one.
        /// </summary>
        /// <remarks>
        /// Collapse propertires with one option with only one option allowed and remove general
        /// references to devices or objects outside the machine context.
        /// </remarks>
        private VirtualMachineConfigSpec GetVMConfigAsLocal(VirtualMachineConfigSpec config, List<Variable> diskspec, string machinename, Datastore localdatastore)
        {
            VirtualMachineConfigSpec vmspec = new VirtualMachineConfigSpec();
            VirtualDevice device;
            VirtualDeviceConfigSpec devspc = new VirtualDeviceConfigSpec();
            List<VirtualDeviceConfigSpec> devspecs = new List<VirtualDeviceConfigSpec>();
            string deviceName;
            VirtualDisk vdisk;
            VirtualDiskInfo depinfo;

            int counter = 1;

            vmspec.Name = machinename;
            vmspec.Uuid = config.Uuid;
            vmspec.Files = new VirtualMachineFileInfo();
            // A datastore path in the form "[ds] name/". The host places the vmx inside this
            // folder.
            vmspec.Files.VmPathName = "[" + localdatastore.Name + "]" + " " + vmspec.Name + "/";
            vmspec.Files.SnapshotDirectory = "[" + localdatastore.Name + "]" + " " + vmspec.Name + "/";            
            vmspec.GuestId = config.GuestId;
            vmspec.Version = config.Version;
            vmspec.NumCPUs = config.NumCPUs;
            vmspec.MemoryMB = config.MemoryMB;
            vmspec.NumCoresPerSocket = config.NumCoresPerSocket;
            vmspec.Tools = config.Tools;

            foreach (VirtualDeviceConfigSpec spec in config.DeviceChange)
            {
                devspc = new VirtualDeviceConfigSpec();
                device = spec.Device;
                deviceName = device.GetType().ToString();
                deviceName = deviceName.Substring(deviceName.LastIndexOf(".") + 1);
                switch (deviceName)
                {
                    case "VirtualDisk":
                        vdisk = (VirtualDisk)device;
                        depinfo = new VMWareVirtualDisk(vdisk, this).DiskInfo;
                        // continue here skips the disk, so it is not added to the changes below.
                        if (depinfo.Unsupported) continue;

                        VirtualDiskFlatVer2BackingInfo newdiskinfo = new VirtualDiskFlatVer2BackingInfo();
                        // Recreated disks are always thin-provisioned, whatever the source used.
                        newdiskinfo.ThinProvisioned = true;
                        newdiskinfo.Uuid = depinfo.Uuid;
                        newdiskinfo.DiskMode = depinfo.DiskMode;
                        newdiskinfo.Datastore = localdatastore.MoRef;

                        // The disk file name is looked up by Key. With no match, the name falls
                        // back to machine name plus a 1-based counter. Example: machine "web"
                        // gives web1.vmdk, then web2.vmdk.
                        Variable v = (diskspec.Where(x => x.Key == Path.GetFileName(depinfo.FileName))).FirstOrDefault();
                        if (v == null)
                        {
                            v = new Variable();
                            v.Value = vmspec.Name + (counter).ToString();
                        }

                        
                        newdiskinfo.FileName = "[" + localdatastore.Name + "] " + vmspec.Name + "/" + v.Value;
                        //Because deltas accept no name, their media name is already included as virutalmashine_-0000n.vmdk
                        //but under this case we do enforce a vmdk file extension to be given therefore we add it "flat" and regular disks only.
                        if (newdiskinfo.FileName.IndexOf(".vmdk") == -1)
                            newdiskinfo.FileName += ".vmdk";

                        if (_msgSender != null)
                            _msgSender.SendMessage(MessageType.Information, "Reconfiguring vm disk as " + newdiskinfo.FileName);

                        vdisk.Backing = newdiskinfo;

                        devspc.Device = vdisk;
                        devspc.Operation = VirtualDeviceConfigSpecOperation.add;
                        devspc.FileOperation = VirtualDeviceConfigSpecFileOperation.create;
                        counter++;
                        break;
                    case "VirtualIDEController":
                    case "VirtualBusLogicController":
                    case "VirtualLsiLogicController":
                    case "VirtualLsiLogicSASController":
                        devspc.Device = device;
                        devspc.Operation = VirtualDeviceConfigSpecOperation.add;
                        break;
                    case "VirtualCdrom":
                    case "VirtualPCNet32":
                    case "VirtualE1000":
                    case "VirtualVmxnet2":
                    case "VirtualVmxnet3":
                        devspc.Device = device;
                        devspc.Operation = VirtualDeviceConfigSpecOperation.add;

                        //distributed virtual switch data needs to be parsed to avoid collisions
                        if (devspc.Device.Backing != null && devspc.Device.Backing.ToString().ToLower().Contains("distributed"))
                        {
                            var portProp = devspc.Device.Backing.GetType().GetProperty("Port");
                            if (portProp != null)
                            {
                                var p = portProp.GetValue(devspc.Device.Backing, null);
                                if (p != null)
                                {
                                    var keyProp = p.GetType().GetProperty("PortKey");
                                    if (keyProp != null)
                                        keyProp.SetValue(p, null, null);
                                }
                            }
                        }
                        break;
                    default:
                        // Device types not listed are left out of the spec entirely.
                        continue;
                }

                devspecs.Add(devspc);
            }

            vmspec.DeviceChange = devspecs.ToArray();

            return vmspec;
        }


        /// <summary>
        /// Returns the VMConfiguration, translated as portable configuration if required
        /// </summary>
        private VirtualMachineConfigSpec GetConfiguration()
        {
            // This mirrors GetVMConfigAsLocal but keeps the original paths and datastore.
            // Unsupported disks are left out of the spec here too.
            VirtualDeviceConfigSpec devspec = new VirtualDeviceConfigSpec();
            List<VirtualDeviceConfigSpec> devspecs = new List<VirtualDeviceConfigSpec>();

            VirtualMachineConfigSpec vmspec = new VirtualMachineConfigSpec();
            vmspec.Name = _nativeInstance.Config.Name;
            vmspec.Uuid = _nativeInstance.Config.Uuid;
            vmspec.Files = new VirtualMachineFileInfo();
            vmspec.Files.VmPathName = _nativeInstance.Config.Files.VmPathName;
            vmspec.Files.SnapshotDirectory = _nativeInstance.Config.Files.SnapshotDirectory;
            vmspec.GuestId = _nativeInstance.Config.GuestId;
            vmspec.Version = _nativeInstance.Config.Version;
            vmspec.NumCPUs = _nativeInstance.Config.Hardware.NumCPU;
            vmspec.MemoryMB = _nativeInstance.Config.Hardware.MemoryMB;
            vmspec.NumCoresPerSocket = _nativeInstance.Config.Hardware.NumCoresPerSocket;
            vmspec.Tools = _nativeInstance.Config.Tools;

            foreach (VirtualDevice device in _nativeInstance.Config.Hardware.Device)
            {                
                devspec = new VirtualDeviceConfigSpec();
                var deviceName = device.GetType().ToString();
                switch (deviceName.Substring(deviceName.LastIndexOf(".") + 1))
                {
                    case "VirtualDisk":
                        var vdisk = (VirtualDisk)device;
                        VirtualDiskInfo depinfo = new VMWareVirtualDisk(vdisk, this).DiskInfo;
                        if (depinfo.Unsupported) continue;

                        VirtualDiskFlatVer2BackingInfo newdiskinfo = new VirtualDiskFlatVer2BackingInfo();
                        newdiskinfo.ThinProvisioned = true;
                        newdiskinfo.Uuid = depinfo.Uuid;
                        newdiskinfo.DiskMode = depinfo.DiskMode;
                        // The original datastore file name is kept. GetVMConfigAsLocal rewrites it
                        // on restore.
                        newdiskinfo.FileName = depinfo.FileName;
                        vdisk.Backing = newdiskinfo;

                        devspec.Device = vdisk;
                        devspec.Operation = VirtualDeviceConfigSpecOperation.add;
                        devspec.FileOperation = VirtualDeviceConfigSpecFileOperation.create;
                        break;
                    case "VirtualIDEController":
                    case "VirtualBusLogicController":
                    case "VirtualLsiLogicController":
                    case "VirtualLsiLogicSASController":
                        devspec.Device = device;
                        devspec.Operation = VirtualDeviceConfigSpecOperation.add;
                        break;
                    case "VirtualCdrom":
                    case "VirtualPCNet32":
                    case "VirtualE1000":
                    case "VirtualVmxnet2":
                    case "VirtualVmxnet3":
                        devspec.Device = device;
                        devspec.Operation = VirtualDeviceConfigSpecOperation.add;                        
                        break;
                    default:
                        continue;
                        
                }                

                devspecs.Add(devspec);                
            }

            vmspec.DeviceChange = devspecs.ToArray();

            return vmspec;
        }

        public void MoveToPool(string poolname)
        {

        }

        public void MoveToFolder(string foldername) { }
       
        public bool EndAction(List<IPlugin> plugins)
        {
            return true;
        }

        public bool PrepareForAction(InfrastructureNode node, List<IPlugin> plugins)
        {
            return true;
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            //nothing to do since
            //we are sharing instances
        }

        #endregion

        public void Upload(IVirtualClient client, System.IO.Stream localstream, string remotefile, AuthorizationData auth)
        {
            VimClient c = (VimClient)client.GetHiddenNativeInstance();
            ManagedObjectReference gfmgr = c.ServiceContent.GuestOperationsManager;
            GuestOperationsManager gop = new GuestOperationsManager(c, gfmgr);
            gop.UpdateViewData();

            ManagedObjectReference fmgr = gop.FileManager;
            GuestFileManager gfm = new GuestFileManager(c, fmgr);
            NamePasswordAuthentication auth2 = new NamePasswordAuthentication();
            auth2.Username = auth.UserName;
            auth2.Password = auth.Password;
            auth2.InteractiveSession = auth.IsInteractive;

            // The guest file transfer needs valid guest credentials. The final true overwrites an
            // existing file in the guest.
            var url = gfm.InitiateFileTransferToGuest(this._nativeInstance.MoRef, auth2, remotefile, new GuestWindowsFileAttributes()
            {
                CreateTime = DateTime.Now,
                AccessTime = DateTime.Now,
                ModificationTime = DateTime.Now,
                Hidden = false,
                ReadOnly = false
            }, localstream.Length, true);

            // The whole stream is read into memory and sent as one PUT. The length must be known,
            // so the stream must be seekable.
            var mem = new byte[localstream.Length];
            // Reads until the buffer is full, since a stream may return fewer bytes than asked.
            int got = 0, read;
            while (got < mem.Length && (read = localstream.Read(mem, got, mem.Length - got)) > 0)
                got += read;
            using(var wc = new System.Net.WebClient())
                wc.UploadData(url, "PUT", mem);

            mem = null;            
        }

        private enum VMXFixMode
        {
            LocalRun,
            Restore,
        }
    }
   
}
