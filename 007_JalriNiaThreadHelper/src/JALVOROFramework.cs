/*
 * Starts and stops the report service. Initialize deletes leftover .restart files from the Input
 * folder under ConfigPath, clears and prepares Office, starts the cleanup monitor and finally
 * starts the message processor. Shutdown only stops that processor.
 */
using JalriNia.Settings;
using log4net;
using System.Reflection;
using JalriNia.Helper;
using System.IO;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.ThreadHelper;

namespace JalriNia.ThreadHelper
{
    public class JALVOROFramework
    {

        static private readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private JALVOROFramework()
        {
        }

        public static void Initialize()
        {

            if (log.IsInfoEnabled) log.Info("JALVORO Initialising. Root folder: " + GlobalVariables.Instance.ConfigPath);

            // Plain concatenation, so ConfigPath must end with a separator: C:\App\ gives
            // C:\App\Input.
            string basePath = GlobalVariables.Instance.ConfigPath + "Input";

            string[] restartFilePath = System.IO.Directory.GetFiles(basePath, "*.restart");

            //This would be one file only

            for (int c = 0; c < restartFilePath.Length; c++)
            {
                UtilityHelper.DeleteFile(System.IO.Path.Combine(basePath, restartFilePath[c]));
            }

            // make sure any office apps that may be open is closed

            OfficeHelper.CleanupOffice();

            // Initialise the Word Application Pool
            OfficeHelper.PrepareWordAppOnStartup();

            // start the cleanup monitor
            CleanupMonitor.StartMonitor();

            // This is the last step, so the queue listener starts only after the Office and
            // cleanup-monitor setup above has run.
            MSMQMessageProcessor.GetInstance().Initialize();
        }

        public static void Shutdown()
        {
            MSMQMessageProcessor.GetInstance().ShutDown();

        }

    }

    

}
