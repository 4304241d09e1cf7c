/*
 * Renders whole Word reports through the production path and checks the .docx that comes out.
 * Render writes a config folder holding a grid table, a picture and a template, stores report and
 * XML rows through the DaoTests helpers, and then calls UtilityHelper.GetData followed by
 * RendererController.RenderBasic on one GeneralDAO. Each test builds its section from the Text and
 * Grid component strings, sometimes edited with Replace. It then reads back body text, tables,
 * drawings, footnotes or alt chunks. Tables reduces each top-level table to the text of its rows
 * so that pagination can be compared row by row.
 */
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Helper;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// 004's Word renderers as the generator thread calls them: the report's rows go into the SQL stand-in,
    /// UtilityHelper.GetData loads them and RendererController.RenderBasic writes the .docx, read back here.
    /// </summary>
    [Collection("ConfigPath")]
    public class WordRendererTests
    {
        /// <summary>
        /// One data cell of the grid template. {0} fills the drarovioCol column number and {1} the
        /// cell's text.
        /// </summary>
        private const string Cell = "<w:tc drarovioData=\"Y\" drarovioCol=\"{0}\"><w:p><w:r><w:t>{1}</w:t></w:r></w:p></w:tc>";

        /// <summary>A 1x1 PNG picture.</summary>
        internal const string Png = "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAAAAAA6fptVAAAACklEQVR4nGNgAAAAAgABSK+kcQAAAABJRU5ErkJggg==";

        /// <summary>
        /// For example, Row(1, "Region", "Sales") gives a drarovioRow="1" row whose cell texts are
        /// Region in column 1 and Sales in column 2.
        /// </summary>
        private static string Row(int row, string a, string b)
        {
            return "<w:tr drarovioRow=\"" + row + "\">" + string.Format(Cell, 1, a) + string.Format(Cell, 2, b) + "</w:tr>";
        }

        /// <summary>
        /// Text component C1, named Intro, with its heading hidden. Its data map points at the
        /// column Body, which Render's default data fills for compid C1 with "&lt;p&gt;Hello
        /// world&lt;/p&gt;".
        /// </summary>
        private const string Text = "<Item><ComDt><Id>C1</Id><Name>Intro</Name><Type>Text</Type></ComDt><DataMap><Sr><Val>Body</Val></Sr></DataMap>" +
            "<Style><Hd><Show>0</Show></Hd><Default><Align>left</Align><FontName>Arial</FontName><FontSize>10</FontSize><FontFore><Color><R>0</R><G>0</G><B>0</B></Color></FontFore></Default>" +
            "<Lists><List>None</List></Lists></Style></Item>";

        /// <summary>Loads and renders a report of one section (its inner XML; {cfg} is the configuration folder's URI; it holds grid.xml, a header and gridRows data rows of alternate records, Logo.png and tpl.docx) as WORD2010, with further Data elements data; returns the document's path.</summary>
        private static string Render(string section, int gridRows = 2, string data = "")
        {
            string cfg = SampleConfig.Use();
            // Row 1 is the header. Data row i uses template row 2 + i % 2, so i=1 gives row 3 and
            // i=2 gives row 2. Its cells are "R"+i and i+".5", so row 1 reads "R11.5" once its
            // cells are joined.
            File.WriteAllText(Path.Combine(cfg, "grid.xml"), "<WordML xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"dxa\"/></w:tblPr>" +
                "<w:tblGrid><w:gridCol w:w=\"2500\"/><w:gridCol w:w=\"2500\"/></w:tblGrid>" + Row(1, "Region", "Sales") + string.Concat(Enumerable.Range(1, gridRows).Select(i => Row(2 + i % 2, "R" + i, i + ".5"))) + "</w:tbl></WordML>");
            File.WriteAllBytes(Path.Combine(cfg, "Logo.png"), System.Convert.FromBase64String(Png));
            using (var tpl = WordprocessingDocument.Create(Path.Combine(cfg, "tpl.docx"), WordprocessingDocumentType.Document))
            {
                // The template's paragraphs are "Title", the tag $Intro$ for the component named
                // Intro, and " $Dates.At.1$" with a leading space.
                tpl.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Title"))), new W.Paragraph(new W.Run(new W.Text("$Intro$"))), new W.Paragraph(new W.Run(new W.Text(" $Dates.At.1$")))));
            }
            // A new id each for the tenancy and the report instance keeps every render's database
            // rows apart.
            int tid = DaoTests.NewId(), id = DaoTests.NewId();
            DaoTests.InsertReport(tid, id);
            DaoTests.Exec("UPDATE TBL_RG_REPORT_REVISION SET OUTPUT_FORMAT_CD = @FMT WHERE TID = @TID", "FMT", "WORD2010", "TID", tid);
            // An A4 portrait page with 2 on each side. Every {cfg} in the section becomes the
            // config folder's file URI, so component paths resolve to the files written above.
            string style = "<Report><RepInstId>100</RepInstId><IsPreview>0</IsPreview><SecList><Section><Id>1</Id><Name>Main</Name><Orient>Portrait</Orient>" +
                "<PHt>29.7</PHt><PWt>21</PWt><LInd>2</LInd><RInd>2</RInd><TInd>2</TInd><BInd>2</BInd>" + section.Replace("{cfg}", new System.Uri(cfg).AbsoluteUri) + "</Section></SecList></Report>";
            // The style and data XML are stored as UTF-8 byte blobs in the row keyed by the
            // tenancy, the instance and revision 1. The data parameter's Data elements follow C1's
            // default data inside the DRAROVIODataXML root.
            DaoTests.Exec("INSERT INTO TBL_RG_REPORT_XML (TID, REPORT_INSTANCE_ID, REVISION_NB, REPORT_PROPERTIES_TRANS_BLOB, REPORT_DATA_TRANS_BLOB) VALUES (@TID, @ID, @REV, @STYLE, @DATA)",
                "TID", tid, "ID", id, "REV", 1, "STYLE", Encoding.UTF8.GetBytes(style), "DATA", Encoding.UTF8.GetBytes("<DRAROVIODataXML><EntityValues>[language='en']</EntityValues>" +
                "<Data compid=\"C1\"><Col dataType=\"html\">Body</Col><Record id=\"1\"><Col><![CDATA[<p>Hello world</p>]]></Col></Record></Data>" + data + "</DRAROVIODataXML>"));
            var rd = new ReportDetails(tid, "MASTER", id, 1);
            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                // GetData must run first: it loads the stored XML into rd, which RenderBasic then
                // renders with the same DAO.
                UtilityHelper.GetData(rd, dao);
                RendererController.RenderBasic(rd, dao);
            }
            // Failing here stops the test before the document is read, so a render error surfaces
            // as this assertion.
            Assert.False(rd.HasErrors);
            return rd.InFilePath;
        }

        private static string Grid(string pagination)
        {
            // Grid component G1 built from grid.xml, with two fixed 2500 columns in a 5000 grid.
            // Template rows 2 and 3 are data rows taking records 1 and 2 in turn. The pagination
            // argument is spliced in as it stands.
            return "<Item><ComDt><Id>G1</Id><Name>Figures</Name><Type>Grid</Type></ComDt><Style><WordML><Path>{cfg}/grid.xml</Path><Format>WORD2010</Format></WordML>" +
                "<PrcHd><Show>0</Show></PrcHd><Cols><Col col=\"1\"><ColWdFix>2500</ColWdFix></Col><Col col=\"2\"><ColWdFix>2500</ColWdFix></Col></Cols><GrdSettings><GrdWd>5000</GrdWd></GrdSettings>" +
                "<Pagination>" + pagination + "</Pagination><Rows><Row row=\"1\" rec=\"0\"><RwTyp>Header</RwTyp></Row><Row row=\"2\" rec=\"1\"><RwTyp>Data</RwTyp></Row><Row row=\"3\" rec=\"2\"><RwTyp>Data</RwTyp></Row></Rows></Style></Item>";
        }

        /// <summary>The text of each row of each table in the document.</summary>
        private static string[][] Tables(string docx)
        {
            using (var doc = WordprocessingDocument.Open(docx, false))
            {
                // Elements, not Descendants, so only tables directly in the body count. Each row's
                // InnerText joins its cells, for example "RegionSales".
                return doc.MainDocumentPart.Document.Body.Elements<W.Table>().Select(t => t.Elements<W.TableRow>().Select(r => r.InnerText).ToArray()).ToArray();
            }
        }

        [Fact]
        public void WordReportHoldsTextGridAndImage()
        {
            string docx = Render("<ComList>" + Text + Grid("") + "<Item><ComDt><Id>R1</Id><Name>Logo</Name><Type>Raw</Type></ComDt><Style><Content><FileName>{cfg}/Logo.png</FileName>" +
                "<FileFormat>PNG</FileFormat></Content><PrcHd><Show>0</Show></PrcHd></Style></Item></ComList>");
            Assert.Equal(".docx", Path.GetExtension(docx));
            using (var doc = WordprocessingDocument.Open(docx, false))
            {
                var body = doc.MainDocumentPart.Document.Body;
                Assert.Contains("Hello world", body.InnerText);
                Assert.DoesNotContain("X---", body.InnerText); // a component's error is written in red between X--- and ---X
                // Exactly one drawing, the Raw component's Logo.png.
                Assert.Single(body.Descendants<W.Drawing>());
            }
            // Single also proves the grid was written as one table, with its header followed by
            // both data rows in record order.
            Assert.Equal(new[] { "RegionSales", "R11.5", "R22.5" }, Assert.Single(Tables(docx)));
        }

        /// <summary>Two text components side by side (SbyS 1) both render.</summary>
        [Fact]
        public void SideBySideTextComponentsBothRender()
        {
            // Both components get SbyS 1. The second is a copy renamed to C2 and Outro, with its
            // own data passed to Render.
            string side = Text.Replace("<Type>Text</Type>", "<Type>Text</Type><SbyS>1</SbyS>");
            string docx = Render("<ComList>" + side + side.Replace("C1", "C2").Replace("Intro", "Outro") + "</ComList>",
                data: "<Data compid=\"C2\"><Col dataType=\"html\">Body</Col><Record id=\"1\"><Col><![CDATA[<p>Second text</p>]]></Col></Record></Data>");
            using (var doc = WordprocessingDocument.Open(docx, false))
            {
                string text = doc.MainDocumentPart.Document.Body.InnerText;
                Assert.Contains("Hello world", text);
                Assert.Contains("Second text", text);
                Assert.DoesNotContain("X---", text);
            }
        }

        /// <summary>A cell spanning the two columns after the first of a justified grid takes the width of those two.</summary>
        [Fact]
        public void SpanningCellTakesTheWidthOfTheColumnsItSpans()
        {
            string grid = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".xml");
            // A three-column header, then a data row whose second cell sets gridSpan 2, so it
            // spans columns 2 and 3.
            string cells = "<w:tr drarovioRow=\"1\">" + string.Format(Cell, 1, "Region") + string.Format(Cell, 2, "Sales") + string.Format(Cell, 3, "Costs") + "</w:tr>" +
                "<w:tr drarovioRow=\"2\">" + string.Format(Cell, 1, "North") + string.Format(Cell, 2, "n/a").Replace("<w:p>", "<w:tcPr><w:gridSpan w:val=\"2\"/></w:tcPr><w:p>") + "</w:tr>";
            // Template columns of 1000, 2000 and 2000. The Replace gives every cell without
            // properties an empty tcPr. The spanning cell already has one and does not match the
            // pattern.
            File.WriteAllText(grid, "<WordML xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"dxa\"/></w:tblPr>" +
                "<w:tblGrid><w:gridCol w:w=\"1000\"/><w:gridCol w:w=\"2000\"/><w:gridCol w:w=\"2000\"/></w:tblGrid>" + cells.Replace("\"><w:p>", "\"><w:tcPr/><w:p>") + "</w:tbl></WordML>");
            // The grid is pointed at this temp file and aligned justified. Column 2 is fixed at
            // 2000 and column 3 is auto width, so the widths come from the renderer.
            string docx = Render("<ComList>" + Grid("").Replace("{cfg}/grid.xml", new System.Uri(grid).AbsoluteUri).Replace("<GrdWd>5000</GrdWd>", "<GrdWd>5000</GrdWd><GrdAlgn>justified</GrdAlgn>")
                .Replace("<Col col=\"2\"><ColWdFix>2500</ColWdFix></Col>", "<Col col=\"2\"><ColWdFix>2000</ColWdFix></Col><Col col=\"3\"><ColAutoWd>Y</ColAutoWd></Col>") + "</ComList>");
            using (var doc = WordprocessingDocument.Open(docx, false))
            {
                var table = doc.MainDocumentPart.Document.Body.Elements<W.Table>().Single();
                // These are the widths in the rendered table's grid, not the template's.
                int[] cols = table.GetFirstChild<W.TableGrid>().Elements<W.GridColumn>().Select(c => int.Parse(c.Width)).ToArray();
                W.TableCell spanning = table.Elements<W.TableRow>().Last().Elements<W.TableCell>().Last();
                Assert.Equal("n/a", spanning.InnerText);
                // The spanning cell's width must be the sum of the rendered columns 2 and 3.
                Assert.Equal((cols[1] + cols[2]).ToString(), spanning.TableCellProperties.TableCellWidth.Width.Value);
            }
        }

        /// <summary>A footnote of the heading and one of the text, written without a symbol type, are both noted.</summary>
        [Fact]
        public void HeadingAndTextFootnotesBothRender()
        {
            string font = "<FontName>Arial</FontName><FontSize>8</FontSize><FontFore><Color><R>0</R><G>0</G><B>0</B></Color></FontFore><FontBG><Color><A>1</A></Color></FontBG>";
            // The text footnote has no SymType. It is URI-escaped because it travels in the alt
            // attribute of the vrsfootnote.gif image in C2's data.
            string fn = System.Uri.EscapeDataString("<FnTxt>Text note</FnTxt><Symbol>+</Symbol><Pos>PageEnd</Pos>" + font);
            // C1's heading is shown with the text Intro and a footnote using the symbol * with
            // SymType Symbol.
            string docx = Render("<ComList>" + Text.Replace("<Hd><Show>0</Show></Hd>", "<Hd><Show>1</Show><Text>Intro</Text><HAlign>left</HAlign><VAlign>top</VAlign>" + font +
                "<Left><Line><Type>none</Type></Line></Left><Right><Line><Type>none</Type></Line></Right><Top><Line><Type>none</Type></Line></Top><Bottom><Line><Type>none</Type></Line></Bottom>" +
                "<Footnote><FnTxt>Heading note</FnTxt><Symbol>*</Symbol><SymType>Symbol</SymType><Pos>PageEnd</Pos>" + font + "</Footnote></Hd>") +
                Text.Replace("C1", "C2").Replace("Intro", "Outro") + "</ComList>",
                data: "<Data compid=\"C2\"><Col dataType=\"html\">Body</Col><Record id=\"1\"><Col><![CDATA[<p>Second text<img src=\"vrsfootnote.gif\" alt=\"" + fn + "\"/></p>]]></Col></Record></Data>");
            using (var doc = WordprocessingDocument.Open(docx, false))
            {
                // Each symbol follows its text in the body: * after the heading Intro and + after
                // C2's text.
                Assert.Equal("Intro*Hello worldSecond text+", doc.MainDocumentPart.Document.Body.InnerText);
                // The footnotes part holds both notes, each as its symbol, a space and its text.
                Assert.Equal("* Heading note+ Text note", doc.MainDocumentPart.FootnotesPart.RootElement.InnerText);
            }
        }

        /// <summary>A grid longer than the page is cut into parts after a page break, each further part repeating the header row.</summary>
        [Fact]
        public void PaginatedGridRepeatsHeaderOnEachPart()
        {
            // 120 data rows with page splitting and header repeating turned on, and cells not
            // wrapping.
            string[][] parts = Tables(Render("<ComList>" + Grid("<GrdCanPgnt>1</GrdCanPgnt><CelsMayWrp>0</CelsMayWrp><RptHdrRwsOnPBr>1</RptHdrRwsOnPBr>") + "</ComList>", 120));
            Assert.True(parts.Length > 1);
            // Every part, the first included, begins with the header row.
            Assert.All(parts, p => Assert.Equal("RegionSales", p[0]));
            // Joined across parts, the data rows come out as all 120 in order, so no row is lost
            // or repeated at a break.
            Assert.Equal(Enumerable.Range(1, 120).Select(i => "R" + i + i + ".5"), parts.SelectMany(p => p.Skip(1)));
        }

        /// <summary>A second paginated grid after one already spanning pages is paginated too; the render ends (it once kept adding page breaks forever).</summary>
        [Fact(Timeout = 120000)]
        public async Task SecondPaginatedGridAfterAMultiPageOneEnds()
        {
            string pg = "<GrdCanPgnt>1</GrdCanPgnt><CelsMayWrp>0</CelsMayWrp><RptHdrRwsOnPBr>1</RptHdrRwsOnPBr>";
            // The render runs in a Task because xUnit applies a Timeout only to async tests.
            string[][] parts = Tables(await Task.Run(() => Render("<ComList>" + Grid(pg) + Grid(pg).Replace("<Id>G1</Id>", "<Id>G2</Id>") + "</ComList>", 120)));
            // Both grids share the same data, so the expected rows are 1 to 120 twice, in order.
            Assert.Equal(Enumerable.Range(1, 120).Concat(Enumerable.Range(1, 120)).Select(i => "R" + i + i + ".5"), parts.SelectMany(p => p.Skip(1)));
        }

        [Fact]
        public void WordTemplateTagTakesTheRenderedComponent()
        {
            // A template data column's date and time in its format: lower-case m is the month, but minutes after an hour.
            string docx = Render("<Template>{cfg}/tpl.docx</Template><ComList>" + Text + "<Item><ComDt><Id>D1</Id><Name>Dates</Name><Type>TemplateData</Type><Tag>Dates</Tag></ComDt>" +
                "<DataMap><Col><Name>When</Name><Tag>At</Tag><Format>dd/mm/yyyy HH:mm</Format></Col></DataMap></Item></ComList>",
                data: "<Data compid=\"D1\"><Col dataType=\"datetime\">When</Col><Record id=\"1\"><Col>2026-03-04T05:06:00</Col></Record></Data>");
            using (var doc = WordprocessingDocument.Open(docx, false))
            {
                // The $Intro$ paragraph gives way to an alt chunk with no body text. The date tag
                // keeps its leading space and shows 4 March at 05:06 in the dd/mm/yyyy HH:mm
                // format.
                Assert.Equal("Title 04/03/2026 05:06", doc.MainDocumentPart.Document.Body.InnerText);
                Assert.Single(doc.MainDocumentPart.Document.Body.Elements<W.AltChunk>());
                // The alt chunk's import part is itself a .docx, which is opened to check that the
                // rendered Intro component ended up inside it.
                using (var part = WordprocessingDocument.Open(doc.MainDocumentPart.AlternativeFormatImportParts.Single().GetStream(), false))
                {
                    Assert.Contains("Hello world", part.MainDocumentPart.Document.Body.InnerText);
                }
            }
        }
    }
}
