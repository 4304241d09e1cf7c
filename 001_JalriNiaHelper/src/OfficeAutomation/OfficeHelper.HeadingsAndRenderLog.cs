/*
 * Two Word automation routines work on a document through a shared OfficeApps instance.
 * InsertRepeatingHeadings places a heading table, given as WordML, just before a chosen table; it
 * hands the live range, tables, table and paragraph objects back through ref parameters.
 * FillRenderLog opens a prepared document and fills in the unset page numbers and twip coordinates
 * of render-log entries. It finds start and end tokens or titled inline pictures, reads
 * page-relative positions from Word, then closes the document and deletes the file.
 * MakeRangeHidden and FindImagesInRange are helpers to FillRenderLog, and GetStoryRangeType maps a
 * component to a Word story.
 */
using System;
using System.Collections.Generic;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using Word = Microsoft.Office.Interop.Word;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        /// <summary>
        /// The ref parameters carry Word objects in both directions: each incoming object is passed
        /// to NAR and nulled before it is replaced. On return the caller holds the new range,
        /// tables, table and paragraph, and the range is collapsed at the end of the inserted
        /// heading table. Collections are indexed from 1, so mainTabIdx 1 means the first table in
        /// the document content.
        /// </summary>
        public static void InsertRepeatingHeadings(OfficeApps msApps, string headWordML, ref Word.Document wordDoc,
            ref Word.Range wordRange, ref Word.Tables wordTables, ref Word.Table wordTable, ref Word.Paragraph wordPara,
            int mainTabIdx, bool repeatH, bool repeatPH)
        {
            // The first branch runs only for the first table when at least one repeat flag is off:
            // mainTabIdx 1 with repeatH true and repeatPH false takes it. mainTabIdx 2 takes the
            // else branch whatever the flags are.
            if (mainTabIdx == 1 && (!repeatH || !repeatPH))
            {
                if (wordRange != null)
                {
                    NAR(wordRange);
                    wordRange = null;
                }
                if (wordTables != null)
                {
                    NAR(wordTables);
                    wordTables = null;
                }
                if (wordTable != null)
                {
                    NAR(wordTable);
                    wordTable = null;
                }

                // The main table is looked up fresh from the whole document content, so the table
                // reference passed in is not used for positioning.
                wordRange = wordDoc.Content;
                wordTables = wordRange.Tables;
                wordTable = wordTables[mainTabIdx];

                // A document with at most one section gets a continuous section break inserted at
                // the main table's range, so section 1 exists as a separate section ahead of the
                // table.
                if (wordDoc.Sections.Count <= 1)
                {
                    if (wordRange != null)
                    {
                        NAR(wordRange);
                        wordRange = null;
                    }
                    wordRange = wordTable.Range;
                    wordRange.InsertBreak(ref msApps._sectionBreakContinuous);
                }

                if (wordRange != null)
                {
                    NAR(wordRange);
                    wordRange = null;
                }
                // Collapsing the first section's range to its start gives an insertion point at
                // the very beginning of the document.
                wordRange = wordDoc.Sections[1].Range;
                wordRange.Collapse(ref msApps._collapseStart);

                // Font settings on the collapsed point make text typed there hidden and 1 point
                // high, so the inserted paragraph mark takes up almost no space.
                wordRange.Font.Hidden = 1;
                wordRange.Font.Size = 1;

                // Both ends move back by one character, keeping the range empty; Start goes first
                // so it never passes End.
                wordRange.Start -= 1;
                wordRange.End -= 1;

                // The paragraph mark inserted here is the point where the heading WordML is placed
                // below.
                wordRange.InsertBefore("\r");
            }
            else
            {
                if (wordRange != null)
                {
                    NAR(wordRange);
                    wordRange = null;
                }
                if (wordTables != null)
                {
                    NAR(wordTables);
                    wordTables = null;
                }
                if (wordTable != null)
                {
                    NAR(wordTable);
                    wordTable = null;
                }

                wordRange = wordDoc.Content;
                wordTables = wordRange.Tables;
                wordTable = wordTables[mainTabIdx];

                if (wordRange != null)
                {
                    NAR(wordRange);
                    wordRange = null;
                }
                // Starting from the table range, both ends step back one character to land just
                // before the table, and the range then collapses to its start.
                wordRange = wordTable.Range;
                wordRange.Start -= 1;
                wordRange.End -= 1;
                wordRange.Collapse(ref msApps._collapseStart);
                // Two paragraph marks are inserted, and the range grows to cover them, so the
                // hidden, 1-point font then applies to both marks.
                wordRange.InsertBefore("\r\r");
                wordRange.Font.Hidden = 1;
                wordRange.Font.Size = 1;
                // After collapsing to the first mark, End is advanced before Start so Start never
                // exceeds End; this leaves an empty range between the two new marks.
                wordRange.Collapse(ref msApps._collapseStart);
                wordRange.End += 1;
                wordRange.Start += 1;
            }

            // The heading WordML goes in at the prepared point, and wordRange then covers the
            // inserted content.
            wordRange.InsertXML(headWordML, ref msApps._missing);

            if (wordTables != null)
            {
                NAR(wordTables);
                wordTables = null;
            }
            if (wordTable != null)
            {
                NAR(wordTable);
                wordTable = null;
            }
            // The first table inside the inserted range is taken to be the heading table that the
            // WordML contained.
            wordTables = wordRange.Tables;
            wordTable = wordTables[1];
            if (wordRange != null)
            {
                NAR(wordRange);
                wordRange = null;
            }
            // Collapsing to the end of the heading table gives a point in the paragraph that
            // follows it, and that paragraph is fetched next.
            wordRange = wordTable.Range;
            wordRange.Collapse(ref msApps._collapseEnd);
            if (wordPara != null)
            {
                NAR(wordPara);
                wordPara = null;
            }
            wordPara = wordRange.Paragraphs[1];
            if (wordRange != null)
            {
                NAR(wordRange);
                wordRange = null;
            }
            // The paragraph after the heading table is deleted so the heading table sits directly
            // against what follows.
            wordRange = wordPara.Range;
            wordRange.Delete(ref msApps._missing, ref msApps._missing);
            if (wordRange != null)
            {
                NAR(wordRange);
                wordRange = null;
            }
            // The final range is left collapsed just after the heading table so the caller can
            // keep working from there.
            wordRange = wordTable.Range;
            wordRange.Collapse(ref msApps._collapseEnd);
        }

        /// <summary>
        /// Only entries with a -1 sentinel in xTwips, yTwips, hTwips or PageNo are measured; values
        /// already set are kept. docFile is deleted at the end in every case, including when
        /// renderLog is null, and it is not reopened or saved.
        /// </summary>
        public static void FillRenderLog(OfficeApps msApps, RenderLogHelper.RenderLog renderLog, DRAROVIOSection drarovioSection,
            string docFile, ReportDetails reportDetails)
        {
            if (renderLog != null)
            {
                // ba holds the index of the first incomplete entry, or -1 when all are complete.
                // For example, if entries 0 to 2 are filled and entry 3 has yTwips -1, then ba is
                // 3 and measuring starts there.
                int rowCount = renderLog.GetLogCount(), ba = -1;
                RenderLogHelper.RenderLogEntry entry;

                // Check if the entries already contain the calculations
                for (int i = 0; i < rowCount; i++)
                {
                    entry = renderLog.GetEntry(i);
                    if (entry.Position.xTwips == -1 || entry.Position.yTwips == -1 || entry.Position.hTwips == -1 ||
                        entry.PageNo == -1)
                    {
                        ba = i;
                        break;
                    }
                }

                // No Word document is opened at all when every entry already has its values.
                if (ba != -1)
                {
                    // Remember the window state of the word application
                    Word.WdWindowState applicationState = msApps.GetNewWordApp().WindowState;
                    // The window state is read first and then forced to maximized; the finally
                    // block puts the saved state back even when measuring throws.
                    msApps.GetNewWordApp().WindowState = Word.WdWindowState.wdWindowStateMaximize;

                    Word.Document wordDoc = null;
                    Word.Range wordRange = null;
                    Word.Shapes wordShapes = null;
                    Word.Shape wordShape = null;
                    Word.PageSetup wordPageSetup = null;
                    try
                    {
                        // PrepareWordDoc is passed the file and true, and the document it returns
                        // is closed in the finally block.
                        wordDoc = PrepareWordDoc(msApps, docFile, true);

                        float pg;
                        float yp;
                        float ylp;
                        int rdpg;
                        int endRangeRdpg;
                        string startToken;
                        string endToken;
                        // Story types listed here have already been searched for pictures, so
                        // FindImagesInRange runs at most once per story type for each call.
                        List<Word.WdStoryType> checkedStoryTypes = new List<Word.WdStoryType>();
                        // CheckForRestart runs before each entry from ba onward; entries after ba
                        // that are already complete are skipped by the -1 test below.
                        for (int s = ba; s < rowCount; s++)
                        {
                            // Check if the application needs to be restarted because of memory issues
                            RestartHelper.CheckForRestart();

                            // A footnote entry with no width gets the page width minus the left
                            // and right indents. For example, 11906 - 1440 - 1440 gives a wTwips
                            // of 9026.
                            entry = renderLog.GetEntry(s);

                            // Reset the wTwips value if not set, as must be excluding page borders size
                            if (entry.Type == RenderLogHelper.RenderType.PageFootnotes && entry.Position.wTwips == -1)
                                entry.Position.wTwips = drarovioSection.PWtTwips - drarovioSection.LIndTwips - drarovioSection.RIndTwips;

                            if (entry.Position.xTwips == -1 || entry.Position.yTwips == -1 || entry.Position.hTwips == -1 || entry.PageNo == -1)
                            {
                                Word.WdStoryType storyRangeType;
                                // Footnote entries are searched in the footnotes story and all
                                // other entries in the main text story; HTML images therefore
                                // always use the main text story.
                                if (entry.Type == RenderLogHelper.RenderType.PageFootnotes)
                                    storyRangeType = Word.WdStoryType.wdFootnotesStory;
                                else if (entry.Component._parent is DRAROVIOArea)
                                    storyRangeType = Word.WdStoryType.wdMainTextStory;
                                else
                                    storyRangeType = Word.WdStoryType.wdMainTextStory;

                                // One picture entry triggers a scan that resolves every HTMLImage
                                // entry in that story at once, and later picture entries rely on
                                // that scan.
                                if (entry.Type == RenderLogHelper.RenderType.HTMLImage)
                                {
                                    if (!checkedStoryTypes.Contains(storyRangeType))
                                    {
                                        FindImagesInRange(wordDoc, storyRangeType, renderLog.GetEntriesOfType(RenderLogHelper.RenderType.HTMLImage));
                                        checkedStoryTypes.Add(storyRangeType);
                                    }
                                }
                                else
                                {
                                    // Text entries are located by a marker made of "START" plus
                                    // the entry token; on a match FindTextInRange leaves wordRange
                                    // on the found text.
                                    startToken = "START" + entry.Token;
                                    bool startMatch = FindTextInRange(wordDoc, startToken, msApps, ref wordRange, storyRangeType);

                                    if (startMatch)
                                    {
                                        // Vertical position, horizontal position and page number
                                        // are read from Word in points or page numbers while the
                                        // global mutex is held.
                                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                        {
                                            // returns appropriate values
                                            yp = (float)wordRange.get_Information(Word.WdInformation.wdVerticalPositionRelativeToPage);
                                            pg = (float)wordRange.get_Information(Word.WdInformation.wdHorizontalPositionRelativeToPage);
                                            rdpg = (int)wordRange.get_Information(Word.WdInformation.wdActiveEndPageNumber);
                                        }
                                        // The start marker is extended by one character and
                                        // hidden, and the document is repaginated so later
                                        // positions are read from the updated layout.
                                        wordRange.End += 1;  // get it to go to the next character without selecting it
                                        MakeRangeHidden(wordRange);

                                        // Reset the range to the whole document in case the footnote takes more pages
                                        wordDoc.Repaginate();

                                        // Set the page number
                                        if (entry.PageNo == -1)
                                            entry.PageNo = rdpg;

                                        // Set x and y twips
                                        if (entry.Position.xTwips == -1)
                                            entry.Position.xTwips = MeasureConverter.PointsToTwips(pg);
                                        if (entry.Position.yTwips == -1)
                                            entry.Position.yTwips = MeasureConverter.PointsToTwips(yp);

                                        // Set the height if it isn't already set (ie. for footnotes)
                                        if (entry.Position.hTwips == -1)
                                        {
                                            // Height comes from a second marker, "END" plus the
                                            // token, and is measured as the vertical distance from
                                            // the start marker.
                                            endToken = "END" + entry.Token;
                                            bool endMatch = FindTextInRange(wordDoc, endToken, msApps, ref wordRange, storyRangeType);

                                            if (endMatch)
                                            {
                                                // retCount starts at 1, so the loop measures at most
                                                // twice. A first failure raises it to 2 and sets the
                                                // footer distance to 0; a second failure raises it
                                                // to 3 and gives up.
                                                int retCount = 1;
                                                bool allowExit = false;
                                                float? pgFoot = null;

                                                while (!allowExit)
                                                {
                                                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                                    {
                                                        ylp = (float)wordRange.get_Information(Word.WdInformation.wdVerticalPositionRelativeToPage);
                                                        endRangeRdpg = (int)wordRange.get_Information(Word.WdInformation.wdActiveEndPageNumber);
                                                    }
                                                    entry.Position.xTwips = MeasureConverter.PointsToTwips(pg);
                                                    // A height is accepted only when both markers are on
                                                    // the same page, the end is not above the start, and
                                                    // neither position is negative. For example, start
                                                    // 100 pt and end 160 pt on page 4 gives 60 points to
                                                    // PointsToTwips.
                                                    if (rdpg == endRangeRdpg && ylp >= yp && ylp >= 0 && yp >= 0)
                                                    {
                                                        // xTwips is written again from pg on every pass,
                                                        // which overwrites any value the entry already had.
                                                        entry.Position.hTwips = MeasureConverter.PointsToTwips(ylp - yp);
                                                        wordRange.End += 1;  // get it to go to the next character without selecting it
                                                        MakeRangeHidden(wordRange);

                                                        // Reset the range to the whole document in case the footnote takes more pages
                                                        wordDoc.Repaginate();

                                                        allowExit = true;
                                                    }
                                                    else
                                                    {
                                                        // Both failure paths hide the end marker and
                                                        // repaginate, so the marker is hidden whether or not
                                                        // a height was found.
                                                        retCount++;
                                                        if (retCount > 2)
                                                        {
                                                            // We have taken too long to find the height - it is something serious
                                                            log.Warn("Could not calculate height for token " + entry.Token + ": " + reportDetails);
                                                            wordRange.End += 1;  // get it to go to the next character without selecting it
                                                            MakeRangeHidden(wordRange);

                                                            // Reset the range to the whole document in case the footnote takes more pages
                                                            wordDoc.Repaginate();

                                                            allowExit = true;
                                                        }
                                                        else
                                                        {
                                                            // try setting the page's footer distance int the hope that the page turns bigger
                                                            try
                                                            {
                                                                if (wordPageSetup != null)
                                                                {
                                                                    NAR(wordPageSetup);
                                                                    wordPageSetup = null;
                                                                }
                                                                // The original footer distance is saved in pgFoot
                                                                // before it is set to 0, and the page is remeasured
                                                                // after repagination.
                                                                wordPageSetup = wordRange.PageSetup;
                                                                pgFoot = wordPageSetup.FooterDistance;
                                                                wordPageSetup.FooterDistance = 0;
                                                                wordDoc.Repaginate();
                                                            }
                                                            catch (Exception e)
                                                            {
                                                                // A failure to change the footer is only logged, and
                                                                // the loop continues to the next measurement.
                                                                log.WarnFormat("Could not set the footer Distance for token [{0}] as the page's height is null.", entry.Token, e);
                                                            }
                                                        }
                                                    }
                                                }

                                                // A footer distance that was changed is restored
                                                // after the loop and the document is repaginated
                                                // again.
                                                if (pgFoot != null)
                                                {
                                                    wordPageSetup.FooterDistance = pgFoot.Value;
                                                    wordDoc.Repaginate();
                                                }
                                            }
                                            else
                                            {
                                                // A missing end marker is logged unless the entry's
                                                // component type is TableOfContents.
                                                if (entry.Component == null ||
                                                    (entry.Component.Type != "TableOfContents" && entry.Component.Type != "TableOfContents"))
                                                    log.Warn(endToken + " token not found in " + reportDetails);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // A missing start marker leaves all of the entry's
                                        // sentinel values at -1.
                                        log.Warn(startToken + " token not found in " + reportDetails);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Any exception stops processing of the remaining entries; it is logged
                        // and then passed to CheckForOfficeError.
                        log.Error("Error filling out render log coordinated.  Contact support: " + e.Message, e);
                        RestartHelper.CheckForOfficeError(e);
                    }
                    finally
                    {
                        // In the finally block the window state is restored, and the document is
                        // closed with msApps._false as the SaveChanges argument. Every object that
                        // was created is then passed to NAR.
                        msApps.GetNewWordApp().WindowState = applicationState;
                        if (wordDoc != null)
                        {
                            wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                            NAR(wordDoc);
                            wordDoc = null;
                        }
                        if (wordPageSetup != null)
                        {
                            NAR(wordPageSetup);
                            wordPageSetup = null;
                        }
                        if (wordShape != null)
                        {
                            NAR(wordShape);
                            wordShape = null;
                        }
                        if (wordShapes != null)
                        {
                            NAR(wordShapes);
                            wordShapes = null;
                        }
                        if (wordRange != null)
                        {
                            NAR(wordRange);
                            wordRange = null;
                        }
                    }

                }
            }

            // The file is deleted even when nothing was measured or an exception was caught above.
            UtilityHelper.DeleteFile(docFile);
        }

        /// <summary>
        /// The Font object is fetched separately so that it can be passed to NAR in the finally
        /// block, even if setting Hidden throws.
        /// </summary>
        private static void MakeRangeHidden(Word.Range wordRange)
        {
            Word.Font wordFont = null;
            try
            {
                wordFont = wordRange.Font;
                wordFont.Hidden = -1;
            }
            finally
            {
                if (wordFont != null)
                {
                    NAR(wordFont);
                    wordFont = null;
                }
            }
        }

        /// <summary>
        /// Inline pictures in one story are matched to image entries by comparing each picture's
        /// Title with the entry's PartNo as a string. For example, PartNo 7 matches Title "7". Only
        /// PageNo, xTwips and yTwips are filled; hTwips is not touched.
        /// </summary>
        private static void FindImagesInRange(Word.Document wordDoc, Word.WdStoryType storyType, List<RenderLogHelper.RenderLogEntry> imageEntries)
        {
            Word.StoryRanges storyRanges = null;
            Word.InlineShapes wordShapes = null;
            Word.InlineShape wordShape = null;
            Word.Shape shape = null;
            Word.Range fullRange = null;
            Word.Range storyRange = null;
            try
            {
                storyRanges = wordDoc.StoryRanges;
                // The story range for the requested type is taken from the document's StoryRanges
                // collection.
                fullRange = storyRanges[storyType];

                wordShapes = fullRange.InlineShapes;
                // Count is read again on each pass, and indexing runs from 1 to match Word
                // collections.
                for (int s = 1; s <= wordShapes.Count; s++)
                {
                    if (wordShape != null)
                    {
                        NAR(wordShape);
                        wordShape = null;
                    }
                    wordShape = wordShapes[s];
                    // Inline shapes that are not pictures are skipped, and so are pictures whose
                    // title matches no entry.
                    if (wordShape.Type == Word.WdInlineShapeType.wdInlineShapePicture)
                    {
                        string imgName = wordShape.Title;
                        var entry = imageEntries.Find(delegate(RenderLogHelper.RenderLogEntry logEntry) { return logEntry.PartNo.ToString() == imgName; });

                        if (entry != null)
                        {
                            if (storyRange != null)
                            {
                                NAR(storyRange);
                                storyRange = null;
                            }
                            storyRange = wordShape.Range;

                            // The page number is read from the end of the picture's own range.
                            entry.PageNo = (int)storyRange.get_Information(Word.WdInformation.wdActiveEndPageNumber);

                            if (shape != null)
                            {
                                NAR(shape);
                                shape = null;
                            }
                            // The picture is briefly converted to a floating shape anchored
                            // relative to the page, so Left and Top give page coordinates in
                            // points.
                            shape = wordShape.ConvertToShape();
                            shape.RelativeHorizontalPosition = Word.WdRelativeHorizontalPosition.wdRelativeHorizontalPositionPage;
                            shape.RelativeVerticalPosition = Word.WdRelativeVerticalPosition.wdRelativeVerticalPositionPage;
                            entry.Position.xTwips = MeasureConverter.PointsToTwips(shape.Left);
                            entry.Position.yTwips = MeasureConverter.PointsToTwips(shape.Top);
                            // The shape is converted back to inline after its position is read.
                            shape.ConvertToInlineShape();
                        }
                    }
                }
            }
            finally
            {
                if (wordShapes != null)
                {
                    NAR(wordShapes);
                    wordShapes = null;
                }
                if (wordShape != null)
                {
                    NAR(wordShape);
                    wordShape = null;
                }
                if (shape != null)
                {
                    NAR(shape);
                    shape = null;
                }
                if (storyRange != null)
                {
                    NAR(storyRange);
                    storyRange = null;
                }
                if (fullRange != null)
                {
                    NAR(fullRange);
                    fullRange = null;
                }
                if (storyRanges != null)
                {
                    NAR(storyRanges);
                    storyRanges = null;
                }
            }
        }

        /// <summary>
        /// A null component, or one whose parent is neither a header/footer nor an area, maps to
        /// the main text story. Under a header/footer parent, "E" selects the even-pages story and
        /// "F" the first-page story. Any other value, including null, selects the primary story,
        /// and isHeader chooses header or footer.
        /// </summary>
        private static Word.WdStoryType GetStoryRangeType(string headerFooterType, DRAROVIOComponent drarovioComp)
        {
            Word.WdStoryType storyRangeType = Word.WdStoryType.wdMainTextStory;
            if (drarovioComp != null)
            {
                if (drarovioComp._parent is DRAROVIOHeaderFooter)
                {
                    bool isHeader = (drarovioComp._parent as DRAROVIOHeaderFooter).isHeader;

                    switch (headerFooterType)
                    {
                        case ("E"):
                            storyRangeType = isHeader ? Word.WdStoryType.wdEvenPagesHeaderStory : Word.WdStoryType.wdEvenPagesFooterStory;
                            break;
                        case ("F"):
                            storyRangeType = isHeader ? Word.WdStoryType.wdFirstPageHeaderStory : Word.WdStoryType.wdFirstPageFooterStory;
                            break;
                        default:
                            storyRangeType = isHeader ? Word.WdStoryType.wdPrimaryHeaderStory : Word.WdStoryType.wdPrimaryFooterStory;
                            break;
                    }
                }
                else if (drarovioComp._parent is DRAROVIOArea)
                {
                    // A component whose parent is a DRAROVIOArea is located in the text frame
                    // story.
                    storyRangeType = Word.WdStoryType.wdTextFrameStory;
                }
            }
            return storyRangeType;
        }
    }
}
