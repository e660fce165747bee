/*
 * Serves two groups of remote requests from one partial class. The Exchange part finds a mounted
 * virtual disk whose signature matches the request, resolves the EDB file on its drive letter and
 * opens an ESENT reader to return mailboxes, folders, messages and attachments; each reader is
 * closed after one request. The cloud part stores uploaded disk data under a per-instance,
 * per-machine folder built by GetTargetStorageFolder: LockCloud marks the folder, Write* calls add
 * diffgram, CRC and package files, and CommitUpload or RollbackUpload finishes the upload and
 * unlocks the folder. Other calls serve hash pages, change IDs and file chunks back to the remote
 * side, and CombineWithin keeps request-supplied names inside the storage folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Selriza.Portable.Extensions;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Exchange;
using CaldeTia.DataServices.Interfaces;
using CaldeTia.DataStore;
using CaldeTia.DataStore.Data;
using CaldeTia.Indexing.Readers;
using CaldeTia.IO;

namespace CaldeTia.DataServices
{
    public partial class ServiceContract : IServiceContract
    {
        #region Exchange Methods

        /// <summary>
        /// Reads every mailbox and mail folder from the EDB file in one pass. Any exception is
        /// logged together with the resolved path and swallowed, so the caller gets whatever was
        /// filled in before the failure.
        /// </summary>
        public VMailStructure GetEDBMailBoxes(EDBFileRequest request)
        {
            var result = new VMailStructure();
            
            // With no work folder given, the folder that holds the virtual disk file is used, and
            // the change is written back onto the request.
            if (String.IsNullOrEmpty(request.WorkFolder))
                request.WorkFolder = Path.GetDirectoryName(request.VirtualDiskFileName);

            // Declared outside the try so the catch block can name the resolved path in its log
            // line.
            var full = string.Empty;
            try
            {
                LogInfo("XeXExchangeReader",
                        "EDB File access requested on " + request.VirtualDiskFileName);

                full = GetEDBFullFile(request);
                IExchangeDataReader reader = new ESENTExchangeReader().Open(full, request.WorkFolder,
                                                                          ExchangeVersionType.Versi0_6);

                LogInfo("XeXExchangeReader",
                        "Reading Mailboxes data.");
                result.Boxes = reader.GetMailBoxes();

                LogInfo("XeXExchangeReader",
                        result.Boxes.Count.ToString("#,##0") + " Mailboxes retrieved.");

                LogInfo("XeXExchangeReader",
                        "Reading Mail Folders data.");
                result.Folders = reader.GetMailFolders();

                LogInfo("XeXExchangeReader",
                        result.Folders.Count.ToString("#,##0") + " Mail Folders retrieved.");

                reader.Close();
            }
            catch (Exception ex)
            {
                LogError("XeXExchangeReader",
                        ex.Message + "(Request for " + full + ")");
            }
            return result;
        }

        /// <summary>
        /// Returns the EDB path on the first matching share whose drive actually holds the file, or
        /// an empty string for a null request, no matching share, or no share holding the file.
        /// </summary>
        private string GetEDBFullFile(EDBFileRequest request)
        {
            if (request == null)
                return string.Empty;

            // A share matches only when it is a mounted virtual disk and its Signature equals the
            // requested disk file name exactly.
            var shares = CaldeTia.DataStore.StoreManager.Instance.GetAll<NetworkShare>()
                .Where(x =>
                       x.FileSystem == FileSystemType.VirtualDisk
                       && x.Signature == request.VirtualDiskFileName).ToList();

            if (shares.Count == 0)
                return string.Empty;

            string file;
            foreach (var share in shares)
            {
                // Builds the path as drive letter plus root separator plus the relative EDB path.
                // CombineWithin throws if EDBFile is rooted or climbs out with "..".
                file = CombineWithin(share.Letter + @"\", request.EDBFile);

                if (!File.Exists(file))
                {
                    LogError("CaldeTia Server",
                             new Exception("The requested EDB file '" + file + "' does not exists. Trying unmount and retrying."));

                    // A share whose drive lacks the file is unmounted, and the loop moves on to
                    // the next matching share.
                    UnmountVirtualDisks(new[] { share }.ToList());
                }
                else
                    return file;
            }

            return string.Empty;
        }

        /// <summary>
        /// Lists the messages of one folder, identified by the request's Id and TableCode. Unlike
        /// the other per-item calls, failures are logged and turned into an empty list instead of
        /// being thrown.
        /// </summary>
        public List<VMailMessage> GetEDBMailMessages(EDBFileRequest request)
        {
            try
            {
                var reader = GetReader(request);
                try
                {
                    return reader.GetMessages(new VMailFolder
                    {
                        Id = request.Id,
                        TableCode = request.TableCode
                    });
                }
                finally
                {
                    reader.Close();
                }
            }
            catch (Exception ex)
            {
                LogError("GetEDBMailMessages", ex);
            }
            return new List<VMailMessage>();
        }

        /// <summary>
        /// Fills in details for a message that was already listed. Exceptions reach the caller, and
        /// the reader is still closed.
        /// </summary>
        public VMailMessage GetEDBMessageDetails(EDBFileRequest request, VMailMessage original)
        {
            var reader = GetReader(request);
            try
            {
                return reader.GetMessageDetails(original);
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Returns one attachment looked up by the request's Id and TableCode. The reader is closed
        /// even when the lookup throws.
        /// </summary>
        public VMailAttachment GetEDBMessageAttachment(EDBFileRequest request)
        {
            var reader = GetReader(request);
            try
            {
                return reader.GetAttachment(request.Id, request.TableCode);
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Has the reader write the attachment into the request's work folder and returns the
        /// string it produces. GetReader fills the work folder from the disk location when it is
        /// empty.
        /// </summary>
        public string ExtractEDBMessageAttachment(EDBFileRequest request)
        {
            var reader = GetReader(request);
            try
            {
                return reader.ExtractAttachment(request.Id, request.TableCode, request.WorkFolder);
            }
            finally
            {
                reader.Close();
            }
        }

        /// <summary>
        /// Turns reader progress into a task-progress record. The key is "EDB" plus the reader's
        /// RouteId, which GetReader sets from the request's ClientId, so each client's progress
        /// stays apart.
        /// </summary>
        void OnReaderProgressChanged(IExchangeDataReader sender, int progress, int max)
        {
            var p = new TaskProgress
                        {
                            UniqueID = sender.RouteId,
                            Key = "EDB" + sender.RouteId,
                            Progress = progress,
                            Max = max
                        };
            SetTaskProgress(p);
        }

        /// <summary>
        /// Opens a new ESENT reader for one request. The caller owns it and must call Close, as the
        /// public EDB methods do in their finally blocks.
        /// </summary>
        private IExchangeDataReader GetReader(EDBFileRequest request)
        {
            if (string.IsNullOrEmpty(request.WorkFolder))
                request.WorkFolder = Path.GetDirectoryName(request.VirtualDiskFileName);

            IExchangeDataReader reader = new ESENTExchangeReader();
            // The progress handler is attached before Open, so it is in place for any progress the
            // reader raises from then on.
            reader.ReaderProgressChanged += OnReaderProgressChanged;
            string full = GetEDBFullFile(request);
            reader.Open(full, request.WorkFolder, ExchangeVersionType.Versi0_6);
            reader.RouteId = request.ClientId;
            return reader;
        }

        #endregion

        /// <summary>
        /// Reports a pending cloud package when the "___packed____" folder exists. If the folder
        /// lock shows an upload is still in progress, the partial package is deleted and false is
        /// returned, so a restarted upload starts over clean.
        /// </summary>
        public bool CloudPackageIsPending(CloudDataInformation cloudinfo)
        {
            try
            {
                var storagefolder = GetTargetStorageFolder(cloudinfo);
                if (Directory.Exists(Path.Combine(storagefolder, "___packed____")))
                {
                    if (Helpers.GetLockSource(storagefolder).IndexOf("___CloudUploading___") != -1)
                    {
                        LogWarning("CloudPackageIsPending",
                                   "Cloud at folder " + storagefolder + " is being reset by remote restart");

                        Helpers.DropFolder(Path.Combine(storagefolder, "___packed____"));
                        return false;
                    }

                    return true;
                }

                return false;
            }
            catch (Exception ex)
            {
                // Errors count as "not pending" so the caller does not wait on a package that
                // cannot be inspected.
                LogError("CloudPackageIsPending", ex);
                return false;
            }
        }

        /// <summary>
        /// Queues deletion of a machine's storage folder. If the folder is missing, only a warning
        /// is logged and nothing is queued.
        /// </summary>
        public void DeleteRemoteStorageMachine(CloudDataInformation cloudinfo)
        {
            Log(new LogEntry
                    {
                        SeverityString = "Warning",
                        Source = "CaldeTia Server",
                        Text =
                            "[" + cloudinfo.InstanceName + "][" + cloudinfo.Serial +
                            "] Queueing request for removal of machine " + cloudinfo.MachineName
                    });
            var folder = GetTargetStorageFolder(cloudinfo);
            if (!Directory.Exists(folder))
            {
                Log(new LogEntry
                        {
                            SeverityString = "Warning",
                            Source = "CaldeTia Server",
                            Text = "Folder removal request refers to a folder that doesn't exist. " + folder
                        });
                return;
            }

            EnqueueTask(new TaskOperation
                            {
                                MachineName = cloudinfo.MachineName,
                                OperationType = PackageOperationType.Delete,
                                WorkFolder = folder,
                                IsDisasterRecovery = cloudinfo.Type == TargetElementType.DisasterRecovery
                            });
        }

        /// <summary>
        /// Deletes the container subfolder and all of its contents. Directory.Delete throws when
        /// the folder does not exist.
        /// </summary>
        public void ClearCloudContainer(CloudDataInformation cloudinfo)
        {
            Directory.Delete(CombineWithin(GetTargetStorageFolder(cloudinfo), cloudinfo.Container), true);
        }

        /// <summary>
        /// Queues a synchronous, low-priority ExportChanges task on the disaster-recovery folder,
        /// then marks the machine as Missing.
        /// </summary>
        public void EnqueueDisasterRecoveryRestoreFrames(CloudDataInformation cloudinfo)
        {
            var operation = new TaskOperation
                                {
                                    Async = false,
                                    IsDisasterRecovery = true,
                                    Priority = OperationPriority.Low,
                                    OperationType = PackageOperationType.ExportChanges,
                                    WorkFolder = GetTargetStorageFolder(cloudinfo)
                                };
            EnqueueTask(operation);
            SetVirtualMachineState(cloudinfo.MachineName, VMachineStatusType.Missing, true);
        }

        /// <summary>
        /// Has a side effect: CreateDisasterRecoveryMachine flags any stored machine with this
        /// origin name as disaster recovery, or stores a new placeholder machine, and only then is
        /// the state read.
        /// </summary>
        public VMachineStatus GetCloudVirtualMachineState(CloudDataInformation cloudinfo)
        {
            return CreateDisasterRecoveryMachine(cloudinfo, GetTargetStorageFolder(cloudinfo)).Status;
        }

        /// <summary>
        /// Unlocks only when the lock was taken with the cloud-upload source tag that LockCloud
        /// uses. A lock held by any other source is left alone.
        /// </summary>
        public void TryUnlockCloud(CloudDataInformation cloudinfo)
        {
            var storagefolder = GetTargetStorageFolder(cloudinfo);

            if (Helpers.FolderIsLockedBySource(storagefolder, "___CloudUploading___"))
            {
                Log(new LogEntry
                        {
                            SeverityString = "Info",
                            Source = "CaldeTia Server",
                            Text = "Unlocking folder " + storagefolder + " previously locked by this thread."
                        });
                Helpers.UnLockFolder(storagefolder);
            }
        }

        /// <summary>
        /// True while any lock, from any source, is held on the machine's storage folder.
        /// </summary>
        public bool CloudIsOperating(CloudDataInformation cloudinfo)
        {
            var storagefolder = GetTargetStorageFolder(cloudinfo);
            return Helpers.FolderIsLocked(storagefolder);
        }

        /// <summary>
        /// Returns the number of diffgram files plus 10, or 0 when the diffgram folder does not
        /// exist. For example, 5 stored diffgrams give 15.
        /// </summary>
        public int GetRemoteCloudPartsIndex(CloudDataInformation cloudinfo)
        {
            var storagefolder = GetTargetStorageFolder(cloudinfo);
            var fileindex = 0;

            if (Directory.Exists(Path.Combine(storagefolder, "___diffgrams___")))
            {
                fileindex =
                    Directory.GetFiles(Path.Combine(storagefolder, "___diffgrams___")).Length + 10;
            }

            return fileindex;
        }

        /// <summary>
        /// Uses Size, or DiskSize when Size is 0, as the target length. Nothing happens if the file
        /// is missing.
        /// </summary>
        public void EnsureCloudSize(CloudDataInformation cloudinfo)
        {
            long size = (long)cloudinfo.Size;

            if (size == 0)
                size = (long)cloudinfo.DiskSize;

            var file = CombineWithin(GetTargetStorageFolder(cloudinfo), cloudinfo.File);

            if (!File.Exists(file))
            {
                LogWarning("CaldeTia Server", "Request for resize to " + cloudinfo.Size.ToString("#,##0") +
                           " bytes/sectors for a non existing file : " + file);
                return;
            }

            if (Path.GetExtension(file).ToLower() == ".vmdk")
            {
                LogInfo("CaldeTia Server", file + " disk already exists. Saving requested size info and expecting disk merge to grow disk.");
                File.WriteAllText(file + ".capacity", size.ToString());
                return;
            }

            Log(new LogEntry
                    {
                        SeverityString = "Info",
                        Source = "CaldeTia Server",
                        Text =
                            "[" + cloudinfo.InstanceName + "][" + file +
                            "] Resized to " + cloudinfo.Size.ToString("#,##0") + "."
                    });
            Helpers.Touch(file, size);
        }

        /// <summary>
        /// Returns one page of stored hash records starting at record index "position", along with
        /// the total record count and the disk change ID. On error the log gets the exception and
        /// the caller gets a partly filled object.
        /// </summary>
        public CloudDiffData GetCloudDiffData(CloudDataInformation cloudinfo, long position)
        {
            var storagefolder = GetTargetStorageFolder(cloudinfo);
            var data = new CloudDiffData();

            try
            {
                data.Diffs = GetCloudPartsData(cloudinfo, position);

                data.StartDiffsIndex = position;
                data.RealDiffsCount = GetDiffsCount(cloudinfo);
                // The change ID comes from "___CRC___/<File>.chid", which
                // SaveVirtualMachineDisksChangeID writes.
                data.DiskChangeID =
                    Helpers.LoadOrEmpty(CombineWithin(Path.Combine(storagefolder, "___CRC___"), cloudinfo.File + ".chid"));

                // The log line is written only for the first page (position 0), so paging through
                // a large hash file adds one entry instead of one per page.
                if (position == 0)
                {
                    Log(new LogEntry
                            {
                                SeverityString = "Info",
                                Source = "CaldeTia Server",
                                Text =
                                    "[" + cloudinfo.InstanceName + "][" + storagefolder +
                                    "] Serving diffdata for file '" + cloudinfo.File + "' (ChangeID [" +
                                    data.DiskChangeID + "])."
                            });
                }
            }
            catch (Exception ex)
            {
                LogError("GetCloudDiffData", ex);
            }

            return data;
        }

        /// <summary>
        /// Stores each disk's change ID as "___CRC___/&lt;PhysicalFile&gt;.chid" and skips disks
        /// with no file or no change ID. This method does not create the ___CRC___ folder;
        /// GetCloudPartsData does.
        /// </summary>
        public void SaveVirtualMachineDisksChangeID(CloudDataInformation cloudinfo, List<VDisk> disks)
        {
            var path = GetTargetStorageFolder(cloudinfo);

            foreach (var d in disks)
            {
                if (string.IsNullOrEmpty(d.PhysicalFile) || string.IsNullOrEmpty(d.ChangeID))
                    continue;

                var file = CombineWithin(Path.Combine(path, "___CRC___"), d.PhysicalFile + ".chid");
                File.WriteAllText(file, d.ChangeID);
            }
            // An unstaged upload is committed at once. A staged one stays locked and waits for the
            // real data and a later commit.
            if (!cloudinfo.IsStaged)
            {
                CommitUpload(cloudinfo);
                return;
            }

            LogWarning("CaldeTia Server",
                       "Remote CaldeTia [" + cloudinfo.InstanceName + "] saved changes but did not commit upload. Assuming staged and waiting for real data.");
        }

        /// <summary>
        /// Counts whole hash records in "___CRC___/&lt;File&gt;.diff" by integer division of the
        /// file length by CRC_HASH_SIZE. A missing file counts as 0 records.
        /// </summary>
        private long GetDiffsCount(CloudDataInformation cloudinfo)
        {
            var folder = GetTargetStorageFolder(cloudinfo);
            folder = Path.Combine(folder, "___CRC___");
            var file = CombineWithin(folder, cloudinfo.File + ".diff");

            if (!File.Exists(file))
                return 0;

            return (long)new FileInfo(file).Length / DataConstants.CRC_HASH_SIZE;
        }

        /// <summary>
        /// Reads hash records of CRC_HASH_SIZE bytes each from the .diff file, beginning at record
        /// index "position", and creates the ___CRC___ folder on the way if it does not exist.
        /// </summary>
        private List<byte[]> GetCloudPartsData(CloudDataInformation cloudinfo, long position)
        {
            StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();
            string storagefolder = GetTargetStorageFolder(cloudinfo);
            long count = 0;

            storagefolder = Path.Combine(storagefolder, "___CRC___");
            var diffile = CombineWithin(storagefolder, cloudinfo.File + ".diff");

            if (!Directory.Exists(storagefolder))
                Directory.CreateDirectory(storagefolder);

            if (!File.Exists(diffile))
                return new List<byte[]>();

            var files = new List<byte[]>();
            var flen = new FileInfo(diffile).Length;

            using (var reader = new BinaryReader(File.OpenRead(diffile)))
            {
                // position is a record index, so the byte offset is position * CRC_HASH_SIZE.
                // Position 0 reads from the start.
                if (position > 0 && position < flen)
                    reader.BaseStream.Seek(position * DataConstants.CRC_HASH_SIZE, SeekOrigin.Begin);

                byte[] data = reader.ReadBytes(DataConstants.CRC_HASH_SIZE);

                // ReadBytes returns an empty array at end of file, which ends the loop. A final
                // record shorter than CRC_HASH_SIZE is still added as it is.
                while (data != null &&
                       data.Length > 0)
                {
                    files.Add(data);

                    data = reader.ReadBytes(DataConstants.CRC_HASH_SIZE);
                    // Stops once the counter passes MAX_PARTS_READ_COUNT, which caps the page
                    // size. The caller asks for the next page with a larger position.
                    if (count++ > DataConstants.MAX_PARTS_READ_COUNT)
                        break;
                }
            }
            return files;
        }

        /// <summary>
        /// Returns full paths of the files directly inside the container folder. Directory.GetFiles
        /// throws if the folder does not exist.
        /// </summary>
        public List<String> GetRestorePackageFrames(CloudDataInformation cloudinfo)
        {
            string storageFolder = CombineWithin(GetTargetStorageFolder(cloudinfo), cloudinfo.Container);
            return Directory.GetFiles(storageFolder).ToList();
        }

        /// <summary>
        /// Returns one chunk of a stored file. The path is cloudinfo.Auth decrypted with the
        /// machine name as both keys, the same way GetCloudMachineStoredFiles encrypts the full
        /// paths it lists.
        /// </summary>
        public byte[] ReadData(CloudDataInformation cloudinfo, long pos, bool compress)
        {
            var vFile = Security.DecryptString(cloudinfo.Auth, cloudinfo.MachineName, cloudinfo.MachineName);

            if (!File.Exists(vFile))
                return null;

            // Returns null, as for a missing file, when the decrypted path resolves outside this
            // machine's storage folder.
            if (!IsWithinFolder(GetTargetStorageFolder(cloudinfo), vFile))
                return null;

            long len = new FileInfo(vFile).Length;

            // At or past the end of the file, this fixed three-byte array is returned instead of
            // null, so it differs from the missing-file result.
            if (pos >= len)
                return new byte[]
                           {
                               0, 1, 2
                           };

            var buffer = new byte[DataConstants.CLOUD_DOWNLOAD_NETWORK_PACKAGE_SIZE];

            // The last chunk is cut to the bytes that remain. For example, with len 100, pos 90
            // and a package size of 64, the buffer shrinks to 10 bytes.
            if (len <= (pos + buffer.Length))
                buffer = new byte[len - pos];

            // FileShare.ReadWrite lets the chunk be read while other handles still have the file
            // open for writing.
            using (Stream inputStream = new FileStream(vFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                inputStream.Seek(pos, SeekOrigin.Begin);
                inputStream.Read(buffer, 0, buffer.Length);
            }

            if (compress)
                return CaldeTia.DataStore.Data.Compression.QuickLZ.compress(buffer, 3);

            return buffer;
        }

        /// <summary>
        /// Creates files with predefined length, without actually writing anything else to disk.
        /// Files will have space reserved for concurrent write operations.
        /// </summary>
        /// <param name="cloudinfo"></param>
        public void EnsureCloudFile(CloudDataInformation cloudinfo)
        {
            License uinfo = StoreManager.Instance.GetDefaultOrEmpty<License>();
            // The decrypted value replaces Auth on the passed object and is then used as the file
            // name inside the storage folder.
            cloudinfo.Auth = Security.DecryptString(cloudinfo.Auth, uinfo.UserCompany, uinfo.UserFullName);
            var storagefolder = GetTargetStorageFolder(cloudinfo);
            var file = CombineWithin(storagefolder, cloudinfo.Auth);

            //already exists
            if (File.Exists(file))
                return;

            using (
                var fs = new FileStream(file, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                fs.SetLength(cloudinfo.Size);
            }
        }

        /// <summary>
        /// Sends disk data to WriteSecBytes with a sector count of data.Length / 512 (4096 bytes
        /// give 8 sectors). Any other data goes to WriteDataCRC.
        /// </summary>
        public void WriteDataConcurrent(CloudDataInformation cloudinfo, ulong pos, byte[] data, bool packed, bool isdisk,
                                        float index)
        {
            if (isdisk)
                WriteSecBytes(cloudinfo, pos, (ulong)(data.Length / 512), data, packed, index);
            else
                WriteDataCRC(cloudinfo, pos, data);
        }

        /// <summary>
        /// Writes the CRC values for a disk file
        /// </summary>
        /// <param name="cloudinfo">CloudDataInformation</param>
        /// <param name="pos">Block start</param>
        /// <param name="data">Data to write</param>
        public void WriteDataCRC(CloudDataInformation cloudinfo, ulong pos, byte[] data)
        {
            License uinfo = StoreManager.Instance.GetDefaultOrEmpty<License>();
            // Replaces Auth on the passed object with its decrypted form, the same way every
            // Write* method here does, before using it as a file name.
            cloudinfo.Auth = Security.DecryptString(cloudinfo.Auth, uinfo.UserCompany, uinfo.UserFullName);
            var storageFolder = GetTargetStorageFolder(cloudinfo);

            storageFolder = Path.Combine(storageFolder, "___diffgrams_CRC___");
            
            if (!Directory.Exists(storageFolder))
                Directory.CreateDirectory(storageFolder);

            // One file per CRC block, named "<Auth>.crcpart.<pos>.<length>", so blocks from
            // concurrent writers never share a file.
            var file = CombineWithin(storageFolder, cloudinfo.Auth + ".crcpart." + pos +
                       "." + data.Length);
            try
            {
                File.WriteAllBytes(file, data);
            }
            catch (Exception ex)
            {
                // The error is matched by its message text. A sharing violation is silently
                // ignored, while every other error is logged with full details and rethrown to the
                // remote caller.
                if (ex.Message.IndexOf("being used by another process") == -1)
                {
                    Log(new LogEntry
                            {
                                SeverityString = "Error",
                                Source = "CaldeTia Server",
                                Text =
                                    "[" + cloudinfo.InstanceName + "]WriteDataCRC Failed to serve part [" + file + ")]. Error was : " +
                                    ex.ToStringComplete()
                            });
                    throw;
                }
            }
        }

        /// <summary>
        /// Stores one package piece as "___packed____/&lt;Auth&gt;.&lt;pos&gt;". The existence of
        /// that folder is what CloudPackageIsPending checks.
        /// </summary>
        public void WritePackage(CloudDataInformation cloudinfo, ulong pos, byte[] data)
        {
            License uinfo = StoreManager.Instance.GetDefaultOrEmpty<License>();
            cloudinfo.Auth = Security.DecryptString(cloudinfo.Auth, uinfo.UserCompany, uinfo.UserFullName);
            
            var storageFolder = GetTargetStorageFolder(cloudinfo);
            storageFolder = Path.Combine(storageFolder, "___packed____");
            Helpers.EnsureFolder(storageFolder);
            storageFolder = CombineWithin(storageFolder, cloudinfo.Auth + "." + pos);
            File.WriteAllBytes(storageFolder, data);
        }

        /// <summary>
        /// Takes sector data as Base91 text, decodes it to bytes and hands it to WriteSecBytes
        /// unchanged otherwise.
        /// </summary>
        public void WriteSec(CloudDataInformation cloudinfo, ulong start, ulong count, string data, bool packed, float index)
        {
            var enc = new Base91Encoder();
            WriteSecBytes(cloudinfo, start, count, enc.Decode(data), packed, index);
        }

        /// <summary>
        /// Writes one sector range as its own diffgram file. When packed is set, the buffer is
        /// QuickLZ-decompressed first.
        /// </summary>
        public void WriteSecBytes(CloudDataInformation cloudinfo, ulong start, ulong count, byte[] buffer, bool packed, float index)
        {
            License uinfo = StoreManager.Instance.GetDefaultOrEmpty<License>();
            cloudinfo.Auth = Security.DecryptString(cloudinfo.Auth, uinfo.UserCompany, uinfo.UserFullName);

            var storageFolder = GetTargetStorageFolder(cloudinfo);
            var diffFolder = Path.Combine(storageFolder, "___diffgrams___");
            var dgname = string.Empty;
            try
            {
                if (packed)
                {
                    buffer = CaldeTia.DataStore.Data.Compression.QuickLZ.decompress(buffer);
                }
                
                if (!Directory.Exists(diffFolder))
                    Directory.CreateDirectory(diffFolder);

                // Names the file "<Auth>.CTX-<index>.<start>.<count>". For example, Auth "disk0",
                // index 3, start 2048 and count 8 give "disk0.CTX-3.2048.8". RollbackUpload reads
                // an Index back from these files through DiffGram.ParseList.
                dgname = CombineWithin(diffFolder, cloudinfo.Auth + ".CTX-" + index + "." + start 
                        + "." + count);
                
                File.WriteAllBytes(dgname, buffer);
            }
            catch (Exception ex)
            {
                // As in WriteDataCRC, only the sharing-violation message is swallowed. Every other
                // failure is logged with the diffgram name and rethrown.
                if (ex.Message.IndexOf("it is being used by another process") == -1)
                {
                    Log(new LogEntry
                            {
                                SeverityString = "Error",
                                Source = "CaldeTia Server",
                                Text =
                                    "[" + cloudinfo.InstanceName + "] Failed to serve part [" + dgname + "(" + cloudinfo.Auth + ")]. Error was : " +
                                    ex.ToStringComplete()
                            });
                    throw;
                }
            }
        }

        /// <summary>
        /// This method should be remotely responsilble of graceful caller disconnection.
        /// No more files are expected linked to this server/uploader/peer.
        /// </summary>
        /// <param name="cloudinfo"></param>
        public void CommitUpload(CloudDataInformation cloudinfo)
        {
            // Builds a high-priority PackageCompleted operation for the machine folder and saves
            // it through the store, not through EnqueueTask.
            var storageFolder = GetTargetStorageFolder(cloudinfo);
            var operation = new TaskOperation
                                {
                                    OperationType = PackageOperationType.PackageCompleted,
                                    Package = storageFolder,
                                    MachineName = cloudinfo.MachineName,
                                    IsDisasterRecovery = cloudinfo.Type == TargetElementType.DisasterRecovery,
                                    TargetTechnology = cloudinfo.MachineTechnology,
                                    Priority = OperationPriority.High
                                };

            // An unknown technology is stored as VMware on the operation, the same default
            // CreateDisasterRecoveryMachine uses.
            if (operation.TargetTechnology == NodeTechnology.Unknown)
            {
                LogWarning("CommitUpload", "Commited cloud content has unknown technology set. Assuming VMWare.");
                operation.TargetTechnology = NodeTechnology.VMWare;
            }

            if (operation.IsDisasterRecovery)
                CreateDisasterRecoveryMachine(cloudinfo, storageFolder);

            // The operation is saved before the folder is unlocked, so it is already recorded when
            // the folder becomes free.
            StoreManager.Instance.Set(operation);
            
            Log(new LogEntry
                    {
                        SeverityString = "Info",
                        Source = "CaldeTia Server",
                        Text = "[" + cloudinfo.InstanceName + "][" + cloudinfo.Serial 
                        + "] Upload of " + cloudinfo.MachineName + " committed. Folder " + storageFolder + " unlocked and ready for merge."
                    });

            Helpers.UnLockFolder(storageFolder);
        }

        /// <summary>
        /// Finds the first stored machine whose Origin.Name matches the machine name, ignoring
        /// case, and flags it as disaster recovery. With no match it builds a placeholder: no
        /// parent (-1), no disks, Missing, in DisasterRecovery state. Either way the machine is
        /// saved and the stored instance is returned.
        /// </summary>
        private VMachine CreateDisasterRecoveryMachine(CloudDataInformation cloudinfo, string soucefolder)
        {
            var existent =
                StoreManager.Instance.GetAll<VMachine>().Where(
                    x => cloudinfo.MachineName.Equals(x.Origin.Name, StringComparison.OrdinalIgnoreCase)).
                    FirstOrDefault();

            if (existent != null)
            {
                existent.IsDisasterRecovery = true;
            }
            else
            {
                var missing = new VMachine
                                  {
                                      ParentID = -1,
                                      Name = cloudinfo.MachineName,
                                      IsDisasterRecovery = true,
                                      ParentTechnology =
                                          cloudinfo.MachineTechnology == NodeTechnology.Unknown
                                              ? NodeTechnology.VMWare
                                              : cloudinfo.MachineTechnology,
                                      Origin = new VMachineOrigin
                                                   {
                                                       Name = cloudinfo.MachineName,
                                                       Serial = cloudinfo.Serial,
                                                       InstanceName = cloudinfo.InstanceName,
                                                       Folder = soucefolder
                                                   },
                                      Disks = new List<VDisk>(),
                                      Missing = true
                                  };
                missing.SetState(VMachineStatusType.DisasterRecovery);
                existent = missing;
            }
            return StoreManager.Instance.Set(existent);
        }

        /// <summary>
        /// Deletes every diffgram whose Index is at or above RollbackIndex and keeps the older
        /// ones. For example, RollbackIndex 5 keeps indexes 0 to 4.
        /// </summary>
        public void RollbackUpload(CloudDataInformation cloudinfo)
        {
            var storageFolder = GetTargetStorageFolder(cloudinfo);
            Log(new LogEntry
                    {
                        SeverityString = "Warning",
                        Source = "CaldeTia Server",
                        Text = "[" + cloudinfo.InstanceName + "][" + cloudinfo.Serial
                               + "] Upload completely rolled back (from rollbackindex==" + cloudinfo.RollbackIndex + ")."
                    });
            try
            {
                var difpath = Path.Combine(storageFolder, "___diffgrams___");
                if (Directory.Exists(difpath))
                {
                    var existing = DiffGram.ParseList(Directory.GetFiles(difpath));
                    foreach (var dif in existing)
                    {
                        if (dif.Index < cloudinfo.RollbackIndex)
                            continue;
                        File.Delete(dif.FileName);
                    }
                }
            }
            catch (Exception ex)
            {
                // A failed deletion is only logged, so the state change and the unlock below still
                // run.
                Log(new LogEntry
                        {
                            SeverityString = "Error",
                            Source = "CaldeTia Server",

                            Text =
                                "[" + cloudinfo.InstanceName + "] RollbackUpload failed. Error was : " + ex.ToStringComplete()
                        });

            }
            SetVirtualMachineState(cloudinfo.MachineName, VMachineStatusType.UploadRollback, cloudinfo.Type == TargetElementType.DisasterRecovery);

            Helpers.UnLockFolder(storageFolder);

            Log(new LogEntry
                    {
                        SeverityString = "Warning",
                        Source = "CaldeTia Server",
                        Text = "[" + cloudinfo.InstanceName + "][" + cloudinfo.Serial
                               + "] Upload completely rolled back."
                    });
        }

        /// <summary>
        /// Marks the machine as receiving, creates the folder if needed, then locks it with the
        /// upload source tag. The folder must exist before it can be locked, and TryUnlockCloud and
        /// CloudPackageIsPending look for this same tag.
        /// </summary>
        public void LockCloud(CloudDataInformation cloudinfo)
        {
            var storageFolder = GetTargetStorageFolder(cloudinfo);

            SetVirtualMachineState(cloudinfo.MachineName, VMachineStatusType.ReceivingFromCloud, cloudinfo.Type == TargetElementType.DisasterRecovery);
            Helpers.EnsureFolder(storageFolder);
            Helpers.LockFolder(storageFolder, "___CloudUploading___");
        }


        /// <summary>
        /// Writes data to "&lt;pos&gt;___&lt;name&gt;.__partial__" in the target's folder.
        /// OpenOrCreate does not truncate, so bytes past data.Length in an older, longer file
        /// remain.
        /// </summary>
        private void WritePart(String file, Int64 pos, Byte[] data)
        {
            String prefix = Path.GetFileName(file);
            String path = Path.GetDirectoryName(file);

            prefix = pos + "___" + prefix + ".__partial__";

            using (Stream stream = new FileStream(Path.Combine(path, prefix), FileMode.OpenOrCreate))
            {
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Writes data at byte offset pos, creating the file if needed. Writing past the current
        /// end grows the file.
        /// </summary>
        private void WriteToPos(String file, Int64 pos, Byte[] data)
        {
            using (Stream stream = new FileStream(file, FileMode.OpenOrCreate))
            {
                stream.Seek(pos, SeekOrigin.Begin);
                stream.Write(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Builds the machine folder. For example, with StorageFolder "D:\Store",
        /// UseLicenseDataFolder set, instance "A", a DisasterRecovery type and machine "web.01", it
        /// gives "D:\Store\A\__DisasterRecovery__\web_01". A per-instance entry in
        /// AdditionalStorageFolders replaces the StorageFolder base and skips the instance
        /// subfolder.
        /// </summary>
        public String GetTargetStorageFolder(CloudDataInformation cloudinfo)
        {
            var configuration = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();
            var value = string.Empty;

            foreach (var vr in configuration.AdditionalStorageFolders)
            {
                if (vr.Key == cloudinfo.InstanceName)
                {
                    value = vr.Value;
                    break;
                }
            }

            if (string.IsNullOrEmpty(value))
            {
                value = configuration.StorageFolder;

                if (configuration.UseLicenseDataFolder)
                {
                    value = CombineWithin(value, cloudinfo.InstanceName);
                }
            }

            if (cloudinfo.Type == TargetElementType.DisasterRecovery)
                value = Path.Combine(value, "__DisasterRecovery__");

            // Dots in the machine name become underscores, and CombineWithin rejects a name that
            // would leave the base folder.
            if (!string.IsNullOrEmpty(cloudinfo.MachineName))
                value = CombineWithin(value, cloudinfo.MachineName.Replace(".", "_"));

            return value;
        }

        /// <summary>
        /// Path.Combine returns the second argument unchanged when it is rooted, and ".." segments
        /// can climb out of the base. The check after combining catches both and throws
        /// UnauthorizedAccessException.
        /// </summary>
        private static string CombineWithin(string baseFolder, string name)
        {
            var path = Path.Combine(baseFolder, name);
            if (!IsWithinFolder(baseFolder, path))
                throw new UnauthorizedAccessException("Path '" + name + "' is outside of folder '" + baseFolder + "'.");
            return path;
        }

        /// <summary>
        /// Compares full paths without case and with trailing separators trimmed. A path is inside
        /// only if it equals the root or starts with the root plus a separator, so "C:\Store2" is
        /// not inside "C:\Store". An empty argument resolves to the current directory.
        /// </summary>
        private static bool IsWithinFolder(string baseFolder, string path)
        {
            var root = Path.GetFullPath(string.IsNullOrEmpty(baseFolder) ? "." : baseFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            var full = Path.GetFullPath(string.IsNullOrEmpty(path) ? "." : path)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            return full.Equals(root, StringComparison.OrdinalIgnoreCase)
                   || full.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Lists only the files directly in the machine folder, each with its size and its full
        /// path encrypted with the machine name. A caller passes that encrypted value back as Auth
        /// to ReadData, and an empty list comes back when the folder does not exist.
        /// </summary>
        public List<VFileSystemEntry> GetCloudMachineStoredFiles(CloudDataInformation cloudinfo)
        {
            var entries = new List<VFileSystemEntry>();

            string storageFolder = GetTargetStorageFolder(cloudinfo);

            if (!Directory.Exists(storageFolder))
                return entries;

            foreach (var file in Directory.GetFiles(storageFolder))
            {
                var entry = new VFileSystemEntry();
                entry.Name = Path.GetFileName(file);
                entry.EncrytedName = Security.EncryptString(file, cloudinfo.MachineName, cloudinfo.MachineName);
                entry.Size = new FileInfo(file).Length;
                entries.Add(entry);
            }
            return entries;
        }
    }
}
