using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CaldeTia.Jobs;

namespace CaldeTia.Virtual.Common.Helpers
{
    /// <summary>
    /// Turns two lists of block CRCs of one disk (8 bytes a block, in block order) into the byte
    /// ranges that differ, neighbouring changed blocks joined into one range.
    /// </summary>
    public static class DiskChangesOptimizer
    {
        /// <summary>
        /// Bytes of disk each CRC covers: the block the agent's GET_DISK_CRCS hashes and the read
        /// that Backup hands to CRCHolder.
        /// </summary>
        public const int CRC_BLOCK_SIZE = JobDataConstants.CRC_8MB_CHUNK_SIZE;

        public const int CRC_SIZE = 8;

        /// <summary>
        /// The file of folder whose name, without extension, ends with the name of disk, for
        /// example "1_C_PC1.raw" or "C_PC1.cid" for "C_PC1.raw"; null when there is none.
        /// </summary>
        public static string GetLocalFile(string disk, string folder)
        {
            if (!Directory.Exists(folder))
                return null;

            var name = Path.GetFileNameWithoutExtension(disk);
            return Directory.GetFiles(folder)
                            .Where(x => Path.GetFileNameWithoutExtension(x).EndsWith(name, StringComparison.OrdinalIgnoreCase))
                            .FirstOrDefault();
        }

        /// <summary>
        /// Every block of a disk of size bytes whose local CRC differs from the remote one, or that
        /// has no local CRC, is changed.
        /// </summary>
        public static List<DiskChange> GetChanges(byte[] localcrcs, byte[] remotecrcs, ulong size)
        {
            var changes = new List<DiskChange>();
            DiskChange current = null;
            var blocks = (size + CRC_BLOCK_SIZE - 1) / CRC_BLOCK_SIZE;

            for (ulong block = 0; block < blocks; block++)
            {
                if (SameCRC(localcrcs, remotecrcs, (int)block * CRC_SIZE))
                {
                    current = null;
                    continue;
                }

                var start = block * CRC_BLOCK_SIZE;
                var len = Math.Min(CRC_BLOCK_SIZE, size - start);
                if (current == null)
                {
                    current = new DiskChange(start, len);
                    changes.Add(current);
                }
                else
                {
                    current.Len += len;
                }
            }

            return changes;
        }

        private static bool SameCRC(byte[] localcrcs, byte[] remotecrcs, int offset)
        {
            if (offset + CRC_SIZE > localcrcs.Length || offset + CRC_SIZE > remotecrcs.Length)
                return false;

            for (int i = offset; i < offset + CRC_SIZE; i++)
            {
                if (localcrcs[i] != remotecrcs[i])
                    return false;
            }

            return true;
        }
    }
}
