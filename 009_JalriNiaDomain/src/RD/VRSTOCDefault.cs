/*
 * Collects the default settings of a table-of-contents style from tag values as a parser walks its
 * "Default" element. StartTag records the current tag and can hand the next tags to a new colour
 * object, and ValueTag then stores each value under that tag. The fields cover paragraph spacing
 * and indents, page-number and tab-leader choices, and a font. Toc and TocDt values are written to
 * the parent style instead.
 */
using System;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class VRSTOCDefault : RDObject
    {
        private const string TOP_TAG = "Default";

        public string Align;
        public double GapTwips;
        public double SpBfrTwips;
        public double SpAftTwips;
        public bool Nxt;
        public bool PgBrk;
        public bool Tog;
        public double LIndTwips;
        public double RIndTwips;
        public bool PgNo;
        public string TabLd;
        public DRAROVIOFont Font;

        public VRSTOCDefault(VRSTOCStyle parent)
            : base(parent, TOP_TAG)
        {
            // Created here so font values can be stored as soon as their tags arrive.
            this.Font = new DRAROVIOFont(_topObject);
        }

        /// <summary>
        /// A non-empty FontFore or FontBG creates a DRAROVIOColour and returns it, so the tags that
        /// follow go to that colour instead of here. An empty colour tag leaves the font colour
        /// unchanged.
        /// </summary>
        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject nextObject = this;
            switch (tag)
            {
                case "FontFore":
                    if (!isEmptyTag)
                    {
                        this.Font.FontFore = new DRAROVIOColour(this, "Color");
                        nextObject = this.Font.FontFore;
                    }
                    break;

                case "FontBG":
                    if (!isEmptyTag)
                    {
                        this.Font.FontBG = new DRAROVIOColour(this, "Color");
                        nextObject = this.Font.FontBG;
                    }
                    break;
            }
            // Recorded for every tag, handled in the switch or not, so ValueTag can find the
            // matching field.
            _currentTag = tag;
            return nextObject;
        }

        public override void ValueTag(string value)
        {
            // Null or empty values are ignored, and so are tags not listed below, leaving those
            // fields at their defaults.
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "TocDt":
                    // Both tag names set the owning style's TOCText. The cast throws
                    // InvalidCastException if the parent is not a DRAROVIOComponentStyle.
                    case "Toc": ((DRAROVIOComponentStyle)_parent).TOCText = value; break;
                    case "Align": this.Align = value; break;
                    // Gap, SpBfr, SpAft, LInd and RInd are read as points and stored converted, so
                    // a non-numeric value throws FormatException from double.Parse.
                    case "Gap": this.GapTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "SpBfr": this.SpBfrTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "SpAft": this.SpAftTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    // Each flag is true only for exactly "1" or "Y", case-sensitive; everything
                    // else gives false.
                    case "Nxt": this.Nxt = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "PgBrk": this.PgBrk = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "Tog": this.Tog = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "LInd": this.LIndTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "RInd": this.RIndTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    // PgNo uses the same "1" or "Y" rule. TabLd is kept as raw text, not checked
                    // against any list.
                    case "PgNo": this.PgNo = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "TabLd": this.TabLd = value; break;
                    case "FontName": this.Font.FontName = value; break;
                    case "FontCase": this.Font.FontCase = value; break;
                    // FontSize is stored as parsed, with no conversion to twips.
                    case "FontSize": this.Font.FontSize = double.Parse(value); break;
                    case "FontBold": this.Font.FontBold = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontItalic": this.Font.FontItalic = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontUnderline": this.Font.FontUnderline = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontStrike": this.Font.FontStrike = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontSuperscript": this.Font.FontSuperscript = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontSubscript": this.Font.FontSubscript = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontShadow": this.Font.FontShadow = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontBackground": this.Font.FontBackground = value; break;
                }
            }
        }
    }
}
