/*
 * Runs the last stage of server setup as a chain of background steps and shows each step's outcome
 * on this page. Display starts a BackgroundWorker with step "1". OnDoWork carries out that step
 * off the UI thread. OnWorkerWorkCompeted then calls SetNext to mark the step green or red, and on
 * success restarts the same worker with the next step number. The steps share their state through
 * _currentStep, _lastFailed and _lastError. Steps run from 1 to 5 in order, the chain stops at the
 * first failure, and step 5 raises ContentRequiresNext.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selriza.Net.Analytics;
using Selriza.Windows.Security;
using CaldeTia.Localization;
using CaldeTia.Server;
using CaldeTia.Server.Network;
using CaldeTia.DataModel;
using License = CaldeTia.DataModel.License;
using CaldeTia.DataStore;
using System.Reflection;
using Selriza.IO.UserSpace;

namespace ServerRegistration.Controls
{
    /// <summary>
    /// Interaction logic for Results.xaml
    /// </summary>
    public partial class Results : UserControl, IWizardStep
    {
        #region events
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        #endregion //events

        #region constructor
        /// <summary>
        /// Initializes a new instance of the Results class.
        /// </summary>
        public Results()
        {
            this.InitializeComponent();
            this.Loaded += this.OnControlLoaded;
        }

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            // Localization runs on Loaded rather than in the constructor, so the named elements
            // from InitializeComponent already exist in the loaded tree.
            LocalizationManager.Instance.Localize(this);
        }
        #endregion //constructor
        #region IWizardStep
        #region Events
        public event EventHandler ContentStateChanged;
        #endregion //events
        #region Properties

        /// <summary>
        /// Gets a value indicating whether [can move next].
        /// </summary>
        /// <value>
        /// <c>true</c> if [can move next]; otherwise, <c>false</c>.
        /// </value>
        public bool CanMoveNext
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether [async leave].
        /// </summary>
        /// <value>
        /// <c>true</c> if [async leave]; otherwise, <c>false</c>.
        /// </value>
        public bool AsyncLeave
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether [async done].
        /// </summary>
        /// <value>
        /// <c>true</c> if [async done]; otherwise, <c>false</c>.
        /// </value>
        public bool AsyncDone
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether [can skip].
        /// </summary>
        /// <value>
        /// <c>true</c> if [can skip]; otherwise, <c>false</c>.
        /// </value>
        public bool CanSkip
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether [can leave].
        /// </summary>
        /// <value>
        /// <c>true</c> if [can leave]; otherwise, <c>false</c>.
        /// </value>
        public bool CanLeave
        {
            // The wizard may not leave this step by itself; the page only moves on through
            // ContentRequiresNext once step 5 completes.
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is valid; otherwise, <c>false</c>.
        /// </value>
        public bool IsValid
        {
            get { return this.CheckIsValid(); }
        }

        /// <summary>
        /// Gets the control.
        /// </summary>
        /// <returns>
        /// Returns the displayed control
        /// </returns>
        public UserControl GetControl()
        {
            return this;
        }
        #endregion //properties

        /// <summary>
        /// Checks the is valid.
        /// </summary>
        /// <returns>True if this is valid</returns>
        private bool CheckIsValid()
        {
            return true;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <returns>Returns the instance initialized</returns>
        public IWizardStep Initialize()
        {
            return this;
        }

        /// <summary>
        /// Leaves this instance.
        /// </summary>
        public void Leave()
        {
        }

        /// <summary>
        /// Displays this instance.
        /// </summary>
        public void Display()
        {
            // The bar stays indeterminate for the whole chain; only a failure in SetNext turns it
            // off.
            _runningBar.IsIndeterminate = true;
            // A new worker is built on each call and created on the UI thread, so its completion
            // handler runs back on the UI thread and may touch the labels.
            _baseWorker = new BackgroundWorker();
            _baseWorker.RunWorkerCompleted += this.OnWorkerWorkCompeted;
            _baseWorker.DoWork += this.OnDoWork;
            // The argument is the step number as a string; OnDoWork switches on it and hands it
            // back as the result.
            _baseWorker.RunWorkerAsync("1");
        }
        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // The step is kept here because reading e.Result in the completion handler throws when
            // the step raised an exception, so the handler falls back to this field to know which
            // label to mark.
            _currentStep = e.Argument.ToString();
            // Only step 3 uses this folder, to locate the backup service executable next to the
            // running program.
            var path = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            
            switch (e.Argument.ToString())
            {
                case "1":
                    try
                    {
                        Proxies.SetupProxyServer(StoreManager.Instance.GetDefaultOrEmpty<ProxyServer>());
                        //netsh http add urlacl url=http://+:49390/ user=DOMAIN\user
                        int httpPort;
                        int.TryParse(DataBag.Current.Get<string>("HTTPPort"), out httpPort);
                        var process = new Process
                                          {
                                              StartInfo =
                                                  {
                                                      WindowStyle = ProcessWindowStyle.Hidden,
                                                      RedirectStandardOutput = false, 
                                                      FileName = "netsh",
                                                      Arguments = "http add urlacl url=http://+:" + httpPort + "/ user=BUILTIN\\Users",
                                                      UseShellExecute = false,
                                                      CreateNoWindow = true 
                                                  }
                                          };

                        // netsh is started but not awaited, so step 1 can complete before the
                        // reservation exists, and a failing netsh does not mark the step as
                        // failed.
                        process.Start();
                        var infrastructures = StoreManager.Instance.GetAll<InfrastructureNode>();
                        // ToList takes a snapshot, so writing each node back through Set does not
                        // alter the sequence being looped over.
                        foreach (var infrastructureNode in infrastructures.ToList())
                        {
                            infrastructureNode.RefreshStatus = ScheduledRefreshStatus.Scheduled;
                            StoreManager.Instance.Set(infrastructureNode);
                        }
                    }
                    catch (Exception exp)
                    {
                        _lastError = Selriza.Portable.Extensions.Exceptions.ToStringComplete(exp, true);
                        _lastFailed = true;
                    }
                    break;
                case "2":
                    // There is no try here, so a null license or a store error ends the worker
                    // with e.Error, and the completion handler marks step "2" through
                    // _currentStep.
                    var license = DataBag.Current.Get<License>("SelectedLicense");

                    ///to ensure license persistance
                    StoreManager.Instance.Drop<License>();
                    // Any stored licenses are dropped first, so the selected one is the only
                    // License left before the store is persisted.
                    StoreManager.Instance.Set(license);
                    StoreManager.Instance.PersistStore();
                    BaseAPI.Track(BaseAPI.HitType.Event, "Plan Activation", license.TypeName, String.Format("{0} - {1}", license.UserCompany, license.UserFullName), "UA-XXXXXXXX-X", 1);

                    // The driver is installed only for a high-end license, and only when the
                    // executing assembly reports the Amd64 processor architecture.
                    if (license.IsHiEndLicense && Assembly.GetExecutingAssembly().GetName().ProcessorArchitecture == ProcessorArchitecture.Amd64)
                    {
                        try
                        {
                            FileSystemFactory.InstallDriver(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location));
                        }
                        catch (Exception exp)
                        {
                            _lastError = Selriza.Portable.Extensions.Exceptions.ToStringComplete(exp, true);
                            // This second assignment replaces the full exception text, so the
                            // failure log for this step holds only the message.
                            _lastError = exp.Message;
                            _lastFailed = true;
                        }
                    }
                    
                    break;
                case "3":
                    try
                    {
                        var newProcess = new Process();
                        newProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
                        newProcess.StartInfo.CreateNoWindow = false;
                        newProcess.StartInfo.RedirectStandardOutput = false;
                        newProcess.StartInfo.FileName = Path.Combine(path, "CaldeTia.BackupService.exe");
                        newProcess.StartInfo.Arguments = "--i";
                        newProcess.StartInfo.UseShellExecute = true;
                        newProcess.Start();
                        // The step blocks until the installer process exits; its exit code is not
                        // checked, so only a failure to start marks step 3 as failed.
                        newProcess.WaitForExit();
                    }
                    catch (Exception exp)
                    {
                        _lastError = Selriza.Portable.Extensions.Exceptions.ToStringComplete(exp, true);
                        _lastFailed = true;
                    }
                    break;
                case "4":
                    // Called from the worker thread, this blocks until the UI dispatcher has
                    // handled its pending higher-priority work.
                    DoEvents();
                    ServiceController[] scServices;
                    scServices = ServiceController.GetServices();

                    foreach (var scTemp in scServices)
                    {

                        // The match is exact. If no service has this name, the loop does nothing
                        // and step 4 counts as succeeded.
                        if (scTemp.ServiceName == "CaldeTia Server Service")
                        {
                            try
                            {
                                // Errors from Stop are swallowed, so a service that is already
                                // stopped still goes on to the wait and the start.
                                scTemp.Stop();
                            }
                            catch
                            {
                            }
                            try{
                                // Waits up to 60 seconds. A timeout or a start failure is
                                // written to _lastError and sets _lastFailed, so this step is
                                // shown as failed.
                                scTemp.WaitForStatus(ServiceControllerStatus.Stopped, new TimeSpan(0, 0, 60));
                                scTemp.Start();
                            }
                            catch (Exception exp)
                            {
                                _lastError = Selriza.Portable.Extensions.Exceptions.ToStringComplete(exp, true);
                                _lastError = exp.Message;
                                _lastFailed = true;
                            }
                        }
                    }
                    break;
            }
            // Handing back the argument is how the completion handler learns which step just
            // finished when no exception occurred.
            e.Result = e.Argument;
        }
        private void OnWorkerWorkCompeted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Error != null)
            {
                _lastError = Selriza.Portable.Extensions.Exceptions.ToStringComplete(e.Error, true);
                _lastFailed = true;
            }
            // The worker is no longer busy when this handler runs, so each case can restart it
            // with the next step. Once _lastFailed is set it stays true, SetNext returns false and
            // the chain stops at that step.
            switch (e.Error != null ? _currentStep : e.Result.ToString())
            {
                case "1":
                    if (this.SetNext("_checkOnlineLabel", "_configureServiceLabel"))
                        _baseWorker.RunWorkerAsync("2");
                    break;
                case "2":
                    if (this.SetNext("_configureServiceLabel", "_installServiceLabel"))
                        _baseWorker.RunWorkerAsync("3");
                    break;
                case "3":
                    if (this.SetNext("_installServiceLabel", "_startServiceLabel"))
                        _baseWorker.RunWorkerAsync("4");
                    break;
                case "4":
                    // The current and next label are the same here, so the last label turns green
                    // and stays visible. Step "5" runs no work in OnDoWork and only returns its
                    // argument.
                    if (this.SetNext("_startServiceLabel", "_startServiceLabel"))
                        _baseWorker.RunWorkerAsync("5");
                    break;
                case "5":
                    // Reaching this case means steps 1 to 4 all passed, so the wizard is asked to
                    // move past this page.
                    ContentRequiresNext(this, null);
                    break;
            }
        }
        private BackgroundWorker _baseWorker;
        private bool _lastFailed;
        private string _currentStep;
        /// <summary>
        /// Both labels are looked up by name, and each must have a TextBlock companion whose name
        /// is the same plus "Gear". The result tells the caller whether to start the next step.
        /// </summary>
        private bool SetNext(string currentlabel, string nextlabel)
        {
            var cLabel = (TextBlock)this.FindName(currentlabel);
            var cLabelGear = (TextBlock)this.FindName(currentlabel + "Gear");

            if (_lastFailed)
            {
                // The log goes to the current working directory, named from the current time down
                // to the second. Two failures within the same second would write to the same file.
                System.IO.File.WriteAllText(".\\server_registration_fail_" + DateTime.Now.ToString("dd_MM_yyyy_HH_mm_ss")  + ".log", this._lastError);
                
                cLabel.Foreground = new SolidColorBrush(Colors.Red);
                cLabelGear.Text = "\xE10A";
                cLabelGear.Foreground = new SolidColorBrush(Colors.Red);
                this._runningBar.IsIndeterminate = false;
                ((Storyboard)this.Resources["ErrorFound"]).Begin();
                // After the failure is shown, the wizard is told through ContentHasFailed; the
                // chain is not resumed from here.
                ContentHasFailed(this, null);
            }
            else
            {
                cLabelGear.Text = "\xE10B";
                cLabelGear.Foreground = new SolidColorBrush(Colors.Green);

                // On success the finished step's gear turns green, and the next step's label and
                // gear are revealed.
                cLabel = (TextBlock)this.FindName(nextlabel);
                cLabelGear = (TextBlock)this.FindName(nextlabel + "Gear");

                cLabel.Opacity = 1;
                cLabelGear.Opacity = 1;
                cLabelGear.Visibility = Visibility.Visible;
            }
            // Lets the dispatcher draw the colour and visibility changes before the next step
            // starts.
            DoEvents();
            return !_lastFailed;
        }
        public static void DoEvents()
        {
            // Invoking an empty delegate at Background priority returns only after the dispatcher
            // has handled queued work of higher priority, such as rendering.
            Application.Current.Dispatcher.Invoke(
                System.Windows.Threading.DispatcherPriority.Background, new Action(delegate { }));
        }
        /// <summary>
        /// Holds the text of the most recent failure; SetNext writes it to the log file.
        /// </summary>
        private string _lastError = string.Empty;
        #endregion //IWizardStep
    }
}
