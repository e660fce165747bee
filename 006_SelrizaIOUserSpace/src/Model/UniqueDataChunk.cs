/*
 * Describes one stored chunk of unique data, keyed by its 64-bit CRC. The key is the CRC alone
 * (GetKey), and the value is the 12-byte record from GetData: StoreLen at 0, NodePos at 2, NodeId
 * at 10, HitCount at 11. Fill reverses this, either from raw key and value bytes or from a CRC
 * already known. HitCount is a one-byte counter, so it holds 0 to 255.
 */
using System;
using System.Linq;
using System.Text;

using Selriza.Portable.Extensions;
using Selriza.IO.UserSpace.Ext;

namespace Selriza.IO.UserSpace.Model
{
    public class UniqueDataChunk
    {
        /// <summary>
        /// Value length only, 2 + 8 + 1 + 1 bytes, since the CRC lives in the key rather than in
        /// the value.
        /// </summary>
        public int SIZE = 12;
        
        public ulong CRC;            //8 bytes 
        public short StoreLen;       //2  bytes
        public long NodePos;         //8 bytes               //position on local file stream 
        public byte NodeId;          //1 byte                //storage node id
        public byte HitCount;        //1 byte

        public byte[] GetKey()
        {
            return NumberToBytes.GetBytes(CRC);
        }

        public static byte[] GetKey(ulong crc)
        {
            return NumberToBytes.GetBytes(crc);
        }

        public byte[] GetData()
        {
            byte[] data = new byte[SIZE];
            int p = 0;
            p=data.Append(NumberToBytes.GetBytes(StoreLen), p);
            p= data.Append(NumberToBytes.GetBytes(NodePos), p);
            p=data.Append(NodeId, p);
            p=data.Append(HitCount, p);
            return data;
        }

        public void Fill(byte[] key, byte[] value)
        {
            CRC = BitConverter.ToUInt64(key, 0);
            Fill(CRC, value);
        }

        /// <summary>
        /// value must hold at least 12 bytes, or BitConverter or the index at 11 throws; returns
        /// this so a new chunk can be filled inline.
        /// </summary>
        public UniqueDataChunk Fill(ulong crc, byte[] value)
        {
            this.CRC = crc;
            StoreLen = BitConverter.ToInt16(value, 0);
            NodePos = BitConverter.ToInt64(value, 2);
            NodeId = value[10];
            HitCount = value[11];
            return this;
        }

        /// <summary>
        /// Assembles four bytes little-endian from pos: {0x01, 0x02, 0, 0} gives 513, and a last
        /// byte of 0x80 or more yields a negative int.
        /// </summary>
        public int GetInt(byte[] b, int pos)
        {
            return b[pos] | b[pos + 1] << 8 | b[pos + 2] << 16 | b[pos + 3] << 24;
        }

        public long GetLong(byte[] b, int pos)
        {
            return b[pos] | (long)b[pos + 1] << 8 | (long)b[pos + 2] << 16 | (long)b[pos + 3] << 24 | (long)b[pos + 4] << 32 | (long)b[pos + 5] << 40 | (long)b[pos + 6] << 48 | (long)b[pos + 7] << 56;
        }

        internal void IncreaseHitCount()
        {
            // HitCount is a byte, so this test is never true; the count stays at 255 instead of wrapping.
            if (HitCount < 0)
            {
                HitCount = 1;
                return;
            }
            if (HitCount == byte.MaxValue)
                return;
            HitCount += 1;
        }
        internal void DecreaseHitCount()
        {
            HitCount = (byte)(HitCount - 1);
        }
    }
}
