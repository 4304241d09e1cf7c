/*
 * Talks to the running web service with hand-built SOAP 1.1 posts and inspects its in-queue
 * directly. Call wraps a method and its argument XML, always with tid 1 and a tenancy, in an
 * envelope for the MIDALIN namespace and returns the text of <method>Result, or null when that
 * element is missing. Report builds the arguments for GenerateReport, or for ConvertReport when
 * conversion XML is given. The queue test reads the in-queue through System.Messaging and removes
 * only messages carrying its own random report id, leaving everything else in place.
 */
using System;
using System.IO;
using System.Linq;
using System.Messaging;
using System.Net;
using System.Xml.Linq;
using JalriNia.Domain;
using JalriNia.Helper;
using Xunit;

namespace JalriNia.Tests
{
    /// <summary>
    /// 012's web service as a client calls it: SOAP over HTTP to the service that
    /// 012_JalriNiaJALVORORequestListener/scripts/start-web.sh started (URL in JALRINIA_WEB_URL), on the sample
    /// configuration, its queues under the same JALRINIA_MSMQ_ROOT as here. In the ConfigPath collection
    /// because HelperTests points JALRINIA_MSMQ_ROOT elsewhere for a while.
    /// </summary>
    [Collection("ConfigPath")]
    public class WebServiceTests
    {
        /// <summary>
        /// Without JALRINIA_WEB_URL, the test uses a local default address.
        /// </summary>
        private static readonly string Url = Environment.GetEnvironmentVariable("JALRINIA_WEB_URL") ?? "http://127.0.0.1:8012/RequestListenerService.asmx";

        private static string Call(string method, string args, string tenancy = "MASTER")
        {
            using (var client = new WebClient())
            {
                client.Headers["Content-Type"] = "text/xml; charset=utf-8";
                // SOAP 1.1 expects the action URI in quotes, made of the namespace plus the method
                // name.
                client.Headers["SOAPAction"] = "\"http://MIDALIN/" + method + "\"";
                string reply = client.UploadString(Url, "<?xml version=\"1.0\" encoding=\"utf-8\"?><soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><"
                    + method + " xmlns=\"http://MIDALIN\"><tid>1</tid><tenancyCode>" + tenancy + "</tenancyCode>" + args + "</" + method + "></soap:Body></soap:Envelope>");
                return XDocument.Parse(reply).Descendants(XName.Get(method + "Result", "http://MIDALIN")).SingleOrDefault()?.Value;
            }
        }

        private static string Report(int id, int prio, int rev, string conv = null)
        {
            // The conversion XML is appended as given after the revision number.
            return Call(conv == null ? "GenerateReport" : "ConvertReport", "<reportID>" + id + "</reportID><reportPriority>" + prio + "</reportPriority><revisionNumber>" + rev + "</revisionNumber>" + conv);
        }

        private static MessageQueue InQueue()
        {
            // The string formatter lets each message Body be read back as the string form that
            // ReportMsg.FromString parses.
            return new MessageQueue(@".\private$\midalininqueue") { Formatter = new XmlMessageFormatter(new[] { typeof(string) }) };
        }

