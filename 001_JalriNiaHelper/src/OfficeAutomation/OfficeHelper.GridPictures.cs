/*
 * Drives Excel, Word and PowerPoint through COM interop to tidy grid output and to turn grid
 * documents or EPS files into images. AdjustXLColumns auto-fits numeric-looking columns of a
 * workbook. SaveWordRangeToPicture and SaveEPSFileToEMF put content into a scratch Word document,
 * save it beside the target image and pass it to OpenXMLHelper for extraction. The
 * SavePPTGridToEMF variants embed a batch of grid files as OLE objects in one new PowerPoint
 * slide, Word document or Excel sheet, and ActivatePPTGrids opens the embedded Word objects of a
 * presentation. The workbook and presentation are cached on OfficeApps (_chartBook, _pptPres) so
 * calls with keepOpen set reuse them; a call with keepOpen cleared saves, closes and clears the
 * cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Settings;
using MSExcel = Microsoft.Office.Interop.Excel;
using MSPowerPoint = Microsoft.Office.Interop.PowerPoint;
using MSWord = Microsoft.Office.Interop.Word;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        /// <summary>
        /// Auto-fits, sheet by sheet, the columns whose ColumnTypes entry is "A" and whose sampled
        /// data is not mostly text. The workbook comes from msApps._chartBook or is opened from
        /// inFilePath and stored there, so several calls with keepOpen true share one open
        /// workbook. Only the last call, with keepOpen false, saves and closes it. Columns are
        /// matched by position: the first ColumnTypes entry is Excel column 1, the second column 2,
        /// and so on.
        /// </summary>
        public static void AdjustXLColumns(
            OfficeApps msApps,
            string inFilePath,
            List<ExcelColumnMap> gridColTypes,
            bool keepOpen)
        {
            MSExcel.Application excelApp = msApps.GetNewExcelApp();
            MSExcel.Workbooks excelWorkbooks = null;
            MSExcel.Workbook excelWorkbook = null;
            MSExcel.Sheets worksheets = null;
            MSExcel.Worksheet sheet = null;
            MSExcel.Range cells = null;
            MSExcel.Range testCell = null;
            MSExcel.Range selectedColumn = null;
            MSExcel.Range fullColumnTargetRange = null;
            try
            {
                // A workbook cached by an earlier keepOpen call is reused as is, and inFilePath is
                // ignored; excelWorkbooks stays null on this path, so the finally block has no
                // Workbooks collection to release.
                if (msApps._chartBook != null)
                {
                    excelWorkbook = msApps._chartBook;
                }
                else
                {
                    excelWorkbooks = excelApp.Workbooks;
                    excelWorkbook = OfficeHelper.OpenWorkbook(msApps, inFilePath, excelWorkbooks, false);
                    // Cached immediately after opening, so the finally block can still find and
                    // clear it if a later step throws.
                    msApps._chartBook = excelWorkbook;
                }
                worksheets = excelWorkbook.Worksheets;
                // Held as object because the COM Cells indexer takes object arguments; it keeps
                // the last sampled row after the sampling loop ends.
                object row = 1;
                foreach (ExcelColumnMap excelColumnMap in gridColTypes)
                {
                    // A map with LastRow of 1 or less has no data row below the header, so nothing
                    // is sampled or fitted on that sheet.
                    if (excelColumnMap.LastRow > 1)
                    {
                        sheet = (MSExcel.Worksheet)worksheets[excelColumnMap.SheetName];
                        cells = sheet.Cells;
                        List<int> textColumns = new List<int>();
                        // Only the first data rows are inspected. With LastRow 50 the cap gives
                        // 20, so rows 2 through 20, nineteen cells per column, are sampled; with
                        // LastRow 5 only rows 2 to 5 are read.
                        int lastSampledRow = excelColumnMap.LastRow;
                        if (lastSampledRow > 20)
                            lastSampledRow = 20;
                        int columnNumber = 1;
                        foreach (string columnType in excelColumnMap.ColumnTypes)
                        {
                            // Boxed column index for the COM indexer; columnNumber advances once
                            // per ColumnTypes entry, whatever the type string is.
                            object col = columnNumber;
                            int textCount = 0;
                            int numericCount = 0;
                            // Starts at 2 so the header row in row 1 never counts as text.
                            for (int index = 2; index <= lastSampledRow; ++index)
                            {
                                row = index;
                                testCell = (MSExcel.Range)cells[row, col];
                                object value2 = testCell.Value2;
                                // Empty cells give a null Value2 and count toward neither total,
                                // so a column that is empty in every sampled row ends with 0 and
                                // 0.
                                if (value2 != null)
                                {
                                    // Any value whose string form parses as a double counts as
                                    // numeric, including numbers Excel already holds as doubles
                                    // and numeric text such as "12.5"; everything else, such as
                                    // "N/A", counts as text.
                                    if (double.TryParse(value2.ToString(), out double _))
                                        ++numericCount;
                                    else
                                        ++textCount;
                                }
                            }
                            // Text must strictly outnumber numbers. With 10 text and 9 numeric
                            // cells the column is skipped, while a 9 to 9 tie, or an all-empty
                            // column, is still eligible for fitting.
                            if (textCount > numericCount)
                                textColumns.Add(columnNumber);
                            ++columnNumber;
                        }
                        int fitColumnNumber = 1;
                        // Second pass over the same ColumnTypes list, so fitColumnNumber lines up
                        // with the columnNumber values collected in textColumns.
                        foreach (string columnType in excelColumnMap.ColumnTypes)
                        {
                            // Only "A" columns that were not classed as text are fitted; other
                            // type strings are left at their current width.
                            if (columnType == "A" && !textColumns.Contains(fitColumnNumber))
                            {
                                // The previous cell and column wrappers go to NAR before being
                                // replaced, so only the current ones are held while looping.
                                if (testCell != null)
                                {
                                    OfficeHelper.NAR(testCell);
                                    testCell = null;
                                }
                                if (selectedColumn != null)
                                {
                                    OfficeHelper.NAR(selectedColumn);
                                    selectedColumn = null;
                                }
                                object col = fitColumnNumber;
                                // Reuses whatever row the sampling loop left behind,
                                // lastSampledRow when at least one row was sampled. EntireColumn
                                // is the same for any row in that column, so the row only has to
                                // be a valid index.
                                testCell = (MSExcel.Range)cells[row, col];
                                selectedColumn = testCell.EntireColumn;
                                selectedColumn.AutoFit();
                            }
                            ++fitColumnNumber;
                        }
                    }
                }
                // With keepOpen true nothing is saved here; the workbook stays open in _chartBook
                // with its new widths until a later call saves it.
                if (!keepOpen)
                    excelWorkbook.Save();
            }
            finally
            {
                // Close passes false for SaveChanges, because the save already happened in the try
                // block. If the try failed before saving, the width changes are dropped.
                if (excelWorkbook != null && !keepOpen)
                {
                    // The close runs under the shared global mutex, matching the open and close
                    // steps elsewhere in this class.
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        excelWorkbook.Close(false, msApps._missing, msApps._missing);
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    OfficeHelper.NAR(excelWorkbook);
                    excelWorkbook = null;
                    // The cached reference is handed to NAR and cleared as well, so the next call
                    // opens the workbook afresh instead of reusing a closed one.
                    if (msApps._chartBook != null)
                    {
                        OfficeHelper.NAR(msApps._chartBook);
                        msApps._chartBook = null;
                    }
                }
                // Interface wrappers are given to NAR whether or not keepOpen is set, because each
                // call fetches them again from the workbook.
                if (excelWorkbooks != null)
                {
                    OfficeHelper.NAR(excelWorkbooks);
                    excelWorkbooks = null;
                }
                if (worksheets != null)
                {
                    OfficeHelper.NAR(worksheets);
                    worksheets = null;
                }
                if (sheet != null)
                {
                    OfficeHelper.NAR(sheet);
                    sheet = null;
                }
                if (testCell != null)
                {
                    OfficeHelper.NAR(testCell);
                    testCell = null;
                }
                if (selectedColumn != null)
                {
                    OfficeHelper.NAR(selectedColumn);
                    selectedColumn = null;
                }
                if (fullColumnTargetRange != null)
                {
                    OfficeHelper.NAR(fullColumnTargetRange);
                    fullColumnTargetRange = null;
                }
                if (cells != null)
                {
                    OfficeHelper.NAR(cells);
                    cells = null;
                }
            }
        }

        /// <summary>
        /// Renders a Word range as a picture in three stages. The range is copied and pasted with
        /// PasteSpecial, in the format held in msApps._pasteEnhancedMetafile, into a new blank
        /// document. That document is saved as imgFilePath plus ".docx", and
        /// OpenXMLHelper.ExtractImageFromWordFile then writes the image to imgFilePath. The
        /// temporary document is deleted even when extraction fails.
        /// </summary>
        public static void SaveWordRangeToPicture(
            OfficeApps msApps,
            MSWord.Range wordRange,
            string imgFilePath)
        {
            // For an imgFilePath of "grid.emf" the scratch document is "grid.emf.docx", in the
            // same folder as the image.
            string DOC_TEMP_FILE = imgFilePath + ".docx";
            // Removes any image left by an earlier run before a new one is produced.
            UtilityHelper.DeleteFile(imgFilePath);
            MSWord.Application wordApp = msApps.GetNewWordApp();
            MSWord.Documents wordDocs = null;
            MSWord.Document wordDoc = null;
            MSWord.Range target = null;
            MSWord.StoryRanges storyRanges = null;
            try
            {
                try
                {
                    wordDocs = wordApp.Documents;
                    // Adding a document runs under the global mutex, the same lock used around the
                    // other document opens and closes here.
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        wordDoc = wordDocs.Add(ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    storyRanges = wordDoc.StoryRanges;
                    // Pasting goes to the start of the new document's main text story.
                    target = storyRanges[MSWord.WdStoryType.wdMainTextStory];
                    target.Collapse(ref msApps._collapseStart);
                    // An empty range gets a single space written into it, changing the caller's
                    // document, so that Copy always has content to place on the clipboard.
                    if (wordRange.End == wordRange.Start)
                        wordRange.Text = " ";
                    // Copy and paste are tried up to 10 times, 100 ms apart, before the last
                    // exception is thrown to the caller.
                    int attemptsLeft = 10;
                    while (attemptsLeft > 0)
                    {
                        try
                        {
                            // The lock is held across both Copy and PasteSpecial, so no other
                            // thread taking the same lock can put its own copy on the clipboard
                            // between the two steps.
                            object copyPasteMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                            Monitor.Enter(copyPasteMutex);
                            try
                            {
                                wordRange.Copy();
                                target.PasteSpecial(ref msApps._missing, ref msApps._missing, ref msApps._floatOverText, ref msApps._false, ref msApps._pasteEnhancedMetafile, ref msApps._missing, ref msApps._missing);
                                // Reaching this line ends the retry loop after a paste that did
                                // not throw.
                                attemptsLeft = 0;
                            }
                            finally
                            {
                                Monitor.Exit(copyPasteMutex);
                            }
                        }
                        catch (Exception ex)
                        {
                            --attemptsLeft;
                            Thread.Sleep(100);
                            // Only after the tenth failure is the exception rethrown; earlier
                            // failures are swallowed and retried.
                            if (attemptsLeft == 0)
                                throw ex;
                        }
                    }
                    // Word's SaveAs takes its file name by ref as an object, so the path is boxed
                    // into a local first.
                    object missing = DOC_TEMP_FILE;
                    wordDoc.SaveAs(ref missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                }
                finally
                {
                    // The scratch document is closed without saving again, since SaveAs already
                    // wrote it; a failed paste also lands here, and the document is discarded.
                    if (wordDoc != null)
                    {
                        object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                        Monitor.Enter(globalMutex);
                        try
                        {
                            wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                        }
                        finally
                        {
                            Monitor.Exit(globalMutex);
                        }
                        OfficeHelper.NAR(wordDoc);
                        wordDoc = null;
                    }
                    if (wordDocs != null)
                    {
                        OfficeHelper.NAR(wordDocs);
                        wordDocs = null;
                    }
                    if (storyRanges != null)
                    {
                        OfficeHelper.NAR(storyRanges);
                        storyRanges = null;
                    }
                    if (target != null)
                    {
                        OfficeHelper.NAR(target);
                        target = null;
                    }
                }
                // Runs only if the inner try finished, because an exception there skips this call
                // and goes straight to the outer finally.
                OpenXMLHelper.ExtractImageFromWordFile(DOC_TEMP_FILE, imgFilePath);
            }
            finally
            {
                // The scratch .docx is removed on success and on failure, leaving only the
                // extracted image.
                UtilityHelper.DeleteFile(DOC_TEMP_FILE);
            }
        }

        /// <summary>
        /// Embeds each file from docFiles as an OLE object on a single blank slide of a new
        /// presentation and saves it as Grids.pptx in the folder of the first file. The outer
        /// finally then deletes that presentation file. An empty list returns before PowerPoint is
        /// touched.
        /// </summary>
        public static void SavePPTGridToEMF2(
            OfficeApps msApps,
            List<RenderLogHelper.RenderLogEntry> docFiles)
        {
            List<RenderLogHelper.RenderLogEntry> logFileList = new List<RenderLogHelper.RenderLogEntry>();
            // Checked before any COM object is created, so an empty batch costs nothing.
            if (docFiles.Count == 0)
                return;
            MSPowerPoint.Presentations presentations = null;
            MSPowerPoint.Presentation presentation = null;
            MSPowerPoint.Slides slides = null;
            MSPowerPoint.Slide slide = null;
            MSPowerPoint.Shapes shapes = null;
            MSPowerPoint.Shape shape = null;
            string str = null;
            try
            {
                try
                {
                    // Creating the presentation, its single blank slide and the Shapes collection
                    // all happens under one hold of the global mutex.
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        presentations = msApps.GetNewPPTApp().Presentations;
                        presentation = presentations.Add();
                        slides = presentation.Slides;
                        slide = slides.Add(1, MSPowerPoint.PpSlideLayout.ppLayoutBlank);
                        shapes = slide.Shapes;
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    foreach (RenderLogHelper.RenderLogEntry docFile in docFiles)
                    {
                        // The output path is taken from the first entry only; later entries in
                        // other folders still go into the same presentation.
                        if (str == null)
                        {
                            FileInfo fileInfo = new FileInfo(docFile.FileName);
                            str = fileInfo.DirectoryName + "\\Grids.pptx";
                        }
                        logFileList.Add(docFile);
                        // The shape from the previous file goes to NAR before the next one is
                        // added, so only one Shape wrapper is held at a time.
                        if (shape != null)
                        {
                            OfficeHelper.NAR(shape);
                            shape = null;
                        }
                        object embedMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                        Monitor.Enter(embedMutex);
                        try
                        {
                            // Each object is placed at 0,0, and -1 for width and height lets
                            // PowerPoint use the object's own size. It is embedded, not linked,
                            // not shown as an icon, and class name "" leaves the type to the file,
                            // so every object stacks on the same spot.
                            shape = shapes.AddOLEObject(0f, 0f, -1f, -1f, "", docFile.FileName, Microsoft.Office.Core.MsoTriState.msoFalse, "", 0, "", Microsoft.Office.Core.MsoTriState.msoFalse);
                            // Unlocking the aspect ratio and scaling both dimensions by 1 relative
                            // to original size resets the object to exactly its native size.
                            shape.LockAspectRatio = Microsoft.Office.Core.MsoTriState.msoFalse;
                            shape.ScaleHeight(1f, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                            shape.ScaleWidth(1f, Microsoft.Office.Core.MsoTriState.msoTrue, Microsoft.Office.Core.MsoScaleFrom.msoScaleFromMiddle);
                            // The full source path is stored as alternative text, which identifies
                            // which grid each shape came from.
                            shape.AlternativeText = docFile.FileName;
                        }
                        finally
                        {
                            Monitor.Exit(embedMutex);
                        }
                    }
                    // Saves in the format held in msApps._savePPTXMLFormat; the third argument,
                    // msoFalse, leaves fonts unembedded.
                    presentation.SaveAs(str, msApps._savePPTXMLFormat, Microsoft.Office.Core.MsoTriState.msoFalse);
                }
                finally
                {
                    if (presentation != null)
                    {
                        object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                        Monitor.Enter(globalMutex);
                        try
                        {
                            // Closed under the lock before the COM wrappers are given to NAR, and
                            // in both the success and the failure path.
                            presentation.Close();
                        }
                        finally
                        {
                            Monitor.Exit(globalMutex);
                        }
                        OfficeHelper.NAR(presentation);
                        presentation = null;
                    }
                    if (shape != null)
                    {
                        OfficeHelper.NAR(shape);
                        shape = null;
                    }
                    if (shapes != null)
                    {
                        OfficeHelper.NAR(shapes);
                        shapes = null;
                    }
                    if (slides != null)
                    {
                        OfficeHelper.NAR(slides);
                        slides = null;
                    }
                    if (slide != null)
                    {
                        OfficeHelper.NAR(slide);
                        slide = null;
                    }
                    if (presentations != null)
                    {
                        OfficeHelper.NAR(presentations);
                        presentations = null;
                    }
                }
            }
            finally
            {
                // Deletes the saved presentation; str is still null if the method failed before
                // reaching the first file.
                UtilityHelper.DeleteFile(str);
            }
        }

        /// <summary>
        /// Embeds each file from docFiles, one after another, as a Word.Document.12 OLE object in a
        /// new Word document and saves it as Grids.docx in the folder of the first file.
        /// OpenXMLHelper.ExtractImagesFromWordFile then gets that file together with the list of
        /// entries that were embedded, and the .docx is deleted afterwards. An empty list returns
        /// before Word is touched.
        /// </summary>
        public static void SavePPTGridToEMF(
            OfficeApps msApps,
            List<RenderLogHelper.RenderLogEntry> docFiles)
        {
            if (OfficeHelper.log.IsDebugEnabled)
                OfficeHelper.log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            List<RenderLogHelper.RenderLogEntry> logFileList = new List<RenderLogHelper.RenderLogEntry>();
            if (docFiles.Count == 0)
                return;
            MSWord.Documents wordDocs = null;
            MSWord.Document wordDoc = null;
            MSWord.Range target = null;
            MSWord.StoryRanges storyRanges = null;
            MSWord.InlineShapes inlineShapes = null;
            MSWord.InlineShape inlineShape = null;
            MSWord.Shapes wordShapes = null;
            MSWord.Shape wordShape = null;
            // Class type passed to AddOLEObject, so each file is embedded as a Word document
            // object whatever its extension.
            object ProgID = "Word.Document.12";
            object FileName;
            string str = null;
            List<string> stringList = new List<string>();
            try
            {
                try
                {
                    wordDocs = msApps.GetNewWordApp().Documents;
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        wordDoc = wordDocs.Add(ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    storyRanges = wordDoc.StoryRanges;
                    target = storyRanges[MSWord.WdStoryType.wdMainTextStory];
                    // The insertion point starts collapsed at the end of the main story of the
                    // blank document.
                    target.Collapse(ref msApps._collapseEnd);
                    inlineShapes = target.InlineShapes;
                    wordShapes = wordDoc.Shapes;
                    foreach (RenderLogHelper.RenderLogEntry docFile in docFiles)
                    {
                        // Checked once per file, before any Office call for it, so a long batch
                        // can react to a restart between files.
                        RestartHelper.CheckForRestart();
                        FileInfo fileInfo = new FileInfo(docFile.FileName);
                        // The output path comes from the first entry; all later files go into the
                        // same Grids.docx.
                        if (str == null)
                            str = fileInfo.DirectoryName + "\\Grids.docx";
                        logFileList.Add(docFile);
                        // Bare file names of every file handled so far; CloseTempWordDocs receives
                        // them in the finally block, including after a failure.
                        stringList.Add(fileInfo.Name);
                        FileName = docFile.FileName;
                        // Each file gets up to 5 embedding attempts, 500 ms apart.
                        int attemptsLeft = 5;
                        // Wrappers from the previous file go to NAR before the retry loop can
                        // replace them.
                        if (wordShape != null)
                        {
                            OfficeHelper.NAR(wordShape);
                            wordShape = null;
                        }
                        if (inlineShape != null)
                        {
                            OfficeHelper.NAR(inlineShape);
                            inlineShape = null;
                        }
                        while (attemptsLeft > 0)
                        {
                            try
                            {
                                if (OfficeHelper.log.IsDebugEnabled)
                                    OfficeHelper.log.Debug("Embedding Grid:" + docFile.FileName);
                                // The collapsed target range is boxed as the Range argument, so
                                // the object is inserted at the current end of the document.
                                object anchor = target;
                                object embedMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                                Monitor.Enter(embedMutex);
                                try
                                {
                                    // Arguments are class type, source file, link false and
                                    // show-as-icon false, so the file's content is embedded and
                                    // not linked to it.
                                    inlineShape = inlineShapes.AddOLEObject(ref ProgID, ref FileName, ref msApps._false, ref msApps._false, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref anchor);
                                }
                                finally
                                {
                                    Monitor.Exit(embedMutex);
                                }
                                // A call that did not throw sets attempts to zero and ends the
                                // loop.
                                attemptsLeft = 0;
                            }
                            catch (COMException ex)
                            {
                                --attemptsLeft;
                                if (attemptsLeft > 0)
                                {
                                    OfficeHelper.log.Warn("COM Exception inserting Word document object.  Will try again:" + docFile.FileName);
                                    Thread.Sleep(500);
                                }
                                else
                                {
                                    OfficeHelper.log.Error("COM Exception inserting Word document object:" + docFile.FileName, ex);
                                    // After the fifth failure the exception goes to
                                    // RestartHelper.CheckForOfficeError before being rethrown.
                                    RestartHelper.CheckForOfficeError(ex);
                                    throw ex;
                                }
                            }
                        }
                        object globalMutex1 = ThreadLockHelper.Instance.GetGlobalMutex();
                        Monitor.Enter(globalMutex1);
                        try
                        {
                            // Extending target by one paragraph and collapsing to its end moves
                            // the insertion point past the object just added, so the next file
                            // lands after it and not on top of it.
                            target.MoveEnd(ref msApps._unitParagraph, ref msApps._missing);
                            target.Collapse(ref msApps._collapseEnd);
                            // Alternative text holds the bare file name, not the full path that
                            // SavePPTGridToEMF2 stores.
                            inlineShape.AlternativeText = new FileInfo(docFile.FileName).Name;
                            // Clearing the undo list after each insert keeps Word from building up
                            // undo history over a long batch.
                            wordDoc.UndoClear();
                        }
                        finally
                        {
                            Monitor.Exit(globalMutex1);
                        }
                    }
                    // FileName is reused, now holding the output path for SaveAs.
                    FileName = str;
                    wordDoc.SaveAs(ref FileName, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                }
                finally
                {
                    if (wordDoc != null)
                    {
                        object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                        Monitor.Enter(globalMutex);
                        try
                        {
                            // Closed with SaveChanges false, because SaveAs already wrote the
                            // file; after a failure the partial document is discarded.
                            wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                        }
                        finally
                        {
                            Monitor.Exit(globalMutex);
                        }
                        OfficeHelper.NAR(wordDoc);
                        wordDoc = null;
                    }
                    if (wordDocs != null)
                    {
                        OfficeHelper.NAR(wordDocs);
                        wordDocs = null;
                    }
                    if (inlineShapes != null)
                    {
                        OfficeHelper.NAR(inlineShapes);
                        inlineShapes = null;
                    }
                    if (inlineShape != null)
                    {
                        OfficeHelper.NAR(inlineShape);
                        inlineShape = null;
                    }
                    if (wordShapes != null)
                    {
                        OfficeHelper.NAR(wordShapes);
                        wordShapes = null;
                    }
                    if (storyRanges != null)
                    {
                        OfficeHelper.NAR(storyRanges);
                        storyRanges = null;
                    }
                    if (target != null)
                    {
                        OfficeHelper.NAR(target);
                        target = null;
                    }
                    // Called last in the inner finally, after the scratch document is closed and
                    // its wrappers are handed to NAR.
                    OfficeHelper.CloseTempWordDocs(msApps, stringList);
                }
                // Reached only when embedding and saving succeeded; the log entries are passed in
                // the same order the objects were inserted.
                OpenXMLHelper.ExtractImagesFromWordFile(str, logFileList);
            }
            finally
            {
                // The combined Grids.docx is removed whether extraction succeeds or throws.
                UtilityHelper.DeleteFile(str);
            }
        }

        /// <summary>
        /// Embeds each file from docFiles as an OLE object on the first sheet of a new Excel
        /// workbook and saves it as Grids.xlsx in the folder of the first file.
        /// OpenXMLHelper.ExtractImagesFromXLFile then gets that file with the list of embedded
        /// entries, and the workbook is deleted afterwards. Retry, restart checks and temp-document
        /// cleanup follow SavePPTGridToEMF.
        /// </summary>
        public static void SavePPTGridToEMF3(
            OfficeApps msApps,
            List<RenderLogHelper.RenderLogEntry> docFiles)
        {
            if (OfficeHelper.log.IsDebugEnabled)
                OfficeHelper.log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            List<RenderLogHelper.RenderLogEntry> logFileList = new List<RenderLogHelper.RenderLogEntry>();
            if (docFiles.Count == 0)
                return;
            MSExcel.Workbooks excelWorkbooks = null;
            MSExcel.Workbook excelWorkbook = null;
            MSExcel.Sheets worksheets = null;
            MSExcel.Worksheet sheet = null;
            MSExcel.OLEObjects workbookOLEObjects = null;
            MSExcel.OLEObject workbookOLEObject = null;
            object Filename;
            int Left;
            string str = null;
            List<string> stringList = new List<string>();
            try
            {
                try
                {
                    msApps.GetNewWordApp();
                    excelWorkbooks = msApps.GetNewExcelApp().Workbooks;
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        excelWorkbook = excelWorkbooks.Add(msApps._missing);
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    worksheets = excelWorkbook.Worksheets;
                    // Objects are placed on the first sheet of the workbook created by
                    // Workbooks.Add.
                    sheet = (MSExcel.Worksheet)worksheets[1];
                    // The sheet's OLEObjects collection is fetched once and reused for every file.
                    workbookOLEObjects = (MSExcel.OLEObjects)sheet.OLEObjects(msApps._missing);
                    // Starts at 10 and grows by 30 after each file. In the Add call below it fills
                    // the position after the fixed 10, which in Excel's argument order is the top
                    // offset, so the first three objects sit at 10, 40 and 70 points.
                    Left = 10;
                    foreach (RenderLogHelper.RenderLogEntry docFile in docFiles)
                    {
                        RestartHelper.CheckForRestart();
                        FileInfo fileInfo = new FileInfo(docFile.FileName);
                        if (str == null)
                            str = fileInfo.DirectoryName + "\\Grids.xlsx";
                        logFileList.Add(docFile);
                        stringList.Add(fileInfo.Name);
                        Filename = docFile.FileName;
                        int attemptsLeft = 5;
                        while (attemptsLeft > 0)
                        {
                            try
                            {
                                // Released inside the retry loop, so a failed attempt does not
                                // leave the previous object's wrapper unreleased before the next
                                // try.
                                if (workbookOLEObject != null)
                                {
                                    OfficeHelper.NAR(workbookOLEObject);
                                    workbookOLEObject = null;
                                }
                                if (OfficeHelper.log.IsDebugEnabled)
                                    OfficeHelper.log.Debug("Embedding Grid:" + docFile.FileName);
                                object globalMutex1 = ThreadLockHelper.Instance.GetGlobalMutex();
                                Monitor.Enter(globalMutex1);
                                try
                                {
                                    // Arguments are class type missing, source file, link false
                                    // and icon false, then the two position values; width and
                                    // height are left to Excel.
                                    workbookOLEObject = workbookOLEObjects.Add(msApps._missing, Filename, msApps._false, msApps._false, msApps._missing, msApps._missing, msApps._missing, 10, Left, msApps._missing, msApps._missing);
                                }
                                finally
                                {
                                    Monitor.Exit(globalMutex1);
                                }
                                attemptsLeft = 0;
                            }
                            catch (COMException ex)
                            {
                                --attemptsLeft;
                                if (attemptsLeft > 0)
                                {
                                    OfficeHelper.log.Warn("COM Exception inserting Word document object.  Will try again:" + docFile.FileName);
                                    Thread.Sleep(500);
                                }
                                else
                                {
                                    OfficeHelper.log.Error("COM Exception inserting Word document object:" + docFile.FileName, ex);
                                    RestartHelper.CheckForOfficeError(ex);
                                    throw ex;
                                }
                            }
                        }
                        // Advances once per file, after all of its attempts succeed.
                        Left += 30;
                    }
                    Filename = str;
                    object globalMutex2 = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex2);
                    try
                    {
                        // Saved explicitly as an Open XML workbook so the file matches the .xlsx
                        // name built above.
                        excelWorkbook.SaveAs(Filename, MSExcel.XlFileFormat.xlOpenXMLWorkbook, msApps._missing, msApps._missing, msApps._missing, msApps._missing, MSExcel.XlSaveAsAccessMode.xlNoChange, msApps._missing, msApps._missing, msApps._missing, msApps._missing, msApps._missing);
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex2);
                    }
                }
                finally
                {
                    if (excelWorkbook != null)
                    {
                        object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                        Monitor.Enter(globalMutex);
                        try
                        {
                            // Closed with SaveChanges false; SaveAs already wrote the file, or the
                            // batch failed and is discarded.
                            excelWorkbook.Close(Microsoft.Office.Core.MsoTriState.msoFalse, msApps._missing, msApps._missing);
                        }
                        finally
                        {
                            Monitor.Exit(globalMutex);
                        }
                        OfficeHelper.NAR(excelWorkbook);
                        excelWorkbook = null;
                    }
                    if (excelWorkbooks != null)
                    {
                        OfficeHelper.NAR(excelWorkbooks);
                        excelWorkbooks = null;
                    }
                    if (worksheets != null)
                    {
                        OfficeHelper.NAR(worksheets);
                        worksheets = null;
                    }
                    if (sheet != null)
                    {
                        OfficeHelper.NAR(sheet);
                        sheet = null;
                    }
                    if (workbookOLEObject != null)
                    {
                        OfficeHelper.NAR(workbookOLEObject);
                        workbookOLEObject = null;
                    }
                    if (workbookOLEObjects != null)
                    {
                        OfficeHelper.NAR(workbookOLEObjects);
                        workbookOLEObjects = null;
                    }
                    // Gets the bare names of every file attempted, as in SavePPTGridToEMF.
                    OfficeHelper.CloseTempWordDocs(msApps, stringList);
                }
                // Reached only after a successful save; str is non-null here because docFiles had
                // at least one entry.
                OpenXMLHelper.ExtractImagesFromXLFile(str, logFileList);
            }
            finally
            {
                // Grids.xlsx is deleted on both success and failure.
                UtilityHelper.DeleteFile(str);
            }
        }

        /// <summary>
        /// For every embedded OLE shape whose ProgID starts with "word.document", on every slide,
        /// switches the first window to slide view, goes to that slide, runs verb 1 on the object
        /// and then clears the selection. The presentation is taken from msApps._pptPres or opened
        /// through PreparePPTDoc and cached there. Only a call with keepOpen false saves, closes
        /// and clears it.
        /// </summary>
        public static void ActivatePPTGrids(OfficeApps msApps, string filePath, bool keepOpen)
        {
            MSPowerPoint.Presentation presentation = null;
            MSPowerPoint.Presentations presentations = null;
            MSPowerPoint.Slides pptSlides = null;
            MSPowerPoint.Slide pptSlide = null;
            MSPowerPoint.Shapes pptShapes = null;
            MSPowerPoint.Shape pptShape = null;
            MSPowerPoint.OLEFormat oleFormat = null;
            MSPowerPoint.DocumentWindows windows = null;
            MSPowerPoint.DocumentWindow window = null;
            MSPowerPoint.View view = null;
            MSPowerPoint.Selection selection = null;
            try
            {
                msApps.GetNewWordApp();
                // A cached presentation is reused and filePath is ignored; presentations stays
                // null on this path.
                if (msApps._pptPres != null)
                {
                    presentation = msApps._pptPres;
                }
                else
                {
                    presentations = msApps.GetNewPPTApp().Presentations;
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        // The open runs under the global mutex, like the other open and close
                        // steps in this class.
                        presentation = OfficeHelper.PreparePPTDoc(msApps, filePath, false, true);
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    msApps._pptPres = presentation;
                }
                windows = presentation.Windows;
                // All view changes go through the presentation's first window, which must exist;
                // PowerPoint collections are 1-based.
                window = windows[1];
                view = window.View;
                pptSlides = presentation.Slides;
                int slideIndex = 0;
                // Pre-increment makes the loop visit slides 1 through Count, re-reading Count on
                // each pass.
                while (++slideIndex <= pptSlides.Count)
                {
                    // The previous slide's wrappers go to NAR before the next slide's are fetched.
                    if (pptSlide != null)
                    {
                        OfficeHelper.NAR(pptSlide);
                        pptSlide = null;
                    }
                    if (pptShapes != null)
                    {
                        OfficeHelper.NAR(pptShapes);
                        pptShapes = null;
                    }
                    pptSlide = pptSlides[slideIndex];
                    pptShapes = pptSlide.Shapes;
                    // Shape indexes are also 1-based, and Count is read again each pass.
                    for (int index = 1; index <= pptShapes.Count; ++index)
                    {
                        if (pptShape != null)
                        {
                            OfficeHelper.NAR(pptShape);
                            pptShape = null;
                        }
                        if (oleFormat != null)
                        {
                            OfficeHelper.NAR(oleFormat);
                            oleFormat = null;
                        }
                        if (selection != null)
                        {
                            OfficeHelper.NAR(selection);
                            selection = null;
                        }
                        pptShape = pptShapes[index];
                        // Only embedded OLE objects are examined; linked objects, pictures and
                        // other shapes are skipped.
                        if (pptShape.Type == Microsoft.Office.Core.MsoShapeType.msoEmbeddedOLEObject)
                        {
                            oleFormat = pptShape.OLEFormat;
                            // Lower-casing makes the prefix test case-insensitive, so
                            // "Word.Document.12" and "Word.Document.8" both match.
                            if (oleFormat.ProgID.ToLower().StartsWith("word.document"))
                            {
                                object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                                Monitor.Enter(globalMutex);
                                try
                                {
                                    // Slide view is set and the window activated before GotoSlide,
                                    // so DoVerb acts on the slide actually shown.
                                    window.ViewType = MSPowerPoint.PpViewType.ppViewSlide;
                                    window.Activate();
                                    view.GotoSlide(slideIndex);
                                    // Verb 1 is invoked on the embedded object.
                                    oleFormat.DoVerb(1);
                                    selection = window.Selection;
                                    // Clears the selection that activation leaves, so the next
                                    // object starts from a clean state.
                                    selection.Unselect();
                                }
                                finally
                                {
                                    Monitor.Exit(globalMutex);
                                }
                            }
                        }
                    }
                }
                // With keepOpen true nothing is saved; the presentation stays cached in _pptPres
                // for the next call.
                if (!keepOpen)
                {
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        presentation.Save();
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                }
            }
            finally
            {
                // Closing, handing the wrapper to NAR and clearing _pptPres happen only when
                // keepOpen is false, so a kept-open presentation survives into the next call.
                if (presentation != null && !keepOpen)
                {
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        presentation.Close();
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    OfficeHelper.NAR(presentation);
                    presentation = null;
                    // The cached reference is handed to NAR and cleared as well, so a later call
                    // opens the file afresh.
                    if (msApps._pptPres != null)
                    {
                        OfficeHelper.NAR(msApps._pptPres);
                        msApps._pptPres = null;
                    }
                }
                // View, window, selection and shape wrappers are given to NAR in every case,
                // because each call fetches them again.
                if (selection != null)
                {
                    OfficeHelper.NAR(selection);
                    selection = null;
                }
                if (view != null)
                {
                    OfficeHelper.NAR(view);
                    view = null;
                }
                if (window != null)
                {
                    OfficeHelper.NAR(window);
                    window = null;
                }
                if (windows != null)
                {
                    OfficeHelper.NAR(windows);
                    windows = null;
                }
                if (oleFormat != null)
                {
                    OfficeHelper.NAR(oleFormat);
                    oleFormat = null;
                }
                if (pptShape != null)
                {
                    OfficeHelper.NAR(pptShape);
                    pptShape = null;
                }
                if (pptShapes != null)
                {
                    OfficeHelper.NAR(pptShapes);
                    pptShapes = null;
                }
                if (pptSlide != null)
                {
                    OfficeHelper.NAR(pptSlide);
                    pptSlide = null;
                }
                if (pptSlides != null)
                {
                    OfficeHelper.NAR(pptSlides);
                    pptSlides = null;
                }
                if (presentations != null)
                {
                    OfficeHelper.NAR(presentations);
                    presentations = null;
                }
            }
        }

        /// <summary>
        /// Turns an EPS file into an image. The file is inserted as an inline picture at the start
        /// of a new Word document, saved as imgFilePath plus ".docx", and passed to
        /// OpenXMLHelper.ExtractImageFromWordFile, which writes imgFilePath. The temporary document
        /// is deleted afterwards, even on failure.
        /// </summary>
        public static void SaveEPSFileToEMF(
            OfficeApps msApps,
            string epsFilePath,
            string imgFilePath)
        {
            // For an imgFilePath of "chart.emf" the scratch document is "chart.emf.docx".
            string EPS_TEMP_FILE = imgFilePath + ".docx";
            // Clears any image from an earlier run so a failure here leaves no old image in place.
            UtilityHelper.DeleteFile(imgFilePath);
            MSWord.Application wordApp = msApps.GetNewWordApp();
            MSWord.Documents wordDocs = null;
            MSWord.Document wordDoc = null;
            MSWord.PageSetup docPageSetup = null;
            MSWord.PageSetup picturePageSetup = null;
            MSWord.Range target = null;
            MSWord.StoryRanges storyRanges = null;
            try
            {
                try
                {
                    wordDocs = wordApp.Documents;
                    object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                    Monitor.Enter(globalMutex);
                    try
                    {
                        wordDoc = wordDocs.Add(ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                    }
                    finally
                    {
                        Monitor.Exit(globalMutex);
                    }
                    storyRanges = wordDoc.StoryRanges;
                    target = storyRanges[MSWord.WdStoryType.wdMainTextStory];
                    // The picture is inserted at the start of the empty document's main story.
                    target.Collapse(ref msApps._collapseStart);
                    // Arguments are the EPS path, link false and save-with-document true, so the
                    // picture data is stored inside the .docx for extraction.
                    target.InlineShapes.AddPicture(epsFilePath, ref msApps._false, ref msApps._true, ref msApps._missing);
                    object missing = EPS_TEMP_FILE;
                    // SaveAs takes its path by ref as an object, so it is boxed into a local
                    // first.
                    wordDoc.SaveAs(ref missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                }
                finally
                {
                    // Closed without saving again; after a failed insert the document is simply
                    // discarded.
                    if (wordDoc != null)
                    {
                        object globalMutex = ThreadLockHelper.Instance.GetGlobalMutex();
                        Monitor.Enter(globalMutex);
                        try
                        {
                            wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                        }
                        finally
                        {
                            Monitor.Exit(globalMutex);
                        }
                        OfficeHelper.NAR(wordDoc);
                        wordDoc = null;
                    }
                    if (wordDocs != null)
                    {
                        OfficeHelper.NAR(wordDocs);
                        wordDocs = null;
                    }
                    if (docPageSetup != null)
                    {
                        OfficeHelper.NAR(docPageSetup);
                        docPageSetup = null;
                    }
                    if (picturePageSetup != null)
                    {
                        OfficeHelper.NAR(picturePageSetup);
                        picturePageSetup = null;
                    }
                    if (storyRanges != null)
                    {
                        OfficeHelper.NAR(storyRanges);
                        storyRanges = null;
                    }
                    if (target != null)
                    {
                        OfficeHelper.NAR(target);
                        target = null;
                    }
                }
                // Runs only if the insert and save succeeded, because an exception skips straight
                // to the outer finally.
                OpenXMLHelper.ExtractImageFromWordFile(EPS_TEMP_FILE, imgFilePath);
            }
            finally
            {
                // The scratch .docx is removed whether extraction succeeds or not.
                UtilityHelper.DeleteFile(EPS_TEMP_FILE);
            }
        }
    }
}
