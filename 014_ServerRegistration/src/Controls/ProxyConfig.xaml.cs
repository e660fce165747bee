namespace ServerRegistration.Controls {
  using System;
using System.Windows;
using System.Windows.Controls;
using CaldeTia.DataModel;
using CaldeTia.DataStore;
using CaldeTia.Localization;

  /// <summary>
  /// Interaction logic for ProxyConfig.xaml
  /// </summary>
  public partial class ProxyConfig : UserControl, IWizardStep {
    private ProxyServer _proxyServer;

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
    /// Initializes a new instance of the <see cref="ProxyConfig"/> class.
    /// </summary>
    public ProxyConfig() {
      this.InitializeComponent();
      this.Loaded += OnControlLoaded;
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
      get { return DataBag.Current.Get<bool>("IsQuickMode"); }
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
      // The fields are copied into the object loaded by Display, so Display must have run first or
      // _proxyServer is null here.
      _proxyServer.Address = _Server.Text;
      _proxyServer.UserDomain = _userDomain.Text;
      _proxyServer.UserName = _userName.Text;
      _proxyServer.Password = _Password.Password;
      // An empty address means no proxy: the entry is still saved, but disabled, so credentials
      // typed without an address are kept but not used.
      if (string.IsNullOrEmpty(_proxyServer.Address))
      {
        _proxyServer.Enabled = false;
      } else
      {
        _proxyServer.Enabled = true;

      }
      // Existing proxy entries are dropped before saving so that only one proxy record remains in
      // the store.
      StoreManager.Instance.Drop<ProxyServer>();
      StoreManager.Instance.Set(_proxyServer);
      StoreManager.Instance.PersistStore();

      return true;
    }

    /// <summary>
    /// Initializes the state of the content by the available global data when it is displayed.
    /// Use this method to intercept the exit and proceed something on the available data in the DataBag.
    /// If you want to prevent leaving this content, return something else than this.
    /// If you return another IWizardStep, the Wizard takes that isntead of the defined next from the StepSetup.
    /// </summary>
    /// <returns></returns>
    public IWizardStep Initialize() {
      return this;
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
      // Once the server box holds text the fields are left alone, so returning to this page keeps
      // the user's edits instead of reloading the stored values.
      if (_Server.Text.Length != 0) {
        return;
      }

      // When no store is open yet a blank proxy object is used instead of reading from the store.
      if (CaldeTia.DataStore.StoreManager.Instance.Store == null)
      {
        _proxyServer = new ProxyServer();
      } else
      {
         _proxyServer = StoreManager.Instance.GetDefaultOrEmpty<ProxyServer>();

      }
        _Server.Text = _proxyServer.Address;
        _userName.Text = _proxyServer.UserName;
        _userDomain.Text = _proxyServer.UserDomain;
      _Password.Password = _proxyServer.Password;
    }
  }
}
