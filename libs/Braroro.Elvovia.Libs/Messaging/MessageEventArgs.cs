using System;

namespace Braroro.Elvovia.TC.Libs.Messaging
{
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(object message)
        {
            this.Message = message;
        }

        /// <summary>
        /// The message, deserialized into the type it was sent as.
        /// </summary>
        public object Message { get; }
    }
}
