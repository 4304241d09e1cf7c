/*
 * Splits one grid component's rendered Word table into page-sized parts by driving Word through
 * COM. PaginateTempDoc opens a temporary copy of the table and loops: it repaginates, finds the
 * row that begins the second page, and maps that row back to a logical grid row. It then records
 * one break there and deletes the rows already placed. Before the next repagination it rebuilds
 * the top of the remaining table with repeated column headers, group headers, carried-over cell
 * values and continuation text, so the next part is measured as it will really look. Breaks and
 * inserted headings are appended as marker strings to paginationMapML, which is returned, or null
 * on the give-up paths, together with the success and doesNotFit flags.
 */
namespace JalriNia.Helper
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Reflection;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Xml.Linq;

    using DocumentFormat.OpenXml.Wordprocessing;

    using log4net;

    using Word = Microsoft.Office.Interop.Word;

    using JalriNia.DAO;
    using JalriNia.Domain;
    using JalriNia.Domain.Layout;
    using JalriNia.Domain.RD;
    using JalriNia.Settings;
    using JalriNia.SubstitutionVar;
    using JalriNia.Utility;
    using JalriNia.Helper.OfficeAutomation;

    #endregion

    public static partial class WordGridRenderer
    {

        #region Private Methods

        /// <summary>
        /// Paginates the temporary Word copy of one grid and appends marker entries to
        /// paginationMapML. "S|n" names the WordML row n that starts a new part, "P" marks a
        /// repeated preceding heading, "H|…" and "G|…" list repeated column and group header rows,
        /// and "B" marks that no further space can take the rest. currSpace indexes
        /// compActualSpaceList and moves forward locally as parts are assigned to spaces.
        /// breakLevel is the lowest canBreakBefore value a row needs to start a part. tableMap[0]
        /// tells whether a heading table sits before the data table.
        /// </summary>
        private static List<string> PaginateTempDoc(OfficeAutomation.OfficeApps msApps, DRAROVIOComponent drarovioGridComp, DRAROVIOGridStyle drarovioGridStyle, XDocument xMainDoc,
            XDocument xStyleDoc, bool[] tableMap, string tempFolder, List<ReportSpace> compActualSpaceList, CommonConstants.RegionType regType,
            int currSpace, List<string> paginationMapML, int breakLevel, out bool success, out bool doesNotFit, nsW nsW, GeneralDAO dao, ReportDetails reportDetails)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }

            msApps.GetNewWordApp();

            // Every Word object is declared outside the try so the finally block can reach
            // whichever ones are still assigned when the loop ends or throws. Throughout the loop,
            // each one is passed to OfficeHelper.NAR and set to null before it is reassigned.
            Word.Document docNew = null;
            Word.Range rng = null;
            Word.Range newRange = null;
            Word.Range insertRange = null;
            Word.Selection selection = null;
            Word.Table currTable = null;
            Word.Table newTable = null;
            Word.Tables wordTables = null;
            Word.Cells wordCells = null;
            Word.Cell wordCell = null;
            Word.Rows wordRows = null;
            Word.Column wordCol = null;
            Word.Columns wordCols = null;
            Word.Paragraph vParagraph = null;
            Word.Paragraphs wordPara = null;
            Word.PageSetup wordPgSetup = null;
            Word.Font wordFont = null;
            // These are object rather than int because Word's Range, Rows.Add and Table.Split take
            // their arguments as ref object. They hold character positions in some steps and a Row
            // object in others, as at the table splits further down.
            object wordRngStart = null;
            object wordRngEnd = null;
            try
            {
                Dictionary<int, string> repeatDataList = null;

                // All edits below act on this temporary document only. The finally block closes it
                // with msApps._false as the save-changes argument.
                docNew = OfficeHelper.PrepareWordDoc(msApps, drarovioGridStyle.WordMLLocalTempFile, true);

                // Both out flags are given values before the loop. success only becomes true on
                // exit paths that treat the grid as placed, and every give-up path sets it back to
                // false.
                success = false; // fail unless succeed
                doesNotFit = false;
                // trackLastRow is the index of the last real row already assigned to a part, or -1
                // before the first break. lastMLRowIdx is the number of WordML rows already
                // deleted from the front of the data table, so Word row r of the current table is
                // WordML row r + lastMLRowIdx. firstPass is simply the loop condition and is
                // cleared on every exit path.
                int trackLastRow = -1;
                int lastMLRowIdx = 0;
                bool firstPass = true;

                // heading
                bool isTblHeading = false;
                // addedHeading means a group-header table was inserted ahead of the data table in
                // the previous pass, and must be deleted at the next break. isAreaContinueTxt
                // ensures the continuation text is appended to the preceding heading only once.
                bool addedHeading = false;
                bool isAreaContinueTxt = false;

                bool isHeadersToRepeat = false;
                // addHistoryLog is true while a table split has left a hidden 1-point paragraph
                // before the data table; the next pass that has no page after it then moves the
                // page-start range forward one character. emptyPartRemove marks an inserted
                // repeated-column-header table to delete at the next break. doResize triggers the
                // final width recalculation after the loop.
                bool addHistoryLog = false;
                bool emptyPartRemove = false;
                bool doResize = false;

                StringBuilder locationHistoryStr = null;

                // pageDivNo counts the breaks recorded. While it is 0 the first-page row cap
                // applies, and it also drives the 10000 fail-safe below. gHeaderLocationHistory
                // becomes 1 once a repeated header row has been copied and stays 1.
                int pageDivNo = 0;

                int gHeaderLocationHistory = 0;
                // rptPgDiv counts the heading blocks repeated at the top of the current part:
                // gHeaderLocationHistory for the column headers plus one per repeated group level.
                // It is subtracted from the row cap so those blocks share the cap with the data
                // rows.
                int rptPgDiv = 0;
                double tmpWidth = 0;

                bool isAreaRptTblHeading;

                // The starting space's area code is compared at each break with the next space's
                // area code to decide whether this call should stop and leave the rest to another
                // space of the same area.
                string areaCode = compActualSpaceList[currSpace].AreaCode;
                // doHeaders is 2 when any first-data-row cell style is flagged CelRptValsOnPBr,
                // otherwise 1. Only the value 2 turns on capturing those cells' last values before
                // a break and writing them into the new first row after it.
                int doHeaders = drarovioGridStyle.FirstDataRowCellStyles != null && drarovioGridStyle.FirstDataRowCellStyles.Any(r => r.Value.CelRptValsOnPBr) ? 2 : 1;

                repeatDataList = null;
                // The keys of repeatDataList are column numbers parsed from the style keys, and
                // the values are filled in at each break. For example, flagged keys "1" and "3"
                // give {1: null, 3: null}. int.Parse throws FormatException if a flagged key is
                // not numeric.
                if (drarovioGridStyle.FirstDataRowCellStyles != null && drarovioGridStyle.FirstDataRowCellStyles.Any(r=> r.Value.CelRptValsOnPBr))
                {
                    repeatDataList = new Dictionary<int, string>();
                    drarovioGridStyle.FirstDataRowCellStyles.Where(r => r.Value.CelRptValsOnPBr).ToList().ForEach(r => repeatDataList.Add(int.Parse(r.Key), null));
                }

                // The preceding heading counts as shown when Show is set, unless the no-data
                // message is displayed and NoData.HidePrcHd hides the heading. For example, Show
                // true, showNoDataMsg true and HidePrcHd true gives false. isAreaRptTblHeading
                // additionally needs RptPrcHdOnPBr.
                isTblHeading = drarovioGridStyle.PrecedingHeading.Show && (!drarovioGridComp.showNoDataMsg || (drarovioGridComp.showNoDataMsg && !drarovioGridStyle.NoData.HidePrcHd));
                isAreaRptTblHeading = isTblHeading && drarovioGridStyle.RptPrcHdOnPBr;

                // Column headers are repeated only when the style asks for it and at least one
                // real header row exists to copy.
                isHeadersToRepeat = drarovioGridStyle.RptHdrRwsOnPBr && drarovioGridStyle.RealHeadersIdx.Count > 0;

                // isFootnote is true when any footnote is positioned at "PageEnd". It gates the
                // footnote lookups made while copying header and group header rows.
                bool isFootnote = drarovioGridStyle.Footnotes != null && drarovioGridStyle.Footnotes.Count(fnt => fnt.Pos.Equals("PageEnd")) > 0 ? true : false;
                // inTableIdx is the 1-based Word Tables index of the data table. It starts at 2
                // when tableMap[0] marks a heading table before it. It is then decremented as
                // heading tables are deleted and incremented as repeated heading tables are
                // inserted in front of the data table.
                int inTableIdx = 1;
                if (tableMap[0] == true)
                {
                    inTableIdx = 2;
                }

                // Each pass either records one break and trims the document so the next part
                // starts at the top, or clears firstPass to stop. The continue statements inside
                // go straight back to this test after firstPass has been cleared.
                while (firstPass)
                {
                    RestartHelper.CheckForRestart();
                    if (rng != null)
                    {
                        OfficeHelper.NAR(rng);
                        rng = null;
                    }
                    // The range starts at position 0, and Repaginate makes Word's page boundaries
                    // reflect the previous pass's edits. GoToNext then returns the start of the
                    // page after the first. Because earlier parts' rows have been deleted, that
                    // position is exactly where the next part would begin.
                    wordRngStart = 0;
                    rng = docNew.Range(ref wordRngStart, ref wordRngStart);
                    docNew.Repaginate();

                    if (newRange != null)
                    {
                        OfficeHelper.NAR(newRange);
                        newRange = null;
                    }
                    newRange = rng.GoToNext(Word.WdGoToItem.wdGoToPage);
                    if (rng != null)
                    {
                        OfficeHelper.NAR(rng);
                        rng = null;
                    }
                    rng = newRange;
                    newRange = null;

                    // A page start at position 0 or 1 is treated as no second page. The rest of
                    // the document then fits on the current page, so the cap checks below count
                    // the remaining rows against RealRows.Count instead of a page boundary.
                    bool newP = rng.Start <= 1;
                    if (newP == true)
                    {
                        // When the previous pass left the hidden 1-point paragraph in front of the
                        // data table, both ends of the range move one character forward.
                        if (addHistoryLog == true)
                        {
                            rng.End = rng.End + 1;
                            rng.Start = rng.Start + 1;
                        }
                    }

                    // A cap of 0 or less means no row limit. For example, with MaxRwsFstPg 30 and
                    // MaxRwsOthPgs 40, the first part holds at most 30 real rows and later parts
                    // at most 40, minus the repeated heading blocks counted in rptPgDiv.
                    int maxInPart = (pageDivNo == 0) ? drarovioGridStyle.MaxRwsFstPg : drarovioGridStyle.MaxRwsOthPgs;

                    // When everything fits and there is no cap, pagination finishes at once unless
                    // some group level has a page-break-before flag. In that case the pass
                    // continues so the scan below can still find forced group breaks.
                    if (newP == true && maxInPart <= 0)
                    {
                        if (!drarovioGridStyle.GrpPBrBfr.Values.Where(s=> s == true).Any())
                        {
                            if (log.IsInfoEnabled)
                            {
                                log.Info("Pagination completed on last page.");
                            }
                            success = true;
                            firstPass = false;
                            continue;
                        }
                    }

                    // With no real rows there is nothing to map a Word row to, so the component is
                    // accepted as it is.
                    if (drarovioGridStyle.RealRows.Count < 1)
                    {
                        if (log.IsInfoEnabled)
                        {
                            log.InfoFormat("Pagination completed no rows to paginate.");
                        }
                        success = true;
                        firstPass = false;
                        continue;
                    }

                    // Ending with success keeps the breaks already recorded in paginationMapML.
                    if (pageDivNo > 10000)
                    {
                        // fail safe here - shouldn't be required as have maximum rows per page and the current page will always have at least one more row to fill
                        if (log.IsInfoEnabled)
                        {
                            log.InfoFormat("Pagination completed with maximimum part number ({0}).", pageDivNo);
                        }
                        success = true;
                        firstPass = false;
                        continue;
                    }

                    // If we are area then we can dump the rest of the component on the page.
                    if (regType == CommonConstants.RegionType.Area && currSpace == compActualSpaceList.Count - 1)
                    {
                        if (log.IsInfoEnabled)
                        {
                            log.Info("Pagination of Area completed using all available space.");
                        }
                        success = true;
                        firstPass = false;
                        continue;
                    }

                    if (wordTables != null)
                    {
                        OfficeHelper.NAR(wordTables);
                        wordTables = null;
                    }

                    // These are the tables at the start of the next page. Exactly one means the
                    // page start falls inside a table.
                    wordTables = rng.Tables;

                    // Pagination continues only when the page start is inside exactly one table,
                    // or inside no table when there is no next page. Any other layout ends at the
                    // error branch at the bottom of the loop.
                    if (wordTables.Count == 1 || (wordTables.Count == 0 && newP != false))
                    {
                        // For new page, check to see if the document wraps around the footer, meaning no table on the page.  For adding footer text.
                        if (wordTables.Count == 0 && newP != false)
                        {
                            if (rng != null)
                            {
                                OfficeHelper.NAR(rng);
                                rng = null;
                            }
                            rng = docNew.Content;

                            if (wordTables != null)
                            {
                                OfficeHelper.NAR(wordTables);
                                wordTables = null;
                            }

                            if (currTable != null)
                            {
                                OfficeHelper.NAR(currTable);
                                currTable = null;
                            }

                            wordTables = rng.Tables;
                            currTable = wordTables[inTableIdx];
                            if (rng != null)
                            {
                                OfficeHelper.NAR(rng);
                                rng = null;
                            }
                            rng = currTable.Range;
                            rng.Collapse(ref msApps._collapseStart);
                        }
                        else
                        {
                            if (currTable != null)
                            {
                                OfficeHelper.NAR(currTable);
                                currTable = null;
                            }

                            // Otherwise the single table found at the page start is the one whose
                            // rows are examined.
                            currTable = wordTables[1];
                        }

                        if (newRange != null)
                        {
                            OfficeHelper.NAR(newRange);
                            newRange = null;
                        }

                        newRange = currTable.Range;

                        // A page start before the end of the table means rows spill past the page.
                        // Otherwise the table ended exactly at the page bottom, which is handled
                        // as success near the end of the loop.
                        if (rng.Start < newRange.End)
                        {
                            if (wordCells != null)
                            {
                                OfficeHelper.NAR(wordCells);
                                wordCells = null;
                            }

                            // The first cell at the page-start position gives the Word row index
                            // of the first row that did not fit.
                            wordCells = rng.Cells;

                            if (wordCells.Count > 0)
                            {
                                int currentRealRowIdx = -1;

                                if (wordCell != null)
                                {
                                    OfficeHelper.NAR(wordCell);
                                    wordCell = null;
                                }

                                wordCell = wordCells[1];
                                int currRw = wordCell.RowIndex;

                                // Adding lastMLRowIdx turns the Word row number back into a WordML
                                // row number. For example, after 60 WordML rows were removed, Word
                                // row 5 is WordML row 65. MLRowsMap then gives the real row index.
                                // A miss ends pagination with an error and a null map.
                                int currMLRw = currRw + lastMLRowIdx;

                                // Find start real row index in page
                                if (drarovioGridStyle.MLRowsMap.TryGetValue(currMLRw, out currentRealRowIdx))
                                {
                                    // If reach maximum rows in a page then need to cut off a section of rows (don't break page if there is a subtotal to show).
                                    bool maxInPgDone = false;
                                    // The row cap applies only when maxInPart is greater than 0.
                                    if (maxInPart > 0)
                                    {
                                        // When rows spill onto a new page, the candidate part runs
                                        // from trackLastRow+1 up to the spilling row. For example,
                                        // with trackLastRow 9, candidate 35, cap 20 and rptPgDiv
                                        // 2: rowDiff = 35-9-1 = 25, which exceeds 20, so the
                                        // candidate becomes 9+20+1-2 = 28. That gives a part of
                                        // rows 10..27, which is 18 data rows plus 2 heading
                                        // blocks.
                                        if (!newP)
                                        {
                                            int rowDiff = currentRealRowIdx - trackLastRow - 1;
                                            if (rowDiff > maxInPart)
                                            {
                                                currentRealRowIdx = trackLastRow + maxInPart + 1 - rptPgDiv;
                                            }
                                        }
                                        else
                                        {
                                            // With no next page, all remaining rows are counted.
                                            // If they exceed the cap, the part is cut the same
                                            // way. If they fit, the call finishes unless group
                                            // page-breaks exist. In that case the last row becomes
                                            // the candidate and maxInPgDone ends the pass later
                                            // unless a forced group break turns up.
                                            int rowDiff = drarovioGridStyle.RealRows.Count - trackLastRow - 1;
                                            if (rowDiff > maxInPart)
                                            {
                                                currentRealRowIdx = trackLastRow + maxInPart + 1 - rptPgDiv;
                                            }
                                            else
                                            {
                                                if (!drarovioGridStyle.GrpPBrBfr.Values.Where(s=> s == true).Any())
                                                {
                                                    success = true;
                                                    firstPass = false;
                                                    continue;
                                                }
                                                currentRealRowIdx = drarovioGridStyle.RealRows.Count - 1;
                                                maxInPgDone = true;
                                            }
                                        }
                                    }

                                    // doesNotFit is not reset anywhere later in the call. Once any
                                    // pass resolves a WordML row, it stays true even when the call
                                    // then ends with success.
                                    doesNotFit = true;// assume

                                    // If start index is a level which can't be broken, go up to previous realrow index until one found which can be broken
                                    while (currentRealRowIdx > trackLastRow && drarovioGridStyle.RealRows[currentRealRowIdx].canBreakBefore < breakLevel)
                                    {
                                        currentRealRowIdx--;
                                    }

                                    bool someGrpPrBrBfr = false;

                                    // Check for Group PageBreakBefores before current page end index (grid row index)
                                    bool dataOrGrpTtl = false;
                                    // The scan skips rows until the first Data or GroupTotal row.
                                    // After that, the first row with willBreakBefore becomes the
                                    // break point, so a forced group break cannot leave a part
                                    // with no data. For example, with row 10 a GroupHeader that
                                    // breaks, rows 11 and 12 Data, and row 13 a breaking
                                    // GroupHeader, the break falls at 13. With no next page, the
                                    // scan runs to the end of RealRows.
                                    for (int grpRowIdx = trackLastRow + 1; grpRowIdx < currentRealRowIdx || (newP && grpRowIdx < drarovioGridStyle.RealRows.Count); grpRowIdx++)
                                    {
                                        if (!dataOrGrpTtl)
                                        {
                                            if (drarovioGridStyle.RealRows[grpRowIdx].assumedRowType == "Data" || drarovioGridStyle.RealRows[grpRowIdx].assumedRowType == "GroupTotal")
                                            {
                                                dataOrGrpTtl = true;
                                            }
                                        }
                                        else
                                        {
                                            if (drarovioGridStyle.RealRows[grpRowIdx].willBreakBefore)
                                            {
                                                // Test for Group PageBreakBefore
                                                currentRealRowIdx = grpRowIdx;
                                                someGrpPrBrBfr = true;
                                                break;
                                            }
                                        }
                                    }

                                    // All remaining rows fit under the cap and no forced group
                                    // break was found, so pagination is finished.
                                    if (maxInPgDone && !someGrpPrBrBfr)
                                    {
                                        success = true;
                                        firstPass = false;
                                        continue;
                                    }

                                    bool endPagination = false;

                                    // No progress means the break would not move past the first
                                    // unplaced row. For example, with trackLastRow 9 and a
                                    // candidate of 10, the part would be empty. Unless this is
                                    // Word row 1 of a later part, the situation counts as
                                    // recoverable only when GetNextSpaceIdx returns an in-range
                                    // index that is the current space or an equal ReportSpace. Any
                                    // other result ends with a "B" marker.
                                    if (currentRealRowIdx <= trackLastRow + 1)
                                    {
                                        if (currRw != 1 || pageDivNo <= 0)
                                        {
                                            log4net.ILog logIfc = log;
                                            logIfc.Warn(
                                                        "Paginating Component " + drarovioGridComp.Name
                                                        + ". Can't fit in current space.  Will try next space if available:"
                                                        + currSpace);
                                            int nextSpaceIdx = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);
                                            bool isSpaceValid = nextSpaceIdx < compActualSpaceList.Count && currSpace < compActualSpaceList.Count
                                                && (nextSpaceIdx == currSpace || compActualSpaceList[nextSpaceIdx].Equals(compActualSpaceList[currSpace]));
                                            if (!isSpaceValid)
                                            {
                                                endPagination = true;
                                            }
                                        }
                                    }

                                    if (!endPagination)
                                    {
                                        // The break lies past the first unplaced row, so this pass
                                        // produces a new part.
                                        if (currentRealRowIdx > trackLastRow + 1)
                                        {
                                            bool spaceChanged = false;
                                            // When the next space is a different space with the
                                            // same area code, the loop ends here with success and
                                            // no break is recorded.
                                            if (areaCode != null)
                                            {
                                                int nextSpaceIdx = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);

                                                if (currSpace != nextSpaceIdx && areaCode.Equals(compActualSpaceList[nextSpaceIdx].AreaCode))
                                                {
                                                    spaceChanged = success = true;
                                                    firstPass = false;
                                                }
                                            }

                                            if (!spaceChanged)
                                            {
                                                // currRealRow is the first real row of the new part.
                                                // Its first WordML row is recorded as the break. For
                                                // example, mlRow 61 adds "S|61".
                                                DRAROVIOGridRow currRealRow = drarovioGridStyle.RealRows[currentRealRowIdx];
                                                // endMLIdx is the Word row in the current data table
                                                // where the new part starts. For example, with
                                                // lastMLRowIdx 40 and mlRow 61 it is Word row 21, so
                                                // Word rows 1..20 belong to the part just placed.
                                                int endMLIdx = currRealRow.MLRows[0].mlRow - lastMLRowIdx;

                                                paginationMapML.Add("S|" + currRealRow.MLRows[0].mlRow);

                                                pageDivNo++;
                                                // This happens before any heading is added below, so
                                                // the new part's cap counts only the heading blocks
                                                // repeated in front of it.
                                                rptPgDiv = 0; // need to restart this count for the page

                                                // remove table heading when it is not repeated
                                                if (isTblHeading && !isAreaRptTblHeading)
                                                {
                                                    if (rng != null)
                                                    {
                                                        OfficeHelper.NAR(rng);
                                                        rng = null;
                                                    }

                                                    if (wordTables != null)
                                                    {
                                                        OfficeHelper.NAR(wordTables);
                                                        wordTables = null;
                                                    }

                                                    if (currTable != null)
                                                    {
                                                        OfficeHelper.NAR(currTable);
                                                        currTable = null;
                                                    }

                                                    rng = docNew.Content;
                                                    wordTables = rng.Tables;
                                                    currTable = wordTables[1];
                                                    currTable.Delete();
                                                    docNew.Repaginate();
                                                    inTableIdx--;
                                                    isTblHeading = false;
                                                }

                                                // remove the repeated headings of the previous part
                                                if (emptyPartRemove)
                                                {
                                                    if (rng != null)
                                                    {
                                                        OfficeHelper.NAR(rng);
                                                        rng = null;
                                                    }

                                                    if (wordTables != null)
                                                    {
                                                        OfficeHelper.NAR(wordTables);
                                                        wordTables = null;
                                                    }

                                                    if (currTable != null)
                                                    {
                                                        OfficeHelper.NAR(currTable);
                                                        currTable = null;
                                                    }

                                                    emptyPartRemove = false;

                                                    rng = docNew.Content;
                                                    wordTables = rng.Tables;
                                                    currTable = wordTables[inTableIdx - 1];
                                                    currTable.Delete();
                                                    docNew.Repaginate();
                                                    inTableIdx--;
                                                }

                                                // remove the repeated group headers of the previous part
                                                if (addedHeading)
                                                {
                                                    if (rng != null)
                                                    {
                                                        OfficeHelper.NAR(rng);
                                                        rng = null;
                                                    }

                                                    if (wordTables != null)
                                                    {
                                                        OfficeHelper.NAR(wordTables);
                                                        wordTables = null;
                                                    }

                                                    if (currTable != null)
                                                    {
                                                        OfficeHelper.NAR(currTable);
                                                        currTable = null;
                                                    }

                                                    addedHeading = false;

                                                    rng = docNew.Content;
                                                    wordTables = rng.Tables;
                                                    currTable = wordTables[inTableIdx - 1];
                                                    currTable.Delete();
                                                    docNew.Repaginate();
                                                    inTableIdx--;
                                                }

                                                if (rng != null)
                                                {
                                                    OfficeHelper.NAR(rng);
                                                    rng = null;
                                                }

                                                if (wordTables != null)
                                                {
                                                    OfficeHelper.NAR(wordTables);
                                                    wordTables = null;
                                                }

                                                if (currTable != null)
                                                {
                                                    OfficeHelper.NAR(currTable);
                                                    currTable = null;
                                                }

                                                // The data table is fetched again, because the
                                                // deletions above renumber the document's tables.
                                                rng = docNew.Content;
                                                wordTables = rng.Tables;
                                                currTable = wordTables[inTableIdx];

                                                if (rng != null)
                                                {
                                                    OfficeHelper.NAR(rng);
                                                    rng = null;
                                                }
                                                rng = currTable.Range;

                                                // empty wordCells as it can be used in the symbol replacement
                                                if (wordCells != null)
                                                {
                                                    OfficeHelper.NAR(wordCells);
                                                    wordCells = null;
                                                }

                                                if (wordCell != null)
                                                {
                                                    OfficeHelper.NAR(wordCell);
                                                    wordCell = null;
                                                }

                                                if (newRange != null)
                                                {
                                                    OfficeHelper.NAR(newRange);
                                                    newRange = null;
                                                }

                                                if (wordRngStart != null)
                                                {
                                                    OfficeHelper.NAR(wordRngStart);
                                                    wordRngStart = null;
                                                }

                                                // The range runs from the start of the data table's
                                                // first cell to the start of cell (endMLIdx, 1). It
                                                // therefore covers Word rows 1..endMLIdx-1, which
                                                // are the rows of the part just placed. For example,
                                                // endMLIdx 21 covers rows 1..20.
                                                wordCells = rng.Cells;
                                                wordCell = wordCells[1];
                                                newRange = wordCell.Range;
                                                wordRngStart = newRange.Start;

                                                if (wordCell != null)
                                                {
                                                    OfficeHelper.NAR(wordCell);
                                                    wordCell = null;
                                                }

                                                if (wordCells != null)
                                                {
                                                    OfficeHelper.NAR(wordCells);
                                                    wordCells = null;
                                                }

                                                if (newRange != null)
                                                {
                                                    OfficeHelper.NAR(newRange);
                                                    newRange = null;
                                                }

                                                newRange = currTable.Range;
                                                wordCells = newRange.Cells;
                                                wordCell = currTable.Cell(endMLIdx, 1);
                                                if (newRange != null)
                                                {
                                                    OfficeHelper.NAR(newRange);
                                                    newRange = null;
                                                }

                                                if (wordRngEnd != null)
                                                {
                                                    OfficeHelper.NAR(wordRngEnd);
                                                    wordRngEnd = null;
                                                }

                                                newRange = wordCell.Range;
                                                wordRngEnd = newRange.Start;

                                                if (wordRows != null)
                                                {
                                                    OfficeHelper.NAR(wordRows);
                                                    wordRows = null;
                                                }

                                                if (rng != null)
                                                {
                                                    OfficeHelper.NAR(rng);
                                                    rng = null;
                                                }

                                                rng = docNew.Range(ref wordRngStart, ref wordRngEnd);
                                                wordRows = rng.Rows;

                                                // For each repeat column, the code saves the text of
                                                // the last row about to be deleted, stripped of "\r"
                                                // and the 0x07 end-of-cell character Word includes
                                                // in cell text. For example, if 20 rows are deleted
                                                // and column 3 repeats, row 20 column 3 is saved.
                                                // The matching column is also given a 100 percent
                                                // preferred width. ToList snapshots the pairs so the
                                                // values can be written back during the loop.
                                                if (doHeaders == 2 && wordRows != null)
                                                {

                                                    int iRow = wordRows.Count;
                                                    repeatDataList.Reverse().ToList().ForEach(delegate(KeyValuePair<int, string> r)
                                                    {
                                                        repeatDataList[r.Key] = wordRows[iRow].Cells[r.Key].Range.Text.Replace("\r", "").Replace(((char)0x07).ToString(), "");
                                                        wordRows[1].Cells[int.Parse(r.Key.ToString())].Select();
                                                        wordCol = msApps.WordApp.Selection.Columns[1];
                                                        wordCol.PreferredWidthType = Word.WdPreferredWidthType.wdPreferredWidthPercent;
                                                        wordCol.PreferredWidth = 100;
                                                    });
                                                }

                                                // Deleting these rows makes the new part's first row
                                                // Word row 1, which the next pass relies on.
                                                // UndoClear drops the undo history for the edits
                                                // made so far.
                                                wordRows.Delete();
                                                docNew.UndoClear();

                                                // The saved values go into the new first row. Cells
                                                // are numbered from the start of the table range, so
                                                // key k reaches column k of row 1 as long as that
                                                // row has at least k cells. For example, saved {3:
                                                // "North"} writes "North" into the third cell.
                                                if (doHeaders == 2)
                                                {
                                                    if (rng != null)
                                                    {
                                                        OfficeHelper.NAR(rng);
                                                        rng = null;
                                                    }

                                                    if (wordTables != null)
                                                    {
                                                        OfficeHelper.NAR(wordTables);
                                                        wordTables = null;
                                                    }

                                                    if (currTable != null)
                                                    {
                                                        OfficeHelper.NAR(currTable);
                                                        currTable = null;
                                                    }

                                                    rng = docNew.Content;
                                                    wordTables = rng.Tables;
                                                    currTable = wordTables[inTableIdx];

                                                    if (rng != null)
                                                    {
                                                        OfficeHelper.NAR(rng);
                                                        rng = null;
                                                    }
                                                    rng = currTable.Range;

                                                    // empty wordCells as it can be used in the symbol replacement
                                                    if (wordCells != null)
                                                    {
                                                        OfficeHelper.NAR(wordCells);
                                                        wordCells = null;
                                                    }

                                                    wordCells = rng.Cells;
                                                    repeatDataList.ToList().ForEach(delegate(KeyValuePair<int, string> r)
                                                    {
                                                        wordCells[int.Parse(r.Key.ToString())].Range.Text = r.Value;
                                                    });
                                                }
                                                docNew.Repaginate();

                                                // The "P" marker records that the preceding heading
                                                // repeats at this break. The continuation text is
                                                // appended to the heading's first cell only on the
                                                // first break that needs it.
                                                if (isAreaRptTblHeading)
                                                {
                                                    paginationMapML.Add("P");

                                                    if (!isAreaContinueTxt && !String.IsNullOrEmpty(drarovioGridStyle.PrcHdContTxt))
                                                    {
                                                        if (newRange != null)
                                                        {
                                                            OfficeHelper.NAR(newRange);
                                                            newRange = null;
                                                        }

                                                        if (currTable != null)
                                                        {
                                                            OfficeHelper.NAR(currTable);
                                                            currTable = null;
                                                        }

                                                        if (wordTables != null)
                                                        {
                                                            OfficeHelper.NAR(wordTables);
                                                            wordTables = null;
                                                        }

                                                        newRange = docNew.Content;
                                                        wordTables = newRange.Tables;
                                                        currTable = wordTables[1];

                                                        if (newRange != null)
                                                        {
                                                            OfficeHelper.NAR(newRange);
                                                            newRange = null;
                                                        }
                                                        newRange = currTable.Range;

                                                        if (wordCell != null)
                                                        {
                                                            OfficeHelper.NAR(wordCell);
                                                            wordCell = null;
                                                        }

                                                        // empty wordCells as it can be used in the symbol replacement
                                                        if (wordCells != null)
                                                        {
                                                            OfficeHelper.NAR(wordCells);
                                                            wordCells = null;
                                                        }

                                                        wordCells = newRange.Cells;
                                                        wordCell = wordCells[1];


                                                        if (newRange != null)
                                                        {
                                                            OfficeHelper.NAR(newRange);
                                                            newRange = null;
                                                        }
                                                        newRange = wordCell.Range;

                                                        // append the continuation text to the heading
                                                        string contText = drarovioGridStyle.PrcHdContTxt.Replace("\r", "").Replace(((char)0x07).ToString(), "");
                                                        string cellText = newRange.Text.Replace("\r", "").Replace(((char)0x07).ToString(), "");
                                                        if (newRange.Text.ToLower().Contains("<html>"))
                                                        {
                                                            newRange.Text = cellText.Insert(cellText.ToLower().LastIndexOf("</html>", System.StringComparison.CurrentCultureIgnoreCase), " " + contText);
                                                        }
                                                        else
                                                        {
                                                            newRange.Text = cellText + " " + contText;
                                                        }
                                                        docNew.UndoClear();
                                                        docNew.Repaginate();
                                                        isAreaContinueTxt = true;
                                                    }

                                                    // The preceding heading's page-end footnote is
                                                    // inserted into table 1 only at the first break,
                                                    // when pageDivNo is 1.
                                                    if (drarovioGridStyle.PrecedingHeading.Footnote.Pos != null && drarovioGridStyle.PrecedingHeading.Footnote.Pos.Equals("PageEnd") && pageDivNo == 1)
                                                    {
                                                        InsertFootnotesInGrid(new List<DRAROVIOFootnote> { drarovioGridStyle.PrecedingHeading.Footnote }, docNew.Content.Footnotes, docNew.Tables[1], msApps);
                                                    }
                                                }

                                                // resize columns
                                                int nextSpcIdx = GetNextSpaceIdx(currSpace, regType, compActualSpaceList, drarovioGridStyle);

                                                resizePage(docNew, compActualSpaceList, drarovioGridComp, drarovioGridStyle, isAreaRptTblHeading, nextSpcIdx);

                                                // When the data table is table 1, there is nowhere
                                                // in front of it to insert headings. A blank row is
                                                // added before row 1 and the table is split there,
                                                // so the blank row becomes its own table 1, which is
                                                // then deleted. The paragraph the split leaves ahead
                                                // of the data table is shrunk to 1 point and hidden
                                                // (-1 is the COM true value), and rng is collapsed
                                                // to its start for the insertions.
                                                if (inTableIdx == 1)
                                                {
                                                    if (isAreaRptTblHeading || isHeadersToRepeat)
                                                    {
                                                        if (wordRows != null)
                                                        {
                                                            OfficeHelper.NAR(wordRows);
                                                            wordRows = null;
                                                        }

                                                        if (wordRngStart != null)
                                                        {
                                                            OfficeHelper.NAR(wordRngStart);
                                                            wordRngStart = null;
                                                        }

                                                        wordRows = currTable.Rows;
                                                        wordRngStart = wordRows[1];
                                                        wordRows.Add(ref wordRngStart);
                                                        currTable.Split(ref wordRngStart);

                                                        // Now delete the split blank row

                                                        if (rng != null)
                                                        {
                                                            OfficeHelper.NAR(rng);
                                                            rng = null;
                                                        }

                                                        if (wordTables != null)
                                                        {
                                                            OfficeHelper.NAR(wordTables);
                                                            wordTables = null;
                                                        }

                                                        if (newTable != null)
                                                        {
                                                            OfficeHelper.NAR(newTable);
                                                            newTable = null;
                                                        }

                                                        if (wordPara != null)
                                                        {
                                                            OfficeHelper.NAR(wordPara);
                                                            wordPara = null;
                                                        }

                                                        if (vParagraph != null)
                                                        {
                                                            OfficeHelper.NAR(vParagraph);
                                                            vParagraph = null;
                                                        }

                                                        if (wordFont != null)
                                                        {
                                                            OfficeHelper.NAR(wordFont);
                                                            wordFont = null;
                                                        }

                                                        rng = docNew.Content;
                                                        wordTables = rng.Tables;
                                                        newTable = wordTables[1];
                                                        newTable.Delete();

                                                        // Only when there are no real header rows does the
                                                        // code remove one word unit from rng, which here
                                                        // spans the document content, to drop the newline
                                                        // the split left. A failure is logged and ignored.
                                                        if (drarovioGridStyle.RealHeadersIdx.Count <= 0)
                                                        {
                                                            // Remove the newline created when splitting the table
                                                            try
                                                            {
                                                                object oCount = 1;
                                                                object oType = Word.WdUnits.wdWord;
                                                                rng.Delete(ref oType, ref oCount);
                                                                docNew.UndoClear();
                                                                docNew.Repaginate();
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                log.Warn("Trying to delete the newline created when splitting the table.", ex);
                                                            }
                                                        }
                                                        else
                                                        {
                                                            log.Debug("Ignore newline removal as there is a Header on the table.");
                                                        }
                                                        // workaround for insetting wrong text when splitting table
                                                        wordPara = rng.Paragraphs;
                                                        vParagraph = wordPara[1];

                                                        if (rng != null)
                                                        {
                                                            OfficeHelper.NAR(rng);
                                                            rng = null;
                                                        }

                                                        rng = vParagraph.Range;

                                                        wordFont = rng.Font;
                                                        wordFont.Size = 1;
                                                        wordFont.Hidden = -1;
                                                        rng.Collapse(ref msApps._collapseStart);
                                                        addHistoryLog = true;
                                                        docNew.Repaginate();
                                                    }
                                                }
                                                else
                                                {
                                                    // Move rng back as it does not have a new page to start on
                                                    rng.Start -= 1;
                                                    rng.End -= 1;
                                                    addHistoryLog = false;
                                                }

                                                // These become the offsets for the next pass. For
                                                // example, a break at mlRow 61 on real row 26 gives
                                                // lastMLRowIdx 60 and trackLastRow 25, so Word row 1
                                                // next time is WordML row 61.
                                                lastMLRowIdx = currRealRow.MLRows[0].mlRow - 1;
                                                trackLastRow = currentRealRowIdx - 1;

                                                // resize columns (and set preferred size) - for areas
                                                if (nextSpcIdx != currSpace &&
                                                    compActualSpaceList[currSpace].WidthTwips != compActualSpaceList[nextSpcIdx].WidthTwips)
                                                {
                                                    if (drarovioGridStyle.GrdAlgn == "justified")
                                                    {
                                                        tmpWidth = MeasureConverter.TwipsToPoints(compActualSpaceList[nextSpcIdx].WidthTwips);

                                                        xMainDoc.Root.Element(nsW.tbl).Element(nsW.tblPr).Element(nsW.tblW).Attribute(nsW.w).Value = tmpWidth.ToString();

                                                        //reCalculate the COLUMN WIDTHS
                                                        CalculateJustifiedColumnWidths(compActualSpaceList[nextSpcIdx].WidthTwips, drarovioGridStyle);
                                                        doResize = true;
                                                        if (compActualSpaceList[nextSpcIdx].WidthTwips > drarovioGridStyle.FixedColsWidthTwips)
                                                        {
                                                            ModifyWordMLColumnWidths(xMainDoc, xStyleDoc, drarovioGridStyle, nsW);  // modify columns as js won't
                                                        }

                                                        if (newRange != null)
                                                        {
                                                            OfficeHelper.NAR(newRange);
                                                            newRange = null;
                                                        }

                                                        if (wordTables != null)
                                                        {
                                                            OfficeHelper.NAR(wordTables);
                                                            wordTables = null;
                                                        }

                                                        if (newTable != null)
                                                        {
                                                            OfficeHelper.NAR(newTable);
                                                            newTable = null;
                                                        }

                                                        if (wordCols != null)
                                                        {
                                                            OfficeHelper.NAR(wordCols);
                                                            wordCols = null;
                                                        }

                                                        newRange = docNew.Content;
                                                        wordTables = newRange.Tables;
                                                        newTable = wordTables[inTableIdx];
                                                        wordCols = newTable.Columns;

                                                        newTable.PreferredWidthType = Word.WdPreferredWidthType.wdPreferredWidthPoints;
                                                        newTable.PreferredWidth = (float)tmpWidth;

                                                        // Columns are set from last to first using
                                                        // CurrColWdTwips. A value of -1 means no width could
                                                        // be fitted and stops the loop. An exception on any
                                                        // column is logged and also stops the loop.
                                                        for (int i = wordCols.Count; i > 0; i--)
                                                        {
                                                            try
                                                            {
                                                                if (wordCol != null)
                                                                {
                                                                    OfficeHelper.NAR(wordCol);
                                                                    wordCol = null;
                                                                }

                                                                // check for end
                                                                if (drarovioGridStyle.CurrColWdTwips[i - 1] == -1)
                                                                {
                                                                    log.Warn("Paginating Component " + drarovioGridComp.Name + ". Gave up - no space to fit table");
                                                                    break;
                                                                }

                                                                wordCol = wordCols[i];
                                                                wordCol.PreferredWidthType = Word.WdPreferredWidthType.wdPreferredWidthPoints;
                                                                wordCol.PreferredWidth = (float)MeasureConverter.TwipsToPoints(drarovioGridStyle.CurrColWdTwips[i - 1]);
                                                            }
                                                            catch (Exception e)
                                                            {
                                                                log.WarnFormat("Cannot adjust column ({0}). [{1}]", i, e.Message);
                                                                break;
                                                            }
                                                        }

                                                        docNew.Repaginate();
                                                    }
                                                }

                                                // The footnote lookups below filter this list for
                                                // entries of the form "@Footnote(n)".
                                                List<string> varHTxpns = new List<string>();

                                                // add headings
                                                if (isHeadersToRepeat)
                                                {
                                                    // The entry starts with "H", and each copied header
                                                    // WordML row appends "|mlRow". For example, header
                                                    // rows 1 and 2 give "H|1|2".
                                                    locationHistoryStr = new StringBuilder("H");

                                                    XDocument outXDoc = OpenXMLHelper.WrapWordMLRowsForInsert(xMainDoc, nsW);

                                                    XElement outXTbl = outXDoc.Element(nsW.WordML).Element(nsW.tbl);
                                                    bool headerJustAdded = false;
                                                    List<DRAROVIOFootnote> headerFootnotes = new List<DRAROVIOFootnote>();

                                                    for (int hdrIdx = 0; hdrIdx < drarovioGridStyle.RealHeadersIdx.Count; hdrIdx++)
                                                    {
                                                        DRAROVIOGridRow headerLine = drarovioGridStyle.RealRows[drarovioGridStyle.RealHeadersIdx[hdrIdx]];

                                                        foreach (DRAROVIOGridRowStyle currHS in headerLine.StyleRows)
                                                        {
                                                            // A header style row is copied unless it is
                                                            // HideIfNotGridPt1, or it is HideIfPgTop and the
                                                            // next space is at the page top, or it is
                                                            // HideIfNotPgTop and the next space is not. For
                                                            // example, with IsAtPageTop true and HideIfPgTop
                                                            // true, the row is skipped.
                                                            bool drarovioTestPageCondition = !currHS.HideIfNotGridPt1 && ((!((ReportSpace)compActualSpaceList[nextSpcIdx]).IsAtPageTop) ||
                                                                  !currHS.HideIfPgTop) && ((((ReportSpace)compActualSpaceList[nextSpcIdx]).IsAtPageTop) ||
                                                                  !currHS.HideIfNotPgTop);
                                                            if (drarovioTestPageCondition)
                                                            {
                                                                gHeaderLocationHistory = 1;

                                                                headerJustAdded = true;

                                                                foreach (DRAROVIOGridRowML headerMLRow in headerLine.MLRows)
                                                                {
                                                                    if (headerMLRow.drarovioRow == currHS.rowNo)
                                                                    {
                                                                        // The XElement copy constructor makes a deep copy,
                                                                        // so the source row in the grid style is left
                                                                        // unchanged.
                                                                        XElement newElement = new XElement(headerMLRow.eleTableRow);  // New one
                                                                        outXTbl.Add(newElement);
                                                                        locationHistoryStr.Append("|" + headerMLRow.mlRow);
                                                                        if (isFootnote)
                                                                        {
                                                                            List<string> footnoteXptns = varHTxpns.Where(exp => exp.StartsWith("@Footnote(")).ToList();
                                                                            if (footnoteXptns.Count > 0)
                                                                            {
                                                                                // The regex keeps n from "@Footnote(n)", where n has
                                                                                // no leading zero. For example, "@Footnote(12)"
                                                                                // gives 12, and the footnotes with Index 12 are
                                                                                // attached after insertion.
                                                                                string regexPattern = @"^@(Footnote)\(([1-9]{1}\d*)\)$";
                                                                                int idxFn = Convert.ToInt32(new Regex(regexPattern).Replace(footnoteXptns[0], "$2"));
                                                                                headerFootnotes = drarovioGridStyle.Footnotes.Where(fnt => fnt.Index == idxFn).ToList();
                                                                            }
                                                                        }
                                                                    }
                                                                }
                                                            }
                                                        }
                                                    }

                                                    if (headerJustAdded)
                                                    {
                                                        Table tbl = outXDoc.ConvertWordMLToTable(nsW);
                                                        TableProperties tblProperties = tbl.GetFirstChild<TableProperties>();
                                                        if (tblProperties == null)
                                                        {
                                                            // In WordprocessingML, tblPr must be the first child
                                                            // of tbl, so a missing one is inserted before the
                                                            // current first child.
                                                            tblProperties = tbl.FirstChild.InsertBeforeSelf(new TableProperties());
                                                        }

                                                        TableWidth tableWidth = tblProperties.TableWidth;

                                                        if (tableWidth == null)
                                                        {
                                                            tblProperties.TableWidth = tableWidth = new TableWidth();
                                                        }
                                                        // The inserted table's width is the next space's
                                                        // width in twips, so the headings match the space
                                                        // the part lands in.
                                                        tableWidth.Width = ((uint)compActualSpaceList[nextSpcIdx].WidthTwips).ToString();

                                                        // The temporary "<Id>_H.docx" path is used only to
                                                        // build the insert XML and is deleted right after.
                                                        string tempWordML = IOHelper.PathCombine(tempFolder, drarovioGridComp.Id + "_H.docx");
                                                        string headingsXml = OpenXMLHelper.WrapWordMLForInsert(tempWordML, tbl, xStyleDoc, nsW).ToString();
                                                        UtilityHelper.DeleteFile(tempWordML);

                                                        // InsertRepeatingHeadings takes docNew, rng,
                                                        // wordTables, currTable and vParagraph by ref and
                                                        // may replace them. The new table lands in front of
                                                        // the data table, so inTableIdx is incremented, and
                                                        // emptyPartRemove makes the next break delete it.
                                                        OfficeHelper.InsertRepeatingHeadings(msApps, headingsXml, ref docNew, ref rng, ref wordTables, ref currTable, ref vParagraph, inTableIdx, isHeadersToRepeat, isAreaRptTblHeading);

                                                        if (headerFootnotes != null && headerFootnotes.Count() > 0)
                                                        {
                                                            InsertFootnotesInGrid(headerFootnotes, docNew.Content.Footnotes, docNew.Tables[inTableIdx], msApps);
                                                            headerFootnotes = null;
                                                        }

                                                        inTableIdx++;
                                                        addHistoryLog = false;
                                                        emptyPartRemove = true;
                                                        docNew.Repaginate();
                                                    }
                                                    else
                                                    {
                                                        locationHistoryStr = null;
                                                    }

                                                    // The entry is recorded only when at least one
                                                    // header row was added. rptPgDiv then grows by one,
                                                    // so the next cap leaves room for the repeated
                                                    // headers.
                                                    if (locationHistoryStr != null && locationHistoryStr.Length > 0)
                                                    {
                                                        rptPgDiv += gHeaderLocationHistory;
                                                        paginationMapML.Add(locationHistoryStr.ToString());
                                                    }
                                                }

                                                // - now find any headers to insert
                                                locationHistoryStr = new StringBuilder();
                                                XDocument newGrpHdrDoc = null;
                                                XElement newTblGrpHdr = null;
                                                string varGHtxt = null;
                                                bool groupHeaderAdded = false;
                                                bool contLinkAdded = false;
                                                List<DRAROVIOFootnote> lstFnt = new List<DRAROVIOFootnote>();

                                                // g is the 0-based group level, so g+1 is the level
                                                // number used in the style dictionaries.
                                                // realGroupHeadersIdx[g] is the real row index of
                                                // the enclosing group header at that level, or -1
                                                // when there is none.
                                                for (int g = 0; g < currRealRow.realGroupHeadersIdx.Length; g++)
                                                {
                                                    // When the new part itself starts with a group
                                                    // header at this level, that row and each
                                                    // GroupHeader row directly after it are shown or
                                                    // hidden row by row according to the current space's
                                                    // IsAtPageTop and the row's HideIfPgTop and
                                                    // HideIfNotPgTop flags.
                                                    if (currRealRow.assumedRowType == "GroupHeader" && (g + 1) == int.Parse(currRealRow.grpHTLvl))
                                                    {
                                                        if (insertRange != null)
                                                        {
                                                            OfficeHelper.NAR(insertRange);
                                                            insertRange = null;
                                                        }

                                                        if (wordTables != null)
                                                        {
                                                            OfficeHelper.NAR(wordTables);
                                                            wordTables = null;
                                                        }

                                                        if (currTable != null)
                                                        {
                                                            OfficeHelper.NAR(currTable);
                                                            currTable = null;
                                                        }

                                                        insertRange = docNew.Content;
                                                        wordTables = insertRange.Tables;
                                                        currTable = wordTables[inTableIdx];

                                                        int nextG = currentRealRowIdx;
                                                        int nextRow = 1;

                                                        while (nextG < drarovioGridStyle.RealRows.Count && drarovioGridStyle.RealRows[nextG].assumedRowType == "GroupHeader")
                                                        {
                                                            foreach (DRAROVIOGridRowML tmpMLRow in drarovioGridStyle.RealRows[nextG].MLRows)
                                                            {
                                                                if (wordCell != null)
                                                                {
                                                                    OfficeHelper.NAR(wordCell);
                                                                    wordCell = null;
                                                                }

                                                                if (newRange != null)
                                                                {
                                                                    OfficeHelper.NAR(newRange);
                                                                    newRange = null;
                                                                }

                                                                // The range from the start of row nextRow's first
                                                                // cell to the start of the next row's first cell
                                                                // covers exactly Word row nextRow.
                                                                wordCell = currTable.Cell(nextRow, 1);
                                                                newRange = wordCell.Range;
                                                                wordRngStart = newRange.Start;

                                                                if (wordCell != null)
                                                                {
                                                                    OfficeHelper.NAR(wordCell);
                                                                    wordCell = null;
                                                                }

                                                                if (newRange != null)
                                                                {
                                                                    OfficeHelper.NAR(newRange);
                                                                    newRange = null;
                                                                }

                                                                if (insertRange != null)
                                                                {
                                                                    OfficeHelper.NAR(insertRange);
                                                                    insertRange = null;
                                                                }

                                                                wordCell = currTable.Cell(nextRow + 1, 1);
                                                                newRange = wordCell.Range;
                                                                wordRngEnd = newRange.Start;

                                                                insertRange = docNew.Range(ref wordRngStart, ref wordRngEnd);
                                                                wordFont = insertRange.Font;

                                                                // First throws InvalidOperationException if no style
                                                                // row matches the WordML row's drarovioRow.
                                                                DRAROVIOGridRowStyle currHS = drarovioGridStyle.RealRows[nextG].StyleRows.Where(r => r.rowNo.Equals(int.Parse(tmpMLRow.drarovioRow.ToString()))).First();

                                                                if ((compActualSpaceList[currSpace].IsAtPageTop && currHS.HideIfPgTop)
                                                                    || (!compActualSpaceList[currSpace].IsAtPageTop && currHS.HideIfNotPgTop))
                                                                {
                                                                    wordFont.Hidden = -1;
                                                                    // The hidden WordML row number is the part's first
                                                                    // mlRow plus the row offset. For example, with mlRow
                                                                    // 61, Word row 1 maps to 61 and row 2 to 62. Shown
                                                                    // rows are removed from MLRowsToHide again.
                                                                    drarovioGridStyle.MLRowsToHide.Add((currRealRow.MLRows[0].mlRow) + nextRow - 1);
                                                                }
                                                                else
                                                                {
                                                                    wordFont.Hidden = 0;
                                                                    drarovioGridStyle.MLRowsToHide.Remove((currRealRow.MLRows[0].mlRow) + nextRow - 1);
                                                                }
                                                                nextRow++;
                                                            }
                                                            nextG++;
                                                        }
                                                    }

                                                    // The group header for this level is repeated at the
                                                    // break only when GrpRptHdrOnPBr is set for the
                                                    // level and the new first row actually has an
                                                    // enclosing header at it.
                                                    if (drarovioGridStyle.GrpRptHdrOnPBr[(g + 1).ToString()] && currRealRow.realGroupHeadersIdx[g] != -1)
                                                    {
                                                        if (!groupHeaderAdded)
                                                        {
                                                            newGrpHdrDoc = OpenXMLHelper.WrapWordMLRowsForInsert(xMainDoc, nsW);
                                                            newTblGrpHdr = newGrpHdrDoc.Element(nsW.WordML).Element(nsW.tbl);
                                                            groupHeaderAdded = true;
                                                            locationHistoryStr.Append("G");
                                                        }

                                                        // Each repeated level counts as one heading block
                                                        // against the next part's row cap.
                                                        rptPgDiv++;

                                                        DRAROVIOGridRow currGHLine = drarovioGridStyle.RealRows[currRealRow.realGroupHeadersIdx[g]];

                                                        // varGHtxt keeps the continuation text of the last
                                                        // level that defines one. That text is appended to
                                                        // the inserted group header table later.
                                                        if (drarovioGridStyle.GrpHdrCntTxt.ContainsKey((g + 1).ToString()))
                                                        {
                                                            varGHtxt = drarovioGridStyle.GrpHdrCntTxt[(g + 1).ToString()];
                                                        }

                                                        bool contLinkInc = false;

                                                        foreach (DRAROVIOGridRowML headerMLRow in currGHLine.MLRows)
                                                        {
                                                            DRAROVIOGridRowStyle currHS = currGHLine.StyleRows.Where(r=> r.rowNo.Equals(int.Parse(headerMLRow.drarovioRow.ToString()))).First();

                                                            // Rows marked HideIfPgTop are left out, because the
                                                            // copy will sit at the top of the part.
                                                            if (!currHS.HideIfPgTop)
                                                            {
                                                                contLinkAdded = true;
                                                                XElement newElement = new XElement(headerMLRow.eleTableRow);
                                                                // Hidden row markers and vanish run properties are
                                                                // removed from the copy, so a group header that is
                                                                // hidden in its original place still shows when
                                                                // repeated.
                                                                newElement.Elements(nsW.trPr).Elements(nsW.hidden).Remove();
                                                                newElement.Elements(nsW.tc).Elements(nsW.p).Elements(nsW.pPr).Elements(nsW.rPr).Elements(nsW.vanish).Remove();
                                                                newElement.Elements(nsW.tc).Elements(nsW.p).Elements(nsW.r).Elements(nsW.rPr).Elements(nsW.vanish).Remove();
                                                                if (isFootnote)
                                                                {
                                                                    List<string> footnoteXptns = varHTxpns.Where(exp => exp.StartsWith("@Footnote(")).ToList();
                                                                    if (footnoteXptns.Count > 0)
                                                                    {
                                                                        string regexPattern = @"^@(Footnote)\(([1-9]{1}\d*)\)$";
                                                                        int idxFn = Convert.ToInt32(new Regex(regexPattern).Replace(footnoteXptns[0], "$2"));
                                                                        lstFnt = drarovioGridStyle.Footnotes.Where(fnt => fnt.Index == idxFn).ToList();
                                                                    }
                                                                }
                                                                newTblGrpHdr.Add(newElement);
                                                                locationHistoryStr.Append("|" + headerMLRow.mlRow);

                                                                // After the first data-bearing WordML row of a level
                                                                // with continuation text, "~level" is appended once.
                                                                // For example, level 1 row 12 with text and level 2
                                                                // row 30 give "G|12~1|30".
                                                                if (!contLinkInc && varGHtxt != null && !varGHtxt.Equals("") && headerMLRow.drarovioData)
                                                                {
                                                                    locationHistoryStr.Append("~");
                                                                    locationHistoryStr.Append((g + 1));
                                                                    contLinkInc = true;
                                                                }
                                                            }
                                                        }
                                                    }
                                                }

                                                // When neither the preceding heading nor the column
                                                // headers repeat, nothing has split the table yet.
                                                // The same blank-row split and hidden-paragraph step
                                                // is done here, and rng steps back one character
                                                // when the data table is table 1.
                                                if (groupHeaderAdded && !isAreaRptTblHeading && !isHeadersToRepeat)
                                                {
                                                    if (wordRows != null)
                                                    {
                                                        OfficeHelper.NAR(wordRows);
                                                        wordRows = null;
                                                    }

                                                    if (wordRngStart != null)
                                                    {
                                                        OfficeHelper.NAR(wordRngStart);
                                                        wordRngStart = null;
                                                    }

                                                    wordRows = currTable.Rows;
                                                    wordRngStart = wordRows[1];
                                                    wordRows.Add(ref wordRngStart);
                                                    currTable.Split(ref wordRngStart);

                                                    // Now delete the split blank row
                                                    if (rng != null)
                                                    {
                                                        OfficeHelper.NAR(rng);
                                                        rng = null;
                                                    }

                                                    if (wordTables != null)
                                                    {
                                                        OfficeHelper.NAR(wordTables);
                                                        wordTables = null;
                                                    }

                                                    if (newTable != null)
                                                    {
                                                        OfficeHelper.NAR(newTable);
                                                        newTable = null;
                                                    }

                                                    if (wordPara != null)
                                                    {
                                                        OfficeHelper.NAR(wordPara);
                                                        wordPara = null;
                                                    }

                                                    if (vParagraph != null)
                                                    {
                                                        OfficeHelper.NAR(vParagraph);
                                                        vParagraph = null;
                                                    }

                                                    if (wordFont != null)
                                                    {
                                                        OfficeHelper.NAR(wordFont);
                                                        wordFont = null;
                                                    }

                                                    rng = docNew.Content;
                                                    wordTables = rng.Tables;
                                                    newTable = wordTables[1];
                                                    newTable.Delete();
                                                    // workaround for insetting wrong text when splitting table
                                                    wordPara = rng.Paragraphs;
                                                    vParagraph = wordPara[1];
                                                    if (rng != null)
                                                    {
                                                        OfficeHelper.NAR(rng);
                                                        rng = null;
                                                    }
                                                    rng = vParagraph.Range;
                                                    wordFont = rng.Font;
                                                    wordFont.Size = 1;
                                                    wordFont.Hidden = -1;
                                                    rng.Collapse(ref msApps._collapseStart);
                                                    addHistoryLog = true;
                                                    docNew.Repaginate();

                                                    if (inTableIdx == 1)
                                                    {
                                                        rng.Start -= 1;
                                                        rng.End -= 1;
                                                    }
                                                }

                                                // The group header table is inserted only when at
                                                // least one row was copied into it. Otherwise the
                                                // "G" entry is not added to the map.
                                                if (groupHeaderAdded)
                                                {
                                                    if (contLinkAdded)
                                                    {
                                                        Table tbl = newGrpHdrDoc.ConvertWordMLToTable(nsW);
                                                        TableProperties tblProperties = tbl.GetFirstChild<TableProperties>();
                                                        if (tblProperties == null)
                                                        {
                                                            tblProperties = tbl.FirstChild.InsertBeforeSelf(new TableProperties());
                                                        }

                                                        TableWidth tableWidth = tblProperties.TableWidth;

                                                        if (tableWidth == null)
                                                        {
                                                            tblProperties.TableWidth = tableWidth = new TableWidth();
                                                        }
                                                        tableWidth.Width = ((uint)compActualSpaceList[nextSpcIdx].WidthTwips).ToString();

                                                        // The continuation text is appended to the first
                                                        // non-empty text run. For example, "Region North"
                                                        // becomes "Region North (continued)". A run that is
                                                        // only whitespace gets no separating space.
                                                        Text textElement = tbl.Descendants<Text>().Where(t => t != null && t.Text != null && !string.IsNullOrEmpty(t.Text)).FirstOrNull();
                                                       
                                                        if (textElement != null)
                                                        {
                                                            textElement.Text += (textElement.Text.Trim().Length > 0 ? " " : "") + varGHtxt;
                                                        }

                                                        string tempWordML = IOHelper.PathCombine(tempFolder, drarovioGridComp.Id + "_GH.docx");
                                                        string doc = OpenXMLHelper.WrapWordMLForInsert(tempWordML, tbl, xStyleDoc, nsW).ToString();
                                                        UtilityHelper.DeleteFile(tempWordML);

                                                        // insertRange is still null when the part did not
                                                        // start with a group header. The data table's range
                                                        // is then used as the insertion point.
                                                        if (insertRange == null)
                                                        {
                                                            if (wordTables != null)
                                                            {
                                                                OfficeHelper.NAR(wordTables);
                                                                wordTables = null;
                                                            }

                                                            if (currTable != null)
                                                            {
                                                                OfficeHelper.NAR(currTable);
                                                                currTable = null;
                                                            }

                                                            insertRange = docNew.Content;
                                                            wordTables = insertRange.Tables;
                                                            currTable = wordTables[inTableIdx];
                                                            if (insertRange != null)
                                                            {
                                                                OfficeHelper.NAR(insertRange);
                                                                insertRange = null;
                                                            }

                                                            insertRange = currTable.Range;
                                                        }

                                                        // The inserted table precedes the data table, hence
                                                        // the index increment. addedHeading makes the next
                                                        // break delete it.
                                                        OfficeHelper.InsertRepeatingHeadings(msApps, doc, ref docNew, ref insertRange, ref wordTables, ref currTable, ref vParagraph, inTableIdx, isHeadersToRepeat, isAreaRptTblHeading);

                                                        paginationMapML.Add(locationHistoryStr.ToString());
                                                        varGHtxt = null;
                                                        if (lstFnt != null && lstFnt.Count() > 0)
                                                        {
                                                            InsertFootnotesInGrid(lstFnt, docNew.Content.Footnotes, docNew.Tables[inTableIdx], msApps);
                                                            lstFnt = null;
                                                        }

                                                        inTableIdx++;
                                                        addHistoryLog = false;
                                                        addedHeading = true;
                                                        docNew.Repaginate();
                                                    }
                                                }
                                                currSpace = nextSpcIdx;  // this needs to go here as need to add headers first for intersect spaces
                                            }
                                        }
                                        else
                                        {
                                            // No progress while the page starts at Word row 1
                                            // after at least one break means the whole remaining
                                            // table moved to the next page. The component is
                                            // treated as fully paginated.
                                            if (currRw == 1 && pageDivNo > 0)
                                            {
                                                // Component completely rendered, don't need any more space, use the next space when repaginating the next component
                                                firstPass = false;
                                                success = true;
                                            }
                                            else
                                            {
                                                // Any other lack of progress means not even the next
                                                // row fits, so the map is discarded.
                                                log.Warn("Paginating Component " + drarovioGridComp.Name + ". Gave up - no space to fit table");
                                                paginationMapML = null;
                                                firstPass = false;
                                                success = false;
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Unlike the other give-up paths, this one keeps the map
                                        // and ends it with "B", while success stays false.
                                        paginationMapML.Add("B");
                                        firstPass = false;
                                        success = false;
                                    }
                                }
                                else
                                {
                                    // A Word row with no entry in MLRowsMap cannot be tied to a
                                    // real row, so the map is discarded.
                                    log4net.ILog logIfc = log;
                                    logIfc.Error(
                                                "Paginating Component " + drarovioGridComp.Name + ".Error finding WordML row ("
                                                + currMLRw + ")");
                                    paginationMapML = null;
                                    firstPass = false;
                                    success = false;
                                }
                            }
                            else
                            {
                                log.Warn("Paginating Component " + drarovioGridComp.Name + ". Gave up as found a table with no rows");
                                paginationMapML = null;
                                firstPass = false;
                                success = false;
                            }
                        }
                        else
                        {
                            log.Info("Paginating Component " + drarovioGridComp.Name
                                        + ". Table finished exactly at bottom of page");
                            success = true;
                            firstPass = false;
                        }
                    }
                    else
                    {
                        log.Error("Paginating Component " + drarovioGridComp.Name + ". Gave up as hit a non-table");
                        paginationMapML = null;
                        firstPass = false;
                        success = false;
                    }
                }//while

                // The widths are recalculated for the final currSpace, so the stored WordML widths
                // match the space the last part lands in.
                if (doResize)
                {
                    //Need to do so that the column widths are correct
                    CalculateJustifiedColumnWidths(compActualSpaceList[currSpace].WidthTwips, drarovioGridStyle);
                    ModifyWordMLColumnWidths(xMainDoc, xStyleDoc, drarovioGridStyle, nsW);
                }
            }
            finally
            {
                // Each Word object still assigned is passed to OfficeHelper.NAR. The temporary
                // document is closed with msApps._false as the save-changes argument before being
                // passed as well.
                if (wordRngStart != null)
                {
                    OfficeHelper.NAR(wordRngStart);
                    wordRngStart = null;
                }
                if (wordRngEnd != null)
                {
                    OfficeHelper.NAR(wordRngEnd);
                    wordRngEnd = null;
                }
                if (wordFont != null)
                {
                    OfficeHelper.NAR(wordFont);
                    wordFont = null;
                }
                if (wordPgSetup != null)
                {
                    OfficeHelper.NAR(wordPgSetup);
                    wordPgSetup = null;
                }
                if (wordPara != null)
                {
                    OfficeHelper.NAR(wordPara);
                    wordPara = null;
                }
                if (vParagraph != null)
                {
                    OfficeHelper.NAR(vParagraph);
                    vParagraph = null;
                }
                if (wordCell != null)
                {
                    OfficeHelper.NAR(wordCell);
                    wordCell = null;
                }
                if (wordCells != null)
                {
                    OfficeHelper.NAR(wordCells);
                    wordCells = null;
                }
                if (wordCol != null)
                {
                    OfficeHelper.NAR(wordCol);
                    wordCol = null;
                }
                if (wordCols != null)
                {
                    OfficeHelper.NAR(wordCols);
                    wordCols = null;
                }
                if (wordRows != null)
                {
                    OfficeHelper.NAR(wordRows);
                    wordRows = null;
                }
                if (newTable != null)
                {
                    OfficeHelper.NAR(newTable);
                    newTable = null;
                }
                if (currTable != null)
                {
                    OfficeHelper.NAR(currTable);
                    currTable = null;
                }
                if (wordTables != null)
                {
                    OfficeHelper.NAR(wordTables);
                    wordTables = null;
                }
                if (selection != null)
                {
                    OfficeHelper.NAR(selection);
                    selection = null;
                }
                if (newRange != null)
                {
                    OfficeHelper.NAR(newRange);
                    newRange = null;
                }
                if (insertRange != null)
                {
                    OfficeHelper.NAR(insertRange);
                    insertRange = null;
                }
                if (rng != null)
                {
                    OfficeHelper.NAR(rng);
                    rng = null;
                }
                if (docNew != null)
                {
                    docNew.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                    OfficeHelper.NAR(docNew);
                    docNew = null;
                }
            }
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }

            // The list is null after an error or give-up path, but it is also returned with a "B"
            // entry when success is false, so callers need both the list and success.
            return paginationMapML;
        }
        #endregion
    }
}
