/*
 * Runs one conversion request on a pool thread. After CheckMessage accepts the request, Invoke
 * fetches the report data and the generated file, converts and files it in the requested format,
 * and records a conversion status. The request was put on the processing queue before it was
 * pooled. Invoke removes it from there after success or failure, and resends a failed request to
 * the input queue for another attempt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using log4net;
using System.Reflection;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Helper;
using System.Messaging;
using System.IO;
using JalriNia.Settings;

namespace JalriNia.ThreadHelper
{

    /// <summary>
    /// Class to handle the report conversion
    /// </summary>
    public class ReportConverterThread : ThreadPool.ThreadPoolRequest
    {
        static private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The queued request; this same object, after UpdateExpiry, is what a failed conversion
        /// resends to the input queue.
        /// </summary>
        private ReportMsg _requestToSchedule;

        #region constructors

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="requestToSchedule">The report request to convert</param>
        public ReportConverterThread(ReportMsg requestToSchedule)
        {
            _requestToSchedule = requestToSchedule;
        }
        #endregion

        /// <summary>
        /// Invoke the conversion of the report
        /// </summary>
        public override void Invoke()
        {
            if (log.IsDebugEnabled) log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            // The restart check runs before any database work and again after conversion, before
            // either queue is changed.
            RestartHelper.CheckForRestart();

            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                // Built from the message's identifiers and handed to GetData and ConvertAndFile;
                // its HasErrors, HasWarnings and HasCautions flags pick the outcome below.
                ReportDetails reportDetails = new ReportDetails(_requestToSchedule.TID, _requestToSchedule.TenancyCd, _requestToSchedule.ReportID, _requestToSchedule.RevisionNo);

                // check the expiry of the report and whether to report error message regarding the same

                bool okToProcess = CheckMessage(_requestToSchedule, dao);

                // update run count

                _requestToSchedule.UpdateExpiry();

                // CheckMessage ran before UpdateExpiry, so the limits judge the values the message
                // arrived with. On rejection, CheckMessage has already removed and aborted the
                // request, and nothing else happens here.
                if (okToProcess)
                {
                    if (log.IsInfoEnabled) log.Info("Report Conversion started for " + reportDetails);

                    /// Processing request on this Dao only to ensure rolllback on error

                    try
                    {
                        // The outer try covers the start log and data retrieval; an exception here
                        // skips conversion and reaches the resubmit branch through HasErrors.
                        dao.LogComponentLogToDB(reportDetails, "Report data retrieval started");
                        
                        UtilityHelper.GetData(reportDetails, dao);

                        if (log.IsInfoEnabled) log.Info("Report data retrieved." + reportDetails.ToString());

                        // The inner try covers download and conversion, so their failures are
                        // logged apart from data failures but end the same way.
                        try
                        {
                            if (log.IsInfoEnabled) log.Info("Conversion & Filing started:" + reportDetails.ToString());

                            bool baseFileUsed = false;

                            // Fetches the generated file named in the message; its local path and
                            // the message's OutputFormat are set on reportDetails before it is
                            // handed to ConvertAndFile.
                            reportDetails.InFilePath = UtilityHelper.DownloadGeneratedReportFile(reportDetails, _requestToSchedule.FileName, null, ref baseFileUsed);
                            reportDetails.OutputFormat = _requestToSchedule.OutputFormat;

                            RendererController.ConvertAndFile(reportDetails, dao);

                            if (log.IsInfoEnabled) log.Info("Convertion finished. Status(" + !reportDetails.HasErrors + "):" + reportDetails.ToString());
                        }
                        catch (Exception ex)
                        {
                            log.Error("Exception while Converting the report:" + ex.Message, ex);

                            reportDetails.HasErrors = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        reportDetails.HasErrors = true;
                        log.Error("Exception while getting the report data:" + ex.Message, ex);
                        if (log.IsWarnEnabled) log.Warn("Report Failed getting and processing XML.  Removing:" + reportDetails.ToString());

                    }

                    RestartHelper.CheckForRestart();

                    if (reportDetails.HasErrors == false)
                    {
                        StringBuilder sbName = new StringBuilder(
                            Path.GetFileName(reportDetails.OutFilePath));

                        FileInfo file = new FileInfo(reportDetails.OutFilePath);

                        // Cuts the first four characters, the length of tmp_, from the output file
                        // name and rebuilds the path in the same folder: C:\out\tmp_123.pdf
                        // becomes C:\out\123.pdf. Only the path string changes here, before
                        // UpdateReportName is called.
                        reportDetails.OutFilePath = Path.Combine(file.DirectoryName, 
                                             sbName.Remove(0, "tmp_".Length).ToString());

                        dao.UpdateReportName(reportDetails);

                        // This should be the final point of the report lifecycle
                        if (reportDetails.HasWarnings)
                        {
                            dao.LogComponentLogToDB(reportDetails, "JALVORO Convertion Completed with Warnings");

                            // Warnings and cautions both store conversion status F instead of C;
                            // warnings are tested first, so a report with both logs the warning
                            // text.
                            dao.LogReportConversionStatusToDB(reportDetails, "F"); // Failed temporarily

                        }
                        else if (reportDetails.HasCautions)
                        {
                            dao.LogComponentLogToDB(reportDetails, "JALVORO Convertion Completed with Cautions");

                            dao.LogReportConversionStatusToDB(reportDetails, "F"); // Failed temporarily

                        }
                        else
                        {

                            dao.LogComponentLogToDB(reportDetails, "JALVORO Convertion Completed");

                            dao.LogReportConversionStatusToDB(reportDetails, "C");  // successfully completed

                        }

                        MessageQueue procQueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                        MSMQHelper.RemoveMessageFromQueue(procQueue, _requestToSchedule.MsgType, _requestToSchedule.ReportID);

                        if (log.IsInfoEnabled) log.Info("Removed complete report from ProcQueue: " + reportDetails.ToString());
                    }
                    else
                    {
                        // Failure path: the error is logged, the entry is removed from the
                        // processing queue, and the request is sent back to the input queue, where
                        // the listener routes it again by its message type.
                        if (log.IsWarnEnabled) log.Warn("Report Failed, resubmitting:" + reportDetails.ToString());

                        dao.LogComponentErrToDB(reportDetails, "JALVORO Convertion Aborted. Resubmitting.");

                        //Remove from ProcQue
                        MessageQueue procQueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                        MSMQHelper.RemoveMessageFromQueue(procQueue, _requestToSchedule.MsgType, _requestToSchedule.ReportID);

                        if (log.IsInfoEnabled) log.Info("Removed failed report from ProcQueue: " + reportDetails.ToString());

                        //Add to the input queue to be re-processed
                        MSMQHelper.SendMessageToQueue("InQueueName", _requestToSchedule);

                        if (log.IsInfoEnabled) log.Info("Added failed report to InQueue: " + reportDetails.ToString());

                    }

                    dao.CloseConnection();
                }
            }
        }

        /// <summary>
        /// Returns false when the request has run too many times or past its expiry time; either
        /// way it is removed from the processing queue and its abort is logged to the database.
        /// </summary>
        private static bool CheckMessage(ReportMsg currentRequest, GeneralDAO dao)
        {
            bool isMessageValid = true;
            // MaxMessageRun is read and parsed on every call, and int.Parse throws if it is not an
            // integer. With a limit of 3, RunCount 2 passes and RunCount 3 is rejected.
            if (currentRequest.RunCount >= int.Parse(ConfigurationHelper.GetGlobalValue("MaxMessageRun")))
            {
                MessageQueue procQueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                MSMQHelper.RemoveMessageFromQueue(procQueue, currentRequest.MsgType, currentRequest.ReportID);
                if (log.IsWarnEnabled) log.Warn(string.Format(@"Report ID {0} and Version {1} removed due to Run Count expiry", 
                        currentRequest.ReportID, currentRequest.RevisionNo));
                isMessageValid = false;
            }
            else if (DateTime.Now.CompareTo(currentRequest.RunExpiryTime) > 0)
            {
                // Reached only under the run limit; the expiry test is strict, so a request is
                // still valid at exactly RunExpiryTime.
                MessageQueue procQueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                MSMQHelper.RemoveMessageFromQueue(procQueue, currentRequest.MsgType, currentRequest.ReportID);

                if (log.IsWarnEnabled) log.Warn(string.Format(@"Report ID {0} and Version {1} removed due to Run Expiry Time",
                        currentRequest.ReportID, currentRequest.RevisionNo));

                isMessageValid = false;
            }
            if (!isMessageValid)
            {
                dao.LogComponentErrToDB(currentRequest, "JALVORO Rendering Aborted.");
                dao.LogReportStatusToDB(currentRequest, GeneralDAO.ReportStatus.Aborted);
            }
            return isMessageValid;
        }
    }
}
