/*
 * Contract met by the pooled network uploader and the staging writer. Callers queue package
 * batches with AddWorkItem, drive them with Run, poll IsWorking and finish with End. They follow
 * progress through PoolUploadProgress and through counters such as TotalAdded, CurrentPending and
 * WorkPercent.
 */
using System.Collections.Generic;
using CaldeTia.DataModel;

namespace CaldeTia.Server.Workers.Network
{
    public interface IPooledUploader
    {
        event PoolProgressHandler PoolUploadProgress;

        void AddWorkItem(CloudDataInformation info, IEnumerable<CloudPackage> packages);

        bool IsWorking();

        void Run();
        void End();

        int TotalAdded
        {
            get;
            set;
        }

        int TotalUploaded
        {
            get;
        }

        int WorkPercent
        {
            get;
        }

        int CurrentPending
        {
            get;
            set;
        }

        int CurrentTotal
        {
            get;
            set;
        }

        int IdleLatency
        {
            get;
            set;
        }

        int MaxPoolPackageSize
        {
            get;
            set;
        }

        int IdleLatencyMultiplier
        {
            get;
            set;
        }
    }
}
