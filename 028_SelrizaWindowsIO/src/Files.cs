using System;
using System.IO;
using System.IO.Hashing;

namespace Selriza.Windows.IO
{
    public static class Files
    {
        public delegate void CRCProgressDelegate(long size, long position);

        public static void Delete(string file)
        {
            if (File.Exists(file))
                File.Delete(file);
        }

        /// <summary>
        /// Creates the file empty when missing, else updates its write time.
        /// </summary>
        public static void Touch(string file)
        {
            if (File.Exists(file))
                File.SetLastWriteTime(file, DateTime.Now);
            else
                File.WriteAllBytes(file, new byte[0]);
        }

        public static bool Exists(string file)
        {
            return File.Exists(file);
        }

        /// <summary>
        /// Reads up to length bytes at position; shorter near the end of the file.
        /// </summary>
        public static byte[] GetBytes(string file, long position, int length)
        {
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = position;
                var buffer = new byte[Math.Max(0, Math.Min(length, stream.Length - position))];
                int read = 0;
                while (read < buffer.Length)
                {
                    int r = stream.Read(buffer, read, buffer.Length - read);
                    if (r <= 0) break;
                    read += r;
                }
                return buffer;
            }
        }

        /// <summary>
        /// Cuts the file to size when it is longer.
        /// </summary>
        public static void ShrinkFile(string file, long size)
        {
            if (!File.Exists(file))
                return;
            using (var stream = new FileStream(file, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
                if (stream.Length > size)
                    stream.SetLength(size);
        }

        /// <summary>
        /// CRC64 (ECMA-182) of each block of the first size bytes of the stream, 8 bytes (little endian)
        /// per block in block order. Threads is the number of blocks hashed side by side.
        /// </summary>
        public static byte[] GetFileCRCBlocksData(Stream stream, long size, int blocksize, int threads, CRCProgressDelegate progress)
        {
            long blocks = (size + blocksize - 1) / blocksize;
            var result = new byte[blocks * 8];
            threads = Math.Max(1, threads);
            var buffers = new byte[threads][];
            var lengths = new int[threads];
            stream.Position = 0;
            for (long block = 0; block < blocks; block += threads)
            {
                int count = (int)Math.Min(threads, blocks - block);
                for (int i = 0; i < count; i++)
                {
                    if (buffers[i] == null) buffers[i] = new byte[blocksize];
                    long left = size - (block + i) * blocksize;
                    int want = (int)Math.Min(blocksize, left), read = 0, r;
                    while (read < want && (r = stream.Read(buffers[i], read, want - read)) > 0)
                        read += r;
                    lengths[i] = read;
                }
                System.Threading.Tasks.Parallel.For(0, count, i =>
                {
                    ulong crc = Crc64.HashToUInt64(new ReadOnlySpan<byte>(buffers[i], 0, lengths[i]));
                    Buffer.BlockCopy(BitConverter.GetBytes(crc), 0, result, (int)((block + i) * 8), 8);
                });
                if (progress != null)
                    progress(size, Math.Min(size, (block + count) * blocksize));
            }
            return result;
        }
    }
}
