using System;
using System.Threading;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using Selriza.IO.UserSpace.HTTP;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Clones a file inside the deduplicated drive (Source[0] to Source[1]) by reference to its
    /// chunks, through the drive's API, and waits until the engine reports it done.
    /// </summary>
    public class DeduplicatedFileCloneWorker : GenericPackageTargetWorker
    {
        public TimeSpan PollInterval = new TimeSpan(0, 0, 5);

        public override bool WorkPackage()
        {
            NetworkShare share = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            if (share == null)
            {
                SendError("No deduplicated drive available.");
                SetOperationFailed(true);
                return false;
            }

            string source = Operation.Source[0];
            string target = Operation.Source[1];
            SendMessage("Cloning " + source + " to " + target);
            var client = new UserSpaceAPIClient() { URL = share.Signature };
            client.QuickCopy(source, target);
            while (client.GetProcessProgress(target).IndexOf("-1") == -1)
            {
                Thread.Sleep(PollInterval);
            }
            SendMessage("Clone of " + source + " completed.");
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.NeedsAttention;
        }
    }
}
