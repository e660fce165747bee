/*
 * Writes cloud packages synchronously into diff files in a staging folder instead of uploading
 * them, behind the same interface as the pooled uploader. Each AddWorkItem call writes its
 * packages through one DiffStreamWriter that stays open between calls, then raises
 * PoolUploadProgress once with the summed source lengths. End closes the writer that is still
 * open. Run does nothing and IsWorking returns false, because nothing is left queued.
 */
using Selriza.Logging.Messaging;
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.IO;
using System.IO;

namespace CaldeTia.Server.Workers.Network
{
    public class StagingDataWriter : IPooledUploader
    {
        private string _stagingFolder = string.Empty;
        private DiffStreamWriter _Writer;
        private string _packageFile = string.Empty;
        private bool _packageIsCRC;
        public event PoolProgressHandler PoolUploadProgress;

        public StagingDataWriter(string stagingfolder)
        {
            _stagingFolder = stagingfolder;
        }

        public void AddWorkItem(CloudDataInformation info, IEnumerable<CloudPackage> packages)
        {
            int len = 0;

            foreach (CloudPackage package in packages)
            {
                // One writer stays open across calls while packages target the same file; a new
                // file name or package type closes it and opens the next.
                if ((package.File != _packageFile || package.IsCRC != _packageIsCRC) && _Writer != null)
                {
                    _Writer.Close();
                    _Writer = null;
                }

                if (_Writer == null)
                {
                    // The file name is the package's File plus ".crc" for CRC packages or ".dfg"
                    // otherwise, e.g. "disk0" becomes "disk0.crc" inside the staging folder.
                    string file = Path.Combine(_stagingFolder, package.File);
                    if (package.IsCRC)
                        file += ".crc";
                    else
                        file += ".dfg";

                    // The name and type stored here are what the check above compares the next
                    // package with.
                    _Writer = new DiffStreamWriter(file).Open();
                    _packageFile = package.File;
                    _packageIsCRC = package.IsCRC;
                }

                len += package.SourceLen;

                // CRC packages write their raw Data with the disk flag; the others write Len and
                // SData.
                if (package.IsCRC)
                    _Writer.Write(package.Pos, (ulong)package.SourceLen, package.Data, package.Pack, package.IsDisk);
                else
                    _Writer.Write(package.Pos, package.Len, (ulong)package.SourceLen, package.SData, package.Pack);
            }

            // The sender is null, so handlers cannot rely on it; the event is raised even for an
            // empty batch, with length 0.
            if (PoolUploadProgress != null)
                PoolUploadProgress(null, len);
        }

        public void End()
        {
            if (_Writer != null)
                _Writer.Close();
        }

        public bool IsWorking()
        {
            return false;
        }

        public void Run()
        {
        }

        public int TotalAdded
        {
            get;
            set;
        }

        public int MaxPoolPackageSize
        {
            get;
            set;
        }

        public int TotalUploaded
        {
            get
            {
                return 0;
            }
        }

        public int WorkPercent
        {
            get
            {
                return 0;
            }
        }

        public int CurrentPending
        {
            get;
            set;
        }

        public int CurrentTotal
        {
            get;
            set;
        }

        public int IdleLatency
        {
            get;
            set;
        }

        public int IdleLatencyMultiplier
        {
            get;
            set;
        }
    }
}
