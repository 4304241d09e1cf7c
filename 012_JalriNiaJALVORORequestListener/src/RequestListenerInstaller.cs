/*
 * Adjusts deployed configuration during installation. Before the files are installed, the
 * installer points log4net output at the folder that holds this assembly. After commit, it writes
 * the installer context values rootpath and exepath into the web.config one folder above that
 * assembly, as FrameworkPath and EXELocation. The web service later reads both settings from that
 * web.config, so these steps decide where it finds its input folder and its binaries.
 */
namespace JalriNia.JALVORORequestListener
{
    using System.Collections;
    using System.ComponentModel;
    using System.Configuration.Install;
    using System.Diagnostics;
    using System.IO;

    using log4net;

    using JalriNia.Settings;

    using JalriNia.Helper;

    [RunInstaller(true)]
    public class RequestListenerInstaller : System.Configuration.Install.Installer
    {
        /// <summary>
        /// Set to true to stop in an attached debugger at the start of the before-install and
        /// committed steps.
        /// </summary>
        private bool debugInstaller = false;

        /// <summary>
        /// Component Model IContainer
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Initializes a new instance of the RequestListenerInstaller class.
        /// </summary>
        public RequestListenerInstaller()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// A log for the service installer.
        /// </summary>
        private static ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Inherited save state, useful when doing an upgrade and wanting to make modifications before the install of the file
        /// </summary>
        /// <param name="savedState">IDictionary, a service state to save (useful for install)</param>
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            // SET AT A MINIMUM '$(TargetDir)$(TargetFileName)' in the Primary Output field
            if (this.debugInstaller)
            {
                Debugger.Break();
            }

            // The base call raises the BeforeInstall event before the log4net folder is rewritten.
            base.OnBeforeInstall(savedState);

            UpgradeHelper.UpdateLog4NetOutputFolder(this.Context, "rootpath", System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location.ToString()), false, true);
        }

        /// <summary>
        /// Inherited on commit method, used to resave system application configurations
        /// </summary>
        /// <param name="savedState">IDictionary, a saved service state (useful for install)</param>
        protected override void OnCommitted(IDictionary savedState)
        {
            // SET AT A MINIMUM '$(TargetDir)$(TargetFileName)' in the Primary Output field
            if (this.debugInstaller)
            {
                Debugger.Break();
            }

            base.OnCommitted(savedState);

            // Example: with the assembly in C:\Site\bin, the path is C:\Site\bin\..\web.config,
            // which resolves to C:\Site\web.config. The edit runs at commit, after the install has
            // placed the files.
            string webConfigFilenameWithExeLocation = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location.ToString()), @"..\web.config"); 
            UpgradeHelper.UpdateAppSetting(this.Context, "rootpath", "FrameworkPath", webConfigFilenameWithExeLocation, true);
            UpgradeHelper.UpdateAppSetting(this.Context, "exepath", "EXELocation", webConfigFilenameWithExeLocation, true);
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">True if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // The container is disposed only on an explicit dispose, not on the finalizer path.
            if (disposing && this.components != null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// Init method for installer - moved here to keeps the Designer's code seperate
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }
    }
}
