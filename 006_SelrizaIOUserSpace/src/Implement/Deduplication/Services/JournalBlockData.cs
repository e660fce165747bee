using System.IO;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace.Implement.Deduplication.Services
{
    /// <summary>
    /// Contain logical block of data inside a segment. The segment
    /// of data is stored into journal
    /// </summary>
    public class JournalBlockData
    {
        /// <summary>
        /// File handle 
        /// </summary>
        public long fileid;
        /// <summary>
        /// Logical file offset
        /// 	 0 -> 65536
        /// 65536 -> 131072
        /// </summary>
        public long fileoffset;
        /// <summary>
        /// Physical offset into into the journal segment buffer
        /// 0 - 65535
        /// 65536 -> 131071
        /// </summary>
        public int bufferpos;
        /// <summary>
        /// Uncompressed data
        /// </summary>
        public byte[] data;
        /// <summary>
        /// After processing, it contains all possible compression types 
        /// </summary>
        public byte[] compressed;
        /// <summary>
        /// Unique chunk object
        /// </summary>
        public UniqueDataChunk Chunk;
        /// <summary>
        /// crc64(ecma) calculated of the fata
        /// </summary>
        public ulong CRC;
        /// <summary>
        /// File reference refering to the crc
        /// </summary>
        public FileReference Reference;
        /// <summary>
        /// Previous block refrenced of this file. This allows us to increase or decrease referenced count properly
        /// </summary>
        public UniqueDataChunk PreviousChunk;
    }
}
