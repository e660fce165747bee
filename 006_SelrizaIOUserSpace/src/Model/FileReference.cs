/*
 * Maps a block of a file, given by file id and byte offset, to a CRC plus a stored length,
 * position and node id. Only CRC, StoreLen, NodePos and NodeId go into the 19-byte record: CRC at
 * byte 0, StoreLen at 8, NodePos at 10 (REC2) and NodeId at 18. FileId and Offset are passed in by
 * the caller when a record is read back.
 */
using System;
using System.Linq;
using System.Text;

using Selriza.Portable.Extensions;
using Selriza.IO.UserSpace.Ext;

namespace Selriza.IO.UserSpace.Model
{
    public class FileReference
    {
        public const int SIZE = 19;
        public const int REC1 = 8;
        public const int REC2 = 10;
        public long FileId;    //8 bytes
        public long Offset;    //8 bytes

        public ulong CRC;      //8 bytes     
        public short StoreLen; //2 bytes
        public long NodePos;   //8 bytes
        public byte NodeId;    //1 byte

        public byte[] GetData()
        {
            byte[] data = new byte[SIZE];
            int p = 0;
            p= data.Append(NumberToBytes.GetBytes(CRC), p);
            p = data.Append(NumberToBytes.GetBytes(StoreLen), p);
            p = data.Append(NumberToBytes.GetBytes(NodePos), p);
            p = data.Append(NodeId, p);
            return data;
        }

        public FileReference Fill(long fileid, long offset, byte[] data, int startoffset)
        {
            // The record's last byte is NodeId; when it is zero, the object is left unchanged and
            // null is returned.
            if (data[startoffset + SIZE - 1] == 0)
                return null;

            FileId = fileid;
            Offset = offset;

            CRC = BitConverter.ToUInt64(data, startoffset);
            StoreLen = BitConverter.ToInt16(data, 8 + startoffset);
            NodePos = BitConverter.ToInt64(data, REC2 + startoffset);
            NodeId = data[SIZE + startoffset - 1];
            return this;
        }

        public FileReference Fill(long fileid, long offset, byte[] data)
        {
            // Same layout as above, with the record starting at index 0; 18 is SIZE - 1.
            if (data[18] == 0)
                return null;

            
            FileId = fileid;
            Offset = offset;
            CRC = BitConverter.ToUInt64(data, 0);
            StoreLen = BitConverter.ToInt16(data, 8);
            NodePos = BitConverter.ToInt64(data, REC2);
            NodeId = data[18];
            return this;
           
        }
    }
}
