/*
 * Keeps cached blocks in memory as a two-level concurrent map: file id, then block offset, then
 * the block bytes. AddCached stores new blocks and copies over existing ones in place. DropCache
 * removes a block and then drops the file's map once it is empty. Next peeks at one cached block
 * so a caller can find pending data. There are no journal containers, so the journal-related
 * members return empty results or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using Selriza.IO.UserSpace.Model;
using Selriza.IO.UserSpace.Model.Interfaces;

namespace Selriza.IO.UserSpace.Cache
{
    public class MemoryCacheRepository : ICacheRepository
    {
        private UserSpaceEngineSettings _Settings;
        private readonly object _syncObj = new object();
     

        /// <summary>
        /// Replaced in the constructor by a map with concurrency level 3 and an initial capacity of
        /// InitialCacheSize.
        /// </summary>
        private ConcurrentDictionary<long, ConcurrentDictionary<long, byte[]>> _Repository = new ConcurrentDictionary<long, ConcurrentDictionary<long, byte[]>>();

        public MemoryCacheRepository(UserSpaceEngineSettings settings)
        {
            _Repository = new ConcurrentDictionary<long, ConcurrentDictionary<long, byte[]>>(3, settings.InitialCacheSize);
            Enabled = true;
            _Settings = settings;
        }

        public void Initialize()
        {
           
        }

        public void Dispose()
        {
            Enabled = false;
        }
        public void DropForceful(long fileid)
        {
            ConcurrentDictionary<long, byte[]> container;
            _Repository.TryRemove(fileid, out container);
        }

        /// <summary>
        /// Returns the first block of the first file without removing it; an empty CacheEntry means
        /// nothing was found.
        /// </summary>
        public CacheEntry Next()
        {
            CacheEntry entry = new CacheEntry();
            
            var dict = _Repository.FirstOrDefault();
            // A default pair, with Key 0, is what FirstOrDefault returns on an empty repository,
            // so it is treated as "no file".
            if (dict.Key == 0)
                return entry;
            entry.FileId = dict.Key;
            var v = dict.Value.FirstOrDefault();
            // A file with a map but no blocks yields an entry with FileId set but no data, so
            // IsEmpty is true.
            if (v.Value == null)
                return entry;

            if (dict.Value != null)
            {
                entry.Offset = v.Key;
                entry.data = v.Value;
                
            }
            return entry;
        }

        /// <summary>
        /// Removes the file's map only when it has no blocks left; a file without a map is ignored.
        /// </summary>
        public void DropIfEmpty(long fileid)
        {
            ConcurrentDictionary<long, byte[]> container = GetContainer(fileid, false);
            if(container==null)
                return;
            if (container.Count == 0)
            {
                ConcurrentDictionary<long, byte[]> removed;
                _Repository.TryRemove(fileid, out removed);
            }
        }

        /// <summary>
        /// Returns null when either the file or the offset is not cached.
        /// </summary>
        public byte[] GetCached(long fileid, long offset)
        {
            ConcurrentDictionary<long, byte[]> container = GetContainer(fileid, false);
            if(container == null)
                return null;

            byte[] result = null;
            container.TryGetValue(offset, out result);

            return result;

        }

        public void DropCache(long fileid, long offset)
        {
            ConcurrentDictionary<long, byte[]> container = GetContainer(fileid, false);
            if(container==null)
                return;
             byte[] data;

            container.TryRemove(offset, out data);
            // Removing the last block of a file also removes the file's map.
            DropIfEmpty(fileid);
        }

        public void AddCached(long fileid, long start, byte[] buffer, int offset)
        {
            var chunk = new byte[_Settings.BlockSize];
            Buffer.BlockCopy(buffer,offset,chunk,0,_Settings.INTBlockSize);
            AddCached(fileid, start, chunk);
        }

        /// <summary>
        /// A new offset stores the caller's array itself, not a copy; later changes the caller
        /// makes to that array show up in the cache.
        /// </summary>
        public void AddCached(long fileid, long offset, byte[] data)
        {
            ConcurrentDictionary<long, byte[]> container = GetContainer(fileid, true);
            
                byte[] chunk ;
                
                container.TryGetValue(offset, out chunk);

                if (chunk == null)
                {
                    lock (_syncObj)
                    {
                        chunk = data;
                        container.TryAdd(offset, chunk);
                    }
                }
                else
                {
                    //Overwrite
                    Buffer.BlockCopy(data, 0, container[offset], 0, data.Length);
                }
        }

        /// <summary>
        /// With create false it returns null for an unknown file. With create true, GetOrAdd makes
        /// callers who race to create the map all get the same instance.
        /// </summary>
        private ConcurrentDictionary<long, byte[]> GetContainer(long fileid, bool create)
        {

            ConcurrentDictionary<long, byte[]> container;
            _Repository.TryGetValue(fileid, out container);
                if (container == null)
                {
                    if (create)
                    {
                        container = new ConcurrentDictionary<long, byte[]>();
                        container = _Repository.GetOrAdd(fileid, container);
                    }
                }
                return container;
         
        }
        public bool HasCache()
        {
            return _Repository.Count != 0;
        }

        public bool Enabled { get; set; }

        /// <summary>
        /// Blocks are kept in memory only, so there are no journal containers.
        /// </summary>
        public string GetNextProcessableCacheContainer()
        {
            return string.Empty;
        }

        public void RemoveJournalFileReference(string filename)
        {
        }



        public long WorkingHandles { get
        {
            // Always -1.
            return -1;
        } }
    }
}
