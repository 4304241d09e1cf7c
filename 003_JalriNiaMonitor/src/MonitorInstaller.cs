namespace JalriNia.Monitor
{
	#region Using Directives

	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Configuration.Install;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.ServiceProcess;
	using System.Windows.Forms;

	using JalriNia.Settings;
	using log4net;

	#endregion Using Directives

	/// <summary>
	/// The MonitorInstaller Class
	/// </summary>
	[RunInstaller(true)]
	public partial class MonitorInstaller : Installer
	{
        #region Fields
        private static ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private bool debugInstaller;	// so can break point a debugger here without having to break point at the jalvoro service
		private IContainer components;
		private bool installSuccess = true;
		private ServiceProcessInstaller serviceProcessInstaller1;
		private ServiceInstaller serviceInstaller1;
        #endregion Fields

		#region Constructors
        /// <summary>
        /// Initializes a new instance of the MonitorInstaller class
        /// </summary>
        public MonitorInstaller()
		{
			InitializeComponent();
		}
		#endregion Constructors

        #region Methods

		/// <summary>
		/// Before installation
		/// </summary>
		/// <param name="savedState">Saved state</param>
		protected override void OnBeforeInstall(IDictionary savedState)
		{
			try
			{
				if (this.debugInstaller)
                {
					Debugger.Break();
                }

				base.OnBeforeInstall(savedState);

				// Credentials are checked first, before the log4net config is rewritten and the
				// service is prepared.
				UpgradeHelper.CheckWindowsCredentials(this.Context);

				// Configure output folder
				UpgradeHelper.UpdateLog4NetOutputFolder(
					this.Context,
					"rootpath",
					Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location.ToString()),
					false,
					true);

				// Prepare service for installation
				log.Info("Service installation: Service '" + this.serviceInstaller1.ServiceName + "' Installation begins...");
				UpgradeHelper.PrepareServiceForInstallation(this.Context, this.serviceInstaller1.ServiceName, this.serviceProcessInstaller1);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Installing
		/// </summary>
		/// <param name="stateServer">Saved state</param>
		public override void Install(IDictionary stateServer)
		{
			try
			{
				if (this.debugInstaller)
                {
					Debugger.Break();
                }

				base.Install(stateServer);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Commit
		/// </summary>
		/// <param name="savedState">Saved state</param>>
		protected override void OnCommitted(IDictionary savedState)
		{
			try
			{
				if (this.debugInstaller)
                {
					Debugger.Break();
                }

				// base.OnCommitted runs first. JALVOROConfigPath is then written before any start
				// attempt, so a service started below reads the new path at startup.
				base.OnCommitted(savedState);

                // Look at the configuration file specified by the root parameter
				UpgradeHelper.UpdateAppSetting(
					this.Context,
					"rootpath",
					"JALVOROConfigPath",
					Assembly.GetExecutingAssembly().Location,
					Assembly.GetExecutingAssembly().GetName().Name,
					true);

				// Try to start the service
				// Look for service
				using (ServiceController sc = new ServiceController(this.serviceInstaller1.ServiceName))
				{
					try
					{
						bool freshInstall = true;
						bool.TryParse(UpgradeHelper.GetInstallerParameter(this.Context, "FreshInstall"), out freshInstall);

						// A missing or unparseable StartService leaves this false. The service is
						// then not started even on an upgrade.
						bool startService = false;
						bool.TryParse(UpgradeHelper.GetInstallerParameter(this.Context, "StartService"), out startService);

						// Start service automatically during upgrade (if it was active before the upgrade)
						if (!freshInstall && (sc.Status != ServiceControllerStatus.Running))
						{
							if (startService)
							{
								sc.Start();
								// WaitForStatus throws if Running is not reached within one
								// minute. That, and any Start failure, goes to the catch below,
								// which logs and leaves installSuccess true.
								sc.WaitForStatus(ServiceControllerStatus.Running, new TimeSpan(0, 1, 0)); // wait for a minute, then escape
                            }
						}

						log.Info("Service installation: Service '" + this.serviceInstaller1.ServiceName + "' started");
					}
					catch (Exception ex)
					{
						// In case of errors, check if the service is installed, 
						// because otherwise there is a rollback and the service will be removed from 
						// the machine.
						// If that's the case, the service controller remains active
						if (sc != null)
						{
							log.Info(
								"Service installation: Service '" + this.serviceInstaller1.ServiceName +
								"' installed but could not start. Check that the configuration file is correct.");
							this.installSuccess = true;
						}
						else
						{
							log.Error("Service installation: Service '" + this.serviceInstaller1.ServiceName + "' not properly installed.", ex);
							this.installSuccess = false;
						}
					}
				}
			}
			catch (Exception ex)
			{
				// Exceptions are logged and shown rather than rethrown, so a failure here does not
				// cancel the commit. installSuccess records it instead.
				log.Error("Service installation: Service '" + this.serviceInstaller1.ServiceName + "' not properly installed.", ex.InnerException ?? ex);
				this.installSuccess = false;
				MessageBox.Show((ex.InnerException ?? ex).Message, "Service installation cancelled", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
		}

		/// <summary>
		/// Service after install finishing
		/// </summary>
		/// <param name="savedState">Saved state</param>>
		protected override void OnAfterInstall(IDictionary savedState)
		{
			if (this.debugInstaller){
				Debugger.Break();
            }

			base.OnAfterInstall(savedState);

			// Report installation success or failure
			if (this.installSuccess)
            {
                log.Info("Service installation: Service '" + this.serviceInstaller1.ServiceName + "' Installation completed.");
            }
            else
            {
                log.Info("Service installation: Service '" + this.serviceInstaller1.ServiceName + "' Installation failed with rollback.");
            }
        }

		/// <summary>
		/// Installation roll back
		/// </summary>
		/// <param name="savedState">saved state</param>
		public override void Rollback(IDictionary savedState)
		{
			try
			{
				if (this.debugInstaller)
                {
					Debugger.Break();
                }

				// base.Rollback runs Rollback on the service and process installers added in
				// InitializeComponent.
				base.Rollback(savedState);

				this.installSuccess = false;
			}
			catch
			{
				// Avoid throwing exception at this point as this 
				// would lead to a setup termination
				this.installSuccess = false;
			}
		}

		/// <summary>
		/// On before uninstall
		/// </summary>
		/// <param name="savedState">saved state</param>
		protected override void OnBeforeUninstall(IDictionary savedState)
		{
			if (this.debugInstaller)
            {
				Debugger.Break();
            }

			// Stop service
			using (ServiceController sc = new ServiceController(this.serviceInstaller1.ServiceName))
			{
				try
				{
					base.OnBeforeUninstall(savedState);

					// Reading Status throws when no service by this name exists. The catch below
					// logs that case as not installed.
					if (sc.Status != ServiceControllerStatus.Stopped)
					{
						// Stop is not sent again while a stop is already pending. In both cases
						// the wait follows.
						if (sc.Status != ServiceControllerStatus.StopPending)
						{
							sc.Stop();
						}

						// There is no timeout here. Uninstall blocks until the service has fully
						// stopped, so it is no longer running when Uninstall removes it.
						sc.WaitForStatus(ServiceControllerStatus.Stopped);
					}
				}
				catch (Exception ex)
				{
					if (sc != null)
					{
						// Ignore when the service doesn't exist
						log.Warn("Service Uninstallation: Service '" + this.serviceInstaller1.ServiceName + "' not installed");
					} //end of if (sc != null)
					else
					{
						log.Error("Service Uninstallation: Service '" + this.serviceInstaller1.ServiceName + "' could not be stopped.", ex);
					}
				}
			}
		}

		/// <summary>
		/// Uninstall
		/// </summary>
		/// <param name="savedState">saved state</param>
		public override void Uninstall(IDictionary savedState)
		{
			if (this.debugInstaller)
            {
				Debugger.Break();
            }

			// Look for service
			using (ServiceController sc = new ServiceController(this.serviceInstaller1.ServiceName))
			{
				// Ignore when the service doesn't exist
				if (sc == null)
				{
					log.Info("Service Uninstallation: Service '" + this.serviceInstaller1.ServiceName + "' not installed");
				} //end of if (sc == null)
				else
                {
                    // This runs the service and process installers' Uninstall, which removes the
                    // service registration.
                    base.Uninstall(savedState);
                }
            }
		}

		/// <summary>
		/// Dispose
		/// </summary>
		/// <param name="disposing">dispose</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && this.components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}
		#endregion Methods
    }
}
