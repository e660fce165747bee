/*
 * Keeps the per-file block reference tables as flat files under "refs", with the same stream
 * dictionary and single-entry cache pattern, and stores unique chunk records in LevelDB databases
 * under "crc", each in a folder named by a seven-digit index. Only one database is open at a time.
 * Prepare opens the highest existing index, and MigrateIfRequired opens the next one once the
 * current database holds more than MaxCRCRecordsCount records. Chunk writes can be grouped by
 * calling StartChunkBatch, then SaveUniquechunk, then ExecuteChunkBatch. ShiftCRC moves chunk
 * positions within a node and rewrites the file references that point at the moved chunks.
 */
using LevelDB;
using Microsoft.Win32.SafeHandles;
using Selriza.IO.UserSpace.Ext;
using Selriza.IO.UserSpace.Implement;
using Selriza.IO.UserSpace.Model;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using Selriza.Windows.IO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Selriza.IO.UserSpace.Database
{
    public class DiskBasedFilesystemDB : BaseFileSystemDB
    {
        #region [ Private Properties ]
        [NonSerialized]
        private System.Collections.Concurrent.ConcurrentDictionary<long, ExpiringFileStream> _Refs = new System.Collections.Concurrent.ConcurrentDictionary<long, ExpiringFileStream>();
        
        [NonSerialized]
        ulong _crcSplit;

        [NonSerialized]
        private string _storageFolder = string.Empty;

        [NonSerialized]
        long _blockSize;

        [NonSerialized]
        int _blockPower;

        /// <summary>
        /// Slots for LevelDB instances. Only the slot at _dataHiveIndex is open, and InitDBAtIndex
        /// closes it and moves to the next slot.
        /// </summary>
        [NonSerialized]
        DB[] _dataHive;

        /// <summary>
        /// Counts the databases opened by this instance. It is not the on-disk folder index.
        /// </summary>
        [NonSerialized]
        int _dataHiveIndex;

        /// <summary>
        /// Non-null only between StartChunkBatch and ExecuteChunkBatch. While set, SaveUniquechunk
        /// queues puts into it instead of writing directly.
        /// </summary>
        [NonSerialized]
        WriteBatch _writeBatch;

        /// <summary>
        /// A value of long.MinValue turns migration off in MigrateIfRequired.
        /// </summary>
        [NonSerialized]
        long _maxRecordsCount;
        #endregion

        #region [ Public Interface ]
        public override void Prepare(UserSpaceEngineSettings settings)
        {
            _storageFolder = settings.StorageFolder;
            Selriza.Windows.IO.Folders.EnsureFolder(Path.Combine(_storageFolder, "crc"));
            Selriza.Windows.IO.Folders.EnsureFolder(Path.Combine(_storageFolder, "refs"));
            Selriza.Windows.IO.Folders.EnsureFolder(Path.Combine(_storageFolder, "passthrough"));

            _blockSize = settings.BlockSize;
            _blockPower = settings.BlockPowerFactor;

            _crcSplit = ulong.MaxValue / settings.CRCDataPartitioning;
            _maxRecordsCount = settings.MaxCRCRecordsCount;
            _dataHive = new DB[256];

            // GetCurrentDBIndex returns 0 when no numbered folder exists, so a fresh store opens
            // "crc/0000000".
            InitDBAtIndex(GetCurrentDBIndex());
        }

        /// <summary>
        /// Counts records in the open database up to one past the limit. Only if the limit is
        /// exceeded does it open a new database with the next folder index.
        /// </summary>
        public void MigrateIfRequired()
        {
            if (_maxRecordsCount == long.MinValue) return;
            MessageManager.Instance.Send(this, "Evaluating migration requirements.");
            Iterator it = _dataHive[_dataHiveIndex].CreateIterator();
            it.SeekToFirst();
            long recordCount = 0;
            DateTime last = DateTime.Now;
            while (it.IsValid())
            {
                recordCount++;
                // Stopping after one record past the limit bounds the scan. Example: with a limit
                // of 1000 the loop ends at a count of 1001, which triggers migration.
                if(recordCount>_maxRecordsCount) break;
                it.Next();
                // A progress message is sent at most every five minutes while counting.
                if (DateTime.Now.Subtract(last).TotalMinutes>5)
                {
                    last = DateTime.Now;
                    MessageManager.Instance.Send(this, "Evaluating migration. " + recordCount.ToString("#,##0") + " iterated.");
                }
            }
            it.Dispose();
            it = null;
            if (recordCount > _maxRecordsCount)
            {
                // The next index comes from the highest folder on disk plus one, not from
                // _dataHiveIndex.
                int newDbIndex = GetCurrentDBIndex() + 1;
                MessageManager.Instance.Send(this, "Current database contains more than " + _maxRecordsCount.ToString("#,##0") + " records. Creating deduplication database #" + newDbIndex.ToString("#,##0") + ".");
                this.InitDBAtIndex(newDbIndex);
            }
            else
            {
                MessageManager.Instance.Send(this, "Current db at " + recordCount.ToString("#,##0") + " records. Delaying migration.");
            }
        }

        /// <summary>
        /// Scans the "crc" subfolders for the largest numeric name, so "0000012" parses as 12.
        /// Folders whose names don't parse are skipped by the empty catch, and 0 is returned when
        /// none parse.
        /// </summary>
        private int GetCurrentDBIndex()
        {
            int highestIndex = 0;

            foreach (string directory in Directory.GetDirectories(Path.Combine(_storageFolder, "crc")))
            {
                try
                {
                    int newIndex = int.Parse(Path.GetFileName(directory));
                    if (newIndex > highestIndex) highestIndex = newIndex;
                }
                catch { }
            }

            return highestIndex;
        }

        /// <summary>
        /// If a database is open, it is disposed and the slot index advances. After that, reads,
        /// writes and iterators use only the newly opened database.
        /// </summary>
        private void InitDBAtIndex(int index)
        {
            if (_dataHive[_dataHiveIndex] != null)
            {
                _dataHive[_dataHiveIndex].Dispose();
                _dataHive[_dataHiveIndex] = null;
                _dataHiveIndex++;
            }

            // The folder name is the index padded to seven digits, so 12 becomes "0000012". The
            // database is created if missing, with 2048-byte blocks and a bloom filter of 16 bits
            // per key.
            _dataHive[_dataHiveIndex] = new global::LevelDB.DB(Path.Combine(_storageFolder, "crc", index.ToString("0000000")), new global::LevelDB.Options()
            {
                CreateIfMissing = true,
                BlockSize = 2048,
                BloomFilter = new BloomFilterPolicy(16)
            });
        }

        /// <summary>
        /// Disposes the cached streams and only the database in the current slot.
        /// </summary>
        public override void Dispose()
        {
            foreach (long key in _Refs.Keys)
                _Refs[key].Dispose();

            _dataHive[_dataHiveIndex].Dispose();
            base.Dispose();
        }

        /// <summary>
        /// Stores one 8-byte CRC per block, back to back, from the slot for offset. Only the
        /// dictionary's values are written, in enumeration order.
        /// </summary>
        public override void SaveFlatReference(long fileid,long offset, Dictionary<long,ulong> references)
        {
            byte[] data = new byte[references.Count*8];

            int p = 0;
            foreach (long key in references.Keys)
            {
                ulong crc = references[key];
                Buffer.BlockCopy(crc.GetBytes(), 0, data, p, 8);
                p += 8;
            }

            if (_lastid == fileid)
                _lastSt.Write(data, (offset >> _blockPower) * 8);
            else
                GetRefStream(fileid).Write(data, (offset >> _blockPower) * 8);
        }

        public override Dictionary<long, ulong> GetFlatReferences(long fileid, long startoffset, long endoffset)
        {
            long startpos = (startoffset >> _blockPower) * 8;
            // The end position is taken from endoffset rounded by GreaterRemainder before it is
            // converted to a block slot.
            long endpos = (endoffset.GreaterRemainder(_blockSize, _blockPower) >> _blockPower) * 8;

            byte[] data = null;
            int dIndex = 0;
            Dictionary<long, ulong> references = new Dictionary<long, ulong>();

            if (_lastid == fileid)
                data = _lastSt.Read(startpos, endpos - startpos);
            else
            {
                _lastid = fileid;
                _lastSt = GetRefStream(fileid);
                data = _lastSt.Read(startpos, endpos - startpos);
            }

            if (data == null) return new Dictionary<long, ulong>(); //if the file is cut -off return an empty dictionary

            // Keys each CRC by its block offset, stepping by _blockSize from startoffset until
            // endoffset is reached.
            while (startoffset < endoffset)
            {
                references.Add(startoffset, (ulong)BitConverter.ToUInt64(data, dIndex));
                dIndex += 8;
                startoffset += _blockSize;
            }

            return references;
        }

        /// <summary>
        /// Returns (end - start) &gt;&gt; power entries. A null read leaves them all zero.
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
            // The extra length check stops the loop at the array's end even when the offsets don't
            // line up with whole blocks.
            while (startoffset < endoffset && refIndex < references.Length)
            {
                references[refIndex++] = (ulong)BitConverter.ToUInt64(data, dIndex);
                dIndex += 8;
                startoffset += _blockSize;
            }

            return references;
        }

        public override FileReference[] GetFileReferences(long fileid, long startoffset, long endoffset)
        {
            byte[] data = null;

            // Counts 19-byte records from the rounded end. For example, 0 to 8192 with power 12
            // gives 2, and 0 is raised to 1 so at least one record is read.
            long total = (endoffset.GreaterRemainder(_blockSize, _blockPower) - startoffset) >> _blockPower;
            if (total == 0) total = 1;

            if (_lastid == fileid) data = _lastSt.Read((startoffset >> _blockPower) * 19, 19 * total);
            else data = GetRefStream(fileid).Read((startoffset >> _blockPower) * 19, 19 * total);

            // A null read yields an array of nulls rather than throwing.
            if (data == null) return new FileReference[total];

            FileReference[] references = new FileReference[total];
            int dataindex = 0;
            while (startoffset < endoffset)
            {
                references[dataindex] = new FileReference().Fill(fileid, startoffset, data, (int)(dataindex * 19));
                dataindex++;
                startoffset += _blockSize;
            }
            data = null;

            return references;
        }

        public override FileReference GetFileReference(long fileid, long offset)
        {
            FileReference reference = new FileReference();
            byte[] data = null;
            if (_lastid == fileid) data = _lastSt.Read((offset >> _blockPower) * 19, 19);
            else data = GetRefStream(fileid).Read((offset >> _blockPower) * 19, 19);

            if (data == null) return null;

            return reference.Fill(fileid, offset, data);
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
        /// Widens the int id to long and reuses the shared stream dictionary.
        /// </summary>
        public override ExpiringFileStream GetReferenceStream(int fileid)
        {
            return GetRefStream(fileid);
        }

        /// <summary>
        /// Repoints the single-entry cache to this file, then writes the 19-byte record at slot *
        /// 19.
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

        public override void SaveFileReference(ExpiringFileStream stream, FileReference reference)
        {
            stream.Write(reference.GetData(), (reference.Offset >> _blockPower) * 19);
        }

        /// <summary>
        /// Clears the cache before disposing the stream so no later call reaches a disposed stream
        /// through _lastSt. Errors while deleting the file are ignored.
        /// </summary>
        public override void DeleteReference(FileReference reference)
        {
            if (reference == null) return;
            if (_lastid == reference.FileId) { _lastid = -1; _lastSt = null; }
            ExpiringFileStream stream = null;
            _Refs.TryGetValue(reference.FileId, out stream);
            if (stream != null)
            {
                _Refs.TryRemove(reference.FileId, out stream);
                stream.Dispose();
                stream = null;
            }
            try
            {
                File.Delete(Path.Combine(_storageFolder, "refs", reference.FileId.ToString() + ".data"));
            }
            catch { }
        }

        /// <summary>
        /// GetOrAdd keeps the first stored instance, so concurrent callers for one id share a
        /// stream.
        /// </summary>
        public ExpiringFileStream GetRefStream(long fileid)
        {
            ExpiringFileStream stream = null;
            _Refs.TryGetValue(fileid, out stream);

            if (stream == null)
            {
                stream = new ExpiringFileStream(Path.Combine(_storageFolder, "refs", fileid.ToString() + ".data"));
                stream = _Refs.GetOrAdd(fileid, stream);
            }

            return stream;
        }

        /// <summary>
        /// Iterates only the current database, and the caller must dispose the returned iterator.
        /// </summary>
        public Iterator GetIterator()
        {
            return _dataHive[_dataHiveIndex].CreateIterator();
        }

        private long _lastid = -1;
        private ExpiringFileStream _lastSt;

        /// <summary>
        /// Both a missing key and an empty value are reported as null.
        /// </summary>
        public override UniqueDataChunk GetUniquechunk(ulong chunkid)
        {
            byte[] data = _dataHive[_dataHiveIndex].Get(UniqueDataChunk.GetKey(chunkid));
            if (data == null || data.Length == 0)
                return null;
            else
                return new UniqueDataChunk().Fill(chunkid, data);
        }

        public override void StartChunkBatch()
        {
            _writeBatch = new WriteBatch();
        }

        /// <summary>
        /// Applies all puts queued since StartChunkBatch to the current database in one write, then
        /// drops the batch so later saves go direct again.
        /// </summary>
        public override void ExecuteChunkBatch()
        {
            _dataHive[_dataHiveIndex].Write(_writeBatch);
            _writeBatch.Dispose();
            _writeBatch = null;
        }

        public override void SaveUniquechunk(UniqueDataChunk chunk)
        {
            if (_writeBatch != null) _writeBatch.Put(chunk.GetKey(), chunk.GetData());
            else _dataHive[_dataHiveIndex].Put(chunk.GetKey(), chunk.GetData());
        }

        /// <summary>
        /// Walks the current database in key order and returns the first chunk whose HitCount is
        /// zero or below, or null if none is found.
        /// </summary>
        public override UniqueDataChunk FindFirstDeadChunck(byte nodeid)
        {
            Iterator it = _dataHive[_dataHiveIndex].CreateIterator();
            it.SeekToFirst();
            UniqueDataChunk firstDead = null;

            while (it.IsValid())
            {
                UniqueDataChunk chunk = new UniqueDataChunk();
                chunk.Fill(it.GetKey(), it.GetValue());
                if (chunk.HitCount <= 0)
                {
                    firstDead = chunk;
                    break;
                }
                it.Next();
            }

            it.Dispose();
            return firstDead;
        }

        /// <summary>
        /// Subtracts shiftlen from NodePos for every chunk on nodeid at or beyond shiftpos, then
        /// fixes the references that point at those chunks. Example: with shiftpos 1000 and
        /// shiftlen 200, a chunk at 1500 moves to 1300 and a chunk at 900 is left alone.
        /// </summary>
        public override void ShiftCRC(long nodeid, long shiftpos, long shiftlen)
        {
            //shift CRC down
            Iterator it = _dataHive[_dataHiveIndex].CreateIterator();
            it.SeekToFirst();
            // An empty database returns here, so the reference pass is skipped too.
            if (!it.IsValid()) return;
            HashSet<ulong> modifiedCrcs = new HashSet<ulong>();

            while (it.IsValid())
            {
                byte[] data1 = it.GetKey();
                byte[] data = it.GetValue();
                UniqueDataChunk chunk = new UniqueDataChunk();
                chunk.Fill(data1, data);
                if (chunk.NodeId != nodeid || chunk.NodePos < shiftpos)
                {
                    it.Next();
                    continue;
                }
                chunk.NodePos -= shiftlen;
                // Collects the CRCs of moved chunks so the reference pass can find the references
                // to adjust.
                modifiedCrcs.Add(chunk.CRC);
                _dataHive[_dataHiveIndex].Put(data1, chunk.GetData());
                it.Next();
            }

            it.Dispose();

            foreach (string ffile in System.IO.Directory.GetFiles(Path.Combine(_storageFolder, "refs"), "*.data"))
            {
                // Each .data file in "refs" is expected to be named by a numeric file id, and
                // long.Parse throws otherwise.
                long fileid = long.Parse(Path.GetFileNameWithoutExtension(ffile));
                FileSystemEntry entry = Disk.GetEntry(fileid);
                if (entry != null)
                {
                    // Reads every reference across the entry's full size. Files with no filesystem
                    // entry are left unchanged.
                    FileReference[] references = GetFileReferences(fileid, 0, entry.Size);
                    for(long r = 0;r<references.Length;r++)
                    {
                        FileReference reference = references[r];
                        // Slots with no stored record come back as null and are skipped.
                        if (reference == null) continue;
                        if (modifiedCrcs.Contains(reference.CRC))
                        {
                            reference.NodePos -= shiftlen;
                            SaveFileReference(reference);
                        }
                    }
                }
            }
            FlushLevel();
        }

        public override void DeleteCRCEntry(UniqueDataChunk chunk)
        {
            _dataHive[_dataHiveIndex].Delete(chunk.GetKey());
        }

        public override void FlushLevel()
        {
        }

        /// <summary>
        /// After the base commit, streams idle for more than 30 minutes are closed.
        /// </summary>
        public override void Commit(bool forceful)
        {
            base.Commit(forceful);
            FlushExpiredRefs();
        }

        public void FlushExpiredRefs()
        {
            // Uses a snapshot of the keys so entries can be removed inside the loop. The cache is
            // cleared before the stream is disposed.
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
