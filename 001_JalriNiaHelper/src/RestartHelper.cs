using System;
using System.IO;
using System.Reflection;
using JalriNia.Settings;
using JalriNia.Utility;
using log4net;

namespace JalriNia.Helper
{
    /// <summary>
    /// A failed Office process is reported by a restart file (GlobalVariables.RestartFile, in the
    /// Input folder). The monitor service deletes it and restarts this service; until then no new
    /// work starts.
    /// </summary>
    public static class RestartHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// RPC server unavailable, remote call failed, object disconnected from its clients and
        /// server execution failed: the Office process behind the reference is gone.
        /// </summary>
        private static readonly int[] deadOfficeHResults = { unchecked((int)0x800706BA), unchecked((int)0x800706BE), unchecked((int)0x80010108), unchecked((int)0x80080005) };

        /// <summary>
        /// Stops the current work when a restart has been asked for.
        /// </summary>
        public static void CheckForRestart()
        {
            if (File.Exists(GlobalVariables.Instance.RestartFile))
            {
                throw new MidalinFatalException("JALVORO is waiting to be restarted (" + GlobalVariables.Instance.RestartFile + ")");
            }
        }

        /// <summary>
        /// Asks for a restart when the exception, or one inside it, says Office is gone. Null and
        /// other exceptions change nothing.
        /// </summary>
        public static void CheckForOfficeError(Exception ex)
        {
            for (Exception e = ex; e != null; e = e.InnerException)
            {
                if (Array.IndexOf(deadOfficeHResults, e.HResult) >= 0 || e.Message.Contains("The RPC server is unavailable"))
                {
                    log.Error("Office is no longer available, asking for a restart: " + e.Message);
                    Directory.CreateDirectory(Path.GetDirectoryName(GlobalVariables.Instance.RestartFile));
                    File.WriteAllText(GlobalVariables.Instance.RestartFile, DateTime.Now.ToString("s"));
                    return;
                }
            }
        }
    }
}
