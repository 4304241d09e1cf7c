/*
 * Builds a raw component style from a tag stream. It makes child objects for the content, the
 * preceding heading and the caption, and collects indexed colours, border lines, font faces and
 * font styles. A group start tag such as Colours opens a fresh dictionary. Each non-empty member
 * tag inside that group adds a new object under its id attribute and becomes the current object.
 * The group's end tag hands the filled dictionary to the matching Set method and clears it. While
 * the OriginalStyle flag is set, StartTag creates nothing and only records the tag name.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIORawStyle : DRAROVIOComponentStyle
    {
        /// <summary>
        /// Set by a non-empty Content tag, and null until one is read.
        /// </summary>
        public DRAROVIORawDefault Default;
        /// <summary>
        /// True between an OriginalStyle start tag and its end tag.
        /// </summary>
        bool _isOriginalStyle = false;

        public DRAROVIORawStyle(DRAROVIOComponent parent)
            : base(parent)
        {
        }

        public override RDObject StartTag(string tag, bool isEmptyTag,
          Dictionary<string, string> attributes)
        {
            RDObject currentObject = this;

            // While the flag is set, every start tag keeps this style current and builds no child
            // objects.
            if (!_isOriginalStyle)
            {
                switch (tag)
                {
                    case "OriginalStyle":
                        _isOriginalStyle = true;
                        break;
                    case "Content":
                        if (!isEmptyTag)
                        {
                            Default = new DRAROVIORawDefault(this);
                            currentObject = Default;
                        }
                        break;
                    case "PrcHd":
                        if (!isEmptyTag)
                        {
                            PrecedingHeading = new DRAROVIOHeading(this, tag);
                            currentObject = PrecedingHeading;
                        }
                        break;
                    case "Cp":
                        if (!isEmptyTag)
                        {
                            Caption = new DRAROVIOCaption(this, tag);
                            currentObject = Caption;
                        }
                        break;
                    case "Colours":
                        // A Colour member tag adds to this dictionary, so it must follow a Colours
                        // start tag. Opening a new group discards any dictionary still held.
                        _currentIdxColours = new Dictionary<string, DRAROVIOColour>();
                        break;
                    case "Colour":
                        if (!isEmptyTag)
                        {
                            DRAROVIOColour colour = new DRAROVIOColour(this, "Colour");
                            // Dictionary.Add throws ArgumentException on a repeated id, so ids
                            // must be unique within one Colours group.
                            _currentIdxColours.Add(attributes.GetAttribute("id"), colour);
                            currentObject = colour;
                        }
                        break;
                    case "Borders":
                        _currentIdxLines = new Dictionary<string, DRAROVIOLine>();
                        break;
                    case "BdrDef":
                        if (!isEmptyTag)
                        {
                            // Border definitions are kept as line objects keyed by id, in the same
                            // way as colours.
                            DRAROVIOLine line = new DRAROVIOLine(this, "BdrDef");
                            _currentIdxLines.Add(attributes.GetAttribute("id"), line);
                            currentObject = line;
                        }
                        break;
                    case "FntFaces":
                        _currentIdxFaces = new Dictionary<string, DRAROVIOFont2>();
                        break;
                    case "FntFace":
                        if (!isEmptyTag)
                        {
                            // Font faces and font styles are the same type but are held in
                            // separate dictionaries. Only the tag name decides which Set method
                            // receives them.
                            DRAROVIOFont2 fontFace = new DRAROVIOFont2(this, "FntFace");
                            _currentIdxFaces.Add(attributes.GetAttribute("id"), fontFace);
                            currentObject = fontFace;
                        }
                        break;
                    case "FntStyls":
                        _currentIdxFonts = new Dictionary<string, DRAROVIOFont2>();
                        break;
                    case "FntStyl":
                        if (!isEmptyTag)
                        {
                            DRAROVIOFont2 fontStyle = new DRAROVIOFont2(this, "FntStyl");
                            _currentIdxFonts.Add(attributes.GetAttribute("id"), fontStyle);
                            currentObject = fontStyle;
                        }
                        break;
                    default:
                        break;
                }
            }

            // Recorded even while OriginalStyle content is being skipped.
            this._currentTag = tag;

            return currentObject;
        }

        /// <summary>
        /// Text values reaching this object are discarded. Only child objects made current by
        /// StartTag can keep values.
        /// </summary>
        public override void ValueTag(string value)
        {
        }

        public override RDObject EndTag(string tag)
        {
            // Checked before anything else, so closing OriginalStyle clears the flag and keeps
            // this style current.
            if (tag.Equals("OriginalStyle"))
            {
                _isOriginalStyle = false;
                return this;
            }

            // This style's own end tag returns control to the parent, or keeps this style current
            // when there is no parent.
            if (tag.Equals(_topTag))
            {
                if (_parent == null)
                    return this;
                else
                    return _parent;
            }

            // For example, a Colours group holding members with ids "1" and "2" passes a two-entry
            // dictionary to SetColours. The reference is then dropped, so the next group starts
            // from a new dictionary.
            switch (tag)
            {
                case "Colours":
                    SetColours(_currentIdxColours);
                    _currentIdxColours = null;
                    break;
                case "Borders":
                    SetBorders(_currentIdxLines);
                    _currentIdxLines = null;
                    break;
                case "FntFaces":
                    SetFontFaces(_currentIdxFaces);
                    _currentIdxFaces = null;
                    break;
                case "FntStyls":
                    SetFontStyles(_currentIdxFonts);
                    _currentIdxFonts = null;
                    break;
            }
            // Any other end tag, such as one closing a child, leaves this style current.
            return this;
        }
    }
}
