using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using Selriza.IO.UserSpace;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Unmounts the deduplicated drive that DeduplicatedDiskMountWorker mounted in this persistent
    /// executor, and reports the share offline (the server's shutdown waits for that).
    /// </summary>
    public class DeduplicatedDiskUnMountWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            SendMessage("Unmounting deduplicated drive.");
            FileSystemEngine.Instance.Unmount();

            NetworkShare share = CaldeTiaServiceClient.Instance.GetDeduplicatedDrive();
            if (share != null)
            {
                share.Status = ShareStatus.Offline;
                CaldeTiaServiceClient.Instance.UpdateDisk(share);
            }
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Online;
        }
    }
}
