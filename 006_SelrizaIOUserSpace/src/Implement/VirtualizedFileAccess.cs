/*
 * Keeps a process-wide table of VirtualizedStream objects, one per file Id and per split of the
 * file, a split being the offset divided by MaxJournalingFileSize. Write cuts a byte range into
 * blocks and sends each to the stream of its split, and Read fetches one block from the matching
 * stream; both create missing streams on demand. FlushOldStreams disposes streams untouched for
 * over 10 minutes, Flush disposes one split on request, and CloseAll disposes them all.
 */
using Selriza.IO.UserSpace.Helpers;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Model;
using Selriza.Logging;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selriza.IO.UserSpace.Implement
{
    public class VirtualizedFileAccess
    {
        /// <summary>
        /// This is the time of the last idle sweep; FlushOldStreams does nothing until 10 minutes
        /// have passed since then.
        /// </summary>
        public static DateTime LastFlush = DateTime.Now;

        /// <summary>
        /// The outer key is the file Id and the inner key is the split index.
        /// </summary>
        public static ConcurrentDictionary<Int64, ConcurrentDictionary<Int64, VirtualizedStream>> Streams = new ConcurrentDictionary<long, ConcurrentDictionary<long, VirtualizedStream>>();

        public static void FlushOldStreams(IFileSystemDatabase db)
        {

            if (DateTime.Now.Subtract(LastFlush).TotalMinutes < 10)
                return;

            LastFlush = DateTime.Now;

            // for all streams that are over X idle, just flush them
            foreach (var key in Streams.Keys.ToArray())
            {
                var streams = default(ConcurrentDictionary<Int64, VirtualizedStream>);
                Streams.TryGetValue(key, out streams);

                if (streams == null)
                    continue;

                // streams.Keys is a snapshot, so idle streams can be removed and disposed inside
                // the loop.
                foreach (var skey in streams.Keys)
                {
                    var s = default(VirtualizedStream);

                    streams.TryGetValue(skey, out s);
                    if (s == null)
                    {
                        // A null entry is simply removed.
                        streams.TryRemove(skey, out s);
                        continue;
                    }

                    if (DateTime.Now.Subtract(s.LastAccess).TotalMinutes > 10)
                    {
                        streams.TryRemove(skey, out s);
                        s.Dispose();
                        s = null;
                    }
                }

                
            }
        }

        public static void Flush(IFileSystemDatabase db, Int64 fileid, Int64 split)
        {
            // Disposes and forgets one split's stream, and a later Read or Write for that split
            // creates a fresh one through GetTargetStream. An unknown file or split is ignored.
            ConcurrentDictionary<Int64, VirtualizedStream> streams = null;
            Streams.TryGetValue(fileid, out streams);

            if (streams == null)
                return;

            var s = default(VirtualizedStream);
            streams.TryGetValue(split, out s);

            if (s != null)
            {
                streams.TryRemove(split, out s);
                s.Dispose();
                s = null;
            }
        }

        public static VirtualizedStream GetTargetStream(UserSpaceEngineSettings settings, FileSystemEntry entry, Int64 offset)
        {
            // we need a file split
            Int64 filesplit = offset / settings.MaxJournalingFileSize;
            // For example, with MaxJournalingFileSize 1,000,000, offset 2,500,000 falls in split
            // 2.
            var streams = default(ConcurrentDictionary<Int64, VirtualizedStream>);
            Streams.TryGetValue(entry.Id, out streams);

            if (streams == null)
            {
                streams = new ConcurrentDictionary<long, VirtualizedStream>();
                // If another thread adds first, its dictionary is used instead of this one.
                streams = Streams.GetOrAdd(entry.Id, streams);
            }

            var s = default(VirtualizedStream);
            streams.TryGetValue(filesplit, out s);
            
            if (s == null)
            {
                // The lock and the second check ensure that two threads asking for the same
                // missing split get a single stream.
                lock (streams)
                {
                    if (!streams.TryGetValue(filesplit, out s) || s == null)
                    {
                        s = new VirtualizedStream(settings, entry.Id, filesplit);
                        streams[filesplit] = s;
                    }
                }
            }

            return s;
        }

        public static void Delete(UserSpaceEngineSettings settings, FileSystemEntry entry)
        {
            // acquire splits, and let's delete stuff physically.
            var files = Directory.GetFiles(Path.Combine(settings.StorageFolder, "journal"), entry.Id + "_*");

            // Only files in the journal folder named with the entry's Id followed by '_' are
            // deleted, and a file that cannot be deleted is skipped.
            foreach (var f in files)
            {
                try
                {
                    File.Delete(f);
                }
                catch
                {
                }
            }
        }

        public static Byte[] Read(UserSpaceEngineSettings settings, FileSystemEntry entry, Int64 offset)
        {
            // The offset selects the split's stream, which returns the block at that offset.
            return GetTargetStream(settings, entry, offset).Read(offset);
        }

        public static void Write(UserSpaceEngineSettings settings, FileSystemEntry entry, Int64 offset, Int64 offsetend, Byte[] data)
        {
            var s = default(VirtualizedStream);
            int doff = 0;

            // Each pass writes min(BlockSize, offsetend-offset) bytes from data at doff, and doff
            // advances by INTBlockSize, so data must hold the blocks back to back. For example,
            // BlockSize 4096, offset 0 and offsetend 10000 write 4096, 4096 and 1808 bytes from
            // doff 0, 4096 and 8192.
            for (; offset < offsetend; offset += settings.BlockSize)
            {
                // The stream is looked up again for the first block and whenever the current one
                // reports IsOverflown for the offset.
                if (s == null || s.IsOverflown(offset))
                    s = GetTargetStream(settings, entry, offset);

                s.Write(data, doff, (offsetend - offset) > settings.BlockSize ?  settings.BlockSize : (offsetend - offset), offset);
                doff += settings.INTBlockSize;
            }
        }


        internal static void CloseAll()
        {
            // DeduplicatedFileSystem.Dispose calls this while persisting cached virtualization.
            foreach (var file in Streams.Keys)
            {
                foreach (var split in Streams[file].Keys)
                {
                    Streams[file][split].Dispose();
                }
            }
            // The streams belong to the store being closed; the next mount opens its own.
            Streams.Clear();
        }
    }
}
