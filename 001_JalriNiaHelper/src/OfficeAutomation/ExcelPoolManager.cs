/*
 * Supplies the Excel-specific hooks for ObjectPoolManager: how to create an Excel application, how
 * to set it up for unattended use, the key that identifies it, and when it may be shut down. One
 * shared instance is created on first request. An instance is quit only when it has no open
 * workbooks. Any COM failure during shutdown is treated as a dead instance and reported as
 * destroyed.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using log4net;
using Excel = Microsoft.Office.Interop.Excel;

namespace JalriNia.Helper.OfficeAutomation
{
    public sealed class ExcelPoolManager : ObjectPoolManager
    {
        private static ExcelPoolManager _instance = null;
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); 
        
        protected override string APP_NAME
            {
                get
                {
                    return "EXCEL";
                }
            }
        
        /// <summary>
        /// Double-checked locking: the outer check skips the lock once the instance exists, and the
        /// inner check stops two threads that both saw null from creating two managers.
        /// </summary>
        public static ExcelPoolManager GetSingleInstance()
        {
            if (_instance == null)
            {
                lock (_syncRoot)
                {
                    if (_instance == null)
                    {
                        _instance = new ExcelPoolManager();
                    }
                }
            }
            return _instance;
        }

        protected override object GetBasicInstance()
        {
            return new Microsoft.Office.Interop.Excel.ApplicationClass();
        }

        protected override object GetObjectInstance(out int pid)
        {
            if (log.IsDebugEnabled) log.Debug("Getting Excel Instance");
            // The cast assumes the base method returns an Excel.Application for "excel"; any other
            // object throws InvalidCastException here.
            Excel.Application app = (Excel.Application)GetObjectAndPID("excel", out pid);
            app.Visible = true;
            // Suppressing Excel's prompts keeps automated calls from waiting on a dialog that
            // nobody will answer.
            app.DisplayAlerts = false;
            //Keep screen updating switched on for the automated instance.
            app.ScreenUpdating = true;
            return app;
        }

        protected override string GetObjectHashCode(object obj)
        {
            Excel.Application app = (Excel.Application)obj;
            // The instance's window handle, written as a decimal string, is the key that
            // identifies it.
            return app.Hwnd.ToString();
        }

        protected override bool DestroyObjectInstance(PoolObject obj)
        {
            if (log.IsDebugEnabled) log.Debug("Trying to Destroy Excel Instance");
            bool isDestroyed = false;
            Excel.Application app = null;
            Excel.Workbooks workbooks = null;
            try
            {
                app = (Excel.Application)obj.Object;
                workbooks = app.Workbooks;
                // If any workbook is open, the method returns false and the instance is left
                // running.
                if (workbooks.Count == 0)
                {
                    // The Workbooks wrapper is released and set to null before quitting, so the
                    // finally block does not release it a second time.
                    OfficeHelper.NAR(workbooks);
                    workbooks = null;
                    // Quitting runs under the global mutex, so it cannot overlap other code that
                    // takes the same lock.
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        if (log.IsDebugEnabled) log.Debug("Quitting Excel Instance");
                        app.UseSystemSeparators = true;
                        app.Quit();
                        OfficeHelper.NAR(app);
                        app = null;
                    }
                    isDestroyed = true;
                }
                else
                {
                    if (log.IsDebugEnabled) log.Debug("Did not destroy Excel Instance as it has open documents (" + workbooks.Count + ")");
                }
            }
            catch(COMException ex)
            {
                //try to clean-up
                log.Error("Error removing Excel Instance from pool.  Assume it's dead.:" + ex.Message);
                // The instance is reported destroyed so the pool stops using it. app is still null
                // here if the failure came from reading obj.Object.
                OfficeHelper.NAR(app);
                RestartHelper.CheckForOfficeError(ex);
                app = null;
                isDestroyed = true;
            }
            finally
            {
                // This release runs only when the workbooks were not already released above, that
                // is, on the open-workbooks path or after a COM failure.
                if (workbooks != null)
                {
                    OfficeHelper.NAR(workbooks);
                    workbooks = null;
                }
            }
            return isDestroyed;
        }
    }
}
