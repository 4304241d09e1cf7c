/*
 * Receives one Area element from a tag-by-tag parse: the parser reports each opening tag to
 * StartTag and each text value to ValueTag. StartTag returns the object that should take the
 * following tags, a new colour, line or component for BG, BGBor and Item, otherwise the area
 * itself, and records the tag name that ValueTag then switches on. Indent, position and size
 * values arrive in centimeters and are stored as twips. A footnote-area flag is pushed up to the
 * parent section, and GUId can be assigned only once.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;

using JalriNia.Utility;


namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOArea : RDObject
    {
        private const string TOP_TAG = @"Area";

        /// <summary>
        /// Gains one component for each non-empty Item tag, in the order the tags are read.
        /// </summary>
        public List<DRAROVIOComponent> ComList = new List<DRAROVIOComponent>();
        private uint _GUId;
        public string Id;
        public string UId;
        public double LIndTwips;
        public double RIndTwips;
        public double TIndTwips;
        public double BIndTwips;
        public string HJus;
        public bool FlowArea;
        public double PositionXTwips;
        public double PositionYTwips;
        public double WdTwips;
        public double HtTwips;
        public string NxtId;
        public int ZOrder;
        public bool IsArFn;
        /// <summary>
        /// Excluded from XML serialization; nothing in the parse sets it.
        /// </summary>
        [XmlIgnore]
        public bool AvailableSpaceOveflow { get; set; }

        public DRAROVIOColour BG;
        public DRAROVIOLine BGBor;
        /// <summary>
        /// Both codes start as empty strings rather than null.
        /// </summary>
        public string AreaCode = "";
        public string NextAreaCode = "";
        public List<DRAROVIOArea> FlowAreas;

        public DRAROVIOArea(DRAROVIOSection parent)
            : base(parent, TOP_TAG)
        {
        }

        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject current = this;
            switch (tag)
            {
                case "BG":
                    // An empty BG tag leaves BG null and keeps parsing on the area itself; BGBor
                    // and Item follow the same rule.
                    if (!isEmptyTag)
                    {
                        BG = new DRAROVIOColour(this, "Color");
                        current = BG;
                    }
                    break;

                case "BGBor":
                    if (!isEmptyTag)
                    {
                        BGBor = new DRAROVIOLine(this, "Line");
                        current = BGBor;
                    }
                    break;

                case "Item":
                    if (!isEmptyTag)
                    {
                        // The component gets both this area and the parent section cast to
                        // DRAROVIOSection.
                        DRAROVIOComponent com = new DRAROVIOComponent(this, _parent as DRAROVIOSection);
                        ComList.Add(com);
                        current = com;
                    }
                    break;
            }
            // Recorded for every tag, including those handed to a child, so ValueTag on this area
            // always switches on the most recent tag name.
            _currentTag = tag;
            return current;
        }

        public override void ValueTag(string value)
        {
            // Null or empty values are skipped, so fields keep their earlier values or defaults.
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "Id":
                        Id = value;
                        break;

                    case "UId":
                        UId = value;
                        break;

                    case "LInd":
                        // double.Parse uses the current culture's number format and throws
                        // FormatException on text that is not a number.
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

                    case "HJus":
                        HJus = value;
                        break;

                    case "FlowArea":
                        // Only the exact string "1" counts as true here; "Y" gives false.
                        FlowArea = value.Equals("1") ? true : false;
                        break;

                    case "PositionX":
                        PositionXTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;

                    case "PositionY":
                        PositionYTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;

                    case "Wd":
                        WdTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;

                    case "Ht":
                        HtTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;

                    case "NxtId":
                        NxtId = value;
                        // Any NxtId other than "0" forces FlowArea on. A FlowArea tag read later
                        // can still set it back to false, so the final value depends on tag order.
                        if (NxtId != "0")
                        {
                            this.FlowArea = true;
                        }
                        break;

                    case "ZOrder":
                        // int.Parse throws on a non-integer value.
                        ZOrder = int.Parse(value);
                        break;

                    case "IsArFn":
                        IsArFn = value.Equals("1") ? true : false;
                        // Only ever sets the section flag to true; a later "0" does not clear it.
                        if (this.IsArFn)
                        {
                            (this._parent as DRAROVIOSection).hasFootnoteArea = true;
                        }
                        break;
                }
            }
        }

        public uint GUId
        {
            get { return _GUId; }
            set
            {
                // Write-once: the first nonzero value sticks. Setting 5 and then 7 leaves 5, while
                // setting 0 and then 7 gives 7, because 0 still counts as unassigned.
                if (_GUId == 0)
                {
                    _GUId = value;
                }
            }
        }
    }
}
