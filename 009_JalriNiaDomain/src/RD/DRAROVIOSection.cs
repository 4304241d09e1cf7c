/*
 * Reads one Section element of a report definition and keeps the per-section state that later
 * output needs. StartTag creates header, footer, area and component children and returns them,
 * while three private flags track whether a ComList, ShareAxis or SectRptEnts element is open.
 * EndTag clears those flags and hands control back to the parent when the Section closes. ValueTag
 * stores page geometry converted from centimetres to twips and skips all values while ShareAxis or
 * SectRptEnts is open. A Template name and the presence of SectRptEnts are written onto the owning
 * report.
 */
using System;
using System.Collections.Generic;
using JalriNia.Utility;
using System.Xml.Serialization;
using JalriNia.Settings;
using JalriNia.Domain.Layout;


namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOSection : RDObject
    {

        private const string TOP_TAG = "Section";
        /// <summary>
        /// Raw SinglePageSection element value, which takes effect only through the
        /// SinglePageSection property.
        /// </summary>
        private bool _singlePageSection;
        /// <summary>
        /// Starts at 0. GetNextFootnoteSeq increments before returning, so the first number handed
        /// out is 1.
        /// </summary>
        private int _footnoteSeqNo;
        /// <summary>
        /// These three flags are set by StartTag and cleared by EndTag for the tag of the same
        /// name.
        /// </summary>
        private bool _isComList;
        private bool _isShareAxis;
        private bool _isSectRptEnts;


        #region Properties

        public string Id { get; set; }
        public uint SecNum { get; set; }
        public string Name { get; set; }

        [XmlIgnore]
        public string InternalBookMarkName
        {
            // For Name "Intro" and SecNum 3 this is "_", then ToXmlName applied to "Intro", then
            // "_3".
            get { return "_" + this.Name.ToXmlName() + "_" + this.SecNum.ToString().Trim(); }
        }
        
        /// <summary>
        /// The four indents and the page sizes hold twips, converted by ValueTag from centimetre
        /// values in the input.
        /// </summary>
        public double LIndTwips { get; set; }
        public double RIndTwips { get; set; }
        public double TIndTwips { get; set; }
        public double BIndTwips { get; set; }
        public string Orient { get; set; }
        public int NoOfCol { get; set; }
        public double ColGapTwips { get; set; }
        public string PSz { get; set; }
        public double PHtTwips { get; set; }
        public double PWtTwips { get; set; }
        /// <summary>
        /// Set from an integer by a cast, so any number is stored even if no named member matches
        /// it.
        /// </summary>
        public CommonConstants.MasterSectionType MasterSlide { get; set; }
        public string Template { get; set; }
        public DRAROVIOHeaderFooter Header { get; set; }
        public DRAROVIOHeaderFooter Footer { get; set; }

        public List<DRAROVIOArea> AreaList { get; set; }
        public Dictionary<string, DRAROVIOArea> AreaIdIndex { get; set; }

        public List<DRAROVIOComponent> ComList { get; set; }

        /// <summary>
        /// Holder for component ids used to assign word section objects to the ooxml
        /// </summary>
        public HeadFootPartIds headFootPartIds { get; set; }
        public HeadFootPartIds headFootPartIdsShadow { get; set; }
        /// <summary>
        /// The constructor does not create SectionBreaks or SectionBreaksShadow, so both are null
        /// until assigned.
        /// </summary>
        public List<SectionBreakTracker> SectionBreaks { get; set; }
        public List<SectionBreakTracker> SectionBreaksShadow { get; set; }
        public bool hasFirstSectionComponents { get; set; } // flag to identify if a section has any regular or repeating components on the first page
        public bool hasHeaderFooterComponents { get; set; }
        /// <summary>
        /// firstPageNum starts at -999 and numSlidesInSection at 0; neither is changed in this
        /// class.
        /// </summary>
        public int firstPageNum { get; set; }
        public int numSlidesInSection { get; set; }
        /// <summary>
        /// True only when this section's own flag is set, its parent is a DRAROVIOReport with
        /// SinglePageSection set, and that report's AlertBehaviour is exactly "SINGLE" or "FULL".
        /// Every other combination gives false.
        /// </summary>
        public bool SinglePageSection
        {
            get
            {
                bool singlePage = false;

                if (this._singlePageSection && _parent != null && _parent is DRAROVIOReport)
                {
                    DRAROVIOReport report = _parent as DRAROVIOReport;
                    singlePage = report.SinglePageSection && (report.AlertBehaviour == "SINGLE" || report.AlertBehaviour == "FULL");
                }
                return singlePage;
            }
        }

        public List<DRAROVIOFootnote> secFootnoteCache { get; set; }
        public bool hasFootnoteArea { get; set; }

        /// <summary>
        /// The XmlElement attribute keeps the serialized element name RemoveOn, and the value
        /// defaults to None.
        /// </summary>
        [XmlElement("RemoveOn")]
        public RemoveOnEnum RemoveOn { get; set; }

        public SourceTypeEnum SourceType { get; set; }

        public string SourceFile { get; set; }

        public int SourceSlideUid { get; set; }


        #endregion

        public DRAROVIOSection(RDObject parent, uint secNum)
            : base(parent, TOP_TAG)
        {
            this.SecNum = secNum;
            this.RemoveOn = RemoveOnEnum.None;
            this.NoOfCol = 1;
            // The column gap defaults to 1.27 cm, converted to twips, and a ColGap element
            // replaces it.
            this.ColGapTwips = MeasureConverter.CentimetersToTwips(1.27);
            this.MasterSlide = CommonConstants.MasterSectionType.Continuous;
            this.AreaList = new List<DRAROVIOArea>();
            this.ComList = new List<DRAROVIOComponent>();
            this.headFootPartIds = new HeadFootPartIds();
            this.headFootPartIdsShadow = new HeadFootPartIds();
            this.secFootnoteCache = new List<DRAROVIOFootnote>();
            hasFootnoteArea = false;
            hasFirstSectionComponents = false;
            hasHeaderFooterComponents = false;
            this.firstPageNum = -999;
            this.numSlidesInSection = 0;
            this.SourceType = SourceTypeEnum.DRAROVIO;
            this.SourceSlideUid = 1; // For backward compatibility
        }

        #region RDObject Methods

        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject newObj = this;

            switch (tag)
            {
                // ComList itself creates nothing; it only enables the Item case below until its
                // end tag.
                case "ComList":
                        _isComList = true;
                    break;
                case "Header":
                    if (!isEmptyTag)
                    {
                        // An empty Header or Footer element leaves the property as it was, and
                        // this section stays the handler.
                        Header = new DRAROVIOHeaderFooter(this, "Header");
                        newObj = this.Header;
                    }
                    break;
                case "Footer":
                    if (!isEmptyTag)
                    {
                        Footer = new DRAROVIOHeaderFooter(this, "Footer");
                        newObj = this.Footer;

                    }
                    break;
                case "Item":
                    // Items outside a ComList are ignored and keep this section as the handler.
                    // Each component receives this section for both constructor arguments.
                    if (_isComList)
                    {
                        DRAROVIOComponent drarovioCom = new DRAROVIOComponent(this, this);
                        ComList.Add(drarovioCom);
                        newObj = drarovioCom;
                    }
                    break;
                case "Area":
                    // Unlike Header and Footer, an Area is created even for an empty tag.
                    DRAROVIOArea drarovioArea = new DRAROVIOArea(this);
                    AreaList.Add(drarovioArea);
                    newObj = drarovioArea;
                    break;
                case "ShareAxis":
                    // Only a non-empty ShareAxis sets the flag that mutes ValueTag.
                    if (!isEmptyTag)
                        _isShareAxis = true;
                    break;
                case "SectRptEnts":
                    if (!isEmptyTag)
                    {
                        _isSectRptEnts = true;
                        // The owning report is marked as containing a section loop. A section
                        // whose parent is not a DRAROVIOReport only sets its own flag.
                        if (this._parent != null && _parent is DRAROVIOReport)
                            ((DRAROVIOReport)_parent).HasSectionLoop = true;
                    }
                    break;
            }
            _currentTag = tag;
            return newObj;
        }

        public override void ValueTag(string value)
        {
            // While ShareAxis or SectRptEnts is open, all text is dropped, so values inside them,
            // even under tags named Id or Name, never reach the switch below.
            if (!String.IsNullOrEmpty(value) && !_isShareAxis && !_isSectRptEnts)
            {
                switch (_currentTag)
                {
                    case "Id":
                        Id = value;
                        break;
                    case "Name":
                        Name = value;
                        break;
                    case "LInd":
                        // For example, LInd "2.5" becomes CentimetersToTwips(2.5). double.Parse
                        // uses the current culture and throws on text it cannot read.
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
                    case "Orient":
                        // Orient and PSz are stored upper-cased, so "landscape" becomes
                        // "LANDSCAPE".
                        Orient = value.ToUpper();
                        break;
                    case "NoOfCol":
                        NoOfCol = int.Parse(value); // if the value is empty the NoOfCol will be 1 than 0(default value)
                        break;
                    case "ColGap":
                        ColGapTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                    case "PSz":
                        PSz = value.ToUpper();
                        break;
                    case "PHt":
                        PHtTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                    case "PWt":
                        PWtTwips = MeasureConverter.CentimetersToTwips(double.Parse(value));
                        break;
                    case "MasterSlide":
                        // Convert.ToInt32 on "2" gives 2, and text that is not an integer throws
                        // FormatException.
                        MasterSlide = (CommonConstants.MasterSectionType)Convert.ToInt32(value);
                        break;
                    case "Template":
                        this.Template = value;
                        // The top object must be a DRAROVIOReport, or the cast throws.
                        if (!Template.Equals(""))
                        {
                            ((DRAROVIOReport)this._topObject).TemplateReportName = this.Template;
                            ((DRAROVIOReport)this._topObject).isTemplateReport = true;
                        }
                            
                        break;
                    case "SinglePageSection":
                        this._singlePageSection = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "RemoveOn":
                        // Enum.Parse is case-sensitive here. "Odd", the alias "ODD", "DoNotRemove"
                        // or a number such as "2" are accepted, while "odd" throws
                        // ArgumentException.
                        this.RemoveOn = (RemoveOnEnum)Enum.Parse(typeof(RemoveOnEnum), value);
                        break;
                    case "SourceType":
                        // PPTREPORTLET parses to the same value as File. Elements are applied in
                        // order, so a PHt or PWt after SourceType replaces the A4 size, and one
                        // before it is overwritten.
                        this.SourceType = (SourceTypeEnum)Enum.Parse(typeof(SourceTypeEnum), value);

                        if (this.SourceType == SourceTypeEnum.File)
                        {
                            //Only A4 page size is supported for these files
                            this.PHtTwips = MeasureConverter.CentimetersToTwips(29.7);
                            this.PWtTwips = MeasureConverter.CentimetersToTwips(21.0);
                        }
                        break;
                    case "SourceFile":
                        this.SourceFile = value;
                        break;
                    case "SourceSlideUid":
                        // int.Parse throws on non-numeric text. Without this element, the
                        // constructor's value of 1 remains.
                        this.SourceSlideUid = int.Parse(value);
                        break;
                }
            }
        }

        public override RDObject EndTag(string tag)
        {
            // Closing the Section element returns control to the parent, or keeps this object when
            // there is none. Any other closing tag only clears its flag and keeps this section.
            if (tag.Equals(_topTag))
            {
                if (_parent != null)
                    return _parent;
                return this;
            }
            switch (tag)
            {
                case "ComList":
                    _isComList = false;
                    break;
                case "ShareAxis":
                    _isShareAxis = false;
                    break;
                case "SectRptEnts":
                    _isSectRptEnts = false;
                    break;
            }
            return this;
        }

        #endregion

        public int GetNextFootnoteSeq()
        {
            // Successive calls give 1, 2, 3, and so on. The counter is per section and is never
            // reset here.
            return this._footnoteSeqNo += 1;
        }

        #region Inner Classes
        /// <summary>
        /// All six ids start null. Each section holds two instances, headFootPartIds and
        /// headFootPartIdsShadow.
        /// </summary>
        public class HeadFootPartIds
        {
            public string defHeaderPartId { get; set; }
            public string defFooterPartId { get; set; }
            public string firstHeaderPartId { get; set; }
            public string firstFooterPartId { get; set; }
            public string evenHeaderPartId { get; set; }
            public string evenFooterPartId { get; set; }

            public HeadFootPartIds()
            {
                defHeaderPartId = null;
                defFooterPartId = null;
                firstHeaderPartId = null;
                firstFooterPartId = null;
                evenHeaderPartId = null;
                evenFooterPartId = null;
            }
        }

        /// <summary>
        /// 0 = None,  1 = Odd, 2 = Even
        /// </summary>
        public enum RemoveOnEnum
        {
            /// <summary>
            /// XmlEnum sets the text written for each value when serializing.
            /// </summary>
            [XmlEnum("None")]
            None = 0,
            [XmlEnum("Odd")]
            Odd = 1,
            [XmlEnum("Even")]
            Even = 2,
            /// <summary>
            /// These aliases share values with None, Odd and Even, so Enum.Parse accepts these
            /// names too.
            /// </summary>
            NOTHING = None, DoNotRemove = None, ODD = Odd, EVEN = Even
        }

        public enum SourceTypeEnum
        {
            /// <summary>
            /// DRAROVIO is 0 and is the constructor's default; File is 1.
            /// </summary>
            DRAROVIO,
            File,
            // A section taken from a slide of a PowerPoint file (SourceFile, SourceSlideUid).
            PPTREPORTLET = File
        }
        #endregion
    }
}
