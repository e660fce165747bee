/*
 * Relays progress written by other processes: every 30 seconds it reads progress.log in each
 * watched folder, sends the number as the progress of the matching uid, and deletes the file.
 * Before the loop it deletes the executor log, and it deletes the per-backup log once that log is
 * older than DaysRoll days. Watch never returns, so it blocks whichever thread calls it.
 */
using Selriza.Logging.Messaging;
using System;
using System.IO;
using System.Threading;

namespace CaldeTia.Server.Workers
{
    /* Watch progress file and update visualization for progress where it's present */
    public class ProgressWatchdog
    {
        public string StartupPath = string.Empty;
        public string BackupName = string.Empty;

        /// <summary>
        /// Parallel arrays in which Folders[i] reports under Uids[i], so Uids must be at least as
        /// long as Folders.
        /// </summary>
        public string[] Folders;
        public int[] Uids;
        public int DaysRoll;

        public ProgressWatchdog(string startuppath, string backupname, string[] folder, int[] uids, int daysroll)
        {
            StartupPath = startuppath;
            this.Folders = folder;
            this.Uids = uids;
            this.DaysRoll = daysroll;
            this.BackupName = AsFile(backupname);
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, underscore and hyphen, e.g. "Daily Backup #2" becomes
        /// "DailyBackup2", which then names the log file.
        /// </summary>
        private string AsFile(string backupname)
        {
            string allowed = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz1234567890_-";
            string ret = string.Empty;

            for (int i = 0; i < backupname.Length; i++)
            {
                if (allowed.IndexOf(backupname[i]) != -1)
                    ret += backupname[i];
            }

            return ret;
        }

        public void Watch()
        {
            string stderrlog = Path.Combine(StartupPath, "executor.log");
            string stdoutlog = Path.Combine(StartupPath, BackupName + ".log");

            try
            {
                /* Roll logs */
                if (File.Exists(stdoutlog))
                {
                    // Compares the creation time, so a log created more than DaysRoll days ago is
                    // deleted however recently it was written.
                    if (new FileInfo(stdoutlog).CreationTime < DateTime.Now.AddDays(-DaysRoll))
                    {
                        File.Delete(stdoutlog);
                    }
                }

                if (File.Exists(stderrlog))
                {
                    File.Delete(stderrlog);
                }
            }
            catch
            {
            }

            while (true)
            {
                Thread.Sleep(30 * 1000);

                for (int i = 0; i < Folders.Length; i++)
                {
                    if (Directory.Exists(Folders[i]) == false)
                        continue;

                    string targetLogFile = Path.Combine(Folders[i], "progress.log");

                    if (File.Exists(targetLogFile))
                    {
                        try
                        {
                            // A file that does not parse as an integer stays in place and is
                            // retried on the next pass, because the exception skips the delete.
                            string txt = File.ReadAllText(targetLogFile).Trim();
                            Selriza.Logging.Messaging.MessageManager.Instance.SendProgress(Uids[i], int.Parse(txt));
                            File.Delete(targetLogFile);
                        }
                        catch
                        {
                        }
                    }
                }
            }
        }
    }
}
