/*
 * Splits a grid component's Word table into per-space break markers for the report's pagination.
 * PaginateGrid hides header rows that depend on page position and picks the first available space.
 * It then calls PaginateTempDoc or PaginateTempDocQuick repeatedly, one space at a time, and moves
 * on while the last page of the break list ends in "B" markers. If a break level does not finish,
 * it clears space usage and retries one level lower, trying level 0 and then -1.
 * CreateInitialTempDoc builds the full temporary .docx that the wrapping-cell path measures
 * against.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Xml.Linq;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using log4net;
using JalriNia.DAO;

namespace JalriNia.Helper
{
    public static partial class WordGridRenderer
    {
        #region Methods to handle grid pagination

        /// <summary>
        /// Returns the break list from the first break level that finishes, or an empty list if
        /// neither level does, because the retry reset replaces it. firstSpace receives the index
        /// of the space the grid starts in, or 0 when the grid has no real rows. doesNotFit reports
        /// whether the chosen attempt overflowed.
        /// </summary>
        private static List<string> PaginateGrid(OfficeAutomation.OfficeApps msApps, XDocument xMainDoc, XDocument xStyleDoc, DRAROVIOComponent drarovioGridComp, WordprocessingHelper.DocumentHolder docHolder, WordprocessingHelper.DocumentHolder docHolderShadow,
            CommonConstants.RegionType regType, DRAROVIOArea drarovioArea, List<ReportSpace> compActualSpaceList, List<ReportSpace> bgSpaceList2, List<string> resourceCache, ReportDetails reportDetails, string tempFolder, out int firstSpace, out bool doesNotFit,
            nsW nsW, GeneralDAO dao)
        {
            if (log.IsDebugEnabled)
                log.DebugFormat("Starting {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            RestartHelper.CheckForRestart();
            DRAROVIOGridStyle drarovioGridStyle = (DRAROVIOGridStyle)(drarovioGridComp.ComponentStyle);

            // paginate main table
            List<string> breakList = new List<string>();
            doesNotFit = false;

            // Find real grid rows
            WordMLHelper.FindRealGridRows(drarovioGridStyle, nsW);

            // Tidy-up ML
            WordMLHelper.TidyUpWordML(xMainDoc, xStyleDoc, nsW);

            // Process grid if there are rows
            if (drarovioGridStyle.RealRows.Count > 0)
            {
                // coerce logical position into physical position
                CommonConstants.RegionType tempRegType;
                // PPT2010 output is always laid out as body space, whatever region the component
                // sits in.
                if (reportDetails.OwningFormat == "PPT2010")
                    tempRegType = CommonConstants.RegionType.BODY;
                else
                    tempRegType = regType;
                int firstSpaceIndex = firstSpace = OfficeAutomation.OfficeHelper.GetDocumentPaginationSpace(msApps, docHolderShadow, tempRegType, drarovioArea, drarovioGridStyle, compActualSpaceList, bgSpaceList2, CommonConstants.PageOrderType.StandardForward);
                // Whether the grid starts at the top of a page decides which header and initial
                // group header rows are hidden. Their positions go into locHiddenRows so they can
                // be shown again afterwards.
                bool isAtPageTop = compActualSpaceList[firstSpaceIndex].IsAtPageTop;

                List<int> locHiddenRows = new List<int>();
                WordMLHelper.HideHeaderRows(drarovioGridStyle, nsW, isAtPageTop, locHiddenRows);
                WordMLHelper.HideInitialGroupHeaderRows(drarovioGridStyle, nsW, isAtPageTop, locHiddenRows);

                // If no space has any height left, the component can't fit
                if (compActualSpaceList.TrueForAll(delegate(ReportSpace space) { return space.HeightTwips <= 0; }) || compActualSpaceList.TrueForAll(delegate(ReportSpace space) { return space.RemainingHeightTwips <= 0; }))
                {
                    // don't even try: this component won't fit, log this and give up
                    log.Warn("Not enough room to paginate component " + drarovioGridComp.Name + " in " + reportDetails);
                    // The break list stays empty in this case, so the caller gets no breaks along
                    // with the flag.
                    doesNotFit = true;
                }
                else
                {
                    // paginate document
                    bool finished = false;
                    bool success = false;
                    int spaceCount = 1;
                    int breakLevel = 0;
                    bool paginationDone;
                    bool paginationDoesNotFit;
                    // The outer loop runs at most twice, for break levels 0 and -1, and stops
                    // early when a level reports paginationDone.
                    while (breakLevel >= -1 && !success)
                    {
                        // doesNotFit is judged per break level. Within a level, the first attempt
                        // that does not fit keeps it true for the rest of that level.
                        doesNotFit = false;
                        while (!finished)
                        {
                            // Only the wrapping-cell path produces delayedElements. The quick path
                            // paginates without building a temporary document.
                            bool[] delayedElements = null;
                            // create temp document
                            if (drarovioGridStyle.CelsMayWrp)
                            {
                                // The temporary document is rebuilt on every pass for the current
                                // space, because its section size and width come from
                                // firstSpaceIndex.
                                delayedElements = CreateInitialTempDoc(drarovioGridComp, xMainDoc, xStyleDoc, compActualSpaceList, bgSpaceList2, resourceCache, reportDetails, firstSpaceIndex,
                                    regType, nsW, msApps);

                                breakList = PaginateTempDoc(msApps, drarovioGridComp, drarovioGridStyle, xMainDoc, xStyleDoc, delayedElements, tempFolder, compActualSpaceList, regType, firstSpaceIndex, breakList, breakLevel, out paginationDone, out paginationDoesNotFit,
                                    nsW, dao, reportDetails);
                            }
                            else
                            {
                                breakList = PaginateTempDocQuick(drarovioGridComp, drarovioGridStyle, compActualSpaceList, regType, firstSpaceIndex, breakList, breakLevel, out paginationDone, out paginationDoesNotFit,
                                   nsW, dao, reportDetails);
                            }

                            // Set doesNotFit if this didn't work out
                            if (!doesNotFit)
                                doesNotFit = paginationDoesNotFit;

                            // Work out whether we need to finish - if we're where we were on the last iteration, then finish; if not, continue with the next page
                            if (paginationDone)
                            {
                                // we're done
                                success = true;
                                finished = true;
                            }
                            else if (breakList == null)
                            {
                                // this shouldn't happen, but we'll finish anyway
                                finished = true;
                            }
                            else if (breakList.Reverse<string>().TakeWhile<string>(s => s == "B").Count() == spaceCount)
                            {
                                // test for continuing
                                if (firstSpaceIndex < compActualSpaceList.Count - 1)
                                {
                                    // When no space is left after this one, the loop ends without
                                    // success, which triggers the lower-level retry.
                                    firstSpaceIndex++;
                                    spaceCount++;
                                }
                                else
                                    finished = true;
                            }
                            else
                            // if last page didn't complete, then finish
                            {
                                finished = true;
                            }
                        }

                        // Before retrying, the state is rewound to the original first space with
                        // an empty break list. Used height and width on every space are zeroed so
                        // the next level measures from scratch. This reset also runs after the
                        // last level fails, which is why failure returns an empty list.
                        if (!success)
                        {
                            // reset containers etc: try again with a lower break level
                            firstSpaceIndex = firstSpace;
                            finished = false;
                            breakList = new List<string>();
                            // wipe out space use
                            compActualSpaceList.ForEach(delegate(ReportSpace space) { space.UsedHeightTwips = 0; space.UsedWidthTwips = 0; });
                            log.Info("Pagination failed at break level " + breakLevel + ".  Trying a lower level for component " + drarovioGridComp.Name + " in " + reportDetails);
                        }

                        // spaceCount is reset so the trailing-"B" comparison starts again from a
                        // single space.
                        breakLevel--;
                        // reset spaceCount to 1, for next iteration
                        spaceCount = 1;
                    }
                }

                // Rows hidden for the pagination measurement are restored whether or not the grid
                // fit.
                WordMLHelper.ShowMLGridRow(drarovioGridStyle, locHiddenRows, nsW);
            }
            else
                firstSpace = 0;

            if (log.IsDebugEnabled)
                log.DebugFormat("Finishing {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            return breakList;
        }

        /// <summary>
        /// Writes the grid, its caption and its footnotes into a fresh .docx next to the
        /// component's WordML file, sized to a single space. It returns a four-slot flag array that
        /// goes to RenderGridNormally and then to PaginateTempDoc. In this method only slot 3 is
        /// set, and only when a caption is inserted.
        /// </summary>
        private static bool[] CreateInitialTempDoc(DRAROVIOComponent drarovioGridComp, XDocument xMainDoc, XDocument xStyleDoc, List<ReportSpace> compActualSpaceList, List<ReportSpace> bgSpaceList2, List<string> resourceCache,
            ReportDetails reportDetails, int currSpace, CommonConstants.RegionType regType, nsW nsW, OfficeAutomation.OfficeApps msApps)
        {
            if (log.IsDebugEnabled)
                log.DebugFormat("Starting {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);
            DRAROVIOGridStyle drarovioGridStyle = (DRAROVIOGridStyle)(drarovioGridComp.ComponentStyle);
            // The temporary file path is stored on the style so later steps can open the same
            // document.
            drarovioGridStyle.WordMLLocalTempFile = drarovioGridStyle.WordMLLocalFile + ".docx";
            bool[] delayedElements = new bool[4];
            using (DocumentFormat.OpenXml.Packaging.WordprocessingDocument xr = WordprocessingHelper.CreateEmptyWordDocument(drarovioGridStyle.WordMLLocalTempFile, xStyleDoc, nsW))
            {
                WordprocessingHelper.DocumentHolder docHolder = new WordprocessingHelper.DocumentHolder(drarovioGridStyle.WordMLLocalTempFile);
                docHolder.Initialise(xr);
                docHolder.SetRoot(docHolder.Body, docHolder.PartDoc);

                bool isFirst = true;
                // The grid is rendered at the width of the background space at currSpace, not the
                // component space.
                RenderGridNormally(drarovioGridComp, xMainDoc, xStyleDoc, bgSpaceList2[currSpace].WidthTwips, docHolder, resourceCache, reportDetails,
                    ref isFirst, null, true, delayedElements, regType, null, true, null, nsW, msApps);
                if (drarovioGridComp.ComponentStyle.Caption != null && drarovioGridComp.ComponentStyle.Caption.Show)
                {
                    // The caption is added unless the no-data message is shown and the no-data
                    // settings ask for the caption to be hidden.
                    if (!drarovioGridComp.showNoDataMsg || (drarovioGridComp.showNoDataMsg && !drarovioGridComp.ComponentStyle.NoData.HideCp))
                    {
                        DocumentFormat.OpenXml.Wordprocessing.Table tCpt = WordprocessingHelper.CreateCaption(drarovioGridComp, docHolder, reportDetails,
                            CommonConstants.RegionType.BODY, null, true, null, msApps);
                        WordprocessingHelper.InsertTable(docHolder, null, tCpt, null, ref isFirst, null, null);
                        delayedElements[3] = true;
                    }
                }

                // Handle grid footnotes and source note
                WordprocessingHelper.InsertFootnotesInRoot(docHolder.Root, docHolder, drarovioGridComp.compFootnoteCache, reportDetails,
                    null, null, -1, null, CommonConstants.RegionType.BODY, false, true, msApps);

                // Add a small paragraph, and set section properties and close document
                docHolder.Body.AppendChild(WordprocessingHelper.GetSmallParagraph());
                // The section properties take their page geometry from the component space at
                // currSpace, so the temporary document paginates like that space.
                docHolder.Body.AppendChild(WordprocessingHelper.CreateSectionProperties(compActualSpaceList[currSpace], false));
                // Closing inside the using block writes the package before the document is
                // measured.
                docHolder.Close();
            }

            if (log.IsDebugEnabled)
                log.DebugFormat("Finishing {0}", System.Reflection.MethodInfo.GetCurrentMethod().Name);

            return delayedElements;
        }

        #endregion
    }
}
