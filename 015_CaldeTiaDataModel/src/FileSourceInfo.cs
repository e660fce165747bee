/*
 * Pairs a file length with a list of CRC values.
 */
using System.Collections.Generic;

namespace CaldeTia.DataModel
{
    public class FileSourceInfo
    {
        public long Length { get; set; }
        public List<long> CRC { get; set; }        
    }
}
