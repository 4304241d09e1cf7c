/*
 * Holds a caption's settings, filled in by tag events: StartTag creates colour and footnote
 * children, and ValueTag stores flags, text, alignment, spacing and font settings according to
 * _currentTag. Font settings arrive two ways: direct Font* tags change _font at once, while Cp* id
 * tags are only stored and are resolved through the parent style's GetFontById when Font() is
 * first called. The parent must therefore be a DRAROVIOComponentStyle, as the constructor
 * requires.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using JalriNia.Utility;

namespace JalriNia.Domain
{
	namespace RD 
	{
        [Serializable]
        public class DRAROVIOCaption : RDObject
        {
            #region -- properties --
            #endregion
            #region -- private variables --
            /// <summary>
            /// Created in the constructor so direct font tags always have an object to write to;
            /// Font() may replace it.
            /// </summary>
            private DRAROVIOFont _font;
            /// <summary>
            /// Face id set by CpFntFace; only this id triggers a lookup in Font(), so the style and
            /// colour ids alone are never applied.
            /// </summary>
            private string _fontFaceId;
            private string _fontStyleId;
            private string _fontFGColourId;
            private string _fontBGColourId;
            #endregion
            #region -- public variables --
            public bool Show;
            public string Text;
            public DRAROVIOFootnote Footnote;
            public string Align;
            public double spBfrTwips;
            public double spAftTwips;

            #endregion
            #region -- constructors --
            public DRAROVIOCaption(DRAROVIOComponentStyle parent, string topTag):
                base(parent, topTag) {
                _font = new DRAROVIOFont(_topObject);
            }
            #endregion
            #region -- methods --
            public DRAROVIOFont Font() { 
                // Resolves at most once per face id: clearing _fontFaceId makes later calls return
                // the cached font, and a later CpFntFace value starts a new lookup. The cast
                // yields null if _parent is not a DRAROVIOComponentStyle, and the call then
                // throws.
                if (_fontFaceId != null) {
                    _font = (_parent as DRAROVIOComponentStyle).GetFontById(_font, _fontFaceId, _fontStyleId, _fontFGColourId, _fontBGColourId);
                    _fontFaceId = null;
                }
                return (_font);
            }

            public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
            {
                RDObject ret = this;
                switch (tag) {
                    case "FontFore":
                        // Empty colour and footnote elements create nothing and leave any earlier
                        // object in place; a repeated non-empty one replaces it.
                        if (isEmptyTag) break;
                        _font.FontFore = new DRAROVIOColour(this, "Color");
                        ret = _font.FontFore;
                        break;
                    case "FontBG":
                        if (isEmptyTag) break;
                        _font.FontBG = new DRAROVIOColour(this, "Color");
                        ret = _font.FontBG;
                        break;
                    case "Footnote":
                        if (isEmptyTag) break;
                        Footnote = new DRAROVIOFootnote(this);
                        ret = Footnote;
                        break;
                }

                // Recorded for every tag, including those that created a child, so ValueTag knows
                // which setting its text belongs to.
                _currentTag = tag;
                return ret;
            }
            public override void ValueTag(string value)
            {
                // Null or empty text is ignored. Double.Parse uses the invariant culture and
                // throws on text that is not a number.
                if (value != null && value.Length > 0) 
                {
                    switch (_currentTag) {
                        // Most settings accept two tag names, a plain one and a Cp-prefixed one;
                        // whichever arrives last wins.
                        case "Show":
                        case "ShwCp":
                            // Only "1" or "Y" gives true; any other non-empty text, such as "N",
                            // "y" or "true", gives false. The Font flags below follow the same
                            // rule.
                            Show = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "Text":
                        case "CpTxt":
                            Text = value;
                            break;
                        case "Align":
                        case "CpAlgn":
                            Align = value;
                            break;
                        case "spBfr":
                        case "SpBfr":
                            // Spacing is read in points and stored in twips.
                            spBfrTwips = MeasureConverter.PointsToTwips(Double.Parse(value, CultureInfo.InvariantCulture));
                            break;
                        case "spAft":
                        case "SpAftr":
                            spAftTwips = MeasureConverter.PointsToTwips(Double.Parse(value, CultureInfo.InvariantCulture));
                            break;
                        case "FontName":
                            _font.FontName = value;
                            break;
                        case "CpFntFace":
                            // Ids are trimmed so surrounding whitespace in the text does not reach
                            // the lookup in Font().
                            _fontFaceId = value.Trim();
                            break;
                        case "FontCase":
                        case "CpFntCase":
                            _font.FontCase = value;
                            break;
                        case "FontSize":
                        case "CpFntSz":
                            // Font size is stored as parsed, with no unit conversion.
                            _font.FontSize = Double.Parse(value, CultureInfo.InvariantCulture);
                            break;
                        case "CpFntFGC":
                            _fontFGColourId = value.Trim();
                            break;
                        case "CpFntBGC":
                            _fontBGColourId = value.Trim();
                            break;
                        case "CpFntStyl":
                            _fontStyleId = value.Trim();
                            break;
                        case "FontBold":
                            _font.FontBold = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "FontItalic":
                            _font.FontItalic = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "FontUnderline":
                            _font.FontUnderline = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "FontStrike":
                            _font.FontStrike = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "FontSuperscript":
                            _font.FontSuperscript = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "FontSubscript":
                            _font.FontSubscript = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "FontShadow":
                            _font.FontShadow = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "FontBackground":
                            // Kept as text, unlike the flag settings above it.
                            _font.FontBackground = value;
                            break;
                    }
                }
            }

            #endregion
        }
    }
}
