/*
 * Walks through every temporary mount registered with the service, unmounts each one that has a
 * letter through its own host's provider, and then removes that drive from the service. Each
 * disk's folder is locked under the same name the mount worker uses, so the two workers take turns
 * on a folder. The folder is unlocked after the attempt whether or not the unmount threw. A failed
 * unmount is logged and the loop moves on, but a mount whose host cannot be found ends the whole
 * run with a definitive failure.
 */
using System;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;
using System.IO;
using CaldeTia.IO;
using Selriza.Portable.Extensions;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    public class VirtualDiskUnmountAllWorker : GenericPackageTargetWorker
    {
        public VirtualDiskUnmountAllWorker()
        {

        }

        public override bool WorkPackage()
        {
            SendMessage("Initializing IVirtualAPIProvider from " + StartupPath);

            InfrastructureNode  host;

            IVirtualAPIProvider   virtualProvider;

            foreach (NetworkShare mDisk in CaldeTiaServiceClient.Instance.GetTemporaryMounts())
            {
                // Mounts without a letter are neither unmounted nor removed from the service.
                if (String.IsNullOrEmpty(mDisk.Letter))
                    continue;

                SendMessage("Retrieving Host data.");
                host = CaldeTiaServiceClient.Instance.GetInfrastructureNode(mDisk.ParentID);

                if (host == null)
                {
                    SendMessage("No host node was specified for this mount job. Pushed?");
                    Operation.DefinitiveFail = true;
                    // Mounts later in the list stay untouched; no folder lock is held at this
                    // point, so none needs releasing.
                    return false;
                }

                // A provider is fetched per mount because mounts can belong to different host
                // nodes.
                virtualProvider = VirtualAPIProviderFactory.Instance.GetProvider(host, APIInitiLevel.Deployment);

                SendMessage("Unlocking folder " + mDisk.Signature);
                CaldeTia.IO.Helpers.WaitForUnlockThenLock(Path.GetDirectoryName(mDisk.Signature), "VirtualDiskMountWorker");
                try
                {
                    SendMessage("Unmounting previous leftover disk " + mDisk.Letter);
                    virtualProvider.Unmount(mDisk.Letter, mDisk.Path, mDisk.Signature);
                    // The drive is removed from the service only after Unmount returns; if it
                    // throws, the entry stays registered.
                    CaldeTiaServiceClient.Instance.RemoveDrive(mDisk.Letter);
                }
                catch (Exception ex)
                {
                    SendMessage(Selriza.Logging.Messaging.MessageType.Error, "Failed to unmount disk. Error was : " + ex.ToStringComplete());
                }
                // Placed outside the try so the folder is unlocked after both success and a caught
                // failure.
                CaldeTia.IO.Helpers.UnLockFolder(Path.GetDirectoryName(mDisk.Signature));
            }

            SendMessage("Unmount processed.");
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Copying;
        }
    }
}
