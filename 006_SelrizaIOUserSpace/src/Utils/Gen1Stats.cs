/*
 * Benchmarks lookups on the older disk database by probing one million random 64-bit chunk ids. It
 * counts hits and misses and keeps rewriting one console line with the running rate.
 */
using System;
using Selriza.IO.UserSpace.Database;
using Selriza.IO.UserSpace.Model;

namespace Selriza.IO.UserSpace.Utils
{
    public class Gen1Stats
    {
        public static void PerformanceMon(string storagefolder)
        {
            DiskBasedFilesystemDB db = (DiskBasedFilesystemDB)(new DiskBasedFilesystemDB().Initialize(new UserSpaceEngineSettings() { StorageFolder = storagefolder }).Root);
            db.Prepare(new UserSpaceEngineSettings() { StorageFolder = storagefolder, CRCDataPartitioning = 512 });

            Random rand = new Random(Environment.TickCount);
            double total = 0;
            // Starting 100 seconds in the past makes the first pass print at once, with a rate of
            // 0.
            DateTime nextCheck = DateTime.Now.AddSeconds(-100);
            DateTime pref = DateTime.Now;

            long miss = 0;
            long hit = 0;

            double prev = 0;
            byte[] buf = new byte[8];

            Console.Clear();
            while (total < 1e6)
            {
                rand.NextBytes(buf);

                var find = db.GetUniquechunk(BitConverter.ToUInt64(buf, 0));
                if (find == null)
                {
                    miss++;
                }
                else
                {
                    hit++;
                }

                if (DateTime.Now.Subtract(nextCheck).TotalSeconds > 10)
                {
                    // The rate is an average since the start, not for the last interval: 50,000
                    // probes at 10 s give 5,000/s, and 120,000 at 20 s give 6,000/s. The bracket
                    // then shows +1,000, the change since the last report.
                    double rate = total / DateTime.Now.Subtract(pref).TotalSeconds;
                    double diff = rate - prev;

                    // Trailing spaces overwrite what is left of a longer earlier line.
                    WriteLine(0, "Seek " + total.ToString("#,##0") + " recs. " + rate.ToString("#,##0") + " (" + (diff > 0 ? "+" + diff.ToString("#,##0") : diff.ToString("#,##0")) + ") rec/sec. hit=" + hit.ToString("#,##0") + " miss=" + miss.ToString("#,##0") + "    ");
                    nextCheck = DateTime.Now;
                    prev = rate;
                }

                total++;
            }

            WriteLine(0, "FINAL. Seek " + total.ToString("#,##0") + " recs. " + (total / DateTime.Now.Subtract(pref).TotalSeconds).ToString("#,##0.000") + " rec/sec.");

            db.Dispose();
        }

        public static void WriteLine(int line, string text)
        {
            // Writes at column 0 of the given row with a three-digit row prefix, like
            // GEN3Upgrade's writer.
            Console.CursorLeft = 0;
            Console.CursorTop = line;

            Console.WriteLine(line.ToString("000") + " : " + text);
        }

    }
}
