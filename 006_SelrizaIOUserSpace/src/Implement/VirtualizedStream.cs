/*
 * Stores one slice of a file's cached data in its own journal file, where each slice covers
 * MaxJournalSize bytes of the file and OffsetSplit says which slice. The journal file starts with
 * a block map of FileMapSize bytes, one byte per block, and 1 means that block has been written.
 * Block data follows the map at its offset within the slice. The map is loaded lazily by InitMap
 * and kept in memory. It is written back to the file start only by Flush and Dispose. Write, Read
 * and Flush take the same lock around the shared RWStream.
 */
using System;
using System.IO;
using Selriza.IO.UserSpace.Ext;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace.Implement
{
    public class VirtualizedStream : IDisposable
    {
        /// <summary>
        /// Slice index within the file; the slice covers file offsets from
        /// OffsetSplit*MaxJournalSize up to the next multiple of MaxJournalSize.
        /// </summary>
        public long FileId;
        public long OffsetSplit;
        public byte[] FileMap;
        public long FileMapSize;
        public long MaxJournalSize;
        public string FileName = string.Empty;
        public DateTime LastAccess = DateTime.Now;
        public long BlockSize;

        public FileStream WriteableStream;
        public FileStream ReadableStream;
        public FileStream RWStream;

        private bool _isDirty = false;
        private readonly object _syncObj = new object();

       public VirtualizedStream(UserSpaceEngineSettings settings, long fileid,long split)
       {
           FileId = fileid;
           OffsetSplit = split;
           
           MaxJournalSize = settings.MaxJournalingFileSize;
           BlockSize = settings.BlockSize;
           // Journal name is fileid, underscore, split index and ".journal" inside the journaling
           // folder.
           FileName = Path.Combine(settings.JournalingFolder, fileid + "_" + split + ".journal");
        

        }

     

        public void Write(byte[] data, int pos, long lenght, long offset)
        {
        
            lock (_syncObj)
            {
                InitMap();
                if (RWStream == null || !RWStream.CanWrite)
                {
                    RWStream = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                   
                }

                // Worked example: MaxJournalSize 1,048,576 and BlockSize 4096 give FileMapSize
                // 256. Offset 1,056,768 in slice 1 becomes local 8192, map byte 2, and file
                // position 8448.
                long localoffset = (offset - (OffsetSplit * MaxJournalSize));
                FileMap[localoffset / BlockSize] = (byte) 1;
                RWStream.Position = localoffset+FileMapSize;
                RWStream.Write(data, pos, (int) lenght);
                // Marks that unflushed data exists so the next Read flushes the stream before
                // reading.
                _isDirty = true;
                LastAccess = DateTime.Now;
            }
            
        }

        public byte[] Read(long offset)
        {
            // No journal file means nothing was ever written for this slice.
            if(!Files.Exists(FileName))
                return null;

            lock (_syncObj)
            {
                if (RWStream == null || !RWStream.CanRead)
                {
                    RWStream = new FileStream(FileName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);

                }
                long localoffset = (offset - (OffsetSplit * MaxJournalSize));
                InitMap();
                // A zero map byte means the block was never written, so null is returned rather
                // than reading unwritten bytes.
                if (FileMap[localoffset/BlockSize] == 0)
                {
                   
                    return null;
                }
                LastAccess = DateTime.Now;
                if (_isDirty)
                {
                    RWStream.Flush();
                    _isDirty = false;
                }
                RWStream.Position = localoffset+FileMapSize;
                var b = new byte[BlockSize];
                // Always returns a full BlockSize buffer.
                RWStream.Read(b,0,b.Length);

              
                return b;
            }
            
        }



        private void InitMap()
        {
            if (FileMap != null)
                return;
            // One map byte per block in the slice; the same value is the byte offset where block
            // data starts in the file.
            FileMapSize = MaxJournalSize/BlockSize;
            FileMap = new byte[FileMapSize];
            if(!Files.Exists(FileName))
                return;
            lock (_syncObj)
            {
                RWStream = new FileStream(FileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);

                // Loads the persisted map from the start of an existing journal; a new file keeps
                // an all-zero map.
                RWStream.Read(FileMap,0,FileMap.Length);
            }
        }


        /// <summary>
        /// Saves the in-memory map to the file start before closing, so written blocks stay marked
        /// for the next instance.
        /// </summary>
        public void Dispose()
        {
          
            if (RWStream != null)
            {
                RWStream.Position = 0;
                RWStream.Write(FileMap,0,FileMap.Length);
                RWStream.Dispose();
                RWStream = null;
            }
        }

        /// <summary>
        /// Like Dispose, it writes the map to the file start but keeps the stream open.
        /// </summary>
        internal void Flush()
        {
            lock (_syncObj)
            {
                if (RWStream != null)
                {
                    RWStream.Position = 0;
                    RWStream.Write(FileMap, 0, FileMap.Length);
                    RWStream.Flush();
                }
            }
        }

        /// <summary>
        /// True when the offset falls in a different slice than this stream's; for example, offset
        /// 2,100,000 with MaxJournalSize 1,048,576 is in slice 2.
        /// </summary>
        internal bool IsOverflown(long offset)
        {
            return OffsetSplit != offset / MaxJournalSize;
        }
    }
}
