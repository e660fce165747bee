/*
 * Byte-size constants in binary units, declared long so that values past int.MaxValue still fit,
 * such as GBSize2 at 2 × 1073741824.
 */
namespace Selriza.IO.UserSpace.Model
{
    public class Constants
    {
        public const long KBSize = 1024;
        public const long MBSize = 1048576;

        public const long GBSize = 1073741824;
        public const long GBSize2 = 2147483648;
        public const long GBSize4 = 4294967296;
        public const long GBSize10 = 10737418240;

        public const long MBSize64 = 67108864;
        public const long MBSize128 = 134217728;
        public const long MBSize256 = 268435456;
        public const long MBSize512 = 536870912;

        /// <summary>
        /// Each KB constant is its number times 1024, e.g. KBSize16 = 16 × 1024 = 16384, the
        /// default block size in the engine settings.
        /// </summary>
        public const long KBSize128 = 131072;
        public const long KBSize64 = 65536;
        public const long KBSize32 = 32768;
        public const long KBSize16 = 16384;
    }
}
