/*
 * Renders a text component's rows into WordprocessingML, optionally with a preceding heading, a
 * list definition and section breaks for its own column layout. For PPT2010 body regions,
 * pagination comes first. The shadow document is closed and measured to find the starting space.
 * The text is then rendered into a temporary document with markup, page breaks are marked through
 * Office automation, and the section breaks found there are written back into the markup. That
 * markup is then passed to RenderTextNormally for the real document and, when requested, for the
 * shadow. Without pagination, RenderTextNormally builds the markup directly from the data rows.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using JalriNia.Domain;
using JalriNia.Domain.DS;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper
{
    /// <summary>
    /// Stateless helpers. All state passes through the document holders, the section's
    /// section-break lists and the ref doneToc flag.
    /// </summary>
    public static class WordTextRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void RenderText(List<ReportSpace> spaceList, DRAROVIOComponent drarovioTextComp, DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea,
                                    WordprocessingHelper.DocumentHolder docHolder, WordprocessingHelper.DocumentHolder docHolderShadow, ReportDetails reportDetails,
                                    List<String> resourceCache, TOCEntry tocEntry, ref bool doneToc, CommonConstants.RegionType regType,
                                    String hfType, RenderLogHelper.RenderLog renderLog, Boolean isShadow, OfficeApps msApps)
        {
            // Pagination happens only when the owning format is PPT2010 and the region is Body, or
            // DirectBody with more than one space.
            Boolean paginateText = false;
            if (reportDetails.OwningFormat == "PPT2010")
            {
                if (regType == CommonConstants.RegionType.Body ||
                    (regType == CommonConstants.RegionType.DirectBody && spaceList.Count > 1))
                {
                    paginateText = true;
                }
            }

            // Stays 0 unless PaginateText reports the space where the component starts.
            int currSpace = 0;
            if (paginateText)
            {
                if (regType == CommonConstants.RegionType.DirectBody)
                {
                    DRAROVIOTextStyle textStyle = (DRAROVIOTextStyle)drarovioTextComp.ComponentStyle;
                    //turn off toc for paginating comp parts
                    textStyle.Default.Tog = false;
                    //Paginate tries to paginate when runcomponnt for paginating components is set to true
                    textStyle.Default.Nxt = false;
                }
                XDocument xHTML;
                // Any pagination failure is logged and rethrown as MidalinFatalException with the
                // component name.
                try
                {
                    xHTML = PaginateText(msApps, drarovioTextComp, spaceList, drarovioSection, drarovioArea, docHolderShadow, regType, reportDetails,
                                        resourceCache, out currSpace);
                }
                catch (Exception ex)
                {
                    log.Error("Error paginating component " + drarovioTextComp.Name + ". " + ex.Message, ex);
                    throw new MidalinFatalException("Error paginating component " + drarovioTextComp.Name + ". " + ex.Message);
                }
                finally
                {
                    // The shadow is restored whether pagination succeeded or failed. The flag
                    // returned by Restore decides whether the last shadow section break is
                    // dropped.
                    bool destroyRestart = docHolderShadow.Restore();
                    if (destroyRestart)
                    {
                        //get rid of the dummy section break from the shadow document since its no longer required
                        drarovioSection.SectionBreaksShadow.RemoveAt(drarovioSection.SectionBreaksShadow.Count - 1);
                    }
                }

                // The paginated markup is rendered as Body even when the region was DirectBody,
                // starting at the space PaginateText found. If no markup came back (not enough
                // room), xHTML is null and the rows are rendered directly instead.
                RenderTextNormally(spaceList, drarovioTextComp, drarovioSection, drarovioArea, docHolder, reportDetails, resourceCache, tocEntry, ref doneToc,
                                    CommonConstants.RegionType.Body, hfType, renderLog, false, false, xHTML, currSpace, false, msApps);
                // The shadow copy gets a null render log, so render-log marks go only into the
                // main document.
                if (isShadow)
                {
                    RenderTextNormally(spaceList, drarovioTextComp, drarovioSection, drarovioArea, docHolderShadow, reportDetails, resourceCache, tocEntry, ref doneToc,
                                    CommonConstants.RegionType.Body, hfType, null, true, false, xHTML, currSpace, false, msApps);
                }
            }
            else
            {
                RenderTextNormally(spaceList, drarovioTextComp, drarovioSection, drarovioArea, docHolder, reportDetails, resourceCache, tocEntry, ref doneToc,
                                    regType, hfType, renderLog, false, false, null, currSpace, false, msApps);
                if (isShadow)
                {
                    RenderTextNormally(spaceList, drarovioTextComp, drarovioSection, drarovioArea, docHolderShadow, reportDetails, resourceCache, tocEntry, ref doneToc,
                                    regType, hfType, null, true, false, null, currSpace, false, msApps);
                }
            }
        }

        public static XDocument RenderTextNormally(List<ReportSpace> spaceList, DRAROVIOComponent drarovioTextComp, DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea,
                                    WordprocessingHelper.DocumentHolder docHolder, ReportDetails reportDetails, List<String> resourceCache,
                                    TOCEntry tocEntry, ref bool doneToc, CommonConstants.RegionType regType, String hfType,
                                    RenderLogHelper.RenderLog renderLog, Boolean isShadow, Boolean markupText, XDocument xHTML, int currSpace,
                                    bool isPagination, OfficeApps msApps)
        {
            DRAROVIOTextStyle textStyle = (DRAROVIOTextStyle)drarovioTextComp.ComponentStyle;
            // True only in the Body region with a visible heading and a single-column section. In
            // that case no section breaks surround the heading.
            Boolean insideComponentLayout = regType == CommonConstants.RegionType.Body && textStyle.PrecedingHeading.Show && drarovioSection.NoOfCol == 1;
            // Component columns apply in Body when RptSecCols is off and the style's column count
            // or gap differs from the section's. For example, a 1-column section with a 2-column
            // style gives noCols=2. With equal settings, the section's values are used unchanged.
            Boolean componentCols = regType == CommonConstants.RegionType.Body && !textStyle.Default.RptSecCols
                                    && (drarovioSection.NoOfCol != textStyle.Default.NoCols || drarovioSection.ColGapTwips != textStyle.Default.ColsGapTwips);
            int noCols = !componentCols ? drarovioSection.NoOfCol : textStyle.Default.NoCols;
            double colGapTwips = !componentCols ? drarovioSection.ColGapTwips : textStyle.Default.ColsGapTwips;

            if (textStyle.PrecedingHeading.Show)
            {
                // Before the heading, the section's own columns are closed and a one-column
                // section is opened. After it, the one-column part is closed and the component's
                // columns are opened. Breaks go to the shadow list when rendering the shadow.
                if (!insideComponentLayout)
                {
                    if (componentCols)
                    {
                        /* This section break is present just to mark the heading. DRAROVIO needs to know that the HeadingTable wont take the multicols of this
                         * text comp. Need to unambiguously mark this table with these properties. No of cols in NEXT paragraph marked with this set to 1.
                         */
                        WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                            CommonConstants.SectionBreakType.continuous, drarovioSection.NoOfCol, drarovioSection.ColGapTwips, false, true);

                        WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                                                            CommonConstants.SectionBreakType.nextPage, 1, 0, false, true);
                    }
                    //Paint the heading.
                }
                // The heading is inserted before the data check below, so a component with no rows
                // still shows its heading.
                Table tHeading = WordprocessingHelper.CreatePrecedingHeading(drarovioTextComp, docHolder, reportDetails,
                                           regType, hfType, isPagination, null, renderLog, msApps);
                WordprocessingHelper.InsertTable(docHolder, null, tHeading, null, ref doneToc, tocEntry, renderLog);

                if (!insideComponentLayout)
                {
                    if (componentCols)
                    {
                        /* Heading has been inserted as a 1 col table in a 1 column portion of the document. Now the component's columns will
                         * be handled by the normal DRAROVIO section approach.
                         */
                        WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                CommonConstants.SectionBreakType.continuous, 1, 0, false, true);

                        WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                                                            CommonConstants.SectionBreakType.nextPage, noCols, colGapTwips, false, true);
                    }
                }
            }

            //return empty if no content or component
            if (drarovioTextComp.ComponentData == null || drarovioTextComp.ComponentData.RowList.Count == 0)
            {
                // Returning null gives callers no markup. The pagination path then has nothing to
                // mark up.
                return null;
            }

            //where dmsrval matches...
            DRAROVIODataColumn firstDataColumn = drarovioTextComp.ComponentData.ColumnList.Where(c => c.Name.ToLower() == drarovioTextComp.DMSrVal.ToLower()).First();
            int firstDataColumnIndex = drarovioTextComp.ComponentData.ColumnList.IndexOf(firstDataColumn);
            String type = firstDataColumn.DataType;

            DRAROVIODataRow row;

            //list decl.
            int fromListBullets = -1;
            // One counter per numbering style key, each starting at -1, passed to InsertHTML
            // together with the bullet level.
            Dictionary<string, int> fromListNumbers = new Dictionary<string, int>() { { "b", -1 }, { "1", -1 }, { "A", -1 }, { "a", -1 }, { "i", -1 } };

            //generate the list if component has entries. remember to check if we are paginating because then the list is already there
            double LIndTwips = 0;
            // During pagination the indent is left at 0 because PaginateText already narrowed the
            // temporary page width by the left and right indents.
            if (!isPagination)
            {
                LIndTwips = textStyle.Default.LIndTwips;
            }
            if (drarovioTextComp.ComponentData.RowList.Count > 0 && textStyle.Lists.List != "None")
            {
                // Sequential lists get a numbered level built from the default font and SeqStyle.
                // Any other non-"None" value gets a bullet level, which may add image parts
                // through the resource cache.
                if (textStyle.Lists.List == "Sequential")
                {
                    fromListBullets = WordprocessingHelper.CreateSequentialLevel(textStyle.Default.Font, LIndTwips, textStyle.Lists.SeqStyle, docHolder.PartDoc, reportDetails, -1);
                }
                else
                {
                    fromListBullets = WordprocessingHelper.CreateBulletLevel(textStyle.Lists, LIndTwips, docHolder.PartDoc, docHolder.ImageParts, reportDetails, -1, resourceCache);
                }
            }

            //create component
            int compSpaceCount = 1;

            if (renderLog != null)
            {
                // The component is logged before its content, and a start mark goes into the root.
                // The matching end mark is added after the content, further down.
                renderLog.LogComponent(drarovioTextComp, xHTML, -1, ((DRAROVIOComponentStyle)drarovioTextComp.ComponentStyle).ComponentActualWidthTwips, textStyle.Default.LIndTwips, 0, 0, 0, 0, 0, null, compSpaceCount, hfType, regType);
                WordprocessingHelper.InsertRenderLogStartMark(docHolder.Root, renderLog);
            }
            // The component's content is wrapped by column switches: these two breaks enter its
            // columns, and the pair after InsertHTML returns to the section's NoOfCol and
            // ColGapTwips. The shadow list is used for the shadow document.
            if (componentCols)
            {
                WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                    CommonConstants.SectionBreakType.continuous, drarovioSection.NoOfCol, drarovioSection.ColGapTwips, false, true);

                WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                                                    CommonConstants.SectionBreakType.nextPage, noCols, colGapTwips, false, true);
            }

            XDocument doc = null;
            XDocument docDataTypeRefined = null;
            // Paginated markup is reused as it stands instead of being rebuilt from the rows.
            if (xHTML != null)
            {
                doc = xHTML;
            }
            else
            {
                /* build the html for one data row at a time and get paragraphby paragraph to build up a wordprocessingml stack. 
                * We cant run componentData row by row from text styles because we want the list numbering to be respectedby row 
                */
                doc = new XDocument(new XElement("html"));
                // Each row gets its own drarovioDataRow element so list numbering follows the rows.
                for (int rowctr = 0; rowctr < drarovioTextComp.ComponentData.RowList.Count; rowctr++)
                {
                    // Each value is read with the first data column's type and the font case, then
                    // turned into XML. XDocument.Parse throws if the converted value is not
                    // well-formed XML.
                    row = drarovioTextComp.ComponentData.RowList[rowctr];
                    String dataCellValue = row.SortableValue(firstDataColumnIndex, type, textStyle.Default.Font.FontCase).ToString();

                    XDocument fragment = XDocument.Parse(WordTextHTMLHelper.ConvertHTMLToXML(dataCellValue));
                    // Two rows give
                    // <html><drarovioDataRow>…</drarovioDataRow><drarovioDataRow>…</drarovioDataRow></html>,
                    // keeping each row's nodes together for list numbering.
                    XElement dataRow = new XElement("drarovioDataRow", fragment.Root.Nodes());
                    doc.Root.Add(dataRow);
                }
            }

            if (doc != null)
            {
                // The markup is serialized without formatting, so no whitespace nodes are added
                // between elements. The returned document is what this method hands back, and the
                // pagination run uses it as its markup.
                docDataTypeRefined = WordTextHTMLHelper.InsertHTML(doc.Root.ToString(SaveOptions.DisableFormatting), fromListBullets, fromListNumbers, drarovioTextComp,
                            reportDetails, resourceCache, ref doneToc, spaceList, currSpace, docHolder, null, renderLog, markupText, drarovioSection, drarovioArea,
                            regType, isShadow, ref compSpaceCount, hfType, xHTML, isPagination, msApps);
            }
            if (componentCols)
            {
                WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                    CommonConstants.SectionBreakType.continuous, noCols, colGapTwips, false, true);

                WordprocessingHelper.InsertBasicSectionProperties(docHolder.PartDoc, isShadow ? drarovioSection.SectionBreaksShadow : drarovioSection.SectionBreaks,
                                                                    CommonConstants.SectionBreakType.nextPage, drarovioSection.NoOfCol, drarovioSection.ColGapTwips, false, true);
            }
            if (renderLog != null)
            {
                WordprocessingHelper.InsertRenderLogEndMark(docHolder.Root, renderLog);
            }
            // Null when there were no rows, or when InsertHTML itself was not reached.
            return docDataTypeRefined;
        }

        public static XDocument PaginateText(OfficeApps msApps, DRAROVIOComponent drarovioTextComp, List<ReportSpace> bgSpaceList, DRAROVIOSection drarovioSection,
                                            DRAROVIOArea drarovioArea, WordprocessingHelper.DocumentHolder docHolderShadow, CommonConstants.RegionType regType,
                                            ReportDetails reportDetails, List<String> resourceCache, out int firstSpace)
        {
            DRAROVIOTextStyle textStyle = (DRAROVIOTextStyle)drarovioTextComp.ComponentStyle;
            // Two independent copies are made with the ReportSpace copy constructor. currSpace
            // keeps the full size, and compActualSpaceList is narrowed by the indents. For
            // example, width 9000 with indents of 360 and 360 becomes 8280.
            List<ReportSpace> currSpace = new List<ReportSpace>();
            List<ReportSpace> compActualSpaceList = new List<ReportSpace>();

            foreach (ReportSpace space in bgSpaceList)
            {
                currSpace.Add(new ReportSpace(space));
            }
            foreach (ReportSpace space in bgSpaceList)
            {
                compActualSpaceList.Add(new ReportSpace(space));
            }
            foreach (ReportSpace r in compActualSpaceList)
            {
                r.WidthTwips -= textStyle.Default.LIndTwips + textStyle.Default.RIndTwips;
            }

            // The shadow gets a small closing paragraph and its section properties, and is then
            // closed. The Office measurement below must work on the finished file.
            Paragraph firstParaShd = WordprocessingHelper.GetSmallParagraph();
            docHolderShadow.Root.AppendChild<Paragraph>(firstParaShd);
            WordprocessingHelper.ProcessSectionBreaks(drarovioSection.SectionBreaksShadow, drarovioSection, docHolderShadow.PartDoc, -999, true);
            WordprocessingHelper.InsertMainSectionProperties(drarovioSection, docHolderShadow.PartDoc, -999, true, true);

            docHolderShadow.Close();

            // Returns the index of the space where the component starts. The same index is also
            // the starting markSpace for page-break marking.
            firstSpace = OfficeHelper.GetDocumentPaginationSpace(msApps, docHolderShadow, CommonConstants.RegionType.Body, drarovioArea, textStyle,
                                                                    compActualSpaceList, currSpace, CommonConstants.PageOrderType.f);
            int markSpace = firstSpace;
            XDocument xHTML = null;

            // When every narrowed space has no height, or none has remaining height, the method
            // returns null markup. The caller then renders the rows without pagination.
            if (compActualSpaceList.TrueForAll(space => space.HeightTwips <= 0) ||
                compActualSpaceList.TrueForAll(space => space.RemainingHeightTwips <= 0))
            {
                log.Warn("Not enough room to paginate component " + drarovioTextComp.Name + " in " + reportDetails);
                return xHTML;
            }

            // The component is rendered into a temporary document and page breaks are marked in
            // it; markSpace is advanced by ref. Section breaks found there are written into xHTML,
            // and then the temporary file is deleted.
            String tempDocName = CreateInitialTempDoc(reportDetails, drarovioTextComp, regType, markSpace, currSpace,
                                compActualSpaceList, resourceCache, out xHTML, msApps);
            OfficeHelper.MarkDocForPageBreaks(msApps, tempDocName, compActualSpaceList, ref markSpace, regType, reportDetails);
            WordprocessingHelper.FindSectionBreaks(tempDocName, xHTML);
            UtilityHelper.DeleteFile(tempDocName);

            return xHTML;
        }

        private static String CreateInitialTempDoc(ReportDetails reportDetails, DRAROVIOComponent drarovioTextComp, CommonConstants.RegionType regType,
                                    int currSpace, List<ReportSpace> spaceList, List<ReportSpace> compActualSpaceList, List<String> resourceCache,
                                    out XDocument xHTML, OfficeApps msApps)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }

            DRAROVIOTextStyle textStyle = (DRAROVIOTextStyle)drarovioTextComp.ComponentStyle;
            xHTML = null;
            String reportFilename = UtilityHelper.GetFileName("WORD2010", reportDetails.ReportName);
            // The temporary file sits in RootFolder, named "comp" plus the component Id plus the
            // Word report file name, so each component gets its own file.
            String tempFilename = IOHelper.PathCombine(reportDetails.RootFolder, "comp" + drarovioTextComp.Id + "_" + reportFilename);

            //Build the part doc. We will need to do it more than once depending on how many spaces we have been allocated
            Boolean nextExpected = true;
            using (WordprocessingDocument doc = WordprocessingHelper.CreateEmptyWordDocument(tempFilename, null, null))
            {
                WordprocessingHelper.DocumentHolder docHolder = new WordprocessingHelper.DocumentHolder(tempFilename);
                docHolder.Initialise(doc);
                docHolder.SetRoot(docHolder.Body, docHolder.PartDoc, false, CommonConstants.RegionType.Body);
                // The page is sized to the starting space, already narrowed by the indents, with
                // its width reduced by a further 30 twips.
                DRAROVIOSection drarovioSection = new DRAROVIOSection(null, 1)
                {
                    PHtTwips = compActualSpaceList[currSpace].HeightTwips,
                    PWtTwips = (compActualSpaceList[currSpace].WidthTwips) - 30,
                    Orient = "TBD",
                    LIndTwips = 0,
                    RIndTwips = 0,
                    TIndTwips = 0,
                    BIndTwips = 0,
                    NoOfCol = 1,
                    ColGapTwips = 0
                };

                drarovioSection.SectionBreaks = new List<SectionBreakTracker>();
                // Rendered with markup on and in pagination mode, with no area, TOC entry or
                // render log. The resulting XML becomes the markup that is later annotated with
                // section breaks.
                xHTML = RenderTextNormally(spaceList, drarovioTextComp, drarovioSection, null, docHolder, reportDetails, resourceCache, null, ref nextExpected,
                                            regType, null, null, false, true, null, currSpace, true, msApps);

                // A visible caption is added after the text, so the measured layout includes it.
                if (textStyle.Caption != null)
                {
                    if (textStyle.Caption.Show)
                    {
                        Table tCaption = WordprocessingHelper.CreateCaption(drarovioTextComp, docHolder, reportDetails, regType, null, true, null, msApps);
                        WordprocessingHelper.InsertTable(docHolder, null, tCaption, null, ref nextExpected, null, null);
                    }
                }

                // we need this to process footnote for this component which are split across to the next page for pagination text
                WordprocessingHelper.InsertFootnotesInRoot(docHolder.Root, docHolder, drarovioTextComp.compFootnoteCache, reportDetails, null, null, -1, null,
                                                            CommonConstants.RegionType.Body, false, true, msApps);
                // A trailing small paragraph and the section properties finish the body before the
                // document is closed for Office to open.
                docHolder.Body.AppendChild(WordprocessingHelper.GetSmallParagraph());
                WordprocessingHelper.ProcessSectionBreaks(drarovioSection.SectionBreaks, drarovioSection, docHolder.PartDoc, -999, false);
                WordprocessingHelper.InsertMainSectionProperties(drarovioSection, docHolder.PartDoc, -999, true, false);
                docHolder.Close();
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }
            return tempFilename;
        }
    }
}
