/*
 * Declares the storage contract behind the virtual disk, disposable as a whole. It holds the root
 * filesystem entry and a trash counter, FileReference records addressed by file id and byte
 * offset, unique data chunks addressed by a 64-bit CRC id, a trash list of deleted entries, and a
 * block cache keyed by file id and offset. Range queries take a start and end offset within one
 * file. They return references, bare CRCs, or a map from long to CRC.
 */
using System;
using System.Collections.Generic;

using Selriza.IO.UserSpace.Model;
using Selriza.IO.UserSpace.Implement;

using Volante;

namespace Selriza.IO.UserSpace.Interfaces
{
    public interface IFileSystemDatabase : IDisposable
    {
        FileSystemEntry Disk { get; set; }
        long TrashCounter { get; set; }
        void UpdateFilesystem();
        void LoadFilesystemRoot();
        void Commit(bool forceful);
        void InitializeData(UserSpaceEngineSettings settings);
        IDatabase Initialize(UserSpaceEngineSettings settings);
        FileReference GetFileReference(long fileid, long offset);
        FileReference[] GetFileReferences(long fileid, long startoffset, long endoffset);

        Dictionary<long, ulong> GetFlatReferences(long fileid, long startoffset, long endoffset);

        UniqueDataChunk GetUniquechunk(ulong chunkid);

        void StartChunkBatch();
        void ExecuteChunkBatch();

        void SaveUniquechunk(UniqueDataChunk chunk);

        void SaveFileReference(FileReference reference);

        IPersistent GetRoot();

        void DeleteEntry(FileSystemEntry entry);
        void Trash(DeletedEntry deleted);
        DeletedEntry GetFirstTrashEntry();

        void Prepare(UserSpaceEngineSettings settings);

        void DeleteCRCEntry(ulong crcid);
        void DeleteCRCEntry(UniqueDataChunk chunk);

        void ShiftCRC(long nodeid, long shiftpos, long shiftlen);

        void DeleteReference(FileReference fref);



        #region Cache
        void AddCached(CacheData data);
        CacheData GetCached(long fileid, long offset);

        void DropCache(long fileid, long offset);

        void DropFileCache(long fileid);
        void DropEmptyCache();

        #endregion


        void CloseAll();

        void FlushLevel();

        /// <summary>
        /// Takes an int file id, while the rest of the interface uses long ids; it returns the
        /// ExpiringFileStream type that the stream-taking overloads of SaveFileReference and
        /// GetFileReference below accept.
        /// </summary>
        ExpiringFileStream GetReferenceStream(int fileid);
        
        void SaveFileReference(ExpiringFileStream stream, FileReference reference);

        FileReference GetFileReference(ExpiringFileStream filestream, long fileid, long offset);

        void SaveFlatReference(long fileid, long offset, Dictionary<long, ulong> references);

        ulong[] GetFileCRCs(long fileid, long startoffset, long endoffset);

        UniqueDataChunk FindFirstDeadChunck(byte nodeid);

        void FlushExpiredRefs();

        
    }
}
