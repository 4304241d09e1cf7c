/*
 * Reads a chart label's settings from a tag stream into show flags, format strings, a separator
 * and a font. StartTag records the tag name and, for a non-empty FontFore or FontBG tag, makes a
 * new colour object and returns it as the current object. Any other tag leaves this label current.
 * ValueTag then uses the most recently recorded tag to decide which field a text value sets. The
 * constructor builds the font first, so the font cases in ValueTag always have a Font to write to.
 */
using System;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOChartLabel : RDObject
    {
        /// <summary>
        /// Tag name passed to the base constructor for every label.
        /// </summary>
        private const string TOP_TAG = "VLabel";
        public bool ShowSeriesLabel;
        public bool ShowValueLabel;
        public string SeriesFormat;
        public string ValueFormat;
        public string LabelSep;
        public DRAROVIOFont Font = null;
        public bool ShowCatLabel;
        public bool ShowPCentLabel;

        public DRAROVIOChartLabel(DRAROVIOChartStyle parent)
            : base(parent, TOP_TAG)
        {
            // The font is given _topObject, not this label, as its constructor argument.
            this.Font = new DRAROVIOFont(_topObject);
        }

        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject currentObject = this;

            // Empty FontFore or FontBG tags create no colour, so any earlier font colour is kept.
            switch (tag)
            {
                case "FontFore":
                    if (!isEmptyTag)
                    {
                        // A new colour replaces whatever FontFore held before and is returned as
                        // the current object.
                        Font.FontFore = new DRAROVIOColour(this, "Color");
                        currentObject = Font.FontFore;
                    }
                    break;
                case "FontBG":
                    if (!isEmptyTag)
                    {
                        Font.FontBG = new DRAROVIOColour(this, "Color");
                        currentObject = Font.FontBG;
                    }
                    break;
            }

            // Stored even for the colour tags, because ValueTag picks its target field only from
            // the last start tag seen.
            this._currentTag = tag;
            return currentObject;
        }

        public override void ValueTag(string value)
        {
            // Empty or null text leaves the field unchanged, which also keeps double.Parse from
            // receiving an empty string.
            if (value == null || value.Length <= 0)
                return;

            switch (this._currentTag)
            {
                case "ShowSer":
                    // Only the exact text "1" turns a show flag on, so "Y", "true" and "0" all
                    // give false.
                    this.ShowSeriesLabel = (value.Equals("1") ? true : false);
                    break;
                case "ShowCat":
                    this.ShowCatLabel = (value.Equals("1") ? true : false);
                    break;
                case "ShowPercent":
                    this.ShowPCentLabel = (value.Equals("1") ? true : false);
                    break;
                case "ShowVal":
                    this.ShowValueLabel = (value.Equals("1") ? true : false);
                    break;
                case "SerFormat":
                    this.SeriesFormat = value;
                    break;
                case "ValFormat":
                    this.ValueFormat = value;
                    break;
                // LblFormat and ValFormat both write ValueFormat, so whichever of the two comes
                // later wins.
                case "LblFormat":
                    this.ValueFormat = value;
                    break;
                case "Sep":
                    this.LabelSep = value;
                    break;
                case "FontName":
                    this.Font.FontName = value;
                    break;
                case "FontCase":
                    this.Font.FontCase = value;
                    break;
                case "FontSize":
                    // double.Parse uses the current culture and throws FormatException on text
                    // such as "abc". For example, "10.5" gives 10.5 where the decimal separator is
                    // a dot.
                    this.Font.FontSize = double.Parse(value);
                    break;
                case "FontBold":
                    // Font flags accept "1" or "Y", unlike the show flags, which accept only "1".
                    // A lower-case "y" still gives false.
                    this.Font.FontBold = (value.Equals("1") || value.Equals("Y")) ? true : false;
                    break;
                case "FontItalic":
                    this.Font.FontItalic = (value.Equals("1") || value.Equals("Y")) ? true : false;
                    break;
                case "FontUnderline":
                    this.Font.FontUnderline = (value.Equals("1") || value.Equals("Y")) ? true : false;
                    break;
                case "FontStrike":
                    this.Font.FontStrike = (value.Equals("1") || value.Equals("Y")) ? true : false;
                    break;
                case "FontSuperscript":
                    this.Font.FontSuperscript = (value.Equals("1") || value.Equals("Y")) ? true : false;
                    break;
                case "FontSubscript":
                    this.Font.FontSubscript = (value.Equals("1") || value.Equals("Y")) ? true : false;
                    break;
                case "FontShadow":
                    this.Font.FontShadow = (value.Equals("1") || value.Equals("Y")) ? true : false;
                    break;
                case "FontBackground":
                    Font.FontBackground = value;
                    break;

            }
        }
    }
}
