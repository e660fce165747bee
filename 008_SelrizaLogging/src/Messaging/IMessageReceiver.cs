/*
 * Messaging contracts: receivers take typed messages and progress and carry an id and a stop flag.
 * Senders emit plain, typed and error messages. A message center is a sender that also takes
 * progress and a propagate flag.
 */
namespace Selriza.Logging.Messaging
{
    /// <summary>
    /// A registered recipient of MessageManager's messages and progress.
    /// </summary>
    public interface IMessageReceiver
    {
        int UniqueId { get; set; }
        bool StopReceive { get; set; }
        void Receive(MessageType type, string from, string message);
        void ReceiveProgress(int progress);
    }

    public interface IMessageSender
    {
        void SendMessage(string message);
        void SendMessage(MessageType type, string message);
        void SendError(string errortext);
    }

    public interface IMessageCenter : IMessageSender
    {
        void SendMessage(string message, bool propagate);
        void ReceiveProgress(int progress);
    }
}
