/*
 * Opens a Word document and fills in page numbers for two lists of page-map entries: first the
 * overlay list, then the full list. For each entry, FindTextInRange searches the main text story
 * for the entry's marker text. When the text is found, the page on which the matched range ends is
 * stored in TargetFilePageFrom, and the marker is deleted from the document. All Word calls on a
 * found range, and the final close, run under the global mutex from ThreadLockHelper. The document
 * is saved and then closed without saving again, and the COM references are passed to NAR.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;

using InDesignApplication = InDesign.ApplicationClass;
using InDesignDocument = InDesign.Document;
using InDesignPage = InDesign.Page;

using WordApplication = Microsoft.Office.Interop.Word.Application;
using WordDocument = Microsoft.Office.Interop.Word.Document;
using WordRange = Microsoft.Office.Interop.Word.Range;
using WordTable = Microsoft.Office.Interop.Word.Table;
using WordCell = Microsoft.Office.Interop.Word.Cell;
using WordRow = Microsoft.Office.Interop.Word.Row;
using WordParagraph = Microsoft.Office.Interop.Word.Paragraph;
using WordParagraphs = Microsoft.Office.Interop.Word.Paragraphs;

using ExcelApplication = Microsoft.Office.Interop.Excel.Application;
using ExcelWorkbook = Microsoft.Office.Interop.Excel.Workbook;
using ExcelWorksheet = Microsoft.Office.Interop.Excel.Worksheet;
using ExcelWorkbooks = Microsoft.Office.Interop.Excel.Workbooks;
using ExcelWorksheets = Microsoft.Office.Interop.Excel.Sheets;
using ExcelRange = Microsoft.Office.Interop.Excel.Range;

using PowerPointApplication = Microsoft.Office.Interop.PowerPoint.Application;
using PowerPointPresentation = Microsoft.Office.Interop.PowerPoint.Presentation;
using PowerPointSlide = Microsoft.Office.Interop.PowerPoint.Slide;
using PowerPointSlides = Microsoft.Office.Interop.PowerPoint.Slides;

using JalriNia.Utility;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Helper;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Settings;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        public static void CompletePDFPageMap(OfficeApps msApps, string docFilePath, List<PDFPageMapEntry> pdfPageMapOverlay, List<PDFPageMapEntry> pdfPageMapFull)
        {
            Microsoft.Office.Interop.Word.Document doc = null;
            Microsoft.Office.Interop.Word.Range tmpRng = null;
            Microsoft.Office.Interop.Word.Paragraphs givenParagraphs = null;
            Microsoft.Office.Interop.Word.Paragraph tmpParagraph = null;

            try
            {
                doc = PrepareWordDoc(msApps, docFilePath, true, false);
                // overlay first
                if (pdfPageMapOverlay != null)
                {
                    // Each entry's SearchText is looked up, and tmpRng is reused through ref for
                    // every search in both lists.
                    foreach (PDFPageMapEntry ppme in pdfPageMapOverlay)
                    {
                        bool foundText = FindTextInRange(doc,
                            ppme.SearchText,
                            msApps,
                            ref tmpRng, Microsoft.Office.Interop.Word.WdStoryType.wdMainTextStory);
                        // If the text is not found, the entry's TargetFilePageFrom keeps whatever
                        // value it already had.
                        if (foundText == true)
                        {
                            lock (ThreadLockHelper.Instance.GetGlobalMutex())
                            {
                                // wdActiveEndPageNumber reports the page holding the end of the
                                // range, so a marker that starts on page 4 and runs onto page 5
                                // records 5.
                                ppme.TargetFilePageFrom = (int)tmpRng.get_Information(
                                        Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                                // The marker is removed only after its page has been read, so each
                                // later search runs on a document that no longer holds the earlier
                                // markers.
                                tmpRng.Delete(ref msApps._missing, ref msApps._missing);
                            }
                        }
                    }
                }

                // now Full
                if (pdfPageMapFull != null)
                {
                    // This list runs after the overlay list, so its page numbers are taken from
                    // the document after all overlay markers have been deleted.
                    foreach (PDFPageMapEntry ppme in pdfPageMapFull)
                    {
                        bool foundText = FindTextInRange(doc,
                            ppme.SearchText,
                            msApps,
                            ref tmpRng, Microsoft.Office.Interop.Word.WdStoryType.wdMainTextStory);
                        if (foundText == true)
                        {
                            lock (ThreadLockHelper.Instance.GetGlobalMutex())
                            {
                                ppme.TargetFilePageFrom = (int)tmpRng.get_Information(
                                        Microsoft.Office.Interop.Word.WdInformation.wdActiveEndPageNumber);
                                tmpRng.Delete(ref msApps._missing, ref msApps._missing);
                            }
                        }
                    }
                }

                // The save has to happen here, because the Close call below passes false for
                // saving changes.
                doc.Save();
            }
            finally
            {
                if (doc != null)
                {
                    // Closing goes through the same global mutex as the other Word calls on the
                    // document.
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        doc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                    }

                    NAR(doc); doc = null;
                }
                if (tmpParagraph != null) { NAR(tmpParagraph); tmpParagraph = null; }
                if (givenParagraphs != null) { NAR(givenParagraphs); givenParagraphs = null; }
                // tmpRng is shared by all the searches in both lists, so it is released once after
                // they have all finished.
                if (tmpRng != null) { NAR(tmpRng); tmpRng = null; }
            }
        }
    }
}
