using System;
using System.Reflection;
using log4net;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Helper.OfficeAutomation;
using System.Threading;
using JalriNia.Helper;
using System.Messaging;
using System.Collections.Generic;
using JalriNia.Settings;


namespace JalriNia.ThreadHelper
{
    /// <summary>
    /// This class processes the messages on the Message Queue. It cotains the logic and operations to be performed once a message is received.
    /// As per new WMDM/WMS architecture, the messages received are put in to different user defined (config) thread pools, instead of 
    /// letting them overflood the asynchronous delegate threadpool.
    /// This class loads these config thread pools, and also subscribes to the MSMQ receiver event. In event handler, the proper 
    /// a Thread is selected for processing.
    /// </summary>
    public class MSMQMessageProcessor
    {
        static private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Created with the class, so every caller shares this one instance and its pools and
        /// listener.
        /// </summary>
        private static MSMQMessageProcessor _instance = new MSMQMessageProcessor();
        ThreadPoolTenancy _tenancyRenderThreadPools = null;  // thread pool per tenant
        ThreadPoolTenancy _tenancyConverterThreadPools = null; // thread pool per tenant
        ThreadPoolTenancy _tenancyFinaliserThreadPools = null; // thread pool per tenant

        /// <summary>
        /// Returns the single instance of the message processor
        /// </summary>
        public static MSMQMessageProcessor GetInstance()
        {
            return _instance;
        }

        private MSMQListener listener;
        private bool _isInitialized = false;

        /// <summary>
        /// Initilizes the thread pools and the MSMQ Listener and subscribes to the listener events. 
        /// </summary>
        public void Initialize()
        {
           
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");
            // Runs only once until ShutDown resets the flag. If the listener fails to start, the
            // flag stays false, so a later call rebuilds all three pool sets and moves the queues
            // again.
            if (_isInitialized == false)
            {
                log.Info("Initialising Thread Pools");

                // create config thread pools for each tenant

                _tenancyRenderThreadPools = new ThreadPoolTenancy("Renderer");
                _tenancyConverterThreadPools = new ThreadPoolTenancy("Converter", "Renderer");
                _tenancyFinaliserThreadPools = new ThreadPoolTenancy("Finalizer", "Renderer");

                log.Info("Initialising message queues");

                listener = new MSMQListener("InQueueName");
                // Subscribed before the queues are moved and before Start, so no message that
                // arrives after Start is missed.
                listener.MessageReceived += _instance.listener_MessageReceived;

                // Receives every message already on the input queue and sends it back to the same
                // queue. The next call moves requests left on the processing queue by an earlier
                // run back to the input queue, so they run again. Both happen before Start so the
                // listener picks them up.
                moveMessagesBetweenQueue("InQueueName", "InQueueName");
                moveMessagesBetweenQueue("ProcessingQueueName", "InQueueName");

                try
                {
                    // Stop is called first so Start always begins from a stopped listener. An
                    // exception here is expected when it was never started, and is only logged.
                    listener.Stop();
                }
                catch (Exception e)
                {
                    log.Info("Can not stop Message Queues listener as it may no be started.", e);
                }

                try
                {

                    listener.Start();
                    _isInitialized = true;
                }
                catch (Exception e)
                {
                    log.Info("Initialising message queues failed", e);
                    _isInitialized = false;
                }
            }
        }

        /// <summary>
        /// Perform cleanup operations.
        /// </summary>
        public void ShutDown()
        {
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            if (_isInitialized == true)
            {


                log.Info("Shutdown: Instructing MSMQ Listener to stop.");

                // The listener stops before the pools, so no new request is scheduled into a pool
                // that is shutting down.
                if (listener != null)
                {
                    listener.Stop();
                }

                log.Info("Shutdown: All MSMQ Listener stopped.");
                log.Info("Shutdown: Instructing thread pools to stop.");

                if (_tenancyRenderThreadPools != null)
                {
                    _tenancyRenderThreadPools.ShutDown();
                    _tenancyRenderThreadPools = null;
                }
                if (_tenancyConverterThreadPools != null)
                {
                    _tenancyConverterThreadPools.ShutDown();
                    _tenancyConverterThreadPools = null;
                }
                if (_tenancyFinaliserThreadPools != null)
                {
                    _tenancyFinaliserThreadPools.ShutDown();
                    _tenancyFinaliserThreadPools = null;
                }
                log.Info("Shutdown: All thread pools stopped.");
                log.Info("Shutdown: Instructing all Office Apps to end.");
                // Office applications are closed last, after the pools have stopped, so no worker
                // is still using one.
                WordPoolManager.GetSingleInstance().CleanUp(true);
                ExcelPoolManager.GetSingleInstance().CleanUp(true);

                log.Info("Shutdown: All Office apps should be closed.");

                _isInitialized = false;
                log.Debug(MethodBase.GetCurrentMethod().Name + "Shutdown: Completed.");
            }
            else
            {
                log.Warn("Shutdown: Could not Shutdown the MSMQ Listener(s) and Threadpool(s) are those have not been intialized.");
            }


        }

