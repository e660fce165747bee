/*
 * Uploads a machine's package files to cloud storage one source file at a time, choosing a
 * transfer strategy for each file. WorkPackage checks the sources and folders, locks the folder,
 * sizes the workload and configures the remote server. For each file it then fetches the remote
 * CloudDiffData. With no remote DiskChangeID, the file is hash-compared against the remote hashes
 * (flat, sector-split virtual disk, or 1 MiB blocks). Otherwise it replays locally cached
 * SmartFrames when the stored change ID matches, or reads the changed disk areas through a
 * temporary snapshot. Every strategy collects CloudPackage lists and hands them in batches to the
 * pooled Uploader. CloudInfo, PartsIndex, UploadSize/SkippedSize and the virtual client, machine,
 * snapshot and disk list are shared across files until the final rollback or change-ID save.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

using Selriza.Windows.API;
using Selriza.Windows.IO;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;

using CaldeTia.DataStore.Data;
using CaldeTia.DataStore.Data.Compression;
using CaldeTia.DataModel;
using CaldeTia.DataStore.Model;
using CaldeTia.DataServices.Client;
using CaldeTia.Localization;
using CaldeTia.Localization.Helpers;
using CaldeTia.Virtual.Common;
using CaldeTia.IO;
using CaldeTia.Virtual;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Cloud
{
    /// <summary>
    /// Keeps its hypervisor connection, snapshot and disk list in fields, so objects built while
    /// uploading one file are reused by the next file and by the closing steps of WorkPackage.
    /// </summary>
    public class FullUploadCloudWorker : GenericCloudWorker
    {
        /// <summary>
        /// Infrastructure node of Machine.ParentID, fetched once in WorkPackage and passed to every
        /// provider, client and snapshot call.
        /// </summary>
        private InfrastructureNode _Node;
        /// <summary>
        /// UploadSize at the start of the current file. After a CRC or change-ID file finishes,
        /// UploadSize is set to this value plus Sizes[i]. For example, starting at 10 GB with a 4
        /// GB file gives 14 GB, whatever was counted during the pass.
        /// </summary>
        private long _uploadStartSize;
        /// <summary>
        /// Null until UpdateSnashotState or the end of WorkPackage creates it. WorkPackage
        /// disconnects it only when it is non-null.
        /// </summary>
        private IVirtualClient _vClient;
        /// <summary>
        /// When non-null at the end of WorkPackage, the named snapshot is removed and the disks are
        /// consolidated.
        /// </summary>
        private IVirtualMachine _vMachine;
        /// <summary>
        /// Provider built from _Node at basic init level. It creates and refreshes clients and does
        /// the snapshot open, read and close calls for change-ID uploads.
        /// </summary>
        private IVirtualAPIProvider _vAPIProvider;
        /// <summary>
        /// Built by GetDisks only when null or empty. Source files are matched to hypervisor disks
        /// through its PhysicalFile names, and its ChangeID values are what WorkPackage saves
        /// remotely on success.
        /// </summary>
        private List<VDisk> _Disks;

        /// <summary>
        /// Null until the first change-ID upload creates the snapshot. Later files reuse it, and
        /// its disk devices supply the new ChangeID after each disk is uploaded.
        /// </summary>
        private IVirtualMachineSnapshot _Snapshot;

        /// <summary>
        /// Native byte comparison from the C runtime, returning 0 when the first count bytes of
        /// both arrays are equal. Hash matching relies on that zero.
        /// </summary>
        [System.Runtime.InteropServices.DllImport(
            "msvcrt.dll",
            CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
        static extern int memcmp(byte[] b1, byte[] b2, long count);

        /// <summary>
        /// Returns true only if every file was handled without errors. Failures before the folder
        /// is locked return false directly. Later failures go through CleanUp, which unlocks the
        /// folder and, on success only, marks the machine ready.
        /// </summary>
        public override bool WorkPackage()
        {
            MessageManager.Instance.Send(this, LocalizationManager.Instance["WORKER_STARTING"]);

            // With no sources there is nothing to size or upload, so the operation is marked
            // failed before any state is touched.
            if (Operation.Source.Count == 0)
            {
                MessageManager.Instance.Send(MessageType.Warning,
                    this, "DataPackageWorker for machine '" + Operation.MachineName + "' has zero sources. Skipping this job.");

                SetOperationFailed(true);
                return false;
            }

            // The first source's directory becomes TargetFolder. This folder is checked, locked
            // and unlocked, and is where disks.xml is read during change-ID uploads.
            TargetFolder = Path.GetDirectoryName(Operation.Source[0]);
            // PartsFolder holds the SmartFrames cache (a file per source plus its .cid change ID).
            // It is dropped whenever a file falls back to CRC mode.
            PartsFolder = Operation.OptimizationData;

            if (!Directory.Exists(TargetFolder))
            {
                MessageManager.Instance.Send(MessageType.Warning,
                    this, "Target work folder " + Path.GetDirectoryName(Operation.Source[0]) + " not found. skipping worker job.");

                SetOperationFailed(true);
                return false;
            }

            // Share supplies the NetworkId written to the cloud status below, so a null Share ends
            // the job before any status changes.
            if (Share == null)
            {
                var noNet = new Exception("Target cloud network could not be determined. Please review your backupset cloud configuration.");

                MessageManager.Instance.Send(MessageType.Warning, this, noNet.Message);

                SetOperationFailed(true, noNet);
                return false;
            }

            // Registro ping/host per cloud services
            DataWorker.Register(PingUseType.Cloud, "CLOUD");

            // Sets SnapshotName, which must be known before any snapshot is created or removed.
            ConfigureCloudInformation();

            Machine.SetState(VMachineStatusType.UploadingToCloud);
            // The cloud status entry is chosen by IsDisasterRecovery, so regular and
            // disaster-recovery runs keep separate results.
            Machine.Status.GetCloud(Operation.IsDisasterRecovery).Result = BackupOperationResult.InProgress;
            Machine.Status.GetCloud(Operation.IsDisasterRecovery).NetworkId = Share.UniqueID;

            SendMessage("Machine target network set to id=" + Machine.Status.GetCloud(Operation.IsDisasterRecovery).NetworkId);

            // Persists the in-progress status and network ID before the long upload begins.
            SaveMachine();

            // Lock target folder
            LockLocalFilesFolder();

            Machine.SetState(VMachineStatusType.UploadingToCloud);

            SaveMachine();

            // Node and provider are needed later for snapshot reads and for the final snapshot
            // removal.
            _Node = CaldeTiaServiceClient.Instance.GetInfrastructureNode(Machine.ParentID);
            _vAPIProvider = VirtualAPIProviderFactory.Instance.GetProvider(_Node, APIInitiLevel.Basic);

            // Calcolo del workload
            Sizes = new List<long>();

            // Builds Sizes in step with Operation.Source, so Sizes[i] always refers to source i.
            // Skippable files count as 0. For example, sources [skippable, 2 GB, 3 GB] give Sizes
            // [0, 2 GB, 3 GB] and a 5 GB workload.
            foreach (var @file in Operation.Source)
            {
                if (@file.CanBeSkipped())
                {
                    Sizes.Add(0);
                    continue;
                }

                // A missing file aborts before any data is sent, so the cloud never receives a
                // partial package set from this check.
                if (!File.Exists(@file))
                {
                    SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("CLOUD_LOCAL_MISS", @file), 0);

                    SetOperationFailed(true, "At least one of the package files is missing.");

                    return CleanUp(false);
                }

                Sizes.Add(new FileInfo(@file).Length);
            }

            // Initial workload in bytes. The virtual-disk and change-ID paths later replace their
            // entry with the disk capacity and recompute this sum.
            WorkloadSize = Sizes.Sum();
            UploadSize = 0;

            SendMessage("Physical workload is " + UserDataPresenter.GetSize(WorkloadSize));

            try
            {
                SendMessage("Configuring cloud service endopoint.");

                // A failing endpoint setup is reported with SetOperationFailed(false, ex), unlike
                // the earlier checks, which pass true.
                ConfigureRemoteServer();
            }
            catch (Exception ex)
            {
                SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("CLOUD_CLIENT_FAIL", ex.ToStringComplete()), 0);

                SetOperationFailed(false, ex);
                
                return CleanUp(false);
            }

            // Announce job
            bool haserrors = false;

            AnnounceOperationDetails();

            // Must run before the loop, because every upload method hands its batches to
            // Uploader.AddWorkItem.
            InitializePooledUploader(RemoteServer);

            // Invio file
            UploadStart = DateTime.Now;
            
            for (int i = 0; i < Operation.Source.Count; i++)
            {
                if (Operation.Source[i].CanBeSkipped())
                    continue;

                // A file that disappeared after sizing is skipped without setting haserrors.
                if (!File.Exists(Operation.Source[i]))
                {
                    SendMessage("File " + Operation.Source[i] + " not found. Ignoring and resuming next uploads.");

                    continue;
                }            
                
                // Gives up on the whole job when a file stays locked, setting RequireReset.
                if (!WaitForUnlock(Operation.Source[i]))
                {
                    Operation.RequireReset = true;

                    return false;
                }

                _uploadStartSize = UploadSize;

                SendMessage(MessageType.Normal, LocalizationManager.Instance.GetStringFormat("CLOUD_REMOTE_DATA", Operation.Source[i]), (int)UploadPerc, false);

                // CloudInfo.File is set before GetCloudDiffData, so the server answers for this
                // file.
                CloudInfo.File = Path.GetFileName(Operation.Source[i]);
                
                CloudDiffData clouddata = null;

                SendMessage("Retrieving cloud informations on file " + Path.GetFileName(Operation.Source[i]));

                // A failed diff query stops the loop with haserrors set, which leads to
                // RollbackCloud after the cleanup steps.
                try
                {
                    clouddata = RemoteServer.GetCloudDiffData(CloudInfo);
                }
                catch(Exception ex)
                {
                    SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("DIFF_FAIL", ex.ToStringComplete()), 0);

                    haserrors = true;

                    break;
                }

                // Assicurarmi che la cloudinfo sia corretta e pronta per il partsfolder attuale
                if (!String.IsNullOrEmpty(Operation.FailMessage) && Operation.FailMessage.IndexOf("QueryChangedDiskAreas") != -1)
                {
                    SendMessage(MessageType.Warning, "Last execution attempt failed querying disks changeID. Forcing full CRC mode.");

                    clouddata.DiskChangeID = String.Empty;
                }

                if (String.IsNullOrEmpty(clouddata.DiskChangeID))
                {
                    // Without a remote change ID the cached frames cannot be matched, so
                    // PartsFolder is dropped and the file is compared block by block.
                    SendMessage("No DiskChangeID found on remote storage. Proceeding with standard CRC mode.");

                    PartsFolder.DropFolder();

                    if (!UploadWithRemoteCRC(clouddata, RemoteLicense, RemoteServer, i))
                    {
                        haserrors = true;

                        break;
                    }

                    // Progress jumps to the end of this file, regardless of how much was skipped
                    // or queued during the pass.
                    UploadSize = (_uploadStartSize + Sizes[i]);
                    ForcePercUpdate = true;

                    UpdateProgress();
                }
                else
                {
                    SendMessage(MessageType.Normal, LocalizationManager.Instance["WORKER_REFRESH"], (int)UploadPerc, false);

                    // Cached frames are used only when the local .cid text equals the remote
                    // change ID. This branch does not reset UploadSize afterwards.
                    if (HasSmartframesStorage(i, clouddata.DiskChangeID))
                    {
                        if (!UploadStoredFrames(RemoteLicense, RemoteServer, i))
                        {
                            haserrors = true;

                            break;
                        }
                    }
                    else
                    {
                        // Reads only the disk areas changed since the remote change ID, from a
                        // snapshot of the running machine.
                        if (!UploadWithDiskChangeID(clouddata, RemoteLicense, RemoteServer, i))
                        { 
                            haserrors = true;

                            break;
                        }

                        UploadSize = (_uploadStartSize + Sizes[i]);
                        ForcePercUpdate = true;

                        UpdateProgress();
                    }
                }
            }

            // Cursore di attesa
            if (_vClient == null && !haserrors)
            {
                SendMessage(MessageType.Normal, LocalizationManager.Instance["WORKER_REFRESH"], (int)UploadPerc, true);
                _vClient = _vAPIProvider.GetVirtualClient(_Node, _vClient, this);

                if(_vMachine == null)
                {
                    _vMachine = _vClient.GetVirtualMachine(Machine.Name);

                    if(_Disks == null || _Disks.Count == 0)
                        _Disks = GetDisks();
                }
            }

            // Refreshes the client and machine, then removes the snapshot named SnapshotName that
            // UpdateSnashotState created.
            if (_vMachine != null)
            {
                _vClient = _vAPIProvider.RefreshClient(_vClient, this);
                _vMachine = _vClient.GetVirtualMachine(Machine.Name);

                _vMachine.RemoveSnapshot(SnapshotName);
            }

            if (_vClient != null)
            {
                SendMessage(MessageType.Normal, LocalizationManager.Instance["CLOUD_DISCONNECTING"], (int)UploadPerc, true);

                _vClient.Disconnect(); 
            }

            // All queued batches are drained before the uploader is ended, so rollback or the
            // change-ID save runs after the data transfer is finished.
            WaitForPendingUploads();

            if (Uploader != null)
                Uploader.End();

            // Errors from waiting on the uploader thread or from consolidation are ignored, so
            // they never change the job result.
            try
            {
                WaitForPooledThread();

                if (_vMachine != null)
                {
                    SendMessage("Consolidating virtual machine disks.");

                    _vMachine.Consolidate();
                }
            }
            catch { }

            SendMessage(MessageType.Normal, LocalizationManager.Instance.GetStringFormat("CLOUD_TRANSFER_DONE"), 100, true);

            // With errors, the remote parts are rolled back and the transfer is marked failed.
            // Otherwise the disk change IDs are stored so the next run can request only newer
            // changes.
            if (haserrors)
            {
                RollbackCloud(RemoteServer);

                FinishTransfer(BackupOperationResult.Failed);
            }
            else
            {
                // Salvataggio delle informazioni di changeID
                foreach (var disk in _Disks)
                {
                    // Only logs. The change IDs themselves travel in _Disks through
                    // SaveVirtualMachineDisksChangeID below.
                    if (!String.IsNullOrEmpty(disk.ChangeID))
                        SendMessage("Updating ChangeID=" + disk.ChangeID + " for disk " + disk.LunFile + " to remote server.");
                }

                SendMessage("Saving final data to cloud.");

                // These fields are set just before the final save, so the server records the
                // staging mode and the parent technology along with the change IDs.
                CloudInfo.IsStaged = StagingMode;
                CloudInfo.MachineTechnology = Machine.ParentTechnology;

                // _Disks holds the ChangeID values that UploadWithDiskChangeID read from the
                // snapshot after each disk.
                RemoteServer.SaveVirtualMachineDisksChangeID(CloudInfo, _Disks);

                FinishTransfer(BackupOperationResult.Successful);
            }

            // haserrors decides both the returned value and whether CleanUp marks the machine
            // ready.
            return CleanUp(!haserrors);
        }

        /// <summary>
        /// Disaster-recovery and regular runs create and remove snapshots under different names, so
        /// neither run removes the other's snapshot.
        /// </summary>
        public override void ConfigureCloudInformation()
        {
            base.ConfigureCloudInformation();

            if (Operation.IsDisasterRecovery)
            {
                SnapshotName = "DR_CLOUD_CALDETIA";
            }
            else
            {
                SnapshotName = "CLOUD_CALDETIA";
            }
        }

        /// <summary>
        /// Sends PartsIndexStart as RollbackIndex, so the server can undo the parts of this upload.
        /// Virtual, so subclasses can change the rollback.
        /// </summary>
        public virtual void RollbackCloud(CaldeTiaServiceClient RemoteServer)
        {
            CloudInfo.RollbackIndex = PartsIndexStart;

            RemoteServer.RollbackUpload(CloudInfo);
        }

        /// <summary>
        /// Polls the lock once a minute. A file still locked after the eleventh sleep (tentatives
        /// reaches 11, which is more than 10) makes this return false, about eleven minutes after
        /// the first check. An unlocked file returns true at once with no sleep.
        /// </summary>
        private bool WaitForUnlock(string file)
        {
            SendMessage(MessageType.Normal, LocalizationManager.Instance.GetStringFormat("WAIT_LOCK_HANDLE", file), (int)UploadPerc, true);

            int tentatives = 0;

            // Controller di lettura di proprietà "lock" da file
            // Certo windows non ci rende semplice questo controllo visto che tutti i processi windows sono in ReadOnly 
            // e risulta impossibile l'accesso in Windows.Write

            while (LockHandle.IsFileLocked(file))
            {
                Thread.Sleep(new TimeSpan(0, 1, 0));

                tentatives++;

                if (tentatives > 10)
                {
                    SendMessage(MessageType.Warning, "Wait for unlock timed out. Requesting PackageService shutdown to refresh pending handles.");

                    return false;
                }
            }

            SendMessage(MessageType.Normal, "File unlocked. Proceeding.", (int)UploadPerc, true);

            return true;
        }

        /// <summary>
        /// Returns true only when a "__cloud_sync" folder exists beside the disk file and holds
        /// entries named after the file with any extension.
        /// </summary>
        private bool HasPartsReady(string diskfile)
        {
            string tempworkfolder = Path.Combine(Path.GetDirectoryName(diskfile), "__cloud_sync");
            string fn = Path.GetFileName(diskfile);

            if (!Directory.Exists(tempworkfolder))
                return false;

            if (Directory.GetFiles(Path.Combine(tempworkfolder, fn + ".*")).Length == 0)
                return false;

            return true;
        }

        /// <summary>
        /// Always unlocks TargetFolder. The machine is set ReadyForActions and saved only on
        /// success, and the flag is returned so callers can write return CleanUp(x).
        /// </summary>
        private bool CleanUp(bool success)
        {
            SendMessage("Unlocking folder " + TargetFolder);

            TargetFolder.UnLockFolder();

            if (success && Machine != null)
            {
                Machine.SetState(VMachineStatusType.ReadyForActions);

                SaveMachine();
            }

            return success;
        }

        /// <summary>
        /// Used when the remote side has no change ID. It sets FileLevelChangeTracking, which makes
        /// the last CreatePackage flag true in the CRC uploads, and replaces CloudInfo with an
        /// authenticated copy keyed by the file name encrypted with the license's user fields.
        /// </summary>
        private bool UploadWithRemoteCRC(CloudDiffData clouddata, License remotelic, CaldeTiaServiceClient RemoteServer, int operationstepindex)
        {
            {
                SendMessage(MessageType.Normal, LocalizationManager.Instance["CLOUD_CRC_STARTING"], (int)UploadPerc, false);

                // Parametri base
                CurrentMode = UploadMode.FileLevelChangeTracking;
                CurrentFile = Path.GetFileName(Operation.Source[operationstepindex]);

                CloudInfo = CloudInfo.ToAuth(Security.EncryptString(Path.GetFileName(Operation.Source[operationstepindex]), remotelic.UserCompany, remotelic.UserFullName));
                // The byte length recorded here is what EnsureCloudSize sees in the flat and
                // standard paths. The virtual-disk path overwrites it with 0 and a sector count.
                CloudInfo.Size = new FileInfo(Operation.Source[operationstepindex]).Length;

                // Rilevo se la differenza tra le informazioni remote e l'attuale risultano in 0 aree interessate.
                if (clouddata.RealDiffsCount == 0)
                    return UploadFlatFile(clouddata, remotelic, RemoteServer, operationstepindex);
                else
                {
                    // Rilevazione tramite libreria nativa di metadati file virtualdisk
                    if (CurrentFile.IsAVirtualDisk())
                    {
                        return UploadVirtualDiskFile(clouddata, remotelic, RemoteServer, operationstepindex);
                    }
                    else
                    {
                        return UploadStandardFile(clouddata, remotelic, RemoteServer, operationstepindex);
                    }
                }
            }
        }

        /// <summary>
        /// Reads the disk in chunks of up to maxlpcallfilesectors sectors and splits each chunk
        /// into CRCSampleSizePerCall-sized pieces. Each piece is hashed and compared with the
        /// remote hash at the same running index (diffindex). Only differing pieces, or pieces
        /// beyond the remote list, are queued, each tagged with its starting sector. Handles are
        /// closed after both success and failure of the read loop.
        /// </summary>
        private bool UploadVirtualDiskFile(CloudDiffData clouddata, License remotelic, CaldeTiaServiceClient RemoteServer, int operationstepindex)
        {
            int ulsectorssent = 0;
            int diffindex = 0;
            int ulsectorstranfered = 0;

            var cloudpackages = new List<CloudPackage>();

            var crc = System.Security.Cryptography.HashAlgorithm.Create();

            string file = Operation.Source[operationstepindex];
            string fn = Path.GetFileName(file);
            bool success = true;

            // The provider is chosen by the disk file itself, not by _Node, because this reads the
            // local file directly.
            var iapi = VirtualAPIProviderFactory.Instance.GetProviderByDisk(file);

            nint handle = iapi.ConnectLocal();

            // If the disk can't be opened, nothing is uploaded and the file fails.
            if (handle == IntPtr.Zero)
            {
                SendMessage(MessageType.Error, "Disk " + fn + " open failed.");

                return false;
            }

            nint diskhandle = iapi.OpenReadOnly(handle, file);

            if (diskhandle == IntPtr.Zero)
            {
                SendMessage(MessageType.Error, "Disk " + fn + " open failed.");

                return false;
            }

            // Primo passo, richiedo le differenze!
            SendMessage("Parsing " + fn + " using " + clouddata.RealDiffsCount.ToString("#,##0") + " precalculated diff entries. " + clouddata.Diffs.Count.ToString("#,##0") + " entries already downloaded.");

            // Capacity is in 512-byte sectors. The code multiplies by 512 wherever it needs bytes.
            ulong total_sectors = iapi.GetDiskCapacity(diskhandle);
            ulong total_sectors_temp = total_sectors;

            SendMessage("Local size is " + total_sectors.ToString("#,##0") + " sectors. Ensuring cloud has same size.");

            // Size 0 with DiskSize in sectors makes EnsureCloudSize size the remote copy by
            // sectors.
            CloudInfo.Size = 0;
            CloudInfo.DiskSize = total_sectors;

            RemoteServer.EnsureCloudSize(CloudInfo);

            SendMessage("Starting disk parsing.");

            DateTime updateprogress = DateTime.Now;

            // The file's workload becomes the disk capacity in bytes. For example, 20,971,520
            // sectors gives 10 GiB, and WorkloadSize is summed again so the percentages stay
            // consistent.
            Sizes[operationstepindex] = (long)total_sectors * 512;

            WorkloadSize = Sizes.Sum();

            // Dimensioni lettura per il codec
            byte[] buff = null;
            // Sectors per read = the provider's per-call limit × the configured buffer multiplier.
            // For example, 2048 × 4 reads 8192 sectors (4 MiB) per call.
            ulong maxlpcallfilesectors = iapi.FileAccessParameters.MaxDiskReadPerCall * (ulong)CaldeTiaServiceClient.Instance.GetInstanceConfiguration().MaxBufferSizeMultiplier;

            SendMessage("Disk Max Read is " + maxlpcallfilesectors.ToString("#,##0") + " * 512 sectors.");

            long maxreads = 0;

            try
            {

                // tr is the smaller of the remaining sectors and the per-read limit, so only the
                // last read is shorter. For example, 10,000 sectors with a limit of 4096 are read
                // as 4096, 4096 and 1808 at sectors 0, 4096 and 8192.
                for (ulong i = 0; i < total_sectors; i += maxlpcallfilesectors)
                {
                    // Lunghezza da leggere all'interno del file
                    ulong tr = 0;

                    if (total_sectors_temp < maxlpcallfilesectors)
                        tr = total_sectors_temp;
                    else
                        tr = maxlpcallfilesectors;

                    total_sectors_temp -= tr;

                    buff = null;

                    // Leggo :
                    buff = iapi.Read(diskhandle, null, i, tr);

                    ulong packagestep = i;

                    // Pieces are the unit of comparison. Their order and count must match how the
                    // remote hash list was built, or the indexes compare different regions.
                    var splits = SplitBuffer(buff, iapi.FileAccessParameters.CRCSampleSizePerCall);

                    // With no remote hashes, every piece is queued unconditionally.
                    if (clouddata.RealDiffsCount == 0)
                    {
                        for (int c = 0; c < splits.Count; c++)
                        {
                            cloudpackages.Add(CloudPackage.CreatePackage(splits[c], packagestep, true, false, splits[c].Length, CurrentMode == UploadMode.FileLevelChangeTracking, fn));
                            
                            // A batch goes to the uploader once the list holds more than
                            // MaxDeliveryPackageSize packages. Waiting when too many batches are
                            // pending keeps memory bounded while reading continues.
                            if (cloudpackages.Count > InstanceConfig.MaxDeliveryPackageSize)
                            {
                                Uploader.AddWorkItem(CloudInfo, cloudpackages);
                                cloudpackages.Clear();

                                if (Uploader.CurrentPending > InstanceConfig.MaxDeliveryQueueSize)
                                    WaitForPendingUploads();
                            }

                            // Advances by sectors in the piece, so each package carries its disk
                            // position. For example, a 65,536-byte piece moves packagestep by 128.
                            packagestep += (ulong)(splits[c].Length / 512);
                        }
                    }
                    else
                    {
                        byte[][] hashes = new byte[splits.Count][];

                        // Each iteration creates its own hash instance, because HashAlgorithm
                        // objects are not thread-safe. Writing to hashes[index] keeps the results
                        // in piece order.
                        Parallel.For(0, splits.Count, delegate(int index)
                            {
                                hashes[index] = System.Security.Cryptography.HashAlgorithm.Create().ComputeHash(splits[index]);
                            });

                        for (int c = 0; c < hashes.Length; c++)
                        {
                            // Gestione precache dati crc invece che richiesta diganostica per ogni chunk
                            byte[] currenthash = null;

                            // diffindex counts pieces over the whole disk, not per chunk. Once it
                            // passes RealDiffsCount, currenthash stays null and every later piece
                            // is sent.
                            if (diffindex < clouddata.RealDiffsCount)
                            {
                                // Remote hashes arrive in pages. When diffindex reaches
                                // StartDiffsIndex + Diffs.Count, the next page is requested from
                                // diffindex. For example, with page 0..999 loaded, index 1000
                                // triggers a fetch and then reads entry 1000 − the new
                                // StartDiffsIndex.
                                if (diffindex >= clouddata.StartDiffsIndex + clouddata.Diffs.Count)
                                {
                                    SendMessage("Downloading more diff entries from cloud service.");

                                    clouddata = RemoteServer.GetNextCloudDiffData(CloudInfo, diffindex);

                                    SendMessage(MessageType.Normal, "Downloaded " + clouddata.Diffs.Count.ToString("#,##0") + " more CRC parts.");
                                }

                                currenthash = clouddata.Diffs[(int)(diffindex - clouddata.StartDiffsIndex)];
                            }

                            // Only the remote hash's length is compared. An equal hash means the
                            // piece is already in the cloud.
                            if (currenthash == null || memcmp(currenthash, hashes[c], currenthash.Length) != 0)
                            {
                                cloudpackages.Add(CloudPackage.CreatePackage(splits[c], packagestep, true, false, splits[c].Length, CurrentMode == UploadMode.FileLevelChangeTracking, fn));

                                ulsectorssent++;

                                // Writes one character per piece: "#" for a sent piece, "_" for a
                                // skipped one.
                                Out.Write("#");
                            }
                            else
                            {
                                // Skipped pieces still count as uploaded, so progress moves, and
                                // they are tallied in SkippedSize for reporting.
                                UploadSize += splits[c].Length;
                                SkippedSize += splits[c].Length;

                                ulsectorstranfered++;

                                Out.Write("_");
                            }

                            packagestep += (ulong)(splits[c].Length / 512);

                            diffindex++;

                            if (cloudpackages.Count > InstanceConfig.MaxDeliveryPackageSize)
                            {
                                Uploader.AddWorkItem(CloudInfo, cloudpackages);
                                cloudpackages.Clear();

                                if (Uploader.CurrentPending > InstanceConfig.MaxDeliveryQueueSize)
                                    WaitForPendingUploads();
                            }

                            // The sum of both counters equals the pieces processed, so progress is
                            // forced every 500 pieces or after ten minutes without an update.
                            if ((ulsectorssent + ulsectorstranfered) % 500 == 0 ||
                                DateTime.Now.Subtract(updateprogress).TotalMinutes > 10)
                            {
                                updateprogress = DateTime.Now;

                                ForcePercUpdate = true;

                                UpdateProgress();
                            }
                        }
                    }

                    maxreads++;
                }

                // Flushes the last partial batch, which is smaller than the batch threshold.
                if (cloudpackages.Count != 0)
                    Uploader.AddWorkItem(CloudInfo, cloudpackages);
            }
            catch (Exception ex)
            {
                // A read or upload error marks the cloud status failed and sets DefinitiveFail.
                // The handles are still closed below.
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).Result = BackupOperationResult.Failed;
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).LastUpdate = DateTime.Now;

                SendMessage(MessageType.Error, "UploadVirtualDiskFile failed at read number " + maxreads +  ". Error was:" + ex.ToStringComplete(true), 0);

                success = false;
                Operation.DefinitiveFail = true;
            }

            SendMessage("Closing virtual handles on file " + fn);

            iapi.Close(diskhandle);
            iapi.Disconnect(handle);

            return success;
        }

        /// <summary>
        /// Busy-waits until the uploader thread reports WaitSleepJoin, then aborts it. Does nothing
        /// when no thread exists.
        /// </summary>
        public virtual void WaitForPooledThread()
        {
            if (UploaderThread != null)
            {
                SendMessage(MessageType.Normal, "Waiting for pooled uploader to exit WaitSleepJoin...", (int)UploadPerc, true); 

                do { }
                while (UploaderThread.ThreadState != System.Threading.ThreadState.WaitSleepJoin);

                UploaderThread.Abort(); 

                SendMessage(MessageType.Normal, "Done Waiting. Task will continue.", (int)UploadPerc, true);
            }
        }

        /// <summary>
        /// Sends the whole file in 1 MiB blocks with byte offsets, with no hashing. For example, a
        /// 2.5 MiB file yields packages at offsets 0, 1,048,576 and 2,097,152, the last holding 0.5
        /// MiB. These offsets are bytes, while the disk paths use sector offsets.
        /// </summary>
        private bool UploadFlatFile(CloudDiffData clouddata, License remotelic, CaldeTiaServiceClient RemoteServer, int operationstepindex)
        {
            DateTime uploadprep = DateTime.Now;

            string fn = Path.GetFileName(Operation.Source[operationstepindex]);

            long ulsectors = 0;
            int pkgs = 0;

            var cloudpackages = new List<CloudPackage>();
            
            byte[] buff = new byte[1048576];

            RemoteServer.EnsureCloudSize(CloudInfo);

            SendMessage("Parsing full " + fn + " as flat no diff file.");

            try
            {
                // File.Open with only a mode opens for read-write with no sharing, so the file
                // must be free of other handles. That is what WaitForUnlock waits for.
                using (FileStream sqs = File.Open(Operation.Source[operationstepindex], FileMode.Open))
                {
                    long remains = sqs.Length;
                    ulong pos = 0;

                    while (remains > 0)
                    {
                        DateTime dec = DateTime.Now;

                        DateTime overall = DateTime.Now;

                        // A smaller buffer is allocated only for the final short block, so every
                        // package's length matches the bytes actually taken from the file.
                        if (remains < 1048576)
                            buff = new byte[remains];

                        sqs.Read(buff, 0, buff.Length);

                        cloudpackages.Add(CloudPackage.CreatePackage(buff, pos, false, false, buff.Length, CurrentMode == UploadMode.FileLevelChangeTracking, fn));

                        pkgs++;

                        remains -= buff.Length;
                        pos += (ulong)buff.Length;
                        // Counts blocks, not sectors.
                        ulsectors++;

                        if (cloudpackages.Count > InstanceConfig.MaxDeliveryPackageSize)
                        {
                            Uploader.AddWorkItem(CloudInfo, cloudpackages);
                            cloudpackages.Clear();

                            if (Uploader.CurrentPending > InstanceConfig.MaxDeliveryQueueSize)
                                WaitForPendingUploads();
                        }
                    }
                }

                if (cloudpackages.Count != 0)
                    Uploader.AddWorkItem(CloudInfo, cloudpackages);
            }
            catch (Exception ex)
            {
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).Result = BackupOperationResult.Failed;
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).LastUpdate = DateTime.Now;

                SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("CLOUD_FAIL", ex.ToStringComplete(true)), 0);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads the file in 1 MiB blocks and hashes each one. A block is sent only when no remote
        /// hash exists at its block index or the hashes differ. For example, in a 3 MiB file whose
        /// second block changed, blocks 0 and 2 are skipped and block 1 is queued at offset
        /// 1,048,576.
        /// </summary>
        private bool UploadStandardFile(CloudDiffData clouddata, License remotelic, CaldeTiaServiceClient RemoteServer, int operationstepindex)
        {
            DateTime uploadprep = DateTime.Now;

            long ulsectors = 0;
            int ulsectorssent = 0;
            int ulsectorstranfered = 0;

            var cloudpackages = new List<CloudPackage>();

            byte[] crcb = null;
            byte[] buff = new byte[1048576];

            var crc = System.Security.Cryptography.HashAlgorithm.Create();

            RemoteServer.EnsureCloudSize(CloudInfo);

            try
            {
                using (FileStream sqs = File.Open(Operation.Source[operationstepindex], FileMode.Open))
                {
                    long remains = sqs.Length;
                    ulong pos = 0;

                    while (remains > 0)
                    {
                        DateTime dec = DateTime.Now;

                        DateTime overall = DateTime.Now;

                        if (remains < 1048576)
                            buff = new byte[remains];

                        sqs.Read(buff, 0, buff.Length);

                        // Nuovo step crc
                        if (ulsectors < clouddata.RealDiffsCount)
                        {
                            // Loads the next page of remote hashes once the index passes the
                            // entries already downloaded, using the same paging rule as the
                            // virtual-disk path.
                            if (ulsectors >= clouddata.StartDiffsIndex + clouddata.Diffs.Count)
                                clouddata = RemoteServer.GetNextCloudDiffData(CloudInfo, ulsectors);

                            // Once ulsectors reaches RealDiffsCount there is no remote hash, so
                            // crcb is cleared and the block is always sent.
                            crcb = clouddata.Diffs[(int)(ulsectors - clouddata.StartDiffsIndex)];
                        }
                        else
                            crcb = null;

                        // The hash is computed even when no remote hash exists, although only the
                        // comparison needs it.
                        byte[] partsig = crc.ComputeHash(buff);

                        if (crcb == null || !Match(crcb, partsig))
                        {
                            cloudpackages.Add(CloudPackage.CreatePackage(buff, pos, false, false, buff.Length, CurrentMode == UploadMode.FileLevelChangeTracking, Path.GetFileName(Operation.Source[operationstepindex])));
                            
                            ulsectorssent++;
                        }
                        else
                        {
                            // Matching blocks are counted as uploaded and skipped without being
                            // queued.
                            UploadSize += buff.Length;
                            SkippedSize += buff.Length;

                            ulsectorstranfered++;
                        }

                        remains -= buff.Length;
                        pos += (ulong)buff.Length;
                        ulsectors++;

                        if (cloudpackages.Count > InstanceConfig.MaxDeliveryPackageSize)
                        {
                            DateTime client = DateTime.Now;
                            Uploader.AddWorkItem(CloudInfo, cloudpackages);
                            cloudpackages.Clear();

                            if (Uploader.CurrentPending > InstanceConfig.MaxDeliveryQueueSize)
                                WaitForPendingUploads();
                        }
                    }
                }

                if (cloudpackages.Count != 0)
                    Uploader.AddWorkItem(CloudInfo, cloudpackages);
            }
            catch (Exception ex)
            {
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).Result = BackupOperationResult.Failed;
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).LastUpdate = DateTime.Now;

                SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("CLOUD_FAIL", ex.ToStringComplete(true)), 0);

                return false;
            }

            return true;
        }

        /// <summary>
        /// True when the first crc.Length bytes of both arrays are equal.
        /// </summary>
        private bool Match(byte[] crc, byte[] crc2)
        {
            return memcmp(crc, crc2, crc.Length) == 0;
        }

        /// <summary>
        /// Uploads only the disk areas changed since the remote change ID. It makes sure a snapshot
        /// exists and resolves the source file to a machine disk. Then it queries the changed
        /// sector ranges, reads them from the snapshot disk opened read-only, and queues them
        /// compressed. Finally it stores the snapshot's new ChangeID on the disk entry for
        /// WorkPackage to save.
        /// </summary>
        private bool UploadWithDiskChangeID(CloudDiffData clouddata, License remote, CaldeTiaServiceClient RemoteServer, int operastepindex)
        {
            DateTime uploadprep = DateTime.Now;

            var encoder = new Base91Encoder();

            long localpart = 0;
            bool result = true;

            string diskfile = Path.GetFileName(Operation.Source[operastepindex]);

            CurrentMode = UploadMode.VirtualDiskChangeIDTracking;
            CurrentFile = Path.GetFileName(diskfile);

            CloudInfo = CloudInfo.ToAuth(Security.EncryptString(Path.GetFileName(Operation.Source[operastepindex]), remote.UserCompany, remote.UserFullName));

            // Must run before the disk lookup, because it sets _vMachine, _Snapshot and, on first
            // use, _Disks.
            UpdateSnashotState();

            // Verifico che il disco sia un disco esistente all'interno della macchina.
            var currentdisk = _Disks.Where(x => x.PhysicalFile == diskfile).FirstOrDefault();

            if (currentdisk == null)
            {
                // Uncoherence between DB and VDDK Naming UUIDS!

                // Recupero il DISCO associato alla PhysicalFile memorizzato sulla cloud
                var clouddisks = CaldeTia.IO.Serialization.Load<List<VDisk>>(Path.Combine(TargetFolder, "disks.xml"));
                var pushedremote = clouddisks.Where(x => diskfile.EndsWith(x.PhysicalFile)).FirstOrDefault();

                if(pushedremote != null)
                {
                    // Recupero i dati associati dal disco locale
                    currentdisk = _Disks.Where(x => x.GUID == pushedremote.GUID).FirstOrDefault();

                    if (currentdisk == null)
                    {
                        SendMessage(MessageType.Error, "No disk found with guid=" + pushedremote.GUID + ". Old backupset source?");

                        Operation.DefinitiveFail = true;

                        return false;
                    }

                    // Riparo i dati PhysicalFile
                    SendMessage(MessageType.Normal, "VDDK PhysicalFile " + currentdisk.PhysicalFile + " found to be " + diskfile);

                    // Renaming the local entry lets later lookups in this run match directly, and
                    // the corrected name is saved with _Disks.
                    currentdisk.PhysicalFile = diskfile;
                }
                else
                {
                    string names = string.Empty;

                    foreach (var dsk in _Disks)
                        names += dsk.PhysicalFile + ";";

                    SendMessage(MessageType.Error, "No machine virtual disk found that can be used named as " + diskfile + " (found instead " + names + "). Machine may require consolidation.");
                    // DefinitiveFail is set to true when no matching disk can be found, and to
                    // false when the change query below throws.
                    Operation.DefinitiveFail = true;
                    return false;
                }
            }

            // An empty local change ID is taken from the remote one, since the query below asks
            // for changes since the remote ID.
            if (String.IsNullOrEmpty(currentdisk.ChangeID))
            {
                SendMessage(MessageType.Warning, "Disk " + currentdisk.PhysicalFile + " has a local empty change id but remote server has one. Replacing with remote [" + clouddata.DiskChangeID + "].");

                currentdisk.ChangeID = clouddata.DiskChangeID;
            }

            string diffile = Path.Combine(Path.GetDirectoryName(Operation.Source[operastepindex]), currentdisk.PhysicalFile);

            // Primo passo, richiedo le differenze!            
            SendMessage(MessageType.Normal, LocalizationManager.Instance.GetStringFormat("CLOUD_QUERY_CHANGES", currentdisk.LunFile), (int)UploadPerc, true); 

            List<DiskChange> changedsectors = null;

            try
            {
                // The device is matched by LunFile, the hypervisor's file name with the snapshot
                // suffixes removed by GetDisks.
                var changedata = _vMachine.GetDiskDevices().Where(x => x.DiskInfo.FileName == currentdisk.LunFile).FirstOrDefault();

                if (changedata == null)
                {
                    SendError("No disk filename found matching '" + currentdisk.LunFile + "'. Refreshing the infrastructure may solve this problem.");

                    Operation.DefinitiveFail = true;

                    return false;
                }

                // Returns ranges with Start and Len in sectors, covering everything written since
                // clouddata.DiskChangeID.
                changedsectors = changedata.GetDiskChanges(_vMachine, _vClient, clouddata.DiskChangeID, string.Empty, string.Empty, this, new VirtualLibraryOptions());
            }
            catch (Exception ex)
            {
                // Possibile errore cifra provider?
                SendMessage(MessageType.Error, "QueryChangedDiskAreas failed. Error was : " + ex.ToStringComplete() + ".");

                Operation.DefinitiveFail = false;

                return false;
            }

            // No changes means nothing to send. The method returns true and leaves the disk's
            // ChangeID and the sizes unchanged.
            if (changedsectors == null || changedsectors.Count == 0)
            {
                SendMessage(MessageType.Normal, LocalizationManager.Instance["CLOUD_NO_CHANGES"], (int)UploadPerc, true);
                
                return result;
            }

            SendMessage(MessageType.Normal, LocalizationManager.Instance.GetStringFormat("CLOUD_CHANGES", changedsectors.Count.ToString("#,##0")), (int)UploadPerc, true);

            // Apertura del virtual handle
            var infranode = CaldeTiaServiceClient.Instance.GetInfrastructureNode(Machine.ParentID);

            // Connessione all'handle di sorgente/destinazione
            var sourcesnapshot = _vAPIProvider.ConnectRemoteSnapshot(_vMachine.ReferenceID, _vMachine.Snapshot.ReferenceID, _Node, true, false);

            AssertPointer(sourcesnapshot);

            // In sola lettura
            SendMessage(MessageType.Normal, "Opening (ReadOnly) " + currentdisk.LunFile, (int)UploadPerc, true);

            var sourcehandle = _vAPIProvider.OpenReadOnly(sourcesnapshot, currentdisk.LunFile);

            // Only the snapshot connection exists at this point, so it is the only thing released
            // before returning.
            if (sourcehandle == IntPtr.Zero)
            {
                SendMessage(MessageType.Error, "Pointer invalid. Cannot read VM Disk(s).");

                _vAPIProvider.Disconnect(sourcesnapshot);

                return false;
            }

            // Drains pending uploads before the disk reads start.
            WaitForPendingUploads();

            // Calcolo del diff totale
            var totalsize = _vAPIProvider.GetDiskCapacity(sourcehandle);

            // Ensure size!
            SendMessage("Local size is " + totalsize.ToString("#,##0") + " sectors. Ensuring cloud has same size.");

            CloudInfo.Size = 0;
            CloudInfo.DiskSize = totalsize;

            // The remote copy is sized by sectors (Size 0, DiskSize set) before any changed range
            // is written.
            RemoteServer.EnsureCloudSize(CloudInfo);

            // The guard keeps an index beyond Sizes from throwing. WorkloadSize is then summed
            // again with the disk's byte capacity.
            if (Sizes.Count > operastepindex)
                Sizes[operastepindex] = (long)totalsize * 512;

            WorkloadSize = Sizes.Sum();

            try
            {
                // Exceptions while reading or queuing are reported and make the result false, but
                // the handles below are still closed.
                UploadSectors(RemoteServer, encoder, ref localpart, changedsectors, sourcehandle, Path.GetFileName(diffile));
            }
            catch (Exception ex)
            {
                SendMessage(MessageType.Error, LocalizationManager.Instance.GetStringFormat("CLOUD_CBT_FAILED", ex.ToStringComplete()), (int)UploadPerc, true);
                result = false;
            }

            _vAPIProvider.Close(sourcehandle);
            _vAPIProvider.Disconnect(sourcesnapshot);

            // Assigned, not added: skipped bytes = disk bytes − changed bytes. For example, a 100
            // GiB disk with changes totalling 2,097,152 sectors (1 GiB) gives 99 GiB.
            SkippedSize = Sizes[operastepindex] - (changedsectors.Sum(x => (long)x.Len) * 512);

            // Aggiornamento changeid
            currentdisk.ChangeID = _Snapshot.GetDiskDevices().Where(x => x.DiskInfo.Uuid == currentdisk.GUID).First().DiskInfo.ChangeId;

            return result;
        }

        /// <summary>
        /// Refreshes the client and machine on every call. The first call consolidates (errors
        /// ignored), creates the SnapshotName snapshot, loads the snapshot instance and, if needed,
        /// the disk list. Later calls only reload the existing snapshot's view data.
        /// </summary>
        private void UpdateSnashotState()
        {
            SendMessage(MessageType.Normal, "Refreshing host connection.", (int)UploadPerc, true);

            _vClient = _vAPIProvider.RefreshClient(_vClient, this);
            _vMachine = _vClient.GetVirtualMachine(Machine.Name);

            // Creazione di un nuovo stato snapshot di default.
            if (_Snapshot != null)
            {
                SendMessage(MessageType.Normal, LocalizationManager.Instance["SNAPSHOT_REUSE"], (int)UploadPerc, true);

                _vMachine.UpdateViewData();

                _Snapshot = _vMachine.GetSnapshotInstance(_vClient);
                _Snapshot.UpdateViewData();
            }
            else
            {
                SendMessage(MessageType.Normal, "Consolidating before snapshot.", (int)UploadPerc, true);

                try
                {
                    _vMachine.Consolidate();
                }
                catch { }

                SendMessage(MessageType.Normal, LocalizationManager.Instance["CLOUD_TEMP_SNAPSHOT"], (int)UploadPerc, true);

                _vMachine.CreateSnapshot(SnapshotName);
                _vMachine.UpdateViewData();

                // Passo 2 
                SendMessage(MessageType.Normal, "Updating snapshot view data.", (int)UploadPerc, true);

                _Snapshot = _vMachine.GetSnapshotInstance(_vClient);
                _Snapshot.UpdateViewData();

                // Passo 3

                SendMessage(MessageType.Normal, "Snapshot completed.", (int)UploadPerc, true);

                if (_Disks == null || _Disks.Count == 0)
                    _Disks = GetDisks();
            }
        }

        // Metodo SmartDisks

        private bool HasSmartframesStorage(int stepindex, string remotechangeid)
        {
            // SmartFrames needs a cached file named after the source in PartsFolder and a .cid
            // file beside it. Its text must equal the remote change ID exactly, with no trimming.
            // For example, a .cid holding "52 a1/7" matches only a remote ID of "52 a1/7".
            if (!Directory.Exists(PartsFolder))
                return false;

            string fn = Path.GetFileName(Operation.Source[stepindex]);

            if (File.Exists(Path.Combine(PartsFolder, fn)))
            {
                string remote_changeid_knowledge = Path.Combine(PartsFolder, fn + ".cid");

                // No delta change version available
                if (!File.Exists(remote_changeid_knowledge))
                {
                    SendMessage("No ChangeId found locally for disk " + fn + ". Can't use SmartFrames mode.");

                    return false;
                }

                string localcid = File.ReadAllText(remote_changeid_knowledge);

                if (remotechangeid == localcid)
                {
                    SendMessage("Remote ChangeId matching local. SmartFrames enabled.");

                    return true;
                }
                else
                {
                    SendMessage("Remote server has " + remotechangeid + ". Found instead " + localcid + ". Using standard changes mode.");
                }
            }

            // Nessun disco trovato in locale
            return false;
        }

        /// <summary>
        /// Replays a locally cached diff stream. Each frame is compressed with QuickLZ level 1,
        /// Base91-encoded and queued with its own PartsIndex, sector and length. Reading stops at
        /// the end of the stream or at the first empty frame. The method returns true; exceptions
        /// are not caught here.
        /// </summary>
        private bool UploadStoredFrames(License remote, CaldeTiaServiceClient RemoteServer, int stepindex)
        {
            string fn = Path.GetFileName(Operation.Source[stepindex]);

            // Apertura del file delta locale
            var sfd = new DiffStreamReader(Path.Combine(PartsFolder, fn)).Open();
            var pcloud = new List<CloudPackage>();

            var encoder = new Base91Encoder();

            // CachedSmartFrames makes the FileLevelChangeTracking flag passed to CreatePackage
            // false.
            CurrentMode = UploadMode.CachedSmartFrames;
            CurrentFile = Path.GetFileName(Operation.Source[stepindex]);

            CloudInfo = CloudInfo.ToAuth(Security.EncryptString(Path.GetFileName(Operation.Source[stepindex]), remote.UserCompany, remote.UserFullName));

            SendMessage(MessageType.Normal, "Parsing " + fn + " SmartFrames cached data to cloud storage.");

            // Primo passo è significativo della differenza tra il 
            // nostro CRC cachato precedentemente e quanto attualmente presente come file in locale.

            while (sfd.HasMoreDiffs())
            {
                var diff = sfd.ReadNext();

                if (diff.IsEmpty())
                    break; // Break While

                // The compressed form is sent only if smaller. For example, a 4096-byte frame
                // compressing to 900 bytes is sent compressed with the flag true, while one
                // growing to 4110 bytes is sent raw with the flag false.
                var compresseddata = QuickLZ.compress(diff.Data, 1); 

                // PartsIndex increases once per package, giving every part of the run its own
                // index. RollbackCloud relies on these indexes.
                PartsIndex++;

                EnqueuePackage(pcloud, CloudPackage.CreatePackage(encoder.Encode((compresseddata.Length < diff.Data.Length) ? compresseddata : diff.Data), diff.Sector, diff.DataLen, (compresseddata.Length < diff.Data.Length), PartsIndex, diff.Data.Length, CurrentMode == UploadMode.FileLevelChangeTracking, fn));
            }

            if (pcloud.Count != 0)
                Uploader.AddWorkItem(CloudInfo, pcloud);

            sfd.Close();

            return true;
        }

        /// <summary>
        /// Splits each changed range into reads of at most SectorSizePerRead sectors. For example,
        /// Start 1000, Len 5000 with a limit of 2048 reads (1000, 2048), (3048, 2048) and (5096,
        /// 904). Each read is compressed if that helps, Base91-encoded and queued under a new
        /// PartsIndex.
        /// </summary>
        private void UploadSectors(CaldeTiaServiceClient RemoteServer, Base91Encoder encoder, ref long localpart, List<DiskChange> changedsectors, nint sourcehandle, string file)
        {
            string fn = Path.GetFileName(file);

            List<CloudPackage> pcloud = new List<CloudPackage>();

            DateTime updateprogress = DateTime.Now;

            // Parsing delle modifiche........
            SendMessage(MessageType.Normal, "Parsing changes from " + fn, (int)UploadPerc, true);

            // Ogni modifica segnalata può arrivare a 3 o 4 GB di dati(nel caso della prova effettuata abbiamo 10 modifiche).
            // la strategia di invio è :
            // Suddivisione dei dati in plit da 8Mb - 16Mb.
            // Compressione dei buffer da inviare e controllo super efficienza reale compressione.
            // Invio dei dati al server e incremento id_locale parte a + 1.

            // Loop dei settori:
            for (int i = 0; i < changedsectors.Count; i++)
            {
                // Blocco di dati da leggere per ogni settore con lunghezza specifica
                ulong cbtstart = changedsectors[i].Start;
                ulong cbtlen = changedsectors[i].Len;

                // Set again for each range, so shrinking it for the tail of one range does not
                // shorten reads in the next.
                ulong sectorsmax = InstanceConfig.SectorSizePerRead;

                while (cbtlen > 0)
                {
                    if (cbtlen < sectorsmax)
                        sectorsmax = cbtlen;

                    byte[] buff = null;

                    buff = _vAPIProvider.Read(sourcehandle, null, cbtstart, sectorsmax);

                    byte[] comp = QuickLZ.compress(buff, 1);

                    PartsIndex++;

                    // With a debugger attached and PartsIndex below 10, each read's position,
                    // length and raw bytes are appended as text to a local file.
                    if (System.Diagnostics.Debugger.IsAttached)
                    {
                        if (PartsIndex < 10)
                        {
                            using (var sw = System.IO.File.AppendText("c:\\dump.txt"))
                            {
                                string l = "POS:" + cbtstart.ToString() + " / LEN:" + sectorsmax.ToString();

                                sw.WriteLine(l);

                                for (int z = 0; z < buff.Length; z++)
                                {
                                    sw.Write(buff[z] + "-");
                                    if (z % 15 == 0) sw.WriteLine();
                                }
                            }
                        }
                    }

                    // Each package carries the start sector, the sector count, whether the payload
                    // is compressed, its PartsIndex and the raw byte length.
                    EnqueuePackage(pcloud, CloudPackage.CreatePackage(encoder.Encode((comp.Length < buff.Length) ? comp : buff), cbtstart, sectorsmax, (comp.Length < buff.Length), PartsIndex, buff.Length, CurrentMode == UploadMode.FileLevelChangeTracking, fn));

                    // Both values are in sectors, so the loop ends when the whole range has been
                    // read.
                    cbtstart += sectorsmax;
                    cbtlen -= sectorsmax;
                }
            }

            if (pcloud.Count != 0)
                Uploader.AddWorkItem(CloudInfo, pcloud);
        }

        /// <summary>
        /// Adds one package and sends the list once it holds more than MaxDeliveryPackageSize
        /// packages. For example, a limit of 50 sends batches of 51. Waiting when too many batches
        /// are pending limits memory while reading goes on.
        /// </summary>
        private void EnqueuePackage(List<CloudPackage> pcloud, CloudPackage cloudpackage)
        {
            pcloud.Add(cloudpackage);

            if (pcloud.Count > InstanceConfig.MaxDeliveryPackageSize)
            {
                Uploader.AddWorkItem(CloudInfo, pcloud);
                pcloud.Clear();

                if (Uploader.CurrentPending > InstanceConfig.MaxDeliveryQueueSize)
                    WaitForPendingUploads();
            }
        }

        /// <summary>
        /// Builds one VDisk per machine disk that the hypervisor lists. LunFile is the device file
        /// name; PhysicalFile is the disk's ordinal, an underscore and the name after the last "/".
        /// For example, the second disk at "store/vm/disk-000003.img" becomes LunFile
        /// "store/vm/disk.img" and PhysicalFile "2_disk.img". ChangeID comes from the machine
        /// record for ParentBackupId.
        /// </summary>
        private List<VDisk> GetDisks()
        {
            var disks = new List<VDisk>();
            int curnum = 1;

            // L'inventory associa una serie di dischi ma i ChangeID non si trovano all'interno dello stesa descrizione

            // Ricavo gli ID Disco itereremo limitatamente che ho solo 2 dischi senno 26k iterazioni
            // Il portable disco non trovandosi fisicamente montato non può essere verificato e non è presente nella lista testata reiteratamente!

            foreach (var disk in Machine.Disks)
            {
                var d = new VDisk();
                d.GUID = disk.GUID;
                // FirstOrDefault may return null for a disk the hypervisor doesn't list. Such a
                // disk is skipped, keeping the numbering of the others.
                d.LunFile = d.PhysicalFile = _vMachine.GetDiskDevices().Where(x => x.DiskInfo.Uuid == disk.GUID).Select(x => x.DiskInfo.FileName).FirstOrDefault();

                if (d.PhysicalFile == null)
                {
                    SendMessage(MessageType.Warning, "Disk " + disk.GUID + " not found among machine devices. Skipping it.");

                    curnum++;

                    continue;
                }

                // With no "/", LastIndexOf returns −1 and the whole name is kept.
                d.PhysicalFile = (curnum.ToString() + "_" + d.PhysicalFile.Substring(d.PhysicalFile.LastIndexOf("/") + 1));

                // clean
                for (int i = 0; i < 100; i++)
                {
                    d.PhysicalFile = d.PhysicalFile.Replace("-" + i.ToString("000000"), String.Empty);
                    d.LunFile = d.LunFile.Replace("-" + i.ToString("000000"), String.Empty);
                }

                d.ChangeID = Machine.GetDiskChangeId(disk.GUID, Operation.ParentBackupId);

                disks.Add(d);

                curnum++;
            }

            return disks;
        }

        /// <summary>
        /// Turns a zero handle into an exception. It is used for the snapshot connection, whose
        /// failure is not caught by UploadWithDiskChangeID.
        /// </summary>
        private void AssertPointer(nint pointer)
        {
            if (pointer == IntPtr.Zero)
                throw new Exception("Pointer invalid. Cannot read VM Disk(s).");
        }

        /// <summary>
        /// The machine is reported as uploading to the cloud for this worker's whole run.
        /// </summary>
        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.UploadingToCloud;
        }
    }
}
