/*
 * Builds a Word (OpenXML) report one section at a time from the report definition in
 * _reportDetails, then converts the finished file to the requested output format.
 * CreateReportDocument either copies a supplied replacement file or walks the section list. For
 * each section, ProcessSection writes header, footer, area and body content through
 * ProcessComponentList and ProcessComponent, which hand each component to the chart, text, grid,
 * TOC or imported-file renderer. Sections that need fit or page checks also get a throwaway shadow
 * document with the same content, which is measured through Office automation and deleted. Flags
 * and counters on _reportDetails are shared across all of these calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using JalriNia.DAO;
using JalriNia.Settings;

using System.Reflection;
using log4net;

using System.IO;

using JalriNia.Helper.OfficeAutomation;

using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;

using JalriNia.Settings;
using JalriNia.Utility;

using JalriNia.PDFConverter;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;

using DocumentFormat.OpenXml.Packaging;
using A = DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;


namespace JalriNia.Helper
{
    /// <summary>
    /// Renderer for Word output. All report-wide state lives in _reportDetails and _resourceCache,
    /// which come from AbstractReportRenderer. Methods here pass data to one another through those
    /// objects, the DocumentHolder instances they are given, and fields on the section, area and
    /// component objects: part ids, GUIds, footnote caches and section-break lists.
    /// </summary>
    public class WordReportRenderer : AbstractReportRenderer
    {
        /// <summary>
        /// One logger per declaring type. Several Info and Warn calls below first check
        /// IsInfoEnabled or IsWarnEnabled, so their message strings are only built when that level
        /// is on.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The report definition is stored by the base class as _reportDetails, and every method
        /// here reads and updates that one object.
        /// </summary>
        public WordReportRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {

        }

        /// <summary>
        /// Returns null when every section is rendered (sectionNo -1). For a single 1-based section
        /// number it returns a RenderLog that the area and component renderers fill in. The same
        /// non-null log also makes areas use CreateAreaAsDrawing instead of CreateAreaAsShape. On
        /// the normal path RDOStyle.SecList must be non-null; otherwise a MidalinFatalException is
        /// thrown after the empty document has already been created at reportFilePath.
        /// </summary>
        public override RenderLogHelper.RenderLog CreateReportDocument(string reportFilePath, int sectionNo, bool replaceVars, GeneralDAO dao, OfficeApps msApps)
        {
            RenderLogHelper.RenderLog renderLog = null;

            // If only one section is to be processed will need to track output page breaks for PDF bookmarks ...
            if (sectionNo != -1)
            {
                // Only a single-section render gets a log, because its page breaks are tracked for
                // PDF bookmarks. A full render passes null through every renderer call, and each
                // one checks for null before logging.
                renderLog = new RenderLogHelper.RenderLog();
            }

            // replace whole document
            if (_reportDetails.ReplaceWholeDoc != null )
            {
                bool isTemp = true;
                // The replacement file is fetched to a local path, and the report file at
                // reportFilePath is then removed. After this branch only the copied replacement
                // exists as output and no Word document is built.
                string replaceWholeDocPath = UtilityHelper.DownloadImportFile(_reportDetails, _reportDetails.ReplaceWholeDoc, 
                    null, out isTemp).ToLower();
                UtilityHelper.DeleteFile(reportFilePath);

                FileInfo reportFile = new FileInfo(reportFilePath);
                // Swaps the report file's extension for .pdf by cutting at the last dot. For
                // "Quarter.v2.docx" this gives "Quarter.v2.pdf" in the same directory. The name
                // must contain a dot: LastIndexOf returns -1 otherwise, and Substring(0, -1)
                // throws ArgumentOutOfRangeException.
                string localOutPath = reportFile.Name.Substring(0, reportFile.Name.LastIndexOf(@".")) + @".pdf";
                _reportDetails.OutFilePath = IOHelper.PathCombine(reportFile.DirectoryName, localOutPath);
                // File.Copy without the overwrite flag throws IOException if the .pdf target
                // already exists, so that path must be free. ConvertDocumentToFinalFormat then
                // skips PDF conversion when ReplaceWholeDoc is set, so this copied file stays as
                // the output.
                File.Copy(replaceWholeDocPath, _reportDetails.OutFilePath);
            }
            else // Normal rendering
            {
                // The using block disposes the package however rendering ends. DocumentHolder
                // wraps the package so that sections can close the file to disk and reopen it
                // (Close and Restore) to count pages in the middle of rendering.
                using (WordprocessingDocument wordDoc = WordprocessingHelper.CreateEmptyWordDocument(reportFilePath, null, null))
                {
                    WordprocessingHelper.DocumentHolder documentHolder = new WordprocessingHelper.DocumentHolder(reportFilePath);
                    documentHolder.Initialise(wordDoc);

	                // Process each section in turn
					if (_reportDetails.RDOStyle.HasOddEvenComponents)
					{
						// The EvenAndOddHeaders flag is added once here, before any section
						// creates the Even header and footer parts. Without it, Word ignores those
						// parts and uses the Default ones on every page.
						DocumentFormat.OpenXml.Wordprocessing.Settings settings = documentHolder.PartDoc.DocumentSettingsPart.Settings;
						EvenAndOddHeaders evenAndOddHeaders = new EvenAndOddHeaders();
                        evenAndOddHeaders.Val = true;
						settings.AppendChild(evenAndOddHeaders);
					}
                    // Only the exact tenancy value "1" adds DoNotAutoCompressPictures; the default
                    // "0" or any other value leaves picture compression as it is. The setting
                    // applies to the whole document, so it is set once before any section runs.
                    if (ConfigurationHelper.GetLocalValue(_reportDetails.TenancyCd, "DoNotCompressWordImages", "0").Equals("1"))
                    {
                        documentHolder.PartDoc.DocumentSettingsPart.Settings.AppendChild(
                            new DocumentFormat.OpenXml.Wordprocessing.DoNotAutoCompressPictures());
                    }
	                // lastSibling is the last body element written by the previous section, and
	                // null means the start of the body. ProcessSection replaces system variables,
	                // sets text direction and applies section breaks only after this element, and
	                // then sets it to the value returned by InsertMainSectionProperties. That is
	                // how each section's post-processing stays inside its own content.
	                OpenXmlElement lastSibling = null;
				    if (_reportDetails.RDOStyle.SecList != null)
					{
						// secIndex is 1-based so it can be compared directly with sectionNo.
						// lastPageOfLastSec changes only for sections that carry a RemoveOn rule.
						int secIndex = 0;
					    int lastPageOfLastSec = 1;
                        foreach(DRAROVIOSection drarovioSection in _reportDetails.RDOStyle.SecList)
					    {
                            secIndex++;
                            // sectionNo -1 renders every section; any other value renders only the
                            // section at that 1-based position. For example, sectionNo 2 with
                            // three sections processes only the second. A number beyond the list
                            // renders nothing, but the document is still closed below.
                            if (sectionNo == -1 || sectionNo == secIndex)
                            {
                                if (log.IsInfoEnabled)
                                {
                                    log.Info("Processing Section " + secIndex + " of " + _reportDetails.RDOStyle.SecList.Count);
                                }

                                bool render = true; // If false, this section will not be rendered (as a result of it being required to be left off on odd/even pages)
                                if (drarovioSection.RemoveOn != DRAROVIOSection.RemoveOnEnum.DoNotRemove)
                                {
                                    // The odd/even choice needs the real page count so far. The
                                    // document is written to disk, counted by Office automation,
                                    // then reopened. The +1 turns the count into the page this
                                    // section would start on: 4 pages so far gives 5.
                                    log.Info("Processing Section " + secIndex + "'s rule: Hide on Odd | Even");

                                    // Render the pages of the report done so far ...
                                    documentHolder.Close(true);
                                    lastPageOfLastSec = OfficeHelper.GetWordDocPageCount(msApps, documentHolder.FileName, _reportDetails) + 1;
                                    documentHolder.Restore(true);

                                    // lastSibling is re-read from the reopened root. The variable
                                    // replacement for this section therefore starts after whatever
                                    // the reopened document now ends with.
                                    lastSibling = documentHolder.Root.LastChild;

                                    // A section is rendered only when its starting page has the
                                    // parity named by RemoveOn. With lastPageOfLastSec 5 (odd),
                                    // RemoveOn Odd renders and RemoveOn Even skips; with 6, Even
                                    // renders and Odd skips.
                                    render = ((lastPageOfLastSec.IsEven() && drarovioSection.RemoveOn == DRAROVIOSection.RemoveOnEnum.Even) ||
                                                  (lastPageOfLastSec.IsOdd() && drarovioSection.RemoveOn == DRAROVIOSection.RemoveOnEnum.Odd));

                                    // The text in this message maps RemoveOn Even to the word
                                    // "Odd" and any other value to "Even".
                                    log.Info("Processed Section " + secIndex + "'s rule: Hide on " +
                                                (drarovioSection.RemoveOn == DRAROVIOSection.RemoveOnEnum.Even ? "Odd" : "Even") +
                                                ", with last page before section as " + lastPageOfLastSec);
                                }


                                // If we are still rendering this section based on odd/even check ...
                                if (render)
                                {
                                    // Process the new section
                                    ProcessSection(drarovioSection, secIndex, dao, msApps, renderLog, ref lastSibling, replaceVars, documentHolder);
                                }
                                else
                                {
                                    // A skipped section still advanced secIndex, and lastSibling
                                    // keeps the value read before the check, so the next rendered
                                    // section continues from that same element.
                                    log.Info("Ignored Section " + secIndex + " based on rule: Hide on Odd | Even");
                                }
                            }//end if correct section for processing
					    }

                        // Close document if not already closed ...
                        if (documentHolder != null)
                        {
                            // The closing call writes the document after the last section. The
                            // package itself is then disposed when the using block ends.
                            documentHolder.Close(true);
                        }
					}
				    else
				    {
                        log.Error("No report sections found for report:" + _reportDetails);
					    // This is thrown inside the using block, so the empty package already
					    // created at reportFilePath is still disposed.
					    throw new MidalinFatalException("No report sections found for report:" + _reportDetails);
				    }
                }
            }

            return renderLog;
        }


        /// <summary>
        /// Writes one section into docHolder in this order: fresh tracker and TOC list, header
        /// parts, footer parts, areas, section-level components and footnotes, bookmark, variable
        /// replacement, section properties, then the single-page check. When doCaution is set, the
        /// same content is mirrored into a shadow document that is always deleted before the method
        /// returns. lastSibling comes in as the previous section's boundary and goes out as this
        /// section's.
        /// </summary>
        private void ProcessSection(DRAROVIOSection drarovioSection, int secNo, GeneralDAO dao, OfficeApps msApps, RenderLogHelper.RenderLog renderLog,
                                    ref OpenXmlElement lastSibling, bool replaceVars, WordprocessingHelper.DocumentHolder docHolder)
        {
            // The restart check runs once per section here and again per component in
            // ProcessComponent, giving a stop point between each piece of work.
            RestartHelper.CheckForRestart();

            WordprocessingHelper.DocumentHolder docShadow = null;
            try
            {
                // Create the candidate document shadow if we may need it ...
                bool doCaution = false;
                // The break list on the section object is replaced for every section;
                // ProcessSectionBreaks later reads the breaks collected into it.
                drarovioSection.SectionBreaks = new List<SectionBreakTracker>();
                // A shadow is built only when the output is not a thumbnail and one of these
                // holds: the owning format is PPT2010, the section could paginate, or alerts are
                // not single-shot (or no caution exists yet) and the section is single-page or has
                // grids or area components that may not fit. For example, a Word report with a
                // SinglePageSection gets a shadow, while a thumbnail never does.
                if (_reportDetails.FinalOutputFormat != ConfigCodes.ReportFormatTHUMBNAIL && _reportDetails.FinalOutputFormat != ConfigCodes.ReportFormatSECTTHUMBNAIL
                    && (_reportDetails.OwningFormat == ConfigCodes.ReportFormatPPT2010 || UtilityHelper.SectionCouldPaginate(drarovioSection) ||
                    ((_reportDetails.RDOStyle.AlertBehaviour != ConfigCodes.AlertBehaviourSINGLE || !_reportDetails.HasCautions) &&
                    ((drarovioSection.SinglePageSection) || (_reportDetails.RDOStyle.GridDoesNotFit && UtilityHelper.HasGridsInBody(drarovioSection)) ||
                    (_reportDetails.RDOStyle.NotFitArea && UtilityHelper.HasComponentsInAreas(drarovioSection))))))
                {
                    string partFileName = UtilityHelper.GetFileName(ConfigCodes.ReportFormatWORD2010, _reportDetails.ReportName);
                    // The shadow file is named "sec" plus the section number and the generated
                    // report file name under RootFolder; section 3 gives "sec3_" followed by that
                    // name. CreateDocumentForNonPagingPart adds a part code after the number, so
                    // its files use a different pattern.
                    string partFilePath = IOHelper.PathCombine(_reportDetails.RootFolder, "sec" + secNo + "_" + partFileName);
                    docShadow = new WordprocessingHelper.DocumentHolder(partFilePath);
                    docShadow.Initialise(WordprocessingHelper.CreateEmptyWordDocument(partFilePath, null, null));
                    docShadow.Tracker = new WordprocessingHelper.ParagraphTracker();
                    // SectionBreaksShadow is created only together with a shadow. Every later use
                    // of it sits behind doCaution or isShadow, so it is never read when no shadow
                    // exists.
                    drarovioSection.SectionBreaksShadow = new List<SectionBreakTracker>();
                    doCaution = true;
                }
                else
                {
                    // With no shadow, doCaution false is passed down as isShadow, and every
                    // renderer then skips its shadow output.
                    docShadow = null;
                    doCaution = false;
                }

                // Initialise the section starting point for the section (potentially) alone being writteon on the same page as any above it but in new region
                docHolder.tocsNotFromBody = new List<TOCEntry>();
                // The TOC list and paragraph tracker are reset per section, so entries and the
                // first paragraph from an earlier section do not carry over. The TOC entries
                // gathered here are written as TC codes once the areas are done.
                docHolder.Tracker = new WordprocessingHelper.ParagraphTracker();

                // To reset the page number (only does so if there is a header or footer to respond to doing so)
				int pageNumRestart = -999;

                #region Header
                // Create the document header (if it exists)
				if (drarovioSection.Header != null &&
                    (_reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010 ||
                       (_reportDetails.OwningFormat == ConfigCodes.ReportFormatPPT2010 && _reportDetails.AreaControl == ConfigCodes.AreaControlNone)))
				{
                    // Declare the onward destination for the header (docHolder use at this stage for generating page numbers)
                    ProcessHeaderFooter(true, drarovioSection.Header.ComList, HeaderFooterValues.Default, drarovioSection,
                        _reportDetails.RDOStyle.HasOddEvenComponents, docHolder, docShadow, dao, ref pageNumRestart, doCaution, replaceVars, msApps);

                    // pageNumRestart starts at the sentinel -999, meaning no restart. It is
                    // overwritten by reference only when variable replacement returns another
                    // value. A Default header is always produced when a header exists; First only
                    // when the section has first-page components; Even only when the report has
                    // odd/even components. For PPT2010 output, headers are rendered only when
                    // AreaControl is None.
                    if (drarovioSection.hasFirstSectionComponents)
                    {
                        ProcessHeaderFooter(true, drarovioSection.Header.ComList, HeaderFooterValues.First, drarovioSection,
                        _reportDetails.RDOStyle.HasOddEvenComponents, docHolder, docShadow, dao, ref pageNumRestart, doCaution, replaceVars, msApps);
                    }

                    if (_reportDetails.RDOStyle.HasOddEvenComponents)
                    {
                        ProcessHeaderFooter(true, drarovioSection.Header.ComList, HeaderFooterValues.Even, drarovioSection,
                            _reportDetails.RDOStyle.HasOddEvenComponents, docHolder, docShadow, dao, ref pageNumRestart, doCaution, replaceVars, msApps);
                    }
				}
				else
				{
					// With no header, or PPT2010 with another area control, empty parts are still
					// created for the same set of types. Every header part id that the section
					// needs is therefore filled in either way.
					CreateEmptyHeaderFooter(true, HeaderFooterValues.Default, drarovioSection, docHolder, docShadow, doCaution);
					if (drarovioSection.hasFirstSectionComponents)
					{
						CreateEmptyHeaderFooter(true, HeaderFooterValues.First, drarovioSection, docHolder, docShadow, doCaution);
					}

					if (_reportDetails.RDOStyle.HasOddEvenComponents)
					{
						CreateEmptyHeaderFooter(true, HeaderFooterValues.Even, drarovioSection, docHolder, docShadow, doCaution);
					}
				}
                #endregion

                #region Footer
                // Create the document footer (if it exists)
				if (drarovioSection.Footer != null &&
                    (_reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010 ||
                       (_reportDetails.OwningFormat == ConfigCodes.ReportFormatPPT2010 && _reportDetails.AreaControl == ConfigCodes.AreaControlNone)))
				{
                    // Declare the onward destination for the header
                    ProcessHeaderFooter(false, drarovioSection.Footer.ComList, HeaderFooterValues.Default, drarovioSection,
                        _reportDetails.RDOStyle.HasOddEvenComponents, docHolder, docShadow, dao, ref pageNumRestart, doCaution, replaceVars, msApps);

                    // Footers use the same type selection as headers, so First and Even footer
                    // parts exist exactly when the matching header parts do.
                    if (drarovioSection.hasFirstSectionComponents)
                    {
                        ProcessHeaderFooter(false, drarovioSection.Footer.ComList, HeaderFooterValues.First, drarovioSection,
                        _reportDetails.RDOStyle.HasOddEvenComponents, docHolder, docShadow, dao, ref pageNumRestart, doCaution, replaceVars, msApps);
                    }

                    if (_reportDetails.RDOStyle.HasOddEvenComponents)
                    {
                        ProcessHeaderFooter(false, drarovioSection.Footer.ComList, HeaderFooterValues.Even, drarovioSection,
                            _reportDetails.RDOStyle.HasOddEvenComponents, docHolder, docShadow, dao, ref pageNumRestart, doCaution, replaceVars, msApps);
                    }
				}
                else
                {
                    // Empty footer parts mirror the empty header parts above, so the footer part
                    // ids are also filled when there is nothing to render.
                    CreateEmptyHeaderFooter(false, HeaderFooterValues.Default, drarovioSection, docHolder, docShadow, doCaution);
                    if (drarovioSection.hasFirstSectionComponents)
                    {
                        CreateEmptyHeaderFooter(false, HeaderFooterValues.First, drarovioSection, docHolder, docShadow, doCaution);
                    }

                    if (_reportDetails.RDOStyle.HasOddEvenComponents)
                    {
                        CreateEmptyHeaderFooter(false, HeaderFooterValues.Even, drarovioSection, docHolder, docShadow, doCaution);
                    }
                }
                #endregion

                #region Body
                // When the section has areas and nothing has yet been written to the body, an
                // invisible paragraph is added as the anchor that the area drawings attach to. The
                // shadow gets its own anchor under the same rule.
                if (drarovioSection.AreaList != null)
                {
                    // Only start the area tracker if no output done in the body yet (ie. in cases where there were no components)
                    if (docHolder.Tracker.FirstParagraph == null)
                    {
                        docHolder.Tracker.Paragraph = docHolder.Body.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                    }
                    // doCaution is true only when docShadow was created, so testing it first keeps
                    // the shadow tracker from being read when there is no shadow.
                    if (doCaution && docShadow.Tracker.FirstParagraph == null)
                    {
                        docShadow.Tracker.Paragraph = docShadow.Body.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                    }
                }
                OpenXmlElement footnoteArop = null;
                OpenXmlElement footnoteAropShadow = null;
                if (drarovioSection.AreaList != null)
                {
                    // Areas are drawn for Word output, and for PPT2010 only when AreaControl is
                    // Area. In the PPT2010 None case the anchor paragraph above is added but no
                    // areas are drawn.
                    if (_reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010 ||
                        (_reportDetails.OwningFormat == ConfigCodes.ReportFormatPPT2010 && _reportDetails.AreaControl == ConfigCodes.AreaControlArea))
                    {

                        // Only start the area tracker if no output done in the body yet (ie. in cases where there were no components)
                        if (docHolder.Tracker.FirstParagraph == null)
                        {
                            // GUID - need this carriage return to work with the big paragraph
                            docHolder.Tracker.Paragraph = docHolder.Body.AppendChild(new WordprocessingHelper.JALVOROParagraph());
                        }
                        // A JALVOROParagraph is appended only if the tracker still reports no
                        // first paragraph after the check above.
                        if (doCaution && docShadow.Tracker.FirstParagraph == null)
                        {
                            //GUID - need this carriage return to work with the big paragraph
                            docShadow.Tracker.Paragraph = docShadow.Body.AppendChild(new WordprocessingHelper.JALVOROParagraph());
                        }

                        // Each area goes through the same steps: render-log entry, background
                        // space list, GUId, drawing, switching the holder's root into the drawing,
                        // flow areas, shadow copy, components, and finally recording the
                        // footnote-area root.
                        foreach (DRAROVIOArea drarovioArea in drarovioSection.AreaList)
                        {
                            if (renderLog != null)
                            {
                                renderLog.LogArea(drarovioArea);
                            }

                            // Create the area as a group of size zero and include the parent and any child flow sub-areas as a background
                            List<ReportSpace> bgSpaceList = new List<ReportSpace> { new ReportSpace(drarovioArea) };

                            // The area gets a new id from GetUId before its drawing is made. Flow
                            // areas are drawn with that parent id plus flowNo (1, 2, ...) and only
                            // then receive their own id.
                            drarovioArea.GUId = _reportDetails.GetUId();

                            TextBoxContent drawing;
                            // Areas are drawn with CreateAreaAsShape when renderLog is null (full
                            // render) and with CreateAreaAsDrawing when it is set (single-section
                            // render).
                            if (renderLog == null)
                            {
                                drawing = WordprocessingHelper.CreateAreaAsShape(drarovioArea, docHolder.Tracker.FirstParagraph, docHolder,
                                                                                    _reportDetails, _resourceCache, msApps);
                            }
                            else
                            {
                                drawing = WordprocessingHelper.CreateAreaAsDrawing(drarovioArea, drarovioSection, docHolder.Tracker.FirstParagraph, docHolder,
                                                                                    _reportDetails, -1, -1, _resourceCache, msApps);
                            }
                            // The holder is pointed at the drawing's text box content, so
                            // ProcessComponentList below writes the area's components inside the
                            // area rather than into the body. The tracker flag is false for
                            // PPT2010.
                            docHolder.SetRoot(drawing, docHolder.PartDoc, _reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010, CommonConstants.RegionType.BODY);

                            if (drarovioArea.FlowAreas != null)
                            {
                                int flowNo = 1; // To create a unique identifier for each flow area
                                foreach (DRAROVIOArea flowArea in drarovioArea.FlowAreas)
                                {
                                    if (renderLog != null)
                                    {
                                        renderLog.LogArea(flowArea);
                                    }

                                    // Flow areas are added after the parent, so bgSpaceList[0]
                                    // stays the parent area. ProcessComponentList sizes every
                                    // component against bgSpaceList[0].
                                    bgSpaceList.Add(new ReportSpace(flowArea));

                                    if (renderLog == null)
                                    {
                                        WordprocessingHelper.CreateAreaAsShape(flowArea, docHolder.Tracker.FirstParagraph, docHolder,
                                                                                _reportDetails, _resourceCache, msApps);
                                    }
                                    else
                                    {
                                        WordprocessingHelper.CreateAreaAsDrawing(flowArea, drarovioSection, docHolder.Tracker.FirstParagraph, docHolder,
                                                                                _reportDetails, (int)drarovioArea.GUId, flowNo, _resourceCache, msApps);
                                    }
                                    flowArea.GUId = _reportDetails.GetUId();
                                    flowNo++;
                                }
                            }

                            // Switch to the shadow for the area (if required)
                            if (doCaution)
                            {
                                // The area gets a second fresh id before its shadow drawing. The
                                // shadow's flow areas are drawn with that second id, and each then
                                // receives yet another id, so main and shadow drawings never share
                                // a GUId.
                                drarovioArea.GUId = _reportDetails.GetUId();
                                drawing = WordprocessingHelper.CreateAreaAsDrawing(drarovioArea, drarovioSection, docShadow.Tracker.FirstParagraph, docShadow,
                                                                                    _reportDetails, -1, -1, _resourceCache, msApps);
                                docShadow.SetRoot(drawing, docShadow.PartDoc, _reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010, CommonConstants.RegionType.BODY);

                                if (drarovioArea.FlowAreas != null)
                                {
                                    int flowNo = 1; // To create a unique identifier for each flow area
                                    foreach (DRAROVIOArea flowArea in drarovioArea.FlowAreas)
                                    {
                                        WordprocessingHelper.CreateAreaAsDrawing(flowArea, drarovioSection, docShadow.Tracker.FirstParagraph, docShadow,
                                                                                    _reportDetails, (int)drarovioArea.GUId, flowNo, _resourceCache, msApps);

                                        flowArea.GUId = _reportDetails.GetUId();
                                        flowNo++;
                                    }
                                }
                            }

                            // The component list is written into the area root set above, and into
                            // the shadow area root too when doCaution is set.
                            ProcessComponentList(drarovioArea.ComList, bgSpaceList, drarovioSection, drarovioArea, docHolder, docShadow, CommonConstants.RegionType.BODY, null,
                                                    dao, doCaution, renderLog, msApps);

                            // Save root position where area frame for the footnote area is about to be inserted ...
                            if (drarovioArea.IsArFn)
                            {
                                // The footnote area's root is captured after its own components
                                // are written. Section footnotes are inserted there later, once
                                // the section-level components have filled secFootnoteCache. If
                                // several areas have IsArFn set, the last one wins.
                                footnoteArop = docHolder.Root;
                                if (doCaution)
                                {
                                    footnoteAropShadow = docShadow.Root;
                                }
                            }
                        }
                    }
                }

                // Return to the body for the rest of the Wordprocessing document
                docHolder.SetRoot(docHolder.Body, docHolder.PartDoc, true, CommonConstants.RegionType.EMPTY);
                // The shadow is also switched back to its body after the areas, so section-level
                // components land in the same kind of place in both documents. Header/footer
                // processing and the area loop both left the roots pointing elsewhere.
                if (doCaution)
                {
                    docShadow.SetRoot(docShadow.Body, docShadow.PartDoc, true, CommonConstants.RegionType.EMPTY);
                }
                // TOC entries gathered while rendering outside the body become TC field codes in
                // the tracker's first paragraph, and a small paragraph is created first if none
                // exists. An empty list adds nothing.
                if (docHolder.GetTracker() != null)
                {
                    foreach (TOCEntry toc in docHolder.tocsNotFromBody)
                    {
                        if (docHolder.Tracker.FirstParagraph == null)
                        {
                            docHolder.Tracker.Paragraph = docHolder.Body.AppendChild(WordprocessingHelper.GetSmallParagraph());
                        }
                        WordprocessingHelper.InsertTCCode(docHolder.GetTracker().FirstParagraph, toc, null);
                    }
                }

                // Create Section Footnote Area in not PPT2010 renderings
                if (_reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010 ||
                    (_reportDetails.OwningFormat == ConfigCodes.ReportFormatPPT2010 && _reportDetails.AreaControl == ConfigCodes.AreaControlNone))
                {
                    // Build the Area Space list
                    List<ReportSpace> bgSpaceList = new List<ReportSpace> { new ReportSpace(drarovioSection, (double)0) };

                    // For PPT2010 Ensure footnotes are cached ...
                    if (_reportDetails.OwningFormat == ConfigCodes.ReportFormatPPT2010 && !drarovioSection.hasFootnoteArea)
                    {
                        // PPT2010 output without a footnote area gets one hidden paragraph. Each
                        // cached footnote adds a hidden run to it whose FontSize of "2"
                        // half-points is 1 pt, holding a custom-mark footnote reference followed
                        // by the footnote symbol. The footnotes are thereby created in the package
                        // without visible text in the body flow.
                        Paragraph p = docHolder.Root.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                        uint footnoteId;
                        foreach (DRAROVIOFootnote drarovioFootnote in drarovioSection.secFootnoteCache)
                        {
                            Run footnoteContainer = p.AppendChild(new Run(
                                                            new RunProperties(
                                                                new Vanish(),
                                                                new FontSize() { Val = "2" },
                                                                new FontSizeComplexScript() { Val = "2" } )));

                            // CreateFootnote adds the footnote to the document and returns its id,
                            // which the reference run below points at.
                            footnoteId = WordprocessingHelper.CreateFootnote(docHolder, null, drarovioFootnote, _reportDetails, 
                                                                                renderLog, false, msApps);

                            footnoteContainer.AppendChild(new FootnoteReference()
                                                                {
                                                                    CustomMarkFollows = true,
                                                                    Id = footnoteId
                                                                });
                            WordprocessingHelper.InsertText(footnoteContainer, drarovioFootnote.GetFootnoteSymbol());
                        }
                    }

                    // Now create the actual body
                    ProcessComponentList(drarovioSection.ComList, bgSpaceList, drarovioSection, null, docHolder, docShadow, CommonConstants.RegionType.EMPTY, null,
                                            dao, doCaution, renderLog, msApps);

                    // Insert any Footnotes produced by components that are not part of a declared output area
                    if (drarovioSection.hasFootnoteArea)
                    {
                        // Section footnotes are inserted at the footnote area root saved earlier.
                        // If the section has a footnote area but no drawn area had IsArFn (or
                        // areas were not drawn), footnoteArop stays null and nothing is inserted.
                        if (footnoteArop != null)
                        {
                            WordprocessingHelper.InsertFootnotesInRoot(footnoteArop, docHolder, drarovioSection.secFootnoteCache, _reportDetails, null,
                                                                            null, -1, null, CommonConstants.RegionType.BODY, false, false, msApps);
                        }

                        if (doCaution && footnoteAropShadow != null)
                        {
                            WordprocessingHelper.InsertFootnotesInRoot(footnoteAropShadow, docShadow, drarovioSection.secFootnoteCache, _reportDetails, null,
                                                                            null, -1, null, CommonConstants.RegionType.BODY, false, false, msApps);
                        }
                    }
                }
				#endregion

				#region Wordprocessing Section Properties
                // Then create wordprocessingml section properties and the terminating element
                // Create the bookmark start and end for the section
                if (docHolder.Tracker.FirstParagraph == null)
                {
                    // A section with no body output still needs a paragraph to hold the section
                    // bookmark.
                    docHolder.Tracker.Paragraph = docHolder.Body.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                }

               // The bookmark name and id both use InternalBookMarkName. Start and end are placed
               // in the same first paragraph, so they mark the point where the section begins. The
               // same id goes to ReplaceSystemVariables as the section reference.
               BookmarkStart bms = new BookmarkStart { Name = drarovioSection.InternalBookMarkName, Id = drarovioSection.InternalBookMarkName };
                docHolder.Tracker.FirstParagraph.AppendChild(bms);
                Paragraph waitingParagraph = docHolder.Tracker.FirstParagraph;
                waitingParagraph.AppendChild(new BookmarkEnd() { Id = bms.Id });

                // Replace system variables already identified ...
                int retPageNumRestart = WordprocessingHelper.ReplaceSystemVariables(docHolder.Body, lastSibling, docHolder.RegionType,
                    true, 1, 1, 1, 1, bms.Id, _reportDetails, null, replaceVars, null, dao);
                // A return other than -999 means the body asked for a page-number restart. It
                // overrides any value set by the header or footer and is stored as the section's
                // first page number.
                if (retPageNumRestart != -999)
                {
                    pageNumRestart = retPageNumRestart;
                    drarovioSection.firstPageNum = pageNumRestart;
                }
                // Text direction and section breaks are applied only after lastSibling, so earlier
                // sections already finished are not touched again.
                WordprocessingHelper.SetTextDirection(docHolder.Body, lastSibling);
                WordprocessingHelper.ProcessSectionBreaks(drarovioSection.SectionBreaks, drarovioSection, docHolder.PartDoc, pageNumRestart, false);

                // This is a reference comparison with the last entry of SecList. If that final
                // section is skipped by its odd/even rule or by sectionNo, no rendered section is
                // flagged as last.
                bool isLastSection = ((drarovioSection == _reportDetails.RDOStyle.SecList[_reportDetails.RDOStyle.SecList.Count - 1]) ? true : false);
                // The returned element becomes the next section's lastSibling, so its
                // post-processing starts after this section's properties.
                lastSibling = WordprocessingHelper.InsertMainSectionProperties(drarovioSection, docHolder.PartDoc, pageNumRestart, isLastSection, false);
                

                // Add single page section caution
                if (drarovioSection.SinglePageSection)
                {
                    // The single-page check runs only when a shadow exists, the output is not
                    // PPT2010, and alerts are not single-shot or no caution exists yet.
                    if (doCaution)
                    {
                        if (_reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010)
                        {
                            if (_reportDetails.RDOStyle.AlertBehaviour != ConfigCodes.AlertBehaviourSINGLE || !_reportDetails.HasCautions)
                            {
                                // The shadow is completed with its own breaks and section
                                // properties, using no page restart (-999) and the final-section
                                // flag set, then closed so Office automation can count its pages.
                                WordprocessingHelper.ProcessSectionBreaks(drarovioSection.SectionBreaksShadow, drarovioSection, docShadow.PartDoc, -999, true);
                                WordprocessingHelper.InsertMainSectionProperties(drarovioSection, docShadow.PartDoc, -999, true, true);
                                docShadow.Close();
                                int pageCountSingleSec = OfficeHelper.GetWordDocPageCount(msApps, docShadow.FileName, _reportDetails);
                                // More than one page in the shadow, which holds only this section,
                                // means the single-page section overflowed. This sets HasCautions,
                                // which later stops further shadow checks when alerts are
                                // single-shot.
                                if (pageCountSingleSec > 1)
                                {
                                    _reportDetails.HasCautions = true;
                                    string singlePageSectionString = @"Single Page Section '" + drarovioSection.Name + "' goes over more than one page";
                                    log.Info("CAUTION:" + singlePageSectionString);
                                    dao.LogComponentErrToDB(_reportDetails, singlePageSectionString);
                                }
                                // The shadow is deleted and nulled here so that the finally block
                                // does not close or delete it a second time.
                                UtilityHelper.DeleteFile(docShadow.FileName);
                                docShadow = null;
                            }
                        }
                    }
                }
                #endregion
            }
            finally
            {
                // The finally block removes the shadow's temporary file on every exit, including
                // exceptions. It closes the shadow first only if its WordDoc is still open.
                if (docShadow != null)
                {
                    if (docShadow.WordDoc != null)
                    {
                        docShadow.Close();
                    }
                    UtilityHelper.DeleteFile(docShadow.FileName);
                    docShadow = null;
                }
            }
            // End section processing for single section
        }


        /// <summary>
        /// Creates one header or footer part of type headFootType in the main document and, when
        /// isShadow is set, a matching part in the shadow. It then renders the chosen components
        /// into a table, replaces system variables, sets text direction, adds the spacer and
        /// closing paragraph, and records the part relationship ids on the section. A page restart
        /// requested by the header or footer is returned through pageNumRestart.
        /// </summary>
        private void ProcessHeaderFooter(bool isHeader, List<DRAROVIOComponent> vCompList, HeaderFooterValues headFootType, DRAROVIOSection drarovioSection, 
			                                bool reportHasOddEvenComps, WordprocessingHelper.DocumentHolder docHeader, 
                                            WordprocessingHelper.DocumentHolder docHeaderShadow, GeneralDAO dao, ref int pageNumRestart, 
                                            bool isShadow, bool replaceVars, OfficeApps msApps)
        {
            // Components are chosen per part type. A Default part with no components still
            // continues and produces an empty part; a First or Even part with none returns at once
            // and records no part id.
            List<DRAROVIOComponent> chosenComponents = UtilityHelper.ChooseComponentsForHeaderFooter(vCompList, headFootType, reportHasOddEvenComps, drarovioSection.hasFirstSectionComponents);

            // Return early if there are no components to write for this header/footer, but the headFootType is not default ...
            if (chosenComponents.Count == 0 && headFootType != HeaderFooterValues.Default)
            {
                return;
            }

            CommonConstants.RegionType regionType = (isHeader) ? CommonConstants.RegionType.HEADER : CommonConstants.RegionType.FOOTER;
            // The one-letter code, D, E or F, is passed down as hfType so the renderers know which
            // header/footer variant they are writing. Any type other than the three keeps "D".
            string componentCode = "D";

			// Construct the header/footer
			OpenXmlPart headFootPart;
			OpenXmlElement headFootPV;
            DRAROVIOHeaderFooter headFoot;
			
            OpenXmlPart headFootPartShadow = null;
            OpenXmlElement headFootPVShadow = null;
			switch (headFootType)
			{
				case HeaderFooterValues.Default:
                    componentCode = "D";
					break;
				case HeaderFooterValues.Even:
                    componentCode = "E";
					break;
				case HeaderFooterValues.First:
                    componentCode = "F";
					break;
			}
			
			if (isHeader)
			{
				// AddNewPart creates the part and its relationship from the main document part. A
				// new Header becomes its root element, and headFootPV tracks where content is
				// written.
				headFootPart = docHeader.PartDoc.AddNewPart<HeaderPart>(); 
                (headFootPart as HeaderPart).Header = new Header();
                headFootPV = (headFootPart as HeaderPart).Header;
                if (isShadow)
                {
                    headFootPartShadow = docHeaderShadow.PartDoc.AddNewPart<HeaderPart>();
                    (headFootPartShadow as HeaderPart).Header = new Header();
                    headFootPVShadow = (headFootPartShadow as HeaderPart).Header;
                }
				headFoot = drarovioSection.Header;
			}
			else
			{
				headFootPart = docHeader.PartDoc.AddNewPart<FooterPart>();
				(headFootPart as FooterPart).Footer = new Footer();
				headFootPV = (headFootPart as FooterPart).Footer;
                if (isShadow)
                {
                    headFootPartShadow = docHeaderShadow.PartDoc.AddNewPart<FooterPart>();
                    (headFootPartShadow as FooterPart).Footer = new Footer();
                    headFootPVShadow = (headFootPartShadow as FooterPart).Footer;
                }
				headFoot = drarovioSection.Footer;
			}

			// Render the area as a background in the header part set off to one side ...
            ReportSpace drarovioHeadFootSpace = new ReportSpace(drarovioSection, headFoot);
            // The header/footer space is built even when no components were chosen, because its
            // WidthTwips also sizes the spacer table below.
            if (chosenComponents.Count > 0)
            {
                List<ReportSpace> bgSpaceList = new List<ReportSpace> { drarovioHeadFootSpace };

                // CreateHeaderFooterTable returns the element to write into, which replaces
                // headFootPV. SetRoot points the holder at it with the tracker off, so
                // ProcessComponentList writes into this table.
                headFootPV = WordprocessingHelper.CreateHeaderFooterTable(headFoot, drarovioSection, headFootPV);
                docHeader.SetRoot(headFootPV, headFootPart, false, regionType);
                if (isShadow)
                {
                    headFootPVShadow = WordprocessingHelper.CreateHeaderFooterTable(headFoot, drarovioSection, headFootPVShadow);
                    docHeaderShadow.SetRoot(headFootPVShadow, headFootPartShadow, false, regionType);
                }

                // renderLog is null here, so header and footer components never add entries to the
                // render log.
                ProcessComponentList(chosenComponents, bgSpaceList, drarovioSection, null, docHeader, docHeaderShadow, regionType, componentCode, dao,
                    isShadow, null, msApps);

                // Processes all the system variables unique to the header/footer
                int retPageNumRestart = WordprocessingHelper.ReplaceSystemVariables(headFootPV, null, regionType,
                    true, 1, 1, 1, 1, drarovioSection.InternalBookMarkName, _reportDetails, null, replaceVars, null, dao);
                // A restart value from the header or footer is passed back by reference and stored
                // as the section's first page number. The body can still override it later in
                // ProcessSection.
                if (retPageNumRestart != -999)
                {
                    pageNumRestart = retPageNumRestart;
                    drarovioSection.firstPageNum = pageNumRestart;
                }
                if (isShadow)
                {
                    // The main part is always processed and given replaceVars, but the shadow
                    // part's variable replacement is skipped entirely when replaceVars is false.
                    if (replaceVars)
                    {
                        WordprocessingHelper.ReplaceSystemVariables(headFootPVShadow, null, regionType, true, 1, 1, 1, 1,
                            drarovioSection.InternalBookMarkName, _reportDetails, null, replaceVars, null, dao);
                    }
                }
                WordprocessingHelper.SetTextDirection(headFootPV, null);
                if (isShadow)
                {
                    WordprocessingHelper.SetTextDirection(headFootPVShadow, null);
                }
            }

			// Add small spacer rows after the components
			if (isHeader && drarovioSection.TIndTwips > 0)
			{
				// A carriage return paragraph has to be added after the table and before the spacer table that follows it
				if (headFootPV.LastChild != null && (headFootPV.LastChild).GetType() == typeof(Table))
				{
					// The spacer is added only for headers with positive TIndTwips. An invisible
					// paragraph goes in first only when the last child is exactly a Table; the
					// GetType equality check does not match subclasses.
					headFootPV.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
				}
				headFootPV.AppendChild(WordprocessingHelper.CreateSpacerTable((int)drarovioSection.TIndTwips, (int)drarovioHeadFootSpace.WidthTwips));

                if (isShadow)
                {
                    if (headFootPVShadow.LastChild != null && (headFootPVShadow.LastChild).GetType() == typeof(Table))
                    {
                        headFootPVShadow.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                    }
                    headFootPVShadow.AppendChild(WordprocessingHelper.CreateSpacerTable((int)drarovioSection.TIndTwips, (int)drarovioHeadFootSpace.WidthTwips));
                }
			}

			// A carriage return paragraph has to be added at the end of the header - otherwise the document will be invalid
			headFootPV.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
            // The closing paragraph is added for every part, including ones without components, so
            // each part ends with at least one paragraph.
            if (isShadow)
            {
                headFootPVShadow.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
            }

			// Get the relationship Id to apply to the section properties later ...
			string partId = docHeader.PartDoc.GetIdOfPart(headFootPart);
            // GetIdOfPart returns the relationship id from the main document part to this header
            // or footer, and it is stored under its type; an Even footer's id goes to
            // evenFooterPartId. Shadow parts belong to a different package, so their ids are kept
            // separately in headFootPartIdsShadow.
            if (isHeader)
            {
                if (headFootType == HeaderFooterValues.Default)
                {
                    drarovioSection.headFootPartIds.defHeaderPartId = partId;
                }
                if (headFootType == HeaderFooterValues.First)
                {
                    drarovioSection.headFootPartIds.firstHeaderPartId = partId;
                }
                if (headFootType == HeaderFooterValues.Even)
                {
                    drarovioSection.headFootPartIds.evenHeaderPartId = partId;
                }
            }
            else
            {
                if (headFootType == HeaderFooterValues.Default)
                {
                    drarovioSection.headFootPartIds.defFooterPartId = partId;
                }
                if (headFootType == HeaderFooterValues.First)
                {
                    drarovioSection.headFootPartIds.firstFooterPartId = partId;
                }
                if (headFootType == HeaderFooterValues.Even)
                {
                    drarovioSection.headFootPartIds.evenFooterPartId = partId;
                }
            }

            if (isShadow)
            {
                string partIdShadow = docHeaderShadow.PartDoc.GetIdOfPart(headFootPartShadow);
                if (isHeader)
                {
                    if (headFootType == HeaderFooterValues.Default)
                    {
                        drarovioSection.headFootPartIdsShadow.defHeaderPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.First)
                    {
                        drarovioSection.headFootPartIdsShadow.firstHeaderPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.Even)
                    {
                        drarovioSection.headFootPartIdsShadow.evenHeaderPartId = partIdShadow;
                    }
                }
                else
                {
                    if (headFootType == HeaderFooterValues.Default)
                    {
                        drarovioSection.headFootPartIdsShadow.defFooterPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.First)
                    {
                        drarovioSection.headFootPartIdsShadow.firstFooterPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.Even)
                    {
                        drarovioSection.headFootPartIdsShadow.evenFooterPartId = partIdShadow;
                    }
                }
            }
        }


        /// <summary>
        /// Does the same part creation and id bookkeeping as ProcessHeaderFooter, but the only
        /// content is one invisible paragraph. A header or footer type that the section calls for
        /// therefore has a part even when there is nothing to render.
        /// </summary>
        private void CreateEmptyHeaderFooter(bool isHeader, HeaderFooterValues headFootType, DRAROVIOSection drarovioSection, 
                                                WordprocessingHelper.DocumentHolder docHeader, WordprocessingHelper.DocumentHolder docHeaderShadow,
                                                    bool isShadow)
        {
            // Construct the header/footer
            OpenXmlPart headFootPart;
            OpenXmlElement headFootPV;

            OpenXmlPart headFootPartShadow = null;
            OpenXmlElement headFootPVShadow = null;

            if (isHeader)
            {
                headFootPart = docHeader.PartDoc.AddNewPart<HeaderPart>();
                (headFootPart as HeaderPart).Header = new Header();
                headFootPV = (headFootPart as HeaderPart).Header;
                if (isShadow)
                {
                    headFootPartShadow = docHeaderShadow.PartDoc.AddNewPart<HeaderPart>();
                    (headFootPartShadow as HeaderPart).Header = new Header();
                    headFootPVShadow = (headFootPartShadow as HeaderPart).Header;
                }
            }
            else
            {
                headFootPart = docHeader.PartDoc.AddNewPart<FooterPart>();
                (headFootPart as FooterPart).Footer = new Footer();
                headFootPV = (headFootPart as FooterPart).Footer;
                if (isShadow)
                {
                    headFootPartShadow = docHeaderShadow.PartDoc.AddNewPart<FooterPart>();
                    (headFootPartShadow as FooterPart).Footer = new Footer();
                    headFootPVShadow = (headFootPartShadow as FooterPart).Footer;
                }
            }

            // A carriage return paragraph has to be added at the end of the header - otherwise the document will be invalid
            headFootPV.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
            if (isShadow)
            {
                headFootPVShadow.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
            }

            // Get the relationship Id to apply to the section properties later ...
            string partId = docHeader.PartDoc.GetIdOfPart(headFootPart);
            // The id is recorded under the same fields ProcessHeaderFooter uses, so later code
            // cannot tell whether the part is empty or rendered.
            if (isHeader)
            {
                if (headFootType == HeaderFooterValues.Default)
                {
                    drarovioSection.headFootPartIds.defHeaderPartId = partId;
                }
                if (headFootType == HeaderFooterValues.First)
                {
                    drarovioSection.headFootPartIds.firstHeaderPartId = partId;
                }
                if (headFootType == HeaderFooterValues.Even)
                {
                    drarovioSection.headFootPartIds.evenHeaderPartId = partId;
                }
            }
            else
            {
                if (headFootType == HeaderFooterValues.Default)
                {
                    drarovioSection.headFootPartIds.defFooterPartId = partId;
                }
                if (headFootType == HeaderFooterValues.First)
                {
                    drarovioSection.headFootPartIds.firstFooterPartId = partId;
                }
                if (headFootType == HeaderFooterValues.Even)
                {
                    drarovioSection.headFootPartIds.evenFooterPartId = partId;
                }
            }

            if (isShadow)
            {
                string partIdShadow = docHeaderShadow.PartDoc.GetIdOfPart(headFootPartShadow);
                if (isHeader)
                {
                    if (headFootType == HeaderFooterValues.Default)
                    {
                        drarovioSection.headFootPartIdsShadow.defHeaderPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.First)
                    {
                        drarovioSection.headFootPartIdsShadow.firstHeaderPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.Even)
                    {
                        drarovioSection.headFootPartIdsShadow.evenHeaderPartId = partIdShadow;
                    }
                }
                else
                {
                    if (headFootType == HeaderFooterValues.Default)
                    {
                        drarovioSection.headFootPartIdsShadow.defFooterPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.First)
                    {
                        drarovioSection.headFootPartIdsShadow.firstFooterPartId = partIdShadow;
                    }
                    if (headFootType == HeaderFooterValues.Even)
                    {
                        drarovioSection.headFootPartIdsShadow.evenFooterPartId = partIdShadow;
                    }
                }
            }
        }

        /// <summary>
        /// Renders one component list into a separate Word file and returns its path. The file is
        /// named "part_sec", the section number, the partCode and the generated report name under
        /// RootFolder; section 3 with code "X" gives "part_sec3_X_" plus that name. Page size and
        /// margins come from bgSpaceList[0]. The file is closed before the path is returned.
        /// </summary>
        public string CreateDocumentForNonPagingPart(CommonConstants.RegionType regType, int secNo, List<ReportSpace> bgSpaceList,
                                                            DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea, List<DRAROVIOComponent> compList,
                                                            string hfType, RenderLogHelper.RenderLog renderLog, OfficeApps msApps, string partCode, GeneralDAO dao)
        {
            WordprocessingHelper.DocumentHolder docShadow = null;
            WordprocessingHelper.DocumentHolder docHolder = null;
            bool doCaution = false;

            // Get the temporary file part name (no path)
            string partFileName = UtilityHelper.GetFileName(ConfigCodes.ReportFormatWORD2010, _reportDetails.ReportName);

            // Create a new document word document in a new folder ...
            string partFilePath = IOHelper.PathCombine( _reportDetails.RootFolder, "part_sec" + secNo + "_" + partCode + "_" + partFileName );

            
            // This replaces the section's SectionBreaks list, the same list ProcessSection fills
            // and applies.
            drarovioSection.SectionBreaks = new List<SectionBreakTracker>();
            WordprocessingDocument wordDoc = WordprocessingHelper.CreateEmptyWordDocument(partFilePath, null, null);
            try
            {
                docHolder = new WordprocessingHelper.DocumentHolder(partFilePath);
                docHolder.Initialise(wordDoc);
                docHolder.SetRoot(docHolder.Body, docHolder.PartDoc, false, CommonConstants.RegionType.EMPTY);
				#region Body
                try
                {
                    // A shadow is built only for BODY content with more than one background space,
                    // such as an area with flow areas.
                    if (regType == CommonConstants.RegionType.BODY && bgSpaceList.Count > 1)
                    {
                        string partShadowFileName = UtilityHelper.GetFileName(ConfigCodes.ReportFormatWORD2010, _reportDetails.ReportName);
                        string partShadowFilePath = IOHelper.PathCombine( _reportDetails.RootFolder, "sec" + secNo + "_" + partCode + "_" + partShadowFileName );
                        docShadow = new WordprocessingHelper.DocumentHolder(partShadowFilePath);
                        docShadow.Initialise(WordprocessingHelper.CreateEmptyWordDocument(partShadowFilePath, null, null));
                        docShadow.SetRoot(docShadow.Body, docShadow.PartDoc, false, CommonConstants.RegionType.EMPTY);

                        docShadow.Tracker = new WordprocessingHelper.ParagraphTracker();
                        drarovioSection.SectionBreaksShadow = new List<SectionBreakTracker>();
                        doCaution = true;
                    }

                    // Handle the render of each component in the top level list
                    /////////////////////////////////////////////////////////////
                    ProcessComponentList(compList, bgSpaceList, drarovioSection, drarovioArea, docHolder, docShadow, regType, hfType, null, doCaution, renderLog, msApps);

                    // After processing all Components, do the following ...
                    WordprocessingHelper.ReplaceSystemVariables(docHolder.Body, null, docHolder.RegionType,
                        true, 1, 1, 1, 1, drarovioSection.InternalBookMarkName, _reportDetails, null, true, null, dao);
                    // The component list above receives a null dao, so component progress and
                    // warning entries are not logged to the database from this path, while
                    // ReplaceSystemVariables still gets dao. Variables are always replaced here,
                    // since true is passed in place of replaceVars.
                    WordprocessingHelper.SetTextDirection(docHolder.Body, null);
                }
                finally
                {
                    if (docShadow != null)
                    {
                        if (docShadow.WordDoc != null)
                        {
                            docShadow.Close();
                        }
                        UtilityHelper.DeleteFile(docShadow.FileName);
                        docShadow = null;
                    }
                }
                #endregion

				// Add a paragraph to act as an end target for section breaks (Have to bring it out of the 
                // common Add wordprocessingml section properties and the terminating element
				docHolder.Body.AppendChild(WordprocessingHelper.GetSmallParagraph());
                // The small paragraph before the section properties is the end target for section
                // breaks.
                docHolder.Body.AppendChild(WordprocessingHelper.CreateSectionProperties(bgSpaceList[0], false));

                // The holder is closed before the finally block disposes wordDoc. The dispose in
                // finally also runs when rendering throws.
                docHolder.Close();
            }
            finally
            {
                if (wordDoc != null)
                {
                    wordDoc.Dispose();
                }                
            }
            
			return partFilePath;
		}


        /// <summary>
        /// Renders the components in list order at docHolder.Root, and in the shadow when isShadow
        /// is set. Every component is sized first. Runs of side-by-side (SbyS) components are
        /// gathered into one container whose cells each take one component, after which the
        /// original root, space list and region type are restored.
        /// </summary>
        private void ProcessComponentList(List<DRAROVIOComponent> drarovioCompList, List<ReportSpace> bgSpaceList, DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea,
											WordprocessingHelper.DocumentHolder docHolder, WordprocessingHelper.DocumentHolder docHolderShadow, 
											CommonConstants.RegionType regType, string hfType, GeneralDAO dao, bool isShadow,
                                            RenderLogHelper.RenderLog renderLog, OfficeApps msApps)
        {
            // The root, space list and region type at entry are kept, so they can be restored once
            // a side-by-side group ends.
            OpenXmlElement contPointMain = docHolder.Root;
            OpenXmlElement contPointHolder = docHolder.Root;
            OpenXmlElement contPointMainShadow = null;
            OpenXmlElement contPointHolderShadow = null;
            if (isShadow)
            {
                contPointMainShadow = docHolderShadow.Root;
                contPointHolderShadow = docHolderShadow.Root;
            }
            List<ReportSpace> bgSpaceListMain = bgSpaceList;
            CommonConstants.RegionType regTypeMain = regType;
            bool isSideBySide = false;
            List<SideBySide> sbsList = null;
            List<SideBySide> sbsListShadow = null;
            // sbsCount is -1 outside a group and is the index of the current cell inside one.
            // compIndex counts only components that were not skipped as PDF metadata keywords.
            int sbsCount = -1;
            int compIndex = -1;
            int elNum = 0;

            // A null list (for example a TOC with no components) renders nothing.
            if (drarovioCompList != null)    // A table of contents might have no components in it ...
            {
                foreach (DRAROVIOComponent drarovioComp in drarovioCompList)
                {
                    // Every width is computed against bgSpaceList[0] before anything is rendered.
                    // Side-by-side members are computed again at their narrower cell width when
                    // they are reached.
                    UtilityHelper.CalculateComponentWidth(drarovioComp, bgSpaceList[0].WidthTwips, ConfigCodes.ReportFormatWORD2010, false);
                }

                foreach (DRAROVIOComponent drarovioComp in drarovioCompList)
                {
                    // Custom Text Extension ...
                    if(!ProcessComponentPdfMetadataKeywords(drarovioComp))
                    {
                        // Counted makes sure a component that reaches this point more than once is
                        // counted and logged only once, so CurrentCompNo matches TotalComponents.
                        // Components that ProcessComponentPdfMetadataKeywords takes produce no
                        // output at all.
                        if (!drarovioComp.Counted)
                        {
                            drarovioComp.Counted = true;
                            string message = string.Format("Rendering Component {0} of {1} in {2}, {3} of {4} in report: {5}",
                                                                ++elNum, drarovioCompList.Count, regTypeMain.ToString(),
                                                                ++_reportDetails.CurrentCompNo, _reportDetails.TotalComponents, drarovioComp.Name);

                            if (dao != null)
                            {
                                dao.LogComponentLogToDB(_reportDetails, message);
                            }

                            if (log.IsInfoEnabled)
                            {
                                log.Info(message);
                            }
                        }

                        compIndex++;
                        // If a component is found with a non-zero SbyS value, throw all the remaining fixed SbyS components into the list
                        // and then calculate how much space is going to be left for any variable half components at the end
                        if (!isSideBySide && drarovioComp.SbyS > 0)
                        {
                            // The first component with SbyS > 0 opens a group, and one shared id
                            // from GetUId tags every cell. The main and shadow lists get identical
                            // entries, with widths in twips taken from SbySWd and with InsertPoint
                            // still null.
                            int sbsId = (int)_reportDetails.GetUId();
                            isSideBySide = true;
                            sbsCount = 1;
                            sbsList = new List<SideBySide>();
                            sbsList.Add(new SideBySide { InsertPoint = null, WidthTwips = (int)MeasureConverter.PointsToTwips(drarovioComp.SbySWd),
                                DRAROVIOCompStyle = drarovioComp.ComponentStyle, Id = sbsId });
                            if (isShadow)
                            {
                                sbsListShadow = new List<SideBySide>();
                                sbsListShadow.Add(new SideBySide { InsertPoint = null, WidthTwips = (int)MeasureConverter.PointsToTwips(drarovioComp.SbySWd),
                                    DRAROVIOCompStyle = drarovioComp.ComponentStyle, Id = sbsId });
                            }

                            int j = compIndex + 1;
                            // The fixed total starts with the first member's width, and a member
                            // with SbySWd 0 counts as variable width.
                            double spaceTakenByFixedComponents = (int)MeasureConverter.PointsToTwips(drarovioComp.SbySWd);
                            int variableWidthComponents = (drarovioComp.SbySWd == 0) ? 1 : 0;

                            bool end = false;
                            // Each following component is added before the stop test, so the
                            // component that triggers the stop is the last member of the group.
                            // For example, SbyS values 1, 1, 2 make a group of three. A member
                            // with SbyS of 100 or more ends the group unless the next component
                            // shares the opening member's SbyS value.
                            while (j < drarovioCompList.Count && !end)
                            {
                                spaceTakenByFixedComponents += (int)MeasureConverter.PointsToTwips(drarovioCompList[j].SbySWd);
                                variableWidthComponents += (drarovioCompList[j].SbySWd == 0) ? 1 : 0;
                                sbsCount++;
                                sbsList.Add(new SideBySide {InsertPoint = null, WidthTwips = (int)MeasureConverter.PointsToTwips(drarovioCompList[j].SbySWd),
                                                            DRAROVIOCompStyle = drarovioCompList[j].ComponentStyle, Id = sbsId});
                                if (isShadow)
                                {
                                    sbsListShadow.Add(new SideBySide { InsertPoint = null, WidthTwips = (int)MeasureConverter.PointsToTwips(drarovioCompList[j].SbySWd),
                                        DRAROVIOCompStyle = drarovioCompList[j].ComponentStyle, Id = sbsId });
                                }
                                // If a fixed width component is found at value greater or equal to 100 and the next component in the list is not next in the series, jump out of the loop 
                                //to stop adding components to the fixed list
                                if (drarovioCompList[j].SbyS >= 100)
                                {
                                    if (drarovioCompList.Count == j + 1 || drarovioCompList[j + 1].SbyS != drarovioComp.SbyS)
                                    {
                                        end = true;
                                    }
                                }
                                // The list of variable components has ended, jump out of the loop
                                else if (drarovioCompList[j].SbyS != 1)
                                {
                                    end = true;
                                }
                                j++;
                            }
                            // sbsCount was only needed while the group was being built. It goes
                            // back to -1 so that the per-component increment below indexes cells
                            // from 0.
                            sbsCount = -1;

                            
                            // Sset the variable spacing now
                            double spaceTakenByFixedHalves = (double)bgSpaceList[0].WidthTwips;
                            // The available width is shared equally among the zero-width cells.
                            // Width 9000 twips, fixed total 3600 and two variable cells gives
                            // (9000 - 3600) / 2 = 2700 each. When the fixed widths use all the
                            // space or more, the result is 0 or negative and those cells are
                            // skipped.
                            if (variableWidthComponents > 0)
                            {

                                foreach (SideBySide item in sbsList.Where(s => s.WidthTwips == 0))
                                {
                                    item.WidthTwips = (int)((spaceTakenByFixedHalves - spaceTakenByFixedComponents) / variableWidthComponents);
                                }

                                if (isShadow)
                                {
                                    foreach (SideBySide item in sbsListShadow.Where(s => s.WidthTwips == 0))
                                    {
                                        item.WidthTwips = (int)((spaceTakenByFixedHalves - spaceTakenByFixedComponents) / variableWidthComponents);
                                    }
                                }
                            }
                            // The container is built in the current root from sbsList. Each
                            // entry's InsertPoint is then read below as the place where that
                            // member is written.
                            WordprocessingHelper.CreateSBySContainer(sbsList, spaceTakenByFixedHalves, docHolder.Root);
                            if (isShadow)
                            {
                                WordprocessingHelper.CreateSBySContainer(sbsListShadow, spaceTakenByFixedHalves, docHolderShadow.Root);
                            }
                        }

                        bool okToProcessComp = true;
                        // If doing side by side ... Set the holders for the current component
                        if (isSideBySide)
                        {
                            // Each component in the group moves to the next cell. Only a positive
                            // width lets it render, into that cell, with its own one-cell space
                            // list, SBYS region type and recalculated width. A cell of 0 or less
                            // is skipped but still used up.
                            sbsCount++;
                            if (sbsList[sbsCount].WidthTwips > 0)
                            {
                                contPointHolder = sbsList[sbsCount].InsertPoint;
                                if (isShadow)
                                {
                                    contPointHolderShadow = sbsListShadow[sbsCount].InsertPoint;
                                }
                                bgSpaceList = new List<ReportSpace> { new ReportSpace(sbsList[sbsCount].WidthTwips, bgSpaceList[0].HeightTwips) };
                                regType = CommonConstants.RegionType.SBYS;

                                drarovioComp.ComponentStyle.SideBySideContainer = sbsList[sbsCount];
                                UtilityHelper.CalculateComponentWidth(drarovioComp, bgSpaceList[0].WidthTwips, ConfigCodes.ReportFormatWORD2010, true);
                            }
                            else
                            {
                                okToProcessComp = false;
                            }
                        }
                        
                        // The holder is re-pointed before every component: to the cell inside a
                        // group, otherwise to the root held in contPointHolder. The holder's part,
                        // tracker flag and region type are kept.
                        docHolder.SetRoot(contPointHolder, docHolder.PartRoot, docHolder.UseTracker, docHolder.RegionType);
                        if (isShadow)
                        {
                            docHolderShadow.SetRoot(contPointHolderShadow, docHolderShadow.PartRoot, docHolderShadow.UseTracker, docHolderShadow.RegionType);
                        }

                        // isFirstComp and isLastComp come from compIndex, compared with 0 and with
                        // the full list count.
                        if (okToProcessComp)
                        {
							// Handle the component
                            ////////////////////////////////////////////////////
                            ProcessComponent(drarovioComp, bgSpaceList, drarovioSection, drarovioArea, docHolder, docHolderShadow, regType, hfType,
                                              (compIndex == 0), (compIndex == drarovioCompList.Count - 1), isShadow, renderLog, msApps, dao);

                            // hasHeaderFooterComponents records that at least one component was
                            // actually rendered into a header or footer.
                            if (regTypeMain == CommonConstants.RegionType.HEADER || regTypeMain == CommonConstants.RegionType.FOOTER)
                            {
                                drarovioSection.hasHeaderFooterComponents = true;
                            }
                        }

                        if (isShadow)
                        {
                            // The shadow holder is re-read from the shadow root after each
                            // component.
                            contPointHolderShadow = docHolderShadow.Root;
                        }

                        if (isSideBySide) // Add a spacer and reset the holders after each component
                        {
                            // Insert a paragraph so that any DropDown Tables are considered positioned in the document
                            contPointHolder.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                            // Each cell gets an invisible paragraph after its component, in the
                            // shadow too.
                            if (isShadow)
                            {
                                contPointHolderShadow.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                            }

                            // After the last cell, each member's left edge is worked out from a
                            // running offset. With cells 2700 and 3600, a left-aligned first
                            // member with left indent 100 gives 100; a right-aligned second
                            // member, 3000 twips wide with no right indent, gives 2700 + 3600 - 0
                            // - 3000 = 3300. Centred members use offset + width/2 - (actual + left
                            // + right indents)/2.
                            if (sbsCount == sbsList.Count - 1)
                            {
                                double localWidth = 0;
                                foreach (SideBySide item in sbsList)
                                {
                                    switch (item.DRAROVIOCompStyle.ComponentAlignment.ToLower())
                                    {
                                        case ConfigCodes.AlignmentRight:
                                            item.CompLeftEdgeTwips = localWidth + item.WidthTwips - item.DRAROVIOCompStyle.ComponentRIndTwips -
                                                                    item.DRAROVIOCompStyle.ComponentActualWidthTwips;
                                            break;
                                        case ConfigCodes.AlignmentCentre:
                                            item.CompLeftEdgeTwips = localWidth + (item.WidthTwips / 2) - ((item.DRAROVIOCompStyle.ComponentActualWidthTwips +
                                                                    item.DRAROVIOCompStyle.ComponentLIndTwips + item.DRAROVIOCompStyle.ComponentRIndTwips) / 2);
                                            break;
                                        default: // Left
                                            item.CompLeftEdgeTwips = localWidth + item.DRAROVIOCompStyle.ComponentLIndTwips;
                                            break;
                                    }
                                    // The style reference is dropped once its edge is known, and
                                    // the group state is then reset to the values saved at entry.
                                    item.DRAROVIOCompStyle = null;
                                    localWidth = localWidth + item.WidthTwips;
                                }

                                sbsList = null;
                                sbsListShadow = null;
                                sbsCount = -1;
                                isSideBySide = false;

                                docHolder.Root = contPointMain;
                                contPointHolder = docHolder.Root;
                                if (isShadow)
                                {
                                    docHolderShadow.Root = contPointMainShadow;
                                    contPointHolderShadow = docHolderShadow.Root;
                                }
                                bgSpaceList = bgSpaceListMain;
                                regType = regTypeMain;
                            }
                        }
                    }// end if not PdfExtension Key (ie. ignore output)
                } // End For Each component loop
            }
        }


        /// <summary>
        /// Renders one component into docHolder, and into docHolderShadow when isShadow is set. It
        /// wraps the output in red-warning marks when errors occur, adds keep-with-next, caption
        /// and footnotes, logs cautions when the component goes past its space, and for body
        /// shadows checks the fit in the area. Exceptions from the type renderers are caught and
        /// turned into component errors and warnings.
        /// </summary>
        private void ProcessComponent(DRAROVIOComponent drarovioComp, List<ReportSpace> bgSpaceList, DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea,
                                        WordprocessingHelper.DocumentHolder docHolder, WordprocessingHelper.DocumentHolder docHolderShadow,
                                        CommonConstants.RegionType regType, string headFootType, bool isFirstComp, bool isLastComp, bool isShadow,
                                        RenderLogHelper.RenderLog renderLog, OfficeApps msApps, GeneralDAO dao)
        {
            RestartHelper.CheckForRestart();

            bool needRedWarningEnd = false;
            List<string> newErrorList = new List<string>();


            // Should any component add errors (red warning in the document)?
            // If so, put the red side bar around it and add a counter to the log that the PDF stuff can pick up ....
            if (_reportDetails.FinalOutputFormat != ConfigCodes.ReportFormatTHUMBNAIL && _reportDetails.FinalOutputFormat != ConfigCodes.ReportFormatSECTTHUMBNAIL)
            {
                // Caution and red-warning handling is skipped for thumbnail output. Data cautions
                // raise the report-wide HasCautions flag.
                if (drarovioComp.ComponentData != null && drarovioComp.ComponentData.HasCautions)
                {
                    _reportDetails.HasCautions = true;
                }

                // Checks if the current component had data retieval error ie, the component has warnings related to Database retrieval
                if (drarovioComp.ComponentData != null && drarovioComp.ComponentData.HasWarnings && _reportDetails.ErrorMessageFlag == 1)
                {
                    // The start mark is written only when the data has warnings and
                    // ErrorMessageFlag is 1. Its return value decides whether the end mark below
                    // must be written even if no new errors are collected.
                    needRedWarningEnd = WordprocessingHelper.InsertRedWarningStart(docHolder, drarovioComp, renderLog, bgSpaceList[0].WidthTwips, headFootType, regType);
                    if (isShadow)
                    {
                        WordprocessingHelper.InsertRedWarningStart(docHolderShadow, drarovioComp, null, -1, null, regType);
                    }
                }
            }
            // End section for issuing red errors

            bool doToc = ((drarovioComp.ComponentStyle.TOCText == "" || drarovioComp.ComponentStyle.TOCEntry == null) ? true : false);
            // doToc starts true when there is no TC entry to write. When it is false, a TC code is
            // still owed, and the first renderer that writes it sets the shared ref flag to true.
            TOCEntry tc = drarovioComp.ComponentStyle.TOCEntry;
            // CurrrentXLRow goes back to 1 for every component.
            _reportDetails.CurrrentXLRow = 1;

            ParagraphProperties keepNextPPToBeReset = null;
            ParagraphProperties keepNextPPToBeResetShadow = null;
            bool hasPrecedingHeading = false;

            try
            {
                // A component type outside these cases throws inside the try, so the catch below
                // handles it like any other rendering failure.
                switch (drarovioComp.Type)
                {
                    case ConfigCodes.TypeBarChart:
                    case ConfigCodes.TypeColumnChart:
                    case ConfigCodes.TypeLineChart:
                    case ConfigCodes.TypePieChart:
                    case ConfigCodes.TypeScatterChart:
                    case ConfigCodes.TypeStockChart:
                        
                        #region Component Type "Charts"
                        {
                            Dictionary<string, DocumentFormat.OpenXml.Packaging.ImagePart> images = new Dictionary<string, DocumentFormat.OpenXml.Packaging.ImagePart>();
                            string metafileFormat = null;
                            // Only the tenancy value "1" renders charts as images. The EMF
                            // metafile format is then chosen for Word and PowerPoint preliminary
                            // formats, and every other format passes null.
                            bool renderChartsAsImages = ConfigurationHelper.GetLocalValue(_reportDetails.TenancyCd, "DoChartsAsImages", "0").Equals("1");
                            if (renderChartsAsImages)
                            {
                                string finalFormat = _reportDetails.PreliminaryOutputFormat;
                                switch (finalFormat)
                                {
                                    case ConfigCodes.ReportFormatWORD:
                                    case ConfigCodes.ReportFormatWORD2010:
                                    case ConfigCodes.ReportFormatPPT:
                                    case ConfigCodes.ReportFormatPPT2010:
                                        metafileFormat = ConfigCodes.MetafileFormatEMF;
                                        break;
                                }
                            }
                            // RenderChart returns an empty string on success. Any other text
                            // becomes a component error and sets HasWarnings, and rendering
                            // continues with the chart file that exists.
                            string localMessage = ChartRenderer.RenderChart(msApps, drarovioComp, images, _resourceCache, _reportDetails, metafileFormat);
                            if (localMessage != "")
                            {
                                newErrorList.Add(localMessage);
                                _reportDetails.HasWarnings = true;
                            }

                            // Add the preceding heading if required ....
                            if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                            {
                                Table precedingHeading = WordprocessingHelper.CreatePrecedingHeading(drarovioComp, docHolder, _reportDetails, regType,
                                                                                                        headFootType, false, null, renderLog, msApps);
                                WordprocessingHelper.InsertTable(docHolder, null, precedingHeading, null, ref doToc, tc, renderLog);
                            }


                            // Start the renderlog mark for the curernt chart
                            if (renderLog != null)
                            {
                                // The render-log entry uses the chart style's background height
                                // and width in twips, and start and end marks surround the chart's
                                // output.
                                DRAROVIOChartStyle chartStyle = drarovioComp.ComponentStyle as DRAROVIOChartStyle;
                                renderLog.LogComponent(drarovioComp, null, MeasureConverter.PointsToTwips(chartStyle.Default.BGHtPts),
                                    MeasureConverter.PointsToTwips(chartStyle.Default.BGWdPts), 0, 0, 0, 0, 0, 0, null, 1, headFootType, regType);

                                WordprocessingHelper.InsertRenderLogStartMark(docHolder.Root, renderLog);
                            }


                            // Create the drawing object - used either in the attached existing round trip processed EMF file
                            // or using the newly rendered one from data ....
                            Paragraph p = null;
                            Drawing d = null;
                            double cx = 0;
                            double cy = 0;
                            if (renderChartsAsImages)
                            {
                                // Ok, so we intend to render the chart dynamically using the EMF output format from xlsx ...

                                // We are about to drive a COM component with both the input and output file on a shared 
                                // locked network resource. So we need to lock other threads from simultaneously driving
                                // the file access ....
                                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                {
                                    // The metafile is opened under the global mutex because the
                                    // chart file sits on a shared resource. Only its pixel size
                                    // and resolution are read, converted to EMU, and the file
                                    // handle is released in finally.
                                    System.Drawing.Imaging.Metafile img = new System.Drawing.Imaging.Metafile(drarovioComp.filePath);
                                    try
                                    {
                                        cx = MeasureConverter.PixelsToEMU(img.Width, img.HorizontalResolution);
                                        cy = MeasureConverter.PixelsToEMU(img.Height, img.VerticalResolution);
                                    }
                                    finally
                                    {
                                        img.Dispose();
                                        img = null;
                                    }
                                } // Release the lock on the global mutex

                                uint localImgRefId;
                                Drawing newImg = WordprocessingHelper.CreateInlineDrawing(docHolder, cx, cy, drarovioComp.filePath, _reportDetails, out localImgRefId, true);
                                // The inline drawing embeds the file at the measured size. The
                                // shadow pass below reuses cx and cy without opening the file
                                // again.
                                d = newImg;
                            }
                            else
                            {
                                // Without image rendering, the chart file is attached as a chart
                                // drawing in the holder's part.
                                d = WordprocessingHelper.GetChartDrawing(drarovioComp.filePath, drarovioComp.Id, docHolder.PartRoot, drarovioComp.ComponentStyle as DRAROVIOChartStyle);

                            }
                            if (d != null)
                            {
                                p = new WordprocessingHelper.JALVOROParagraph(); // GUID - need this carriage return to work with the big paragraph
                                // The TC code goes into the chart's own paragraph, and only once.
                                // The paragraph becomes the tracker's current paragraph.
                                if (!doToc)
                                {
                                    WordprocessingHelper.InsertTCCode(p, tc, docHolder);
                                    doToc = true;
                                }
                                p.AppendChild(new Run(d));
                                docHolder.Root.AppendChild(p);
                                if (docHolder.GetTracker() != null && p != null)
                                {
                                    docHolder.GetTracker().Paragraph = p;
                                }
                            }
                            // End the renderlog mark for the curernt chart
                            if (renderLog != null)
                            {
                                WordprocessingHelper.InsertRenderLogEndMark(docHolder.Root, renderLog);
                            }

                            // Do a shadow for BODY output to know if page overflow, single page and no data message caution is applicable
                            if (isShadow)
                            {
                                // The shadow gets the same heading and drawing, without a render
                                // log and without a TC code.
                                if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                                {
                                    Table precedingHeading2 = WordprocessingHelper.CreatePrecedingHeading(drarovioComp, docHolderShadow, _reportDetails, regType,
                                                                                                                headFootType, false, null, null, msApps);
                                    WordprocessingHelper.InsertTable(docHolderShadow, null, precedingHeading2, null, ref doToc, tc, null);
                                }

                                // Create the drawing object - used either in the attached existing round trip processed EMF file
                                // or using the newly rendered one from data ....
                                if (renderChartsAsImages)
                                {
                                    // Ok, so we intend to render the chart dynamically using the EMF output format from xlsx ...
                                    // The lock on the file access has taken place already on the main document

                                    uint localImgRefId2;
                                    Drawing newImg = WordprocessingHelper.CreateInlineDrawing(docHolderShadow, cx, cy,
                                                                                                drarovioComp.filePath, _reportDetails, out localImgRefId2, true);
                                    d = newImg;
                                }
                                else
                                {
                                    d = WordprocessingHelper.GetChartDrawing(drarovioComp.filePath, drarovioComp.Id, docHolderShadow.PartRoot,
                                                                                drarovioComp.ComponentStyle as DRAROVIOChartStyle);
                                }
                                if (d != null)
                                {
                                    p = new WordprocessingHelper.JALVOROParagraph(); // GUID - need this carriage return to work with the big paragraph
                                    p.AppendChild(new Run(d));
                                    docHolderShadow.Root.AppendChild(p);

                                    if (docHolderShadow.GetTracker() != null && p != null)
                                    {
                                        docHolderShadow.GetTracker().Paragraph = p;
                                    }
                                }
                            } // End the  // Do a shadow for BODY output

                            break;
                        }
                        #endregion        

                    case ConfigCodes.TypeText:
                        // The text and grid renderers receive both holders and isShadow and write
                        // the shadow themselves. The TOC and imported-file renderers below are
                        // called a second time for the shadow.
                        WordTextRenderer.RenderText(bgSpaceList, drarovioComp, drarovioSection, drarovioArea, docHolder, docHolderShadow, _reportDetails,
                                                    _resourceCache, tc, ref doToc, regType, headFootType, renderLog, isShadow, msApps);
						break;

                    case ConfigCodes.TypeGrid:
                        WordGridRenderer.RenderGrid(msApps, bgSpaceList, drarovioComp, drarovioSection, drarovioArea, docHolder, docHolderShadow, _reportDetails, _resourceCache,
                                                          ref doToc, tc, regType, headFootType, isShadow, renderLog, dao);
						break;

                    case ConfigCodes.TypeTOC:
                    case ConfigCodes.TypeDefTOC:
					    // doToc is passed by reference to both calls, so the shadow call sees
					    // whatever the main call left.
					    WordTOCRenderer.RenderTOC(drarovioComp, docHolder, bgSpaceList, _reportDetails, tc, ref doToc, regType, headFootType, renderLog, msApps);
                        if (isShadow)
                        {
                            WordTOCRenderer.RenderTOC(drarovioComp, docHolderShadow, bgSpaceList, _reportDetails, tc, ref doToc, regType, headFootType, null, msApps);
                        }
						break;
                    
                    case ConfigCodes.TypeRAW:
						// The last argument is false for the main document and true for the
						// shadow, and the shadow call gets no render log.
						WordImportedFileRenderer.RenderImportedFile(msApps, bgSpaceList, drarovioComp, drarovioSection, docHolder, _reportDetails, _resourceCache, 
																	tc, ref doToc, regType, headFootType, isFirstComp, isLastComp, renderLog, false);
                        if (isShadow)
                        {
                            WordImportedFileRenderer.RenderImportedFile(msApps, bgSpaceList, drarovioComp, drarovioSection, docHolderShadow, _reportDetails, _resourceCache,
                                                                tc, ref doToc, regType, headFootType, isFirstComp, isLastComp, null, true);
                        }
						break;

					default:
                        log.Error("Component of unknown type:" + drarovioComp.Type + " in report " + _reportDetails);
						throw new MidalinFatalException("Component of unknown type:" + drarovioComp.Type + " in report " + _reportDetails);
                }

                # region Keep with next
                // Turn on keep next (but only if true below a header or footer)
                keepNextPPToBeReset = WordprocessingHelper.GetLastParagraphProperties(docHolder.Root);
                // KeepNext is set on the last paragraph the component produced, so Word keeps it
                // on the same page as a caption that follows. It is removed again after the
                // caption step.
                if (keepNextPPToBeReset != null)
                {
                    keepNextPPToBeReset.KeepNext = new KeepNext();
                }
                if (isShadow)
                {
                    keepNextPPToBeResetShadow = WordprocessingHelper.GetLastParagraphProperties(docHolderShadow.Root);
                    if (keepNextPPToBeResetShadow != null)
                    {
                        keepNextPPToBeResetShadow.KeepNext = new KeepNext();
                    }
                }
                #endregion

                #region Caption
                // Add the caption if required ....
                if (drarovioComp.ComponentStyle.Caption != null && drarovioComp.ComponentStyle.Caption.Show)
                {
                    // Normally show caption even if warning is true, but for charts the warning shows on the chart and not the component
                    // itself and so need to NOT show the caption in that case
                    if (!drarovioComp.showNoDataMsg || (drarovioComp.showNoDataMsg && !drarovioComp.ComponentStyle.NoData.HideCp))
                    {
                        // The caption is shown unless the no-data message is showing and
                        // NoData.HideCp is set. Adding it sets hasPrecedingHeading, which changes
                        // which paragraph has KeepNext cleared later.
                        Table caption = WordprocessingHelper.CreateCaption(drarovioComp, docHolder, _reportDetails, regType, headFootType,
                                                                            false, renderLog, msApps);
                        WordprocessingHelper.InsertTable(docHolder, null, caption, null, ref doToc, tc, renderLog);
                        hasPrecedingHeading = true;

                        // Do the shadow caption if required (no render log needed) ...
                        if (isShadow)
                        {
                            Table caption2 = WordprocessingHelper.CreateCaption(drarovioComp, docHolderShadow, _reportDetails, regType,
                                                                                headFootType, false, null, msApps);
                            WordprocessingHelper.InsertTable(docHolderShadow, null, caption2, null, ref doToc, tc, null);
                        }
                    }
                }
                #endregion

                # region Footnotes
                // Insert the footnote if required .... at this inner level in cases where footnote symbols were involved ...
                if (drarovioComp.compFootnoteCache.Count > 0)
                {
                    // Component footnotes are inserted right after the component, using its width.
                    // The shadow copy gets no render log and no width.
                    WordprocessingHelper.InsertFootnotesInRoot(docHolder.Root, docHolder, drarovioComp.compFootnoteCache, _reportDetails, drarovioComp,
                                                                renderLog, bgSpaceList[0].WidthTwips, headFootType, regType, true, false, msApps);
                    if (isShadow)
                    {
                        WordprocessingHelper.InsertFootnotesInRoot(docHolderShadow.Root, docHolderShadow, drarovioComp.compFootnoteCache, _reportDetails, null,
                                                                null, -1, null, regType, true, false, msApps);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // Non-fatal exceptions log a warning and others log an error. Either way the
                // message joins this component's error list and sets HasWarnings, so the
                // red-warning end mark below shows it. CheckForOfficeError receives the exception.
                if(ex is MidalinNonFatalException)
                {
                    log.Warn("Error processing component " + drarovioComp.Name + " in report " + _reportDetails + " : " + ex.Message);
                }
                else
                {
                    log.Error("Error processing component " + drarovioComp.Name + " in report " + _reportDetails + " : " + ex.Message, ex);
                }
                    
            
                newErrorList.Add(ex.Message);
                RestartHelper.CheckForOfficeError(ex);
                _reportDetails.HasWarnings = true;

                // Exception should only be thrown at the parent level = ie. a call to ReportBuilder that receives
                // the whole blocked report, rather than each individual component
            }

            // Errors the component recorded on itself are added to those collected here.
            newErrorList.AddRange(drarovioComp.NewErrorList);

            // Should any component add errors (red warning in the document)?
            // If so, put the red side bar around it and add a counter to the log that the PDF stuff can pick up ....
            if (_reportDetails.FinalOutputFormat != ConfigCodes.ReportFormatTHUMBNAIL && _reportDetails.FinalOutputFormat != ConfigCodes.ReportFormatSECTTHUMBNAIL)
            {
                // An end mark is written when a start mark was placed or when any error was
                // collected. Without dao, only a log4net warning is written.
                if (needRedWarningEnd || newErrorList.Count > 0)
                {
                    // Stop the inserted parts being added to the top level document at the component processing level
                    WordprocessingHelper.InsertRedWarningEnd(docHolder, newErrorList, drarovioComp, renderLog, bgSpaceList[0].WidthTwips, headFootType, regType);
                    if (isShadow)
                    {
                        WordprocessingHelper.InsertRedWarningEnd(docHolderShadow, newErrorList, null, null, -1, null, regType);
                    }

                    _reportDetails.HasWarnings = true;
                    if (dao != null)
                    {
                        dao.LogComponentLogToDB(_reportDetails, drarovioComp);
                    }
                    else
                    {
                        log.Warn("No database logging supported by this component " + drarovioComp.Name + " in report " + _reportDetails + ". Database logging is deactivated");
                    }
                }
            }
            // End section for issuing red errors

            // Turn of keep next for the last row ...
            if (hasPrecedingHeading)
            {
                // With a caption, KeepNext is cleared on the caption's last paragraph, so the
                // component's own paragraph keeps KeepNext and stays with its caption. Without a
                // caption, KeepNext is cleared on the same paragraph that set it.
                keepNextPPToBeReset = WordprocessingHelper.GetLastParagraphProperties(docHolder.Root);
            }
            if (keepNextPPToBeReset != null)
            {
                keepNextPPToBeReset.KeepNext = null;
            }
            if (isShadow)
            {
                if (hasPrecedingHeading) 
                {
                    keepNextPPToBeResetShadow = WordprocessingHelper.GetLastParagraphProperties(docHolderShadow.Root);
                }
                if (keepNextPPToBeResetShadow != null)
                {
                    keepNextPPToBeResetShadow.KeepNext = null;
                }
            }
            
            // Comp Out Of Bounds Caution Log ...
            if (drarovioComp.ComponentStyle.ComponentFinalActualWidthTwips > drarovioComp.ComponentStyle.ComponentAvailableWidthTwips ||
                drarovioComp.ComponentStyle.ComponentFinalActualHeightTwips > drarovioComp.ComponentStyle.ComponentAvailableHeightTwips ||
                (drarovioArea != null && drarovioArea.AvailableSpaceOveflow))
            {
                // Going past the available width or height, or an area already overflowing, only
                // logs here. For an area, it also sets AvailableSpaceOveflow, which the shadow
                // check reads as a caution.
                if (drarovioArea != null)
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn(string.Format("Component ‘{0}’ in section ‘{1}’ does not fit in area‘{2}'", drarovioComp.Name, drarovioSection.Name, drarovioArea.Id));
                    }
                    drarovioArea.AvailableSpaceOveflow = true;
                }
                else
                {
                    if (log.IsWarnEnabled)
                    {
                        log.Warn(string.Format("Component ‘{0}’ in section ‘{1}’ does not fit in available space", drarovioComp.Name, drarovioSection.Name));
                    }
                }
            }


            // Shadow processing for the body only when the report requires it ...
            if (_reportDetails.RDOStyle.AlertBehaviour != ConfigCodes.AlertBehaviourSINGLE || !_reportDetails.HasCautions)
            {
                // The fit check runs per body component for NotFitArea reports outside PPT2010,
                // and only while cautions may still be raised.
                if (isShadow && _reportDetails.RDOStyle.NotFitArea && regType == CommonConstants.RegionType.BODY && _reportDetails.OwningFormat != ConfigCodes.ReportFormatPPT2010)
                {
                    // Ensures that section does not start on the same page as the end of the current component ...
                    docHolderShadow.Root.AppendChild(WordprocessingHelper.CreateTextParagraph(@"{CIP}", "2"));
                    // The shadow is given a closing paragraph, section breaks and properties (no
                    // restart, final-section flag) so it can be closed as a valid document and
                    // measured.
                    docHolderShadow.Root.AppendChild(WordprocessingHelper.GetSmallParagraph());

                    // Then create wordprocessingml section properties and the terminating element
                    WordprocessingHelper.ProcessSectionBreaks(drarovioSection.SectionBreaksShadow, drarovioSection, docHolderShadow.PartDoc, -999, true);
                    WordprocessingHelper.InsertMainSectionProperties(drarovioSection, docHolderShadow.PartDoc, -999, true, true);
                    docHolderShadow.Close();

                    try
                    {
                        // A caution is raised when Office reports the insertion point outside the
                        // area or when the area's overflow flag is already set.
                        bool outsideChk = OfficeHelper.IsInsertionPointOutsideArea(msApps, docHolderShadow, drarovioArea);
                        // 'Yes I'm checking both ..... just in case we want to revert to bounds flag only ....
                        if (outsideChk || drarovioArea.AvailableSpaceOveflow)
                        {
                            // Caution Log ...
                            _reportDetails.HasCautions = true;
                            if (dao != null)
                            {
                                dao.LogComponentErrToDB(_reportDetails, string.Format("Component ‘{0}’ in section ‘{1}’ does not fit in area‘{2}'", drarovioComp.Name, drarovioSection.Name, drarovioArea.Id));
                            }
                        }
                    }
                    finally
                    {
                        // The shadow is reopened even if the check throws. When Restore returns
                        // true, the section break just added for measuring is removed, so the next
                        // component's check does not count it twice.
                        bool restart = docHolderShadow.Restore();
                        if (restart)
                        {
                            drarovioSection.SectionBreaksShadow.RemoveAt(drarovioSection.SectionBreaksShadow.Count - 1);
                        }
                    }
                }
            }// end if rule for shadow processing through the body
        }


        /// <summary>
        /// Turns the rendered document at InFilePath into the final format and sets OutFilePath.
        /// For a Word 2003 target, Office saves a .doc copy. Every branch except HTML and Word 2010
        /// without reference updates writes progress through dao, so dao must be non-null for them.
        /// </summary>
        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao)
        {
            RestartHelper.CheckForRestart();

			switch(_reportDetails.FinalOutputFormat)
			{
                // HTML needs no conversion here and leaves OutFilePath unchanged.
                case ConfigCodes.ReportFormatHTML:
					break;

				case ConfigCodes.ReportFormatWORD:
					//Create Log report of conversion time
					dao.LogComponentLogToDB(_reportDetails, "Word 2003 Conversion Started");

                    // Doing a null processing convert to Word 2003 version of Word ...
                    _reportDetails.OutFilePath = OfficeHelper.SaveWordAsDifferentVersion(msApps, _reportDetails.InFilePath, ".doc", msApps._saveWordFormat, _reportDetails.UpdateRefs);

                    //Create Log report of conversion time
                    dao.LogComponentLogToDB(_reportDetails, "Word 2003 Conversion Completed");
					break;

                // Word 2010 output goes through Office only when references must be updated.
                // Otherwise the rendered file is itself the output.
                case ConfigCodes.ReportFormatWORD2010:
                    // Update fields if required ....
                    if (_reportDetails.UpdateRefs)
                    {
                        dao.LogComponentLogToDB(_reportDetails, "Update References Started");

                        _reportDetails.OutFilePath = OfficeHelper.SaveWordAsDifferentVersion(msApps, _reportDetails.InFilePath, ".docx", msApps._saveWordXMLFormat, _reportDetails.UpdateRefs);

                        //Create Log report of conversion time
                        dao.LogComponentLogToDB(_reportDetails, "Update References Completed");
                    }
                    else
                    {
                        _reportDetails.OutFilePath = _reportDetails.InFilePath;
                    }
                    break;
                
                case ConfigCodes.ReportFormatPDF:
                    // If the whole document is to be replaced just let it fall through to the conversion
                    if (_reportDetails.ReplaceWholeDoc != null)
                    {
                        // With a replacement document, CreateReportDocument already set
                        // OutFilePath to the copied file, so nothing is converted here.
                        break;
                    }
                    
                    // Do field update before final conversion
                    bool isWord = ConfigurationHelper.GetLocalValue(_reportDetails.TenancyCd, "UpdateRefsForPDF", "0").Equals("1");

                    // References are updated before PDF conversion only when the report asks for
                    // it and the tenancy value "UpdateRefsForPDF" is "1".
                    if (_reportDetails.UpdateRefs && isWord)
                    {
                        // Doing a null processing convert to Word 2010 version of Word ...
                        dao.LogComponentLogToDB(_reportDetails, "Update References Started");

                        _reportDetails.OutFilePath = OfficeHelper.SaveWordAsDifferentVersion(msApps, _reportDetails.InFilePath, ".docx", msApps._saveWordXMLFormat, _reportDetails.UpdateRefs);

                        //Create Log report of conversion time
                        dao.LogComponentLogToDB(_reportDetails, "Update References Completed");
                    }

                    //Create Log report of conversion time
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Started");

                    // Update the PDF Page Map(s) if there are any Pdf Map components (reactivated for PDF output May 2016)
                    if ((_reportDetails.RDOStyle.PDFPageMapFull != null && _reportDetails.RDOStyle.PDFPageMapFull.Count > 0) ||
                            (_reportDetails.RDOStyle.PDFPageMapOverlay != null && _reportDetails.RDOStyle.PDFPageMapOverlay.Count > 0) ) 
                    {
                        // Page maps are completed in the Word document before conversion. The
                        // matching PDF page merges run on the converted file afterwards.
                        OfficeHelper.CompletePDFPageMap(msApps, _reportDetails.InFilePath, _reportDetails.RDOStyle.PDFPageMapOverlay, _reportDetails.RDOStyle.PDFPageMapFull);
                    }

                    // Do the conversion ...
                    _reportDetails.OutFilePath = NeeviaPDFHelper.getInstance().ConvertToPDF(_reportDetails.InFilePath, _reportDetails.OutputFormatVariation, ThreadLockHelper.Instance.GetGlobalMutex(), _reportDetails.Keywords);

                    //Create Log report of conversion time
                    if ((_reportDetails.RDOStyle.PDFPageMapFull != null && _reportDetails.RDOStyle.PDFPageMapFull.Count > 0) ||
                        (_reportDetails.RDOStyle.PDFPageMapOverlay != null && _reportDetails.RDOStyle.PDFPageMapOverlay.Count > 0))
                    {
                        // Overlay merging runs before full-page merging, each only when its map
                        // has entries.
                        dao.LogComponentLogToDB(_reportDetails, "PDF Page Merging Started");
                        if (_reportDetails.RDOStyle.PDFPageMapOverlay != null && _reportDetails.RDOStyle.PDFPageMapOverlay.Count > 0)
                        {
                            NeeviaPDFHelper.getInstance().MergePDFPages2(_reportDetails.OutFilePath, _reportDetails.RootFolder, _reportDetails.RDOStyle.PDFPageMapOverlay, _reportDetails);
                        }
                        if (_reportDetails.RDOStyle.PDFPageMapFull != null && _reportDetails.RDOStyle.PDFPageMapFull.Count > 0)
                        {
                            NeeviaPDFHelper.getInstance().MergePDFPages3(_reportDetails.OutFilePath, _reportDetails.RootFolder, _reportDetails.RDOStyle.PDFPageMapFull);
                        }
                        dao.LogComponentLogToDB(_reportDetails, "PDF Page Merging Completed");
                    }

                    //Create Log report of conversion time
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Completed");
                    break;

                case ConfigCodes.ReportFormatPS:
                    //Create Log report of conversion time
                    dao.LogComponentLogToDB(_reportDetails, "PostScript Conversion Started");

                    // Do the conversion ...
                    _reportDetails.OutFilePath = NeeviaPDFHelper.getInstance().ConvertToPostScript(_reportDetails.InFilePath, _reportDetails.RootFolder, ThreadLockHelper.Instance.GetGlobalMutex());

                    //Create Log report of conversion time
                    dao.LogComponentLogToDB(_reportDetails, "PostScript Conversion Completed");

                    // PostScript output comes from the same helper under the global mutex, and the
                    // result path it returns becomes OutFilePath.
                    break;

                case ConfigCodes.ReportFormatTHUMBNAIL:
                case ConfigCodes.ReportFormatSECTTHUMBNAIL:
                    dao.LogComponentLogToDB(_reportDetails, "Thumbnail Conversion Started");

                    // Set the toc code and ratio if reduced on the document protperties for a thumbnail
                    if (_reportDetails.FinalOutputFormat == ConfigCodes.ReportFormatTHUMBNAIL)
                    {
                        // Only the full thumbnail is prepared in Office first; the section
                        // thumbnail is converted as it is.
                        OfficeHelper.PrepareThumbnail(msApps, _reportDetails.InFilePath, _reportDetails);
                    }
                    // Convert to PNG file
                    string pngFilePath = NeeviaPDFHelper.getInstance().ConvertToThumbnail(_reportDetails.InFilePath, _reportDetails.RootFolder,
                                                                                            ThreadLockHelper.Instance.GetGlobalMutex());

                    // The PNG produced by the helper is then written to OutFilePath in one of two
                    // ways: green-screen processing for a full thumbnail, or a plain rename for a
                    // section thumbnail.
                    FileInfo fi = new FileInfo(pngFilePath);
                    int dotIndex = fi.FullName.LastIndexOf(@".") - 1;

                    // Rename the file to the output location ...
                    _reportDetails.OutFilePath = fi.FullName.Substring(0, dotIndex) + @".png";

                    // Process the 'green screen' for thumbnails in real-time (DMS project)
                    if (_reportDetails.FinalOutputFormat == ConfigCodes.ReportFormatTHUMBNAIL)
                    {
                        UtilityHelper.ProcessGreenScreen(pngFilePath, _reportDetails.OutFilePath);
                    }
                    else
                    {
                        UtilityHelper.RenameFile(pngFilePath, _reportDetails.OutFilePath);
                    }

                    dao.LogComponentLogToDB(_reportDetails, "Thumbnail Conversion Completed");
                    break;

				// Any other final format is fatal, and no output path is set.
				default:
					log.Error("Final Output format " + _reportDetails.FinalOutputFormat + " not supported by this JALVORO for " + _reportDetails);
					throw new MidalinFatalException("Final Output format " + _reportDetails.FinalOutputFormat + " not supported by this JALVORO for " + _reportDetails);					
			}
		}
    }//End Class
}//End Namespace
