// Base of the VMDK and VHDX stand-ins below: a read-only VirtualDisk over a stream that holds the
// disk's sectors. It creates no disks and no differencing disks.
using System;
using System.Collections.Generic;
using DiscUtils.Streams;

namespace DiscUtils
{
    public abstract class ContentDisk : VirtualDisk
    {
        private SparseStream _content;
        private readonly string _type;

        protected ContentDisk(string type)
        {
            _type = type;
        }

        protected void SetContent(System.IO.Stream content)
        {
            _content = SparseStream.ReadOnly(SparseStream.FromStream(content, Ownership.Dispose), Ownership.Dispose);
        }

        public override Geometry? Geometry
        {
            get { return DiscUtils.Geometry.FromCapacity(Capacity); }
        }

        public override bool CanWrite
        {
            get { return false; }
        }

        public override VirtualDiskClass DiskClass
        {
            get { return VirtualDiskClass.HardDisk; }
        }

        public override long Capacity
        {
            get { return _content.Length; }
        }

        public override SparseStream Content
        {
            get { return _content; }
        }

        public override IEnumerable<VirtualDiskLayer> Layers
        {
            get { yield break; }
        }

        public override VirtualDiskTypeInfo DiskTypeInfo
        {
            get { return new VirtualDiskTypeInfo { Name = _type, Variant = "read only" }; }
        }

        public override VirtualDisk CreateDifferencingDisk(DiscFileSystem fileSystem, string path)
        {
            throw new NotSupportedException();
        }

        public override VirtualDisk CreateDifferencingDisk(string path, bool useAsync)
        {
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _content != null)
            {
                _content.Dispose();
                _content = null;
            }
            base.Dispose(disposing);
        }
    }
}
