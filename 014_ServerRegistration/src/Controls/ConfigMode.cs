/*
 * Lets the user pick quick or expert configuration as one wizard step. Initialize attaches click
 * handlers to both radio buttons; each click writes whether quick mode is checked to the shared
 * DataBag under "IsQuickMode" and raises ContentStateChanged so the host can re-read CanMoveNext.
 */
namespace ServerRegistration.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;

    public partial class ConfigMode : UserControl, IWizardStep
    {
        public event EventHandler ContentRequiresNext;
        public event EventHandler ContentRequiresQuit;
        public event EventHandler ContentHasFailed;
        public event EventHandler ContentStateChanged;

        public ConfigMode()
        {
            InitializeComponent();
        }

        public bool CanMoveNext
        {
            get
            {
                // Moving on is allowed once either radio is checked, so Next stays unavailable
                // until the user makes a choice.
                return (bool)_quickMode.IsChecked || (bool)_expertMode.IsChecked;
            }
        }

        public bool AsyncLeave
        {
            get
            {
                return false;
            }
        }

        public bool AsyncDone
        {
            get
            {
                return false;
            }
        }

        public bool CanSkip
        {
            get
            {
                return false;
            }
        }

        public bool CanLeave
        {
            get { return true; }
        }

        public bool IsValid
        {
            // CheckIsValid returns true, so validity never blocks this step.
            get { return CheckIsValid(); }
        }

        public UserControl GetControl()
        {
            return this;
        }

        private bool CheckIsValid()
        {
            return true;
        }

        public IWizardStep Initialize()
        {
            // Without these handlers, clicks would neither update the bag nor notify the host.
            _quickMode.Click+=new RoutedEventHandler(OnRadioChecked);
            _expertMode.Click+=new RoutedEventHandler(OnRadioChecked);
            return this;
        }

        private void OnRadioChecked(object sender, RoutedEventArgs e)
        {
            // Only the quick flag is stored, so choosing expert writes IsQuickMode = false.
            DataBag.Current.Set<bool>("IsQuickMode", (bool)_quickMode.IsChecked);
            ContentStateChanged(this, null);
        }

        /// <summary>
        /// Nothing to save here, because each click already stored the choice.
        /// </summary>
        public void Leave()

        {
        }

        public void Display()
        {
        }
    }
}
