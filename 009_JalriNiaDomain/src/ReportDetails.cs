/*
 * Holds the settings and mutable state of one report generation request and prepares the parsed
 * style and data objects for rendering. Once both RDOData and RDOStyle are assigned,
 * PreprocessReport runs. It resolves the output formats, attaches data sources, builds
 * table-of-contents entries, assigns area codes and flow chains, and fixes page sizes; for
 * template reports it also fills tag maps. A non-null message from that pass marks the request as
 * failed. Counters handed out through GetUId and the Excel and slide ID getters keep element
 * identifiers unique within one output; the copy constructor and PassBackReportDetails carry the
 * UId counter between a request and its per-format copy. OutputFormat, TenancyCd and RepDefCd
 * should be set before the second of RDOData and RDOStyle is assigned, because preprocessing reads
 * them.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JalriNia.Domain.DS;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using log4net;
using JalriNia.Domain.Layout;
using System.Linq;
using JalriNia.Utility;

namespace JalriNia.Domain
{
    /// <summary>
    /// Marked serializable, so instance fields, including the style and data objects and the
    /// component lists, are included when an instance is serialized.
    /// </summary>
    [Serializable]
   public class ReportDetails
    {
        /// <summary>
        /// Parsed data sources; assigning them through RDOData triggers PreprocessReport once
        /// _rdoStyle is also present.
        /// </summary>
        private DRAROVIODataSources _rdoData;
        /// <summary>
        /// Parsed style tree of sections, areas and components, which PreprocessReport edits in
        /// place.
        /// </summary>
        private DRAROVIOReport _rdoStyle;

        /// <summary>
        /// Format requested by the caller; PreprocessReport maps it to final and preliminary
        /// formats only when the style names no final format.
        /// </summary>
        private string _outputFormat;
        /// <summary>
        /// Format of the delivered file, copied from the style after preprocessing.
        /// </summary>
        private string _finalOutputFormat;
        /// <summary>
        /// Format generated first; it equals _finalOutputFormat unless the style names a separate
        /// intermediate format.
        /// </summary>
        private string _preliminaryOutputFormat;
        private string _outputFormatVariation;
        private string _owningFormat;
        private int _reportId;
        private int _revisionNo;
        private int _errorMessageFlag;
        private string _reportName;
        private string _reportDefName;
        private string _startDate;
        private int _requestType;
        private string _outputLang;
        private string _repDefCd;
        private string _tenancyCd;
        private int _tenancyId;
        /// <summary>
        /// Filled lazily by RootFolder on first read.
        /// </summary>
        private string _rootFolder;
        private int _currentCompNo;
        private bool _hasWarnings;
        private bool _hasCautions;
        private bool _hasErrors;
        /// <summary>
        /// Message returned by the last preprocessing run, or null when that run succeeded.
        /// </summary>
        private string _errorMessage;
        private string _inFilePath;
        private string _outFilePath;
        /// <summary>
        /// Cached ToString text, rebuilt only when ReportName is set.
        /// </summary>
        private string _reportDesc;
        /// <summary>
        /// Collects table-of-contents entries in component order, from preprocessing and from
        /// AddTOCProperties.
        /// </summary>
        private TOCProperties _tocProps = new TOCProperties();
        /// <summary>
        /// These three values are refilled from the language configuration whenever OutputLang is
        /// set.
        /// </summary>
        private string _decimalSeparator;
        private string _thousandSeparator;
        private string _dateLocale;
        /// <summary>
        /// Excel row position, starting at 1 and changed only through CurrrentXLRow.
        /// </summary>
        private int _currrentXLRow=1;
        private bool _updateRefs;
        private bool _PPTHasPPTImports;
        private string _thumbnailAreaCode;
        private bool _useJALVOROLegacySettings;
        /// <summary>
        /// Created empty by the main constructor; the copy constructor reuses the same dictionary
        /// instance, so entries added through either object are visible to both.
        /// </summary>
        public Dictionary<string, string> Keywords { get; set; }

        #region Unique Index Management

        private UInt32 _uId = 10000;  //Have a starting number that is incremented to avoid confusion with IDs in styling XML
        
        private UInt32 _xlNumberFormatId = 165;  //Built in excel number formats use numbers 1 to 163
        /// <summary>
        /// Next PowerPoint slide ID; the first GetPPTSlideId call returns 256 and the next returns
        /// 257.
        /// </summary>
        private UInt32 _pptSlideId = 256; 
        /// <summary>
        /// Next slide master ID, handed out and advanced by GetPPTSlideMasterId.
        /// </summary>
        private UInt32 _pptSlideMasterId = 2147483648;

        /// <summary>
        /// Cached by TotalComponents; zero means the count has not been computed yet.
        /// </summary>
        private int _totalComps;
        
        /// <summary>
        /// Holders for graph rendering
        /// </summary>
        private List<DRAROVIOComponent> _xlVBAComponents = new List<DRAROVIOComponent>();
        private List<DRAROVIOComponent> _xlLegendComponents = new List<DRAROVIOComponent>();
        private List<DRAROVIOComponent> _xlTitleComponents = new List<DRAROVIOComponent>();



        /// <summary>
        /// Column mappings exposed through XLGridColumns.
        /// </summary>
        private List<ExcelColumnMap> _gridCols = new List<ExcelColumnMap>();

        /// <summary>
        /// Set by PreprocessReport to the file name of a whole-document JPG raw component when the
        /// final format is PDF; otherwise left null.
        /// </summary>
        public string ReplaceWholeDoc;
        /// <summary>
        /// Control constant for determining if report area are controlled areas or controlled components, or not control areas at all
        /// </summary>
        public string AreaControl;

        /// <summary>
        /// Component count used by TotalComponents when OwningFormat is PPT2010; the copy
        /// constructor copies it.
        /// </summary>
        public int TotalPPTComp;

       #endregion
        /// <summary>
        /// Creates the root request. It reads the global UseJALVOROLegacySettings flag once, which
        /// is true only when the value is "1" (the default is "0"), and leaves formats, data and
        /// style unset.
        /// </summary>
        public ReportDetails(int tenancyId, string tenancyCd, int reportId, int revisionNo)
        {
            this._tenancyId = tenancyId;
            this._tenancyCd = tenancyCd;
            this._reportId = reportId;
            this._revisionNo = revisionNo;
            this._useJALVOROLegacySettings = ConfigurationHelper.GetGlobalValue("UseJALVOROLegacySettings", "0") == "1";
            this.Keywords = new Dictionary<string, string>();
        }


        /// <summary>
        /// Builds a per-format copy of an existing request. Fields are assigned directly rather
        /// than through the RDOData and RDOStyle properties, so PreprocessReport does not run
        /// again, and the final and preliminary formats both start as outputFormat. The UId counter
        /// is copied rather than shared, so PassBackReportDetails must return the consumed IDs to
        /// the source. TOC properties, error flags, root folder, component holders and the cached
        /// total count are not copied and start fresh.
        /// </summary>
        public ReportDetails(ReportDetails reportDetails, string outputFormat)
        {
            this._outputFormat = outputFormat;
            this._finalOutputFormat = outputFormat;
            this._preliminaryOutputFormat = outputFormat;
            this._owningFormat = reportDetails.OwningFormat;
            this.TotalPPTComp = reportDetails.TotalPPTComp;
            this._currentCompNo = reportDetails.CurrentCompNo;
            this._rdoData = reportDetails.RDOData;
            this._rdoStyle = reportDetails.RDOStyle;
            this._tenancyId = reportDetails.TenancyId;
            this._tenancyCd = reportDetails.TenancyCd;
            this._reportId = reportDetails.ReportId;
            this._revisionNo = reportDetails.RevisionNo;
            this._errorMessageFlag = reportDetails.ErrorMessageFlag;
            this._reportName = reportDetails.ReportName;
            this._reportDefName = reportDetails.ReportDefName;
            this._startDate = reportDetails.StartDate;
            this._requestType = reportDetails.RequestType;
            this._outputLang = reportDetails.OutputLang;
            this._repDefCd = reportDetails.RepDefCd;
            this._decimalSeparator = reportDetails.DecimalSeparator;
            this._thousandSeparator = reportDetails.ThousandSeparator;
            this._dateLocale = reportDetails.DateLocale;
            this._useJALVOROLegacySettings = reportDetails.UseJALVOROLegacySettings;
            this._uId = reportDetails.UId;
            this.Keywords = reportDetails.Keywords;
        }

        /// <summary>
        /// Copies back only the UId counter from a copy made by the second constructor, so IDs that
        /// copy issued are not issued again here; the Excel format and slide ID counters are not
        /// passed back.
        /// </summary>
        public void PassBackReportDetails(ReportDetails reportDetails)
        {
            this._uId = reportDetails.UId;
        }

        /// <summary>
        /// Fixed at construction, either read from global configuration or copied from the source
        /// request.
        /// </summary>
        public bool UseJALVOROLegacySettings
        {
            get { return _useJALVOROLegacySettings; }
        }

        /// <summary>
        /// Setting the data reruns PreprocessReport, which does nothing until RDOStyle is also set.
        /// A non-null result sets both ErrorMessage and HasErrors; a null result replaces
        /// ErrorMessage but leaves HasErrors as it was.
        /// </summary>
        public DRAROVIODataSources RDOData
        {
            get { return _rdoData; }
            set
            {
                _rdoData = value;
                _errorMessage = PreprocessReport();
                if (_errorMessage != null)
                {
                    _hasErrors = true;
                }
            }
        }

        /// <summary>
        /// Works like RDOData: each assignment reruns the whole preprocessing pass on the current
        /// data and style objects, so assigning either property again repeats the edits on objects
        /// that were already processed.
        /// </summary>
        public DRAROVIOReport RDOStyle
        {
            get { return _rdoStyle; }
            set
            {
                _rdoStyle = value;
                _errorMessage = PreprocessReport();
                if (_errorMessage != null)
                {
                    _hasErrors = true;
                }
            }
        }

        public string OutputFormat { get { return _outputFormat; } set { _outputFormat = value; } }
        public string FinalOutputFormat { get { return _finalOutputFormat; } set { _finalOutputFormat = value; } }
        /// <summary>
        /// Midstep output format, eg. PDF and PPT are currently separate generations but PDF requires a PPT output to work
        /// Others methods simply check if the PreliminaryOutputFormat is non-existent and then defaults to the finalOutputFormat
        /// </summary>
        public string PreliminaryOutputFormat { get { return _preliminaryOutputFormat; } set { _preliminaryOutputFormat = value; } }
        public string OutputFormatVariation { get { return _outputFormatVariation; } set { _outputFormatVariation = value; } }
        /// <summary>
        /// Least specific output format, this is only needed for PPT types - 
        /// eg. PPT2010Standard assigns this as PTT2010, this then lets the system run the generatePPT method from the appropriate type of style
        /// See GenerationFactory
        /// </summary>
        public string OwningFormat { get { return _owningFormat; } set { _owningFormat = value; } }
        public int ReportId { get { return _reportId; } set { _reportId = value; } }
        public int RevisionNo { get { return _revisionNo; } set { _revisionNo = value; } }
        public int ErrorMessageFlag { get { return _errorMessageFlag; } set { _errorMessageFlag = value; } }
        /// <summary>
        /// Setting the name rebuilds the cached description with the tenancy, ID and revision
        /// values current at that moment; later changes to those fields are not shown until the
        /// name is set again.
        /// </summary>
        public string ReportName
        {
            get { return _reportName; }
            set
            {
                _reportName = value;
                ResetReportDesc();
            }
        }

        public string ReportDefName
        {
            get
            {
                return _reportDefName;
            }
            set
            {
                _reportDefName = value;
            }
        }

        public string StartDate { get { return _startDate; } set { _startDate = value; } }
        public int RequestType { get { return _requestType; } set { _requestType = value; } }
        /// <summary>
        /// Setting the language looks up the decimal separator, thousand separator and date locale
        /// under the keys dec, thou and dt, overwriting any values set directly before.
        /// </summary>
        public string OutputLang 
        { 
            get 
            { 
                return _outputLang; 
            } 
            set 
            { 
                _outputLang = value;
                _decimalSeparator = ConfigurationHelper.GetLanguageValue(_outputLang, "dec");
                _thousandSeparator = ConfigurationHelper.GetLanguageValue(_outputLang, "thou");
                _dateLocale = ConfigurationHelper.GetLanguageValue(_outputLang, "dt");
            } 
        }
        public string RepDefCd { get { return _repDefCd; } set { _repDefCd = value; } }
        public string TenancyCd { get { return _tenancyCd; } set { _tenancyCd = value; } }
        public int TenancyId { get { return _tenancyId; } set { _tenancyId = value; } }
        public bool HasErrors { get { return  _hasErrors; } set { _hasErrors = value; } }
        public string ErrorMessage { get { return _errorMessage; } set { _errorMessage = value; } }
        public bool HasWarnings { get { return _hasWarnings; } set { _hasWarnings = value; } }
        public bool HasCautions { get { return _hasCautions; } set { _hasCautions = value; } }
        /// <summary>
        /// Read only. On first access it fetches the output folder for the current report ID from
        /// configuration and keeps it, so changing ReportId afterwards does not change the folder.
        /// </summary>
        public string RootFolder
        { 
            get 
            {
                if (_rootFolder == null)
                {
                    _rootFolder = ConfigurationHelper.GetOutputFolder(_reportId);
                }
                return _rootFolder;
            } 
        }
        public int CurrentCompNo { get { return _currentCompNo; } set { _currentCompNo = value; } }
        /// <summary>
        /// Counted once and cached, but a result of 0 is recomputed on every read. For an owning
        /// format of PPT2010 the count is TotalPPTComp. For EXCEL and EXCEL2010 preliminary formats
        /// it counts section and area components except TOC, TableOfContents and TemplateData
        /// types; header and footer components are excluded, and Union drops duplicate component
        /// references. Other formats use the style's Components count.
        /// </summary>
        public int TotalComponents
        {
            get
            {
                if (_totalComps == 0)
                {
                    if (this.OwningFormat != "PPT2010")
                    {
                        switch (this.PreliminaryOutputFormat)
                        {
                            case "EXCEL":
                            case "EXCEL2010":
                                _totalComps = (from a in (from sec in RDOStyle.SecList
                                                             where sec.ComList != null
                                                             from comp in sec.ComList
                                                             select new { s = sec, c = comp })
                                              where
                                               a.c.Type != "TableOfContents" &&
                                               a.c.Type != "TOC" &&
                                               a.c.Type != "TemplateData"
                                              select a.c).Union(from a in (from sec in RDOStyle.SecList
                                                                              where sec.AreaList != null
                                                                              from area in sec.AreaList
                                                                              where area.ComList != null
                                                                              from comp in area.ComList
                                                                              select new { a = area, c = comp })
                                                                where
                                                                 a.c.Type != "TableOfContents" &&
                                                                 a.c.Type != "TOC" &&
                                                                 a.c.Type != "TemplateData"
                                                                select a.c).Count();
                                break;
                            default:
                                _totalComps = _rdoStyle.Components.Count;
                                break;
                        }
                    }
                    else
                    {
                        _totalComps = TotalPPTComp;
                    }
                }
                return _totalComps;
            }
        }
        public string InFilePath { get { return _inFilePath; } set { _inFilePath = value; } }
        public string OutFilePath { get { return _outFilePath; } set { _outFilePath = value; } }
        public TOCProperties TOCProperties { get { return _tocProps; } }
        public string DecimalSeparator { get { return _decimalSeparator; } set { _decimalSeparator = value; } }
        public string ThousandSeparator { get { return _thousandSeparator; } set { _thousandSeparator = value; } }
        public string DateLocale { get { return _dateLocale; } set { _dateLocale = value; } }
        public int CurrrentXLRow { get { return _currrentXLRow; } set { _currrentXLRow = value; } }
        /// <summary>
        /// This controls whether to use Excel cell references in graphs rather than the information directly
        /// false by default
        /// </summary>
        public bool UpdateRefs { get { return _updateRefs; } set { _updateRefs = value; } }

        public bool PPTHasPPTImports { get { return _PPTHasPPTImports; } set { _PPTHasPPTImports = value; } }
        public string ThumbnailAreaCode { get { return _thumbnailAreaCode; } set { _thumbnailAreaCode = value; } }

        /// <summary>
        /// Holders for graph rendering
        /// </summary>
        public List<DRAROVIOComponent> XLVBAComponents { get { return _xlVBAComponents; } set { _xlVBAComponents = value; } }
        public List<DRAROVIOComponent> XLLegendComponents { get { return _xlLegendComponents; } set { _xlLegendComponents = value; } }
        public List<DRAROVIOComponent> XLTitleComponents { get { return _xlTitleComponents; } set { _xlTitleComponents = value; } }

        public List<ExcelColumnMap> XLGridColumns { get { return _gridCols; } set { _gridCols = value; } }
        private List<KeyValuePair<int, int>> _slideNoMap;

        /// <summary>
        /// Created empty on first read; there is no setter, so callers fill the returned list.
        /// </summary>
        public List<KeyValuePair<int, int>> SlideNoMap
        {
            get
            {
                if (_slideNoMap == null)
                {
                    _slideNoMap = new List<KeyValuePair<int, int>>();
                }
                return _slideNoMap;
            }
        }
        /// <summary>
        /// Caches the same text ToString builds, using the current tenancy ID, code, report ID,
        /// name and revision.
        /// </summary>
        private void ResetReportDesc()
        {
            this._reportDesc = String.Format("DRAROVIO Request: TID = {0}; Tenancy = {1}; ID = {2}; Report Name = {3}; Version = {4}.", 
                this._tenancyId,
                this._tenancyCd,
                this._reportId,
                this._reportName,
                this._revisionNo);
        }

        /// <summary>
        /// Returns the cached description once ReportName has been set; otherwise it formats the
        /// description afresh from the current fields without caching it.
        /// </summary>
        public override string ToString()
        {
            if (_reportDesc == null)
            {
                return String.Format("DRAROVIO Request: TID = {0}; Tenancy = {1}; ID = {2}; Report Name = {3}; Version = {4}.", 
                    this._tenancyId,
                    this._tenancyCd,
                    this._reportId,
                    this._reportName,
                    this._revisionNo);
            }
            else
            {
                return _reportDesc;
            }

        }

        /// <summary>
        /// Adds a "Unique" value that can be used for different instances of various item, e.g. Headers, Footers, and charts to produce unique 
        /// report elements
        /// </summary>
        public UInt32 UId { get { return _uId; } set { _uId = value; } }
        /// <summary>
        /// Returns the current value and then advances it. From the start value of 10000, the first
        /// call returns 10000 and leaves 10001 for the next caller.
        /// </summary>
        public UInt32 GetUId() { return _uId++ ; }

        /// <summary>
        /// Post-increment as well, so the first custom number format gets 165.
        /// </summary>
        public UInt32 GetXLNumberFormatId() {  return _xlNumberFormatId ++ ; }
        public UInt32 GetPPTSlideId() {  return _pptSlideId ++ ; }
        public UInt32 GetPPTSlideMasterId() { return _pptSlideMasterId++; }



        /// <summary>
        /// Runs only when both data and style are set, and returns null on success or a message for
        /// duplicate template data. It works in stages: resolve formats; attach data and TOC
        /// entries per component; index and chain areas; fix page sizes; build template tags; add
        /// the thumbnail background; find a whole-document raw image. Exceptions from lookups, Add
        /// calls and casts propagate to the property setter.
        /// </summary>
        private string PreprocessReport()
        {
            string preprocessRetVal = null;

            if ((_rdoData != null) && (_rdoStyle != null))
            {
                // Maps _outputFormat only when the style has no final format. PDF gives
                // preliminary WORD2010 and final PDF, and PDFPPT gives PPT2010 and PDF. WORD,
                // EXCEL and PPT become their 2010 forms unless the tenancy's OfficeSaveVersion is
                // "2003", which keeps the plain name. Any other value passes through as the final
                // format.
                if (_rdoStyle.FinalOutputFormat == null)
                {
                    switch (_outputFormat)
                    {
                        case ("PDF"):
                            {
                                _rdoStyle.PreliminaryOutputFormat = "WORD2010";
                                _rdoStyle.FinalOutputFormat = "PDF";
                                break;
                            }
                        case ("PDFPPT"):
                            {
                                _rdoStyle.PreliminaryOutputFormat = "PPT2010";
                                _rdoStyle.FinalOutputFormat = "PDF";
                                break;
                            }
                        case ("WORD"):
                            {
                                _rdoStyle.FinalOutputFormat = "WORD2010";
                                if (ConfigurationHelper.GetLocalValue(this._tenancyCd, "OfficeSaveVersion", "2010") == "2003")
                                {
                                    _rdoStyle.FinalOutputFormat = "WORD";
                                }
                                break;
                            }
                        case ("EXCEL"):
                            {
                                _rdoStyle.FinalOutputFormat = "EXCEL2010";
                                if (ConfigurationHelper.GetLocalValue(this._tenancyCd, "OfficeSaveVersion", "2010") == "2003")
                                {
                                    _rdoStyle.FinalOutputFormat = "EXCEL";
                                }
                                break;
                            }
                        case ("PPT"):
                            {
                                _rdoStyle.FinalOutputFormat = "PPT2010";
                                if (ConfigurationHelper.GetLocalValue(this._tenancyCd, "OfficeSaveVersion", "2010") == "2003")
                                {
                                    _rdoStyle.FinalOutputFormat = "PPT";
                                }
                                break;
                            }
                        default:
                            {
                                _rdoStyle.FinalOutputFormat = _outputFormat;
                                break;
                            }
                    }
                }
                // The style's formats are copied into this object's fields, so they replace any
                // values set earlier through the properties.
                _finalOutputFormat = _rdoStyle.FinalOutputFormat;
                _preliminaryOutputFormat = _rdoStyle.PreliminaryOutputFormat;
                _outputFormatVariation = _rdoStyle.OutputFormatVariation;
                // A blank preliminary format falls back to the final one. For "EXCEL" with default
                // settings, both become EXCEL2010, which is the value the Excel checks below
                // compare against.
                if ((_preliminaryOutputFormat == null) || (_preliminaryOutputFormat.Trim().Length == 0))
                {
                    _preliminaryOutputFormat = _finalOutputFormat;
                }
                // The data's language entity value is passed to the font mapping lookup below.
                string measurementCode = _rdoData.EntityValue("language");


        // Correct definition name if debug
        if (ConfigurationHelper.GetGlobalValue("IsDebug") == "1")
        {
            // When the global IsDebug flag is "1", both the name and the definition code become
            // "debug_" plus the report instance ID. The fields are set directly, so the cached
            // description is not rebuilt, and the font mapping below uses the debug code.
            _reportName = _repDefCd = "debug_" + RDOStyle.RepInstId.ToString();
        }


                _rdoStyle.FontMap = ConfigurationHelper.GetFontMapping(_tenancyCd, _repDefCd, _rdoStyle.FinalOutputFormat, measurementCode);
                                
                /*
                 * Load up all available data
                 */
                Dictionary<string, DRAROVIODataSource> dataSources = new Dictionary<string, DRAROVIODataSource>();
                // Indexes data sources by component ID; Dictionary.Add throws if two data sources
                // share a CompId.
                foreach (DRAROVIODataSource ds in this._rdoData.DataSourceList)
                {
                    dataSources.Add(ds.CompId, ds);
                }

                // compList gathers each component of each section in this order: header, section
                // body, areas, then footer.
                List<DRAROVIOComponent> compList = new List<DRAROVIOComponent>();
                List<DRAROVIOComponent> drarovioCompIgnoreList = new List<DRAROVIOComponent>();
                
                foreach (DRAROVIOSection sect in _rdoStyle.SecList)
                {
                    if (sect.Header != null && sect.Header.ComList != null)
                    {
                        foreach (DRAROVIOComponent c in sect.Header.ComList)
                        {
                            // For Excel preliminary formats, TOC and TableOfContents components
                            // are left out of compList and recorded so they can be removed from
                            // the style's Components list.
                            if (PreliminaryOutputFormat == "EXCEL" || PreliminaryOutputFormat == "EXCEL2010")
                            {
                                if (c.Type == "TableOfContents"
                                    || c.Type == "TOC")
                                {
                                    drarovioCompIgnoreList.Add(c);
                                    continue;
                                }
                            }
                            compList.Add(c);
                        }
                    }   
                    
                    if (sect.ComList != null)
                    {
                        foreach (DRAROVIOComponent c in sect.ComList)
                        {
                            if (PreliminaryOutputFormat == "EXCEL" || PreliminaryOutputFormat == "EXCEL2010")
                            {
                                if (c.Type == "TableOfContents"
                                 || c.Type == "TOC")
                                {
                                    drarovioCompIgnoreList.Add(c);
                                    continue;
                                }
                            }
                            compList.Add(c);
                        }
                    }


                    if (sect.AreaList != null)
                    {
                        foreach (DRAROVIOArea a in sect.AreaList)
                        {
                            if (a.ComList != null)
                            {
                                foreach (DRAROVIOComponent c in a.ComList)
                                {
                                    if (PreliminaryOutputFormat == "EXCEL" || PreliminaryOutputFormat == "EXCEL2010")
                                    {
                                        if (c.Type == "TableOfContents"
                                 || c.Type == "TOC")
                                        {
                                            drarovioCompIgnoreList.Add(c);
                                            continue;
                                        }
                                    }
                                    compList.Add(c);
                                }
                            }
                        }
                    }


                    if (sect.Footer != null && sect.Footer.ComList != null)
                    {
                        foreach (DRAROVIOComponent c in sect.Footer.ComList)
                        {
                            if (PreliminaryOutputFormat == "EXCEL" || PreliminaryOutputFormat == "EXCEL2010")
                            {
                                if (c.Type == "TableOfContents"
                                 || c.Type == "TOC")
                                {
                                    drarovioCompIgnoreList.Add(c);
                                    continue;
                                }
                            }
                            compList.Add(c);
                        }
                    }
                }
                // RemoveAll drops from the style's Components list each component that In matches
                // in the ignore list; that list stays empty for formats other than Excel.
                _rdoStyle.Components.RemoveAll(item => item.In(drarovioCompIgnoreList));

                // A component with no matching data source keeps whatever ComponentData it already
                // had.
                foreach (DRAROVIOComponent c in compList)
                {
                    if (dataSources.ContainsKey(c.Id))
                    {
                        c.ComponentData = dataSources[c.Id];
                    }
                    if (!_rdoStyle.isTemplateReport)
                    {
                        if ( c.ComponentStyle.TOCText != "")
                        {
                            // An entry is added only when the text differs from the last entry's
                            // original text, so consecutive components with the same text share
                            // one entry. For example, texts Sales, Sales, Costs give the entries
                            // Sales and Costs, and the second component's TOCText is cleared.
                            if ((_tocProps.TOCEntries.Count == 0) ||
                                (_tocProps.TOCEntries[_tocProps.TOCEntries.Count - 1].TOCTextOriginal != c.ComponentStyle.TOCText) )
                            {
                                bool overrideTOCDealWithInCodeForPPT = false;
                                if ((_owningFormat == "PPT2010") || (FinalOutputFormat == "PPT") || (FinalOutputFormat == "PPT2010"))
                                {
                                    // Under legacy settings for PowerPoint outputs, a component
                                    // whose parent is neither a section nor an area gets no entry
                                    // and consumes no UId, and its TOCEntry is set to null.
                                    if (UseJALVOROLegacySettings && c._parent != null && !(c._parent is DRAROVIOSection|| c._parent is DRAROVIOArea))
                                    {
                                        overrideTOCDealWithInCodeForPPT = true;
                                    }
                                }

                                if (overrideTOCDealWithInCodeForPPT == false)
                                {
                                    // Each entry consumes one UId from the counter shared with
                                    // areas and other unique elements.
                                    UInt32 id = GetUId();
                                    TOCEntry tocEntry = _tocProps.AddNewEntry( c.ComponentStyle.TOCText, id, c);
 
                                    c.ComponentStyle.TOCEntry = tocEntry;
                                }
                                else{
                                    c.ComponentStyle.TOCEntry = null;
                                }
                            }
                            else
                            {
                                c.ComponentStyle.TOCText = "";
                            }
                        }
                        if (c.Type == "Grid")
                        {
                            DRAROVIOGridStyle gridStyle = (DRAROVIOGridStyle)c.ComponentStyle;
                            //If there is a specific check to show nodata and we have a text message and the component exists
                            if (gridStyle.NoData != null && gridStyle.NoData.ShwNoDt && gridStyle.NoData.NoDtTxt != "")
                            {
                                // The no-data message is raised when there is no data source, no
                                // row list or zero rows. The cast above requires every Grid
                                // component to carry a DRAROVIOGridStyle.
                                if (c.ComponentData == null || c.ComponentData.RowList == null || c.ComponentData.RowList.Count == 0)
                                {
                                    c.showNoDataMsg = true;
                                }
                            }
                        }
                    }


                }
				
				// Area indexing and flow chaining run only for non-template reports.
				if(!_rdoStyle.isTemplateReport){
					foreach (DRAROVIOSection sect in _rdoStyle.SecList)
					{
						if (sect.AreaList != null)
						{
							// The index is rebuilt per section from area UIds; Add throws if two
							// areas in one section share a UId.
							sect.AreaIdIndex = new Dictionary<string, DRAROVIOArea>();
							foreach (DRAROVIOArea a in sect.AreaList)
							{
								//Generate Is Guaranteed to be unique
								a.GUId = GetUId();
								sect.AreaIdIndex.Add(a.UId, a);
								// For example, section Id 2 and area UId 5 give S2A5, and a flow
								// area whose NxtId is 7 gets S2A5N7.
								a.AreaCode = "S" + sect.Id + "A" + a.UId;
								if (a.FlowArea)
                                {
									a.AreaCode = a.AreaCode + "N" + a.NxtId;
                                }
							}
							// A second pass runs after all codes exist, so a link can point to an
							// area later in the list; only flow areas whose NxtId is in the index
							// get a NextAreaCode.
							foreach (DRAROVIOArea a in sect.AreaList)
							{
								if (a.FlowArea && a.NxtId != null && a.NxtId != "" && sect.AreaIdIndex.ContainsKey(a.NxtId))
								{
									a.NextAreaCode = sect.AreaIdIndex[a.NxtId].AreaCode;
								}
							}


					// newList keeps the areas that no other area names as its next area: the heads
					// of flow chains and the standalone areas.
					List<DRAROVIOArea> newList = new List<DRAROVIOArea>(sect.AreaList);
					foreach (DRAROVIOArea area in sect.AreaList)
					{
						newList.RemoveAll(a => a.AreaCode == area.NextAreaCode);
					}
					foreach (DRAROVIOArea area in newList)
					{
						DRAROVIOArea loopArea = area;
						// Follows NxtId from each head, moving every linked area into the head's
						// FlowAreas and out of the section list. For example, a chain A1 to A2 to
						// A3 leaves A1 in AreaList with FlowAreas A2 and A3.
						while (loopArea.NxtId != null && loopArea.NxtId != "" && sect.AreaIdIndex.ContainsKey(loopArea.NxtId))
						{
							loopArea = sect.AreaIdIndex[loopArea.NxtId];
							if (area.FlowAreas == null)
							{
								area.FlowAreas = new List<DRAROVIOArea>();
							}
							area.FlowAreas.Add(loopArea);
							sect.AreaList.Remove(loopArea);
						}
					}

                if (!UseJALVOROLegacySettings)
                {
                    // Without legacy settings, areas are sorted by ZOrder; OrderBy is stable, so
                    // areas with equal ZOrder keep their previous order.
                    List<DRAROVIOArea> orderedAreas = sect.AreaList.OrderBy(area => area.ZOrder).ToList();
                    sect.AreaList.Clear();
                    sect.AreaList.AddRange(orderedAreas);
                }

						}

					}
				}
				
				
                if (!_rdoStyle.isTemplateReport)
                {
                    /*
                     * Adjust default sizes for 2010+
                     */
                    foreach (DRAROVIOSection sect in _rdoStyle.SecList)
                    {
                        // In preview, a section with body components (except for thumbnails) gets
                        // the A4 height of 29.7 cm and a width fitted to its first component.
                        if (_rdoStyle.IsPreview)
                        {
                            if ((sect.ComList != null) && (sect.ComList.Count > 0) && (FinalOutputFormat != "THUMBNAIL"))
                            {
                                sect.PHtTwips = MeasureConverter.CentimetersToTwips(29.7);
                                DRAROVIOComponent firstComponent = sect.ComList[0];
                                switch (firstComponent.Type)
                                {
                                    case "BarChart":
                                    case "ColumnChart":
                                    case "LineChart":
                                    case "PieChart":
                                    case "ScatterChart":
                                    case "StockChart":
                                        // Chart width is the default background width in points
                                        // plus the left and right indents; the cast requires each
                                        // listed chart type to carry a DRAROVIOChartStyle.
                                        sect.PWtTwips =
                                            MeasureConverter.PointsToTwips(((DRAROVIOChartStyle)firstComponent.ComponentStyle).Default.BGWdPts);
                                        sect.PWtTwips += sect.LIndTwips + sect.RIndTwips;
                                        break;
                                    case "Grid":
                                        // Grid width is already in twips, so only the indents are
                                        // added.
                                        sect.PWtTwips = ((DRAROVIOGridStyle)firstComponent.ComponentStyle).GrdWdTwips;
                                        sect.PWtTwips += sect.LIndTwips + sect.RIndTwips;
                                        break;
                                    default:
                                        sect.PWtTwips =
                                           MeasureConverter.CentimetersToTwips(21.0);
                                        break;
                                }
                            }
                        }
                        else
                        {
                            if (sect.PSz == "CUSTOM" || sect.PSz == "CUSTOMSIZE" || FinalOutputFormat == "THUMBNAIL")
                            {
                                //These are already in twips so we don't need to do anything
                            }
                            else
                            {
                                // A4 is set to 21.0 by 29.7 cm and LETTER to 8.5 by 11 in, both in
                                // portrait; any other size code keeps its current values.
                                if (sect.PSz == "A4")
                                {
                                    sect.PHtTwips = MeasureConverter.CentimetersToTwips(29.7);
                                    sect.PWtTwips = MeasureConverter.CentimetersToTwips(21.0);
                                }
                                else if (sect.PSz == "LETTER")
                                {
                                    sect.PHtTwips = MeasureConverter.InchesToTwips(11.0);
                                    sect.PWtTwips = MeasureConverter.InchesToTwips(8.5);
                                }

                                // Landscape swaps height and width, so A4 landscape ends up 21.0
                                // cm high and 29.7 cm wide; the swap also applies to unrecognised
                                // size codes.
                                if (sect.Orient == "LANDSCAPE")
                                {
                                    double safe = sect.PHtTwips;
                                    sect.PHtTwips = sect.PWtTwips;
                                    sect.PWtTwips = safe;
                                }
                            }
                        }
                    }

                }
                /*
                 * Create Tag List
                 */
                if (_rdoStyle.isTemplateReport)
                {
                    // For template reports the maps are recreated on each run, and TagValueMap
                    // gets one empty dictionary per section number before any values are added.
                    _rdoStyle.TagValueMap = new Dictionary<uint, Dictionary<string, string>>();
                    _rdoStyle.TagSourceList = new List<string>();
                    _rdoStyle.TagComponentMap = new Dictionary<uint, Dictionary<string, DRAROVIOComponent>>();
                    //Initialise Tags
                    foreach (DRAROVIOSection sect in _rdoStyle.SecList)
                    {
                        _rdoStyle.TagValueMap.Add(sect.SecNum, new Dictionary<string, string>());
                    }


                    foreach (DRAROVIOComponent c in compList)
                    {
                        if (c.Type != "TemplateData")
                        {
                            // For example, a component named "Sales: Total" gives $SALES__TOTAL$:
                            // the name is upper-cased, and spaces, dollar signs and colons become
                            // underscores.
                            string tagName = "$" + c.Name.ToUpper().Replace(' ', '_').Replace('$', '_').Replace(':', '_') + "$";
                            if (!_rdoStyle.TagComponentMap.ContainsKey(c.Section.SecNum))
                            {
                                _rdoStyle.TagComponentMap.Add(c.Section.SecNum, new Dictionary<string, DRAROVIOComponent>());
                            }
                            // When two components in a section produce the same tag, the first one
                            // in compList keeps it.
                            if (!_rdoStyle.TagComponentMap[c.Section.SecNum].ContainsKey(tagName))
                            {
                                _rdoStyle.TagComponentMap[c.Section.SecNum].Add(tagName, c);
                            }

                        }
                        else
                        {
                            Dictionary<string, DRAROVIOTemplateColumn> configColumnMap = new Dictionary<string, DRAROVIOTemplateColumn>();

                            //We'll construct a configColumn map so that we can clean stuff out of the data source that's not included in the configuration
                            foreach (DRAROVIOTemplateColumn column in c.TemplateColumnList)
                            {
                                // Keys are upper-cased column names; Add throws if two template
                                // columns have the same name ignoring case.
                                configColumnMap.Add(column.Name.ToUpper(), column);
                            }

                            DRAROVIODataSource tcDataSource = c.ComponentData;

                            if (tcDataSource.ColumnList.Count > 0)
                            {
                                for (int columnCounter = 0; columnCounter < tcDataSource.ColumnList.Count; columnCounter++)
                                {
                                    // Only data columns named in the configuration produce tags,
                                    // matched without regard to case through the upper-cased keys.
                                    if (configColumnMap.ContainsKey(tcDataSource.ColumnList[columnCounter].Name.ToUpper()))
                                    {
                                        DRAROVIOTemplateColumn tcTs = configColumnMap[tcDataSource.ColumnList[columnCounter].Name.ToUpper()];
                                        string tagBase = "$" + c.Tag.ToUpper() + "." + tcTs.Tag.ToUpper() + ".";

                                        // The tag base is registered once per matched column,
                                        // before its rows, so a column with zero rows still
                                        // appears in TagSourceList.
                                        _rdoStyle.TagSourceList.Add(tagBase);

                                        for (int rowCounter = 0; rowCounter < tcDataSource.RowList.Count; rowCounter++)
                                        {
                                            DRAROVIODataRow dataRow = tcDataSource.RowList[rowCounter];

                                            string tempString = dataRow.RealValue(columnCounter, tcDataSource.ColumnList[columnCounter].DataType).FormattedValue(tcTs.Format);

                                            // Row numbers in tags start at 1. For example,
                                            // component tag ORD, column tag QTY and the first row
                                            // give $ORD.QTY.1$, which holds that row's value
                                            // formatted with the column's format.
                                            string indexTagName = tagBase + ((rowCounter + 1).ToString()) + "$";
                                            // This guard covers a section number that the
                                            // initialisation loop above did not add.
                                            if (!_rdoStyle.TagValueMap.ContainsKey(c.Section.SecNum))
                                            {
                                                _rdoStyle.TagValueMap.Add(c.Section.SecNum, new Dictionary<string, string>());
                                            }
                                            if (!_rdoStyle.TagValueMap[c.Section.SecNum].ContainsKey(indexTagName))
                                            {
                                                _rdoStyle.TagValueMap[c.Section.SecNum].Add(indexTagName, tempString);
                                            }
                                            else
                                            {
                                                // A repeated tag in a section stops the work: this
                                                // break leaves the row loop, the checks below leave
                                                // the column and component loops, and the message is
                                                // returned for the setter to flag.
                                                preprocessRetVal = "Duplicate Template Data Found for Component '" + c.Name + "', Tag '" + c.Tag + "', Column '" + tcTs.Tag + "'.  Please Correct Report Definiion.";
                                                break;
                                            }
                                        }
                                        if (preprocessRetVal != null)
                                        {
                                            break;
                                        }
                                    }
                                }
                            }
                            else //We need to addd in blank tag sources so that we can send back blanks
                            {
                                // With no data columns, each configured column still registers its
                                // tag base, but no row values are added.
                                foreach (string key in configColumnMap.Keys)
                                {
                                    DRAROVIOTemplateColumn tcTs = configColumnMap[key];
                                    string tagBase = "$" + c.Tag.ToUpper() + "." + tcTs.Tag.ToUpper() + ".";

                                    _rdoStyle.TagSourceList.Add(tagBase);
                                }
                            }
                            if (preprocessRetVal != null)
                            {
                                break;
                            }
                        }
                    }
                }

                /*
                 * Change agreed design from the functional spec to keep things easier.  Since the thumbnail page is pretty specialised, we're building in
                 * assumptions that run counter to an XSD property.  Change is taking place prior to reading the style file so that these values are
                 * in place should the XSD value change in future
                 */
                if (_rdoStyle.FinalOutputFormat == "THUMBNAIL")
                {
                    // Thumbnail output uses only the first section. A full-page background area in
                    // the configured colour is added after chaining, so it is not in AreaIdIndex
                    // and is not given a GUId here.
                    DRAROVIOSection sect = _rdoStyle.SecList[0];
                    // The area code is "A" plus a fresh UId, kept in ThumbnailAreaCode.
                    ThumbnailAreaCode = "A" + GetUId();
                    DRAROVIOArea bgArea = new
                        DRAROVIOArea(null)
                        {
                            PositionXTwips = 0,
                            PositionYTwips = 0,
                            WdTwips = sect.PWtTwips,
                            HtTwips = sect.PHtTwips,
                            ZOrder = 0,
                            LIndTwips = 0,
                            RIndTwips = 0,
                            TIndTwips = 0,
                            BIndTwips = 0,
                            AreaCode = ThumbnailAreaCode,
                            BGBor = null,
                            BG = new DRAROVIOColour(ConfigurationHelper.GetGlobalValue("ThumbnailGreenScreenRGB", "A945A9")),
                            NextAreaCode = null
                        };
                    sect.AreaList.Add(bgArea);
                    // The first body component moves into the background area, and the section's
                    // list is replaced by an empty one, so any further body components are dropped
                    // from the section.
                    if ((sect.ComList != null) && (sect.ComList.Count > 0))
                    {
                        bgArea.ComList.Add(sect.ComList[0]);
                        sect.ComList = new List<DRAROVIOComponent>();
                    }
                }

                // Picks the first Raw JPG component whose slide number is "A*". Every Raw
                // component must carry a DRAROVIORawStyle for these casts. ReplaceWholeDoc is set only
                // when the final format is PDF.
                DRAROVIOComponent comp2007 = (from c in compList
                                         where c.Type == "Raw"
                                         && ConfigurationHelper.GetFileFormat(((DRAROVIORawStyle)c.ComponentStyle).Default.FileName) == CommonConstants.RawFileFormat.JPG
                                         && ((DRAROVIORawStyle)c.ComponentStyle).Default.SlideNumber == "A*"
                                         select c).FirstOrDefault();
                if (comp2007 != null && FinalOutputFormat == "PDF")
                {
                    ReplaceWholeDoc = ((DRAROVIORawStyle)comp2007.ComponentStyle).Default.FileName;
                }

            }
            return (preprocessRetVal);
        }

        /// <summary>
        /// True only when OwningFormat is exactly PPT2010; formats such as PPT or PDFPPT return
        /// false.
        /// </summary>
        public bool isPPT()
        {
            return (_owningFormat == "PPT2010");
        }

        /// <summary>
        /// Passes each entry of the given properties to AddNewEntry in order, after the entries
        /// already collected here.
        /// </summary>
        public void AddTOCProperties(TOCProperties tocProps)
        {
            foreach (TOCEntry te in tocProps.TOCEntries)
            {
                _tocProps.AddNewEntry(te);
            }
        }

        /// <summary>
        /// Logger keyed to the ReportDetails type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
    
}
