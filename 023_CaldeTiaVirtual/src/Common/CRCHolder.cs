using System.IO;
using CaldeTia.Virtual.Common.Helpers;
using LZ4;
using Selriza.Windows.IO;

namespace CaldeTia.Virtual.Common
{
    /// <summary>
    /// Gathers the block CRCs of a disk image while it is written and saves them, LZ4-wrapped, as
    /// the image's ".cid" file in the "cid" folder beside it, the file CBTHelper writes and
    /// AgentVirtualDisk.GetDiskChanges compares with the agent's CRCs.
    /// </summary>
    public class CRCHolder
    {
        private string _cidFile;
        private MemoryStream _crcs = new MemoryStream();

        public void Initialize(string localfile)
        {
            var cidfolder = Path.Combine(Path.GetDirectoryName(localfile), "cid");
            Folders.EnsureFolder(cidfolder);
            _cidFile = Path.Combine(cidfolder, Path.GetFileNameWithoutExtension(localfile) + ".cid");
        }

        /// <summary>
        /// Size of the disk in bytes, which gives the number of CRCs to hold.
        /// </summary>
        public void SetSize(long size)
        {
            _crcs.Capacity = (int)((size + DiskChangesOptimizer.CRC_BLOCK_SIZE - 1) / DiskChangesOptimizer.CRC_BLOCK_SIZE * DiskChangesOptimizer.CRC_SIZE);
        }

        /// <summary>
        /// Adds the CRCs of the next blocks of the disk, read in order.
        /// </summary>
        public void Calculate(byte[] buffer)
        {
            var crcs = Files.GetFileCRCBlocksData(new MemoryStream(buffer), buffer.Length, DiskChangesOptimizer.CRC_BLOCK_SIZE, 1, null);
            _crcs.Write(crcs, 0, crcs.Length);
        }

        public void Save()
        {
            File.WriteAllBytes(_cidFile, LZ4Codec.Wrap(_crcs.ToArray()));
        }
    }
}
