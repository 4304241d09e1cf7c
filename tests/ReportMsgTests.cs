/*
 * Checks that a ReportMsg survives a round trip through its comma-separated string form, and that
 * UpdateExpiry moves the retry time and sets the deadline. AssertSameFields compares the string
 * form, every scalar field and both times, so each test states one expectation for the whole
 * message. The class sits in the ConfigPath collection because UpdateExpiry reads its hours from
 * the configuration that SampleConfig.Use selects.
 */
using System;
using JalriNia.Domain;
using Xunit;

namespace JalriNia.Tests
{
    [Collection("ConfigPath")]
    public class ReportMsgTests
    {
        private static void AssertSameFields(ReportMsg expected, ReportMsg actual)
        {
            // Comparing the string forms first catches any field that the per-field checks below
            // leave out, such as FileName and OutputFormat.
            Assert.Equal(expected.ToString(), actual.ToString());
            Assert.Equal(new object[] { expected.MsgType, expected.TID, expected.TenancyCd, expected.ReportID, expected.Priority, expected.RevisionNo, expected.GenerationStatus, expected.RunCount },
                         new object[] { actual.MsgType, actual.TID, actual.TenancyCd, actual.ReportID, actual.Priority, actual.RevisionNo, actual.GenerationStatus, actual.RunCount });
            // The string form carries times only to the second, as the 10-field sample shows, so a
            // time taken from DateTime.Now can differ by a fraction of a second after a round
            // trip.
            Assert.Equal(expected.NextRunAfterTime, actual.NextRunAfterTime, TimeSpan.FromSeconds(1));
            Assert.Equal(expected.RunExpiryTime, actual.RunExpiryTime);
        }

        [Fact]
        public void WebServiceMessagesReadBackFromString()
        {
            // As RequestListenerService.GenerateReport and ConvertReport build them.
            var rg = new ReportMsg("RG", 7, "MASTER", 1234, 2, 3, 0, true);
            AssertSameFields(rg, ReportMsg.FromString(rg.ToString()));

            var cv = new ReportMsg("CV", 7, "MASTER", 1234, 2, 3, 0, true, "report 1.docx", "PDF");
            ReportMsg back = ReportMsg.FromString(cv.ToString());
            AssertSameFields(cv, back);
            Assert.Equal("report 1.docx", back.FileName);
            Assert.Equal("PDF", back.OutputFormat);

            // The older 10-field form has no file name and format.
            ReportMsg old = ReportMsg.FromString("RG,7,MASTER,1234,2,3,0,1,15 Dec 2026 15:16:59,01 Jan 9999 01:01:01");
            Assert.Equal(1, old.RunCount);
            Assert.Null(old.FileName);
        }

        [Fact]
        public void UpdateExpiryUsesRunAfterAndExpireHours()
        {
            // Each retry adds 2 hours to the next run, and the first retry sets a deadline about 5
            // hours from now.
            SampleConfig.Use("RunAfterInHour", "2", "ExpireMessageInHour", "5");
            var msg = new ReportMsg("RG", 7, "MASTER", 1234, 2, 3, 0, true);
            DateTime next = msg.NextRunAfterTime;

            msg.UpdateExpiry();
            DateTime expiry = msg.RunExpiryTime;
            Assert.Equal(1, msg.RunCount);
            Assert.Equal(next.AddHours(2), msg.NextRunAfterTime);
            // One minute of slack covers the time between UpdateExpiry and this DateTime.Now.
            Assert.Equal(DateTime.Now.AddHours(5), expiry, TimeSpan.FromMinutes(1));

            // Later retries move the next run on but keep the first deadline.
            msg.UpdateExpiry();
            Assert.Equal(2, msg.RunCount);
            // Each retry adds to the previous NextRunAfterTime, not to now: next + 2 + 2 = next +
            // 4 hours.
            Assert.Equal(next.AddHours(4), msg.NextRunAfterTime);
            Assert.Equal(expiry, msg.RunExpiryTime);
        }
    }
}
