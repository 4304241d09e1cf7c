namespace JalriNia.Monitor
{
	#region Using Directives

	using System.ComponentModel;
	using System.ServiceProcess;

	using JalriNia.Settings;
	using log4net;
	using System.Reflection;

	#endregion Using Directives

	/// <summary>
	/// EvdeRel Service.
	/// </summary>
	public class EvdeRel : ServiceBase
	{
        #region Fields
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private IContainer components = null;
        #endregion

		#region Protected Member
		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">disposable or not</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (this.components != null))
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
			this.components = new Container();
			this.ServiceName = "Midalin JALVORO Monitor";
		}

		#endregion Component Designer generated code
		#endregion Protected Member
        
        #region Constructors
		/// <summary>
		/// EvdeRel Contructor
		/// </summary>
		public EvdeRel()
		{
			// This call is required by the Windows.Forms Component Designer.
			this.InitializeComponent();
		}
        #endregion

        #region Protected Member

        #region Methods
		/// <summary>
		/// On Service Start
		/// </summary>
		/// <param name="args">Start arguments</param>
		protected override void OnStart(string[] args)
		{
			// Program sets ConfigPath before ServiceBase.Run, so it is available here. getInstance
			// creates the helper on first use, and that schedules the first check 4 seconds out.
			// OnStart therefore returns without waiting on any check.
			log.Info("JALVORO Monitor Started. Root=" + GlobalVariables.Instance.ConfigPath);
			
            // make sure the monitor starts monitoring
			MonitorHelper.getInstance();
		}

		/// <summary>
		/// Service Stop method
		/// </summary>
		protected override void OnStop()
		{
			log.Info("JALVORO Monitor Stopped. Root=" + GlobalVariables.Instance.ConfigPath);
        }
        #endregion Methods
        #endregion Protected Member
    }
}
