using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Selriza.Net.Analytics;
using CaldeTia.Localization;
using CaldeTia.DataStore;
using CaldeTia.DataModel;

namespace ServerRegistration.Controls
{
    /// <summary>
    /// Interaction logic for Welcome.xaml
    /// </summary>
    public partial class Welcome : UserControl, IWizardStep
    {
        #region events
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        #endregion //events

        #region constructor
        /// <summary>
        /// Initializes a new instance of the Welcome class.
        /// </summary>
        public Welcome()
        {
            this.InitializeComponent();
            // The link is a plain TextBlock, not a Hyperlink, so the click is handled here by
            // hand.
            this._accountLink.MouseLeftButtonDown += OnAccountLinkMouseDown;
        }

        private void OnAccountLinkMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Passing a URL to Process.Start opens it with the shell's default handler, normally
            // the browser.
            Process.Start("http://www.product.example/download");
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
            get 
            {
                return true;
            }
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
            // Unlike the results page, this step allows both moving next and leaving at any time.
            // It has no input to check, so IsValid is always true.
            get { return true; }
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
            // The greeting is read under the "Welcome" key when the step is initialized rather
            // than in the constructor. It therefore reflects the language that is active at that
            // point.
            this._messageText.Text = LocalizationManager.Instance["Welcome"];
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
        }
        #endregion //IWizardStep
    }
}
