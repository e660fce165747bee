/*
 * Declares the native LevelDB C functions the managed wrappers call, all with the C calling
 * convention, plus two helpers. Lengths and sizes travel as IntPtr so they match size_t in both
 * 32- and 64-bit processes, and byte arrays are pinned for the length of each call. The library
 * reports failure by setting an error pointer; Check frees it and turns it into a
 * LevelDBException. Copy moves native result bytes into managed arrays.
 */
using System;
using System.Runtime.InteropServices;

namespace LevelDB
{
    /// <summary>
    /// Entry points of the native LevelDB C API (leveldb/c.h); "leveldb" resolves to libleveldb.so
    /// on Linux and leveldb.dll on Windows. Error pointers are native strings freed with
    /// leveldb_free.
    /// </summary>
    public static class LevelDBInterop
    {
        const string DLL = "leveldb";

        /// <summary>
        /// The folder name is marshalled as an ANSI C string; on failure a null handle comes back
        /// and error is set.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_open(IntPtr options, string name, out IntPtr error);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_close(IntPtr db);
        /// <summary>
        /// Key and value lengths are explicit, so the bytes may hold zeros and need no terminator.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_put(IntPtr db, IntPtr options, byte[] key, IntPtr keylen, byte[] val, IntPtr vallen, out IntPtr error);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_delete(IntPtr db, IntPtr options, byte[] key, IntPtr keylen, out IntPtr error);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_write(IntPtr db, IntPtr options, IntPtr batch, out IntPtr error);
        /// <summary>
        /// Returns a native buffer the caller must release with leveldb_free, or a null pointer
        /// when the key is absent.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_get(IntPtr db, IntPtr options, byte[] key, IntPtr keylen, out IntPtr vallen, out IntPtr error);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_free(IntPtr ptr);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_create_iterator(IntPtr db, IntPtr options);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_iter_destroy(IntPtr iter);
        /// <summary>
        /// Nonzero when the iterator sits on a record.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern byte leveldb_iter_valid(IntPtr iter);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_iter_seek_to_first(IntPtr iter);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_iter_next(IntPtr iter);
        /// <summary>
        /// Key and value pointers point into the iterator's own storage and stay valid only until
        /// it moves or is destroyed.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_iter_key(IntPtr iter, out IntPtr klen);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_iter_value(IntPtr iter, out IntPtr vlen);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_writebatch_create();
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_writebatch_destroy(IntPtr batch);
        /// <summary>
        /// Copies the key and value into the batch, so the arrays can be reused after the call.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_writebatch_put(IntPtr batch, byte[] key, IntPtr klen, byte[] val, IntPtr vlen);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_options_create();
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_options_destroy(IntPtr options);
        /// <summary>
        /// Booleans cross as a byte, 0 or 1.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_options_set_create_if_missing(IntPtr options, byte value);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_options_set_block_size(IntPtr options, IntPtr size);
        /// <summary>
        /// The options store only the policy pointer, so the policy must outlive both the options
        /// and any database opened with them.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_options_set_filter_policy(IntPtr options, IntPtr policy);

        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_readoptions_create();
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_readoptions_destroy(IntPtr options);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_writeoptions_create();
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_writeoptions_destroy(IntPtr options);

        /// <summary>
        /// bits_per_key trades filter size against false-positive rate; DBCluster asks for 10.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_filterpolicy_create_bloom(int bits_per_key);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_filterpolicy_destroy(IntPtr policy);

        /// <summary>
        /// Makes an LRU block cache whose capacity is given in bytes.
        /// </summary>
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr leveldb_cache_create_lru(IntPtr capacity);
        [DllImport(DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern void leveldb_cache_destroy(IntPtr cache);

        /// <summary>
        /// Throws with the native message when error is set, and frees it.
        /// </summary>
        public static void Check(IntPtr error)
        {
            if (error == IntPtr.Zero)
                return;
            // The error is a NUL-terminated native string.
            string message = Marshal.PtrToStringAnsi(error);
            // Freed before throwing, since nothing reads the pointer afterwards.
            leveldb_free(error);
            throw new LevelDBException(message);
        }

        /// <summary>
        /// Copies len native bytes at ptr into a managed array.
        /// </summary>
        public static byte[] Copy(IntPtr ptr, IntPtr len)
        {
            // len is a native size, converted to long to size the array.
            var data = new byte[(long)len];
            // Copies the whole array's length from ptr, so ptr must reference at least len bytes.
            Marshal.Copy(ptr, data, 0, data.Length);
            return data;
        }
    }

    public class LevelDBException : Exception
    {
        public LevelDBException(string message) : base(message)
        {
        }
    }
}
