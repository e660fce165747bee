using System;

namespace Selriza.Portable.Extensions
{
    public static class ByteArrays
    {
        /// <summary>
        /// Copies source into target at position and returns the position after it.
        /// </summary>
        public static int Append(this byte[] target, byte[] source, int position)
        {
            Buffer.BlockCopy(source, 0, target, position, source.Length);
            return position + source.Length;
        }

        public static int Append(this byte[] target, byte value, int position)
        {
            target[position] = value;
            return position + 1;
        }
    }
}
