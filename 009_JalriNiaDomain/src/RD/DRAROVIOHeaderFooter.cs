/*
 * Reads a report header or footer from a stream of tag events and converts its measurements into
 * twips. StartTag records the current tag name, and ValueTag uses that name to decide which field
 * the next text value sets. Each non-empty Item tag creates a DRAROVIOComponent, adds it to
 * ComList and returns it in place of this object. The Id, indents, height, Show flag and component
 * list are kept in public fields for later rendering.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;

namespace JalriNia.Domain.RD
{
    /// <summary>
    /// Defines DRAROVIO Header or Footer Object in a Report
    /// </summary>
    [Serializable]
    public class DRAROVIOHeaderFooter : RDObject
    {
        /// <summary>
        /// The constructor compares the top tag with TAG_HEADER to set isHeader, so any other tag,
        /// TAG_FOOTER included, counts as a footer.
        /// </summary>
        public const string TAG_HEADER = "Header";
        public const string TAG_FOOTER = "Footer";

        public string Id;
        public double LIndTwips;
        public double RIndTwips;
        public double TIndTwips;
        public double BIndTwips;
        public double HtTwips;
        public bool Show;
        public bool isHeader;   // Used only to highlight rendering of comment
        public List<DRAROVIOComponent> ComList = new List<DRAROVIOComponent>();

        public DRAROVIOHeaderFooter(RDObject parent, string topTag)
            : base(parent, topTag)
        {
            // Exact, case-sensitive comparison: "header" would give false.
            isHeader = (topTag == DRAROVIOHeaderFooter.TAG_HEADER);

        }

        /// <summary>
        /// Returns this object, or the new component when the tag is a non-empty Item; the caller
        /// receives the returned object as the current one.
        /// </summary>
        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject currObj = this;
            switch (tag)
            {
                case "ComList":
                    // A ComList tag replaces the list, so components added before it are
                    // discarded.
                    this.ComList = new List<DRAROVIOComponent>();
                    break;
                case "Item":
                    // A self-closing Item has no content, so no component is created for it.
                    if (!isEmptyTag)
                    {
                        // The section is this object's parent. If that parent is not a DRAROVIOSection,
                        // null is passed.
                        DRAROVIOComponent c = new DRAROVIOComponent(this, _parent as DRAROVIOSection);
                        ComList.Add(c);
                        currObj = c;
                    }
                    break;
            }
            // Set for every tag, Item and ComList included, so a value that arrives while one of
            // those is current matches no case in ValueTag and is ignored.
            this._currentTag = tag;
            return currObj;
        }
        public override void ValueTag(string value)
        {
            // Null or empty values leave the field at its previous value or default.
            if (value != null && value.Length > 0)
            {
                switch (this._currentTag)
                {
                    case "Id":
                        Id = value;
                        break;
                    case "LInd":
                        // Indents and height arrive in centimetres; double.Parse uses the current
                        // thread culture, so the decimal separator in the input must match it.
                        LIndTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                    case "RInd":
                        RIndTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                    case "TInd":
                        TIndTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                    case "BInd":
                        BIndTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                    case "Show":
                        // Only "1" turns Show on; "Y" or "true" leave it false.
                        Show = value.Equals("1");
                        break;
                    case "Ht":
                        HtTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                }
            }
        }
    }
}
