/*
 * Tests StoreManager's typed store against a fresh temporary folder, and the codecs the package
 * uses. Each test calls Initialize on the shared StoreManager.Instance with that folder, and
 * Dispose calls Shutdown before deleting the folder, so no test sees another test's records or
 * open store. Restart and migration are tested by calling Shutdown and then Initialize on the same
 * folder.
 */
using System;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataStore;
using CaldeTia.DataStore.Data;
using CaldeTia.DataStore.Data.Compression;
using Xunit;

namespace CaldeTia.Tests
{
    public class DataStoreTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "caldetia_store_" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            StoreManager.Instance.Shutdown();
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void StoreKeepsTypesApartAndReadsBackAfterRestart()
        {
            var store = StoreManager.Instance;
            store.Initialize(_folder);
            var node = store.Set(new InfrastructureNode { Name = "host" });
            var vm1 = store.Set(new VMachine { Name = "vm1", ParentID = node.UniqueID });
            var vm2 = store.Set(new VMachine { Name = "vm2", ParentID = node.UniqueID });
            store.Set(new VMachine { Name = "other", ParentID = 99 });
            store.Set(new BackupSet { Name = "nightly" });
            for (int i = 0; i < 5; i++)
                store.Set(new LogEntry { Source = "test", SeverityString = "Info", Text = "line " + i });

            // Ids are counted per type: the node is 1 and the three machines are 1, 2 and 3.
            Assert.Equal(new[] { 1, 2, 3 }, store.GetAll<VMachine>().Select(x => x.UniqueID));
            Assert.Equal(1, node.UniqueID);
            // GetJoined selects by ParentID, so the machine whose ParentID is 99 is left out.
            Assert.Equal(new[] { "vm1", "vm2" }, store.GetJoined<VMachine>(node.UniqueID).Select(x => x.Name));
            Assert.Null(store.Get<VMachine>(42));
            // Asking for a missing id with a default returns that default, which is still new.
            Assert.True(store.Get<License>(1, new License()).IsNew());
            Assert.True(store.GetDefaultOrEmpty<License>().IsNew());
            // Tail returns the last two entries in the order they were added.
            Assert.Equal(new[] { "line 3", "line 4" }, store.Tail<LogEntry>(2).Select(x => x.Text));

            vm2.Name = "renamed";
            store.Set(vm2);
            Assert.True(store.Delete<VMachine>(vm1.UniqueID));
            // A second delete of the same id finds nothing and returns false.
            Assert.False(store.Delete<VMachine>(vm1.UniqueID));
            store.PersistStore();
            store.Shutdown();

            store.Initialize(_folder);
            Assert.Equal(new[] { "renamed", "other" }, store.GetAll<VMachine>().Select(x => x.Name));
            Assert.Equal("nightly", store.GetDefaultOrEmpty<BackupSet>().Name);
            // Only two of the five log entries are expected back after the restart.
            Assert.Equal(2, store.GetAll<LogEntry>().Count);
            // The next machine gets id 4, past the highest kept id 3, so the id 1 freed by
            // deleting vm1 is not handed out again.
            Assert.Equal(4, store.Set(new VMachine { Name = "vm4" }).UniqueID);
            // Drop empties one type only; the node of another type is kept.
            store.Drop<VMachine>();
            Assert.Empty(store.GetAll<VMachine>());
            Assert.Single(store.GetAll<InfrastructureNode>());
        }

        [Fact]
        public void MigrateMovesATypeToTheNewNamespace()
        {
            var store = StoreManager.Instance;
            store.Initialize(_folder);
            store.Set(new User { UserName = "admin" });
            store.Shutdown();
            // Each type is kept in a file named after its full type name plus .xml, so renaming
            // the file into the old namespace hides the user until Migrate is called.
            File.Move(Path.Combine(_folder, "CaldeTia.DataModel.User.xml"), Path.Combine(_folder, "Vertigo.DataServices.Model.User.xml"));

            store.Initialize(_folder);
            Assert.Empty(store.GetAll<User>());
            store.Migrate("Vertigo.DataServices.Model", "CaldeTia.DataModel");
            Assert.Equal("admin", store.GetAll<User>().Single().UserName);
        }

        [Fact]
        public void CodecsRoundTrip()
        {
            // Every value not divisible by 7 becomes 3, so the data is highly repetitive and level
            // 1 must shrink it.
            var data = Enumerable.Range(0, 5000).Select(x => (byte)(x % 7 == 0 ? x : 3)).ToArray();
            var packed = QuickLZ.compress(data, 1);
            Assert.True(packed.Length < data.Length);
            Assert.Equal(data, QuickLZ.decompress(packed));

            var encoder = new Base91Encoder();
            // Lengths 0 to 3 cover the empty input and short trailing groups that do not fill a
            // whole encoded unit.
            foreach (var length in new[] { 0, 1, 2, 3, 13, 1000 })
                Assert.Equal(data.Take(length).ToArray(), encoder.Decode(encoder.Encode(data.Take(length).ToArray())));

            var secret = Security.EncryptString("some text", "company", "user");
            Assert.Equal("some text", Security.DecryptString(secret, "company", "user"));

            Directory.CreateDirectory(Path.Combine(_folder, "in", "sub"));
            File.WriteAllBytes(Path.Combine(_folder, "in", "sub", "a.bin"), data);
            var zip = Path.Combine(_folder, "p.zip");
            // The file is added under its path relative to the base folder, so extracting
            // recreates sub/a.bin under out.
            ZipPackaging.AddFile(zip, Path.Combine(_folder, "in"), Path.Combine("sub", "a.bin"));
            ZipPackaging.Extract(zip, Path.Combine(_folder, "out"));
            Assert.Equal(data, File.ReadAllBytes(Path.Combine(_folder, "out", "sub", "a.bin")));
        }
    }
}
