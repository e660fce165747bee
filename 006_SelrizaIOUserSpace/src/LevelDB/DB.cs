/*
 * Wraps native LevelDB objects in managed classes that each keep their pointer in the inherited
 * Handle and release it in FreeUnManagedObjects. Options are filled before a DB is opened with
 * them. The DB then serves Put, Get, Delete, batched writes and iterators. Every native call that
 * can fail reports through an error pointer, which LevelDBInterop.Check turns into an exception.
 * Bytes handed back by the native side are copied into managed arrays before that memory is
 * released or reused.
 */
using System;

namespace LevelDB
{
    /// <summary>
    /// Settings handed to the native open; the bloom filter must outlive the database, so the
    /// options object keeps it.
    /// </summary>
    public class Options : LevelDBHandle
    {
        private BloomFilterPolicy _bloomFilter;

        public Options()
        {
            Handle = LevelDBInterop.leveldb_options_create();
        }

        public bool CreateIfMissing
        {
            set { LevelDBInterop.leveldb_options_set_create_if_missing(Handle, value ? (byte)1 : (byte)0); }
        }

        public int BlockSize
        {
            // Passed as IntPtr to match the native size_t width.
            set { LevelDBInterop.leveldb_options_set_block_size(Handle, (IntPtr)value); }
        }

        public BloomFilterPolicy BloomFilter
        {
            get { return _bloomFilter; }
            set
            {
                _bloomFilter = value;
                // The value must not be null, since its Handle is read here.
                LevelDBInterop.leveldb_options_set_filter_policy(Handle, value.Handle);
            }
        }

        protected override void FreeUnManagedObjects()
        {
            LevelDBInterop.leveldb_options_destroy(Handle);
        }
    }

    /// <summary>
    /// A LevelDB database folder; Get returns null for a missing key.
    /// </summary>
    public class DB : LevelDBHandle
    {
        /// <summary>
        /// Held so the options, and through them the bloom filter, stay referenced for the life of
        /// the database.
        /// </summary>
        private Options _options;
        private IntPtr _readOptions;
        private IntPtr _writeOptions;

        public DB(string name, Options options)
        {
            _options = options;
            IntPtr error;
            Handle = LevelDBInterop.leveldb_open(options.Handle, name, out error);
            // A failed open throws here, before the read and write option handles are created.
            LevelDBInterop.Check(error);
            // One read and one write options handle, both with native defaults, serve every call
            // on this database.
            _readOptions = LevelDBInterop.leveldb_readoptions_create();
            _writeOptions = LevelDBInterop.leveldb_writeoptions_create();
        }

        public void Put(byte[] key, byte[] value)
        {
            IntPtr error;
            LevelDBInterop.leveldb_put(Handle, _writeOptions, key, (IntPtr)key.Length, value, (IntPtr)value.Length, out error);
            LevelDBInterop.Check(error);
        }

        public byte[] Get(byte[] key)
        {
            IntPtr error, length;
            IntPtr value = LevelDBInterop.leveldb_get(Handle, _readOptions, key, (IntPtr)key.Length, out length, out error);
            LevelDBInterop.Check(error);
            // A missing key yields a null pointer with no error, and that becomes null.
            if (value == IntPtr.Zero)
                return null;
            byte[] data = LevelDBInterop.Copy(value, length);
            // The native buffer is freed only after Copy has taken its bytes.
            LevelDBInterop.leveldb_free(value);
            return data;
        }

        public void Delete(byte[] key)
        {
            IntPtr error;
            LevelDBInterop.leveldb_delete(Handle, _writeOptions, key, (IntPtr)key.Length, out error);
            LevelDBInterop.Check(error);
        }

        public void Write(WriteBatch batch)
        {
            IntPtr error;
            // The batch's puts are applied together; the batch stays owned by the caller, who
            // disposes it afterwards.
            LevelDBInterop.leveldb_write(Handle, _writeOptions, batch.Handle, out error);
            LevelDBInterop.Check(error);
        }

        public Iterator CreateIterator()
        {
            // Iterators read through the database handle, so each must be disposed before the
            // database closes.
            return new Iterator(LevelDBInterop.leveldb_create_iterator(Handle, _readOptions));
        }

        protected override void FreeUnManagedObjects()
        {
            // Closes the database first, then the option handles it was using.
            LevelDBInterop.leveldb_close(Handle);
            LevelDBInterop.leveldb_readoptions_destroy(_readOptions);
            LevelDBInterop.leveldb_writeoptions_destroy(_writeOptions);
        }
    }

    /// <summary>
    /// Puts gathered here reach the database together through DB.Write.
    /// </summary>
    public class WriteBatch : LevelDBHandle
    {
        public WriteBatch()
        {
            Handle = LevelDBInterop.leveldb_writebatch_create();
        }

        public void Put(byte[] key, byte[] value)
        {
            LevelDBInterop.leveldb_writebatch_put(Handle, key, (IntPtr)key.Length, value, (IntPtr)value.Length);
        }

        protected override void FreeUnManagedObjects()
        {
            LevelDBInterop.leveldb_writebatch_destroy(Handle);
        }
    }

    /// <summary>
    /// Walks the records in key order.
    /// </summary>
    public class Iterator : LevelDBHandle
    {
        internal Iterator(IntPtr handle)
        {
            Handle = handle;
        }

        public void SeekToFirst()
        {
            // A new iterator points at no record, so seek before calling IsValid, GetKey or
            // GetValue.
            LevelDBInterop.leveldb_iter_seek_to_first(Handle);
        }

        public bool IsValid()
        {
            return LevelDBInterop.leveldb_iter_valid(Handle) != 0;
        }

        public void Next()
        {
            LevelDBInterop.leveldb_iter_next(Handle);
        }

        public byte[] GetKey()
        {
            IntPtr length;
            // The native key pointer belongs to the iterator and changes on its next move, so it
            // is copied at once.
            IntPtr key = LevelDBInterop.leveldb_iter_key(Handle, out length);
            return LevelDBInterop.Copy(key, length);
        }

        public byte[] GetValue()
        {
            IntPtr length;
            IntPtr value = LevelDBInterop.leveldb_iter_value(Handle, out length);
            return LevelDBInterop.Copy(value, length);
        }

        protected override void FreeUnManagedObjects()
        {
            LevelDBInterop.leveldb_iter_destroy(Handle);
        }
    }
}
