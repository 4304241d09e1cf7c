/*
 * Turns a downloaded WordML table into a grid rendered into a main Word document holder and, when
 * requested, a shadow holder. RenderGrid works out the target spaces and whether the grid may
 * paginate. It then calls PrepareGrid, which loads the XML and sizes the table and its columns
 * through AdjustJustifiedColumnWidths and CalculateJustifiedColumnWidths. Next it runs several
 * WordMLHelper passes and detaches the styles element into its own document. Finally it either
 * paginates through the shadow holder or renders the grid in one piece. The grid style object is
 * shared mutable state: PrepareGrid writes widths and per-column lists into it, and RenderGrid
 * clears several of its collections after rendering a Content region.
 */
using log4net;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Utility;


using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Office2010.Word;
using DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using DocumentFormat.OpenXml.Packaging;

using W = JalriNia.Domain.nsW;

using JalriNia.Settings;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper
{

    public static partial class WordGridRenderer
    {
        /// <summary>
        /// Renders the specified MS apps.
        /// </summary>
        /// <param name="msApps">The MS apps.</param>
        /// <param name="bgSpaceList">The bg space list.</param>
        /// <param name="drarovioGridComp">The DRAROVIO grid comp.</param>
        /// <param name="drarovioSection">The DRAROVIO section.</param>
        /// <param name="drarovioArea">The DRAROVIO area.</param>
        /// <param name="docHolder">The doc holder.</param>
        /// <param name="docHolderShadow">The doc holder shadow.</param>
        /// <param name="reportDetails">The report details.</param>
        /// <param name="resourceCache">The resource cache.</param>
        /// <param name="regType">Type of the reg.</param>
        public static void RenderGrid(OfficeApps msApps, List<ReportSpace> bgSpaceList, DRAROVIOComponent drarovioGridComp,
                                                        DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea,
                                                        WordprocessingHelper.DocumentHolder docHolder,
                                                        WordprocessingHelper.DocumentHolder docHolderShadow,
                                                        ReportDetails reportDetails, List<string> resourceCache, ref bool doneToc,
                                                        TOCEntry tocEntry, CommonConstants.RegionType regType, string hfType, bool isShadow,
                                                        RenderLogHelper.RenderLog renderLog, DAO.GeneralDAO dao)
        {

            if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            // The Grids folder under the report root is created if missing and is later handed to
            // PaginateGrid as its working folder.
            var gridFolder = IOHelper.PathCombine(reportDetails.RootFolder, "/Grids/");

            if (!Directory.Exists(gridFolder))
            {
                Directory.CreateDirectory(gridFolder);
            }

            // The cast requires the component style to be a DRAROVIOGridStyle; any other style
            // type throws InvalidCastException here.
            var drarovioGridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;

            // A null or empty WordMLURL stops rendering with a non-fatal exception before anything
            // is downloaded or written to either document.
            if (drarovioGridStyle.WordMLURL == null || drarovioGridStyle.WordMLURL == "")
            {
                throw new MidalinNonFatalException("No Grid Found. Please check other errors");
            }

            // bgSpaceListTemp is the source list; compActualSpaceList and bgSpaceList2 are filled
            // with separate copies of it, so PrepareGrid can overwrite widths in
            // compActualSpaceList without touching bgSpaceList2 or the caller's bgSpaceList.
            List<ReportSpace> bgSpaceListTemp = new List<ReportSpace>();
            List<ReportSpace> bgSpaceList2 = new List<ReportSpace>();
            List<ReportSpace> compActualSpaceList = new List<ReportSpace>();
            // Column balancing applies only to Content regions whose style has GrdRptUseCols false
            // and a positive GrdRptNoCols; it then replaces the caller's spaces with one space
            // built from the section, that column count and the gap.
            bool useColBal = (regType == CommonConstants.RegionType.Content && !drarovioGridStyle.GrdRptUseCols && drarovioGridStyle.GrdRptNoCols > 0);
            if (useColBal)
            {
                // When cells may wrap, balancing is switched off and GrdRptUseCols is set on the
                // style itself, so the change outlives this call; the single section space built
                // below is still used.
                if (drarovioGridStyle.CelsMayWrp)
                {
                    drarovioGridStyle.GrdRptUseCols = true;
                    useColBal = false;
                }
                bgSpaceListTemp.Add(new ReportSpace(drarovioSection, drarovioGridStyle.GrdRptNoCols, drarovioGridStyle.GrdRptColsGAPTwips));
            }
            else
            {
                // Each caller space is copied, so later width changes never reach the caller's
                // list.
                bgSpaceList.ForEach(space => bgSpaceListTemp.Add(new ReportSpace(space)));
            }

            bgSpaceListTemp.ForEach(space => { compActualSpaceList.Add(new ReportSpace(space)); bgSpaceList2.Add(new ReportSpace(space)); });

            bool canPaginate = false;
            // Thumbnail outputs never paginate, whatever the style says.
            if ((reportDetails.FinalOutputFormat != "THUMBNAIL") && (reportDetails.FinalOutputFormat != "SECTTHUMBNAIL"))
            {
                // Because && binds tighter than ||, Content regions always pass this test, while
                // Element regions pass only when there is more than one space.
                if (regType == CommonConstants.RegionType.Content || regType == CommonConstants.RegionType.Element && compActualSpaceList.Count > 1)
                {
                    if (!drarovioGridComp.showNoDataMsg)
                    {
                        // Pagination is allowed when the style asks for it, or when the
                        // report-wide GridDoesNotFit rule applies, or when column balancing is
                        // active. The report-wide rule needs an owning format other than PPT2010,
                        // and it does not apply when alerts are SINGLE and a caution already
                        // exists. Grids showing the no-data message never paginate.
                        canPaginate = drarovioGridStyle.GrdCanPgnt || ((reportDetails.RDOStyle.GridDoesNotFit && reportDetails.OwningFormat != "PPT2010") && (reportDetails.RDOStyle.AlertBehaviour != "SINGLE" || !reportDetails.HasCautions)) || useColBal;
                    }
                }
            }
            bool vertMerge = true;

            // WORD2010 selects the OOXML main namespace; any other value falls back to the 2003
            // WordML namespace.
            var nsW = drarovioGridStyle.WordMLFormat == "WORD2010" ? new nsW("http://schemas.openxmlformats.org/wordprocessingml/2006/main") : new nsW("http://schemas.microsoft.com/office/word/2003/wordml");

            // Besides returning the loaded XML, PrepareGrid sets widths on the style and on every
            // entry of compActualSpaceList.
            var wordML = PrepareGrid(drarovioGridComp, compActualSpaceList, reportDetails, nsW, useColBal);
            //Some Tables have no rows
            if (!wordML.Element(W.WordML).Element(nsW.tbl).Elements(nsW.tr).Any())
            {
                vertMerge = false;
                canPaginate = false;
            }

            WordMLHelper.UpdateFontSettings(wordML, reportDetails, nsW);

            WordMLHelper.RemoveHTMLSpecialImages(wordML, drarovioGridComp, nsW);

            WordMLHelper.ExtractHTMLFootnotes(wordML, drarovioGridStyle, reportDetails, nsW);

            // ParseWordML receives the pagination flag only when cells may not wrap.
            WordMLHelper.ParseWordML(wordML, drarovioGridStyle, canPaginate && !drarovioGridStyle.CelsMayWrp, nsW);

            // Bullets are written into the shadow part only when a shadow holder is in use.
            CreateHTMLTextBullets(wordML, docHolder.PartDoc, isShadow ? docHolderShadow.PartDoc : null, reportDetails, resourceCache, nsW);

            // The styles element is copied into tsDoc and removed from wordML, so the later passes
            // see only the table; tsDoc stays null when there is no styles element.
            var styles = wordML.Root.Element(nsW.styles);
            XDocument tsDoc = null;
            if (styles != null)
            {
                tsDoc = XDocument.Parse(styles.ToString());
                styles.Remove();
            }

            // Pagination needs the shadow holder, so without one the grid is rendered normally
            // even when canPaginate is true.
            if (canPaginate && isShadow)
            {
                if (regType == CommonConstants.RegionType.Element)
                {
                    // Element regions get a "{CIP}" marker paragraph before the small paragraph.
                    docHolderShadow.Root.AppendChild(WordprocessingHelper.CreateTextParagraph("{CIP}", "2"));
                }
                docHolderShadow.Root.AppendChild(WordprocessingHelper.GetSmallParagraph());

                //Add section breaks
                WordprocessingHelper.ProcessSectionBreaks(drarovioSection.SectionBreaksShadow, drarovioSection, docHolderShadow.PartDoc, -999, true);

                //Add a new section at the end of the document
                WordprocessingHelper.InsertMainSectionProperties(drarovioSection, docHolderShadow.PartDoc, -999, true, true);
                // The shadow holder is closed only after its section breaks and final section
                // properties are in place, because PaginateGrid works from the closed shadow
                // document.
                docHolderShadow.Close();

                List<string> endLines = null;

                // PaginateGrid reports through out parameters the row to break after and whether
                // the grid was split.
                int breakAfterRow = 0;
                bool isSplit;
                try
                {
                    endLines = PaginateGrid(msApps, wordML, tsDoc, drarovioGridComp, docHolder, docHolderShadow, regType,
                                            drarovioArea, compActualSpaceList, bgSpaceList2, resourceCache, reportDetails,
                                            gridFolder, out breakAfterRow, out isSplit, nsW, dao);
                }
                catch (Exception ex)
                {
                    // Any pagination failure is logged and checked for an Office error, then
                    // rethrown as a fatal exception that names the component.
                    log.Error("Error paginating component " + drarovioGridComp.Name + ". " + ex.Message, ex);
                    RestartHelper.CheckForOfficeError(ex);
                    throw new MidalinFatalException("Error paginating component " + drarovioGridComp.Name + ". " + ex.Message);
                }
                finally
                {
                    // Restore runs on success and on failure; when it returns true, the last entry
                    // of SectionBreaksShadow is dropped.
                    bool removeLastSectionBreak = docHolderShadow.Restore();
                    if (removeLastSectionBreak)
                    {
                        drarovioSection.SectionBreaksShadow.RemoveAt(drarovioSection.SectionBreaksShadow.Count - 1);
                    }
                }

                // A caution is recorded only when the grid was split even though its style did not
                // ask for pagination and the report-wide GridDoesNotFit rule is on. In SINGLE
                // alert mode, once HasCautions is set no further caution is logged.
                if (reportDetails.RDOStyle.AlertBehaviour != "SINGLE" || !reportDetails.HasCautions)
                {
                    if (!drarovioGridStyle.GrdCanPgnt && reportDetails.RDOStyle.GridDoesNotFit)
                    {
                        if (isSplit && reportDetails.OwningFormat != "PPT2010")
                        {
                            reportDetails.HasCautions = true;
                            string msg = "Component '" + drarovioGridComp.Name + "' in section '" + drarovioSection.Name + "' does not fit in one column";
                            log.Info("CAUTION:" + msg);
                            dao.LogComponentErrToDB(reportDetails, msg);
                        }
                    }
                }


                // A null endLines means no page breaks were produced, so both holders get the
                // whole grid at the first space's width; only the main render receives renderLog.
                if (endLines == null)
                {
                    RenderGridNormally(drarovioGridComp, wordML, tsDoc, bgSpaceList2[0].WidthTwips, docHolder, resourceCache, reportDetails, ref doneToc, tocEntry, vertMerge, null, regType, hfType, false, renderLog, nsW, msApps);
                    RenderGridNormally(drarovioGridComp, wordML, tsDoc, bgSpaceList2[0].WidthTwips, docHolderShadow, resourceCache, reportDetails, ref doneToc, tocEntry, vertMerge, null, regType, hfType, false, null, nsW, msApps);
                }
                else
                {
                    // The component widths are saved before the main paginated render and put back
                    // before the shadow render, so both renders start from the same widths.
                    double bkup_AWT = drarovioGridComp.ComponentStyle.ComponentFinalAvailableWidthTwips;
                    double bkup_ACT = drarovioGridComp.ComponentStyle.ComponentFinalActualWidthTwips;
                    RenderGridPaginated(drarovioGridComp, drarovioSection, drarovioArea, wordML, tsDoc, compActualSpaceList, bgSpaceList2, docHolder, resourceCache, reportDetails, ref doneToc, tocEntry, endLines, regType, hfType, breakAfterRow, false, renderLog, nsW, msApps);
                    drarovioGridComp.ComponentStyle.ComponentFinalAvailableWidthTwips = bkup_AWT;
                    drarovioGridComp.ComponentStyle.ComponentFinalActualWidthTwips = bkup_ACT;
                    // The true flag marks this call as the shadow render; it gets no render log.
                    RenderGridPaginated(drarovioGridComp, drarovioSection, drarovioArea, wordML, tsDoc, compActualSpaceList, bgSpaceList2, docHolderShadow, resourceCache, reportDetails, ref doneToc, tocEntry, endLines, regType, hfType, breakAfterRow, true, null, nsW, msApps);
                }
            }
            else
            {
                // TidyUpWordML runs only on the non-paginated path.
                WordMLHelper.TidyUpWordML(wordML, tsDoc, nsW);

                RenderGridNormally(drarovioGridComp, wordML, tsDoc, bgSpaceList2[0].WidthTwips, docHolder, resourceCache, reportDetails, ref doneToc, tocEntry, vertMerge, null, regType, hfType, false, renderLog, nsW, msApps);
                if (isShadow)
                {
                    RenderGridNormally(drarovioGridComp, wordML, tsDoc, bgSpaceList2[0].WidthTwips, docHolderShadow, resourceCache, reportDetails, ref doneToc, tocEntry, vertMerge, null, regType, hfType, false, null, nsW, msApps);
                }
            }
            // For Content regions the per-column and per-row collections are released after
            // rendering, so any later reader of this style sees null; other region types keep
            // them.
            if (regType == CommonConstants.RegionType.Content)
            {
                drarovioGridStyle.Columns = null;
                drarovioGridStyle.StyleRows = null;
                drarovioGridStyle.MLRows = null;
                drarovioGridStyle.RealRows = null;
                drarovioGridStyle.CellStyles = null;
                drarovioGridStyle.FirstDataRowCellStyles = null;
            }

            // A local temporary WordML file, when recorded, is deleted after both renders.
            if (drarovioGridStyle.WordMLLocalTempFile != null && drarovioGridStyle.WordMLLocalTempFile != "")
            {
                UtilityHelper.DeleteFile(drarovioGridStyle.WordMLLocalTempFile);
            }

            wordML = null;
            if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
        }

        /// <summary>
        /// Prepares the grid.
        /// </summary>
        /// <param name="drarovioGridComp">The DRAROVIO grid comp.</param>
        /// <param name="compActualSpaceList">The comp actual space list.</param>
        /// <param name="reportDetails">The report details.</param>
        /// <param name="nsW">The ns W.</param>
        /// <param name="useColBal">if set to <c>true</c> [use col bal].</param>
        /// <returns>XDocument.</returns>
        private static XDocument PrepareGrid(DRAROVIOComponent drarovioGridComp, List<ReportSpace> compActualSpaceList, ReportDetails reportDetails, nsW nsW, bool useColBal)
        {
            if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);

            var drarovioGridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;

            // The downloaded file's local path is stored on the style; the load below reads from
            // that path.
            drarovioGridStyle.WordMLLocalFile = UtilityHelper.DownloadWordMLFile(reportDetails.TenancyId, reportDetails.TenancyCd, drarovioGridStyle.WordMLURL, reportDetails);

            if (log.IsDebugEnabled) log.DebugFormat("WordML File Downloaded:{0}", drarovioGridStyle.WordMLLocalFile);

            // Widow and orphan minimums are raised to at least 1, so a stored 0 or a negative
            // value becomes 1.
            if (drarovioGridStyle.MinDtWdws < 1)
                drarovioGridStyle.MinDtWdws = 1;

            if (drarovioGridStyle.MinDtOrphs < 1)
                drarovioGridStyle.MinDtOrphs = 1;

            XDocument wordML;
            // The file is opened read-only, and the reader is disposed as soon as the XML is
            // loaded.
            using (StreamReader reader = new StreamReader(File.Open(drarovioGridStyle.WordMLLocalFile, FileMode.Open, FileAccess.Read)))
            {
                wordML = XDocument.Load(XmlReader.Create(reader), LoadOptions.None);
            }

            // An HTML root means the server returned a page instead of WordML; its text is logged
            // and carried in a fatal exception.
            if (wordML.Root.Name.ToString().ToLower() == "html")
            {
                log.Error("Exception downloading file: " + drarovioGridStyle.WordMLLocalFile + ", Response was HTML. Check the URL or Web Server. Message:" + wordML.Root.Value);
                throw new MidalinFatalException("Could not find WordML:" + drarovioGridStyle.WordMLLocalFile + ". Error:" + wordML.Root.Value);
            }
            else
            {
                if (log.IsDebugEnabled) log.DebugFormat("WordML File Loaded:{0}", drarovioGridStyle.WordMLLocalFile);
            }

            // The root WordML element, its tbl and the tbl's tblPr must all be present; if any is
            // missing, this chain throws NullReferenceException.
            var tblProps = wordML.Element(W.WordML).Element(nsW.tbl).Element(nsW.tblPr);

            //If no width given, then check tblW to obtain
            var jc = tblProps.Element(nsW.jc);
            var ind = tblProps.Element(nsW.tblInd);
            // Table justification and indent are removed, so the table's position is set only by
            // the remaining properties.
            if (jc != null)
                jc.Remove();
            if (ind != null)
                ind.Remove();

            // For non-justified grids the width comes from the tblW w attribute, or from the
            // existing GrdWdTwips when there is no tblW; a non-numeric attribute makes
            // double.Parse throw. Justified grids use the first space's width.
            if (drarovioGridStyle.GrdAlgn != "justified")
            {
                var tblWidth = tblProps.Element(nsW.tblW);
                double tblWidthTwips = drarovioGridStyle.GrdWdTwips;
                if (tblWidth != null)
                {
                    tblWidthTwips = double.Parse(tblWidth.Attribute(nsW.w).Value);
                }
                drarovioGridStyle.GrdWdTwips = AdjustJustifiedColumnWidths(tblWidthTwips, wordML, drarovioGridStyle, false, nsW, reportDetails);
            }
            else
            {
                drarovioGridStyle.GrdWdTwips = AdjustJustifiedColumnWidths(compActualSpaceList[0].WidthTwips, wordML, drarovioGridStyle, true, nsW, reportDetails);
            }

            // Under column balancing ComponentActualWidthTwips is left unchanged, and that value
            // is what the preceding heading copies below.
            if (!useColBal)
            {
                drarovioGridStyle.ComponentActualWidthTwips = drarovioGridStyle.GrdWdTwips;
            }

            //Set the widths of precedng headings
            var prcHdg = drarovioGridStyle.PrecedingHeading;
            // Component and Automatic heading width types both take the component's actual width;
            // any other type keeps its PHWidthTwips.
            switch (prcHdg.WdType)
            {
                case "Component":
                    drarovioGridStyle.PHWidthTwips = drarovioGridStyle.ComponentActualWidthTwips;
                    break;
                case "Automatic":
                    drarovioGridStyle.PHWidthTwips = drarovioGridStyle.ComponentActualWidthTwips;
                    break;
                default:
                    break;
            }

            foreach (var space in compActualSpaceList)
            {
                // Each space gets the grid width truncated to a whole number; for example, 9000.7
                // twips becomes 9000.
                space.WidthTwips = (long)drarovioGridStyle.GrdWdTwips;
            }
            if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return wordML;
        }

        /// <summary>
        /// Adjusts the width of the justified column.
        /// </summary>
        /// <param name="availbleWidthTwips">The availble width twips.</param>
        /// <param name="wordML">The word ML.</param>
        /// <param name="drarovioGridStyle">The DRAROVIO grid style.</param>
        /// <param name="nsW">The ns W.</param>
        /// <param name="reportDetails"></param>
        /// <returns>System.Double.</returns>
        private static double AdjustJustifiedColumnWidths(double availbleWidthTwips, XDocument wordML, DRAROVIOGridStyle drarovioGridStyle, bool isJustified, nsW nsW, ReportDetails reportDetails)
        {
            double actualWidth = 0;
            if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);

            // These per-column lists are rebuilt on every call. Index i in CurrColWdTwips and
            // ColsIsAutoWd matches position i in validColsDrarovioCol.
            drarovioGridStyle.ColsIsAutoWd = new List<bool>();
            drarovioGridStyle.CurrColWdTwips = new List<double>();
            drarovioGridStyle.NoAutoCols = 0;
            drarovioGridStyle.FixedColsWidthTwips = 0;
            drarovioGridStyle.ValidColsPos = new List<int>();
            // Justified grids lose both indents, so 10000 available with indents of 200 and 300
            // leaves 9500.
            if (isJustified)
            {
                availbleWidthTwips = availbleWidthTwips - drarovioGridStyle.GrdLIndTwips - drarovioGridStyle.GrdRIndTwips;
            }

            //Get all calid column widths from ML (they are marked as valid when the ML is created)

            var validColsDrarovioCol = new List<string>();
            // Only the first row carrying IsTypicalRow is inspected. Each of its cells with
            // drarovioData "Y" contributes its drarovioCol value and its cell index, and such a
            // cell must also carry drarovioCol.
            if (wordML.Element(W.WordML).Element(nsW.tbl).Element(nsW.tr) != null)
            {
                //Get the first typical row
                var firstRealRow = wordML.Element(W.WordML).Element(nsW.tbl).Elements(nsW.tr).Where(tr => tr.Attribute(W.IsTypicalRow) != null).FirstOrDefault();
                var cols = (firstRealRow == null) ? new List<XElement>() : firstRealRow.Elements(nsW.tc).ToList();
                for (int j = 0; j < cols.Count; j++)
                {
                    if (cols[j].Attribute(W.drarovioData) != null && cols[j].Attribute(W.drarovioData).Value == "Y")
                    {
                        validColsDrarovioCol.Add(cols[j].Attribute(W.drarovioCol).Value);
                        drarovioGridStyle.ValidColsPos.Add(j);
                    }
                }
            }

            else
            {
                validColsDrarovioCol = new List<string>();
            }

            var allAutoWidth = false;
            for (int i = 0; i < validColsDrarovioCol.Count; i++)
            {
                //Get matching column element from drarovioGridStyle to see what dta we have there.
                DRAROVIOGridColumn column = drarovioGridStyle.Columns.Where(col => col.DRAROVIOCol == validColsDrarovioCol[i]).First();
                // Every column first gets a -1 placeholder so index i exists; auto columns keep it
                // until CalculateJustifiedColumnWidths fills them in. First() throws if no style
                // column matches the XML value.
                drarovioGridStyle.CurrColWdTwips.Add(-1);
                if (column.ColAutoWd == "Y")
                {
                    // allAutoWidth becomes true as soon as any one column is auto-width, not only
                    // when every column is.
                    allAutoWidth = true;
                    drarovioGridStyle.NoAutoCols++;
                    drarovioGridStyle.ColsIsAutoWd.Add(true);
                }
                else
                {
                    drarovioGridStyle.CurrColWdTwips[i] = column.ColWdFixTwips;
                    drarovioGridStyle.FixedColsWidthTwips += column.ColWdFixTwips;
                    drarovioGridStyle.ColsIsAutoWd.Add(false);
                }
                // Fixed widths, each column's left and right cell spacing, and the gap after every
                // column but the last all add up. For example, fixed columns of 2000 and 3000 with
                // 100 spacing per side and a 200 gap give 2200 + 200 + 3200 = 5600.
                drarovioGridStyle.FixedColsWidthTwips += column.ColSpLOfCelTwips + column.ColSpROfCelTwips;
                if (i != validColsDrarovioCol.Count - 1)
                {
                    drarovioGridStyle.FixedColsWidthTwips += column.SpBtwColsTwips;
                }
            }

            // The table width written to tblW stays "0" except for justified grids under legacy
            // settings.
            String tblWValue = "0";
            if (allAutoWidth)
            {
                //Distribute Available Width over cols
                actualWidth = availbleWidthTwips;
                // When any column is auto-width, the full available width is returned as the grid
                // width.
                CalculateJustifiedColumnWidths(availbleWidthTwips, drarovioGridStyle);

                //Only modify ML where needed
                if (availbleWidthTwips > drarovioGridStyle.FixedColsWidthTwips)
                {
                    ModifyWordMLColumnWidths(wordML, null, drarovioGridStyle, nsW);
                }
            }
            else
            {
                //All Fixed Width Cells
                if (drarovioGridStyle.FixedColsWidthTwips == 0)
                {
                    actualWidth = availbleWidthTwips;
                }
                else
                {
                    actualWidth = drarovioGridStyle.FixedColsWidthTwips;
                }


                if (reportDetails.UseJALVOROLegacySettings)
                {
                    if (isJustified)
                    {
                        tblWValue = availbleWidthTwips.ToString();
                    }
                }
            }

            // tblW is inserted as the first child of tblPr when absent, or else its w attribute is
            // overwritten.
            if (wordML.Element(W.WordML).Element(nsW.tbl).Element(nsW.tblPr).Element(nsW.tblW) == null)
            {
                wordML.Element(W.WordML).Element(nsW.tbl).Element(nsW.tblPr).AddFirst(new XElement(nsW.tblW, new XAttribute(nsW.w, tblWValue)));
            }
            else
            {
                wordML.Element(W.WordML).Element(nsW.tbl).Element(nsW.tblPr).Element(nsW.tblW).Attribute(nsW.w).Value = tblWValue;
            }

            if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            return actualWidth;
        }

        /// <summary>
        /// If a width for a column or columns is automatic, it will expand to fit the availble space
        /// and width of the table. availableWidthTwips must not be -1.
        /// </summary>
        /// <param name="availableWidthTwips">width in twips</param>
        /// <param name="drarovioGridStyle"></param>
        private static void CalculateJustifiedColumnWidths(double availableWidthTwips, DRAROVIOGridStyle drarovioGridStyle)
        {
            // Auto columns share the space left after fixed widths equally; 9500 available, 5600
            // fixed and 3 auto columns give 1300 each. When the fixed total reaches the available
            // width, auto columns get 0. The NoAutoCols check prevents division by zero.
            double autoAvailableWidth = 0;
            //Calculation for equal sized columns

            if (availableWidthTwips > drarovioGridStyle.FixedColsWidthTwips && drarovioGridStyle.NoAutoCols > 0)
            {
                autoAvailableWidth = (availableWidthTwips - drarovioGridStyle.FixedColsWidthTwips) / drarovioGridStyle.NoAutoCols;
            }

            // Only entries flagged auto are overwritten, so fixed widths set earlier stay as they
            // were.
            for (int i = 0; i < drarovioGridStyle.CurrColWdTwips.Count; i++)
            {
                if (drarovioGridStyle.ColsIsAutoWd[i])
                {
                    drarovioGridStyle.CurrColWdTwips[i] = autoAvailableWidth;
                }
            }
        }
    }
}
