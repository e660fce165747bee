/*
 * This behavior localizes its attached element once, when the element raises its first Loaded
 * event. A Grid goes to the Grid overload of Localize, and any other element is cast to
 * UserControl. The handler then unsubscribes itself, so later Loaded events, such as after the
 * element is reattached, do not localize it again.
 */
using System.Windows;
using System.Windows.Controls;
using CaldeTia.Localization;

namespace DorraTec.Helpers
{
    public class ControlLocalizationBehavior : BehaviorBase<FrameworkElement>
    {
        protected override void Initialize()
        {
            //register control init
            this.AssociatedObject.Loaded += OnAttachedControlLoaded;
        }

        /// <summary>
        /// The element type is checked at load time rather than at attach time. The cast in the
        /// else branch requires any element that is not a Grid to be a UserControl.
        /// </summary>
        void OnAttachedControlLoaded(object sender, RoutedEventArgs e)
        {
            if (this.AssociatedObject is System.Windows.Controls.Grid)
            {
                LocalizationManager.Instance.Localize((System.Windows.Controls.Grid)this.AssociatedObject);
            }
            else
            {
                LocalizationManager.Instance.Localize((System.Windows.Controls.UserControl)this.AssociatedObject);
            }

            //attached control loaded
            this.AssociatedObject.Loaded -= OnAttachedControlLoaded;
        }
    }
 
}
