using System;
using System.Messaging;
using System.Reflection;
using System.Threading;
using log4net;
using JalriNia.Domain;
using JalriNia.Helper;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// Takes the messages off the queue named by a configuration key, one at a time on a thread of
    /// its own, and raises MessageReceived for each; the message is gone from the queue once raised.
    /// A request is taken only once due (its NextRunAfterTime passed): until then it stays queued.
    /// </summary>
    public class MSMQListener
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// How long the thread waits, when no request is due, before it looks at the queue and the
        /// stop flag again.
        /// </summary>
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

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
                    Message msg = ReceiveDue(queue);
                    if (msg == null) Thread.Sleep(PollInterval);
                    else if (MessageReceived != null) MessageReceived(this, new MessageEventArgs(msg));
                }
                catch (Exception e)
                {
                    // A failing queue or handler is logged and the next receive tried a moment later.
                    log.Error("Receiving from queue " + queue.QueueName + " failed: " + e.Message, e);
                    Thread.Sleep(PollInterval);
                }
            }
        }

        /// <summary>
        /// Takes the first message, in queue order, whose request is due; null when none is.
        /// </summary>
        private static Message ReceiveDue(MessageQueue queue)
        {
            MessageEnumerator messages = queue.GetMessageEnumerator2();
            while (messages.MoveNext())
            {
                if (ReportMsg.FromString((string)messages.Current.Body).NextRunAfterTime <= DateTime.Now)
                {
                    return queue.ReceiveById(messages.Current.Id);
                }
            }
            return null;
        }
    }
}
