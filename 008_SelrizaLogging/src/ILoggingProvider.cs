using System;

namespace Selriza.Logging
{
    public enum LogEntryType { Message, Info, Information, Warning, Error }

    /// <summary>
    /// A target of LoggingHub's entries.
    /// </summary>
    public interface ILoggingProvider : IDisposable
    {
        void Log(object source, string message, LogEntryType type);
    }
}
