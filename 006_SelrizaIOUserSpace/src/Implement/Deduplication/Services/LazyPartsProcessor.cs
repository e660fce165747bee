/*
 * Counts how often each unique data chunk is referenced and defers the database work. Part ids
 * collect in a fixed buffer that spills to numbered files under proc in the storage folder.
 * Process later sorts every collected id so that each chunk is loaded once, gets one hit per
 * occurrence, and is saved once. Dispose spills whatever is still buffered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;
using Selriza.Windows.IO;
using System.IO;
using Selriza.Logging.Messaging;

namespace Selriza.IO.UserSpace.Implement.Deduplication.Services
{
    public class LazyPartsProcessor : IDisposable
    {
        /// <summary>
        /// Holds up to 3,000,000 ids; _Index is the number in use.
        /// </summary>
        private ulong[] _partsProcessor = new ulong[3000000];
        private int _Index = 0;
        private IFileSystemDatabase _Db;
        private string _Folder = string.Empty;

        /// <summary>
        /// Counts the spill files written; ReadFlushedParts reads files 0 to _flushCounter-1.
        /// </summary>
        private int _flushCounter = 0;

        public LazyPartsProcessor(IFileSystemDatabase db, UserSpaceEngineSettings settings)
        {
            _Db = db;
            _Folder = Path.Combine(settings.StorageFolder, "proc");
            Folders.EnsureFolder(_Folder);
        }

        public void Add(ulong part)
        {
            _partsProcessor[_Index] = part;
            _Index++;

            // Spilling as soon as the buffer fills stops the next Add from writing past its end.
            if (_Index == _partsProcessor.Length)
            {
                ProcessLazy();
            }
        }

        public void ProcessLazy()
        {
            if (_Index == 0) return;

            MessageManager.Instance.Send(this, "Flushing processor list to disk.");

            // Each spill gets a new file named by the counter, written as raw 8-byte values; for
            // example, 12 gives 000012.data.
            using (FileStream fs = new FileStream(Path.Combine(_Folder, _flushCounter.ToString("000000") + ".data"), FileMode.Create, FileAccess.Write, FileShare.None))
            {
                for (int i = 0; i < _Index; i++)
                {
                    fs.Write(BitConverter.GetBytes(_partsProcessor[i]), 0, 8);
                }
            }

            _flushCounter++;
            _Index = 0;
        }

        public void Dispose()
        {
            ProcessLazy();
        }

        private IEnumerable<ulong> ReadFlushedParts()
        {
            for (int f = 0; f < _flushCounter; f++)
            {
                byte[] data = File.ReadAllBytes(Path.Combine(_Folder, f.ToString("000000") + ".data"));
                // A trailing piece shorter than 8 bytes is ignored.
                for (int i = 0; i + 8 <= data.Length; i += 8)
                {
                    yield return BitConverter.ToUInt64(data, i);
                }
            }
        }

        public void Process()
        {
            ulong prev = 0;
            UniqueDataChunk currentChunk = null;
            DateTime nextCheck = DateTime.Now;

            // Sorting puts equal ids side by side. For example, [7,3,7] becomes [3,7,7]: chunk 3
            // is saved with one extra hit when 7 appears, and chunk 7 with two after the loop.
            var parts = _partsProcessor.Take(_Index).Concat(ReadFlushedParts()).OrderBy(a => a).ToArray();

            for (int i = 0; i < parts.Length; i++)
            {
                // Because prev starts at 0, an id of 0 never opens a chunk and is not counted. Ids
                // for which the database returns no chunk are skipped by the null checks.
                if (prev != parts[i])
                {
                    if (prev != 0 && currentChunk != null)
                    {
                        _Db.SaveUniquechunk(currentChunk);
                    }

                    prev = parts[i];
                    currentChunk = _Db.GetUniquechunk(prev);
                }

                if (currentChunk != null) currentChunk.IncreaseHitCount();
                if (DateTime.Now.Subtract(nextCheck).TotalMinutes > 10)
                {
                    MessageManager.Instance.Send(this, "IncreaseList processing is running. " + i.ToString("#,##0") + " of " + parts.Length.ToString("#,##0") + " parts processed so far.");
                    nextCheck = DateTime.Now;
                }
            }

            if (prev != 0 && currentChunk != null)
            {
                _Db.SaveUniquechunk(currentChunk);
            }

            MessageManager.Instance.Send(this, "IncreaseList processing completed. " + parts.Length.ToString("#,##0") + " parts processed.");
        }
    }
}
