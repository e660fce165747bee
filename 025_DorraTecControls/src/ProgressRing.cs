using System.Windows;
using System.Windows.Controls;

namespace DorraTec.Controls
{
    /// <summary>
    /// Busy indicator of the status bar: shown and running while IsActive.
    /// </summary>
    public class ProgressRing : ProgressBar
    {
        public ProgressRing()
        {
            IsActive = false;
        }

        public bool IsActive
        {
            get { return IsIndeterminate; }
            set
            {
                IsIndeterminate = value;
                Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
