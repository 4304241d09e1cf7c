/*
 * Carries one received queue message to MessageReceived handlers; the message processor reads its
 * Body as a string.
 */
using System;
using System.Messaging;
using log4net;
using JalriNia.Helper;


namespace JalriNia.ThreadHelper
{
    //Custom EventArg (will contain the queue message)
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(System.Messaging.Message msg)
        {
            Message = msg;
        }

        public System.Messaging.Message Message { set; get; }
    }
}
