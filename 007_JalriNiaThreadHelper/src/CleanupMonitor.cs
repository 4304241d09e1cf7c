/*
 * Deletes aged files from the Output folder under the config path and from each tenant's
 * GeneratedReports folder. The private constructor runs once when the type is first used, for
 * example through a call to the empty StartMonitor. It cleans right away, then arms a one-shot
 * timer for the next 05:00. Each time the timer fires, it cleans again and restarts itself with a
 * one-day interval. Retention comes from global settings and falls back to 21 days.
 */
using log4net;
using System;
using System.Timers;
using JalriNia.DAO;
using JalriNia.Helper;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.ThreadHelper
{
    public class CleanupMonitor
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        private CleanupMonitor()
        {
            cleanUpFolders();
            // At 09:30, today's 05:00 is already past, so one day is added and the target becomes
            // 05:00 tomorrow.
            var timesOfCleanUp = DateTime.Now.Date + TimeSpan.Parse(CLEANUP_TIME);
            while (timesOfCleanUp < DateTime.Now)
            {
                timesOfCleanUp = timesOfCleanUp.AddMilliseconds(CLEANUP_INTERVAL);
            }
            // For that case the first wait is 19.5 hours, which is 70,200,000 ms.
            var firstCleanupInterval = new TimeSpan((timesOfCleanUp).Ticks - DateTime.Now.Ticks).TotalMilliseconds;
            // AutoReset is false, so the timer fires once; the handler sets the daily interval and
            // starts it again.
            cleanupTimer = new System.Timers.Timer { AutoReset = false, Interval = firstCleanupInterval };
            cleanupTimer.Elapsed += new ElapsedEventHandler((e, args) =>
            {
                cleanUpFolders();
                cleanupTimer.Interval = CLEANUP_INTERVAL;
                cleanupTimer.Start();

            });
            cleanupTimer.Start();
        }
        private void cleanUpFolders()
        {
            // A failed clean-up is logged, so neither the start nor the daily timer stops on it.
            try
            {
                // Clean up old Output files
                cleanUpOuputFolder();
                // Clean up tenant's generated files
                cleanUpGeneratedReportFolder();
            }
            catch (Exception ex)
            {
                log.Error("An error occured while trying to clean up folders", ex);
            }
        }
        private void cleanUpOuputFolder()
        {
            int retentionDays = 21;
            string cleanerConf = ConfigurationHelper.GetGlobalValue("OutputRetentionDays", retentionDays.ToString());
            // When parsing fails, TryParse leaves 0 in retentionDays, so the default has to be
            // restored here.
            if (!int.TryParse(cleanerConf, out retentionDays))
            {
                retentionDays = 21;
            }
            var outputPath = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, "/Output/");
            UtilityHelper.CleanUpOutputFolder(outputPath, retentionDays);

        }

        private void cleanUpGeneratedReportFolder()
        {
            try
            {
                var tenants = GeneralDAO.GetInstance().GetDBTenancyList();
                // An exception for one tenant is caught below, and the tenants after it are
                // skipped on that run.
                tenants.ForEach(t => { cleanUpGeneratedReportFolder(t.ToString()); });
            }
            catch (Exception ex)
            {
                log.Error("An error occured while trying to clean up the tenants' Generated folder", ex);
            }
        }
        private void cleanUpGeneratedReportFolder(string tenant)
        {
            int retentionDays = 21;
            string cleanerConf = ConfigurationHelper.GetGlobalValue("GeneratedReportRetentionDays", retentionDays.ToString());
            if (!int.TryParse(cleanerConf, out retentionDays))
            {
                retentionDays = 21;
            }
            string generatedReportPath = IOHelper.PathCombine(ConfigurationHelper.GetLocalRootPath(tenant), "/Images/GeneratedReports/");
            UtilityHelper.CleanUpOutputFolder(generatedReportPath, retentionDays);

        }
        /// <summary>
        /// 86,400,000 ms, which is 24 hours.
        /// </summary>
        private const double CLEANUP_INTERVAL = 86400 * 1000; //1 day
        private const string CLEANUP_TIME = "05:00";

        private System.Timers.Timer cleanupTimer;
        static CleanupMonitor _instance = new CleanupMonitor();
        static CleanupMonitor()
        {
        }
        public static void StartMonitor()
        {
        }
    }
}
