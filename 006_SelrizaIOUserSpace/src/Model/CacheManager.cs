/*
 * Holds the cache records and entry types. CacheData maps a cached block to where it lives in a
 * journal, turning into a 16-byte key (file id and offset) and a 16-byte value (journal slot,
 * journal id and position), which Fill reads back. CacheRepository and CacheEntry are plain
 * structs; CacheEntry is what the repositories' Next returns.
 */
using System;
using System.Linq;
using System.Text;
using Selriza.IO.UserSpace.Model.Interfaces;
using Selriza.IO.UserSpace.Model;
using Selriza.Portable.Extensions;
using System.Collections.Concurrent;

namespace Selriza.IO.UserSpace.Model
{
    public class CacheData
    {
        public long fileid = -1;
        public long offset = -1;

        public int journalfileid = -1;
        public int journalid = -1;
        public long pos = -1;

        /// <summary>
        /// The key is made from fileid and offset, so one record exists per block of a file.
        /// </summary>
        public byte[] GetKey()
        {
            return GetKey(fileid, offset);
        }
        /// <summary>
        /// Layout matches Fill: bytes 0-3 are journalfileid, 4-7 are journalid and 8-15 are pos.
        /// </summary>
        public byte[] GetData()
        {
            byte[] result = new byte[16];

            byte[] tmp = BitConverter.GetBytes(journalfileid);
            result.Append(tmp,0);
            tmp = BitConverter.GetBytes(journalid);
            result.Append(tmp,4);
            tmp = BitConverter.GetBytes(pos);
            result.Append(tmp, 8);

            return result;
        }
        public void Fill(byte[] key, byte[] value)
        {
            // Key and value must each be at least 16 bytes; BitConverter throws on shorter arrays.
            fileid = BitConverter.ToInt64(key, 0);
            offset = BitConverter.ToInt64(key, 8);
            journalfileid = BitConverter.ToInt32(value, 0);
            journalid = BitConverter.ToInt32(value, 4);
            pos = BitConverter.ToInt64(value, 8);
        }

        internal static byte[] GetKey(long fileid, long offset)
        {
            byte[] result = new byte[16];

            byte[] tmp = BitConverter.GetBytes(fileid);
            result.Append(tmp,0);
            tmp = BitConverter.GetBytes(offset);
            result.Append(tmp,8);

            return result;
        }
    }
    public struct CacheRepository
    {
        public int journalfileid;//Since block id is not unique anymore; need this for assistance
        public long pos;
        public int journalid;
        public long fileid;
        public long id;

        public long offset;

        /// <summary>
        /// Fields other than journalfileid start at minimum-value sentinels.
        /// </summary>
        public CacheRepository(int jfileid)
        {
            journalfileid = jfileid;
            pos = long.MinValue;
            journalid = int.MinValue;
            id = Int32.MinValue;
            offset = Int32.MinValue;
            fileid = Int32.MinValue;
        }
    }
    public struct CacheEntry
    {
        public long FileId;
        public long Offset;
        public byte[] data;

        /// <summary>
        /// Both a null array and a zero-length array count as empty.
        /// </summary>
        public bool IsEmpty
        {
            get { return data == null || data.Length == 0; }
        }
    }

}
