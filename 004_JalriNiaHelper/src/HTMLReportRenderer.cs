/*
 * Turns a report's sections into HTML pages inside an HTMLReport, saves them to the report's
 * output folder, and zips that folder in a later call. CreateReportDocument walks the sections,
 * either all of them or one chosen by number. For each section it opens container divs and runs
 * ProcessComponentList over the header, the main body, each area and the footer, in that order. It
 * passes doneHeader and doneFooter by reference so later steps know which parts were rendered.
 * ProcessComponentList filters components, groups SbyS runs into table cells and wraps each
 * component in a region container, and ProcessComponent dispatches it by type to a chart, text,
 * grid, TOC or imported-file renderer. All markup is appended as HTMLChunks, each with its own
 * generated CSS class, to the current page, so the order of open and close calls decides how the
 * divs nest, and that order changes with the paging mode.
 */
using System;
using System.Collections.Generic;
using System.Text;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.DAO;
using JalriNia.Settings;
using JalriNia.Utility;
using JalriNia.Helper.OfficeAutomation;


namespace JalriNia.Helper
{
    /// <summary>
    /// HTML renderer for one report. It reads and updates the shared _reportDetails (component
    /// counter, warning and caution flags, output path) and uses the inherited _resourceCache for
    /// charts, text, grids, imported files and area pictures.
    /// </summary>
    public class HTMLReportRenderer : AbstractReportRenderer
    {
        #region Private members and constants
        /// <summary>
        /// Class-level logger. Every info and warn call below checks IsInfoEnabled or IsWarnEnabled
        /// before building its message string.
        /// </summary>
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion Private members and constants

        #region Constructors
        /// <summary>
        /// Hands the report details to the base class, which stores them as _reportDetails for
        /// every method below.
        /// </summary>
        public HTMLReportRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {
        }
        #endregion Constructors

        #region Public methods
        /// <summary>
        /// sectionNo is a 1-based position in RDOStyle.SecList, and -1 renders every section. The
        /// paging mode of htmlReport decides which containers are closed here, whether section
        /// footnotes are written and whether each section starts a new page. The document is then
        /// saved through SaveFiles.
        /// </summary>
        public override RenderLogHelper.RenderLog CreateReportDocument(string reportFilePath, int sectionNo, bool replaceVars, GeneralDAO dao, OfficeApps msApps)
        {
            // Every chunk written by this class and by the helper renderers goes to
            // htmlReport.CurrentHTMLPage(), so this single object carries all output state until
            // SaveFiles.
            HTMLReport htmlReport = new HTMLReport(_reportDetails);

            // The counter goes up before the comparison, so the first section counts as 1. With
            // sectionNo = 2 only the second section is rendered, but the loop still visits every
            // section.
            int sectionCount = 0;           
            foreach (DRAROVIOSection drarovioSection in _reportDetails.RDOStyle.SecList)
            {
                sectionCount++;
                // sectionNo == -1 means that we are going to create the hole document .
                if (sectionNo == -1 || sectionNo == sectionCount)
                {
                    if (log.IsInfoEnabled) log.Info("Processing Section " + sectionCount + " of " + _reportDetails.RDOStyle.SecList.Count);
                    // isLastSection is only used to restrict section footnotes to the final
                    // section in BySectionAndFacingPages mode.
                    bool isLastSection = false;
                    if (sectionCount == _reportDetails.RDOStyle.SecList.Count)
                    {
                        isLastSection = true;
                    }

                    //Start section div
                    OpenSectionContainer(htmlReport, drarovioSection);
                    //Start headerMainSection div
                    OpenHeaderMainSectionContainer(htmlReport, drarovioSection);

                    // These flags are set inside ProcessComponentList only when a header or footer
                    // component passes the facing-page rules. They stay false if the section has
                    // no header or footer, or if no component passes.
                    bool doneHeader = false;
                    bool doneFooter = false;
                    // subs var affecting HTML footnotes render
                    bool doneSpecialFootNotes = false;

                    // Declared for the section but never read in this method.
                    bool increaseSpacerForFooter = false;
                    //The order that we render the rows is importanta, but it can't be done in grid (we render by columns). 
                    //We need to find the future width, since it depends on the rows, and cells width

                    //First, header
                    if (_reportDetails.RDOStyle.IncludeSectionHeaders && drarovioSection.Header != null)
                    {
                        // The header renders only when the report style asks for section headers
                        // and the section has one. Otherwise doneHeader stays false, which allows
                        // the spacer inserted after the main body.
                        ProcessComponentList(htmlReport, drarovioSection.Header.ComList, drarovioSection, dao, CommonConstants.RegionType.Header, null, ref doneHeader, ref doneFooter, msApps);
                    }

                    //Main section
                    ProcessComponentList(htmlReport, drarovioSection.ComList, drarovioSection, dao, CommonConstants.RegionType.Section, null, ref doneHeader, ref doneFooter, msApps);
                    // Must run after the main body and before the areas. It adds a min-height
                    // spacer only when no header was rendered and the section has areas but no
                    // main components.
                    insertEmptySpacerToPositionFooter(htmlReport, drarovioSection, doneHeader);
                    // In paged modes this closes the header-main-section div opened by
                    // OpenHeaderMainSectionContainer. In SinglePage mode that div is never opened,
                    // because each component closes its own container.
                    if (htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage)
                    {
                        CloseContainer(htmlReport);
                    }
                    //Areas 
                    if (drarovioSection.AreaList != null)
                    {
                        // Areas are emitted after the main body's container is closed. Their outer
                        // divs are absolutely positioned inside the section div, which carries
                        // position:relative.
                        foreach (DRAROVIOArea drarovioArea in drarovioSection.AreaList)
                        {
                            ProcessComponentList(htmlReport, drarovioArea.ComList, drarovioSection, dao, CommonConstants.RegionType.Area, drarovioArea, ref doneHeader, ref doneFooter, msApps);
                        }
                    }

                    // Section-level footnotes are written for every section in BySection mode, but
                    // in BySectionAndFacingPages mode only for the last section.
                    if (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.BySection || (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.BySectionAndFacingPages && isLastSection == true))
                    {
                        //Create foot notes
                        int footNotesCount = HTMLHelper.CreateFootNotes(htmlReport, drarovioSection, false);
                        // A positive count marks that footnotes were written. That later adds a
                        // bottom-indent spacer when no footer component was rendered.
                        if (footNotesCount > 0)
                        {
                            doneSpecialFootNotes = true;
                        }
                    }

                    //Footer
                    if (_reportDetails.RDOStyle.IncludeSectionFooters && drarovioSection.Footer != null)
                    {
                        ProcessComponentList(htmlReport, drarovioSection.Footer.ComList, drarovioSection, dao, CommonConstants.RegionType.Footer, null, ref doneHeader, ref doneFooter, msApps);
                    }

                    //Final spacer for bottom indents
                    if (doneSpecialFootNotes && !doneFooter)
                    {
                        //Chunk until the end

                        string className = "spacer" + htmlReport.CurrentHTMLPage().NextClassId();
                        // Only a positive bottom indent adds anything: a spacer table of that
                        // height followed by a closing div tag. A zero or negative indent leaves
                        // the page unchanged.
                        if (drarovioSection.BIndTwips > 0)
                        {
                            OpenVSpacerTable(htmlReport, className, MeasureConverter.TwipsToPoints(drarovioSection.BIndTwips));
                            HTMLChunk htmlChunk = new HTMLChunk(HTMLHelper.DivCloseTag());
                            htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
                        }
                    }

                    // Closes the section div opened by OpenSectionContainer, in paged modes only.
                    if (htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage)
                    {
                        CloseContainer(htmlReport);
                    }

                    //For section mode page, each section creates a new page
                    if (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.BySection)
                    {
                        //New page
                        htmlReport.ProcessNextHTMLPage();
                    }
                }
            }
            // Runs once, after the loop, whether one section or all of them were rendered.
            if (log.IsInfoEnabled) log.Info("Attempting to save a final document: " + _reportDetails);
            //Documents are saved to disk
            //Step 2 the document will be saved to the output file name
            _reportDetails.OutFilePath = _reportDetails.InFilePath;
            // Creates files count and html for zipfile
            SaveFiles(htmlReport);
            // The method always returns null after saving.
            if (log.IsInfoEnabled) log.Info("Report Document Created: " + _reportDetails);
            return null;
        }

