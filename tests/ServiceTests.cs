/*
 * Runs the built services as separate processes and checks their effects through the database, the
 * queue folders, delivered files and logs. NewReport prepares a sample configuration plus a report
 * row, its XML blobs and its grid layout. Serve starts ZenneLio.exe on that configuration with
 * private queues, posts one message, runs the test's check, requires both queues to be empty and
 * stops the service. JALRINIA_MSMQ_ROOT is switched in this test process as well, so MSMQHelper
 * writes into the same folders the child reads; it is restored in finally blocks. WaitFor polls
 * conditions, because the service does its work asynchronously.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using DocumentFormat.OpenXml.Packaging;
using JalriNia.Domain;
using JalriNia.Helper;
using JalriNia.Settings;
using JalriNia.ThreadHelper;
using PdfSharp.Pdf.IO;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// The rendering service (013, ZenneLio.exe) and the monitor (003, EvdeRel.exe) as they run: each
    /// test starts the built program with mono-service on a copy of the sample configuration, with
    /// queues of its own and the cmd stand-in on the PATH, and stops it with SIGTERM.
    /// </summary>
    [Collection("ConfigPath")]
    public class ServiceTests
    {
        /// <summary>
        /// Walks up from the test binary folder until it finds a folder containing
        /// 008_JalriNiaSettings. If no ancestor has one, GetDirectoryName eventually returns null
        /// and Path.Combine throws ArgumentNullException.
        /// </summary>
        private static string Repo
        {
            get
            {
                string dir = AppDomain.CurrentDomain.BaseDirectory;
                while (!Directory.Exists(Path.Combine(dir, "008_JalriNiaSettings"))) dir = Path.GetDirectoryName(dir);
                return dir;
            }
        }

        /// <summary>A new queue root holding the sample configuration's in-queue and processing queue.</summary>
        private static string NewQueues()
        {
            // A new GUID-named root per call keeps each test's messages apart. Queues are plain
            // folders whose messages Count finds as *.msg files.
            string root = Path.Combine(Path.GetTempPath(), "msmq-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(root, "midalininqueue"));
            Directory.CreateDirectory(Path.Combine(root, "midalinprocqueue"));
            return root;
        }

        /// <summary>Copies the program's build folder, points its JALVOROConfigPath at cfg and starts it.</summary>
        private static Process Start(string part, string exe, string cfg, string queues, out string dir)
        {
            dir = Path.Combine(Path.GetTempPath(), "svc-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Only the top-level files of bin/Debug are copied, not its subfolders.
            foreach (string f in Directory.GetFiles(Path.Combine(Repo, part, "bin", "Debug"))) File.Copy(f, Path.Combine(dir, Path.GetFileName(f)));
            string config = Path.Combine(dir, exe + ".config");
            // The relative settings path in the copied .config would not resolve from the temp
            // folder, so it is replaced with cfg.
            File.WriteAllText(config, File.ReadAllText(config).Replace("../../../008_JalriNiaSettings/config", cfg));
            // --no-daemon keeps the service in the foreground, so the returned Process is the
            // service itself and Stop can signal it. -d sets the working directory and -l puts the
            // lock file inside the private copy, so concurrent runs do not share a lock.
            var psi = new ProcessStartInfo("mono-service", "--no-daemon -d:" + dir + " -l:" + Path.Combine(dir, "lock") + " " + exe) { UseShellExecute = false };
            // With MONO_IOMAP=all, Mono tolerates backslashes and case differences in file paths.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            psi.EnvironmentVariables["JALRINIA_MSMQ_ROOT"] = queues;
            // stubs/cmd goes first on the PATH, so the program's calls to cmd resolve there.
            psi.EnvironmentVariables["PATH"] = Path.Combine(Repo, "stubs", "cmd") + ":" + psi.EnvironmentVariables["PATH"];
            return Process.Start(psi);
        }

        private static void Stop(Process p)
        {
            // SIGTERM is the shutdown path under test. Kill is used only after 60 seconds, and the
            // assertion then fails because the exit code is required to be 0.
            Process.Start("kill", "-TERM " + p.Id).WaitForExit();
            if (!p.WaitForExit(60000)) p.Kill();
            Assert.True(p.HasExited && p.ExitCode == 0, "no clean stop on SIGTERM");
        }

        private static void WaitFor(Func<bool> done, int seconds)
        {
            // Polls every 100 ms for up to seconds × 10 rounds (60 gives 600 polls). The final
            // call to done() decides the result, so a condition that turns true just after the
            // last poll still passes.
            for (int i = 0; i < seconds * 10 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        private static int Count(string queues, string queue)
        {
            return Directory.GetFiles(Path.Combine(queues, queue), "*.msg").Length;
        }

        private static string Status(int tid, int id, string column = "REPORT_STATUS")
        {
            // The connection details come from the current configuration's global keys, so
            // SampleConfig.Use or NewReport must run first.
            using (var conn = new SqlConnection("Data Source=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbDataSource") + ";User ID=" +
                ConfigurationHelper.GetGlobalValue("DRAROVIODbUserID") + ";Password=" + ConfigurationHelper.GetGlobalValue("DRAROVIODbPassword") + ";"))
            {
                conn.Open();
                // The column name is concatenated into the SQL, while the ids are parameters.
                // ExecuteScalar returns null when there is no row, and "as string" also yields
                // null for a non-string column.
                var cmd = new SqlCommand("SELECT " + column + " FROM TBL_RG_REPORT_REVISION WHERE TID = @TID AND REPORT_INSTANCE_ID = @ID", conn);
                cmd.Parameters.AddWithValue("TID", tid);
                cmd.Parameters.AddWithValue("ID", id);
                return cmd.ExecuteScalar() as string;
            }
        }

        /// <summary>
        /// A sample configuration (global keys as for SampleConfig.Use) whose MASTER tenancy files into
        /// cfg/Delivered, and a report of the given format (its grid layout in cfg) in the database.
        /// </summary>
        private static string NewReport(string format, out int tid, out int id, params string[] global)
        {
            // The global arguments are key/value pairs passed straight to SampleConfig.Use.
            string cfg = SampleConfig.Use(global), local = Path.Combine(cfg, "MASTER", "JALVOROLocalConfiguration.xml"), grid = Path.Combine(cfg, "grid.xml");
            // A DirectSavePath element is inserted before <ThreadPools> in MASTER's local file, so
            // finished output is filed into cfg/Delivered. By default MASTER has no
            // DirectSavePath, as SettingsTests shows.
            File.WriteAllText(local, File.ReadAllText(local).Replace("<ThreadPools>", "<DirectSavePath>" + Directory.CreateDirectory(Path.Combine(cfg, "Delivered")).FullName + "</DirectSavePath><ThreadPools>"));
            File.WriteAllText(grid, RendererTests.HtmlGrid);
            tid = DaoTests.NewId();
            id = DaoTests.NewId();
            DaoTests.InsertReport(tid, id);
            // The revision row's output format decides what the service renders, for example HTML
            // or PDF.
            DaoTests.Exec("UPDATE TBL_RG_REPORT_REVISION SET OUTPUT_FORMAT_CD = @FMT WHERE TID = @TID AND REPORT_INSTANCE_ID = @ID", "FMT", format, "TID", tid, "ID", id);
            // Revision 1 gets a style blob with the grid file's URI formatted into
            // RendererTests.Style, plus RendererTests.Data as its data.
            DaoTests.Exec("INSERT INTO TBL_RG_REPORT_XML (TID, REPORT_INSTANCE_ID, REVISION_NB, REPORT_PROPERTIES_TRANS_BLOB, REPORT_DATA_TRANS_BLOB) VALUES (@TID, @ID, @REV, @STYLE, @DATA)",
                "TID", tid, "ID", id, "REV", 1,
                "STYLE", Encoding.UTF8.GetBytes(string.Format(RendererTests.Style, new Uri(grid).AbsoluteUri)), "DATA", Encoding.UTF8.GetBytes(RendererTests.Data));
            return cfg;
        }

        /// <summary>Starts the service on cfg with queues of its own, posts msg to its in-queue, runs check and stops the service.</summary>
        private static void Serve(string cfg, ReportMsg msg, Action check)
        {
            string queues = NewQueues(), dir;
            Process p = Start("013_JalriNiaJALVOROService", "ZenneLio.exe", cfg, queues, out dir);
            string oldRoot = Environment.GetEnvironmentVariable("JALRINIA_MSMQ_ROOT");
            // Points this process's MSMQHelper at the service's private queues before posting.
            Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", queues);
            try
            {
                Assert.True(MSMQHelper.SendMessageToQueue("InQueueName", msg));
                check();
                // After the check, no copy of the request may remain waiting or in processing.
                Assert.Equal(0, Count(queues, "midalininqueue") + Count(queues, "midalinprocqueue"));
            }
            finally
            {
                // The root is restored before Stop, so a failed stop cannot leave later tests
                // pointing at these queues.
                Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", oldRoot);
                Stop(p);
            }
            // The log is read after exit, so this proves the SIGTERM shutdown path ran to the end.
            Assert.Contains("JALVORO Stopped", File.ReadAllText(Path.Combine(dir, "logs", "ZenneLio.log")));
        }

        [Fact]
        public void ServiceRendersAQueuedRequestAndStopsOnSigterm()
        {
            int tid, id;
            string cfg = NewReport("HTML", out tid, out id, "JalvoroHookFile", "hook.sh", "JalvoroHookFileArgument", "/CheckResiliency:0");
            // The hook script writes its first argument into cfg/hooked, which shows the argument
            // the service passed.
            File.WriteAllText(Path.Combine(cfg, "hook.sh"), "echo \"$1\" > \"" + cfg + "/hooked\"\n");
            string old = Directory.CreateDirectory(Path.Combine(cfg, "Output", "old")).FullName;
            // The Output subfolder is backdated 22 days, and the check below expects it gone after
            // the service has run.
            Directory.SetLastWriteTime(old, DateTime.Now.AddDays(-22));
            // As the web service posts it.
            Serve(cfg, new ReportMsg("RG", tid, "MASTER", id, 2, 1, 0, true), () =>
            {
                // Done without warnings (5), and filed.
                WaitFor(() => Status(tid, id) == "5", 60);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(cfg, "Delivered")));
                Assert.Equal("/CheckResiliency:0", File.ReadAllText(Path.Combine(cfg, "hooked")).Trim());
                Assert.False(Directory.Exists(old));
            });
        }

        [Fact]
        public void ServiceConvertsAGeneratedReportToPdf()
        {
            // Each run gets its own folder of generated reports, passed to the service as a file
            // URI.
            string gen = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "gen-" + Guid.NewGuid().ToString("N"))).FullName;
            int tid, id;
            string cfg = NewReport("PDF", out tid, out id, "GeneratedReportFolderPath", new Uri(gen).AbsoluteUri);
            // The two-page report generated earlier, fetched from GeneratedReportFolderPath.
            using (WordprocessingDocument doc = WordprocessingHelper.CreateEmptyWordDocument(Path.Combine(gen, "tmp_Annual.docx"), null, null))
                doc.MainDocumentPart.Document.Body.Append(WordprocessingHelper.CreateTextParagraph("Page one", "24"),
                    WordprocessingHelper.CreatePageOrColumnBreak(1, false), WordprocessingHelper.CreateTextParagraph("Page two", "24"));
            // As RequestListenerService.ConvertReport posts it.
            Serve(cfg, new ReportMsg("CV", tid, "MASTER", id, 2, 1, 0, true, "tmp_Annual.docx", "PDF"), () =>
            {
                // The conversion is judged by CHECKIN_CONVERSION_STATUS, with up to 120 seconds
                // allowed.
                WaitFor(() => Status(tid, id, "CHECKIN_CONVERSION_STATUS") == "C", 120);
                Assert.Equal(2, PdfReader.Open(Path.Combine(cfg, "Delivered", "tmp_Annual.pdf"), PdfDocumentOpenMode.Import).PageCount);
                // The stored report name drops the tmp_ prefix that the delivered file keeps.
                Assert.Equal("Annual.pdf", Status(tid, id, "REPORT_NAME_NM"));
            });
        }

        [Fact]
        public void CancelledRequestIsDroppedUntilTheCancelIsRemoved()
        {
            int tid, id;
            // The cancel marker is an empty file named <report id>.cancel in cfg/Input.
            string cfg = NewReport("HTML", out tid, out id), cancel = Path.Combine(cfg, "Input", id + ".cancel");
            // As RequestReportCancel leaves it.
            File.WriteAllText(cancel, "");
            Serve(cfg, new ReportMsg("RG", tid, "MASTER", id, 2, 1, 0, true), () =>
            {
                // Waits for REPORT_STATUS "4". Nothing may be delivered, and the marker must still
                // exist, so dropping the request does not consume it.
                WaitFor(() => Status(tid, id) == "4", 60);
                Assert.Empty(Directory.GetFiles(Path.Combine(cfg, "Delivered")));
                Assert.True(File.Exists(cancel));
                // As RemoveReportCancel does; the report is asked for again.
                UtilityHelper.DeleteFile(cancel);
                // The same service run gets a fresh request after the marker is gone, and must now
                // complete it with status "5".
                Assert.True(MSMQHelper.SendMessageToQueue("InQueueName", new ReportMsg("RG", tid, "MASTER", id, 2, 1, 0, true)));
                WaitFor(() => Status(tid, id) == "5", 60);
            });
        }

        [Fact]
        public void ConversionDroppedOnRunCountLeavesNoCopyOnEitherQueue()
        {
            int tid, id;
            string cfg = NewReport("PDF", out tid, out id);
            // Its runs used up (MaxMessageRun is 2); Serve checks that both queues end empty.
            Serve(cfg, new ReportMsg("CV", tid, "MASTER", id, 2, 1, 0, 2, DateTime.Now, DateTime.Now.AddHours(1), "tmp_Missing.docx", "PDF"),
                () => WaitFor(() => Status(tid, id) == "4", 60));
        }

        [Fact]
        public void ListenerHandsOnARequestOnlyOnceDue()
        {
            // The listener runs in this process, so only the configuration and a private queue
            // root are needed.
            SampleConfig.Use();
            string queues = NewQueues(), oldRoot = Environment.GetEnvironmentVariable("JALRINIA_MSMQ_ROOT");
            Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", queues);
            var listener = new MSMQListener("InQueueName");
            var received = new List<int>();
            // The handler may run on a different thread than the test, so the list is locked on
            // both sides.
            listener.MessageReceived += (s, e) => { lock (received) received.Add(ReportMsg.FromString((string)e.Message.Body).ReportID); };
            try
            {
                // A retry due in 6 seconds, queued ahead of a new request.
                MSMQHelper.SendMessageToQueue("InQueueName", new ReportMsg("RG", 1, "MASTER", 2, 2, 1, 0, 1, DateTime.Now.AddSeconds(6), DateTime.Now.AddHours(1)));
                MSMQHelper.SendMessageToQueue("InQueueName", new ReportMsg("RG", 1, "MASTER", 1, 2, 1, 0, true));
                listener.Start();
                Thread.Sleep(3000);
                lock (received) Assert.Equal(new[] { 1 }, received);
                Assert.Equal(1, Count(queues, "midalininqueue"));
                WaitFor(() => { lock (received) return received.Count == 2; }, 10);
            }
            finally
            {
                listener.Stop();
                Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", oldRoot);
            }
        }

        [Fact]
        public void MonitorRestartsThroughCmdOnARestartFileAndOnAStaleLogWithWorkQueued()
        {
            // Sets the restart script and a 10-minute inactivity limit for the monitor.
            string cfg = SampleConfig.Use("JALVORORestartFile", "restart.sh", "MonitorInactivityTimeoutMins", "10"), queues = NewQueues(), dir;
            string restarted = Path.Combine(cfg, "restarted"), logged = Path.Combine(cfg, "Input", "0.logged");
            File.WriteAllText(Path.Combine(cfg, "restart.sh"), "echo x >> \"" + restarted + "\"\n");
            // The 0.restart marker asks for a restart. The monitor must run restart.sh through cmd
            // and delete the marker.
            File.WriteAllText(Path.Combine(cfg, "Input", "0.restart"), "");
            Process p = Start("003_JalriNiaMonitor", "EvdeRel.exe", cfg, queues, out dir);
            string oldRoot = Environment.GetEnvironmentVariable("JALRINIA_MSMQ_ROOT");
            Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", queues);
            try
            {
                WaitFor(() => File.Exists(restarted), 30);
                Assert.False(File.Exists(Path.Combine(cfg, "Input", "0.restart")));

                // Work queued and a log written 11 minutes ago: restarted again; a fresh log is left alone.
                Assert.True(MSMQHelper.SendMessageToQueue("ProcessingQueueName", new ReportMsg("RG", 1, "MASTER", 1, 2, 1, 0, true)));
                File.WriteAllText(logged, "");
                Thread.Sleep(5000);
                Assert.Single(File.ReadAllLines(restarted));
                // Backdating 0.logged by 11 minutes passes the 10-minute limit, and each restart
                // appends one line to the restarted file.
                File.SetLastWriteTime(logged, DateTime.Now.AddMinutes(-11));
                WaitFor(() => File.ReadAllLines(restarted).Length == 2, 30);
            }
            finally
            {
                Environment.SetEnvironmentVariable("JALRINIA_MSMQ_ROOT", oldRoot);
                Stop(p);
            }
        }
    }
}
