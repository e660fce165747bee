/*
 * Converts a storage folder to the clustered database. It opens the old and the clustered database
 * on the same folder, copies the root's children and moves each trash entry across, then commits.
 * After that it re-saves every chunk record of the old database into the new one while printing
 * progress. It does nothing when a crc2 folder already exists.
 */
using System;
using Selriza.IO.UserSpace.Database;
using Selriza.IO.UserSpace.Model;
using System.IO;

namespace Selriza.IO.UserSpace.Utils
{
    public class GEN2Upgrade
    {
        public static void Convert(string storagefolder)
        {
            if (Directory.Exists(Path.Combine(storagefolder, @"crc2")))
            {
                Console.WriteLine("GEN2 folder already exists");
                return;
            }

            DiskBasedFilesystemDB srcdb = (DiskBasedFilesystemDB)(new DiskBasedFilesystemDB().Initialize(new UserSpaceEngineSettings() { StorageFolder = storagefolder }).Root);
            srcdb.Prepare(new UserSpaceEngineSettings() { StorageFolder = storagefolder, CRCDataPartitioning = 512 });

            ClusteredDiskBasedFilesystemDB dstdb = (ClusteredDiskBasedFilesystemDB)(new ClusteredDiskBasedFilesystemDB().Initialize(new UserSpaceEngineSettings() { StorageFolder = storagefolder }).Root);
            dstdb.Prepare(new UserSpaceEngineSettings() { StorageFolder = storagefolder, CRCDataPartitioning = 512 });

            srcdb.LoadFilesystemRoot();
            dstdb.LoadFilesystemRoot();

            foreach (var item in srcdb.Disk.Childs)
            {
                dstdb.Disk.Childs.Add(item.Clone());
            }

            // Each moved entry is removed from the source, because the loop re-fetches the first
            // entry each time; it ends when none is returned.
            var trashitem = srcdb.GetFirstTrashEntry();
            while (trashitem != null)
            {
                Console.WriteLine("Adding removal for:" + trashitem.Id);

                dstdb.TrashCanIndex.Put(trashitem.Id, trashitem);
                srcdb.TrashCanIndex.RemoveKey(trashitem.Id);
                trashitem = srcdb.GetFirstTrashEntry();

            }

            Console.WriteLine("Starting db conversion....");
            // The tree and trash are committed before the long chunk copy begins.
            dstdb.Commit(true);

            var iterator = srcdb.GetIterator();
            iterator.SeekToFirst();

            long total = 0;
            long wd = 0;
            DateTime lastPref = DateTime.Now;

            while (iterator.IsValid())
            {
                UniqueDataChunk chunk = new UniqueDataChunk();
                chunk.Fill(iterator.GetKey(), iterator.GetValue());

                // Records with a negative hit count are tallied as wd and reported as the number
                // to be maintained; they are still copied.
                if (chunk.HitCount < 0) wd++;

                total++;
                dstdb.SaveUniquechunk(chunk);

                // Progress is printed at most about once a minute.
                if ((DateTime.Now - lastPref).TotalMinutes > 1)
                {
                    Console.WriteLine("Converting..." + total.ToString("#,##0") + " converted (" + wd.ToString("#,##0") + " wd).");
                    lastPref = DateTime.Now;
                }

                iterator.Next();
            }

            iterator.Dispose();

            Console.WriteLine("Conversion Complete. " + total.ToString("#,##0") + " converted with " + wd.ToString("#,##0") + " to be mantained.");

            srcdb.Dispose();
            dstdb.Dispose();
        }
    }
}
