/*
 * Copies files block by block with progress callbacks. ProgressiveCopy opens the source for shared
 * reading and the target for writing, streams them through one buffer and reports the running
 * total after each write; errors are stored in Failed and LastError rather than thrown.
 * AsyncFileCopy sets the buffer size and passes a tag before running the same loop.
 */
using System;
using System.IO;

namespace Selriza.Windows.IO
{
    public static class XCopy
    {
        public delegate void AsyncFileCopyProgressHandler(object tag, string source, string target, long bytedone, long bytetotal, DateTime started);

        /// <summary>
        /// Copies a file in blocks of the given size, raising AsyncFileCopyProgress after each block.
        /// A failure sets Failed and LastError instead of throwing.
        /// </summary>
        public class ProgressiveCopy
        {
            protected int BufferSize;

            public event AsyncFileCopyProgressHandler AsyncFileCopyProgress;

            public bool Failed { get; protected set; }

            public string LastError { get; protected set; }

            public ProgressiveCopy(int buffersize)
            {
                BufferSize = buffersize;
            }

            public void Copy(string source, string target, bool overwrite)
            {
                Copy(source, target, overwrite, null);
            }

            protected void Copy(string source, string target, bool overwrite, object tag)
            {
                // Both are reset first, so a result never carries the previous call's failure.
                Failed = false;
                LastError = null;
                try
                {
                    var started = DateTime.Now;
                    // When overwrite is false, CreateNew makes an existing target fail, and that
                    // is reported through Failed.
                    using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    using (var output = new FileStream(target, overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.Write))
                    {
                        var buffer = new byte[BufferSize];
                        long done = 0;
                        int read;
                        while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            output.Write(buffer, 0, read);
                            done += read;
                            // Raised synchronously on the copying thread, with the source length
                            // as the total. An empty source creates an empty target and raises
                            // nothing.
                            AsyncFileCopyProgress?.Invoke(tag, source, target, done, input.Length, started);
                        }
                    }
                }
                catch (Exception e)
                {
                    Failed = true;
                    // Only the message is kept; the exception type and stack trace are dropped.
                    LastError = e.Message;
                }
            }
        }

        /// <summary>
        /// The overlapped copy: on this OS a block copy like ProgressiveCopy, buffers count unused.
        /// </summary>
        public class AsyncFileCopy : ProgressiveCopy
        {
            /// <summary>
            /// The default buffer is 8 MiB (8388608 bytes).
            /// </summary>
            public AsyncFileCopy() : base(8388608)
            {
            }

            public void Copy(string source, string target, bool overwrite, object tag, int buffersize, int buffers)
            {
                // The new size stays in effect for later Copy calls on this instance.
                BufferSize = buffersize;
                Copy(source, target, overwrite, tag);
            }
        }
    }
}
