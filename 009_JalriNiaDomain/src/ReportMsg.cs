/*
 * Carries one report-generation request: tenancy, report id, priority, revision, status, run count
 * and the run-after and expiry times. The constructors chain to a private one that checks the
 * tenancy id and code before setting anything. ToString and FromString turn a message into twelve
 * comma-separated fields and back, using en-GB date formatting. UpdateExpiry advances the retry
 * schedule from configured hour values.
 */
using log4net;
using System;
using System.Reflection;
using System.Globalization;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Domain
{
    [Serializable]
    public sealed class ReportMsg
    {
        public string MsgType { get; set; }
        public int TID { get; set; }
        public string TenancyCd { get; set; }
        public int ReportID { get; set; }
        public int Priority { get; set; }
        public int RevisionNo { get; set; }
        public int GenerationStatus { get; set; }
        public int RunCount { get; set; }
        public DateTime NextRunAfterTime { get; set; }
        public DateTime RunExpiryTime { get; set; }
        public string FileName { get; set; }
        public string OutputFormat { get; set; }

        /// <summary>
        /// Logger named after the declaring type, found through reflection.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// A year-9999 value that marks "no expiry set"; UpdateExpiry only checks the year.
        /// </summary>
        private static readonly DateTime NOEXPIRY_DATE = new DateTime(9999, 1, 1, 1, 1, 1);
        /// <summary>
        /// The same culture is used for formatting and for parsing, so ToString output reads back
        /// in FromString whatever the machine culture is.
        /// </summary>
        private static readonly CultureInfo _enGBCulture = CultureInfo.CreateSpecificCulture("en-GB");

        /// <summary>
        /// Throws, after logging, when tcyId is 0 or negative or the tenancy code is null or empty.
        /// The other fields are checked in no way.
        /// </summary>
        private ReportMsg(string msgType, int tcyId, string tcyCd, int repID, int repPriority, int repRevision, int generationStatus)
        {
            if (tcyId <= 0)
            {
                log.Error("TID should be 1 or more:" + tcyId);
                throw new Exception("TID should be 1 or more:" + tcyId);
            }
            if (tcyCd == null || tcyCd.Length == 0)
            {
                log.Error("Tenancy Code should not be blank");
                throw new Exception("Tenancy Code should not be blank");
            }
            MsgType = msgType;
            TID = tcyId;
            TenancyCd = tcyCd;
            ReportID = repID;
            Priority = repPriority;
            RevisionNo = repRevision;
            GenerationStatus = generationStatus;
        }
        // Used for OOM tenants in dbo.T_ControlTable
        public ReportMsg(string msgType, int tcyId, string tcyCd, int repID, int repPriority, int repRevision, int generationStatus, int runCount, DateTime nextRunAfterTime, DateTime runExpiryTime) :
            this(msgType, tcyId, tcyCd, repID, repPriority, repRevision, generationStatus)
        {
            // Sets the fields that the private constructor leaves at their defaults.
            RunCount = runCount;
            NextRunAfterTime = nextRunAfterTime;
            RunExpiryTime = runExpiryTime;
        }

        // Used initially for OOM tenants to create default control table entries
        public ReportMsg(string msgType, int tcyId, string tcyCd, int repID, int repPriority, int repRevision, int generationStatus, bool isNew) :
            this(msgType, tcyId, tcyCd, repID, repPriority, repRevision, generationStatus)
        {
            // When isNew is false the run count stays 0 and both times keep the DateTime default
            // value.
            if (isNew)
            {
                RunCount = 0;
                NextRunAfterTime = DateTime.Now;
                RunExpiryTime = NOEXPIRY_DATE;
            }
        }

        // Used for OOM tenants in drarovio.T_ControlMsg
        public ReportMsg(string msgType, int tcyId, string tcyCd, int repID, int repPriority, int repRevision, int generationStatus, int runCount, DateTime nextRunAfterTime, DateTime runExpiryTime, string fileName, string outputFormat) :
            this(msgType, tcyId, tcyCd, repID, repPriority, repRevision, generationStatus, runCount, nextRunAfterTime, runExpiryTime)
        {
            FileName = fileName;
            OutputFormat = outputFormat;
        }

        // Used initially for OOM tenants to create default control msg entries
        public ReportMsg(string msgType, int tcyId, string tcyCd, int repID, int repPriority, int repRevision, int generationStatus, bool isNew, string fileName, string outputFormat) :
            this(msgType, tcyId, tcyCd, repID, repPriority, repRevision, generationStatus, isNew)
        {
            FileName = fileName;
            OutputFormat = outputFormat;
        }

        /// <summary>
        /// Writes twelve fields in a fixed order that FromString expects. A null file name or
        /// format becomes an empty field, and any comma inside a field would shift the later fields
        /// when the text is parsed back.
        /// </summary>
        public override string ToString()
        {
            return string.Format("{0},{1},{2},{3},{4},{5},{6},{7},{8},{9},{10},{11}",
                   this.MsgType, this.TID,
                   this.TenancyCd, this.ReportID,
                   this.Priority, this.RevisionNo,
                   this.GenerationStatus, this.RunCount,
                   this.NextRunAfterTime.ToString("dd MMM yyyy HH:mm:ss", _enGBCulture), this.RunExpiryTime.ToString("dd MMM yyyy HH:mm:ss", _enGBCulture),
                   FileName, OutputFormat);
        }

        /// <summary>
        /// Splits on commas and reads indexes 0 to 11 in ToString's order, then builds the message
        /// with the 12-argument constructor, so the TID and tenancy checks apply. int.Parse and
        /// DateTime.Parse throw on malformed fields.
        /// </summary>
        public static ReportMsg FromString(string strReportMsg)    // type,tid,tenancy,id,priority,rev,status,count,time,expiry
        {
            string [] fields = strReportMsg.Split(",".ToCharArray());
            return new ReportMsg(fields.TryParse<string>(0), int.Parse(fields.TryParse<string>(1)), fields.TryParse<string>(2),
                int.Parse(fields.TryParse<string>(3)), int.Parse(fields.TryParse<string>(4)), 
                int.Parse(fields.TryParse<string>(5)), int.Parse(fields.TryParse<string>(6)),
                int.Parse(fields.TryParse<string>(7)), DateTime.Parse(fields.TryParse<string>(8), _enGBCulture),
                DateTime.Parse(fields.TryParse<string>(9), _enGBCulture), fields.TryParse<string>(10), fields.TryParse<string>(11)
                );
        }

        /// <summary>
        /// Meant for readable logs; it leaves out FileName and formats dates with the current
        /// culture, unlike ToString.
        /// </summary>
        public string GetLabel()
        {
            return "DRAROVIO Request:" +
                "Type=" + MsgType +
                ";TID=" + TID +
                ";Tenancy=" + TenancyCd +
                ";ID=" + ReportID +
                ";Priority=" + Priority +
                ";Version=" + RevisionNo +
                ";Status=" + GenerationStatus +
                ";Run-Count=" + RunCount +
                ";Run After Time=" + NextRunAfterTime +
                ";Run Expiry Time=" + RunExpiryTime +
                ";OutputFormat=" + OutputFormat;
        }

        /// <summary>
        /// Records one more run and pushes the next run time forward. The expiry is set only while
        /// it still holds the no-expiry value.
        /// </summary>
        public void UpdateExpiry()
        {
            this.RunCount += 1;
            // Added to the previous run-after time, not to now: with RunAfterInHour "2", each call
            // moves it two hours later.
            NextRunAfterTime = NextRunAfterTime.AddHours(double.Parse(ConfigurationHelper.GetGlobalValue("RunAfterInHour")));
            // The first call fixes the expiry relative to the current time, and later calls leave
            // it unchanged.
            if (RunExpiryTime.Year == 9999)
            {
                RunExpiryTime = DateTime.Now.AddHours(double.Parse(ConfigurationHelper.GetGlobalValue("ExpireMessageInHour")));
            }
        }

    }
}
