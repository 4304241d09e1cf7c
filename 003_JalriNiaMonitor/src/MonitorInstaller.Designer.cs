namespace JalriNia.Monitor
{
	using System.ServiceProcess;

	/// <summary>
	/// The class related to startup of the different services for this JALVORO
     /// with this the JALVORO Monitor Service is installed when the setup is executed
	/// </summary>
    partial class MonitorInstaller
	{
		#region Component Installation

        /// <summary>
		/// Design support: method of component installation
		/// </summary>
        private void InitializeComponent()
		{
			this.serviceProcessInstaller1 = new ServiceProcessInstaller();
			this.serviceProcessInstaller1.Password = null;
			this.serviceProcessInstaller1.Username = null;
			this.serviceInstaller1 = new ServiceInstaller();

			// 
			// serviceInstaller1
			// 
			this.serviceInstaller1.Description = "The Windows Rendering Service Monitor";
			this.serviceInstaller1.DisplayName = "Midalin JALVORO Monitor";
			this.serviceInstaller1.ServiceName = "EvdeRel";
			this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
			this.Installers.AddRange(
				new System.Configuration.Install.Installer[]
				{ 
					this.serviceProcessInstaller1, this.serviceInstaller1
				});
        }
		#endregion Component Installation
	}
}
