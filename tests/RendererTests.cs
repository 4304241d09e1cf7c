/*
 * Runs whole reports from a style XML and a data XML through each output format, then reads the
 * filed result back with OpenXML, SharpZipLib or XLinq. Render gives the sample config a
 * DirectSavePath and writes the pre-rendered grid file, whose file URI fills {0} in the style. It
 * then inserts the report, revision and XML rows through DaoTests and calls GetData, RenderBasic
 * and ConvertAndFile in that order on one GeneralDAO. Each test starts from the shared Style and
 * Data constants and edits them by string replacement to add charts, templates, tables of
 * contents, a report-let source or imported files.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using D = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;
using W = DocumentFormat.OpenXml.Wordprocessing;
using ICSharpCode.SharpZipLib.Zip;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Helper;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// 004's renderers as the service's threads call them: the report's rows go into the SQL
    /// stand-in, UtilityHelper.GetData loads them, RendererController renders (generator thread),
    /// converts and files (finaliser) into the tenancy's DirectSavePath; the filed document is read back.
    /// </summary>
    [Collection("ConfigPath")]
    public class RendererTests
    {
        /// <summary>
        /// One portrait section holding text component C1 and grid component 2, whose pre-rendered
        /// layout path is the {0} placeholder. string.Format in Render fills that placeholder, so
        /// the style must contain no other braces.
        /// </summary>
        internal const string Style =
            "<Report><RepInstId>100</RepInstId><IsPreview>0</IsPreview><HTMLContent>sec</HTMLContent><SecList>" +
            "<Section><Id>1</Id><Name>Main</Name><Orient>Portrait</Orient><PHt>29.7</PHt><PWt>21</PWt><ComList>" +
            "<Item><ComDt><Id>C1</Id><Name>Intro</Name><Type>Text</Type></ComDt><DataMap><Sr><Val>Body</Val></Sr></DataMap>" +
            "<Style><Hd><Show>0</Show></Hd><Default><Align>left</Align><FontName>Arial</FontName><FontSize>10</FontSize><FontFore><Color><R>0</R></Color></FontFore><FontBG><Color><A>1</A></Color></FontBG></Default><Lists><List>None</List></Lists></Style></Item>" +
            "<Item><ComDt><Id>2</Id><Name>Figures</Name><Type>Grid</Type></ComDt>" +
            "<Style><PrcHd><Show>0</Show></PrcHd><WordML><Path>{0}</Path><Format>WORD2010</Format></WordML><Cols><Col col=\"1\"><ColWdFix>2500</ColWdFix></Col><Col col=\"2\"><ColWdFix>2500</ColWdFix></Col></Cols><GrdSettings><GrdWd>5000</GrdWd></GrdSettings>" +
            "<Rows><Row row=\"1\" rec=\"0\"><RwTyp>Header</RwTyp></Row><Row row=\"2\" rec=\"1\"><RwTyp>Data</RwTyp></Row></Rows></Style></Item>" +
            "</ComList></Section></SecList></Report>";

        /// <summary>
        /// Data blocks are matched to components by compid: C1 gets one HTML record, and grid 2
        /// gets two records of Region and Sales. Other tests append or copy blocks under new
        /// compids.
        /// </summary>
        internal const string Data =
            "<DRAROVIODataXML><EntityValues>[language='en']</EntityValues>" +
            "<Data compid=\"C1\"><Col dataType=\"html\">Body</Col><Record id=\"1\"><Col><![CDATA[<html><p>Hello world</p></html>]]></Col></Record></Data>" +
            "<Data compid=\"2\"><Col dataType=\"string\">Region</Col><Col dataType=\"decimal\">Sales</Col>" +
            "<Record id=\"1\"><Col>North</Col><Col>12.5</Col></Record><Record id=\"2\"><Col>South</Col><Col>7</Col></Record></Data>" +
            "</DRAROVIODataXML>";

        /// <summary>
        /// HTML layout of the grid; the HTML test expects its two rows to appear unchanged in the
        /// filed page.
        /// </summary>
        internal const string HtmlGrid = "<html><head><style>td{padding:2px}</style></head><body><div><table>" +
            "<tr><td>North</td><td>12.5</td></tr><tr><td>South</td><td>7</td></tr></table></div></body></html>";

        /// <summary>
        /// WordML layout of the grid for the PowerPoint tests. Its row and cell carry drarovioRow 2
        /// and drarovioCol 1, and row 2 is the Data row in Style.
        /// </summary>
        internal const string WordGrid = "<WordML xmlns:w=\"http://schemas.openxmlformats.org/wordprocessingml/2006/main\"><w:tbl><w:tblPr><w:tblW w:w=\"5000\" w:type=\"dxa\"/></w:tblPr>" +
            "<w:tblGrid><w:gridCol w:w=\"2500\"/><w:gridCol w:w=\"2500\"/></w:tblGrid><w:tr drarovioRow=\"2\"><w:tc drarovioData=\"Y\" drarovioCol=\"1\"><w:p><w:r><w:t>North</w:t></w:r></w:p></w:tc>" +
            "</w:tr></w:tbl></WordML>";

        /// <summary>
        /// Shortcut for the base Style; global holds key and value pairs that are passed on to
        /// SampleConfig.Use.
        /// </summary>
        private static string Render(string format, string gridLayout, params string[] global) => Render(Style, format, gridLayout, global);

        /// <summary>Renders, converts and files a report of the given style and format; the grid's layout file (the server's pre-rendered grid, {0} in the style) is gridLayout. Returns the filed document.</summary>
        private static string Render(string style, string format, string gridLayout, string[] global, string data = Data)
        {
            // SampleConfig.Use returns the config folder. Filing goes to its filed subfolder, so
            // Assert.Single below sees only this report's file.
            string cfg = SampleConfig.Use(global), outDir = Directory.CreateDirectory(Path.Combine(cfg, "filed")).FullName;
            string local = Path.Combine(cfg, "MASTER", "JALVOROLocalConfiguration.xml"), grid = Path.Combine(cfg, "grid.xml");
            // DirectSavePath is added to the MASTER tenancy's local configuration, the tenancy
            // named in ReportDetails below, so the filed document lands in outDir.
            XDocument doc = XDocument.Load(local);
            doc.Root.Add(new XElement("DirectSavePath", outDir));
            doc.Save(local);
            File.WriteAllText(grid, gridLayout);
            // Fresh ids keep each render's rows apart from those of other tests in the shared
            // database.
            int tid = DaoTests.NewId(), id = DaoTests.NewId();
            DaoTests.InsertReport(tid, id);
            // The format under test is written to the revision row that InsertReport created for
            // tid.
            DaoTests.Exec("UPDATE TBL_RG_REPORT_REVISION SET OUTPUT_FORMAT_CD = @FMT WHERE TID = @TID", "FMT", format, "TID", tid);
            // Style and data are stored as UTF-8 blobs under revision 1, the revision that
            // ReportDetails names below; the grid file's path goes into the style as a file URI.
            DaoTests.Exec("INSERT INTO TBL_RG_REPORT_XML (TID, REPORT_INSTANCE_ID, REVISION_NB, REPORT_PROPERTIES_TRANS_BLOB, REPORT_DATA_TRANS_BLOB) VALUES (@TID, @ID, @REV, @STYLE, @DATA)",
                "TID", tid, "ID", id, "REV", 1, "STYLE", Encoding.UTF8.GetBytes(string.Format(style, new Uri(grid).AbsoluteUri)), "DATA", Encoding.UTF8.GetBytes(data));
            var rd = new ReportDetails(tid, "MASTER", id, 1);
            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                // GetData fills rd from the rows just inserted and must run before RenderBasic.
                // HasErrors is checked between rendering and filing, so a failure is reported
                // under the step that caused it.
                UtilityHelper.GetData(rd, dao);
                RendererController.RenderBasic(rd, dao);
                Assert.False(rd.HasErrors, "render");
                RendererController.ConvertAndFile(rd, dao);
            }
            Assert.False(rd.HasErrors, "filing");
            // Done without warnings: the finaliser's status 5.
            Assert.False(rd.HasWarnings, "warnings");
            // Assert.Single checks that exactly one file was filed and returns its path.
            return Assert.Single(Directory.GetFiles(outDir));
        }

        [Fact]
        public void HtmlReportIsFiledAsZipWithTextAndGrid()
        {
            string zip = Render("HTML", HtmlGrid);
            Assert.Equal("rev.zip", Path.GetFileName(zip));
            using (var file = new ZipFile(zip))
            {
                string html = new StreamReader(file.GetInputStream(file.GetEntry("rev.htm"))).ReadToEnd();
                // Whitespace between tags is removed, so the assertions do not depend on how the
                // page is indented.
                html = Regex.Replace(html, @">\s+<", "><");
                Assert.Contains(">Hello world</p>", html);
                // The grid rows appear exactly as written in HtmlGrid.
                Assert.Contains("<tr><td>North</td><td>12.5</td></tr><tr><td>South</td><td>7</td></tr>", html);
            }
        }

        [Fact]
        public void ExcelReportIsFiledAsXlsxWithTextAndGridRows()
        {
            // The Excel grid layout is SpreadsheetML 2003 XML whose cells have no ss:Index.
            string xlsx = Render("EXCEL", "<Workbook xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\">" +
                "<Styles><Style ss:ID=\"s1\"/></Styles><Worksheet ss:Name=\"G\"><Table><Column ss:Width=\"60\"/><Column ss:Width=\"40\"/>" +
                "<Row><Cell ss:StyleID=\"s1\"><Data ss:Type=\"String\">North</Data></Cell><Cell ss:StyleID=\"s1\"><Data ss:Type=\"Number\">12.5</Data></Cell></Row>" +
                "<Row><Cell ss:StyleID=\"s1\"><Data ss:Type=\"String\">South</Data></Cell><Cell ss:StyleID=\"s1\"><Data ss:Type=\"Number\">7</Data></Cell></Row>" +
                "</Table></Worksheet></Workbook>");
            Assert.Equal("rev.xlsx", Path.GetFileName(xlsx));
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(xlsx, false))
            {
                // Text cells hold an index into the shared string table, so cells of that type are
                // resolved through it and other cells keep their own text.
                var strings = doc.WorkbookPart.SharedStringTablePart.SharedStringTable.Elements().Select(e => e.InnerText).ToList();
                // Each row is flattened to its cell values joined by |, as in North|12.5.
                var rows = doc.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<Row>()).Select(r => string.Join("|",
                    r.Elements<Cell>().Select(c => c.DataType?.Value == CellValues.SharedString ? strings[int.Parse(c.InnerText)] : c.InnerText))).ToList();
                Assert.Contains(rows, r => r.Contains("Hello world"));
                Assert.Contains("North|12.5", rows);
                Assert.Contains("South|7", rows);
                // A cell without ss:Index follows the previous cell of its row: the second values are in column B.
                var cells = doc.WorkbookPart.WorksheetParts.SelectMany(w => w.Worksheet.Descendants<Cell>()).Select(c => c.CellReference.Value + "=" + c.InnerText).ToList();
                Assert.Contains("B1=12.5", cells);
                Assert.Contains("B2=7", cells);
            }
        }

        [Fact]
        public void ExcelCellsAreReadByPlainReferenceAndTheChartIsValid()
        {
            // DataMap puts Region under Sr and Sales under Pa. The {0} marks in HAxis and PVAxis
            // are filled on the next line with the same axis settings.
            string chart = "<Item><ComDt><Id>2</Id><Name>Plot</Name><Type>ColumnChart</Type></ComDt><DataMap><Sr><Val>Region</Val></Sr><Pa><Val>Sales</Val></Pa></DataMap><Style><Hd><Show>0</Show></Hd>" +
                "<Default><Wd>300</Wd><Ht>200</Ht><BGWd>400</BGWd><BGHt>300</BGHt><BG><Color><R>255</R></Color></BG><ChArea><Color><R>255</R></Color></ChArea></Default>" +
                "<Title><Show>0</Show></Title><Legend><Show>0</Show></Legend><VLabel><ShowVal>0</ShowVal></VLabel><GridLines><ShoHMaj>0</ShoHMaj></GridLines>" +
                "<HAxis>{0}</HAxis><PVAxis>{0}<Title>Sales</Title><TitAlign>Floating</TitAlign></PVAxis></Style></Item>";
            chart = chart.Replace("{0}", "<Show>1</Show><MajTick>outside</MajTick><MinTick>none</MinTick><ValLabPos>nextToAxis</ValLabPos>");
            // Here the second cell carries ss:Index 2, the explicit form of column B; the grid has
            // only the North row.
            string xlsx = Render(Style.Replace("</ComList>", chart + "</ComList>"), "EXCEL", "<Workbook xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Styles><Style ss:ID=\"s1\"/></Styles><Worksheet ss:Name=\"G\"><Table>" +
                "<Row><Cell ss:StyleID=\"s1\"><Data ss:Type=\"String\">North</Data></Cell><Cell ss:Index=\"2\" ss:StyleID=\"s1\"><Data ss:Type=\"Number\">12.5</Data></Cell></Row></Table></Worksheet></Workbook>", new string[0]);
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(xlsx, false))
            {
                // Cells are indexed by reference for each worksheet so values can be looked up
                // directly; ToDictionary would throw on a repeated reference.
                var sheets = doc.WorkbookPart.WorksheetParts.ToDictionary(w => w, w => w.Worksheet.Descendants<Cell>().ToDictionary(c => c.CellReference.Value, c => c.InnerText));
                Assert.Contains(sheets.Values, s => s.TryGetValue("A1", out string a) && a == "North" && s["B1"] == "12.5");
                // The series values, by the reference that the chart's formula gives.
                WorksheetPart sheet = sheets.Keys.Single(w => w.DrawingsPart != null);
                ChartPart part = sheet.DrawingsPart.ChartParts.Single();
                string f = part.ChartSpace.Descendants<C.Values>().Single().Descendants<C.Formula>().Single().Text;
                // The formula names the sheet after the component, Plot, and covers column B, rows
                // 2 and 3, one row per data record.
                Assert.Equal("'Plot'!$B$2:$B$3", f);
                // The cells that the formula points at hold the two Sales values in record order.
                Assert.Equal(new[] { "12.5", "7" }, new[] { "B2", "B3" }.Select(r => sheets[sheet][r]));
                // The chart part must pass OpenXML schema validation with no error descriptions.
                Assert.Empty(new OpenXmlValidator().Validate(part).Select(e => e.Description));
            }
        }

        [Fact]
        public void GroupedChartWithPrimaryAndSecondaryColumnsHasBothSeriesOfEachSeriesValue()
        {
            // The same axis settings are used for HAxis, PVAxis and SVAxis.
            string axis = "<Show>1</Show><MajTick>outside</MajTick><MinTick>none</MinTick><ValLabPos>nextToAxis</ValLabPos>";
            string chart = "<Item><ComDt><Id>3</Id><Name>Plot</Name><Type>ColumnChart</Type></ComDt><DataMap><Sr><Val>Region</Val></Sr><Gp><Val>Year</Val></Gp><Pa><Val>Sales</Val></Pa><Sa><Val>Costs</Val></Sa></DataMap><Style><Hd><Show>0</Show></Hd>" +
                "<Default><Wd>300</Wd><Ht>200</Ht><BGWd>400</BGWd><BGHt>300</BGHt><BG><Color><R>255</R></Color></BG><ChArea><Color><R>255</R></Color></ChArea></Default>" +
                "<Title><Show>0</Show></Title><Legend><Show>0</Show></Legend><VLabel><ShowVal>0</ShowVal></VLabel><GridLines><ShoHMaj>0</ShoHMaj></GridLines>" +
                "<HAxis>" + axis + "</HAxis><PVAxis>" + axis + "</PVAxis><SVAxis>" + axis + "</SVAxis></Style></Item>";
            // Four records for component 3: two regions by two years, each with a Sales and a
            // Costs value.
            string data = Data.Replace("</DRAROVIODataXML>", "<Data compid=\"3\"><Col dataType=\"string\">Region</Col><Col dataType=\"string\">Year</Col><Col dataType=\"decimal\">Sales</Col><Col dataType=\"decimal\">Costs</Col>" +
                "<Record id=\"1\"><Col>North</Col><Col>2023</Col><Col>12.5</Col><Col>3</Col></Record><Record id=\"2\"><Col>North</Col><Col>2024</Col><Col>14</Col><Col>4</Col></Record>" +
                "<Record id=\"3\"><Col>South</Col><Col>2023</Col><Col>7</Col><Col>2</Col></Record><Record id=\"4\"><Col>South</Col><Col>2024</Col><Col>9</Col><Col>5</Col></Record></Data></DRAROVIODataXML>");
            string xlsx = Render(Style.Replace("</ComList>", chart + "</ComList>"), "EXCEL", "<Workbook xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\"><Styles><Style ss:ID=\"s1\"/></Styles><Worksheet ss:Name=\"G\"><Table>" +
                "<Row><Cell ss:StyleID=\"s1\"><Data ss:Type=\"String\">North</Data></Cell></Row></Table></Worksheet></Workbook>", new string[0], data);
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(xlsx, false))
            {
                // Single fails if more than one sheet has a drawing or if the drawing has more
                // than one chart.
                ChartPart part = doc.WorkbookPart.WorksheetParts.Single(w => w.DrawingsPart != null).DrawingsPart.ChartParts.Single();
                // North and South, each with a Sales (primary) and a Costs (secondary) series.
                Assert.Equal(4, part.ChartSpace.Descendants<C.Values>().Count());
            }
        }

        [Fact]
        public void PowerPointReportIsFiledAsPptxWithTextAndGridPicture()
        {
            // The grid goes on the slide as its Word document with the picture that Excel draws of it (by default,
            // through a workbook of OLE objects); under the stand-ins the picture is blank.
            string pptx = Render("PPT", WordGrid);
            Assert.Equal("rev.pptx", Path.GetFileName(pptx));
            using (PresentationDocument doc = PresentationDocument.Open(pptx, false))
            {
                // The whole section, text and grid, must land on a single slide.
                SlidePart slide = doc.PresentationPart.SlideParts.Single();
                Assert.Contains("Hello world", slide.Slide.Descendants<D.Text>().Select(t => t.Text));
                var pic = slide.Slide.Descendants<DocumentFormat.OpenXml.Presentation.Picture>().Single();
                // The picture's image part is found through the relationship id on its blip and
                // must be an EMF.
                Assert.Equal("image/x-emf", slide.GetPartById(pic.BlipFill.Blip.Embed).ContentType);
            }
        }

        [Fact]
        public void PowerPointGridWithAltPPTGridsIsWordPictureOnSlide()
        {
            // With UseAltPPTGrids 1 the grid's Word document is copied and pasted as a picture into a new document,
            // saved and read back (OfficeHelper.SaveWordToPictures); under the stand-ins the picture is blank.
            string pptx = Render("PPT", WordGrid, "UseAltPPTGrids", "1");
            using (PresentationDocument doc = PresentationDocument.Open(pptx, false))
            {
                SlidePart slide = doc.PresentationPart.SlideParts.Single();
                var pic = slide.Slide.Descendants<DocumentFormat.OpenXml.Presentation.Picture>().Single();
                Assert.Equal("image/x-emf", slide.GetPartById(pic.BlipFill.Blip.Embed).ContentType);
            }
        }

        [Fact]
        public void InDesignTemplateReportIsFiledAsTheTemplate()
        {
            // InDesign fills the template's tags through its object model, which its stand-in does not read.
            string tpl = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".indd");
            // The template's bytes are arbitrary; filing must copy them through unchanged.
            File.WriteAllBytes(tpl, new byte[] { 6, 0, 7 });
            // The Template element goes inside the section before ComList, as a file URI.
            string indd = Render(Style.Replace("<ComList>", "<Template>" + new Uri(tpl).AbsoluteUri + "</Template><ComList>"), "INDD", "", new string[0]);
            Assert.Equal("rev.indd", Path.GetFileName(indd));
            // Byte-for-byte equality shows that the filed document is the template file itself.
            Assert.Equal(File.ReadAllBytes(tpl), File.ReadAllBytes(indd));
        }

        [Fact]
        public void WordReportTocListsTheEntriesOfTwoComponents()
        {
            // The TOC (VRSTOCStyle) lists each text component's TOCText: C1's and that of C3, a copy of C1; the grid is left out.
            string text = Regex.Match(Style, "<Item><ComDt><Id>C1.*?</Item>").Value, data = Regex.Match(Data, "<Data compid=\"C1\">.*?</Data>").Value;
            // The greedy match removes everything from the grid Item through the last </Item>,
            // which is the grid's. C1's item is then replaced by the TOC item, then C1 and a C3
            // copy, each given its own Toc text.
            string style = Regex.Replace(Style, "<Item><ComDt><Id>2<.*</Item>", "").Replace(text, "<Item><ComDt><Id>T</Id><Name>Contents</Name><Type>TOC</Type></ComDt><Style><Hd><Show>0</Show></Hd>" +
                "<Default><Align>left</Align><TabLd>Dot</TabLd><FontName>Arial</FontName><FontSize>10</FontSize><FontCase>None</FontCase><FontFore><Color><R>0</R></Color></FontFore><FontBG><Color><A>1</A></Color></FontBG></Default></Style></Item>" +
                text.Replace("<Align>", "<Toc>Chapter One</Toc><Align>") + text.Replace("C1", "C3").Replace("<Align>", "<Toc>Chapter Two</Toc><Align>"));
            // A copy of C1's data block under compid C3 gives the new component its record.
            string docx = Render(style, "WORD2010", "", new string[0], Data.Replace(data, data + data.Replace("C1", "C3")));
            using (WordprocessingDocument doc = WordprocessingDocument.Open(docx, false))
            {
                // TOC entry paragraphs are found by their PAGEREF field code. Their Text runs,
                // concatenated, must equal the two Toc titles in component order.
                var toc = doc.MainDocumentPart.Document.Body.Descendants<W.Paragraph>().Where(p => p.Descendants<W.FieldCode>().Any(f => f.Text.Contains("PAGEREF")));
                Assert.Equal(new[] { "Chapter One", "Chapter Two" }, toc.Select(p => string.Concat(p.Descendants<W.Text>().Select(t => t.Text))));
            }
        }

        [Fact]
        public void ReportletSectionTakesItsSlideFromAPptxUnderAFolderWithCapitals()
        {
            // The section (SourceType PPTREPORTLET) is slide 1 of Deck.pptx, downloaded into the tenancy's Images/Imports; its components are not drawn.
            string deck = Path.Combine(Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "ReportLets" + Guid.NewGuid().ToString("N"))).FullName, "Deck.pptx");
            using (PresentationDocument doc = PresentationDocument.Create(deck, PresentationDocumentType.Presentation))
            {
                // Local helper for the shape tree that every part needs: the group's non-visual
                // and group properties come first, then any shapes given.
                P.CommonSlideData Tree(params OpenXmlElement[] e) => new P.CommonSlideData(new P.ShapeTree(new OpenXmlElement[] { new P.NonVisualGroupShapeProperties(
                    new P.NonVisualDrawingProperties { Id = 1, Name = "" }, new P.NonVisualGroupShapeDrawingProperties(), new P.ApplicationNonVisualDrawingProperties()), new P.GroupShapeProperties() }.Concat(e)));
                // A minimal deck: the presentation with one slide, whose layout and master are
                // linked through the master's layout list and the presentation's master and slide
                // lists.
                PresentationPart pres = doc.AddPresentationPart();
                SlidePart slide = pres.AddNewPart<SlidePart>();
                SlideLayoutPart layout = slide.AddNewPart<SlideLayoutPart>();
                SlideMasterPart master = layout.AddNewPart<SlideMasterPart>();
                layout.SlideLayout = new P.SlideLayout(Tree());
                master.SlideMaster = new P.SlideMaster(Tree(), new P.SlideLayoutIdList(new P.SlideLayoutId { Id = 2147483649U, RelationshipId = master.CreateRelationshipToPart(layout) }));
                slide.Slide = new P.Slide(Tree(new P.Shape(new P.NonVisualShapeProperties(new P.NonVisualDrawingProperties { Id = 2, Name = "Text" }, new P.NonVisualShapeDrawingProperties(),
                    new P.ApplicationNonVisualDrawingProperties()), new P.ShapeProperties(), new P.TextBody(new D.BodyProperties(), new D.Paragraph(new D.Run(new D.Text("From the report-let")))))));
                // 9144000 by 6858000 EMU is 10 by 7.5 inches, at 914400 EMU per inch.
                pres.Presentation = new P.Presentation(new P.SlideMasterIdList(new P.SlideMasterId { Id = 2147483648U, RelationshipId = pres.CreateRelationshipToPart(master) }),
                    new P.SlideIdList(new P.SlideId { Id = 256U, RelationshipId = pres.GetIdOfPart(slide) }), new P.SlideSize { Cx = 9144000, Cy = 6858000 }, new P.NotesSize { Cx = 6858000, Cy = 9144000 });
            }
            // SourceType and SourceFile are added to the section ahead of Orient; the deck's only
            // text must then be on the single filed slide.
            string pptx = Render(Style.Replace("<Orient>", "<SourceType>PPTREPORTLET</SourceType><SourceFile>" + new Uri(deck).AbsoluteUri + "</SourceFile><Orient>"), "PPT", "", new string[0]);
            using (PresentationDocument doc = PresentationDocument.Open(pptx, false))
                Assert.Contains("From the report-let", doc.PresentationPart.SlideParts.Single().Slide.Descendants<D.Text>().Select(t => t.Text));
        }

        [Fact]
        public void CsvAndXmlReportsHoldTheTextAndGridRows()
        {
            // The text component's raw HTML is one quoted field at line index 2. The grid follows
            // from index 4 as a header line, then one quoted row per record.
            string[] csv = File.ReadAllLines(Render("CSV", ""));
            Assert.Equal("\"<html><p>Hello world</p></html>\"", csv[2]);
            Assert.Equal(new[] { "Region,Sales", "\"North\",\"12.5\"", "\"South\",\"7\"" }, csv.Skip(4));
            // The first Data element holds the text component and the last one holds the grid's
            // records, whose values are child elements named after the columns.
            XElement xml = XDocument.Load(Render("XML", "")).Root;
            Assert.Contains("Hello world", xml.Elements("Data").First().Value);
            Assert.Equal(new[] { "North|12.5", "South|7" }, xml.Elements("Data").Last().Elements("Record").Select(r => r.Element("Region").Value + "|" + r.Element("Sales").Value));
        }

        [Fact]
        public void ImportedFilesBecomePicturesInHtmlAndExcelAndRenderInWordAndPpt()
        {
            // The imports sit in an Imports folder under a fresh temp folder, and the Raw items
            // name them by file URI.
            string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Imports")).FullName;
            // A blank 40 by 20 bitmap, saved as PNG by file extension.
            using (var png = new System.Drawing.Bitmap(40, 20)) png.Save(Path.Combine(dir, "a.png"));
            using (var emf = new BinaryWriter(File.Create(Path.Combine(dir, "b.emf"))))
                foreach (int i in new[] { 1, 88, 0, 0, 40, 20, 0, 0, 1058, 529, 0x464D4520, 0x10000, 108, 2, 1, 0, 0, 0, 1024, 768, 271, 203, 14, 20, 0, 16, 20 }) emf.Write(i);
            using (var docx = WordprocessingDocument.Create(Path.Combine(dir, "c.docx"), DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                docx.AddMainDocumentPart().Document = new W.Document(new W.Body(new W.Paragraph(new W.Run(new W.Text("Imported")))));
            // The PowerPoint import is a real filed report, copied from an earlier Render.
            File.Copy(Render("PPT", WordGrid), Path.Combine(dir, "d.pptx"));
            // A Word import's page (SlideNumber) becomes a picture through Word, a PowerPoint import's slide a picture and a
            // one-slide presentation of its shapes, which a PPT report reopens and pastes from (OfficeHelper.PastePPTImports).
            string raw = string.Concat(new[] { "a.png", "b.emf", "c.docx", "d.pptx" }.Select((n, i) => "<Item><ComDt><Id>R" + i + "</Id><Name>" + n + "</Name><Type>Raw</Type></ComDt><Style><PrcHd><Show>0</Show></PrcHd>" +
                "<Content><FileName>" + new Uri(Path.Combine(dir, n)).AbsoluteUri + "</FileName><SlideNumber>1</SlideNumber><Align>left</Align><Scale>100</Scale></Content></Style></Item>"));
            // The style keeps everything before the grid Item, so C1 stays and the four Raw items
            // take the grid's place.
            string style = Style.Substring(0, Style.IndexOf("<Item><ComDt><Id>2<")) + raw + "</ComList></Section></SecList></Report>";
            using (var file = new ZipFile(Render(style, "HTML", "", new string[0])))
                Assert.Equal(4, file.Cast<ZipEntry>().Count(e => e.Name.EndsWith(".png")));
            using (SpreadsheetDocument doc = SpreadsheetDocument.Open(Render(style, "EXCEL", "", new string[0]), false))
                Assert.Equal(4, doc.WorkbookPart.WorksheetParts.Sum(w => w.DrawingsPart?.ImageParts.Count() ?? 0));
            // Word and PPT only have to render and file; Render's own asserts check that both
            // steps leave no errors or warnings.
            Render(style, "WORD", "", new string[0]);
            Render(style, "PPT", "", new string[0]);
        }

        [Fact]
        public void UnsupportedFormatIsRefusedBeforeRendering()
        {
            SampleConfig.Use();
            // PS is the format expected to be refused. Style and data are parsed straight into rd,
            // so no database rows are needed and the DAO passed is null.
            var rd = new ReportDetails(1, "MASTER", DaoTests.NewId(), 1) { OutputFormat = "PS" };
            rd.RDOStyle = WRSXMLParser.ParseStyleXML(new MemoryStream(Encoding.UTF8.GetBytes(Style)));
            rd.RDOData = WRSXMLParser.ParseDataXML(new MemoryStream(Encoding.UTF8.GetBytes(Data)));
            // RenderBasic throws with this message before any rendering, and the refusal records
            // no error on rd.
            Assert.Equal("Preliminary Output format not supported:PS", Assert.Throws<Exception>(() => RendererController.RenderBasic(rd, null)).Message);
            Assert.False(rd.HasErrors);
        }
    }
}
