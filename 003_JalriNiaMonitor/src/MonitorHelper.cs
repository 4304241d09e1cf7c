namespace JalriNia.Monitor
{
	#region Using Directives

	using System;
	using System.Diagnostics;
	using System.IO;
	using System.Messaging;
	using System.Reflection;
	using System.Timers;

	using log4net;

	using JalriNia.Helper;
	using JalriNia.Settings;
	using JalriNia.Utility;

	#endregion Using Directives

	/// <summary>
	/// Class handles the monitoring of the JALVORO Queues
	/// </summary>
	public sealed class MonitorHelper
	{
		#region Public Members

		#region Methods

		/// <summary>
		/// Called to re-start the JALVORO
		/// </summary>
		public void RestartJALVORO()
		{
			// Runs on the monitor timer's thread. The timer is only restarted after Monitor
			// returns, and WaitForExit has no timeout, so no check runs until the script and cmd
			// have exited.
			log.Warn("Restarting JALVORO NOW!");

			try
			{
				// Get the Restart Command
				string commandline = IOHelper.PathCombine(
					GlobalVariables.Instance.ConfigPath,
					ConfigurationHelper.GetGlobalValue("JALVORORestartFile"));

				// Run!
				Process batch = new Process();
				batch.StartInfo.FileName = "cmd";
				batch.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
				// The script path is quoted so a config folder containing spaces reaches cmd as
				// one argument. /c makes cmd exit when the script ends.
				batch.StartInfo.Arguments = "/c \"" + commandline + "\"";
				batch.Start();
				batch.WaitForExit();
			}
            catch (Exception e)
            {
                log.Error("Monitor Error Restarting JALVORO: " + e.Message, e);
            }

			log.Warn("Restarted JALVORO.  Please Check.");
		}

		/// <summary>
		/// Called to monitor the JALVORO Queues
		/// </summary>
		public void Monitor()
		{
			try
			{
				if (log.IsDebugEnabled)
                {
					log.Debug("JALVORO Monitor checking for problems");
                }

				// Only the first check that applies is evaluated, in this order: DW20 process,
				// restart files, then a stale log while work is queued.
				bool JALVOROServiceNotResponding = false;

                // Check for DW20 process
                if (Process.GetProcessesByName("DW20").Length > 0)
                {
                    log.Info("DW20 found");
                    JALVOROServiceNotResponding = true;
                }
                else
                {
                    // Check to see if they have put any Restart commands in the input folder
                    string searchFolder = GlobalVariables.Instance.ConfigPath + "Input\\";
                    // ConfigPath is joined by plain concatenation, so it must end with a path
                    // separator.
                    if (!Directory.Exists(searchFolder))
                    {
                        Directory.CreateDirectory(searchFolder);
                    }

                    log.Info("Searching " + searchFolder);
                    string[] commandFiles = Directory.GetFiles(searchFolder, "*.restart");
                    log.Info("Found " + commandFiles.Length);

                    if (commandFiles.Length > 0)
                    {
                        log.Info(".restart file found");
                        JALVOROServiceNotResponding = true;
                        // Each restart file is deleted so that one drop causes one restart.
                        // GetFiles returns full paths, so Path.Combine hands them back unchanged.
                        foreach (string commandFile in commandFiles)
                        {
                            UtilityHelper.DeleteFile(Path.Combine(searchFolder, commandFile));
                        }
                    }
                    else
                    {
                        // Make sure there are no items in the queue when logging is off
                        MessageQueue inQueue = MSMQHelper.GetQueueRef("InQueueName");
                        // GetAllMessages takes a snapshot without removing anything from either
                        // queue.
                        Message[] inQueueMessages = inQueue.GetAllMessages();

                        MessageQueue processingQueue = MSMQHelper.GetQueueRef("ProcessingQueueName");
                        Message[] processingQueueMessages = processingQueue.GetAllMessages();

                        if (inQueueMessages.Length > 0 || processingQueueMessages.Length > 0)
                        {
                            string loggingFilename = "0.logged";
                            FileInfo logFile = new FileInfo(Path.Combine(searchFolder, loggingFilename));
                            // With no 0.logged file, queued work alone never triggers a restart.
                            if (logFile.Exists)
                            {
                                // See if log file hasn't been modified for say 10 mins
                                TimeSpan ts = DateTime.Now.Subtract(logFile.LastWriteTime);

                                int mins = 0;
                                // A missing, unparseable or non-positive setting leaves mins at 0
                                // or below, which disables this check. For example, with mins 10
                                // and a log last written 12 minutes ago, 12 > 10, so a restart
                                // follows.
                                int.TryParse(ConfigurationHelper.GetGlobalValue("MonitorInactivityTimeoutMins", "0"), out mins);
                                if (mins > 0
                                && ts.TotalMinutes > mins)
                                {
                                    log.Info("Log Inactivity Timeout");
                                    JALVOROServiceNotResponding = true;
                                } //end of "if (mins > 0)"
                            } //end of if (logFile.Exists)
                        } //end of if (inQueueMessages.Length > 0 || processingQueueMessages.Length > 0)
                    }
                } //end of "else"

                if (JALVOROServiceNotResponding)
                {
                    getInstance().RestartJALVORO();
                }

            }
            catch (Exception e)
            {
                // An exception escaping to the Elapsed handler would skip its monitorTimer.Start()
                // call, so monitoring would stop.
                log.Error("Monitor Error: " + e.Message, e);
            }
        }
		#endregion

		#endregion Public Members

		#region Private Members

        #region Fields
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
		/// the single monitorHelper instance
		/// </summary>
		private static MonitorHelper mInstance = new MonitorHelper();

		/// <summary>
		/// the monitorTimer
		/// </summary>
		private Timer monitorTimer;
        #endregion

        #region Constructors
		/// <summary>
		/// Private default constructor
		/// </summary>
		private MonitorHelper()
		{
			log.Info("Monitor Timer Starting");

			this.monitorTimer = new Timer();

			// dont want it to do its thang for 4 seconds
			this.monitorTimer.Interval = 4000;
			// The one-shot timer is restarted after each check, so checks never overlap. The gap
			// is 4 seconds after each check ends, not a fixed rate.
			this.monitorTimer.AutoReset = false;
			this.monitorTimer.Elapsed +=
					new ElapsedEventHandler(
						delegate(object o, ElapsedEventArgs s)
						{
							this.Monitor();
							monitorTimer.Start();
						});
			this.monitorTimer.Start();
		}

		#endregion

		#region Methods

		/// <summary>
		/// To get the ref of the MonitorHelper object
		/// </summary>
		/// <returns>The MonitorHelper object</returns>
		public static MonitorHelper getInstance()
		{
			return mInstance;
		}
		#endregion
        #endregion Private Members
    }
}
