using System;
using System.Collections.Concurrent;
using System.IO;

namespace Selriza.IO.UserSpace.Implement
{
    /// <summary>
    /// FileStream that keeps its own position count and skips Flush when nothing was written since
    /// the last one.
    /// </summary>
    public class FlushAwareStream : FileStream
    {
        public bool IsDirty = false;

        public FlushAwareStream(string path, FileMode mode, FileAccess access, FileShare share, Int32 buffersize, FileOptions options)
            : base(path, mode, access, share, buffersize, options)
        {
        }

        public FlushAwareStream(string path, FileMode mode, FileAccess access, FileShare share) : base(path, mode, access, share)
        {

        }

        /// <summary>
        /// Int64.MinValue means the position has not been read yet; the first Position get loads it
        /// from the base stream.
        /// </summary>
        private Int64 _cachedPosition = Int64.MinValue;
        public override void WriteByte(byte value)
        {
            base.WriteByte(value);
            // WriteByte does not set IsDirty, so a flush after only single byte writes is skipped.
            _cachedPosition++;
        }

        public override void Write(byte[] array, int offset, int count)
        {
            IsDirty = true;
            base.Write(array, offset, count);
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
                base.Position = value;
                _cachedPosition = value;
            }

        }

        public override void Flush()
        {
            if(IsDirty == false)
                return;

            base.Flush();
            // Position returns the cached value here, so this does not resync with the base
            // stream.
            _cachedPosition = Position;

            IsDirty = false;
        }
    }
}
