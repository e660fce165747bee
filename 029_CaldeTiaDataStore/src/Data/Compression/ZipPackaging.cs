using System.IO;
using System.IO.Compression;

namespace CaldeTia.DataStore.Data.Compression
{
    /// <summary>
    /// Zip files of extracted data: AddFile adds (or replaces) one file under its path relative to
    /// the base folder, Extract unpacks a whole zip into a folder.
    /// </summary>
    public static class ZipPackaging
    {
        public static void AddFile(string zipfile, string basefolder, string file)
        {
            var path = Path.Combine(basefolder, file);
            var entryname = Path.GetFullPath(path).Substring(Path.GetFullPath(basefolder).TrimEnd(Path.DirectorySeparatorChar).Length)
                .TrimStart(Path.DirectorySeparatorChar).Replace(Path.DirectorySeparatorChar, '/');
            using (var zip = ZipFile.Open(zipfile, ZipArchiveMode.Update))
            {
                var existing = zip.GetEntry(entryname);
                if (existing != null)
                    existing.Delete();
                zip.CreateEntryFromFile(path, entryname);
            }
        }

        public static void Extract(string zipfile, string folder)
        {
            using (var zip = ZipFile.OpenRead(zipfile))
            {
                foreach (var entry in zip.Entries)
                {
                    if (string.IsNullOrEmpty(entry.Name))
                        continue;
                    var target = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
