/*
 * Finishes a report that ReportGeneratorThread has rendered. ConvertAndFile runs on the
 * ReportDetails the generator filled, and the report status is then set from its error, warning
 * and caution flags. On success or failure, the Generate entry for the report is taken off the
 * processing queue. A failure also resends the original request to the input queue, so the report
 * starts again from generation.
 */
using System;
using log4net;
using System.Reflection;
using JalriNia.Domain;
using JalriNia.DAO;
using JalriNia.Helper;
using JalriNia.Settings;
using JalriNia.Helper.OfficeAutomation;
using System.Messaging;


namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// Class to handle the conversion and filing of a rendered report
    /// </summary>
    public class ReportFinaliserThread : ThreadPool.ThreadPoolRequest
    {
        static private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private ReportMsg _requestToSchedule;
        /// <summary>
        /// The same object the generator passed to GetData and RenderBasic; its flags are updated
        /// here.
        /// </summary>
        private ReportDetails _reportDetails;

        #region constructors

        /// <summary>
        /// Constructor
        /// </summary>
        public ReportFinaliserThread(ReportDetails reportDetails, ReportMsg requestToSchedule)
        {
            _reportDetails = reportDetails;
            _requestToSchedule = requestToSchedule;
        }
        #endregion

        /// <summary>
        /// Invoke the conversion and filing of the report
        /// </summary>
        public override void Invoke()
        {
            if (log.IsDebugEnabled) log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            // There is no run-count or expiry check here; the generator applied those before
            // rendering.
            RestartHelper.CheckForRestart();

            using (GeneralDAO dao = GeneralDAO.GetInstance())
            {
                try
                {
                    if (log.IsInfoEnabled) log.Info("Conversion & Filing started:" + _reportDetails.ToString());

                    RendererController.ConvertAndFile(_reportDetails, dao);

                    if (log.IsInfoEnabled) log.Info("Generation finished. Status(" + !_reportDetails.HasErrors + "):" + _reportDetails.ToString());
                }
                catch (Exception ex)
                {
                    log.Error("Exception while creating the report:" + ex.Message, ex);
                    // Every exception is also passed to RestartHelper.CheckForOfficeError before
                    // the report is marked failed; of the three tasks, only this one does so.
                    RestartHelper.CheckForOfficeError(ex);
                    _reportDetails.HasErrors = true;
                }

                RestartHelper.CheckForRestart();

                if (_reportDetails.HasErrors == false)
                {
                    // This should be the final point of the report lifecycle
                    dao.UpdateReportName(_reportDetails);

                    // Uses report status values rather than the converter's F/C codes: warnings
                    // give CompletedWarnErr, cautions CompletedCaution, otherwise Completed.
                    // Warnings win when both are set.
                    if (_reportDetails.HasWarnings)
                    {
                        dao.LogComponentLogToDB(_reportDetails, "JALVORO Rendering Completed with Warnings");

                        dao.LogReportStatusToDB(_reportDetails, GeneralDAO.ReportStatus.CompletedWarnErr);

                    }
                    else if (_reportDetails.HasCautions)
                    {
                        dao.LogComponentLogToDB(_reportDetails, "JALVORO Rendering Completed with Cautions");

                        dao.LogReportStatusToDB(_reportDetails, GeneralDAO.ReportStatus.CompletedCaution);

                    }
                    else
                    {
                        dao.LogComponentLogToDB(_reportDetails, "JALVORO Rendering Completed");

                        dao.LogReportStatusToDB(_reportDetails, GeneralDAO.ReportStatus.Completed);
                    }

                    // The type is fixed to Generate because the processing-queue entry was added
                    // when the Generate message arrived, not by this task.
                    MSMQHelper.RemoveMessageFromQueue("ProcessingQueueName", CommonConstants.MessageType.Generate, _requestToSchedule.ReportID);

                    if (log.IsInfoEnabled) log.Info("Removed complete report from ProcQueue: " + _reportDetails.ToString());
                }
                else
                {
                    if (log.IsWarnEnabled) log.Warn("Report Failed, resubmitting:" + _reportDetails.ToString());

                    // Like the success path, failure removes the entry, then resends the original
                    // Generate request, so a retry repeats rendering as well as conversion.
                    dao.LogComponentErrToDB(_reportDetails, "JALVORO Rendering Aborted. Resubmitting.");

                    //Remove from ProcQue
                    MSMQHelper.RemoveMessageFromQueue("ProcessingQueueName", CommonConstants.MessageType.Generate, _requestToSchedule.ReportID);

                    if (log.IsInfoEnabled) log.Info("Removed failed report from ProcQueue: " + _reportDetails.ToString());

                    //Add to the input queue to be re-processed
                    MSMQHelper.SendMessageToQueue("InQueueName", _requestToSchedule);

                    if (log.IsInfoEnabled) log.Info("Added failed report to InQueue: " + _reportDetails.ToString());

                }

                dao.CloseConnection();
            }
        }
    }
}
