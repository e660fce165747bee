using System.Windows.Media.Animation;

namespace DorraTec.Helpers
{
    /// <summary>
    /// Starts a storyboard taken from a control's resources; its targets are named in that control.
    /// </summary>
    public static class StoryboardRunner
    {
        public static void Play(Storyboard storyboard)
        {
            storyboard.Begin();
        }
    }
}
