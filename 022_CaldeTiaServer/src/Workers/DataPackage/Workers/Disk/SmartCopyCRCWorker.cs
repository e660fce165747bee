using System.IO;
using CaldeTia.DataModel;
using CaldeTia.Virtual.Common.Helpers;
using LZ4;
using Selriza.Windows.IO;

namespace CaldeTia.Server.Workers.DataPackage.Workers.Disk
{
    /// <summary>
    /// Builds the SmartCopy data that CBTHelper queues when the provider has none: the block CRCs
    /// of the local image (Source[0]), LZ4-wrapped, into its cid file (Source[2]), which the next
    /// smart copy compares with the remote disk's CRCs.
    /// </summary>
    public class SmartCopyCRCWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            SendMessage("Building SmartCopy data of " + Operation.Source[0]);
            using (var stream = File.OpenRead(Operation.Source[0]))
                File.WriteAllBytes(Operation.Source[2], LZ4Codec.Wrap(Files.GetFileCRCBlocksData(stream, stream.Length, DiskChangesOptimizer.CRC_BLOCK_SIZE, 2, null)));
            return true;
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.CRCBuilding;
        }
    }
}
