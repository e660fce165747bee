/*
 * Runs one server instance either under the Windows service manager or in a console, with both
 * modes going through the same OnStart and OnStop pair so startup and shutdown take one path. The
 * install switch relies on ProjectInstaller, which the installer helper finds through its
 * RunInstaller attribute and registers under the same Name constant that ServiceName uses.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.IO;
using System.ServiceProcess;
using System.Threading;
using CaldeTia.Server;

namespace CaldeTia.BackupService
{
    /// <summary>
    /// Hosts the server: reads BindingAddress and DataStorageFolder from its .config, starts a
    /// CaldeTiaInstance and stops it on Ctrl+C or service stop. "--i" installs the service.
    /// </summary>
    public class Program : ServiceBase
    {
        /// <summary>
        /// Shared by ServiceName and ServiceInstaller, so the registered service and the running
        /// one carry one name.
        /// </summary>
        public const string Name = "CaldeTia Server Service";
        private CaldeTiaInstance _instance;

        public Program()
        {
            ServiceName = Name;
        }

        static void Main(string[] args)
        {
            if (Array.IndexOf(args, "--i") != -1)
            {
                ManagedInstallerClass.InstallHelper(new[] { typeof(Program).Assembly.Location });
                return;
            }

            // A service when the Windows service manager starts it; a console program otherwise.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && !Environment.UserInteractive)
            {
                Run(new Program());
                return;
            }

            var program = new Program();
            var stop = new ManualResetEvent(false);
            // Cancel is set so Ctrl+C does not end the process at once; the handler only signals
            // the event, and Main then runs OnStop itself.
            Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
            program.OnStart(args);
            stop.WaitOne();
            program.OnStop();
        }

        protected override void OnStart(string[] args)
        {
            var basefolder = AppDomain.CurrentDomain.BaseDirectory;
            // The setting is resolved against the executable's folder, not the working directory,
            // which differs when the service manager starts the program.
            var datafolder = Path.Combine(basefolder, ConfigurationManager.AppSettings["DataStorageFolder"]);
            _instance = new CaldeTiaInstance();
            _instance.Start(ConfigurationManager.AppSettings["BindingAddress"], datafolder, basefolder, false, false);
        }

        protected override void OnStop()
        {
            _instance.Stop();
        }
    }

    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            Installers.Add(new ServiceProcessInstaller { Account = ServiceAccount.LocalSystem });
            Installers.Add(new ServiceInstaller { ServiceName = Program.Name, StartType = ServiceStartMode.Automatic });
        }
    }
}
