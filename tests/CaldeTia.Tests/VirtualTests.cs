/*
 * Tests the virtual-disk layer. It covers how VirtualAPIProviderFactory chooses a library by disk
 * file extension and by node technology, change detection between two disk versions through CRC
 * blocks, storing change-id data through the agent library, and a copy between two local flat
 * disks. Each instance creates its own temp folder and deletes it in Dispose.
 */
using System;
using System.IO;
using System.Linq;
using CaldeTia.DataModel;
using CaldeTia.DataModel.Agents;
using CaldeTia.Virtual;
using CaldeTia.Virtual.Agent;
using CaldeTia.Virtual.Common;
using CaldeTia.Virtual.Common.Helpers;
using CaldeTia.Virtual.VMWare.V55;
using LZ4;
using Selriza.Windows.IO;
using Xunit;

namespace CaldeTia.Tests
{
    public class VirtualTests : IDisposable
    {
        /// <summary>
        /// The block size used by CRCHolder, the CRC helper and GetChanges, and the unit of the
        /// expected ranges below.
        /// </summary>
        private const int Block = DiskChangesOptimizer.CRC_BLOCK_SIZE;
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "caldetia_virtual_" + Guid.NewGuid().ToString("N"));

        public VirtualTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void FactoryPicksProviderByDiskFileAndByNodeTechnology()
        {
            var factory = VirtualAPIProviderFactory.Instance;
            // Upper-case ".VMDK" still selects the VMware library. An extension the factory does
            // not know, such as ".raw", gives null.
            Assert.IsType<VMWare55VirtualLibrary>(factory.GetProviderByDisk(Path.Combine(_folder, "a.VMDK")));
            Assert.IsType<CaldeTia.Virtual.HyperV.V1.HyperVVirtualLibrary>(factory.GetProviderByDisk("a.vhd"));
            Assert.IsType<CaldeTia.Virtual.HyperV.V2.HyperVVirtualLibrary>(factory.GetProviderByDisk("a.vhdx"));
            Assert.Null(factory.GetProviderByDisk("a.raw"));

            // A unique node name keeps any provider cached for another node out of this test.
            var agentnode = new InfrastructureNode { Name = "pc-" + Guid.NewGuid(), Technology = NodeTechnology.DesktopAgent };
            var agent = factory.GetProvider(agentnode, APIInitiLevel.Normal);
            Assert.IsType<AgentVirtualLibrary>(agent);
            // A second call for the same node, without an init level, returns the very same
            // instance, so providers are cached.
            Assert.Same(agent, factory.GetProvider(agentnode));
            // The same name with HyperV technology and VLibMajor 2 yields a HyperV V2 library, so
            // the cache does not hand back the agent library by name alone.
            Assert.IsType<CaldeTia.Virtual.HyperV.V2.HyperVVirtualLibrary>(factory.GetProvider(new InfrastructureNode { Name = agentnode.Name, Technology = NodeTechnology.HyperV, VLibMajor = 2 }));
        }

        /// <summary>
        /// The backup's CRCs of version 1 against the agent's CRCs of version 2: blocks 0 and 2
        /// changed, block 1 the same, the last partial block never hashed locally.
        /// </summary>
        [Fact]
        public void ChangedBlocksOfTwoFileVersionsAreExactlyTheChangedRanges()
        {
            // Three full blocks plus 4096 bytes. The loop below hashes only full blocks, so the
            // tail has no local CRC.
            var size = 3 * Block + 4096;
            var version1 = new byte[size];
            new Random(1).NextBytes(version1);
            var version2 = (byte[])version1.Clone();
            // Byte 10 is in block 0, and byte 3 * Block - 1 is the last byte of block 2. Block 1
            // stays equal.
            version2[10] ^= 0xFF;
            version2[2 * Block + Block - 1] ^= 0xFF;

            var localfile = Path.Combine(_folder, "C_PC1.raw");
            var holder = new CRCHolder();
            holder.Initialize(localfile);
            holder.SetSize(size);
            for (int i = 0; i + Block <= size; i += Block)
                holder.Calculate(version1.Skip(i).Take(Block).ToArray());
            holder.Save();

            // The test reads the holder's saved data from the file that GetLocalFile names under
            // the cid folder, so CRCHolder must have saved it there.
            var cidfile = DiskChangesOptimizer.GetLocalFile("C_PC1.raw", Path.Combine(_folder, "cid"));
            var remote = Files.GetFileCRCBlocksData(new MemoryStream(version2), size, Block, 2, null);
            // The stored CRCs are LZ4-unwrapped before being compared with version 2's CRCs, which
            // are computed over the whole size.
            var changes = DiskChangesOptimizer.GetChanges(LZ4Codec.Unwrap(File.ReadAllBytes(cidfile), 0), remote, (ulong)size);

            // With Block = B, the expected ranges are 0+B for block 0, and one range from 2B of
            // length B + 4096. That range covers block 2 and the unhashed tail, ending at 3B +
            // 4096, the file size. The equal block 1 is skipped.
            Assert.Equal(new[] { "0+" + Block, 2 * Block + "+" + (Block + 4096) }, changes.Select(x => x.Start + "+" + x.Len));
            // A CRC set compared with itself must give no changes.
            Assert.Empty(DiskChangesOptimizer.GetChanges(remote, remote, (ulong)size));
        }

