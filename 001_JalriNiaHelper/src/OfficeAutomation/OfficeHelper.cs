/*
 * Drives Excel through COM interop to run chart-formatting VBA macros held in a tenant's macro
 * workbook. PrepareVBA gathers the macro names from every component that has VBA and looks each
 * one up in the macro book's wbkMacro component. It then adds a new standard module with one
 * wrapper function per macro it found, stores that module's name in msApps._macroSheet, and marks
 * missing names in place with "$" or "%". RunVBA opens or reuses the chart workbook through
 * OpenWorkbook, takes the first chart on each component's sheet and calls RunMacro, which runs the
 * wrapper through Application.Run and returns any error text. Wrapper names end in the current
 * thread's hash code, so RunVBA only finds wrappers that PrepareVBA made on the same thread. Most
 * COM calls are made under one global mutex, and COM references are released with NAR.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using Microsoft.Office.Interop.Excel;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using JalriNia.Settings;
using Microsoft.Vbe.Interop;
using JalriNia.Utility;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DC = DocumentFormat.OpenXml.Drawing.Charts;
using A = DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using System.IO.Packaging;
using System.Drawing.Imaging;
using JalriNia.Domain;
using System.Web;
using System.Data;
using log4net;
using System.Data.SqlClient;
using System.Messaging;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        /// <summary>
        /// The static initializer runs inside the type's static constructor, so DeclaringType gives
        /// OfficeHelper as the logger name.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Releases a runtime-callable wrapper fully by calling ReleaseComObject until its count
        /// reaches zero, so Excel can free the object. Null and non-COM objects are ignored, and
        /// any exception from the release is swallowed.
        /// </summary>
        public static void NAR(object COMObj)
        {
            if (COMObj != null)
            {
                try
                {
                    try
                    {
                        if (Marshal.IsComObject(COMObj))
                        {
                            while (Marshal.ReleaseComObject(COMObj) > 0) ;
                        }
                    }
                    catch
                    {
                    }
                }
                finally
                {
                    // This clears only the local parameter, which is why call sites also set their
                    // own variables to null after calling NAR.
                    COMObj = null;
                }
            }
        }

        /// <summary>
        /// Must run before RunVBA for the same components, because the "$" and "%" marks it writes
        /// into each style's VBScripts list are what RunVBA reads to decide whether to run or
        /// report each macro. If no component lists a macro, it does nothing.
        /// </summary>
        public static void PrepareVBA(OfficeApps msApps, string tenancyCd, List<DRAROVIOComponent> compList)
        {
            List<string> macroList = new List<string>();

            foreach (DRAROVIOComponent drarovioChartType in compList.Where(c => c.hasVBA))
            {
                foreach (string scriptName in ((DRAROVIOChartStyle)drarovioChartType.ComponentStyle).Default.VBScripts)
                {
                    // Duplicates are skipped so each wrapper is generated once; for example, two
                    // charts that both list FormatAxis yield a single FormatAxis wrapper.
                    if (!macroList.Contains(scriptName)) macroList.Add(scriptName);
                }
            }
            bool FOUND;
            int i;
            string SCRIPT;
            if (macroList.Count > 0)
            {
                List<string> macrosNotfound = new List<string>();
                // The hash becomes a suffix on each wrapper name, so threads that share the macro
                // book get separate functions; for example, FormatAxis on a thread hashing to 12
                // becomes FormatAxis12.
                int threadHash = Thread.CurrentThread.GetHashCode();
                StringBuilder sbMacroCode = new StringBuilder();
                VBProject objVBProject = null;
                VBComponents objVBComponents = null;
                VBComponent objVBComponent = null;
                CodeModule objVBDefCodeModule = null;
                bool bolModuleExists = false;
                vbext_ProcKind procKind;

                try
                {
                    // Every VBE and Excel call in this block runs under the process-wide mutex
                    // that OpenWorkbook and RunMacro also take.
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        msApps.OpenMacroBook(tenancyCd);
                        objVBProject = msApps._macroBook.VBProject;
                        objVBComponents = objVBProject.VBComponents;

                        // VBComponents is 1-based. Components that don't match are released as the
                        // loop goes on, so only the wbkMacro component stays held in
                        // objVBComponent.
                        for (int i1 = 1; i1 <= objVBComponents.Count; i1++)
                        {
                            objVBComponent = objVBComponents.Item(i1);
                            if (objVBComponent.Name == "wbkMacro")
                            {
                                bolModuleExists = true;
                                break;
                            }
                            else
                            {
                                NAR(objVBComponent);
                                objVBComponent = null;
                            }
                        }

                        if (bolModuleExists)
                        {
                            objVBDefCodeModule = objVBComponent.CodeModule;

                            foreach (string macroName in macroList)
                            {
                                FOUND = false;
                                for (i = objVBDefCodeModule.CountOfDeclarationLines + 1; i < objVBDefCodeModule.CountOfLines; )
                                {
                                    SCRIPT = objVBDefCodeModule.get_ProcOfLine(i, out procKind);
                                    if (SCRIPT.ToLower() == macroName.ToLower())
                                    {
                                        FOUND = true;
                                        break;
                                    }
                                    i = i + objVBDefCodeModule.get_ProcCountLines(SCRIPT, procKind);
                                }
                                if (FOUND)
                                {
                                    // Each wrapper passes the chart to wbkMacro.<macro>. It
                                    // returns an empty string on success, or the error
                                    // description, number and source when an error is trapped, so
                                    // VBA failures come back as text instead of COM exceptions.
                                    sbMacroCode.Append("\nPublic Function " + macroName + threadHash + "(cht As Excel.Chart) As String");
                                    sbMacroCode.Append("\n  On Error GoTo errTrap:");
                                    sbMacroCode.Append("\n  wbkMacro." + macroName + " cht");
                                    sbMacroCode.Append("\n  " + macroName + threadHash + " = \"\"");
                                    sbMacroCode.Append("\n  Exit Function");
                                    sbMacroCode.Append("\nerrTrap:");
                                    sbMacroCode.Append("\n  " + macroName + threadHash + " = Err.Description + \" (\" + Format$(Err.Number) + \") \" + \" in \" + Err.Source");
                                    sbMacroCode.Append("\nEnd Function");
                                    sbMacroCode.Append("\n");
                                }
                                else
                                {
                                    macrosNotfound.Add(macroName);
                                }
                            }

                            // A module is added only when at least one wrapper was built. The
                            // wbkMacro reference is released first because the variable is about
                            // to hold the new component.
                            if (sbMacroCode.Length > 0)
                            {
                                if (objVBComponent != null) NAR(objVBComponent);
                                objVBComponent = null;
                                objVBComponent = objVBComponents.Add(vbext_ComponentType.vbext_ct_StdModule);
                                objVBDefCodeModule = objVBComponent.CodeModule;
                                objVBDefCodeModule.InsertLines(objVBDefCodeModule.CountOfLines + 1, sbMacroCode.ToString());
                                // RunMacro qualifies its call with this module name, so wrappers
                                // are looked up here and not in wbkMacro.
                                msApps._macroSheet = objVBDefCodeModule.Name;
                            }
                        }
                    }
                    // Runs outside the lock, and edits the style lists in place. "$" marks every
                    // name when wbkMacro is absent, and "%" marks only the names that wbkMacro
                    // lacks.
                    foreach (DRAROVIOComponent drarovioChartType in compList.Where(c => c.hasVBA))
                    {
                        List<string> listMacroScripts = ((DRAROVIOChartStyle)drarovioChartType.ComponentStyle).Default.VBScripts;
                        for (int i1 = 0; i1 < listMacroScripts.Count; i1++)
                        {
                            if (!bolModuleExists)
                            {
                                listMacroScripts[i1] = "$" + listMacroScripts[i1];
                            }
                            else if (macrosNotfound.Contains(listMacroScripts[i1]))
                            {
                                listMacroScripts[i1] = "%" + listMacroScripts[i1];
                            }
                        }
                    }
                }
                finally
                {
                    // Releases the VBE objects from innermost to outermost, whether or not the
                    // lookup succeeded.
                    if (objVBDefCodeModule != null)
                    {
                        NAR(objVBDefCodeModule);
                        objVBDefCodeModule = null;
                    }
                    if (objVBComponent != null)
                    {
                        NAR(objVBComponent);
                        objVBComponent = null;
                    }        
                    if (objVBComponents != null)
                    {
                        NAR(objVBComponents);
                        objVBComponents = null;
                    }
                    if (objVBProject != null)
                    {
                        NAR(objVBProject);
                        objVBProject = null;
                    }     
                }
            }
        }

        /// <summary>
        /// Opens filePath under the global mutex, retrying a failed open up to ten times at
        /// five-second intervals. After any failure, the CorruptLoad argument changes from
        /// msApps._xlNormalLoad to msApps._xlRepairFile, so later attempts ask Excel to repair the
        /// file.
        /// </summary>
        public static Workbook OpenWorkbook(JalriNia.Helper.OfficeAutomation.OfficeApps msApps, string filePath, Workbooks xlBooks, Boolean readOnly)
        {
            Workbook workbook = null;
            COMException lastException = null;
            object repairXLS = msApps._xlNormalLoad;

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                workbook = Retryable.Execute<Workbook>(() =>
                    {
                        try
                        {
                            // The arguments are positional for Workbooks.Open: links are not
                            // updated, the read-only recommendation is ignored, Editable is off,
                            // and the final argument is CorruptLoad.
                            return xlBooks.Open(filePath, MsoTriState.msoFalse, readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse, msApps._missing, msApps._missing, msApps._missing, MsoTriState.msoTrue, msApps._missing, msApps._missing, MsoTriState.msoFalse, msApps._missing, msApps._missing, msApps._missing, msApps._missing, repairXLS);
                        }
                        catch (COMException comEx)
                        {
                            // The exception is kept before rethrowing so the failure handler can
                            // pass the last COM error to RestartHelper.
                            lastException = comEx;
                            throw;
                        }
                    },
                    RetryableFactory.Factory()
                    .Attempt(10)
                    .Every(5000)
                    .IgnoreOn(typeof(COMException))
                    .OnException(() =>
                    {
                        log.WarnFormat("Could not open Workbook {0}, attempting repairing.", filePath);
                        repairXLS = msApps._xlRepairFile;
                    })
                    .OnFailure(() => {
                        log.ErrorFormat("Error opening Workbook {0}.", filePath);
                        RestartHelper.CheckForOfficeError(lastException);
                    }));
            }

            return workbook;
        }

        /// <summary>
        /// Runs every non-marked macro of each component against the first chart on that
        /// component's sheet and records macro errors on the component. It returns the result of
        /// the last macro it ran. When keepOpen is true, the workbook stays cached in
        /// msApps._chartBook for the next call. Otherwise it is saved, closed and released.
        /// </summary>
        public static String RunVBA(OfficeApps msApps, string filePath, DRAROVIOComponent drarovioCompX, List<DRAROVIOComponent> drarovioComps, Boolean keepOpen)
        {
            string excelResult = "";
            Microsoft.Office.Interop.Excel.Application xlApp = msApps.GetNewExcelApp();
            Workbooks xlBooks = null;
            Workbook workbook = null;
            Worksheet xlSheet = null;
            ChartObjects xlChartObjects = null;
            ChartObject xlChart = null;
            Microsoft.Office.Interop.Excel.Chart xlChartChart = null;

            try
            {
                // A workbook kept open by an earlier call is reused instead of opening filePath
                // again.
                if (msApps._chartBook != null)
                {
                    workbook = msApps._chartBook;
                }
                else
                {
                    xlBooks = xlApp.Workbooks;
                    workbook = OfficeHelper.OpenWorkbook(msApps, filePath, xlBooks, false);
                    msApps._chartBook = workbook;
                }
                // With no component list, the single component is assumed to have its chart on the
                // sheet named Data.
                if (drarovioComps == null)
                {
                    drarovioCompX.XLSheetName = "Data";
                    drarovioComps = new List<DRAROVIOComponent> { drarovioCompX };
                }

                foreach (DRAROVIOComponent drarovioComp in drarovioComps)
                {
                    xlSheet = (Worksheet)workbook.Worksheets[drarovioComp.XLSheetName];
                    // Passing a missing argument returns the whole ChartObjects collection, and
                    // only its first chart is used.
                    xlChartObjects = (ChartObjects)xlSheet.ChartObjects(msApps._missing);
                    xlChart = (ChartObject)xlChartObjects.Item(1);
                    xlChartChart = xlChart.Chart;

                    foreach (string macroName in ((DRAROVIOChartStyle)drarovioComp.ComponentStyle).Default.VBScripts)
                    {
                        // A "$" or "%" prefix comes from PrepareVBA, and such names are reported
                        // instead of run; Substring(1) removes the mark for the message.
                        if (!macroName.StartsWith("$"))
                        {
                            if (!macroName.StartsWith("%"))
                            {
                                try
                                {
                                    excelResult = RunMacro(msApps._macroSheet, macroName, xlApp, xlChartChart);
                                    if (excelResult != "")
                                    {
                                        log.Warn("VBA Error for chart " + drarovioComp.Name + ": " + excelResult);

                                        // When VerboseErrorMessages is set to "0", the component
                                        // receives only a timestamped generic message. The detail
                                        // still goes to the log.
                                        if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                                        {
                                            drarovioComp.AddNewError("Macro error " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                        }
                                        else
                                        {
                                            drarovioComp.AddNewError(excelResult);
                                        }
                                    }
                                }
                                catch (Exception ex)
                                {
                                    log.Error("Exception running VBA Macro (" + macroName + ") for " + filePath + ":" + ex.Message, ex);
                                    if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                                    {
                                        drarovioComp.AddNewError("Macro error " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                    }
                                    else
                                    {
                                        drarovioComp.AddNewError("Exception running VBA Macro " + macroName);
                                    }
                                    // A failing macro is logged and recorded, and the remaining
                                    // macros still run.
                                    RestartHelper.CheckForOfficeError(ex);
                                }
                            }
                            else
                            {
                                log.Warn("Exception running VBA Macro (" + macroName.Substring(1) + ") for " + filePath + ". Macro " + macroName.Substring(1) + " not found in wbkMacro in JALVOROMacro workbook");
                                if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                                {
                                    drarovioComp.AddNewError("Macro error " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                }
                                else
                                {
                                    drarovioComp.AddNewError("VBA Macro " + macroName.Substring(1) + " not found in wbkMacro in JALVOROMacro workbook");
                                }

                            }
                        }
                        else
                        {
                            log.Warn("Exception running VBA Macro (" + macroName.Substring(1) + ") for " + filePath + ". No worksheet wbkMacro found in JALVOROMacro workbook.");
                            if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                            {
                                drarovioComp.AddNewError("Macro error " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                            }
                            else
                            {
                                drarovioComp.AddNewError("No worksheet wbkMacro found in JALVOROMacro workbook");
                            }
                            // A "$" mark means wbkMacro was missing, so every name in this list
                            // carries it. Breaking here records one error per component instead of
                            // one per macro.
                            break;
                        }
                    }
                }

                // The workbook is saved only when it will be closed. A kept-open workbook is saved
                // by a later call made with keepOpen false.
                if (!keepOpen) workbook.Save();
            }
            catch (Exception ex)
            {
                log.Error("Exception running VBA Macros for " + filePath + ":" + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
                // Forces the finally block to close the workbook, which is left cached no longer,
                // before the error is rethrown as non-fatal.
                keepOpen = false;
                throw new MidalinNonFatalException("Exception running VBA Macros for " + filePath + ":" + ex.Message);
            }
            finally
            {
                if (workbook != null && !keepOpen)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        // Closing passes SaveChanges false; any save has already happened in the
                        // try block.
                        workbook.Close(false, msApps._missing, msApps._missing);
                    }
                    // The cached _chartBook is released and cleared as well, so the next call
                    // opens the file again.
                    NAR(workbook); workbook = null;
                    if (msApps._chartBook != null)
                    {
                        NAR(msApps._chartBook);
                        msApps._chartBook = null;
                    }
                }
                // The chart-related references from the last loop pass are released whether the
                // run succeeded or failed.
                if (xlBooks != null) { NAR(xlBooks); xlBooks = null; }
                if (xlChart != null) { NAR(xlChart); xlChart = null; }
                if (xlChartObjects != null) { NAR(xlChartObjects); xlChartObjects = null; }
                if (xlSheet != null) { NAR(xlSheet); xlSheet = null; }
                if (xlChartChart != null) { NAR(xlChartChart); xlChartChart = null; }
            }
            return excelResult;
        }

        /// <summary>
        /// Calls Application.Run late-bound on the per-thread wrapper with the chart as its
        /// argument. An empty result means success. Non-empty text is error detail with "." and the
        /// macro name appended; for example, description "Type mismatch" and number 13 give text
        /// starting "Type mismatch (13)  in ", then the source, then ".FormatAxis".
        /// </summary>
        private static string RunMacro(string macroSheet, string macroName, object oApp, Microsoft.Office.Interop.Excel.Chart chtX)
        {
            string resValue = "";
            // This must produce the same suffix PrepareVBA used on this thread, or the wrapper
            // name will not resolve.
            int threadHash = Thread.CurrentThread.GetHashCode();

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                object[] Parameters = new Object[2];
                // Workbook-qualified so Excel runs the per-thread wrapper in the module PrepareVBA
                // added. It only resolves if the macro book is loaded as JALVOROMacro.xls.
                Parameters[0] = "JALVOROMacro.xls!" + macroSheet + "." + macroName + threadHash;
                Parameters[1] = chtX;
                object res = oApp.GetType().InvokeMember("Run", System.Reflection.BindingFlags.InvokeMethod, null, oApp, Parameters);
                resValue = (string)res;

                // A null result from Run is treated as success.
                if (resValue == null) resValue = "";
                if (resValue != "") resValue = resValue + "." + macroName;
            }
            return resValue;
        }
    }
}
