/*
 * Builds a fixed-width tile that shows a message and an icon on a colored background, and fades it
 * out on request. GetTile creates and styles the tile, and a one-time size handler makes the tile
 * taller when the message wraps. Hide plays the HideContent storyboard; when it completes, the
 * tile becomes hidden and raises HiddenCompleted.
 */
using System;
using System.Windows;
using System.Windows.Controls;

using DorraTec.Helpers;

namespace DorraTec.Controls {

    /// <summary>
    /// Interaction logic for ContentTile.xaml
    /// </summary>
    public partial class ContentTile : UserControl {

        #region Events
        
        public event EventHandler HiddenCompleted;

        #endregion Events

        #region Constructors

        public ContentTile() {
            InitializeComponent();
        }

        #endregion Constructors

        #region Internals

        internal static ContentTile GetTile(string title, string message, string icon, System.Windows.Media.Color backcolor) {
            ContentTile tile = new ContentTile();
            tile.StatusMessage.Text = message;
            tile.TileIcon.Text = icon;
            tile.Padding = new Thickness(0, 0, 0, 2);
            tile.Width = 200;
            tile.BaseGrid.Background = new System.Windows.Media.SolidColorBrush(backcolor);

            tile.StatusMessage.SizeChanged += OnLogTextSizeChanged;
            // The handler is static, so the Tag links the text back to its tile.
            tile.StatusMessage.Tag = tile;
            return tile;
        }

        private static void OnLogTextSizeChanged(object sender, SizeChangedEventArgs e) {
            TextBlock messageText = (TextBlock)sender;
            // Unsubscribing here means the height is adjusted only on the first size change.
            messageText.SizeChanged -= OnLogTextSizeChanged;
            double height = messageText.ActualHeight;
            // Text 40 high gives a tile height of 43; text 26 high or less leaves the height
            // unset.
            if (height > 26) {
                ((ContentTile)messageText.Tag).Height = height + 3;
            }
        }

        internal void Hide() {
            ((System.Windows.Media.Animation.Storyboard)Resources["HideContent"]).Completed += new System.EventHandler(OnHideContentCompleted);
            StoryboardRunner.Play((System.Windows.Media.Animation.Storyboard)Resources["HideContent"]);
        }

        #endregion Internals

        #region EventHandler

        private void OnHideContentCompleted(object sender, EventArgs e) {
            // Hidden keeps the tile's layout space, unlike Collapsed.
            Visibility = Visibility.Hidden;
            HiddenCompleted(this, null);
        }

        #endregion EventHandler
    }
}
