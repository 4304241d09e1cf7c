/*
 * Parses the Style section of a grid component from streamed tag events and stores grid layout,
 * pagination, grouping and theme settings on the object. StartTag switches on a section flag, or
 * creates a child object for nested parts such as headings, columns, rows, cell styles and
 * footnotes and returns that child in place of this object. ValueTag reads each text value under
 * whichever section flags are on, keyed by the last tag name seen. EndTag clears the flags, hands
 * finished colour, border and font dictionaries to the base class, and picks the first data row
 * once Rows closes. Everything inside OriginalStyle is skipped until its end tag.
 */
using System;
using System.Collections.Generic;
using JalriNia.Domain.Layout;
using JalriNia.Utility;

namespace JalriNia.Domain.RD
{
    /// <summary>
    /// DRAROVIOGridStyle document objet parsing
    /// </summary>
    [Serializable()]
    public class DRAROVIOGridStyle : DRAROVIOComponentStyle
    {
        // WordML
        public string WordMLURL;
        /// <summary>
        /// Set from the Format value inside a WordML, Workbook or html element. WordMLURL takes the
        /// Path value from the same place.
        /// </summary>
        public string WordMLFormat;
        public string WordMLLocalFile;
        public string WordMLLocalTempFile;

        // Settings
        //// Presentation
        public string GrdAlgn;
        /// <summary>
        /// Indents and width are read from GrdLInd, GrdRInd and GrdWd under GrdSettings as plain
        /// doubles, with no unit conversion in this class.
        /// </summary>
        public double GrdLIndTwips = 0;
        public double GrdRIndTwips = 0;
        public double GrdWdTwips = 0;
        /// <summary>
        /// GrdCanPgnt, CelsMayWrp and GrdRptUseCols default to true, so an absent or empty element
        /// keeps them on. Any non-empty value other than "1" or "Y" turns them off.
        /// </summary>
        public bool GrdCanPgnt = true;
        public bool CelsMayWrp = true;
        public bool GrdRptUseCols = true;
        public bool RptPrcHdOnPBr = false;
        public string PrcHdContTxt;
        public bool RptHdrRwsOnPBr = false;
        public bool KpGrpsTgthr = false;
        /// <summary>
        /// Keyed by the lvl attribute of the enclosing Grp element. Each level may set each of
        /// these settings only once, because a second value for the same level makes Dictionary.Add
        /// throw.
        /// </summary>
        public Dictionary<string, bool> GrpPBrBfr = new Dictionary<string, bool>();
        public Dictionary<string, bool> GrpRptHdrOnPBr = new Dictionary<string, bool>();
        public Dictionary<string, string> GrpHdrCntTxt = new Dictionary<string, string>();
        /// <summary>
        /// Read by parsing as a double and then casting, so "2.9" becomes 2. The value is ignored
        /// while inside GrdHt.
        /// </summary>
        public int GrdRptNoCols;
        public double GrdRptColsGAPTwips = 0;

        // Pagination
        public int MinDtWdws = 0;
        /// <summary>
        /// Parsed with Int32.Parse, so a decimal such as "1.5" throws FormatException instead of
        /// rounding. Zero stays when the element is absent.
        /// </summary>
        public int MinDtOrphs = 0;
        public int MaxRwsFstPg = 0;
        public int MaxRwsOthPgs = 0;
        /// <summary>
        /// Parsed with Double.Parse, which follows the current culture's decimal separator.
        /// </summary>
        public double MaxHtFstPgTwips = 0;
        public double MaxHtOthPgsTwips = 0;

        // Visible
        public List<DRAROVIOGridColumn> Columns = new List<DRAROVIOGridColumn>();
        /// <summary>
        /// Keyed by the row attribute of each Row inside Rows. EndTag of Rows scans it for the
        /// first entry whose rowType is Data.
        /// </summary>
        public Dictionary<string, DRAROVIOGridRowStyle> StyleRows = new Dictionary<string, DRAROVIOGridRowStyle>();
        /// <summary>
        /// MLRows and the mapping fields below, except RealHeadersIdx, have no initializer and the
        /// parse methods never set them, so they start null.
        /// </summary>
        public Dictionary<int, DRAROVIOGridRowML> MLRows;

