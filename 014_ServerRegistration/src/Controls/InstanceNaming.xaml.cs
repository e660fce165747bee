/*
 * This wizard step gives the selected license an instance name. It reads the License kept in
 * DataBag under "SelectedLicense" and puts a name into the text box. On validation it sanitizes
 * and length-limits the name and asks SelrizaService whether the name is available. An accepted
 * name is stored on the license, which is saved back to DataBag, and also stored as a plain
 * "InstanceName" string. CanSkip also fills the text box, so reading it changes what the user
 * sees.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using CaldeTia.DataServices.Services;
using CaldeTia.DataModel;
using License = CaldeTia.DataModel.License;
using System.Windows.Controls.Primitives;
using System.ComponentModel;
using DorraTec;
using CaldeTia.IO;

namespace ServerRegistration.Controls
{
    /// <summary>
    /// Interaction logic for InstanceNaming.xaml
    /// </summary>
    public partial class InstanceNaming : UserControl, IWizardStep
    {
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        public event EventHandler ContentStateChanged;

        public bool CanMoveNext { get { return true; } }
        public bool AsyncLeave { get { return false; } }
        public bool AsyncDone { get { return false; } }
        public bool CanSkip
        {
            get
            {
                // Display runs first so that a name already on the license shows in the box before
                // the skip decision is made.
                Display();

                string name = DataBag.Current.Get<License>("SelectedLicense").InstanceName;

                if (string.IsNullOrEmpty(name))
                {
                    // In quick mode with no saved name, the machine name is placed in the box and
                    // the step counts as skippable. Without quick mode the user has to type a
                    // name.
                    if (DataBag.Current.Get<bool>("IsQuickMode"))
                    {
                        _instanceName.Text = Environment.MachineName;
                        return true;
                    }

                    return false;
                }

                _instanceName.Text = name;
                return true;
            }
        }

        public bool CanLeave { get { return true; } }
        public bool IsValid { get { return this.CheckIsValid(); } }

        private SelrizaService _Service = new SelrizaService();

        private bool _asyncDone;
        private bool _asyncFailed;
        private BackgroundWorker _baseWorker;

        public UserControl GetControl()
        {
            return this;
        }

        public InstanceNaming()
        {
            this.InitializeComponent();

            this.Loaded += this.OnControlLoaded;
        }

        void OnControlLoaded(object sender, RoutedEventArgs e)
        {
            CaldeTia.Localization.LocalizationManager.Instance.Localize(this);
        }

        #region interface members

        /// <summary>
        /// The steps run in order: clear the highlight, sanitize, truncate, check the length, then
        /// check uniqueness. Only a name that passes all of them is written back to the license.
        /// </summary>
        private bool CheckIsValid()
        {
            this.UpdateError(this._instanceName, false);
            this._instanceName.Text = Helpers.GetSafeName(_instanceName.Text);
            // Names longer than 128 characters are cut to their first 128, for example 200
            // characters become 128.
            if (this._instanceName.Text.Length > 128)
                this._instanceName.Text = this._instanceName.Text.Substring(0, 128);

            // After trimming, more than five characters are required. "srv01" (five) fails and
            // "srv001" (six) passes. The error label is not touched on this path.
            if (this._instanceName.Text.Trim().Length <= 5)
            {
                UpdateError(_instanceName, true);
                return false;
            }

            // The label is hidden before the remote check so that it only ever reflects the
            // uniqueness result.
            this._errorLabel.Visibility = Visibility.Collapsed;

            //is it unique?
            License license = DataBag.Current.Get<License>("SelectedLicense");

            SelrizaService rs = new SelrizaService();

            // A false result means the name is not accepted. The box is tinted and the error label
            // is shown.
            if (!rs.InstanceNameCheck(this._instanceName.Text))
            {
                this.UpdateError(this._instanceName, true);

                this._errorLabel.Visibility = Visibility.Visible;
                return false;
            }

            // The same license object is changed and then stored again, so later steps can read
            // the name either from the license or from the "InstanceName" entry.
            license.InstanceName = this._instanceName.Text;

            DataBag.Current.Set<License>("SelectedLicense", license);
            DataBag.Current.Set<string>("InstanceName", license.InstanceName);

            return true;
        }

        /// <summary>
        /// Tints the box orange on error and white otherwise, and returns the flag so callers can
        /// use it in conditions.
        /// </summary>
        private bool UpdateError(TextBox target, bool isonerror)
        {
            if (isonerror)
                target.Background = new SolidColorBrush(Color.FromArgb(255, 255, 190, 105));
            else
                target.Background = new SolidColorBrush(Colors.White);

            return isonerror;
        }

        public IWizardStep Initialize()
        {
            return this;
        }

        public void Leave()
        {
        }

        /// <summary>
        /// The box is overwritten only when the license has a non-empty name, so text the user
        /// typed is kept otherwise.
        /// </summary>
        public void Display()
        {
            License license = DataBag.Current.Get<License>("SelectedLicense");
            if (license != null && !String.IsNullOrEmpty(license.InstanceName))
            {
                _instanceName.Text = license.InstanceName;
            }
        }

        #endregion
    }
}
