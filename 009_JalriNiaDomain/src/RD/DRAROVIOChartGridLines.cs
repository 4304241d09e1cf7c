/*
 * Holds a chart's grid-line settings for horizontal and vertical, major and minor lines. StartTag
 * builds a DRAROVIOLine child for each non-empty HMaj, HMin, VMaj or VMin element, and ValueTag
 * sets the matching Sho flag from the text of ShoHMaj, ShoHMin, ShoVMaj or ShoVMin, using
 * _currentTag to know which flag the text belongs to.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;

namespace JalriNia.Domain
{
	namespace RD 
    {
        /// <summary>
        /// Chart grid-line settings. TOP_TAG matches the element name that DRAROVIOChartStyle opens this
        /// object on.
        /// </summary>
        [Serializable]
        public class DRAROVIOChartGridLines : RDObject
        {
            #region -- properties --
            #endregion
            #region -- private variables --
            private const string TOP_TAG = "GridLines";
            #endregion
            #region -- public variables --
            /// <summary>
            /// Flags default to false and stay false unless a Sho tag carries "1" or "Y".
            /// </summary>
            public bool ShoHMaj;
            public bool ShoHMin;
            public DRAROVIOLine HMajGrid;
            public DRAROVIOLine HMinGrid;

            public bool ShoVMaj;
            public bool ShoVMin;
            public DRAROVIOLine VMajGrid;
            public DRAROVIOLine VMinGrid;
            #endregion
            #region -- constructors --
            public DRAROVIOChartGridLines(DRAROVIOChartStyle parent):
                base(parent, TOP_TAG) {
            }

            #endregion
            #region -- methods --
            /// <summary>
            /// Each non-empty line element becomes a DRAROVIOLine child. Empty ones leave the field
            /// null. A Sho flag can therefore be true while its line is null, so callers must check
            /// both.
            /// </summary>
            public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
            {
                RDObject ret = this;
                // Tags not listed leave ret as this, so their content stays with this object.
                switch (tag) {
                    case "HMaj":
                        if (isEmptyTag) break;
                        // A repeated HMaj replaces the earlier line object; the same holds for the
                        // other three line tags.
                        HMajGrid = new DRAROVIOLine(this, "Line");
                        ret = HMajGrid;
                        break;
                    case "HMin":
                        if (isEmptyTag) break;
                        HMinGrid = new DRAROVIOLine(this, "Line");
                        ret = HMinGrid;
                        break;
                    case "VMaj":
                        if (isEmptyTag) break;
                        VMajGrid = new DRAROVIOLine(this, "Line");
                        ret = VMajGrid;
                        break;
                    case "VMin":
                        if (isEmptyTag) break;
                        VMinGrid = new DRAROVIOLine(this, "Line");
                        ret = VMinGrid;
                        break;
                }
                
                // Set even for the line tags, so a Sho value is only read while its own element is
                // current.
                _currentTag = tag;
                return ret;
            }
            public override void ValueTag(string value)
            {
                // Null or empty text is skipped, so a flag keeps its earlier value instead of
                // being reset.
                if (value != null && value.Length > 0) 
                {
                    switch (_currentTag) {
                        case "ShoHMaj":
                            // Any non-empty text other than "1" or "Y" sets the flag false,
                            // including "y" and "true".
                            ShoHMaj = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "ShoHMin":
                            ShoHMin = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "ShoVMaj":
                            ShoVMaj = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                        case "ShoVMin":
                            ShoVMin = (value.Equals("1") || value.Equals("Y")) ? true : false;
                            break;
                    }
                }
            }
            #endregion
        }
    }
}
