/*
 * Represents a parsed report: tag events fill its settings and create numbered DRAROVIOSection
 * children. It also acts as a shared registry for Excel output, collecting distinct fonts, fills,
 * number formats, borders, cell formats and colours. Each Add method builds an entry, uses
 * List.IndexOf, and therefore the entry type's Equals, to find an existing equal one, and returns
 * the id used to refer to it. Colours found while adding fonts, fills and borders are registered
 * too. PDF page-map entries are appended without any check, and SwapFont replaces font names
 * through an optional FontMap.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;
using JalriNia.Domain.Layout;
using JalriNia.Settings;

namespace JalriNia.Domain.RD
{
    /// <summary>
    /// Defines DRAROVIO Report Object
    /// </summary>
    [Serializable]
    public class DRAROVIOReport : RDObject
    {
        /// <summary>
        /// Passed to the base constructor as this object's top tag.
        /// </summary>
        private const string TOP_TAG = "Report";

        public List<DRAROVIOSection> SecList;
        public bool IsPreview;
        public int RepDefnId;
        public int RepInstId;
        public int RepRevNum;
        public string Format;
        public string FinalOutputFormat;    // typical values Doc/Xls/Ppt/Pdv/Pdf/Csv
        public string PreliminaryOutputFormat;  // typical values Doc/Xls/Ppt
        public string SendOriginal;     // Y/N
        public string OutputFormatVariation;    // Relevant if FinalOutputFormat is Pdf. Value can be Standard or Delta
        public string DRAROVIOVersion;
        public string DRAROVIOBuild;
        public string JALVOROVersion;
        public string JALVOROBuild;
        public string VRSDBSchema;

        public string Tenant;
        public CommonConstants.MasterType UseSlideMaster;
        public string SlideMasterTemplate = "";
        public string HTMLContent;
        public bool IncludeSectionHeaders;
        public bool IncludeSectionFooters;
        public string AlertBehaviour;
        private bool _singlePageSection;
        /// <summary>
        /// True only when AlertBehaviour is "SINGLE" or "FULL" and the parsed flag was "1"; for
        /// example, AlertBehaviour "NONE" with SinglePageSection "1" gives false.
        /// </summary>
        public bool SinglePageSection
        {
            get
            {
                return ((AlertBehaviour == "SINGLE" || AlertBehaviour == "FULL") && _singlePageSection);
            }
        }
        private bool _gridDoesNotFit;
        /// <summary>
        /// Uses the same AlertBehaviour gating as SinglePageSection.
        /// </summary>
        public bool GridDoesNotFit
        {
            get
            {
                return ((AlertBehaviour == "SINGLE" || AlertBehaviour == "FULL") && _gridDoesNotFit);
            }
        }
        private bool _notFitArea;
        /// <summary>
        /// Uses the same AlertBehaviour gating as SinglePageSection.
        /// </summary>
        public bool NotFitArea
        {
            get
            {
                return ((AlertBehaviour == "SINGLE" || AlertBehaviour == "FULL") && _notFitArea);
            }
        }

        /// <summary>
        /// Defaults are a comma, a double quote and an empty row terminator; see the StartTag reset
        /// below for how an empty element overrides them.
        /// </summary>
        public string CSVDataDelimeter = ",";
        public string CSVFieldDelimeter = "\"";
        public string CSVRowTerminator = "";
        public bool CSVIncludeRowHeader = true;
        public bool CSVIncludeFieldHeaders = true;

        public List<DRAROVIOComponent> Components = new List<DRAROVIOComponent>();
        public HashSet<string> ImageList = new HashSet<string>();

        public HashSet<string> BulletList = new HashSet<string>();

        public HashSet<string> ImportList = new HashSet<string>();

        public string TemplateReportName;       // indicates this report is a Designated Template Report used to merge other report outputs   
        public bool isTemplateReport;           // indicates this report is a Designated Template Report used to merge other report outputs  
        public bool forTemplateReport;         // indicates this report will be merged with a Designated Template Report used to merge other report outputs
        public Dictionary<uint, Dictionary<string, string>> TagValueMap;   // added in 3009
        public Dictionary<uint, Dictionary<string, DRAROVIOComponent>> TagComponentMap; // added for 3027
        public List<string> TagSourceList;  // added for 3027

        public bool HasOddEvenComponents;   // added for 3028
        public bool HasSectionLoop;

        public List<XLFont> XLFontList;
        public List<XLFill> XLFillList;
        public List<XLNumberFormat> XLNumberFormatList;
        public List<XLBorder> XLBorderList;
        public List<XLCellFormat> XLCellFormats;
        public List<XLColour> XLColourList;
        public List<PDFPageMapEntry> PDFPageMapOverlay;
        public List<PDFPageMapEntry> PDFPageMapFull;

        public Dictionary<string, string> FontMap;

        /// <summary>
        /// Starts at 0 and gives each non-empty Section the next number, in document order.
        /// </summary>
        private uint _currSection;

        public DRAROVIOReport(RDObject parent)
            : base(parent, TOP_TAG)
        {
        }

        /// <summary>
        /// Returns this object, or the new section for a non-empty Section tag, so that the caller
        /// can make it current.
        /// </summary>
        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject currObj = this;
            switch (tag)
            {
                // A SecList tag replaces the section list, dropping any sections already read.
                case "SecList":
                    this.SecList = new List<DRAROVIOSection>();
                    break;
                case "Section":
                    if (!isEmptyTag)
                    {
                        // Post-increment: the first section gets 0 and the second gets 1, and
                        // self-closing Section tags use no number.
                        DRAROVIOSection s = new DRAROVIOSection(this, this._currSection++);
                        SecList.Add(s);
                        currObj = s;
                    }
                    break;
                // Clearing the CSV settings when their tag starts matters because ValueTag ignores
                // empty values. An element with no text therefore leaves an empty string instead
                // of the default.
                case "CSVDataDelimeter":
                    CSVDataDelimeter = "";
                    break;
                case "CSVFieldDelimeter":
                    CSVFieldDelimeter = "";
                    break;
                case "CSVRowTerminator":
                    CSVRowTerminator = "";
                    break;
            }
            this._currentTag = tag;
            return currObj;
        }
        public override void ValueTag(string value)
        {
            // Empty or null values change nothing, which is why the CSV tags are cleared in
            // StartTag.
            if (value != null && value.Length > 0)
            {
                switch (this._currentTag)
                {
                    case "IsPreview":
                        IsPreview = value.Equals("1");
                        break;
                    case "RepDefnId":
                        // Int32.Parse throws a FormatException for non-numeric ids.
                        RepDefnId = Int32.Parse(value);
                        break;
                    case "RepInstId":
                        RepInstId = Int32.Parse(value);
                        break;
                    case "RepRevNum":
                        RepRevNum = Int32.Parse(value);
                        break;
                    case "FinalFmt":
                        FinalOutputFormat = value;
                        break;
                    case "PreFmt":
                        PreliminaryOutputFormat = value;
                        break;
                    case "SendOriginal":
                        SendOriginal = value;
                        break;
                    case "FmtVar":
                        OutputFormatVariation = value;
                        break;
                    case "DRAROVIOVersion":
                        DRAROVIOVersion = value;
                        break;
                    case "DRAROVIOBuild":
                        DRAROVIOBuild = value;
                        break;
                    case "JALVOROVersion":
                        JALVOROVersion = value;
                        break;
                    case "JALVOROBuild":
                        JALVOROBuild = value;
                        break;
                    case "VRSDBSchema":
                        VRSDBSchema = value;
                        break;
                    case "Tenant":
                        Tenant = value;
                        break;
                    // The value passes through SetCSVField, so the escape text "\t" becomes a real
                    // tab.
                    case "CSVDataDelimeter":
                        CSVDataDelimeter = SetCSVField(value);
                        break;
                    case "CSVFieldDelimeter":
                        CSVFieldDelimeter = SetCSVField(value);
                        break;

                    case "CSVRowTerminator":
                        CSVRowTerminator = SetCSVField(value);
                        break;

                    case "CSVIncludeRowHeader":
                        CSVIncludeRowHeader = value.Equals("1");
                        break;

                    case "CSVIncludeFieldHeaders":
                        CSVIncludeFieldHeaders = value.Equals("1");
                        break;

                    case "UseSlideMaster":
                        // The integer is cast straight to the enum; a number with no named member
                        // is stored as it is.
                        UseSlideMaster = (CommonConstants.MasterType)Convert.ToInt32(value);
                        break;
                    case "SlideMasterTemplate":
                        SlideMasterTemplate = value;
                        break;
                    case "HTMLContent":
                        HTMLContent = value;
                        break;
                    case "IncludeSectionHeaders":
                        IncludeSectionHeaders = value.Equals("1");
                        break;
                    case "IncludeSectionFooters":
                        IncludeSectionFooters = value.Equals("1");
                        break;
                    case "AlertBehaviour":
                        AlertBehaviour = value;
                        break;
                    case "SinglePageSection":
                        // Stores only the raw flag; the public property adds the AlertBehaviour
                        // check.
                        _singlePageSection = value.Equals("1");
                        break;
                    case "GridDoesNotFit":
                        _gridDoesNotFit = value.Equals("1");
                        break;
                    case "NotFitArea":
                        _notFitArea = value.Equals("1");
                        break;
                }
            }
        }

        /// <summary>
        /// Turns the two-character texts backslash-n and backslash-t into a newline and a tab. Any
        /// other value, such as ";", is returned unchanged.
        /// </summary>
        private string SetCSVField(string val)
        {
            if (val == "\\n")
            {
                val = "\n";
            }
            else if (val == "\\t")
            {
                val = "\t";
            }
            return val;
        }

        /// <summary>
        /// Returns a 1-based font id. With an empty list the first font goes in at index 0 and gets
        /// id 1, and a later equal font returns 1 again without being added.
        /// </summary>
        public int AddXLFont(DRAROVIOFont font)
        {
            if (XLFontList == null)
            {
                XLFontList = new List<XLFont>();
            }
            XLFont xlFont = new XLFont
            {
                FontName = font.FontName,
                FontSize = font.FontSize,
                FontBold = font.FontBold,
                FontItalic = font.FontItalic,
                FontUnderline = font.FontUnderline,
                FontStrike = font.FontStrike,
                FontSubscript = font.FontSubscript,
                FontSuperscript = font.FontSuperscript,
                FontShadow = font.FontShadow
            };

            // A null foreground leaves the colour unset; an automatic one is stored as "A" and is
            // not added to the colour registry.
            if (font.FontFore != null)
            {
                if (font.FontFore.A)
                    xlFont.Colour = "A";  // Automatic
                else
                {
                    xlFont.Colour = font.FontFore.GetRGB();
                    AddXLColour(font.FontFore);
                }
            }

            // Finding an equal font depends on XLFont's Equals; the colour above is registered
            // even when the font already exists.
            int fontIndex = XLFontList.IndexOf(xlFont);
            if (fontIndex == -1)
            {
                XLFontList.Add(xlFont);
                fontIndex = (int)XLFontList.Count - 1;
            }
            return (int)fontIndex + 1;// 1 based in cellformat's fontId
        }

        /// <summary>
        /// Returns the fill's index plus 2, so the first fill gets 2 and the second 3. A font with
        /// no background still registers a fill whose colour is unset.
        /// </summary>
        public int AddXLFill(DRAROVIOFont font)
        {
            if (XLFillList == null)
            {
                XLFillList = new List<XLFill>();
            }
            XLFill xlFill = new XLFill();
            if (font.FontBG != null)
            {
                if (font.FontBG.A)
                    xlFill.Colour = "A";  // Automatic
                else
                {
                    xlFill.Colour = font.FontBG.GetRGB();
                    AddXLColour(font.FontBG);
                }
            }

            int fillIndex = XLFillList.IndexOf(xlFill);
            if (fillIndex == -1)
            {
                XLFillList.Add(xlFill);
                fillIndex = (int)XLFillList.Count - 1;
            }
            return (int)fillIndex + 1 + 1;// 0 and 1 are reserved in excel, so sart numbering at 2
        }

        /// <summary>
        /// Returns the number-format id. "Fixed" always gives 0 and is never stored. A new format
        /// gets its id from reportDetails, and a format already present returns the id it was first
        /// given.
        /// </summary>
        public int AddXLNumberFormat(string numberFormat, ReportDetails reportDetails)
        {
            if (XLNumberFormatList == null)
            {
                XLNumberFormatList = new List<XLNumberFormat>();
            }

            XLNumberFormat xlNumberFormat = new XLNumberFormat();
            // HtmlAgilityPack's DeEntitize turns HTML entities such as &amp; back into characters
            // before the format is stored or compared.
            xlNumberFormat.NumberFormat = HtmlAgilityPack.HtmlEntity.DeEntitize(numberFormat);
            // Compared with the raw argument, not the de-entitized text.
            if (numberFormat == "Fixed")
            {
                xlNumberFormat.ID = 0;
            }
            else
            {
                int numFormatIndex = XLNumberFormatList.IndexOf(xlNumberFormat);
                if (numFormatIndex == -1)
                {
                    // The id is taken only when a format is first added, so repeated calls for the
                    // same format use only one id.
                    xlNumberFormat.ID = (int)reportDetails.GetXLNumberFormatId();
                    XLNumberFormatList.Add(xlNumberFormat);
                }
                else
                {
                    // Uses the stored entry so that its id is returned, not the unset id of the
                    // new object.
                    xlNumberFormat = XLNumberFormatList[numFormatIndex];
                }
            }
            return xlNumberFormat.ID;
        }

        /// <summary>
        /// All four lines are dereferenced, so none may be null. Each side takes its type, weight
        /// and colour, with "A" for automatic, and the method returns a 1-based border id.
        /// </summary>
        public int AddXLBorder(DRAROVIOLine top, DRAROVIOLine bottom, DRAROVIOLine left, DRAROVIOLine right)
        {
            if (XLBorderList == null)
            {
                XLBorderList = new List<XLBorder>();
            }
            XLBorder xlBorder = new XLBorder();
            xlBorder.TType = top.Type;
            xlBorder.TWt = top.Wt;
            // Color() is called again for the check, the test and the RGB value.
            if (top.Color() != null)
            {
                if (top.Color().A)
                    xlBorder.TColour = "A";  // Automatic
                else
                {
                    xlBorder.TColour = top.Color().GetRGB();
                    AddXLColour(top.Color());
                }

            }
            xlBorder.BType = bottom.Type;
            xlBorder.BWt = bottom.Wt;
            if (bottom.Color() != null)
            {
                if (bottom.Color().A)
                    xlBorder.BColour = "A";  // Automatic
                else
                {
                    xlBorder.BColour = bottom.Color().GetRGB();
                    AddXLColour(bottom.Color());
                }
            }

            xlBorder.LType = left.Type;
            xlBorder.LWt = left.Wt;
            if (left.Color() != null)
            {
                if (left.Color().A)
                    xlBorder.LColour = "A";  // Automatic
                else
                {
                    xlBorder.LColour = left.Color().GetRGB();
                    AddXLColour(left.Color());
                }
            }
            xlBorder.RType = right.Type;
            xlBorder.RWt = right.Wt;
            if (right.Color() != null)
            {
                if (right.Color().A)
                    xlBorder.RColour = "A";  // Automatic
                else
                {
                    xlBorder.RColour = right.Color().GetRGB();
                    AddXLColour(right.Color());
                }
            }

            // Two borders count as the same only if XLBorder's Equals says so; otherwise a new
            // entry is added.
            int borderIndex = XLBorderList.IndexOf(xlBorder);
            if (borderIndex == -1)
            {
                XLBorderList.Add(xlBorder);
                borderIndex = (int)XLBorderList.Count - 1;
            }
            return (int)borderIndex + 1;// 1 based in cellformat's borderId
        }

        /// <summary>
        /// The ids passed in are those returned by the other Add methods. The whole combination of
        /// ids and settings is matched against existing entries.
        /// </summary>
        public int AddXLCellFormat(int fontId, int fillId, int borderId, int numFormatId, string hAlign, string vAlign, bool wrap)
        {
            if (XLCellFormats == null)
            {
                XLCellFormats = new List<XLCellFormat>();
            }
            XLCellFormat xlCellFormat = new XLCellFormat
            {
                fontId = fontId,
                fillId = fillId,
                borderId = borderId,
                numFormatId = numFormatId,
                hAlign = hAlign,
                vAlign = vAlign,
                wrap = wrap
            };
            int xmlCellFormatIndex = XLCellFormats.IndexOf(xlCellFormat);
            if (xmlCellFormatIndex == -1)
            {
                XLCellFormats.Add(xlCellFormat);
                xmlCellFormatIndex = (int)XLCellFormats.Count - 1;
            }
            // Offset by 2: the first cell format gets id 2.
            return (int)xmlCellFormatIndex + 2;  // 0 and 1 are reserved in excel, so start numbering from 2
        }
        /// <summary>
        /// Returns a 0-based index, unlike the other Add methods. The callers in this class ignore
        /// the value.
        /// </summary>
        public int AddXLColour(DRAROVIOColour colour)
        {
            if (XLColourList == null)
            {
                XLColourList = new List<XLColour>();
            }
            XLColour xlColour = new XLColour();
            // A null or automatic colour leaves Colour unset, and that empty entry is registered
            // and matched like any other.
            if (colour != null && !colour.A)
            {
                xlColour.Colour = colour.GetRGB();
            }
            int colourIndex = XLColourList.IndexOf(xlColour);
            if (colourIndex == -1)
            {
                XLColourList.Add(xlColour);
                colourIndex = XLColourList.Count - 1;
            }
            // Example: the first distinct colour returns 0 and the next new one returns 1.
            return (int)colourIndex;
        }

        /// <summary>
        /// Creates the list on first use and appends every call, so the same mapping added twice
        /// appears twice.
        /// </summary>
        public void AddPDFPageMapOverlay(string token, string searchText, string sourceFile, int sourcePage, double lIndTwips, double tIndTwips, double scale, double sourcePageHeight, double targetPageHeight)
        {
            if (PDFPageMapOverlay == null)
            {
                PDFPageMapOverlay = new List<PDFPageMapEntry>();
            }
            PDFPageMapOverlay.Add(new PDFPageMapEntry(token, searchText, sourceFile, sourcePage, lIndTwips, tIndTwips, scale, sourcePageHeight, targetPageHeight));
        }

        /// <summary>
        /// Same as the overlay list but kept separate; again there is no duplicate check.
        /// </summary>
        public void AddPDFPageMapFull(string token, string searchText, string sourceFile, int sourcePage, double lIndTwips, double tIndTwips, double scale, double sourcePageHeight, double targetPageHeight)
        {
            if (PDFPageMapFull == null)
            {
                PDFPageMapFull = new List<PDFPageMapEntry>();
            }
            PDFPageMapFull.Add(new PDFPageMapEntry(token, searchText, sourceFile, sourcePage, lIndTwips, tIndTwips, scale, sourcePageHeight, targetPageHeight));
        }


        /// <summary>
        /// Returns the mapped name when FontMap has the key, and otherwise the input unchanged,
        /// including when FontMap is null. A null inFont makes Dictionary.ContainsKey throw.
        /// </summary>
        public string SwapFont(string inFont)
        {
            string outFont = inFont;
            if (this.FontMap != null && this.FontMap.ContainsKey(inFont))
            {
                outFont = this.FontMap[inFont];
            }
            return outFont;
        }
    }
}
