using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using System.Messaging;
using JalriNia.Domain;
using JalriNia.Helper;
using JalriNia.Settings;
using System.ServiceProcess;

namespace JalriNia.Helper
{
    /// <summary>
    /// Static helpers for local MSMQ queues whose names come from configuration keys.
    /// </summary>
    public class MSMQHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); 

        /// <summary>
        /// Converter from string to int
        /// </summary>
        static Converter<string, int> ee;

        /// <summary>
        /// Converter from string to int
        /// </summary>
        static Converter<string, int> ef;

        /// <summary>
        /// Checks whether the Windows service is running, when the configuration asks for this check.
        /// </summary>
        /// <returns></returns>
        public static bool CheckIfServiceRunning()
        {
            // Returns true without checking when CheckServiceRunning is anything but "1". Any
            // exception, such as the service not being installed, is logged and reported as not
            // running.
            bool isRunning = false;
            ServiceController sc = null;
            try
            {
                //---Start----- Checking the App.Config file key to determine whether to ensure that the Windows
                //----------------- service whether its in started state or not. -----Start----- -----Start-----
                string strServiceRunning = ConfigurationHelper.GetGlobalValue("CheckServiceRunning");
                if (strServiceRunning.Equals("1"))
                {
                    sc = new ServiceController("JalriNia");
                    // Refresh so Status reflects the service now rather than cached values.
                    sc.Refresh();
                    // Only Running counts. StartPending, Paused and the like give false.
                    if (sc.Status.ToString().ToUpper().Equals("RUNNING"))
                    {
                        isRunning = true;
                    }
                }
                else
                {
                    isRunning = true;    //That means the service check was turned off by app.config file
                }
                //---End----- Checking the App.Config file key to determine whether to ensure that the Windows
                //----------------- service whether its in started state or not. -----End----- -----End-----
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
            finally
            {
                if (sc != null)
                {
                    sc.Dispose();
                    sc = null;
                }
            }
            return isRunning;
        }

        /// <summary>
        /// This method is used to gain access to the required queue
        /// </summary>
        /// <param name="queueKey"></param>
        /// <returns></returns>
        public static string GetRealQueueName(string queueKey)
        {
            //first find the queue name in the configuration
            string realName = ConfigurationHelper.GetGlobalValue(queueKey);

            //allow for either names on the queue itself or the path to private i.e .\Private$\job
            if (!realName.ToLower().Contains("private$"))
            {
                // For example, "job" becomes ".\private$\job", while ".\Private$\job" is kept as
                // is because the test ignores case.
                realName = ".\\private$\\" + realName;
            }

            return realName;
        }


        /// <summary>
        /// Checks if queue with given name exists.
        /// </summary>
        /// <param name="queueKey"></param>
        /// <returns></returns>
        public static bool CheckIfQueueExists(string queueKey)
        {
            // Returns false both when the queue is absent and when the check throws.
            bool queueExists = false;

            try
            {
                //Check if the private queue exists
                queueExists = MessageQueue.Exists(GetRealQueueName(queueKey));
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            return queueExists;
        }

        /// <summary>
        /// Returns reference to the queue
        /// </summary>
        /// <param name="queueKey">Key to retrieve the queue name from config file</param>
        /// <returns></returns>
        public static MessageQueue GetQueueRef(string queueKey)
        {
            // Returns null if the queue object cannot be built. The error is only logged.
            MessageQueue msgQueue = null;

            try
            {
                msgQueue = new MessageQueue(GetRealQueueName(queueKey));
                // Bodies are read as string, which the cast in RemoveMessageFromQueue relies on.
                msgQueue.Formatter = new XmlMessageFormatter(new Type[] { typeof(string) });
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }

            return msgQueue;
        }


        /// <summary>
        /// Sends a message to JobQueue
        /// </summary>
        /// <param name="msg">ReportMsg object</param>
        /// <returns>s success</returns>
        public static bool SendMessageToQueue(string queueKey, ReportMsg msg)
        {
            // A null queue from GetQueueRef ends in a logged exception and a false result, not a
            // throw.
            MessageQueue msgQueue = GetQueueRef(queueKey);
            return SendMessageToQueue(msgQueue, msg);
        }


        /// <summary>
        /// Add a message to given queue
        /// </summary>
        /// <param name="queue">message queue</param>
        /// <param name="msg">Report msg object</param>
        /// <returns>success</returns>
        public static bool SendMessageToQueue(MessageQueue queue, ReportMsg msg)
        {
            // Never throws. False means the send failed and the error was logged.
            bool success = false;
            System.Messaging.Message message = null;
            try
            {
                message = new System.Messaging.Message();
                message.Label = msg.GetLabel();
                message.Body = msg.ToString();
                //2009-0316-002 MSMQ message queuing enhancements
                try
                {
                    bool recoverable = false;
                    // TryParse accepts only "true" or "false", in any case. A missing key or a
                    // value like "1" leaves the flag false.
                    bool.TryParse(System.Configuration.ConfigurationSettings.AppSettings["MSMQRecoverable"], out recoverable);

                    bool useDeadLetterQueue = false;
                    bool.TryParse(System.Configuration.ConfigurationSettings.AppSettings["MSMQUseDeadLetterQueue"], out useDeadLetterQueue);

                    bool useTracing = false;
                    bool.TryParse(System.Configuration.ConfigurationSettings.AppSettings["MSMQUseTracing"], out useTracing);

                    bool useQueueJounal = false;
                    bool.TryParse(System.Configuration.ConfigurationSettings.AppSettings["MSMQUseQueueJounal"], out useQueueJounal);

                    //timeToBeReceived key in days,hrs,min,sec format
                    TimeSpan timeToBeReceived = new TimeSpan(4, 0, 0, 0);
                    // The key holds days,hours,minutes,seconds, so "2,12,0,0" gives 2 days 12
                    // hours. A missing key, fewer than four parts or a non-number throws here and
                    // keeps the default of 4 days.
                    try
                    {
                        string[] timeToBeReceivedTemp = System.Configuration.ConfigurationSettings.AppSettings["MSMQTimeToBeReceived"].Split(',');
                        int[] yy = timeToBeReceivedTemp == null ? new int[] { 4, 0, 0, 0 } : Array.ConvertAll<string, int>(timeToBeReceivedTemp, delegate(string x) { return Int32.Parse(x); });
                        timeToBeReceived = new TimeSpan(yy[0], yy[1], yy[2], yy[3]);
                    }
                    catch { }
                    // Same format and the same 4-day fallback, for the time to reach the queue.
                    TimeSpan timeToReachQueue = new TimeSpan(4, 0, 0, 0);
                    try
                    {
                        string[] timeToReachQueueTemp = System.Configuration.ConfigurationSettings.AppSettings["MSMQTimeToReachQueue"].Split(',');
                        int[] xx = timeToReachQueueTemp == null ? new int[] { 4, 0, 0, 0 } : Array.ConvertAll<string, int>(timeToReachQueueTemp, delegate(string x) { return Int32.Parse(x); });
                        timeToReachQueue = new TimeSpan(xx[0], xx[1], xx[2], xx[3]);
                    }
                    catch { }
                    
                    // Priority 0 maps to Low and every other value to High. The properties are
                    // stored on the queue object, so they stay set for later sends through it.
                    queue.DefaultPropertiesToSend =
                            new DefaultPropertiesToSend()
                            {
                                UseDeadLetterQueue = useDeadLetterQueue,
                                Recoverable = recoverable,
                                UseTracing = useTracing,
                                UseJournalQueue = useQueueJounal,
                                Priority = (msg.Priority == 0 ? MessagePriority.Low : MessagePriority.High),
                                TimeToBeReceived = timeToBeReceived,
                                TimeToReachQueue = timeToReachQueue
                            };
                }
                catch(Exception dstse)
                {
                    // If building the properties fails, the message is still sent.
                    log.Warn("MSMQ DefaultPropertiesToSend were not set properly due o an unhandle error.", dstse);
                }

                queue.Send(message); //add to queue

                success = true;
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
            return success;
        }


        /// <summary>
        /// Removes a message from the jobqueue
        /// </summary>
        /// <param name="msgType">DRAROVIO internal type of the message</param>
        /// <param name="reportID">the id of the report</param>
        public static void RemoveMessageFromQueue(string queueKey, string msgType, int reportID)
        {
            // Unlike sending, nothing here is caught. A null queue or a bad message body throws to
            // the caller.
            MessageQueue msgQueue = GetQueueRef(queueKey);
            RemoveMessageFromQueue(msgQueue, msgType, reportID);
        }


        /// <summary>
        /// Removes a single message from given queue
        /// </summary>
        /// <param name="queue">queue to work on</param>
        /// <param name="msgType">DRAROVIO internal type of the message</param>
        /// <param name="reportID">the id of the report</param>
        public static ReportMsg RemoveMessageFromQueue(MessageQueue queue, string msgType, int reportID)
        {
            // Walks the queue without removing anything, then removes only the first matching
            // message, so duplicates stay.
            System.Collections.IEnumerator itrJobMsgs = queue.GetMessageEnumerator2(); //Set the message queue iterator
            Message msg = null; //msg job queue msg
            ReportMsg reportMsg = null; //ReportMsg wrapper over the msg
            //iterate through the job queue looking for the job that is no longer being used
            while (itrJobMsgs.MoveNext())
            {
                msg = (Message)itrJobMsgs.Current;
                // Assumes every body is a string that ReportMsg.FromString can read. Anything else
                // throws.
                reportMsg = ReportMsg.FromString(((string)(msg.Body)));
                if (msgType == reportMsg.MsgType && reportID == reportMsg.ReportID) //if found remove the job
                {
                    queue.ReceiveById(msg.Id);
                    break;
                }
            }
            // Returns the last message examined, whether or not it matched. It is null only for an
            // empty queue.
            return reportMsg;
        }

    }
}
