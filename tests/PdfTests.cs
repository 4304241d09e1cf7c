/*
 * Builds a two-page Word document, a one-sheet workbook and a two-slide presentation with the
 * project's OpenXML helpers, then drives one NeeviaPDFHelper instance over them. The first test
 * converts each file to a PDF beside its input and checks its page count and its keywords, which
 * are written as semicolon-joined key=value pairs. It then renders the Word PDF's pages as JPEG
 * images and replaces one of its pages through a page map. The second test turns the Word file
 * into PostScript and a first-page thumbnail.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper;
using JalriNia.PDFConverter;
using JalriNia.Settings;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// NeeviaPDFHelper as the renderers call it, on Office files made with 001's OpenXML helpers
    /// (conversions by LibreOffice through stubs/Neevia).
    /// </summary>
    [Collection("ConfigPath")]
    public class PdfTests
    {
        /// <summary>
        /// Held once for the class; both tests call through this instance.
        /// </summary>
        private static readonly NeeviaPDFHelper Pdf = NeeviaPDFHelper.getInstance();

        /// <summary>A two-page .docx, a one-sheet .xlsx and a two-slide 10 x 7.5 inch .pptx in dir.</summary>
        private static string[] MakeDocuments(string dir)
        {
            string docx = Path.Combine(dir, "Annual.docx"), xlsx = Path.Combine(dir, "Figures.xlsx"), pptx = Path.Combine(dir, "Slides.pptx");
            // The break between the two paragraphs gives the two pages that the conversion test
            // counts for this file.
            using (WordprocessingDocument doc = WordprocessingHelper.CreateEmptyWordDocument(docx, null, null))
                doc.MainDocumentPart.Document.Body.Append(WordprocessingHelper.CreateTextParagraph("Page one", "24"),
                    WordprocessingHelper.CreatePageOrColumnBreak(1, false), WordprocessingHelper.CreateTextParagraph("Page two", "24"));
            using (SpreadsheetDocument xls = SpreadsheetHelper.CreateEmptyExcelDocument(xlsx))
                SpreadsheetHelper.AddSheetToWorkbook(xls.WorkbookPart, 1, "Figures").Worksheet.GetFirstChild<SheetData>()
                    .Append(new Row(new SpreadsheetHelper.TextCell("A1", "Sales")) { RowIndex = 1 });
            // Twips are 1/1440 inch, so 14400 by 10800 gives the 10 by 7.5 inch page; 10 inches is
            // 720 points, the width checked on the converted slides.
            var section = new DRAROVIOSection(null, 0) { PWtTwips = 14400, PHtTwips = 10800 };
            using (PresentationDocument ppt = PresentationHelper.CreateEmptyPPTDocument(pptx, section, new ReportDetails(1, "MASTER", 1, 1)))
            {
                string masterType = null;
                // masterType is passed by ref so the second call sees what the first one set; the
                // two trailing flags are swapped between the first and the last slide.
                PresentationHelper.AddSlideToPresentation(ppt.PresentationPart, null, section, false, ref masterType, 256, true, false);
                PresentationHelper.AddSlideToPresentation(ppt.PresentationPart, null, section, false, ref masterType, 257, false, true);
            }
            return new[] { docx, xlsx, pptx };
        }

        [Fact]
        public void OfficeFilesBecomePdfsThatThePdfCallsRead()
        {
            string cfg = SampleConfig.Use();
            // A fresh folder for each run, so converted files from other runs never match the
            // names checked below.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalvoro-pdf-" + Guid.NewGuid().ToString("N"))).FullName;
            string[] files = MakeDocuments(dir);
            // Expected page counts, in the order of MakeDocuments' result: docx, xlsx, pptx.
            int[] pages = { 2, 1, 2 };
            var keywords = new Dictionary<string, string> { { "ReportId", "7" }, { "Rev", "1" } };
            for (int i = 0; i < 3; i++)
            {
                // With a null second argument the PDF is written beside its input under the same
                // name, as the next assert expects; the keywords dictionary is written in
                // insertion order.
                string pdf = Pdf.ConvertToPDF(files[i], null, ThreadLockHelper.Instance.GetGlobalMutex(), keywords);
                Assert.Equal(Path.ChangeExtension(files[i], ".pdf"), pdf);
                Assert.Equal(pages[i], Pdf.GetPageCount(pdf));
                Assert.Equal("ReportId=7;Rev=1", PdfReader.Open(pdf, PdfDocumentOpenMode.InformationOnly).Info.Keywords);
            }

            // Imported PDFs: one image a page, under the names the importing renderers open.
            string annual = Path.Combine(dir, "Annual.pdf");
            Assert.Equal(0, Pdf.SaveDocumentAsImages(annual, false));
            // Image names are the input's last-write time as a Windows file time, then the base
            // name, then the 1-based page number. The Word PDF has two pages, so pages 1 and 2
            // exist and page 3 does not.
            string prefix = Path.Combine(cfg, "Neevia", "JPG", "Out", File.GetLastWriteTime(annual).ToFileTime() + "_Annual");
            Assert.True(File.Exists(prefix + "1.jpg") && File.Exists(prefix + "2.jpg") && !File.Exists(prefix + "3.jpg"));

            // A full page map: page 2 of the Word PDF becomes slide 1.
            string slides = Path.Combine(dir, "Slides.pdf");
            // Slide pages are 720 points wide, which tells them apart from the Word pages in the
            // merged file.
            Assert.Equal(720, PdfReader.Open(slides, PdfDocumentOpenMode.Import).Pages[0].Width.Point, 0);
            // Page 1 of the slides PDF takes the place of target page 2 of the Word PDF. The
            // merged file keeps two pages: page 1 is still a Word page and page 2 is slide-width.
            Assert.True(Pdf.MergePDFPages3(annual, dir, new List<PDFPageMapEntry> { new PDFPageMapEntry { SourceFile = slides, SourceFilePageFrom = 1, TargetFilePageFrom = 2 } }));
            PdfDocument merged = PdfReader.Open(annual, PdfDocumentOpenMode.Import);
            Assert.Equal(2, merged.PageCount);
            Assert.NotEqual(720, merged.Pages[0].Width.Point, 0);
            Assert.Equal(720, merged.Pages[1].Width.Point, 0);
        }

        [Fact]
        public void WordFileBecomesPostScriptAndThumbnail()
        {
            SampleConfig.Use();
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "jalvoro-pdf-" + Guid.NewGuid().ToString("N"))).FullName;
            string docx = MakeDocuments(dir)[0];
            // The output must begin with the PostScript header signature %!PS.
            Assert.StartsWith("%!PS", File.ReadAllText(Pdf.ConvertToPostScript(docx, dir, null)));
            // The first page as <name>1.png beside the input; the Out folder keeps no pages.
            Assert.Equal(Path.Combine(dir, "Annual1.png"), Pdf.ConvertToThumbnail(docx, dir, null));
            Assert.True(File.Exists(Path.Combine(dir, "Annual1.png")));
        }
    }
}
