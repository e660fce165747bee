namespace Selriza.Logging.Messaging
{
    /// <summary>
    /// Kind of a message relayed by MessageManager; the names are the vocabularies its senders use.
    /// </summary>
    public enum MessageType
    {
        Info, Information, Informational, INFO, Message, Normal, Ok, Event,
        Warning, WARNING, ErrorWarning,
        Error, ERROR, FATALERROR, Exception, Panic,
        TRACE, DebugInfo, Diagnostic
    }
}
