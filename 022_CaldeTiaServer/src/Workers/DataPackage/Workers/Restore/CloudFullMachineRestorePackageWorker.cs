/*
 * Restores a whole machine from cloud storage. It downloads either disaster-recovery diffgram
 * frames or the machine's stored disk files to a local folder. Then it decrypts the restore
 * request carried in the operation's package, points that request at the folder and hands it to
 * the service client's Restore. Both download paths first wait while the cloud reports it is
 * operating, then read QuickLZ-compressed chunks in 4 MB offset steps until a null or three-byte
 * end marker. The disaster-recovery path also locks the source folder, asks the cloud to export
 * frames, polls until the cloud machine is Ready and then runs the sector merger.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataStore.Data.Compression;
using CaldeTia.DataServices.Client;
using Selriza.Logging.Messaging;
using CaldeTia.Localization;
using CaldeTia.Server.Workers.DataPackage.Workers.Disk;
using CaldeTia.IO;
using CaldeTia.DataStore.Data;
using System.IO;
using System.Xml.Serialization;
using System.Xml;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Restore
{
    public class CloudFullMachineRestorePackageWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            // Under a debugger the service address is replaced by a local one, so debug runs never
            // contact the configured Url.
            if (System.Diagnostics.Debugger.IsAttached)
                this.Url = "http://localhost:8080";

            string restoreFolder = string.Empty;

            MessageManager.Instance.Send(this, LocalizationManager.Instance["WORKER_STARTING"]);

            #region Prepare
            CaldeTiaServiceClient targetserver = new CaldeTiaServiceClient().Configure(this.Url);

            Machine.SetState(VMachineStatusType.Downloading);
            SendMessage(MessageType.Info, LocalizationManager.Instance["CLOUD_RESTORE"], 0);

            CloudDataInformation cloudinfo = new CloudDataInformation()
            {
                Serial = InstanceLicense.Serial,
                InstanceName = InstanceLicense.InstanceName,
                MachineName = Operation.MachineName
            };

            #endregion

            if (Operation.IsDisasterRecovery)
            {
                // Only disaster recovery sets Type to virtual disk files; the full-machine path
                // leaves Type at its default.
                cloudinfo.Type = TargetElementType.VirtualDiskFile;
                restoreFolder = DownloadDisasterRecoveryMachine(targetserver, cloudinfo);
                // An empty folder ends the work with true and sends no restore request.
                if (string.IsNullOrEmpty(restoreFolder))
                    return true; 
            }
            else
            {
                restoreFolder = DownloadFullMachine(targetserver, cloudinfo);
                // DownloadFullMachine returns empty when the cloud lists no stored files, which is
                // treated as completed work.
                if(string.IsNullOrEmpty(restoreFolder))
                    return true;
            }

            // The package holds the restore request as encrypted XML, decrypted with the machine
            // name passed as both arguments. Deserialize turns an empty string into a default
            // value.
            string xml = CaldeTia.DataStore.Data.Security.DecryptString(Operation.Package, Machine.Name, Machine.Name);
            RestoreOperation rst = this.Deserialize<RestoreOperation>(xml);
            SendMessage(MessageType.Info, LocalizationManager.Instance.GetStringFormat("CLOUD_TRANSFER_DONE"), 100);
            // Points the restore request at the folder just filled, in place of whatever source it
            // carried.
            rst.SourceFolder = restoreFolder;

            // The machine is saved as Operating before Restore is requested.
            Machine.SetState(VMachineStatusType.Operating);
            SaveMachine();
            
            CaldeTia.DataServices.Client.CaldeTiaServiceClient.Instance.Restore(rst);

            return true;
        }

        private string DownloadDisasterRecoveryMachine(CaldeTiaServiceClient targetserver, CloudDataInformation cloudinfo)
        {
            // Frames go into a ___diffgrams___ subfolder, while the lock and the later merge use
            // the source folder itself.
            string restoreFolder = Operation.Source[0];
            string targetFolder = System.IO.Path.Combine(restoreFolder, "___diffgrams___");
            
            // Waits for the cloud and then locks the folder before anything is written into it;
            // the lock is released once all frames are written or the download fails.
            WaitAll(restoreFolder, targetserver, cloudinfo);
            try
            {
            CaldeTia.IO.Helpers.EnsureFolder(targetFolder);
            // Asks the cloud to produce the restore frames; the polling loop below waits until
            // they are ready.
            targetserver.EnqueueDisasterRecoveryRestoreFrames(cloudinfo);

            // Wait for readyness
            SendMessage(MessageType.Info, LocalizationManager.Instance["DIFFGRAM_WAITING"]);
            // Polls every 25 seconds with no timeout until the cloud reports the machine ready,
            // which its ExportChanges task sets once the frames are written.
            while (targetserver.GetCloudVirtualMachineState(cloudinfo).Current != VMachineStatusType.Ready)
            {
                Out.WriteLine("Waiting....");
                System.Threading.Thread.Sleep(25 * 1000);
            }

            // Switches the container so the frame listing and the final ClearCloudContainer call
            // address the diffgram frames.
            cloudinfo.Container = "___diffgrams___";

            List<string> Frames = targetserver.GetRestorePackageFrames(cloudinfo);

            // Progress is counted in frames. For example, with 10 frames, Max is 10 and the value
            // saved after the third frame is 3.
            Machine.Status.Max = Frames.Count;
            Machine.Status.Message = LocalizationManager.Instance["DIFFGRAM_DOWNLOADING"];
            Machine.Status.Current = VMachineStatusType.Downloading;
            CaldeTiaServiceClient.Instance.SaveVirtualMachine(this.Machine);

            foreach (string frame in Frames)
            {
                long start = 0;
                string path = System.IO.Path.Combine(targetFolder, System.IO.Path.GetFileName(frame));

                 // Each frame is addressed by its name, encrypted with the machine name as both
                 // arguments. ToAuth's result replaces cloudinfo for the rest of the method,
                 // including ClearCloudContainer.
                 cloudinfo= cloudinfo.ToAuth(CaldeTia.DataStore.Data.Security.EncryptString(frame, cloudinfo.MachineName, cloudinfo.MachineName));

               while (true)
                {
                    byte[] data = targetserver.ReadData(cloudinfo, start, true);
                    if (data == null || (data.Length == 3 && data[0] == 0 && data[1] == 1 && data[2] == 2))
                        break;

                    // Offsets advance by 4194304 per chunk whatever length decompression gives, so
                    // each chunk except the last must decompress to exactly 4 MB for the frame to
                    // be contiguous. For example, the third chunk lands at 8388608.
                    data = QuickLZ.decompress(data);
                    this.WriteToPos(path, start, data);
                    start += 4194304; // 4 MB chunks
                }

                Machine.Status.Progress ++;
                CaldeTiaServiceClient.Instance.SaveVirtualMachine(this.Machine);
            }

            // Runs only when every frame has downloaded. An exception skips it, but the finally
            // block still unlocks the folder.
            targetserver.ClearCloudContainer(cloudinfo);
            }
            finally
            {
                CaldeTia.IO.Helpers.UnLockFolder(restoreFolder);
            }
            // After the unlock, merges synchronously with the source folder as both WorkFolder and
            // Package; the merger's return value is not checked.
            new VirtualDiskSectorsMergerWorker()
            {
                Operation = new TaskOperation()
                {
                    WorkFolder = Operation.Source[0],
                    Package = Operation.Source[0],
                    MachineName = Machine.Name,
                }
            }.WorkPackage();
            // The source folder, not the diffgram subfolder, becomes the restore source.
            return restoreFolder;
        }

        /// <summary>
        /// Polls every 25 seconds while the cloud reports it is operating. Then it waits for the
        /// local folder lock and takes it under this worker's name, so the caller must later call
        /// UnLockFolder.
        /// </summary>
        private void WaitAll(string targetfolder, CaldeTiaServiceClient targetserver, CloudDataInformation cloudinfo)
        {
             // Greenlight
            SendMessage(MessageType.Info, LocalizationManager.Instance["WORKER_WAITING_GREENLIGHT"]);
            while (targetserver.CloudIsOperating(cloudinfo))
                System.Threading.Thread.Sleep(25 * 1000); // Wait for the green light before starting!

            SendMessage(MessageType.Info, LocalizationManager.Instance["WORKER_WAITING_GREENLIGHT_LOCAL"]);
            CaldeTia.IO.Helpers.WaitForUnlockThenLock(targetfolder, "CaldeTiaFullMachineRestorePackageWorker");

        }

        private string DownloadFullMachine(CaldeTiaServiceClient targetserver, CloudDataInformation cloudinfo)
        {
            // Greenlight
            SendMessage(MessageType.Info, LocalizationManager.Instance["WORKER_WAITING_GREENLIGHT"]);
            while (targetserver.CloudIsOperating(cloudinfo)) 
                System.Threading.Thread.Sleep(25 * 1000); // Wait for the green light before starting!

            // The listed entries give the files to fetch, their encrypted names and the sizes that
            // set the progress total.
            List<VFileSystemEntry> sourcefiles = targetserver.GetCloudMachineStoredFiles(cloudinfo);

            if (sourcefiles.Count == 0)
                return string.Empty;

            // Uses a fixed temp folder on the drive GetBestDriveFolder picks. Earlier contents are
            // deleted so stale chunks cannot mix into new files.
            string cloudtempfolder = System.IO.Path.Combine(CaldeTia.IO.Helpers.GetBestDriveFolder(), "__caldetia__\\__temp__");

            if (Directory.Exists(cloudtempfolder))
                Directory.Delete(cloudtempfolder, true);

            Directory.CreateDirectory(cloudtempfolder);


            int lastProgress = 0;
            float max = sourcefiles.Select(x => x.Size).Sum(); // total size of all vmdk files
            float current = 0;

            SendMessage(MessageType.Info, LocalizationManager.Instance.GetStringFormat("CLOUD_DOWNLOADING_BIG", CaldeTia.Localization.Helpers.UserDataPresenter.GetGBFromBytes(current), CaldeTia.Localization.Helpers.UserDataPresenter.GetGBFromBytes(max)), 0);


            foreach (VFileSystemEntry fileEntry in sourcefiles)
            {
                long start = 0;
                // Throws if a listed name resolves outside the temp folder.
                string path = CombineInsideFolder(cloudtempfolder, fileEntry.Name);

                while (true)
                {
                    // Auth carries the file's encrypted name, which selects the file ReadData
                    // returns.
                    cloudinfo.Auth = fileEntry.EncrytedName;
                    byte[] data = targetserver.ReadData(cloudinfo, start, true);
                    if (data == null || (data.Length == 3 && data[0] == 0 && data[1] == 1 && data[2] == 2))
                        break;

                    data = QuickLZ.decompress(data);
                    this.WriteToPos(path, start, data);
                    start += 4194304; // 4 MB chunks
                    // current counts decompressed bytes against the summed stored sizes; for
                    // example, 2 GB of 8 GB gives 25.
                    current += data.Length;

                    // A message goes out only when the whole percentage changes, so at most one
                    // message is sent per percent.
                    if ((int)(current / max * 100) != lastProgress)
                    {
                        lastProgress = (int)(current / max * 100);
                        SendMessage(MessageType.Info, LocalizationManager.Instance.GetStringFormat("CLOUD_DOWNLOADING_BIG", CaldeTia.Localization.Helpers.UserDataPresenter.GetGBFromBytes(current), CaldeTia.Localization.Helpers.UserDataPresenter.GetGBFromBytes(max)), lastProgress, false);
                    }
                }
            }

            return cloudtempfolder;
        }

        private void SafeDelete(string file)
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// Resolves base to a full path ending in exactly one separator and combines name with it.
        /// It throws unless the result still starts with that root, compared case-insensitively.
        /// For example, base C:\t with ..\x resolves to C:\x and is rejected, while sub\a gives
        /// C:\t\sub\a. The trailing separator stops a sibling such as C:\t2 from passing the prefix
        /// check.
        /// </summary>
        private static string CombineInsideFolder(string baseFolder, string name)
        {
            string root = System.IO.Path.GetFullPath(baseFolder).TrimEnd(System.IO.Path.DirectorySeparatorChar, System.IO.Path.AltDirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar;
            string full = System.IO.Path.GetFullPath(System.IO.Path.Combine(root, name));
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("File name '" + name + "' points outside of the download folder.");
            return full;
        }

        private void WriteToPos(string file, long pos, byte[] data)
        {
            // OpenOrCreate keeps existing bytes, so a rerun into the same file overwrites only the
            // ranges written again.
            using (System.IO.Stream fs = new FileStream(file, FileMode.OpenOrCreate))
            {
                fs.Seek(pos, SeekOrigin.Begin);
                fs.Write(data, 0, data.Length);
                fs.Flush();
            }
        }

        /// <summary>
        /// Returns default for null or empty XML instead of throwing. Otherwise it reads through an
        /// XmlReader with default settings and casts the result to T.
        /// </summary>
        private T Deserialize<T>(string xml)
        {
            if (string.IsNullOrEmpty(xml))
                return default(T);

            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XmlReaderSettings settings = new XmlReaderSettings();
            // No settings need modifying here
            using (StringReader textReader = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(textReader, settings))
                {
                    return (T)serializer.Deserialize(xmlReader);
                }
            }
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Operating;
        }
    }
}
