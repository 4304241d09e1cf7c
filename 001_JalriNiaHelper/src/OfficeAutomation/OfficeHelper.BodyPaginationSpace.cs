/*
 * Measures how much body-text height is free in each column of a report layout by driving Word
 * through COM on a shadow copy of the document. For each page order it jumps to the last page and
 * appends a tiny marker paragraph at the end of the content. It reads the marker's page position
 * and the top of the footnote area, and turns them into a background space and a component space
 * per column. Column breaks and page breaks are then written into the shadow document so the next
 * measurement lands in the next column or on a new page. COM wrappers are handed to NAR before
 * reuse and again in the finally block, where the shadow document is also closed.
 */
using System.Web;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using System.Xml.XPath;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using A14 = DocumentFormat.OpenXml.Office2010.Drawing;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        #region Word Pagination Methods
        /// <summary>
        /// Returns two maps, Background and Component, each keyed by page order and then by column
        /// index. They are filled only through addBackgroundSpace and addComponentSpace, which
        /// receive backgroundSpace and componentSpace directly. Only the first entry of
        /// compActualSpaceList is read, so an empty list makes that indexer throw.
        /// </summary>
        private static Dictionary<CommonConstants.ReportSpaceType, Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>> getBodyPaginationSpace(OfficeApps msApps, WordprocessingHelper.DocumentHolder docHolderShadow, DRAROVIOArea drarovioArea, DRAROVIOComponentStyle drarovioCompStyle, List<ReportSpace> compActualSpaceList, List<ReportSpace> bgSpaceList, bool zoomDoc)
        {
            // The COM objects are declared outside the try so the finally block can release
            // whichever of them were acquired before an exception.
            Microsoft.Office.Interop.Word.Window wDocWin = null;
            Microsoft.Office.Interop.Word.Document wDoc = null;
            Microsoft.Office.Interop.Word.Range wRan = null;
            Microsoft.Office.Interop.Word.Font currFont = null;
            Microsoft.Office.Interop.Word.Footnotes wFootnotes = null;
            Microsoft.Office.Interop.Word.Range auxRange = null;
            Microsoft.Office.Interop.Word.ParagraphFormat currParagraphFormat = null;
            // finished ends the outer do-while; it is set only in the page-order switch, once a
            // Strange pass and a Ceiling pass have followed each other.
            var finished = false;
            float topMostFootNotePosTwips = 0;
            bool moreColumnsInCurrPage = false;
            Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> backgroundSpace = new Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>();
            Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> componentSpace = new Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>();
            // spaces wraps the two inner dictionaries up front, so entries added later through
            // backgroundSpace and componentSpace appear in the returned value.
            var spaces = new Dictionary<CommonConstants.ReportSpaceType, Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>>() { { CommonConstants.ReportSpaceType.Background, backgroundSpace }, { CommonConstants.ReportSpaceType.Component, componentSpace } };

            try
            {
                // The shadow file is opened through PrepareWordDoc, and all markers, footnotes and
                // breaks below are written into this document.
                wDoc = PrepareWordDoc(msApps, docHolderShadow.FileName, zoomDoc, true);
                wDocWin = ((_Document)wDoc).ActiveWindow;
                var currPageOrder = CommonConstants.PageOrderType.Typical;
                var lastPageOrder = currPageOrder;

                int nPag;
                wRan = ((_Document)wDoc).Content;
                // The end page of the whole content gives the page count of the shadow document.
                nPag = (int)wRan.get_Information(WdInformation.wdActiveEndPageNumber);

                // A single page keeps Typical; otherwise the parity of the last page picks the
                // order, e.g. 3 pages give Strange and 4 give Ceiling.
                if (nPag > 1)
                {
                    //multipage
                    currPageOrder = nPag.IsOdd() ? CommonConstants.PageOrderType.Strange : CommonConstants.PageOrderType.Ceiling;
                }

                // Column rectangles are keyed by column index; the marker's X position is later
                // matched against them to find the column in which the content ends.
                var columnsIndex = getColumnsRectF(msApps, CommonConstants.RegionType.Body, drarovioCompStyle, wDoc, out topMostFootNotePosTwips, out moreColumnsInCurrPage);
                // Shape rectangles per page order and column are gathered once, from the initial
                // page order, and passed to every addComponentSpace call.
                Dictionary<CommonConstants.PageOrderType, List<KeyValuePair<int, RectangleF>>> shapesPageColumnRange = getPagesColumnsShapesRectF(wDoc,drarovioArea,columnsIndex , currPageOrder);
                // multiPage is fixed from the initial page count and does not change when
                // currPageOrder is switched later.
                var multiPage = currPageOrder != CommonConstants.PageOrderType.Typical;

                // Each pass measures one page order; the page break written at its end pushes the
                // next pass onto a fresh page.
                do
                {
                    #region Per Page
                    PointF topPointFTwips = new PointF(0, 0);
                    PointF currPointFTwips = new PointF(0, 0);
                    float currFootNotePosTwips = 0;
                    float currFootNotePosTwips2 = 0;
                    bool emptyFootnote = true;
                    List<Int32> colsInNow = null;

                    // Columns that already have a background space for this page order are
                    // skipped, so a repeated page order only measures the columns still missing.
                    if (backgroundSpace.Keys.Contains(currPageOrder))
                    {
                        colsInNow = columnsIndex.Keys.Except(backgroundSpace[currPageOrder].Keys).OrderBy(f => f).ToList();
                    }
                    else
                    {
                        colsInNow = columnsIndex.Keys.OrderBy(f => f).ToList();
                    }

                    // In a multi-page document whose background already covers every column of
                    // this page order, the pending columns are taken instead from those without a
                    // component space for it.
                    if(multiPage && colsInNow.Count == 0)
                    {
                        var usedCols = (from p in componentSpace
                                        let pageSpaces = p.Value
                                        from c in pageSpaces
                                        where p.Key == currPageOrder
                                        select c.Key).ToList();
                        colsInNow = columnsIndex.Keys.Except(usedCols).OrderBy(f => f).ToList();
                    }

                    // Both counters restart for each page order; lastCurrColOfCurrPage goes up
                    // once per column pass and is compared with the column the marker actually
                    // lands in.
                    var firstCurrColOfCurrPage = 0;
                    var lastCurrColOfCurrPage = 0;
                    // The loop runs while colsInNow holds columns; each pass removes the columns
                    // it has just measured.
                    while (colsInNow != null && colsInNow.Count > 0)
                    {
                        // pageNum is an object because GoTo takes it by ref; it holds the page on
                        // which the content currently ends.
                        object pageNum = -1;
                        if (wRan != null)
                        {
                            // Each Content range is handed to NAR and nulled before the variable
                            // is reused.
                            NAR(wRan);
                            wRan = null;
                        }
                        wRan = ((_Document)wDoc).Content;
                        pageNum = wRan.get_Information(WdInformation.wdActiveEndPageNumber);
                        if (wRan != null)
                        {
                            NAR(wRan);
                            wRan = null;
                        }
                        // The selection moves to the start of that page, so its position,
                        // converted to twips like every coordinate here, becomes the page top for
                        // this pass.
                        wRan = ((_Document)wDoc).ActiveWindow.Selection.GoTo(ref msApps._gotoPage, ref msApps._gotoAbsolute, ref pageNum, ref msApps._missing);
                        topPointFTwips = new PointF((float)MeasureConverter.PointsToTwips((float)wRan.get_Information(WdInformation.wdHorizontalPositionRelativeToPage)), (float)MeasureConverter.PointsToTwips((float)wRan.get_Information(WdInformation.wdVerticalPositionRelativeToPage)));

                        if (wRan != null)
                        {
                            NAR(wRan);
                            wRan = null;
                        }
                        // A fresh Content range collapsed to its end is where the marker paragraph
                        // goes.
                        wRan = ((_Document)wDoc).Content;
                        wRan.Collapse(ref msApps._collapseEnd);

                        // The marker is a visible one-point "." paragraph, small enough to barely
                        // change the layout yet still with a position Word can report.
                        wRan.InsertParagraphAfter();
                        wRan.Text = ".";
                        if (currFont != null)
                        {
                            NAR(currFont);
                            currFont = null;
                        }
                        currFont = wRan.Font;
                        currFont.Hidden = Convert.ToInt32(false);
                        currFont.Size = 1;

                        // The marker sits where the next body content would start: its Y gives the
                        // height already used on this page, and its X identifies the column.
                        currPointFTwips = new PointF((float)MeasureConverter.PointsToTwips((float)wRan.get_Information(WdInformation.wdHorizontalPositionRelativeToPage)), (float)MeasureConverter.PointsToTwips((float)wRan.get_Information(WdInformation.wdVerticalPositionRelativeToPage)));
                        wRan.Collapse(ref msApps._collapseEnd);
                        pageNum = (int)wRan.get_Information(WdInformation.wdActiveEndPageNumber);
                        // After the page breaks from earlier passes, the marker's page parity
                        // re-derives the page order, so a multi-page run follows the real odd or
                        // even page.
                        if (currPageOrder != CommonConstants.PageOrderType.Typical && (int)pageNum > 1)
                        {
                            currPageOrder = ((int)pageNum).IsOdd() ? CommonConstants.PageOrderType.Strange : CommonConstants.PageOrderType.Ceiling;
                        }
                        // The column is chosen by exact X equality, with the narrowest winning
                        // when several start at that X; First throws InvalidOperationException if
                        // none does.
                        firstCurrColOfCurrPage = columnsIndex.Where(f => f.Value.X == currPointFTwips.X).OrderBy(f => f.Value.Width).Select(f => f.Key).First();
                        // Example: on the first pass of a page order this becomes 1; if the marker
                        // sits in column 3, the block below fills columns 1 and 2 before column 3
                        // is measured.
                        lastCurrColOfCurrPage++;
                        //search for footnote's separator start and end position in order to calculate the used-available-size separately
                        if (auxRange != null)
                        {
                            NAR(auxRange);
                            auxRange = null;
                        }
                        // Footnotes are read from the whole content; the top of the footnote text
                        // area bounds the usable height from below.
                        auxRange = ((_Document)wDoc).Content;
                        if (wFootnotes != null)
                        {
                            NAR(wFootnotes);
                            wFootnotes = null;
                        }
                        wFootnotes = auxRange.Footnotes;

                        // With no footnotes, a temporary footnote holding "." is added at the
                        // marker so there is a footnote area to measure.
                        if (emptyFootnote = wFootnotes.Count <= 0)
                        {
                            object str = ".";
                            //* This line it should not be reached unless for some reason the last page doesn't have any element in the last column, in that case, it is just prevents and Marshal exception because of an empty collection
                            wFootnotes.Add(wRan, ref msApps._missing, ref str);
                            if (auxRange != null)
                            {
                                NAR(auxRange);
                                auxRange = null;
                            }
                            if (currParagraphFormat != null)
                            {
                                NAR(currParagraphFormat);
                                currParagraphFormat = null;
                            }
                            auxRange = wFootnotes[1].Range;
                            currParagraphFormat = auxRange.ParagraphFormat;
                            // The temporary footnote gets an exact two-point line spacing to keep
                            // its own area small.
                            currParagraphFormat.LineSpacingRule = WdLineSpacing.wdLineSpecificLineSpacing;
                            currParagraphFormat.LineSpacing = 2;
                        }

                        if (auxRange != null)
                        {
                            NAR(auxRange);
                            auxRange = null;
                        }
                        // The starts of the first and the last footnote are both measured, and the
                        // smaller of the two Y values is used below.
                        auxRange = wFootnotes[1].Range;
                        auxRange.Collapse(ref msApps._collapseStart);
                        currFootNotePosTwips = (float)MeasureConverter.PointsToTwips((float)auxRange.get_Information(WdInformation.wdVerticalPositionRelativeToPage));
                        if (auxRange != null)
                        {
                            NAR(auxRange);
                            auxRange = null;
                        }
                        auxRange = wFootnotes[wFootnotes.Count].Range;
                        auxRange.Collapse(ref msApps._collapseStart);
                        currFootNotePosTwips2 = (float)MeasureConverter.PointsToTwips((float)auxRange.get_Information(WdInformation.wdVerticalPositionRelativeToPage));
                        // The temporary footnote is deleted again and both readings are made
                        // equal; emptyFootnote is passed on to addComponentSpace.
                        if (emptyFootnote)
                        {
                            wFootnotes[1].Delete();
                            currFootNotePosTwips2 = currFootNotePosTwips;
                        }

                        if (currParagraphFormat != null)
                        {
                            NAR(currParagraphFormat);
                            currParagraphFormat = null;
                        }
                        if (auxRange != null)
                        {
                            NAR(auxRange);
                            auxRange = null;
                        }
                        if (wFootnotes != null)
                        {
                            NAR(wFootnotes);
                            wFootnotes = null;
                        }
                        // Available height runs from the page top to the footnote area, e.g. a
                        // page top at 1440 and footnotes starting at 14400 give 12960 twips.
                        var currSpace = Math.Min(currFootNotePosTwips, currFootNotePosTwips2) - topPointFTwips.Y;
                        // A non-positive height is clamped to zero and logged at warn level; such
                        // a space leaves no room for components.
                        if (currSpace <= 0)
                        {
                            currSpace = 0;
                            if (log.IsWarnEnabled)
                            {
                                log.WarnFormat("Space calculation detecion a zero-height space which will prevent the component pagination (currFootNotePosTwips: {0}, currFootNotePosTwips2: {1}, topPointFTwips.X: {2}, topPointFTwips.Y: {3}, currPointFTwips.X: {4}, currPointFTwips.Y: {5}, currPage: {6}, currSpace: {7}, espectedCurrSpace: {8}, emptyFootnote: {9}", currFootNotePosTwips, currFootNotePosTwips2, topPointFTwips.X, topPointFTwips.Y, currPointFTwips.X, currPointFTwips.Y,pageNum,firstCurrColOfCurrPage,lastCurrColOfCurrPage,emptyFootnote);
                            }
                        }

                        #region  Create the space for backgrounds
                        // Columns before the one holding the marker were skipped by the content,
                        // so each gets spaces whose fixed used height equals their remaining
                        // height, leaving no free room, and is dropped from colsInNow.
                        if (lastCurrColOfCurrPage < firstCurrColOfCurrPage)
                        {
                            while (lastCurrColOfCurrPage < firstCurrColOfCurrPage)
                            {
                                var fillSpace1 = addBackgroundSpace(columnsIndex[lastCurrColOfCurrPage], backgroundSpace, currPageOrder, lastCurrColOfCurrPage, (double)currSpace, currPointFTwips.X, currPointFTwips.Y);
                                fillSpace1.FixedUsedHeightTwips = fillSpace1.RemainingHeightTwips;

                                var fillSpcAct = addComponentSpace(fillSpace1, compActualSpaceList[0], drarovioCompStyle, columnsIndex, componentSpace, shapesPageColumnRange, currPageOrder, lastCurrColOfCurrPage, topPointFTwips.X, topPointFTwips.Y, currPointFTwips.X, currPointFTwips.Y, (int)pageNum, emptyFootnote);
                                fillSpcAct.FixedUsedHeightTwips = fillSpcAct.RemainingHeightTwips;

                                if (colsInNow != null && colsInNow.Count > 0) { colsInNow.Remove(lastCurrColOfCurrPage); }
                                lastCurrColOfCurrPage++;
                            }
                        }
                        else if (lastCurrColOfCurrPage != firstCurrColOfCurrPage)
                        {
                            // If the counter has run past the matched column, the counter's value
                            // becomes the column measured below.
                            if (lastCurrColOfCurrPage > firstCurrColOfCurrPage) { firstCurrColOfCurrPage = lastCurrColOfCurrPage; }
                        }

                        // The measured column's background space is built from currSpace and the
                        // marker position, and its fixed used height is the marker's distance from
                        // the page top, e.g. a marker at 5040 and a top at 1440 give 3600 twips
                        // already used.
                        ReportSpace currSpc = addBackgroundSpace(columnsIndex[firstCurrColOfCurrPage], backgroundSpace, currPageOrder, firstCurrColOfCurrPage, (double)currSpace, currPointFTwips.X, currPointFTwips.Y);
                        currSpc.FixedUsedHeightTwips = currPointFTwips.Y - topPointFTwips.Y;
                        // By this point lastCurrColOfCurrPage equals firstCurrColOfCurrPage in
                        // each branch above, so the component space is keyed to the same column as
                        // the background space.
                        var reportSpaceActual = addComponentSpace(currSpc, compActualSpaceList[0], drarovioCompStyle, columnsIndex, componentSpace, shapesPageColumnRange, currPageOrder, lastCurrColOfCurrPage, topPointFTwips.X, topPointFTwips.Y, currPointFTwips.X, currPointFTwips.Y, (int)pageNum, emptyFootnote);
                        reportSpaceActual.FixedUsedHeightTwips = currPointFTwips.Y - topPointFTwips.Y;

                        if (colsInNow != null && colsInNow.Count > 0) { colsInNow.Remove(firstCurrColOfCurrPage); }
                        #endregion

                        #region Column breaking
                        // While columns remain, a hidden paragraph plus a column break sends the
                        // next marker into the next column; after the last pending column no
                        // column break is written.
                        if (colsInNow != null && colsInNow.Count > 0)
                        {
                            //columns remains (output needs column-break)
                            //do the column break but not if it's the last column
                            wRan.Collapse(ref msApps._collapseEnd);
                            wRan.InsertParagraphAfter();
                            if (currFont != null)
                            {
                                NAR(currFont);
                                currFont = null;
                            }
                            currFont = wRan.Font;
                            currFont.Hidden = Convert.ToInt32(true);

                            wRan.Collapse(ref msApps._collapseStart);
                            wRan.InsertBreak(ref msApps._columnBreak);
                        }
                        #endregion
                    }
                    #endregion

                    #region End Page and switch page order
                    if (!finished)
                    {
                        // A hidden paragraph and a page break close the current page order, so the
                        // next pass measures on a new page.
                        wRan.Collapse(ref msApps._collapseEnd);
                        wRan.InsertParagraphAfter();
                        if (currFont != null)
                        {
                            NAR(currFont);
                            currFont = null;
                        }
                        currFont = wRan.Font;
                        currFont.Hidden = Convert.ToInt32(true);

                        wRan.Collapse(ref msApps._collapseEnd);
                        wRan.InsertBreak(ref msApps._pageBreak);
                    }
                    #endregion

                    #region Other Page
                    // Example for a one-page document: Typical becomes Ceiling; that Ceiling pass,
                    // following Typical, becomes Strange without finishing; the following Strange
                    // pass, coming after Ceiling, sets finished. A multi-page run starting on
                    // Strange can already finish on its Ceiling pass.
                    if (!finished)
                    {
                        //Odd define
                        switch (currPageOrder)
                        {
                            case CommonConstants.PageOrderType.Typical:
                                lastPageOrder = currPageOrder;
                                currPageOrder = CommonConstants.PageOrderType.Ceiling;
                                break;
                            case CommonConstants.PageOrderType.Strange:
                                finished = lastPageOrder == CommonConstants.PageOrderType.Ceiling && (colsInNow == null || colsInNow.Count == 0);
                                lastPageOrder = currPageOrder;
                                currPageOrder = CommonConstants.PageOrderType.Ceiling;
                                break;
                            case CommonConstants.PageOrderType.Ceiling:
                                finished = lastPageOrder == CommonConstants.PageOrderType.Strange && (colsInNow == null || colsInNow.Count == 0);
                                lastPageOrder = currPageOrder;
                                currPageOrder = CommonConstants.PageOrderType.Strange;
                                break;
                        }

                        // With no Typical entry, a finish is kept only when the first page order
                        // in componentSpace holds column spaces.
                        if(!componentSpace.Keys.Contains(CommonConstants.PageOrderType.Typical))
                        {
                            if (finished)
                            {
                                   finished = (from p in componentSpace.Take(1)
                                                         from d in p.Value
                                                         select p).Count() != 0;
                            }
                        }
                    }
                    #endregion
                } while (!finished);
            }
            finally
            {
                #region Clean Objects

                // Wrappers are released from ranges and formats up to the window, and the document
                // is closed with msApps._false as its SaveChanges argument before its own wrapper
                // goes to NAR.
                if (currParagraphFormat != null)
                {
                    NAR(currParagraphFormat);
                    currParagraphFormat = null;
                }
                if (auxRange != null)
                {
                    NAR(auxRange);
                    auxRange = null;
                }
                if (currFont != null)
                {
                    NAR(currFont);
                    currFont = null;
                }
                if (wFootnotes != null)
                {
                    NAR(wFootnotes);
                    wFootnotes = null;
                }
                if (wRan != null)
                {
                    NAR(wRan);
                    wRan = null;
                }
                if (wDocWin != null)
                {
                    NAR(wDocWin);
                    wDocWin = null;
                }
                if (wDoc != null)
                {
                    ((_Document)wDoc).Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                    NAR(wDoc);
                    wDoc = null;
                }
                #endregion

                // The debug line sits in finally, so it is written even when the measurement
                // throws.
                if (log.IsDebugEnabled) { log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);}
            }
            // Page orders that were never measured have no key in either inner map.
            return spaces;
        }
        #endregion
    }
}
