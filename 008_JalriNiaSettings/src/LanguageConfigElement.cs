/*
 * Maps a Lang XML element with an id attribute and dec, thou and dt child elements to Decimal,
 * Thousand and Date, for XmlSerializer.
 */
using System;
using System.Xml.Serialization;

namespace JalriNia.Settings
{
    [Serializable]
    [XmlType("Lang")]
    public class LanguageConfigElement
    {
        public LanguageConfigElement()
        {
        }
        [XmlAttribute("id")]
        public string Id { get; set; }
        [XmlElement("dec")]
        public string Decimal { get; set; }
        [XmlElement("thou")]
        public string Thousand { get; set; }
        [XmlElement("dt")]

        public string Date { get; set; }
    }
}
