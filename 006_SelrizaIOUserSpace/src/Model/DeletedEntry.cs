/*
 * Volante-persisted record of a deleted file: its ids, CrcId, size and name.
 */
using Volante;

namespace Selriza.IO.UserSpace.Model
{
    public class DeletedEntry:Persistent
    {
        
        public long Id=-1;
        public long FileId = -1;
        public ulong CrcId;
        public long Size;
        public string Name = string.Empty;

    }
}
