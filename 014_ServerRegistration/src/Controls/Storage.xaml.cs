namespace ServerRegistration.Controls {
  // Imports
  using System;
  using System.IO;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Input;
  using System.Windows.Media;
  using CaldeTia.DataModel;
  using CaldeTia.DataStore;
  using CaldeTia.Localization;

  /// <summary>
  /// Interaction logic for Storage.xaml
  /// </summary>
  public partial class Storage : UserControl, IWizardStep {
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
    /// Initializes a new instance of the <see cref="Storage"/> class.
    /// </summary>
    public Storage() {
      this.InitializeComponent();
      this.Loaded += OnControlLoaded;
      _browseButton.MouseLeftButtonDown += OnBrowseFolderClicked;
    }

    /// <summary>
    /// Called when [control loaded].
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The e.</param>
    private void OnControlLoaded(object sender, RoutedEventArgs e) {
      LocalizationManager.Instance.Localize(this);
    }

    /// <summary>
    /// Called when [browse button clicked].
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
    private void OnBrowseFolderClicked(object sender, MouseButtonEventArgs e) {
      // The dialog opens at the path already typed, and the text is replaced only when the user
      // confirms with OK.
      using (System.Windows.Forms.FolderBrowserDialog fbd = new System.Windows.Forms.FolderBrowserDialog { SelectedPath = _indexPath.Text }) {
        if (fbd.ShowDialog() == System.Windows.Forms.DialogResult.OK) {
          _indexPath.Text = fbd.SelectedPath;
        }
      }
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
      // An empty path is marked red and blocks moving on; a non-empty one resets the background to
      // white.
      if(UpdateError(_indexPath, _indexPath.Text.Length == 0)) {
        return false;
      }

      // The index folder is created here so that a path that cannot be created (bad characters, no
      // rights, missing drive) is caught before leaving the page; any exception marks the field as
      // an error.
      try {
        if (Directory.Exists(_indexPath.Text) == false) {
          Directory.CreateDirectory(_indexPath.Text);
        }
      } catch {
        UpdateError(_indexPath, true);
        return false;
      }

      // Validation saves the path and persists the store, so each IsValid call that passes writes
      // to disk.
      InstanceConfiguration instanceConfiguration = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();

      instanceConfiguration.IndexPath = _indexPath.Text;
      StoreManager.Instance.Set(instanceConfiguration);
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
      InstanceConfiguration instanceConfiguration = StoreManager.Instance.GetDefaultOrEmpty<InstanceConfiguration>();

      if (String.IsNullOrEmpty(instanceConfiguration.IndexPath) == true) {
        // The default index folder is an "Index" folder beside the data folder: with a data folder
        // of C:\App\Data the default becomes C:\App\Index. This assumes the data folder contains a
        // backslash; otherwise LastIndexOf returns -1 and Substring throws.
        var directory = CaldeTia.DataStore.StoreManager.Instance.DataFolder.Substring(0, CaldeTia.DataStore.StoreManager.Instance.DataFolder.LastIndexOf("\\"));
        _indexPath.Text = Path.Combine(directory, "Index");
      } else {
        _indexPath.Text = instanceConfiguration.IndexPath;
      }
    }
  }
}
