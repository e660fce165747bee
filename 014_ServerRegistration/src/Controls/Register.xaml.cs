using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using CaldeTia.DataServices.Services;
using CaldeTia.DataModel;
using System.Windows;
using CaldeTia.Localization;
using System.ComponentModel;
using System.Configuration;
using System.Text.RegularExpressions;

namespace ServerRegistration.Controls
{
    using System.Collections.Generic;
    using CaldeTia.DataModel;
    using CaldeTia.DataStore;


    /// <summary>
    /// Interaction logic for Register.xaml
    /// </summary>
    public partial class Register : UserControl, IWizardStep
    {
        private SelrizaService _Service = new SelrizaService();        
        /// <summary>
        /// AsyncLeave is true, so after Leave the wizard waits on _asyncDone. _asyncFailed carries
        /// a service error into the next IsValid.
        /// </summary>
        bool _asyncDone;
        bool _asyncFailed;
        BackgroundWorker _baseWorker;
        License _License;

        #region Events
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        public event EventHandler ContentStateChanged;
        #endregion

        #region Constructors
        public Register()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(OnControlLoaded);
        }       
        #endregion

        #region Events Handlers

        private void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            LocalizationManager.Instance.Localize(this);
        }

        #endregion

        #region IWizardStep Members

        /// <summary>
        /// Gets a value indicating whether this instance can move next.
        /// </summary>
        /// <value><c>true</c> if this instance can move next; otherwise, <c>false</c>.</value>
        public bool CanMoveNext
        {
            get { return true; }
        }


        /// <summary>
        /// Gets a value indicating whether the leaving operation is asynchronous.
        /// </summary>
        /// <value><c>true</c> if the leaving operations is done; otherwise, <c>false</c>.</value>
        public bool AsyncLeave
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether the asynchronous leaving operation is done.
        /// </summary>
        /// <value><c>true</c> if the asynchronous leaving operations is done; otherwise, <c>false</c>.</value>
        public bool AsyncDone
        {
            get { return _asyncDone; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance can skip.
        /// </summary>
        /// <value><c>true</c> if this instance can skip; otherwise, <c>false</c>.</value>
        public bool CanSkip
        {
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this instace can leave.
        /// </summary>
        /// <value><c>true</c> if this instance can leave; otherwise, <c>false</c>.</value>
        public bool CanLeave
        {
            get { return true; }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is valid.
        /// </summary>
        /// <value><c>true</c> if this instance is valid; otherwise, <c>false</c>.</value>
        public bool IsValid
        {
            get { return CheckIsValid(); }
        }

        /// <summary>
        /// Gets this instance as a user control.
        /// </summary>
        /// <returns></returns>
        public UserControl GetControl() { return this; }

        private bool CheckIsValid()
        {
            // It's an async stopped
            if (_asyncFailed)
            {
                // One-shot: the error blocks a single validation, then the next attempt is checked
                // normally.
                _asyncFailed = false;
                return false;
            }

            UpdateError(_Email, false);
            if (!CheckMail(_Email.Text))
            {
                UpdateError(_Email, true);
                return false;
            }

            // Whitespace-only input is rejected, but the untrimmed password is what gets sent.
            return (_Email.Text.Trim().Length != 0 && _Password.Password.Trim().Length != 0);
        }


        private bool UpdateError(TextBox target, bool isonerror)
        {
            if (isonerror)
            {
                target.Background = new SolidColorBrush(Color.FromArgb(255, 255, 190,105));
            }
            else
            {
                target.Background = new SolidColorBrush(Colors.White);
            }
            return isonerror;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <returns>this iWizardStep object</returns>
        public IWizardStep Initialize()
        {
            // Get DataStore path
            string path = String.Empty;
            // An empty StartUpPath falls back to the folder of the running executable.
            if (((App)Application.Current).StartUpPath.Length == 0)
                path = System.IO.Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            else
                path = ((App)Application.Current).StartUpPath;

            try
            {
                // Read DataStore path
                ExeConfigurationFileMap fileMap = new ExeConfigurationFileMap { ExeConfigFilename = path + "\\CaldeTia.BackupService.exe.config" };
                Configuration config = ConfigurationManager.OpenMappedExeConfiguration(fileMap, ConfigurationUserLevel.None);
                foreach (KeyValueConfigurationElement element in config.AppSettings.Settings)
                {
                    if (element.Key == "DataStorageFolder")
                    {
                        // Get License Object
                        CaldeTia.DataStore.StoreManager.Instance.Initialize(element.Value);
                        _License = CaldeTia.DataStore.StoreManager.Instance.GetDefaultOrEmpty<License>();
                        _Email.Text = _License.Email;
                    }
                }
            }
            catch { };

            return this;
        }

        private bool CheckMail(string email)
        {
            if (string.IsNullOrEmpty(email))
            {
                return false;
            }
            string patternStrict = @"^(?!\.)(""([^""\r\\]|\\[""\r\\])*""|([-a-z0-9!#$%&'*+/=?^_`{|}~]|(?<!\.)\.)*)(?<!\.)@[a-z0-9][\w\.-]*[a-z0-9]\.[a-z][a-z\.]*[a-z]$";
            Regex reStrict = new Regex(patternStrict, RegexOptions.IgnoreCase);
            return reStrict.IsMatch(email);
        }

        /// <summary>
        /// Leaves this instance.
        /// </summary>
        public void Leave()
        {
            _asyncDone = false;
            _asyncFailed = false;
            // Disable User Interaction
            _Email.IsEnabled = false;
            _Password.IsEnabled = false;
            _errorText.Visibility = Visibility.Hidden;
            // WorkBar indeterminate
            _workBar.Visibility = Visibility.Visible;
            _workBar.IsIndeterminate = true;
            // Launch a thread to wait for the server return
            // Check if we have the new email. If yes, ignore previous result.
            if (_License != null)
            {
                // The saved licence is kept only if email, machine name and OS version string all
                // still match. Otherwise it is not merged into the fetched plans.
                if ((_License.Email != _Email.Text) || (Environment.MachineName != _License.Machine) || (Environment.OSVersion.ToString() != _License.OS))
                    _License = null;
            }
            _baseWorker = new BackgroundWorker();
            _baseWorker.DoWork += new DoWorkEventHandler(OnDoWork);
            _baseWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(OnWorkCompleted);
            // Credentials are copied into the argument because the worker thread must not read WPF
            // controls owned by the UI thread.
            _baseWorker.RunWorkerAsync(new string[] { _Email.Text, _Password.Password });

        }

        /// <summary>
        /// Event triggered when the server returns
        /// </summary>     
        private void OnWorkCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Restore User Interaction
            _workBar.Visibility = Visibility.Hidden;
            _workBar.IsIndeterminate = false;
            // A non-empty LastMessage is the only failure signal checked here.
            if (!String.IsNullOrEmpty(_Service.LastMessage))
            {
                _errorText.Visibility = Visibility.Visible;
                _errorText.Text = _Service.LastMessage;
                _asyncFailed = true;
            }
            _Email.IsEnabled = true;
            _Password.IsEnabled = true;
            // Set last, after the error state and the controls are restored, because the wizard
            // proceeds once this is true.
            _asyncDone = true;
        }

        /// <summary>
        /// Event triggered on asynchronous call
        /// </summary>        
        private void OnDoWork(object sender, DoWorkEventArgs e)
        {
            // Ask SELRIZA to get the plan/s
            string[] loginPassword = (string[])e.Argument;
            List<License> perhaps = _Service.GetUserPlans(loginPassword[0], loginPassword[1]);
            if (perhaps == null)
            {
                // With no plans returned, "licenses" is left as it was.
                return;
            }
            foreach(License license in perhaps)
            {
                // If the service already returns the saved serial, the local copy is dropped to
                // avoid a duplicate. Otherwise it is appended to the list.
                if (_License!=null && license.Serial == _License.Serial)
                {
                    _License = null;
                    break;
                }
            }
            if (_License != null)
            {
                perhaps.Add(_License);
            }
            // Later steps read the plan list from this key.
            DataBag.Current.Set("licenses", perhaps);
        }

        /// <summary>
        /// Displays this instance.
        /// </summary>
        public void Display() { }
               
        #endregion
    }
}
