/*
 * Defines XmlSerializer types in which a FontTransReport element carries repCode and format
 * attributes and repeats Font child elements. Each Font element pairs a fromFont and a toFont
 * name.
 */
using System;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Drawing;

namespace JalriNia.Settings
{
    [Serializable]
    [XmlType("Font")]
    public class FontConfigElement
    {
        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to create the object while
        /// reading.
        /// </summary>
        public FontConfigElement()
        {
        }
        [XmlAttribute("fromFont")]
        [TypeConverter(typeof(FontConverter))]
        public string From { get; set; }
        [XmlAttribute("toFont")]
        [TypeConverter(typeof(FontConverter))]
        public string To { get; set; }
    }

    [Serializable]
    [XmlType("FontTransReport")]
    [XmlInclude(typeof(FontConfigElement))]
    public class FontTransReportConfigElement
    {
        public FontTransReportConfigElement()
        {
        }
        [XmlAttribute("repCode")]
        public string RepCode { get; set; }
        [XmlAttribute("format")]
        public string Format { get; set; }
        /// <summary>
        /// With no wrapper element, each array item is written as its own Font element directly
        /// inside FontTransReport.
        /// </summary>
        [XmlElement]
        public FontConfigElement[] Font { get; set; }
    }
}
