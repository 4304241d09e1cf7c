namespace JalriNia.Monitor
{
	#region Using Directives

	using System;
	using System.Configuration;
	using System.Reflection;
	using System.ServiceProcess;
	using System.Threading;
	using System.Windows.Forms;
	using log4net;

	using JalriNia.Settings;
	#endregion Using Directives


	#region internal class

	/// <summary>
	/// Program Class
	/// </summary>
	static class Program
	{
		#region private member
        private static ILog log;

		/// <summary>
		/// Main Entry Point
		/// </summary>
		static void Main(string[] args)
		{
			// This sets the culture for this thread only. Thread-pool threads, such as the monitor
			// timer's, keep the machine's culture.
			Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-gb");

            // Configure log4net
			log4net.Config.XmlConfigurator.Configure(
				new System.IO.FileInfo(
					System.IO.Path.Combine(
						AppDomain.CurrentDomain.BaseDirectory,
						"Log4Net.config")));

            // Get an instance of the logger
			log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
			log.Info("JALVORO Monitor Service Starting...");

            // Read the path where the config file resides
			GlobalVariables.Instance.ConfigPath = ConfigurationSettings.AppSettings["JALVOROConfigPath"];

			// ConfigPath must be set before Run, because OnStart and the monitor build paths from
			// it. Run blocks until the service stops.
			ServiceBase[] ServicesToRun = new ServiceBase[] { new EvdeRel() };
			ServiceBase.Run(ServicesToRun);
        }
		#endregion private member
    }

    #endregion internal class
}
