/*
 * Installs, commits, rolls back and uninstalls the automatic Windows service "JalriNia" through
 * the .NET installer framework. InitializeComponent builds a process installer and a service
 * installer, and base.Install and base.Uninstall drive them. The override hooks wrap those calls
 * with extra steps: OnBeforeInstall reads installer parameters, checks credentials and redirects
 * logging, and Install tolerates an existing service. OnCommitted writes the config path to the
 * exe config and the registry, optionally upgrades configuration files and may start the service,
 * while OnBeforeUninstall stops the service before removal. The installSuccess field, cleared by
 * Rollback or a failed commit, selects the message OnAfterInstall logs.
 */
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Diagnostics;
using System;
using System.IO;
using System.Windows.Forms;
using log4net;
using System.Reflection;
using Microsoft.Win32;
using System.Configuration;
using JalriNia.Settings;

namespace JalriNia.JALVOROService
{
    /// <summary>
    /// RunInstaller(true) lets the install tools find this class. It registers "JalriNia" to
    /// start automatically, and it depends on MSMQ, so MSMQ must be installed.
    /// </summary>
    [RunInstaller(true)]
    public class JALVOROInstaller : Installer
    {
        /// <summary>
        /// One logger, named after the declaring type, is shared by every instance and every
        /// installer hook.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private System.ComponentModel.IContainer components;
        private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
        private System.ServiceProcess.ServiceInstaller serviceInstaller1;
        /// <summary>
        /// When true, every hook stops at Debugger.Break before doing its work, so an attached
        /// debugger can step through the install.
        /// </summary>
        private bool debugInstaller;
        /// <summary>
        /// True only when the "upgradecnf" installer parameter is "1" after lowering and trimming:
        /// " 1 " gives true, while "true" or "yes" give false.
        /// </summary>
        private bool upgradecnf;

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
            this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
            this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
            // 
            // serviceProcessInstaller1
            // 
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            // 
            serviceInstaller1.Description = "The Windows Rendering Service for Midalin Reporting Suite";
            serviceInstaller1.DisplayName = "Midalin JALVORO Service";
            serviceInstaller1.ServiceName = "JalriNia";
            this.serviceInstaller1.ServicesDependedOn = new string[] { "MSMQ" };
            serviceInstaller1.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
                                                                                       this.serviceProcessInstaller1,
                                                                                       this.serviceInstaller1 });
        }
        #endregion
        #region Constructors
        /// <summary>
        /// Starts true and is set to false only by Rollback or by a failure in OnCommitted;
        /// OnAfterInstall reads it to choose between the completed and failed messages.
        /// </summary>
        bool installSuccess = true;

        public JALVOROInstaller()
        {
            InitializeComponent();
        }
        #endregion

        #region Installer events
        protected override void OnBeforeInstall(IDictionary savedState)
        {
            try
            {
                // Cette méthode est appellée une fois le programme d'installation démarré pour la première fois.
                // Elle est appelle pour Next, Back et Alt-Tab
                if (debugInstaller)
                {
                    System.Diagnostics.Debugger.Break();
                }

                base.OnBeforeInstall(savedState);

                // This parameter is read again in OnCommitted with the same lower-and-trim
                // comparison.
                upgradecnf = UpgradeHelper.GetInstallerParameter(this.Context, "upgradecnf").ToLower().Trim().Equals("1");
                UpgradeHelper.CheckWindowsCredentials(this.Context);

                //We update temporarily log4net with the value of /rootpath which normally was not possible before the execution of OnBeforeInstall
                //otherw information still goes out in the event viewer.
                UpgradeHelper.UpdateLog4NetOutputFolder(Context, "rootpath", System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location.ToString()), false, true);

                log.Info("Service installation: Service '" + this.serviceInstaller1.ServiceName + "' Installation begins...");
                // This runs after the credential check and the log4net redirection, so its
                // messages and the one logged just above go to the rootpath log folder.
                UpgradeHelper.PrepareServiceForInstallation(this.Context, this.serviceInstaller1.ServiceName, this.serviceProcessInstaller1);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Registers the service through the child installers. A failure whose message contains
        /// "The specified service already exists" is only logged, so reinstalling over an existing
        /// service carries on to commit; any other exception is rethrown.
        /// </summary>
        public override void Install(IDictionary stateServer)
        {
            try
            {
                //open the windows debugger
                if (debugInstaller)
                {
                    System.Diagnostics.Debugger.Break();
                }

                // this is creating an exception when thre is no com shell installed
                // see http://stackoverflow.com/questions/7689079/this-utility-does-not-work-with-this-visual-studio-shell
                // in a nutshell: it is sthe indentation code available in .net 4 that throws the exception
                base.Install(stateServer);

            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("The specified service already exists"))
                {
                    log.ErrorFormat("The specified service {0} already exists. Installation will carry on nut the whole aplication miht be unstable", this.serviceInstaller1.ServiceName);
                }
                else
                {
                    throw ex;
                }
            }

        }



        /// <summary>
        /// Steps run in this order: the exe.config update, the registry key, the configuration file
        /// upgrade, then an optional service start. Any exception not handled inside lands in the
        /// outer catch, which logs it, shows a dialog and does not rethrow.
        /// </summary>
        protected override void OnCommitted(IDictionary savedState)
        {
            string rootpath = string.Empty;
            try
            {
                //open the windows debugger
                if (debugInstaller)
                {
                    System.Diagnostics.Debugger.Break();
                }
                // configure the location of the logging service using the directory where the 
                // service was installed

                base.OnCommitted(savedState);
                //We update the exe.config (the configuration file of this application) with the value of /rootpath
                JalriNia.Settings.UpgradeHelper.UpdateAppSetting(Context, "rootpath", "JALVOROConfigPath", System.Reflection.Assembly.GetExecutingAssembly().Location, System.Reflection.Assembly.GetExecutingAssembly().GetName().Name, true);

                //we grab /rootpath from the installer parameters
                rootpath = JalriNia.Settings.UpgradeHelper.GetInstallerParameter(Context, "rootpath");
                // Removes exactly one trailing backslash: "C:\JALVORO\" becomes "C:\JALVORO", and
                // "C:\JALVORO\\" becomes "C:\JALVORO\".
                if (rootpath.EndsWith("\\")) rootpath = rootpath.Substring(0, rootpath.LastIndexOf('\\'));

                // write registry key for the application
                try
                {
                    // This write has its own try block, so a registry failure only logs a warning
                    // and the rest of the commit still runs.
                    RegistryKey key = Registry.LocalMachine.CreateSubKey(@"Software\\Midalin Software Ltd\\Midalin JALVORO");
                    if (key != null)
                        key.SetValue("JalvoroConfigPath", rootpath);
                    key.Close();
                }
                catch (Exception ex)
                {
                    if (log.IsWarnEnabled)
                        log.WarnFormat("JalvoroConfigPath could not be written to egistry, check the detailled excepion to find out the reason.", ex);
                }

                // restore the configuration
                upgradecnf = JalriNia.Settings.UpgradeHelper.GetInstallerParameter(Context, "upgradecnf").ToLower().Trim().Equals("1");
                // Without the flag, the configuration files are left untouched and a warning asks
                // for a manual review of the log folders they name.
                if (upgradecnf)
                {
                    UpgradeHelper.UpdateJalvoroConfigurationFiles(Context);
                }
                else
                {
                    log.WarnFormat("Service installation: MANUAL UPGRADE TO BE DONE - The JALVOROGlobalConfiguration.xml and JALVOROLocalConfiguration.xml in {0} will need review so log files are written in the proper folder", rootpath);
                }


                // The controller is bound by service name and is disposed at the end of the block.
                using (ServiceController service = new ServiceController(serviceInstaller1.ServiceName))
                {
                    try
                    {
                        bool fresh = false;
                        // TryParse accepts only "true" or "false" in any letter case; a missing
                        // value or "1" leaves fresh false, so the start logic below runs.
                        bool.TryParse(JalriNia.Settings.UpgradeHelper.GetInstallerParameter(Context, "FreshInstall"), out fresh);

                        bool start = false;
                        // Parsed the same way, so the service is started only when StartService is
                        // "true" in some letter case.
                        bool.TryParse(JalriNia.Settings.UpgradeHelper.GetInstallerParameter(Context, "StartService"), out start);

                        //after a service is upgraded it will attempt to restart
                        if (!fresh)
                        {
                            //start the service if the service is in the status where we can start it
                            if (service.Status != ServiceControllerStatus.Running)
                            {
                                // A start is attempted only when the install is not fresh, the
                                // service is not already running, and StartService is true.
                                if (start)
                                {
                                    service.Start();

                                    // One minute: if the service is not running by then,
                                    // WaitForStatus throws and the catch below handles it.
                                    TimeSpan timeout = new TimeSpan(0, 1, 0);
                                    //wait until the service is really running
                                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                                }
                            }

                        }

                        // This is logged whenever no exception occurred, including when the start
                        // was skipped.
                        log.Info("Service installation: Service '" + serviceInstaller1.ServiceName + "' started");
                    }
                    catch (Exception ex)
                    {
                        if (service != null)
                        {
                            // A start failure here is logged as information and leaves
                            // installSuccess true, so the install is not reported as failed.
                            log.Info("Service installation: Service '" + serviceInstaller1.ServiceName + "' installed but could not start. Check that the configuration file is correct.");
                            installSuccess = true;
                        }
                        else
                        {
                            log.Error("Service installation: Service '" + serviceInstaller1.ServiceName + "' not properly installed.", ex);
                            installSuccess = false;
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // When there is an inner exception, its message is logged and shown; otherwise the
                // exception itself is used. For example, a wrapper around an IOException shows the
                // IOException text.
                Exception cause = ex.InnerException ?? ex;
                log.Error("Service installation: Service '" + serviceInstaller1.ServiceName + "' not properly installed.", cause);
                installSuccess = false;
                MessageBox.Show(cause.Message, "Service installation cancelled", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        protected override void OnAfterInstall(IDictionary savedState)
        {
            if (debugInstaller)
            {
                System.Diagnostics.Debugger.Break();
            }

            // The base call comes first, and the outcome is logged afterwards from installSuccess.
            base.OnAfterInstall(savedState);

            if (installSuccess)
            {
                log.Info("Service installation: Service '" + serviceInstaller1.ServiceName + "' Installation completed.");
            }
            else
            {
                log.Info("Service installation: Service '" + serviceInstaller1.ServiceName + "' Installation failed with rollback.");
            }
        }

        /// <summary>
        /// installSuccess ends up false whether base.Rollback succeeds or throws, and any rollback
        /// exception is swallowed.
        /// </summary>
        public override void Rollback(IDictionary savedState)
        {
            try
            {
                if (debugInstaller)
                {
                    System.Diagnostics.Debugger.Break();
                }

                base.Rollback(savedState);
                installSuccess = false;

            }
            catch
            {
                installSuccess = false;
            }
        }

        /// <summary>
        /// Stops the service before the uninstall removes it. Stop is skipped when a stop is
        /// already pending, and the wait that follows has no timeout, so it blocks until the
        /// service reports Stopped.
        /// </summary>
        protected override void OnBeforeUninstall(IDictionary savedState)
        {
            if (debugInstaller)
            {
                System.Diagnostics.Debugger.Break();
            }

            base.OnBeforeUninstall(savedState);
            using (ServiceController service = new ServiceController(serviceInstaller1.ServiceName))
            {
                try
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        if (service.Status != ServiceControllerStatus.StopPending)
                            service.Stop();
                        //wait until the service is really stopped
                        service.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
                catch (Exception ex)
                {
                    if (service != null)
                    {
                        // An error from reading Status or stopping the service, for example when
                        // no service has that name, is logged as a warning and not rethrown.
                        log.Warn("Service Uninstallation: Service '" + serviceInstaller1.ServiceName + "' not installed");
                    }
                    else
                    {
                        log.Error("Service Uninstallation: Service '" + serviceInstaller1.ServiceName + "' could not be stopped.", ex);
                    }
                }
            }
        }
        /// <summary>
        /// base.Uninstall removes the service through the child installers. Exceptions are logged
        /// as warnings and swallowed, so the uninstall does not abort.
        /// </summary>
        public override void Uninstall(IDictionary savedState)
        {
            if (debugInstaller)
            {
                System.Diagnostics.Debugger.Break();
            }

            using (ServiceController service = new ServiceController(serviceInstaller1.ServiceName))
            {
                try
                {
                    if (service != null)
                    {
                        base.Uninstall(savedState);
                    }
                }
                catch (Exception ex)
                {
                    if (service != null)
                    {
                        log.Warn("Service Uninstallation: Service '" + serviceInstaller1.ServiceName + "' not installed");
                    }
                    else
                    {
                        log.Error("Service Uninstallation: Service '" + serviceInstaller1.ServiceName + "' could not be uninstalled.", ex);
                    }
                }
            }
        }

        #endregion
    }
}