        private void listener_MessageReceived(object sender, MessageEventArgs args)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            // The body must be a string that ReportMsg.FromString can parse. Only RG, which goes
            // to the renderer pools, and CV, which goes to the converter pools, are handled. Any
            // other type is ignored: no status is logged and nothing is put on the processing
            // queue.
            ReportMsg msg = ReportMsg.FromString((string)args.Message.Body);
            switch (msg.MsgType)
            {
                case CommonConstants.MessageType.Generate:
                    rendererlistener_MessageReceived(msg);
                    break;
                case CommonConstants.MessageType.Convert:
                    convertListener_MessageReceived(msg);
                    break;
                default:
                    break;
            }



        }

        private void rendererlistener_MessageReceived(ReportMsg requestToSchedule)
        {

            log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            try
            {
                log.Info("Message received: " + requestToSchedule.ToString());

                // If not configured to recieve all - check to see if we have a thread for the tenant
                if (!(_tenancyRenderThreadPools.Count == 1 && _tenancyRenderThreadPools.ContainsTenancy("ALL")))
                {
                    // Unless the only configured tenancy is ALL, which accepts every tenancy, the
                    // message's tenancy must have its own pool. Otherwise the request is dropped
                    // and status 4 is written, the same code CheckMessage writes for a dropped
                    // request.
                    if (!_tenancyRenderThreadPools.ContainsTenancy(requestToSchedule.TenancyCd))
                    {
                        log.Error("Message discarded. This JALVORO is not configured to receive messages for tenancy " + requestToSchedule.TenancyCd + ". Request=" + requestToSchedule.ReportID);

                        using (GeneralDAO dao = GeneralDAO.GetInstance())
                        {
                            dao.LogReportStatusToDB(requestToSchedule, GeneralDAO.ReportStatus.Aborted);
                            dao.CloseConnection();
                        }
                        return;
                    }
                }

                log.Debug("Putting Message in inProcess Queue: " + requestToSchedule.ToString());

                // A copy goes on the processing queue before scheduling. A request still in
                // progress when the service stops is then moved back to the input queue by the
                // next Initialize. The worker that finishes the request removes this copy.
                MSMQHelper.SendMessageToQueue("ProcessingQueueName", requestToSchedule);
                AddRenderRequestToThreadPool(requestToSchedule);

            }
            catch (Exception e)
            {
                // Failures are only logged and the request is not resent from here. A copy already
                // on the processing queue stays there until a worker or the next Initialize moves
                // it.
                log.Error(e.Message, e);
            }
        }

        private void convertListener_MessageReceived(ReportMsg requestToSchedule)
        {

            log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            try
            {
                log.Info("Message received: " + requestToSchedule.ToString());

                // If not configured to recieve all - check to see if we have a thread for the tenant
                if (!(_tenancyConverterThreadPools.Count == 1 && _tenancyConverterThreadPools.ContainsTenancy("ALL")))
                {
                    // Same tenancy rule as for render requests, but a dropped conversion writes
                    // status F.
                    if (!_tenancyConverterThreadPools.ContainsTenancy(requestToSchedule.TenancyCd))
                    {
                        log.Error("Message discarded.  This JALVORO is not configured to receive messages for tenancy " + requestToSchedule.TenancyCd + ". Request=" + requestToSchedule.ReportID);

                        using (GeneralDAO dao = GeneralDAO.GetInstance())
                        {
                            dao.LogReportStatusToDB(requestToSchedule, "F");
                            dao.CloseConnection();
                        }
                        return;
                    }
                }

                log.Debug("Putting Message in inProcess Queue: " + requestToSchedule.ToString());

                MSMQHelper.SendMessageToQueue("ProcessingQueueName", requestToSchedule);
                AddConverterRequestToThreadPool(requestToSchedule);

            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
            }
        }

