using System.Windows;

namespace DorraTec.Helpers
{
    /// <summary>
    /// Finds the elements that hold a control.
    /// </summary>
    public static class WPFTreeWalker
    {
        public static Window FindWindow(DependencyObject element)
        {
            return Window.GetWindow(element);
        }
    }
}
