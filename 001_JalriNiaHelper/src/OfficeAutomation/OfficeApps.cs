using System;
using System.Linq;
using log4net;
using System.Reflection;
using Excel = Microsoft.Office.Interop.Excel;
using Word = Microsoft.Office.Interop.Word;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;
using System.Runtime.InteropServices;
using System.IO;
using ID = InDesign;

namespace JalriNia.Helper.OfficeAutomation
{
    /// <summary>
    /// Holds at most one Word, Excel, PowerPoint and InDesign application per instance, taken from
    /// OfficeAppManager on first request, together with the workbooks and presentation opened in
    /// them; ReleaseAll closes those documents and hands every held application back to the
    /// manager.
    /// </summary>
    public class OfficeApps
    {
        /// <summary>
        /// One logger shared by all instances, named after this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        #region Office apps setup
        /// <summary>
        /// These stay null until the matching GetNew method first runs, are swapped out when a
        /// liveness probe fails, and are reset to null by ReleaseAll.
        /// </summary>
        private Word.Application _wordApp;
        private Excel.Application _xlApp;
        private PowerPoint.Application _pptApp;

        private ID.Application _idApp;
        #endregion

        #region Workbooks

        /// <summary>
        /// The macro workbook
        /// </summary>
        public Excel.Workbook _macroBook;
        /// <summary>
        /// Like _macroBook, closed without saving by ReleaseAll, but only while an Excel
        /// application is still held.
        /// </summary>
        public Excel.Workbook _chartBook;
        #endregion

        /// <summary>
        /// Passed wherever an optional COM parameter should take its default, as in the Close calls
        /// in ReleaseAll.
        /// </summary>
        public object _missing = System.Type.Missing;
        #region Parameters declaration

        /// <summary>
        /// Booleans and interop enum values are boxed once as object so callers can pass them where
        /// the Word and Excel interop methods take object arguments.
        /// </summary>
        public object _true = true;
        public object _false = false;
        public object _saveWordFormat = Word.WdSaveFormat.wdFormatDocument;
        public object _saveWordXMLFormat = Word.WdSaveFormat.wdFormatXMLDocument;
        public object _savePDFFormat = Word.WdSaveFormat.wdFormatPDF;
        public object _saveHTMLFormat = Word.WdSaveFormat.wdFormatHTML;
        public object _findStop = Word.WdFindWrap.wdFindStop;
        public object _findContinue = Word.WdFindWrap.wdFindContinue;
        public object _collapseEnd = Word.WdCollapseDirection.wdCollapseEnd;
        public object _pageBreak = Word.WdBreakType.wdPageBreak;
        public object _collapseStart = Word.WdCollapseDirection.wdCollapseStart;
        public object _sectionBreakContinuous = Word.WdBreakType.wdSectionBreakContinuous;
        public object _columnBreak = Word.WdBreakType.wdColumnBreak;
        public object _gotoPage = Word.WdGoToItem.wdGoToPage;
        public object _gotoNext = Word.WdGoToDirection.wdGoToNext;
        public object _gotoAbsolute = Word.WdGoToDirection.wdGoToAbsolute;
        public object _autoFitFixed = Word.WdAutoFitBehavior.wdAutoFitFixed;
        public object _autoFitWindow = Word.WdAutoFitBehavior.wdAutoFitWindow;
        public object _floatOverText = Word.WdOLEPlacement.wdFloatOverText;
        public object _pasteEnhancedMetafile = Word.WdPasteDataType.wdPasteEnhancedMetafile;
        public object _unitParagraph = Word.WdUnits.wdParagraph;
        public object _unitLine = Word.WdUnits.wdLine;
        public object _quitWithoutSave = Word.WdSaveOptions.wdDoNotSaveChanges;
        public object _replaceNone = Word.WdReplace.wdReplaceNone;
        public object _saveExcelFormat2003 = Excel.XlFileFormat.xlWorkbookNormal;
        public object _saveExcelFormat2010 = Excel.XlFileFormat.xlOpenXMLWorkbook;
        public object _saveExcelFormat2010m = Excel.XlFileFormat.xlOpenXMLWorkbookMacroEnabled;
        /// <summary>
        /// PowerPoint save formats keep their enum type because PowerPoint's SaveAs takes the enum
        /// directly rather than an object.
        /// </summary>
        public PowerPoint.PpSaveAsFileType _savePPTFormat = PowerPoint.PpSaveAsFileType.ppSaveAsPresentation;
        public PowerPoint.PpSaveAsFileType _savePPTXMLFormat = PowerPoint.PpSaveAsFileType.ppSaveAsOpenXMLPresentation;
        public PowerPoint.PpSaveAsFileType _savePPTPNGFormat = PowerPoint.PpSaveAsFileType.ppSaveAsPNG;
        public object _xlShiftRight = Excel.XlInsertShiftDirection.xlShiftToRight;
        public object _xlShiftDown = Excel.XlInsertShiftDirection.xlShiftDown;

