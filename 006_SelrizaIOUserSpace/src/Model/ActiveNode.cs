using System.IO;
using System.Xml.Serialization;
using LZ4;

namespace Selriza.IO.UserSpace.Model
{
    /// <summary>
    /// A data node file: compressed blocks are appended to it and read back by position and
    /// stored length. One stream serves both, so reads see every block added before them.
    /// </summary>
    public class ActiveNode
    {
        private readonly object _syncObj = new object();

        public byte Id { get; set; }
        public string StorageFile { get; set; }
        public long MaxSize { get; set; }
        public DataNodeStatus Status { get; set; }

        [XmlIgnore]
        public long WritePosition { get; private set; }

        [XmlIgnore]
        public FileStream ReadStream;

        public ActiveNode()
        {
        }

        public ActiveNode(string storagefile)
        {
            StorageFile = storagefile;
        }

        /// <summary>
        /// Opens the node file, creating it when missing; new blocks go to its end.
        /// </summary>
        public void Reopen()
        {
            lock (_syncObj)
            {
                CloseStreams();
                ReadStream = new FileStream(StorageFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
                WritePosition = ReadStream.Length;
            }
        }

        public void Add(byte[] data)
        {
            lock (_syncObj)
            {
                ReadStream.Position = WritePosition;
                ReadStream.Write(data, 0, data.Length);
                WritePosition += data.Length;
            }
        }

        /// <summary>
        /// Returns the block stored at position, uncompressed.
        /// </summary>
        public byte[] Extract(long position, short length)
        {
            var data = new byte[length];
            lock (_syncObj)
            {
                ReadStream.Position = position;
                ReadStream.Read(data, 0, length);
            }
            return LZ4Codec.Unwrap(data);
        }

        public void CloseStreams()
        {
            lock (_syncObj)
            {
                if (ReadStream != null)
                {
                    ReadStream.Dispose();
                    ReadStream = null;
                }
            }
        }
    }
}
