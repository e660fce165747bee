/*
 * Entry point that points a data-service client at the server named by the first argument and runs
 * a persistent data-package service, optionally in single-run mode. The Program instance registers
 * itself with the message manager, so messages raised during the run are printed with a timestamp
 * and forwarded to the client's log. With no arguments nothing runs, and "-wait" only blocks on
 * console input. Unhandled errors are logged as a critical stop before the process exits.
 */
using System;
using System.Threading;
using System.Diagnostics;
using Selriza.Logging.Messaging;
using Selriza.Portable.Extensions;
using CaldeTia.DataServices.Client;
using CaldeTia.Server.Workers.DataPackage;

namespace PersistentPackageExecutor
{
    class Program : IMessageReceiver
    {
        static void Main(string[] args)
        {
            Out.Initialize(Console.Title);

            Out.WriteLine("***** PersistentPackageExecutor *****");
            Out.WriteLine("(c) Contoso Ltd");
            Out.WriteLine("***************************************");

            if (Debugger.IsAttached)
            {
                Out.WriteLine("Ready?");
                Out.ReadLine();
            }

            if (args == null || args.Length == 0)
            {
                return;
            }

            if (args[0] == "-wait")
            {
                Console.WriteLine("Waiting for signal. Please do not touch");
                Console.ReadLine();
                return;
            }

            bool onlyOne = false;
            // "-onlyone" counts only as the second of exactly two arguments.
            if (args.Length == 2 && args[1] == "-onlyone")
            {
                Console.WriteLine("Only one will be executed.");
                Console.ReadLine();
                onlyOne = true;
            }

            try
            {
                Out.WriteLine("VR SERVER:" + args[0]);

                // Constructing the instance registers it as a message receiver for the rest of the
                // run.
                Program p = new Program();

                // This must come before the service runs, because Receive logs through this
                // client.
                CaldeTiaServiceClient.Instance.Configure(args[0]);

                ((DataPackageService)new PesistentDataPackageService()).Run(onlyOne);
               
                if (Debugger.IsAttached)
                {
                    Console.ReadLine();
                }

                CaldeTiaServiceClient.Instance.Log("Info", "PersistentPackageExecutor", "PersistentPackageExecutor exiting loop.");

                CaldeTiaServiceClient.ShutDown();
            }
            catch (ThreadAbortException)
            {
                // ResetAbort stops the abort from being rethrown at the end of this catch, so Main
                // returns normally.
                Thread.ResetAbort();
            }
            catch (Exception ex)
            {
                CaldeTiaServiceClient.Instance.Log("CriticalStop", "PersistentPackageExecutor", ex.ToStringComplete(true));
                Out.WriteLine(ex.ToStringComplete(true));
                Environment.Exit(0);
            }
        }

        public int UniqueId { get; set; }

        public bool StopReceive { get; set; }

        public Program()
        {
            MessageManager.Instance.Add(this);
        }

        public void Receive(MessageType type, String from, String message)
        {
            Out.WriteLine(DateTime.Now.ToLongTimeString() + "=>" + type + "=>" + from + "=>" + message);

            CaldeTiaServiceClient.Instance.Log(type.ToString(), from, message);
        }


        public void ReceiveProgress(int progress)
        {
        }
    }
}
