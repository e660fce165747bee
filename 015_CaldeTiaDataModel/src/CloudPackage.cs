using System;
using System.Collections.Generic;

namespace CaldeTia.DataModel
{
    /// <summary>
    /// One block of a cloud transfer. The payload travels either as a string in SData or as raw
    /// bytes in Data, depending on which factory built it.
    /// </summary>
    public class CloudPackage
    {
        public int SourceLen { get; set; }
        public float Index { get; set; }
        public UInt64 Pos { get; set; }
        public byte[] Data { get; set; }
        public bool Pack { get; set; }
        public string SData { get; set; }
        public UInt64 Len { get; set; }
        public bool IsDisk { get; set; }
        public bool IsCRC { get; set; }
        public string File { get; set; }

        /// <summary>
        /// Creates a new PackageData
        /// </summary>
        /// <param name="sdata">compressed base64 data</param>
        /// <param name="pos">the offset on the file</param>
        /// <param name="datalen">Final length of the block (uncompressed)</param>
        /// <param name="compressed">Is the data, pack?</param>
        /// <param name="Index">The progress data</param>
        /// <param name="sourcedatalen">source (compressed) length of the data</param>
        /// <param name="iscrc">determines if a part is a brand new thing, or if it's just a header part</param>
        public static CloudPackage CreatePackage(string sdata, UInt64 pos, UInt64 datalen,
            bool compressed, float Index, int sourcedatalen, bool iscrc, string file)
        {
            // The string form sets Len to the uncompressed length and leaves IsDisk false and Data
            // null.
            return new CloudPackage
            {
                Pos = pos,
                Len = datalen,
                Pack = compressed,
                SData = sdata,
                Index = Index,
                SourceLen = sourcedatalen,
                File = file
                , IsCRC = iscrc
            };
        }
        /// <summary>
        /// The byte form leaves Len at 0 and SData null. A null data array throws
        /// NullReferenceException.
        /// </summary>
        public static CloudPackage CreatePackage(byte[] data, UInt64 pos, bool isdisk,
            bool compressed, int sourcedatalen, bool iscrc, string file)
        {
            // The buffer is sized here and filled below, so the package owns its own copy.
            var package = new CloudPackage
            {
                Pos = pos,
                IsDisk = isdisk,
                Pack = compressed,
                SourceLen = sourcedatalen,
                File = file
                , IsCRC = iscrc
                , Data = new byte[data.Length]
            };
            // Later reuse of the caller's buffer does not alter this package.
            data.CopyTo(package.Data, 0);
            return package;
        }
    }
}
