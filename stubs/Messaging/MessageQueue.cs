// Stands in for MSMQ (System.Messaging) for the project's queue calls: the MessageQueue, MessageEnumerator and
// MessageQueueException members that 001, 003, 006, 007 and 012 call. Each queue is a folder under the root
// named by the environment variable JALRINIA_MSMQ_ROOT (default <temp>/jalrinia-msmq), named after the last part
// of the queue path in lower case (".\private$\midalininqueue" -> <root>/midalininqueue), so that every process
// of the program shares it. A queue exists when its folder does. One file a message; file names sort in queue
// order (priority, then arrival). A receive first creates a claim file that only one process can create, so two
// processes never take the same message.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace System.Messaging
{
    public class MessageQueue
    {
        private static readonly object sync = new object();
        private static long lastTicks;
        private readonly string folder;

        public MessageQueue(string path)
        {
            folder = FolderOf(path);
        }

        public XmlMessageFormatter Formatter { get; set; }

        /// <summary>
        /// As in MSMQ, used only for bodies sent without a Message: the project always sends a Message, so it is kept, not used.
        /// </summary>
        public DefaultPropertiesToSend DefaultPropertiesToSend { get; set; }

        public string QueueName
        {
            get { return Path.GetFileName(folder); }
        }

        public static bool Exists(string path)
        {
            return Directory.Exists(FolderOf(path));
        }

        private static string FolderOf(string path)
        {
            string root = Environment.GetEnvironmentVariable("JALRINIA_MSMQ_ROOT");
            if (string.IsNullOrEmpty(root)) root = Path.Combine(Path.GetTempPath(), "jalrinia-msmq");
            return Path.Combine(root, path.Substring(path.LastIndexOf('\\') + 1).ToLowerInvariant());
        }

        private string Folder()
        {
            if (!Directory.Exists(folder)) throw new MessageQueueException(MessageQueueErrorCode.QueueNotFound, "The queue does not exist or you do not have sufficient permissions to perform the operation.");
            return folder;
        }

        internal string[] Files()
        {
            string[] files = Directory.GetFiles(Folder(), "*.msg");
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        /// <summary>
        /// Writes the message under a hidden name, then renames it into the queue, so no reader sees it half written.
        /// The name is (7 - priority)-ticks-guid: higher priority first, then arrival order.
        /// </summary>
        public void Send(Message message)
        {
            long ticks = DateTime.UtcNow.Ticks;
            lock (sync)
            {
                lastTicks = ticks = Math.Max(ticks, lastTicks + 1);
            }
            string id = (7 - (int)message.Priority) + "-" + ticks.ToString("D19") + "-" + Guid.NewGuid().ToString("N");
            string tmp = Path.Combine(Folder(), "." + id + ".tmp");
            message.Save(tmp, Formatter);
            File.Move(tmp, Path.Combine(folder, id + ".msg"));
            message.Id = id;
        }

        public Message[] GetAllMessages()
        {
            List<Message> all = new List<Message>();
            foreach (string file in Files())
            {
                Message msg = Read(file);
                if (msg != null) all.Add(msg);
            }
            return all.ToArray();
        }

        public MessageEnumerator GetMessageEnumerator2()
        {
            return new MessageEnumerator(this);
        }

        public Message ReceiveById(string id)
        {
            Message msg = Take(Path.Combine(Folder(), id + ".msg"));
            if (msg == null) throw new InvalidOperationException("Message requested was not found in the queue specified.");
            return msg;
        }

        /// <summary>
        /// Takes the first message, waiting for one until the timeout ends (MessageQueueErrorCode.IOTimeout).
        /// </summary>
        public Message Receive(TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (true)
            {
                foreach (string file in Files())
                {
                    Message msg = Take(file);
                    if (msg != null) return msg;
                }
                if (DateTime.UtcNow >= end) throw new MessageQueueException(MessageQueueErrorCode.IOTimeout, "Timeout for the requested operation has expired.");
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Reads a message without removing it; null when another process has taken it meanwhile.
        /// </summary>
        internal Message Read(string file)
        {
            try
            {
                return new Message(file, Formatter);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
        }

        /// <summary>
        /// Removes a message. The claim file is created with CreateNew (O_EXCL), so one taker only holds it (a rename
        /// is not enough: Mono's File.Move lets two processes move the same file); null when another has it.
        /// </summary>
        private Message Take(string file)
        {
            string claim = Path.ChangeExtension(file, ".rcv");
            try
            {
                new FileStream(claim, FileMode.CreateNew).Dispose();
            }
            catch (IOException)
            {
                return null;
            }
            try
            {
                Message msg = Read(file);
                if (msg != null) File.Delete(file);
                return msg;
            }
            finally
            {
                File.Delete(claim);
            }
        }
    }

    /// <summary>
    /// Walks the queue without removing anything; each MoveNext looks at the folder afresh, so it sees messages sent meanwhile.
    /// </summary>
    public class MessageEnumerator : IEnumerator
    {
        private readonly MessageQueue queue;
        private string name = "";

        internal MessageEnumerator(MessageQueue queue)
        {
            this.queue = queue;
        }

        public Message Current { get; private set; }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        public bool MoveNext()
        {
            foreach (string file in queue.Files())
            {
                if (string.CompareOrdinal(Path.GetFileName(file), name) <= 0) continue;
                name = Path.GetFileName(file);
                Current = queue.Read(file);
                if (Current != null) return true;
            }
            Current = null;
            return false;
        }

        public void Reset()
        {
            name = "";
            Current = null;
        }
    }

    public enum MessageQueueErrorCode
    {
        QueueNotFound = unchecked((int)0xC00E0003),
        IOTimeout = unchecked((int)0xC00E001B)
    }

    public class MessageQueueException : ExternalException
    {
        internal MessageQueueException(MessageQueueErrorCode code, string message) : base(message, (int)code)
        {
            MessageQueueErrorCode = code;
        }

        public MessageQueueErrorCode MessageQueueErrorCode { get; private set; }
    }
}