        /// <summary>
        /// Renders one list of components for a region. It keeps the header and footer components
        /// that pass the facing-page rules and bookmarks area TOC entries first. Then it renders
        /// each kept component inside region containers and SbyS cells. A null list writes nothing,
        /// not even the empty area placeholder. A non-empty list needs dao to be non-null, because
        /// every component is logged through it.
        /// </summary>
        private void ProcessComponentList(HTMLReport htmlReport, List<DRAROVIOComponent> drarovioCompList, DRAROVIOSection drarovioSection, GeneralDAO dao, CommonConstants.RegionType regionType, DRAROVIOArea drarovioArea,
            ref bool doneHeader, ref bool doneFooter, OfficeApps msApps)
        {
            //Handle sbyside
            bool sbysInside = false;
            // Holds the width of each member of the current SbyS group, and is null outside a
            // group.
            List<double> sbysWidth = null;
            // Position of the current component inside its SbyS group, or -1 when not in a group.
            int currSbySiteIdx = -1;
            // Index of the current component in the filtered list. It is incremented before use,
            // so the first component is 0.
            int lastSbySiteIdx = -1;

            //Prepare the custom  widths
            double grTotalWidth = 0;
            // Counts group members whose SbyS width is zero. It is computed during the group
            // lookahead.
            int column = 0;
            // 1-based number of the component inside this list, used only in the progress message.
            int cteroCount = 0;

            if (drarovioCompList != null)
            {
                //Let's do and copy of the list, and apply the specific rules
                List<DRAROVIOComponent> drarovioCompListToRender = new List<DRAROVIOComponent>(drarovioCompList.Count);
                //Footer and header have some rules 
                foreach (DRAROVIOComponent drarovioComp in drarovioCompList)
                {
                    //Header and footer have ery specific rules
                    if (regionType == CommonConstants.RegionType.Header || regionType == CommonConstants.RegionType.Footer)
                    {
                        // Header and footer components depend on the current page number, for
                        // example in facing-page layouts. A component that fails the rules is
                        // dropped and does not count toward isFirst or isLast.
                        if (HTMLHelper.ApplyFacingPagesRules(drarovioComp, htmlReport.CurrentPageNo()))
                        {
                            // doneHeader or doneFooter becomes true as soon as one component is
                            // kept. It is never reset to false here.
                            drarovioCompListToRender.Add(drarovioComp);
                            //Header or Footer can only have one comp, we confirm the rendering of the component
                            if (regionType == CommonConstants.RegionType.Header)
                            {
                                doneHeader = true;
                            }
                            else if (regionType == CommonConstants.RegionType.Footer)
                            {
                                doneFooter = true;
                            }
                        }
                    }
                    else
                    {
                        //Common processing
                        drarovioCompListToRender.Add(drarovioComp);
                    }
                }

                // All TOC bookmarks of the area's components go into one chunk, ahead of the
                // area's own container and content.
                if (regionType == CommonConstants.RegionType.Area)
                {
                    //Bookmark the TOC entries of the area components
                    processAreaTOCs(htmlReport, drarovioCompListToRender);
                }

                foreach (DRAROVIOComponent drarovioComp in drarovioCompListToRender)
                {
                    // Both counters are pre-incremented. For example, the second of three
                    // main-body components, when six components were already rendered report-wide,
                    // reads "Rendering Component 2 of 3 in Section, 7 of …". The "of" count uses
                    // the unfiltered list.
                    string msg = string.Format("Rendering Component {0} of {1} in {2}, {3} of {4} in report: {5}", ++cteroCount, drarovioCompList.Count, regionType.ToString(), ++(_reportDetails.CurrentCompNo), _reportDetails.TotalComponents, drarovioComp.Name);
                    // dao is dereferenced here without a null check, before the component renders.
                    dao.LogComponentLogToDB(_reportDetails, msg);
                    if (log.IsInfoEnabled) log.Info(msg);

                    lastSbySiteIdx++;

                    bool isFirst = false;
                    bool isLast = false;
                    // With a single component, isFirst and isLast are both true, so that component
                    // both opens and fully closes its region.
                    if (lastSbySiteIdx == 0)
                    {
                        isFirst = true;
                    }
                    //Last only applies to headers and footers. We need to know it to apply the bottom indents
                    if (lastSbySiteIdx == drarovioCompListToRender.Count - 1)
                    {
                        isLast = true;
                    }

                    // Opens a div for every component in SinglePage mode. In paged modes it opens
                    // one only for the first component, and the following components share it.
                    OpenRegionContainer(htmlReport, drarovioSection, regionType, isFirst, isLast, drarovioArea, ref doneHeader, msApps);

                    //SBySide container process
                    if (!sbysInside && drarovioComp.SbyS > 0 && htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage) //Page mode does its own rendering
                    {
                        sbysInside = true;
                        sbysWidth = new List<double>();
                        sbysWidth.Add(drarovioComp.SbySWd);
                        int j = lastSbySiteIdx + 1;
                        grTotalWidth = drarovioComp.SbySWd;
                        // The starting component counts as a zero-width column when its SbyS width
                        // is 0.
                        column = (drarovioComp.SbySWd == 0 ? 1 : 0);
                        bool done = false;
                        for (; j < drarovioCompListToRender.Count && !done; j++)
                        {
                            grTotalWidth += drarovioCompListToRender[j].SbySWd;
                            column += (drarovioCompListToRender[j].SbySWd == 0 ? 1 : 0);
                            sbysWidth.Add(drarovioCompListToRender[j].SbySWd);
                            // For SbyS values of 100 or more, the group ends at the last component
                            // before one whose SbyS differs from the starting component, or at the
                            // end of the list. For example, 100,100,100 forms one group of three
                            // cells.
                            if (drarovioCompList[j].SbyS >= 100)
                            { // col chart are processed differently so we do not create a temp sbys
                                if (drarovioCompList.Count == j + 1 || drarovioCompList[j + 1].SbyS != drarovioComp.SbyS)
                                {// in case of several col charts, this allows us to render for each one
                                    done = true;
                                }
                            }
                            else if (drarovioCompList[j].SbyS != 1)
                            { //We have arrived to the end of the sbyside set, we stop
                                done = true;
                            }
                        }
                        // The table is opened only after the whole group's widths are known,
                        // because each cell is sized from that list.
                        HTMLHelper.OpenSBySideTable(htmlReport.CurrentHTMLPage());
                    }

                    if (sbysInside && htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage) //Page mode does its own rendering
                    {
                        currSbySiteIdx++;
                        // Each cell receives the full width list, its index and the summed total,
                        // so it can size itself relative to the whole group.
                        HTMLHelper.OpenSBySideCell(htmlReport.CurrentHTMLPage(), sbysWidth, currSbySiteIdx, grTotalWidth);
                    }
                    ProcessComponent(htmlReport, drarovioComp, drarovioSection, regionType, msApps, dao, drarovioArea);

                    if (sbysInside && htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage) //Page mode does its own rendering
                    {
                        HTMLHelper.CloseSBySideCell(htmlReport.CurrentHTMLPage());
                        // After the last width is used, the table is closed and the state is
                        // cleared, so the next component with SbyS greater than 0 can start a new
                        // group.
                        if (currSbySiteIdx == sbysWidth.Count - 1)
                        {
                            HTMLHelper.CloseSBySideTable(htmlReport.CurrentHTMLPage());
                            sbysWidth = null;
                            currSbySiteIdx = -1;
                            sbysInside = false;
                        }
                    }

                    // Must follow the SbyS cell close so that the divs nest correctly.
                    CloseRegionContainer(htmlReport, drarovioSection, isLast, regionType);

                    // In SinglePage mode each component is closed and moved to a new page chunk,
                    // so the next component starts on a fresh container.
                    if (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.SinglePage)
                    {
                        //Close the page container in only case
                        CloseContainer(htmlReport);
                        //We do need a new chunk to resume the processing of the hukes to the main container
                        htmlReport.ProcessNextHTMLPage();
                    }
                }

                //Is the component list is empty, we must include an empty div to show the background, but
                //only if we are processing the list of the area
                if (regionType == CommonConstants.RegionType.Area && drarovioArea != null)
                {
                    // An area with no components still gets an open and close container pair, so
                    // its background and borders show. isFirst is true so the area div is created.
                    if (drarovioArea.ComList == null || drarovioArea.ComList.Count == 0)
                    {
                        OpenRegionContainer(htmlReport, drarovioSection, regionType, true, false, drarovioArea, ref doneHeader, msApps);
                        CloseRegionContainer(htmlReport, drarovioSection, true, regionType);
                    }
                }
            }
        }

