using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CaldeTia.Localization
{
    /// <summary>
    /// WPF half: every text an element and the elements it holds show (window title, TextBlock
    /// text, string content) is taken as a key and replaced by its text; a text that is no key
    /// stays as written, bound texts are left alone. Only these members touch WPF, so programs
    /// without it use the rest of the class.
    /// </summary>
    public partial class LocalizationManager
    {
        public void Localize(Window window)
        {
            window.Title = GetString(window.Title);
            LocalizeTree(window);
        }

        public void Localize(UserControl control)
        {
            LocalizeTree(control);
        }

        public void Localize(Grid grid)
        {
            LocalizeTree(grid);
        }

        private void LocalizeTree(DependencyObject element)
        {
            var textBlock = element as TextBlock;
            if (textBlock != null && !BindingOperations.IsDataBound(textBlock, TextBlock.TextProperty) && GetString(textBlock.Text) != textBlock.Text)
                textBlock.Text = GetString(textBlock.Text);

            var content = element as ContentControl;
            if (content != null && content.Content is string && GetString((string)content.Content) != (string)content.Content)
                content.Content = GetString((string)content.Content);

            foreach (var child in LogicalTreeHelper.GetChildren(element))
                if (child is DependencyObject)
                    LocalizeTree((DependencyObject)child);
        }
    }
}
