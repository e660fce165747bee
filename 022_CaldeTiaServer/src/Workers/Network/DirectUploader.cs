/*
 * Sends every package to the remote service as soon as it is added, rather than holding it for
 * later. AddWorkItem picks one of three client write calls for each package, writes a ">" progress
 * mark and raises PoolUploadProgress with a byte size. Run and End have empty bodies, so the
 * writes are issued only from inside AddWorkItem.
 */
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;

namespace CaldeTia.Server.Workers.Network
{
    public class DirectUploader : IPooledUploader
    {
        #region IPooledUploader Members

        /// <summary>
        /// Starts as an empty delegate, so raising it needs no null check when no handler is
        /// attached.
        /// </summary>
        public event PoolProgressHandler PoolUploadProgress
            = delegate { };

        #endregion
        bool _isWorking;

        private string _targetURL = string.Empty;
        private CaldeTiaServiceClient _Remote;

        public DirectUploader(int maxpools, string targetservice)
        {
            _targetURL = targetservice;
            // One client, configured once with the target address, is reused for every write in
            // AddWorkItem.
            _Remote = new CaldeTiaServiceClient().Configure(_targetURL);
        }

        #region ICloudConnector Members

        public void AddWorkItem(CloudDataInformation info, IEnumerable<CloudPackage> packages)
        {
            foreach (var p in packages)
            {
                // TotalAdded counts packages, not bytes, and is raised before the write is
                // attempted.
                TotalAdded++;
                int sz = 0;

                // A SourceLen of int.MinValue selects a whole-package write, and progress then
                // reports Data.Length. Any other value is reported as the size, and a null Data
                // chooses WriteSec over WriteDataConcurrent.
                if (p.SourceLen == int.MinValue) // Super-wasteful shortcut
                {
                    _Remote.WritePackage(info, p.Pos, p.Data);
                    sz = p.Data.Length;
                }
                else //Only the part WE USE
                {
                    sz = p.SourceLen;

                    if (p.Data != null)
                    {
                        _Remote.WriteDataConcurrent(info, p.Pos, p.Data, p.Pack, p.IsDisk, p.Index);
                    }
                    else
                    {
                        _Remote.WriteSec(info, p.Pos, p.Len, p.SData, p.Pack, p.Index);
                    }
                }
                Selriza.Logging.Messaging.Out.Write(">");
                PoolUploadProgress(this, sz);
            }
        }

        public bool IsWorking()
        {
            return _isWorking;
        }

        public void Run()
        {
        }

        public void End()
        {
        }

        public int TotalAdded { get; set; }
        public int TotalUploaded { get; private set; }
        public int WorkPercent { get; private set; }
        public int CurrentPending { get; set; }
        public int CurrentTotal { get; set; }
        public int IdleLatency { get; set; }
        public int MaxPoolPackageSize { get; set; }
        public int IdleLatencyMultiplier { get; set; }
        #endregion
    }
}
