/*
 * Wraps native LevelDB objects behind the IDisposable pattern. LevelDBHandle tracks the native
 * pointer and a disposed flag, and subclasses set Handle in their constructors and release it in
 * FreeUnManagedObjects. BloomFilterPolicy and Cache are the two concrete wrappers shown.
 */
using System;
using System.Diagnostics.Contracts;
using Microsoft.Win32.SafeHandles;

namespace LevelDB
{
    #region Handles

    /// <summary>
    /// Off-Heap storage
    /// </summary>
    public abstract class LevelDBHandle : IDisposable
    {
        #region Constructors, Destructors
        protected LevelDBHandle()
        {
        }
        #endregion
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #region Handles
        public IntPtr Handle { get; protected set; }
        #endregion

        #region Destroy routines
        /// <summary>
        /// Destroy managed resources
        /// </summary>
        protected virtual void FreeManagedObjects()
        {
        }

        /// <summary>
        /// Deallocates unmanaged resources.
        /// </summary>
        protected virtual void FreeUnManagedObjects()
        {
        }

        private bool Disposed;
        /// <summary>
        /// The flag makes repeated calls do nothing. Native release runs only for a non-zero
        /// Handle, which is then zeroed.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!Disposed)
            {
                if (disposing)
                    FreeManagedObjects();

                if (Handle != IntPtr.Zero)
                {
                    FreeUnManagedObjects();
                    Handle = IntPtr.Zero;
                }

                Disposed = true;
            }
        }

        /// <summary>
        /// Passes false so that only native resources are released during finalization.
        /// </summary>
        ~LevelDBHandle()
        {
            Dispose(false);
        }

        #endregion
    }

    public class BloomFilterPolicy : LevelDBHandle
    {
        public BloomFilterPolicy(int bits_per_key)
        {
            // Allocates a native bloom filter with the given number of bits per key.
            Handle = LevelDBInterop.leveldb_filterpolicy_create_bloom(bits_per_key);
        }

        protected override void FreeUnManagedObjects()
        {
            LevelDBInterop.leveldb_filterpolicy_destroy(Handle);
        }
    }

    #endregion

    #region Cache

    public class Cache : LevelDBHandle
    {
        public Cache(int capacity)
        {
            // The capacity is passed to the native LRU cache as a pointer-sized value.
            Handle = LevelDBInterop.leveldb_cache_create_lru((IntPtr)capacity);
        }

        protected override void FreeUnManagedObjects()
        {
            LevelDBInterop.leveldb_cache_destroy(Handle);
        }
    }
    #endregion

}
