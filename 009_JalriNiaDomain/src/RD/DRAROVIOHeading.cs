/*
 * Holds a heading's settings, filled in by tag events, and accepts two sets of tag names for most
 * of them: plain names such as Wd, Ht and IndTp are read in points and converted to twips, while
 * their Hd-prefixed forms are stored as read. Border lines and the font can come inline, as child
 * elements built in StartTag, or as ids stored by ValueTag and resolved through the parent style
 * the first time BRLeft, BRRight, BRTop, BRBottom or Font is called. Width can also be given as a
 * value and unit, converted whenever WdTwips is read.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;

namespace JalriNia.Domain
{
    namespace RD
    {
        [Serializable]
        public class DRAROVIOHeading : RDObject
        {
            #region -- properties --
            /// <summary>
            /// Computed on every read: a non-zero _wdTwips from Wd or HdWdVal wins, otherwise
            /// _wdVal is converted by _wdUnit. For WdVal 2 with WdUnit "Inches" and no Wd, the
            /// result is InchesToTwips(2). A unit other than the three exact, case-sensitive names,
            /// or no unit at all, returns 0.
            /// </summary>
            public double WdTwips {
                get {
                    double val = _wdTwips;
                    if (val == 0) {
                        switch (_wdUnit) {
                            case "Centimetres":
                                val = MeasureConverter.CentimetersToTwips(_wdVal);
                                break;
                            case "Inches":
                                val = MeasureConverter.InchesToTwips(_wdVal);
                                break;
                            case "Points":
                                val = MeasureConverter.PointsToTwips(_wdVal);
                                break;
                        }
                    }
                    return val;
                }
            }
            #endregion

            #region -- private variables --
            /// <summary>
            /// Set either by a Left, Right, Top or Bottom child element or by a lookup from the
            /// matching id; the id lookup wins when both exist, because it replaces the field on
            /// first access.
            /// </summary>
            private DRAROVIOLine _bRLeft;
            private DRAROVIOLine _bRRight;
            private DRAROVIOLine _bRTop;
            private DRAROVIOLine _bRBottom;
            
            private DRAROVIOFont _font;
            
            /// <summary>
            /// Pending font ids; only the face id triggers a lookup in Font(), so style or colour
            /// ids without a face id are never applied.
            /// </summary>
            private string _fontFaceId;
            private string _fontStyleId;
            private string _fontFGColourId;
            private string _fontBGColourId;

            /// <summary>
            /// Pending border ids, cleared once resolved so each lookup runs once per id.
            /// </summary>
            private string _bRLeftId;
            private string _bRRightId;
            private string _bRTopId;
            private string _bRBottomId;

            /// <summary>
            /// Width pieces read by WdTwips: _wdTwips is already in twips, while _wdVal is a bare
            /// number in _wdUnit.
            /// </summary>
            private double _wdTwips;
            private double _wdVal;
            private string _wdUnit;
            #endregion
            #region -- public variables --
            public bool Show;
            public string Text;
            public DRAROVIOFootnote Footnote;
            public string HAlign;
            public string VAlign;
            public string WdType;
            public string HtType;
            public double HtTwips;
            public string LnSpType;
            public double LnSpValTwips;
            public double IndTpTwips;
            public double IndBmTwips;
            public double IndLtTwips;
            public double IndRtTwips;

            #endregion
            #region -- constructors --
            public DRAROVIOHeading(DRAROVIOComponentStyle parent, string topTag):base(parent, topTag)
            {
                // The font exists from construction so direct Font* tags always have an object to
                // write to.
                _font = new DRAROVIOFont(_topObject);
            }
            #endregion
            #region -- methods --
            public DRAROVIOFont Font()
            {
                // Resolves once per face id and then returns the cached font; the cast yields null
                // if _parent is not a DRAROVIOComponentStyle, and the call then throws.
                if (_fontFaceId != null) {
                    _font = (_parent as DRAROVIOComponentStyle).GetFontById(_font, _fontFaceId, _fontStyleId, _fontFGColourId, _fontBGColourId);
                    _fontFaceId = null;
                }
                return (_font);
            }
            public DRAROVIOLine BRLeft()
            {
                // A pending id replaces any line built from a Left element, and clearing it makes
                // later calls skip the lookup; the other three borders follow the same pattern.
                if (_bRLeftId != null) {
                    _bRLeft = (_parent as DRAROVIOComponentStyle).GetLineById(_bRLeftId);
                    _bRLeftId = null;
                }
                return (_bRLeft);
            }
            public DRAROVIOLine BRRight()
            {
                if (_bRRightId != null) {
                    _bRRight = (_parent as DRAROVIOComponentStyle).GetLineById(_bRRightId);
                    _bRRightId = null;
                }
                return (_bRRight);
            }
            public DRAROVIOLine BRTop() {
                if (_bRTopId != null) {
                    _bRTop = (_parent as DRAROVIOComponentStyle).GetLineById(_bRTopId);
                    _bRTopId = null;
                }
                return (_bRTop);
            }
            public DRAROVIOLine BRBottom()
            {
                if (_bRBottomId != null)
                {
                    _bRBottom = (_parent as DRAROVIOComponentStyle).GetLineById(_bRBottomId);
                    _bRBottomId = null;
                }
                return (_bRBottom);
            }

            public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
            {
                RDObject ret = this;
                switch (tag) {
                    case "FontFore":
                        // Empty elements create nothing and keep any earlier object; a repeated
                        // non-empty element replaces the earlier one.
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
                    case "Left":
                        if (isEmptyTag) break;
                        _bRLeft = new DRAROVIOLine(this, "Line");
                        ret = _bRLeft;
                        break;
                    case "Right":
                        if (isEmptyTag) break;
                        _bRRight = new DRAROVIOLine(this, "Line");
                        ret = _bRRight;
                        break;
                    case "Top":
                        if (isEmptyTag) break;
                        _bRTop = new DRAROVIOLine(this, "Line");
                        ret = _bRTop;
                        break;
                    case "Bottom":
                        if (isEmptyTag) break;
                        _bRBottom = new DRAROVIOLine(this, "Line");
                        ret = _bRBottom;
                        break;

                }
                // Recorded for every tag so ValueTag can tell which setting the following text
                // belongs to.
                _currentTag = tag;
                return ret;
            }
            public override void ValueTag(string value)
            {
                // Null or empty text is ignored, leaving the earlier value in place.
                if (value != null && value.Length > 0) 
                {
                    switch (_currentTag) {
                        case "Show":
                        case "ShwPrcHd":
                            // Only "1" or "Y" gives true; any other non-empty text gives false.
                            // The Font flags below follow the same rule.
                            Show = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "Text":
                        case "Hd":
                            // The "Hd" text tag sets the heading text; DRAROVIOChartStyle also
                            // uses "Hd" as the tag on which it creates this object.
                            Text = value;
                            break;
                        case "HAlign":
                        case "HdHAlgn":
                            HAlign = value;
                            break;
                        case "VAlign":
                        case "HdVAlgn":
                            VAlign = value;
                            break;
                        case "WdType":
                        case "HdWdType":
                            WdType = value;
                            break;
                        case "Wd":
                            // Double.Parse here uses the current culture, unlike the invariant
                            // parse in DRAROVIOCaption, so the decimal separator follows the
                            // thread's culture; text that is not a number throws FormatException.
                            // Wd is in points and converted.
                            _wdTwips = MeasureConverter.PointsToTwips(Double.Parse(value));
                            break;
                        case "HdWdVal":
                            // Taken as twips with no conversion; Wd and HdWdVal both write
                            // _wdTwips, so the last one read wins.
                            _wdTwips = Double.Parse(value);
                            break;
                        case "WdVal":
                            // Used by WdTwips only while _wdTwips is still 0.
                            _wdVal = Double.Parse(value);
                            break;
                        case "WdUnit":
                            _wdUnit = value;
                            break;

                        case "HtType":
                        case "HdHtType":
                            HtType = value;
                            break;
                        case "Ht":
                            // Ht is in points and converted, while HdHtVal below is stored as
                            // read.
                            HtTwips = MeasureConverter.PointsToTwips(Double.Parse(value));
                            break;
                        case "HdHtVal":
                            HtTwips = Double.Parse(value);
                            break;
                        case "LnSpType":
                        case "HdLnSpType":
                            LnSpType = value;
                            break;
                        case "LnSpVal":
                        case "HdLnSpVal":
                            // Unlike the other Hd-prefixed values, HdLnSpVal is converted from
                            // points just as LnSpVal is.
                            LnSpValTwips = MeasureConverter.PointsToTwips(Double.Parse(value));
                            break;
                        case "IndTp":
                            // Each indent has a plain tag in points and an Hd-prefixed tag stored
                            // as twips; both write the same field, so the later tag wins.
                            IndTpTwips = MeasureConverter.PointsToTwips(Double.Parse(value));
                            break;
                        case "HdIndTp":
                            IndTpTwips = Double.Parse(value);
                            break;
                        case "IndBm":
                            IndBmTwips = MeasureConverter.PointsToTwips(Double.Parse(value));
                            break;
                        case "HdIndBm":
                            IndBmTwips = Double.Parse(value);
                            break;
                        case "IndLt":
                            IndLtTwips = MeasureConverter.PointsToTwips(Double.Parse(value));
                            break;
                        case "HdIndLt":
                            IndLtTwips = Double.Parse(value);
                            break;
                        case "IndRt":
                            IndRtTwips = MeasureConverter.PointsToTwips(Double.Parse(value));
                            break;
                        case "HdIndRt":
                            IndRtTwips = Double.Parse(value);
                            break;

                        case "HdTBdr":
                            // Border ids are trimmed and held until the matching accessor resolves
                            // them.
                            _bRTopId = value.Trim();
                            break;
                        case "HdBBdr":
                            _bRBottomId = value.Trim();
                            break;
                        case "HdLBdr":
                            _bRLeftId = value.Trim();
                            break;
                        case "HdRBdr":
                            _bRRightId = value.Trim();
                            break;

                        case "FontName":
                            _font.FontName = value;
                            break;
                        case "HdFntFace":
                            // Font ids are trimmed and held for Font(), while FontName and the
                            // other direct tags change _font at once.
                            _fontFaceId = value.Trim();
                            break;
                        case "FontCase":
                        case "HdFntCase":
                            _font.FontCase = value;
                            break;
                        case "FontSize":
                        case "HdFntSz":
                            // Font size is stored as parsed, with no conversion.
                            _font.FontSize = Double.Parse(value);
                            break;
                        case "HdFntFGC":
                            _fontFGColourId = value.Trim();
                            break;
                        case "HdFntBGC":
                            _fontBGColourId = value.Trim();
                            break;
                        case "HdFntStyl":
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