        // mapping
        public Dictionary<int, int> MLRowsMap;
        public Dictionary<string, int> drarovioRowToMLRowsMap;
        public List<DRAROVIOGridRow> RealRows;
        public List<int> RealHeadersIdx = new List<int>();
        public List<int> MLRowsToHide;
        /// <summary>
        /// Created on the first CellStyle inside CellStyles and keyed by each style's id. Cells of
        /// the first data row copy settings from it by that id.
        /// </summary>
        public Dictionary<string, DRAROVIOGridCellStyle> CellStyles;
        /// <summary>
        /// Key of the first StyleRows entry with rowType Data, found by enumeration when Rows ends.
        /// Cell start tags compare their row attribute against it.
        /// </summary>
        private string _firstDataRow;
        /// <summary>
        /// Created lazily when the first matching cell starts and keyed by the cell's col
        /// attribute. A second cell with the same col in that row makes Add throw.
        /// </summary>
        public Dictionary<string, DRAROVIOGridCellStyle> FirstDataRowCellStyles;
        /// <summary>
        /// Style that ValueTag fills for the cell currently open in the first data row. It is
        /// replaced at each such Cell start.
        /// </summary>
        private DRAROVIOGridCellStyle _currentGridCellStyle = null;
        /// <summary>
        /// Set at each non-empty Cell start. ValueTag needs both this and _isCell before writing
        /// cell style values.
        /// </summary>
        private bool _isFirstDataRowCells;

        // rendering cache
        public Dictionary<int, Dictionary<int, string>> LastRepeatValues;
        public double FixedColsWidthTwips = 0;
        public int NoAutoCols = 0;
        public List<bool> ColsIsAutoWd;
        public List<int> ValidColsPos;
        public List<double> CurrColWdTwips = null;

        // Footnotes
        public List<DRAROVIOFootnote> Footnotes = new List<DRAROVIOFootnote>();

        // parser flags
        private bool _isGrdSettings = false;
        /// <summary>
        /// Each section flag is set by its start tag and cleared by its end tag. ValueTag checks
        /// the flags independently, so if sections nest, more than one block can act on the same
        /// value.
        /// </summary>
        private bool _isCols = false;
        private bool _isRows = false;
        private bool _isWordXML = false;
        private bool _isCell = false;
        /// <summary>
        /// Row and col attributes of the open cell, kept so that a Footnote inside it can be
        /// created with them.
        /// </summary>
        private string _row = null;
        private string _col = null;
        private DRAROVIOFootnote _currFootNote = null;
        private bool _isPagination = false;
        private bool _isGrouping = false;
        /// <summary>
        /// Level of the most recent Grp. It is not cleared when the Grp ends, so later grouping
        /// values still use that level until the next Grp.
        /// </summary>
        private string _currGroup = null;
        /// <summary>
        /// While true, StartTag creates nothing, ValueTag reads nothing and EndTag only watches for
        /// the OriginalStyle and top tags.
        /// </summary>
        private bool _isOriginalStyle;
        private bool _isCellStyles = false;
        /// <summary>
        /// Set inside GrdHt, where the GrdRptUseCols, GrdRptNoCols and GrdRptColsGAP values are
        /// ignored.
        /// </summary>
        private bool _isGrdHt = false;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="parent">owning component</param>
        public DRAROVIOGridStyle(DRAROVIOComponent parent)
            : base(parent)
        {
        }