        //Renders each of the componets independently
        private void ProcessComponent(HTMLReport htmlReport, DRAROVIOComponent drarovioComp, DRAROVIOSection drarovioSection, CommonConstants.RegionType regionType, OfficeApps msApps, GeneralDAO dao, DRAROVIOArea drarovioArea)
        {
            // The page is captured before rendering. The red warning start and end are both
            // written to this same page object.
            HTMLPage htmlPage = htmlReport.CurrentHTMLPage();

            //Warnings processing
            bool hasErrors = false;
            List<string> errors = new List<string>();
            // A warning block is opened only when the component data reports warnings and the
            // report's ErrorMessageFlag is 1. hasErrors holds the helper's result.
            if (drarovioComp.ComponentData != null && drarovioComp.ComponentData.HasWarnings) //This only works for charts
            {
                //Now we insert the warning string first (errors will come later)
                if (_reportDetails.ErrorMessageFlag == 1)
                {
                    hasErrors = HTMLHelper.InsertRedWarningStart(htmlPage, drarovioComp);
                }
            }

            // Computes the component's HTML width before any markup is written. The width fields
            // compared in the fit check further down come from the component style.
            UtilityHelper.CalculateComponentWidth(drarovioComp, 0, "HTML", false);

            //Table of comntents is done independiently
            bool changeLine = (drarovioComp.ComponentStyle.TOCText == "");
            if (regionType == CommonConstants.RegionType.Area)
            {
                changeLine = true;
            }
            TOCEntry tocEntry = drarovioComp.ComponentStyle.TOCEntry;
            try
            {
                //Preceding headings build a div
                if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                {
                    // The same helper is called with four flag sets in a fixed order: first, only
                    // when a preceding heading shows, then before the body, before the caption and
                    // at the end. Changing the order would mismatch the container it builds.
                    HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(true, false, false, htmlReport, drarovioComp);
                }


                //Depending on the component, we process charts, text, grid, toc or file
                switch (drarovioComp.Type)
                {
                    // The six chart types share one path. RenderChart returns "" on success, and
                    // any other string is recorded as a component error and marks the report as
                    // having warnings.
                    case "BarChart":
                    case "ColumnChart":
                    case "LineChart":
                    case "PieChart":
                    case "ScatterChart":
                    case "StockChart":
                        {
                            if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                            {
                                HTMLHelper.CreatePrecedingHeading(htmlReport, drarovioComp.ComponentStyle.PrecedingHeading, drarovioComp.ComponentStyle, tocEntry, changeLine, _reportDetails, dao);
                                // After a preceding heading, the component body always starts on a
                                // new line.
                                changeLine = true;
                            }                            
                            HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(false, true, false, htmlReport, drarovioComp);
                            string error = HTMLChartRenderer.RenderChart(msApps, htmlReport, drarovioComp, _reportDetails, changeLine, this._resourceCache);
                            if (error != "")
                            {
                                errors.Add(error);
                                _reportDetails.HasWarnings = true;
                            }
                        }
                        break;
                    case "Text":
                        {
                            if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                            {
                                HTMLHelper.CreatePrecedingHeading(htmlReport, drarovioComp.ComponentStyle.PrecedingHeading, drarovioComp.ComponentStyle, tocEntry, changeLine, _reportDetails, dao);
                                changeLine = true;
                            }                            
                            HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(false, true, false, htmlReport, drarovioComp);
                            HTMLTextRenderer.RenderText(htmlReport, drarovioComp, _reportDetails, _resourceCache, changeLine, msApps, dao);
                        }
                        break;
                    case "Grid":
                        {
                            if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                            {
                                HTMLHelper.CreatePrecedingHeading(htmlReport, drarovioComp.ComponentStyle.PrecedingHeading, drarovioComp.ComponentStyle, tocEntry, changeLine, _reportDetails, dao);
                                changeLine = true;
                            }                           
                            HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(false, true, false, htmlReport, drarovioComp);
                            HTMLGridRenderer.RenderGrid(htmlReport, drarovioComp, _reportDetails, this._resourceCache, changeLine, msApps, dao);
                            // The no-data message is added after the grid body, but only for grids
                            // flagged showNoDataMsg.
                            if (drarovioComp.showNoDataMsg == true)
                            {
                                HTMLHelper.CreateNoDataMessage(htmlPage, drarovioComp.ComponentStyle.NoData, drarovioComp.ComponentStyle);
                            }
                        }
                        break;
                    case "TableOfContents":
                    case "TOC":
                        {
                            if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                            {
                                HTMLHelper.CreatePrecedingHeading(htmlReport, drarovioComp.ComponentStyle.PrecedingHeading, drarovioComp.ComponentStyle, tocEntry, changeLine, _reportDetails, dao);
                                changeLine = true;
                            }                            
                            HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(false, true, false, htmlReport, drarovioComp);
                            HTMLTOCRenderer.RenderTOC(htmlReport, drarovioComp, _reportDetails, changeLine);
                        }
                        break;
                    case "Raw":
                        {
                            if (drarovioComp.ComponentStyle.PrecedingHeading.Show)
                            {
                                HTMLHelper.CreatePrecedingHeading(htmlReport, drarovioComp.ComponentStyle.PrecedingHeading, drarovioComp.ComponentStyle, tocEntry, changeLine, _reportDetails, dao);
                            }
                            HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(false, true, false, htmlReport, drarovioComp);
                            // Imported files also receive the section and tocEntry, which the
                            // other renderers here do not.
                            HTMLImportedFileRenderer.RenderImportedFile(htmlReport, drarovioComp, drarovioSection, _reportDetails, _resourceCache, tocEntry, changeLine, msApps);
                        }
                        break;
                    default:
                        {
                            // This throw happens inside the try, so the catch below records its
                            // message as a component error and rendering continues.
                            log.Error("Component of unknown type:" + drarovioComp.Type + " in report " + _reportDetails);
                            throw new MidalinFatalException("Component of unknown type:" + drarovioComp.Type + " in report " + _reportDetails);

                        }
                }

                //Caption is processed here, preceding headings are ALREADY in the HTML Chunk (we create the entire preceding heading, not part of it)
                HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(false, false, true, htmlReport, drarovioComp);
                // A caption is skipped only when the no-data message is shown and NoData.HideCp is
                // set.
                if ((drarovioComp.ComponentStyle.Caption != null) && drarovioComp.ComponentStyle.Caption.Show)
                {
                    // HTML Render Component Alert property not working for Caption after Narrative
                    // changed condition so that caption is not displayed when narrative HideCp is false.
                    if (drarovioComp.showNoDataMsg == false || (drarovioComp.showNoDataMsg == true && !drarovioComp.ComponentStyle.NoData.HideCp))
                    {
                        HTMLHelper.CreateCaption(htmlReport, drarovioComp.ComponentStyle.Caption, drarovioComp.ComponentStyle, dao, _reportDetails);
                    }
                }


                //Close the box when we are processing widths
                HTMLHelper.CreatePHComponentCaptionContainerWhenCompWidth(false, false, false, htmlReport, drarovioComp);

                //Process foot notes
                HTMLHelper.CreateFootNotes(htmlReport, drarovioSection, true);
            }
            catch (Exception ex)
            {
                // Any failure skips the rest of the component's markup. The message becomes a
                // component error, the report gets warnings and the fit and caution checks below
                // still run.
                log.Error("Error processing component " + drarovioComp.Name + " in report " + _reportDetails + " : " + ex.Message, ex);
                errors.Add(ex.Message);
                _reportDetails.HasWarnings = true;
            }

            // Errors collected on the component by the renderers are added to the locally caught
            // ones before the warning block is closed.
            foreach (string errMsg in drarovioComp.NewErrorList) errors.Add(errMsg);

            //Process warnings and/or errors
            if (hasErrors || errors.Count > 0)
            {
                // Closes the red warning block with all messages. When dao is null, the database
                // log is replaced by an error log entry.
                HTMLHelper.InsertRedWarningEnd(htmlPage, errors);
                _reportDetails.HasWarnings = true;
                if (dao != null)
                {
                    dao.LogComponentLogToDB(_reportDetails, drarovioComp);
                }
                else
                {
                    log.Error("Error processing component " + drarovioComp.Name + " in report " + _reportDetails + " : DAO Object not initialized. Database logging is deactivated");
                }
            }

            //we check if the component does not fits.
            // non-sbs narrative case HTML does not take into account extra space for borders
            if ((drarovioComp.ComponentStyle.ComponentFinalActualWidthTwips) > drarovioComp.ComponentStyle.ComponentAvailableWidthTwips
                ||
                (drarovioComp.ComponentStyle.ComponentFinalActualHeightTwips) > drarovioComp.ComponentStyle.ComponentAvailableHeightTwips
                ||
                (drarovioArea != null && drarovioArea.AvailableSpaceOveflow) // Area AvailableSpace  
 )
            {
                // For example, a final width of 7300 twips against 7200 available triggers the
                // warning. Once an area's overflow flag is set, it stays true, so every later
                // component in that area also warns.
                if (drarovioArea != null)
                {
                    if (log.IsWarnEnabled) log.Warn(String.Format("Component ‘{0}’ in section ‘{1}’ does not fit in area‘{2}'", drarovioComp.Name, drarovioSection.Name, drarovioArea.Id));
                    drarovioArea.AvailableSpaceOveflow = true;
                }
                else if (log.IsWarnEnabled) log.Warn(String.Format("Component ‘{0}’ in section ‘{1}’ does not fit in available space", drarovioComp.Name, drarovioSection.Name));
            }

            // With AlertBehaviour "SINGLE", once a caution is recorded, no further area overflow
            // cautions are logged.
            if ((_reportDetails.RDOStyle.AlertBehaviour != "SINGLE") || (!_reportDetails.HasCautions))
            {
                // Only area components with NotFitArea enabled and an owning format other than
                // PPT2010 raise this caution. drarovioArea is non-null for area regions, and dao
                // is used without a null check.
                if (_reportDetails.RDOStyle.NotFitArea && regionType == CommonConstants.RegionType.Area && _reportDetails.OwningFormat != "PPT2010"
                    &&
                    (drarovioArea.AvailableSpaceOveflow // Area AvailableSpace 
                    )
                    )
                {
                    _reportDetails.HasCautions = true;
                    dao.LogComponentErrToDB(_reportDetails, String.Format("Component ‘{0}’ in section ‘{1}’ does not fit in area‘{2}'", drarovioComp.Name, drarovioSection.Name, drarovioArea.Id));
                }
            }

            // Cautions carried by the component data set the report flag, which then also blocks
            // further area cautions in SINGLE mode.
            if (!_reportDetails.HasCautions && drarovioComp.ComponentData != null && drarovioComp.ComponentData.HasCautions && drarovioComp.ComponentData.Cautions != null && drarovioComp.ComponentData.Cautions.Count > 0)
            {
                _reportDetails.HasCautions = true;
            }
        }
        //Container methods
        private void OpenRegionContainer(HTMLReport htmlReport, DRAROVIOSection drarovioSection, CommonConstants.RegionType regionType, bool isFirst, bool isLast, DRAROVIOArea drarovioArea, ref bool doneHeader, OfficeApps msApps)
        {
            // bottomIndent stays 0 in this method. Bottom spacing is added by
            // CloseRegionContainer.
            double topIndent = 0;
            double leftIndent = 0;
            double rightIndent = 0;
            double bottomIndent = 0;
            string className = string.Empty;
            string classNameTopIndent = string.Empty;
            // Areas have their own absolute-positioned container, so none of the indent logic
            // below applies to them.
            if (regionType == CommonConstants.RegionType.Area)
            {
                OpenAreaContainer(htmlReport, drarovioSection, isFirst, drarovioArea, msApps);
                return;
            }
            else if (regionType == CommonConstants.RegionType.Section)
            {
                // NextClassId makes each class name unique on the page, so each chunk's CSS
                // applies only to its own element.
                className = "mainSectionDiv" + htmlReport.CurrentHTMLPage().NextClassId();
                classNameTopIndent = "mainSectionTopMargin" + htmlReport.CurrentHTMLPage().NextClassId();
                topIndent = MeasureConverter.TwipsToPoints(drarovioSection.TIndTwips);
                leftIndent = MeasureConverter.TwipsToPoints(drarovioSection.LIndTwips);
                rightIndent = MeasureConverter.TwipsToPoints(drarovioSection.RIndTwips);
            }
            else if (regionType == CommonConstants.RegionType.Header)
            {
                if (drarovioSection.Header != null)
                {
                    className = "headerDiv" + htmlReport.CurrentHTMLPage().NextClassId();
                    classNameTopIndent = "headerTopMargin" + htmlReport.CurrentHTMLPage().NextClassId();

                    // Header indents come from the header's own settings. When the header is null,
                    // class names stay empty and indents stay 0.
                    topIndent = MeasureConverter.TwipsToPoints(drarovioSection.Header.TIndTwips);
                    leftIndent = MeasureConverter.TwipsToPoints(drarovioSection.Header.LIndTwips);
                    rightIndent = MeasureConverter.TwipsToPoints(drarovioSection.Header.LIndTwips);
                }
            }
            else if (regionType == CommonConstants.RegionType.Footer)
            {
                if (drarovioSection.Footer != null)
                {
                    className = "footerDiv" + htmlReport.CurrentHTMLPage().NextClassId();
                    classNameTopIndent = "footerTopMargin" + htmlReport.CurrentHTMLPage().NextClassId();

                    // Footer top indent is fixed at 0. Footer spacing is added only at the bottom,
                    // on close.
                    topIndent = 0;
                    leftIndent = MeasureConverter.TwipsToPoints(drarovioSection.Footer.LIndTwips);
                    rightIndent = MeasureConverter.TwipsToPoints(drarovioSection.Footer.LIndTwips);
                }
            }


            // SinglePage opens a div for every component but adds the top spacer only for the
            // first. Paged modes open one div with its spacer, for the first component only.
            if (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.SinglePage)                
            {
                HTMLHelper.OpenDivContainer(htmlReport, className, leftIndent, rightIndent, bottomIndent);
                if (isFirst)
                {
                    OpenVSpacerTable(htmlReport, classNameTopIndent, topIndent);
                }
            }
            else
            {
                //For page by page mode, when we close the page, it also closes the container, so we need a new div container for each page
                //It is exactly the same procedure that happens for a section
                if (isFirst)
                {
                    HTMLHelper.OpenDivContainer(htmlReport, className, leftIndent, rightIndent, bottomIndent);
                    OpenVSpacerTable(htmlReport, classNameTopIndent, topIndent);
                }
            }
        }

