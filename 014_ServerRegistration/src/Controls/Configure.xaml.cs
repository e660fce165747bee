/*
 * This wizard step sets up the backup service's HTTP binding and data folder. Initialize reads the
 * service's exe config next to the start path, fills in the host and port boxes, picks a data
 * folder and opens the data store there. CheckIsValid checks the boxes, reopens and migrates the
 * store at the chosen folder, and replaces the config's appSettings with the binding address and
 * folder. It also publishes the address and port through DataBag. Initialize must run before
 * validation, because both the config handle and the chosen folder come from it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.IO;
using CaldeTia.DataServices.Services;
using CaldeTia.DataModel;
using DorraTec;
using System.Configuration;
using Selriza.Portable.Extensions;
using System.Diagnostics;

namespace ServerRegistration.Controls
{
    public partial class Configure : UserControl, IWizardStep
    {

        /// <summary>
        /// This is null until Initialize opens the service config, and CheckIsValid writes through
        /// it when it is set, so Initialize must run first.
        /// </summary>
        private Configuration _serviceConfig = null;

        /// <summary>
        /// Initialize sets this to the configured DataStorageFolder, resolved against the start
        /// path, or to the default Data folder. CheckIsValid uses it instead of its own default
        /// whenever it is non-empty.
        /// </summary>
        private string _dataFolder = null;

        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        public event EventHandler ContentStateChanged;

        public bool CanMoveNext { get { return true; } }
        public bool AsyncLeave { get { return false; } }
        public bool AsyncDone { get { return false; } }
        /// <summary>
        /// Skipping is allowed only when the shared IsQuickMode flag is set. In that case the
        /// values prefilled by Initialize are the ones that stand.
        /// </summary>
        public bool CanSkip { get { return DataBag.Current.Get<bool>("IsQuickMode"); } }
        public bool CanLeave { get { return true; } }
        /// <summary>
        /// Reading IsValid is not a plain query. Each read runs CheckIsValid, which can rewrite the
        /// text boxes, restart the data store and save the service config.
        /// </summary>
        public bool IsValid { get { return this.CheckIsValid(); } }

        public UserControl GetControl()
        {
            return this;
        }

        public Configure()
        {
            this.InitializeComponent();

            this.Loaded += this.OnControlLoaded;
        }

        void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            CaldeTia.Localization.LocalizationManager.Instance.Localize(this);
        }

        private bool CheckIsValid()
        {
            //clear errors
            if (this.UpdateError(this._serverName, _serverName.Text.Length == 0) ||
                this.UpdateError(this._serverPort, _serverPort.Text.Length == 0))
            {
                // This line is reached when either box is empty. Because || short-circuits, an
                // empty name means the port box is not rechecked and keeps its previous color.
                return false;
            }

            try
            {
                // This only checks that the text parses as an Int32, and the parsed value is
                // thrown away. A non-numeric value or a value too large for Int32 lands in the
                // catch and marks the port box.
                int.Parse(this._serverPort.Text);
            }
            catch
            {
                this.UpdateError(this._serverPort, true);
                return false;
            }

            //clean up
            this._serverName.Text = this._serverName.Text.Replace("http://", string.Empty);
            this._serverName.Text = this._serverName.Text.Replace(":", string.Empty);

            //data folder
            string folder = Path.GetDirectoryName(this.GetStartPath());
            // The data folder is the one chosen in Initialize; by default it is a sibling of the
            // start folder: for C:\App\Svc it is C:\App\Data.
            folder = Path.Combine(folder, "Data");
            // The default computed above is used only if Initialize never set a folder.
            if (!string.IsNullOrEmpty(this._dataFolder))
                folder = this._dataFolder;

            //init repository
            CaldeTia.DataStore.StoreManager.Instance.Shutdown();
            // The store is shut down first because Initialize already opened it, possibly at
            // another folder. It is then reopened at the final folder before Migrate runs against
            // it.
            CaldeTia.DataStore.StoreManager.Instance.Initialize(folder);
            CaldeTia.DataStore.StoreManager.Instance.Migrate("Vertigo.DataServices.Model", "CaldeTia.DataModel");

            //write settings
            if (this._serviceConfig != null)
            {
                // Clear removes every existing appSetting, so the saved file keeps only the two
                // keys added here.
                this._serviceConfig.AppSettings.Settings.Clear();
                this._serviceConfig.AppSettings.Settings.Add("BindingAddress", "http://" + this._serverName.Text + ":" + this._serverPort.Text);
                this._serviceConfig.AppSettings.Settings.Add("DataStorageFolder", folder);
                this._serviceConfig.Save(ConfigurationSaveMode.Full);
            }

            //arrived
            DataBag.Current.Set<string>("BindingAddress", "http://" + this._serverName.Text + ":" + this._serverPort.Text);
            DataBag.Current.Set<string>("HTTPPort", _serverPort.Text);

            return true;
        }

        /// <summary>
        /// Tints the box pink on error and white otherwise. It returns the flag unchanged so a call
        /// can be used directly as a condition.
        /// </summary>
        private bool UpdateError(TextBox target, bool isonerror)
        {
            if (isonerror)
                target.Background = new SolidColorBrush(Color.FromArgb(255, 255, 150, 150));
            else
                target.Background = new SolidColorBrush(Colors.White);

            return isonerror;
        }

        /// <summary>
        /// A failure to open or read the service config is swallowed, so the step still shows with
        /// defaults. A failure to create the folder or open the store is reported in a message box,
        /// and the step is still returned.
        /// </summary>
        public IWizardStep Initialize()
        {
            string startpath = this.GetStartPath();

            string folder = string.Empty;
            string url = string.Empty;

            try
            {
                //get the current service configuration
                ExeConfigurationFileMap map = new ExeConfigurationFileMap();
                // The config file is expected in the start folder itself, not in its parent.
                map.ExeConfigFilename = startpath + "\\CaldeTia.BackupService.exe.config";
                this._serviceConfig = ConfigurationManager.OpenMappedExeConfiguration(map,
                                                                       ConfigurationUserLevel.None);

                //get settings
                foreach (KeyValueConfigurationElement setting in this._serviceConfig.AppSettings.Settings)
                {
                    // If the key appears more than once, the last match wins because each match
                    // overwrites the earlier one.
                    if (setting.Key == "BindingAddress")
                        url = setting.Value;

                    // Path.Combine returns the setting unchanged when it is rooted. A relative
                    // value such as "Data" becomes a subfolder of the start path.
                    if (setting.Key == "DataStorageFolder" && !string.IsNullOrEmpty(setting.Value))
                        folder = Path.Combine(startpath, setting.Value);
                }
            }
            catch (Exception)
            {
            }

            //try another location
            if (string.IsNullOrEmpty(folder))
            {
                // The fallback folder is Data beside the start folder, not inside it.
                folder = Path.GetDirectoryName(startpath);
                folder = Path.Combine(folder, "Data");
            }
            this._dataFolder = folder;

            //get url
            if (!string.IsNullOrEmpty(url))
            {
                // A saved binding address is split back into host and port. With no saved address
                // only the host is filled, and the port box keeps its markup value.
                _serverName.Text = url.GetAddressFromUrl();
                _serverPort.Text = url.GetPortFromUrl();
            }
            else
            {
                _serverName.Text = "0.0.0.0"; //bind all
            }

            //init repository
            try
            {
                Selriza.Windows.IO.Folders.EnsureFolder(folder);
                CaldeTia.DataStore.StoreManager.Instance.Initialize(folder);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            return this;
        }

        /// <summary>
        /// The path comes from the command-line start folder when one was given, and otherwise from
        /// the directory of the current process's main module.
        /// </summary>
        private string GetStartPath()
        {
            if ((Application.Current as App).StartUpPath.Length == 0)
                return Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);

            return (Application.Current as App).StartUpPath;
        }

        public void Leave()
        {
        }

        public void Display()
        {
        }
    }
}
