/*
 * Finds where floating shapes fall within report columns, and inserts section breaks into Word
 * documents so that each page can get its own size. getPagesColumnsShapesRectF gathers shape
 * rectangles per page order from the document body and, when no area is given, from the first
 * section's headers and footers. It combines them with mergePagesShapesRectF and clips them to
 * each column with getIntersectingShapes. MarkDocForPageBreaks and PutInAreaBreaks walk a saved
 * document page by page, turn page starts into next-page section breaks and resize the new
 * sections. Every public Word routine opens the file with PrepareWordDoc, hands each COM object to
 * NAR, and closes the document in its finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using JalriNia.Domain.RD;
using JalriNia.Domain;
using JalriNia.Settings;
using JalriNia.Utility;
using JalriNia.Domain.Layout;

namespace JalriNia.Helper.OfficeAutomation
{
    /// <summary>
    /// A comman class for applying office utilities to all the office documents
    /// </summary>
    public static partial class OfficeHelper
    {
        /// <summary>
        /// Returns, for each page order, a list of (column key, clipped rectangle) pairs: one pair
        /// for every shape that overlaps a column, holding the part of the shape inside that
        /// column. A shape spanning two columns yields two pairs. A page order whose shapes touch
        /// no column gets no entry at all.
        /// </summary>
        private static Dictionary<CommonConstants.PageOrderType, List<KeyValuePair<int, RectangleF>>>
            getPagesColumnsShapesRectF(Document wordDoc, DRAROVIOArea drarovioArea, Dictionary<int, RectangleF> ReportColumnsRectF,
                CommonConstants.PageOrderType lastPageOrder)
        {
            // Only wordDoc and ReportColumnsRectF are checked. drarovioArea may be null, and that
            // only decides whether header and footer shapes are included.
            if (wordDoc == null)
            {
                throw new ArgumentNullException(
                    "The Word's document is not initialized. Make sure no other process has reseted the object's reference.");
            }
            if (ReportColumnsRectF == null)
            {
                throw new ArgumentNullException(
                    "The list of Columns RectangleF is not initialized. Make sure no other process has reseted the object's reference.");
            }
            if (ReportColumnsRectF.Count <= 0)
            {
                throw new ArgumentNullException(
                    "The list of Columns RectangleF can not be empty. There should be at least one column.");
            }
            Dictionary<CommonConstants.PageOrderType, List<RectangleF>> PagesShapesRectF =
                new Dictionary<CommonConstants.PageOrderType, List<RectangleF>>();
            Dictionary<CommonConstants.PageOrderType, List<KeyValuePair<int, RectangleF>>> PagesColumnsShapesRectF =
                new Dictionary<CommonConstants.PageOrderType, List<KeyValuePair<int, RectangleF>>>();

            Microsoft.Office.Interop.Word.Shapes documentShapes = wordDoc.Shapes;

            // Body shapes come first. Header and footer shapes are appended to the same per-order
            // lists below, so the column pass sees them all together.
            PagesShapesRectF = getShapesRectF(documentShapes, lastPageOrder);

            // Header and footer shapes are gathered only when no area is supplied.
            if (drarovioArea == null)
            {
                Sections wordSections = wordDoc.Sections;
                // Word collections are 1-based, so this is the document's first section, and only
                // its headers and footers are read.
                Section wordSection = wordSections[1];

                // Each header/footer index is filed under the page order chosen here, and the
                // three calls differ only in that pairing. Changing a pairing moves those shapes
                // to another page's results.
                mergePagesShapesRectF(PagesShapesRectF, getPagesShapesHeaderFooterRectF(wordSection, WdHeaderFooterIndex.wdHeaderFooterFirstPage,
                    CommonConstants.PageOrderType.Others));
                mergePagesShapesRectF(PagesShapesRectF, getPagesShapesHeaderFooterRectF(wordSection, WdHeaderFooterIndex.wdHeaderFooterPrimary,
                    CommonConstants.PageOrderType.First));
                mergePagesShapesRectF(PagesShapesRectF, getPagesShapesHeaderFooterRectF(wordSection, WdHeaderFooterIndex.wdHeaderFooterEvenPages,
                    CommonConstants.PageOrderType.Last));
                if (wordSections != null)
                {
                    NAR(wordSections); wordSections = null;
                }
                if (wordSection != null)
                {
                    NAR(wordSection); wordSection = null;
                }
            }

            // documentShapes is still handed to NAR when an exception was thrown earlier? No: the
            // release here runs only on the normal path, because this method has no finally block.
            if (documentShapes != null)
            {
                NAR(documentShapes); documentShapes = null;
            }

            if (PagesShapesRectF.Count > 0)
            {
                // Worked example: column 2 at (0,0,100,100) and a shape at (50,50,100,100) give
                // the pair (2, (50,50,50,50)). A shape at (150,0,10,10) gives nothing for that
                // column.
                foreach (KeyValuePair<CommonConstants.PageOrderType, List<RectangleF>> kvPageShapeRectF in PagesShapesRectF)
                {
                    foreach (KeyValuePair<int, RectangleF> kvColRectF in ReportColumnsRectF)
                    {
                        var nCurrentPageShapesRectF = kvPageShapeRectF.Value;
                        var colRectF = kvColRectF;
                        var currShapesRectF = getIntersectingShapes(nCurrentPageShapesRectF, colRectF.Value);
                        currShapesRectF.ForEach(shp =>
                        {
                            // The key is created lazily, the first time a clipped shape is found
                            // for that page order, so the returned map never holds empty lists.
                            if (!PagesColumnsShapesRectF.ContainsKey(kvPageShapeRectF.Key))
                                PagesColumnsShapesRectF.Add(kvPageShapeRectF.Key, new List<KeyValuePair<int, RectangleF>>());
                            PagesColumnsShapesRectF[kvPageShapeRectF.Key].Add(new KeyValuePair<int, RectangleF>(kvColRectF.Key, shp));
                        });
                    }
                }
            }

            return PagesColumnsShapesRectF;
        }

        /// <summary>
        /// Gathers shapes from both the header and the footer that share one index of the given
        /// section. All of them are filed under the single page order passed in.
        /// </summary>
        private static Dictionary<CommonConstants.PageOrderType, List<RectangleF>> getPagesShapesHeaderFooterRectF(
            Section wordSection, WdHeaderFooterIndex idxHeadFoot, CommonConstants.PageOrderType currPageOrder)
        {
            if (wordSection == null)
            {
                throw new ArgumentNullException(
                    "The Word's section is not initialized. Make sure no other process has reseted the object's reference.");
            }

            Dictionary<CommonConstants.PageOrderType, List<RectangleF>> PagesShapesHFRectF =
                new Dictionary<CommonConstants.PageOrderType, List<RectangleF>>();

            // The two results are merged into the same list, so header shapes come before footer
            // shapes under currPageOrder.
            mergePagesShapesRectF(PagesShapesHFRectF, getShapesRectF(wordSection.Headers[idxHeadFoot].Shapes, currPageOrder));
            mergePagesShapesRectF(PagesShapesHFRectF, getShapesRectF(wordSection.Footers[idxHeadFoot].Shapes, currPageOrder));

            return PagesShapesHFRectF;
        }

        /// <summary>
        /// Appends every source list to target in place. Duplicates are kept, and the key order of
        /// source is followed.
        /// </summary>
        private static void mergePagesShapesRectF(Dictionary<CommonConstants.PageOrderType, List<RectangleF>> target,
            Dictionary<CommonConstants.PageOrderType, List<RectangleF>> source)
        {
            foreach (KeyValuePair<CommonConstants.PageOrderType, List<RectangleF>> kv in source)
            {
                if (target.ContainsKey(kv.Key))
                    target[kv.Key].AddRange(kv.Value);
                else
                    target.Add(kv.Key, new List<RectangleF>(kv.Value));
            }
        }

        /// <summary>
        /// Adds baseShape to a set of rectangles while keeping the set free of nesting. Shapes
        /// lying inside baseShape are dropped. If a remaining shape already contains baseShape, the
        /// base is left out. Otherwise it is added as is, or merged with every shape it overlaps
        /// when AllowMerge is true.
        /// </summary>
        private static List<RectangleF> removeOverlapedShapes(List<RectangleF> srcShapesRectF, RectangleF baseShape,
            bool AllowMerge)
        {
            if (srcShapesRectF == null)
            {
                throw new ArgumentNullException(
                    "The list of Shapes RectangleF is not initialized. Make sure no other process has reseted the object's reference.");
            }

            // RectangleF.Contains counts a rectangle equal to baseShape as contained, so an exact
            // duplicate of the base is dropped here.
            List<RectangleF> distinctShapesRectF =
                srcShapesRectF.Where(rectF => !baseShape.Contains(rectF)).ToList();
            if (distinctShapesRectF.TrueForAll(rectF => !rectF.Contains(baseShape)))
            {
                // IntersectsWith needs a real overlap: rectangles that only share an edge do not
                // intersect, so they stay separate even with merging on.
                if (distinctShapesRectF.TrueForAll(rectF => !rectF.IntersectsWith(baseShape)))
                {
                    distinctShapesRectF.Add(baseShape);
                }
                else if (AllowMerge == false)
                {
                    // Without merging, overlapping shapes stay in the list beside the base, so the
                    // result can hold overlapping rectangles.
                    distinctShapesRectF.Add(baseShape);
                }
                else
                {
                    // Example: base (0,0,10,10) with list [(2,2,3,3),(8,0,5,5),(20,20,5,5)]. The
                    // first is removed as contained, the second overlaps and is unioned into
                    // (0,0,13,10), and the result is [(20,20,5,5),(0,0,13,10)].
                    List<RectangleF> intersectingShapesRectF =
                        distinctShapesRectF.Where(rectF => rectF.IntersectsWith(baseShape)).ToList();
                    intersectingShapesRectF.ForEach(rectF => distinctShapesRectF.Remove(rectF));
                    RectangleF UnionShapeRectF = baseShape;
                    foreach (RectangleF rectF in intersectingShapesRectF)
                    {
                        // Only shapes that touched the original base are merged. A shape that
                        // overlaps just the growing union is not pulled in by this single pass.
                        UnionShapeRectF = RectangleF.Union(rectF, UnionShapeRectF);
                    }
                    distinctShapesRectF.Add(UnionShapeRectF);
                }
            }

            return distinctShapesRectF;
        }

        /// <summary>
        /// Returns, in source order, the part of each source rectangle that strictly overlaps
        /// baseShape. Shapes that miss it or only touch its edge are left out, and an empty list
        /// comes back when none overlap.
        /// </summary>
        private static List<RectangleF> getIntersectingShapes(List<RectangleF> srcShapesRectF, RectangleF baseShape)
        {
            if (srcShapesRectF == null)
            {
                throw new ArgumentNullException(
                    "The list of Shapes RectangleF is not initialized. Make sure no other process has reseted the object's reference.");
            }

            List<RectangleF> intersectingShapesRectF =
                srcShapesRectF.Where(rectF => rectF.IntersectsWith(baseShape)).ToList();

            List<RectangleF> refinedShapesRectF = new List<RectangleF>();
            if (intersectingShapesRectF != null && intersectingShapesRectF.Count > 0)
            {
                foreach (RectangleF rectF in intersectingShapesRectF)
                {
                    // RectangleF is a struct, so Intersect changes this local copy and never the
                    // rectangle stored in srcShapesRectF.
                    RectangleF refinedRectF = rectF;
                    refinedRectF.Intersect(baseShape);
                    refinedShapesRectF.Add(refinedRectF);
                }
            }

            return refinedShapesRectF;
        }
        
        /// <summary>
        /// Turns each page start into a next-page section break and sizes each new section from
        /// compActualSpaceList, starting at index currSpace + 1. currSpace is advanced once per
        /// inserted break and stays advanced for the caller, even if a later step fails. Errors are
        /// logged, not rethrown.
        /// </summary>
        public static void MarkDocForPageBreaks(OfficeApps msApps, string docFile, List<ReportSpace> compActualSpaceList, ref int currSpace, CommonConstants.RegionType regType, ReportDetails reportDetails)
        {
            Microsoft.Office.Interop.Word.Document oDoc = null;
            Microsoft.Office.Interop.Word.Range oRange = null;
            Microsoft.Office.Interop.Word.Range oRange2 = null;
            Microsoft.Office.Interop.Word.PageSetup oPageSetup = null;
            Microsoft.Office.Interop.Word.Font oFont = null;
            Microsoft.Office.Interop.Word.Selection oSel = null;

            try
            {
                oDoc = PrepareWordDoc(msApps, docFile, true, false);

                object missing = 0; object oTranRows;

                oTranRows = 0;
                // A collapsed range at position 0. It is the anchor for the page count and for the
                // first GoTo.
                oRange = oDoc.Range(ref missing, ref oTranRows);

                var numPages = (int) oRange.get_Information(WdInformation.wdNumberOfPagesInDocument);
                // The loop is capped at 100 breaks. If the cap is used up, the final Save is
                // skipped.
                var maxLoops = 100;
                var lastStart = oRange.Start;
                oTranRows = 1;
                missing = "";
                // GoTo with next-page and a count of 1 moves to the start of the following page,
                // which is where the first break goes.
                oRange = oRange.GoTo(ref msApps._gotoPage, ref msApps._gotoNext, ref oTranRows, ref missing);

                oRange2 = oDoc.Content;

                // The loop runs only when a second page exists and its start lies strictly inside
                // the content, not at the very start or the last character.
                if (numPages > 1 && oRange.Start > 1 && oRange.Start < (oRange2.End - 1))
                {
                    while ((numPages > 1) && (oRange.Start > lastStart) && (maxLoops > 0))
                    {
                        var showHackedPara = false;
                        // The two characters just before the page start are checked, so that a
                        // form feed already ending the previous page is removed before a section
                        // break replaces it.
                        if (oRange.Start >= 2)
                        {
                            missing = (oRange.Start - 2);
                            oTranRows = oRange.Start;

                            NAR(oRange2); oRange2 = null;
                            oRange2 = oDoc.Range(ref missing, ref oTranRows);

                            if (oRange2.Text != null)
                            {
                                // The form feed (character 12) is the second of the two
                                // characters, so Start moves past the first one and only the form
                                // feed is deleted.
                                if (oRange2.Text.Substring(1) == Convert.ToString((char) 12))
                                {
                                    oRange2.Start = oRange2.Start + 1;
                                    oRange2.Text = "";
                                }
                                else if (oRange2.Text == @"" + ((char) 12) + @"" + ((char) 13))
                                {
                                    // For a form feed followed by a paragraph mark, End is pulled
                                    // back by one so that only the form feed is deleted and the
                                    // paragraph mark stays.
                                    oRange2.End = oRange2.End - 1;
                                    oRange2.Text = "";
                                }
                            }
                            else
                            {
                                // A null Text makes the break insertion run with paragraphs shown,
                                // and they are hidden again right after.
                                showHackedPara = true;
                            }
                        }
                        // lastStart is set one past the current start, so the next page must begin
                        // beyond this one. If GoTo stops advancing, the loop ends.
                        lastStart = oRange.Start + 1;

                        if (showHackedPara)
                        {
                            ShowHideWordParagraphs(oDoc, true);
                        }

                        NAR(oSel); oSel = null;
                        // The break is made through the application's shared Selection. The global
                        // mutex keeps the select, HomeKey and InsertBreak steps from interleaving
                        // with other code that takes the same lock.
                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                        {
                            oRange.Select();
                            oSel = msApps.GetNewWordApp().Selection;
                            // HomeKey by line moves the cursor to the start of the line at the
                            // page top, so the break comes before that line's text.
                            oSel.HomeKey(ref msApps._unitLine, ref msApps._missing);
                            NAR(oSel); oSel = null;

                            oSel = msApps.GetNewWordApp().Selection;
                            missing = WdBreakType.wdSectionBreakNextPage;
                            oSel.InsertBreak(ref missing);
                        }

                        if (showHackedPara)
                        {
                            ShowHideWordParagraphs(oDoc, false);
                        }

                        NAR(oRange); oRange = null;
                        // The selection's range now sits just after the new break. The character
                        // before it, the break itself, is made visible, and Start is then put
                        // back.
                        oRange = oSel.Range;
                        oRange.Start = oRange.Start - 1;
                        NAR(oFont); oFont = null;
                        oFont = oRange.Font;
                        oFont.Hidden = 0;
                        oRange.Start = oRange.Start + 1;

                        ++currSpace;
                        // Example: currSpace enters at 0 with three spaces. The first break sizes
                        // the new section from space 1, the second from space 2. A third break
                        // makes currSpace 3, and its section keeps its current size.
                        if (currSpace < compActualSpaceList.Count)
                        {
                            NAR(oPageSetup); oPageSetup = null;
                            oPageSetup = oRange.PageSetup;
                            oPageSetup.PageWidth = (float)MeasureConverter.TwipsToPoints(compActualSpaceList[currSpace].WidthTwips);
                            oPageSetup.PageHeight = (float)MeasureConverter.TwipsToPoints(compActualSpaceList[currSpace].HeightTwips);
                        }

                        // For background regions, the loop stops once the last space has been
                        // applied, so no further breaks are inserted.
                        if (regType == CommonConstants.RegionType.BACKGROUND &&
                            currSpace == (compActualSpaceList.Count - 1))
                        {
                            break;
                        }


                        NAR(oRange2); oRange2 = null;
                        oTranRows = 1;
                        missing = "";
                        // The next page is found from the range after the break, and oRange then
                        // takes over that result.
                        oRange2 = oRange.GoTo(ref msApps._gotoPage, ref msApps._gotoNext, ref oTranRows, ref missing);
                        NAR(oRange); oRange = null;
                        oRange = oRange2; oRange2 = null;

                        maxLoops--;
                        // The page count is read again because each break can change how the
                        // document paginates.
                        numPages = (int) oRange.get_Information(WdInformation.wdNumberOfPagesInDocument);
                    }
                }

                // The document is saved only when the cap was not reached.
                if (maxLoops > 0)
                {
                    oDoc.Save();
                }
            }
            catch (Exception ex)
            {
                // Office errors are passed to RestartHelper.CheckForOfficeError after logging. The
                // caller is not told of the failure.
                log.Error("Marking Text Document for Page Breaks.  Contact support: " + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
            }
            finally
            {
                if (oSel != null)
                {
                    NAR(oSel); oSel = null;
                }
                if (oPageSetup != null)
                {
                    NAR(oPageSetup); oPageSetup = null;
                }
                if (oFont != null)
                {
                    NAR(oFont); oFont = null;
                }
                if (oRange2 != null)
                {
                    NAR(oRange2); oRange2 = null;
                }
                if (oRange != null)
                {
                    NAR(oRange); oRange = null;
                }
                if (oDoc != null)
                {
                    // Close is given msApps._false as its SaveChanges argument, so the Save above
                    // is what writes the edits.
                    oDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                    NAR(oDoc); oDoc = null;
                }
            }
        }

        /// <summary>
        /// Walks the pages of a document and gives each page start that is not already a section
        /// boundary a next-page section break, while currArea counts up to flowAreas.Count. Every
        /// new section takes its width from the first WEBVIEW space in bgSpaceList. All but the
        /// last area take that space's height plus 5 points. Errors are logged and swallowed.
        /// </summary>
        public static void PutInAreaBreaks(OfficeApps msApps, string docFile, List<DRAROVIOArea> flowAreas, ReportDetails reportDetails, List<ReportSpace> bgSpaceList)
        {
            Microsoft.Office.Interop.Word.Document oDoc = null;
            Microsoft.Office.Interop.Word.Range oRange = null;
            Microsoft.Office.Interop.Word.Range oRange2 = null;
            Microsoft.Office.Interop.Word.Range oRange3 = null;
            Microsoft.Office.Interop.Word.PageSetup oPageSetup = null;
            Microsoft.Office.Interop.Word.Font oFont = null;

            var currArea = 0;

            try
            {
                oDoc = PrepareWordDoc(msApps, docFile, true, false);

                object missing = 0; object oTranRows;

                oTranRows = 0;
                oRange = oDoc.Range(ref missing, ref oTranRows);

                oPageSetup = oRange.PageSetup;
                // The first page is made one point taller before pages are walked.
                oPageSetup.PageHeight = oPageSetup.PageHeight + 1;
                NAR(oPageSetup); oPageSetup = null;

                var maxLoops = 100;

                var lastStart = oRange.Start;
                // This moves to the start of page 2. currArea 1 is the first break, so areas are
                // counted from the second page onward.
                oRange = oRange.GoToNext(WdGoToItem.wdGoToPage);
                ++currArea;

                if (oRange.Start > 0)
                {
                    while ((oRange.Start > lastStart) && (maxLoops > 0) && (currArea <= flowAreas.Count))
                    {
                        // A collapsed range one character past oRange.End. Comparing the section
                        // numbers of the two positions shows whether a section boundary already
                        // falls there.
                        missing = (oRange.End + 1);
                        oTranRows = (oRange.End + 1);

                        NAR(oRange2); oRange2 = null;
                        oRange2 = oDoc.Range(ref missing, ref oTranRows);

                        int oRangeSect = (int) oRange.get_Information(WdInformation.wdActiveEndSectionNumber);
                        int o2RangeSect = (int) oRange2.get_Information(WdInformation.wdActiveEndSectionNumber);
                        if (oRangeSect == o2RangeSect)
                        {
                            // At position 1, only one character precedes the page start, so a lone
                            // form feed is checked and deleted.
                            if (oRange.Start == 1)
                            {
                                missing = (oRange.Start - 1);
                                oTranRows = oRange.Start;

                                NAR(oRange3); oRange3 = null;
                                oRange3 = oDoc.Range(ref missing, ref oTranRows);

                                if (oRange3.Text == @"" + ((char) 12))
                                {
                                    oRange3.Text = "";
                                }
                            }
                            else if (oRange.Start >= 2)
                            {
                                missing = (oRange.Start - 2);
                                oTranRows = oRange.Start;

                                NAR(oRange3); oRange3 = null;
                                oRange3 = oDoc.Range(ref missing, ref oTranRows);

                                // The same two-character cleanup as in MarkDocForPageBreaks: a
                                // form feed that is second is deleted alone, and one followed by a
                                // paragraph mark loses only the form feed.
                                if (oRange3.Text.Substring(1) == Convert.ToString((char) 12))
                                {
                                    oRange3.Start = oRange3.Start + 1;
                                    oRange3.Text = "";
                                }
                                else if (oRange3.Text == @"" + ((char) 12) + @"" + ((char) 13))
                                {
                                    oRange3.End = oRange3.End - 1;
                                    oRange3.Text = "";
                                }
                            }

                            missing = WdBreakType.wdSectionBreakNextPage;
                            // The break is inserted at oRange itself, with no Selection, so unlike
                            // MarkDocForPageBreaks no global lock is taken here.
                            oRange.InsertBreak(ref missing);

                            oRange.Start = oRange.Start - 1;
                            NAR(oFont); oFont = null;
                            oFont = oRange.Font;
                            oFont.Hidden = 0;
                            oRange.Start = oRange.Start + 1;

                            lastStart = oRange.Start;

                            if (currArea <= flowAreas.Count)
                            {
                                missing = oRange.Start;
                                NAR(oRange3); oRange3 = null;
                                oRange3 = oDoc.Range(ref missing, ref msApps._missing);
                                NAR(oPageSetup); oPageSetup = null;
                                oPageSetup = oRange3.PageSetup;
                                // First throws when bgSpaceList has no WEBVIEW entry, and the
                                // catch block then logs the error, so the document is not saved.
                                ReportSpace tSpace =
                                    bgSpaceList.Where(space => space.ViewType == CommonConstants.ViewType.WEBVIEW)
                                        .First();
                                oPageSetup.PageWidth = (float)MeasureConverter.TwipsToPoints(tSpace.WidthTwips);
                                if (currArea == flowAreas.Count)
                                {
                                    // The last area gets 22 * 72 = 1584 points, which is 22 inches
                                    // at 72 points per inch.
                                    oPageSetup.PageHeight = 22 * 72.0F;
                                }
                                else
                                {
                                    oPageSetup.PageHeight = (float)MeasureConverter.TwipsToPoints(tSpace.HeightTwips);
                                    // The other areas get the space height plus 5 points.
                                    oPageSetup.PageHeight = oPageSetup.PageHeight + 5;
                                }
                                NAR(oPageSetup); oPageSetup = null;
                            }
                        }
                        else
                        {
                            // A section boundary is already here, so no break is added, but the
                            // position still counts as progress and currArea still advances.
                            lastStart = oRange.Start;
                        }

                        NAR(oRange3); oRange3 = null;
                        // Advances to the next page. The loop stops if that start is not past
                        // lastStart, if 100 passes are used up, or once currArea exceeds
                        // flowAreas.Count.
                        oRange3 = oRange.GoToNext(WdGoToItem.wdGoToPage);
                        NAR(oRange); oRange = null;
                        oRange = oRange3; oRange3 = null;
                        ++currArea;
                        maxLoops--;
                    }
                }

                // The document is saved only when the pass cap was not reached.
                if (maxLoops > 0)
                {
                    oDoc.Save();
                }
            }
            catch (Exception ex)
            {
                // The error is logged and passed to RestartHelper.CheckForOfficeError, but not
                // rethrown.
                log.Error("Error Calculating Area Breaks.  Contact support: " + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
            }
            finally
            {
                if (oPageSetup != null)
                {
                    NAR(oPageSetup); oPageSetup = null;
                }
                if (oFont != null)
                {
                    NAR(oFont); oFont = null;
                }
                if (oRange3 != null)
                {
                    NAR(oRange3); oRange3 = null;
                }
                if (oRange2 != null)
                {
                    NAR(oRange2); oRange2 = null;
                }
                if (oRange != null)
                {
                    NAR(oRange); oRange = null;
                }
                if (oDoc != null)
                {
                    oDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                    NAR(oDoc); oDoc = null;
                }
            }
        }

        /// <summary>
        /// Opens the document, reads the page count Word reports for the main text story, and
        /// closes it without saving. It returns 0 when anything fails, because the exception is
        /// logged and pages keeps its starting value.
        /// </summary>
        public static int GetWordDocPageCount(OfficeApps msApps, string docFile, ReportDetails reportDetails)
        {
            Microsoft.Office.Interop.Word.Document oDoc = null;
            Microsoft.Office.Interop.Word.Range oRange = null;
            Microsoft.Office.Interop.Word.StoryRanges oStoryRanges = null;
            var pages = 0;
            try
            {
                oDoc = PrepareWordDoc(msApps, docFile, true, false);
                oStoryRanges = oDoc.StoryRanges;

                oRange = oStoryRanges[WdStoryType.wdMainTextStory];
                // The count is read from the main text story range, so it reflects the document's
                // pagination.
                pages = (int) oRange.get_Information(WdInformation.wdNumberOfPagesInDocument);
            }
            catch (Exception ex)
            {
                log.Error("Error getting page count in " + docFile + ".  Contact support: " + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
            }
            finally
            {
                if (oRange != null)
                {
                    NAR(oRange); oRange = null;
                }
                if (oStoryRanges != null)
                {
                    NAR(oStoryRanges); oStoryRanges = null;
                }
                if (oDoc != null)
                {
                    oDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                    NAR(oDoc); oDoc = null;
                }
            }
            // A zero here can mean either an empty result or a failure that was logged.
            return pages;
        }

        

        /// <summary>
        /// Copies the source range straight to the destination under the global mutex, so the copy
        /// runs one at a time with other code that takes that lock.
        /// </summary>
        public static void CopyExcelRangeAll(Microsoft.Office.Interop.Excel.Range fromRange,
            Microsoft.Office.Interop.Excel.Range toRange, OfficeApps msApps)
        {
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                fromRange.Copy(toRange);
            }
        }

        public static void CopyExcelRangeCells(Microsoft.Office.Interop.Excel.Range fromRange,
            Microsoft.Office.Interop.Excel.Range toRange, OfficeApps msApps)
        {
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                // Copy with no destination goes through the clipboard. Values are pasted first,
                // then formats, and all three steps stay under one lock so that other locked code
                // cannot change the clipboard between them.
                fromRange.Copy(msApps._missing);
                toRange.PasteSpecial(XlPasteType.xlPasteValues, XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                    msApps._missing, msApps._missing);
                toRange.PasteSpecial(XlPasteType.xlPasteFormats, XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                    msApps._missing, msApps._missing);
            }
        }

        /// <summary>
        /// Runs the batch file named by JalvoroHookFile in the config folder, passing
        /// JalvoroHookFileArgument. Any failure is logged at Info level and swallowed, so service
        /// start-up goes on.
        /// </summary>
        public static void CleanupOffice()
        {
            string hookFile = string.Empty;
            try
            {
                // hookFile is declared before the try block so that the catch block can name it.
                // If reading the setting throws, the message shows an empty name.
                hookFile = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath,
                    ConfigurationHelper.GetGlobalValue("JalvoroHookFile", ""));
                if (!string.IsNullOrEmpty(hookFile))
                {
                    if (log.IsInfoEnabled)
                        log.InfoFormat("JALVORO Service pre-start hook batch '{0}' starting", hookFile);
                    IOHelper.ExecuteCommand(hookFile, new[] {ConfigurationHelper.GetGlobalValue("JalvoroHookFileArgument", "")});
                    if (log.IsInfoEnabled)
                        log.InfoFormat("JALVORO Service pre-start hook batch '{0}' ending", hookFile);
                }
            }
            catch (Exception ex)
            {
                // Failures are logged at Info level only, and nothing is rethrown.
                if (log.IsInfoEnabled)
                    log.InfoFormat("JALVORO Service pre-start hook batch '{0}' exception", hookFile, ex);
            }
        }
    }
}
