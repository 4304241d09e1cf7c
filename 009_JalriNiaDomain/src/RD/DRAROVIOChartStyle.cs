/*
 * Parses a chart's style from tag events, building child objects for the heading, caption, default
 * settings, title, legend, grid lines, value label and three axes. Everything between an
 * OriginalStyle start tag and its end tag is skipped: StartTag creates nothing while
 * _isOriginalStyle is set, ValueTag stores nothing at this level, and EndTag clears the flag. The
 * series lists, caches, DataRange and DataTypes start empty and are not filled by these parse
 * methods.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;

namespace JalriNia.Domain
{
	namespace RD 
    {
        [Serializable]
        public class DRAROVIOChartStyle : DRAROVIOComponentStyle
        {
            #region -- properties --
            #endregion
            #region -- private variables --
            /// <summary>
            /// Set by an OriginalStyle start tag and cleared by the next OriginalStyle end tag.
            /// </summary>
            bool _isOriginalStyle = false;
            #endregion
            #region -- public variables --
            public DRAROVIOChartDefault Default;
            public DRAROVIOChartAxis PrimAxis;
            public DRAROVIOChartAxis SecAxis;
            public DRAROVIOChartAxis HorizAxis;
            public DRAROVIOChartTitle Title;
            public DRAROVIOChartLegend Legend;
            public DRAROVIOChartLabel Label;
            public DRAROVIOChartGridLines GridLines;
            /// <summary>
            /// The Calc flags and hasSecondaryAxis start false; nothing in this class sets them.
            /// </summary>
            public bool hasSecondaryAxis = false;
            public bool CalcLegendWidth = false;
            public bool CalcLegendHeight = false;
            public bool CalcTitleWidth = false;
            public bool CalcTitleHeight = false;
            public List<string> SeriesNames = new List<string>();
            public List<string> SeriesValues = new List<string>();
            public List<string> SeriesXValues = new List<string>();
            public List<List<string>> SeriesNamesCache = new List<List<string>>();
            public List<List<string>> SeriesValuesCache = new List<List<string>>();
            public List<List<string>> SeriesXValuesCache = new List<List<string>>();
            public List<string> SeriesAxisGroup = new List<string>();
            public List<int> SeriesRowCt = new List<int>();
            public string CategoryDataType = "General";
            public Dictionary<string, JalriNia.Domain.Data.DataItem> DataRange = new Dictionary<string, JalriNia.Domain.Data.DataItem>();
            public Dictionary<string, string> DataTypes = new Dictionary<string, string>();

            #endregion
            #region -- constructors --
            public DRAROVIOChartStyle(DRAROVIOComponent parent):
                base(parent) {
            }

            #endregion
            #region -- methods --
            public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
            {
                RDObject ret = this;
                // While inside OriginalStyle every start tag returns this, so nested content stays
                // with this object and no child is built.
                if (!_isOriginalStyle) {
                    switch (tag) {
                        case "OriginalStyle":
                            _isOriginalStyle = true;
                            break;
                        case "Hd":
                            // Each non-empty element builds a new child and returns it; an empty
                            // one creates nothing and leaves any earlier object in place.
                            if (isEmptyTag) break;
                            // PrecedingHeading and Caption are inherited from
                            // DRAROVIOComponentStyle and are filled the same way as this class's
                            // own fields.
                            PrecedingHeading = new DRAROVIOHeading(this, "Hd");
                            ret = PrecedingHeading;
                            break;
                        case "Caption":
                            if (isEmptyTag) break;
                            Caption = new DRAROVIOCaption(this, "Caption");
                            ret = Caption;
                            break;
                        case "Default":
                            if (isEmptyTag) break;
                            Default = new DRAROVIOChartDefault(this);
                            ret = Default;
                            break;
                        case "Title":
                            if (isEmptyTag) break;
                            Title = new DRAROVIOChartTitle(this);
                            ret = Title;
                            break;
                        case "Legend":
                            if (isEmptyTag) break;
                            Legend = new DRAROVIOChartLegend(this);
                            ret = Legend;
                            break;
                        case "GridLines":
                            if (isEmptyTag) break;
                            GridLines = new DRAROVIOChartGridLines(this);
                            ret = GridLines;
                            break;
                        case "VLabel":
                            if (isEmptyTag) break;
                            Label = new DRAROVIOChartLabel(this);
                            ret = Label;
                            break;
                        case "PVAxis":
                        case "PHAxis":
                            if (isEmptyTag) break;
                            // PVAxis and PHAxis both fill PrimAxis, so when both appear the later
                            // one replaces the earlier; the tag name is passed as the axis's top
                            // tag.
                            PrimAxis = new DRAROVIOChartAxis(this, tag);
                            ret = PrimAxis;
                            break;
                        case "SVAxis":
                        case "SHAxis":
                            if (isEmptyTag) break;
                            // SVAxis and SHAxis likewise share SecAxis.
                            SecAxis = new DRAROVIOChartAxis(this, tag);
                            ret = SecAxis;
                            break;
                        case "HAxis":
                        case "VAxis":
                            if (isEmptyTag) break;
                            // Both HAxis and VAxis fill HorizAxis.
                            HorizAxis = new DRAROVIOChartAxis(this, tag);
                            ret = HorizAxis;
                            break;

                    }
                }
                // Recorded even while skipping OriginalStyle content.
                _currentTag = tag;
                return ret;
            }
            public override void ValueTag(string value)
            {
                // The guard matches the other parse classes, but no value is stored at this level;
                // all settings arrive through the children.
                if (!_isOriginalStyle && value != null && value.Length > 0) 
                {
                }
            }

            public override RDObject EndTag(string tag)
            {
                // Checked before the top tag, so closing OriginalStyle only ends the skipping and
                // keeps this object current.
                if (tag.Equals("OriginalStyle")) {
                    _isOriginalStyle = false;
                    return this;
                } else if (tag.Equals(_topTag)) {
                    // With no parent there is nothing to return to, so this stays current.
                    if (_parent != null)
                        return _parent;
                    else
                        return this;
                } else {
                    // End tags of other elements, including skipped ones, keep this object
                    // current.
                    return this;
                }
            }
            #endregion
        }
    }
}
