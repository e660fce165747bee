/*
 * Serves reads and writes of a deduplicated virtual disk. Non-passthrough writes are widened to
 * whole blocks, merged with the blocks' current content and handed to VirtualizedFileAccess, which
 * keeps them in per-file streams. Reads take each block from that cache first. Otherwise they use
 * the data node named by the block's FileReference in the filesystem database. A
 * DedupJournalingHarvester runs on a background thread and is told when a file's last handle
 * closes. Passthrough entries skip all of this and live as flat files under the storage folder.
 * InitializeImplementedFilesystem must run before any I/O, Close, InlineHarvest or
 * SetProcessingMode, since they use FilesystemData or the harvester it creates.
 */
using Selriza.IO.UserSpace.Database;
using Selriza.IO.UserSpace.Helpers;
using Selriza.IO.UserSpace.Interfaces;
using Selriza.IO.UserSpace.Implement.Deduplication.Services;
using Selriza.IO.UserSpace.Model;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace Selriza.IO.UserSpace.Implement.Deduplication
{
    public class DeduplicatedFileSystem : BaseUserSpaceFileSystem
    {
        private const bool MUST_EXIST = true;
        private const bool MAY_NOT_EXIST = false;

        private const bool SEARCH_FILEREF = true;
        private const bool DONT_SEARCH_FILEREF = false;

        object _syncObj = new object();
        
        /// <summary>
        /// Created, together with the thread below, by InitializeImplementedFilesystem. Until then
        /// it is null; StopHarvesting checks for that, while Close, InlineHarvest and
        /// SetProcessingMode expect it to exist.
        /// </summary>
        private DedupJournalingHarvester _Harvester;
        private Thread _harvesterThread;
        
        /// <summary>
        /// CRC-64 (ECMA-182) of the first len bytes.
        /// </summary>
        public static ulong crc64(Byte[] data, ulong len)
        {
            // The span constructor throws if len exceeds data.Length, so len must lie within the
            // array.
            return System.IO.Hashing.Crc64.HashToUInt64(new ReadOnlySpan<byte>(data, 0, (int)len));
        }

        public override void Dispose()
        {
            // Teardown runs in order. Pending database changes are committed, cached virtualized
            // streams are closed and the harvester is stopped. Only then are node read streams
            // closed and the database disposed, so the harvester, which was given FilesystemData,
            // has finished before the database goes away.
            MessageManager.Instance.Send(this, "Disposing. Current state:" + GlobalFSState.Instance.GetState().ToString() + ".");
            Settings.LastAccess = DateTime.Now;

            if (FilesystemData != null)
                FilesystemData.Commit(true);

            MessageManager.Instance.Send(this, "Persisting cached virtualization...");
            VirtualizedFileAccess.CloseAll();

            StopHarvesting();          

            MessageManager.Instance.Send(this, "Closing Deduplicated filesystem nodes...");
            // A failure disposing one node's read stream is swallowed so the remaining nodes still
            // get closed. The field is cleared so a stream is not disposed twice.
            foreach (short node in Settings.ActiveDataNodes.Keys)
                if (Settings.ActiveDataNodes[node].ReadStream != null)
                    try
                    {
                        Settings.ActiveDataNodes[node].ReadStream.Dispose();
                        Settings.ActiveDataNodes[node].ReadStream = null;
                    }
                    catch { }


            if (FilesystemData != null)
                FilesystemData.Dispose();
                    
            MessageManager.Instance.Send(this, "All resources disposed.");

            base.Dispose();
        }

        public override void InitializeImplementedFilesystem()
        {

            // The database must exist first, because the harvester created below receives
            // FilesystemData.
            InitializeFilesystemDB();

            // start the node filesystems first: a harvester with journals waiting writes to them at once
            foreach (short id in Settings.ActiveDataNodes.Keys)
                Settings.ActiveDataNodes[id].Reopen();

            // let's begin by running the harvester
            _Harvester = new DedupJournalingHarvester(Settings, FilesystemData);
            _harvesterThread = new Thread(_Harvester.Harvest);
            // A background thread does not keep the process alive. Dispose still stops the
            // harvester explicitly through StopHarvesting.
            _harvesterThread.IsBackground = true;
            _harvesterThread.Start();
                 


        }

        private void InitializeFilesystemDB()
        {
            // long.MinValue in MaxCRCRecordsCount means no cap on database growth. Any other value
            // is logged as the maximum entry count.
            if (Settings.MaxCRCRecordsCount == long.MinValue)
                MessageManager.Instance.Send(this, "Initializing data storage. No db growth cap set.");
            else
                MessageManager.Instance.Send(this, "Initializing data storage. Max storage is " + Settings.MaxCRCRecordsCount.ToString("#,##0") + " entries.");

            DiskBasedFilesystemDB fs = new DiskBasedFilesystemDB();
            FilesystemData = (IFileSystemDatabase)fs.Initialize(Settings).Root;

            // The Root returned by Initialize becomes the database. Prepare must run before
            // LoadFilesystemRoot.
            FilesystemData.Prepare(Settings);
            FilesystemData.LoadFilesystemRoot();
        }

        public override int Write(FileSystemEntry entry, Byte[] data, long position, int len)
        {



            try
            {
                // Passthrough entries skip block handling and go straight to their flat file.
                if (entry.PassTrough)
                    return WritePassTrough(entry, data, position, len);


                // Marking the entry as not fully stored makes GetchunkContent try the virtualized
                // cache first for this entry, so reads see the new blocks.
                entry.IsFullyStored = false;


                // The rest of the method treats A and B as block bounds around
                // position..position+len. vblock spans B-A bytes and is filled one INTBlockSize
                // block at a time, so B-A must be a whole number of blocks.
                long A = Maths.LesserRemainder(position, Settings.BlockSize, Settings.BlockPowerFactor);
                long B = Maths.GreaterRemainder(position + len, Settings.BlockSize, Settings.BlockPowerFactor);

                int VBLen = (Int32)(B - A);

                var vblock = new Byte[VBLen];
                long cx = A;

                // aaaaaa bbbbbb cccccc dddddd : position ... len ... [aaaaaa .. dddddd]
                // start new block
                int dofsBlockExtract = 0;
                // This is where the caller's bytes start inside vblock; for example, A=8192 and
                // position=9000 give 808.
                int dofsData = (int)(position - A);
                
                // If B-A is larger than len, the write covers only part of some block, so every
                // block in the range is read first and the new bytes are laid over it. If B-A
                // equals len, the new bytes replace whole blocks and no read is needed.
                if (B - A > len)
                {
                    // we need to extract entire block(s) so we can merge and add our content.
                    while (cx < B)
                    {

                        // get the whole block with boundaries
                        Byte[] block = GetchunkContent(entry, cx, null, true, false);

                        // With findid true and mustexist false, a block that has neither cached
                        // content nor a stored reference comes back null, and its part of vblock
                        // stays zero.
                        if (block != null)
                            Buffer.BlockCopy(block, 0, vblock, dofsBlockExtract, Settings.INTBlockSize);

                        dofsBlockExtract += Settings.INTBlockSize;
                        cx += Settings.BlockSize;
                    }
                }

                // copy the source data to the respective blocks
                Buffer.BlockCopy(data, 0, vblock, dofsData, len);
                // The merged whole blocks go to the per-file virtualized streams, not straight to
                // the data nodes.
                VirtualizedFileAccess.Write(Settings, entry, A, B, vblock);
               
                vblock = null;
            }
            catch (Exception ex)
            {
                // The log line carries the entry name and Id when the entry is present, plus
                // position and length. The exception is then rethrown unchanged.
                string sex = String.Empty;
                if (entry != null)
                    sex = entry.FullName + " (" + entry.Id + ")";
                sex += " pos=" + position + " len=" + len + ". " + ex.ToStringComplete(true);

                MessageManager.Instance.SendError(this, "[WRITE]" + sex);
                throw;
            }
            // Errors are logged and rethrown, so len is only returned when the write completed.
            return len;
        }
        public override int Read(FileSystemEntry entry, Byte[] data, long position, int len)
        {

            try
            {
                if (entry.PassTrough)
                    return ReadPassTrough(entry, data, position, len);

                long A = Maths.LesserRemainder(position, Settings.BlockSize, Settings.BlockPowerFactor);
                long B = Maths.GreaterRemainder(position + len, Settings.BlockSize, Settings.BlockPowerFactor);

                // determine if we need to read in from another block.
                bool thirdparty = ((A != position || (B != (position + len))));

                // This gives one FileReference slot per block from A to B, with null where the
                // database holds none for that block (see GetParts).
                FileReference[] refs = GetParts(entry, position, len);
                
                // CHUNKS: 00000000 11111111 22222222 33333333 44444444 55555555 66666666 77777777
                // DATA  :               PPPPPPPPPPPPPPPPPPPPPPPPPPPPPPLLLLLLLLL
                // READ  : 000000000000000 11111111111111111111111111111122222222222222[[[4444444444444444444444]]]
                int dataoffset = 0;
                // This is the offset of position inside the scratch buffer. With A=8192 and
                // position=9000 it is 808, so the final copy takes len bytes starting at byte 808.
                int srcoffset = (int)(position - Maths.LesserRemainder(position, Settings.BlockSize, Settings.BlockPowerFactor));
                byte[] toReadFrom = null;

                // When the request does not start at A and end at B, whole blocks are gathered in
                // a scratch buffer of refs.Length blocks and the requested slice is copied out at
                // the end. An aligned request is copied straight into data.
                if (thirdparty == true)
                    toReadFrom = new byte[refs.Length << Settings.BlockPowerFactor];

                for (int i = 0; i < refs.Length; i++)
                {
                    // refs[i] may be null. With findid false the block then comes only from the
                    // virtualized cache, or is null, and nothing is copied for it.
                    Byte[] content = GetchunkContent(entry, A, refs[i], false, false);

                    if (content != null)
                    {
                        // out buffer copy
                        if (thirdparty == true)
                            Buffer.BlockCopy(content, 0, toReadFrom, dataoffset, content.Length);
                        else
                            Buffer.BlockCopy(content, 0, data, dataoffset, content.Length);
                    }

                    // in buffer copy, including gap tolerance
                    dataoffset += Settings.INTBlockSize;
                    // Both counters advance by a full block even when content was null, so later
                    // blocks keep their own positions.
                    A += Settings.BlockSize;
                }

                if (thirdparty == true)
                {
                    Buffer.BlockCopy(toReadFrom, srcoffset, data, 0, len);
                }

                toReadFrom = null;
            }
            catch(Exception ex)
            {
                string sex = String.Empty;
                if (entry != null)
                    sex = entry.FullName + " (" + entry.Id + ")";
                sex += " pos=" + position + " len=" + len + ". " + ex.ToStringComplete(true);

                MessageManager.Instance.SendError(this, "[READ] " + sex);
                throw;
            }
            // Like Write, failures are logged and rethrown; len is only returned on success.
            return len;
        }

        /// <summary>
        /// Returns one block's bytes. For an entry not fully stored, the virtualized cache is tried
        /// first. Otherwise the supplied reference is used; if there is none and findid is set, it
        /// is looked up by entry Id and offset, and a missing reference yields null, logged only
        /// when mustexist is set. The bytes are extracted from the data node given by NodeId, at
        /// NodePos, StoreLen long.
        /// </summary>
        private Byte[] GetchunkContent(FileSystemEntry entry, long offset, FileReference baseref, bool findid, bool mustexist)
        {
            if (!entry.IsFullyStored)
            {
                Byte[] block = VirtualizedFileAccess.Read(Settings, entry, offset);

                if (block != null)
                    return block;
            }

            // 2. able to satisfy requests from disk?
            if (baseref == null)
            {
                if (findid)
                {
                    baseref = FilesystemData.GetFileReference(entry.Id, offset);

                    // if neither id, nor involved entry present? bam!
                    if (baseref == null)
                    {
                        // File-Level Exception Handling
                        if (mustexist)
                            MessageManager.Instance.Send(this, "No chunk stream and no cached content for fileid=" + entry.Id + " at offset=" + offset);

                        return null;
                    }
                }
                else
                {
                    // File-Level Exception Handling
                    if (mustexist)
                        MessageManager.Instance.Send(this, "No chunk stream and no cached content for fileid=" + entry.Id + " at offset=" + offset);
                    else
                        return null;
                }
            }

            return Settings.ActiveDataNodes[(Int16)baseref.NodeId].Extract(baseref.NodePos, baseref.StoreLen);
        }
        /// <summary>
        /// Asks the database for the references between A and B. If it returns fewer than one per
        /// block, they are spread into one slot per block by matching each reference's Offset to
        /// the block offset, walking both in order, so the list must be sorted by offset. For
        /// example, three blocks with references at A and A+2*BlockSize give [ref, null, ref]. A
        /// full result is returned as it is.
        /// </summary>
        private FileReference[] GetParts(FileSystemEntry entry, long position, long len)
        {
            long A = Maths.LesserRemainder(position, Settings.BlockSize, Settings.BlockPowerFactor);
            long B = Maths.GreaterRemainder(position + len, Settings.BlockSize, Settings.BlockPowerFactor);

            long blockCount = (B - A) >> Settings.BlockPowerFactor;
            long i = 0;
    
            FileReference[] r = FilesystemData.GetFileReferences(entry.Id, A, B);

            if (r.Length < blockCount) // we may have incomplete items?
            {
                FileReference[] slots = new FileReference[blockCount];

                for (int c = 0; c < blockCount; c++)
                {
                    slots[c] = null;

                    if (r.Length > i)
                        if (r[i] != null)
                            if (r[i].Offset == A)
                            {
                                slots[c] = r[i];
                                i++;
                            }
                    A += Settings.BlockSize;
                }

                return slots;
            }

            return r;
        }

        private int WritePassTrough(FileSystemEntry entry, byte[] data, long position, int len)
        {
            // We need to write these as flat file as required.
            using (var lw = new BinaryWriter(new FileStream(GetEntryPasstroughName(entry), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite)))
            {
                // The flat file is named after the entry's Id and Name under the passthrough
                // folder. OpenOrCreate keeps existing bytes, and writing beyond the end extends
                // the file.
                lw.BaseStream.Seek(position, SeekOrigin.Begin);
                lw.Write(data, 0, len);
            }

            return len;
        }

        private int ReadPassTrough(FileSystemEntry entry, byte[] data, long position, int len)
        {
            string fl = GetEntryPasstroughName(entry);

            // A passthrough file that was never written reads as success for the full len, with
            // data left untouched.
            if (!File.Exists(fl))
                return len;

            int read;
            using (var lw = new BinaryReader(new FileStream(fl, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                lw.BaseStream.Seek(position, SeekOrigin.Begin);
                // The count actually read is returned and may be less than len near the end of the
                // file.
                read = lw.Read(data, 0, len);
            }

            return read;
        }

        public override void DeleteEntry(string filename)
        {
            // prepare to delete physical thing
            var entry = GetEntry(filename);

            // The entry is fetched before the base class deletes it, so its Id and Name are still
            // at hand for removing its stored data.
            base.DeleteEntry(filename);
            
            if (entry.PassTrough)
                File.Delete(GetEntryPasstroughName(entry));
            else
                VirtualizedFileAccess.Delete(Settings, entry);
        }

        private string GetEntryPasstroughName(FileSystemEntry entry)
        {
            return Path.Combine(Settings.StorageFolder, "passthrough", entry.Id + "_" + entry.Name);
        }

        public override void Close(FileSystemEntry entry)
        {
            // lower level directories and files close 
            if (entry.PassTrough || entry.Type != FileSystemEntryType.File)
                return;

            // Only the last close of a file notifies the harvester; directories and passthrough
            // entries are not counted.
            entry.OpenCount--;
            if (entry.OpenCount > 0)
                return;

            _Harvester.AnnounceClose(entry);
        }


        public override void InlineHarvest(string sourcefile, string destfile)
        {
            // The first three characters of destfile are dropped, the same prefix CloneFile strips
            // after matching Settings.DiskLetter. The rest is split into folder names on '\'.
            string[] dirs = destfile.Substring(3).Split('\\');
            FileSystemEntry entry = null;

            // Progress for destfile restarts at 0, is updated by the harvester callback, and is
            // set to -1 when done.
            ProcessingProgress.Remove(destfile);
            ProcessingProgress.Add(destfile, 00);

            // 1. as a first step
            // create the destination dirs if not previously present.
            if (dirs.Length > 1)
            {
                string rootdir = dirs.First();

                // Creates each missing parent folder, from the root down to the file's own folder.
                // The disk's paths are joined with '\' whatever this OS's separator is.
                for (int i = 0; i < dirs.Length - 1; i++)
                {
                    if (FilesystemData.Disk.GetEntry(rootdir) == null)
                    {
                        entry = CreateEntry(rootdir, (uint)FileAttributes.Directory);
                        SetFile(rootdir, DateTime.Now, DateTime.Now, DateTime.Now, entry.Attributes);
                    }

                    rootdir = rootdir + @"\" + dirs[i + 1];
                }
            }

            // 2. create the file entry
            entry = CreateEntry(destfile.Substring(3), (uint)FileAttributes.NotContentIndexed | (uint)FileAttributes.Archive | (uint)FileAttributes.Hidden);
            // While being harvested the file is Hidden and NotContentIndexed as well as Archive;
            // afterwards its attributes are set to Archive alone. Its size is taken from the
            // source file up front.
            SetFile(destfile.Substring(3), DateTime.Now, DateTime.Now, DateTime.Now, entry.Attributes);
            SetFileSize(destfile.Substring(3), new FileInfo(sourcefile).Length);


            // 3. Begin Harvesting
            _Harvester.InlineHarvest(sourcefile, entry, (current) =>
            {
                ProcessingProgress[destfile] = current;
            });

            SetFile(destfile.Substring(3), DateTime.Now, DateTime.Now, DateTime.Now, (uint)FileAttributes.Archive);
            // Every block went straight to the data nodes and no journal was left behind.
            entry.IsFullyStored = true;

            ProcessingProgress[destfile] = -1;
        }






        public override void SmartCopy(string sourcefile, string destfile)
        {
            // SmartCopy does exactly what QuickCopy does.
            QuickCopy(sourcefile, destfile);
        }

        public override void QuickCopy(string sourcefile, string destfile)
        {
            // A missing source is only logged, and nothing is created at the destination.
            if (!File.Exists(sourcefile))
            {
                MessageManager.Instance.Send(this, sourcefile + " does not exist. Skipping QuickCopy.");
                return;
            }

            // The global state stays QuickCopy until the copy has been committed, then returns to
            // AvailableForServicing.
            GlobalFSState.Instance.SetState(GlobalFSStateType.QuickCopy);

            long offset = 0;
            long foffset = new FileInfo(sourcefile).Length;
            string destfilespec = destfile.Substring(3);

            ProcessingProgress.Remove(destfile);
            ProcessingProgress.Add(destfile, 00);

            MessageManager.Instance.Send(this, "QuickCopy started for " + destfile);

            var entry = CreateEntry(destfilespec, 0); // virtual mode, one time clone only.

            SetFile(destfilespec, DateTime.Now, DateTime.Now, DateTime.Now, entry.Attributes); // NTFS inheritance
            SetFileSize(destfilespec, foffset);
            // data population of new file
            DateTime lastProgress = DateTime.Now;
            // Each read takes up to 1024 times EngineSettings.INTBlockSize bytes of the source.
            int copyBufferSize = EngineSettings.INTBlockSize * 1024;

            using (var fs = new FileStream(sourcefile, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                fs.Position = offset;

                while (offset < foffset)
                {
                    byte[] block = new byte[copyBufferSize];
                    int read = fs.Read(block, 0, block.Length);

                    if (read == 0)
                        break;

                    // Only offset..offset+read is written; VirtualizedFileAccess.Write cuts it
                    // into blocks, and the last block may be short.
                    VirtualizedFileAccess.Write(Settings, entry, offset, offset + read, block);

                    // lastProgress is not reset, so progress is reported only once the copy has
                    // run over 30 seconds, and from then on at every buffer.
                    if (DateTime.Now.Subtract(lastProgress).TotalSeconds > 30)
                        ProcessingProgress[destfile] = offset;

                    offset += read;
                }
            }

            // The disk is marked modified and committed so the new entry and its size are saved.
            FilesystemData.Disk.Modify();
            FilesystemData.Commit(true);

            ProcessingProgress[destfile] = -1;
            GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);

            MessageManager.Instance.Send(this, "QuickCopy for " + entry.Name + " completed.");
        }

        public override void CloneFile(string sourcefile, string destfile)
        {
            Settings.LastAccess = DateTime.Now;

            // Both paths lose a leading disk letter prefix of three characters, giving the form
            // used by GetEntry and CreateEntry.
            if (sourcefile.StartsWith(Settings.DiskLetter, StringComparison.OrdinalIgnoreCase))
                sourcefile = sourcefile.Substring(3);

            if (destfile.StartsWith(Settings.DiskLetter, StringComparison.OrdinalIgnoreCase))
                destfile = destfile.Substring(3);

            var src = GetEntry(sourcefile);

            if (src == null)
            {
                MessageManager.Instance.Send(this, sourcefile + " does not exist in current filesystem. Skipping clone.");
                return;
            }
                
            // The clone is made by copying the source's reference file, so only a fully stored
            // source can be cloned. Blocks still in the virtualized cache would not be in that
            // file.
            if (src.IsFullyStored == false)
            {
                MessageManager.Instance.Send(MessageType.Warning, this, sourcefile + " is not completely deduplicated and cannot be deep cloned. Skipping request.");
                return;
            }

            // The destination takes the source's attributes and size.
            var dest = CreateEntry(destfile, src.Attributes);

            SetFile(destfile, DateTime.Now, DateTime.Now, DateTime.Now, dest.Attributes);
            SetFileSize(destfile, src.Size);
            
            // re-read
            dest = GetEntry(destfile);

            MessageManager.Instance.Send(this, "Deep cloning file " + src.FullName + " to " + dest.FullName + ". " + (src.Size / Settings.BlockSize).ToString("#,##0") + " Parts expected.");
          
            // For the cloned entity (file) to become complete, we need to read what is over IDX and link them to this as well.
            try
            {
                // The source's stored block list is copied under the new Id; true overwrites any
                // stale file left from an earlier Id. EnsureReadable first writes out the source's
                // last references, still held by its open reference stream.
                FilesystemData.GetReferenceStream((Int32)src.Id).EnsureReadable();
                File.Copy(Path.Combine(Settings.StorageFolder, "refs", src.Id + ".data"), Path.Combine(Settings.StorageFolder, "refs", dest.Id + ".data"), true);
            }
            catch(Exception ex)
            {
                MessageManager.Instance.SendError(this, "Could not copy whole ref file to destination. Error was:" + ex.ToStringComplete());

                // On failure the new destination entry is removed again, so no entry is left
                // without references.
                FilesystemData.DeleteEntry(dest);

                GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);
                return;
            }

            // An empty marker named after the new Id is left in the clone folder. Per the log
            // line, the reference upgrade then happens off this thread.
            Selriza.Windows.IO.Folders.EnsureFolder(Path.Combine(Settings.StorageFolder, "clone"));
            Selriza.Windows.IO.Files.Touch(Path.Combine(Settings.StorageFolder, "clone", dest.Id + ".clone"));
            
            MessageManager.Instance.Send(this, "Deep clone completed. Reference upgrade scheduled as off-thread.");

            FilesystemData.Disk.Modify();

            FilesystemData.Commit(true);
            GlobalFSState.Instance.SetState(GlobalFSStateType.AvailableForServicing);
        }
        public override void StopHarvesting()
        {
            if (_Harvester == null)
                return;

            MessageManager.Instance.Send(this, "Stopping Deduplicated filesystem harvesting service...");

            // SignalShutDown only asks the harvester to stop. The loop then polls IsHarvesting
            // every five seconds, so this call blocks until the harvester reports it has finished.
            _Harvester.SignalShutDown();

            while (_Harvester.IsHarvesting == true)
                Thread.Sleep(new TimeSpan(0, 0, 5));

            MessageManager.Instance.Send(this, "Harvesting service stopped.");
        }

        public override void SetProcessingMode(ProcessingModeTypes mode)
        {
            // Forwards the mode to the harvester, which exists only after
            // InitializeImplementedFilesystem.
            _Harvester.SetMode(mode);
        }

    }
}