        [Fact]
        public void CBTHelperWritesTheChangeIdFileTheAgentDiskReadsBack()
        {
            var provider = new AgentVirtualLibrary();
            var client = new AgentVirtualClient(provider) { DesktopAgent = new DesktopAgent { Machine = "PC1" }, LocalFolder = _folder };
            var disk = new AgentVirtualDisk(new VDisk { GUID = "C-volume", SizeInKB = 4 }, client);
            var localfile = Path.Combine(_folder, disk.GetBaseFileName());
            Assert.Null(disk.DiskInfo.ChangeId);

            // Eight bytes, LZ4-wrapped, become the CBT data that UpdateCBTData must store byte for
            // byte.
            provider.CBTData = LZ4Codec.Wrap(new byte[] { 1, 2, 3, 4, 5, 6, 7, 8 });
            provider.UpdateCBTData("C:\\", localfile, client, null);

            // The change-id file is named from drive C and machine PC1, inside the cid subfolder.
            Assert.Equal(provider.CBTData, File.ReadAllBytes(Path.Combine(_folder, "cid", "C_PC1.cid")));
            // The disk, created before the update with a null change id, now reads a change id
            // back from that file.
            Assert.NotNull(disk.DiskInfo.ChangeId);
        }

        [Fact]
        public void DiskCopyThroughTheDiskLibraryOnLocalFlatFiles()
        {
            var source = Path.Combine(_folder, "source.vmdk");
            var target = Path.Combine(_folder, "target.vmdk");
            var provider = VirtualAPIProviderFactory.Instance.GetProviderByDisk(source);
            var connection = provider.ConnectLocal();
            // 64 sectors of 512 bytes. The disk calls below count in sectors, as the capacity of
            // 64 read back later shows.
            var data = new byte[64 * 512];
            new Random(2).NextBytes(data);

            provider.CreateLocalStorage(source, 64);
            var handle = provider.OpenUnbuffered(connection, source, false);
            provider.Write(handle, null, 0, 64, data);
            provider.Close(handle);

            var sourcehandle = provider.OpenReadOnly(connection, source);
            var capacity = provider.GetDiskCapacity(sourcehandle);
            provider.CreateLocalStorage(target, capacity);
            var targethandle = provider.OpenUnbuffered(connection, target, false);
            // Copying all 64 sectors from sector 0 returns 0. Asking for 2 sectors from sector 63
            // runs past the end and must return non-zero.
            Assert.Equal(0, provider.CopyBuffer(null, sourcehandle, targethandle, 0, capacity));
            Assert.NotEqual(0, provider.CopyBuffer(null, sourcehandle, targethandle, capacity - 1, 2));
            Assert.Equal(data, provider.Read(targethandle, null, 0, capacity));

            provider.Close(targethandle);
            provider.Close(sourcehandle);
            provider.Disconnect(connection);
            Assert.Equal(64UL, capacity);
            // After Disconnect, opening through the old connection gives a zero handle.
            Assert.Equal(IntPtr.Zero, provider.OpenReadOnly(connection, source));
        }
    }
}
