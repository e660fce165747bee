/*
 * Contract for a backup shard, a message-exchanging worker that is given an operation, a backup
 * set, a machine and a thread index, is started by Run and halted by Stop, and exposes a
 * BackupFinished event.
 */
using System;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;

namespace CaldeTia.Server.Workers.Backup
{
    public enum ShardSmartMode
    {
        Normal,
        SmartFrames,
        DiffgramsOnly
    }

    public interface IBackupShard : IMessageCenter, IMessageReceiver
    {
        event EventHandler BackupFinished;

        bool VCBMode { get; set; }
        string StartPath { get; set; }
        
        BackupOperation Operation { get; set; }
        BackupSet Backup { get; set; }
        int ThreadIndex { get; set; }
        VMachine Machine { get; set; }

        void Run();
        void Stop();
    }
}
