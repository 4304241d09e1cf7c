/*
 * Hands out Word, Excel, PowerPoint and InDesign automation objects to callers and takes them
 * back. Word and Excel come from pool managers, while PowerPoint and InDesign each share one
 * instance held by the singleton, kept alive by a reference count that rises on each get and falls
 * on each release, quitting the application when it reaches zero. Every get, and the PowerPoint
 * and InDesign releases, run under the global mutex from ThreadLockHelper. Before a Word, Excel or
 * new PowerPoint application is obtained, CleanOfficeResiliency may delete Office "Resiliency"
 * registry subkeys. Release failures are logged and handed to RestartHelper.CheckForOfficeError
 * instead of being rethrown.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Win32;

namespace JalriNia.Helper.OfficeAutomation
{
    public class OfficeAppManager
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Number of getNewPPTApp calls not yet matched by releasePPTApp; _PPTApp is quit and
        /// cleared when this drops back to zero.
        /// </summary>
        private int _PPTAppCount = 0;
        /// <summary>
        /// Same reference count as _PPTAppCount, but for the shared InDesign instance in _IDApp.
        /// </summary>
        private int _IDAppCount = 0;
        private Microsoft.Office.Interop.PowerPoint.Application _PPTApp = null;
        private InDesign.Application _IDApp = null;

        /// <summary>
        /// Created eagerly, and the constructor is private, so this is the only instance and its
        /// counters and shared applications are process-wide.
        /// </summary>
        private static OfficeAppManager _Instance = new OfficeAppManager();

        //prevent instances of OfficeAppManager to be created
        private OfficeAppManager()
        {
        }

        public static OfficeAppManager getInstance()
        {
            return _Instance;
        }

        //get new word app
        public static Microsoft.Office.Interop.Word.Application getNewWordApp()
        {
            if (log.IsDebugEnabled) log.Debug("Getting new Word app");
            Microsoft.Office.Interop.Word.Application wordApp;
            // Registry cleanup and pool checkout happen together under the global mutex, so
            // concurrent callers cannot interleave them.
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                getInstance().CleanOfficeResiliency(OfficeComponent.Word);
                wordApp = (Microsoft.Office.Interop.Word.Application) WordPoolManager.GetSingleInstance().GetObject();
            }
            if (log.IsDebugEnabled) log.Debug("Got new Word app.");
            return wordApp;
        }

        //release word app
        public static void releaseWordApp(Microsoft.Office.Interop.Word.Application wordApp)
        {
            try
            {
                // The instance goes back to the pool rather than being quit; a failure is logged
                // and reported to RestartHelper but not rethrown, so callers releasing in cleanup
                // code get no exception.
                WordPoolManager.GetSingleInstance().ReturnObject(wordApp);
            }
            catch (Exception ex)
            {
                log.Error("Error releasing word application: " + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
            }
        }

        //get new excel app
        public static Microsoft.Office.Interop.Excel.Application getNewExcelApp()
        {
            if (log.IsDebugEnabled) log.Debug("Getting new Excel app");
            Microsoft.Office.Interop.Excel.Application excelApp;
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                getInstance().CleanOfficeResiliency(OfficeComponent.Excel);
                excelApp = (Microsoft.Office.Interop.Excel.Application) ExcelPoolManager.GetSingleInstance().GetObject();
                // Set on every checkout, not only when the pool creates the instance, so Excel
                // dialogs are suppressed for this caller whatever state the pooled object was left
                // in.
                excelApp.DisplayAlerts = false;            

            }
            if (log.IsDebugEnabled) log.Debug("Got new Excel app.");
            return excelApp; 
        }

        //release excel app
        public static void releaseExcelApp(Microsoft.Office.Interop.Excel.Application excelApp)
        {
            try
            {
                ExcelPoolManager.GetSingleInstance().ReturnObject(excelApp);
            }
            catch (Exception ex)
            {
                log.Error("Error releasing excel application: " + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
            }
        }

        //get new powerpoint app
        public Microsoft.Office.Interop.PowerPoint.Application getNewPPTApp()
        {
            if (log.IsDebugEnabled) log.Debug("Getting new PPT app");
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                // The instance is created lazily, and resiliency cleanup runs only at creation,
                // not when an existing instance is reused.
                if (_PPTApp == null)
                {
                    CleanOfficeResiliency(OfficeComponent.PowerPoint);

                    _PPTApp = new Microsoft.Office.Interop.PowerPoint.ApplicationClass();
                    _PPTApp.DisplayAlerts = Microsoft.Office.Interop.PowerPoint.PpAlertLevel.ppAlertsNone;
                    _PPTApp.Visible = Microsoft.Office.Core.MsoTriState.msoTrue;
                }
                // Incremented even when the existing instance is reused, so each get needs its own
                // releasePPTApp; two gets and one release leave the count at 1 and PowerPoint
                // running.
                _PPTAppCount++;
            }
            if (log.IsDebugEnabled) log.Debug("Got new PPT app.");
            return _PPTApp;
        }

        //release all ppt app instances
        public void releaseAllPPTApp()
        {
            // Each releasePPTApp lowers the count by one, so the final iteration is the one that
            // quits PowerPoint.
            while (_PPTAppCount > 0)
                releasePPTApp();
        }

        //release the ppt app
        public void releasePPTApp()
        {
            try
            {
                if (log.IsDebugEnabled) log.Debug("Releasing PPT app (" + _PPTAppCount + ")");
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    // A release with the count already at zero changes nothing, so extra releases
                    // are harmless.
                    if (_PPTAppCount > 0)
                    {
                        _PPTAppCount--;
                        if (_PPTAppCount == 0)
                        {
                            //close the application
                            try
                            {
                                // Quit errors are swallowed so the COM reference is still released
                                // and the field cleared below.
                                _PPTApp.Quit();
                            }
                            catch
                            {
                            }
                            OfficeHelper.NAR(_PPTApp);
                            if (log.IsDebugEnabled) log.Debug("Released PPT app");
                            _PPTApp = null;

                            // Forcing collection and waiting for finalizers releases any remaining
                            // runtime-callable wrappers for PowerPoint objects still held
                            // elsewhere.
                            GC.Collect();
                            GC.WaitForPendingFinalizers();
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Error("Releasing PPT app (" + _PPTAppCount + ")", ex);
                RestartHelper.CheckForOfficeError(ex);
            }
        }

        //get new indesign app
        public InDesign.Application getNewInDesignApp()
        {
            if (log.IsDebugEnabled) log.Debug("Getting new InDesign app");
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                // Same lazy shared-instance scheme as PowerPoint, but no resiliency cleanup is
                // done for InDesign.
                if (_IDApp == null)
                {
                    _IDApp = new InDesign.ApplicationClass();
                    // Link checks and user interaction are turned off so that opening documents
                    // does not stop on prompts.
                    _IDApp.LinkingPreferences.CheckLinksAtOpen = false;
                    _IDApp.LinkingPreferences.FindMissingLinksAtOpen = false;
                    _IDApp.ScriptPreferences.UserInteractionLevel = InDesign.idUserInteractionLevels.idNeverInteract;
                }
                _IDAppCount++;
            }
            if (log.IsDebugEnabled) log.Debug("Got new inDesign app.");
            return _IDApp; 
        }

        public void releaseInDesignApp()
        {
            try
            {
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    log.Info("Releasing InDesign app (" + _IDAppCount + ")");

                    if (_IDAppCount > 0)
                    {
                        _IDAppCount--;
                        if (_IDAppCount == 0)
                        {
                            // The finally block releases and clears the instance even if Quit
                            // throws; that exception then reaches the outer catch, and since the
                            // count is already zero the next get creates a fresh instance.
                            try
                            {
                                _IDApp.Quit(InDesign.idSaveOptions.idNo);
                            }
                            finally
                            {
                                OfficeHelper.NAR(_IDApp);
                                _IDApp = null;
                            }
                            log.Info("Released InDesign app");
                        }
                    }
                }
            }
            catch (System.Exception ex)
            {
                log.Error("Releasing InDesign app (" + _IDAppCount + ")", ex);
                RestartHelper.CheckForOfficeError(ex);
            }
        }

        /// <summary>
        /// Exact, case-sensitive match on the subkey name that CleanOfficeResiliency deletes.
        /// </summary>
        private static readonly Predicate<string> isResiliencyKey = item => item == "Resiliency";

        //check for resiliency keys and delete if present
        public enum OfficeComponent {Word, Excel, PowerPoint, Outlook};
        public void CleanOfficeResiliency(OfficeComponent officeApp)
        {
            // Does nothing unless the global setting is "1"; when the setting is absent the
            // default "0" skips cleanup.
            if (JalriNia.Settings.ConfigurationHelper.GetGlobalValue("OfficeCheckResiliency", "0") == "1")
            {
                try
                {
                    string officeAppName = string.Empty;
                    string clsId = string.Empty;
                    string subKey1 = string.Empty;

                    // Outlook matches no case, so officeAppName stays empty and subKey1 becomes
                    // just "\CurVer".
                    switch (officeApp)
                    {
                        case OfficeComponent.PowerPoint:
                            officeAppName = @"PowerPoint";
                            subKey1 = "PowerPoint.Application";
                            break;

                        case OfficeComponent.Excel:
                            officeAppName = @"Excel";
                            subKey1 = "Excel.Application";
                            break;

                        case OfficeComponent.Word:
                            officeAppName = @"Word";
                            subKey1 = "Word.Application";
                            break;
                    }
                    
                    subKey1 += @"\CurVer";

                    using (RegistryKey classesSubkey = Registry.ClassesRoot.OpenSubKey(subKey1))
                    {
                        if (classesSubkey != null)
                        {
                            // The CurVer default value holds a versioned ProgID; for
                            // "Word.Application.16" the text after the last dot gives "16", so
                            // clsId is "16.0". With no dot, LastIndexOf returns -1 and the whole
                            // value is used; if the key or value is missing, clsId stays empty.
                            var v = (string)classesSubkey.GetValue("");
                            if (v != null)
                                clsId = v.Substring(v.LastIndexOf('.') + 1) + @".0";
                            classesSubkey.Close();
                        }
                    }

                    
                    // Each template takes {0} as the version from clsId and {1} as the application
                    // name, e.g. Software\Microsoft\Office\16.0\Word; "HCU" and "HLM" are mapped
                    // to CurrentUser and LocalMachine below.
                    Dictionary<string, List<string>> udc = new Dictionary<string, List<string>>
                                                            {{"HCU", new List<string> {
                                                                @"Software\Microsoft\Office\{0}\{1}", 
                                                                @"Software\WoW6432\Microsoft\Office\{0}\{1}" }
                                                            },
                                                            {"HLM", new List<string> {
                                                                @"Software\Microsoft\Windows NT\CurrentVersion\Terminal Server\Install\Software\Microsoft\Office\{0}\{1}",
                                                                @"Software\WoW6432\Microsoft\Windows NT\CurrentVersion\Terminal Server\Install\Software\Microsoft\Office\{0}\{1}"}
                                                            }};


                    foreach (var registryKeyItem in udc)
                    {
                        RegistryKey baseRegistryKey = null;

                        switch (registryKeyItem.Key)
                        {
                            case "HCU":
                                baseRegistryKey = Registry.CurrentUser;
                                break;

                            case "HLM":
                                baseRegistryKey = Registry.LocalMachine;
                                break;
                        }

                        if (baseRegistryKey != null)
                            foreach (var subKeyItem in registryKeyItem.Value)
                            {
                                // Opened writable because DeleteSubKeyTree needs it; a missing key
                                // returns null and that path is skipped.
                                using (RegistryKey localMachine = baseRegistryKey.OpenSubKey(string.Format(subKeyItem, clsId, officeAppName), true))
                                {
                                    if (localMachine != null)
                                    {
                                        // Checked first because DeleteSubKeyTree throws when the
                                        // named subkey does not exist.
                                        if (Array.Exists(localMachine.GetSubKeyNames(), isResiliencyKey))
                                        {
                                            localMachine.DeleteSubKeyTree("Resiliency");

                                            if (log.IsWarnEnabled)
                                                log.WarnFormat("{0} safe mode has been disabled. Please check the last generated report.", officeAppName);
                                        }
                                        localMachine.Close();
                                    }
                                }
                            }
                    }
                }
                catch (Exception ex)
                {
                    // Any failure, such as lacking write access to LocalMachine, is only logged as
                    // a warning, so the caller still goes on to get its application.
                    if (log.IsWarnEnabled)
                        log.Warn("Resiliency registry keys could not be cleaned due to an unhandled error", ex);
                }
            }
        }
    }
}
