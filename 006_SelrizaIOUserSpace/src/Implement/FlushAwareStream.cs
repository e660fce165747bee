/*
 * A FileStream that remembers whether anything was written since its last flush, so that Flush on
 * a clean stream skips the base flush. It also caches Position to avoid querying the base stream.
 * Int64.MinValue in _cachedPosition means the cache is unknown. Writes advance a known cache,
 * while reads and seeks clear it so the next get loads it from the base stream.
 */
using System;
using System.Collections.Concurrent;
using System.IO;

namespace Selriza.IO.UserSpace.Implement
{
    public class FlushAwareStream : FileStream
    {
        /// <summary>
        /// Set by every write and cleared only by a flush that reached the base stream. It is
        /// public, so callers can read or set it.
        /// </summary>
        public bool IsDirty = false;

        public FlushAwareStream(string path, FileMode mode, FileAccess access, FileShare share, Int32 buffersize, FileOptions options)
            : base(path, mode, access, share, buffersize, options)
        {
        }

        public FlushAwareStream(string path, FileMode mode, FileAccess access, FileShare share) : base(path, mode, access, share)
        {

        }

        private Int64 _cachedPosition = Int64.MinValue;
        public override void WriteByte(byte value)
        {
            IsDirty = true;
            base.WriteByte(value);
            // WriteByte sets IsDirty, so a flush after only single byte writes is not skipped.
            if(_cachedPosition != Int64.MinValue)
                _cachedPosition++;
        }

        public override void Write(byte[] array, int offset, int count)
        {
            IsDirty = true;
            base.Write(array, offset, count);
            if(_cachedPosition != Int64.MinValue)
                _cachedPosition += count;
        }

        public override long Position 
        {
            get
            {
                if(_cachedPosition == Int64.MinValue)
                    _cachedPosition =  base.Position;

                return _cachedPosition;
            }

            set
            {
                // Setting Position moves the base stream and makes the cache exact at once.
                base.Position = value;
                _cachedPosition = value;
            }

        }

        public override int Read(byte[] array, int offset, int count)
        {
            // Reads and seeks move the base position; the cache is loaded again on next use.
            _cachedPosition = Int64.MinValue;
            return base.Read(array, offset, count);
        }

        public override int ReadByte()
        {
            _cachedPosition = Int64.MinValue;
            return base.ReadByte();
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            _cachedPosition = Int64.MinValue;
            return base.Seek(offset, origin);
        }

        public override void Flush()
        {
            // Resync with the base stream, whose position also moves on reads and seeks.
            _cachedPosition = base.Position;
            if(IsDirty == false)
                return;

            base.Flush();

            IsDirty = false;
        }
    }
}
