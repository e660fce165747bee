/*
 * Runs periodic housekeeping in three stages. It downloads the whole system log, archives entries
 * older than 30 days to a timestamped text file and truncates them from the log, then sends a
 * usage summary through DataReporter. Each stage has its own try block: a failed download leaves a
 * partial buffer, a failed truncate or archive only raises a warning, and a failed report is
 * ignored. WorkPackage returns true in every case.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using System.Xml.Linq;
using CaldeTia.IO;
using System.IO;
using Selriza.Windows.Errors;
using Selriza.Windows.API;
using Selriza.Portable.Extensions;
using System.Security.Cryptography.X509Certificates;
using System.Net.Mail;


namespace CaldeTia.Server.Workers.DataPackage.Workers.Maintenance
{
    public class SystemCleanupWorker : GenericPackageTargetWorker
    {
        public override bool WorkPackage()
        {
            SendMessage("Downloading system logs.");
            int logMaxId = 0;
            List<LogEntry> logStorageBuffer = new List<LogEntry>();
            List<LogEntry> logsminTemporaryLogsStorageBuffer = new List<LogEntry>();
            try
            {
                // The log is fetched in pages, starting from id 0. The loop ends when a call
                // returns null or an empty list.
                logsminTemporaryLogsStorageBuffer = CaldeTiaServiceClient.Instance.GetLogEntries(logMaxId);
                while (logsminTemporaryLogsStorageBuffer != null && logsminTemporaryLogsStorageBuffer.Count != 0)
                {
                    logStorageBuffer.AddRange(logsminTemporaryLogsStorageBuffer);
                    // Each call passes the largest UniqueID buffered so far; after a page holding
                    // ids 1 to 500, the next call passes 500.
                    logMaxId = logStorageBuffer.Max(x => x.UniqueID);
                    logsminTemporaryLogsStorageBuffer = CaldeTiaServiceClient.Instance.GetLogEntries(logMaxId);
                }
            }
            catch { }

            try
            {
                SendMessage(logStorageBuffer.Count.ToString("#,##0") + " entries downloaded. Truncating logs older than 30 days.");
                // Only entries created more than 30 days before now stay in the buffer; newer ones
                // are left in the log.
                logStorageBuffer = logStorageBuffer.Where(x => x.CreationDate < DateTime.Now.AddDays(-30)).ToList();
                if (logStorageBuffer.Count != 0)
                {
                    // TruncateLog gets the largest id among the old entries and runs before the
                    // archive file is written.
                    CaldeTiaServiceClient.Instance.TruncateLog(logStorageBuffer.Max(x => x.UniqueID));
                    // The archive goes to a Data\logs folder placed relative to the operation's
                    // WorkFolder, which is created if absent.
                    string logFileFolder = Path.Combine(((BaseTaskOperation)Operation).WorkFolder + @"..\Data\logs\");
                    Helpers.EnsureFolder(logFileFolder);
                    // The file name carries the local time to the second, so each run normally
                    // writes a new file. AppendText appends if the name already exists.
                    logFileFolder = Path.Combine(logFileFolder, DateTime.Now.ToString("dd_MMM_yyyy_HH_mm_ss") + ".log");
                    using (StreamWriter w = File.AppendText(logFileFolder))
                    {
                        foreach (LogEntry entry in logStorageBuffer)
                        {
                            // Each archived line holds the date, severity, source and text,
                            // separated by tabs.
                            w.WriteLine(entry.CreationDate.ToString("dd/MMM/yyyy HH:mm:ss") + "\t" + entry.SeverityString + "\t" + entry.Source + "\t" + entry.Text);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                SendWarning("Entries cleanup failed. Error was:" + e.Message);
            }

            try
            {
                ReportData();
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Builds one AppData record keyed by the license serial and passes it to
        /// DataReporter.Report. Its named string properties count nodes by technology, machines by
        /// technology and backup sets by start mode, and also give averages and host OS details.
        /// </summary>
        public void ReportData()
        {
            List<VMachine> allMachines = CaldeTiaServiceClient.Instance.GetAllVirtualMachines();
            List<InfrastructureNode> nodes = CaldeTiaServiceClient.Instance.GetInfrastructureNodes();
            List<BackupSet> bckSets = CaldeTiaServiceClient.Instance.GetBackupSets();

            // For example, 4 machines with 10 disks in total give an AverageDisksCount of 2.5. The
            // size average sums SizeInKB over all disks of all machines before dividing by the
            // machine count.
            double averageDatacenterSize = allMachines.Sum(x => x.Disks.Sum(d => d.SizeInKB)) / (double)allMachines.Count;
            double averageDatacentersMachineDisks = allMachines.Sum(x => x.Disks.Count) / (double)allMachines.Count;
            double averageMachinesPerBackup = bckSets.Sum(x => x.Source.Items.Count) / (double)bckSets.Count;

            AppData appData = new AppData();
            appData.ParentId = InstanceLicense.Serial;
            appData.Properties = new List<Property>();

            appData.Properties.Add(new Property() { Name = "LastUpdate", Value = DateTime.Now.ToString("dd/MMM/yyyy HH:mm:ss") });

            appData.Properties.Add(new Property() { Name = "VMWareFullDatacenters", Value = nodes.Where(X => X.Technology == NodeTechnology.VMWare && !X.IsLimitedLicense).Count().ToString() });
            appData.Properties.Add(new Property() { Name = "VMWareFreelDatacenters", Value = nodes.Where(X => X.Technology == NodeTechnology.VMWare && X.IsLimitedLicense).Count().ToString() });
            // Hyper-V nodes are split by IsLocalHost, and VMWare nodes by IsLimitedLicense.
            appData.Properties.Add(new Property() { Name = "HyperVDatacenters", Value = nodes.Where(X => X.Technology == NodeTechnology.HyperV && X.IsLocalHost).Count().ToString() });
            appData.Properties.Add(new Property() { Name = "OffHostHyperVDatacenters", Value = nodes.Where(X => X.Technology == NodeTechnology.HyperV && !X.IsLocalHost).Count().ToString() });

            appData.Properties.Add(new Property() { Name = "VMWareVirtualMachines", Value = allMachines.Where(x => x.ParentTechnology == NodeTechnology.VMWare).Count().ToString() });
            appData.Properties.Add(new Property() { Name = "HyperVVirtualMachines", Value = allMachines.Where(x => x.ParentTechnology == NodeTechnology.HyperV).Count().ToString() });
            appData.Properties.Add(new Property() { Name = "AverageDisksCount", Value = System.Math.Round(averageDatacentersMachineDisks, 2).ToString() });
            appData.Properties.Add(new Property() { Name = "AverageSizeInKB", Value = System.Math.Round(averageDatacenterSize, 2).ToString() });

            appData.Properties.Add(new Property() { Name = "OnDemandBackups", Value = bckSets.Where(x => x.Schedule.StartMode == BackupSetStartMode.OnDemand).Count().ToString() });
            appData.Properties.Add(new Property() { Name = "OnScheduleBackups", Value = bckSets.Where(x => x.Schedule.StartMode == BackupSetStartMode.OnSchedule).Count().ToString() });
            appData.Properties.Add(new Property() { Name = "OnTimerBackups", Value = bckSets.Where(x => x.Schedule.StartMode == BackupSetStartMode.OnTimer).Count().ToString() });
            appData.Properties.Add(new Property() { Name = "AverageMachinesPerBackup", Value = System.Math.Round(averageMachinesPerBackup, 2).ToString() });

            appData.Properties.Add(new Property() { Name = "X64Install", Value = System.Environment.Is64BitOperatingSystem.ToString() });
            appData.Properties.Add(new Property() { Name = "OSInstall", Value = ComputerInformations.GetOSVersion() });

            DataReporter.Report(appData);
        }

        protected override VMachineStatusType GetOperationMachineStatus()
        {
            return VMachineStatusType.None;
        }
    }
}
