using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;
using log4net.Config;
using JalriNia.Utility;

namespace JalriNia.Settings
{
    /// <summary>
    /// Helper class for the JALVORO Service Installer.
    /// </summary>
    public static class UpgradeHelper
    {
        /// <summary>
        /// The logger is named after UpgradeHelper, so its output follows the configuration
        /// reloaded by ReloadLog4NetConfiguration.
        /// </summary>
        private static log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        #region Custom Parameters

        /// <summary>
        /// Helper method to read user defined datas passed to the service installer parameters.
        /// </summary>
        /// <param name="context">The current installer <see cref="InstallContext"/> object, used to read all the parameters.</param>
        /// <param name="paramName">The name of the user input to fetch from the parameters.</param>
        /// <returns>Returns the value of the requested parameter.</returns>
        public static String GetInstallerParameter(InstallContext context, String paramName)
        {
            string paramValue = string.Empty;

            // Only "rootpath" is matched case-insensitively and trimmed here. The lookup itself
            // uses paramName unchanged, relying on InstallContext.Parameters being a
            // StringDictionary, whose keys are case-insensitive.
            switch (paramName.Trim().ToLower())
            {
                case "rootpath":
                    paramValue = context.Parameters[paramName].Trim();

                    if (string.IsNullOrEmpty(paramValue))
                    {
                        throw new InstallException("Configuration root path was blank");
                    }

                    // The root path is always returned with a trailing backslash and must exist.
                    // Example: "C:\JALVORO" becomes "C:\JALVORO\".
                    if (!paramValue.EndsWith(@"\"))
                    {
                        paramValue += @"\";
                    }

                    if (!Directory.Exists(paramValue))
                    {
                        throw new InstallException(string.Concat("Folder ", paramValue, " does not exist"));
                    }
                    break;

                default:
                    // An absent parameter returns null, not an empty string.
                    paramValue = context.Parameters[paramName];
                    break;
            }

            return paramValue;
        }

        /// <summary>
        /// Helper method to update user defined datas passed to the service installer parameters.
        /// </summary>
        /// <param name="context">The current installer <see cref="InstallContext"/> object, used to read all the parameters.</param>
        /// <param name="paramName">The name of the user input to edit from the parameters.</param>
        /// <param name="paramValue">The value to set to the parameter.</param>
        public static void UpdateInstallerParameter(InstallContext context, String paramName, String paramValue)
        {
            // Only existing parameters can be changed. This never adds a key.
            if (context.Parameters.ContainsKey(paramName))
            {
                context.Parameters[paramName] = paramValue;
                return;
            }

            throw new InstallException("The parameter '{0}' cannot be updated as it doesn no exists. Installation cancelled.");
        }

        /// <summary>
        /// Check the Windows Credentials passed by the user for the installation.
        /// </summary>
        /// <param name="context">The current installer <see cref="InstallContext"/> object, used to check the Windows Credentials.</param>
        public static void CheckWindowsCredentials(InstallContext context)
        {
            // srvusr, srvpwd and srvpwd2 must be present. An absent parameter comes back null and
            // the Trim calls below fail.
            String srvAccType = GetInstallerParameter(context, "srvacctype");
            string userName = GetInstallerParameter(context, "srvusr").Trim();

            // Names containing '@' are kept as they are. "svc" and ".\svc" or "\svc" become
            // "<machine>\svc", and "DOMAIN\svc" is kept. Three or more backslash-separated parts
            // are rejected.
            if (!userName.Contains('@'))
            {
                string[] userArr = userName.Split('\\');
                if (userArr.Count() == 1)
                {
                    userName = string.Concat(Environment.MachineName, "\\", userName);
                    // The normalized name is written back to the context.
                    // PrepareServiceForInstallation reads srvusr again, so it only sees this form
                    // if this method ran first.
                    UpdateInstallerParameter(context, "srvusr", userName);
                }
                else if (userArr.Count() == 2)
                {
                    if (userName.StartsWith(@".\") || userName.StartsWith(@"\"))
                    {
                        userName = string.Concat(Environment.MachineName, "\\", userArr[1]);
                        UpdateInstallerParameter(context, "srvusr", userName);
                    }
                }
                else
                {
                    throw new InstallException("The username is empty. Installation cancelled.");
                }
            }

            string password = GetInstallerParameter(context, "srvpwd").Trim();
            string passwordConfirm = GetInstallerParameter(context, "srvpwd2").Trim();

            // Credentials are only validated when the account type is empty or "Configurable". The
            // built-in account types need no user or password.
            if (string.IsNullOrEmpty(srvAccType) || srvAccType.Equals("Configurable"))
            {
                if (string.IsNullOrEmpty(userName))
                {
                    throw new InstallException("The username is empty. Installation cancelled.");
                }

                // Rejected only when both fields are empty. A single empty field is caught by the
                // mismatch check below.
                if (string.IsNullOrEmpty(password) && string.IsNullOrEmpty(passwordConfirm))
                {
                    throw new InstallException("The password is empty. Installation cancelled.");
                }

                if (!password.Equals(passwordConfirm))
                {
                    throw new InstallException("The password are not matching. Installation cancelled.");
                }

                try
                {
                    if (!JalriNia.Utility.Configuration.WindowCredentials.CheckUser(userName, password))
                    {
                        throw new InstallException("The username or the password is incorect. Installation cancelled.");
                    }
                }
                catch (Exception ex)
                {
                    // Every failure, including the InstallException above, is rethrown as a new
                    // InstallException that carries only the message.
                    throw new InstallException(ex.Message);
                }
            }
        }

        #endregion Custom Parameters

        #region Service Control

        /// <summary>
        /// Helper method to finalize the installation of the JALVORO Global Service.
        /// <list type="bullet">
        /// <item><description>First stop the service, if not already stopped, before installing.</description></item>
        /// <item><description>If a list of allowed users is provided, set the installation bsed on those credentials.</description></item>
        /// </list>
        /// </summary>
        /// <param name="context">The current installer <see cref="InstallContext"/> object, used to read the user credentials (if any).</param>
        /// <param name="serviceName">The name of the service.</param>
        /// <param name="srvProcessInstaller">The service install properties.</param>
        public static void PrepareServiceForInstallation(InstallContext context, string serviceName, System.ServiceProcess.ServiceProcessInstaller srvProcessInstaller)
        {
            // This call could fail, if the Service is not present, that's OK.
            using (System.ServiceProcess.ServiceController srvController = new System.ServiceProcess.ServiceController(serviceName))
            {
                try
                {
                    // Status throws when the service is not installed. The catch logs that and
                    // installation continues.
                    if ((srvController.Status != System.ServiceProcess.ServiceControllerStatus.Stopped))
                    {
                        if (srvController.Status != System.ServiceProcess.ServiceControllerStatus.StopPending)
                        {
                            srvController.Stop();
                        }

                        // There is no timeout, so this blocks until the service reports Stopped.
                        srvController.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped);
                    }
                }
                catch (Exception ex)
                {
                    if (srvController != null)
                    {
                        log.Warn(string.Concat("Service Installation: Service '", serviceName, "' is unlikely to be installed and could not be stopped."));
                    }
                    else
                    {
                        // something happened, but we will continue as the user may wish to continue
                        // Log an error.
                        // Try and force the upgrade
                        log.Error(string.Concat("Service Installation: Service '", serviceName, "' is installed but could not be stopped. Attempt to force install..."), ex);
                    }
                }

                // Check for service installation credentials
                string userName = GetInstallerParameter(context, "srvusr").Trim();
                string password = GetInstallerParameter(context, "srvpwd").Trim();

                String serviceAccountType = GetInstallerParameter(context, "srvacctype");
                string serviceAccount = GetInstallerParameter(context, "srvacc");

                // This must match the account-type test in CheckWindowsCredentials, so that only
                // credentials checked there are given to a User account.
                if (string.IsNullOrEmpty(serviceAccountType) || serviceAccountType.Equals("Configurable"))
                {
                    srvProcessInstaller.Account = System.ServiceProcess.ServiceAccount.User;
                    srvProcessInstaller.Username = userName;
                    srvProcessInstaller.Password = password;
                }
                else
                {
                    // Spaces are removed and case is ignored. Example: "Local System" parses as
                    // LocalSystem and "network service" as NetworkService. An unknown name throws
                    // ArgumentException.
                    srvProcessInstaller.Account = (System.ServiceProcess.ServiceAccount)Enum.Parse(typeof(System.ServiceProcess.ServiceAccount), serviceAccount.Replace(" ", ""), true);
                }


                log.Info(string.Concat("Service Installation: Service '", serviceName, "' configured for installation."));
            }
        }
        #endregion Service Control

        #region Application Configuration File Manipulation

        /// <summary>
        /// <p>Helper method to update the application configuration file (5x.exe.config).</p>
        /// <p>You need to know the name of the service, still.</p>
        /// </summary>
        /// <param name="context">The current <see cref="InstallContext"/>, containig all the installation settings.</param>
        /// <param name="contextKey">The name of the user input value selected in the installation wizard.</param>
        /// <param name="settingKey">The setting in the key-value pair to modify.</param>
        /// <param name="appDir">The directory where the AppDomain of the exe file is being created.</param>
        /// <param name="appName">The name of the executable being created (without the exe extension).</param>
        /// <param name="checkPath">True if you wish to check and/or create/remove the path during setting upgrade.</param>
        public static void UpdateAppSetting(InstallContext context, string contextKey, string settingKey, string appDir, string appName, bool checkPath)
        {
            string appConfig = appDir.Replace('/', Path.DirectorySeparatorChar);
            // The last path segment is cut off and "<appName>.exe.config" is added. Example:
            // "C:/JALVORO/Svc/x.dll" with appName "JALVOROService" gives
            // "C:\JALVORO\Svc\JALVOROService.exe.config". appDir must contain a separator, or Remove
            // throws.
            appConfig = appConfig.Remove(appConfig.LastIndexOf(@"\"), appConfig.Length - appConfig.LastIndexOf(@"\"));
            appConfig = JalriNia.Utility.IOHelper.PathCombine(appConfig, appName);
            appConfig += ".exe.config";

            UpdateAppSetting(context, contextKey, settingKey, appConfig, checkPath);
        }


        /// <summary>
        /// <p>Helper method to update the application configuration file (5x.exe.config).</p>
        /// <p>You need to know the name of the service, still.</p>
        /// </summary>
        /// <param name="context">The current <see cref="InstallContext"/>, containig all the installation settings.</param>
        /// <param name="contextKey">The name of the user input value selected in the installation wizard.</param>
        /// <param name="settingKey">The setting in the key-value pair to modify.</param>
        /// <param name="appConfig">The path where the the file that needs to be update is created.</param>
        /// <param name="checkPath">True if you wish to check and/or create/remove the path during setting upgrade.</param>
        public static void UpdateAppSetting(InstallContext context, string contextKey, string settingKey, string appConfig, bool checkPath)
        {
            string settingValue = GetInstallerParameter(context, contextKey);
            UpdateAppSetting(settingKey, settingValue, appConfig, checkPath);
        }


        /// <summary>
        /// <p>Helper method to update the application configuration file (5x.exe.config).</p>
        /// <p>You need to know the name of the service, still.</p>
        /// </summary>
        /// <param name="settingKey">The setting in the key-value pair to modify.</param>
        /// <param name="settingValue">The value where the setting should be set to.</param>
        /// <param name="appDir">The directory where the AppDomain of the exe file is being created.</param>
        /// <param name="appName">The name of the executable being created (without the exe extension).</param>
        /// <param name="checkPath">True if you wish to check and/or create/remove the path during setting upgrade.</param>
        public static void UpdateAppSetting(string settingKey, string settingValue, string appDir, string appName, bool checkPath)
        {
            string appConfig = appDir.Replace('/', Path.DirectorySeparatorChar);
            appConfig = appConfig.Remove(appConfig.LastIndexOf(@"\"), appConfig.Length - appConfig.LastIndexOf(@"\"));
            appConfig = JalriNia.Utility.IOHelper.PathCombine(appConfig, appName);
            appConfig += ".exe.config";

            UpdateAppSetting(settingKey, settingValue, appConfig, checkPath);
        }

        public static void UpdateAppSetting(string settingKey, string settingValue, string appConfig, bool checkPath)
        {
            if (checkPath)
            {
                // Invalid path characters are stripped before GetFullPath, which would otherwise
                // throw. A relative value is resolved against the current directory. Example:
                // "logs" becomes "<current dir>\logs".
                if (
                    !Path.GetInvalidPathChars()
                    .ToList<char>()
                    .TrueForAll(c => !settingValue.Contains<char>(c)))
                {
                    settingValue = Regex.Replace(settingValue, "[" + Regex.Escape(new string(Path.GetInvalidPathChars())) + "]", "", RegexOptions.IgnoreCase);
                }

                settingValue = Path.GetFullPath(settingValue);
            }

            // Any failure to update an existing add element falls back to adding a child under the
            // one appSettings element. Single throws if there are zero or several appSettings, and
            // that exception reaches the caller.
            try
            {
                ReplaceValueElement(appConfig, settingKey, settingValue);
            }
            catch
            {
                // add new value to key
                var xconfig = XDocument.Load(appConfig);
                var xAppSettings = xconfig.Descendants("appSettings").Single();
                xAppSettings.GetOrCreateChild(settingKey, settingValue, XmlExtension.ChildNodeAddMode.LastChild);
                xconfig.Save(appConfig);
            }
        }

        internal static void ReplaceValueElement(string filename, string key, string value)
        {
            if (!File.Exists(filename))
                throw new InstallException(filename + " not found.");

            XDocument xConfig = null;
            // The reader is closed before Save below, so the file is not held open by this method
            // when it is rewritten.
            using (var reader = new StreamReader(System.IO.File.Open(filename, FileMode.Open)))
            {
                xConfig = XDocument.Load(System.Xml.XmlReader.Create(reader));
            }

            XElement updateElement = null;
            try
            {
                // Keys are compared case-sensitively. When the same key appears more than once,
                // the first add element wins.
                updateElement = xConfig.Element("configuration").Element("appSettings").Elements("add").Where(e => e.Attribute("key").Value == key).First();
            }
            catch
            {
                try
                {
                    updateElement = new XElement("add", new XAttribute("key", key), new XAttribute("value", value));
                    xConfig.Element("configuration").Element("appSettings").Add(updateElement);
                }
                catch
                {
                    log.ErrorFormat("/configuration/appSettings/add[{0}] xml node not found in file {1}", key, filename);
                }
            }

            if (updateElement != null)
            {
                updateElement.Attribute("value").Value = value;
            }
            else
            {
                log.ErrorFormat("/configuration/appSettings/add[{0}] xml node not found in file {1}", key, filename);
            }

            xConfig.Save(filename);
        }

        #endregion Application Configuration File Manipulation

        #region Log4Net Configuration File Manipulation

        /// <summary>
        /// <p>Helper method to all the log4net contiguration with the new log path.</p>
        /// <p>Note: Each subfolder and log file will remain as the installer needs to keep them.</p>
        /// <p>Note: If the folder does not exist, it will created.</p>
        /// </summary>
        /// <param name="context">The current <see cref="InstallContext"/>, containig all the installation settings.</param>
        /// <param name="settingKey">The name of the user input value selected in the installation wizard.</param>
        /// <param name="log4netCnfPath">The path to Log4Net.CONFIG</param>
        /// <param name="backup">if set to <c>true</c> [backup] the log4net.config before updating the nodes.</param>
        /// <param name="reload">The ILog instance will reflect the configuration changes after the Reload operation is triggered.</param>
        public static void UpdateLog4NetOutputFolder(InstallContext context, string settingKey, string log4netCnfPath, bool backup, bool reload)
        {
            string jalvoroFolder = GetInstallerParameter(context, settingKey);

            UpdateLog4NetOutputFolder(jalvoroFolder, log4netCnfPath, backup, reload);
        }

        /// <summary>
        /// <p>Helper method to all the log4net contiguration with the new log path.</p>
        /// <p>ATTENTION: Only the JALVORO Root folder has to be passed to jalvoroFolder.</p>
        /// <p>Note: Each subfolder and log file will remain as the installer needs to keep them.</p>
        /// <p>Note: If the folder does not exist, it will created.</p>
        /// </summary>
        /// <param name="jalvoroFolder">Only the JALVORO Root folder has to be passed to jalvoroFolder.</param>
        /// <param name="log4netCnfPath">The path to Log4Net.CONFIG</param>
        /// <param name="backup">if set to <c>true</c> [backup] the log4net.config before updating the nodes.</param>
        /// <param name="reload">The ILog instance will reflect the configuration changes after the Reload operation is triggered.</param>
        public static void UpdateLog4NetOutputFolder(string jalvoroFolder, string log4netCnfPath, bool backup, bool reload)
        {
            // The file name is fixed to "Log4Net.config" inside the given folder. The ".bak" copy
            // is overwritten on every call with backup set.
            var log4netCfg = Path.Combine(log4netCnfPath, "Log4Net.config");
            var log4netCnf = XDocument.Load(log4netCfg);
            if (backup)
            {
                log4netCnf.Save(log4netCfg + ".bak");
            }

            // Every element named "file" in any case and at any depth is rewritten. Each one must
            // carry a value attribute.
            log4netCnf.DescendantNodes()
                      .OfType<XElement>()
                      .Where(xN => xN.Name.ToString().ToLower() == "file")
                      .ToList()
                      .ForEach(n =>
                      {
                          // Only the file name is kept and moved under "<jalvoroFolder>\logs".
                          // Example: "D:\old\logs\svc.log" with "C:\JALVORO\" becomes
                          // "C:\JALVORO\logs\svc.log".
                          n.SetAttributeValue("value", Path.Combine(jalvoroFolder, Path.Combine("logs", Path.GetFileName(n.Attribute("value").Value.ToString()))));
                      });

            log4netCnf.Save(log4netCfg);
            if (reload)
            {
                ReloadLog4NetConfiguration(log4netCfg);
            }
        }

        /// <summary>
        /// Used to forced a refresh of the JALVORO logger.
        /// </summary>
        /// <param name="log4netCnf">The file containig the JALVORO logger configuration.</param>
        public static void ReloadLog4NetConfiguration(string log4netCnf)
        {
            // This reconfigures the whole log4net repository, including this class's own logger,
            // and keeps watching the file for later changes.
            XmlConfigurator.ConfigureAndWatch(new FileInfo(log4netCnf));
        }
        #endregion Log4Net Configuration File Manipulation

        #region JALVOROPath Configuration File Manipulation

        /// <summary>
        /// <p>Helper method used during new installation or upgrade to update the default configuration.</p>
        /// <p>The patch file used to update the configuration depends on the version number.</p>
        /// <p>ASSUMPTION: If no version information is found, the old confguration has been detected
        /// so we will upgrade to the latest available version.</p>
        /// </summary>
        /// <param name="context">The current assembly context used to get all the install parameters.</param>
        public static void UpdateJalvoroConfigurationFiles(InstallContext context)
        {
            #region Cache all the assembly methods, attribute classes and function factories
            log.Info("Service installation: Starting configuration upgrade...");
            // Every static non-public method of UpgradePatches that returns ConfigurationPatch is
            // turned into a factory. The cast to Func<ConfigurationPatch> only succeeds for
            // parameterless methods. A patch method that takes parameters gets a Func type with
            // those parameters, and the cast throws. The order of the resulting list does not
            // matter, because patches are sorted by version later.
            List<Func<ConfigurationPatch>> patches = typeof(UpgradePatches).GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
                                         .Where(m => m.ReturnType == typeof(ConfigurationPatch))
                                         .Select(m =>
                                         {
                                             var funcType = System.Linq.Expressions.Expression.GetFuncType(new List<Type>(m.GetParameters()
                                                                                                                    .Select(p => p.ParameterType))
                                                                                                                    {m.ReturnType}
                                                                                                                    .ToArray());


                                             return (Func<ConfigurationPatch>)Delegate.CreateDelegate(funcType, null, m);
                                         })
                                         .ToList();

            #endregion Cache all the assembly methods, attribute classes and function factories

            patches.Apply(context);

            log.Info("Service installation: Completed configuration upgrade.");
        }
        #endregion JALVOROPath Configuration File Manipulation

        #region XML Configuration File Manipulation

        internal static void Apply(this List<Func<ConfigurationPatch>> patches, InstallContext context)
        {
            try
            {
                // All factories run before any file is opened. A factory that throws an
                // InstallException stops every file from being upgraded. Any other exception type
                // propagates to the installer.
                patches.Select(p => p()).ToList().Apply(context);
            }
            catch (InstallException ex)
            {
                log.Error("Service installation: An error occured while trying to apply the XML configuration patches", ex);
            }
        }

        internal static void Apply(this List<ConfigurationPatch> patches, InstallContext context)
        {
            // Any failure is logged and swallowed, so the installation continues. Files finished
            // before the failure keep their changes.
            try
            {
                String jalvoroPath = GetInstallerParameter(context, "rootpath");
                // Union removes duplicate paths. Every copy found under the root is upgraded on
                // its own, according to its own version.
                var xmlConfigFileList = GetXMLConfigurationFiles(jalvoroPath, "JALVOROGlobalConfiguration.xml").Union(GetXMLConfigurationFiles(jalvoroPath, "JALVOROLocalConfiguration.xml"));

                foreach (var xmlConfigFile in xmlConfigFileList)
                {
                    XDocument xdoc = XDocument.Load(xmlConfigFile);

                    // If there is no version we assume it is the old version withou any patch security layer, so fire up all
                    // the patches in order.

                    string xmlConfigFileName = xmlConfigFile; // new config file, after upgrade.

                    // 1. try get file to pre-populate
                    if (Path.GetExtension(xmlConfigFileName).Equals(".tmpl"))
                    {
                        //1.b. found tmp, save it to xml => current installed version xml
                        xmlConfigFileName = xmlConfigFile.Replace(".tmpl", string.Empty);
                        xdoc.Save(xmlConfigFileName);

                        // 1.c tmpl found. retrieve version
                        xdoc = XDocument.Load(xmlConfigFileName);

                        // FreshInstall is set to "True" on the shared context that each patch
                        // receives. Once any template is used, it stays "True" for every file
                        // processed after it.
                        if (!context.Parameters.ContainsKey("FreshInstall"))
                        {
                            context.Parameters.Add("FreshInstall", "True");
                        }
                        else
                        {
                            context.Parameters["FreshInstall"] = "True";
                        }
                    }

                    // A. Retrieve version information from xml file. Then try to uodgrade.
                    System.Version curVersion = GetXmlConfigurationFileVersion(xdoc, xmlConfigFileName);

                    log.Info(string.Format("Service installation: Generating Patch list per version."));
                    // 0. Get all patches that should be applied (only applying patches that are
                    //    higher than the current version number for the base XML file)
                    var patchesPerVersion = patches
                        .Where(p => (((p.PatchType == PatchTypeEnum.Global)
                                      && (Path.GetFileName(xmlConfigFileName) == "JALVOROGlobalConfiguration.xml"))
                                     || ((p.PatchType == PatchTypeEnum.Local)
                                         && (Path.GetFileName(xmlConfigFileName) == "JALVOROLocalConfiguration.xml")))
                                    && ((curVersion == null) || (curVersion.CompareTo(p.Version) < 0)))
                        .GroupBy(p => p.Version, p => new { p.Name, p.Description, p.Version, p.PatchType, p.Patch })
                        .OrderBy(versionGroup => versionGroup.Key.Major)
                        .ThenBy(versionGroup => versionGroup.Key.Minor)
                        .ThenBy(versionGroup => versionGroup.Key.Build)
                        .ThenBy(versionGroup => versionGroup.Key.Revision)
                        .ToList();

                    // 1. Apply patches per version
                    // B. version informatoin could not be retrieved or versioned is missing. Assuming version is 0.0.0.x
                    //    it will then apply all the patching since its assumed version is 0.0.0.x
                    if ((patchesPerVersion) != null && (patchesPerVersion.Count > 0))
                    {
                        log.Info(String.Concat("Service installation: Found patch(es) for [",patchesPerVersion.Count, "] Version(s)."));

                        foreach (var versionGroup in patchesPerVersion)
                        {
                            System.Version upgradeToVersion = null;
                            log.Info(string.Concat("Service installation: Processing patch(es) for Version: [",versionGroup.Key.ToString(), "]."));

                            foreach (var p in versionGroup)
                            {
                                log.Info(string.Concat("Service installation: Processing patch [", p.Description, "]."));

                                if ((curVersion == null) || (curVersion.CompareTo(p.Version) < 0))
                                {
                                    if (curVersion == null)
                                    {
                                        xdoc.Save(xmlConfigFileName.Replace(".xml", string.Empty) + "_Old-Version.bak");
                                    }
                                    else
                                    {
                                        xdoc.Save(xmlConfigFileName.Replace(".xml", string.Empty) + "_" + curVersion.ToString().Replace('.', '-') + ".bak");
                                    }

                                    //b. Save the upgrade version so we can set it on the config file once all patches have been applied
                                    if (upgradeToVersion == null)
                                    {
                                        // Every patch in a group shares the group key, so the
                                        // first patch's version is the version of the whole group.
                                        upgradeToVersion = p.Version;
                                    }

                                    // B.2. Apply current Patch
                                    p.Patch(context, xdoc);
                                }
                            }

                            // The version is stamped once per group, after all of its patches.
                            // curVersion then advances, so the next group is compared against the
                            // newly stamped version.
                            if ((curVersion == null) || (curVersion.CompareTo(upgradeToVersion) < 0))
                            {
                                // B.3. Upgrade version number to the next version
                                xdoc = UpgradeXMLConfigurationVersion(xdoc, upgradeToVersion, xmlConfigFileName);
                                curVersion = upgradeToVersion;
                            }

                            // The file is saved after every version group. If a later group
                            // throws, the file keeps the earlier groups and their version stamp,
                            // and a rerun resumes from there.
                            xdoc.Save(xmlConfigFileName);
                        }
                    }
                    else
                    {
                        log.Info("Service installation: No patch found for file '" + xmlConfigFileName + "'");
                        continue; // If no patches needs to be applied we will move to the next item in the list.
                    }
                }
            }
            catch (Exception ex)
            {
                log.ErrorFormat("Service installation: An error occured while trying to update the {0}", "JALVOROGlobalConfiguration.xml", ex);
            }
        }
        #endregion XML Configuration File Manipulation

        #region Helpers

        internal static XElement GetOrCreateChildren(XDocument xDoc,
                                                     string parent,
                                                     string tag,
                                                     string tagValue,
                                                     XmlExtension.ChildNodeAddMode tagPosition)
        {
            XElement xreadNode = xDoc.Root.GetNode(parent);
            return GetOrCreateChildren(xreadNode, tag, tagValue, tagPosition);
        }

        /// <summary>
        /// A null parent is not an error thrown to the caller. It is logged and null is returned.
        /// </summary>
        internal static XElement GetOrCreateChildren(XElement parent,
                                                     string tag,
                                                     string tagValue,
                                                     XmlExtension.ChildNodeAddMode tagPosition)
        {
            XElement xreadNode = null;

            if (parent != null)
            {
                xreadNode = parent.GetOrCreateChild(tag, tagValue, tagPosition);
            }

            if (xreadNode == null)
            {
                log.ErrorFormat("Service installation: An error occured while trying to add the '{0}' setting with value '{1}'. The reference node '{2}' does not exist", tag, tagValue, parent != null ? parent.Name : null);
            }
            else
            {
                log.InfoFormat("Service installation: Added '{0}' setting with value '{1}", tag, tagValue);
            }

            return xreadNode;
        }

        internal static XElement GetOrCreateSibling(XDocument xDoc,
                                                    string sibling,
                                                    string tag,
                                                    string tagValue,
                                                    XmlExtension.SiblingNodeAddMode tagPosition)
        {
            XElement xreadNode = xDoc.Root.GetNode(sibling);
            return GetOrCreateSibling(xreadNode, tag, tagValue, tagPosition);
        }

        /// <summary>
        /// A null sibling is logged and null is returned, as for GetOrCreateChildren.
        /// </summary>
        internal static XElement GetOrCreateSibling(XElement sibling,
                                                    string tag,
                                                    string tagValue,
                                                    XmlExtension.SiblingNodeAddMode tagPosition)
        {
            XElement xreadNode = null;

            if (sibling != null)
            {
                xreadNode = sibling.GetOrCreateSibling(tag, tagValue, tagPosition);
            }

            if (xreadNode == null)
            {
                log.ErrorFormat("Service installation: An error occured while trying to add the '{0}' setting with value '{1}'. The reference node '{2}' does not exist", tag, tagValue, sibling != null ? sibling.Name : null);
            }
            else
            {
                log.InfoFormat("Service installation: Added '{0}' setting with value '{1}", tag, tagValue);
            }

            return xreadNode;
        }

        internal static string DeleteNode(XDocument xDoc, string tag)
        {
            // Returns the removed node's value, or null when the tag was absent.
            string nodeValue = xDoc.Root.GetValueAndDelete(tag);

            if (nodeValue == null)
            {
                log.ErrorFormat("Service installation: Cannot delete '{0}' setting as it does not exist.", tag);
            }
            else
            {
                log.ErrorFormat("Service installation: Deleted '{0}' setting.", tag);
            }

            return nodeValue;
        }

        /// <summary>
        /// If both tags exist, the new one takes the old one's value and the old one is removed. If
        /// only the new tag exists, it is returned without logging, so running a patch again does
        /// no harm. If neither exists, null is returned.
        /// </summary>
        internal static XElement RenameNode(XDocument xDoc, string oldTag, string newTag)
        {
            XElement xReadOld = xDoc.Root.GetNode(oldTag);
            XElement xReadNew = xDoc.Root.GetNode(newTag);

            if (xReadOld != null)
            {
                if (xReadNew == null)
                {
                    xReadNew = xReadOld.RenameNode(newTag);

                    if (xReadNew != null)
                    {
                        log.InfoFormat("Service installation: Renamed incorrect '{0}' setting to new '{1}' completed", oldTag, newTag);
                    }
                    else
                    {
                        log.ErrorFormat("Service installation: An error occured while trying to rename '{0}' to '{1}'", oldTag, newTag);
                    }
                }
                else
                {
                    xReadNew.Value = xReadOld.Value;
                    xReadOld.Remove();

                    log.InfoFormat("Service installation: Updated '{0}' and removed '{1}'", oldTag, newTag);
                }
            }
            else
            {
                if (xReadNew == null)
                {
                    log.ErrorFormat("Service installation: An error occured while trying to rename '{0}' to '{1}'", oldTag, newTag);
                }
            }

            return xReadNew;
        }

        /// <summary>
        /// Check if a node exists.
        /// </summary>
        /// <param name="xDoc"></param>
        /// <param name="tagMsg"></param>Logging message template to log when the node has not been found.
        /// <param name="tagName"></param>
        internal static bool IsNodeMissing(XDocument xDoc, string tagMsg, string tagName)
        {
            XElement xreadNode = xDoc.Root.GetNode(tagName);

            if (xreadNode == null)
            {
                if (log.IsWarnEnabled && !string.IsNullOrEmpty(tagMsg))
                {
                    log.WarnFormat(tagMsg, tagName);
                }
                return true;
            }

            return false;
        }

        internal static XDocument UpgradeXMLConfigurationVersion(XDocument xdoc, Version version, string fileName)
        {
            try
            {
                // Single throws when there are zero or several ConfigurationSettings elements. The
                // document is then returned without a version stamp, and the error is only logged.
                XElement xelemConfigInfo = xdoc.Descendants("ConfigurationSettings").Single();
                xelemConfigInfo.SetAttributeValue("Version", version.ToString());
                log.Info("Service installation: Upgraded configuration file [" + fileName + "] version information to '" + version.ToString() + "'.");
                return xdoc;
            }
            catch
            {
                log.ErrorFormat("Service installation: An error occured while trying to update the {0} version.", fileName);
                return xdoc;
            }
        }

        /// <summary>
        /// A file that cannot be loaded yields null, the same as an unversioned file.
        /// </summary>
        internal static Version GetXmlConfigurationileVersion(string fileName)
        {
            try
            {
                XDocument xdoc = XDocument.Load(fileName);
                return GetXmlConfigurationFileVersion(xdoc, fileName);
            }
            catch
            {
                log.ErrorFormat("Service installation: An error occured while trying to get the the {0} version.", fileName);
                return null;
            }
        }

        internal static Version GetXmlConfigurationFileVersion(XDocument xdoc, string fileName)
        {
            var configInfoAttributes = xdoc.Descendants("ConfigurationSettings").Attributes("Version")
                .Select(attrib => attrib)
                .ToList();

            #region Validation

            // The version is read only when exactly one Version attribute exists across all
            // ConfigurationSettings elements.
            if (configInfoAttributes.Count == 1)
            {
                log.Info("Service installation: Detecting current file [" + fileName + "] version as '" + configInfoAttributes[0].Value + "'.");
                return configInfoAttributes[0].Value.ToVersion();
            }
            else if (configInfoAttributes.Count == 0)
            {
                log.Info("Service installation: File [" + fileName + "] version information is not present. Assuming old version, so upgrade will proceed.");
                // A null version makes Apply take every matching patch, as for a file older than
                // versioning.
                return null;
            }
            else
            {
                string unknownConfig = "Service installation: File [" + fileName + "] version cannot be detected. Upgrade aborted. Check the incorrect configuraton file.";
                log.Error(unknownConfig);
                // This null is handled by Apply in the same way as a missing version.
                return null;
            }


            #endregion Validation
        }

        internal static IEnumerable<string> GetXMLConfigurationFiles(string directory, string filename)
        {
            List<string> filenames = new List<string>();

            try
            {
                log.Info(string.Format("Service installation: Searching for all '{0}' configuration file(s).", filename));
                filenames.AddRange(Directory.GetFiles(directory, filename, SearchOption.AllDirectories));

                if (filenames.Count > 0)
                {

                    log.Info(string.Format("Service installation: Found ({0}) JALVORO configuration file(s).", filenames.Count.ToString()));
                    filenames.ForEach(f => 
                    {
                        log.Info(string.Format("Service installation: Found ({0}).", f.ToString()));
                    });
                }
                else
                {
                    log.Warn(string.Format("Service installation: No JALVORO configuration file(s) ({0}) found in '{1}'.", filename, directory));

                    #region Manage template to configuration copy

                    // Local templates are searched only under the MASTER subfolder. Global
                    // templates are searched across the whole root tree.
                    if (filename.Equals("JALVOROLocalConfiguration.xml"))
                    {
                        directory = Path.Combine(directory, "MASTER");
                    }

                    log.Info(string.Format("Service installation: Using template ({0}) in '{1}'.", filename + ".tmpl", directory));
                    filenames.AddRange(Directory.GetFiles(directory, filename + ".tmpl", SearchOption.AllDirectories));

                    #endregion Manage template to configuration copy
                }
            }
            catch
            {
                string fileNotFound = string.Format("Service installation: Could not find file(s) '{0}' in folder '{1}'.", filename, directory);
                log.Error(fileNotFound);
            }

            return filenames;
        }
        #endregion Helpers
    }
}
