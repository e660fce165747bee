/*
 * Keeps cached file blocks on disk in append-only journal files, with an index of where each block
 * sits kept in the IFileSystemDatabase. AddCached opens a journal per file id on first use and
 * appends a record for each block. It writes the block's journal slot and position to the
 * database, and closes the journal once it grows past MaxJournalingFileSize. Closed journals, and
 * any files already in the journaling folder at Initialize, are queued for
 * GetNextProcessableCacheContainer. GetCached reads a block back by the recorded slot and
 * position. Journal file names live in a fixed table of 4096 slots, so the database stores a small
 * int instead of a path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;
using Selriza.IO.UserSpace.Model.Interfaces;
using Selriza.Windows.IO;

namespace Selriza.IO.UserSpace.Cache
{
    /// <summary>
    /// BinaryWriter that also carries the path of the journal it writes and that journal's slot
    /// index in _Journals.
    /// </summary>
    public class BinaryWriterEx : BinaryWriter
    {
        public string Filename = string.Empty;
        public int FileId = -1;
        public BinaryWriterEx(FileStream stream):base(stream)
        {
            
        }
    }
    public class DiskCacheRepository : ICacheRepository
    {
        private UserSpaceEngineSettings _Settings;
        private readonly object _syncObj = new object();
        /// <summary>
        /// Open journal writers keyed by the cached file id, so each file has at most one journal
        /// being appended.
        /// </summary>
        private Dictionary<long, BinaryWriterEx> _Writers = new Dictionary<long, BinaryWriterEx>();

        /// <summary>
        /// Increments for every journal name tried and is never reset, so names sort in creation
        /// order.
        /// </summary>
        private int _journalCounter;
        private DateTime _lastAdd = DateTime.Now;
        
        private Queue<string> _ProcessableItems = new Queue<string>();
        private Thread _offlineCleaner;

        private ManualResetEvent _waitHandle;
        private IFileSystemDatabase _Db;

        /// <summary>
        /// Slot table mapping journal slot index to journal path; an empty or null slot is free.
        /// </summary>
        private string[] _Journals = new string[4096];
        public DiskCacheRepository(UserSpaceEngineSettings settings,IFileSystemDatabase db)
        {
            _Settings = settings;
            _waitHandle = new ManualResetEvent(true);
            _Db = db;
            Enabled = true;
        }

        public void OfflineClean()
        {
            
        }

        public void Dispose()
        {
            // The handle is released and Enabled cleared before the thread is aborted and the
            // writers disposed.
            _waitHandle.Set();
            Enabled = false;
            _offlineCleaner.Abort();
            foreach (long l in _Writers.Keys)
            {
                _Writers[l].Dispose();
            }
        }

        public void Initialize()
        {
            // Starts the cleaner thread first, then queues every file already in the journaling
            // folder so existing journals are handed out as processable containers.
            _offlineCleaner = new Thread(OfflineClean);
            _offlineCleaner.Start();

            foreach (string s in Directory.GetFiles(_Settings.JournalingFolder))
            {
                _ProcessableItems.Enqueue(s);
            }

        }

   

    

        private BinaryWriterEx GetJournal(long fileid)
        {
          
            string filename;
            // Skips numbers whose file already exists; with the counter at 41 and fileid 7 the
            // first name tried is "000042_7.j".
            do
            {
                _journalCounter++;
                filename = Path.Combine(_Settings.JournalingFolder, _journalCounter.ToString("000000") + "_" +
                                                                    fileid.ToString() + ".j");
            } while (File.Exists(filename));
            var stream = new FileStream(filename, FileMode.Create,FileAccess.Write,FileShare.ReadWrite);
          
            var writer = new BinaryWriterEx(stream);
            writer.Filename  = filename;

            // Registers the path in _Journals; the resulting slot index is what AddCached stores
            // in CacheData.journalfileid.
            writer.FileId = GetJournalFileId(writer.Filename);
           
            // Dictionary.Add throws on a duplicate key, so this is only reached when AddCached
            // found no writer for the id.
            _Writers.Add(fileid, writer);
            return writer;
        }


        private void CloseJournal(long fileid,BinaryWriterEx current)
        {
            // The writer is closed before it is removed and queued, so a container returned by
            // GetNextProcessableCacheContainer is no longer being written here.
            current.Close();
            _Writers.Remove(fileid);
            lock (_ProcessableItems)
            {
                _ProcessableItems.Enqueue(current.Filename);
            }
        }


        /// <summary>
        /// Returns null when the database has no record for the block; otherwise the record's slot
        /// and position locate it on disk.
        /// </summary>
        public byte[] GetCached(long fileid, long offset)
        {
            
            var data = _Db.GetCached(fileid, offset);
            if (data == null)
            {
               
                return null;
            }

           
            // The 16 skipped bytes are the fileid and offset longs that AddCached writes before
            // each block's data.
            return Files.GetBytes(_Journals[data.journalfileid], data.pos + 16, _Settings.INTBlockSize);


        }

        public void DropCache(long fileid, long offset)
        {
            _Db.DropCache(fileid,offset);
        }

        public void DropForceful(long fileid)
        {
            _Db.DropFileCache(fileid);
        }

        public void AddCached(long fileid, long offset, byte[] buffer, int bufferstart)
        {
            var chunk = new byte[_Settings.BlockSize];
            // The chunk is allocated with BlockSize bytes but only INTBlockSize bytes are copied
            // from buffer starting at bufferstart.
            Buffer.BlockCopy(buffer, bufferstart, chunk, 0, _Settings.INTBlockSize);
            AddCached(fileid, offset, chunk);
        }

        public void AddCached(long fileid, long offset, byte[] data)
        {
            _lastAdd = DateTime.Now;
            
             BinaryWriterEx writer = null;
            _Writers.TryGetValue(fileid, out writer);

            if (writer == null)
            {
                writer = GetJournal(fileid);
            }

            
            // The position is taken before the write, so it points at the start of this record's
            // 16-byte header.
            _Db.AddCached(new CacheData(){pos=writer.BaseStream.Position,journalfileid = writer.FileId,
                journalid = _journalCounter,fileid = fileid,offset = offset});

            // Record layout: 8-byte fileid, 8-byte offset, then INTBlockSize bytes of data.
            writer.Write(fileid);
            writer.Write(offset);
            writer.Write(data,0,_Settings.INTBlockSize);
            writer.Flush();

          

            // The journal is closed only on a record boundary once past the size limit; with
            // INTBlockSize 4096 each record is 4112 bytes, so the length must be a multiple of
            // 4112.
            if (writer.BaseStream.Length > _Settings.MaxJournalingFileSize && writer.BaseStream.Length % (_Settings.INTBlockSize+16) == 0)
            {
                CloseJournal(fileid,writer);
            }
        }

        /// <summary>
        /// Linear scan of all 4096 slots: it returns the slot already holding filename, or else
        /// claims the first free slot. It throws when every slot is in use.
        /// </summary>
        private int GetJournalFileId(string filename)
        {
            int free = -1;
            for(int i=0;i<_Journals.Length;i++)
            {
                if (_Journals[i] == filename)
                    return i;

                if(String.IsNullOrEmpty(_Journals[i]) && free == -1)
                    free = i;
            }

            if (free == -1)
            {
                throw new Exception("No free journaling slot found.");
            }

            _Journals[free] = filename;
            
            return free;

        }

        private void FreeJournalFileId(int journalfileid)
        {
            _Journals[journalfileid] = String.Empty;
        }


        public void RemoveJournalFileReference(string journalfilename)
        {
            // Looks the slot up by name and clears it; an unknown name claims a free slot only to
            // clear it again.
            FreeJournalFileId( GetJournalFileId(journalfilename));
        }
        public bool Enabled { get; set; }

        /// <summary>
        /// Blocks here are processed by journal container, so there is never a single next entry.
        /// </summary>
        public CacheEntry Next()
        {
            return new CacheEntry();
        }

        /// <summary>
        /// Thread-safe dequeue shared with CloseJournal through the queue lock; it returns an empty
        /// string when nothing is queued.
        /// </summary>
        public string GetNextProcessableCacheContainer()
        {
            lock (_ProcessableItems)
            {
                if (_ProcessableItems.Count == 0)
                    return string.Empty;
                return _ProcessableItems.Dequeue();
            }
        }
    }
}
