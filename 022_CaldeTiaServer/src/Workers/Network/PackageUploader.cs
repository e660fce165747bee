/*
 * Uploads one batch of cloud packages to a service URL on the calling thread and reports through
 * two events. The progress event fires after each package with its source length, and the
 * completion event fires once with the batch's package count. The pooled uploader creates one of
 * these for each batch, runs it on its own thread, and uses the completion event to free the slot.
 */
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using System;
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.IO;

namespace CaldeTia.Server.Workers.Network
{
    public delegate void PacakgeUploadedHandler(PackageUploader sender, int packagesize);
    public delegate void PacakgeProgressHandler(PackageUploader sender, int datagramlength);

    public class PackageUploader
    {
        public event PacakgeUploadedHandler PackageUploadCompleted;
        public event PacakgeProgressHandler PackagedUploadProgress;

        /// <summary>
        /// Slot index in the owning pool; the completion handler uses it to clear that slot.
        /// </summary>
        public int Index = -1;

        CloudDataInformation _Info;
        string _Url;
        List<CloudPackage> _Packages;

        public PackageUploader(int index, string url, CloudDataInformation info, List<CloudPackage> packages)
        {
            Index = index;
            _Url = url;
            _Info = info;
            _Packages = packages;
        }

        public void Run()
        {
            int backuplength = _Packages.Count;

            CaldeTiaServiceClient client = new CaldeTiaServiceClient();
            client.Configure(_Url);

            try
            {                
                foreach (CloudPackage package in _Packages)
                {
                    // Packages carrying raw bytes go through the concurrent write; the others send
                    // Len and SData through WriteSec.
                    if (package.Data != null)
                        client.WriteDataConcurrent(_Info, package.Pos, package.Data, package.Pack, package.IsDisk, package.Index);
                    else
                        client.WriteSec(_Info, package.Pos, package.Len, package.SData, package.Pack, package.Index);

                    /* Calculate transfered bytes and notify */
                    PackagedUploadProgress(this, package.SourceLen);
                }

                client.Close();
                Out.Write("$");
            }
            catch (Exception logex)
            {
                // Errors are only written out, and completion still fires after this, so the pool
                // slot is released even when a package fails.
                Out.Write(logex.ToStringComplete());
            }

            /* Notify that we compeleted our work */
            PackageUploadCompleted(this, backuplength);
        }

        internal void Dispose()
        {
            _Packages.Clear();
            _Packages = null;
        }
    }
}
