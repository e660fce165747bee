/*
 * Two wizard steps for server registration: picking a license, and naming the security
 * administrator. Licenses reads the "licenses" list from the shared DataBag and shows it. On
 * validation it writes either the chosen row or this machine's matching license back as
 * "SelectedLicense". SecurityAdmin loads the stored domains and any root user in Initialize, and
 * preselects a domain in Display. On validation it authenticates the typed credentials against the
 * chosen domain, then saves that user as root and persists the store. Initialize is expected
 * before Display, since it wires the selection handler and creates the admin object that
 * CheckIsValid fills in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using System.ComponentModel;

using System.Windows.Media;
using CaldeTia.DataModel;
using License = CaldeTia.DataModel.License;
using CaldeTia.DataServices.Services;
using System.Windows.Documents;
using System.Windows.Media.Animation;
using System.Windows;
using Selriza.Windows.IO;
using Selriza.Net.Analytics;
using CaldeTia.DataStore;
using ServerRegistration;
using System.Xml.Serialization;
using System.Windows.Markup;

namespace ServerRegistration.Controls
{
    #region Controls
    public partial class Licenses : UserControl, IWizardStep
    {

        SelrizaService _Service = new SelrizaService();

        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        bool _asyncDone;
        bool _asyncFailed;
        BackgroundWorker _baseWorker;
        #region Methods
        public Licenses()
        {
            this.InitializeComponent();
            this.Loaded += (o, e) =>
                {
                    CaldeTia.Localization.LocalizationManager.Instance.Localize(this);
                };
        }

        public event EventHandler ContentStateChanged;
        #endregion

        #region WizardStepInterface
        public bool CanMoveNext
        {
            get
            {
                // SelectedIndex is -1 while no plan row is selected, so moving on needs an
                // explicit pick.
                return (this._plansList.SelectedIndex != -1);
            }
        }

        public bool AsyncLeave
        {
            get { return false; }
        }

        public bool AsyncDone
        {
            get { return false; }
        }

        public bool CanSkip
        {
            get { 
                // The step is skipped only when a stored license matches this computer on both
                // Machine name and the full OSVersion string. A license with the same machine name
                // but recorded under another OS version string does not count. A null or empty
                // list never allows skipping.
                var l = DataBag.Current.Get<List<License>>("licenses");
                if (l == null || l.Count == 0)
                    return false;

                return DataBag.Current.Get<List<License>>("licenses").Where(x => x.Machine == Environment.MachineName && x.OS == Environment.OSVersion.ToString()).Count() > 0;
            }
        }

        public bool CanLeave
        {
            get { return true; }
        }

        public bool IsValid
        {
            get { return this.CheckIsValid(); }
        }

        public UserControl GetControl()
        {
            return this;
        }

        private bool CheckIsValid()
        {
            // When skippable, the matching license is stored even though the user never saw the
            // list; CanSkip has just proved that First will find one.
            if (this.CanSkip)
            {
                DataBag.Current.Set<License>("SelectedLicense", DataBag.Current.Get<List<License>>("licenses").Where(x => x.Machine == Environment.MachineName && x.OS == Environment.OSVersion.ToString()).First());
                return true;
            }

            if (this._plansList.SelectedIndex == -1)
                return false;

            // The row is cast to License because Display binds ItemsSource to the same "licenses"
            // list.
            DataBag.Current.Set<License>("SelectedLicense", (License)this._plansList.Items[this._plansList.SelectedIndex]);
            return true;
        }

        /// <summary>
        /// Tints the box orange on error and white otherwise, returning the flag so callers can
        /// test and mark in one expression.
        /// </summary>
        private bool UpdateError(TextBox target, bool isonerror)
        {
            if (isonerror)
            {
                target.Background = new SolidColorBrush(Color.FromArgb(255, 255, 190, 105));
            }
            else
            {
                target.Background = new SolidColorBrush(Colors.White);
            }
            return isonerror;
        }
        public IWizardStep Initialize()
        {
            // Each selection change re-raises ContentStateChanged so the wizard re-reads
            // CanMoveNext and IsValid.
            this._plansList.SelectionChanged += (s, e) =>
                {
                    this.ContentStateChanged(this, null);
                };


            return this;
        }

        public void Leave()
        {

        }

        public void Display()
        {
            // A null or empty list shows the no-plan label and leaves the list unbound.
            var lics = DataBag.Current.Get<List<License>>("licenses");
            if (lics == null || lics.Count == 0)
            {
                this._noplanLabel.Visibility = Visibility.Visible;
            }
            else
            {
                // nssigned holds the licenses with no Signature. If every license is signed, the
                // label is shown even though the list still displays them. For example, three
                // signed licenses give three rows plus a visible label.
                var nssigned = DataBag.Current.Get<List<License>>("licenses").Where(x => string.IsNullOrEmpty(x.Signature)).ToList();
                // ItemsSource is cleared before reassigning so the list rebinds even when DataBag
                // returns the same list instance.
                this._plansList.ItemsSource = null;
                this._plansList.ItemsSource = DataBag.Current.Get<List<License>>("licenses");
                if (nssigned.Count == 0)
                {
                    this._noplanLabel.Visibility = Visibility.Visible;
                }
                else
                {
                    this._noplanLabel.Visibility = Visibility.Collapsed;
                }
            }

            // Raised after binding so the wizard re-evaluates the step against the refreshed list.
            this.ContentStateChanged(this, null);
        }

        #endregion
    }
    public partial class SecurityAdmin : UserControl, IWizardStep
    {
        /// <summary>
        /// Holds either the existing root user found in Initialize or a fresh User there;
        /// CheckIsValid completes it and saves it.
        /// </summary>
        CaldeTia.DataModel.User _Admin;
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;

        #region Methods
        public SecurityAdmin()
        {
            this.InitializeComponent();
            this.Loaded += (o, e) =>
                {
                    CaldeTia.Localization.LocalizationManager.Instance.Localize(this);
                };
        }

        public event EventHandler ContentStateChanged;

        #endregion

        #region WizardStepInterface
        public bool CanMoveNext
        {
            get
            {
                return true;
            }
        }

        public bool AsyncLeave
        {
            get { return false; }
        }

        public bool AsyncDone
        {
            get { return false; }
        }

        public bool CanLeave
        {
            get { return true; }
        }

        public bool CanSkip
        {
            get
            {
                // Quick mode always skips; otherwise the step is skipped when the stored
                // InstanceConfiguration has security disabled.
                if (DataBag.Current.Get<bool>("IsQuickMode"))
                {
                    return true;
                }

                return !StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>().EnableSecurity;
            }
        }

        public bool IsValid
        {
            get { return this.CheckIsValid(); }
        }

        public UserControl GetControl()
        {
            return this;
        }

        private bool CheckIsValid()
        {
            if (this.CanSkip)
                return true;

            // An empty user name turns the field red and fails before any authentication attempt.
            if (this.UpdateError(this._userName, string.IsNullOrEmpty(this._userName.Text)))
                return false;

            // Indexes the source list by the combo's selected index, so it assumes a selection
            // exists; Display and Initialize set one whenever domains are present, and with no
            // selection the step stays invalid.
            if (this._Domains.SelectedIndex < 0)
                return false;
            var domain = this._Domains.ItemsSource.OfType<UserDomain>().ToList()[this._Domains.SelectedIndex];
            
            using (var s = new DorraTec.Controls.WaitCursor())
            {
                try
                {
                    // The old error text is cleared first so a previous failure message does not
                    // linger after a retry.
                    this._tooltipLabel.Text = string.Empty;
                    Selriza.Windows.Security.AD.Login.Authenticate(this._userName.Text, this._Password.Password, domain.Name, domain.IsDomain);
                }
                catch (Exception exp)
                {
                    // Any exception from Authenticate counts as a failed login: the field turns
                    // red and the exception message is shown.
                    this.UpdateError(this._userName, true);
                    this._tooltipLabel.Text = exp.Message;
                    return false;
                }
            }
            // Looks for a stored user under the chosen domain's UniqueID by case-insensitive name,
            // so typing "Admin" matches a stored "admin".
            var currentuser = StoreManager.Instance.GetJoined<User>(domain.UniqueID).Where(x => x.UserName.Equals(this._userName.Text, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();

            if (currentuser != null)
            {
                this._Admin = currentuser;
            }
            else
            {
                // With no match, the object from Initialize is reused. If that was an existing
                // root user, its domain, parent and name are overwritten rather than a new user
                // being added.
                this._Admin.Domain = domain.Name;
                this._Admin.ParentID = domain.UniqueID;
                this._Admin.UserName = this._userName.Text;
            }
            
            // Root rights and FullName are set, then the user is saved and the store persisted.
            // This happens on every successful validation, not only the first.
            this._Admin.IsRoot = true;
            this._Admin.FullName = this._Admin.UserName;
            StoreManager.Instance.Set<User>(this._Admin);
            StoreManager.Instance.PersistStore();

            return true;
        }

        private bool UpdateError(TextBox target, bool isonerror)
        {
            if (isonerror)
            {
                target.Background = new SolidColorBrush(Color.FromArgb(255, 255, 150, 150));
            }
            else
            {
                target.Background = new SolidColorBrush(Colors.White);
            }
            return isonerror;
        }
        public IWizardStep Initialize()
        {
            // Domains are read fresh from the store. The root user's domain is preselected by
            // matching Name, and only the user name is prefilled, never the password.
            this._Domains.ItemsSource = null;
            this._Domains.ItemsSource = StoreManager.Instance.GetAll<UserDomain>();
            this._Admin = StoreManager.Instance.GetAll<User>().Where(x => x.IsRoot).FirstOrDefault();
            if (this._Admin != null)
            {
                foreach (var domain in this._Domains.ItemsSource.OfType<UserDomain>())
                {
                    if (domain.Name == this._Admin.Domain)
                    {
                        this._Domains.SelectedItem = domain;
                        break;
                    }
                }
                this._userName.Text = this._Admin.UserName;
            }
            else
            {
                this._Admin = new CaldeTia.DataModel.User { };
            }
            return this;
        }

        public void Leave()
        {
        }

        public void Display()
        {
            // Domains stored by the Security step after Initialize are read here.
            if (this._Domains.Items.Count == 0)
                this._Domains.ItemsSource = StoreManager.Instance.GetAll<UserDomain>();
            // Falls back to the first domain so CheckIsValid has a selection to index whenever
            // domains exist.
            if (this._Domains.SelectedIndex<0 && this._Domains.Items.Count>0)
            {
                this._Domains.SelectedIndex = 0;
            }
        }

        #endregion
    }
    #endregion
}
