/*
 * Models one queued package operation and its finished copy, both deriving from
 * DataStore.Model.StorableObject, whose CreationDate, LastUpdateDate and ParentID are read by
 * ToCompletePackage. BaseTaskOperation carries the operation's settings and run state. It maps
 * OperationType to a bracketed signature through GetTypeSignature and GetAlternateTypeSignature.
 * It also turns Started, FailCount and Hold into the numeric StateOrder key.
 * TaskOperation.ToCompletePackage copies a live operation into a CompletedTaskOperation property
 * by property.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;

namespace CaldeTia.DataModel
{
    public class BaseTaskOperation : DataStore.Model.StorableObject
    {
        /// <summary>
        /// Source, Result, AlertMailing and Parameters start as new empty objects, so reading them
        /// right after construction needs no null check. Priority starts at Normal. Every other
        /// member keeps its CLR default, for example FailCount 0 and Started false, which makes
        /// StateOrder 0.
        /// </summary>
        public BaseTaskOperation()
        {
            Source = new List<string>();
            Result = new OperationStatistic();
            Priority = OperationPriority.Normal;
            AlertMailing = new Mailing();
            Parameters = new List<Variable>();
        }

        /// <summary>
        /// Several operation types share one signature: Upload and Store both give "[UPLOAD]", and
        /// Index, MergeCloud and StoreStaging all give "[DISK]". Any type not listed here,
        /// including enum values added later, falls to "[MAINTENANCE]".
        /// </summary>
        public string GetTypeSignature()
        {
            switch (OperationType)
            {
                case PackageOperationType.ExchangeMessagesRestore:
                    return "[XEX]";
                case PackageOperationType.Upload:
                case PackageOperationType.Store:
                    return "[UPLOAD]";
                case PackageOperationType.Index:
                case PackageOperationType.MergeCloud:
                case PackageOperationType.StoreStaging:
                    return "[DISK]";
                case PackageOperationType.CRCRebuild:
                    return "[CPU]";
                default:
                    return "[MAINTENANCE]";
            }
        }

        /// <summary>
        /// Store is the only type with a second signature, "[DISK]", alongside its primary
        /// "[UPLOAD]". Every other type returns an empty string, so callers can test for emptiness
        /// to tell whether a second signature exists.
        /// </summary>
        public string GetAlternateTypeSignature()
        {
            switch (OperationType)
            {
                case PackageOperationType.Store:
                    return "[DISK]";
                default:
                    return string.Empty;
            }
        }

        public TaskExecutionMode ExecutionMode { get; set; }
        public List<Variable> Parameters { get; set; }
        public long CalculatedWorkload { get; set; }
        public int FailCount { get; set; }
        public bool Persistent { get; set; }
        public bool SkipFullJob { get; set; }
        public string OptimizationData { get; set; }
        public Mailing AlertMailing { get; set; }
        public bool IsDisasterRecovery { get; set; }
        public OperationPriority Priority { get; set; }
        public bool Async { get; set; }
        public bool Started { get; set; }
        public bool Hold { get; set; }
        public string WorkFolder { get; set; }
        public string FailMessage { get; set; }
        public long Quota { get; set; }
        public double UsedQuota { get; set; }
        public int ParentBackupId { get; set; }
        public string ParentBackupRunGUID { get; set; }
        public string Name { get; set; }
        public List<string> Source { get; set; }
        public string MachineName { get; set; }
        public int TargetNetwork { get; set; }
        public PackageOperationType OperationType { get; set; }
        public bool RemoveLocalInstance { get; set; }
        public OperationStatistic Result { get; set; }
        public string Package { get; set; }
        public bool DefinitiveFail { get; set; }
        public int Progress { get; set; }
        public bool RequireReset { get; set; }

        public NodeTechnology TargetTechnology { get; set; }
        /// <summary>
        /// The checks run in order and the first match wins. Started gives 100 even when FailCount
        /// or Hold are also set. Otherwise FailCount times 10 is returned, so 3 failures give 30,
        /// and 10 failures give 100, tying with a started task. Hold gives 5 only when there are no
        /// failures. A zero or negative FailCount falls through to the Hold check and then to 0.
        /// </summary>
        public int StateOrder
        {
            get
            {
                if (this.Started)
                    return 100;
                if (FailCount > 0)
                    return FailCount * 10;
                if (Hold)
                    return 5;
                return 0;
            }
        }
    }

    public class CompletedTaskOperation : BaseTaskOperation
    {
        public CompletedTaskOperation() { }
    }

    public class TaskOperation : BaseTaskOperation
    {
        /// <summary>
        /// Reference-type members (AlertMailing, Result, Source) are assigned as references, so the
        /// completed copy shares those objects with this task. ExecutionMode, Parameters and
        /// UsedQuota are not assigned, so the copy keeps its constructor values for them: a new
        /// empty Parameters list and defaults for the other two.
        /// </summary>
        public CompletedTaskOperation ToCompletePackage()
        {
            return new CompletedTaskOperation()
            {
                AlertMailing = this.AlertMailing,
                Async = this.Async,
                CreationDate = this.CreationDate,
                DefinitiveFail = this.DefinitiveFail,
                FailCount = this.FailCount,
                FailMessage = this.FailMessage,
                Hold = this.Hold,
                IsDisasterRecovery = this.IsDisasterRecovery,
                LastUpdateDate = this.LastUpdateDate,
                MachineName = this.MachineName,
                Name = this.Name,
                OperationType = this.OperationType,
                OptimizationData = this.OptimizationData,
                Package = this.Package,
                ParentBackupId = this.ParentBackupId,
                ParentBackupRunGUID = this.ParentBackupRunGUID,
                ParentID = this.ParentID,
                Persistent = this.Persistent,
                Priority = this.Priority,
                Progress = this.Progress,
                Quota = this.Quota,
                RemoveLocalInstance = this.RemoveLocalInstance,
                RequireReset = this.RequireReset,
                Result = this.Result,
                SkipFullJob = this.SkipFullJob,
                Source = this.Source,
                Started = this.Started,
                TargetNetwork = this.TargetNetwork,
                WorkFolder = this.WorkFolder,
                TargetTechnology = this.TargetTechnology,
                CalculatedWorkload = this.CalculatedWorkload
            };
        }
    }
}
