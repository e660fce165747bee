/*
 * Holds the configuration of one virtual disk and turns it into a working layout. It is
 * XML-serializable, with the runtime node dictionary and the Parent link excluded. The constructor
 * sets defaults. Initialize then runs once, with StorageFolder set and also Parent whenever nodes
 * have to be created. It normalizes the drive letter, registers the configured Nodes in
 * ActiveDataNodes, adds new nodes up to MaxDataNodes, picks a journaling folder and derives
 * BlockPowerFactor from BlockSize.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

using Selriza.Windows.IO;

using System.Xml.Serialization;

namespace Selriza.IO.UserSpace.Model
{
    public class UserSpaceEngineSettings
    {
        public  ProcessingModeTypes Mode { get; set; }
        
        public long MaxCRCRecordsCount { get; set; }

        public bool SerializedCalls { get; set; }
        public bool ParallelizeProcessing { get; set; }

        //user bypassed files
        public List<string> PasstroughFiles { get; set; }

        public string JournalingFolder { get; set; }
        public long MaxJournalingFileSize { get; set; }
        public int InitialCacheSize { get; set; }


        public string ProviderKey { get; set; }

        public string StorageFolder { get; set; }

        public long MemoryCacheSize { get; set; }
        public long ServiceWorkIdle { get; set; }

        public uint DiskId { get; set; }
        public string DiskLetter { get; set; }
        public string DiskLabel { get; set; }
        public string DiskIcon { get; set; }

        public long ExpectedDiskSize { get; set; }

        /// <summary>
        /// Reflects BlockSize only as of construction or the last Initialize; setting BlockSize
        /// alone does not change it.
        /// </summary>
        public int INTBlockSize { get { return _INTBlockSize; } }

        public int BlockPowerFactor { get; set; }
        public long BlockSize { get; set; }
        public int MaxReadWriteBlockMultiplier { get; set; }
        public int MultiCoreSplit { get; set; }
        public int MaxDataNodes { get; set; }
        public bool EnableReadCache { get; set; }
        public  ulong CRCDataPartitioning { get; set; } //num of cluster
        public bool UseAllAvailableCores { get; set; }  

        public List<ActiveNode> Nodes { get; set; }

        [System.Xml.Serialization.XmlIgnore]
        public Dictionary<short, ActiveNode> ActiveDataNodes { get; set; }
       
        [System.Xml.Serialization.XmlIgnore]
        public EngineSettings Parent { get; set; }

        internal long TotalSize;
        internal long TotalFreeSize;
        internal long LastFreeSize;

        internal DateTime LastAccess=DateTime.Now;

        internal bool Harvest = true;

        private int _INTBlockSize;

        public UserSpaceEngineSettings()
        {
            

            MaxJournalingFileSize = Constants.MBSize128;
            MemoryCacheSize = Constants.KBSize32;
            ServiceWorkIdle = 1;
            DiskId = (uint)(new Random().NextDouble() * int.MaxValue);
            DiskLabel = "Selriza Studio Virtual Disk";
            BlockSize = (long)Constants.KBSize16;
            MultiCoreSplit = 4;

            MaxDataNodes = 8;
            EnableReadCache = true;
            InitialCacheSize = 32;
            ActiveDataNodes = new Dictionary<short, ActiveNode>();
            Nodes = new List<ActiveNode>();
            MaxReadWriteBlockMultiplier = 8;
            PasstroughFiles = new List<string>();
            _INTBlockSize = (int)BlockSize;
            ParallelizeProcessing = true;
            MaxCRCRecordsCount = long.MinValue;
        }

        public void Initialize()
        {
            // A zero partitioning becomes 512; below, a non-positive MultiCoreSplit becomes 2,
            // even though the constructor default is 4.
            if (CRCDataPartitioning == 0)
                CRCDataPartitioning = 512;

            if (MultiCoreSplit <= 0)
                MultiCoreSplit = 2;

            // Keeps only the first character and appends a colon, so E and E:\ both end as E:; an
            // empty letter is replaced by the first free drive letter.
            if (string.IsNullOrEmpty(DiskLetter))
                DiskLetter = Selriza.Windows.IO.Drives.GetFirstFreeDriveLetter();
            else if(DiskLetter.Length>1)
                DiskLetter = DiskLetter.Substring(0, 1);

            if(!DiskLetter.EndsWith(":"))
                DiskLetter +=":";
            

            Selriza.Windows.IO.Drives.DeleteVolume(DiskLetter);

            if (MaxDataNodes < 3)
                MaxDataNodes = 3;

            
            // Ids are cast to short to serve as keys; two nodes with the same key make
            // Dictionary.Add throw, as does a second Initialize on the same instance.
            foreach(var a in Nodes)
            {
                ActiveDataNodes.Add((short)a.Id, a);
            }

            long maxsize = 0;

            long expectedsize = ExpectedDiskSize;
            // Only when no size is given and no nodes are configured does the free space of the
            // StorageFolder drive become the disk size.
            if (expectedsize == 0)
            {
                if (ActiveDataNodes.Count == 0)
                {
                    DriveInfo drivestat = new DriveInfo(this.StorageFolder);
                    expectedsize = drivestat.AvailableFreeSpace;

                    Selriza.Logging.Messaging.MessageManager.Instance.Send(this, "No default size specified. using all disk free space.");
                }
            }

            // Per-node cap: e.g. 800 GB expected over 8 nodes gives 100 GB for each new node.
            maxsize = expectedsize / MaxDataNodes;

            
            // Each new node takes the next Parent.BaseNodeId and a six-digit file name, e.g. id 7
            // becomes 000007.node in StorageFolder.
            while (ActiveDataNodes.Count < MaxDataNodes)
            {
                Parent.BaseNodeId++;
                ActiveNode node = new ActiveNode(Path.Combine(this.StorageFolder, Parent.BaseNodeId.ToString("000000") + ".node")) { MaxSize = maxsize, Status = DataNodeStatus.Healthy, Id = Parent.BaseNodeId };
                ActiveDataNodes.Add((short)node.Id, node);
                Nodes.Add(node);
            }

            if (string.IsNullOrEmpty(this.JournalingFolder))
                this.JournalingFolder = Path.Combine(this.StorageFolder, "journal");

            Folders.EnsureFolder(this.JournalingFolder);
            _INTBlockSize = (int)this.BlockSize;

            // Finds i with 2^i equal to BlockSize for i from 3 to 23: the default 16384 gives 14,
            // and any other size leaves BlockPowerFactor unchanged.
            for (int i = 3; i < 24; i++)
            {
                if (Math.Pow(2, i) == this.BlockSize)
                {
                    BlockPowerFactor = i;
                    break;
                }
            }
        }
    }
}
