/*
 * Stores the per-file block reference tables and the unique chunk data for the virtual filesystem.
 * Each file id gets its own flat file under the "refs" folder, opened as an ExpiringFileStream and
 * held in a concurrent dictionary, with a single-entry cache (_lastid/_lastSt) for the most recent
 * file. Chunk data lives in a DBCluster under "hive" and is keyed by CRC. Prepare must run before
 * any other member, because it sets the folder, the block geometry and the cluster. Commit also
 * closes reference streams that have been idle for more than 30 minutes.
 */
using LevelDB;
using Microsoft.Win32.SafeHandles;
using Selriza.IO.UserSpace.Database.LevelDB;
using Selriza.IO.UserSpace.Ext;
using Selriza.IO.UserSpace.Implement;
using Selriza.IO.UserSpace.Model;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using Selriza.Windows.IO;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selriza.Windows.API;

namespace Selriza.IO.UserSpace.Database
{
    /// <summary>
    /// Reference records sit at fixed positions: the slot is offset &gt;&gt; block power, times 8
    /// bytes for flat CRC tables or 19 bytes for full FileReference records.
    /// </summary>
    public class ClusteredDiskBasedFilesystemDB : BaseFileSystemDB 
    {
        #region [ Private Properties ]
        /// <summary>
        /// Open reference streams keyed by file id. GetRefStream adds entries, and DeleteReference
        /// and FlushExpiredRefs remove and dispose them.
        /// </summary>
        [NonSerialized]
        private System.Collections.Concurrent.ConcurrentDictionary<long, ExpiringFileStream> _Refs = new System.Collections.Concurrent.ConcurrentDictionary<long, ExpiringFileStream>();

        /// <summary>
        /// Width of each CRC key range, ulong.MaxValue divided by the partition count. With 32
        /// partitions that is ulong.MaxValue / 32.
        /// </summary>
        [NonSerialized]
        ulong _crcSplit;

        [NonSerialized]
        private string _storageFolder = string.Empty;

        [NonSerialized]
        long _blockSize;

        /// <summary>
        /// Offsets are shifted right by this power to get a block index. The read loops step by
        /// _blockSize, so the two must describe the same block (for example 4096 and 12).
        /// </summary>
        [NonSerialized]
        int _blockPower;

        [NonSerialized]
        DBCluster _crcDB;
        #endregion

        #region [ Public Interface ]
        /// <summary>
        /// Overwrites settings.CRCDataPartitioning with 32 before using it, so the caller's
        /// settings object sees 32 afterwards.
        /// </summary>
        public override void Prepare(UserSpaceEngineSettings settings)
        {
            _storageFolder = settings.StorageFolder;
            Selriza.Windows.IO.Folders.EnsureFolder(Selriza.Windows.IO.Paths.Combine(_storageFolder, "refs"));
            Selriza.Windows.IO.Folders.EnsureFolder(Selriza.Windows.IO.Paths.Combine(_storageFolder, "passthrough"));

            settings.CRCDataPartitioning = 32;

            _blockSize = settings.BlockSize;
            _blockPower = settings.BlockPowerFactor;

            _crcSplit = ulong.MaxValue / settings.CRCDataPartitioning;

            // Gives the cluster the same per-partition width that is stored in _crcSplit.
            _crcDB = new DBCluster(Paths.Combine(_storageFolder, "hive"), ulong.MaxValue / settings.CRCDataPartitioning, 32);
        }

        public override string GetFSDbName()
        {
            return "vfs_gen2.db";
        }

        /// <summary>
        /// Disposes every cached stream but leaves the dictionary entries in place, then closes the
        /// cluster and the base.
        /// </summary>
        public override void Dispose()
        {
            foreach (long key in _Refs.Keys)
                _Refs[key].Dispose();

            _crcDB.Dispose();
            base.Dispose();
        }

        public DBCluster Cluster { get { return _crcDB; } }

        /// <summary>
        /// Writes each CRC as 8 bytes, back to back, in the order the dictionary enumerates them.
        /// The keys are not written. Example: with block power 12 and offset 8192, the slot is 2
        /// and writing starts at byte 16.
        /// </summary>
        public override void SaveFlatReference(long fileid, long offset, Dictionary<long, ulong> references)
        {
            byte[] data = new byte[references.Count * 8];

            int p = 0;
            foreach (long key in references.Keys)
            {
                ulong crc = references[key];
                Buffer.BlockCopy(crc.GetBytes(), 0, data, p, 8);
                p += 8;
            }

            // The cached stream is used only on an id match. The else branch does not update
            // _lastid/_lastSt.
            if (_lastid == fileid)
                _lastSt.Write(data, (offset >> _blockPower) * 8);
            else
                GetRefStream(fileid).Write(data, (offset >> _blockPower) * 8);
        }

