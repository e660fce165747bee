using System.Collections.Generic;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// A list of diffgram byte fragments of arrays and the start cluster to make cloud diff backups possible
    /// </summary>
    public class CloudDiffData
    {
        /// <summary>
        /// The list of all diffgrams of disks
        /// </summary>
        public List<byte[]> Diffs { get; set; }
        /// <summary>
        /// Endpoint real diffs count
        /// </summary>
        public long RealDiffsCount { get; set; }
        /// <summary>
        /// The start diffgram index (only used when multiple disks are used and the endpoint returns the
        /// requested fragment that is not the first one
        /// </summary>
        public long StartDiffsIndex { get; set; }
        /// <summary>
        /// This operation parent changeid
        /// </summary>
        public string DiskChangeID { get; set; }
    }
}
