/*
 * Describes a slice of a named file: its offset, length, raw bytes and encoding name, together
 * with power-of-two size constants.
 */
using System.Text;

namespace CaldeTia.DataModel
{
    public class FileChunck
    {
        /// <summary>
        /// Each constant is an exact power of two, for example 1048576 = 2^20 and 67108864 = 2^26.
        /// </summary>
        public const int COUNT_1MB = 1048576;
        public const int COUNT_4MB = 4194304;
        public const int COUNT_16MB = 16777216;
        public const int COUNT_32MB = 33554432;
        public const int COUNT_64MB = 67108864;

        public string Encoding { get; set; }
        public string FileName { get; set; }
        public long Start { get; set; }
        public int Count { get; set; }

        /// <summary>
        /// End is the first offset past the slice. Start 4194304 with Count 1048576 gives End
        /// 5242880.
        /// </summary>
        public long End { get { return this.Start + Count; } }
       
        public byte[] Content { get; set; }

        public long Size { set; get; }
    }
}
