/*
 * Collects one record's column values from tag events and converts them on request. StartTag,
 * ValueTag and EndTag share _didVal and _oValue so that each Col element adds one slot to both
 * oValues and Values, whether it is empty, has text, or closes without text, which keeps the two
 * lists aligned by column index. OrigValue picks between the pair at an index, RealValue parses
 * the result into a typed DataItem, and SortableValue adds font-case handling for strings.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;
using JalriNia.Domain.Data;

namespace JalriNia.Domain 
{
	namespace DS
	{
        [Serializable]
        public class DRAROVIODataRow : RDObject
        {
            #region -- properties --
            public string id { get; set; }
            /// <summary>
            /// Holds the "o" attribute of each Col, or null for an empty Col or one that closes
            /// without text; index i matches Values[i].
            /// </summary>
            public List<string> oValues { get; set; }
            public List<string> Values { get; set; }            
            #endregion
            #region -- private variables --
            private const string TOP_TAG = "Record";
            private string _oValue;
            /// <summary>
            /// True once the current Col has added its slot; EndTag reads it so it does not add a
            /// second one.
            /// </summary>
            private bool _didVal;
            #endregion
            #region -- public variables --
            #endregion
            #region -- constructors --
            public DRAROVIODataRow(RDObject parent, string Id):
                base(parent, "Record") 
            {
                id = Id;
                oValues = new List<string>();
                Values = new List<string>();
            }

            #endregion
            #region -- methods --
            public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
            {
                RDObject ret = this;
                switch (tag) {
                    case "Col":
                        // An empty Col adds its null pair at once and sets _didVal, so a later
                        // EndTag for it adds nothing more.
                        if (isEmptyTag) {
                            oValues.Add(null);
                            Values.Add(null);
                            _didVal = true;
                        } else {
                            // The attribute is held until the text arrives, because ValueTag
                            // receives only the text.
                            _oValue = attributes.GetAttribute("o");
                            _didVal = false;
                        }
                        break;
                }
                _currentTag = tag;
                return ret;
            }
            public override void ValueTag(string value)
            {
                switch (_currentTag) {
                    case "Col":
                        oValues.Add(_oValue);
                        Values.Add(value);
                        _didVal = true;
                        break;
                }
            }

            public override RDObject EndTag(string tag)
            {
                if (tag.Equals(_topTag)) {
                    if (_parent != null)
                        return _parent;
                    else
                        return this;
                } else {
                    switch (tag) {
                        case "Col":                            
                            // Filling the slot with nulls when no text came keeps later columns at
                            // their expected indexes.
                            if (!_didVal) { // can occur with empty tags/empty values
                                oValues.Add(null);
                                Values.Add(null);
                            }
                            break;
                    }
                    return (this);
                }
            }
            public string OrigValue(int colIdx)
            {
                string ret = null;

                // colIdx must be below the list count, or the List indexer throws
                // ArgumentOutOfRangeException.
                ret = StringExtension.PrefValue(oValues[colIdx], Values[colIdx]);
                return ret;
            }
            public DataItem RealValue(int colIdx, string dataType)
            {
                IComparable realVal = null;
                DataItem ret = null;
                string val = this.OrigValue(colIdx);

                // A missing value gives DataItem("") for every dataType, so empty text is never
                // parsed.
                if ((val == null) || (val == String.Empty))
                {
                    ret = new DataItem("");
                    return ret;
                }

                switch(dataType)
                {
                    case "decimal":
                        // Number and date parsing here uses the current culture and throws
                        // FormatException on text that does not parse.
                        realVal = (double)Double.Parse(val);
                        break;
                    case "integer":
                        // Parsed as a double and then cast, so the fraction is dropped toward
                        // zero: "3.7" gives 3 and "-2.5" gives -2.
                        realVal = (int)Double.Parse(val);
                        break;
                    case "datetime":
                        realVal = (DateTime)DateTime.Parse(val);
                        break;
                    case "html":
                        realVal = (string)val;
                        break;
                    // Any other dataType, including "string" and null, keeps the text unchanged.
                    default:
                        realVal = (string)val;
                        break;
                }
                ret = new JalriNia.Domain.Data.DataItem(realVal);
                return ret;
            }
            public DataItem SortableValue(int colIdx, string dataType, string fntCase)
            {
                DataItem ret = RealValue(colIdx, dataType);

                // Only the "string" type, which RealValue keeps as plain text, gets its case
                // changed; numbers and dates keep their parsed values.
                if(dataType == "string")
                    ret.Value = StringExtension.ApplyFontCase(ret.ToString(), fntCase);

                return ret;
            }
            #endregion
        }
    }
}
