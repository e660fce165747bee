/*
 * Rounds a value down or up to a multiple of blocksize. blocksize must be a power of two and
 * powerfactor its log2.
 */
namespace Selriza.IO.UserSpace.Helpers
{
    public class Maths
    {
        public static long LesserRemainder(long value, long blocksize, int powerfactor)
        {
            if ((value & (blocksize - 1)) == 0) return value;

            long val = value >> powerfactor;

            return val * blocksize;
        }

        public static long GreaterRemainder(long value, long blocksize, int powerfactor)
        {
            if ((value & (blocksize - 1)) == 0) return value;

            long val = value >> powerfactor;
            long remainder = value & (blocksize - 1);

            // Example: 5000 with blocksize 4096 and powerfactor 12 shifts to 1, and remainder 904
            // becomes 1, giving 8192; LesserRemainder gives 4096.
            if (remainder > 0) remainder = 1;

            return (val + remainder) * blocksize;
        }
    }
}
