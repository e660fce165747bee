using System;

namespace Selriza.WPF.Interfaces
{
    /// <summary>
    /// Output format of a data export (DataExportMode.Format).
    /// </summary>
    public enum DataFormat
    {
    }

    /// <summary>
    /// Scope returned by IStatusFeedbackUI.Atomic: status updates made inside it are grouped until
    /// it is disposed.
    /// </summary>
    public interface IAtomic : IDisposable
    {
    }
}
