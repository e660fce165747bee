/*
 * Contract for a worker that processes a data package against a network share or URL. Initialize
 * takes the operation and share and returns a worker. WorkPackage returns a success flag, while
 * WorkPackageAsync returns nothing, and WorkCompleted is the event exposed for finished work.
 */
using System;
using CaldeTia.DataModel;

namespace CaldeTia.Server.Workers.DataPackage
{
    public interface IPackageTargetWorker
    {
        event EventHandler WorkCompleted;

        TaskOperation Operation { get; set; }
        NetworkShare Share { get; set; }
        string Url { get; set; }
        License InstanceLicense { get; set; }
        VMachine Machine { get; set; }

        long WorkloadSize { get; set; }
        long SkippedSize { get; set; }
        string StartupPath { get; set; }
        int AsyncIndex { get; set; }

        IPackageTargetWorker Initialize(TaskOperation operation, NetworkShare share);

        bool WorkPackage();
        void WorkPackageAsync();

        bool Dispose();
    }
}