        #region RDObject

        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject ret = this;
            // Inside OriginalStyle no tag is acted on, not even a nested OriginalStyle, and the
            // event stays with this object.
            if (!_isOriginalStyle) {
                switch (tag) {
                // Empty heading, caption and no-data elements create nothing, so an earlier object
                // in the field is kept and the event stays with this object.
                case "PrcHd": if (!isEmptyTag) { PrecedingHeading = new DRAROVIOHeading(this, "PrcHd"); ret = PrecedingHeading; } break;
                case "Cp": if (!isEmptyTag) { Caption = new DRAROVIOCaption(this, "Cp"); ret = Caption; } break;
                case "NoDt": if (!isEmptyTag) { NoData = new DRAROVIONoData(this, "NoDt"); ret = NoData; } break;
                case "GrdSettings": _isGrdSettings = true; break;
                case "Cols": _isCols = true; break;
                // A Col outside Cols, or an empty Col, adds no column.
                case "Col": { if (_isCols && !isEmptyTag) { string col = attributes.GetAttribute("col"); DRAROVIOGridColumn gc = new DRAROVIOGridColumn(this, col); Columns.Add(gc); ret = gc; } break; }
                case "Rows": _isRows = true; break;
                case "Row":
                    {
                        if (_isRows && !isEmptyTag) {
                            string rowNo = attributes.GetAttribute("row");
                            string rec = attributes.GetAttribute("rec");
                            string gLvlRow = attributes.GetAttribute("gLvlRow");
                            string grpChgLvl = attributes.GetAttribute("grpChgLvl");
                            DRAROVIOGridRowStyle gp = new DRAROVIOGridRowStyle(this, rowNo, rec, gLvlRow, grpChgLvl);
                            // Dictionary.Add throws ArgumentException if two rows share a row
                            // number.
                            StyleRows.Add(rowNo, gp);
                            ret = gp;
                        }
                        break;
                    }
                // Cell is acted on in any section. It records the row and col for a following
                // Footnote and for ValueTag.
                case "Cell":
                    if (!isEmptyTag) {
                        _isCell = true;
                        _row = attributes.GetAttribute("row");
                        _col = attributes.GetAttribute("col");
                        // _firstDataRow is only assigned when Rows ends, so a cell only gets a
                        // first-row style once that has happened.
                        if (_row == _firstDataRow) {
                            _isFirstDataRowCells = true;
                            if (FirstDataRowCellStyles == null) { FirstDataRowCellStyles = new Dictionary<string, DRAROVIOGridCellStyle>(); }
                            // This style is not returned from StartTag, so its values arrive
                            // through this object's ValueTag and are written through
                            // _currentGridCellStyle.
                            _currentGridCellStyle = new DRAROVIOGridCellStyle(null, null);
                            this.FirstDataRowCellStyles.Add(_col, _currentGridCellStyle);
                        }
                        else { _isFirstDataRowCells = false; }
                    }
                    break;
                case "Footnote":
                    if (!isEmptyTag) {
                        // A Footnote outside an open cell is ignored, and its events stay with
                        // this object.
                        if (_isCell) {
                            _currFootNote = new DRAROVIOFootnote(this, _row, _col, false);
                            ret = _currFootNote;
                        }
                    }
                    break;
                case "Pagination": _isPagination = true; break;
                case "Grps": _isGrouping = true; break;
                case "Grp": { if (_isGrouping && !isEmptyTag) { _currGroup = attributes.GetAttribute("lvl"); } break; }
                // Three different root names of embedded content share one flag, under which the
                // Path and Format values are read.
                case "WordML":
                case "Workbook":
                case "html": _isWordXML = true; break;
                // Each theme section starts a fresh dictionary, and its entries are added by their
                // id attribute. The matching end tag hands the dictionary to the base class. A
                // duplicate id makes Add throw.
                case "Colours": _currentIdxColours = new Dictionary<string, DRAROVIOColour>(); break;
                case "Colour": if (!isEmptyTag) { DRAROVIOColour colour = new DRAROVIOColour(this, "Colour"); _currentIdxColours.Add(attributes.GetAttribute("id"), colour); ret = colour; } break;
                case "Borders": _currentIdxLines = new Dictionary<string, DRAROVIOLine>(); break;
                case "BdrDef": if (!isEmptyTag) { DRAROVIOLine border = new DRAROVIOLine(this, "BdrDef"); _currentIdxLines.Add(attributes.GetAttribute("id"), border); ret = border; } break;
                case "FntFaces": _currentIdxFaces = new Dictionary<string, DRAROVIOFont2>(); break;
                case "FntFace": if (!isEmptyTag) { DRAROVIOFont2 fontFace = new DRAROVIOFont2(this, "FntFace"); _currentIdxFaces.Add(attributes.GetAttribute("id"), fontFace); ret = fontFace; } break;
                case "FntStyls": _currentIdxFonts = new Dictionary<string, DRAROVIOFont2>(); break;
                case "FntStyl": if (!isEmptyTag) { DRAROVIOFont2 fontStyle = new DRAROVIOFont2(this, "FntStyl"); _currentIdxFonts.Add(attributes.GetAttribute("id"), fontStyle); ret = fontStyle; } break;
                case "OriginalStyle": _isOriginalStyle = true; break;
                case "CellStyles": _isCellStyles = true; break;
                case "CellStyle": {
                        if (_isCellStyles && !isEmptyTag) {
                            if (CellStyles == null) { CellStyles = new Dictionary<string, DRAROVIOGridCellStyle>(); }
                            DRAROVIOGridCellStyle cstyle = new DRAROVIOGridCellStyle(this, attributes.GetAttribute("id"));
                            CellStyles.Add(cstyle.id, cstyle);
                            ret = cstyle;
                        } break;
                    }
                case "GrdHt": _isGrdHt = true; break;
                }
            }
            // Recorded for every tag, even inside OriginalStyle, because ValueTag uses it to know
            // which element a value belongs to.
            _currentTag = tag;

