using System;
using System.IO;
using System.Windows.Controls;

namespace ServerRegistration.Controls
{
    using System.Windows.Input;
    using CaldeTia.IO;
    using System.Windows;
    using System.Threading;
    using CaldeTia.Localization;

    /// <summary>
    /// Interaction logic for Done.xaml
    /// </summary>
    public partial class Done : UserControl, IWizardStep
    {
        private String _clientPath = String.Empty;

        #region Events
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        public event EventHandler ContentStateChanged;
        #endregion

        #region Constructors
        public Done()
        {
            InitializeComponent();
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
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether the asynchronous leaving operation is done.
        /// </summary>
        /// <value><c>true</c> if the asynchronous leaving operations is done; otherwise, <c>false</c>.</value>
        public bool AsyncDone
        {
            get { return false; }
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
            // The final step cannot be left; the process ends only through the client link.
            get { return false; }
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
            return true;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <returns>this iWizardStep object</returns>
        public IWizardStep Initialize()
        {
            _messageText.Text = LocalizationManager.Instance["Done"];
            // The client is looked up beside the start-up folder. For a start-up folder D\Server,
            // the path is D\Server\..\Client\DorraTec.exe, which is D\Client. If the file is
            // absent, the link is hidden.
            this._clientPath = Path.Combine(((App)Application.Current).StartUpPath, "..\\Client\\DorraTec.exe");
            // Check if the client exists; if not found the link will be hidden
            if(!File.Exists(_clientPath))  
                _clientLink.Visibility = Visibility.Hidden;  
            return this;
        }

        /// <summary>
        /// Leaves this instance.
        /// </summary>
        public void Leave() { }

        /// <summary>
        /// Displays this instance.
        /// </summary>
        public void Display() { }
               
        #endregion

        #region Event Handlers
        private void OnClientLinkClick(object sender, MouseButtonEventArgs e)
        {
            // Refresh the display and start the client
            Done.DoEvents();
            this._clientLink.Text = "Configuring Console...";
            Done.DoEvents();
            System.Threading.Thread.Sleep( new TimeSpan(0,0,7));
            // The instance name is quoted so that a name with spaces stays one argument. A missing
            // DataBag key contributes an empty string.
            CaldeTia.IO.Helpers.StartProcess(this._clientPath, DataBag.Current.Get<String>("BindingAddress") + " \"" + DataBag.Current.Get<String>("InstanceName")+ "\"", false);
                           
            // Close the application
            Application.Current.Shutdown();
            // Terminates the process with exit code 0 right after the shutdown request.
            Environment.Exit(0);
        }
        #endregion
        /// <summary>
        /// Invoke is synchronous, and Background priority is below Render, so pending layout and
        /// rendering run before this returns.
        /// </summary>
        public static void DoEvents()
        {
            Application.Current.Dispatcher.Invoke(System.Windows.Threading.DispatcherPriority.Background,
                                                  new Action(delegate { }));
        }
    }
}
