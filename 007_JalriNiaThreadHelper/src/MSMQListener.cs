using System;
using System.Messaging;
using System.Reflection;
using System.Threading;
using log4net;
using JalriNia.Helper;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// Takes the messages off the queue named by a configuration key, one at a time on a thread of
    /// its own, and raises MessageReceived for each; the message is gone from the queue once raised.
    /// </summary>
    public class MSMQListener
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// How long one receive waits before the thread looks at the stop flag again.
        /// </summary>
        private static readonly TimeSpan ReceiveTimeout = TimeSpan.FromSeconds(1);

        private readonly string _queueKey;
        private volatile bool _listening;
        private Thread _thread;

        public event EventHandler<MessageEventArgs> MessageReceived;

        public MSMQListener(string queueKey)
        {
            _queueKey = queueKey;
        }

        public void Start()
        {
            MessageQueue queue = MSMQHelper.GetQueueRef(_queueKey);
            _listening = true;
            _thread = new Thread(() => Listen(queue)) { IsBackground = true, Name = "MSMQListener " + _queueKey };
            _thread.Start();
            log.Info("Listening on queue " + queue.QueueName);
        }

        /// <summary>
        /// Returns once the message being handled, if any, has been handed on.
        /// </summary>
        public void Stop()
        {
            _listening = false;
            if (_thread != null) _thread.Join();
        }

        private void Listen(MessageQueue queue)
        {
            while (_listening)
            {
                try
                {
                    Message msg = queue.Receive(ReceiveTimeout);
                    if (MessageReceived != null) MessageReceived(this, new MessageEventArgs(msg));
                }
                catch (MessageQueueException e) when (e.MessageQueueErrorCode == MessageQueueErrorCode.IOTimeout)
                {
                }
                catch (Exception e)
                {
                    // A failing queue or handler is logged and the next receive tried a moment later.
                    log.Error("Receiving from queue " + queue.QueueName + " failed: " + e.Message, e);
                    Thread.Sleep(ReceiveTimeout);
                }
            }
        }
    }
}
