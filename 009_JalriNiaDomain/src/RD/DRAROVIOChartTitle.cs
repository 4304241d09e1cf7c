using System;
using System.Collections.Generic;
using JalriNia.Utility;
using System.Xml.Serialization;
using JalriNia.Settings;
using JalriNia.Domain.Layout;


namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOChartTitle : RDObject
    {

        #region Properties

        private const string TOP_TAG = "Title";
        public bool Show;
        public string Text;
        public string Align;
        public double PositionXPts;
        public double PositionYPts;
        public bool UseAutoWd;
        public double WdPts;
        public bool UseAutoHt;
        public double HtPts;
        public DRAROVIOFont Font;

        #endregion

        /// <summary>
        /// The font is given the title's top object as its parent rather than the title itself.
        /// </summary>
        public DRAROVIOChartTitle(DRAROVIOChartStyle parent)
            : base(parent, TOP_TAG)
        {
            // Creates DRAROVIOFont class instance
            this.Font = new DRAROVIOFont(this._topObject);
        }

        #region RDObject Methods

        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject newObj = this;

            switch (tag)
            {
                case "FontFore":
                    if (!isEmptyTag)
                    {
                        // Each non-empty FontFore element replaces any earlier colour. The colour
                        // is built with this title as parent and "Color" as its top tag.
                        Font.FontFore = new DRAROVIOColour(this, "Color");
                        newObj =  Font.FontFore;
                    }
                    break;
                case "FontBG":
                    if (!isEmptyTag)
                    {
                        Font.FontBG = new DRAROVIOColour(this, "Color");
                        newObj = Font.FontBG;
                    }
                    break;
            }
            _currentTag = tag;
            return newObj;
        }

        public override void ValueTag(string value)
        {

            // Empty or null text is ignored, leaving that field's previous value.
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "Show":
                        // The comparison is case-sensitive, so "y", "true" or "0" all give false.
                        this.Show = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "Text":
                        this.Text = value;
                        break;
                    case "Align":
                        this.Align = value;
                        break;
                    case "PositionX":
                        // double.Parse follows the current culture and throws FormatException on
                        // non-numeric text such as "12pt".
                        this.PositionXPts = double.Parse(value);
                        break;
                    case "PositionY":
                        this.PositionYPts = double.Parse(value);
                        break;
                    case "UseAutoWd":
                        this.UseAutoWd = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "Width":
                        this.WdPts = double.Parse(value);
                        break;
                    case "UseAutoHt":
                        this.UseAutoHt = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "Height":
                        this.HtPts = double.Parse(value);
                        break;
                    // Font settings go straight onto the shared Font object, so a later element of
                    // the same name overwrites an earlier one.
                    case "FontName":
                        Font.FontName = value;
                        break;
                    case "FontCase":
                        Font.FontCase = value;
                        break;
                    case "FontSize":
                        Font.FontSize = double.Parse(value);
                        break;
                    case "FontBold":
                        Font.FontBold = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "FontItalic":
                        Font.FontItalic = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "FontUnderline":
                        Font.FontUnderline = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "FontStrike":
                        Font.FontStrike = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "FontSuperscript":
                        Font.FontSuperscript = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "FontSubscript":
                        Font.FontSubscript = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "FontShadow":
                        Font.FontShadow = (value.Equals("1") || value.Equals("Y"));
                        break;
                    // FontBackground is stored as raw text and is separate from the colour objects
                    // built for FontFore and FontBG.
                    case "FontBackground":
                        Font.FontBackground = value;
                        break;
                }
            }
        }

        #endregion      

    }
}