            return ret;
        }

        public override void ValueTag(string value)
        {
            // Null or empty values are dropped, so an element with no text leaves its field at the
            // default.
            if (!_isOriginalStyle && value != null && value.Length > 0) {
                // grid settings
                if (_isGrdSettings) {
                    switch (_currentTag) {
                    case "GrdTOC": this.TOCText = value; break;
                    case "GrdAlgn": this.GrdAlgn = value.ToLower(); break;
                    // Double.Parse follows the current culture and throws FormatException on text
                    // that is not a number.
                    case "GrdLInd": this.GrdLIndTwips = Double.Parse(value); break;
                    case "GrdRInd": this.GrdRIndTwips = Double.Parse(value); break;
                    case "GrdWd": this.GrdWdTwips = Double.Parse(value); break;
                    // Flag values are true only for exactly "1" or "Y". Values such as "y", "yes"
                    // or "true" give false.
                    case "GrdRptUseCols": if (!_isGrdHt) { this.GrdRptUseCols = value.Equals("1") || value.Equals("Y") ? true : false; } break;
                    case "GrdRptNoCols": if (!_isGrdHt) { this.GrdRptNoCols = (int)Double.Parse(value); } break;
                    case "GrdRptColsGAP":
                        if (!_isGrdHt) { this.GrdRptColsGAPTwips = Double.Parse(value); }
                        break;
                    }
                }

                // pagination
                if (_isPagination) {
                    switch (_currentTag) {
                    case "GrdCanPgnt": GrdCanPgnt = value.Equals("1") || value.Equals("Y") ? true : false; break;
                    case "CelsMayWrp": CelsMayWrp = value.Equals("1") || value.Equals("Y") ? true : false; break;
                    case "RptPrcHdOnPBr": RptPrcHdOnPBr = value.Equals("1") || value.Equals("Y") ? true : false; break;
                    case "PrcHdContTxt": PrcHdContTxt = value; break;
                    case "RptHdrRwsOnPBr": RptHdrRwsOnPBr = value.Equals("1") || value.Equals("Y") ? true : false; break;
                    case "KpGrpsTgthr": KpGrpsTgthr = value.Equals("1") || value.Equals("Y") ? true : false; break;
                    case "MinDtWdws": MinDtWdws = Int32.Parse(value); break;
                    case "MinDtOrphs": MinDtOrphs = Int32.Parse(value); break;
                    case "MaxRwsFstPg": MaxRwsFstPg = Int32.Parse(value); break;
                    case "MaxRwsOthPgs": MaxRwsOthPgs = Int32.Parse(value); break;
                    case "MaxHtFstPg": MaxHtFstPgTwips = Double.Parse(value); break;
                    case "MaxHtOthPgs": MaxHtOthPgsTwips = Double.Parse(value); break;
                    }
                }

                // grouping
                if (_isGrouping) {
                    switch (_currentTag) {
                    case "PBrBfr": GrpPBrBfr.Add(_currGroup, value.Equals("1") || value.Equals("Y") ? true : false); break;
                    case "RptGrpHdrOnPBr": GrpRptHdrOnPBr.Add(_currGroup, value.Equals("1") || value.Equals("Y") ? true : false); break;
                    case "GrpHdrCntTxt": GrpHdrCntTxt.Add(_currGroup, value); break;
                    }
                }

                // wordML
                if (_isWordXML) {
                    switch (_currentTag) {
                    case "Path": this.WordMLURL = value; break;
                    case "Format": this.WordMLFormat = value; break;
                    }
                }
                // cell styles
                if (_isCell && _isFirstDataRowCells) {
                    switch (_currentTag) {
                    // The value names a style defined earlier under CellStyles, and its three
                    // settings are copied. An unknown id, or one met before CellStyles was parsed,
                    // is ignored. Explicit Cel values that follow in the same cell overwrite the
                    // copies: CellStyle followed by CelRptTxt keeps the explicit text.
                    case "CellStyle":
                        if (CellStyles != null && CellStyles.ContainsKey(value)) {
                            DRAROVIOGridCellStyle cs = CellStyles[value];
                            this._currentGridCellStyle.CelHideDupVals = cs.CelHideDupVals;
                            this._currentGridCellStyle.CelRptValsOnPBr = cs.CelRptValsOnPBr;
                            this._currentGridCellStyle.CelRptTxt = cs.CelRptTxt;
                        }
                        break;
                    case "CelHideDupVals": this._currentGridCellStyle.CelHideDupVals = value.Equals("1") || value.Equals("Y") ? true : false; break;
                    case "CelRptValsOnPBr": this._currentGridCellStyle.CelRptValsOnPBr = value.Equals("1") || value.Equals("Y") ? true : false; break;
                    case "CelRptTxt": this._currentGridCellStyle.CelRptTxt = value; break;
                    }
                }
            }
        }

