using System;
using System.ServiceProcess;
using JalriNia.ThreadHelper;
using System.Threading;
using log4net;
using System.Reflection;
using JalriNia.Crypt;
using JalriNia.Settings;

namespace JalriNia.JALVOROService
{
    static class Program
    {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] args)
        {
            // Fixes the culture to en-GB so date and number parsing and formatting on this thread
            // do not depend on the machine's regional settings.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-gb");
            // Set before either branch runs, so both the encryption tool and the service read the
            // path that the installer wrote into app.config.
            GlobalVariables.Instance.ConfigPath = System.Configuration.ConfigurationSettings.AppSettings["JALVOROConfigPath"];

            // Log4Net requires the JALVORO_CONFIG_PATH value to be set because it is used by the log4NetSync.config file
            // the JALVORO_CONFIG_PATH value is sutted up by the ConfigPathInterpretation class which is called by LoadConfig() method usually.
            // this value can be set from the reader config file, which location is to be found in the app.config file.
            // until 3.8, the followiung was done in the ZenneLioInstaller.OnAfterInstall() which is really not a good place to do this
            // from now JALVOROConfigPath will be saved in the app.config by the installation

            if (Environment.UserInteractive)
            {
                // The only interactive action is "encrypt", matched case-insensitively; any other
                // argument, or none, exits without doing anything.
                if (args.Length > 0 && args[0].ToLower().Equals("encrypt"))
                    AESCryptTool.RunInteractive();
            }
            else
            {
                // Not interactive means the Service Control Manager launched the process;
                // ServiceBase.Run blocks until the service stops.
                log.Info("JALVORO Service Starting...");
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[] { new ZenneLio() };
                ServiceBase.Run(ServicesToRun);
            }
        }
    }
}
