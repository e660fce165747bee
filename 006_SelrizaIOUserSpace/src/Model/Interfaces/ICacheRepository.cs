/*
 * Declares a disposable cache of byte blocks keyed by file id and offset. It has an Enabled
 * switch, Next to step through entries, forced per-file dropping and handling of journal container
 * files by name.
 */
using System;

namespace Selriza.IO.UserSpace.Model.Interfaces
{
    public interface ICacheRepository : IDisposable
    {
        void AddCached(long fileid, long offset, byte[] data);
        void AddCached(long fileid, long start, byte[] buffer, int offset);
        void DropCache(long fileid, long offset);

        CacheEntry Next();

        byte[] GetCached(long fileid, long offset);
        void Initialize();

        bool Enabled { get; set; }

        void DropForceful(long fileid);

        string GetNextProcessableCacheContainer();
        void RemoveJournalFileReference(string filename);
    }
}