        private void CloseRegionContainer(HTMLReport htmlReport, DRAROVIOSection drarovioSection, bool isLast, CommonConstants.RegionType regionType)
        {
            // In SinglePage mode area containers are left open here.
            if (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.SinglePage && regionType == CommonConstants.RegionType.Area)
            {
                //Areas don't close in this case, since we don't know the extension of the page 
                return;
            }

            // Class names and indents are taken for sections and footers only. For headers both
            // stay empty and 0, so no spacer is produced.
            double bottomIndent = 0;
            string className = string.Empty;

            // In paged modes only the last component closes the shared region div. In SinglePage
            // mode every component closes its own.
            if (isLast || htmlReport.PagingMode() == HTMLReport.PagingModeEnum.SinglePage)
            {
                if (regionType == CommonConstants.RegionType.Section)
                {
                    className = "sectionBottomMargin" + htmlReport.CurrentHTMLPage().NextClassId();
                    bottomIndent = MeasureConverter.TwipsToPoints(drarovioSection.BIndTwips);
                }
                else if (regionType == CommonConstants.RegionType.Footer)
                {
                    if (drarovioSection.Footer != null)
                    {
                        className = "footerBottomMargin" + htmlReport.CurrentHTMLPage().NextClassId();
                        bottomIndent = MeasureConverter.TwipsToPoints(drarovioSection.Footer.BIndTwips);
                    }
                }
                else if (regionType == CommonConstants.RegionType.Area)
                {
                    //Areas section div close                    
                    HTMLChunk htmlChunk = new HTMLChunk(HTMLHelper.DivCloseTag());
                    // This extra close pairs with the inner div that OpenAreaContainer opens
                    // inside the outer area div. The close below then closes the outer one.
                    htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
                }

                // Only the last component adds the bottom spacer. A zero indent adds nothing,
                // because OpenVSpacerTable ignores it.
                if (isLast)
                {
                    //We close the header or the footer
                    OpenVSpacerTable(htmlReport, className, bottomIndent);
                }

                //Close the the div
                HTMLChunk htmlChunk2 = new HTMLChunk(HTMLHelper.DivCloseTag());
                htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk2);
            }
        }
        /// <summary>
        /// Emits vertical space as a one-cell, full-width table whose height is the given value in
        /// points. A value of 0 emits nothing.
        /// </summary>
        private void OpenVSpacerTable(HTMLReport htmlReport, string className, double topOrBottomIndent)
        {
            if (topOrBottomIndent != 0)
            {
                StringBuilder sb = new StringBuilder();
                HTMLCSSStyle heightCSS = new HTMLCSSStyle(className);


                sb.Append(HTMLHelper.TableOpenTag(className) + HTMLHelper.OpenTableRow() + HTMLHelper.OpenTableCell() + HTMLHelper.CloseTableCell() + HTMLHelper.CloseTableRow() + HTMLHelper.TableCloseTag());
                heightCSS.Add("height:" + topOrBottomIndent + "pt");
                heightCSS.Add("width:100%");
                heightCSS.Add("margin:0pt");
                heightCSS.Add("padding:0pt");
                heightCSS.Add("background-color:#white");
                heightCSS.Add("border-spacing:0pt");

                
                HTMLChunk htmlChunk = new HTMLChunk(sb.ToString());
                htmlChunk.AddStyle(heightCSS.CreateStyleElementContent());
                htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
            }
        }

