/*
 * Packs bytes into an int bit queue, lowest bits first, and writes each 13- or 14-bit group as two
 * Table characters, low digit first. Decode reverses this and works out from each value whether 13
 * or 14 bits were taken.
 */
using System.Collections.Generic;
using System.Text;

namespace CaldeTia.DataStore.Data
{
    /// <summary>
    /// basE91 text encoding of binary data (91 printable ASCII characters, about 23% overhead).
    /// </summary>
    public class Base91Encoder
    {
        private const string Table = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789!#$%&()*+,./:;<=>?@[]^_`{|}~\"";

        public string Encode(byte[] data)
        {
            var result = new StringBuilder(data.Length * 123 / 100 + 2);
            int queue = 0, bits = 0;
            foreach (var b in data)
            {
                queue |= b << bits;
                bits += 8;
                if (bits > 13)
                {
                    int value = queue & 8191;
                    // Only 13-bit values of 88 or less take a 14th bit, which keeps every value
                    // below 91 * 91. E.g. 100 takes 13 bits and is written as Table[9] then
                    // Table[1].
                    if (value > 88)
                    {
                        queue >>= 13;
                        bits -= 13;
                    }
                    else
                    {
                        value = queue & 16383;
                        queue >>= 14;
                        bits -= 14;
                    }
                    result.Append(Table[value % 91]).Append(Table[value / 91]);
                }
            }
            // Leftover bits go out as one character, plus a second one when they are more than one
            // character can hold.
            if (bits > 0)
            {
                result.Append(Table[queue % 91]);
                if (bits > 7 || queue > 90)
                    result.Append(Table[queue / 91]);
            }
            return result.ToString();
        }

        public byte[] Decode(string text)
        {
            var result = new List<byte>(text.Length * 7 / 8);
            int queue = 0, bits = 0, value = -1;
            foreach (var c in text)
            {
                // Characters outside the table, such as line breaks, are skipped.
                int d = Table.IndexOf(c);
                if (d < 0)
                    continue;
                if (value < 0)
                {
                    value = d;
                    continue;
                }
                value += d * 91;
                queue |= value << bits;
                // Uses the same test as the encoder, so the decoder knows whether the pair held 13
                // or 14 bits.
                bits += (value & 8191) > 88 ? 13 : 14;
                do
                {
                    result.Add((byte)queue);
                    queue >>= 8;
                    bits -= 8;
                } while (bits > 7);
                value = -1;
            }
            // A lone final character holds the encoder's tail bits and completes the last byte.
            if (value >= 0)
                result.Add((byte)(queue | value << bits));
            return result.ToArray();
        }
    }
}
