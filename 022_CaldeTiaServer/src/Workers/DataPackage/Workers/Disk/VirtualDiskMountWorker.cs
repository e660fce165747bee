/*
 * Mounts the virtual disk whose path is the operation's first source entry on the operation's
 * parent host, and registers each resulting mount point with the service as a temporary
 * NetworkShare tagged with that path. The folder holding the disk is locked for the length of
 * WorkPackage, and released before each return and when provider creation or the mount call
 * throws. The provider and mount point list are kept in fields so that InternalDispose can later
 * unmount with them, which it does only once no temporary mount with that path is still
 * registered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using System.Threading;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Common;
using System.IO;
using CaldeTia.IO;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    public class VirtualDiskMountWorker : GenericPackageTargetWorker
    {
        /// <summary>
        /// Stays null when WorkPackage returns before provider creation, which InternalDispose
        /// checks before unmounting.
        /// </summary>
        private IVirtualAPIProvider _virtualProvider;

        /// <summary>
        /// Starts as an empty list so InternalDispose's Count check is valid even when no mount
        /// ran.
        /// </summary>
        List<VirtualMountPoint> _disksLetters = new List<VirtualMountPoint>();

        public VirtualDiskMountWorker()
        {

        }

        public override bool WorkPackage()
        {
            // File Lock - prevent discrepencies -> take ownership of the disk folder
            String diskFolder = Path.GetDirectoryName(Operation.Source[0]);
            SendMessage("Checking for other CaldeTia processes working on target folder.");
            CaldeTia.IO.Helpers.WaitForUnlockThenLock(diskFolder, "VirtualDiskMountWorker");
            SendMessage("Disk folder unlocked and ready.");

            // A registered temporary mount whose Signature equals this disk path counts as already
            // mounted, so the request succeeds without mounting again; the folder is unlocked
            // first so the lock is not left held.
            if ((CaldeTiaServiceClient.Instance.GetTemporaryMounts().Where(x => x.Signature == Operation.Source[0]).Any()))
            {
                SendMessage(Operation.Source[0] + " already mounted. Skipping mount request.");
                CaldeTia.IO.Helpers.UnLockFolder(diskFolder);
                return true;
            }

            SendMessage("Retrieving Host data.");
            InfrastructureNode host = CaldeTiaServiceClient.Instance.GetInfrastructureNode(Operation.ParentID);
            
            if (host == null)
            {
                SendMessage("No host node was specified for this mount job. Pushed?");
                Operation.DefinitiveFail = true;
                CaldeTia.IO.Helpers.UnLockFolder(diskFolder);
                return false;
            }


            SendMessage("Initializing API Provider.");
            try
            {
                _virtualProvider = VirtualAPIProviderFactory.Instance.GetProvider(host, APIInitiLevel.Deployment);
                // Int32.Parse throws on a non-numeric second source entry, and that exception goes
                // through the catch below like any provider failure.
                _disksLetters = _virtualProvider.Mount(Operation.Source[0], Int32.Parse(Operation.Source[1]));
            }
            catch
            {
                // Releases the folder lock before the bare throw rethrows the original exception
                // with its stack trace.
                CaldeTia.IO.Helpers.UnLockFolder(diskFolder);
                throw;
            }

            // Every mount point gets its own NetworkShare, all carrying the disk path as
            // Signature, which is how the already-mounted check and InternalDispose find them
            // again.
            foreach (VirtualMountPoint diskLetter in _disksLetters)
            {
                SendMessage("Adding VirtualMountPoint on letter " + diskLetter.Letter);
                NetworkShare temporaryMnt = new NetworkShare();
                temporaryMnt.ParentID = Operation.ParentID;
                temporaryMnt.Letter = diskLetter.Letter;
                temporaryMnt.Path = diskLetter.SymbolicLink;
                temporaryMnt.Signature = Operation.Source[0];
                temporaryMnt.FileSystem = FileSystemType.VirtualDisk;
                CaldeTiaServiceClient.Instance.AddMountPoint(temporaryMnt);
            }

            SendMessage("All required disks have been mounted.");

            CaldeTia.IO.Helpers.UnLockFolder(diskFolder);
            return true;
        }

        protected override bool InternalDispose()
        {
            // While any temporary mount with this disk path is still registered, disposal refuses
            // the unmount by returning false.
            if (CaldeTiaServiceClient.Instance.GetTemporaryMounts().Where(x => x.Signature == Operation.Source[0]).Count() > 0)
            {
                return false;
            }

            SendMessage("No temporary mount found with signature=" + Operation.Source[0] + ". Consenting disk unmount.");
            // Skips the unmount when no provider was created or the mount returned no points.
            if (_virtualProvider != null && _disksLetters.Count > 0)
            {
                _virtualProvider.Unmount(_disksLetters);
            }

            return true;
        }

        /// <summary>
        /// Reports the same Copying status as the unmount-all worker.
        /// </summary>
        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.Copying;
        }
    }
}
