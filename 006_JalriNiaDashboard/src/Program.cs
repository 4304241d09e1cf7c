using System;
using System.Windows.Forms;
using JalriNia.Settings;

namespace JalriNia.Dashboard
{
    static class Program
    {
        /// <summary>
        /// The dashboard's entry point. The settings read JalriNia.Dashboard.exe.config; its JALVOROConfigPath is the
        /// configuration folder for both the framework (GlobalVariables) and the global section (Config).
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            DashboardSettings settings = new DashboardSettings();
            GlobalVariables.Instance.ConfigPath = settings.JALVOROConfigPath;
            Config.Instance.ConfigPath = settings.JALVOROConfigPath;
            Application.Run(new Overview(settings));
        }
    }
}
