/*
 * Plain XML-serializable record written as a FontSize element, with an integer id attribute and an
 * ActualSize child string; XmlSerializer creates it through the empty public constructor.
 */
using System;
using System.Xml.Serialization;

namespace JalriNia.Settings
{
    /// <summary>
    /// An Element representing FontSize settings
    /// </summary>
    [XmlType("FontSize")]
    [Serializable()]
    public class FontSizeConfigElement
    {
        public FontSizeConfigElement()
        {
        }

        [XmlAttribute("id")]
        public int Id
        {
            get;
            set;
        }

        [XmlElement]
        public string ActualSize
        {
            get;
            set;
        }
    }
}