        public override RDObject EndTag(string tag)
        {
            // OriginalStyle's end is checked before anything else, so suppression can end even
            // though every other end tag inside it is ignored.
            if (tag.Equals("OriginalStyle")) {
                _isOriginalStyle = false;
                return this;
            }
            else if (tag.Equals(_topTag)) {
                if (_parent != null) {
                    return _parent;
                }
                else {
                    return this;
                }
            }
            if (_isOriginalStyle) {
                return this;
            }
            switch (tag) {
            case "Cell":
                {
                    // A footnote is kept only if its text has non-whitespace characters. It is
                    // cleared at every Cell end so that it cannot attach to a later cell.
                    if (_currFootNote != null && _currFootNote.FnTxt != null && _currFootNote.FnTxt.Trim().Length > 0) { Footnotes.Add(_currFootNote); }
                    this._currFootNote = null;
                    _isCell = false;
                    break;
                }
            case "Cols": _isCols = false; break;
            case "Rows":
                _isRows = false;
                // Picks the first Data row met while enumerating StyleRows. If no row has rowType
                // Data, _firstDataRow keeps its previous value.
                foreach (string rowNo in StyleRows.Keys) {
                    if (StyleRows[rowNo].rowType == "Data") {
                        _firstDataRow = rowNo;
                        break;
                    }
                }
                break;
            case "GrdSettings": _isGrdSettings = false; break;
            case "Pagination": _isPagination = false; break;
            case "Grps": _isGrouping = false; break;
            case "WordML":
            case "Workbook":
            case "html":  _isWordXML = false; break;
            // The finished dictionary is passed to the base class, which keeps it for lookups such
            // as GetColourById. The working reference is then cleared for the next section.
            case "Colours": this.SetColours(_currentIdxColours); _currentIdxColours = null; break;
            case "Borders": this.SetBorders(_currentIdxLines); _currentIdxLines = null; break;
            case "FntFaces": this.SetFontFaces(_currentIdxFaces); _currentIdxFaces = null; break;
            case "FntStyls": this.SetFontStyles(_currentIdxFonts); _currentIdxFonts = null; break;
            case "CellStyles": _isCellStyles = false; break;
            case "GrdHt": _isGrdHt = false; break;
            }

            // Any other end tag keeps events with this object.
            return this;
        }
        #endregion
    }
}
