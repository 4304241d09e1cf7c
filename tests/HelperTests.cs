/*
 * Covers 001's helpers from end to end: report loading from database blobs, queue messages seen
 * from a second process, HTML pages with their file list and zip, and removal of old output
 * folders. Style and Data describe a two-section report with a text component and a grid.
 * Component ids C1 and G1 tie each style item to the Data element with the same compid. The queue
 * test points MSMQHelper at a temporary root through JALRINIA_MSMQ_ROOT and restores it
 * afterwards. The HTML test restores the current directory, which the zip step can change.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Text;
using System.Xml.Linq;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Helper;
using JalriNia.Settings;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// 001's report loading, message queue, HTML report files and output clean-up, as the
    /// programs call them, on the sample configuration; database rows go in through DaoTests' helpers.
    /// </summary>
    [Collection("ConfigPath")]
    public class HelperTests
    {
        /// <summary>
        /// The grid width of 5000 is read back as GrdWdTwips, Introduction becomes the text
        /// component's TOC entry, and the second section, Annex, has no components.
        /// </summary>
        private const string Style =
            "<Report><RepInstId>100</RepInstId><IsPreview>0</IsPreview><HTMLContent>sec</HTMLContent><SecList>" +
            "<Section><Id>1</Id><Name>Main</Name><PSz>A4</PSz><ComList>" +
            "<Item><ComDt><Id>C1</Id><Name>Intro</Name><Type>Text</Type></ComDt><DataMap><Sr><Val>Body</Val></Sr></DataMap>" +
            "<Style><Default><Toc>Introduction</Toc><Align>left</Align><FontName>Arial</FontName><FontSize>10</FontSize></Default></Style></Item>" +
            "<Item><ComDt><Id>G1</Id><Name>Figures</Name><Type>Grid</Type></ComDt>" +
            "<Style><GrdSettings><GrdAlgn>Center</GrdAlgn><GrdWd>5000</GrdWd></GrdSettings>" +
            "<Rows><Row row=\"1\" rec=\"0\"><RwTyp>Header</RwTyp></Row><Row row=\"2\" rec=\"1\"><RwTyp>Data</RwTyp></Row></Rows></Style></Item>" +
            "</ComList></Section><Section><Id>2</Id><Name>Annex</Name></Section></SecList></Report>";

        /// <summary>
        /// The EntityValues text reappears in the HTML file list's section titles.
        /// </summary>
        private const string Data =
            "<DRAROVIODataXML><EntityValues>[language='en']</EntityValues>" +
            "<Data compid=\"C1\"><Col dataType=\"html\">Body</Col><Record id=\"1\"><Col><![CDATA[<p>Hello</p>]]></Col></Record></Data>" +
            "<Data compid=\"G1\"><Col dataType=\"string\">Region</Col><Col dataType=\"decimal\">Sales</Col>" +
            "<Record id=\"1\"><Col>North</Col><Col>12.5</Col></Record><Record id=\"2\"><Col>South</Col><Col>7</Col></Record></Data>" +
            "</DRAROVIODataXML>";

        /// <summary>
        /// Wraps XML text as a UTF-8 stream for the parser.
        /// </summary>
        private static MemoryStream Xml(string xml)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(xml));
        }

        [Fact]
        public void GetDataFillsTheReportFromTheXmlBlobs()
        {
            SampleConfig.Use();
            int tid = DaoTests.NewId(), id = DaoTests.NewId();
            DaoTests.InsertReport(tid, id);
            DaoTests.Exec("INSERT INTO TBL_RG_REPORT_XML (TID, REPORT_INSTANCE_ID, REVISION_NB, REPORT_PROPERTIES_TRANS_BLOB, REPORT_DATA_TRANS_BLOB) VALUES (@TID, @ID, @REV, @STYLE, @DATA)",
                new object[] { "TID", tid, "ID", id, "REV", 1, "STYLE", Encoding.UTF8.GetBytes(Style), "DATA", Encoding.UTF8.GetBytes(Data) });
            // The tenancy here is MASTER, unlike the "T" used in DaoTests.
            var rd = new ReportDetails(tid, "MASTER", id, 1);

            using (GeneralDAO dao = GeneralDAO.GetInstance())
                UtilityHelper.GetData(rd, dao);

            // The report's own error message is shown if loading failed.
            Assert.False(rd.HasErrors, rd.ErrorMessage);
            // Name, output format and error flag come from the revision row that InsertReport
            // writes.
            Assert.Equal("rev.docx", rd.ReportName);
            Assert.Equal("DOCX", rd.FinalOutputFormat);
            Assert.Equal(1, rd.ErrorMessageFlag);
            var comps = rd.RDOStyle.SecList[0].ComList;
            Assert.Equal(new[] { "Text", "Grid" }, comps.Select(c => c.Type));
            Assert.Equal("Introduction", comps[0].ComponentStyle.TOCEntry.TOCTextOriginal);
            // The CDATA wrapper is removed, so the record's value is the bare HTML.
            Assert.Equal("<p>Hello</p>", comps[0].ComponentData.RowList[0].Values[0]);
            Assert.Equal(5000, ((DRAROVIOGridStyle)comps[1].ComponentStyle).GrdWdTwips);
            Assert.Equal(new[] { "North", "South" }, comps[1].ComponentData.RowList.Select(r => r.Values[0]));
        }

        [Fact]
        public void QueueCarriesAReportMessageBetweenProcesses()
        {
            string cfg = SampleConfig.Use(), root = Path.Combine(Path.GetTempPath(), "msmq-" + Guid.NewGuid().ToString("N"));
            string oldRoot = Environment.GetEnvironmentVariable("JALRINIA_MSMQ_ROOT");
            Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", root);
            try
            {
                // RemoveMessageFromQueue later picks this message out by type RG and id 100.
                var msg = new ReportMsg("RG", 1, "MASTER", 100, 2, 1, 0, true);
                // No queue folder yet: not found, the send fails quietly, the removal throws.
                Assert.False(MSMQHelper.CheckIfQueueExists("InQueueName"));
                Assert.False(MSMQHelper.SendMessageToQueue("InQueueName", msg));
                Assert.Throws<MessageQueueException>(() => MSMQHelper.RemoveMessageFromQueue("InQueueName", "RG", 100));

                // Creating the folder under the root is what makes the queue exist.
                Directory.CreateDirectory(Path.Combine(root, MSMQHelper.GetQueueRef("InQueueName").QueueName));
                Assert.True(MSMQHelper.CheckIfQueueExists("InQueueName"));
                // CV goes in first, so removing the RG message must search past the head of the
                // queue.
                Assert.True(MSMQHelper.SendMessageToQueue("InQueueName", new ReportMsg("CV", 1, "MASTER", 100, 0, 1, 0, true)));
                Assert.True(MSMQHelper.SendMessageToQueue("InQueueName", msg));

                // A second process (the Mono C# shell) counts the queue through 001.
                string bin = AppDomain.CurrentDomain.BaseDirectory, script = Path.Combine(root, "count.cs");
                // GlobalVariables goes through reflection: the shell's compiler cannot load its WPF members.
                File.WriteAllText(script, "var gv = Type.GetType(\"JalriNia.Settings.GlobalVariables, JalriNia.Settings\");\n" +
                    "gv.GetProperty(\"ConfigPath\").SetValue(gv.GetProperty(\"Instance\").GetValue(null), @\"" + cfg + "\");\n" +
                    "print(JalriNia.Helper.MSMQHelper.GetQueueRef(\"InQueueName\").GetAllMessages().Length);\n");
                // Runs Mono's C# shell with references to the helper and messaging assemblies.
                // MONO_PATH lets it resolve their dependencies from the test output folder.
                var psi = new ProcessStartInfo("csharp", string.Join(" ", new[] { "JalriNia.Helper", "JalriNia.Stubs.Messaging" }
                    .Select(a => "-r:" + Path.Combine(bin, a + ".dll"))) + " " + script) { UseShellExecute = false, RedirectStandardOutput = true };
                psi.EnvironmentVariables["MONO_PATH"] = bin;
                using (Process p = Process.Start(psi))
                {
                    // The second process counts both messages, so the queue's contents are shared
                    // through the folder, not held in this process.
                    Assert.Equal("2", p.StandardOutput.ReadToEnd().Trim());
                    p.WaitForExit();
                }

                // This overload takes the queue object instead of the configuration key.
                ReportMsg removed = MSMQHelper.RemoveMessageFromQueue(MSMQHelper.GetQueueRef("InQueueName"), "RG", 100);
                Assert.Equal("RG", removed.MsgType);
                // Only the CV message is left after the RG removal.
                Message left = Assert.Single(MSMQHelper.GetQueueRef("InQueueName").GetAllMessages());
                Assert.Equal("CV", ReportMsg.FromString((string)left.Body).MsgType);
            }
            finally
            {
                Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", oldRoot);
            }
        }

        [Fact]
        public void HtmlReportWritesPagesFileListAndZip()
        {
            SampleConfig.Use();
            // ReportName Annual.htm leads to pages named Annual.htm and Annual_s2.htm.
            var rd = new ReportDetails(1, "MASTER", DaoTests.NewId(), 1) { OutputFormat = "HTML", ReportName = "Annual.htm", ReportDefName = "Annual" };
            rd.RDOStyle = WRSXMLParser.ParseStyleXML(Xml(Style));
            rd.RDOData = WRSXMLParser.ParseDataXML(Xml(Data));
            // The output folder is chosen by report id, and the current directory is saved because
            // the zip step may change it.
            string folder = ConfigurationHelper.GetOutputFolder(rd.ReportId), cwd = Directory.GetCurrentDirectory();
            rd.InFilePath = Path.Combine(folder, "Annual.zip");

            var report = new HTMLReport(rd);
            report.CurrentHTMLPage().addHTMLChunk(new HTMLChunk("<p>first</p>"));
            // ProcessNextHTMLPage starts the second page and returns it, so the chunk lands in
            // Annual_s2.htm.
            report.ProcessNextHTMLPage().addHTMLChunk(new HTMLChunk("<p>second</p>"));
            report.SaveFiles(folder);
            // The file list is built after the pages are saved and before zipping, so the zip
            // holds all three files.
            HTMLHelper.CreateFilesXML(rd, report);
            try
            {
                HTMLHelper.ZipFilesInFolder(folder, rd.InFilePath);
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }

            Assert.Contains("<p>second</p>", File.ReadAllText(Path.Combine(folder, "Annual_s2.htm")));
            var files = XDocument.Load(Path.Combine(folder, "filelist.xml")).Root.Elements("section").ToList();
            Assert.Equal(new[] { "Annual.htm", "Annual_s2.htm" }, files.Select(f => (string)f.Attribute("filename")));
            // The second section's title combines the definition name, the entity values and the
            // section name.
            Assert.Equal("Annual [language='en'] Annex", files[1].Nodes().OfType<XCData>().Single().Value);
            // Entry names are sorted, so the comparison does not depend on the order entries were
            // written.
            using (var zip = new ICSharpCode.SharpZipLib.Zip.ZipFile(rd.InFilePath))
                Assert.Equal(new[] { "Annual.htm", "Annual_s2.htm", "filelist.xml" }, zip.Cast<ICSharpCode.SharpZipLib.Zip.ZipEntry>().Select(e => e.Name).OrderBy(n => n));
        }

        [Fact]
        public void CleanUpOutputFolderRemovesOnlyOldFolders()
        {
            string dir = Path.Combine(Path.GetTempPath(), "clean-" + Guid.NewGuid().ToString("N"));
            foreach (string name in new[] { "old", "new" })
                File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(dir, name)).FullName, "report.docx"), "x");
            // One folder is 22 days old and one is 20, on either side of the 21-day limit passed
            // below.
            Directory.SetLastWriteTime(Path.Combine(dir, "old"), DateTime.Now.AddDays(-22));
            Directory.SetLastWriteTime(Path.Combine(dir, "new"), DateTime.Now.AddDays(-20));

            // Folders last written more than 21 days ago are removed together with the files
            // inside them.
            UtilityHelper.CleanUpOutputFolder(dir, 21);

            // Only the newer folder remains, even though both held a report file.
            Assert.Equal(new[] { "new" }, Directory.GetDirectories(dir).Select(Path.GetFileName));
        }
    }
}