        /// <summary>
        /// List all the messages in the system.
        /// </summary>
        /// <param name="queueKey"></param>
        /// <returns></returns>
        private static Message[] listMessagesInQueue(string queueKey)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            // Takes a snapshot with GetAllMessages, then receives each message by Id, so the
            // source queue loses exactly those messages. An empty queue gives an empty array.
            MessageQueue queue = MSMQHelper.GetQueueRef(queueKey);
            Message[] allMsgs = queue.GetAllMessages();

            log.Info(string.Format("Found ({0}) messages on queue ({1})",
                allMsgs.Length,
                queue.QueueName));

            bool isQueueReceivable = true;
            int i = 0;

            List<Message> rmeMsg = new List<Message>();

            if (allMsgs.Length > 0)
            {
                for (int k = 0; k < allMsgs.Length; k++)
                {
                    if (isQueueReceivable)
                    {
                        Message queueMsg = allMsgs[k];

                        queue.ReceiveById(queueMsg.Id);

                        rmeMsg.Add(allMsgs[k]);

                        i++;
                    }
                }
            }

            return rmeMsg.ToArray();
        }

        /// <summary>
        /// Move all the messages to a queue.
        /// </summary>
        /// <param name="ipMessages"></param>
        /// <param name="inQueueKey"></param>
        private static void moveMessagesToQueue(Message[] ipMessages, string inQueueKey)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            MessageQueue inQueue = MSMQHelper.GetQueueRef(inQueueKey);

            // moving messages to input queue
            for (int k = 0; k < ipMessages.Length; k++)
            {

                log.Info(string.Format("Moving ({0})/({1}) messages to queue ({2})",
                    k,
                    ipMessages.Length,
                    MSMQHelper.GetRealQueueName(inQueueKey)));

                inQueue.Send(ipMessages[k]);
            }
        }

        /// <summary>
        /// Moves all messages from one queue to another.
        /// </summary>
        /// <param name="outQueueKey"></param>
        /// <param name="inQueueKey"></param>
        private static void moveMessagesBetweenQueue(string outQueueKey, string inQueueKey)
        {
            log.Debug(MethodBase.GetCurrentMethod().Name + " started");

            // An empty source queue sends nothing and only logs.
            Message[] ipMessages = listMessagesInQueue(outQueueKey);
         
            if (ipMessages.Length > 0)
            {
                log.Info(string.Format("Moving ({0}) messages from queue ({1}) to queue ({2})",
                    ipMessages.Length,
                    MSMQHelper.GetRealQueueName(outQueueKey),
                    MSMQHelper.GetRealQueueName(inQueueKey)));

                moveMessagesToQueue(ipMessages, inQueueKey);
            }
            else
            {
                log.Info(string.Format("No messages to move from queue ({1}) to queue ({2})",
                    ipMessages.Length,
                    MSMQHelper.GetRealQueueName(outQueueKey),
                    MSMQHelper.GetRealQueueName(inQueueKey)));
            }


        }

        /// <summary>
        /// Schedules the report generation task in the specific tenant thread pool.
        /// </summary>
        /// <param name="requestToSchedule">The report detail which needs to be scheduled</param>
        public void AddRenderRequestToThreadPool(ReportMsg requestToSchedule)
        {
            ReportGeneratorThread currentWorkRequest = new ReportGeneratorThread(requestToSchedule);
            _tenancyRenderThreadPools.AddRequest(requestToSchedule, currentWorkRequest);
        }

        /// <summary>
        /// Schedules a report filing task in a specific tenant thread pool
        /// </summary>
        /// <param name="reportDetails">The report detail which needs to be scheduled</param>
        /// <param name="requestToSchedule">The report detail which needs to be scheduled</param>
        public void AddFinaliseRequestToThreadPool(ReportDetails reportDetails, ReportMsg requestToSchedule)
        {
            // Called by the generator worker after basic rendering succeeds. The same ReportMsg is
            // passed on so the finaliser can remove it from the processing queue.
            ReportFinaliserThread currentWorkRequest = new ReportFinaliserThread(reportDetails, requestToSchedule);
            _tenancyFinaliserThreadPools.AddRequest(requestToSchedule, currentWorkRequest);
        }

        public void AddConverterRequestToThreadPool(ReportMsg requestToSchedule)
        {
            ReportConverterThread currentWorkRequest = new ReportConverterThread(requestToSchedule);
            _tenancyConverterThreadPools.AddRequest(requestToSchedule, currentWorkRequest);
        }
    }
}
