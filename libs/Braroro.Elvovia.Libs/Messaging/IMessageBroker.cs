using System;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public interface IMessageBroker
    {
        /// <summary>
        /// Raised for each message taken from a subscribed queue.
        /// </summary>
        event EventHandler<MessageEventArgs> MessageReceived;

        void Subscribe(string queue);

        /// <summary>
        /// Publishes the message on the queue; false when it could not be sent.
        /// </summary>
        bool Send(string queue, object message);
    }
}
