/*
 * Wraps a WCF REST channel to the CaldeTia service as one process-wide client that callers reach
 * through Instance. Configure must run before any forwarding method, because it builds the
 * binding, opens the channel and sets the field they all call through. Most methods pass their
 * arguments straight to that channel. A few add client-side work: they retry transfers with
 * growing waits, cache first results in fields, page through large replies, or return empty lists
 * when a call fails. Log messages are queued into an AsyncLogger whose Run loop works on a
 * background thread that the constructor starts.
 */
using Selriza.Logging;
using Selriza.Logging.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Interfaces;
using System.Threading;
using CaldeTia.DataModel.Exchange;
using CaldeTia.DataStore.Model;
using System.IO;
using System.Xml;
using CaldeTia.DataModel.Agents;
using CaldeTia.Jobs;

namespace CaldeTia.DataServices.Client
{
	/// <summary>
	/// Besides forwarding service calls, the class implements ILoggingProvider, so the logging
	/// framework can use it as a log target and reach the server through the same channel.
	/// </summary>
	public class CaldeTiaServiceClient : ILoggingProvider, IDisposable
	{
        /// <summary>
        /// This is the thread that runs the AsyncLogger loop. It is a background thread, so it does
        /// not keep the process alive on exit.
        /// </summary>
        Thread _loggerThread;
        /// <summary>
        /// The logger thread starts as soon as the client is built, before Configure has created
        /// any channel.
        /// </summary>
        public CaldeTiaServiceClient()
        {
            _loggerThread = new Thread(_Logger.Run) { IsBackground = true };
            _loggerThread.Start();
        }

