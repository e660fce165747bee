// Stand-in for lz4net's LZ4.LZ4Codec (Wrap/Unwrap), handing on to K4os.Compression.LZ4.
// Wrapped block: original length (int), stored length (int), then the LZ4 block, or the plain bytes
// when compressing does not make them shorter (stored length == original length).
using System;
using K4 = K4os.Compression.LZ4.LZ4Codec;

namespace LZ4
{
    public static class LZ4Codec
    {
        const int HeaderLength = 8;

        public static byte[] Wrap(byte[] inputBuffer, int inputOffset = 0, int inputLength = int.MaxValue)
        {
            inputLength = Math.Min(inputLength, inputBuffer.Length - inputOffset);
            var output = new byte[HeaderLength + K4.MaximumOutputSize(inputLength)];
            int length = K4.Encode(inputBuffer, inputOffset, inputLength, output, HeaderLength, output.Length - HeaderLength);
            if (length <= 0 || length >= inputLength)
            {
                length = inputLength;
                Buffer.BlockCopy(inputBuffer, inputOffset, output, HeaderLength, inputLength);
            }
            Array.Copy(BitConverter.GetBytes(inputLength), 0, output, 0, 4);
            Array.Copy(BitConverter.GetBytes(length), 0, output, 4, 4);
            Array.Resize(ref output, HeaderLength + length);
            return output;
        }

        public static byte[] Unwrap(byte[] inputBuffer, int inputOffset = 0)
        {
            int outputLength = BitConverter.ToInt32(inputBuffer, inputOffset);
            int length = BitConverter.ToInt32(inputBuffer, inputOffset + 4);
            var output = new byte[outputLength];
            if (length == outputLength)
                Buffer.BlockCopy(inputBuffer, inputOffset + HeaderLength, output, 0, outputLength);
            else if (K4.Decode(inputBuffer, inputOffset + HeaderLength, length, output, 0, outputLength) != outputLength)
                throw new ArgumentException("LZ4 block is corrupted");
            return output;
        }
    }
}
