/*
 * Exposes the report listener as an ASMX web service. Each web method validates its arguments and
 * then does one of four things: posts a ReportMsg to the input queue through
 * JALVORORequestHandler, inspects the queues through MSMQHelper, creates or deletes per-report
 * cancel marker files in the configured input folder, or reads and writes a per-tenancy macro
 * workbook. Every method logs failures and returns a sentinel value (False, 0, -1, an empty string
 * or null) instead of throwing to the caller. The constructor loads FrameworkPath from web.config
 * into GlobalVariables before any method runs.
 */
namespace JalriNia.JALVORORequestListener
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Reflection;
    using System.Diagnostics;
    using System.IO;
    using System.Web;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using log4net;
    using JalriNia.DAO;
    using JalriNia.Domain;
    using JalriNia.Helper;
    using JalriNia.Settings;
    using JalriNia.Utility;
    using System.Configuration.Install;
    using System.Configuration;
    using System.Messaging;

    /// <summary>
    /// Summary description for RequestListenerService
    /// </summary>
    [WebService(Namespace = "http://MIDALIN", Description = "Midalin Windows Rendering Service")]
    [SoapDocumentService(RoutingStyle = SoapServiceRoutingStyle.RequestElement)]
    public class RequestListenerService : System.Web.Services.WebService 
    {
        /// <summary>
        /// log4net
        /// </summary>
        private static ILog log;

        /// <summary>
        /// IContainer
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initializes a new instance of the RequestListenerService class.
        /// </summary>
        public RequestListenerService()
        {
            this.InitializeComponent();

            // ASMX creates a new service object for each call, so this configuration and the
            // logger assignment below repeat on every request; the logger is static and is simply
            // overwritten.
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(System.IO.Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, "Web.config")));
            RequestListenerService.log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

            // The installer writes FrameworkPath into web.config at commit. It is later used as a
            // plain string prefix, so it must end with a path separator for ConfigPath + "Input"
            // to name a subfolder.
            GlobalVariables.Instance.ConfigPath = ConfigurationSettings.AppSettings["FrameworkPath"];
        }

        /// <summary>
        /// Not used. This method is just 'reserved'.
        /// </summary>
        private void InitializeComponent()
        {
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Web service to request the JALVORO to generate a report
        /// </summary>
        /// <param name="tid">Session ID</param>
        /// <param name="tenancyCode">Tenancy Code</param>
        /// <param name="reportID">Report ID to be generated</param>
        /// <param name="reportPriority">Report prioriy</param>
        /// <param name="revisionNumber">Report revision</param>
        /// <returns>true if queued for processing</returns>
        [WebMethod]
        public string GenerateReport(int tid, string tenancyCode, int reportID, int reportPriority, int revisionNumber)
        {
            // Every request is logged with all its arguments before validation, so rejected
            // requests still appear in the log.
            RequestListenerService.log.Info(string.Concat("JALVORORequestListener received request to generate: tid=",tid,",tenancyCode=",tenancyCode,",reportID=",reportID,",reportPriority=",reportPriority,",revisionNumber=",revisionNumber));

            //Check for valid value pair and add to queue for processing
            if (reportID <= 0)
            {
                // Report IDs of zero or below are refused without touching the queue; the result
                // is the string "False" from bool.ToString.
                RequestListenerService.log.Error(string.Format("Invalid request. Report ID={0}", reportID.ToString()));
                return (false).ToString();
            }

            // An empty tenancy list accepts every tenancy, while a non-empty one must contain the
            // code; for example, with the list {A, B}, code C is rejected.
            if (DBCache.Instance.TenancyList.Count > 0 && !DBCache.Instance.TenancyList.Contains(tenancyCode))
            {
                RequestListenerService.log.Error(string.Format("Message received for tenancy {0}. This JALVORO is not configured for this tenancy.", tenancyCode));
                return (false).ToString();
            }

            // Returns "True" only when the queue exists, the service is running and the send
            // succeeds; otherwise it returns "False".
            return JALVORORequestHandler.PostMessageToQueue("InQueueName", new ReportMsg(CommonConstants.MessageType.Generate, tid, tenancyCode, reportID, reportPriority, revisionNumber, 0, true)).ToString();
        }

        /// <summary>
        /// Makes the same checks as GenerateReport, plus a non-empty file name and output format,
        /// but answers with an int: 1 when the convert message was queued, and 0 for every
        /// rejection or failed post.
        /// </summary>
        [WebMethod]
        public int ConvertReport(int tid, string tenancyCode, int reportID, int reportPriority, int revisionNumber, string reportFileName, string outputFmt)
        {
            RequestListenerService.log.Info(string.Format("JALVORORequestListener received request to convert: tid={0}, tenancyCode={1}, reportID={2}, reportPriority={3}, revisionNumber={4}, revisionNumber={5}", tid, tenancyCode, reportID, reportPriority, revisionNumber,outputFmt));

            //Check for valid value pair and add to queue for processing
            if (reportID <= 0)
            {
                RequestListenerService.log.Error(string.Format("Invalid request. Report ID={0}", reportID.ToString()));
                return 0;
            }

            if (DBCache.Instance.TenancyList.Count > 0 && !DBCache.Instance.TenancyList.Contains(tenancyCode))
            {
                RequestListenerService.log.Error(string.Format("Message received for tenancy {0}. This JALVORO is not configured for this tenancy.", tenancyCode));
                return 0;
            }

            // Null and empty values are both rejected; a whitespace-only name passes.
            if(String.IsNullOrEmpty(reportFileName))
            {
                RequestListenerService.log.Error(string.Format("Invalid request. Empty reportFileName={0}", reportFileName));
                return 0;
            }

            if(String.IsNullOrEmpty(outputFmt))
            {
                RequestListenerService.log.Error(string.Format("Invalid request. Empty outputFmt={0}", outputFmt));
                return 0;
            }

            // The convert message carries the file name and output format as extra ReportMsg
            // arguments, and posting it goes through the same queue and service checks as
            // generation.
            bool reqPosted = JALVORORequestHandler.PostMessageToQueue("InQueueName", new ReportMsg(CommonConstants.MessageType.Convert, tid, tenancyCode, reportID, reportPriority, revisionNumber, 0, true, reportFileName, outputFmt));
            if(!reqPosted)
                return 0;
            else
                return 1;
        }

        /// <summary>
        /// Web service that checks the running status of the Midalin JALVORO processes
        /// </summary>
        /// <param name="tid">Session ID</param>
        /// <param name="tenancyCode">Tenancy Code</param>
        /// <returns>true if the queue exists and the service is running</returns>
        [WebMethod]
        public string CheckStatus(int tid, string tenancyCode)
        {
            bool status = false;

            try
            {
                // Any exception from the handler is logged here, so the method only ever returns
                // the string "True" or "False".
                status = JALVORORequestHandler.CheckStatus("InQueueName");
            }
            catch (Exception ex)
            {
                RequestListenerService.log.Error("CheckStatus error:" + ex.Message);
            }
            if (!status)
            {
                return bool.FalseString;
            }
            return bool.TrueString;
        }

        /// <summary>
        /// Web service that returns the JALVORO version number.
        /// </summary>
        /// <returns>JALVORO version number string</returns>
        [WebMethod]
        public string GetJALVOROVersionNumber(int tid, string tenancyCode)
        {
            try
            {
                // CodeBase is a file URI, so it goes through Uri.LocalPath before the directory is
                // taken.
                string appBasePath = Path.GetDirectoryName(new System.Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);

                using (StreamReader sr = new StreamReader(Path.Combine(appBasePath, "JalvoroVersion.txt")))
                {
                    // When the version file can be read, its full text, including any trailing
                    // newline, is returned as the version.
                    return sr.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                try
                {
                    // Any failure to open or read the text file, not only a missing file, falls
                    // through to scanning the listed binaries.
                    RequestListenerService.log.Warn("GetJALVOROVersionNumber could not find the version file. We'll try to get it from binaries directly." + ex.Message);
                    List<string> fileList = new List<string>(new string[] { "JalriNia.DAO.dll", "JalriNia.Domain.dll", "JalriNia.FTP.dll", "JalriNia.Helper.dll", "JalriNia.PDFConverter.dll", "JalriNia.Renderer.dll", "JalriNia.Settings.dll", "JalriNia.SubstitutionVar.dll", "JalriNia.ThreadHelper.dll", "JalriNia.Utility.dll", "JalriNia.Crypt.exe", "ZenneLio.exe", "JalriNia.Dashboard.exe", "EvdeRel.exe" });
                    // The installer writes EXELocation into web.config at commit; only its
                    // directory is used as the search folder.
                    string sExeLocation = ConfigurationSettings.AppSettings["EXELocation"];
                    string filePath = Path.GetDirectoryName(sExeLocation);

                    Version lastFileVer = null;
                    Version currFileVer = null;

                    fileList.ForEach(delegate(string f)
                    {
                        string fileName = filePath;
                        // In an interactive process, the DLLs are looked up in a Common subfolder
                        // of that directory, while the executables stay in the directory itself.
                        if (System.Environment.UserInteractive && f.EndsWith(".dll"))
                        {
                            fileName = Path.Combine(filePath, "Common");
                        }
                        fileName = Path.Combine(fileName, f);

                        // Missing files are skipped, so the result depends only on whichever
                        // listed files are present.
                        if (File.Exists(fileName))
                        {
                            FileVersionInfo fileInfo = FileVersionInfo.GetVersionInfo(fileName);
                            currFileVer = fileInfo.FileVersion.ToVersion();
                            if (lastFileVer == null || currFileVer > lastFileVer)
                            {
                                lastFileVer = currFileVer;
                            }
                        }
                    });
                    // An empty string means that no listed file was found; the same empty string
                    // is returned when the scan itself throws.
                    return lastFileVer != null ? lastFileVer.ToString() : "";
                }
                catch (Exception ex2)
                {
                    RequestListenerService.log.Error("GetJALVOROVersionNumber error:" + ex2.Message);
                    return "";
                }
            }
        }

        /// <summary>
        /// Web service that get number of messages in queue.
        /// </summary>
        /// <returns>Messages in Queue</returns>
        [WebMethod]
        public int GetNumberOfMessagesinInQueue(int tid, string tenancyCode)
        {
            MessageQueue msmqueue = null;

            try
            {
                // A result of -1 means the queue is missing or the lookup failed, which callers
                // can tell apart from an empty queue, which gives 0.
                if (MSMQHelper.CheckIfQueueExists("InQueueName"))
                {
                    msmqueue = MSMQHelper.GetQueueRef("InQueueName");
                    // GetAllMessages returns a snapshot array of the queued messages without
                    // removing them, so the count may already be stale when it is returned.
                    Message[] msgs = msmqueue.GetAllMessages();
                    return msgs.Length;
                }
                else
                {
                    RequestListenerService.log.Error("JALVORO InQueue not found");
                    return -1;
                }
            }
            catch (Exception ex)
            {
                RequestListenerService.log.Error("GetNumberOfMessagesinInQueue error:" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Web service that get number of messages in 'Processing' queue.
        /// </summary>
        /// <returns>Messages in Processing Queue</returns>
        [WebMethod]
        public int GetNumberOfMessagesinProcQueue(int tid, string tenancyCode)
        {
            MessageQueue msmqueue = null;

            try
            {
                // Uses the same counting as the input queue, applied to the processing queue.
                if (MSMQHelper.CheckIfQueueExists("ProcessingQueueName"))
                {
                    msmqueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                    Message[] msgs = msmqueue.GetAllMessages();
                    return msgs.Length;
                }
                else
                {
                    RequestListenerService.log.Error("JALVORO ProcessingQueue not found");
                    return -1;
                }
            }
            catch (Exception ex)
            {
                RequestListenerService.log.Error("GetNumberOfMessagesinProcQueue error:" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Web service that lets the client app send request to cancel a report generation
        /// </summary>
        /// <returns>1 if success, 0 is already requested, -1 if there is any error</returns>
        [WebMethod]
        public int RequestReportCancel(int tid, string tenancyCode, int reportID)
        {
            string inputFolder = "";
            string fileName = "";
            try
            {
                // Cancellation is signalled by a marker file; for example, report 42 gives
                // 42.cancel in the Input folder under ConfigPath. This method only creates the
                // file.
                inputFolder = GlobalVariables.Instance.ConfigPath + "Input";
                fileName = reportID + ".cancel";

                // An existing marker returns 0 and leaves the file as it is.
                if (!File.Exists(Path.Combine(inputFolder, fileName)))
                {
                    FileStream fs = File.Create(Path.Combine(inputFolder, fileName));
                    // The stream is closed at once because only the file's existence matters; an
                    // open handle would keep the file locked.
                    fs.Close();
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                RequestListenerService.log.Error("RequestReportCancel error:" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Web service that lets the client app remove cancel request
        /// </summary>
        /// <returns>1 if success, 0 if no such request found, -1 if there is any error</returns>
        [WebMethod]
        public int RemoveReportCancel(int tid, string tenancyCode, int reportID)
        {
            string inputFolder = "";
            string fileName = "";
            try
            {
                inputFolder = GlobalVariables.Instance.ConfigPath + "Input";
                fileName = reportID + ".cancel";

                // Returns 1 after deleting the marker through UtilityHelper.DeleteFile, 0 when
                // there is no marker, and -1 if checking or deleting throws.
                if (File.Exists(Path.Combine(inputFolder, fileName)))
                {
                    UtilityHelper.DeleteFile(Path.Combine(inputFolder, fileName));
                    return 1;
                }
                else
                {
                    return 0;
                }
            }
            catch (Exception ex)
            {
                RequestListenerService.log.Error("RemoveReportCancel error:" + ex.Message);
                return -1;
            }
        }

        /// <summary>
        /// Web service that gets the local JALVOROMacro.xls file
        /// </summary>
        /// <returns>buffer of the file</returns>
        [WebMethod]
        public byte[] GetJALVOROMacro(int tid, string tenancyCode)
        {
            byte[] buffer = null;
            string fileName = "";
            // The tenancy is checked before it is used to build a path; a rejected tenancy returns
            // null, the same value a read failure gives.
            if (!IsValidMacroTenancy(tenancyCode))
            {
                RequestListenerService.log.Error(string.Format("Invalid tenancy {0} in GetJALVOROMacro.  Null returned", tenancyCode));
                return buffer;
            }

            // The file name is appended by string concatenation, directly to whatever
            // GetLocalRootPath returns.
            fileName = ConfigurationHelper.GetLocalRootPath(tenancyCode) + "JALVOROMacro.xls";
            try
            {
                BinaryReader oBinaryReader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read));
                oBinaryReader.BaseStream.Position = 0;
                // The whole file is read in one call; a file longer than int.MaxValue bytes makes
                // Convert.ToInt32 throw, which is caught and yields null.
                buffer = oBinaryReader.ReadBytes(Convert.ToInt32(oBinaryReader.BaseStream.Length));
                oBinaryReader.Close();
            }
            catch (Exception ex)
            {
                RequestListenerService.log.Error("Exception in GetJALVOROMacro.  Null returned :" + ex.Message);
            }
            return buffer;
        }

        /// <summary>
        /// Web service that writes the local JALVOROMacro.xls file.
        /// </summary>
        /// <returns>0 success, -1 if exception</returns>
        [WebMethod]
        public int PutJALVOROMacro(int tid, string tenancyCode, byte[] buffer)
        {
            string fileName = "";
            if (!IsValidMacroTenancy(tenancyCode))
            {
                RequestListenerService.log.Error(string.Format("Invalid tenancy {0} in PutJALVOROMacro.  -1 returned", tenancyCode));
                return -1;
            }

            fileName = ConfigurationHelper.GetLocalRootPath(tenancyCode) + "JALVOROMacro.xls";

            int ret = 0;
            BinaryWriter oBinaryWriter = null;
            try
            {
                // FileMode.Create truncates an existing workbook or creates a new one, so the old
                // content is gone as soon as the file opens, even if the write then fails.
                oBinaryWriter = new BinaryWriter(File.Open(fileName, FileMode.Create, FileAccess.ReadWrite));
                // A null buffer makes Write throw ArgumentNullException, which is caught and
                // returns -1 after the file has already been truncated.
                oBinaryWriter.Write(buffer);
            }
            catch (Exception ex)
            {
                RequestListenerService.log.Error("Exception in PutJALVOROMacro.  -1 returned :" + ex.Message);
                ret = -1;
            }
            finally
            {
                // The writer is closed in finally, so the file handle is released on both success
                // and failure.
                if (oBinaryWriter != null)
                {
                    oBinaryWriter.Close();
                }
            }

            return ret;
        }

        /// <summary>
        /// Checks that the tenancy code is configured for this JALVORO and is a single folder name.
        /// </summary>
        /// <param name="tenancyCode">Tenancy Code</param>
        /// <returns>true if the tenancy code may be used to build the macro path</returns>
        private static bool IsValidMacroTenancy(string tenancyCode)
        {
            // Applies the same tenancy rule as the report methods: an empty configured list allows
            // any code.
            if (DBCache.Instance.TenancyList.Count > 0 && !DBCache.Instance.TenancyList.Contains(tenancyCode))
            {
                return false;
            }

            // A null or empty code passes when no tenancy list restricts it, and GetLocalRootPath
            // is then called with that value.
            if (string.IsNullOrEmpty(tenancyCode))
            {
                return true;
            }

            // Rejects "." and ".." and any character that is invalid in a file name, which
            // includes the path separators, so the code stays a single name with no separator or
            // parent step; for example, "T1" passes, while "..\x" and "a/b" fail.
            return tenancyCode != "." && tenancyCode != ".." && tenancyCode.IndexOfAny(Path.GetInvalidFileNameChars()) < 0;
        }
    }
    
}
