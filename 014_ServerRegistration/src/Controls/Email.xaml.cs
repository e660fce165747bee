using System;
using System.IO;
using System.Net.Sockets;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using CaldeTia.Localization;
using System.Text.RegularExpressions;
using CaldeTia.DataModel;

namespace ServerRegistration.Controls
{
    /// <summary>
    /// Interaction logic for Email.xaml
    /// </summary>
    public partial class Email : UserControl, IWizardStep
    {
        #region Events
        /// <summary>
        /// Events are declared to satisfy IWizardStep; this step never raises them.
        /// </summary>
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;        
        public event EventHandler ContentStateChanged;
        #endregion
        #region Fields
        /// <summary>
        /// Assigned only in Display, so Display must run before IsValid is read outside quick mode.
        /// CheckIsValid writes into this instance.
        /// </summary>
        private MailServer _mailServer;
        #endregion
        #region Constructors
        public Email()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(OnControlLoaded);
        } 
        #endregion
        #region Event Handlers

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
            // A missing "IsQuickMode" key reads as false, so the step is not skippable unless
            // quick mode was set.
            get { return (bool)DataBag.Current.Get<bool>("IsQuickMode"); }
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

        /// <summary>
        /// Validation has side effects: it recolours fields, opens a connection to the mail server
        /// and, on success, replaces the stored MailServer. In quick mode none of this happens and
        /// the step always passes.
        /// </summary>
        private bool CheckIsValid()
        {
            if (DataBag.Current.Get<bool>("IsQuickMode"))
            {
                return true;
            }

            // The || chain stops at the first failure, so later fields keep their previous colour.
            // An empty server name fails before any connection is tried.
            if (UpdateError(_serverName, _serverName.Text.Length == 0 || !CheckServer()) ||
                UpdateErrorInt(_serverPort) ||
                UpdateError(_defaultSender, !CheckMail(_defaultSender.Text)) ||
                UpdateError(_defaultRecipient, !CheckMail(_defaultRecipient.Text)))
            {
                return false;
            }

            _mailServer.Address = _serverName.Text;
            // Cannot throw here: UpdateErrorInt already parsed this same text.
            _mailServer.Port = int.Parse(_serverPort.Text);
            _mailServer.UserName = _smtpUser.Text;
            _mailServer.Password = _smtpPassword.Password;
            _mailServer.Sender = _defaultSender.Text;
            _mailServer.DefaultRecipient = _defaultRecipient.Text;
            _mailServer.UniqueID = 0;
            // Existing MailServer entries are dropped before this one is set, and the store is
            // persisted last, so each successful pass replaces the saved settings rather than
            // adding to them.
            CaldeTia.DataStore.StoreManager.Instance.Drop<MailServer>();
            CaldeTia.DataStore.StoreManager.Instance.Set(_mailServer);
            CaldeTia.DataStore.StoreManager.Instance.PersistStore();

            return true;
        }

        /// <summary>
        /// Evaluate the email server by sending the EHLO Message
        /// </summary>        
        private bool CheckServer()
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    string server = _serverName.Text;
                    int port = int.Parse(_serverPort.Text);
                    client.Connect(server, port);
                    using (NetworkStream stream = client.GetStream())
                    {
                        using (StreamWriter writer = new StreamWriter(stream))
                        {
                            using (StreamReader reader = new StreamReader(stream))
                            {
                                writer.WriteLine("EHLO " + server);
                                writer.Flush();
                                // An SMTP server sends its 220 greeting on connect, before reading
                                // any command. This first line is therefore that greeting, not the
                                // reply to EHLO.
                                string answer = reader.ReadLine();
                                // The reply must start with 220: "220 ready" passes, "554 denied"
                                // fails. A null line from a closed connection throws and lands in
                                // the catch.
                                if (answer.IndexOf("220") != 0)
                                {
                                    _serverName.ToolTip = "Expected 220. Got " + answer; ;
                                    return false;
                                }
                            }
                        }
                    }
                }
                _serverName.ToolTip = "";
                return true;
            }
            catch (Exception ex)
            {
                // Any failure, including DNS errors, a refused connection or a port text that
                // int.Parse rejects, ends here with its message shown as the tooltip.
                _serverName.ToolTip = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Null or empty input is rejected without running the regex. Matching ignores case, and
        /// the pattern is rebuilt on every call.
        /// </summary>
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
        /// Returns true on error, like UpdateError. Empty text and values outside the Int32 range,
        /// such as "99999999999", count as errors.
        /// </summary>
        private bool UpdateErrorInt(TextBox target)
        {
            try
            {
                int tmp = int.Parse(target.Text);
                return UpdateError(target, false);
            }
            catch
            {
                return UpdateError(target, true);
            }
        }

        /// <summary>
        /// Returns its flag unchanged so calls can be chained inside one condition.
        /// </summary>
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

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        /// <returns>this iWizardStep object</returns>
        public IWizardStep Initialize()
        {
            return this;
        }

        /// <summary>
        /// Leaves this instance.
        /// </summary>
        public void Leave() { }

        /// <summary>
        /// Displays this instance.
        /// </summary>
        public void Display()
        {
            // Fields are filled only once, so edits survive moving back and forth. If the stored
            // address is empty, the fields are reloaded on every display.
            if (_serverName.Text.Length != 0)
            {
                return;//Do this only once
            }
            // The store stays null when the Register step could not read DataStorageFolder.
            if (CaldeTia.DataStore.StoreManager.Instance.Store == null)
            {
                _mailServer = new MailServer();
            }
            else
            {
                _mailServer = CaldeTia.DataStore.StoreManager.Instance.GetDefaultOrEmpty<MailServer>();
            }
            _serverName.Text = _mailServer.Address;
            _serverPort.Text = _mailServer.Port.ToString();
            _smtpUser.Text = _mailServer.UserName;
            _smtpPassword.Password = _mailServer.Password;
            _defaultSender.Text = _mailServer.Sender;

            // "SelectedLicense" must be in the DataBag before this step is shown. The recipient
            // always comes from the licence, not from the stored MailServer.
            _defaultRecipient.Text = DataBag.Current.Get<License>("SelectedLicense").Email;
        }
               
        #endregion
    }
}
