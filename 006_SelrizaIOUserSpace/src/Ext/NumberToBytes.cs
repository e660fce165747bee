using System;

namespace Selriza.IO.UserSpace.Ext
{
    /// <summary>
    /// Little-endian bytes of a number, the layout BitConverter reads back in the record Fill
    /// methods.
    /// </summary>
    public static class NumberToBytes
    {
        public static byte[] GetBytes(ulong value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(long value)
        {
            return BitConverter.GetBytes(value);
        }

        public static byte[] GetBytes(short value)
        {
            return BitConverter.GetBytes(value);
        }
    }
}
