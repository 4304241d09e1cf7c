/*
 * Supplies the Word-specific hooks for ObjectPoolManager: how to create a Word application, how to
 * set it up for unattended use, the key that identifies it, and how to shut it down. Setup turns
 * off alerts, proofing, autosave, link updating and autocorrect, then releases the COM option
 * objects. Shutdown quits without saving when no documents are open or when the ForceWordClose
 * setting is "1". With that setting, KillProcess is also called with the stored PID. COM failures,
 * and the RPC-unavailable failure, count as a dead instance; any other exception reaches the
 * caller.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using JalriNia.Helper;
using JalriNia.Settings;
using log4net;

using Word = Microsoft.Office.Interop.Word;

namespace JalriNia.Helper.OfficeAutomation
{
    public sealed class WordPoolManager : ObjectPoolManager
    {
        /// <summary>
        /// Word's Quit takes its arguments by ref, so the "missing" marker and the don't-save
        /// option are kept in object fields that can be passed that way.
        /// </summary>
        private object _missing = System.Type.Missing;
        private object _w_quitWithoutSave = Word.WdSaveOptions.wdDoNotSaveChanges;

        private static WordPoolManager _instance = null;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        protected override string APP_NAME
        {
            get
            {
                return "WINWORD";
            }
        }

        /// <summary>
        /// Double-checked locking on the inherited _syncRoot, so only one manager is created even
        /// when threads race on first use.
        /// </summary>
        public static WordPoolManager GetSingleInstance()
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new WordPoolManager();
                    }
                }
            }
            return _instance;
        }
        
        
        protected override object GetBasicInstance()
        {
            return new Word.ApplicationClass();
        }
        
        protected override object GetObjectInstance(out int pid)
        {
            if (log.IsDebugEnabled) log.Debug("Getting Word Instance");
            // The cast assumes the base method returns a Word.Application for "winword".
            Word.Application app = (Word.Application)GetObjectAndPID("winword", out pid);
            app.DisplayAlerts = Word.WdAlertLevel.wdAlertsNone;
            app.Visible = true;
            app.WindowState = Word.WdWindowState.wdWindowStateMaximize;
            //Keep screen updating switched on for the automated instance.
            app.ScreenUpdating = true;
            //Tag the Word instance with a caption built from its hash code.
            app.Caption = "WORD" + app.GetHashCode();
            if (log.IsDebugEnabled) log.Debug("Word Caption=" + app.Caption);
            Word.Options options = null;
            Word.AutoCorrect autocorrect = null;
            // The finally block releases the Options and AutoCorrect wrappers even if a setter
            // throws. In that case the exception propagates and no application is returned.
            try
            {
                options = app.Options;
                options.ConfirmConversions = false;
                //turn spelling and grammar checking off
                options.CheckSpellingAsYouType = false;
                options.CheckGrammarAsYouType = false;
                options.SuggestSpellingCorrections = false;
                options.SuggestFromMainDictionaryOnly = false;
                options.AnimateScreenMovements = false;
                options.SaveInterval = 0; //this basically turns auto save off
                options.UpdateLinksAtOpen = false;
                options.ShowReadabilityStatistics = false;
                options.LabelSmartTags = false;
                options.DisplaySmartTagButtons = false;
                // Switches off background pagination.
                options.Pagination = false;
                //turn auto-correct settings off
                autocorrect = app.AutoCorrect;
                autocorrect.ReplaceText = false;
                autocorrect.ReplaceTextFromSpellingChecker = false;
                autocorrect.CorrectTableCells = false;
            }
            finally
            {
                if (options != null)
                {
                    OfficeHelper.NAR(options);
                    options = null;
                }
                if (autocorrect != null)
                {
                    OfficeHelper.NAR(autocorrect);
                    autocorrect = null;
                }
            }
            return app;
        }
        
        protected override string GetObjectHashCode(object obj)
        {
            Word.Application app = (Word.Application)obj;
            // Uses the same hash value as the caption, so the caption "WORD123" matches the key
            // "123".
            return app.GetHashCode().ToString();
        }
        
        protected override bool DestroyObjectInstance(PoolObject obj)
        {
            if (log.IsDebugEnabled) log.Debug("Trying to Destroy Word Instance");
            bool isDestroyed = false;
            Word.Application app = null;
            Word.Documents documents = null;
            try
            {
                app = (Word.Application)obj.Object;
                documents = app.Documents;

                // The document count is read once and used both for the log message and for the
                // quit decision below.
                int count = documents.Count;
                if (count == 0)
                {
                    log.Info(string.Concat("*** Quitting Word with PID=", obj.PID, "."));
                }
                else
                {
                    log.Warn(string.Concat("*** Quitting Word with PID=", obj.PID, ". Doc Count = ", count ));
                }
                // The default is "0". Only the exact string "1" forces closing.
                string strForceWordClose = ConfigurationHelper.GetGlobalValue("ForceWordClose", "0");
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    // With no open documents, or when forced, Word quits without saving. Otherwise
                    // the instance stays and false is returned.
                    if (count == 0 || strForceWordClose == "1")
                    {
                        if (log.IsDebugEnabled) log.Debug("Quitting Word Instance");
                        ((Word._Application)app).Quit(ref _w_quitWithoutSave, ref _missing, ref _missing);
                        // The COM reference is released right after Quit, and app is set to null
                        // so later cleanup does not touch it.
                        OfficeHelper.NAR(app);
                        app = null;
                        isDestroyed = true;
                    }
                    else
                    {
                        log.Info(string.Concat("Did not quit Word Instance (PID=", obj.PID, ") as it has open documents (", count, ")"));
                    }
                }
                //Terminate the Word process when forced close is configured.
                if (strForceWordClose == "1")
                {
                    // This call runs outside the lock and after Quit. It is made whenever forced
                    // close is set, whatever the document count was.
                    KillProcess(obj.PID);
                }
            }
            catch(COMException ex)
            {
                //try to clean-up
                log.Error("Error removing Word Instance from pool.  Assume it's dead.:" + ex.Message);
                // The instance is treated as dead and reported destroyed so the pool drops it.
                RestartHelper.CheckForOfficeError(ex);
                OfficeHelper.NAR(app);
                app = null;
                isDestroyed = true;
            }
            catch (Exception ex)
            {
                // A non-COM exception whose message contains this text is handled the same way as
                // a COM failure. Every other exception is rethrown to the caller.
                if (ex.Message.Contains("The RPC server is unavailable"))
                {
                    log.Error("Error removing Word Instance from pool.  Assume it's dead.:" + ex.Message);
                    RestartHelper.CheckForOfficeError(ex);
                    OfficeHelper.NAR(app);
                    app = null;
                    isDestroyed = true;
                }                        
                else
                {
                    throw ex;
                }
            }
            finally
            {
                // The Documents wrapper is released on every path, including after a failure.
                if (documents != null)
                {
                    OfficeHelper.NAR(documents);
                    documents = null;
                }
            }

            return isDestroyed;
        }

        public WordPoolManager()
        {
        }
    }
}
