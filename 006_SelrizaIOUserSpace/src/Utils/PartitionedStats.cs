/*
 * Console diagnostics for the clustered chunk database in a storage folder. Both entry points open
 * the database, call Prepare with a partitioning of 512 and call Dispose at the end.
 * PerformanceMon times one million lookups of random 64-bit chunk ids and reports hits, misses and
 * throughput. DumpStats walks partitions 0 to 255 and counts each partition's records and those
 * with a zero hit count. WriteLine puts each message on a fixed console row, so progress lines
 * overwrite in place.
 */
using System;
using Selriza.Portable.Extensions;
using Selriza.IO.UserSpace.Model;
using Selriza.IO.UserSpace.Database;
using Selriza.IO.UserSpace.Database.LevelDB;

namespace Selriza.IO.UserSpace.Utils
{
    public class PartitionedStats
    {
        public static void PerformanceMon(string storagefolder)
        {
            var crcdb = new ClusteredDiskBasedFilesystemDB().Initialize(new UserSpaceEngineSettings() { StorageFolder = storagefolder }).Root as ClusteredDiskBasedFilesystemDB;
            crcdb.Prepare(new UserSpaceEngineSettings() { StorageFolder = storagefolder, CRCDataPartitioning = 512 });

            Random random = new Random(Environment.TickCount);
            double i = 0;

            // Starting 100 seconds back makes the first iteration report at once, with zero
            // lookups.
            var dt = DateTime.Now.AddSeconds(-100);
            var seekStart = DateTime.Now;

            long hit = 0;
            long miss = 0;
            double lastCount = 0;
            var bytes = new byte[8];

            Console.Clear();
            while (i < 1000000)
            {
                random.NextBytes(bytes);
                ulong chunkId = BitConverter.ToUInt64(bytes, 0);
                var rec = crcdb.GetUniquechunk(chunkId);
                if (rec == null)
                { miss++; }
                else
                { hit++; }

                if (DateTime.Now.Subtract(dt).TotalSeconds > 10)
                {
                    // Average rate since the start, e.g. 50,000 lookups in 20 s gives 2,500
                    // rec/sec; dcnt is the change since the previous report and is shown with a
                    // plus sign when positive.
                    var cnt=i/DateTime.Now.Subtract(seekStart).TotalSeconds;
                    var dcnt = cnt - lastCount;
                    WriteLine(0, "Seek " + i.ToString("#,##0") + " recs. " +cnt.ToString("#,##0") + " (" + (dcnt > 0 ? "+" + dcnt.ToString("#,##0"):dcnt.ToString("#,##0")) + ") rec/sec. hit=" + hit.ToString("#,##0") + " miss=" + miss.ToString("#,##0")+"    ");
                    dt = DateTime.Now;
                    lastCount = cnt;
                }

                i++;
            }

            WriteLine(0,"FINAL. Seek " + i.ToString("#,##0") + " recs. " + (i / DateTime.Now.Subtract(seekStart).TotalSeconds).ToString("#,##0.000") + " rec/sec.");

            crcdb.Dispose();
        }

        public static void DumpStats(string storagefolder)
        {
            var crcdb = new ClusteredDiskBasedFilesystemDB().Initialize(new UserSpaceEngineSettings() { StorageFolder = storagefolder }).Root as ClusteredDiskBasedFilesystemDB;
            crcdb.Prepare(new UserSpaceEngineSettings() { StorageFolder = storagefolder, CRCDataPartitioning = 512 });

            DBCluster cluster = crcdb.Cluster;

            Console.Clear();
            WriteLine(0, "Reading...");
            // Each partition reports on the console row equal to its index, 0 to 255.
            for (int i = 0; i <= byte.MaxValue;i++ )
            {
                var partitionDb = cluster.GetDBAtIndex(i);
                WriteLine(i, "Creating iterator...");
                var iterator = partitionDb.CreateIterator();
                iterator.SeekToFirst();

                long count = 0;
                long delcount = 0;
                DateTime dt = DateTime.Now;
                DateTime partitionStart = DateTime.Now;
                WriteLine(i, "Iterating on all cluster records...");
                while (iterator.IsValid())
                {
                    UniqueDataChunk chunk = new UniqueDataChunk();
                    chunk.Fill(iterator.GetKey(), iterator.GetValue());

                    // HitCount is a byte, so this counts records whose count is exactly zero.
                    if (chunk.HitCount <= 0)
                        delcount++;

                    count++;
                    // Progress is rewritten on the partition's row at most once every 15 seconds.
                    if (DateTime.Now.Subtract(dt).TotalSeconds > 15)
                    {
                        WriteLine(i, count.ToString("#,##0") + " records. " + delcount.ToString("#,##0") + " dead." +"                ");
                        dt = DateTime.Now;
                    }
                    iterator.Next();
                }

                WriteLine(i, count.ToString("#,##0") + " records. " + delcount.ToString("#,##0") + " dead."+"  Done in "+DateTime.Now.Subtract(partitionStart).TotalSeconds.ToString("0.000")+" seconds.");
            }

            crcdb.Dispose();
        }

        /// <summary>
        /// Moves the cursor to column 0 of row line and prints the row number as three digits;
        /// callers pad messages with spaces to blank out what is left of a longer earlier line.
        /// </summary>
        public static void WriteLine(int line, string text)
        {
            Console.CursorLeft = 0;
            Console.CursorTop = line;
            Console.WriteLine(line.ToString("000") + " : " + text);
        }
    }
}
