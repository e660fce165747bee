/*
 * Implements the service operations for cloud tokens and storage quota, search over per-machine
 * Lucene indexes, user authentication and item permissions, task progress, keep-alive pings,
 * one-shot signals, usage audits and API key checks. Most methods read or write records through
 * the shared StoreManager.Instance store, so one call's writes are what later calls read back. The
 * license record is checked first by the cloud operations and TryAnnounce, and they return early
 * when its flags are off. Signals are removed from the store as soon as they are fetched, and task
 * progress records are deleted once they finish.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.Security.Cryptography;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Interfaces;
using CaldeTia.DataStore;
using CaldeTia.DataStore.Data;
using CaldeTia.Indexing;
using System.ServiceModel.Channels;
using CaldeTia.DataModel.Extensions;
using Selriza.Windows.Security.AD;
using System.IO;
using Directory = System.IO.Directory;
using CaldeTia.IO;
using Selriza.Net.Analytics;

namespace CaldeTia.DataServices
{
    public partial class ServiceContract : IServiceContract
    {
        /// <summary>
        /// Returns the instance's cloud token, creating and saving one on the first call. Later
        /// calls return the saved value unchanged.
        /// </summary>
        public string GetCloudToken()
        {
            var lic = StoreManager.Instance.GetDefaultOrEmpty<License>();
            if (!lic.IsDistributedCloud)
                return "{INVALID-LICENSE UPGRADE REQUIRED}";

            // Logged before the token lookup, so every call that passes the license check is
            // recorded, not only the calls that create a token.
            this.Log(new LogEntry { SeverityString = "Warning", Source = "CaldeTia Server", Text = "Remote client requested token generation. If this is unattended please check your installation." });

            var config = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();
            if (string.IsNullOrEmpty(config.CloudToken))
            {
                var cloudtoken = "";
                using (var r = RandomNumberGenerator.Create())
                {
                    // Builds 20 random digits in the range 0 to 8, then draws one more digit and
                    // turns every copy of it into a dash. For example, if the extra digit is 3,
                    // "41530..." becomes "41-50...".
                    for (var i = 0; i < 20; i++)
                        cloudtoken += NextDigit(r).ToString();

                    cloudtoken = "{" + cloudtoken.Replace(NextDigit(r).ToString(), "-") + "}";
                }
                config.CloudToken = cloudtoken;
                StoreManager.Instance.Set<InstanceConfiguration>(config);
            }
            return config.CloudToken;
        }

        /// <summary>
        /// Draws one random byte and rejects values of 252 and above. Since 252 is 28 × 9, the
        /// accepted values 0 to 251 spread evenly over the nine results of % 9.
        /// </summary>
        private static int NextDigit(RandomNumberGenerator rng)
        {
            var buffer = new byte[1];
            do
                rng.GetBytes(buffer);
            while (buffer[0] >= 252);
            return buffer[0] % 9;
        }

        /// <summary>
        /// Fills in the quota only when the license allows distributed cloud. Otherwise it returns
        /// an empty CloudQuota object.
        /// </summary>
        public CloudQuota GetCloudQuota()
        {
            var lic = StoreManager.Instance.GetDefaultOrEmpty<License>();
            var quota = new CloudQuota();
            if (!lic.IsDistributedCloud)
                return quota;

            // The license value is in gigabytes and is cast to long before multiplying, so large
            // values do not overflow int. For example, 5 becomes 5,368,709,120 bytes.
            quota.AssignedQuota = (long)lic.CloudQuota * 1024 * 1024 * 1024;
            var config = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();
            // Used space is the sum of the size of the main storage folder and the size of every
            // additional storage folder.
            quota.Used = config.StorageFolder.GetFolderSize();

            foreach (var f in config.AdditionalStorageFolders)
                quota.Used += f.Value.GetFolderSize();
            return quota;
        }

        public long GetUsedCloudQuota(CloudDataInformation cloudinfo)
        {
            var lic = StoreManager.Instance.GetDefaultOrEmpty<License>();
            // Auth arrives encrypted and is decrypted with the license company and user name. The
            // decrypted text must have the form "serial|instance", because indexes 0 and 1 of the
            // split are read.
            cloudinfo.Auth = CaldeTia.DataStore.Data.Security.DecryptString(cloudinfo.Auth, lic.UserCompany, lic.UserFullName);

            var target = this.GetTargetStorageFolder(new CloudDataInformation { Serial = cloudinfo.Auth.Split('|')[0], InstanceName = cloudinfo.Auth.Split('|')[1] });
            // A client with no storage folder yet reports 0 bytes used, not an error.
            if (!Directory.Exists(target))
                return 0;

            return target.GetFolderSize();
        }

        public ProxyServer GetProxyConfig()
        {
            return StoreManager.Instance.GetDefaultOrEmpty<ProxyServer>();
        }

        /// <summary>
        /// Lists the node's virtual machines that have an index folder named by their base name
        /// under IndexPath, marking each one as selected.
        /// </summary>
        public List<SelectableObject> GetIndexedVirtualMachines(int nodeid)
        {
            return this.GetNodeVirtualMachines(nodeid)
                        .Where(x => Directory.Exists(Path.Combine(this.GetInstanceConfiguration().IndexPath, x.GetBaseName())))
                        .Select(x => new SelectableObject { Id = x.UniqueID, Name = x.Name, Selected = true })
                        .ToList();
        }

        /// <summary>
        /// The raw name is wrapped in a VMachine so it goes through the same GetBaseName mapping
        /// used when the index folders are named.
        /// </summary>
        public List<string> GetIndexedVirtualMachinesFolders(string machine)
        {
            machine = new VMachine { Name = machine }.GetBaseName();
            // Skips folders that hold write.lock, the lock file Lucene keeps while an index writer
            // has the index open.
            return Directory.GetDirectories(Path.Combine(this.GetInstanceConfiguration().IndexPath, machine))
                            .Where(x => !File.Exists(Path.Combine(x, "write.lock")))
                            .Select(x => Path.GetFileName(x))
                            .ToList();
        }

        /// <summary>
        /// Searches one backup's index of a machine and returns at most 512 entries. Each entry is
        /// tagged with the backup date and whether the backup folder still exists on disk.
        /// </summary>
        public List<VFileSystemEntry> SearchIndex(string machine, string backupfolder, string term)
        {
            var mach = this.GetAllVirtualMachines().Where(x => x.Name == machine).FirstOrDefault();
            if (mach == null)
                return new List<VFileSystemEntry>();

            var exists = true;
            // The backup is matched by the last segment of its target folder. A missing backup
            // still allows the search, but results are flagged as unavailable.
            var back = mach.Backups.Where(x => x.TargetFolder.EndsWith("\\" + backupfolder)).FirstOrDefault();
            if ((back == null) || !Directory.Exists(back.TargetFolder))
                exists = false;

            // The query is built against the FileName and Folder fields, which are then renamed to
            // ShortName and Parent, the field names the index search uses.
            term = LuceneDiskIndexService.GetSearchQuery(term, new[] { "FileName", "Folder" });
            term = term.Replace("FileName:", "ShortName:");
            term = term.Replace("Folder:", "Parent:");

            var machinefolder = Path.Combine(this.GetInstanceConfiguration().IndexPath, mach.GetBaseName());
            var targetfolder = Path.Combine(machinefolder, backupfolder);
            // Rejects a backupfolder that resolves outside the machine's index folder, such as one
            // containing "..". In that case an empty list is returned without opening any index.
            if (!IsInsideFolder(machinefolder, targetfolder))
                return new List<VFileSystemEntry>();

            var res = new LuceneDiskIndexService().Search(targetfolder, string.Empty, term, true, 512).ToList();
            // The folder name is read as day_month_year_hour_minute_second. If a part is missing
            // or not a number, the date stays DateTime.MinValue.
            var parts = backupfolder.Split('_');
            var date = DateTime.MinValue;

            try
            {
                date = new DateTime(int.Parse(parts[2]), int.Parse(parts[1]), int.Parse(parts[0]), int.Parse(parts[3]), int.Parse(parts[4]), int.Parse(parts[5]));
            }
            catch
            { }

            foreach (var r in res)
            {
                r.BackupDate = date;
                r.BackupAvailable = exists;
            }
            return res;
        }

        /// <summary>
        /// Adds a trailing separator to the base path before the prefix test, so "C:\idx\vm1" does
        /// not accept "C:\idx\vm10". A path equal to the base itself also fails the test. The
        /// comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string basefolder, string path)
        {
            var fullbase = Path.GetFullPath(basefolder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            var fullpath = Path.GetFullPath(path);
            return fullpath.StartsWith(fullbase, StringComparison.OrdinalIgnoreCase);
        }

        public List<UserDomain> GetSecurityDomains()
        {
            // Sorting a bool descending puts domains whose Default is true first.
            return StoreManager.Instance.GetAll<UserDomain>().OrderByDescending(x => x.Default).ToList();
        }

        public AuthenticationResult Authenticate(User logon)
        {
            this.LogInfo("AuthorizationManager", "User requiring authentication as " + logon.UserName + " from " + this.GetCallerIP());

            var res = new AuthenticationResult { Type = AuthenticationResultType.Success };
            // The user is found by domain and user name, both compared ignoring case. Only the
            // first match is used.
            res.User = StoreManager.Instance.GetAll<User>().Where(x => x.Domain.Equals(logon.Domain, StringComparison.OrdinalIgnoreCase) && x.UserName.Equals(logon.UserName, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
            if (res.User == null)
            {
                this.LogInfo("AuthorizationManager", "User not found. Authenticate attempt failed.");
                res.Type = AuthenticationResultType.UserNotFound;
                return res;
            }

            var top = StoreManager.Instance.Get<UserDomain>(res.User.ParentID);
            try
            {
                // Login.Authenticate reports failure by throwing, and the catch turns the
                // exception into a Failed result that carries its message.
                Login.Authenticate(res.User.UserName, User.DoHash(logon), top.Name, top.IsDomain);
                this.LogInfo("AuthorizationManager", "Authentication succesful. User " + logon.UserName + " granted access.");
            }
            catch (Exception ex)
            {
                res.Type = AuthenticationResultType.Failed;
                res.Message = ex.Message;
                this.LogWarning("AuthorizationManager", "Authentication FAILED. User " + logon.UserName + " did not logon successfully.");
            }

            // Permissions are gathered whatever the authentication outcome. They combine entries
            // for the user's own name with group entries in the same domain whose name matches one
            // of the user's groups.
            res.Permissions = StoreManager.Instance.GetAll<ItemPermission>().Where(x => x.DomainId == res.User.ParentID && x.Name == res.User.UserName && x.EntryType == PermissionEntryType.User).ToList();
            res.Permissions.AddRange(StoreManager.Instance.GetAll<ItemPermission>().Where(x => x.DomainId == res.User.ParentID && x.EntryType == PermissionEntryType.Group && res.User.Groups.Where(g => g.Name == x.Name).Count() > 0).ToArray());

            // This check runs after the Failed branch too. A non-root user with no permissions
            // therefore ends with UserHasNoRights, even after a failed login.
            if (!res.User.IsRoot && res.Permissions.Count == 0)
                res.Type = AuthenticationResultType.UserHasNoRights;

            return res;
        }

        /// <summary>
        /// Returns null for an unknown domain. Users come in pages of 500 after skipping skipusers
        /// entries.
        /// </summary>
        public UserDomainContainer GetDomainDetails(int domainid, int skipusers, int skipgroups)
        {
            this.LogInfo("AuthorizationManager", "User requesting domain " + domainid + " details from " + this.GetCallerIP());
            var dom = StoreManager.Instance.Get<UserDomain>(domainid);
            if (dom == null)
            {
                this.LogInfo("AuthorizationManager", "Requested domain does not exist.");
                return null;
            }

            var res = new UserDomainContainer(dom);
            res.Users = StoreManager.Instance.GetJoined<User>(domainid).Skip(skipusers).Take(500).ToList();
            // Groups are taken only from the users on the current page. They are made unique by
            // name before skipgroups and the 500 limit are applied.
            res.Groups = res.Users.SelectMany(x => x.Groups).DistinctBy(x => x.Name).Skip(skipgroups).Take(500).ToList();
            this.LogInfo("AuthorizationManager", "Requested domain " + domainid + " data collected (" + res.Users.Count.ToString("#,##0") + " users and " + res.Groups.Count.ToString("#,##0") + " groups) and sent to " + this.GetCallerIP());
            return res;
        }

        public List<ItemPermission> GetItemPermissions(PermissionTargetType targetype, int targetid)
        {
            return StoreManager.Instance.GetJoined<ItemPermission>(targetid).Where(x => x.Target == targetype).ToList();
        }

        /// <summary>
        /// Replaces the full permission set for the target. Existing entries are deleted first,
        /// then each new entry is stamped with the target type and id and saved.
        /// </summary>
        public void SaveItemPermissions(PermissionTargetType targetype, int targetid, List<ItemPermission> permissions)
        {
            this.LogInfo("AuthorizationManager", "Permissions updated for " + targetid.ToString() + "(" + targetype.ToString() + ") requested by " + this.GetCallerIP());
            StoreManager.Instance.DeleteMany<ItemPermission>(GetItemPermissions(targetype, targetid));
            permissions = permissions.Each(x => { x.Target = targetype; x.ParentID = targetid; }).ToList();
            StoreManager.Instance.SetMany<ItemPermission>(permissions);
        }

        public void UpdateUser(User user)
        {
            StoreManager.Instance.Set<User>(user);
        }

        /// <summary>
        /// Reads the remote endpoint of the current WCF call, so it works only inside a service
        /// operation. Only the IPv4 loopback address is labelled "(internal)".
        /// </summary>
        public string GetCallerIP()
        {
            OperationContext context = OperationContext.Current;
            MessageProperties prop = context.IncomingMessageProperties;
            RemoteEndpointMessageProperty endpoint = prop[RemoteEndpointMessageProperty.Name] as RemoteEndpointMessageProperty;
            if (endpoint.Address == "127.0.0.1")
                return endpoint.Address + " (internal)";

            return endpoint.Address;
        }

        /// <summary>
        /// A task whose Progress equals Max is removed and the input is echoed back. For example,
        /// Max 100 and Progress 100 deletes the record. Otherwise the record is stored and the
        /// stored copy is returned.
        /// </summary>
        public TaskProgress SetTaskProgress(TaskProgress progress)
        {
            if (progress.Max == progress.Progress)
            {
                StoreManager.Instance.Delete<TaskProgress>(progress.UniqueID);
                return progress;
            }

            return StoreManager.Instance.Set<TaskProgress>(progress);
        }

        /// <summary>
        /// Never returns null. An unknown key yields a fresh TaskProgress that holds only that key.
        /// </summary>
        public TaskProgress GetTaskProgress(string key)
        {
            var prog = StoreManager.Instance.GetAll<TaskProgress>().Where(x => x.Key == key).FirstOrDefault();
            if (prog == null)
                return new TaskProgress { Key = key };

            return prog;
        }

        /// <summary>
        /// Pings are keyed by machine name plus instance name. For a known pair only LastUpdateDate
        /// is refreshed, and other fields of the incoming ping are not copied over.
        /// </summary>
        public void SendPing(KeepAlivePing ping)
        {
            this.LogInfo("Got ping for " + ping.Info.InstanceName + " / " + ping.Info.MachineName);
            var res = StoreManager.Instance.GetAll<KeepAlivePing>().Where(x => x.Info.MachineName == ping.Info.MachineName && x.Info.InstanceName == ping.Info.InstanceName).FirstOrDefault();
            if (res != null)
                res.LastUpdateDate = DateTime.Now;
            else
                res = ping;

            StoreManager.Instance.Set<KeepAlivePing>(res);
        }

        /// <summary>
        /// Removes at most one stored ping, the first one that matches the machine and instance
        /// names.
        /// </summary>
        public void ClearPing(KeepAlivePing ping)
        {
            var res = StoreManager.Instance.GetAll<KeepAlivePing>().Where(x => x.Info.MachineName == ping.Info.MachineName && x.Info.InstanceName == ping.Info.InstanceName).FirstOrDefault();
            if (res != null)
                StoreManager.Instance.Delete<KeepAlivePing>(res.UniqueID);
        }

        public List<KeepAlivePing> GetAlivePings()
        {
            return StoreManager.Instance.GetAll<KeepAlivePing>();
        }

        public void SendSignal(Signal signal)
        {
            StoreManager.Instance.Set<Signal>(signal);
        }

        /// <summary>
        /// Signals are consumed when read. The matching ones are deleted before they are returned,
        /// so a second call will not see them again.
        /// </summary>
        public List<Signal> GetSignals(SignalTargetType receivertype)
        {
            var res = StoreManager.Instance.GetAllSafe<Signal>().Where(x => x.Target == receivertype).ToList();
            StoreManager.Instance.DeleteMany<Signal>(res);
            return res;
        }

        /// <summary>
        /// Narrows the match to one signal type and receiver id, and deletes what it returns in the
        /// same way as GetSignals.
        /// </summary>
        public List<Signal> GetInstanceSignals(SignalTargetType receivertype, SignalType signaltype, int receiverid)
        {
            var res = StoreManager.Instance.GetAllSafe<Signal>().Where(x => x.Target == receivertype && x.Type == signaltype && x.TargetId == receiverid).ToList();
            StoreManager.Instance.DeleteMany<Signal>(res);
            return res;
        }

        /// <summary>
        /// Sends an analytics event labelled with the licensed machine, company and user. Instant
        /// backups use audit.Source as the event category, and other audit types use their type
        /// name.
        /// </summary>
        public void Audit(AuditToken audit)
        {
            var lic = this.GetLicenseData();
            if (audit.Type == AuditTypes.InstantBackup)
                BaseAPI.Track(BaseAPI.HitType.Event, audit.Source, audit.SourceFailed ? "Failure" : "Success", lic.Machine + " - " + lic.UserCompany + " - " + lic.UserFullName, "UA-00000000-0", audit.Value);
            else
                BaseAPI.Track(BaseAPI.HitType.Event, audit.Type.ToString(), audit.SourceFailed ? "Failure" : "Success", lic.Machine + " - " + lic.UserCompany + " - " + lic.UserFullName, "UA-00000000-0", audit.Value);
        }

        /// <summary>
        /// An empty string means the key is accepted. The key is checked before the license level,
        /// so a wrong key reports that error even on a lower license.
        /// </summary>
        public string TryAnnounce(string apikey)
        {
            if (this.GetInstanceConfiguration().APIKey != apikey)
                return "Invalid API Key specified.";

            if (!this.GetLicenseData().IsHiEndLicense)
                return "License level does not allow API Keys.";

            return string.Empty;
        }
    }
}
