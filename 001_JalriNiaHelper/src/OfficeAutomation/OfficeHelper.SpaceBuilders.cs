/*
 * Works out where report content may go inside a Word document, measured in twips. getColumnsRectF
 * fits the last section's text columns to what a grid or text style asks for and returns one
 * rectangle per column, keyed from 1. addBackgroundSpace records a background space per page order
 * and column. addComponentSpace derives a component's space from such a background space, trims
 * both around the shape rectangles listed for that column, and passes the height through
 * getUpdatedComponentMaxHeight. The caller's nested dictionaries, keyed by page order and then
 * column index, are filled in place, so a background space must exist before a component space is
 * built from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;

using _Word = Microsoft.Office.Interop.Word;

using JalriNia.Settings;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using JalriNia.Utility;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        /// <summary>
        /// Returns the component height after style rules: grid styles cap it, text styles pad it,
        /// and any other style leaves it unchanged. Types are matched exactly with GetType, so a
        /// subclass of either style falls through to the unchanged value.
        /// </summary>
        private static double getUpdatedComponentMaxHeight(double cursorHeightTwips, CommonConstants.PageOrderType currPageOrder,
            DRAROVIOComponentStyle drarovioCompStyle) {
            
            //If the limit on MaxHeight Exists and if we are on first page incase of grid component, 
            //then remove the maximum height constraint on component for first page 
            //and put them on creation of second page.
            if (drarovioCompStyle.GetType().Equals(typeof(DRAROVIOGridStyle))) {
                DRAROVIOGridStyle drarovioGridStyle = (drarovioCompStyle as DRAROVIOGridStyle);

                //update max height setting on first bg space
                if (drarovioGridStyle.MaxHtFstPgTwips > 0 && currPageOrder == CommonConstants.PageOrderType.EvenNumberedPage 
                    && cursorHeightTwips > drarovioGridStyle.MaxHtFstPgTwips) {
                    // Cap for the EvenNumberedPage order; e.g. a limit of 2000 with height 5000
                    // returns 2000, while height 1500 or a limit of 0 falls through.
                    return drarovioGridStyle.MaxHtFstPgTwips;
                }

                //update max height setting on first comp space
                if (drarovioGridStyle.MaxHtOthPgsTwips > 0 && currPageOrder != CommonConstants.PageOrderType.EvenNumberedPage
                    && cursorHeightTwips > drarovioGridStyle.MaxHtOthPgsTwips) {
                    // The same cap for every other page order, using the separate MaxHtOthPgsTwips
                    // limit.
                    return drarovioGridStyle.MaxHtOthPgsTwips;
                }
                
            } else if (drarovioCompStyle.GetType().Equals(typeof(DRAROVIOTextStyle))) {
                DRAROVIOTextStyle drarovioTextSty = (drarovioCompStyle as DRAROVIOTextStyle);
                //Update the component's height with its top and bottom space 
                if (drarovioTextSty.Default != null) {
                    // Adds the space before and after; e.g. 3000 + 120 + 240 gives 3360. Without a
                    // Default entry the height is returned as is.
                    return cursorHeightTwips + drarovioTextSty.Default.SpBfrTwips + drarovioTextSty.Default.SpAftTwips;
                }
            }
            return cursorHeightTwips;
        }

        /// <summary>
        /// Convenience overload that packs the coordinates into a PointF and passes no area code.
        /// </summary>
        private static ReportSpace addBackgroundSpace(RectangleF ReportColumnsRectF,
           Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> PagesColumnsBgSpaces,
           CommonConstants.PageOrderType currPageOrder, int currCol, double bgHeight, 
           float posXTwips, float posYTwips) {
               
            return addBackgroundSpace(ReportColumnsRectF, PagesColumnsBgSpaces, currPageOrder, currCol, 
                bgHeight, new PointF(posXTwips, posYTwips), null/*Area Code*/);
        }

        /// <summary>
        /// Builds a background space as wide as the column, at the given point. It is stored only
        /// when the page order has no space yet for this column. The new object is returned either
        /// way, so on a repeat call the caller gets a space that is not the one kept in the
        /// dictionary.
        /// </summary>
        private static ReportSpace addBackgroundSpace(RectangleF ReportColumnsRectF,
           Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> PagesColumnsBgSpaces,
           CommonConstants.PageOrderType currPageOrder, int currCol, double bgHeight, 
           PointF currPointFTwips, string areaCode) {

            /* Create new background space only if it does not exist*/
            ReportSpace currBgSpace = new ReportSpace(ReportColumnsRectF.Width,
                (double)bgHeight, currCol, currPointFTwips.Y, currPointFTwips.X, currPageOrder, areaCode);

            // The inner dictionary is created on first use of a page order, so the lookup by page
            // order below cannot miss.
            if (!PagesColumnsBgSpaces.Keys.Contains(currPageOrder)) {
                PagesColumnsBgSpaces.Add(currPageOrder, new Dictionary<int, ReportSpace>());
            }

            if (!PagesColumnsBgSpaces[currPageOrder].Keys.Contains(currCol)) {
                PagesColumnsBgSpaces[currPageOrder].Add(currCol, currBgSpace);
            }
            return currBgSpace;
        }

        /// <summary>
        /// Overload taking separate top and current coordinates; it wraps them in PointF values and
        /// passes no area code.
        /// </summary>
        private static ReportSpace addComponentSpace(ReportSpace currBgSpace, ReportSpace compActualSpace,
            DRAROVIOComponentStyle drarovioCompStyle, Dictionary<int, RectangleF> ReportColumnsRectF,
           Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> PagesColumnsCompSpaces,
           Dictionary<CommonConstants.PageOrderType, List<KeyValuePair<int, RectangleF>>> PagesColumnsShapesRectF,
           CommonConstants.PageOrderType currPageOrder, int currCol,
           float topPosXTwips, float topPosYTwips,
           float currPosXTwips, float currPosYTwips,
           int currPage, bool emptyFootnote) {
               
            return addComponentSpace(currBgSpace, compActualSpace, drarovioCompStyle, ReportColumnsRectF,
                PagesColumnsCompSpaces, PagesColumnsShapesRectF, currPageOrder, currCol,
                new PointF(topPosXTwips, topPosYTwips), new PointF(currPosXTwips, currPosYTwips),
                null/*Area Code*/, currPage, emptyFootnote);
        }

        /// <summary>
        /// Derives the component's space from the background space, shrinks both where listed
        /// shapes overlap them, and applies the style height rules. It then stores the space per
        /// page order and column, or folds it into the space already stored there. currBgSpace is
        /// modified in place, so the caller also sees the trimmed background.
        /// </summary>
        private static ReportSpace addComponentSpace(ReportSpace currBgSpace, ReportSpace compActualSpace, 
            DRAROVIOComponentStyle drarovioCompStyle, Dictionary<int, RectangleF> ReportColumnsRectF,
            Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> PagesColumnsCompSpaces,
            Dictionary<CommonConstants.PageOrderType, List<KeyValuePair<int, RectangleF>>> PagesColumnsShapesRectF,
            CommonConstants.PageOrderType currPageOrder, int currCol, 
            PointF topPointFTwips, PointF currPointFTwips, 
            string areaCode, int currPage, bool emptyFootnote) {
                
            double dblCompXTwips = currBgSpace.LeftPosTwips;
            // The component never starts above the background; its own top is first rounded to
            // whole twips, e.g. 1234.6 becomes 1235.
            double dblCompYTwips = Math.Max(currBgSpace.TopPosTwips, Math.Round(compActualSpace.TopPosTwips, 0));

            double dblCompHeightTwips = currBgSpace.HeightTwips; 
            // Height starts as the full background height; width is the narrower of the component
            // and the background.
            double dblCompWidthTwips = Math.Min(compActualSpace.WidthTwips, currBgSpace.WidthTwips);

            ReportSpace currCompSpace = new ReportSpace(dblCompWidthTwips, dblCompHeightTwips,
                currCol, dblCompYTwips, dblCompXTwips, currPageOrder, areaCode);
            
            //Check if the shape does not collide with report column or if shape is on top of report column
            if (PagesColumnsShapesRectF != null && PagesColumnsShapesRectF.Count > 0) {
                // Flattens the shape lists of the current page order into pairs of column index
                // and rectangle.
                var kvPageShapes = PagesColumnsShapesRectF.Where(kvPageColShape => kvPageColShape.Key == currPageOrder)
                    .Select(kvPageColShape => new { kvPageColShape, kvColsShapes = kvPageColShape.Value }).SelectMany(a => a.kvColsShapes,
                    (a, kvColShape) => new { a, kvColShape });

                // Only shapes registered for the current column affect these spaces.
                List<RectangleF> targetShapesRectF = kvPageShapes.Where(a => a.kvColShape.Key == currCol).Select(a => a.kvColShape.Value).ToList<RectangleF>();

                //Modify rectangles of Shapes according to the report column
                for (int indS = 0; indS < targetShapesRectF.Count; indS++) {
                    // RectangleF is a value type, so widening this copy to the column's left edge
                    // and width does not change the list entry. The widened copy is handed to
                    // removeOverlapedShapes, whose result replaces the list, and the loop bound is
                    // read again on each pass.
                    RectangleF currShapeRectF = targetShapesRectF[indS];
                    currShapeRectF.X = (float)currBgSpace.LeftPosTwips;
                    currShapeRectF.Width = (float)currBgSpace.WidthTwips;

                    //CHECK FOR OVERLAPING SHAPES ONCE AGAIN sinc current component might be 
                    // a small becomes width becomes larger.       
                    targetShapesRectF = removeOverlapedShapes(targetShapesRectF, currShapeRectF, true);
                }
                // If the shape intersects with the report column, 
                // 1. then modify the background space and component space sizes accordingly
                targetShapesRectF = targetShapesRectF.OrderBy(shp => shp.Top).ToList();
                // Shapes are handled from top to bottom. The background rectangle is rebuilt on
                // each pass because earlier shapes may have moved its top or cut its height.
                foreach (RectangleF currShapeRectF in targetShapesRectF) {
                    //Check if the shape does not collide with report column or if shape is on top
                    RectangleF currBgSpaceRectF = currBgSpace.AsRectangleF();

                    // There are four cases. A shape covering the whole space marks all remaining
                    // height as used. One over the top only cuts the overlap and moves the top
                    // down; e.g. top 1000 with shape bottom 1500 loses 500 and starts at 1500. One
                    // over the bottom only cuts from the shape's top down. One fully inside
                    // removes its own height.
                    if (currBgSpaceRectF.IntersectsWith(currShapeRectF)) {
                        if (currShapeRectF.Top <= currBgSpace.TopPosTwips) {
                            if (currShapeRectF.Bottom >= currBgSpace.BottomPosTwips) {
                                currBgSpace.FixedUsedHeightTwips = currBgSpace.RemainingHeightTwips;                                
                            }
                            else {
                                currBgSpace.HeightTwips -= (currShapeRectF.Bottom - currBgSpace.TopPosTwips);
                                currBgSpace.TopPosTwips = (double)currShapeRectF.Bottom;
                            } 
                        }
                        else if (currShapeRectF.Bottom >= currBgSpace.BottomPosTwips) {
                            currBgSpace.HeightTwips -= (currBgSpace.BottomPosTwips - currShapeRectF.Top);
                        }
                        else {
                            currBgSpace.HeightTwips -= currShapeRectF.Height;
                        }
                    }
                    
                    
                    //Check if the shape does not collide with component or if shape is on top
                    RectangleF currCompRectF = currCompSpace.AsRectangleF();

                    // The component space gets the same four-case trimming as the background, on
                    // its own rectangle.
                    if (currCompRectF.IntersectsWith(currShapeRectF)) {
                        if (currShapeRectF.Top <= currCompSpace.TopPosTwips) {
                            currCompSpace.IsAtPageTop = false;

                            if (currShapeRectF.Bottom >= currCompSpace.BottomPosTwips) {
                                currCompSpace.FixedUsedHeightTwips = currCompSpace.RemainingHeightTwips;
                            }
                            else {
                                currCompSpace.HeightTwips -= (currShapeRectF.Bottom - currCompSpace.TopPosTwips);
                                currCompSpace.TopPosTwips = (double)currShapeRectF.Bottom;
                            }
                        }
                        else if (currShapeRectF.Bottom >= currCompSpace.BottomPosTwips) {
                            currCompSpace.HeightTwips -= (currCompSpace.BottomPosTwips - currShapeRectF.Top);
                        }
                        else {
                            currCompSpace.HeightTwips -= currShapeRectF.Height;
                        }
                    }
                }
            }

            //Set Max Height of WordGrid Style
            currCompSpace.HeightTwips = getUpdatedComponentMaxHeight(currCompSpace.HeightTwips, currPageOrder, drarovioCompStyle);

            // The component counts as at the page top when the current cursor is at or above the
            // top point; e.g. current Y 1440 against top Y 1440 gives true.
            currCompSpace.IsAtPageTop = currPointFTwips.Y <= topPointFTwips.Y;

            if (!PagesColumnsCompSpaces.Keys.Contains(currPageOrder)) {
                PagesColumnsCompSpaces.Add(currPageOrder, new Dictionary<int, ReportSpace>());
            }

            // The footnote flag is stored inverted: an empty footnote means the space has no
            // footnotes.
            currCompSpace.HasFootnotes = !emptyFootnote;

            // First component for this page order and column: the new space is stored and
            // returned.
            if (!PagesColumnsCompSpaces[currPageOrder].Keys.Contains(currCol)) {
                PagesColumnsCompSpaces[currPageOrder].Add(currCol, currCompSpace);

                //Log a warning if current component height or width is larger than report column height/width
                RectangleF currBgSpaceRectF = currBgSpace.AsRectangleF();
                
                // A warning is logged only when the component rectangle differs from the
                // background and is not contained in it, and only if info-level logging is
                // enabled.
                if (!currBgSpaceRectF.Equals(currCompSpace.AsRectangleF())) {
                    if (!currBgSpace.AsRectangleF().Contains(currCompSpace.AsRectangleF()) && (log.IsInfoEnabled))
                        log.WarnFormat("The component's width {0}(Twips), height {1}(Twips) is larger than the report column {2} width {3}(Twips), height {4}(Twips)",
                            currCompSpace.WidthTwips, currCompSpace.HeightTwips, currCol, 
                            currBgSpace.WidthTwips, currBgSpace.HeightTwips);
                }
                return currCompSpace;

            }
            else {
                // A space already exists for this column. It is updated in place and returned, so
                // any other references to it see the new top and height.
                ReportSpace prevCompSpace = PagesColumnsCompSpaces[currPageOrder][currCol];
                
                prevCompSpace.TopPosTwips = currCompSpace.TopPosTwips;
                // FixedUsedHeightTwips must be computed before the height is replaced; e.g. an old
                // height of 3000 and a new one of 4500 give 1500, whereas computing it afterwards
                // would always give 0.
                prevCompSpace.FixedUsedHeightTwips = currCompSpace.HeightTwips - prevCompSpace.HeightTwips;
                prevCompSpace.HeightTwips = currCompSpace.HeightTwips;

                return prevCompSpace;
            }
        }

        /// <summary>
        /// Fits the last section's text columns to the style and returns each column's rectangle in
        /// twips, keyed by Word's 1-based column index. colSpacingTwips returns the gap used, and
        /// useColBal returns whether grid column balancing applies. The Word document may gain a
        /// paragraph and a continuous section break.
        /// </summary>
        private static Dictionary<int, RectangleF> getColumnsRectF(OfficeApps msApps, CommonConstants.RegionType regType, DRAROVIOComponentStyle drarovioCompStyle,
            _Word.Document wordDoc, out float colSpacingTwips, out bool useColBal) {

            // Both inputs are required before any Word object is touched.
            if (drarovioCompStyle == null) {
                throw new ArgumentNullException("The WordComponent' Style is not initialized. Make sure no other process has reseted the object's reference.");
            }

            if (wordDoc == null) {
                throw new ArgumentNullException("The Word's document is not initialized. Make sure no other process has reseted the object's reference.");
            }


            Dictionary<int, RectangleF> ReportColumnsRectF = new Dictionary<int, RectangleF>();

            // The column count is read from the document's last section, the same section whose
            // columns are changed below.
            int currWordDocNoCols = wordDoc.Sections.Last.PageSetup.TextColumns.Count;
            
            // With one column or none the original gap counts as 0; otherwise Word's spacing in
            // points is converted to twips.
            float origColSpaceTwips = (float)((currWordDocNoCols <= 1) ? 0 : MeasureConverter.PointsToTwips(wordDoc.Sections.Last.PageSetup.TextColumns.Spacing));

            int newNoCols = currWordDocNoCols;
            
            useColBal = false;
            colSpacingTwips = origColSpaceTwips;

            bool bUseCols = true;

            if (drarovioCompStyle.GetType().Equals(typeof(DRAROVIOGridStyle))) {
                var drarovioGridStyle = (drarovioCompStyle as DRAROVIOGridStyle);
                bUseCols = drarovioGridStyle.GrdRptUseCols;
                // Balancing applies only to a body region whose grid does not use section columns
                // and asks for more than one column.
                useColBal = (regType == CommonConstants.RegionType.Body && !bUseCols && drarovioGridStyle.GrdRptNoCols > 1);
                
                if (drarovioGridStyle.CelsMayWrp) {
                    if (useColBal) {
                        //make section columns(remove column balancing) if grid may wrap
                        drarovioGridStyle.GrdRptUseCols = true;
                        // Cells that may wrap turn balancing off and set GrdRptUseCols on the
                        // style object itself, a change the caller keeps. With bUseCols false and
                        // newNoCols unchanged, only the original spacing is written back below.
                        bUseCols = useColBal = false;
                    }
                }
                else if ((useColBal || !bUseCols)) {
                    //create/modify section columns
                    newNoCols = drarovioGridStyle.GrdRptNoCols;
                    // Without wrapping, the grid's own column count and gap replace the
                    // document's.
                    colSpacingTwips = (float)drarovioGridStyle.GrdRptColsGAPTwips;
                }

            } else if (drarovioCompStyle.GetType().Equals(typeof(DRAROVIOTextStyle))) {
                var drarovioTextStyle = (drarovioCompStyle as DRAROVIOTextStyle);
                bUseCols = drarovioTextStyle.Default.RptSecCols;
                // A text style that does not use report section columns supplies its own count and
                // gap.
                if (!bUseCols) {
                    newNoCols = drarovioTextStyle.Default.NoCols;
                    colSpacingTwips = (float)drarovioTextStyle.Default.ColsGapTwips;
                }
            }

            _Word.Range wordDocRange = wordDoc.Content;
            _Word.PageSetup wordPageSetup = wordDocRange.Sections.Last.PageSetup;
            _Word.TextColumns wordTextCols = wordPageSetup.TextColumns;

            // Word is changed only when the style does not use section columns or when balancing
            // is on.
            if (!bUseCols || useColBal) {
                if (currWordDocNoCols != newNoCols) {
                    //re-creating section columns to take effect
                    wordDocRange.Collapse(ref msApps._collapseEnd);
                    wordDocRange.InsertParagraphAfter();
                    wordDocRange.InsertBreak(ref msApps._sectionBreakContinuous);

                    if (wordTextCols != null) {
                        NAR(wordTextCols);
                        wordTextCols = null;
                    }
                    if (wordPageSetup != null) {
                        NAR(wordPageSetup);
                        wordPageSetup = null;
                    }

                    wordPageSetup = wordDocRange.Sections.Last.PageSetup;
                    wordTextCols = wordPageSetup.TextColumns;

                    wordTextCols.SetCount(newNoCols);
                    wordTextCols.Spacing = (float)MeasureConverter.TwipsToPoints(colSpacingTwips);
                }
                else {
                    //just updating spacing to effect gutter
                    wordTextCols.Spacing = (float)MeasureConverter.TwipsToPoints(colSpacingTwips);
                }
            }

            // The setup objects are passed to NAR and fetched again, so the measurements come from
            // the last section as it now stands, including one just added.
            if (wordTextCols != null) {
                NAR(wordTextCols);
                wordTextCols = null;
            }
            if (wordPageSetup != null) {
                NAR(wordPageSetup);
                wordPageSetup = null;
            }

            wordPageSetup = wordDocRange.Sections.Last.PageSetup;
            wordTextCols = wordPageSetup.TextColumns;

            float pgLeftMarginTwips = (float)MeasureConverter.PointsToTwips(wordPageSetup.LeftMargin);
            float pgRightMarginTwips = (float)MeasureConverter.PointsToTwips(wordPageSetup.RightMargin);
            // The top and bottom edges use the larger of the margin and the header or footer
            // distance.
            float pgTopMarginTwips = (float)MeasureConverter.PointsToTwips(Math.Max(wordPageSetup.TopMargin, wordPageSetup.HeaderDistance));
            float pgBottomMarginTwips = (float)MeasureConverter.PointsToTwips(Math.Max(wordPageSetup.BottomMargin, wordPageSetup.FooterDistance));

            float pgHeightTwips = (float)MeasureConverter.PointsToTwips(wordPageSetup.PageHeight);

            _Word.TextColumn rptTextColumn = null;
            float currXPosTwips = pgLeftMarginTwips;
            float currYPosTwips = pgTopMarginTwips;
            // currWidthTwips holds the usable column height: page height minus those edges, e.g.
            // 15840 - (1440 + 1440) = 12960.
            float currWidthTwips = pgHeightTwips - (pgTopMarginTwips + pgBottomMarginTwips);

            // Every column starts at the same top, and X begins at the left margin.
            for (int colInd = 1; colInd <= wordTextCols.Count; colInd++) {
                rptTextColumn = wordTextCols[colInd];

                ReportColumnsRectF.Add(colInd, new RectangleF(currXPosTwips, currYPosTwips,
                   (float)MeasureConverter.PointsToTwips(rptTextColumn.Width), currWidthTwips));

                // The next X adds this column's width plus the spacing; e.g. from 1440, with a
                // width of 4320 and a gap of 720 twips, the next column starts at 6480.
                currXPosTwips += (float)MeasureConverter.PointsToTwips(rptTextColumn.Width + wordTextCols.Spacing);
                if (rptTextColumn != null) {
                    NAR(rptTextColumn);
                    rptTextColumn = null;
                }
            }

            // The remaining Word objects are passed to NAR and their variables nulled before
            // returning.
            if (wordDocRange != null) {
                NAR(wordDocRange);
                wordDocRange = null;
            }
            if (rptTextColumn != null) {
                NAR(rptTextColumn);
                rptTextColumn = null;
            }
            if (wordTextCols != null) {
                NAR(wordTextCols);
                wordTextCols = null;
            }
            if (wordPageSetup != null) {
                NAR(wordPageSetup);
                wordPageSetup = null;
            }

            return ReportColumnsRectF;
        }
    }

}
