/*
 * Uploads every file in an existing work folder to cloud storage through a DirectUploader. Files
 * ending in .lz4 are sent as raw 4 MiB frames. Other files are read as diff records, and ".crc"
 * files are marked as disk data. The job first waits until no earlier cloud package is pending,
 * then locks the cloud. Each file is deleted locally once its packages are delivered. Only when
 * every file succeeds are the folder removed, the upload committed, the original statistics
 * restored and the machine saved in Cloud status.
 */
using System;
using System.Linq;
using System.Text;
using CaldeTia.DataServices;
using CaldeTia.DataServices.Client;
using CaldeTia.Server.Workers.Network;
using CaldeTia.DataModel;
using System.IO;
using System.Threading;
using CaldeTia.DataStore.Data;
using CaldeTia.IO;
using CaldeTia.Localization.Helpers;
using CaldeTia.Localization;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Cloud
{
    public class DirectCloudUploadWorker : GenericCloudWorker
    {

        public override bool WorkPackage()
        {
            var code = true;
            SendMessage("Starting direct upload job from folder " + Operation.WorkFolder);

            // A missing folder is treated as a finished job, not an error.
            if (!Directory.Exists(Operation.WorkFolder))
            {
                SendMessage("Folder " + Operation.WorkFolder + " does not exist. Assuming old job and skipping.");
                CompleteExecution(true);
                return true;
            }

            Base91Encoder encoder = new Base91Encoder();
            string[] files = Directory.GetFiles(Operation.WorkFolder);
            // Sizes are summed once from this snapshot; the total becomes WorkloadSize, so
            // progress measures the bytes actually in the folder.
            long filesSize = files.Sum(x => new FileInfo(x).Length);
            try
            {
                ConfigureCloudInformation();
                ConfigureRemoteServer();
                InitializePooledUploader(RemoteServer);
                AnnounceOperationDetails();
            }
            catch (Exception ex)
            {
                SendMessage(MessageType.Error, "Could not configure remote server. Error was : " + ex.ToStringComplete());
                Operation.DefinitiveFail = true;
                // Any failure in these four setup steps ends the job before the cloud is locked,
                // with DefinitiveFail set.
                return false;
            }

            var idlestart = DateTime.Now;
            // Checks every 10 minutes with no upper limit; the cloud is locked only once nothing
            // is pending.
            while (RemoteServer.CloudPackageIsPending(CloudInfo))
            {
                Thread.Sleep(new TimeSpan(0, 10, 0));
                SendMessage("Waiting for pending cloud package to be processed before uploading a new one. Waited " + UserDataPresenter.GetTimeLapse(DateTime.Now.Subtract(idlestart)), true);
            }
            RemoteServer.LockCloud(CloudInfo);

            SendMessage("Proceeding with upload. Compressed upload job workload is " + UserDataPresenter.GetSize(filesSize) + " of " + UserDataPresenter.GetSize(Operation.Result.Size) + ".");
            WorkloadSize = filesSize;
            CurrentMode = UploadMode.DirectStaged;

            // Each file is deleted only after DeliverPackages and WaitForPendingUploads return. If
            // a later file fails, files already sent are no longer in the folder.
            foreach (string file in files)
            {
                try
                {
                    if (Path.GetExtension(file).ToLower() == ".lz4")
                        code = UploadCompressedPackage(file);
                    else
                        code = UploadStandardPackage(file);
                }
                catch (Exception ex)
                {
                    // A failure on any file stops the whole job, so the failed file is kept and
                    // the upload is not committed.
                    if (IsAVMDisk(file))
                    {
                        SendMessage(MessageType.Error, "Failed to upload Virtual Disk File " + Path.GetFileName(file) + ". Resuming on next file. Error was:" + ex.ToStringComplete(true));
                        code = false;
                        break;
                    }

                    SendMessage(MessageType.Error, "Failed to upload " + Path.GetFileName(file) + ". Error was:" + ex.ToStringComplete(true));
                    code = false;
                }
                if (!code)
                    break;

                DeliverPackages();
                WaitForPendingUploads();
                SendMessage("File uploading completed. Removing local file");
                File.Delete(file);
            }

            if (code)
            {
                SendMessage("Uploading completed. Removing local folder");
                // Reached only when every file uploaded; the folder is removed before the commit.
                CaldeTia.IO.Helpers.DropFolder(Operation.WorkFolder);

                SendMessage("Committing cloud storage transaction for current folder");
                // MachineTechnology has to be on CloudInfo before CommitUpload sends it.
                CloudInfo.MachineTechnology = Machine.ParentTechnology;
                RemoteServer.CommitUpload(CloudInfo);

                SendMessage("Setting back statistics values to standard upload job.");
                // Replaces the compressed-folder figures set at the start with the sizes recorded
                // when the task was queued.
                this.SkippedSize = Operation.Result.SkippedSize;
                this.WorkloadSize = Operation.Result.Size;
                            
                Machine.SetState(VMachineStatusType.Cloud);
                SendMessage("Finalizing data");
                FinishTransfer(BackupOperationResult.Successful);
                // Cloud size and network id are written after FinishTransfer, and SaveMachine then
                // stores the updated machine.
                Machine.Status.GetCloud(Operation.IsDisasterRecovery).Size=(float)Operation.Result.Size;
                if(Share!=null)
                    Machine.Status.GetCloud(Operation.IsDisasterRecovery).NetworkId=Share.UniqueID;
                SaveMachine();
            }

            return code;
        }

        private bool UploadCompressedPackage(string file)
        {
            var code = true;

            var filesize = new FileInfo(file).Length;
            this.CurrentFile = Path.GetFileNameWithoutExtension(file);
            SendMessage("Uploading compressed package file " + CurrentFile);

            // CloudInfo is replaced per file with an auth form keyed on the encrypted file name.
            // Packages queued afterwards carry this file's identity.
            CloudInfo = CloudInfo.ToAuth(CaldeTia.DataStore.Data.Security.EncryptString(this.CurrentFile, this.RemoteLicense.UserCompany, this.RemoteLicense.UserFullName));
            CloudInfo.File = this.CurrentFile;
            CloudInfo.Size = filesize;

            // Frame size is 4 MiB (4 × 1024 × 1024).
            var framesize = 4194304L;

            // Part numbers restart at 0 for each compressed file, unlike PartsIndex in
            // UploadStandardPackage.
            ulong part = 0;

            ForcePercUpdate = true;
            using (BinaryReader reader = new BinaryReader(new FileStream(file, FileMode.Open)))
            {

                var len = reader.BaseStream.Length;
                var buffer = new byte[framesize];

                while (reader.BaseStream.Position != len)
                {
                    var newsize = (len - reader.BaseStream.Position);
                    // The last frame gets a buffer of exactly the remaining length. Example: a 10
                    // MiB file gives parts 0 and 1 of 4 MiB and part 2 of 2 MiB.
                    if (newsize < framesize)
                    {
                        framesize = newsize;
                        buffer = new byte[framesize];
                    }

                    var read = reader.Read(buffer,0,buffer.Length);
                    EnqueuePackage(CloudPackage.CreatePackage(buffer, part, true, true, int.MinValue, false, file));
                    part++;
                    // Progress is forced every 100 frames, about every 400 MiB.
                    if (part % 100 == 0)
                    {
                        ForcePercUpdate = true;
                        UpdateProgress();
                    }
                }
            }

            return code;
        }

        private bool UploadStandardPackage(string file)
        {
            var code = true;

            var filesize = new FileInfo(file).Length;
            
            // Only ".crc" files take the disk-data form of CreatePackage; all others have their
            // diff bytes turned into an ASCII string.
            bool isDiskFile = Path.GetExtension(file).ToLower() == ".crc";
            this.CurrentFile = Path.GetFileNameWithoutExtension(file);

            CloudInfo = CloudInfo.ToAuth(CaldeTia.DataStore.Data.Security.EncryptString(this.CurrentFile, this.RemoteLicense.UserCompany, this.RemoteLicense.UserFullName));
            CloudInfo.File = this.CurrentFile;
            CloudInfo.Size = filesize;
            ForcePercUpdate = true;
            DiffStreamReader diffstream = new DiffStreamReader(file);
            diffstream.Open();


            SendMessage("Uploading file " + CurrentFile + " (" + UserDataPresenter.GetSize(filesize) + " of " + UserDataPresenter.GetSize(WorkloadSize) + "). Remote part index is " + PartsIndex.ToString("#,##0"));
            while (diffstream.HasMoreDiffs())
            {
                var diff = diffstream.ReadNext();

                // An empty diff ends the file even if the reader reports more.
                if (diff.IsEmpty())
                    break;

                // PartsIndex is never reset here, so part indexes keep rising across all standard
                // files in the job.
                diff.Index = PartsIndex;
                try
                {

                    if (isDiskFile)
                        this.EnqueuePackage(CloudPackage.CreatePackage(diff.Data, diff.Sector, diff.IsDisk, diff.Compressed, (int)diff.DataLen, isDiskFile, CurrentFile));
                    else
                    {
                        this.EnqueuePackage(
                            CloudPackage.CreatePackage(Encoding.ASCII.GetString(diff.Data), diff.Sector,
                                diff.DataLen, diff.Compressed, (float)diff.Index, (int)diff.SourceLen, isDiskFile, CurrentFile));
                    }
                }
                catch (Exception ex)
                {
                    code = false;
                    // A packaging error marks the operation failed and stops this file; the reader
                    // is still closed below.
                    SetOperationFailed(false, ex);
                    break;
                }
                PartsIndex++;

                // Progress is forced every 1024 diffs.
                if (PartsIndex % 1024 == 0)
                {
                    ForcePercUpdate = true;
                    UpdateProgress();
                }
            }

            diffstream.Close();
            return code;
        }

        public override void AnnounceOperationDetails()
        {
            SendMessage("Using DirectMode Pooled upload.");
        }

        public override void InitializePooledUploader(CaldeTiaServiceClient targetserver)
        {
            // The uploader sends to the endpoint of the server configured in
            // ConfigureRemoteServer; its progress feeds OnPoolUploadProgress.
            this.Uploader = new DirectUploader(0, targetserver.EndpointURL);
            this.Uploader.PoolUploadProgress += new PoolProgressHandler(this.OnPoolUploadProgress);
        }

        public override void EnqueuePackage(CloudPackage package)
        {
            // Each package goes out alone, paired with the CloudInfo current at enqueue time, that
            // is, the file being uploaded.
            this.Uploader.AddWorkItem(this.CloudInfo, new CloudPackage[] { package });
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            // Marks the machine as DirectUploading during the job; WorkPackage switches it to
            // Cloud after a successful commit.
            return VMachineStatusType.DirectUploading;
        }

    }

}
