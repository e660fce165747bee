using System.Collections.Generic;
using System.Linq;

namespace Selriza.Logging.Messaging
{
    /// <summary>
    /// Relays typed messages and progress to registered receivers. A receiver id of -1 means every
    /// receiver.
    /// </summary>
    public class MessageManager
    {
        static private MessageManager _Instance = null;
        static public MessageManager Instance
        {
            get
            {
                if (_Instance == null)
                {
                    _Instance = new MessageManager();
                }

                return _Instance;
            }
        }

        private List<IMessageReceiver> _Recipients = new List<IMessageReceiver>();

        public int KeyCounter = 0;



        /// <summary>
        /// Add a IMessageReceiver to the queue
        /// </summary>
        /// <param name="receiver"></param>
        public void Add(IMessageReceiver receiver)
        {
            // Duplicates are not checked, so a receiver added twice gets each message twice.
            _Recipients.Add(receiver);
        }

        /// <summary>
        /// Remove the IMessageReceiver with the unique id value
        /// </summary>
        /// <param name="uniqueid">Unique Id of the receiving class</param>
        public void Remove(int uniqueid)
        {
            // Only the first receiver with this id is removed. Any others sharing the id stay
            // registered.
            for (int i = 0; i < _Recipients.Count; i++)
            {
                if (_Recipients[i].UniqueId == uniqueid)
                {
                    _Recipients.RemoveAt(i);
                    return;
                }
            }
        }


        /// <summary>
        /// Get a references to the IMessageReceiver class by the unique id
        /// </summary>
        /// <param name="uniqueid">The unique id of the message receiver</param>
        /// <returns></returns>
        public IMessageReceiver GetRecipientClass(int uniqueid)
        {
            // Returns null when no receiver has the id, and the first match when several do.
            return _Recipients.Where(x => x.UniqueId == uniqueid).FirstOrDefault();
        }


        /// <summary>
        /// Error message to any interested parties
        /// </summary>
        /// <param name="from"></param>
        /// <param name="message"></param>
        public void SendError(object from, string message)
        {
            // Only the short type name of the sender, without its namespace, is passed on. A null
            // sender throws here.
            Send(MessageType.Error, from.GetType().Name, message);
        }

        /// <summary>
        /// Warning message to any interested parties
        /// </summary>
        /// <param name="from"></param>
        /// <param name="message"></param>
        public void SendWarning(object from, string message)
        {
            Send(MessageType.Warning, from.GetType().Name, message);
        }

        /// <summary>
        /// Send a message to any interested parties
        /// </summary>
        /// <param name="from"></param>
        /// <param name="message"></param>
        public void Send(object from, string message)
        {
            Send(from.GetType().Name, message);
        }

        public void Send(MessageType type, object from, string message)
        {
            Send(-1, type, from.GetType().Name, message);
        }

        public void Send(MessageType type, string from, string message)
        {
            Send(-1, type, from, message);
        }

        /// <summary>
        /// Send an info message to all connected message receivers
        /// </summary>
        /// <param name="from"></param>
        /// <param name="message"></param>
        public void Send(string from, string message)
        {
            Send(-1, MessageType.Info, from, message);
        }



        /// <summary>
        /// Send message to a specific recipient by the receivers unique id
        /// </summary>
        /// <param name="receiveruid"></param>
        /// <param name="type"></param>
        /// <param name="from"></param>
        /// <param name="message"></param>
        public void Send(int receiveruid, MessageType type, string from, string message)
        {
            // The count is read once, so a receiver added during dispatch is not reached in this
            // pass.
            int range = _Recipients.Count;
            for (int i = 0; i < range; i++)
            {
                // Each receiver has its own try, so one that throws does not stop delivery to the
                // rest. Exceptions are discarded.
                try
                {
                    IMessageReceiver receiver = _Recipients[i];

                    if (receiver != null)
                    {
                        // With a specific id, every receiver carrying that id gets the message,
                        // not just the first.
                        if ((receiveruid == -1) || (receiver.UniqueId == receiveruid))
                        {
                            // Receivers with StopReceive set are skipped but stay registered.
                            if (!receiver.StopReceive)
                            {
                                receiver.Receive(type, from, message);
                            }
                        }
                    }
                }
                catch
                {
                }
            }
        }
        public void SendProgress(int receiveruid, int progress)
        {
            // Unlike Send, one try wraps the whole loop. The first receiver that throws ends
            // progress delivery to those after it.
            try
            {
            int range = _Recipients.Count;
            for (int i = 0; i < range; i++)
            {
                IMessageReceiver receiver =  _Recipients[i];

                if (receiver != null)
                {
                    if ((receiveruid == -1) || (receiver.UniqueId == receiveruid))
                    {
                        if (!receiver.StopReceive)
                        {
                            receiver.ReceiveProgress(progress);
                        }
                    }
                }
            }
            }catch
            {
            }
        }
    }

}
