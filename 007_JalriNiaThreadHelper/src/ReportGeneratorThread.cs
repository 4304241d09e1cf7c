/*
 * Renders one report request on a pool thread and hands error-free output to the finaliser pool.
 * Invoke checks run limits and a cancel file, logs the start and the Rendering status, fetches
 * data with GetData and renders with RenderBasic. With no error flagged, the same ReportDetails
 * and request go to AddFinaliseRequestToThreadPool, and the finaliser then handles the
 * processing-queue entry. Any failure removes that entry and resends the request to the input
 * queue.
 */
using System;
using log4net;
using System.Reflection;
using JalriNia.Domain;
using JalriNia.DAO;
using JalriNia.Helper;
using JalriNia.Settings;
using System.Messaging;
using System.IO;

namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// Class to handle the WordDocumentRendering
    /// </summary>
    public class ReportGeneratorThread : ThreadPool.ThreadPoolRequest
    {
        static private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ReportMsg _requestToSchedule;

        #region constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ReportGeneratorThread(ReportMsg requestToSchedule)
        {

            _requestToSchedule = requestToSchedule;

        }
        #endregion

        /// <summary>
        /// Invoke the generation of the office report
        /// </summary>
        public override void Invoke()
        {
            //Render a office report, either word or excel

            if (log.IsDebugEnabled) log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            RestartHelper.CheckForRestart();

            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                ReportDetails reportDetails = new ReportDetails(_requestToSchedule.TID,
                    _requestToSchedule.TenancyCd, _requestToSchedule.ReportID, _requestToSchedule.RevisionNo);

                // check the expiry of the report and whether to report error message regarding the same

                bool okToProcess = CheckMessage(_requestToSchedule, dao);

                // update run count

                _requestToSchedule.UpdateExpiry();

                // When CheckMessage rejects the request, its own removal and abort logging are all
                // that happen; only CloseConnection below still runs.
                if (okToProcess)
                {
                    if (log.IsInfoEnabled) log.Info("Report Generation started for " + reportDetails.ToString());

                    /// Processing request on this Dao only to ensure rolllback on error

                    bool isFKError = false;

                    // The first database write doubles as an existence probe. A foreign-key
                    // conflict in its message means the report's rows are gone, so rendering is
                    // skipped, and the later error log, which would hit the same conflict, is not
                    // written.
                    try
                    {
                        dao.LogComponentLogToDB(reportDetails, "JALVORO Rendering Started");
                    }
                    catch (Exception ex)
                    {
                        if (ex.Message.Contains(@"The INSERT statement conflicted with the FOREIGN KEY constraint"))
                        {
                            isFKError = true;
                            reportDetails.HasErrors = true;

                            log.Warn("DB Records no longer exists for report.  Removing from queue. " + reportDetails.ToString());
                        }
                        else
                        {
                            // Any other exception leaves Invoke at this point, before either queue
                            // is touched.
                            throw ex;
                        }
                    }

                    if (!isFKError)
                    {
                        // The Rendering status is recorded only for reports that passed the
                        // foreign-key probe.
                        dao.LogReportStatusToDB(reportDetails, GeneralDAO.ReportStatus.Rendering);

                        // The outer try covers data retrieval, and the inner try covers rendering
                        // and the finaliser hand-off; either catch sets HasErrors, which leads to
                        // the resubmit branch.
                        try
                        {
                            UtilityHelper.GetData(reportDetails, dao);

                            if (log.IsInfoEnabled) log.Info("XML Retrieved & Processed" + reportDetails.ToString());

                            try
                            {
                                if (log.IsInfoEnabled) log.Info("Generation started:" + _requestToSchedule.GetLabel());

                                RendererController.RenderBasic(reportDetails, dao);

                                dao.LogComponentLogToDB(reportDetails, "Document Creation Completed");

                                if (log.IsInfoEnabled) log.Info("Basic Rendering finished. Status(" + !reportDetails.HasErrors + "):" + _requestToSchedule.GetLabel());

                                // Only an error-free render is handed on; the finaliser then
                                // records completion and removes the queue entry, so this method
                                // does nothing more on success. If RenderBasic sets HasErrors
                                // without throwing, the resubmit branch runs instead.
                                if (!reportDetails.HasErrors)
                                {
                                    ThreadHelper.MSMQMessageProcessor.GetInstance().AddFinaliseRequestToThreadPool(reportDetails, _requestToSchedule);
                                }
                            }
                            catch (Exception ex)
                            {
                                log.Error("Exception while creating the report:" + ex.Message, ex);

                                reportDetails.HasErrors = true;
                            }
                        }
                        catch (Exception ex)
                        { 
                                reportDetails.HasErrors = true;
                                log.Error("Exception while getting the report data:" + ex.Message, ex);
                                if (log.IsWarnEnabled) log.Warn("Report Failed getting and processing XML.  Removing:" + reportDetails.ToString());

                        }
                    }

                    RestartHelper.CheckForRestart();

                    if (reportDetails.HasErrors)
                    {
                        if (log.IsWarnEnabled) log.Warn("Report Failed, resubmitting:" + reportDetails.ToString());

                        // After a foreign-key error the request is still removed and resent; on
                        // later passes it meets CheckMessage again, whose database writes ignore
                        // that same conflict.
                        if (!isFKError)
                        {
                            dao.LogComponentErrToDB(reportDetails, "JALVORO Rendering Aborted. Resubmitting.");
                        }

                        //Remove from ProcQue
                        MSMQHelper.RemoveMessageFromQueue("ProcessingQueueName", _requestToSchedule.MsgType, _requestToSchedule.ReportID);

                        if (log.IsInfoEnabled) log.Info("Removed failed report from ProcQueue: " + reportDetails.ToString());

                        //Add to the input queue to be re-processed
                        MSMQHelper.SendMessageToQueue("InQueueName", _requestToSchedule);

                        if (log.IsInfoEnabled) log.Info("Added failed report to InQueue: " + reportDetails.ToString());
                    }
                }
                dao.CloseConnection();
            }
        }

        /// <summary>
        /// Returns false after removing the request from the processing queue when a limit or a
        /// cancel file applies; the tests run in order and the first match wins, so only one
        /// warning is logged.
        /// </summary>
        private static bool CheckMessage(ReportMsg currentRequest, GeneralDAO dao)
        {
            bool isMessageValid = true;

            // Same limits as the converter check: a run count at or above MaxMessageRun, or a time
            // strictly after RunExpiryTime, drops the request; so does a cancel file that
            // RequestReportCancel left for the report in the Input folder.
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
                MessageQueue procQueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                MSMQHelper.RemoveMessageFromQueue(procQueue, currentRequest.MsgType, currentRequest.ReportID);

                if (log.IsWarnEnabled) log.Warn(string.Format(@"Report ID {0} and Version {1} removed due to Run Expiry Time",
                        currentRequest.ReportID, currentRequest.RevisionNo));

                isMessageValid = false;
            }
            else if (File.Exists(Path.Combine(GlobalVariables.Instance.ConfigPath + "Input", currentRequest.ReportID + ".cancel")))
            {
                // The cancel file path is ConfigPath plus Input, then the report ID with .cancel:
                // for report ID 42 under C:\App\ it is C:\App\Input\42.cancel. ConfigPath must end
                // with a separator for this path to land in the Input folder.
                MessageQueue procQueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                MSMQHelper.RemoveMessageFromQueue(procQueue, currentRequest.MsgType, currentRequest.ReportID);

                if (log.IsWarnEnabled) log.Warn(string.Format(@"Report ID {0} and Version {1} removed as cancelled",
                        currentRequest.ReportID, currentRequest.RevisionNo));

                isMessageValid = false;
            }

            if (!isMessageValid)
            {
                // Abort logging is guarded because an invalid request may belong to a report whose
                // rows are gone. A foreign-key conflict is swallowed and the method still returns
                // false, while other exceptions propagate.
                try
                {
                    dao.LogComponentErrToDB(currentRequest, "JALVORO Rendering Aborted.");
                    dao.LogReportStatusToDB(currentRequest, GeneralDAO.ReportStatus.Aborted);
                }
                catch (Exception ex)
                {
                    if (!ex.Message.Contains(@"The INSERT statement conflicted with the FOREIGN KEY constraint"))
                    {
                        throw ex;
                    }
                }
            }
            return isMessageValid;
        }
    }
}
