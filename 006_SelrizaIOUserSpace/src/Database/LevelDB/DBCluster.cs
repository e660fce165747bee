/*
 * Stores byte records keyed by a 64-bit checksum across an array of LevelDB databases. GetDB picks
 * a slot from the checksum, and GetDBAtIndex opens that slot's database under the lock on first
 * use. Get, Put and Delete all key the record by the checksum's eight BitConverter bytes, so every
 * call for one checksum reaches the same database. Dispose closes each opened database and empties
 * its slot.
 */
using System;
using System.IO;

namespace Selriza.IO.UserSpace.Database.LevelDB
{
    /// <summary>
    /// Chunk records spread over several LevelDB databases by checksum: a key belongs to database
    /// crc / split, each in its own numbered folder under the cluster folder. Databases open on
    /// first use.
    /// </summary>
    public class DBCluster : IDisposable
    {
        private readonly string _folder;
        private readonly ulong _split;
        private readonly global::LevelDB.DB[] _dbs;
        private readonly object _syncObj = new object();

        public DBCluster(string folder, ulong split, int count)
        {
            _folder = folder;
            _split = split;
            // Holds at least 256 slots; GetDB clamps any larger quotient to the last one.
            _dbs = new global::LevelDB.DB[Math.Max(count, byte.MaxValue + 1)];
            Selriza.Windows.IO.Folders.EnsureFolder(folder);
        }

        public global::LevelDB.DB GetDBAtIndex(int index)
        {
            lock (_syncObj)
            {
                if (_dbs[index] == null)
                    _dbs[index] = new global::LevelDB.DB(Path.Combine(_folder, index.ToString("000")), new global::LevelDB.Options()
                    {
                        CreateIfMissing = true,
                        BloomFilter = new global::LevelDB.BloomFilterPolicy(10)
                    });
                return _dbs[index];
            }
        }

        private global::LevelDB.DB GetDB(ulong crc)
        {
            // Split must be nonzero or the division throws; e.g. split 1000 and crc 2500 give slot
            // 2 and folder "002", and a crc beyond the last slot's range lands in the last slot.
            return GetDBAtIndex((int)Math.Min(crc / _split, (ulong)_dbs.Length - 1));
        }

        public byte[] Get(ulong crc)
        {
            return GetDB(crc).Get(BitConverter.GetBytes(crc));
        }

        public void Put(ulong crc, byte[] data)
        {
            GetDB(crc).Put(BitConverter.GetBytes(crc), data);
        }

        public void Delete(ulong crc)
        {
            GetDB(crc).Delete(BitConverter.GetBytes(crc));
        }

        public void Dispose()
        {
            for (int i = 0; i < _dbs.Length; i++)
                if (_dbs[i] != null)
                {
                    _dbs[i].Dispose();
                    _dbs[i] = null;
                }
        }
    }
}
