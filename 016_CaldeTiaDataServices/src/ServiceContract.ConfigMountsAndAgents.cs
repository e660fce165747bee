/*
 * Serves the configuration, service window, drive and mount, disk image cleanup, desktop agent and
 * agent job parts of the central service, reading and writing records through
 * StoreManager.Instance. Mount, unmount and clone requests are not carried out here: each becomes
 * a TaskOperation handed to EnqueueTask, and image drive records appear only once those tasks have
 * run. Desktop agents are matched by Signature, and an announcement creates or refreshes both the
 * agent record and the VMachine it points to. Agents without an endpoint collect their jobs
 * through the job queue, where a pending job is marked Submitted as it is handed out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DiscUtils;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.DataModel.Exchange;
using CaldeTia.DataServices.Client;
using CaldeTia.DataServices.Interfaces;
using CaldeTia.DataStore;
using CaldeTia.IO;
using CaldeTia.Jobs;

namespace CaldeTia.DataServices
{
    public partial class ServiceContract : IServiceContract
    {
        #region Configuration

        public InstanceConfiguration GetInstanceConfiguration()
        {
            // Reads the configuration through GetDefaultOrEmpty; AddConfigAdditionalFolder edits
            // the object returned here and writes it back.
            return StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();
        }

        public void UpdateConfig(InstanceConfiguration config)
        {
            // The store keeps a single configuration, as it does for the mail server.
            StoreManager.Instance.Drop<InstanceConfiguration>();
            // Dropping first leaves only the passed object stored, so it replaces the whole
            // configuration: a caller sends a full object, since fields it leaves unset are not
            // merged from the old one.
            StoreManager.Instance.Set<InstanceConfiguration>(config);
        }

        public void AddConfigAdditionalFolder(Variable folder)
        {
            // One storage folder per key: a folder for a key already listed replaces it.
            var config = GetInstanceConfiguration();
            // Example: stored folders with keys A and B, new folder with key B: the old B is
            // removed and the new one appended, giving A then the new B, so the added entry ends
            // up last.
            config.AdditionalStorageFolders.RemoveAll(x => x.Key == folder.Key);
            config.AdditionalStorageFolders.Add(folder);
            // Written with Set alone, without the Drop that UpdateConfig does first.
            StoreManager.Instance.Set<InstanceConfiguration>(config);
        }

        public List<Variable> GetVariables()
        {
            return StoreManager.Instance.GetAll<Variable>();
        }

        public License GetLicenseData()
        {
            return StoreManager.Instance.GetDefaultOrEmpty<License>();
        }

        public ServerStatus GetGeneralServerStatus()
        {
            // The pending task list is read once and feeds both PendingTasks and
            // PendingTasksCount, so the two agree: three pending tasks give three RunningStatus
            // entries and a count of 3.
            var tasks = GetPendingTasks();
            // SystemAlerts keeps only log entries whose SeverityString equals "Error" exactly,
            // case counted; BackupsCount counts every backup set whatever its state; Mode is the
            // operation type's enum name as text.
            var status = new ServerStatus
            {
                SystemAlerts = StoreManager.Instance.GetInstanceStorage<LogEntry>().Where(x => x.SeverityString == "Error").ToList(),
                BackupsCount = StoreManager.Instance.GetAll<BackupSet>().Count,
                PendingTasks = tasks.Select(x => new RunningStatus { TargetName = x.Name, Progress = x.Progress, Mode = x.OperationType.ToString() }).ToList(),
                PendingTasksCount = tasks.Count
            };

            // Only the first backup set whose schedule is InProgress is reported; when two run at
            // once, the second is not shown.
            var running = StoreManager.Instance.GetAll<BackupSet>().Where(x => x.Schedule.Status == BackupOperationResult.InProgress).FirstOrDefault();
            if (running != null)
            {
                // Progress is looked up under the Key of a TaskProgress built from the backup set,
                // so whoever writes that progress must store it under the same key; Start is the
                // schedule's LastRun.
                status.CurrentBackup = new BackupStatus
                {
                    Name = running.Name,
                    Progress = GetTaskProgress(new TaskProgress(running).Key),
                    Start = running.Schedule.LastRun
                };
            }
            // CurrentBackup is not assigned when no backup set is in progress.
            return status;
        }

        #endregion Configuration

        #region Service Windows

        public List<ServiceWindow> GetServiceWindows()
        {
            return StoreManager.Instance.GetAll<ServiceWindow>();
        }

        public ServiceWindow GetServiceWindow(int uniqueid)
        {
            return StoreManager.Instance.Get<ServiceWindow>(uniqueid);
        }

        public ServiceWindow GetServiceWindowByType(PackageOperationType type)
        {
            // Returns the first window of that operation type, or null when none is stored; a
            // second window of the same type is never returned here.
            return StoreManager.Instance.GetAll<ServiceWindow>().Where(x => x.Type == type).FirstOrDefault();
        }

        #endregion Service Windows

        #region Drives And Mounts

        public List<NetworkShare> GetAllMountedDisks()
        {
            // Gives every stored share, drive letters and image mounts alike; the two methods
            // below filter this same list by FileSystem.
            return StoreManager.Instance.GetAllSafe<NetworkShare>();
        }

        public List<NetworkShare> GetCloudNetworkShares()
        {
            return StoreManager.Instance.GetAllSafe<NetworkShare>().Where(x => x.FileSystem == FileSystemType.CaldeTiaCloud).ToList();
        }

        /// <summary>
        /// The temporary mounts of disk images: the mount worker records each drive it mounts as an
        /// NTFS share signed with the image path.
        /// </summary>
        public List<NetworkShare> GetMountedVirtualDisks()
        {
            // GetOrMountVirtualDisk and ClearEDBResources look image mounts up in this list by
            // Signature.
            return StoreManager.Instance.GetAllSafe<NetworkShare>().Where(x => x.FileSystem == FileSystemType.VirtualDisk).ToList();
        }

        /// <summary>
        /// Returns the drives an image is mounted on; when it is not mounted yet, the mount task is
        /// enqueued and the list is empty until the task has run.
        /// </summary>
        public List<NetworkShare> GetOrMountVirtualDisk(int parentnodeid, string vmdkfilename, int partitionindex)
        {
            // The image is matched by exact string equality of Signature with the name passed in,
            // so the same image given with a different path spelling or case counts as not
            // mounted.
            var mounted = GetMountedVirtualDisks().Where(x => x.Signature == vmdkfilename).ToList();
            if (mounted.Count == 0)
            {
                // Source carries the image path, then the partition index as text: an image
                // disk.vmdk with partition 1 gives Source { the image path, "1" } and Name "Mount
                // disk.vmdk"; ParentID ties the task to the node. No queued mount task is looked
                // for first, so each call made before the drive is recorded enqueues another.
                EnqueueTask(new TaskOperation
                {
                    OperationType = PackageOperationType.DiskMount,
                    Name = "Mount " + Path.GetFileName(vmdkfilename),
                    ParentID = parentnodeid,
                    Source = new List<string> { vmdkfilename, partitionindex.ToString() }
                });
            }
            // The reply is empty on the call that enqueues; the drives show up on a later call
            // once the mount task has recorded them.
            return mounted;
        }

        public void AddMountPoint(NetworkShare share)
        {
            StoreManager.Instance.Set<NetworkShare>(share);
        }

        public string MountDrive(NetworkShare share)
        {
            AddMountPoint(share);
            // Only records the share and returns the letter GetDriveLetter gives for it; no mount
            // happens in this method.
            return share.GetDriveLetter();
        }

        public void UnmountDrive(NetworkShare share)
        {
            // Enqueues a DiskUnmount task carrying only the letter; the stored share record stays,
            // and RemoveDrive is what deletes it.
            EnqueueTask(new TaskOperation
            {
                OperationType = PackageOperationType.DiskUnmount,
                Name = "Unmount " + share.Letter,
                Source = new List<string> { share.Letter }
            });
        }

        private void UnmountVirtualDisks(List<NetworkShare> shares)
        {
            // One unmount task per share; an empty list enqueues nothing.
            foreach (var share in shares)
                UnmountDrive(share);
        }

        public void UnmountDeduplicatedDrive(NetworkShare share)
        {
            // Unlike a plain unmount, this task is tied to the share through ParentID =
            // share.UniqueID, runs with High priority and is Persistent.
            EnqueueTask(new TaskOperation
            {
                OperationType = PackageOperationType.DeduplicatedDiskUnMount,
                Name = "Unmount deduplicated drive " + share.Letter,
                ParentID = share.UniqueID,
                Source = new List<string> { share.Letter },
                Priority = OperationPriority.High,
                Persistent = true
            });
        }

        /// <summary>
        /// Drops the stored record of a drive letter.
        /// </summary>
        public void RemoveDrive(NetworkShare share)
        {
            // Deletes every stored share whose letter is non-empty and matches share.Letter by
            // IsSameLetter, so several records for one letter all go; records with no letter are
            // never deleted.
            StoreManager.Instance.DeleteMany<NetworkShare>(StoreManager.Instance.GetAllSafe<NetworkShare>().Where(x => !string.IsNullOrEmpty(x.Letter) && x.IsSameLetter(share.Letter)));
        }

        public void UpdateDisk(NetworkShare share)
        {
            // Writes the share exactly as AddMountPoint does.
            StoreManager.Instance.Set<NetworkShare>(share);
        }

        /// <summary>
        /// Enqueues the clone of a file on the deduplicated drive and returns the task id; the task
        /// is gone from the queue once the clone is done. Like the unmount, it is persistent: the
        /// drive is mounted in the persistent executor.
        /// </summary>
        public int DeduplicatedClone(string source, string destination)
        {
            // Source holds source, then destination; the int returned is the one EnqueueTask gives
            // back for the new task.
            return EnqueueTask(new TaskOperation
            {
                OperationType = PackageOperationType.DeduplicatedFileClone,
                Name = "Clone " + source,
                Source = new List<string> { source, destination },
                Persistent = true
            });
        }

        /// <summary>
        /// Makes sure a folder exists on the node, locally or through its agent; returns the error
        /// text, empty on success.
        /// </summary>
        public string TouchFolder(InfrastructureNode node, string path)
        {
            // A remote node is asked through its proxy URL, and its reply string is passed back
            // unchanged.
            if (!node.IsLocalHost)
                return new CaldeTiaProxyServiceClient().Configure(node.GetProxyUrl()).TouchFolder(path);

            try
            {
                Helpers.EnsureFolder(path);
                return string.Empty;
            }
            catch (Exception ex)
            {
                // Any exception becomes its message, so callers test the reply for an empty string
                // rather than catching an exception.
                return ex.Message;
            }
        }

        #endregion Drives And Mounts

        #region FileSystem Cache And Exchange Resources

        private void InitFSInMemoryCache()
        {
            // Creates the cache only when missing, so entries already cached survive.
            if (FSInMemoryCache == null)
                FSInMemoryCache = new Dictionary<string, DiscDirectoryInfo>();
        }

        private void DropFSInMemoryCache()
        {
            // Dropping swaps in a new empty dictionary rather than clearing the old one, and
            // FSInMemoryCacheDropCounter counts each drop.
            FSInMemoryCache = new Dictionary<string, DiscDirectoryInfo>();
            FSInMemoryCacheDropCounter++;
        }

        /// <summary>
        /// Releases the drives the EDB file was read from.
        /// </summary>
        public void ClearEDBResources(EDBFileRequest request)
        {
            // Image mounts whose Signature equals request.VirtualDiskFileName each get an unmount
            // task; when none match, nothing is enqueued.
            UnmountVirtualDisks(GetMountedVirtualDisks().Where(x => x.Signature == request.VirtualDiskFileName).ToList());
        }

        /// <summary>
        /// Drops the progress the EDB reader kept for this request.
        /// </summary>
        public void CloseEDB(EDBFileRequest request)
        {
            // The key comes from a TaskProgress built on the request, the same way
            // GetGeneralServerStatus builds one from a backup set.
            var progress = GetTaskProgress(new TaskProgress(request).Key);
            // Only a progress for which IsNew is false is deleted, by its UniqueID.
            if (!progress.IsNew())
                StoreManager.Instance.Delete<TaskProgress>(progress.UniqueID);
        }

        #endregion FileSystem Cache And Exchange Resources

        #region Desktop Agents

        /// <summary>
        /// Registers an agent and the machine it runs on, under a node named by its category.
        /// Returns the refusal text, empty when accepted.
        /// </summary>
        public string AnnounceDesktopAgent(string apikey, string signature, string serviceurl, string machinename, string category, string osname, string model, float memory, List<VDisk> disks)
        {
            // A non-empty reply from TryAnnounce is a refusal and is returned unchanged before
            // anything is stored.
            var refused = TryAnnounce(apikey);
            if (!string.IsNullOrEmpty(refused))
                return refused;

            // The agent is found by Signature; an unknown agent, or a known one whose placeholder
            // machine no longer loads, leads to a new machine below.
            var agent = StoreManager.Instance.GetAllSafe<DesktopAgent>().Where(x => x.Signature == signature).FirstOrDefault();
            var machine = agent == null ? null : GetVirtualMachine(agent.VirtualMachinePlaceholderId);
            if (machine == null)
            {
                // The parent is the DesktopAgent node whose Name equals category; the first
                // announcement for a new category saves such a node.
                var node = GetInfrastructureNodes().Where(x => x.Technology == NodeTechnology.DesktopAgent && x.Name == category).FirstOrDefault()
                           ?? SaveInfrastructureNode(new InfrastructureNode { Name = category, Technology = NodeTechnology.DesktopAgent });
                // A new machine carries the signature as GUID and sits under that node.
                machine = new VMachine { ParentID = node.UniqueID, ParentTechnology = NodeTechnology.DesktopAgent, GUID = signature, HasDesktopAgent = true };
            }

            // These fields are overwritten on every announcement, so the latest report wins; a
            // null disks list is stored as an empty one.
            machine.Name = machinename;
            machine.OSName = osname;
            machine.Model = model;
            machine.PhysicalMemory = memory;
            machine.Disks = disks ?? new List<VDisk>();
            // The agent takes machine.UniqueID only after this save has run.
            SaveVirtualMachine(machine);

            if (agent == null)
                agent = new DesktopAgent { Signature = signature, Plugins = new List<DesktopAgentPluginSettings>() };
            agent.VirtualMachinePlaceholderId = machine.UniqueID;
            agent.Machine = machinename;
            agent.EndpointURL = serviceurl;
            // Machine and EndpointURL are refreshed on each announcement; an empty serviceurl is
            // logged as a passive endpoint.
            StoreManager.Instance.Set<DesktopAgent>(agent);

            LogInfo("DesktopAgent", "Desktop agent of " + machinename + " announced from " + (string.IsNullOrEmpty(serviceurl) ? "a passive endpoint" : serviceurl) + ".");
            // An empty string tells the caller the announcement was accepted.
            return string.Empty;
        }

        /// <summary>
        /// Stores a plugin's settings on its agent, replacing those of the same class.
        /// </summary>
        public void AnnounceDesktopAgentPlugin(string apikey, string signature, DesktopAgentPluginSettings plugin)
        {
            // A refused key or an unknown signature ends the call silently; the caller gets no
            // error.
            if (!string.IsNullOrEmpty(TryAnnounce(apikey)))
                return;

            var agent = StoreManager.Instance.GetAllSafe<DesktopAgent>().Where(x => x.Signature == signature).FirstOrDefault();
            if (agent == null)
                return;

            if (agent.Plugins == null)
                agent.Plugins = new List<DesktopAgentPluginSettings>();
            // Example: plugins X and Y stored and Y announced again: the old Y is removed and the
            // new Y appended after X.
            agent.Plugins.RemoveAll(x => x.ClassName == plugin.ClassName);
            agent.Plugins.Add(plugin);
            StoreManager.Instance.Set<DesktopAgent>(agent);
        }

        public DesktopAgent GetDesktopAgent(int virtualmachineid)
        {
            // First agent whose placeholder machine id matches, or null when there is none.
            return StoreManager.Instance.GetAllSafe<DesktopAgent>().Where(x => x.VirtualMachinePlaceholderId == virtualmachineid).FirstOrDefault();
        }

        public List<DesktopAgentConfigField> GetPluginConfigData(string signature, string classname)
        {
            var agent = StoreManager.Instance.GetAllSafe<DesktopAgent>().Where(x => x.Signature == signature).FirstOrDefault();
            var plugin = agent == null || agent.Plugins == null ? null : agent.Plugins.Where(x => x.ClassName == classname).FirstOrDefault();
            // An unknown agent, a missing plugin list or an unknown class all give an empty list;
            // a found plugin's StaticConfig is returned as stored.
            return plugin == null ? new List<DesktopAgentConfigField>() : plugin.StaticConfig;
        }

        private void DeletePluginConfigData(string signature)
        {
            // Every agent record with the signature has its plugin list replaced by an empty one
            // and is saved; the agent records themselves stay.
            foreach (var agent in StoreManager.Instance.GetAllSafe<DesktopAgent>().Where(x => x.Signature == signature))
            {
                agent.Plugins = new List<DesktopAgentPluginSettings>();
                StoreManager.Instance.Set<DesktopAgent>(agent);
            }
        }

        #endregion Desktop Agents

        #region Agent Job Queue

        /// <summary>
        /// Queues a job for an agent without an endpoint, or stores the agent's update of a queued
        /// job (same UniqueID).
        /// </summary>
        public Job EnqueueJobCommand(Job job)
        {
            // Returns what Set returns for the job; the same call stores a new job and an agent's
            // later update of it.
            return StoreManager.Instance.Set<Job>(job);
        }

        /// <summary>
        /// The pending jobs of the agent with this signature; each is handed out once.
        /// </summary>
        public List<Job> GetEnqueuedjobCommands(string signature)
        {
            // Only Pending jobs whose VMUniqueId equals the signature are picked.
            var jobs = StoreManager.Instance.GetAllSafe<Job>().Where(x => x.VMUniqueId == signature && x.Status == JobStatus.Pending).ToList();
            foreach (var job in jobs)
            {
                // Each is marked Submitted and saved before the list is returned, so a second call
                // returns none of them, and the returned objects already show Submitted.
                job.Status = JobStatus.Submitted;
                StoreManager.Instance.Set<Job>(job);
            }
            return jobs;
        }

        public bool JobHasCompleted(int jobuniqueid)
        {
            var job = StoreManager.Instance.Get<Job>(jobuniqueid);
            // Completed, CompletedWithException and Failed count as finished; an unknown id gives
            // false, the same as a job still running.
            return job != null && (job.Status == JobStatus.Completed || job.Status == JobStatus.CompletedWithException || job.Status == JobStatus.Failed);
        }

        public Job GetJob(int jobuniqueid, bool droponread)
        {
            var job = StoreManager.Instance.Get<Job>(jobuniqueid);
            // With droponread the record is deleted after reading; the job returned still holds
            // its data.
            if (job != null && droponread)
                StoreManager.Instance.Delete<Job>(jobuniqueid);
            return job;
        }

        #endregion Agent Job Queue
    }
}
