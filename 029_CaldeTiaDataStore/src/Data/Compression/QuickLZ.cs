using System;
using System.IO;
using System.IO.Compression;

namespace CaldeTia.DataStore.Data.Compression
{
    /// <summary>
    /// Block compression under the names the callers use; the codec is Deflate (System.IO.Compression),
    /// the block starts with the uncompressed length (4 bytes). The level is not used.
    /// </summary>
    public static class QuickLZ
    {
        public static byte[] compress(byte[] source, int level)
        {
            using (var output = new MemoryStream())
            {
                output.Write(BitConverter.GetBytes(source.Length), 0, 4);
                using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
                    deflate.Write(source, 0, source.Length);
                return output.ToArray();
            }
        }

        public static byte[] decompress(byte[] source)
        {
            var result = new byte[BitConverter.ToInt32(source, 0)];
            using (var deflate = new DeflateStream(new MemoryStream(source, 4, source.Length - 4), CompressionMode.Decompress))
            {
                int read, offset = 0;
                while (offset < result.Length && (read = deflate.Read(result, offset, result.Length - offset)) > 0)
                    offset += read;
            }
            return result;
        }
    }
}