        /// <summary>
        /// Corrupt-load choices for opening a workbook: try to repair the file, or load it
        /// normally.
        /// </summary>
        public object _xlRepairFile = Excel.XlCorruptLoad.xlRepairFile;
        public object _xlNormalLoad = Excel.XlCorruptLoad.xlNormalLoad;

        public object _xlFormatFromLeftOrAbove = Excel.XlInsertFormatOrigin.xlFormatFromLeftOrAbove;

        #endregion


        /// <summary>
        /// Starts empty and is not set by any code in this class.
        /// </summary>
        public string _macroSheet = "";
        /// <summary>
        /// Nothing is acquired here; each application is fetched lazily on its first GetNew call.
        /// </summary>
        public OfficeApps()
        {

        }

        #region Apps
        /// <summary>
        /// Retrieve a new Word App from the pool
        /// </summary>
        /// <returns></returns>
        public Word.Application GetNewWordApp()
        {
            // First call for this instance: take a Word application from the manager.
            if (_wordApp == null)
            {
                _wordApp = OfficeAppManager.getNewWordApp();
            }
            else
            {
                try
                {
                    // Reading Build is only a liveness probe whose value is discarded; if the COM
                    // server has exited or crashed, the call throws COMException.
                    var temp = _wordApp.Build;
                }
                catch (COMException)
                {
                    log.Error("Word Application no longer available.  Attempting to retrieve a new one.  Please check for other errors");
                    // The dead handle is returned to the manager before a replacement is
                    // requested, so the pool can drop it.
                    OfficeAppManager.releaseWordApp(_wordApp);
                    _wordApp = OfficeAppManager.getNewWordApp();
                }
            }

            return _wordApp;
        }
        /// <summary>
        /// The Word App held by this object, taken from the pool if none is held yet
        /// </summary>
        public Word.Application WordApp { get { return GetNewWordApp(); } }
        /// <summary>
        /// Retrieve a new Excel App from the pool
        /// </summary>
        /// <returns></returns>
        public Excel.Application GetNewExcelApp()
        {
            // Same lazy-fetch and probe pattern as the Word method.
            if (_xlApp == null)
            {
                _xlApp = OfficeAppManager.getNewExcelApp();
            }
            else 
            {
                try
                {
                    // Build is read only to confirm the Excel process still answers.
                    var temp = _xlApp.Build;
                }
                catch (COMException)
                {
                    log.Error("Excel Application no longer available.  Attempting to retrieve a new one.  Please check for other errors");
                    // A dead Excel instance leaves any open _macroBook or _chartBook references
                    // pointing into the old process; they are not reopened here.
                    OfficeAppManager.releaseExcelApp(_xlApp);
                    _xlApp = OfficeAppManager.getNewExcelApp();
                }
            }
            // Returns the live instance; repeated calls reuse it rather than taking another from
            // the pool.
            return _xlApp;
        }
        /// <summary>
        /// Retrieve a new PPT App from the pool
        /// </summary>
        /// <returns></returns>
        public PowerPoint.Application GetNewPPTApp() 
        {
            // Unlike Word and Excel, PowerPoint goes through the manager's singleton instance, and
            // the probe below runs even straight after a fresh fetch.
            if (_pptApp == null)
            {
                _pptApp = OfficeAppManager.getInstance().getNewPPTApp();
            }
            // A fresh application that fails the probe is released and fetched again, once.
            try
            {
                var temp = _pptApp.Build;
            }
            catch (COMException)
            {
                log.Error("PowerPoint Application no longer available.  Attempting to retrieve a new one.  Please check for other errors");
                // All pooled PowerPoint applications are released, not only this one, then the
                // local reference is passed to NAR before a new one is taken.
                OfficeAppManager.getInstance().releaseAllPPTApp();
                OfficeHelper.NAR(_pptApp);
                _pptApp = OfficeAppManager.getInstance().getNewPPTApp();
            }
                return _pptApp;
        }
        /// <summary>
        /// InDesign follows the Word and Excel pattern but reads Version as its liveness probe.
        /// </summary>
        public ID.Application GetNewInDesignApp()
        {
            if (_idApp == null)
            {
                _idApp = OfficeAppManager.getInstance().getNewInDesignApp();
            } else
            {
                try
                {
                    string ver = _idApp.Version;
                }
                catch (COMException)
                {
                    log.Error("InDesign Application no longer available.  Attempting to retrieve a new one.  Please check for other errors");
                    // The release call takes no argument, so the manager decides which InDesign
                    // instance to free.
                    OfficeAppManager.getInstance().releaseInDesignApp();
                    OfficeHelper.NAR(_idApp);
                    _idApp = OfficeAppManager.getInstance().getNewInDesignApp();
                }
            }
            // Null only if the manager itself returned null.
            return _idApp;
        }


