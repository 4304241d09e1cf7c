/*
 * Holds the no-data settings of a component style as read from tag events: whether to show the
 * no-data text, its alignment and spacing, which parts to hide, and an optional footnote. Font
 * size and case are written straight into a DRAROVIOFont created in the constructor. Face, style
 * and colour ids are stored first and resolved only when Font() is called, through the parent
 * DRAROVIOComponentStyle. All values should therefore be parsed before Font() is first called.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;
using JalriNia.Domain.Layout;

namespace JalriNia.Domain.RD
{
    /// <summary>
    /// Defines DRAROVIO NoData for a component Style
    /// </summary>
    [Serializable]
    public class DRAROVIONoData : RDObject
    {
        /// <summary>
        /// Each boolean here accepts "1" or "Y" as true; any other non-empty value gives false.
        /// </summary>
        public bool ShwNoDt;
        public string NoDtTxt = "";
        public string NoDtTxtAlgn;
        public double SpBfrTwips;       // NoData;SpBfr
        public double SpAftrTwips;      // NoData;SpAftr
        public bool HidePrcHd;  //NoData:HidePrcHd
        public bool HideHdrs;   //NoData:HideHdrs
        public bool HideTots;   //NoData:HideTots
        public bool HideCp;     //NoData:HideCp
        public DRAROVIOFootnote Footnote;    // NoData;Footnote
        // Workaround for problem of Font being cloned multiple times into Style
        private DRAROVIOFont _font = null;
        /// <summary>
        /// A non-null face id marks the font as still unresolved; Font() clears it once the font
        /// has been resolved.
        /// </summary>
        private string _fontFaceId = null;
        private string _fontStyleId = null;
        private string _fontFGColourId = null;
        private string _fontBGColourId = null;
        /// <summary>
        /// Resolves the font on the first call after a face id was read and returns the cached font
        /// on later calls. Style or colour ids without a face id are never resolved.
        /// </summary>
        public DRAROVIOFont Font()
        {
            if (_fontFaceId != null)
            {
                // Passes the current font, which already carries any size and case, together with
                // the stored ids, and keeps the font it gets back.
                _font = (_parent as DRAROVIOComponentStyle).GetFontById(_font, _fontFaceId, _fontStyleId, _fontFGColourId, _fontBGColourId);
                // Clearing only the face id keeps later calls from resolving the font again.
                _fontFaceId = null;
            }
            return _font;
        }

        /// <summary>
        /// The parent is typed as DRAROVIOComponentStyle, which Font() depends on when it casts
        /// _parent.
        /// </summary>
        public DRAROVIONoData(DRAROVIOComponentStyle parent, string topTag)
            : base(parent, topTag)
        {
            // Created at once so that NoDtFntSz and NoDtFntCase can be written into it while
            // parsing.
            _font = new DRAROVIOFont(_topObject);
        }

        /// <summary>
        /// Only a non-empty Footnote tag creates a child, which is returned so that it becomes the
        /// caller's current object.
        /// </summary>
        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject currObj = this;
            switch (tag)
            {
                case "Footnote":
                    if (!isEmptyTag)
                    {
                        this.Footnote = new DRAROVIOFootnote(this);
                        currObj = this.Footnote;
                    }
                    break;
            }
            this._currentTag = tag;
            return currObj;
        }

        public override void ValueTag(string value)
        {
            if (value != null && value.Length > 0)
            {
                switch (this._currentTag)
                {
                    case "ShwNoDt":
                        // Example: "Y" gives true, "N" or "0" give false.
                        ShwNoDt = value.Equals("1") || value.Equals("Y");
                        break;
                    case "NoDtTxt":
                        NoDtTxt = value;
                        break;
                    case "NoDtTxtAlgn":
                        NoDtTxtAlgn = value;
                        break;
                    case "SpBfr":
                        // Spacing arrives in points and is stored in twips.
                        SpBfrTwips = MeasureConverter.PointsToTwips(double.Parse(value));
                        break;
                    case "SpAftr":
                        SpAftrTwips = MeasureConverter.PointsToTwips(double.Parse(value));
                        break;

                    case "HidePrcHd":
                        HidePrcHd = value.Equals("1") || value.Equals("Y");
                        break;
                    case "HideHdrs":
                        HideHdrs = value.Equals("1") || value.Equals("Y");
                        break;
                    case "HideTots":
                        HideTots = value.Equals("1") || value.Equals("Y");
                        break;
                    case "HideCp":
                        HideCp = value.Equals("1") || value.Equals("Y");
                        break;
                    case "NoDtFntFace":
                        // Trimmed because the id is used later as a lookup key in GetFontById.
                        _fontFaceId = value.Trim();
                        break;
                    case "NoDtFntCase":
                        // Case and size go straight onto the font object, unlike face, style and
                        // colours, which wait for Font().
                        this._font.FontCase = value;
                        break;
                    case "NoDtFntSz":
                        // double.Parse throws if the value is not a number in the current culture.
                        this._font.FontSize = double.Parse(value);
                        break;
                    case "NoDtFntFGC":
                        _fontFGColourId = value.Trim();
                        break;
                    case "NoDtFntBGC":
                        _fontBGColourId = value.Trim();
                        break;
                    case "NoDtFntStyl":
                        _fontStyleId = value.Trim();
                        break;
                }
            }
        }
    }
}
