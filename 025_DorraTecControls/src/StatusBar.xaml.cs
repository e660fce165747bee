/*
 * Shows a status message beside a progress ring; SetState switches the ring on or off and replaces
 * the message in one call.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorraTec.Controls
{
    public partial class StatusBar : UserControl
    {
        public StatusBar()
        {
            this.InitializeComponent();
        }

        public void SetState(string text, bool waiting)
        {
            this._progressRing.IsActive = waiting;

            // A null or empty text shows the default wait message instead of clearing the old one.
            if (!string.IsNullOrEmpty(text))
                this._statusText.Text = text;
            else
                this._statusText.Text = "Updating. Please wait...";
        }
    }
}
