/*
 * Restores selected files of one machine from the cloud. It asks the remote service to extract the
 * files named by the operation's package, then downloads the result in sequential chunks to a
 * temporary zip in the first source folder. It unpacks the zip there, removes the leftovers and
 * saves the machine as Ready. The service address comes from the worker's Url, and the machine is
 * set to Downloading for the length of the transfer.
 */
using CaldeTia.DataModel;
using CaldeTia.DataStore.Data.Compression;
using CaldeTia.DataServices.Client;
using Selriza.Logging.Messaging;
using CaldeTia.Localization;
using System.IO;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Restore
{
    public class CloudFileRestorePackageWorker : GenericPackageTargetWorker
    {
       
        public override bool WorkPackage()
        {
            MessageManager.Instance.Send(this, LocalizationManager.Instance["WORKER_STARTING"]);
            CaldeTiaServiceClient targetserver = new CaldeTiaServiceClient().Configure(this.Url);

            // Without a machine there is no state to track, so the operation is marked
            // DefinitiveFail and false is returned before anything is contacted.
            if (Machine == null)
            {
                SendMessage(MessageType.Error, "No machine target specified for restore. A pushed job?");
                Operation.DefinitiveFail = true;
                return false;
            }

            Machine.SetState(VMachineStatusType.Downloading);

            SendMessage("Sending extraction request to remote cloud facility");

            // first extract in the cloud
            CloudDataInformation cloudinfo = new CloudDataInformation()
            {
                Auth = Operation.Package,
                InstanceName = InstanceLicense.InstanceName,
                MachineName = Machine.Name
            };

            // The value the service returns replaces Auth, and every ReadData call below passes it
            // back to fetch the extracted data.
            cloudinfo.Auth = targetserver.ExtractCloudFiles(cloudinfo);

            // Now download and unpack the extracted files
            string work = Operation.Source[0];
            long start = 0;

            SendMessage("Extraction completed. Starting compressed download.");

            string tempzipfile = System.IO.Path.Combine(work,"__temp__.zip");
            // Removes any earlier temp zip first, because WriteToPos opens without truncating and
            // would keep old bytes beyond the new data.
            SafeDelete(tempzipfile);
            int count = 0;
            while (true)
            {
                byte[] data = targetserver.ReadData(cloudinfo, start, false);
                // A null reply or the three-byte sequence 0,1,2 ends the download loop.
                if (data == null || (data.Length == 3 && data[0] == 0 && data[1] == 1 && data[2] == 2))
                    break;

                this.WriteToPos(tempzipfile,start, data);
                // Offsets step by a fixed 1048576 bytes, so chunk n lands at n × 1 MB; for
                // example, the third chunk is written at 2097152.
                start +=  1048576;
                count ++;
                // The progress value is the chunk count itself, sent only while it is below 100.
                // Chunks after the 99th download without messages.
                if (count < 100)
                    SendMessage(MessageType.Info, LocalizationManager.Instance["CLOUD_DOWNLOADING"], count, false);
            }
            
            SendMessage(MessageType.Info, LocalizationManager.Instance["CLOUD_EXTRACTING"], 99);
            ZipPackaging.Extract(System.IO.Path.Combine(work,"__temp__.zip"), work);


            SafeDelete(tempzipfile);
            // Deletes the [Content_Types].xml entry that extraction can leave beside the restored
            // files.
            SafeDelete(System.IO.Path.Combine(work, "[Content_Types].xml"));

            // The machine goes back to Ready once the files are in place; no restore job is
            // queued.
            Machine.SetState(VMachineStatusType.Ready);
            SaveMachine();

            return true;
        }

        private void SafeDelete(string file)
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// Opens without truncating, seeks to pos and writes there, so each chunk fills its own
        /// range of the file.
        /// </summary>
        private void WriteToPos(string file, long pos, byte[] data)
        {
            using (System.IO.Stream fs = new FileStream(file, FileMode.OpenOrCreate))
            {
                fs.Seek(pos, SeekOrigin.Begin);
                fs.Write(data, 0, data.Length);
                fs.Flush();
            }
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Operating;
        }
    }
}
