/*
 * A menu caption with three looks: unselected (hand cursor, light system text, transparent
 * indicator), hover (pale blue text and indicator) and selected (arrow cursor, blue text and
 * indicator). Selected switches between the selected and unselected looks, while mouse enter and
 * leave only toggle hover while the label is unselected. Key and AttachedView hold data that
 * PagesContainer reads and fills in.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorraTec.Controls
{
    public partial class MenuLabel : UserControl
    {
        public static DependencyProperty CaptionProperty = DependencyProperty.Register("Caption", typeof(string), typeof(MenuLabel));
        public string Caption
        {
            get { return (string)GetValue(CaptionProperty); }
            set { SetValue(CaptionProperty, value); }
        }

        public MenuLabel()
        {
            // The look methods touch named elements, so they can run only after
            // InitializeComponent. SetUnselected is called directly because _Selected already
            // starts false and the setter would skip that unchanged value.
            InitializeComponent();
            SetUnselected();
        }

        private bool _Selected = false;
        public bool Selected
        {
            get { return this._Selected; }
            set
            {
                // Returning on an unchanged value means repeated assignments do not reapply
                // brushes or cancel a hover look.
                if (this._Selected == value) return;

                this._Selected = value;
                if (this._Selected)
                    SetSelected();
                else
                    SetUnselected();
            }
        }

        public UserControl AttachedView { get; set; }
        public string Key { get; set; }

        private void SetSelected()
        {
            _menuCaption.Cursor = Cursors.Arrow;
            _menuCaption.Foreground = new SolidColorBrush(Color.FromRgb(51, 153, 255));
            this._selectionIndicator.Fill = new SolidColorBrush(Color.FromRgb(0, 128, 255));
        }

        private void SetHover()
        {
            _menuCaption.Foreground = new SolidColorBrush(Color.FromRgb(171, 213, 255));
            this._selectionIndicator.Fill = new SolidColorBrush(Color.FromRgb(171, 213, 255));
        }

        private void SetUnselected()
        {
            _menuCaption.Cursor = Cursors.Hand;
            _menuCaption.Foreground = SystemColors.ControlLightBrush;
            this._selectionIndicator.Fill = new SolidColorBrush(Colors.Transparent);
        }

        private void OnMouseEnter(object sender, MouseEventArgs e)
        {
            // Without this check, hover colours would overwrite the selected look until Selected
            // changes again.
            if (Selected) return;

            SetHover();
        }

        private void OnMouseLeave(object sender, MouseEventArgs e)
        {
            if (Selected) return;

            SetUnselected();
        }
    }
}
