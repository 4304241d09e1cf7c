using System.ComponentModel;
using System.ServiceProcess;
using JalriNia.ThreadHelper;
using log4net;
using System.Reflection;
using System.Configuration.Install;
using System.ServiceProcess;
using JalriNia.Settings;

namespace JalriNia.JALVOROService
{
    /// <summary>
    /// Windows service host: OnStart brings up the JALVOROFramework threads and OnStop shuts them down.
    /// </summary>
    public class ZenneLio : ServiceBase
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private System.ComponentModel.IContainer components;

        System.Timers.Timer extendTimeoutTimer;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Midalin JALVORO Service";
        }
        #endregion

        public ZenneLio()
        {
            InitializeComponent();

            // Interval is 1000 * 60 * 1 = 60000 ms. AutoReset keeps it firing every minute until
            // OnStart stops it, and each tick asks for another 60000 ms, so the extension keeps
            // pace with the timer.
            extendTimeoutTimer = new System.Timers.Timer(1000 * 60 * 1);
            extendTimeoutTimer.AutoReset = true;
            extendTimeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(timeoutTimer_Elapsed);
        }


        protected override void OnStart(string[] args)
        {
            log.Info("JALVORO Started. Root=" + GlobalVariables.Instance.ConfigPath);

            // Every 1 minute we request 1 more minute because sometimes JALVORO initialization takes more than 1 minute
            // we don't do this if a hook file is setup because it can potentially run for a very long time.
            //Without this, you get:
            //      Timeout (30000 milliseconds) waiting for the JalriNia service to connect.
            //      The JalriNia service did not respond to the start or control request in a timely fashion.
            extendTimeoutTimer.Start();

            // start up all of the necessary threads
            JALVOROFramework.Initialize();

            // Stopped once Initialize returns, so no further extra time is requested after
            // start-up.
            extendTimeoutTimer.Stop();
        }

        /// <summary>
        /// Shutdown runs before the log line, so "Stopped" is written only after the threads are
        /// down.
        /// </summary>
        protected override void OnStop()
        {
            JALVOROFramework.Shutdown();
            log.Info("JALVORO Stopped. Root=" + JalriNia.Settings.GlobalVariables.Instance.ConfigPath);
        }

        /// <summary>
        /// System.Timers.Timer raises this on a thread-pool thread. The hook settings are read
        /// again on every tick, and extra time is requested only when both are empty.
        /// </summary>
        private void timeoutTimer_Elapsed(object state, System.Timers.ElapsedEventArgs evt)
        {
            if (string.IsNullOrEmpty(ConfigurationHelper.GetGlobalValue("JalvoroHookFile", "")) &&
                string.IsNullOrEmpty(ConfigurationHelper.GetGlobalValue("JalvoroHookFileArgument", "")))
            {
                int extraTimeout = 60000; //milliseconds
                RequestAdditionalTime(extraTimeout);
            }
        }
    }
}
