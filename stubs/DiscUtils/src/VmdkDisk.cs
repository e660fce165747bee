// Stand-in for DiscUtils.Vmdk.Disk (no served DiscUtils package reads VMDK). It reads a VMDK
// descriptor whose extents are FLAT or VMFS (plain sector files, joined in order). It does not read
// sparse extents (monolithicSparse, VMFSSPARSE, SESPARSE), snapshots, or an embedded descriptor, and
// it does not write.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using DiscUtils.Streams;

namespace DiscUtils.Vmdk
{
    public class Disk : ContentDisk
    {
        private static readonly Regex ExtentLine = new Regex("^(RW|RDONLY|NOACCESS)\\s+(\\d+)\\s+(\\w+)\\s+\"([^\"]+)\"(?:\\s+(\\d+))?", RegexOptions.IgnoreCase);

        public Disk(string path, FileAccess access)
            : base("VMDK")
        {
            // A descriptor is a small text file; extent files and sparse VMDKs are not opened as one.
            if (new FileInfo(path).Length > 64 * 1024)
                throw new NotSupportedException(path + " is not a VMDK descriptor file.");

            var extents = new List<SparseStream>();
            foreach (var line in File.ReadAllLines(path))
            {
                var match = ExtentLine.Match(line.Trim());
                if (!match.Success)
                    continue;

                var type = match.Groups[3].Value.ToUpperInvariant();
                if (type != "FLAT" && type != "VMFS")
                    throw new NotSupportedException("VMDK extent type " + type + " is not read.");

                var file = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), match.Groups[4].Value);
                var offset = match.Groups[5].Success ? long.Parse(match.Groups[5].Value) * 512 : 0;
                var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                extents.Add(new SubStream(stream, Ownership.Dispose, offset, long.Parse(match.Groups[2].Value) * 512));
            }

            if (extents.Count == 0)
                throw new InvalidDataException("No VMDK extents in " + path);

            SetContent(new ConcatStream(Ownership.Dispose, extents.ToArray()));
        }
    }
}
