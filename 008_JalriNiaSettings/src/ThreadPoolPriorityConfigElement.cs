/*
 * Plain XML-serializable record written as a ThreadPoolPriority element. Its id attribute holds a
 * ThreadPoolPriorityEnum member name and its poolsize attribute holds an integer. XmlSerializer
 * builds it through the empty public constructor.
 */
using System;
using System.Xml.Serialization;

namespace JalriNia.Settings
{
    /// <summary>
    /// An Element representing global ThreadPool settings
    /// </summary>
    [XmlType("ThreadPoolPriority")]
    [XmlInclude(typeof(ThreadPoolPriorityEnum))]
    [Serializable()]
    public class ThreadPoolPriorityConfigElement
    {
        public ThreadPoolPriorityConfigElement()
        {
        }

        [XmlAttribute( "id" )]
        public ThreadPoolPriorityEnum Id 
        { 
            get; 
            set; 
        }

        [XmlAttribute("poolsize")]
        public int PoolSize 
        { 
            get; 
            set; 
        }
    }
}