        /// <summary>
        /// Stops the logger and then aborts its thread. Any exception is swallowed, so Dispose
        /// never throws. The channel factory stays open here; Close handles that.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _Logger.Stop();
                _loggerThread.Abort();
            }
            catch { }
        }

        /// <summary>
        /// Holds the shared client that Instance creates on first read. ShutDown resets it to null.
        /// </summary>
        static CaldeTiaServiceClient _dataServiceClient;
        /// <summary>
        /// The client returned here has no endpoint until someone calls Configure on it, for
        /// example Instance.Configure(url).
        /// </summary>
        public static CaldeTiaServiceClient Instance
        {
            get
            {
                if (_dataServiceClient == null)
                {
                    _dataServiceClient = new CaldeTiaServiceClient();
                }
                return _dataServiceClient;
            }
        }

        AsyncLogger _Logger = new AsyncLogger();
        
        /// <summary>
        /// The shared instance must already exist, because this reads the field directly and not
        /// through Instance. After the reset, the next Instance read builds a new client with a new
        /// logger thread.
        /// </summary>
        public static void ShutDown()
        {
            _dataServiceClient.Dispose();
            _dataServiceClient = null;
        }

        public bool IsFailing { get; set; }
        public bool Detecting { get; set; }

        /// <summary>
        /// This is the proxy that every forwarding method calls. It stays null until Configure
        /// runs, so calling those methods earlier raises NullReferenceException.
        /// </summary>
        IServiceContract channel;
        /// <summary>
        /// Kept so that Close can shut down the factory and the channel it created.
        /// </summary>
        ChannelFactory<IServiceContract> _Factory;

        /// <summary>
        /// Uses the server's Address as the endpoint URL.
        /// </summary>
        public CaldeTiaServiceClient Configure(CaldeTiaServer server)
        {
            return Configure(server.Address);
        }

        public CaldeTiaServiceClient Configure(string endpointurl)
        {
            if (!String.IsNullOrEmpty(endpointurl))
            {
                endpointurl = endpointurl.Replace("0.0.0.0", "localhost");
            }
            var endpoint = new EndpointAddress(new Uri(endpointurl));
            // Transport security is used only when the scheme is https; plain http gets none. The
            // 24-hour send and receive timeouts let long transfers finish. Every size and reader
            // quota is raised to Int32.MaxValue so that large lists and byte arrays deserialize.
            // The system default proxy is bypassed.
            var binding = new WebHttpBinding()
            {
                Security = new WebHttpSecurity() { Mode = endpoint.Uri.Scheme == Uri.UriSchemeHttps ? WebHttpSecurityMode.Transport : WebHttpSecurityMode.None },
                ReceiveTimeout = new TimeSpan(24, 0, 0),
                SendTimeout = new TimeSpan(24, 0, 0),
                MaxBufferSize = Int32.MaxValue,
                MaxBufferPoolSize = Int32.MaxValue,
                MaxReceivedMessageSize = Int32.MaxValue,
                UseDefaultWebProxy = false,
                ReaderQuotas = new System.Xml.XmlDictionaryReaderQuotas()
                                        {
                                            MaxArrayLength = Int32.MaxValue,
                                            MaxStringContentLength = Int32.MaxValue,
                                            MaxBytesPerRead = Int32.MaxValue,
                                            MaxDepth = Int32.MaxValue,
                                            MaxNameTableCharCount = Int32.MaxValue
                                        }
            };

            _Factory = new ChannelFactory<IServiceContract>(binding, endpoint);
            _Factory.Endpoint.Behaviors.Add(new ServiceContractBehavior());

            // WCF limits each operation's serializer to 65536 objects by default. Raising
            // MaxItemsInObjectGraph on every operation that has a DataContractSerializer behavior
            // lets large graphs, such as full machine lists, pass.
            foreach (var op in _Factory.Endpoint.Contract.Operations)
            {
                var dataContractBehavior =
                    op.Behaviors.Find<DataContractSerializerOperationBehavior>() as DataContractSerializerOperationBehavior;
                if (dataContractBehavior != null)
                {
                    dataContractBehavior.MaxItemsInObjectGraph = Int32.MaxValue;
                }
            }

            channel = _Factory.CreateChannel();
            // Opened here, before the logger thread and the caller share it: under Mono a channel
            // that two threads open on their first calls throws on one of them.
            ((IClientChannel)channel).Open();
            // Stores the rewritten URL, so it shows localhost and not 0.0.0.0. Returning this lets
            // the caller chain Configure onto Instance.
            EndpointURL = endpointurl;
            return this;
        }

        /// <summary>
        /// Closing the factory also closes the channel it made. Calls through channel then fail
        /// until Configure runs again.
        /// </summary>
        public void Close()
        {
            _Factory.Close();
        }

        public string EndpointURL
        {
            get;
            set;
        }

        /// <summary>
        /// This is a client-side copy of the backup sets. GetBackupSets replaces it, SaveBackupSet
        /// appends new sets, DeleteBackupSet removes one, and ClearClientCaching empties it.
        /// </summary>
        public List<BackupSet> BackupSets = new List<BackupSet>();
        /// <summary>
        /// Filled only by LoadAllTasks.
        /// </summary>
        public List<TaskOperation> PendingPackages = new List<TaskOperation>();
        /// <summary>
        /// Filled on first use by ApplyDefaultMailServer. Later calls to UpdateDefaultMailServer do
        /// not change it.
        /// </summary>
        public MailServer DefaultMailServer;
        /// <summary>
        /// These three caches are filled by the first successful call to GetVariables,
        /// GetLicenseData and GetCloudNetworkShares. They are then reused and not refreshed
        /// anywhere in this class.
        /// </summary>
        List<Variable> _Variables;
        License _lastLicense;
        List<NetworkShare> _lastShares;
        public List<UserDomain> Domains;
        public AuthenticationResult Authentication;
        /// <summary>
        /// Holds domain contents keyed by domain id, filled by the paging loop in GetDomainDetails.
        /// </summary>
        public Dictionary<int, UserDomainContainer> DomainDetails = new Dictionary<int, UserDomainContainer>();

        /// <summary>
        /// Only BackupSets is emptied. The license, variables, shares, domains, configuration and
        /// mail server caches keep their values.
        /// </summary>
        public void ClearClientCaching()
        {
            BackupSets.Clear();
        }

        public void UpdateMachineStatus(int uniqueid, VMachineStatus status)
        {
            channel.UpdateMachineStatus(uniqueid, status);
        }

        /// <summary>
        /// Any failure is turned into an empty list, so callers see a broken connection as "no
        /// nodes".
        /// </summary>
        public List<InfrastructureNode> GetInfrastructureNodes()
        {
            try
            {
                return channel.GetInfrastructureNodes();
            }
            catch
            {
                return new List<InfrastructureNode>();
            }
        }

        /// <summary>
        /// Forwards to the server's GetInfrastructureNodeRefreshState operation.
        /// </summary>
        public ScheduledRefreshStatus GetInfrastructureNodeState(int id)
        {
            return channel.GetInfrastructureNodeRefreshState(id);
        }

        public InfrastructureNode SaveInfrastructureNode(InfrastructureNode node)
        {
            return channel.SaveInfrastructureNode(node);
        }

        public void DeleteInfrastructureNode(InfrastructureNode node)
        {
            channel.DeleteInfrastructureNode(node.UniqueID);
        }

        /// <summary>
        /// Lists nodes through the shared Instance but schedules each one through this client's
        /// channel. If the listing fails, the empty fallback list means nothing is scheduled, and
        /// no error is raised.
        /// </summary>
        public void ScheduleFullInfrastructureNodeRefresh()
        {
            foreach (var node in Instance.GetInfrastructureNodes())
            {
                channel.ScheduleInfrastructureNodeRefresh(node.UniqueID);
            }
        }

        public void ScheduleInfrastructureNodeRefresh(int id)
        {
            channel.ScheduleInfrastructureNodeRefresh(id);
        }

        public InfrastructureNode GetInfrastructureNode(int id)
        {
            return channel.GetInfrastructureNode(id);
        }

        /// <summary>
        /// Makes up to four attempts. After failures at i = 0, 1 and 2 it sleeps 1, 2 and then 3
        /// minutes, so about 6 minutes of waiting pass before the fourth failure throws. The new
        /// exception carries only the last error's message, not the original exception. A null
        /// result means the server returned null.
        /// </summary>
        public VMachine GetVirtualMachineByGUID(int parentid, string guid)
        {
            VMachine result = null;

            for (int i = 0; i < 4; i++)
            {
                try
                {
                    result = channel.GetVirtualMachineByGUID(parentid, guid);
                    break;
                }
                catch (Exception ex)
                {
                    if (i == 3)
                    {
                        throw new Exception("Could not call GetVirtualMachineByGUID on server. Error was:" + ex.Message + ". Tried 3 times in 6 minutes.");
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, i + 1, 0));
                    }

                }
            }
            return result;
        }

        public void RemoveVirtualMachine(int id)
        {
            channel.RemoveVirtualMachine(id);
        }

        public VMachine GetVirtualMachineByName(string machinename)
        {
            return channel.GetVirtualMachineByName(machinename);
        }
        
        public void InvalidateVirtualMachine(int uniqueid, bool invalidate)
        {
            channel.InvalidateVirtualMachine(uniqueid, invalidate);
        }

        public void SetVirtualMachineState(string machinename, VMachineStatusType statustype, bool fromalternateinventory)
        {
            channel.SetVirtualMachineState(machinename, statustype, fromalternateinventory);
        }

        public List<VMachine> GetAllVirtualMachines()
        {
            return channel.GetAllVirtualMachines();
        }

        public List<VMachineBase> GetAllBaseVirtualMachines()
        {
            return channel.GetAllBaseVirtualMachines();
        }

        /// <summary>
        /// Both this and LoadVirtualMachines call GetNodeVirtualMachines. This one takes the node
        /// and passes its UniqueID; the other takes the id directly.
        /// </summary>
        public List<VMachine> GetInfrastructureNodeVirtualMachines(InfrastructureNode node)
        {
            return channel.GetNodeVirtualMachines(node.UniqueID);
        }

        public List<VMachine> LoadVirtualMachines(int parentnode)
        {
            return channel.GetNodeVirtualMachines(parentnode);
        }

        public void SaveVirtualMachine(VMachine machine)
        {
            channel.SaveVirtualMachine(machine);
        }

        public VMachine GetVirtualMachine(int uniqueid)
        {
            return channel.GetVirtualMachine(uniqueid);
        }

        public VMachineStatus GetVirtualMachineState(int uniqueid)
        {
            return channel.GetVirtualMachineState(uniqueid);
        }

        public VMachineStatusType GetVirtualMachineStatusType(int uniqueid)
        {
            return channel.GetVirtualMachineStatusType(uniqueid);
        }

        public void SaveDisasterRecoveryVirtualMachine(VMachine machine)
        {
            channel.SaveDisasterRecoveryVirtualMachine(machine);
        }

        public void DropVirtualMachine(int machineid)
        {
            channel.DropVirtualMachine(machineid);
        }

        public List<VMachine> GetDisasterRecoverMachines(InfrastructureNode node)
        {
            return channel.GetDisasterRecoverMachines(node);
        }

        /// <summary>
        /// These backup-folder calls forward unchanged and keep no client-side state.
        /// </summary>
        public bool AnyBackupIsRunning()
        {
            return channel.AnyBackupIsRunning();
        }

        public bool MergeBackup(string targetfolder)
        {
            return channel.MergeBackup(targetfolder);
        }

        public void FixVMXForLocalRun(int id, string sourcefolder)
        {
            channel.FixVMXForLocalRun(id, sourcefolder);
        }

        public BackupOperation GetBackupOperation(string sourcefolder)
        {
            return channel.GetBackupOperation(sourcefolder);
        }

        public VMachine GetBackupMachine(string sourcefolder)
        {
            return channel.GetBackupMachine(sourcefolder);
        }


        public void SetBackupsetFailedVirtualMachines(string backupguid, string failmessage)
        {
            channel.SetBackupsetFailedVirtualMachines(backupguid, failmessage);
        }


        /// <summary>
        /// Replaces the cache with the new list object the server returned. References that callers
        /// held to the old list keep the old contents.
        /// </summary>
        public List<BackupSet> GetBackupSets()
        {
            BackupSets = channel.GetBackupSets();
            return BackupSets;
        }

        public List<BackupSetState> GetBackupsState()
        {
            return channel.GetBackupsState();
        }

        public BackupSetState GetBackupState(int uniqueid)
        {
            return channel.GetBackupState(uniqueid);
        }

        /// <summary>
        /// Newness is read from the object passed in, before the server call replaces backup with
        /// the returned copy. Only new sets are appended to BackupSets, and the appended object is
        /// the server's copy. Saving an existing set leaves its cached entry unchanged.
        /// </summary>
        public BackupSet SaveBackupSet(BackupSet backup, bool forceful)
        {
            var isnew = backup.IsNew();
            if (forceful)
            {
                backup = channel.SaveBackupSetForceful(backup);
            }
            else
            {
                backup = channel.SaveBackupSet(backup);
            }

            if (isnew)
            {
                BackupSets.Add(backup);
            }
            return backup;
        }

        /// <summary>
        /// The server delete runs first, so if it throws, the cache is left alone. Only the first
        /// cached entry with the same UniqueID is removed.
        /// </summary>
        public void DeleteBackupSet(BackupSet backup)
        {
            channel.DeleteBackupSet(backup.UniqueID);

            for (int i = 0; i < BackupSets.Count; i++)
            {
                if (BackupSets[i].UniqueID == backup.UniqueID)
                {
                    BackupSets.RemoveAt(i);
                    break;
                }
            }
        }

        public BackupSet GetBackupSet(int uniqueid)
        {
            return channel.GetBackupSet(uniqueid);
        }

        public ScheduleConfiguration GetBackupSetScheduleConfiguration(int uniqueid)
        {
            return channel.GetBackupSetScheduleConfiguration(uniqueid);
        }


        /// <summary>
        /// The default server is fetched once and cached. Each backup set gets its own clone, so
        /// editing a set's mail server does not change the cached default. backupset.AlertMailing
        /// must be non-null.
        /// </summary>
        public void ApplyDefaultMailServer(BackupSet backupset)
        {
            if (this.DefaultMailServer == null)
            {
                DefaultMailServer = channel.GetDefaultMailServer();
            }
            backupset.AlertMailing.Server = (MailServer) DefaultMailServer.Clone();
        }

        public List<string> GetRestoreTagetRoots(InfrastructureNode parent)
        {
            return channel.GetRestoreTargetRoots(parent);
        }

        public List<Drive> GetRestoreTargetRootFolders(InfrastructureNode parent)
        {
            return channel.GetRestoreTargetRootFolders(parent);
        }

        public List<string> GetRestoreTargetChildFolders(InfrastructureNode parent, string parentfolder)
        {
            return channel.GetRestoreTargetChildFolders(parent, parentfolder);
        }

        public bool FolderIsWorking(string folder)
        {
            return channel.FolderIsWorking(folder);
        }

        public void Restore(RestoreOperation operation)
        {
            channel.Restore(operation);
        }

        public void RestoreFiles(List<VFileSystemEntry> files, string targetfolder)
        {
            channel.RestoreFiles(files, targetfolder);
        }

        /// <summary>
        /// Builds a share with only Letter set. The server must identify the drive from the letter
        /// alone.
        /// </summary>
        public void RemoveDrive(string letter)
        {
            channel.RemoveDrive(new NetworkShare() { Letter = letter });
        }

        public void RemoveDrive(NetworkShare share)
        {
            channel.RemoveDrive(share);
        }

        /// <summary>
        /// A null or empty list does nothing. Shares are unmounted one at a time, so an exception
        /// stops the loop and leaves the remaining shares mounted.
        /// </summary>
        public void UnmountDrives(List<NetworkShare> shares)
        {
            if (shares == null || shares.Count == 0)
            {
                return;
            }
            foreach (var share in shares)
            {
                channel.UnmountDrive(share);
            }
        }

        public List<NetworkShare> GetOrMountVirtualDisk(int parentnodeid, string vmdkfilename, int partitionindex)
        {
            return channel.GetOrMountVirtualDisk(parentnodeid, vmdkfilename, partitionindex);
        }

        /// <summary>
        /// Forwards to the server's GetMountedVirtualDisks operation.
        /// </summary>
        public List<NetworkShare> GetTemporaryMounts()
        {
            return channel.GetMountedVirtualDisks();
        }

        public int DeduplicatedClone(string source, string destination)
        {
            return channel.DeduplicatedClone(source, destination);
        }

        public List<string> GetAllServerDrives()
        {
            return channel.GetAllServerDrives();
        }

        public Drive GetDrive(string folder)
        {
            return channel.GetDrive(folder);
        }

        /// <summary>
        /// Unlike the string overload, this does not ask the server for a drive. It fetches every
        /// mounted disk and picks the first with a matching UniqueID, or null if there is none.
        /// </summary>
        public NetworkShare GetDrive(int networkshareid)
        {
            return GetAllMountedDisks().Where(x => x.UniqueID == networkshareid).FirstOrDefault();
        }

        public List<Drive> GetDrives()
        {
            return channel.GetDrives();
        }

        public List<string> GetChildFolders(string parentfolder)
        {
            return channel.GetChildFolders(parentfolder);
        }
        
        public string MountDrive(NetworkShare share)
        {
            return channel.MountDrive(share);
        }

        public void UnmountDrive(string letter)
        {
            UnmountDrive(new NetworkShare() { Letter = letter });
        }

        public void UnmountDrive(NetworkShare share)
        {
            channel.UnmountDrive(share);
        }

        public string TouchFolder(InfrastructureNode node, string path)
        {
            return channel.TouchFolder(node, path);
        }

        public void AddMountPoint(NetworkShare share)
        {
            channel.AddMountPoint(share);
        }
        
        public List<NetworkShare> GetAllMountedDisks()
        {
            return channel.GetAllMountedDisks();
        }

        /// <summary>
        /// Picks the first mounted disk whose FileSystem is DeduplicatedDrive, or null when no such
        /// disk is mounted.
        /// </summary>
        public NetworkShare GetDeduplicatedDrive()
        {
            return GetAllMountedDisks().Where(x => x.FileSystem == FileSystemType.DeduplicatedDrive).FirstOrDefault();
        }

        public void CloseMachineHandles()
        {
            channel.CloseMachineHandles();
        }

        /// <summary>
        /// Both entry listings pass false as the second argument to the server.
        /// </summary>
        public List<VFileSystemEntry> GetRootEntries(string virtualdisksfolder)
        {
            return channel.GetRootEntries(virtualdisksfolder, false);
        }

        /// <summary>
        /// A failed listing yields an empty child list, so the caller cannot tell it apart from an
        /// empty folder.
        /// </summary>
        public List<VFileSystemEntry> GetChildEntries(VFileSystemEntry parent)
        {
            try
            {
                return channel.GetChildEntries(parent, false);
            }
            catch
            {
                return new List<VFileSystemEntry>();
            }
        }

        public ServerStatus GetServerStatus()
        {
            return channel.GetGeneralServerStatus();
        }

        public void UpdateDefaultMailServer(MailServer server)
        {
            channel.UpdateDefaultMailServer(server);
        }

        public MailServer GetDefaultMailServer()
        {
            return channel.GetDefaultMailServer();
        }

        public void EnqueueEmail(PendingMail mail)
        {
            channel.EnqueueEmail(mail);
        }

        /// <summary>
        /// Fetches the variables fresh instead of using the _Variables cache, then copies them into
        /// a dictionary. A duplicate Key makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public Dictionary<string, string> GetMailTemplateParts()
        {
            var vars = channel.GetVariables();
            var dic = new Dictionary<string, string>();

            foreach (var item in vars)
            {
                dic.Add(item.Key, item.Value);
            }

            return dic;
        }

        public List<PendingMail> GetPendingMails()
        {
            return channel.GetPendingMails();
        }

        public void SavePendingMail(PendingMail mail)
        {
            channel.SavePendingMail(mail);
        }

        /// <summary>
        /// Errors are swallowed, so a failed poll returns no entries. A later call with the same
        /// highestuid can fetch them again.
        /// </summary>
        public List<LogEntry> GetLogEntries(int highestuid)
        {
            try
            {
                return channel.GetLogEntries(highestuid);
            }
            catch
            {
                return new List<LogEntry>();
            }
        }

        public List<LogEntry> GetLogEntriesByDateSource(string source, DateTime date)
        {
            return channel.GetLogEntriesByDateSource(source, date);
        }

        /// <summary>
        /// The first request starts at midnight of the given day. Each later request starts one
        /// second after the newest CreationDate seen so far, truncated to whole seconds. For
        /// example, a newest entry at 10:15:42.7 leads to a request from 10:15:43. New sets are
        /// appended until the server returns an empty set. A null or empty first reply returns an
        /// empty list.
        /// </summary>
        public List<LogEntry> GetLogEntriesByDate(DateTime date)
        {
            List<LogEntry> entries = channel.GetLogEntriesByDate(new DateTime(date.Year, date.Month, date.Day, 0, 0, 0));
            if (entries == null || entries.Count == 0)
            {
                return entries ?? new List<LogEntry>();
            }

            DateTime max = entries.Max(x => x.CreationDate);
            while (true)
            {
                var newset = channel.GetLogEntriesByDate(new DateTime(max.Year, max.Month, max.Day, max.Hour, max.Minute, max.Second).AddSeconds(1));
                if (newset.Count == 0)
                {
                    break;
                }
                else
                {
                    entries.AddRange(newset);
                    max = entries.Max(x => x.CreationDate);
                }
            }
            return entries;
        }

        /// <summary>
        /// Does not call the server directly. The entry is handed to the AsyncLogger queue, and the
        /// severity is passed as text in SeverityString.
        /// </summary>
        public void Log(string entrytype, string from, string text)
        {
            _Logger.Log(new LogEntry()
                                {
                                    Text = text,
                                    Source = from,
                                    SeverityString = entrytype
                                });
        }

        /// <summary>
        /// Sends one entry over the channel and discards any failure, so logging through here never
        /// throws to its caller.
        /// </summary>
        internal void Log(LogEntry entry)
        {
            try
            {
                channel.Log(entry);
            }
            catch
            {

            }
        }

        /// <summary>
        /// The current OS user and machine names go with the request. Failures are ignored.
        /// </summary>
        public void ClearLogs()
        {
            try
            {
                channel.ClearLogs(Environment.UserName, Environment.MachineName);
            }
            catch
            {
                
            }
        }

        public void TruncateLog(int toindex)
        {
            channel.TruncateLog(toindex);
        }


        public bool Ping()
        {
            return channel.Ping();
        }


        /// <summary>
        /// Returns false when the license lacks HasSecurity. Otherwise it returns the
        /// configuration's EnableSecurity flag. Both values come from caches, so the first read can
        /// block up to six minutes while GetLicenseData retries.
        /// </summary>
        public bool ADSecurityEnabled
        {
            get
            {
                if (!GetLicenseData().HasSecurity)
                {
                    return false;
                }
                return GetInstanceConfiguration().EnableSecurity;
            }
        }


        /// <summary>
        /// Holds the first fetched configuration. AddConfigAdditionalFolder resets it to null so
        /// the next read fetches it again.
        /// </summary>
        InstanceConfiguration _configuration;

        public InstanceConfiguration GetInstanceConfiguration()
        {
            if (_configuration == null)
            {
                _configuration = channel.GetInstanceConfiguration();
            }
            return _configuration;
        }
        
        /// <summary>
        /// The cache is cleared before the server call, so the next GetInstanceConfiguration
        /// fetches the configuration again, whether or not the add succeeded.
        /// </summary>
        public void AddConfigAdditionalFolder(string key, string path)
        {
            _configuration = null;
            channel.AddConfigAdditionalFolder(new Variable() { Key = key, Value = path });
        }

        public void UpdateConfig(InstanceConfiguration config)
        {
            channel.UpdateConfig(config);
        }
        

        public List<Variable> GetVariables()
        {
            if (_Variables == null)
            {
                _Variables = channel.GetVariables();
            }
            return _Variables;
        }

        /// <summary>
        /// A cached license returns at once. Otherwise it uses the same retry schedule as
        /// GetVirtualMachineByGUID: up to four attempts with 1, 2 and 3 minute waits, then a thrown
        /// exception. Only a successful result is stored.
        /// </summary>
        public License GetLicenseData()
        {
            if (this._lastLicense != null)
            {
                return this._lastLicense;
            }

            for (int i = 0; i < 4; i++)
            {
                try
                {
                    _lastLicense = channel.GetLicenseData();
                    break;
                }
                catch (Exception ex)
                {
                    if (i == 3)
                    {
                        throw new Exception("Could not call GetLicenseData on server. Error was:" + ex.Message + ". Tried 3 times in 6 minutes.");
                    }
                    else
                    {
                        Thread.Sleep(new TimeSpan(0, i + 1, 0));
                    }

                }
            }

            return _lastLicense;
        }

        public bool CloudPackageIsPending(CloudDataInformation cloudinfo)
        {
            return channel.CloudPackageIsPending(cloudinfo);
        }

        /// <summary>
        /// The record type is DisasterRecovery when the flag is set and Backup otherwise.
        /// InstanceName and Serial come from the caller's license, not this client's, so the
        /// caller's GetLicenseData may run its own retries.
        /// </summary>
        public void DeleteRemoteStorageMachine(bool isdisasterrecovery, string machinename, CaldeTiaServiceClient caller)
        {
            channel.DeleteRemoteStorageMachine(new CloudDataInformation()
                                                    {
                                                        MachineName = machinename,
                                                        Type = isdisasterrecovery ? TargetElementType.DisasterRecovery : TargetElementType.Backup,
                                                        InstanceName = caller.GetLicenseData().InstanceName,
                                                        Serial = caller.GetLicenseData().Serial
                                                    });
        }

        public long GetUsedCloudQuota(CloudDataInformation cloudinfo)
        {
            return channel.GetUsedCloudQuota(cloudinfo);
        }

        public string GetTargetStorageFolder(CloudDataInformation cloudinfo)
        {
            return channel.GetTargetStorageFolder(cloudinfo);
        }

        /// <summary>
        /// Only the first chunk, at position 0, is fetched with retries. Later chunks go through
        /// GetNextCloudDiffData without retry. The loop either returns or throws on its fourth
        /// failure.
        /// </summary>
        public CloudDiffData GetCloudDiffData(CloudDataInformation cloudinfo)
        {
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    return GetNextCloudDiffData(cloudinfo, 0);
                }
                catch (Exception ex)
                {
                    if (i == 3)
                    {
                        throw new Exception("Could not call GetCloudDiffData on server. Error was:" + ex.Message + ". Tried 3 times in 6 minutes.");
                    }
                    else
                    {
                        Thread.Sleep(new TimeSpan(0, i + 1, 0));
                    }

                }
            }
            return null;
        }


        public void EnsureCloudSize(CloudDataInformation cloudinfo)
        {
            channel.EnsureCloudSize(cloudinfo);
        }

        /// <summary>
        /// Returns the diff data starting at the given position, with no retry.
        /// </summary>
        public CloudDiffData GetNextCloudDiffData(CloudDataInformation cloudinfo, long position)
        {
            return channel.GetCloudDiffData(cloudinfo, position);
        }

        public void SaveVirtualMachineDisksChangeID(CloudDataInformation cloudinfo, List<VDisk> disks)
        {
            channel.SaveVirtualMachineDisksChangeID(cloudinfo, disks);
        }

        public NetworkShare GetServerAsCloudShare(string token)
        {
            return channel.GetServerAsCloudShare(token);
        }

        public void EnsureCloudFile(CloudDataInformation cloudinfo)
        {
            channel.EnsureCloudFile(cloudinfo);
        }

        public void UpdateDisk(NetworkShare share)
        {
            channel.UpdateDisk(share);
        }

        /// <summary>
        /// The share list is cached after the first call and returned unchanged from then on.
        /// </summary>
        public List<NetworkShare> GetCloudNetworkShares()
        {
            if (_lastShares == null)
            {
                _lastShares = channel.GetCloudNetworkShares();
            }
            return _lastShares;
        }

        public string ExtractCloudFiles(CloudDataInformation cloudinfo)
        {
            return channel.ExtractCloudFiles(cloudinfo);
        }

        public List<VFileSystemEntry> GetCloudMachineStoredFiles(CloudDataInformation cloudinfo)
        {
            return channel.GetCloudMachineStoredFiles(cloudinfo);
        }

        public TaskOperation GetDataPackage(int packageid)
        {
            return channel.GetTask(packageid);
        }

        public void UpdateTask(TaskOperation operation)
        {
            channel.UpdateTask(operation);
        }

        public List<TaskOperation> GetPendingTasks()
        {
            return channel.GetPendingTasks();
        }

        public TaskOperation GetPendingTask(int packageid)
        {
            return channel.GetPendingTask(packageid);
        }

        /// <summary>
        /// Refills the existing list in place, so references to PendingPackages see the new tasks.
        /// If GetPendingTasks throws after Clear, the list stays empty.
        /// </summary>
        public void LoadAllTasks()
        {
            PendingPackages.Clear();
            PendingPackages.AddRange(GetPendingTasks());
        }

        /// <summary>
        /// An id of 0 returns without calling the server.
        /// </summary>
        public void DeleteTask(int uniqueid)
        {
            if (uniqueid == 0)
            {
                return;
            }
            channel.DeleteTask(uniqueid);
        }

        public void EnqueueTask(TaskOperation package)
        {
            channel.EnqueueTask(package);
        }

        public void EnqueueCompletedTask(CompletedTaskOperation package)
        {
            channel.EnqueueCompletedTask(package);
        }

        public List<CompletedTaskOperation> GetCompletedTasks()
        {
            return channel.GetCompletedTasks();
        }

        /// <summary>
        /// Uses the same four-attempt schedule with 1, 2 and 3 minute waits. An error whose message
        /// contains "The one-way operation" counts as delivered and ends the loop without retrying.
        /// Each retry resends the whole data block at the same pos.
        /// </summary>
        public void WriteDataConcurrent(CloudDataInformation cloudinfo, ulong pos, byte[] data, bool packed, bool isdisk, float index)
        {
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    channel.WriteDataConcurrent(cloudinfo, pos, data, packed, isdisk, index);
                    break;
                }
                catch (Exception ex)
                {
                    if (ex.Message.IndexOf("The one-way operation") != -1)
                    {
                        //Ignore
                        break;
                    }
                    if (i == 3)
                    {
                        throw new Exception("Could not call WriteDataConcurrent on server. Error was:" + ex.Message + ". Tried 3 times in 6 minutes.");
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, i + 1, 0));
                    }

                }
            }
        }

        /// <summary>
        /// Same retry and one-way handling as WriteDataConcurrent. Its final error message names
        /// the operation WriteData.
        /// </summary>
        public void WritePackage(CloudDataInformation cloudinfo, ulong pos, byte[] data)
        {
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    channel.WritePackage(cloudinfo, pos, data);
                    break;
                }
                catch (Exception ex)
                {
                    if (ex.Message.IndexOf("The one-way operation") != -1)
                    {
                        //Ignore
                        break;
                    }
                    if (i == 3)
                    {
                        throw new Exception("Could not call WriteData on server. Error was:" + ex.Message + ". Tried 3 times in 6 minutes.");
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, i + 1, 0));
                    }

                }
            }
        }

        /// <summary>
        /// Returns the server's bytes from the first attempt that succeeds. It waits 1, 2 and then
        /// 3 minutes between failures and throws after the fourth. It has no one-way exception,
        /// because a read must return data.
        /// </summary>
        public byte[] ReadData(CloudDataInformation cloudinfo, long pos, bool compress)
        {
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    return channel.ReadData(cloudinfo, pos, compress);
                }
                catch (Exception ex)
                {
                    if (i == 3)
                    {
                        throw new Exception("Could not call ReadData on server. Error was:" + ex.Message + ". Tried 3 times in 6 minutes.");
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, i + 1, 0));
                    }

                }
            }
            return null;
        }

        /// <summary>
        /// Retries like WriteDataConcurrent, but sends the data as a string covering count units
        /// from start.
        /// </summary>
        public void WriteSec(CloudDataInformation cloudinfo, ulong start, ulong count, string data, bool packed, float index)
        {
            for (int i = 0; i < 4; i++)
            {
                try
                {
                    channel.WriteSec(cloudinfo, start, count, data, packed, index);
                    break;
                }
                catch (Exception ex)
                {
                    if (ex.Message.IndexOf("The one-way operation") != -1)
                    {
                        //Ignore
                        break;
                    }
                    if (i == 3)
                    {
                        throw new Exception("Could not call WriteSec on server. Error was:" + ex.Message + ". Tried 3 times in 6 minutes.");
                    }
                    else
                    {
                        System.Threading.Thread.Sleep(new TimeSpan(0, i + 1, 0));
                    }

                }
            }
        }

        public void CommitUpload(CloudDataInformation cloudinfo)
        {
            channel.CommitUpload(cloudinfo);
        }

        public void RollbackUpload(CloudDataInformation cloudinfo)
        {
            channel.RollbackUpload(cloudinfo);
        }

        public int GetRemoteCloudPartsIndex(CloudDataInformation cloudinfo)
        {
            return channel.GetRemoteCloudPartsIndex(cloudinfo);
        }

        public bool CloudIsOperating(CloudDataInformation cloudinfo)
        {
            return channel.CloudIsOperating(cloudinfo);
        }

        public void TryUnlockCloud(CloudDataInformation cloudinfo)
        {
            channel.TryUnlockCloud(cloudinfo);
        }

        public void LockCloud(CloudDataInformation cloudinfo)
        {
            channel.LockCloud(cloudinfo);
        }

        public void EnqueueDisasterRecoveryRestoreFrames(CloudDataInformation cloudinfo)
        {
            channel.EnqueueDisasterRecoveryRestoreFrames(cloudinfo);
        }

        public VMachineStatus GetCloudVirtualMachineState(CloudDataInformation cloudinfo)
        {
            return channel.GetCloudVirtualMachineState(cloudinfo);
        }

        public List<string> GetRestorePackageFrames(CloudDataInformation cloudinfo)
        {
            return channel.GetRestorePackageFrames(cloudinfo);
        }

        public void ClearCloudContainer(CloudDataInformation cloudinfo)
        {
            channel.ClearCloudContainer(cloudinfo);
        }

        public string SetCloudStoragePath(string path)
        {
            return channel.SetCloudStoragePath(path);
        }

        public string GetCloudToken()
        {
            return channel.GetCloudToken();
        }

        public CloudQuota GetCloudQuota()
        {
            return channel.GetCloudQuota();
        }
        
        public ProxyServer GetProxyConfig()
        {
            return channel.GetProxyConfig();
        }

        public List<SelectableObject> GetIndexedVirtualMachines(int nodeid)
        {
            return channel.GetIndexedVirtualMachines(nodeid);
        }

        public List<VFileSystemEntry> SearchIndex(string machine, string backupfolder, string term)
        {
            return channel.SearchIndex(machine, backupfolder, term);
        }

        public List<string> GetIndexedVirtualMachinesFolders(string machine)
        {
            return channel.GetIndexedVirtualMachinesFolders(machine);
        }

        /// <summary>
        /// The domain list is fetched once and reused from then on.
        /// </summary>
        public List<UserDomain> GetDomains()
        {
            if (Domains == null)
            {
                Domains = channel.GetSecurityDomains();
            }
            return Domains;
        }

        /// <summary>
        /// The result overwrites Authentication, which ImpersonateAdmin can also set.
        /// </summary>
        public AuthenticationResult Authenticate(User logon)
        {
            Authentication = channel.Authenticate(logon);
            return Authentication;
        }

        /// <summary>
        /// Domain contents are read in pages. Each page advances skip and skipgroup by the number
        /// of users and groups it returned. For example, pages of 100 users and 10 groups, then 50
        /// users and 0 groups, then an empty page stop with skip = 150 and skipgroup = 10. Name and
        /// UniqueID come from the last non-null page. The result is cached per domain id, even when
        /// it is empty.
        /// </summary>
        public UserDomainContainer GetDomainDetails(int domainid)
        {
            if (!DomainDetails.ContainsKey(domainid))
            {
                int skip = 0;
                int skipgroup = 0;

                UserDomainContainer result = new UserDomainContainer()
                                                {
                                                    Users = new List<User>(),
                                                    Groups = new List<UserGroup>()
                                                };

                while (true)
                {
                    var temp = channel.GetDomainDetails(domainid, skip, skipgroup);

                    if (temp == null)
                    {
                        break;
                    }

                    result.Users.AddRange(temp.Users);
                    result.Groups.AddRange(temp.Groups);
                    result.Name = temp.Name;
                    result.UniqueID = temp.UniqueID;

                    if (temp.Users.Count == 0 && temp.Groups.Count == 0)
                    {
                        break;
                    }
                    else
                    {
                        skip += temp.Users.Count;
                        skipgroup += temp.Groups.Count;
                    }
                }
                DomainDetails.Add(domainid, result);
            }
            return DomainDetails[domainid];
        }

        public List<ItemPermission> GetItemPermissions(PermissionTargetType targetype, int targetid)
        {
            return channel.GetItemPermissions(targetype, targetid);
        }

        public void SaveItemPermissions(PermissionTargetType targetype, int targetid, List<ItemPermission> permissions)
        {
            channel.SaveItemPermissions(targetype, targetid, permissions);
        }

        /// <summary>
        /// Sets a local root-user result without contacting the server. Its permission list is
        /// empty, and any earlier Authenticate result is replaced.
        /// </summary>
        public void ImpersonateAdmin()
        {
            Authentication = new AuthenticationResult()
                                {
                                    Type = AuthenticationResultType.Success,
                                    User = new User()
                                            {
                                                IsRoot = true
                                            },
                                    Permissions = new List<ItemPermission>()
                            };
        }

        public void UpdateUser(User user)
        {
            channel.UpdateUser(user);
        }

        public void ClearEDBResources(EDBFileRequest request)
        {
            channel.ClearEDBResources(request);
        }

        public VMailStructure GetEDBMailBoxes(CaldeTia.DataModel.Exchange.EDBFileRequest request)
        {
            return channel.GetEDBMailBoxes(request);
        }

        public void CloseEDB(EDBFileRequest request)
        {
            channel.CloseEDB(request);
        }

        public List<VMailMessage> GetEDBMailMessages(EDBFileRequest request)
        {
            return channel.GetEDBMailMessages(request);
        }

        public VMailMessage  GetEDBMessageDetails(EDBFileRequest request, VMailMessage original)
        {
            return channel.GetEDBMessageDetails(request, original);
        }

        public VMailAttachment GetEDBMessageAttachment(EDBFileRequest request)
        {
            return channel.GetEDBMessageAttachment(request);
        }

        public string ExtractEDBMessageAttachment(EDBFileRequest request)
        {
            return channel.ExtractEDBMessageAttachment(request);
        }

        /// <summary>
        /// Builds a TaskProgress for the backup set with the given maximum and sends it. The
        /// server's returned progress is passed back.
        /// </summary>
        public TaskProgress UpdateTaskProgress(BackupSet backpupset, int max)
        {
            return UpdateTaskProgress(new TaskProgress(backpupset, max));
        }

        public TaskProgress UpdateTaskProgress(TaskProgress progress)
        {
            return this.channel.SetTaskProgress(progress);
        }

        /// <summary>
        /// Looks up the progress stored for the EDB request and completes it. A null request or a
        /// missing progress does nothing.
        /// </summary>
        public void ClearTaskProgress(EDBFileRequest request)
        {
            if (request == null)
            {
                return;
            }
            var progress = GetTaskProgress(request);
            if (progress == null)
            {
                return;
            }
            ClearTaskProgress(progress);
        }

        /// <summary>
        /// Marks progress complete by setting Progress to Max and sending the update to the server.
        /// </summary>
        public void ClearTaskProgress(TaskProgress progress)
        {
            if (progress == null)
            {
                return;
            }
            progress.Progress = progress.Max;
            UpdateTaskProgress(progress);
        }

        /// <summary>
        /// The server stores progress by key, so this builds a TaskProgress only to get the key for
        /// the backup set.
        /// </summary>
        public TaskProgress GetTaskProgress(BackupSet backupset)
        {
            return GetTaskProgress(new TaskProgress(backupset).Key);
        }

        /// <summary>
        /// A null request returns a new empty TaskProgress without calling the server.
        /// </summary>
        public TaskProgress GetTaskProgress(EDBFileRequest request)
        {
            if (request == null)
            {
                return new TaskProgress();
            }
            return GetTaskProgress(new TaskProgress(request).Key);
        }

        public TaskProgress GetTaskProgress(string key)
        {
            return this.channel.GetTaskProgress(key);
        }

        /// <summary>
        /// Audit failures are discarded, so auditing never interrupts the caller.
        /// </summary>
        public void Audit(AuditToken token)
        {
            try
            {
                this.channel.Audit(token);
            }
            catch
            { }
        }

        public void SendSignal(Signal signal)
        {
            this.channel.SendSignal(signal);
        }

        public List<Signal> GetInstanceSignals(SignalTargetType receivertype, SignalType signaltype, int receiverid)
        {
            return this.channel.GetInstanceSignals(receivertype, signaltype, receiverid);
        }

        #region ILoggingProvider

        /// <summary>
        /// Uses only target, as the endpoint URL for Configure. It does not store tag, callername
        /// or the Target, Tag and CallerName properties.
        /// </summary>
        public ILoggingProvider Initialize(string target, string tag, string callername)
        {
            Configure(target);
            return this;
        }

        public string Target
        {
            get;
            set;
        }

        public string Tag
        {
            get;
            set;
        }

        public string CallerName
        {
            get;
            set;
        }

        public void Log(string message)
        {
            Log(this, message, LogEntryType.Info);
        }

        public void Log(object source, string message)
        {
            Log(source, message, LogEntryType.Info);
        }

        /// <summary>
        /// Info maps to the name of MessageType.Informational. Every other type keeps its own enum
        /// name. A null source is logged as "CaldetiaServiceClient".
        /// </summary>
        public void Log(object source, string message, LogEntryType type)
        {
            var realtype = string.Empty;
            switch (type)
            {
                case LogEntryType.Info:
                    realtype = MessageType.Informational.ToString();
                    break;
                default:
                    realtype = type.ToString();
                    break;
            }

            Log(realtype, source != null ? source.ToString() : "CaldetiaServiceClient", message);
        }

        /// <summary>
        /// Clear and SetCursorPosition do nothing for this provider.
        /// </summary>
        public void Clear()
        {

        }

        public void SetCursorPosition(int left, int top)
        {

        }

        #endregion
    

        public string TryAnnounce(string apikey)
        {
            return channel.TryAnnounce(apikey);
        }

        /// <summary>
        /// For physical machines, each fixed local drive is reported as a VDisk. Its size is
        /// converted to KB, and its root name is used as the GUID. For example, 536,870,912,000
        /// bytes becomes 524,288,000 KB. Virtual machines send an empty disk list. The channel
        /// takes signature and serviceurl before machinename, unlike this method's parameter order.
        /// </summary>
        public string AnnounceDesktopAgent(string apikey, string machinename, string signature, string category, string serviceurl, string osname, string model, float memory, bool isvirtualmachine)
        {
            var disks = new List<VDisk>();
            if (!isvirtualmachine)
            {
                foreach (var disk in DriveInfo.GetDrives())
                {
                    if (disk.DriveType == DriveType.Fixed)
                    {
                        disks.Add(new VDisk() { Label = disk.VolumeLabel, LunFile = disk.Name + " - Local Disk '" + disk.VolumeLabel + "' [" + disk.DriveFormat + "]", SizeInKB = disk.TotalSize / 1024, GUID = disk.Name });
                    }
                }
            }
            return channel.AnnounceDesktopAgent(apikey, signature, serviceurl, machinename, category, osname, model, memory, disks);
        }

        public void AnnounceDesktopAgentPlugin(string apikey, string signature, DesktopAgentPluginSettings plugin)
        {
            channel.AnnounceDesktopAgentPlugin(apikey, signature, plugin);
        }


        public DesktopAgent GetDesktopAgent(int virtualmachineid)
        {
            return channel.GetDesktopAgent(virtualmachineid);
        }

        public List<DesktopAgentConfigField> GetPluginConfigData(string signature, string classname)
        {
            return channel.GetPluginConfigData(signature, classname);
        }


        public Job EnqueueJobCommand(Job job)
        {
            return channel.EnqueueJobCommand(job);
        }


        public List<Job> GetEnqueuedjobCommands(string signature)
        {
            return channel.GetEnqueuedjobCommands(signature);
        }

        public bool JobHasCompleted(int jobuniqueid)
        {
            return channel.JobHasCompleted(jobuniqueid);
        }

        /// <summary>
        /// droponread is passed to the server unchanged.
        /// </summary>
        public Job GetJob(int jobuniqueid, bool droponread)
        {
            return channel.GetJob(jobuniqueid, droponread);
        }

        public List<ServiceWindow> GetServiceWindows()
        {
            return channel.GetServiceWindows();
        }

        public ServiceWindow GetServiceWindow(int uniqueid)
        {
            return channel.GetServiceWindow(uniqueid);
        }

        /// <summary>
        /// Looks up a service window by package operation type instead of by id.
        /// </summary>
        public ServiceWindow GetServiceWindowByType(PackageOperationType type)
        {
            return channel.GetServiceWindowByType(type);
        }
    }
}
