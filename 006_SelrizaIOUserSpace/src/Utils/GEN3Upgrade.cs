/*
 * Merges every LevelDB store under the hive folder into one new store at crc/0000000, re-encoding
 * each record through UniqueDataChunk. Each hive folder reports progress on its own console row,
 * numbered by counter. The run is skipped when a crc folder already exists.
 */
using System;
using Selriza.IO.UserSpace.Database;
using Selriza.IO.UserSpace.Model;
using LevelDB;
using System.IO;

namespace Selriza.IO.UserSpace.Utils
{
    public class GEN3Upgrade
    {
        public static void Convert(string storagefolder)
        {
            if (Directory.Exists(Path.Combine(storagefolder, "crc")))
            {
                Console.WriteLine("CRC folder already exists");
                return;
            }

            Selriza.Windows.IO.Folders.EnsureFolder(Path.Combine(storagefolder, "crc"));

            Console.Clear();

            int counter = 0;
            DB leader = null;

            // The output store is created once, before the loop, so its name always uses counter
            // 0. A key found in several hive stores keeps the value written last.
            var output = new LevelDB.DB(Path.Combine(storagefolder, "crc", counter.ToString("0000000")), new LevelDB.Options
            {
                CreateIfMissing = true,
                BlockSize = 2048,
                BloomFilter = new LevelDB.BloomFilterPolicy(16)
            });

            foreach (var fldr in Directory.GetDirectories(Path.Combine(storagefolder, @"hive")))
            {
                WriteLine(counter, "Opening...");
                leader = new LevelDB.DB(fldr, new LevelDB.Options
                {
                    CreateIfMissing = false,
                    BloomFilter = new LevelDB.BloomFilterPolicy(10)
                });

                var iterator = leader.CreateIterator();
                iterator.SeekToFirst();

                long total = 0;
                long wd = 0;
                DateTime lastPref = DateTime.Now;

                while (iterator.IsValid())
                {
                    UniqueDataChunk chunk = new UniqueDataChunk();
                    chunk.Fill(iterator.GetKey(), iterator.GetValue());

                    // Counts records with a hit count of zero or less; this tally is only
                    // displayed.
                    if (chunk.HitCount <= 0) wd++;

                    total++;
                    output.Put(chunk.GetKey(), chunk.GetData());

                    // The current folder's row is rewritten in place about every 15 seconds.
                    if ((DateTime.Now - lastPref).TotalSeconds > 15)
                    {
                        WriteLine(counter, "Writing records..." + total.ToString("#,##0") + " converted (" + wd.ToString("#,##0") + " wd).");
                        lastPref = DateTime.Now;
                    }

                    iterator.Next();
                }

                iterator.Dispose();

                counter++;
            }

            Console.WriteLine("Done.");
            output.Dispose();

            return;
        }

        public static void WriteLine(int line, string text)
        {
            // Moves to column 0 of the given row and prefixes a three-digit row number; for
            // example, row 4 prints "004 : text".
            Console.CursorLeft = 0;
            Console.CursorTop = line;

            Console.WriteLine(line.ToString("000") + " : " + text);
        }

    }
}
