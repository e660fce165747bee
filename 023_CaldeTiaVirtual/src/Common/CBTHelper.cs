/*
 * Stores the CRC data used to find changed blocks in a .cid file, inside a cid folder beside the
 * local image. When the provider has no such data, it queues a SmartCopy CRC task instead.
 */
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using Selriza.Logging.Messaging;
using Selriza.Windows.IO;

namespace CaldeTia.Virtual.Common
{
    public static class CBTHelper
    {
        public static void UpdateCBTData(string remotefile, string localfile, IVirtualAPIProvider provider, IVirtualClient client, IMessageCenter center)
        {
            var cidfolder = Path.Combine(Path.GetDirectoryName(localfile), "cid");
            Folders.EnsureFolder(cidfolder);

            // For D:\backups\web01\set1\C_web01.raw this is D:\backups\web01\set1\cid\C_web01.cid.
            // Any existing file there is removed first.
            var cidfile = Path.Combine(cidfolder, Path.GetFileNameWithoutExtension(localfile) + ".cid");
            if (File.Exists(cidfile))
                Files.Delete(cidfile);

            if (provider.CBTData == null)
            {
                center.SendMessage("Adding SmartCopy data job to queue.");
                // An empty .cid file is left in place while the task is queued.
                Files.Touch(cidfile);

                // The machine name is the folder two levels up, which is web01 in the example
                // above.
                var machinename = Path.GetFileName(Path.GetDirectoryName(Path.GetDirectoryName(localfile)));
                var service = CaldeTiaServiceClient.Instance;
                var operation = new TaskOperation
                {
                    WorkFolder = cidfolder,
                    Source = new[] { localfile, remotefile, cidfile }.ToList(),
                    Priority = OperationPriority.High,
                    OperationType = PackageOperationType.SmartCopyCRC,
                    Name = machinename + " Smartcopy data Update",
                    MachineName = machinename
                };
                service.EnqueueTask(operation);
                return;
            }

            // Writes the LZ4-wrapped table exactly as provider.CBTData holds it.
            File.WriteAllBytes(cidfile, provider.CBTData);
        }
    }
}
