/*
 * Runs queued package batches concurrently on a fixed number of threads. AddWorkItem deep-copies
 * each batch and a clone of its info into two parallel queues. Run loops forever: it sleeps
 * IdleLatency times IdleLatencyMultiplier milliseconds, and when a batch and a free slot are both
 * available it dequeues the pair into a PackageUploader on a new thread. Uploader progress is
 * relayed through PoolUploadProgress and decrements CurrentPending, and completion reopens the
 * slot. Wherever both queues are locked, _Packages is taken first.
 */
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;

namespace CaldeTia.Server.Workers.Network
{
    public delegate void PoolProgressHandler(IPooledUploader sender, int datagramlength);

    public class PooledUploader : IPooledUploader
    {
        const int MAX_POOL_SIZE_MULTIPLIER = 3;

        public event PoolProgressHandler PoolUploadProgress;

        private string _targetUrl = string.Empty;

        /// <summary>
        /// Kept in the same order as _PackageInfos; each dequeue from one is paired with a dequeue
        /// from the other, so the two must stay the same length.
        /// </summary>
        Queue<List<CloudPackage>> _Packages = new Queue<List<CloudPackage>>();
        Queue<CloudDataInformation> _PackageInfos = new Queue<CloudDataInformation>();

        int _maxPools;
        /// <summary>
        /// One entry per slot, with null meaning free; Run fills a slot and the completion handler
        /// clears it.
        /// </summary>
        Thread[] _Pools;
        int _Pending;
        int _Current;

        public PooledUploader(int maxpools, string targetservice)
        {
            _maxPools = maxpools;
            _targetUrl = targetservice;
            _Pools = new Thread[_maxPools];
            // Defaults to 2 ms, but no sleep happens until IdleLatencyMultiplier is also set
            // non-zero, since it starts at 0.
            this.IdleLatency = 2;
        }

        public void Run()
        {
            while (true)
            {
                if (IdleLatency != 0 && IdleLatencyMultiplier != 0)
                    Thread.Sleep(IdleLatency * IdleLatencyMultiplier);

                int freeslot = 0;
                PackageUploader work = null;

                lock (((ICollection)_Packages).SyncRoot)
                {
                    lock (((ICollection)_PackageInfos).SyncRoot)
                    {
                        // A continue here leaves both locks before the next pass, so an empty
                        // queue or a full pool just waits for the next idle sleep.
                        if (_Packages.Count == 0)
                            continue;

                        freeslot = GetNextFreeThread();

                        if (freeslot == -1)
                            continue;

                        work = new PackageUploader(freeslot, _targetUrl, _PackageInfos.Dequeue(), _Packages.Dequeue());
                    }
                }

                Out.Write(freeslot.ToString());

                work.PackageUploadCompleted += new PacakgeUploadedHandler(OnPackageUploadCompleted);
                work.PackagedUploadProgress += new PacakgeProgressHandler(OnPackageUploadProgress);

                // Storing the thread marks the slot busy for GetNextFreeThread until the
                // uploader's completion handler sets it back to null.
                _Pools[freeslot] = new Thread(new ThreadStart(work.Run));
                _Pools[freeslot].Start();
            }
        }

        /// <summary>
        /// Returns the lowest null slot, e.g. with 4 slots and slots 0 and 1 busy it returns 2, or
        /// -1 when all slots are busy.
        /// </summary>
        private int GetNextFreeThread()
        {
            for (int i = 0; i < this._maxPools; i++)
            {
                if (_Pools[i] == null)
                    return i;
            }

            return -1;
        }

        /// <summary>
        /// Called once per package on the uploader's thread; it relays the length and counts the
        /// package as no longer pending.
        /// </summary>
        private void OnPackageUploadProgress(PackageUploader sender, int datagramlength)
        {
            PoolUploadProgress(this, datagramlength);
            CurrentPending--;
        }

        /// <summary>
        /// Runs on the finished uploader's thread; the batch list is released and the slot is
        /// reopened for Run.
        /// </summary>
        private void OnPackageUploadCompleted(PackageUploader sender, int packagesize)
        {
            sender.Dispose();
            _Pools[sender.Index] = null;
        }

        public void End()
        {
        }

        public void AddWorkItem(CloudDataInformation info, IEnumerable<CloudPackage> packages)
        {
            lock (((ICollection)_Packages).SyncRoot)
            {
                lock (((ICollection)_PackageInfos).SyncRoot)
                {
                    /* Clone packages, required due to UCB logic that resets buffers upon Send() */
                    List<CloudPackage> newList = new List<CloudPackage>();

                    foreach (CloudPackage package in packages)
                    {
                        // Only Data is duplicated into a new array; the other fields are assigned
                        // as they are.
                        CloudPackage newPackage = new CloudPackage()
                        {
                            SData = package.SData,
                            Len = package.Len,
                            Pack = package.Pack,
                            Pos = package.Pos,
                            IsDisk = package.IsDisk,
                            Index = package.Index,
                            SourceLen = package.SourceLen
                        };

                        if (package.Data != null)
                        {
                            newPackage.Data = new byte[package.Data.Length];
                            Buffer.BlockCopy(package.Data, 0, newPackage.Data, 0, package.Data.Length);
                        }

                        newList.Add(newPackage);

                        // Counted per package, so TotalUploaded, which is TotalAdded minus
                        // CurrentPending, rises as progress events arrive.
                        TotalAdded++;
                        CurrentPending++;
                    }

                    _PackageInfos.Enqueue(info.Clone());
                    _Packages.Enqueue(newList);
                }
            }

        }

        private void FixPending()
        {
            lock (((ICollection)_Packages).SyncRoot)
            {
                _Pending = _Packages.Count;
            }
        }

        /// <summary>
        /// Reports whether batches are still queued, not whether uploads are still running, and
        /// refreshes _Current for WorkPercent.
        /// </summary>
        public bool IsWorking()
        {
            bool result = false;

            lock (((ICollection)_Packages).SyncRoot)
            {
                _Current = _Packages.Count;
                result = _Current != 0;
            }

            return result;
        }

        public int TotalAdded
        {
            get;
            set;
        }

        /// <summary>
        /// Example: _Pending 10 and _Current 4 give 100 - 40 = 60. When _Pending is 0 it takes the
        /// current count, so the first reading is 0 percent.
        /// </summary>
        public int WorkPercent
        {
            get
            {
                if (_Pending == 0)
                    _Pending = _Current;

                if (_Pending == 0)
                    return 0;

                return 100 - (_Current * 100 / _Pending);
            }
        }

        public int TotalUploaded
        {
            get
            {
                return TotalAdded - CurrentPending;
            }
        }

        public int MaxPoolPackageSize
        {
            get;
            set;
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
