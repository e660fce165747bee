/*
 * Runs one or more backup sets from the command line. The first argument is a comma-separated list
 * of backup set ids, and the second is the service address given to the client. Each set is
 * fetched, checked against its start mode, optionally reset, and then handed to a BackupExecutor,
 * which may wait before it runs. Once a Program instance registers itself, messages from
 * MessageManager are echoed to the console and forwarded to the service log. An exception stops
 * the remaining ids and marks the loaded set canceled; afterwards an exit message is logged and
 * the client is shut down.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using CaldeTia.Localization;
using CaldeTia.Server.Workers.Backup;

namespace CaldeTiaBackupExecutor
{
    class Program : IMessageReceiver
    {

        public Program()
        {
            MessageManager.Instance.Add(this);
        }

        static void Main(string[] args)
        {
            Out.Initialize(Console.Title);
            Out.WriteLine("***** CaldeTiaBackupExecutor *****");
            Out.WriteLine("(c) Example Soft Ltd");
            Out.WriteLine("*********************************");

            if (System.Diagnostics.Debugger.IsAttached)
            {
                Out.WriteLine("Ready?");
                Out.ReadLine();
            }

            if (args == null || args.Length < 2)
            {
                return;
            }

            // With "???", the ids are typed at the console instead. Each key's ConsoleKey value is
            // cast to a char until Enter is pressed; for example, ConsoleKey.D1 is 49, which
            // becomes '1'.
            if (args[0] == "???")
            {
                Out.WriteLine("Exec--->???");
                string v = string.Empty;
                while (true)
                {
                    ConsoleKey r = Out.ReadKey().Key;
                    if (r == ConsoleKey.Enter)
                    {
                        break;
                    }
                    v += (char)r;
                }
                args[0] = v;
            }
            Out.WriteLine("ID:" + args[0]);
            Out.WriteLine("URL:" + args[1]);
             

            // Flags are matched by exact string anywhere in args, so they can follow the id and
            // URL arguments.
            bool forcerun = HasParam(args, "--forcerun");
            bool vcbMode = HasParam(args, "vcb");

            if (args == null || args.Length < 2)
            {
                return;
            }

            BackupSet bset = null; 
            try
            {                
                new Program();

                CaldeTiaServiceClient.Instance.Configure(args[1]);
                // Ids run in order, so "5,7" runs set 5 and then set 7. A non-numeric id makes
                // int.Parse throw, and that is handled like any other failure.
                foreach (string id in args[0].Split(','))
                {
                    bset = CaldeTiaServiceClient.Instance.GetBackupSet(int.Parse(id));

                    if (bset == null)
                    {
                        throw new Exception("No backup found with id " + id);
                    }

                    // A set that is not OnDemand still passes this check while its Status is
                    // NeverStarted.
                    if (bset.Schedule.StartMode != BackupSetStartMode.OnDemand && bset.Status != BackupOperationResult.NeverStarted)
                    {
                        throw new Exception("Only OnDemand backups can be runned interactively. Update this backupset to be OnDemand and try again.");
                    }


                    // With --forcerun, the schedule status and run GUID are cleared and saved to
                    // the service before execution starts.
                    if (forcerun)
                    {
                        bset.Schedule.Status = BackupOperationResult.NeverStarted;
                        bset.BackupRunGUID = string.Empty;
                        CaldeTiaServiceClient.Instance.SaveBackupSet(bset, true);
                    }


                    BackupExecutor exec = new BackupExecutor(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), bset);
                    exec.VCBMode = vcbMode;

                    // The executor waits for a green light when the target asks to wait for all
                    // other backup sets or when the license is free.
                    if (bset.Target.WaitForAllOtherBackupsets || CaldeTiaServiceClient.Instance.GetLicenseData().IsFreeLicense)
                    {
                        exec.WaitForGreenLight();
                    }

                    exec.Run();
                }
            }
            catch (Exception e)
            {
                CaldeTiaServiceClient.Instance.Log("CriticalStop", "BackupExecutor", e.Message + "\r\n" + e.StackTrace);
                Out.WriteLine(e.ToString());

                // With no job loaded there is nothing to mark as stopped; the failure is still
                // logged, and the exit log and the service shutdown below still run.
                if (bset != null)
                {
                    bset.Schedule.Status = BackupOperationResult.Canceled;
                    CaldeTiaServiceClient.Instance.SaveBackupSet(bset, true);
                    // A failure while recording failed virtual machines is swallowed, so the exit
                    // log and shutdown still run.
                    try
                    {
                        CaldeTiaServiceClient.Instance.SetBackupsetFailedVirtualMachines(bset.BackupRunGUID, e.Message);
                    }
                    catch
                    {
                    }
                }
            }

            CaldeTiaServiceClient.Instance.Log("Info", "BackupExecutor", LocalizationManager.Instance["EXECUTOR_EXITING"] );
            CaldeTiaServiceClient.ShutDown();
            if (System.Diagnostics.Debugger.IsAttached)
            {
                Out.ReadLine();
            }
        }

        /// <summary>
        /// The comparison is ordinal and case-sensitive.
        /// </summary>
        static bool HasParam(string[] args, string paramname)
        {
            foreach (string arg in args)
            {
               if(arg==paramname)
               {
                   return true ;
               }
            }
            return false ;
        }
        

        public void Receive(MessageType type, string from, string message)
        {
            // Each message is prefixed with the local time, then forwarded to the service log
            // under its type name.
            Out.WriteLine(DateTime.Now.ToLongTimeString() + "=>" + type.ToString() + "=>" + from + "=>" + message);
            CaldeTiaServiceClient.Instance.Log(type.ToString(), from, message);
        }

        /// <summary>
        /// Progress updates are ignored.
        /// </summary>
        public void ReceiveProgress(int progress)
        {
        }

        public int UniqueId { get; set; }

        public bool StopReceive { get; set; }
    }
}
