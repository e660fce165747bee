using CaldeTia.DataModel;
using Selriza.IO.UserSpace;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Deep clones a file of the deduplicated drive (Source[0] to Source[1]) by copying its block
    /// references, in the executor where DeduplicatedDiskMountWorker mounted the drive.
    /// </summary>
    public class DeduplicatedFileCloneWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            string source = Operation.Source[0];
            string target = Operation.Source[1];
            var filesystem = FileSystemEngine.Instance.GetFileSystem(target);
            if (filesystem == null)
            {
                SendError("Deduplicated drive of " + target + " is not mounted here.");
                return false;
            }

            SendMessage("Cloning " + source + " to " + target);
            filesystem.CloneFile(source, target);
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.NeedsAttention;
        }
    }
}
