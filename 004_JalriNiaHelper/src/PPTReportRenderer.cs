/*
 * Builds a PowerPoint report by first rendering each section, its headers, footers and areas into
 * Word documents, then laying the resulting entries out as slides in an Open XML presentation.
 * CreateReportDocument calls ProcessSection once for each selected section. ProcessSection fills
 * one shared list of per-slide logs and keeps the running slide count through a ref parameter.
 * CreatePPTDocument then numbers the slides and prepares grid files. It then adds one slide per
 * log entry list, sending each entry through ProcessRenderLogEntry and ProcessComponent. Temporary
 * files gathered along the way are deleted afterwards, and ConvertDocumentToFinalFormat turns the
 * saved file into the requested output format.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.ComponentModel;

using log4net;
using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using JalriNia.Settings;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Utility;
using JalriNia.PDFConverter;
using JalriNia.DAO;
using P=DocumentFormat.OpenXml.Presentation;

using Microsoft.Office.Interop.Word;


namespace JalriNia.Helper
{
    /// <summary>
    /// This class contains methods that are used to handle PPT specific processing.
    /// </summary>
    public class PPTReportRenderer : AbstractReportRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);


        public PPTReportRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {
        }


        #region AbstractReportRenderer Members

        /// <summary>
        /// Creates the report document using the params provided in reportParams dictionary, and saves the report to the reportFilePath.
        /// The method also logs component level log to DB, or error, whichever is appropriate.
        /// </summary>
        /// <param name="reportFilePath">File path to save the report to.</param>
        /// <param name="sectionNo"> Section to be created. -1 for the whole report</param>
        /// <param name="replaceVars">Whether system variables should be replaced</param>
        /// <param name="dao">Allows for logging component information to DB</param>
        /// <param name="msApps"></param>
        /// <returns>Returns null, if the report document was generated.
        ///          Else, throws non-fatal MidalinException if the report has no sections, or
        ///          a fatal MidalinException if the report document could not be generated for some non-recoverable reason.</returns>
        public override RenderLogHelper.RenderLog CreateReportDocument(
            string reportFilePath,
            int sectionNo,
            bool replaceVars,
            GeneralDAO dao,
            OfficeApps msApps)
        {
            // An empty or null section list is reported as non-fatal, so the caller can treat a
            // report whose sections were all dropped by rules differently from a hard failure.
            if (_reportDetails.RDOStyle.SecList == null || _reportDetails.RDOStyle.SecList.Count == 0) {
                log.Error("Report contains no sections.  They may have been removed by section rules. " + _reportDetails);
                throw new MidalinNonFatalException("Report contains no sections.  They may have been removed by section rules. " + _reportDetails);
            }

            if (_reportDetails.RDOStyle.SecList == null) {
                log.Error("No report sections found for report:" + _reportDetails);
                throw new MidalinFatalException("No report sections found for report:" + _reportDetails);
            }

            int secCounter = 0;
            List<RenderLogHelper.SlideRenderLog> slidesLog = new List<RenderLogHelper.SlideRenderLog>();
            String currStatus;

            string slideMasterFile = "";
            // The component total is copied into each child Word report in
            // CreateDocumentForSection, so those renderers see the count for the whole PowerPoint
            // report.
            _reportDetails.TotalPPTComp = _reportDetails.RDOStyle.Components.Count;

            // An empty template name means no slide master. In that case the report file is
            // created from scratch later, instead of starting from a copy of the master.
            if (_reportDetails.RDOStyle.SlideMasterTemplate != "") {
                Boolean isTemp;
                // The download, the preparation of the master and the copy run while the global
                // mutex is held. The prepared file sits beside the downloaded template and may be
                // used by other reports.
                lock (ThreadLockHelper.Instance.GetGlobalMutex()) {
                    try {
                        slideMasterFile = UtilityHelper.DownloadTemplateFile(_reportDetails, _reportDetails.RDOStyle.SlideMasterTemplate, null, out isTemp);

                        // The FileInfo only supplies the directory, name and extension needed to
                        // build the path of the prepared master.
                        FileInfo smFileInfo = new FileInfo(slideMasterFile);

                        // The prepared master sits beside the downloaded file, with its name
                        // prefixed by "." and ".ppt" turned into ".pptx". For example,
                        // "c:\t\master.ppt" becomes "c:\t\.master.pptx".
                        string outputSlideMasterFile = IOHelper.PathCombine(smFileInfo.DirectoryName, "." + smFileInfo.Name + (smFileInfo.Extension.ToLower() == ".ppt" ? "x" : ""));
                        // A freshly downloaded temporary template must not reuse a prepared file
                        // left from an earlier template with the same name. Deleting it forces the
                        // preparation below to run again.
                        if (isTemp)
                        {
                            UtilityHelper.DeleteFile(outputSlideMasterFile);
                        }

                        // The prepared master acts as a cache: it is built only when no file
                        // exists yet at the derived path.
                        if (!File.Exists(outputSlideMasterFile))
                        {
                            // The prepared master is produced through the Office applications from
                            // the downloaded template and written to the derived path.
                            OfficeHelper.InitializeSlideMaster(msApps, slideMasterFile, outputSlideMasterFile);
                        }

                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                        {
                            // The report file starts as a copy of the prepared master and
                            // overwrites any existing file. Later it is opened and has its slide
                            // list replaced rather than being created empty.
                            File.Copy(outputSlideMasterFile, reportFilePath, true);
                        }
                    }
                    catch (Exception e)
                    {
                        // Any failure while downloading, preparing or copying is handled the same
                        // way and is logged as the master not being found.
                        log.Warn("Slide Master '" + _reportDetails.RDOStyle.SlideMasterTemplate + "' not found.");
                        dao.LogComponentErrToDB(_reportDetails, "Slide Master '" + _reportDetails.RDOStyle.SlideMasterTemplate + "' not found.");
                        _reportDetails.HasWarnings = true;
                        // Clearing the template name makes every later check treat the report as
                        // having no master. The empty presentation is then created instead of
                        // opening reportFilePath, and imports are pasted without master handling.
                        _reportDetails.RDOStyle.SlideMasterTemplate = "";
                    }
                }
            }

            // currSlideNo is passed by reference to each ProcessSection call. Between calls it
            // equals the number of slide logs collected so far.
            int currSlideNo = 0;
            // The temporary file paths from every section are collected here and deleted once the
            // presentation has been written.
            List<string> tempWindowsFileList = new List<string>();

            // *****************************************************************************************************
            // Loop thru each section in the report and create a SectionRenderLog entry, or for
            // each page, add a new SectionRenderLog entry to the List, returned from the drawing method.
            // The SectionRenderLog also has a pointer to the DRAROVIOSection that generated it.
            // *****************************************************************************************************
            foreach (DRAROVIOSection drarovioSection in _reportDetails.RDOStyle.SecList)
            {
                // secCounter counts every section, including ones that are filtered out, so
                // sectionNo is 1-based against the full list. The value -1 selects all sections.
                secCounter++;
                if(sectionNo == -1 || sectionNo == secCounter) {

                    // This stays true when the section has no odd/even rule, so such sections are
                    // always processed.
                    Boolean RuleProcessed = true;
                    // lastPageInPrevSection defaults to 1 when no slide has been logged yet or the
                    // last slide log is empty.
                    int lastPageInPrevSection = 1;
                    if (drarovioSection.RemoveOn != DRAROVIOSection.RemoveOnEnum.NOTHING)
                    {
                        log.Info("Processing Section " + secCounter + "'s rule: Hide on Odd | Even");
                        // The page number used is one past the page of the last entry on the most
                        // recent slide log. That page number is relative to the section which
                        // produced the slide, not to the whole report.
                        if (slidesLog.Any() && slidesLog.Last().renderLog.GetLogCount() >= 1)
                        {
                            lastPageInPrevSection = slidesLog.Last().renderLog.GetLastEntry().PageNo + 1;
                        }
                        // The section is kept only for an even start page with rule ODD, or an odd
                        // start page with rule EVEN. For example, with no earlier slides the start
                        // page is 1, so only a section with rule EVEN is processed; any other rule
                        // value skips it.
                        RuleProcessed = (lastPageInPrevSection.IsEven() && drarovioSection.RemoveOn == DRAROVIOSection.RemoveOnEnum.ODD) || // Section starts on an even page, rule is to hide on Odd
                                        (lastPageInPrevSection.IsOdd() && drarovioSection.RemoveOn == DRAROVIOSection.RemoveOnEnum.EVEN);   // Section starts on an odd page, rule is to hide on Even
                        log.Info("Processed Section " + secCounter + "'s rule: Hide on " + (drarovioSection.RemoveOn == DRAROVIOSection.RemoveOnEnum.ODD ? "Odd" : "Even") + ", with last page before section as " + lastPageInPrevSection);
                    }
                    if (!RuleProcessed)
                    {
                        log.Info("Ignored Section " + secCounter + " based on rule: Hide on Odd | Even");
                    }
                    else
                    {
                        // The progress message shows the section's position in the full list, for
                        // example "Preparing Section 2 of 5", even when some sections are skipped.
                        currStatus = "Preparing Section " + secCounter + " of " + _reportDetails.RDOStyle.SecList.Count;
                        if (dao != null)
                        {
                            dao.LogComponentLogToDB(_reportDetails, currStatus);
                        }

                        if (log.IsInfoEnabled)
                        {
                            log.Info(currStatus);
                        }

                        // ProcessSection appends this section's slide logs to slidesLog and moves
                        // currSlideNo to the new total.
                        ProcessSection(ref currSlideNo, slidesLog, tempWindowsFileList, drarovioSection, secCounter, msApps, dao);
                    }
                }
            }        //foreach draroVioSection

            // *****************************************************************************************************
            // This block of code takes the list of SectionRenderLogs returned by the previous loop and creates the
            // actual PPT doc elements and saves each one to the PPT file
            // *****************************************************************************************************

            PresentationDocument pptDoc = (_reportDetails.RDOStyle.SlideMasterTemplate != "") ? 
                OpenXMLHelper.PresentationDocumentOpen(reportFilePath, true) :
                PresentationHelper.CreateEmptyPPTDocument(reportFilePath, _reportDetails.RDOStyle.SecList[0], _reportDetails);

            // When a master was copied in, its slide id list is replaced by an empty one. The
            // presentation then lists only the slides CreatePPTDocument adds, and subset fonts are
            // saved.
            if (_reportDetails.RDOStyle.SlideMasterTemplate != "")
            {
                pptDoc.PresentationPart.Presentation.SlideIdList = new SlideIdList();
                pptDoc.PresentationPart.Presentation.SaveSubsetFonts = new BooleanValue(true);
            }

            // CreatePPTDocument disposes pptDoc at the end of its using block. The package is
            // therefore closed before the temporary files are deleted and before PowerPoint
            // imports are pasted into the same file.
            CreatePPTDocument(pptDoc, ref currSlideNo, reportFilePath, slidesLog, dao, msApps);
            // Several logs can report the same temporary path, and the set makes sure each one is
            // deleted only once.
            HashSet<string> docFilePaths = new HashSet<string>(tempWindowsFileList);
            foreach (String s in docFilePaths)
            {
                UtilityHelper.DeleteFile(s);
            }

            // Put in any imported files
            if (_reportDetails.PPTHasPPTImports && ConfigurationHelper.GetGlobalValue("UseAltPPTImports", "0") == "0")
            {
                // Imports are pasted only when the report has PowerPoint imports and
                // UseAltPPTImports is "0", or is missing and so defaults to "0". The import
                // entries are gathered from every slide log in order.
                List<RenderLogHelper.RenderLogEntry> pptImports = new List<RenderLogHelper.RenderLogEntry>();
                slidesLog.ForEach(delegate(RenderLogHelper.SlideRenderLog slideRenderLog)
                {
                    pptImports.AddRange(slideRenderLog.renderLog.GetPPTImportList());
                });
                if (pptImports.Count > 0)
                {
                    // The last argument tells the paste step whether the report was built on a
                    // slide master.
                    OfficeHelper.PastePPTImports(msApps, reportFilePath, pptImports, (_reportDetails.RDOStyle.SlideMasterTemplate==""?false:true));
                }
            }

            // The method returns null on every successful path; failures surface only as
            // exceptions.
            return null;
        }

        #endregion


        #region PPT Rendering methods

        /// <summary>
        /// Processes the passed section, and fills the SectionRenderLog.
        /// </summary>
        /// <param name="currSlideNo">Number of slides created so far</param>
        /// <param name="slidesLog">Return list of SectionRenderLogs, one for each section. Each sectionRenderLog contains a page break RenderLogEntry at the end.</param>
        /// <param name="tempFileList">List of temporary files to clean up</param>
        /// <param name="drarovioSection">DRAROVIOSection for which a SectionRenderLog is to be created</param>
        public void ProcessSection (ref int currSlideNo, List<RenderLogHelper.SlideRenderLog> slidesLog, List<string> tempFileList, DRAROVIOSection drarovioSection, int secNo,
                    OfficeApps msApps, GeneralDAO dao)
        {
            // A pending restart request is checked before any rendering work for the section
            // starts.
            RestartHelper.CheckForRestart();

            //If the section has a Header, open or create the Header portion of the page
            RenderLogHelper.RenderLog header = null;
            // Up to three headers and three footers are built. The default variant is built
            // whenever the header or footer exists, the first-page variant only when the section
            // has first-page components, and the even variant only when the report has odd/even
            // components.
            RenderLogHelper.RenderLog headerFirst = null;
            RenderLogHelper.RenderLog headerEven = null;


            RenderLogHelper.RenderLog footer = null;
            RenderLogHelper.RenderLog footerFirst = null;
            RenderLogHelper.RenderLog footerEven = null;

            List<RenderLogHelper.RenderLog> listAreaLogs = new List<RenderLogHelper.RenderLog>();

            // ProcessHeaderFooter returns null when no components apply, so any of these logs may
            // stay null and must be null-checked wherever it is used.
            if (drarovioSection.Header != null) {
                header = ProcessHeaderFooter (true, drarovioSection.Header.ComList, HeaderFooterValues.Default,
                                              drarovioSection, secNo, _reportDetails.RDOStyle.HasOddEvenComponents, msApps, dao);
                if (drarovioSection.hasFirstSectionComponents) {
                    headerFirst = ProcessHeaderFooter (
                                        true, drarovioSection.Header.ComList, HeaderFooterValues.First, drarovioSection,
                                        secNo, _reportDetails.RDOStyle.HasOddEvenComponents, msApps, dao);
                }
                if (_reportDetails.RDOStyle.HasOddEvenComponents) {
                    headerEven = ProcessHeaderFooter (
                                          true, drarovioSection.Header.ComList, HeaderFooterValues.Even, drarovioSection,
                                          secNo, _reportDetails.RDOStyle.HasOddEvenComponents, msApps, dao);
                }
            }

            if (drarovioSection.Footer != null) {
                footer = ProcessHeaderFooter (false, drarovioSection.Footer.ComList, HeaderFooterValues.Default,
                                           drarovioSection, secNo, _reportDetails.RDOStyle.HasOddEvenComponents, msApps, dao);
                if (drarovioSection.hasFirstSectionComponents) {
                    footerFirst = ProcessHeaderFooter (
                                        false, drarovioSection.Footer.ComList, HeaderFooterValues.First, drarovioSection,
                                        secNo, _reportDetails.RDOStyle.HasOddEvenComponents, msApps, dao);
                }
                if (_reportDetails.RDOStyle.HasOddEvenComponents) {
                    footerEven = ProcessHeaderFooter (
                                          false, drarovioSection.Footer.ComList, HeaderFooterValues.Even, drarovioSection,
                                          secNo, _reportDetails.RDOStyle.HasOddEvenComponents, msApps, dao);
                }
            }

            // Each area is rendered on its own into a Word document sized to the area, and the
            // resulting entries are kept apart from the section's main flow.
            if (drarovioSection.AreaList != null)
            {
                foreach (DRAROVIOArea drarovioArea in drarovioSection.AreaList) {
                    // The area log starts with an entry for the area itself and one for each flow
                    // area, followed by the rendered component entries.
                    RenderLogHelper.RenderLog areaLog = new RenderLogHelper.RenderLog();
                    areaLog.LogArea(drarovioArea);
                    List<ReportSpace> bgSpaceList = new List<ReportSpace>();
                    // The first space is always the main area and flow areas follow in order.
                    // Later code maps page N of the area document to FlowAreas[N-2] using this
                    // order.
                    bgSpaceList.Add(new ReportSpace(drarovioArea));
                    if (drarovioArea.FlowAreas != null) {
                        foreach (DRAROVIOArea flowArea in drarovioArea.FlowAreas) {
                            areaLog.LogArea(flowArea);
                            bgSpaceList.Add(new ReportSpace(flowArea));
                        }
                    }
                    DRAROVIOSection dummySection = new DRAROVIOSection(null, 1);
                    dummySection.PHtTwips = bgSpaceList[0].HeightTwips;
                    dummySection.PWtTwips = bgSpaceList[0].WidthTwips;
                    dummySection.Orient = "TBD";
                    dummySection.LIndTwips = 0;
                    dummySection.RIndTwips = 0;
                    dummySection.TIndTwips = 0;
                    dummySection.BIndTwips = 0;
                    dummySection.NoOfCol = 1;
                    dummySection.ColGapTwips = 0;
                    dummySection.SectionBreaks = new List<SectionBreakTracker>();

                    // Make sure Document is taller than the area it has to cover.  This is so that
                    // there are no empty pages at the end of the document because it is ignoring the area height
                    bgSpaceList.Last().HeightTwips = drarovioSection.PHtTwips;

                    // The part code is derived from the area UId, which keeps each area's Word
                    // document distinct from the header, footer and section parts.
                    string partCode = UtilityHelper.GetDocumentPartCode(CommonConstants.RegionType.AREA, drarovioArea.UId);

                    // CreateDocumentForNonPagingPart also marks every returned entry as AREA and
                    // attaches the area or flow area it belongs to, which later drives the
                    // position offsets.
                    RenderLogHelper.RenderLog logDataArea = CreateDocumentForNonPagingPart(CommonConstants.RegionType.AREA, 
                              secNo, bgSpaceList, dummySection, drarovioArea, drarovioArea.ComList, null, msApps, partCode, dao);
                    areaLog.MergeLog(logDataArea);
                    listAreaLogs.Add(areaLog);
                }
            }

            RenderLogHelper.RenderLog drarovioSectionLogData;
            // Normal sections are rendered through a full Word report. A PowerPoint reportlet
            // section instead gets a single entry that names its source file and slide, and is
            // rendered later from that file.
            if (drarovioSection.SourceType != DRAROVIOSection.SourceTypeEnum.PPTREPORTLET)
            {
                drarovioSectionLogData = CreateDocumentForSection(secNo, msApps, drarovioSection, false, dao);
            } 
            else
            {
                drarovioSectionLogData = new RenderLogHelper.RenderLog();
                drarovioSectionLogData.LogPPTReportlet(drarovioSection.SourceFile, drarovioSection.SourceSlideUid);
            }

            // *****************************************************************************************************
            // At this point, we have a RPLogData object that aggregates all the RenderLogEntries for the section.
            // All page breaks, or section breaks, have now been processed, and we now create a separate SlidesLog
            // entry for each page in the section.
            // We also add the Header/Footer entries to each page, so the Header/Footer elements appear on each page
            // *****************************************************************************************************
            if (_reportDetails.RDOStyle.AlertBehaviour == "FULL"
                || (_reportDetails.RDOStyle.AlertBehaviour == "SINGLE" && !_reportDetails.HasCautions))
            {
                // Cautions are raised only when AlertBehaviour is FULL, or SINGLE with no caution
                // raised yet. Under SINGLE, the first caution sets HasCautions, and the repeated
                // checks inside the loop then stop any further messages.
                if (_reportDetails.RDOStyle.SinglePageSection || _reportDetails.RDOStyle.GridDoesNotFit)
                {
                    // One flag covers the whole section, so at most one single-page caution is
                    // written for it.
                    bool SinglePageSectionCautionLogged = false;
                    for (int i = 0; i < drarovioSectionLogData.GetLogCount(); i++)
                    {
                        RenderLogHelper.RenderLogEntry logEntry = drarovioSectionLogData.GetEntry(i);

                        // Any entry on a page after the first shows that the section has
                        // overflowed a single slide.
                        if (!SinglePageSectionCautionLogged && _reportDetails.RDOStyle.SinglePageSection && logEntry.PageNo > 1)
                        {
                            if (_reportDetails.RDOStyle.AlertBehaviour == "FULL"
                                || (_reportDetails.RDOStyle.AlertBehaviour == "SINGLE" && !_reportDetails.HasCautions))
                            {
                                _reportDetails.HasCautions = true;
                                String str = "Single Page Section '" + drarovioSection.Name + "' goes over more than one page";
                                log.Info("CAUTION:" + str);
                                dao.LogComponentErrToDB(_reportDetails, str);
                                SinglePageSectionCautionLogged = true;
                            }
                        }

                        // A Grid component entry with PartNo 2 raises a caution about the grid not
                        // fitting. This branch also sets the single-page flag, so a single-page
                        // caution is not logged afterwards for this section.
                        if (_reportDetails.RDOStyle.GridDoesNotFit && logEntry.Type == RenderLogHelper.RenderType.COMP
                                && logEntry.PartNo == 2 && logEntry.Component != null && logEntry.Component.Type == "Grid")
                        {
                            if (_reportDetails.RDOStyle.AlertBehaviour == "FULL"
                                || (_reportDetails.RDOStyle.AlertBehaviour == "SINGLE" && !_reportDetails.HasCautions))
                            {
                                _reportDetails.HasCautions = true;
                                String str = "Component " + logEntry.Component.Name + " in section " + drarovioSection.Name + " does not fit";
                                log.Info("CAUTION:" + str);
                                dao.LogComponentErrToDB(_reportDetails, str);
                                SinglePageSectionCautionLogged = true;
                            }
                        }
                    }
                }
            }

            // Temporary files from the section, its areas and each header and footer variant are
            // all handed to the caller, which deletes them after the presentation is written.
            if (drarovioSectionLogData != null) {
                tempFileList.AddRange(drarovioSectionLogData.GetTempFileList());
            }
            foreach (RenderLogHelper.RenderLog areaLog in listAreaLogs) {
                tempFileList.AddRange(areaLog.GetTempFileList());
            }
            // Concatenate the following to the tempFileList
            if (header != null) {
                tempFileList.AddRange(header.GetTempFileList());
            }

            if (headerEven != null) {
                tempFileList.AddRange(headerEven.GetTempFileList());
            }

            if (headerFirst != null) {
                tempFileList.AddRange(headerFirst.GetTempFileList());
            }

            if (footer != null) {
                tempFileList.AddRange(footer.GetTempFileList());
            }

            if (footerEven != null) {
                tempFileList.AddRange(footerEven.GetTempFileList());
            }

            if (footerFirst != null) {
                tempFileList.AddRange(footerFirst.GetTempFileList());
            }

            // ***********Logging section is complete.  Now we build the PowerPoint data for this section using the above logging***************
            currSlideNo++;
            // On entry currSlideNo equals slidesLog.Count. After the increment it is the 1-based
            // number of this section's first slide, which is remembered for the loops below.
            int currSlideNoStart = currSlideNo;
            // The section's first slide log is always created, even when the section produced no
            // entries, so every processed section yields at least one slide.
            slidesLog.Add(new RenderLogHelper.SlideRenderLog());
            slidesLog[currSlideNo - 1].renderLog = new RenderLogHelper.RenderLog();
            slidesLog[currSlideNo - 1].drarovioSection = drarovioSection;
            // Build slidesLog from drarovioSectionLogData
            for(int i = 0; i < drarovioSectionLogData.GetLogCount(); i++) {
                RenderLogHelper.RenderLogEntry logEntry = drarovioSectionLogData.GetEntry(i);
                // An entry with page -1 is placed on the section's first slide but keeps its page
                // number. CreatePPTDocument later shows a warning for it instead of rendering it.
                int currentPageNo = logEntry.PageNo == -1 ? 1 : logEntry.PageNo;

                // Empty slide logs are added until the entry's page exists. For example, if the
                // section starts at slide 4, an entry on page 3 needs 6 slide logs and is stored
                // at index 3 + 4 - 2 = 5, which is slide 6.
                while (slidesLog.Count < currentPageNo + currSlideNo - 1)
                {
                    slidesLog.Add(new RenderLogHelper.SlideRenderLog());
                    slidesLog.Last().renderLog = new RenderLogHelper.RenderLog();
                    slidesLog.Last().drarovioSection = drarovioSection;
                }

                slidesLog[currentPageNo + currSlideNo - 2].renderLog.AddLogEntry(logEntry);
            }

            // This restores the invariant that currSlideNo equals slidesLog.Count, which here is
            // the number of this section's last slide. It is returned to the caller through ref.
            currSlideNo = slidesLog.Count;

            // Now go through slidesLog, for New Slides
            //    1. In the slides log, put all the Header and Footer entries in the right positions.

            if (drarovioSection.Header != null || drarovioSection.Footer != null)
            {
                for (int i = currSlideNoStart; i <= currSlideNo; i++)
                {
                    // *********Handle Header**********
                    if (drarovioSection.Header != null)
                    {
                        // i is the slide number across the whole report. The first-page variant is
                        // therefore used only on slide 1 of the report, and the even variant on
                        // even report-wide slide numbers. Because a missing variant is null,
                        // MergeRenderLog then adds nothing for that slide.
                        RenderLogHelper.RenderLog hlog;

                        // Choose the right header - for first page and even pages
                        if (i == 1 && drarovioSection.hasFirstSectionComponents)
                        {
                            hlog = headerFirst;
                        }
                        else if (_reportDetails.RDOStyle.HasOddEvenComponents && (i % 2 == 0))
                        {
                            hlog = headerEven;
                        }
                        else
                        {
                            hlog = header;
                        }

                        // Header entries are copied rather than shared, so the position offsets
                        // applied further down change each slide's copy independently.
                        MergeRenderLog(hlog, slidesLog, i); // appends header RenderLog to the given slidesLog
                    }

                    // ***********Handle Footer**********
                    if (drarovioSection.Footer != null)
                    {
                        RenderLogHelper.RenderLog flog;

                        // Choose the right footer - for first page and even pages
                        if (i == 1 && drarovioSection.hasFirstSectionComponents)
                        {
                            flog = footerFirst;
                        }
                        else if (_reportDetails.RDOStyle.HasOddEvenComponents && (i % 2 == 0))
                        {
                            flog = footerEven;
                        }
                        else
                        {
                            flog = footer;
                        }

                        MergeRenderLog(flog, slidesLog, i); // appends Footer RenderLog to the given sectionsLog

                        // The footer height is the lowest bottom edge among the chosen footer's
                        // own entries, which still hold footer-relative positions. It is stored
                        // per slide for the footer y offset below.
                        long height = GetHeightFromLog(flog);
                        slidesLog[i - 1].footerHeightTwips = height;
                    }
                }
            }

            // Area entries are copied only onto the section's first slide, even when the section
            // spans several slides.
            foreach (RenderLogHelper.RenderLog arealog in listAreaLogs) {
                MergeRenderLog(arealog, slidesLog, currSlideNoStart); // append all arealogs only to slide 1
            }

            // 2. Adjust all slidesLog coordinates for the Page Borders
            // All coordinates in the slidesLog for page content are relative to the top left corner of the page border
            // We need them to be relative to the top left corner of the complete PPT page.
            // We also track the tokens as drarovioComponents, so that the page no for each component can be estimated from
            // the ennumerated PageNo. The RenderLogEntryInPageNo simply tells us on which physical page this appeared.
            // Components can flow onto another page and component.pageNo tracks this.
            var listOfComponents = new List<DRAROVIOComponent>();
            // fileMap groups this section's slide entries by the file they reference, so entries
            // that share a file can each be given their own copy below.
            var fileMap = new Dictionary<string, List<RenderLogHelper.RenderLogEntry>>();

            for (int i = currSlideNoStart; i <= currSlideNo; i++)
            {
                for (int j = 0; j < slidesLog[i - 1].renderLog.GetLogCount(); j++)
                {
                    RenderLogHelper.RenderLogEntry rle = slidesLog[i - 1].renderLog.GetEntry(j);

                    // Header, footer and area entries are converted from region-relative to
                    // slide-relative twips. A coordinate of -1 marks an unknown value and is left
                    // as it is so later checks can still detect it.
                    switch (rle.RegType)
                    {
                        case CommonConstants.RegionType.HEADER:
                            if (rle.Position.xTwips != -1) rle.Position.xTwips += (long)drarovioSection.Header.LIndTwips;
                            if (rle.Position.yTwips != -1) rle.Position.yTwips += (long)drarovioSection.Header.TIndTwips;
                            break;
                        case CommonConstants.RegionType.FOOTER:
                            if (rle.Position.xTwips != -1) rle.Position.xTwips += (long)drarovioSection.Footer.LIndTwips;
                            // The footer is anchored to the bottom of the page. For example, with
                            // page height 10800, bottom indent 360 and footer height 720 the
                            // offset is 9720, so an entry at y 100 moves to 9820.
                            if (rle.Position.yTwips != -1) rle.Position.yTwips += (long)(drarovioSection.PHtTwips
                                                                                          - drarovioSection.Footer.BIndTwips
                                                                                          - slidesLog[i - 1].footerHeightTwips);
                            break;
                        case CommonConstants.RegionType.AREA:
                            DRAROVIOArea area = rle.Area;
                            // Area entries are moved by the area's position plus its left and top
                            // indents, taken from the area or flow area assigned in
                            // CreateDocumentForNonPagingPart.
                            if (rle.Position.xTwips != -1) rle.Position.xTwips += (long)(area.PositionXTwips + area.LIndTwips);
                            if (rle.Position.yTwips != -1) rle.Position.yTwips += (long)(area.PositionYTwips + area.TIndTwips);
                            break;
                        // Section entries come from the full-page Word render and are already
                        // relative to the slide.
                        case CommonConstants.RegionType.SECTION:
                            // Do not adjust
                            break;
                        case CommonConstants.RegionType.UNKNOWN:
                            // Do not adjust
                            break;
                    }

                    // Make sure the names and locations make sense
                    if (rle.FileName != null)
                    {
                        // Header and footer copies on different slides reference the same file,
                        // which is why a file can collect several entries here.
                        List<RenderLogHelper.RenderLogEntry> list;
                        if (!fileMap.ContainsKey(rle.FileName))
                        {
                            list = new List<RenderLogHelper.RenderLogEntry>();
                            fileMap.Add(rle.FileName, list);
                        }
                        else
                        {
                            list = fileMap[rle.FileName];
                        }
                        list.Add(rle);
                    }

                    // Each component's SlideNumber is set to the first slide within this section
                    // where it appears. Later entries for the same component leave it unchanged.
                    if (rle.Component != null && !listOfComponents.Contains(rle.Component)) {
                        listOfComponents.Add(rle.Component);
                        rle.Component.SlideNumber = i;
                    }
                }
            }

            // Every entry after the first that shares a file gets a private copy named with its
            // index, for example "c:\t\h.emf" becomes "c:\t\1.h.emf" and "c:\t\2.h.emf". Steps
            // that consume or delete an entry's file, such as the Grid branch of ProcessComponent,
            // then do not remove it from the other slides.
            foreach (String file in fileMap.Keys)
            {
                List<RenderLogHelper.RenderLogEntry> entries = fileMap[file];
                if (entries.Count > 1)
                {
                    for (int i = 1; i < entries.Count; i++)
                    {
                        FileInfo fi = new FileInfo(entries[i].FileName);
                        String newFile = IOHelper.PathCombine(fi.DirectoryName, i + "." + fi.Name);

                        // File.Copy without overwrite throws if the target exists, so any copy
                        // left over from earlier is deleted first.
                        UtilityHelper.DeleteFile(newFile);
                        File.Copy(file, newFile);
                        entries[i].FileName = newFile;
                    }
                }
            }
            
            // 5. Create messages for any component that did not fit.
            // Now that all positions are fixed,
            // Check that all the slidesLog entries   
            // have proper coordinates, and do not overlap with any others.
            // Create Problem doc for things that don't fit on the page.
            if (_reportDetails.RDOStyle.NotFitArea)
            {
                if (_reportDetails.RDOStyle.AlertBehaviour == "FULL"
                    || (_reportDetails.RDOStyle.AlertBehaviour == "SINGLE" && !_reportDetails.HasCautions))
                {
                    // seenComponents limits the area-overflow caution to one message per
                    // component, even when the component has entries on several slides.
                    List<DRAROVIOComponent> seenComponents = new List<DRAROVIOComponent>();

                    for (int i = currSlideNoStart; i <= currSlideNo; i++)
                    {
                        for (int j = 0; j < slidesLog[i - 1].renderLog.GetLogCount(); j++)
                        {
                            if (_reportDetails.RDOStyle.AlertBehaviour == "FULL"
                                || (_reportDetails.RDOStyle.AlertBehaviour == "SINGLE" && !_reportDetails.HasCautions))
                            {
                                RenderLogHelper.RenderLogEntry rle = slidesLog[i - 1].renderLog.GetEntry(j);

                                if (rle.RegType == CommonConstants.RegionType.AREA && rle.Component != null 
                                    && (!seenComponents.Contains(rle.Component)))
                                {
                                    // Positions were already shifted to slide coordinates above,
                                    // so they are compared with the area's slide position. For
                                    // example, an area at y 1000 with height 4000 and bottom
                                    // indent 200 ends at 4800, and an entry at y 4500 with height
                                    // 500 ends at 5000 and raises a caution.
                                    if (rle.Position.yTwips + rle.Position.hTwips > rle.Area.PositionYTwips + rle.Area.HtTwips - rle.Area.BIndTwips)
                                    {
                                        _reportDetails.HasCautions = true;
                                        String str = "Component " + rle.Component.Name + " in section " + drarovioSection.Name + " does not fit in the Area";
                                        log.Info("CAUTION:" + str);
                                        dao.LogComponentErrToDB(_reportDetails, str);
                                        seenComponents.Add(rle.Component);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }//end ProcessSection

        /// <summary>
        /// Creates the PPT document, by adding all the elements as per the sectionRenderLogs.
        /// </summary>
        /// <param name="pptDoc">The PPT document </param>
        /// <param name="currSlideNo">Current PPT page no</param>
        /// <param name="reportFilePath">location of the PP file to save the report to.</param>
        /// <param name="slidesLog">A List of SectionRenderLogs, one for each section, contains a page break RenderLogEntry at the end.</param>
        /// <param name="dao">dao to log in DB for status..</param>
        /// <param name="msApps"></param>
        public void CreatePPTDocument (PresentationDocument pptDoc, ref int currSlideNo, string reportFilePath,
            List<RenderLogHelper.SlideRenderLog> slidesLog, GeneralDAO dao, OfficeApps msApps)
        {
            // A pending restart request is checked before any slides are numbered or generated.
            RestartHelper.CheckForRestart();

            // slideNo is the displayed slide number and currSecSlideNo is the slide's position
            // within its section. One pair per slide log is appended to SlideNoMap in slide order.
            int slideNo = 0;
            int currSecSlideNo = 0;
            DRAROVIOSection currSection = null;
            foreach (RenderLogHelper.SlideRenderLog slideRenderLog in slidesLog)
            {
                currSlideNo++;
                // A new section starts whenever a slide's section differs from the previous
                // slide's section.
                if (slideRenderLog.drarovioSection != currSection)
                {
                    currSection = slideRenderLog.drarovioSection;
                    currSecSlideNo = 1;
                    // A firstPageNum other than -999 restarts the displayed numbering. For
                    // example, a two-slide section followed by a three-slide section with
                    // firstPageNum 1 gives pairs (1,1), (2,2), (1,1), (2,2), (3,3).
                    if (slideRenderLog.drarovioSection.firstPageNum != -999)
                    {
                        slideNo = slideRenderLog.drarovioSection.firstPageNum;
                    }
                    else
                    {
                        slideNo++;
                    }
                }
                else
                {
                    slideNo++;
                    currSecSlideNo++;
                }
                _reportDetails.SlideNoMap.Add(new KeyValuePair<int, int>(slideNo, currSecSlideNo));
            }

            foreach (DRAROVIOSection drarovioSection in _reportDetails.RDOStyle.SecList)
            {
                // Slides are counted per section by Id. The count feeds the section slide-count
                // variable replaced in grids and on each slide.
                drarovioSection.numSlidesInSection = slidesLog.Count(l => l.drarovioSection.Id == drarovioSection.Id);
            }

            // *****************************************************************************************
            // Pre-process the slidelogEntries, for grid components,
            // to get their heights and replace the system variables for the word doc
            // *****************************************************************************************

            string currStatus = "Preparing Grids";
            if (dao != null)
            {
                dao.LogComponentLogToDB(_reportDetails, currStatus);
            }

            if (log.IsInfoEnabled)
            {
                log.Info(currStatus);
            }

            // currSlideNo is reused here as a 1-based index into slidesLog. It selects the
            // matching SlideNoMap entry, because both lists are in slide order.
            currSlideNo = 0;
            int totalSlidesInReport = slidesLog.Count;
            List<RenderLogHelper.RenderLogEntry> componentGrids = new List<RenderLogHelper.RenderLogEntry>();
            List<TOCEntry> tocEntries = _reportDetails.TOCProperties.TOCEntries;

            foreach (RenderLogHelper.SlideRenderLog slideRenderLog in slidesLog)
            {
                currSlideNo++;

                for (int i = 0; i < slideRenderLog.renderLog.GetLogCount(); i++)
                {
                    RenderLogHelper.RenderLogEntry rle = slideRenderLog.renderLog.GetEntry(i);

                    // A height of -1 is replaced by the distance from the entry's top to the
                    // bottom of the page, so a grid with no measured height extends to the page
                    // edge.
                    if (rle.Position.hTwips == -1)
                    {
                        rle.Position.hTwips = slideRenderLog.drarovioSection.PHtTwips - rle.Position.yTwips;
                    }

                    if (rle.Type == RenderLogHelper.RenderType.COMP
                        && rle.Position.xTwips != -1
                        && rle.Position.yTwips != -1
                        && rle.Position.hTwips != -1
                        && rle.Position.wTwips != -1)
                    {
                        DRAROVIOComponent component = rle.Component;
                        if (component.Type == "Grid")
                        {
                            // Skip and Take pick this slide's SlideNoMap pair: the Key is the
                            // displayed slide number and the Value is the slide's position within
                            // its section.
                            KeyValuePair<int, int> currSlideinSection = _reportDetails.SlideNoMap.Skip(currSlideNo - 1).Take(1).FirstOrDefault();

                            // A grid's content lives in its own Word file, so its system variables
                            // are replaced in that file before it is converted. Text on the slide
                            // itself is handled later by
                            // PresentationHelper.ReplaceSystemVariables.
                            WordprocessingHelper.ReplaceSystemVariablesInDoc(rle.FileName,
                                currSlideinSection.Key, totalSlidesInReport, currSlideinSection.Value,
                                slideRenderLog.drarovioSection.numSlidesInSection, tocEntries, _reportDetails.SlideNoMap,
                                dao );
                            componentGrids.Add(rle);
                        }
                    }
                }
            }

            // With UseAltPPTGrids "0", or missing, all collected grids are converted together
            // here. With "1" each grid is converted to pictures in ProcessComponent, and any other
            // value skips both paths.
            if (ConfigurationHelper.GetGlobalValue("UseAltPPTGrids", "0") == "0") {
                OfficeHelper.SavePPTGridToEMF3(msApps, componentGrids);
            }

            // For the older PPT output the grid documents are saved in "doc" format and each entry
            // switches to the returned path. The Grid branch of ProcessComponent then deletes both
            // the .doc file and its .docx sibling.
            if (_reportDetails.FinalOutputFormat == "PPT")
            {
                foreach (RenderLogHelper.RenderLogEntry rle in componentGrids)
                {
                    RestartHelper.CheckForRestart();

                    rle.FileName = OfficeHelper.SaveWordAsDifferentVersion(msApps, rle.FileName, "doc", msApps._saveWordFormat, false);
                }
            }

            // *****************************************************************************************
            // Generate the PPT Document
            // *****************************************************************************************
            currStatus = "Generating PowerPoint document";
            if (dao != null)
            {
                dao.LogComponentLogToDB(_reportDetails, currStatus);
            }

            if (log.IsInfoEnabled)
            {
                log.Info(currStatus);
            }

            // The using block disposes the presentation passed in by the caller once every slide
            // has been added. The code inside still refers to it as pptDoc.
            using (PresentationDocument pptOutDoc = pptDoc)
            {
                // In the normal branch currSlideNo is incremented after the slide is added, so
                // first and last are tested against 0 and Count - 1. In the reportlet branch it is
                // incremented first and tested against 1 and Count.
                currSlideNo = 0;

                foreach (RenderLogHelper.SlideRenderLog slideRenderLog in slidesLog)
                {
                    RestartHelper.CheckForRestart();

                    currStatus = "Creating Slide " + (currSlideNo + 1) + " of " + slidesLog.Count;

                    if (log.IsInfoEnabled)
                    {
                        log.Info(currStatus);
                    }

                    if (!slideRenderLog.IsPPTReportletLog())
                    {
                        string slideId = null;
                        // The new slide takes its layout from the master when one is used and gets
                        // the next slide id from the report details. The chosen master slide id
                        // comes back through slideId.
                        SlidePart partSlide = PresentationHelper.AddSlideToPresentation(pptDoc.PresentationPart, _reportDetails.RDOStyle,
                                                    slideRenderLog.drarovioSection, _reportDetails.RDOStyle.SlideMasterTemplate != "", ref slideId,
                                                    _reportDetails.GetPPTSlideId(), currSlideNo == 0, currSlideNo == slidesLog.Count - 1);

                        Slide slide = partSlide.Slide;
                        ShapeTree shapeTree = slide.CommonSlideData.ShapeTree;

                        // A slideId ending in "~" is reported as missing master slides, and a
                        // leading "T" selects the "title" wording. The slide is still built, with
                        // a warning shape added.
                        if (slideId != null && slideId.EndsWith("~"))
                        {
                            currStatus = (slideId.Substring(0, 1) == "T" ? "title" : "normal") + " master slides";
                            currStatus = "No " + currStatus + " found in slide master file";
                            log.Error(currStatus);
                            PresentationHelper.CreateSingleWarning(currStatus, null, shapeTree, slideRenderLog.drarovioSection, _reportDetails);
                        }
                        
                        if (_reportDetails.UseJALVOROLegacySettings)
                        {
                            slideRenderLog.renderLog.MoveAreas();
                        }

                        currSlideNo++;

                        // The offsets are kept per slide. The first entry of each side-by-side
                        // container fixes the base x, and each member is placed at the base plus
                        // its own left edge. For example, a base of 1440 and left edges 0 and 4320
                        // give 1440 and 5760.
                        Dictionary<int, double> XOffsetForSideBySide = new Dictionary<int, double>();

                        for (int j = 0; j < slideRenderLog.renderLog.GetLogCount(); j++)
                        {
                            RenderLogHelper.RenderLogEntry rle = slideRenderLog.renderLog.GetEntry(j);
                            rle.SlideNo = currSlideNo;
                            
                            if (_reportDetails.UseJALVOROLegacySettings
                                && rle.Component != null && rle.Component.ComponentStyle.SideBySideContainer != null)
                            {
                                SideBySide sbs = rle.Component.ComponentStyle.SideBySideContainer;

                                double xOffset;
                                if (!XOffsetForSideBySide.ContainsKey(sbs.Id))
                                {
                                    xOffset = rle.Position.xTwips;
                                    XOffsetForSideBySide.Add(sbs.Id, xOffset);
                                }
                                else
                                {
                                    xOffset = XOffsetForSideBySide[sbs.Id];
                                }

                                rle.Position.xTwips = (long)(xOffset + rle.Component.ComponentStyle.SideBySideContainer.CompLeftEdgeTwips);
                            } else
                            {
                                // All other entries have their indent and left offset added to x
                                // here, once, just before they are drawn.
                                rle.Position.xTwips += rle.Position.indentTwips + rle.Position.leftOffsetTwips;
                            }

                            // An entry with page -1 is drawn as a warning next to the previous
                            // entry's position, or with no position for the first entry.
                            if (rle.PageNo == -1)
                            {
                                String str = "Invalid coordinates for token " + rle.Token + " for " + _reportDetails;
                                log.Error(str);
                                PresentationHelper.CreateSingleWarning(str, (j == 0 ? null : slideRenderLog.renderLog.GetEntry(j - 1).Position), shapeTree, slideRenderLog.drarovioSection, _reportDetails);
                            }
                            else
                            {
                                // Process entry as per Token Type tag
                                ProcessRenderLogEntry(rle, (j == 0 ? null : slideRenderLog.renderLog.GetEntry(j - 1)), shapeTree, 
                                    slideRenderLog.drarovioSection, _reportDetails.RDOStyle, partSlide, msApps, currSlideNo, 
                                    totalSlidesInReport);
                            }
                        }

                        // System variables in the slide's shapes are replaced only after every
                        // entry has been drawn, using the report-wide slide count and the
                        // section's slide count.
                        PresentationHelper.ReplaceSystemVariables(
                            shapeTree, currSlideNo, slidesLog.Count, slideRenderLog.drarovioSection.numSlidesInSection, tocEntries, _reportDetails.SlideNoMap);
                    }
                    else
                    {
                        currSlideNo++;
                        // A reportlet slide log holds a single entry whose FileName is the source
                        // file and whose PartNo is handed to the reportlet renderer.
                        RenderLogHelper.RenderLogEntry rle = slideRenderLog.renderLog.GetEntry(0);
                        rle.SlideNo = currSlideNo;
                        
                        try
                        {
                            String outputFile = PPTReportletRenderer.RenderPPTReportlet(rle.FileName, rle.PartNo, currSlideNo == 1, currSlideNo == slidesLog.Count, 
                                                    slideRenderLog.drarovioSection, _reportDetails, pptDoc.PresentationPart, _resourceCache, msApps);
                            if (_reportDetails.FinalOutputFormat == "SECTTHUMBNAIL")
                            {
                                // For a section thumbnail, the rendered reportlet output is copied
                                // next to the report with a ".png" extension. For example,
                                // "c:\out\r.pptx" yields "c:\out\r.png", and that path becomes
                                // OutFilePath.
                                int lastIndex = reportFilePath.LastIndexOf(".");
                                _reportDetails.OutFilePath = reportFilePath.Substring(0, lastIndex) + ".png";

                                FileInfo inFileInfo = new FileInfo(outputFile);
                                FileInfo outFileInfo = new FileInfo(_reportDetails.OutFilePath);

                                if (outFileInfo.Exists)
                                {
                                    UtilityHelper.DeleteFile(_reportDetails.OutFilePath);
                                }

                                UtilityHelper.CopyFile(inFileInfo.DirectoryName, outFileInfo.DirectoryName, inFileInfo.Name, outFileInfo.Name);
                            }
                        }
                        catch (Exception e)
                        {
                            // Non-fatal reportlet errors are logged as warnings without the stack
                            // trace, and any other error is logged with it.
                            if (e is MidalinNonFatalException)
                            {
                                log.Warn("Error processing PPT Reportlet " + rle.FileName + " in report " + _reportDetails + " : " + e.Message);
                            }
                            else
                            {
                                log.Error("Error processing PPT Reportlet " + rle.FileName + " in report " + _reportDetails + " : " + e.Message, e);
                            }

                            // CheckForOfficeError receives every caught exception before the
                            // fallback slide is built.
                            RestartHelper.CheckForOfficeError(e);

                            _reportDetails.HasWarnings = true;

                            // A plain slide carrying the error message replaces the failed
                            // reportlet, so the slide count and numbering still match slidesLog.
                            string slideId = null;
                            SlidePart partSlide = PresentationHelper.AddSlideToPresentation(pptDoc.PresentationPart, _reportDetails.RDOStyle,
                                                        slideRenderLog.drarovioSection, _reportDetails.RDOStyle.SlideMasterTemplate != "", ref slideId,
                                                        _reportDetails.GetPPTSlideId(), currSlideNo == 1, currSlideNo == slidesLog.Count);
                            Slide slide = partSlide.Slide;
                            ShapeTree shapeTree = slide.CommonSlideData.ShapeTree;

                            PresentationHelper.CreateSingleWarning(e.Message, null, shapeTree, slideRenderLog.drarovioSection, _reportDetails);
                        }
                    }
                }
            }//end using pptOutDoc
        }//end CreateDocument



        /// <summary>
        /// Returns the location of the bottom edge of the given list of log entries.
        /// </summary>
        /// <param name="renderLog">List of Renderlog entries</param>
        /// <returns>long location of the bottom edge of the given list of log entries.</returns>
        private long GetHeightFromLog(RenderLogHelper.RenderLog renderLog)
        {
            // This returns the largest y + h among entries whose y and h are both known. It
            // returns 0 for a null or empty log. For example, entries at (0, 300) and (200, 400)
            // give 600.
            long height = 0;
            if (renderLog != null)
            {
                for (int i = 0; i < renderLog.GetLogCount(); i++)
                {
                    RenderLogHelper.RenderLogEntry rle = renderLog.GetEntry(i);
                    if (rle.Position.yTwips != -1 && rle.Position.hTwips != -1 && rle.Position.yTwips + rle.Position.hTwips > height)
                    {
                        height = (long)(rle.Position.yTwips + rle.Position.hTwips);
                    }
                }
            }
            return height;
        }


        /// <summary>
        /// Adds a copy of all entries of inRenderLog to the given slidesLog on the given slideNo.
        /// </summary>
        /// <param name="inRenderLog">RenderLog from Header or Footer</param>
        /// <param name="slidesLog">List of SlidesLog</param>
        /// <param name="slideNo">Which slide in the list to use.</param>
        private void MergeRenderLog(RenderLogHelper.RenderLog inRenderLog, List<RenderLogHelper.SlideRenderLog> slidesLog, int slideNo)
        {
            // A null log adds nothing. slideNo is 1-based, and each entry is added as a new copy
            // made with the copy constructor, so later position changes affect only that slide.
            if (inRenderLog != null) {
                for (int i = 0; i < inRenderLog.GetLogCount(); i++)
                {
                    RenderLogHelper.RenderLogEntry rle = inRenderLog.GetEntry(i);
                    slidesLog[slideNo - 1].renderLog.AddLogEntry(new RenderLogHelper.RenderLogEntry(rle));
                }
            }
        }


        /// <summary>
        /// Creates the RenderLog Entries for the Header or Footer.
        /// </summary>
        /// <param name="isHeader">Indicates header or footer.</param>
        /// <param name="vCompList">List of components</param>
        /// <param name="headFootType">Header or Footer type to restrict components to.</param>
        /// <param name="drarovioSection">Which DRAROVIO section are we currently creating</param>
        /// <param name="secNo">Which section number are we creating.</param>
        /// <param name="reportHasOddEvenComps">Tells us if odd/even/first components were specified.</param>
        /// <param name="msApps"></param>
        /// <param name="dao"></param>
        /// <returns>Render log representing Header/Footer position</returns>
        private RenderLogHelper.RenderLog ProcessHeaderFooter (bool isHeader, List<DRAROVIOComponent> vCompList, HeaderFooterValues headFootType, DRAROVIOSection drarovioSection,
                           int secNo, bool reportHasOddEvenComps, OfficeApps msApps, GeneralDAO dao)
        {
            // A pending restart request is checked before the header or footer components are
            // chosen.
            RestartHelper.CheckForRestart();

            RenderLogHelper.RenderLog hfLog = null;
            // The components are filtered by variant (default, first or even), taking into account
            // whether the report has odd/even components and whether the section has first-page
            // components.
            List<DRAROVIOComponent> hfCompList = UtilityHelper.ChooseComponentsForHeaderFooter(vCompList, headFootType, reportHasOddEvenComps, drarovioSection.hasFirstSectionComponents);

            // if there are no components for the first header which is a "default" type, then we do not do anything.
            if (hfCompList.Count == 0 && headFootType != HeaderFooterValues.Default)
            {
                return hfLog;
            }

            // When no components are chosen the result is null for every variant, because the
            // early return and the final return both give the unset log.
            if (hfCompList.Count > 0) {
                // The one-letter variant code (D, E or F) goes into the part code and is passed on
                // to the Word renderer, so each variant gets its own document.
                String hfType = "D";
                switch (headFootType) {
                    case HeaderFooterValues.Default:
                        hfType = "D";
                        break;
                    case HeaderFooterValues.Even:
                        hfType = "E";
                        break;
                    case HeaderFooterValues.First:
                        hfType = "F";
                        break;
                }

                DRAROVIOHeaderFooter headFoot;
                CommonConstants.RegionType regType;
                if (isHeader) {
                    headFoot = drarovioSection.Header;
                    regType = CommonConstants.RegionType.HEADER;
                } else {
                    headFoot = drarovioSection.Footer;
                    regType = CommonConstants.RegionType.FOOTER;
                }

                // A header or footer fills one space, built from the section and the header or
                // footer definition. It never flows onto further pages.
                ReportSpace reportSpace = new ReportSpace(drarovioSection, headFoot);
                List<ReportSpace> reportSpaceList = new List<ReportSpace>();
                reportSpaceList.Add(reportSpace);

                string partCode = UtilityHelper.GetDocumentPartCode(regType, hfType);
                hfLog = CreateDocumentForNonPagingPart(regType, secNo, reportSpaceList, drarovioSection, null, hfCompList, hfType, msApps, partCode, dao);
            }
            return hfLog;
        }


        /// <summary>
        /// Create the WordDocument containing the rendering for this section as a Section
        /// </summary>
        /// <param name="secNo">Section we are working on</param>
        /// <param name="drarovioSection">DRAROVIOSection that is currently being created</param>
        /// <param name="isAreas">Tells if this is a call to generate areas or the section</param>
        /// <param name="msApps"></param>
        /// <param name="dao"></param>
        /// <returns>Renderlog representing the section's rendering</returns>
        private RenderLogHelper.RenderLog CreateDocumentForSection(int secNo, OfficeApps msApps, DRAROVIOSection drarovioSection, Boolean isAreas, GeneralDAO dao)
        {
            RestartHelper.CheckForRestart();

            // A child Word 2010 report is derived from this report and marked as owned by PPT2010.
            // AreaControl is "A" for areas and "N" otherwise, and the table of contents properties
            // are shared with it.
            ReportDetails reportDetails = new ReportDetails(_reportDetails, "WORD2010");
            reportDetails.TotalPPTComp = _reportDetails.TotalPPTComp;
            reportDetails.OwningFormat = "PPT2010";
            reportDetails.AreaControl = (isAreas) ? "A" : "N";
            reportDetails.AddTOCProperties(_reportDetails.TOCProperties);

            string fileName = UtilityHelper.GetFileName("WORD2010", reportDetails.ReportName);
            // Each section's Word file sits in the report's root folder with a "ppt_sec<n>_"
            // prefix, for example "ppt_sec3_<name>", so sections do not overwrite each other.
            string filePath = IOHelper.PathCombine(reportDetails.RootFolder, "ppt_sec" + secNo + "_" + fileName);
            reportDetails.InFilePath = filePath;

            WordReportRenderer wordRenderer = new WordReportRenderer(reportDetails);
            // Only this section is rendered (secNo) and system variables are replaced. The
            // returned log carries the page and position of each rendered item.
            RenderLogHelper.RenderLog log = wordRenderer.CreateReportDocument(filePath, secNo, true, dao, msApps);

            // The error, warning and caution flags are only ever raised on the parent here, never
            // cleared.
            if (reportDetails.HasErrors)
            {
                _reportDetails.HasErrors = true;
            }
            if (reportDetails.HasWarnings)
            {
                _reportDetails.HasWarnings = true;
            }
            if (reportDetails.HasCautions)
            {
                _reportDetails.HasCautions = true;
            }

            // The child's other details are passed back before the log is completed, and the log
            // is filled with the sizes of items measured from the saved Word file.
            _reportDetails.PassBackReportDetails(reportDetails);

            // Fill the log with image sizes.
            OfficeHelper.FillRenderLog(msApps, log, drarovioSection, filePath, _reportDetails);

            // The component counter is carried back so numbering continues across sections and
            // parts.
            _reportDetails.CurrentCompNo = reportDetails.CurrentCompNo;

            return log;
        }

        /// <summary>
        /// Since the component would be going into a DRAROVIOSection or an Area, we need to create a WordDocument.
        /// Section and Area would need entirely separate processing.
        /// </summary>
        /// <param name="regType">Header, Footer, Area, or Section</param>
        /// <param name="secNo">Which section index we are under</param>
        /// <param name="bgSpaceList">Space that we have to fill in.</param>
        /// <param name="drarovioSection">DRAROVIOSection of the document</param>
        /// <param name="compList">List of comps to include in this document.</param>
        /// <param name="hfType">Header or footer type</param>
        /// <param name="msApps"></param>
        /// <param name="partCode">part code of the document part</param>
        /// <returns></returns>
        private RenderLogHelper.RenderLog CreateDocumentForNonPagingPart(CommonConstants.RegionType regType, int secNo,
                List<ReportSpace> bgSpaceList, 
                DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea, List<DRAROVIOComponent> compList, String hfType,
                OfficeApps msApps, string partCode, GeneralDAO dao)
        {
            RestartHelper.CheckForRestart();

            RenderLogHelper.RenderLog rpLogData = new RenderLogHelper.RenderLog();
            // The child Word report is built the same way as in CreateDocumentForSection, but the
            // Word renderer fills rpLogData directly and returns the path of the document it
            // wrote.
            ReportDetails reportDetails = new ReportDetails(_reportDetails, "WORD2010");
            reportDetails.OwningFormat = "PPT2010";

            WordReportRenderer wordRenderer = new WordReportRenderer(reportDetails);
            string filePath = wordRenderer.CreateDocumentForNonPagingPart(regType, secNo, bgSpaceList, drarovioSection, drarovioArea,
                                    compList, hfType, rpLogData, msApps, partCode, dao);

            // Only the error and warning flags are carried back to the parent report here.
            if (reportDetails.HasErrors)
            {
                _reportDetails.HasErrors = true;
            }
            if (reportDetails.HasWarnings)
            {
                _reportDetails.HasWarnings = true;
            }

            _reportDetails.PassBackReportDetails(reportDetails);

            // Multi-Page Area Only
            if (drarovioArea != null && drarovioArea.FlowAreas != null && drarovioArea.FlowAreas.Count > 0) {
                // Breaks for the flow areas are put into the Word file before the log is filled.
                // Measured page numbers then reflect which flow area each item landed in.
                OfficeHelper.PutInAreaBreaks(msApps, filePath, drarovioArea.FlowAreas, _reportDetails, bgSpaceList);
            }

            // Fill the log with image sizes.
            OfficeHelper.FillRenderLog(msApps, rpLogData, drarovioSection, filePath, _reportDetails);

            // Area only - setup the returned log differently, for multi-page areas
            if (drarovioArea != null) {
                // Every entry becomes an AREA entry. Page 1 maps to the main area, pages 2 to
                // FlowAreas.Count + 1 map to FlowAreas[page - 2], and any other page falls back to
                // the main area. For example, with two flow areas page 3 uses FlowAreas[1] and
                // page 4 uses the main area.
                for (int j = 0; j < rpLogData.GetLogCount(); j++) {
                    RenderLogHelper.RenderLogEntry rle = rpLogData.GetEntry(j);
                    rle.RegType = CommonConstants.RegionType.AREA;
                    if (rle.PageNo == 1) {
                        rle.Area = drarovioArea;
                    } else if (drarovioArea.FlowAreas != null && drarovioArea.FlowAreas.Count > 0 && rle.PageNo >= 2 && rle.PageNo <= (drarovioArea.FlowAreas.Count + 1)) {
                        rle.Area = drarovioArea.FlowAreas[rle.PageNo - 2];
                    } else {
                        rle.Area = drarovioArea;
                    }
                }
            }

            // The component counter is copied back so numbering continues in the next part.
            _reportDetails.CurrentCompNo = reportDetails.CurrentCompNo;

            return rpLogData;
        }

        /// <summary>
        /// Processes a given render log entry and adds appropriate data to the passed powerpoint.
        /// </summary>
        /// <param name="logEntry">RenderLogEntry to process.</param>
        /// <param name="lastEntry">Before this entry, the last entry.  Used for PPT header footer creation</param>
        /// <param name="shapeTree">If header or footer, what PPT shape tree this is to add the items to.</param>
        /// <param name="drarovioSection">Which section this processing is happening in</param>
        /// <param name="drarovioReport">Which report this is a part of</param>
        public void ProcessRenderLogEntry(RenderLogHelper.RenderLogEntry logEntry, RenderLogHelper.RenderLogEntry lastEntry,
                                               ShapeTree shapeTree, DRAROVIOSection drarovioSection, DRAROVIOReport drarovioReport, SlidePart partSlide,
                                               OfficeApps msApps, int currPageNo, int numPages)
        {
            RestartHelper.CheckForRestart();

            RenderLogHelper.ItemPosition pos = logEntry.Position;
            // As in the grid pass, an unknown height is stretched to the bottom of the page before
            // the coordinates are validated.
            if (pos.hTwips == -1)
            {
                pos.hTwips = drarovioSection.PHtTwips - pos.yTwips;
            }

            // Any remaining -1 coordinate stops the entry from being drawn. A warning is placed at
            // the previous entry's position instead.
            if (pos.xTwips == -1 || pos.yTwips == -1 || pos.hTwips == -1 || pos.wTwips == -1)
            {
                String str = "Invalid coordinates for token " + logEntry.Token + " for " + _reportDetails;
                log.Error(str);
                PresentationHelper.CreateSingleWarning(str, (lastEntry == null ? null : lastEntry.Position), shapeTree, drarovioSection, _reportDetails);
                return;
            }

            // Each render type is dispatched to its drawing helper, and all of them append shapes
            // to the slide's shape tree. Footnote and endnote text share one helper, and table and
            // section alerts share another.
            switch (logEntry.Type)
            {
                case RenderLogHelper.RenderType.HEADING:
                    PresentationHelper.CreatePrecedingHeading(logEntry.Component, _reportDetails, pos, shapeTree, null, partSlide, _resourceCache, _imageParts, msApps);
                    break;
                case RenderLogHelper.RenderType.TABLEHEAD:
                    // A table heading uses the preceding-heading text from the component's style,
                    // read as a grid style.
                    string preceding = (logEntry.Component.ComponentStyle as DRAROVIOGridStyle).PrcHdContTxt;
                    PresentationHelper.CreatePrecedingHeading(logEntry.Component, _reportDetails, pos, shapeTree, preceding, partSlide, _resourceCache, _imageParts, msApps);
                    break;
                case RenderLogHelper.RenderType.TABLECAP:
                    PresentationHelper.CreateCaption(logEntry.Component, _reportDetails, pos, shapeTree, partSlide, _resourceCache, _imageParts, msApps);
                    break;
                case RenderLogHelper.RenderType.NODATA:
                    PresentationHelper.CreateNoDataMessage(logEntry.Component, _reportDetails, pos, shapeTree);
                    break;
                case RenderLogHelper.RenderType.AREA:
                    PresentationHelper.CreateArea(logEntry.Area, drarovioSection, shapeTree, partSlide, _imageParts, _reportDetails, _resourceCache, msApps);
                    break;
                case RenderLogHelper.RenderType.COMP:
                    ProcessComponent(logEntry, partSlide, shapeTree, drarovioSection, msApps, currPageNo, numPages);
                    break;
                case RenderLogHelper.RenderType.FOOTNOTETEXT:
                    PresentationHelper.CreateFootnoteText(logEntry, partSlide, shapeTree, drarovioSection, _reportDetails, _resourceCache, _imageParts, msApps);
                    break;
                case RenderLogHelper.RenderType.ENDNOTETEXT:
                    PresentationHelper.CreateFootnoteText(logEntry, partSlide, shapeTree, drarovioSection, _reportDetails, _resourceCache, _imageParts, msApps);
                    break;
                case RenderLogHelper.RenderType.TABLEALERT:
                    PresentationHelper.CreateWarningFromLog(logEntry, shapeTree, drarovioSection, _reportDetails);
                    break;
                case RenderLogHelper.RenderType.SECTIONALERT:
                    PresentationHelper.CreateWarningFromLog(logEntry, shapeTree, drarovioSection, _reportDetails);
                    break;
                case RenderLogHelper.RenderType.PPTREPORTLET:
                    // A reportlet image entry is drawn as a picture sized to the entry's width and
                    // height, converted from twips to EMU.
                    FileInfo fileInfo = new FileInfo(logEntry.FileName);
                    DocumentFormat.OpenXml.Presentation.Picture pic = PresentationHelper.CreatePicture(partSlide, logEntry.Position, fileInfo.DirectoryName, fileInfo.Name, 1,
                                                                            (double)MeasureConverter.TwipsToEMU(logEntry.Position.wTwips),
                                                                            (double)MeasureConverter.TwipsToEMU(logEntry.Position.hTwips),
                                                                            _imageParts, _reportDetails, false, false);
                    shapeTree.AppendChild(pic);
                    break;
                default:
                    String str2 = "Unknown render log type " + logEntry.Type + " for token " + logEntry.Token + " for " + _reportDetails;
                    log.Error(str2);
                    PresentationHelper.CreateSingleWarning(str2, (lastEntry == null ? null : lastEntry.Position), shapeTree, drarovioSection, _reportDetails);
                    break;
            }
        }


        /// <summary>
        /// Draws one component entry onto the slide according to its component type. Any exception,
        /// including the fatal one thrown for an unknown type, is caught and turned into a warning
        /// shape on the slide plus the report's warning flag, so the remaining entries are still
        /// drawn.
        /// </summary>
        public void ProcessComponent(RenderLogHelper.RenderLogEntry logEntry, SlidePart partSlide, ShapeTree shapeTree, DRAROVIOSection drarovioSection,
                                               OfficeApps msApps, int currPageNo, int numPages)
        {
            DRAROVIOComponent component = logEntry.Component;
            
            try
            {
                // When ProcessComponentPdfMetadataKeywords returns true, nothing is drawn for the
                // component.
                if (!ProcessComponentPdfMetadataKeywords(component))
                {
                    switch (component.Type)
                    {
                        case "BarChart":
                        case "ColumnChart":
                        case "LineChart":
                        case "PieChart":
                        case "ScatterChart":
                        case "StockChart":

                            // The per-tenancy setting DoChartsAsImages set to "1" inserts the
                            // chart's file as a picture. Otherwise the chart file becomes a chart
                            // graphic, which is skipped when the helper returns null.
                            if (ConfigurationHelper.GetLocalValue(_reportDetails.TenancyCd, "DoChartsAsImages", "0").Equals("1"))
                            {
                                FileInfo imageFileInfo = new FileInfo(component.filePath);
                                DocumentFormat.OpenXml.Presentation.Picture pic = PresentationHelper.CreatePicture(partSlide, logEntry.Position,
                                                                                        imageFileInfo.DirectoryName, imageFileInfo.Name, 1,
                                                                                        _imageParts, _reportDetails, false, false);
                                shapeTree.AppendChild(pic);
                            }
                            else
                            {
                                DocumentFormat.OpenXml.Presentation.GraphicFrame gf = PresentationHelper.GetChartGraphic(component.filePath,
                                                                                                    component.Id, partSlide, logEntry.Position);
                                if (gf != null)
                                {
                                    shapeTree.AppendChild(gf);
                                }
                            }
                            break;
                        case "Text":
                            PPTTextRenderer.RenderText(component, partSlide, _reportDetails, _resourceCache, _imageParts, logEntry, msApps);
                            break;
                        case "Grid":
                            // With UseAltPPTGrids "1" each grid is converted to pictures here
                            // instead of in the batch step of CreatePPTDocument.
                            if (ConfigurationHelper.GetGlobalValue("UseAltPPTGrids", "0") == "1")
                            {
                                 // A grid saved as .doc for PPT output is converted from its .docx
                                 // sibling, while the .doc path is passed as well.
                                 string originalLocation = logEntry.FileName;
                                 if (originalLocation.EndsWith(".doc")) {
                                     originalLocation = originalLocation + "x";
                                 }
                                logEntry.FileNameImg = OfficeHelper.SaveWordToPictures(msApps, originalLocation, logEntry.FileName, true);
                            }
                            // The graphic frame embeds the grid document together with its picture
                            // rendering, positioned by the entry.
                            DocumentFormat.OpenXml.Presentation.GraphicFrame grf = PresentationHelper.GetWordDocGraphic(logEntry.FileName, logEntry.FileNameImg, component.Id, partSlide, _imageParts, logEntry.Position, _reportDetails);
                            
                            shapeTree.AppendChild(grf);
                            // The grid files are deleted as soon as they are embedded. The
                            // per-entry copies made in ProcessSection keep other slides' entries
                            // from losing their file.
                            UtilityHelper.DeleteFile(logEntry.FileName);
                            if (logEntry.FileName.EndsWith(".doc"))
                            {
                                UtilityHelper.DeleteFile(logEntry.FileName + "x");
                            }

                            UtilityHelper.DeleteFile(logEntry.FileNameImg);

                            break;
                        case "TableOfContents":
                        case "TOC":
                            PPTTOCRenderer.RenderTOC(component, partSlide, _reportDetails, logEntry);
                            break;
                        case "Raw":
                            PPTImportedFileRenderer.RenderImportedFile(component, partSlide, _reportDetails, _resourceCache, _imageParts, logEntry, msApps);
                            break;
                        default:
                            // An unknown component type is logged and thrown, and the catch below
                            // turns it into a warning on the slide.
                            log.Error("Component of unknown type:" + component.Type + " in report " + _reportDetails);
                            throw new MidalinFatalException("Component of unknown type:" + component.Type + " in report " + _reportDetails);
                    }
                }
            }
            catch (Exception e)
            {
                String str = "Error processing component " + component.Name + " in report " + _reportDetails + " : " + e.Message;
                log.Error(str, e);
                PresentationHelper.CreateSingleWarning(str, logEntry.Position, shapeTree, drarovioSection, _reportDetails);
                RestartHelper.CheckForOfficeError(e);
                _reportDetails.HasWarnings = true;
            }
        }

        /// <summary>
        /// Turns the saved PowerPoint file at InFilePath into the requested final format and
        /// records the result in OutFilePath.
        /// </summary>
        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao)
        {
            RestartHelper.CheckForRestart();

            switch (_reportDetails.FinalOutputFormat)
            {
                // A section thumbnail needs no conversion here. Its image path was set while the
                // reportlet slide was created.
                case "SECTTHUMBNAIL":
                    break;//Don't do anything for the thumbnail

                case "PPT":
                    dao.LogComponentLogToDB(_reportDetails, "PPT 2003 Conversion Started");
                    // The presentation is saved through PowerPoint in the older format, and the
                    // path of the converted file becomes the output.
                    _reportDetails.OutFilePath = OfficeHelper.SavePPTAsDifferentVersion(msApps, _reportDetails.InFilePath, "ppt", msApps._savePPTFormat);
                    dao.LogComponentLogToDB(_reportDetails, "PPT 2003 Conversion Completed");
                    break;

                case "PPT2010":
                    // The Open XML presentation is already the final output, so the input path is
                    // used as it is.
                    _reportDetails.OutFilePath = _reportDetails.InFilePath;
                    break;

                case "PDF":
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Started");
                    // The PDF conversion receives the global mutex and the report's keywords along
                    // with the output variation, and returns the path of the PDF.
                    _reportDetails.OutFilePath = NeeviaPDFHelper.getInstance().ConvertToPDF(_reportDetails.InFilePath, _reportDetails.OutputFormatVariation, ThreadLockHelper.Instance.GetGlobalMutex(), _reportDetails.Keywords);
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Completed");
                    break;

                // Any other format stops the report with a fatal exception after logging it.
                default:
                    log.Error("Final Output format " + _reportDetails.FinalOutputFormat + " not supported by this JALVORO yet for " + _reportDetails);
                    throw new MidalinFatalException("Final Output format " + _reportDetails.FinalOutputFormat + " not supported by this JALVORO yet for " + _reportDetails);
            }
        }

        #endregion
    }
}
