/*
 * Gives a window's caption-bar widgets their hover highlight and click actions. Mouse enter and
 * leave on a widget's text or backing rectangle recolor that rectangle, and a left click on a text
 * widget dispatches on its Tag to minimize, toggle maximize, shut down, or raise the AboutDisplay
 * or UpdateDisplay event. UpdateReady and the UPDATE click form a pair: the first swaps the about
 * widget for the update widget and starts the ShowUpdateGrip storyboard, and the second swaps them
 * back and stops it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using DorraTec.Helpers;

namespace DorraTec.Controls
{
    public partial class FormWidgets : UserControl
    {
        public event EventHandler AboutDisplay;
        public event EventHandler UpdateDisplay;

        public FormWidgets()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A Rectangle sender is returned as is. A TextBlock finds its rectangle by its own name
        /// with "Rect" appended, so "_closeWidget" resolves to "_closeWidgetRect". Each hover-wired
        /// TextBlock therefore needs a Rectangle named this way.
        /// </summary>
        private Rectangle GetWidgetRect(object sender)
        {
            var rect = sender as Rectangle;
            if (rect != null)
                return rect;

            var rectName = ((TextBlock)sender).Name + "Rect";
            return (Rectangle)FindName(rectName);
        }

        private void OnWidgetMouseEnter(object sender, MouseEventArgs e)
        {
            GetWidgetRect(sender).Fill = SystemColors.ControlLightBrush;
        }

        private void OnWidgetMouseLeave(object sender, MouseEventArgs e)
        {
            GetWidgetRect(sender).Fill = new SolidColorBrush(Colors.Transparent);
        }

        private void OnWidgetLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The sender must be a TextBlock with a non-null Tag. A tag matching no case does
            // nothing.
            var tag = ((TextBlock)sender).Tag.ToString();
            switch (tag)
            {
                case "MIN":
                    WPFTreeWalker.FindWindow(this).WindowState = WindowState.Minimized;
                    break;

                case "MAX":
                    // The window's current state decides which way to toggle, and SetMaximized
                    // keeps the widget's text in step with the new state.
                    var window = WPFTreeWalker.FindWindow(this);
                    if (window.WindowState == WindowState.Maximized)
                    {
                        window.WindowState = WindowState.Normal;
                        SetMaximized(false);
                    }
                    else
                    {
                        window.WindowState = WindowState.Maximized;
                        SetMaximized(true);
                    }
                    break;

                case "EXT":
                    try
                    {
                        Application.Current.Shutdown();
                    }
                    catch
                    {
                    }
                    break;

                case "ABOUT":
                    // The delegate is copied first, so a handler removed between the null check
                    // and the call cannot cause a null invocation.
                    var aboutHandler = AboutDisplay;
                    if (aboutHandler != null)
                        aboutHandler(this, null);
                    break;

                case "UPDATE":
                    var updateHandler = UpdateDisplay;
                    if (updateHandler != null)
                        updateHandler(this, null);
                    _aboutWidget.Visibility = Visibility.Visible;
                    _updateWidget.Visibility = Visibility.Collapsed;
                    ((Storyboard)Resources["ShowUpdateGrip"]).Stop();
                    break;
            }
        }

        public void SetMaximized(bool ismaximized)
        {
            _MaximizeWidget.Text = ismaximized ? "2" : "1";
        }

        public void UpdateReady()
        {
            _aboutWidget.Visibility = Visibility.Collapsed;
            _updateWidget.Visibility = Visibility.Visible;
            _updateWidget.Cursor = Cursors.Hand;
            ((Storyboard)Resources["ShowUpdateGrip"]).Begin();
        }
    }
}
