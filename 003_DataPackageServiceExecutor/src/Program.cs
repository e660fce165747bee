/*
 * Runs one data package task from the command line. The arguments supply a task id, a root fiscal
 * code and a connection string. The shared service client is configured, the task is fetched and
 * handed to DataPackageService, and a profiling audit record is sent before the client is shut
 * down. A Program instance registers with MessageManager so that messages sent to it are echoed to
 * the console and forwarded to the service log.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Selriza.Logging.Messaging;
using CaldeTia.DataModel;
using CaldeTia.DataServices.Client;
using Selriza.Portable.Extensions;
using CaldeTia.Server.Workers.DataPackage;
using System.Diagnostics;
using CaldeTia.Server;

namespace DataPackageServiceExecutor
{
    class Program: IMessageReceiver
    {
        #region Properties
        public int UniqueId { get; set; }

        public bool StopReceive { get; set; }
        #endregion

        #region Constructors
        public Program()
        {
            // Registering here means that creating an instance in Main is enough to turn on
            // message forwarding.
            MessageManager.Instance.Add(this);
        }
        #endregion

        #region Methods

        static void Main(string[] args)
        {
            Out.Initialize(Console.Title);
            Out.WriteLine("****** DataPackageServiceExecutor *****");
            Out.WriteLine("(c) Contoso Ltd");
            Out.WriteLine("***************************************");

            // With no arguments, nothing runs beyond the banner.
            if (args == null || args.Length == 0) return;

            string taskId = args[0];

            // Keys are read until Enter and cast from their ConsoleKey value, so pressing 1, 2 and
            // Enter gives "12", which replaces the task id if anything was typed.
            if (Debugger.IsAttached || taskId == "???")
            {
                Out.WriteLine("[" + args[2] + "] --> Ready? --> "+taskId);
                string input = string.Empty;

                while (true)
                {
                    var key = Out.ReadKey().Key;
                    if (key == ConsoleKey.Enter)
                        break;
                    input += (char)key;
                }

                if (!string.IsNullOrEmpty(input))
                taskId = input;
            }

            // This mode blocks on a line from standard input and exits without contacting the
            // service.
            if (taskId == "-wait")
            {
                System.Console.WriteLine("Waiting for signal. Please do not touch");
                System.Console.ReadLine();
                return;
            }

            string rootFiscalCode = args[1];
            string connectionString = args[2];

            // The task starts as an empty object so that the catch block can read OperationType if
            // the fetch throws.
            var task = new TaskOperation();

            AuditToken audit = new AuditToken();
            audit.Type = AuditTypes.Profiling;
            audit.Value = 1;

            try
            {
                Program p = new Program();

                CaldeTiaServiceClient.Instance.Configure(connectionString);

                CaldeTiaServiceClient.Instance.Log("Info", "DataPackageServiceExecutor", "Retrieving data for task with id=" + taskId);
                // int.Parse throws on a non-numeric id, and the catch block below handles it.
                task = CaldeTiaServiceClient.Instance.GetDataPackage(int.Parse(taskId));

                // Returning here also skips the audit and shutdown that follow the try block.
                if(task.IsNew())
                {
                    CaldeTiaServiceClient.Instance.Log("CriticalStop", "DataPackageServiceExecutor", "Task with id=" + taskId + " not found.");
                    return;
                }

                audit.Source = task.OperationType.ToString();

                DataPackageService dps = new DataPackageService().Initialize();

                dps.OperatePackage(task);

                // The audit can be marked failed even when no exception occurred.
                if (task.DefinitiveFail) audit.SourceFailed = true;

                CaldeTiaServiceClient.Instance.Log("Info", task.OperationType.ToString(), "DataPackageServiceExecutor execution terminated.");
            }
            catch(Exception ex)
            {
                CaldeTiaServiceClient.Instance.Log("CriticalStop", task.OperationType.ToString(), ex.ToStringComplete());
                audit.SourceFailed = true;

                if (task != null)
                {
                    // Started is cleared and the task is written back through UpdateTask.
                    task.Started = false;
                    CaldeTiaServiceClient.Instance.UpdateTask(task);

                    audit.Source = task.OperationType.ToString();
                }

                if (Debugger.IsAttached)
                {
                    Console.WriteLine(ex.Message);
                    Console.ReadLine();
                }
            }

            // This runs after both success and a handled exception, and any error here is
            // swallowed so the process still ends.
            try
            {
                CaldeTiaServiceClient.Instance.Audit(audit);
                CaldeTiaServiceClient.ShutDown();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Each message gets a timestamped console line and is also logged through the client.
        /// </summary>
        public void Receive(MessageType type, string from, string message)
        {
            Out.WriteLine(DateTime.Now.ToLongTimeString() + "=>" + type.ToString() + "=>" + from + "=>" + message);
            CaldeTiaServiceClient.Instance.Log(type.ToString(), from, message);
        }

        /// <summary>
        /// Progress reports are ignored.
        /// </summary>
        public void ReceiveProgress(int progress)
        {
        }
        #endregion
    }
}
