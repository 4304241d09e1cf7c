/*
 * Turns report requests into queue messages. A caller passes a queue name and a ReportMsg, and a
 * null message is rejected at once. Otherwise the queue's existence and the background service are
 * checked through MSMQHelper, and the message is sent only when both checks pass. Both methods are
 * static and report every failure as false after logging it, so the status check never throws to
 * its callers.
 */
namespace JalriNia.JALVORORequestListener
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Reflection;
    using System.IO;
    using System.Messaging;
    using System.Web;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using log4net;
    using JalriNia.DAO;
    using JalriNia.Domain;
    using JalriNia.Helper;
    using JalriNia.Settings;
    using JalriNia.Utility;

    /// <summary>
    /// Callers use only the static members; the private constructor keeps instances from being
    /// created outside the class.
    /// </summary>
    public class JALVORORequestHandler
    {
        /// <summary>
        /// log4net
        /// </summary>
        private static ILog log = LogManager.GetLogger(typeof(JALVORORequestHandler));

        /// <summary>
        /// Initializes a new instance of the JALVORORequestHandler class.
        /// </summary>
        private JALVORORequestHandler()
        {
            log4net.Config.XmlConfigurator.ConfigureAndWatch(new FileInfo(System.IO.Path.Combine(System.Web.HttpRuntime.AppDomainAppPath, "Web.config")));
            JALVORORequestHandler.log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        }

        /// <summary>
        /// Checks the running status of the Midalin JALVORO processes
        /// </summary>
        /// <returns>true if the queue exists and the service is running</returns>
        public static bool CheckStatus(string queueName)
        {
            bool status = false;

            // Any exception from the queue or service checks is logged and becomes false instead
            // of reaching the web method.
            try
            {
                // Check if MSMQ Queue exists
                if (MSMQHelper.CheckIfQueueExists(queueName))
                {
                    // Check if JalriNia SERVICE PROCESS is running
                    if (!MSMQHelper.CheckIfServiceRunning())
                    {
                        JALVORORequestHandler.log.Warn("JalriNia process is not running.");
                    }
                    else
                    {
                        // True only when both checks pass; for example, a queue that exists while
                        // the service is stopped leaves it false with a warning rather than an
                        // error.
                        status = true;
                        
                    }             
                }
                else
                {
                    JALVORORequestHandler.log.Error(string.Format("Message Queue ({0}) not found. Check if queue exists and services are started.",queueName));
                }
            }
            catch (Exception ex)
            {
                JALVORORequestHandler.log.Error(string.Format("JalriNia process/queue could not be checked due to exception ({0}. ",ex.Message));
            }

            return status;
        }

        /// <summary>
        /// Posts a request to the JALVORO Queue
        /// </summary>
        /// <param name="message">Report message to be sent</param>
        /// <returns>true if queued for processing</returns>
        public static bool PostMessageToQueue(string queueName, ReportMsg message)
        {
            bool status = false;

            //Check for valid value pair and add to queue for processing
            if (message == null)
            {
                // A null message returns false before any queue or service lookup.
                JALVORORequestHandler.log.Error("Invalid request. Message is empty");
                return status;
            }

            // Check if queue and process are running
            status = CheckStatus(queueName);

            // The status variable is reused here: from this point it holds the send result, so
            // true means MSMQHelper.SendMessageToQueue reported success.
            if (status)
            {
                // Try sending messages to the queue
                status = MSMQHelper.SendMessageToQueue(queueName,message);
            }
            else
            {
                JALVORORequestHandler.log.ErrorFormat("Invalid queue '{0}'", queueName);
            }
            return status;
        }
    }
}
