/*
 * Journals blocks of file data. Journal copies one INTBlockSize block into a dump file, queues it
 * under a lock, adds it to the cache repository and signals the Run loop. Run loops until Enabled
 * is false, drains the queue into numbered journal files, and deletes each dump file once its
 * bytes are in the journal. Journal files roll over by size and are closed after an idle period.
 */
using Selriza.IO.UserSpace.Model;
using Selriza.IO.UserSpace.Model.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Selriza.IO.UserSpace.Implement.Services
{
    public class JournalWriter
    {
        object _syncObj = new Object();

        bool _Enabled = true;
        /// <summary>
        /// Blocks waiting for Run, guarded by _syncObj.
        /// </summary>
        Queue<JournalEntry> _Unjournaled = new Queue<JournalEntry>(128000);
        Stream _stream;
        BinaryWriter _writer;
        int _rollCounter;
        int _minRoll;
        int _maxRoll = 5000;
        UserSpaceEngineSettings _Settings;
        string _journalFolder = String.Empty;
        string _dumpFolder = String.Empty;
        ManualResetEvent _waitHandle;
        ICacheRepository _cacheRepository;

        public JournalWriter(UserSpaceEngineSettings settings, ICacheRepository repo, int minroll, int maxroll)
        {
            _Settings = settings;
            _minRoll = minroll;
            _maxRoll = maxroll;
            // Journal files are numbered from minroll upward and wrap back to minroll on reaching
            // maxroll, so only the numbers minroll..maxroll-1 are used.
            _rollCounter = _minRoll;
            _cacheRepository = repo;

            // Create and prepare all folders
            _journalFolder = Path.Combine(settings.StorageFolder, "journal");
            _dumpFolder = Path.Combine(settings.StorageFolder, "dump");
            Selriza.Windows.IO.Folders.EnsureFolder(_journalFolder);
            Selriza.Windows.IO.Folders.EnsureFolder(_dumpFolder);

            // The handle starts signalled, so the first wait in Run returns at once.
            _waitHandle = new ManualResetEvent(true);
        }

        private void RollJournal()
        {
            CloseJournal();

            // Names have six digits, such as 000042.j, and FileMode.Create overwrites a file left
            // with the same number after the counter wraps. For example, minroll 1 and maxroll 3
            // give 000001.j, 000002.j, then 000001.j again.
            _stream = Stream.Synchronized(new FileStream(Path.Combine(_journalFolder, _rollCounter.ToString("000000") + ".j"), FileMode.Create, FileAccess.Write, FileShare.None));
            _writer = new BinaryWriter(_stream);

            _rollCounter++;
            if (_rollCounter >= _maxRoll)
                _rollCounter = _minRoll;
        }

        private void CloseJournal()
        {
            if (_writer != null)
            {
                _writer.Close();
                _writer = null;
            }

            if (_stream != null)
            {
                _stream.Close();
                _stream = null;
            }
        }

        public void Journal(Int64 fileid, Int64 fileoffset, Byte[] buffer, int start)
        {
            var e = new JournalEntry();
            e.FileId = fileid;
            e.Offset = fileoffset;
            // buffer must hold INTBlockSize bytes from start.
            e.Content = new byte[_Settings.INTBlockSize];
            Buffer.BlockCopy(buffer, start, e.Content, 0, e.Content.Length);
            // The dump file that Flush writes into the journal.
            File.WriteAllBytes(Path.Combine(_dumpFolder, fileid + "_" + fileoffset), e.Content);

            lock(_syncObj)
            {
                _Unjournaled.Enqueue(e);
            }

            _cacheRepository.AddCached(fileid, fileoffset, e.Content);

            // This wakes Run, and the signal stays set until Run resets it after draining.
            _waitHandle.Set();
        }

        public Boolean Enabled
        {
            get 
            {
                return _Enabled; 
            }
            
            set 
            { 
                // Setting this to false ends Run after its current wait, which can last up to 10
                // seconds.
                _Enabled = value; 
            }
        }

        public Boolean Journaling
        {
            get
            {
                lock(_syncObj)
                {
                    // True while blocks are queued but not yet written to a journal.
                    return (_Unjournaled.Count > 0);
                }
            }
        }

        public bool HasMyParts(Int64 fileid)
        {
            // True while any block of the given file is still queued; blocks already written to a
            // journal do not count.
            lock (_syncObj)
            {
                return _Unjournaled.Where(x => x.FileId == fileid).Any();
            }
        }

        public void Run()
        {
            RollJournal();

            DateTime idle = DateTime.Now;
            
            while (_Enabled)
            {
                // Waits for a signal from Journal, or at most 10 seconds, so the idle check still
                // runs when no work arrives.
                _waitHandle.WaitOne(TimeSpan.FromSeconds(10), false);

                while (_Unjournaled.Count > 0)
                {
                    JournalEntry ent;

                    lock (_syncObj)
                    {
                        ent = _Unjournaled.Dequeue();
                    }

                    Flush(ent);
                    
                    idle = DateTime.Now;
                }

                // After ServiceWorkIdle seconds without a flushed block the journal file is
                // closed. The next Flush opens a new one with the next number.
                if (DateTime.Now.Subtract(idle).TotalSeconds > _Settings.ServiceWorkIdle && _stream != null)
                    CloseJournal();

                _waitHandle.Reset();
            }
        }

        private void Flush(JournalEntry entry)
        {
            if (_writer == null)
                RollJournal();

            // Each record is the file Id and offset as two 8-byte integers, followed by the raw
            // block bytes with no length prefix, so a reader must know the block size.
            _writer.Write(entry.FileId);
            _writer.Write(entry.Offset);
            _writer.Write(File.ReadAllBytes(Path.Combine(_dumpFolder, entry.FileId + "_" + entry.Offset)));
            // The dump file is removed only after its bytes are written to the journal.
            File.Delete(Path.Combine(_dumpFolder, entry.FileId + "_" + entry.Offset));


            // this is to timesplit
            if (_writer.BaseStream.Position > _Settings.MaxJournalingFileSize)
                RollJournal();
        }

    }
}
