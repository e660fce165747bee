/*
 * Server-side service operations: extracting restore files from virtual disks, finding upload
 * packages on disk and managing a persisted task queue. StoreManager.Instance is the shared store
 * that pending tasks, completed tasks, network shares, the license and the instance configuration
 * are read from and written to. EnqueueTask is the main entry point for new work: it drops
 * duplicates per operation type, may mark the task on hold, then stores it through UpdateTask.
 * GetIncomingDataPackages works only from the file system, walking storage folders for lock marker
 * files and reporting each upload in progress as a TaskOperation that is never stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataStore;
using CaldeTia.Jobs;
using CaldeTia.IO;
using Selriza.Logging;
using DiscUtils;
using System.Data;
using CaldeTia.DataServices.Interfaces;
using System.ServiceModel;

namespace CaldeTia.DataServices
{
    public partial class ServiceContract : IServiceContract
    {
        //Extract specified cloud files from a session's VMDK to disk and prepare in the serverstorage to send back
        public string ExtractCloudFiles(CloudDataInformation cloudinfo)
        {
            // Auth arrives encrypted with the machine name as both keys, and is replaced by its
            // plain text so the next line can read it as a serialized RestoreOperation.
            cloudinfo.Auth = CaldeTia.DataStore.Data.Security.DecryptString(cloudinfo.Auth, cloudinfo.MachineName, cloudinfo.MachineName);
            
            // The deserialized RestoreOperation supplies the source folder and the file names to
            // pull out of the virtual file system.
            var operation = StoreManager.Instance.Deserialize<RestoreOperation>(cloudinfo.Auth);

            var blocks = VirtualFS.DiveVirtualFSFiles(operation.SourceFolder,operation.FileNames.ToList());

            // GetFullPath resolves any relative segments, so the containment check below compares
            // real paths.
            var tempbase = System.IO.Path.GetFullPath(System.IO.Path.Combine(
                    GetTargetStorageFolder(cloudinfo),
                    "___temporary___"));

            var temp = System.IO.Path.GetFullPath(System.IO.Path.Combine(tempbase, cloudinfo.MachineName));

            // The machine name becomes a folder name, so the resolved temp folder must sit
            // strictly inside tempbase. For example, with tempbase C:\S\___temporary___, a name of
            // "..\other" resolves to C:\S\other and is rejected. The appended separator stops a
            // sibling such as ___temporary___X from matching. An empty name resolves to tempbase
            // itself, which has no trailing separator, so it is rejected too.
            if (!temp.StartsWith(tempbase.TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar,
                    StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Invalid machine name.", "cloudinfo");

            // The per-machine folder is wiped and recreated, so the zip only ever holds files from
            // this call.
            if (System.IO.Directory.Exists(temp))
                System.IO.Directory.Delete(temp, true);
            System.IO.Directory.CreateDirectory(temp);

            var zip = System.IO.Path.Combine(temp, "restore_package.zip");
            if (System.IO.File.Exists(zip))
                System.IO.File.Delete(zip);

            
            // Only entries of type VMDKFile are extracted; every other entry type returned by the
            // dive is skipped.
            for (int i = 0; i < blocks.Count; i++)
            {
                var file = blocks[i];

                if (file.EntryType == VFSEType.VMDKFile)
                {
                    // Each file has its own try block, so a file that fails is logged and left out
                    // of the zip while the remaining files are still processed.
                    try
                    {                       
                        var name = VirtualFS.ExtractVMDKFile(temp,file); //Extract to disk
                        CaldeTia.DataStore.Data.Compression.ZipPackaging.AddFile(zip, temp, name);
                    }
                    catch (Exception e)
                    {
                        LogError("ExtractCloudFiles", e);
                    }
                }
            }

            // The returned zip path is encrypted with the same machine-name keys used to decrypt
            // Auth.
            return CaldeTia.DataStore.Data.Security.EncryptString(zip, cloudinfo.MachineName, cloudinfo.MachineName);
        }

        public TaskOperation GetPendingTask(int packageid)
        {
            return StoreManager.Instance.Get<TaskOperation>(packageid, new TaskOperation());
        }

        //Returns all data packages currently uploaded on the server's storage folder
        public List<TaskOperation> GetIncomingDataPackages()
        {
            // Nothing is stored here: the list is built fresh on each call from whatever lock
            // markers are on disk at that moment.
            List<TaskOperation> ops = new List<TaskOperation>();

            InstanceConfiguration cfg = GetInstanceConfiguration();

            // If the primary storage folder is unset or missing, the result is empty and the
            // additional storage folders are not scanned either.
            if (string.IsNullOrEmpty(cfg.StorageFolder) || !System.IO.Directory.Exists(cfg.StorageFolder))
                return ops;

            // An empty instance name makes DiveStorage use each machine folder's own name as the
            // instance.
            DiveStorage(cfg.StorageFolder,string.Empty,ops);
            // The disaster recovery subfolder is scanned as a separate root, because DiveStorage
            // skips it when it walks the parent folder.
            DiveStorage(System.IO.Path.Combine(cfg.StorageFolder, "__disasterrecovery__"), string.Empty, ops);

            foreach(var folder in cfg.AdditionalStorageFolders)
            {
                // For additional folders, the entry's key is passed as the instance name, so every
                // package found under them reports that key as its WorkFolder.
                DiveStorage(folder.Value, folder.Key, ops);
                DiveStorage(System.IO.Path.Combine(folder.Value, "__disasterrecovery__"), folder.Key, ops);
            }


            return ops;
        }

        private void DiveStorage(string folder, string instance, List<TaskOperation> operations)
        {
            // A missing root such as an absent __disasterrecovery__ folder adds nothing and raises
            // no error.
            if (!System.IO.Directory.Exists(folder))
                return;

            foreach (var machinefolder in System.IO.Directory.GetDirectories(folder))
            {
                // The comparison ignores case. The disaster recovery folder is scanned by the
                // caller as its own root, so here it must not be treated as a machine folder.
                if (System.IO.Path.GetFileName(machinefolder).ToLower() != "__disasterrecovery__")
                {
                    if(instance.Length == 0)
                        DiveFolderState(operations, machinefolder, System.IO.Path.GetFileName(machinefolder));
                    else
                        DiveFolderState(operations, machinefolder, instance);
                }
            }
        }
        
        //Browse storage folder snapshot to snapshot and add pending zip packages
        private void DiveFolderState(List<TaskOperation> operation, string storagefolder, string instancename)
        {
            var foldernames = System.IO.Directory.GetDirectories(storagefolder);

            //For every instance storage
            foreach (var folder in foldernames)
            { 
                // GetDirectories returns paths that already include storagefolder, so when
                // storagefolder is absolute, Combine returns folder unchanged and the marker is
                // looked for directly inside each subfolder.
                var marker = System.IO.Path.Combine(System.IO.Path.Combine(storagefolder, folder),
                    "000__lock__000.lock");

                if (System.IO.File.Exists(marker))
                {
                    // Only a marker whose whole content is exactly "___CloudUploading___" counts;
                    // a lock file holding any other text is ignored.
                    if (System.IO.File.ReadAllText(marker) == "___CloudUploading___")
                    { 
                        //Get last modification date
                        int stgcount = 0;
                        // datemodif stays at DateTime.MinValue when neither staging folder exists
                        // or both are empty.
                        DateTime datemodif = DateTime.MinValue;

                        var staging = System.IO.Path.Combine(storagefolder, folder);
                            staging = System.IO.Path.Combine(staging, "___diffgrams___");
                        if (System.IO.Directory.Exists(staging))
                        { 
                            var dir = new System.IO.DirectoryInfo(staging);
                            var fls = dir.GetFiles();

                            // The file count and newest write time are merged across
                            // ___diffgrams___ and ___diffgrams_CRC___; both values feed the
                            // reported operation.
                            stgcount = fls.Length;

                            if (fls.Length > 0)
                            {
                                // Only the newest LastWriteTime is kept, and it replaces datemodif
                                // only when it is later.
                                var mdate = fls.OrderByDescending(x => x.LastWriteTime).First().LastWriteTime;
                                if (mdate > datemodif)
                                    datemodif = mdate;
                            }
                        }

                        //hash
                        staging = System.IO.Path.Combine(storagefolder, folder);
                        staging = System.IO.Path.Combine(staging, "___diffgrams_CRC___");
                        if (System.IO.Directory.Exists(staging))
                        {
                            var dir = new System.IO.DirectoryInfo(staging);
                            var fls = dir.GetFiles();

                            // Adds the CRC file count to the diffgram count. For example, 3
                            // diffgrams and 2 CRC files give stgcount 5.
                            stgcount += fls.Length;

                            if (fls.Length > 0)
                            {
                                var mdate = fls.OrderByDescending(x => x.LastWriteTime).First().LastWriteTime;
                                if (mdate > datemodif)
                                    datemodif = mdate;
                            }
                        }

                        // UniqueID -1 marks an entry that does not exist in the store. Progress
                        // carries the negated file count, so the example above reports -5.
                        // CreationDate is taken from the lock marker's creation time.
                        operation.Add(new TaskOperation()
                        {
                            UniqueID = -1,
                            MachineName = System.IO.Path.GetFileName(folder),
                            WorkFolder = instancename,
                            OperationType = PackageOperationType.Upload_Staging_DetectedPackage,
                            Started = true,
                            Progress = -stgcount,
                            CreationDate = new System.IO.FileInfo(marker).CreationTime,
                            LastUpdateDate = datemodif,
                            Priority = OperationPriority.Normal
                        });
                    }
                }
            }
        }

        public List<TaskOperation> GetPendingTasks()
        {
            return StoreManager.Instance.GetAllSafe<TaskOperation>();
        }

        public void DeleteTask(int uniqueid)
        {
            StoreManager.Instance.Delete<TaskOperation>(uniqueid);
        }

        public TaskOperation GetTask(int packageid)
        {
            return StoreManager.Instance.Get<TaskOperation>(packageid, new TaskOperation());
        }

        public List<CompletedTaskOperation> GetCompletedTasks()
        {
            // Reading completed tasks is destructive: the collection is dropped right after it is
            // read, so a second call returns only tasks enqueued after the first.
            List<CompletedTaskOperation> operations = StoreManager.Instance.GetAllSafe<CompletedTaskOperation>();

            LogInfo(operations.Count.ToString("#,##0") + " completed operations retrieved for reporting engine.");

            StoreManager.Instance.Drop<CompletedTaskOperation>();

            return operations;
        }

        public void EnqueueCompletedTask(CompletedTaskOperation package)
        {
            // Completed tasks are stored with no duplicate check, unlike EnqueueTask.
            StoreManager.Instance.Set<CompletedTaskOperation>(package);
        }

        //Feed task queue
        public int EnqueueTask(TaskOperation package)
        {
            // A task with no operation type is refused with -1, the same value returned when a
            // task is skipped as a duplicate.
            if (package.OperationType == PackageOperationType.None)
                return -1;
                

            //Operation that should be enqueued only once
            switch (package.OperationType)
            {
                case PackageOperationType.CheckForUpdates:
                    // At most one update check may wait in the queue, whatever its other fields
                    // hold.
                    if (StoreManager.Instance.GetAll<TaskOperation>().Where(x => x.OperationType == PackageOperationType.CheckForUpdates).Any())
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "An update check task is already enqueued. Skipping."
                        });
                        return -1;
                    }
                break;
                case PackageOperationType.EventMailReport:
                    if (StoreManager.Instance.GetAll<TaskOperation>().Where(x => x.OperationType == PackageOperationType.EventMailReport).Any())
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "A mail reporting task is already enqueued. Skipping."
                        });
                        return -1;
                    }
                break;
                // A manual restore counts as a duplicate only if a queued restore has an equal
                // Package.
                case PackageOperationType.Restore_ManualFiles:
                    if (StoreManager.Instance.GetAll<TaskOperation>().Where
                        (x => x.OperationType == PackageOperationType.Restore_ManualFiles &&  x.Package == package.Package).Any())
                    {
                        Log(new LogEntry
                            {
                                SeverityString = "Info",
                                Source = "CaldeTia Server",
                                Text = "Restore package with same parameters already queued. Skipping."
                            });
                        return -1;
                    }
                break;
                case PackageOperationType.Merge_Catalog:
                    // Catalog merges are deduplicated per WorkFolder, so merges for different
                    // folders can queue side by side.
                    if (StoreManager.Instance.GetAll<TaskOperation>().Where(x => x.OperationType == PackageOperationType.Merge_Catalog && x.WorkFolder == package.WorkFolder).Any())
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "There is already a merge package request for folder [" + package.WorkFolder + "]. Skipping."
                        });
                        return -1;
                    }
                    break;
                case PackageOperationType.MachinePowerState:
                    if (StoreManager.Instance.GetAll<TaskOperation>()
                            .Where(x => x.OperationType == PackageOperationType.MachinePowerState).Count() > 0)
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "Machine Power State check package skipped : another package with the same operation already waiting."
                        });
                        return -1;
                    }
                break;
                case PackageOperationType.Publish_VirtualServer:
                    {
                        var config = GetInstanceConfiguration();
                        // Overlapping publishes are blocked only when the configuration forbids
                        // them, and then only per machine name.
                        if (!config.AllowOverlappedPublish)
                        {
                            if (StoreManager.Instance.GetAllSafe<TaskOperation>()
                                .Where(x => x.OperationType == PackageOperationType.Publish_VirtualServer
                                    && x.MachineName == package.MachineName).Any())
                            {
                                Log(new LogEntry
                                    {
                                        SeverityString = "Info",
                                        Source = "CaldeTia Server",
                                        Text = "A " + package.OperationType.ToString() + " package for machine [" + package.MachineName +
                                                "] target is already enqueued. Skipping."
                                    });

                                return -1;
                            }
                        }
                        break;
                    }
                case PackageOperationType.PublishSnapshot_VirtualServer:
                {
                    // A snapshot publish is a duplicate only when machine, work folder and target
                    // network all match a queued one of the same type.
                    if (StoreManager.Instance.GetAllSafe<TaskOperation>()
                            .Where(x => x.OperationType == package.OperationType
                                && x.MachineName == package.MachineName
                                && x.WorkFolder == package.WorkFolder
                                && x.TargetNetwork == package.TargetNetwork).Any())
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "A " + package.OperationType.ToString() + " package for machine [" + package.MachineName +
                                    "] target is already enqueued. Skipping."
                        });

                        return -1;
                    }
                    break;
                }
                case PackageOperationType.Upload_Staging_DefinableAccount:
                case PackageOperationType.Upload_Staging_CaldeTiaAccount:
                {
                    var cfg = GetInstanceConfiguration();
                    // When overlapping is forbidden, any queued staging upload of either account
                    // type, or any snapshot publish, for the same machine blocks the new task. For
                    // example, a queued PublishSnapshot_VirtualServer for machine A blocks an
                    // Upload_Staging_DefinableAccount for A.
                    if (!cfg.AllowStagedUploadOverlapping)
                    {
                        if (StoreManager.Instance.GetAllSafe<TaskOperation>()
                            .Where(x => (x.OperationType == PackageOperationType.Upload_Staging_DefinableAccount ||
                                x.OperationType == PackageOperationType.Upload_Staging_CaldeTiaAccount ||
                                x.OperationType == PackageOperationType.PublishSnapshot_VirtualServer)
                                && x.MachineName == package.MachineName).Any())
                        {
                            Log(new LogEntry
                               {
                                   SeverityString = "Info",
                                   Source = "CaldeTia Server",
                                   Text = "A staging or upload package for machine [" + package.MachineName +
                                   "] is already enqueued and configuration forbids staging overlapping. Skipping."
                               });

                            return -1;
                        }
                            
                    }
                    else
                    {
                        // When overlapping is allowed, only an exact match on type, machine,
                        // target network and work folder is rejected.
                        if (StoreManager.Instance.GetAllSafe<TaskOperation>()
                            .Where(x => x.OperationType == package.OperationType
                                && x.MachineName == package.MachineName
                                && x.TargetNetwork == package.TargetNetwork
                                && x.WorkFolder == package.WorkFolder).Any())
                        {
                            Log(new LogEntry
                               {
                                  SeverityString = "Info",
                                  Source = "CaldeTia Server",
                                  Text = "A " + package.OperationType.ToString() + 
                                  " package for machine [" + package.MachineName + "] on folder [" + package.WorkFolder + "] is already enqueued. Skipping."
                            });

                            return -1;
                        }
                    }
                }
                break;

                case PackageOperationType.DiskMount:
                {
                    // Source[0] is read here, so a DiskMount task needs at least one Source
                    // element. It is matched against queued mounts first.
                    if (StoreManager.Instance.GetAll<TaskOperation>()
                            .Where(x => x.OperationType == PackageOperationType.DiskMount && x.Source[0] == package.Source[0]).Any())
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "Mount of " + package.Source[0] + " already requested. Skipping."
                        });

                        return -1;
                    }

                    // A stored NetworkShare whose Signature equals Source[0] means the mount
                    // already happened, so the request is dropped even with nothing queued.
                    NetworkShare share = StoreManager.Instance.GetAllSafe<NetworkShare>().Where(x => x.Signature == package.Source[0]).FirstOrDefault();
                    if (share != null)
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "Mount of " + package.Source[0] + " already done by previous package. Skipping."
                        });

                        return -1;
                    }

                    break;
                }
                case PackageOperationType.HostInventoryRefresh:
                {
                    // Inventory refreshes are deduplicated per ParentID.
                    if (StoreManager.Instance.GetAll<TaskOperation>()
                            .Where(x => x.OperationType == PackageOperationType.HostInventoryRefresh && x.ParentID == package.ParentID).Any())
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "Infrastructure refresh already scheduled and idling."
                        });

                        return -1;
                    }

                    break;
                }

                case PackageOperationType.DiskUnmount:
                {
                    // As with mounts, Source[0] is read, so an unmount task needs at least one
                    // Source element.
                    if (StoreManager.Instance.GetAll<TaskOperation>()
                            .Where(x => x.OperationType == PackageOperationType.DiskUnmount && x.Source[0] == package.Source[0]).Any())
                    {
                        Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "Unmount of letter " + package.Source[0] + " already requested. Skipping."
                        });

                        return -1;
                    }

                    break;
                }

                case PackageOperationType.CRCRebuild:
                {
                    // The duplicate key is Package, even though the log message names the machine.
                    if (StoreManager.Instance.GetAll<TaskOperation>()
                        .Where(x => x.OperationType == PackageOperationType.CRCRebuild && x.Package == package.Package).Any())
                    {
                        Log(new LogEntry
                            {
                                SeverityString = "Info",
                                Source = "CaldeTia Server",
                                Text = "CRC Rebuild of machine " + package.MachineName + " already requested. Skipping."
                            });

                        return -1;
                    }
                    break;
                }


            }

            if (!string.IsNullOrEmpty(package.MachineName))
                LogInfo("Enqueuing " + package.OperationType.ToString() + " task for machine " + package.MachineName + ".");
            else
                LogInfo("Enqueuing " + package.OperationType.ToString() + " task.");

            // When task execution is disabled, the task is still stored but with Hold set, so it
            // is queued rather than refused.
            if (GetInstanceConfiguration().DisableTasksExecution)
            {
                LogInfo("Immediate execution disabled by user. Package enqueued as on-hold.");
                package.Hold = true;
            }

            // The value returned to the caller is the UniqueID that UpdateTask gets back from the
            // store.
            return UpdateTask(package);
        }

        public int UpdateTask(TaskOperation package)
        {
            // UpdateTask repeats the None check because it can also be called directly, and it
            // adds a null guard.
            if (package == null || package.OperationType == PackageOperationType.None)
                return -1;

            // Returns the UniqueID of the object that Set hands back, not the one on the argument.
            return StoreManager.Instance.Set<TaskOperation>(package).UniqueID;
        }

        public bool TaskExist(int uniqueid)
        {
            // The single-argument Get is used, and existence is judged only by a non-null result.
            return StoreManager.Instance.Get<TaskOperation>(uniqueid) != null;
        }

        public string SetCloudStoragePath(string path)
        {
            // The warning is written on every call, before the path is validated.
            Log(new LogEntry
                    {
                        SeverityString = "Warning",
                        Source = "CaldeTia Server",
                        Text = "Remote client requested storage path configuration. If this is unattended please check your installation."
                    });

            var cfg = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();

            try
            {
                // Any failure from here on, whether creating the folder or writing or deleting the
                // probe file, goes to the catch, and the configuration is left unsaved.
                if (!System.IO.Directory.Exists(path))
                    System.IO.Directory.CreateDirectory(path);

                // Writing and then deleting a probe file shows the folder accepts writes before it
                // is saved as the storage folder.
                System.IO.File.WriteAllText(System.IO.Path.Combine(path, "test.tmp"), "testtetest");
                System.IO.File.Delete(System.IO.Path.Combine(path, "test.tmp"));

                // The license data folder flag is set together with the new path.
                cfg.UseLicenseDataFolder = true;
                cfg.StorageFolder = path;
                StoreManager.Instance.Set<InstanceConfiguration>(cfg);

                // An empty string means success; on failure the caller gets a fixed message and
                // the exception text goes only to the log.
                return string.Empty;
            }
            catch (Exception ex)
            {
                Log(new LogEntry
                       {
                           SeverityString = "Error",
                           Source = "CaldeTia Server",
                           Text = "Remote client storage config failed : " + ex.Message
                       });

                return "Storage config failed : please check your CaldeTia client console for details.";
            }
        }

        public NetworkShare GetServerAsCloudShare(string token)
        {
            var license = StoreManager.Instance.GetDefaultOrEmpty<License>();
            // Without a distributed-cloud license, null is returned before the token is checked.
            if (!license.IsDistributedCloud)
                return null;

            var cfg = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();

            // An empty configured token rejects every caller, so a client cannot match it by
            // sending an empty token.
            if (string.IsNullOrEmpty(cfg.CloudToken) || token != cfg.CloudToken)
                return null;

            // The share's Path is built from the license instance name.
            return new NetworkShare { FileSystem = FileSystemType.CaldeTiaCloud, Path = license.InstanceName + " Cloud Facility", Signature = "OK"};
        }
    }
}