        [Fact]
        public void QueuesGenerateAndConvertRequests()
        {
            // A random id of 100000 or more keeps this test's messages apart from any others in
            // the queue.
            int id = new Random().Next(100000, int.MaxValue);
            // GenerateReport answers "True" or "False" and ConvertReport answers "1" or "0". Id 0
            // is refused, and so is an empty output format.
            Assert.Equal("True", Report(id, 2, 3));
            Assert.Equal("1", Report(id, 0, 4, "<reportFileName>report 1.docx</reportFileName><outputFmt>PDF</outputFmt>"));
            Assert.Equal("False", Report(0, 2, 3));
            Assert.Equal("0", Report(id, 0, 4, "<reportFileName>report 1.docx</reportFileName><outputFmt></outputFmt>"));

            MessageQueue queue = InQueue();
            Message[] all = queue.GetAllMessages();
            // The count reported over SOAP must equal the number of messages in the queue now,
            // including other tests' messages.
            Assert.Equal(all.Length.ToString(), Call("GetNumberOfMessagesinInQueue", ""));
            var mine = all.Select(m => Tuple.Create(m, ReportMsg.FromString((string)m.Body))).Where(t => t.Item2.ReportID == id).ToList();
            // Each matching message is received by its id, so only this test's messages are taken
            // off the queue.
            mine.ForEach(t => queue.ReceiveById(t.Item1.Id));
            ReportMsg rg = mine.Single(t => t.Item2.MsgType == "RG").Item2, cv = mine.Single(t => t.Item2.MsgType == "CV").Item2;
            // A new request starts with RunCount 0 and an expiry in the year 9999.
            Assert.Equal((1, "MASTER", 2, 3, 0, 9999), (rg.TID, rg.TenancyCd, rg.Priority, rg.RevisionNo, rg.RunCount, rg.RunExpiryTime.Year));
            Assert.Equal((1, "MASTER", 0, 4, "report 1.docx", "PDF"), (cv.TID, cv.TenancyCd, cv.Priority, cv.RevisionNo, cv.FileName, cv.OutputFormat));
        }

        [Fact]
        public void ReportsVersionAndStatus()
        {
            // The version of the shipped configuration files, stamped on the binaries.
            Assert.Equal("3.11.0.0", Call("GetJALVOROVersionNumber", ""));
            Assert.Equal("True", Call("CheckStatus", ""));
        }

        [Fact]
        public void CancelIsRequestedOnceAndRemovedOnce()
        {
            string report = "<reportID>" + new Random().Next(100000, int.MaxValue) + "</reportID>";
            // A cancel is accepted once and then refused while it exists, and removal likewise
            // succeeds once and then fails.
            Assert.Equal(new[] { "1", "0", "1", "0" },
                new[] { "RequestReportCancel", "RequestReportCancel", "RemoveReportCancel", "RemoveReportCancel" }.Select(m => Call(m, report)));
        }

        [Fact]
        public void MacroComesBackAsPutAndAnUnknownTenancyIsRefused()
        {
            // Sixteen random bytes in base64 ensure the value read back cannot be left over from
            // an earlier put.
            string macro = "<buffer>" + Convert.ToBase64String(Guid.NewGuid().ToByteArray()) + "</buffer>";
            Assert.Equal("0", Call("PutJALVOROMacro", macro));
            Assert.Equal(macro, "<buffer>" + Call("GetJALVOROMacro", "") + "</buffer>");
            // An unknown tenancy makes the put return "-1" and leaves the get with no result
            // element.
            Assert.Equal("-1", Call("PutJALVOROMacro", macro, "NOSUCH"));
            Assert.Null(Call("GetJALVOROMacro", "", "NOSUCH"));
        }

        [Fact]
        public void MissingQueueRefusesRequests()
        {
            // The queue folder is the MSMQ root (from the environment, else a temp default) joined
            // with the queue name. Moving it aside makes the queue missing.
            string dir = Path.Combine(Environment.GetEnvironmentVariable("JALRINIA_MSMQ_ROOT") ?? Path.Combine(Path.GetTempPath(), "jalrinia-msmq"), InQueue().QueueName);
            Directory.Move(dir, dir + ".away");
            try
            {
                // With the queue missing, every call reports failure in its own form: "False",
                // "0", "False" and "-1".
                Assert.Equal("False", Report(5, 2, 3));
                Assert.Equal("0", Report(5, 2, 3, "<reportFileName>a.docx</reportFileName><outputFmt>PDF</outputFmt>"));
                Assert.Equal("False", Call("CheckStatus", ""));
                Assert.Equal("-1", Call("GetNumberOfMessagesinInQueue", ""));
            }
            finally
            {
                // The folder is moved back in finally, so later tests find the queue even when an
                // assertion fails.
                Directory.Move(dir + ".away", dir);
            }
        }
    }
}
