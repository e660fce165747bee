/*
 * Value type pairing a block's bytes with its file id, offset and last hit time.
 */
using System;

namespace Selriza.IO.UserSpace.Model
{
    public struct JournalEntry
    {
        public byte[] Content;
        public long FileId;
        public long Offset;
        public DateTime LastHit;
    }
}