        /// <summary>
        /// Reads one 8-byte CRC per block from startoffset up to endoffset and keys each one by its
        /// block offset. Example: start 0, end 8192, power 12 reads bytes 0 to 16 and yields keys 0
        /// and 4096.
        /// </summary>
        public override Dictionary<long, ulong> GetFlatReferences(long fileid, long startoffset, long endoffset)
        {
            long startpos = (startoffset >> _blockPower) * 8;
            long endpos = (endoffset >> _blockPower) * 8;

            byte[] data = null;
            int dIndex = 0;
            Dictionary<long, ulong> references = new Dictionary<long, ulong>();

            // On a miss the single-entry cache is repointed, so later reads of the same file skip
            // the dictionary lookup.
            if (_lastid == fileid)
                data = _lastSt.Read(startpos, endpos - startpos);
            else
            {
                _lastid = fileid;
                _lastSt = GetRefStream(fileid);
                data = _lastSt.Read(startpos, endpos - startpos);
            }

            if (data == null) return new Dictionary<long, ulong>(); //if the file is cut -off return an empty dictionary

            while (startoffset < endoffset)
            {
                references.Add(startoffset, (ulong)BitConverter.ToUInt64(data, dIndex));
                dIndex += 8;
                startoffset += _blockSize;
            }

            return references;
        }

        /// <summary>
        /// The result length is (end - start) &gt;&gt; power. For example, 0 to 12288 with power 12
        /// gives 3 entries. If the read returns null, that many zeros come back.
        /// </summary>
        public override ulong[] GetFileCRCs(long fileid, long startoffset, long endoffset)
        {
            long startpos = (startoffset >> _blockPower) * 8;
            long endpos = (endoffset >> _blockPower) * 8;

            byte[] data = null;
            int dIndex = 0;
            ulong[] references = new ulong[(endoffset - startoffset) >> _blockPower];

            if (_lastid == fileid)
                data = _lastSt.Read(startpos, endpos - startpos);
            else
            {
                _lastid = fileid;
                _lastSt = GetRefStream(fileid);
                data = _lastSt.Read(startpos, endpos - startpos);
            }

            if (data == null) return references; //if the file is cut -off return an empty array

            int refIndex = 0;
            while (startoffset < endoffset)
            {
                references[refIndex++] = (ulong)BitConverter.ToUInt64(data, dIndex);
                dIndex += 8;
                startoffset += _blockSize;
            }

            return references;
        }

        /// <summary>
        /// Reads whole 19-byte records. The count comes from endoffset rounded by GreaterRemainder,
        /// minus startoffset, shifted down, and is never less than 1. A null read yields an array
        /// of nulls of that length.
        /// </summary>
        public override FileReference[] GetFileReferences(long fileid, long startoffset, long endoffset)
        {
            byte[] data = null;

            long total = (endoffset.GreaterRemainder(_blockSize, _blockPower) - startoffset) >> _blockPower;
            if (total == 0) total = 1;

            if (_lastid == fileid) data = _lastSt.Read((startoffset >> _blockPower) * 19, 19 * total);
            else data = GetRefStream(fileid).Read((startoffset >> _blockPower) * 19, 19 * total);

            if (data == null) return new FileReference[total];

            FileReference[] references = new FileReference[total];
            int dataindex = 0;
            while (startoffset < endoffset)
            {
                // Each record is parsed from its own 19-byte window of the shared buffer, at
                // dataindex * 19.
                references[dataindex] = new FileReference().Fill(fileid, startoffset, data, (int)(dataindex * 19));
                dataindex++;
                startoffset += _blockSize;
            }
            data = null;

            return references;
        }

        /// <summary>
        /// Widens the int id to long and goes through the shared stream dictionary.
        /// </summary>
        public override ExpiringFileStream GetReferenceStream(int fileid)
        {
            return GetRefStream(fileid);
        }

        public override FileReference GetFileReference(long fileid, long offset)
        {
            FileReference reference = new FileReference();
            byte[] data = null;
            if (_lastid == fileid) data = _lastSt.Read((offset >> _blockPower) * 19, 19);
            else data = GetRefStream(fileid).Read((offset >> _blockPower) * 19, 19);

            // A null read means no record is stored at that slot, and the caller gets null instead
            // of an empty reference.
            if (data == null) return null;

            return reference.Fill(fileid, offset, data);
        }

