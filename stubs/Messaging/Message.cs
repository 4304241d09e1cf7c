// Stands in for MSMQ (System.Messaging) for the project's queue calls: Message, MessagePriority,
// DefaultPropertiesToSend and XmlMessageFormatter, with the members 001, 003, 006, 007 and 012 use.
// On disk a message is one XML file: <message label=".." priority="3">the body as the formatter wrote it</message>;
// its id is the file name (see MessageQueue.Send).
using System;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Xml.Serialization;

namespace System.Messaging
{
    public enum MessagePriority
    {
        Low = 2,
        Normal = 3,
        High = 5
    }

    public class Message
    {
        private object body;
        private string formatted; // the body as written; a received message is sent on unchanged
        private XmlMessageFormatter formatter;

        public Message()
        {
        }

        internal Message(string file, XmlMessageFormatter formatter)
        {
            XElement x = XElement.Load(file);
            string name = Path.GetFileName(file);
            Id = name.Substring(0, name.IndexOf('.'));
            Label = (string)x.Attribute("label");
            Priority = (MessagePriority)(int)x.Attribute("priority");
            formatted = x.Value;
            this.formatter = formatter;
        }

        public string Id { get; internal set; }

        public string Label { get; set; } = "";

        public MessagePriority Priority { get; set; } = MessagePriority.Normal;

        public object Body
        {
            get
            {
                if (body == null && formatted != null) body = formatter.Read(formatted);
                return body;
            }
            set
            {
                body = value;
                formatted = null;
            }
        }

        internal void Save(string file, XmlMessageFormatter queueFormatter)
        {
            if (formatted == null) formatted = queueFormatter.Write(body);
            new XElement("message", new XAttribute("label", Label), new XAttribute("priority", (int)Priority), formatted).Save(file, SaveOptions.DisableFormatting);
        }
    }

    public class DefaultPropertiesToSend
    {
        public bool UseDeadLetterQueue { get; set; }
        public bool Recoverable { get; set; }
        public bool UseTracing { get; set; }
        public bool UseJournalQueue { get; set; }
        public MessagePriority Priority { get; set; }
        public TimeSpan TimeToBeReceived { get; set; }
        public TimeSpan TimeToReachQueue { get; set; }
    }

    /// <summary>
    /// Writes a body with XmlSerializer and reads it back as the first target type that recognises it.
    /// </summary>
    public class XmlMessageFormatter
    {
        private readonly Type[] targetTypes;

        public XmlMessageFormatter(Type[] targetTypes)
        {
            this.targetTypes = targetTypes;
        }

        internal string Write(object body)
        {
            StringWriter writer = new StringWriter();
            new XmlSerializer(body.GetType()).Serialize(writer, body);
            return writer.ToString();
        }

        internal object Read(string formatted)
        {
            foreach (Type type in targetTypes)
            {
                XmlSerializer serializer = new XmlSerializer(type);
                using (XmlReader reader = XmlReader.Create(new StringReader(formatted)))
                {
                    if (serializer.CanDeserialize(reader)) return serializer.Deserialize(reader);
                }
            }
            throw new InvalidOperationException("Cannot deserialize the message passed as an argument. Cannot recognize the serialization format.");
        }
    }
}
