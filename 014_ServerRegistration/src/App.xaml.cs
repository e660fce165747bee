/*
 * Takes an optional start folder from the first command-line argument and logs unhandled
 * dispatcher exceptions to a file in the working folder. The start folder is read later by the
 * wizard steps when they look for the service configuration.
 */
using System;
using System.Windows;
using Selriza.Portable.Extensions;

namespace ServerRegistration
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        /// <summary>
        /// Stays empty when no argument is given, and Configure then falls back to the folder of
        /// the running executable.
        /// </summary>
        public string StartUpPath = string.Empty;

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args != null && e.Args.Length > 0)
                this.StartUpPath = e.Args[0];

            //catch exceptions
            DispatcherUnhandledException += OnDispatchedUnhandledException;

            base.OnStartup(e);
        }

        void OnDispatchedUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            //logs it to the working folder
            string log = ".\\errors.log";

            // Each exception adds a timestamp, a separator line and the full exception text.
            // Handled is never set, so WPF still treats the exception as unhandled after it has
            // been logged.
            System.IO.File.AppendAllText(log, DateTime.Now.ToString() + "\r\n");
            System.IO.File.AppendAllText(log, "-----------------------------------------\r\n");
            System.IO.File.AppendAllText(log, e.Exception.ToStringComplete(true));
        }
    }
}
