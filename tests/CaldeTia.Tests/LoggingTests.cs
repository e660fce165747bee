/*
 * Registers two receivers with a MessageManager, one of them with StopReceive set. It checks that
 * an error and a progress message reach only the other receiver, in the order they were sent.
 */
using System.Collections.Generic;
using Selriza.Logging.Messaging;
using Xunit;

namespace CaldeTia.Tests
{
    public class LoggingTests
    {
        /// <summary>
        /// Records each call as one string so that deliveries can be compared as a list. Error
        /// lines join type, sender and message with colons.
        /// </summary>
        class Receiver : IMessageReceiver
        {
            public List<string> Got = new List<string>();
            public int UniqueId { get; set; }
            public bool StopReceive { get; set; }
            public void Receive(MessageType type, string from, string message) { Got.Add(type + ":" + from + ":" + message); }
            public void ReceiveProgress(int progress) { Got.Add("p" + progress); }
        }

        [Fact]
        public void MessageManagerDeliversToRegisteredReceiversOnly()
        {
            var manager = new MessageManager();
            var open = new Receiver { UniqueId = 1 };
            var stopped = new Receiver { UniqueId = 2, StopReceive = true };
            manager.Add(open);
            manager.Add(stopped);
            manager.SendError(this, "bad");
            manager.SendProgress(1, 40);
            // The expected sender text is the short class name of the object passed as the sender.
            Assert.Equal(new[] { "Error:LoggingTests:bad", "p40" }, open.Got);
            Assert.Empty(stopped.Got);
        }
    }
}
