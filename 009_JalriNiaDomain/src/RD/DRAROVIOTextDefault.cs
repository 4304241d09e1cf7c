/*
 * Collects the default paragraph and font settings of a text style from tag values as a parser
 * walks its "Default" element. StartTag chooses which object receives the tags that follow, and
 * ValueTag stores each value under the tag last recorded in _currentTag. The font object is
 * created up front so font values can be stored as soon as they arrive. Toc and TocDt values go to
 * the parent style rather than to this object.
 */
using System;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOTextDefault : RDObject
    {
        private const string TOP_TAG = "Default";

        public string Align;
        public string GapTyp;
        public double GapTwips;
        public double SpBfrTwips;
        public double SpAftTwips;
        public bool Nxt;
        public bool PgBrk;
        public bool Tog;
        public double LIndTwips;
        public double RIndTwips;
        public double Kerning;
        public int NoCols;
        public double ColsGapTwips;
        public DRAROVIOFont Font;
        public bool RptSecCols = true;

        public DRAROVIOTextDefault(DRAROVIOTextStyle parent)
            : base(parent, TOP_TAG)
        {
            // Created here so the font tags in ValueTag always have an object to write to.
            this.Font = new DRAROVIOFont(_topObject);
        }

        /// <summary>
        /// Works like VRSTOCDefault: a non-empty FontFore or FontBG sends the tags that follow to a
        /// new DRAROVIOColour.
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
            // Recorded for every tag, including ones not in the switch, so that a later ValueTag
            // call on this object knows which field its text belongs to.
            _currentTag = tag;
            return nextObject;
        }

        public override void ValueTag(string value)
        {
            // An empty or null value leaves the field at its default. So RptSecCols stays true
            // unless a non-empty value other than "1" or "Y" arrives.
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    // TocDt falls through to the Toc case, so both tag names set the same TOCText.
                    case "TocDt":
                    // The cast throws InvalidCastException if the parent is not a
                    // DRAROVIOComponentStyle.
                    case "Toc": ((DRAROVIOComponentStyle)_parent).TOCText = value; break;
                    case "Align": this.Align = value; break;
                    case "GapTyp": this.GapTyp = value; break;
                    // Gap, SpBfr, SpAft, LInd, RInd and ColsGap arrive in points and are stored
                    // converted. Kerning and FontSize are kept as parsed.
                    case "Gap": this.GapTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "SpBfr": this.SpBfrTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "SpAft": this.SpAftTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    // Flags are true only for exactly "1" or "Y". Any other text, such as "y" or
                    // "true", gives false.
                    case "Nxt": this.Nxt = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "PgBrk": this.PgBrk = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "Tog": this.Tog = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "LInd": this.LIndTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "RInd": this.RIndTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "Kerning": this.Kerning = double.Parse(value); break;
                    case "RptSecCols": this.RptSecCols = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    // An unparsable column count throws FormatException from int.Parse.
                    case "NoCols": if(value != null && value != "") this.NoCols = int.Parse(value); break;
                    case "ColsGap": this.ColsGapTwips = Utility.MeasureConverter.PointsToTwips(double.Parse(value)); break;
                    case "FontName": this.Font.FontName = value; break;
                    case "FontCase": this.Font.FontCase = value; break;
                    case "FontSize": this.Font.FontSize = double.Parse(value); break;
                    case "FontBold": this.Font.FontBold = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontItalic": this.Font.FontItalic = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontUnderline": this.Font.FontUnderline = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontStrike": this.Font.FontStrike = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontSuperscript": this.Font.FontSuperscript = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontSubscript": this.Font.FontSubscript = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    case "FontShadow": this.Font.FontShadow = (value.Equals("1") || value.Equals("Y")) ? true : false; break;
                    // FontBackground is stored as plain text. The FontBG tag in StartTag builds a
                    // colour object instead.
                    case "FontBackground": this.Font.FontBackground = value; break;
                }
            }
        }

    }
}
