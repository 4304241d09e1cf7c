/*
 * Runs one HTML fragment (a paragraph with bold text, a bullet list and a one-cell table) through
 * the Word, Excel and PowerPoint HTML inserters and reads the produced Open XML back. Each test
 * first builds a ReportDetails from a fresh copy of the sample configuration and a small style XML
 * of one section holding one Text component. It then creates an empty document of its format and
 * passes that component and the report into InsertHTML. Each test ends with a second, smaller
 * fragment that targets one edge case of that format.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper;
using JalriNia.Settings;
using Xunit;
using A = DocumentFormat.OpenXml.Drawing;
using S = DocumentFormat.OpenXml.Spreadsheet;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace JalriNia.Tests
{
    /// <summary>
    /// One HTML text (bold, a bullet list, a table) through the Word, Excel and PowerPoint HTML
    /// helpers, set up as 004's WordTextRenderer, ExcelTextRenderer and PPTTextRenderer call them.
    /// </summary>
    [Collection("ConfigPath")]
    public class TextHTMLHelperTests
    {
        private const string Html = "<p>plain <b>bold</b></p><ul><li>item</li></ul><table><tr><td>cell</td></tr></table>";

        /// <summary>
        /// The style of one section, Main, holding one Text component, T1. It has a default
        /// left-aligned 10-point Arial black font, a background colour of only an A value, and no
        /// list style. Every test takes its component from SecList[0].ComList[0].
        /// </summary>
        private const string Style =
            "<Report><SecList><Section><Id>1</Id><Name>Main</Name><PSz>A4</PSz><ComList><Item><ComDt><Id>T1</Id><Name>Intro</Name><Type>Text</Type></ComDt>" +
            "<Style><Default><Align>left</Align><GapTyp>Single</GapTyp><FontName>Arial</FontName><FontSize>10</FontSize>" +
            "<FontFore><Color><R>0</R><G>0</G><B>0</B></Color></FontFore><FontBG><Color><A>1</A></Color></FontBG></Default><Lists><List>None</List></Lists></Style></Item></ComList></Section></SecList></Report>";

        /// <summary>
        /// SampleConfig.Use must run before the report is built, so that GlobalVariables points at
        /// a fresh config copy whatever test ran before.
        /// </summary>
        private static ReportDetails Report(string format)
        {
            SampleConfig.Use();
            var rd = new ReportDetails(1, "MASTER", 1, 1) { OutputFormat = format };
            // The style is parsed from a UTF-8 byte stream of the Style constant, so RDOStyle
            // holds exactly one section with one component.
            rd.RDOStyle = WRSXMLParser.ParseStyleXML(new MemoryStream(Encoding.UTF8.GetBytes(Style)));
            return rd;
        }

        /// <summary>
        /// A random file name per call, so the documents written by different tests never share a
        /// path.
        /// </summary>
        private static string Temp(string ext)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ext);
        }

        [Fact]
        public void WordGetsBoldRunNumberedItemAndTable()
        {
            // The output format string is the only thing that differs between the three tests'
            // reports.
            ReportDetails rd = Report("WORD2010");
            DRAROVIOSection sec = rd.RDOStyle.SecList[0];
            string path = Temp(".docx");
            using (WordprocessingDocument doc = WordprocessingHelper.CreateEmptyWordDocument(path, null, null))
            {
                // The holder is initialised on the open document and then rooted at its body, so
                // InsertHTML writes into the main body region.
                var holder = new WordprocessingHelper.DocumentHolder(path);
                holder.Initialise(doc);
                holder.SetRoot(holder.Body, holder.PartDoc, true, CommonConstants.RegionType.Body);
                // One entry per list kind, each starting at -1. InsertHTML receives the dictionary
                // object itself, so the ids it stores are what the assertions below read back
                // after the call.
                var listIds = new Dictionary<string, int> { { "b", -1 }, { "1", -1 }, { "A", -1 }, { "a", -1 }, { "i", -1 } };
                bool doneToc = true;
                int part = 1;
                WordTextHTMLHelper.InsertHTML(Html, -1, listIds, sec.ComList[0], rd, new List<string>(), ref doneToc,
                    new List<ReportSpace> { new ReportSpace(sec.PWtTwips, sec.PHtTwips) }, 0, holder, null, null, false, sec, null,
                    CommonConstants.RegionType.Body, false, ref part, null, null, false, null);

                // The && short-circuits, so only the run whose text is "bold" needs RunProperties.
                // Plain runs without properties do not throw.
                Assert.Contains(holder.Body.Descendants<W.Run>(), r => r.InnerText == "bold" && r.RunProperties.Bold != null);
                // Single also checks that the plain paragraph and the table cell's paragraph carry
                // no numbering, only the list item.
                W.Paragraph item = holder.Body.Descendants<W.Paragraph>().Single(p => p.ParagraphProperties?.NumberingProperties != null);
                Assert.Equal("item", item.InnerText);
                // The bullet list's paragraph must use the numbering id recorded under "b" after
                // insertion.
                Assert.Equal(listIds["b"], item.ParagraphProperties.NumberingProperties.NumberingId.Val.Value);
                Assert.Equal("cell", holder.Body.Descendants<W.Table>().Single().Descendants<W.TableCell>().Single().InnerText);

                // An ordered list inside a list item, whose paragraph has no left indent, gets its own numbering.
                WordTextHTMLHelper.InsertHTML("<ul><li>a<ol><li>b</li></ol></li></ul>", -1, listIds, sec.ComList[0], rd, new List<string>(), ref doneToc,
                    new List<ReportSpace> { new ReportSpace(sec.PWtTwips, sec.PHtTwips) }, 0, holder, null, null, false, sec, null,
                    CommonConstants.RegionType.Body, false, ref part, null, null, false, null);
                // This is the paragraph of the inner ordered item. The outer item's paragraph
                // reads "a", so this match is unique.
                W.Paragraph nested = holder.Body.Descendants<W.Paragraph>().Single(p => p.InnerText == "b");
                // The inner list must use the id recorded under the "1" key, not the bullet list's
                // id.
                Assert.Equal(listIds["1"], nested.ParagraphProperties.NumberingProperties.NumberingId.Val.Value);
            }
        }

        [Fact]
        public void ExcelGetsRichTextCellsThatShowTheirText()
        {
            ReportDetails rd = Report("EXCEL2010");
            using (SpreadsheetDocument xl = SpreadsheetHelper.CreateEmptyExcelDocument(Temp(".xlsx")))
            {
                WorksheetPart sheet = SpreadsheetHelper.AddSheetToWorkbook(xl.WorkbookPart, 1, "Sheet1");
                // The row to start writing at is set on the report before insertion.
                rd.CurrrentXLRow = 1;
                bool first = true;
                ExcelTextHTMLHelper.InsertHTML(Html, rd.RDOStyle.SecList[0].ComList[0], xl.WorkbookPart, sheet, sheet.Worksheet.GetFirstChild<S.SheetData>(),
                    ref first, rd, new List<string>(), new Dictionary<string, ImagePart>(), null);

                // Cells of type SharedString hold an index into this list, so the test resolves
                // each index back to the item's text.
                var strings = xl.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<S.SharedStringItem>().ToList();
                // Each cell refers to its rich text in the shared strings, so it shows that text.
                var texts = sheet.Worksheet.Descendants<S.Cell>().Where(c => c.DataType == S.CellValues.SharedString)
                    .Select(c => strings[int.Parse(c.CellValue.Text)].InnerText).ToList();
                // An exact match: the plain text and the bold text of one paragraph must end up in
                // a single cell.
                Assert.Contains("plain bold", texts);
                Assert.Contains(texts, t => t.Contains("item"));
                Assert.Contains(texts, t => t.Contains("cell"));
                // The bold formatting must survive as a run with a Bold element inside a shared
                // string.
                Assert.Contains(strings.SelectMany(s => s.Elements<S.Run>()), r => r.InnerText == "bold" && r.RunProperties.GetFirstChild<S.Bold>() != null);

                // Text, a picture of the tenancy's and more text in one paragraph: the text after the picture gets a cell of its own.
                string pictures = Directory.CreateDirectory(ConfigurationHelper.GetLocalRootPath("MASTER") + CommonConstants.PictureLocalPath).FullName;
                // The picture is written into the tenancy's local picture folder, where the img
                // src "Logo.png" is expected to resolve.
                File.WriteAllBytes(Path.Combine(pictures, "Logo.png"), System.Convert.FromBase64String(WordRendererTests.Png));
                ExcelTextHTMLHelper.InsertHTML("<p>before<img src=\"Logo.png\" width=\"1\" height=\"1\"/>after</p>", rd.RDOStyle.SecList[0].ComList[0], xl.WorkbookPart, sheet,
                    sheet.Worksheet.GetFirstChild<S.SheetData>(), ref first, rd, new List<string>(), new Dictionary<string, ImagePart>(), null);
                // An exact match on "after" shows that the text after the picture forms a shared
                // string of its own, not one joined to "before".
                Assert.Contains(xl.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements<S.SharedStringItem>(), i => i.InnerText == "after");
            }
        }

        [Fact]
        public void PowerPointGetsBoldRunBulletAndCellText()
        {
            ReportDetails rd = Report("PPT2010");
            DRAROVIOSection sec = rd.RDOStyle.SecList[0];
            using (PresentationDocument ppt = PresentationHelper.CreateEmptyPPTDocument(Temp(".pptx"), sec, rd))
            {
                // The master is passed by ref and starts out null.
                string master = null;
                SlidePart slide = PresentationHelper.AddSlideToPresentation(ppt.PresentationPart, rd.RDOStyle, sec, false, ref master, rd.GetPPTSlideId(), true, true);
                var box = PresentationHelper.CreateTextBox(rd.GetUId(), "Text", new Helper.RenderLogHelper.ItemPosition(0, 0, 1440, 7200));
                // The text box is appended to the slide's shape tree before InsertHTML fills its
                // TextBody.
                slide.Slide.CommonSlideData.ShapeTree.AppendChild(box);
                PPTTextHTMLHelper.InsertHTML(Html, sec.ComList[0], slide, box.TextBody, rd, new List<string>(), new Dictionary<string, ImagePart>(), null, 1, null);

                var paras = box.TextBody.Elements<A.Paragraph>().ToList();
                // Bold?.Value is true only when the run has a Bold attribute set to true.
                Assert.Contains(paras.SelectMany(p => p.Elements<A.Run>()), r => r.InnerText == "bold" && r.RunProperties.Bold?.Value == true);
                // Single requires exactly one paragraph with the text "item", and that paragraph
                // must carry a character bullet.
                Assert.NotNull(paras.Single(p => p.InnerText == "item").ParagraphProperties.GetFirstChild<A.CharacterBullet>());
                Assert.Contains(paras, p => p.InnerText.Contains("cell"));

                // A line break inside bold text leaves the text after the bold element plain.
                PPTTextHTMLHelper.InsertHTML("<p><b>a<br/>b</b> c</p>", sec.ComList[0], slide, box.TextBody, rd, new List<string>(), new Dictionary<string, ImagePart>(), null, 1, null);
                // NotEqual(true, …) passes both when Bold is missing (null) and when it is false.
                Assert.NotEqual(true, box.TextBody.Descendants<A.Run>().Single(r => r.InnerText == " c").RunProperties.Bold?.Value);
            }
        }
    }
}
