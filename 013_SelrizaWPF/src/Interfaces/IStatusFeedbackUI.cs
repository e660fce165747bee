/*
 * Feedback contract a report page exposes while printing, letting callers switch between idle and
 * working states, optionally with status text and progress against a maximum.
 */
namespace Selriza.WPF.Interfaces
{
    public interface IStatusFeedbackUI
    {
        void SetIdle();

        void SetIdle(string status);

        void SetWorking();

        void SetWorking(string status);

        void SetWorking(string status, double progress, double max);

        void SetWorking(string status, double progress);

        void SetWorking(int progress, double max);

        void UpdateActiveViewCount(int count);

        IAtomic Atomic();
    }
}
