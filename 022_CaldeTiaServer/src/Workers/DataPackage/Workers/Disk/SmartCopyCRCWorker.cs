using System.IO;
using CaldeTia.DataModel;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Builds the ___CRC___ hash file beside each file of the task's Source, as a publish does for
    /// a copied file, so a later SmartCopy can compare blocks. A file that already has one is
    /// skipped.
    /// </summary>
    public class SmartCopyCRCWorker : BackupDataPublishWorker
    {
        public override bool WorkPackage()
        {
            foreach (var file in Operation.Source)
            {
                if (!File.Exists(file))
                {
                    SendWarning("File " + file + " not found. Skipping CRC.");
                    continue;
                }
                SendMessage("Building CRC data of " + file);
                CalculateFileCRC(file, true);
            }
            CompleteExecution();
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.NeedsAttention;
        }
    }
}