        /// <summary>
        /// Repoints the single-entry cache to this file before writing, so later calls for the same
        /// file reuse the stream.
        /// </summary>
        public override void SaveFileReference(FileReference reference)
        {
            if (_lastid != reference.FileId)
            {
                _lastSt = GetRefStream(reference.FileId);
                 _lastid = reference.FileId;
            }
            
            _lastSt.Write(reference.GetData(), (reference.Offset >> _blockPower) * 19);
        }

        /// <summary>
        /// Writes straight to the caller's stream and does not touch the dictionary or the cache.
        /// </summary>
        public override void SaveFileReference(ExpiringFileStream stream, FileReference reference)
        {
            stream.Write(reference.GetData(), (reference.Offset >> _blockPower) * 19);
        }

        public override FileReference GetFileReference(ExpiringFileStream filestream, long fileid, long offset)
        {
            FileReference reference = new FileReference();
            byte[] data = null;
            data = filestream.Read((offset >> _blockPower) * 19, 19);
            if (data == null) return null;
            return reference.Fill(fileid, offset, data);
        }

        /// <summary>
        /// Removes and disposes the open stream, clearing the cache first if it points at it, then
        /// deletes the refs file. Delete errors are swallowed, so a missing file is not an error.
        /// </summary>
        public override void DeleteReference(FileReference reference)
        {
            if (reference == null) return;
            ExpiringFileStream stream = null;
            _Refs.TryGetValue(reference.FileId, out stream);
            if (stream != null)
            {
                _Refs.TryRemove(reference.FileId, out stream);
                if (_lastid == reference.FileId) { _lastid = -1; _lastSt = null; }
                stream.Dispose();
                stream = null;
            }
            try
            {
                System.IO.File.Delete(System.IO.Path.Combine(_storageFolder, "refs", reference.FileId.ToString() + ".data"));
            }
            catch { }
        }

        /// <summary>
        /// GetOrAdd returns whichever instance was stored first, so callers that race for the same
        /// id end up sharing one stream.
        /// </summary>
        public ExpiringFileStream GetRefStream(long fileid)
        {
            ExpiringFileStream stream = null;
            _Refs.TryGetValue(fileid, out stream);

            if (stream == null)
            {
                stream = new ExpiringFileStream(Paths.Combine(_storageFolder, "refs", fileid.ToString() + ".data"));
                stream = _Refs.GetOrAdd(fileid, stream);
            }

            return stream;
        }

        /// <summary>
        /// Single-entry cache of the last file id and its stream, where -1 means empty. It is
        /// cleared wherever that stream is disposed, so a disposed stream is never reused through
        /// it.
        /// </summary>
        private long _lastid = -1;
        private ExpiringFileStream _lastSt;

        public override UniqueDataChunk GetUniquechunk(ulong chunkid)
        {
            // The cluster is keyed directly by CRC, and a null result means the chunk is not
            // stored.
            byte[] data = _crcDB.Get(chunkid);

            if (data == null)
                return null;
            else
                return new UniqueDataChunk().Fill(chunkid, data);
        }

        /// <summary>
        /// Batching does nothing here: SaveUniquechunk writes straight to the cluster.
        /// </summary>
        public override void StartChunkBatch()
        {
        }

        public override void ExecuteChunkBatch()
        {
        }

        public override void SaveUniquechunk(UniqueDataChunk chunk)
        {
            _crcDB.Put(chunk.CRC, chunk.GetData());
        }

        public override void DeleteCRCEntry(UniqueDataChunk chunk)
        {
            _crcDB.Delete(chunk.CRC);
        }

        public override void FlushLevel()
        {
        }

        public override void Commit(bool forceful)
        {
            base.Commit(forceful);
            FlushExpiredRefs();
        }

        /// <summary>
        /// Iterates over a snapshot of the keys so entries can be removed during the loop. A stream
        /// expires once more than 30 minutes have passed since its LastAccess.
        /// </summary>
        public override void FlushExpiredRefs()
        {
            foreach (long key in _Refs.Keys.ToList())
            {
                if (DateTime.Now.Subtract(_Refs[key].LastAccess).TotalMinutes > 30)
                {
                    ExpiringFileStream stream = null;
                    _Refs.TryRemove(key, out stream);
                    if (_lastid == key) { _lastid = -1; _lastSt = null; }
                    stream.Dispose();
                    stream = null;
                }
            }
        }
        #endregion
    }
}