        #endregion
        #region Workbooks
        
        /// <summary>
        /// Open the macro workbook, and hold the reference
        /// </summary>
        /// <param name="tenancyCd"></param>
        public void OpenMacroBook(string tenancyCd)
        {
            // Later calls return at once while _macroBook is held.
            log.Debug("Opening Macro Book");

            // Open the setting file
            if (_macroBook == null)
            {

                // The macro file lives directly under the tenancy's local root path.
                string MacroFilePath = JalriNia.Utility.IOHelper.PathCombine(JalriNia.Settings.ConfigurationHelper.GetLocalRootPath(tenancyCd),"JALVOROMacro.xls");

                // Checked before touching Excel, so a missing file surfaces as
                // FileNotFoundException, which is thrown outside the try and so is not wrapped.
                if (!System.IO.File.Exists(MacroFilePath))
                {
                    log.Error("JALVORO Macro file not found: " + MacroFilePath);
                    throw new System.IO.FileNotFoundException("JALVORO Macro file not found: " + MacroFilePath);
                }

                // Declared outside the try so the finally block can release the collection even
                // when opening fails.
                Excel.Workbooks workbookElements = null;
               
                // Any failure while opening is first handed to RestartHelper, then rethrown as
                // MidalinFatalException with the message kept.
                try
                {
                    // May replace a dead Excel instance before the workbook is opened.
                    Excel.Application XlApp = GetNewExcelApp();
                    workbookElements = XlApp.Workbooks;

                    // Only the workbook reference is kept; the Workbooks collection used to reach
                    // it is released below.
                    _macroBook = OfficeHelper.OpenWorkbook(this, MacroFilePath, workbookElements, true);
                }
                catch (Exception ex)
                {
                    // The full exception goes to the log, since the rethrown exception carries
                    // only the message.
                    log.Error("Exception opening VBA Macros:" + ex.Message, ex);

                    RestartHelper.CheckForOfficeError(ex);

                    throw new JalriNia.Utility.MidalinFatalException("Exception opening VBA Macros:" + ex.Message);
                }
                finally
                {
                    // Runs on success and failure alike; releasing the collection reference does
                    // not close _macroBook.
                    if (workbookElements != null)
                    {
                        OfficeHelper.NAR(workbookElements);
                        workbookElements = null;
                    }
                }
            }

        }

        #endregion
        /// <summary>
        /// Close all apps, and cleanup
        /// </summary>
        public void ReleaseAll()
        {
            // Order matters: documents are closed before the application that owns them is
            // released.
            log.Debug("Releasing All Apps.");
            if (_wordApp != null)
            {
                // Word documents are not tracked here, so only the application is returned.
                OfficeAppManager.releaseWordApp(_wordApp);
                _wordApp = null;
            }
            if (_xlApp != null)
            {
                // Both workbooks are handled only when _xlApp is set; with no Excel application
                // held they are left untouched.
                if (_macroBook != null)
                {
                    // Close(false) discards unsaved changes; the global mutex serialises this call
                    // with other code locking the same mutex, and a COMException is logged so that
                    // NAR and the release below still run.
                    try { lock (ThreadLockHelper.Instance.GetGlobalMutex()) { _macroBook.Close(false, _missing, _missing); } }
                    catch (COMException ex) { log.Error("Could not close Macro Book: " + ex.Message, ex); }
                    OfficeHelper.NAR(_macroBook);
                    _macroBook = null;
                }
                if (_chartBook != null)
                {
                    try { lock (ThreadLockHelper.Instance.GetGlobalMutex()) { _chartBook.Close(false, _missing, _missing); } }
                    catch (COMException ex) { log.Error("Could not close Chart Book: " + ex.Message, ex); }
                   
                    OfficeHelper.NAR(_chartBook);
                    _chartBook = null;
                }
                // Released only after both workbooks are closed and cleared.
                OfficeAppManager.releaseExcelApp(_xlApp);
                _xlApp = null;
            }

            if (_pptApp != null)
            {
                if (_pptPres != null)
                {
                    // Closed under the same global mutex as the workbooks.
                    lock (ThreadLockHelper.Instance.GetGlobalMutex()) { _pptPres.Close(); }
                    OfficeHelper.NAR(_pptPres);
                    _pptPres = null;
                }

                // Manager-level release; no application reference is passed.
                OfficeAppManager.getInstance().releasePPTApp();
                _pptApp = null;
            }
            if (_idApp != null)
            {
                // Like the PowerPoint release, the manager picks the instance to free.
                OfficeAppManager.getInstance().releaseInDesignApp();
                _idApp = null;
            }
        }
        /// <summary>
        /// The task PPT presentation
        /// </summary>
        public PowerPoint.Presentation _pptPres;
    }
}
