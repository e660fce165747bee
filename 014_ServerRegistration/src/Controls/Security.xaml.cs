namespace ServerRegistration.Controls {
  // Imports
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Media.Animation;
  using CaldeTia.DataModel;
  using CaldeTia.DataStore;
  using CaldeTia.DataStore.Model;
  using CaldeTia.Localization;

  /// <summary>
  /// Interaction logic for Security.xaml
  /// </summary>
  public partial class Security : UserControl, IWizardStep {
    // Variables
    List<UserDomain> _Domains;

    // Properties Interface
    /// <summary>
    /// Called when content requires moving to the next step without user interaction.
    /// </summary>
    public event EventHandler ContentRequiresNext;

    /// <summary>
    /// Called when content requires quitting without user interaction.
    /// </summary>
    public event EventHandler ContentRequiresQuit;

    /// <summary>
    /// Use this event to notify the Wizard that your content has failed and it should use its
    /// default errorhandling behaviour instead of ContentFailedHandling.
    /// </summary>
    public event EventHandler ContentHasFailed;

    /// <summary>
    /// Initializes a new instance of the <see cref="Security"/> class.
    /// </summary>
    public Security() {
      this.InitializeComponent();
      this.Loaded += OnControlLoaded;
      _enableSecurity.Click += OnEnableSecurityClick;
      _addNew.PreviewMouseLeftButtonDown += OnAddNewClick;
      _configuredDomains.MouseDoubleClick += OnConfiguredDomainsDoubleClick;
    }

    /// <summary>
    /// Called when [control loaded].
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The e.</param>
    private void OnControlLoaded(object sender, RoutedEventArgs e) {
      LocalizationManager.Instance.Localize(this);
    }

    // Properties Interface Implementation
    /// <summary>
    /// Use this event to notify the Wizard that your ContentState (not User Input State) has changed.
    /// Content State Changes will influence the PreviousEnabled / NextEnabled state and call the methods CanMoveNext, CanMovePrevious.
    /// </summary>
    public event EventHandler ContentStateChanged;

    /// <summary>
    /// If attached to a WizardController, the controller will call this property to decide wether to change from one content to the next.
    /// If true, the controller will enable the Next button.
    /// </summary>
    public bool CanMoveNext {
      get {
        return true;
      }
    }

    /// <summary>
    /// If attached to a WizardController, the controller will query if the move to the next content shall be done asynchronously.
    /// </summary>
    public bool AsyncLeave {
      get {
        return false;
      }
    }

    /// <summary>
    /// If attached to a WizardController and the move is done asynchronously, the controller will call this property to decide wether to change from one content to the next.
    /// If true, the content will be changed immediately. Otherwise, the wizard is asked again after a short delay.
    /// </summary>
    public bool AsyncDone {
      get {
        return false;
      }
    }

    /// <summary>
    /// If attached to a WizardController, the controller will call this property to know when optional content can be skipped.
    /// </summary>
    public bool CanSkip {
      get {
        if (DataBag.Current.Get<bool>("IsQuickMode")) {
          return true;
        }

        // Quick mode always allows skipping; otherwise the page is optional only when the selected
        // license carries no security feature.
        return !DataBag.Current.Get<License>("SelectedLicense").HasSecurity;
      }
    }

    /// <summary>
    /// If attached to a WizardController, the controller will call this property to know if this content is allowed to end.
    /// </summary>
    public bool CanLeave {
      get {
        return true;
      }
    }

    /// <summary>
    /// If attached to a WizardController, the controller will call this property to know if all inputs are valid.
    /// Return false to stop this content from moving to the next.
    /// </summary>
    public bool IsValid {
      get { return CheckIsValid(); }
    }

    /// <summary>
    /// Gets the control.
    /// </summary>
    /// <returns></returns>
    public UserControl GetControl() {
      return this;
    }

    /// <summary>
    /// Checks if state is valid.
    /// </summary>
    /// <returns></returns>
    private bool CheckIsValid() {
      // Security that is switched on needs at least one domain or machine to log in against, so
      // the page refuses to move on while the list is empty.
      if (_enableSecurity.IsChecked == true && _configuredDomains.Items.Count == 0) {
        return false;
      }

      InstanceConfiguration instanceConfiguration;

      // Validation also saves: each time the wizard asks IsValid, the security flag and the domain
      // list are written and persisted, so this property has side effects.
      instanceConfiguration = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();
      instanceConfiguration.EnableSecurity = _enableSecurity.IsChecked.Value;
      StoreManager.Instance.Set(instanceConfiguration);

      // All stored domains are dropped first, so the saved set is exactly the in-memory list; a
      // domain removed in the dialog does not survive in the store.
      StoreManager.Instance.Drop<UserDomain>();
      if (instanceConfiguration.EnableSecurity) {
        StoreManager.Instance.SetMany(_Domains);
      }
      else {
        // With security off the stored users are discarded as well as the domains, so turning it
        // back on later starts from an empty user list.
        StoreManager.Instance.Drop<User>();
      }

      StoreManager.Instance.PersistStore();

      return true;
    }

    /// <summary>
    /// Updates the error visual on the target.
    /// </summary>
    /// <param name="target">The target.</param>
    /// <param name="isonerror">if set to <c>true</c> [isonerror].</param>
    /// <returns></returns>
    private bool UpdateError(TextBox target, bool isonerror) {
      if (isonerror) {
        target.Background = new SolidColorBrush(Color.FromArgb(255, 255, 150, 150));
      } else {
        target.Background = new SolidColorBrush(Colors.White);
      }

      return isonerror;
    }

    /// <summary>
    /// Initializes the state of the content by the available global data when it is displayed.
    /// Use this method to intercept the exit and proceed something on the available data in the DataBag.
    /// If you want to prevent leaving this content, return something else than this.
    /// If you return another IWizardStep, the Wizard takes that isntead of the defined next from the StepSetup.
    /// </summary>
    /// <returns></returns>
    public IWizardStep Initialize() {
      _Domains = StoreManager.Instance.GetAll<UserDomain>();
      _configuredDomains.ItemsSource = _Domains;

      // On first use the list is seeded with the current logon context: a local machine account
      // when the user's domain name equals the machine name, otherwise the domain, marked as a
      // domain and as the default.
      if (_Domains.Count == 0) {
        if (Environment.UserDomainName.Equals(Environment.MachineName, StringComparison.OrdinalIgnoreCase)) {
          _Domains.Add(new UserDomain { Name = Environment.MachineName, Default = true });
        } else {
          _Domains.Add(new UserDomain { Name = Environment.UserDomainName, Default = true, IsDomain = true });
        }

        // The list is a plain List without change notification, so the ItemsSource is cleared and
        // reassigned to make the box show the new entry.
        _configuredDomains.ItemsSource = null;
        _configuredDomains.ItemsSource = _Domains;
      }

      _enableSecurity.IsChecked = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>().EnableSecurity;
      // Called with null arguments to sync the enabled state and the tip animation with the loaded
      // flag; the handler does not read its arguments.
      OnEnableSecurityClick(null, null);

      return this;
    }

    /// <summary>
    /// Called when enable security box is clicked.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Windows.RoutedEventArgs"/> instance containing the event data.</param>
    private void OnEnableSecurityClick(object sender, RoutedEventArgs e) {
      // The add button and the list follow the checkbox, and the tip is shown only while security
      // is off; it is faded out only if it is currently visible.
      _addNew.IsEnabled = _configuredDomains.IsEnabled = _enableSecurity.IsChecked.Value;
      if (_addNew.IsEnabled) {
        if (_tipRectangle.Opacity > 0) {
          ((Storyboard)this.Resources["TipExit"]).Begin();
        }
      }
      else {
        ((Storyboard)this.Resources["TipEnter"]).Begin();
      }
    }

    /// <summary>
    /// Called when add new button is clicked.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
    private void OnAddNewClick(object sender, MouseButtonEventArgs e) {
      EditDomain(null);
    }

    /// <summary>
    /// Called when user double clicks on a configured domain.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
    private void OnConfiguredDomainsDoubleClick(object sender, MouseButtonEventArgs e) {
      if (_configuredDomains.SelectedIndex < 0) {
        return;
      }

      EditDomain(_Domains[_configuredDomains.SelectedIndex]);
    }

    /// <summary>
    /// Edits the domain.
    /// </summary>
    /// <param name="edit">The edit.</param>
    private void EditDomain(UserDomain edit) {
      if (edit == null) {
        edit = new UserDomain();
        // Clearing the selection makes the dialog receive index -1, which marks the entry as new
        // rather than an edit of an existing row.
        _configuredDomains.SelectedIndex = -1;
      }

      DomainDetail add = new DomainDetail { Domain = edit, Domains = _Domains, Index = _configuredDomains.SelectedIndex };
      add.ShowDialog();
      if (add.Cancel) {
        return;
      }

      // The first domain ever added becomes the default so the list never lacks one.
      if (_Domains.Count == 0) {
        add.Domain.Default = true;
      }

      // A UniqueID of -1 returned by the dialog marks the entry for deletion; it is removed at the
      // selected index, so this path expects an existing, selected entry.
      if (((StorableObject)add.Domain).UniqueID == -1) {
        _Domains.RemoveAt(_configuredDomains.SelectedIndex);
      } else if (_Domains.Contains(add.Domain) == false ) {
        _Domains.Add(add.Domain);
      }

      // Only one default is kept: setting a new default clears the flag on every other entry.
      if (add.Domain.Default == true) {
        _Domains.ForEach(x => x.Default = false);
        add.Domain.Default = true;
      }

      // If the default was deleted or unset, the first remaining entry takes over, for example
      // after removing the only default from three domains.
      if (_Domains.Where(x => x.Default == true).Count() == 0 && _Domains.Count != 0) {
        _Domains[0].Default = true;
      }

      _configuredDomains.ItemsSource = null;
      _configuredDomains.ItemsSource = _Domains;
    }

    /// <summary>
    /// If not aborted, this will be called before the next content is displayed.
    /// </summary>
    public void Leave() {
    }

    /// <summary>
    /// This will be called when this content is displayed.
    /// </summary>
    public void Display() {
      if (_enableSecurity.IsChecked == false) {
        ((Storyboard)this.Resources["TipEnter"]).Begin();
      }
    }
  }
}
