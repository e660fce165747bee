/*
 * Writes three diff records to a temporary file through chained DiffStreamWriter calls, reads them
 * back with DiffStreamReader, and checks that sector, data, source length, compression and disk
 * flag survive the round trip.
 */
using System;
using System.IO;
using System.Text;
using CaldeTia.IO;
using Xunit;

namespace CaldeTia.Tests
{
    public class DiffStreamTests
    {
        [Fact]
        public void DiffStreamWriterThenReaderRoundTripsRecords()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".diff");
            try
            {
                // The writer is opened, written and closed before the reader opens the same file.
                // The second record also carries a source length of 5 and a true compressed flag.
                // The third passes two false flags, and it reads back with IsDisk false.
                new DiffStreamWriter(file).Open()
                    .Write(7, 3, new byte[] { 1, 2, 3 })
                    .Write(9, 2, 5, "ab", true)
                    .Write(11, 1, new byte[] { 4 }, false, false)
                    .Close();
                var reader = new DiffStreamReader(file).Open();
                var first = reader.ReadNext();
                var second = reader.ReadNext();
                var third = reader.ReadNext();
                // Three reads must use up the file, so an extra record written by the writer would
                // fail here.
                Assert.False(reader.HasMoreDiffs());
                reader.Close();
                Assert.Equal(new byte[] { 1, 2, 3 }, first.Data);
                Assert.Equal(7UL, first.Sector);
                Assert.True(first.IsDisk);
                Assert.Equal("ab", Encoding.ASCII.GetString(second.Data));
                Assert.Equal(5UL, second.SourceLen);
                Assert.True(second.Compressed);
                Assert.Equal(11UL, third.Sector);
                Assert.False(third.IsDisk);
            }
            finally { File.Delete(file); }
        }
    }
}