        /// <summary>
        /// The section div uses position:relative, which makes it the reference for the absolutely
        /// positioned area divs. Its min-height reserves room for the lowest area, because absolute
        /// children add no height.
        /// </summary>
        private void OpenSectionContainer(HTMLReport htmlReport, DRAROVIOSection drarovioSection)
        {
            StringBuilder sb = new StringBuilder();

            string className = "sectionDiv" + htmlReport.CurrentHTMLPage().NextClassId();
            HTMLCSSStyle widthSection = new HTMLCSSStyle(className);
            widthSection.Add("margin:0pt");
            widthSection.Add("padding:0pt");
            widthSection.Add("width:100%");
            widthSection.Add("position:relative");
            double minHeight = CalculateSectionMinHeight(drarovioSection);
            if (minHeight > 0)
            {
                widthSection.Add("min-height:" + MeasureConverter.TwipsToPoints(minHeight) + "pt");
            }
            sb.Append(HTMLHelper.DivOpenTagWithClass(className));
            HTMLChunk htmlChunk = new HTMLChunk(sb.ToString());
            htmlChunk.AddStyle(widthSection.CreateStyleElementContent());
            htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
        }

        /// <summary>
        /// Adds a spacer as tall as the lowest area when a paged section has areas but no main
        /// components and no header was rendered. Absolute area divs take no space, so without it
        /// the footer would be placed over them.
        /// </summary>
        private void insertEmptySpacerToPositionFooter(HTMLReport htmlReport, DRAROVIOSection drarovioSection, bool doneHeader)
        {
            if (!doneHeader && htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage && drarovioSection != null)
            {
                if (drarovioSection.AreaList != null && drarovioSection.AreaList.Count > 0)
                {
                    if (drarovioSection.ComList == null || drarovioSection.ComList.Count == 0)
                    {
                        string className = "spacer" + htmlReport.CurrentHTMLPage().NextClassId();
                        // CalculateSectionMinHeight returns twips, so the value is converted to
                        // points before it is used as the spacer height.
                        double minHeight = MeasureConverter.TwipsToPoints(CalculateSectionMinHeight(drarovioSection));
                        if (minHeight > 0)
                        {
                            OpenVSpacerTable(htmlReport, className, minHeight);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// In paged modes this wraps the header and main body and gets the same area-based
        /// min-height as the section div. In SinglePage mode nothing is opened.
        /// </summary>
        private void OpenHeaderMainSectionContainer(HTMLReport htmlReport, DRAROVIOSection drarovioSection)
        {

            if (htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage)
            {
                StringBuilder sb = new StringBuilder();

                string className = "headerMainSectionDiv" + htmlReport.CurrentHTMLPage().NextClassId();
                HTMLCSSStyle css = new HTMLCSSStyle(className);
                css.Add("margin:0pt");
                css.Add("padding:0pt");
                css.Add("width:100%");

                double minHeight = CalculateSectionMinHeight(drarovioSection);
                if (minHeight > 0)
                {
                    css.Add("min-height:" + MeasureConverter.TwipsToPoints(minHeight) + "pt");
                }

                sb.Append(HTMLHelper.DivOpenTagWithClass(className));
                HTMLChunk htmlChunk = new HTMLChunk(sb.ToString());
                htmlChunk.AddStyle(css.CreateStyleElementContent());
                htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
            }
        }

        /// <summary>
        /// Returns, in twips, the lowest bottom edge among the section's areas: top position plus
        /// height plus twice the border weight. For example, areas at Y 1000 with height 2000 and
        /// at Y 0 with height 2500, with no borders, give 3000. A null section or no areas gives 0,
        /// and callers then add no min-height.
        /// </summary>
        private double CalculateSectionMinHeight(DRAROVIOSection drarovioSection)
        {
            double minHeight = 0;
            if (drarovioSection != null && drarovioSection.AreaList != null && drarovioSection.AreaList.Count > 0)
            {
                foreach (DRAROVIOArea drarovioArea in drarovioSection.AreaList)
                {
                    double bg = 0;
                    if (drarovioArea.BGBor != null)
                    {
                        // The border weight is in points and counts twice, once for the top edge
                        // and once for the bottom, then is converted to twips below.
                        bg = drarovioArea.BGBor.Wt * 2;
                    }
                    double areaMinHeight = drarovioArea.HtTwips + drarovioArea.PositionYTwips + MeasureConverter.PointsToTwips(bg);

                    if (areaMinHeight > minHeight)
                    {
                        minHeight = areaMinHeight;
                    }
                }
            }

            return minHeight;
        }

        /// <summary>
        /// Writes a bare closing div. The caller must pair it with an earlier open in the same
        /// paging mode.
        /// </summary>
        private void CloseContainer(HTMLReport htmlReport)
        {
            HTMLChunk htmlChunk = new HTMLChunk(HTMLHelper.DivCloseTag());
            htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
        }
        /// <summary>
        /// Runs only for an area's first component in paged modes. It opens an outer absolute div
        /// with the area's position, size, z-order, background and borders, then an inner div with
        /// overflow hidden inside it. Both stay open for the following components and are closed by
        /// CloseRegionContainer.
        /// </summary>
        private void OpenAreaContainer(HTMLReport htmlReport, DRAROVIOSection drarovioSection, bool isFirst, DRAROVIOArea drarovioArea, OfficeApps msApps)
        {
            if (isFirst && htmlReport.PagingMode() != HTMLReport.PagingModeEnum.SinglePage)
            {
                StringBuilder sb = new StringBuilder();

                //We create the div for the area
                string className = "areaDiv" + htmlReport.CurrentHTMLPage().NextClassId();
                string classNameInside = "areaInsideDiv" + htmlReport.CurrentHTMLPage().NextClassId();

                HTMLCSSStyle css = new HTMLCSSStyle(className);
                HTMLCSSStyle cssInside = new HTMLCSSStyle(classNameInside);

                css.Add("margin:0pt");
                css.Add("padding:0pt");
                css.Add("position:absolute");
                cssInside.Add("overflow:hidden");
                css.Add("width:" + MeasureConverter.TwipsToPoints(drarovioArea.WdTwips) + "pt");
                css.Add("height:" + MeasureConverter.TwipsToPoints(drarovioArea.HtTwips) + "pt");
                css.Add("top:" + MeasureConverter.TwipsToPoints(drarovioArea.PositionYTwips) + "pt");
                css.Add("left:" + MeasureConverter.TwipsToPoints(drarovioArea.PositionXTwips) + "pt");
                cssInside.Add("margin-top:" + MeasureConverter.TwipsToPoints(drarovioArea.TIndTwips) + "pt");
                cssInside.Add("margin-bottom:" + MeasureConverter.TwipsToPoints(drarovioArea.BIndTwips) + "pt");
                cssInside.Add("margin-left:" + MeasureConverter.TwipsToPoints(drarovioArea.LIndTwips) + "pt");
                cssInside.Add("margin-right:" + MeasureConverter.TwipsToPoints(drarovioArea.RIndTwips) + "pt");
                // The inner size is the area size minus its indents. For example, width 4000 with
                // left indent 200 and right indent 300 gives 3500 twips before conversion to
                // points.
                cssInside.Add("width:" + MeasureConverter.TwipsToPoints(drarovioArea.WdTwips - drarovioArea.RIndTwips - drarovioArea.LIndTwips) + "pt");
                cssInside.Add("height:" + MeasureConverter.TwipsToPoints(drarovioArea.HtTwips - drarovioArea.TIndTwips - drarovioArea.BIndTwips) + "pt");

                css.Add("z-index:" + drarovioArea.ZOrder);

                // When BG.A is true, no background color is written.
                if (drarovioArea.BG != null && !drarovioArea.BG.A)
                {
                    css.Add("background-color:#" + drarovioArea.BG.GetRGB());
                }

                if (drarovioArea.BGBor != null)
                {
                    css.Add(HTMLHelper.GetAreaBordersStyle(drarovioArea.BGBor));
                }


                sb.Append(HTMLHelper.DivOpenTagWithClass(className));
                sb.Append(HTMLHelper.DivOpenTagWithClass(classNameInside));

                //Area div
                HTMLChunk htmlChunk = new HTMLChunk(sb.ToString());
                htmlChunk.AddStyle(css.CreateStyleElementContent());
                htmlChunk.AddStyle(cssInside.CreateStyleElementContent());
                htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);


                //Background picture for area in second chunck to check the error 
                if (drarovioArea.BG != null && drarovioArea.BG.U != null && drarovioArea.BG.U.ToLower() != "nopicture" && drarovioArea.BG.U != string.Empty)
                {
                    string imageSrcPath = HTMLHelper.EmbedHTMLPicture(_reportDetails, htmlReport.CurrentHTMLPage(), drarovioArea.BG.U, _resourceCache, msApps);

                    StringBuilder sb2 = new StringBuilder();
                    string className2 = "areaBG" + htmlReport.CurrentHTMLPage().NextClassId();
                    HTMLCSSStyle css2 = new HTMLCSSStyle(className2);
                    css2.Add("position:absolute");
                    css2.Add("z-index:-1");//apply background picture to area on html render 
                    css2.Add("top:0pt");
                    css2.Add("left:0pt");
                    css2.Add("width:" + MeasureConverter.TwipsToPoints(drarovioArea.WdTwips) + "pt");
                    css2.Add("height:" + MeasureConverter.TwipsToPoints(drarovioArea.HtTwips) + "pt");


                    sb2.Append("<img class=\"" + className2 + "\" src=\"" + imageSrcPath + "\"/>");

                    HTMLChunk htmlChunk2 = new HTMLChunk(sb2.ToString());
                    htmlChunk2.AddStyle(css2.CreateStyleElementContent());
                    htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk2);

                }
            }
        }

        /// <summary>
        /// Concatenates the TOC bookmarks of every given component into one chunk on the current
        /// page. An empty list still adds an empty chunk.
        /// </summary>
        public void processAreaTOCs(HTMLReport htmlReport, List<DRAROVIOComponent> drarovioCompList)
        {
            StringBuilder sb = new StringBuilder();

            //Bookmark the toc entries, but per area
            foreach (DRAROVIOComponent drarovioComp in drarovioCompList)
            {
                sb.Append(HTMLHelper.BookmarkTOC(htmlReport.CurrentHTMLPage(), drarovioComp.ComponentStyle.TOCEntry));
            }

            HTMLChunk htmlChunk = new HTMLChunk(sb.ToString());
            htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
        }
        /// <summary>
        /// Saves the HTML files to the report output folder and creates the files XML
        /// </summary>
        /// <param name="htmlReport"></param>
        public void SaveFiles(HTMLReport htmlReport)
        {
            // The output folder depends only on the report id. The pages are saved before the
            // files XML is created from the same htmlReport.
            string outputFolderforReport = ConfigurationHelper.GetOutputFolder(_reportDetails.ReportId);
            htmlReport.SaveFiles(outputFolderforReport);
            HTMLHelper.CreateFilesXML(_reportDetails, htmlReport);
        }
        #endregion

        #region AbstractReportRenderer methods
        //Converts the HTML document to its final form. For HTML, the documents are zipped here.
        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao)
        {
            // zip file name needs to be set to Zipfilename without extension and it is done by below method.
            HTMLHelper.ZipFilesInFolder(ConfigurationHelper.GetOutputFolder(_reportDetails.ReportId), _reportDetails.InFilePath);
        }
        #endregion AbstractReportRenderer methods

    }
}
