/*
 * Splits a grid's real rows across a series of report spaces and records each split as a string
 * mark in paginationMapML. The marks are "S|" plus the first ML row of a new part, "P" for a
 * repeated preceding heading, "H|..." for repeated header rows, "G|..." for repeated group headers
 * and "B" for a forced part or column break. Each part measures rows against the current space's
 * remaining height in twips. It then pulls the split back to a row that allows a break at
 * breakLevel, queues the repeated headings for the next part and moves to the space that
 * GetNextSpaceIdx returns. On multi-column pages, a checkpoint records where the current column
 * page began, so the rows can be paginated again from there when the last column ends up shorter
 * than the one before it.
 */
namespace JalriNia.Helper
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using JalriNia.DAO;
    using JalriNia.Domain;
    using JalriNia.Domain.Layout;
    using JalriNia.Domain.RD;
    using JalriNia.Settings;
    using JalriNia.Utility;

    /// <summary>
    /// This class renders grid elements
    /// </summary>
    public static partial class WordGridRenderer
    {
        /// <summary>
        /// Refer 3.9 Breaks in Grid
        /// </summary>
        /// <param name="drarovioGridComp">Grid Component</param>
        /// <param name="drarovioGridStyle">Grid Component Style</param>
        /// <param name="compActualSpaceList">List of available space. After paginating the Grid will consume space eg. Remaining space (height) will be less after pagination</param>
        /// <param name="regType">type of region i.e region page or area</param>
        /// <param name="currSpace">current space</param>
        /// <param name="paginationMapML">a string of component id along with cell specific style info to customize presentation of report</param>
        /// <param name="breakLevel">minimum break level a row needs to allow a break before it</param>
        /// <param name="success">pagination status</param>
        /// <param name="doesNotFit">side may be true if all the rows could not fit in the given space</param>
        /// <param name="nsW">report name space w</param>
        /// <param name="dao">data access object</param>
        /// <param name="reportDetails">report details object containing information about the report</param>
        /// <returns>a list of pagination marks. It could contain page-breaks. This is useful in generating the TOC</returns>
        private static List<string> PaginateTempDocQuick(DRAROVIOComponent drarovioGridComp, DRAROVIOGridStyle drarovioGridStyle, List<ReportSpace> compActualSpaceList, CommonConstants.RegionType regType, int currSpace, List<string> paginationMapML, int breakLevel, out bool success, out bool doesNotFit,
            nsW nsW, GeneralDAO dao, ReportDetails reportDetails)
        {
            // Tracing is logged only when debug logging is enabled, so the reflection call to get
            // the method name costs nothing otherwise.
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }

            // Both out flags are given values first so that every exit path returns defined
            // values; later code only switches them on.
            success = false;
            doesNotFit = false;
            // cont drives the inner part loop, and paginationDone drives the outer loop that
            // allows a multi-column re-run after column balancing.
            var cont = true;
            var paginationDone = false;
            // repeatPrcHeading is set only when a preceding heading is shown and RptPrcHdOnPBr
            // asks for it on every break.
            var repeatPrcHeading = false;

            // prcHeadingHeight holds the preceding heading's height, plus its page-end footnote
            // when it has one, and is reused each time the heading is repeated.
            var prcHeadingHeight = 0d;
            var repeatHeaderRows = false;
            StringBuilder sbh = null;

            // part no
            var partNo = 0;

            // maximum rows for current part
            var maxRows = 0;

            // row index of the last row put in last grid part
            var lastRowIdx = -1;

            // number of heading rows put on any part
            var headingRowCount = 0;

            // index of real row that is next to be evaluated for pagination
            var currentRealRowIdx = 0;

            // Column balancing applies only to page regions whose grid sets its own column count
            // above one instead of using the section's columns.
            var multiColumn = (regType == CommonConstants.RegionType.RegionPage) && !drarovioGridStyle.GrdRptUseCols && drarovioGridStyle.GrdRptNoCols > 1;
            // colWidth is the number of columns on one column page: the section's column count
            // when GrdRptUseCols is set, otherwise GrdRptNoCols.
            var colWidth = drarovioGridStyle.GrdRptUseCols ? drarovioGridComp.Section.NoOfCol : drarovioGridStyle.GrdRptNoCols;
            // columnBalancingDone switches on either when a multi-column part cannot take a single
            // row or when the last column turns out shorter than the one before it, and it is
            // cleared after each of those is handled.
            var columnBalancingDone = false;
            // totalRows counts ML rows taken from Data real rows; a value of one or less later
            // turns column balancing off.
            int totalRows = 0;

            // rows put on current part
            var pgRws = 0;

            // column page no only when multicolumn is true
            var cp = 1;

            // no of memebers in a column
            var ct = 1;
            // colRowHeight collects the height that the next part must start with, such as a
            // preceding heading or repeated header and group rows, and is moved into
            // totalUsedSpace when that part begins.
            var colRowHeight = 0d;

            // totalUsedSpace is the running height, in twips, of everything placed in the current
            // part; it becomes the space's UsedHeightTwips when pagination stops in that space.
            double totalUsedSpace = 0d;

            // The checkpoint is created only for multi-column pages. Every later use is inside a
            // multiColumn branch, and multiColumn can only turn from true to false, so those uses
            // never see null.
            ColBalCheckPoint lastColCheckPoint = !multiColumn ? null : new ColBalCheckPoint
            {
                PaginationMapMLCount = paginationMapML.Count,
                ColumnPageNo = cp,
                CurrentSpace = currSpace,
                CurrentRealRowIdx = 0
            };

            // report precedind heading only if comp does not have no data condition
            var isPrcHeadingPresent = (drarovioGridStyle.PrecedingHeading != null) && drarovioGridStyle.PrecedingHeading.Show && (!drarovioGridComp.showNoDataMsg || (drarovioGridComp.showNoDataMsg && !drarovioGridStyle.NoData.HidePrcHd));
            // prcHdFnt records that the preceding heading carries a page-end footnote, which later
            // makes each part reserve footnote room.
            var prcHdFnt = false;
            if (isPrcHeadingPresent)
            {
                // The heading's height opens the first part through colRowHeight, so the first
                // rows are measured below it.
                prcHeadingHeight = WordMLHelper.CalcPrecedingHeadingHeight(drarovioGridStyle.PrecedingHeading);
                // Only a footnote with text that is positioned "PageEnd" adds height; the
                // comparison is case-sensitive.
                if (drarovioGridStyle.PrecedingHeading.Footnote.FnTxt != null && drarovioGridStyle.PrecedingHeading.Footnote.Pos != null && drarovioGridStyle.PrecedingHeading.Footnote.Pos.Equals("PageEnd"))
                {
                    // The footnote's height is its font size times the font's FM_FACTOR metric, in
                    // points, converted to twips.
                    prcHeadingHeight += MeasureConverter.PointsToTwips(drarovioGridStyle.PrecedingHeading.Footnote.Font().FontSize * GlobalVariables.Instance.FontMetric(drarovioGridStyle.PrecedingHeading.Footnote.Font().FontName, "FM_FACTOR"));
                    prcHdFnt = true;
                }
                colRowHeight += prcHeadingHeight;

                repeatPrcHeading = isPrcHeadingPresent && drarovioGridStyle.RptPrcHdOnPBr;
            }

            // Header rows repeat only when the style asks for it and at least one real header row
            // index is known.
            repeatHeaderRows = drarovioGridStyle.RptHdrRwsOnPBr && drarovioGridStyle.RealHeadersIdx.Count > 0;

            // column width condition applied to multicolumn table only
            var fstColFstPgHd = regType == CommonConstants.RegionType.RegionPage && isPrcHeadingPresent != false && drarovioGridComp.Section.NoOfCol == 1;

            // isFnTxt is true when any grid footnote is positioned "PageEnd". Each footnote's Pos
            // must be non-null, or the Equals call throws.
            var isFnTxt = drarovioGridStyle.Footnotes != null && drarovioGridStyle.Footnotes.Count(fnt => fnt.Pos.Equals("PageEnd")) > 0;

            // report caption only if comp does not have no data condition
            var cpnPresent = (drarovioGridStyle.Caption != null) && drarovioGridStyle.Caption.Show && (!drarovioGridComp.showNoDataMsg || (drarovioGridComp.showNoDataMsg && !drarovioGridStyle.NoData.HideCp));
            // A caption footnote at "PageEnd" makes every part reserve footnote room and adds an
            // extra fit check for the caption after the last row.
            var cpFnt = cpnPresent && ((drarovioGridStyle.Caption.Footnote.Pos != null && drarovioGridStyle.Caption.Footnote.Pos.Equals("PageEnd")));

            // The area code of the starting space is kept so that the split step can stop once the
            // next space belongs to the same area.
            var currentSpaceTitle = compActualSpaceList[currSpace].AreaCode;

            // The outer loop repeats the whole part loop only after column balancing has rolled
            // back to the checkpoint; every other outcome sets paginationDone.
            while (!paginationDone)
            {
                // Each pass builds one part: it measures rows forward, pulls the split back to a
                // legal break, then emits marks and moves to the next space.
                while (cont)
                {
                    // --------- pagination stuff ---------
                    RestartHelper.CheckForRestart();

                    // partDone means every remaining row was measured without a forced split, and
                    // partDoneRotA means a row limit, space limit or group break ended the part
                    // early.
                    var partDone = false;
                    var partDoneRotA = false;
                    // Footnote room is reserved only in spaces that do not already report
                    // footnotes, so the same space is not charged twice.
                    if (!compActualSpaceList[currSpace].HasFootnotes)
                    {
                        // The preceding heading's footnote counts only when the heading is in the
                        // first section column and is actually shown on this part: on every part
                        // if it repeats, otherwise only on part 0.
                        if (isFnTxt || (prcHdFnt && fstColFstPgHd && ((drarovioGridStyle.RptPrcHdOnPBr) || (!drarovioGridStyle.RptPrcHdOnPBr && partNo == 0))) || cpFnt)
                        {
                            // Ten points, or 200 twips, are held back for the footnote area.
                            colRowHeight += MeasureConverter.PointsToTwips(10);
                        }
                    }
                    // The part starts with the height queued for it, such as headings, and
                    // colRowHeight is cleared so it can collect the next part's queued height.
                    totalUsedSpace = colRowHeight;
                    colRowHeight = 0;

                    // Measuring resumes at the first row after the last row placed in the previous
                    // part.
                    currentRealRowIdx = lastRowIdx + 1;
                    pgRws = 0;
                    // A limit of 0 or less means no row limit. The first part uses its own limit.
                    maxRows = partNo == 0 ? drarovioGridStyle.MaxRwsFstPg : drarovioGridStyle.MaxRwsOthPgs;

                    // This loop grows the part one real row at a time until a split is forced or
                    // the row index passes the last real row.
                    while (!(partDoneRotA || partDone))
                    {
                        // --------- Check if all data in the pagination part have been evaluated for Pagination Stuff - Start ---------
                        var currentPageRows = 0d;
                        double currentUsedPage = 0d;
                        var headerRowsPresent = false;
                        var dataRowEvaluated = 0;

                        // Every ML row of the real row is measured separately, because hide rules
                        // are set per style row.
                        for (var row = 0; row < drarovioGridStyle.RealRows[currentRealRowIdx].MLRows.Count; row++)
                        {
                            var currRowML = drarovioGridStyle.RealRows[currentRealRowIdx].MLRows[row];
                            // First throws if an ML row has no style row with a matching rowNo, so
                            // each ML row must have one.
                            var currRowStyle = drarovioGridStyle.RealRows[currentRealRowIdx].StyleRows.Where(style => style.rowNo == currRowML.drarovioRow).First();

                            var isHidden = false;
                            headerRowsPresent = false;
                            // Header rows can be hidden by four flags, which depend on whether
                            // this is the grid's first part and whether the space is at the top of
                            // a page.
                            if (drarovioGridStyle.RealRows[currentRealRowIdx].rowType == "Header")
                            {
                                isHidden = ((partNo == 0 && currRowStyle.HideIfGridPt1) || (compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfPgTop) || (!compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfNotPgTop) || (partNo != 0 && currRowStyle.HideIfNotGridPt1));
                            }
                            else if (drarovioGridStyle.RealRows[currentRealRowIdx].rowType == "GroupHeader")
                            {
                                // The break-before test runs only when at least one group level
                                // has its page-break-before flag set.
                                if (drarovioGridStyle.GrpPBrBfr.Values.Where(s => s).Any())
                                {
                                    // A group header that breaks before ends the part, but not
                                    // within the first two real rows and not as the first row of a
                                    // part. For example, with lastRowIdx 9, row 10 cannot force a
                                    // break, but row 15 can.
                                    partDoneRotA = (drarovioGridStyle.RealRows[currentRealRowIdx].willBreakBefore && (currentRealRowIdx > 1) && (currentRealRowIdx > lastRowIdx + 1));
                                }
                                isHidden = (compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfPgTop) || (!compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfNotPgTop);
                            }
                            else if (drarovioGridStyle.RealRows[currentRealRowIdx].rowType == "Data")
                            {
                                // The flag is set only for Data real rows; those rows are the ones
                                // added to totalRows.
                                headerRowsPresent = true;
                            }

                            // Once a group break is found, the row's remaining ML rows are not
                            // counted, so the row starts the next part instead.
                            if (!isHidden && !partDoneRotA)
                            {
                                currentPageRows = currentPageRows + drarovioGridStyle.RealRows[currentRealRowIdx].heightTwips[row];
                                dataRowEvaluated = dataRowEvaluated + 1;
                                // A footnote belongs to a row when its Row text equals the real
                                // row index, for example "12" for row 12.
                                if (isFnTxt)
                                {
                                    var fnt = drarovioGridStyle.Footnotes.Where(fnote => fnote.Row == currentRealRowIdx.ToString()).FirstOrDefault();
                                    if (fnt != null)
                                    {
                                        // While the part is still open, only page-end footnotes
                                        // add their height to the row.
                                        if ((!partDone && fnt.Pos.Equals("PageEnd")) || (partDone && !fnt.Pos.Equals("PageEnd")))
                                        {
                                            currentPageRows += MeasureConverter.PointsToTwips(fnt.Font().FontSize * GlobalVariables.Instance.FontMetric(fnt.Font().FontName, "FM_FACTOR"));
                                        }
                                    }
                                }
                            }
                        }
                        // --------- Check if all data in the pagination part have been evaluated for Pagination Stuff - End ---------

                        // Splitting Part - Start
                        if (maxRows > 0 && pgRws + dataRowEvaluated > maxRows)
                        {
                            // A row limit of 0 or less means no limit. Otherwise the part splits
                            // when this row would go over it; with maxRows 20, pgRws 19 and a row
                            // of two ML rows, 21 > 20 forces the split.
                            partDoneRotA = true;
                        }

                        // Rows with no visible ML rows or no height skip the fit test and are
                        // simply passed over.
                        if (partDoneRotA == false && dataRowEvaluated > 0 && currentPageRows > 0)
                        {
                            // The row fits only if it ends more than 20 twips short of the space's
                            // remaining height. With 14400 remaining and 14000 used, a 400-twip
                            // row reaches 14400 ≥ 14380, so it splits here.
                            if (totalUsedSpace + currentPageRows >= (compActualSpaceList[currSpace].RemainingHeightTwips - 20))
                            {
                                partDoneRotA = true;
                            }
                            else
                            {
                                // An accepted row adds its height and ML row count to the part's
                                // running totals before the index moves on.
                                totalUsedSpace += currentPageRows;
                                pgRws += dataRowEvaluated;

                                if (headerRowsPresent)
                                {
                                    totalRows += dataRowEvaluated;
                                }

                                // go to the next row as it can be accomadated in the same part (page)
                                currentRealRowIdx++;
                            }
                        }
                        else
                        {
                            // go to the next row as row is empty or has not enough height
                            currentRealRowIdx++;
                        }
                        // --------- Check if all the entire grid sector has been evaluated ---------
                        if (currentRealRowIdx >= drarovioGridStyle.RealRows.Count)
                        {
                            // Past the last row, a page-end caption footnote needs room for the
                            // caption and its footnote before the part can be declared complete.
                            if (cpFnt)
                            {
                                // The caption and footnote heights are each computed as font size
                                // times FM_FACTOR, in points, converted to twips.
                                currentUsedPage = MeasureConverter.PointsToTwips(drarovioGridStyle.Caption.Font().FontSize * GlobalVariables.Instance.FontMetric(drarovioGridStyle.Caption.Font().FontName, "FM_FACTOR")) + MeasureConverter.PointsToTwips(drarovioGridStyle.Caption.Footnote.Font().FontSize * GlobalVariables.Instance.FontMetric(drarovioGridStyle.Caption.Footnote.Font().FontName, "FM_FACTOR"));
                                if (totalUsedSpace + currentUsedPage >= (compActualSpaceList[currSpace].RemainingHeightTwips - 20))
                                {
                                    // When the caption does not fit, the last row's totals are
                                    // taken back and the index steps back, so that row is measured
                                    // again. Its height and the caption height are added to the
                                    // space's used height.
                                    totalUsedSpace -= currentPageRows;
                                    pgRws -= dataRowEvaluated;
                                    currentRealRowIdx--;
                                    compActualSpaceList[currSpace].UsedHeightTwips += currentPageRows + currentUsedPage;
                                    if (headerRowsPresent)
                                    {
                                        totalRows -= dataRowEvaluated;
                                    }
                                }
                                else
                                {
                                    // The index is reset to the part's first row because partDone
                                    // now drives the split logic, which scans from lastRowIdx + 1.
                                    currentRealRowIdx = lastRowIdx + 1;
                                    partDone = true;
                                }
                            }
                            else
                            {
                                // do the last iteration on the last empty object to layover/end page.
                                currentRealRowIdx = lastRowIdx + 1;
                                // Without a caption footnote, reaching the end completes the part,
                                // and the index is reset to the part's first row.
                                partDone = true;
                            }
                        }
                    } // --------- While-End ---------

                    // With no row limit and no group page-break-before flags, a completed part
                    // means the rest of the grid fits in the current space, so pagination ends
                    // with success.
                    if (partDone && maxRows <= 0)
                    {
                        if (!drarovioGridStyle.GrpPBrBfr.Values.Where(s => s).Any())
                        {
                            if (log.IsInfoEnabled)
                            {
                                log.Info("Quick Pagination completed on last page.");
                            }
                            success = true;
                            cont = false;

                            // for the last page consume all space that is required by the grid.
                            compActualSpaceList[currSpace].UsedHeightTwips = totalUsedSpace;
                            // continue re-tests cont, which is now false, so the part loop ends
                            // with no split mark for this last part.
                            continue;
                        }
                    }

                    // More than 10000 parts ends pagination as a success, and the current part's
                    // height is recorded as used.
                    if (partNo > 10000)
                    {
                        // Set a manual limit to stop exhausting the space  
                        if (log.IsInfoEnabled)
                        {
                            log.InfoFormat("Quick Pagination completed with maximimum part number ({0}).", partNo);
                        }
                        success = true;
                        cont = false;

                        // for the last page consume all space that is required by the grid.
                        compActualSpaceList[currSpace].UsedHeightTwips = totalUsedSpace;
                    }
                    else if (regType == CommonConstants.RegionType.RegionArea && currSpace == compActualSpaceList.Count - 1)
                    {
                        // eg padding page where Area has no more space available for this Grid Ouch...
                        if (log.IsInfoEnabled)
                        {
                            log.Info("Quick Pagination of Area completed using all available space.");
                        }
                        // In an area region, the last space in the list ends pagination as a
                        // success, and its used height is set to this part's height; no further
                        // split mark is written.
                        success = true;
                        cont = false;

                        // for the last page consume all space that is required by the grid.
                        compActualSpaceList[currSpace].UsedHeightTwips = totalUsedSpace;
                    }
                    else
                    {
                        // partDoneAndColMax sends control to the "B" break branch instead of
                        // emitting a split, and partDoneAndColMaxContd marks that the remaining
                        // rows are within the row limit but group breaks still need a check.
                        var partDoneAndColMax = false;
                        var partDoneAndColMaxContd = false;
                        // The split candidate starts at the first row that did not fit, or at the
                        // part's first row when every row was measured.
                        var myRealNextRowIdxColMaxContd = currentRealRowIdx;

                        if (maxRows > 0)
                        {
                            if (partDone == false)
                            {
                                // currentRealRowIdx - lastRowIdx - 1 is the number of real rows
                                // measured in this part. Above the limit, the candidate is capped
                                // after subtracting the heading rows already queued; for example,
                                // lastRowIdx 9, maxRows 20 and 2 heading rows give 28.
                                if ((currentRealRowIdx - lastRowIdx - 1) > maxRows)
                                {
                                    myRealNextRowIdxColMaxContd = (lastRowIdx + maxRows + 1) - headingRowCount;
                                }
                            }
                            else
                            {
                                // When all rows were measured, the remaining real row count is
                                // compared with the limit instead.
                                if ((drarovioGridStyle.RealRows.Count - lastRowIdx - 1) > maxRows)
                                {
                                    myRealNextRowIdxColMaxContd = (lastRowIdx + maxRows + 1) - headingRowCount;
                                }
                                else
                                {
                                    // If the remaining rows fit within the limit and no group
                                    // breaks before, the current space takes them all and
                                    // pagination ends.
                                    if (!drarovioGridStyle.GrpPBrBfr.Values.Where(s => s).Any())
                                    {
                                        compActualSpaceList[currSpace].UsedHeightTwips = totalUsedSpace;
                                        success = true;
                                        cont = false;
                                        break;
                                    }

                                    // With group breaks, the candidate starts at the last row, and
                                    // the scan below may move it back to a group break.
                                    myRealNextRowIdxColMaxContd = drarovioGridStyle.RealRows.Count - 1;
                                    partDoneAndColMaxContd = true;
                                }
                            }
                        }
                        // Every path that reaches the split logic reports doesNotFit, even when
                        // pagination later finishes with success.
                        doesNotFit = true;

                        // The candidate moves back until it reaches a row whose canBreakBefore
                        // meets breakLevel, but no lower than lastRowIdx. For example, with
                        // breakLevel 1, rows 15 and 14 at 0 and row 13 at 2, candidate 15 becomes
                        // 13.
                        for (; myRealNextRowIdxColMaxContd > lastRowIdx && drarovioGridStyle.RealRows[myRealNextRowIdxColMaxContd].canBreakBefore < breakLevel; myRealNextRowIdxColMaxContd--)
                        {
                        }

                        // This scan looks for a forced group break inside the part, starting at
                        // its first row.
                        var myRealNextRowIdxNext = lastRowIdx + 1;
                        var breakForPgHeaderCheckAgain1Done = false;
                        // A break-before is honoured only after a Data or GroupTotal row has been
                        // seen, so a part never ends before its first real content.
                        var breakOnTotalFromNow = false;
                        while (!breakForPgHeaderCheckAgain1Done
                            && (myRealNextRowIdxNext < myRealNextRowIdxColMaxContd || (partDone && myRealNextRowIdxNext < drarovioGridStyle.RealRows.Count)))
                        {
                            if (!breakOnTotalFromNow)
                            {
                                // The row type tested here is assumedRowType, not rowType as in
                                // the measuring loop.
                                breakOnTotalFromNow = drarovioGridStyle.RealRows[myRealNextRowIdxNext].assumedRowType == "Data" || drarovioGridStyle.RealRows[myRealNextRowIdxNext].assumedRowType == "GroupTotal";
                            }
                            else if (drarovioGridStyle.RealRows[myRealNextRowIdxNext].willBreakBefore)
                            {
                                // A break-before after content becomes the split point, and the
                                // running totals restart from the queued height because the part
                                // is cut short.
                                myRealNextRowIdxColMaxContd = myRealNextRowIdxNext;
                                breakForPgHeaderCheckAgain1Done = true;
                                totalUsedSpace = colRowHeight;
                                pgRws = 0;
                                totalRows = 0;
                            }
                            myRealNextRowIdxNext++;
                        }
                        // Each pass measures the row at currentRealRowIdx, which does not change,
                        // and lowers the candidate by one whether or not the row fits. The loop
                        // therefore leaves the candidate no higher than currentRealRowIdx.
                        while (myRealNextRowIdxColMaxContd > currentRealRowIdx)
                        {
                            // --------- Check if all data in the pagination part have been evaluated for Pagination Stuff - Start ---------
                            var currentPageRows = 0d;
                            var headerRowsPresent = false;
                            var dataRowEvaluated = 0;

                            // The same visibility, group-break and footnote rules as in the first
                            // measuring loop decide which ML rows count.
                            for (var row = 0; row < drarovioGridStyle.RealRows[currentRealRowIdx].MLRows.Count; row++)
                            {
                                var currRowML = drarovioGridStyle.RealRows[currentRealRowIdx].MLRows[row];
                                var currRowStyle = drarovioGridStyle.RealRows[currentRealRowIdx].StyleRows.Where(style => style.rowNo == currRowML.drarovioRow).First();

                                var isHidden = false;
                                headerRowsPresent = false;
                                if (drarovioGridStyle.RealRows[currentRealRowIdx].rowType == "Header")
                                {
                                    isHidden = ((partNo == 0 && currRowStyle.HideIfGridPt1) || (compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfPgTop) || (!compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfNotPgTop) || (partNo != 0 && currRowStyle.HideIfNotGridPt1));
                                }
                                else if (drarovioGridStyle.RealRows[currentRealRowIdx].rowType == "GroupHeader")
                                {
                                    if (drarovioGridStyle.GrpPBrBfr.Values.Where(s => s).Any())
                                    {
                                        // The group break here is allowed only while the candidate
                                        // is still above the row being measured.
                                        partDoneRotA = (drarovioGridStyle.RealRows[currentRealRowIdx].willBreakBefore && (currentRealRowIdx > 1) && (myRealNextRowIdxColMaxContd > currentRealRowIdx));
                                    }
                                    isHidden = (compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfPgTop) || (!compActualSpaceList[currSpace].IsAtPageTop && currRowStyle.HideIfNotPgTop);
                                }
                                else if (drarovioGridStyle.RealRows[currentRealRowIdx].rowType == "Data")
                                {
                                    headerRowsPresent = true;
                                }

                                if (!isHidden && !partDoneRotA)
                                {
                                    currentPageRows = currentPageRows + drarovioGridStyle.RealRows[currentRealRowIdx].heightTwips[row];
                                    dataRowEvaluated = dataRowEvaluated + 1;
                                    if (isFnTxt)
                                    {
                                        var fnt = drarovioGridStyle.Footnotes.Where(fnote => fnote.Row == currentRealRowIdx.ToString()).FirstOrDefault();
                                        if (fnt != null)
                                        {
                                            if ((!partDone && fnt.Pos.Equals("PageEnd")) || (partDone && !fnt.Pos.Equals("PageEnd")))
                                            {
                                                currentPageRows += MeasureConverter.PointsToTwips(fnt.Font().FontSize * GlobalVariables.Instance.FontMetric(fnt.Font().FontName, "FM_FACTOR"));
                                            }
                                        }
                                    }
                                }
                            }
                            // --------- Check if all data in the pagination part have been evaluated for Pagination Stuff - End ---------

                            // Splitting Part - Start
                            if (partDoneRotA == false && dataRowEvaluated > 0 && currentPageRows > 0)
                            {
                                // This fit test uses the space's full height, HeightTwips, rather
                                // than its remaining height.
                                if (totalUsedSpace + currentPageRows >= (compActualSpaceList[currSpace].HeightTwips - 20))
                                {
                                    partDoneRotA = true;
                                }
                                else
                                {
                                    totalUsedSpace += currentPageRows;
                                    pgRws += dataRowEvaluated;
                                    if (headerRowsPresent)
                                    {
                                        totalRows += dataRowEvaluated;
                                    }

                                    // go to the next row as it can be accomadated in the same part (page)
                                    myRealNextRowIdxColMaxContd--;
                                }
                            }
                            else
                            {
                                // go to the next row as row is empty or has not enough height
                                myRealNextRowIdxColMaxContd--;
                            }
                        }

                        // The candidate becomes the row where the next part starts.
                        currentRealRowIdx = myRealNextRowIdxColMaxContd;

                        // hopefully all grid part will fit in a single page!
                        if (partDoneAndColMaxContd && !breakForPgHeaderCheckAgain1Done)
                        {
                            // All remaining rows fit under the row limit and no group break cut
                            // them, so the current space takes them and pagination ends.
                            compActualSpaceList[currSpace].UsedHeightTwips = totalUsedSpace;
                            success = true;
                            cont = false;
                            break;
                        }

                        // This is reached when not one row could be placed before the split point
                        // and the grid's end was not reached.
                        if (currentRealRowIdx <= lastRowIdx + 1 && !breakForPgHeaderCheckAgain1Done && !partDone)
                        {
                            if (multiColumn)
                            {
                                // On a multi-column page, a part that already holds at least the
                                // maximum rows yet cannot place a row ends pagination as a
                                // failure.
                                if (maxRows > 0 && pgRws > 0 && pgRws >= maxRows)
                                {
                                    log.Warn("Paginating Component " + drarovioGridComp.Name + ". Gave up - no space to fit table");
                                    // Clearing the map makes the method return null, which is how
                                    // a failed pagination is reported.
                                    paginationMapML = null;
                                    cont = false;
                                    success = false;
                                    break;
                                }

                                // The first empty part on a multi-column page forces a column
                                // break, and switching the flag on marks that this break was
                                // taken.
                                if (columnBalancingDone == false)
                                {
                                    // balancing main table in columns. After that y page point it goes back to Main Grid Table Rendering
                                    partDoneAndColMax = true;
                                    columnBalancingDone = true;
                                }
                            }
                            else
                            {
                                log.Info("Paginating Component " + drarovioGridComp.Name + ". Can't fit in current space.  Will try next space if available:" + currSpace);
                                // Without columns, a break is forced when the next index is out of
                                // range or points to a different space. If it returns the same
                                // space, or an equal one, no break is forced.
                                var nextSpaceIdx = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);
                                if (nextSpaceIdx >= compActualSpaceList.Count
                                    || currSpace >= compActualSpaceList.Count
                                    || nextSpaceIdx != currSpace && !compActualSpaceList[nextSpaceIdx].Equals(compActualSpaceList[currSpace]))
                                {
                                    partDoneAndColMax = true;
                                }
                            }
                        }
                        // no more evals for multiple columns as we back to main grid
                        if (!partDoneAndColMax)
                        {
                            // At least one row was placed, so the next part starts at
                            // currentRealRowIdx.
                            if (currentRealRowIdx > lastRowIdx + 1)
                            {
                                var spaceFound = false;

                                // Stopping is possible only when the starting space had an area
                                // code.
                                if (currentSpaceTitle != null)
                                {
                                    var nextSpaceIdx = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);

                                    // When the next space is a different entry with the same area
                                    // code, pagination stops with success and no split mark is
                                    // written, because the rest is left for that space.
                                    if (currSpace != nextSpaceIdx && currentSpaceTitle.Equals(compActualSpaceList[nextSpaceIdx].AreaCode))
                                    {
                                        spaceFound = success = true;
                                        cont = false;
                                    }
                                }

                                // A new part is recorded: its split mark, its repeated headings
                                // and its move to the next space.
                                if (!spaceFound)
                                {
                                    DRAROVIOGridRow row = null;
                                    row = drarovioGridStyle.RealRows[currentRealRowIdx];

                                    // The split mark names the first ML row of the row that starts
                                    // the part, so that real row must have at least one ML row.
                                    paginationMapML.Add("S|" + row.MLRows[0].mlRow);
                                    partNo++;
                                    headingRowCount = 0;
                                    var nextSpaceIdx = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);

                                    // Rows up to the one before the split now belong to finished
                                    // parts.
                                    lastRowIdx = currentRealRowIdx - 1;
                                    // The preceding heading is not repeated when it sits in the
                                    // first section column and more than one column shares the
                                    // page, except when the next column would start a new column
                                    // page. With colWidth 3, ct 3 gives 4 > 3, so the heading
                                    // repeats.
                                    if (repeatPrcHeading)
                                    {
                                        if ((!fstColFstPgHd) || (fstColFstPgHd && colWidth == 1) || (fstColFstPgHd && multiColumn != false && ct + 1 > colWidth))
                                        {
                                            paginationMapML.Add("P");
                                            colRowHeight += prcHeadingHeight;
                                        }
                                    }
                                    // Header rows for the new part are chosen by the next space's
                                    // page-top state, and rows flagged HideIfNotGridPt1 are always
                                    // hidden because this is never the grid's first part.
                                    if (repeatHeaderRows)
                                    {
                                        // The "H" entry lists every visible header ML row after
                                        // "|" separators. It is dropped when none is visible.
                                        sbh = new StringBuilder("H");
                                        var displayed = false;
                                        for (var j = 0; j < drarovioGridStyle.RealHeadersIdx.Count; j++)
                                        {
                                            var isHeaderDisplayed = false;
                                            var myRealNextRowRow =
                                                drarovioGridStyle.RealRows[drarovioGridStyle.RealHeadersIdx[j]];
                                            foreach (var myRealNextRowRowStyle in myRealNextRowRow.StyleRows)
                                            {
                                                var isHidden = myRealNextRowRowStyle.HideIfNotGridPt1 || (compActualSpaceList[nextSpaceIdx].IsAtPageTop && myRealNextRowRowStyle.HideIfPgTop) || (!compActualSpaceList[nextSpaceIdx].IsAtPageTop && myRealNextRowRowStyle.HideIfNotPgTop);
                                                if (!isHidden)
                                                {
                                                    isHeaderDisplayed = true;
                                                    displayed = true;
                                                    for (var k = 0; k < myRealNextRowRow.MLRows.Count; k++)
                                                    {
                                                        var crtML = myRealNextRowRow.MLRows[k];
                                                        if (crtML.drarovioRow == myRealNextRowRowStyle.rowNo)
                                                        {
                                                            // Each repeated header ML row adds its height to the
                                                            // next part's opening height and adds one to pgRws;
                                                            // the checkpoint totals below pick up that count
                                                            // before the next part resets it.
                                                            colRowHeight += myRealNextRowRow.heightTwips[k];
                                                            sbh.Append("|");
                                                            sbh.Append(crtML.mlRow);
                                                            pgRws++;
                                                        }
                                                    }
                                                }
                                            }
                                            if (isHeaderDisplayed)
                                            {
                                                headingRowCount++;
                                            }
                                        }

                                        if (!displayed)
                                        {
                                            sbh = new StringBuilder("");
                                        }

                                        if (sbh.ToString() != "")
                                        {
                                            paginationMapML.Add(sbh.ToString());
                                        }
                                    }

                                    // Group headers that enclose the split row are repeated level
                                    // by level and collected into a single "G" entry.
                                    var printedHeaders = false;
                                    var groupHeaderAdded = false;
                                    var localStringBuilder = new StringBuilder();
                                    // realGroupHeadersIdx holds one index per group level, with -1
                                    // where the split row has no enclosing header at that level.
                                    for (var lvl = 0; lvl < row.realGroupHeadersIdx.Length; lvl++)
                                    {
                                        // When the split row is itself a group header at level L,
                                        // the levels from L down are not repeated because the row
                                        // prints itself. grpHTLvl is parsed only in that case, and
                                        // it must be an integer.
                                        if (row.assumedRowType == "GroupHeader" && ((lvl + 1) == int.Parse(row.grpHTLvl)))
                                        {
                                            // The run of consecutive group header rows starting at
                                            // the split row has its ML rows added to or removed
                                            // from MLRowsToHide, following the current space's
                                            // page-top hide flags.
                                            for (var j = currentRealRowIdx; j < drarovioGridStyle.RealRows.Count && drarovioGridStyle.RealRows[j].assumedRowType == "GroupHeader"; j++)
                                            {
                                                var myPagBreakRealRow = drarovioGridStyle.RealRows[j];
                                                foreach (var tmpMLRow in myPagBreakRealRow.MLRows)
                                                {
                                                    var rowStyle = myPagBreakRealRow.StyleRows.Where(style => style.rowNo == tmpMLRow.drarovioRow).First();

                                                    if ((compActualSpaceList[currSpace].IsAtPageTop && rowStyle.HideIfPgTop) || (!compActualSpaceList[currSpace].IsAtPageTop && rowStyle.HideIfNotPgTop))
                                                    {
                                                        drarovioGridStyle.MLRowsToHide.Add(tmpMLRow.mlRow);
                                                    }
                                                    else
                                                    {
                                                        drarovioGridStyle.MLRowsToHide.Remove(tmpMLRow.mlRow);
                                                    }
                                                }
                                            }

                                            break;
                                        }

                                        // GrpRptHdrOnPBr is read with the indexer, so it must hold
                                        // a key for every level reached here or a
                                        // KeyNotFoundException is thrown.
                                        if (drarovioGridStyle.GrpRptHdrOnPBr[(lvl + 1).ToString()] && (row.realGroupHeadersIdx[lvl] != -1))
                                        {
                                            var gh = drarovioGridStyle.RealRows[row.realGroupHeadersIdx[lvl]];
                                            var headerDisplayed = false;
                                            string headerText = null;
                                            var headerIfoAdded = false;
                                            // GrpHdrCntTxt supplies optional text for a level, and
                                            // non-empty text causes the level number to be tagged
                                            // on the entry.
                                            if (drarovioGridStyle.GrpHdrCntTxt.ContainsKey((lvl + 1).ToString()))
                                            {
                                                headerText = drarovioGridStyle.GrpHdrCntTxt[(lvl + 1).ToString()];
                                            }

                                            for (var j1 = 0; j1 < gh.MLRows.Count; j1++)
                                            {
                                                var headerMLRow = gh.MLRows[j1];
                                                var rowStyle = gh.StyleRows.Where(style => style.rowNo == headerMLRow.drarovioRow).First();

                                                var isHidden = (compActualSpaceList[currSpace].IsAtPageTop && rowStyle.HideIfPgTop) || (!compActualSpaceList[currSpace].IsAtPageTop && rowStyle.HideIfNotPgTop);
                                                if (!isHidden)
                                                {
                                                    // The "G" prefix is written once, before the first
                                                    // visible group header ML row of any level.
                                                    if (!printedHeaders)
                                                    {
                                                        printedHeaders = true;
                                                        localStringBuilder.Append("G");
                                                    }

                                                    headerDisplayed = true;
                                                    colRowHeight += gh.heightTwips[j1];
                                                    pgRws++;
                                                    groupHeaderAdded = true;
                                                    localStringBuilder.Append("|");
                                                    localStringBuilder.Append(headerMLRow.mlRow);

                                                    // The level tag "~" plus the level number is
                                                    // appended once per header, after its first visible
                                                    // ML row flagged drarovioData; level 2 adds "~2".
                                                    if (!headerIfoAdded && headerText != null && headerText != "" && headerMLRow.drarovioData)
                                                    {
                                                        localStringBuilder.Append("~");
                                                        localStringBuilder.Append(lvl + 1);
                                                        headerIfoAdded = true;
                                                    }
                                                }
                                            }

                                            if (headerDisplayed)
                                            {
                                                headingRowCount++;
                                            }
                                        }
                                    }

                                    // The "G" entry is added only when at least one group header
                                    // row was visible.
                                    if (printedHeaders)
                                    {
                                        if (groupHeaderAdded)
                                        {
                                            paginationMapML.Add(localStringBuilder.ToString());
                                        }
                                    }

                                    // On a multi-column page, each new part fills one more column,
                                    // and the column's totals are added to the checkpoint.
                                    if (multiColumn)
                                    {
                                        ct++;
                                        compActualSpaceList[currSpace].UsedHeightTwips = totalUsedSpace;
                                        lastColCheckPoint.TotalRows += pgRws;
                                        lastColCheckPoint.TotalUsedSpace += totalUsedSpace;

                                        // Once the column count passes colWidth, a new column page
                                        // begins. The checkpoint moves to this point, so balancing
                                        // later rolls back no further than here.
                                        if (ct > colWidth)
                                        {
                                            cp++;
                                            ct = 1;
                                            lastColCheckPoint.TotalRows = 0;
                                            lastColCheckPoint.TotalUsedSpace = 0;
                                            lastColCheckPoint.PaginationMapMLCount = paginationMapML.Count;
                                            lastColCheckPoint.ColumnPageNo = cp;
                                            lastColCheckPoint.CurrentSpace = nextSpaceIdx;
                                            lastColCheckPoint.CurrentRealRowIdx = currentRealRowIdx;
                                        }
                                    }
                                    // The move to the next space happens last, because the header
                                    // and group hide rules above need both the current space and
                                    // the next one.
                                    currSpace = nextSpaceIdx;
                                }
                            }
                            else
                            {
                                // No row moved forward but every row was measured, so pagination
                                // ends with success.
                                if (partDone)
                                {
                                    cont = false;
                                    success = true;
                                }
                                else
                                {
                                    // No row could be placed and the grid's end was not reached,
                                    // so the map is cleared and pagination fails.
                                    log.Warn("Paginating Component " + drarovioGridComp.Name + ". Gave up - no space to fit table");
                                    paginationMapML = null;
                                    cont = false;
                                    success = false;
                                }
                            }
                        }
                        else
                        {
                            // A forced break on a multi-column page moves the grid to the next
                            // column or space, and the part loop carries on.
                            if (multiColumn)
                            {
                                // A "B" is added only if the map does not already end with one, so
                                // two breaks in a row produce a single mark. The column page
                                // number advances only when the mark is added.
                                if (!paginationMapML.Any() || (paginationMapML.Any() && !paginationMapML.Last().Equals("B")))
                                {
                                    paginationMapML.Add("B");
                                    cp++;
                                }

                                partNo++;
                                ct++;
                                // Adding the remaining height marks the current space as fully
                                // used, so it is not offered again for this grid.
                                compActualSpaceList[currSpace].UsedHeightTwips += compActualSpaceList[currSpace].RemainingHeightTwips;
                                lastColCheckPoint.TotalRows += pgRws;
                                lastColCheckPoint.TotalUsedSpace += totalUsedSpace;

                                // A new column page resets the checkpoint in the same way as a
                                // split does, and also sets its column number back to 1.
                                if (ct > colWidth)
                                {
                                    ct = 1;
                                    lastColCheckPoint.TotalRows = 0;
                                    lastColCheckPoint.TotalUsedSpace = 0;
                                    lastColCheckPoint.ColumnNo = ct;
                                    lastColCheckPoint.PaginationMapMLCount = paginationMapML.Count;
                                    lastColCheckPoint.ColumnPageNo = cp;
                                    lastColCheckPoint.CurrentSpace = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);
                                    lastColCheckPoint.CurrentRealRowIdx = currentRealRowIdx;
                                }
                                // cont stays true and the balancing flag is cleared, so the next
                                // space is tried with fresh balancing.
                                currSpace = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);
                                cont = true;
                                success = false;
                                columnBalancingDone = false;
                            }
                            else
                            {
                                // part not full?!
                                paginationMapML.Add("B");
                                // Without columns, the break mark ends pagination unsuccessfully,
                                // and the map is returned with "B" as its last entry.
                                cont = false;
                                success = false;
                            }
                        }
                    }
                }

                // With at most one data row counted, there is nothing to balance, so multi-column
                // handling is switched off for the rest of the call.
                if (multiColumn)
                {
                    if (totalRows <= 1)
                    {
                        multiColumn = false;
                    }
                }

                // Only a successful multi-column run can trigger balancing; every other outcome
                // ends the outer loop.
                if (success)
                {
                    if (multiColumn)
                    {
                        // A single row in the first column leaves nothing to balance.
                        if (ct == 1 && pgRws == 1)
                        {
                            paginationDone = true;
                        }
                        else
                        {
                            // Column balancing looks only at spaces that have column breaks, and
                            // it averages their used height over every row counted since the
                            // checkpoint.
                            var colList = compActualSpaceList.Where(space => space.HasColumnBreaks).ToList();
                            var colRowTotalHeight = colList.Sum(space => space.UsedHeightTwips);
                            // The average is the height per row, rounded up. For example, spaces
                            // using 4000, 4000 and 1000 twips over 45 rows give 9000 / 45 = 200.
                            var colRowHeight1 = Math.Ceiling(colRowTotalHeight / (lastColCheckPoint.TotalRows + pgRws));
                            if (colList.Count > 0)
                            {
                                // Adjacent column spaces are compared from the last one backwards,
                                // stopping at the first pair where the later column is shorter.
                                // Heights of 5000, 5000 and 1200 stop at once on the last pair.
                                for (var j = colList.Count - 1; !columnBalancingDone && (j - 1) >= 0; j--)
                                {
                                    if (fstColFstPgHd)
                                    {
                                        // Apply column app. less
                                        columnBalancingDone = colList[j].UsedHeightTwips < colList[j - 1].UsedHeightTwips;
                                    }
                                    else
                                    {
                                        // When the heading is not in the first column, the
                                        // preceding heading height is subtracted from the later
                                        // column before comparing; with a 300-twip heading, 1200 -
                                        // 300 < 5000.
                                        columnBalancingDone = colList[j].UsedHeightTwips - prcHeadingHeight < colList[j - 1].UsedHeightTwips;
                                    }
                                }
                            }
                            else
                            {
                                columnBalancingDone = false;
                            }
                            // A shorter last column causes a rollback to the checkpoint and a new
                            // run of pagination from there.
                            if (!paginationDone && columnBalancingDone)
                            {
                                // The map entries added since the checkpoint are moved, in order,
                                // into LastGoodPaginationMapML. With a checkpoint count of 4 and 7
                                // entries, entries 4 to 6 move and the map keeps 4.
                                lastColCheckPoint.LastGoodPaginationMapML = new List<string>();
                                while (lastColCheckPoint.PaginationMapMLCount < paginationMapML.Count)
                                {
                                    lastColCheckPoint.LastGoodPaginationMapML.Insert(0, paginationMapML.Last());
                                    paginationMapML.RemoveAt(paginationMapML.Count - 1);
                                }
                                // Row, space and column page positions are restored from the
                                // checkpoint. lastRowIdx is set to the row before it, or to -1.
                                currentRealRowIdx = lastColCheckPoint.CurrentRealRowIdx;

                                lastRowIdx = currentRealRowIdx < 0 ? -1 : currentRealRowIdx - 1;

                                // partNo is lowered by one and the column count returns to the
                                // first column.
                                partNo--;
                                ct = 1;
                                currSpace = lastColCheckPoint.CurrentSpace;
                                cp = lastColCheckPoint.ColumnPageNo;
                                // if no rows with columns have been evaluated then add prec. heading
                                if (cp == 1)
                                {
                                    // On the first column page, the preceding heading opens the
                                    // re-run again through colRowHeight.
                                    if (isPrcHeadingPresent)
                                    {
                                        colRowHeight = prcHeadingHeight;
                                    }
                                }
                                lastColCheckPoint.TotalRows = 0;
                                lastColCheckPoint.TotalUsedSpace = 0;

                                // A checkpoint at or past the last row marks the run as complete,
                                // although cont is set back to true below.
                                if (lastColCheckPoint.CurrentRealRowIdx >= (drarovioGridStyle.RealRows.Count - 1))
                                {
                                    cont = false;
                                    success = true;
                                    columnBalancingDone = false;
                                }
                                // Every column space except the last gets the rounded average as
                                // its used height, and the last is emptied, before the part loop
                                // runs again.
                                colList.Take(colList.Count - 1).ToList().ForEach(
                                    space => space.UsedHeightTwips = colRowHeight1
                                    );

                                colList.Last().UsedHeightTwips = 0;
                                columnBalancingDone = false;
                                cont = true;
                            }
                            else
                            {
                                // Columns already balanced end pagination.
                                paginationDone = true;
                            }
                        }
                    }
                    else
                    {
                        paginationDone = true;
                    }
                }
                else
                {
                    // A failed run ends pagination without balancing.
                    paginationDone = true;
                }
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }

            // The map is returned with every mark added in this call; it is null when pagination
            // gave up.
            return paginationMapML;
        }
    }
}
