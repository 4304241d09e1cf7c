/*
 * Builds an Excel workbook for a report with one worksheet per rendered component, then finishes
 * the saved file through Office automation and converts it to the requested output.
 * CreateReportDocument walks sections, their areas and their components. ProcessComponentList
 * filters and logs each component before ProcessComponent prepares its data, adds a sheet and
 * dispatches to the chart, text, grid or imported-file renderer. A sheet counter passed by
 * reference and the row counter in the shared report details carry state between these calls.
 * Rendering failures are caught per component and written to that component's sheet as warnings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.Diagnostics;
using A = DocumentFormat.OpenXml.Drawing;
using D = DocumentFormat.OpenXml.Drawing.Diagrams;
using Spreadsheet = DocumentFormat.OpenXml.Spreadsheet;
using Word = Microsoft.Office.Interop.Word;
using log4net;
using System.Reflection;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Utility;
using JalriNia.Settings;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper
{
    public class ExcelReportRenderer : AbstractReportRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #region Constructors

        public ExcelReportRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {            
        }

        #endregion

       
        /// <summary>
        /// sectionNo -1 renders every section; any other value renders only the section at that
        /// 1-based position. Each section's area component lists are rendered before the section's
        /// own list. The method returns null.
        /// </summary>
        public override RenderLogHelper.RenderLog CreateReportDocument(string reportFilePath, int sectionNo, bool replaceVars, GeneralDAO dao, OfficeApps msApps)
        {
            log.Debug(String.Format("Entering {0} with parameters: [reportFilePath={1}], [sectionNo={2}], [replaceVars={3}]",
                                MethodBase.GetCurrentMethod().Name,
                                reportFilePath.ToString(), sectionNo.ToString(), replaceVars.ToString()));
            uint shtIdx = 0;
            // The using block disposes the spreadsheet before the Office steps below open the file
            // at reportFilePath.
            using (SpreadsheetDocument ssDoc = SpreadsheetHelper.CreateEmptyExcelDocument(reportFilePath))
            {
                if (_reportDetails.RDOStyle.SecList != null)
                {
                    int sectionCounter = 0;
                    foreach (DRAROVIOSection drarovioSection in _reportDetails.RDOStyle.SecList)
                    {
                        sectionCounter++;
                        if (sectionNo == -1 || sectionNo == sectionCounter)
                        {
                            if (log.IsInfoEnabled)
                            {
                                log.Info("Processing Section " + sectionCounter + " of " + _reportDetails.RDOStyle.SecList.Count);
                            }
                            if (drarovioSection.AreaList != null)
                            {
                                foreach (DRAROVIOArea drarovioArea in drarovioSection.AreaList)
                                {
                                    ProcessComponentList(ssDoc, drarovioArea.ComList, dao, ref shtIdx, msApps);
                                }
                            }
                            ProcessComponentList(ssDoc, drarovioSection.ComList, dao, ref shtIdx, msApps);
                        }
                    }
                    // Cell styles are inserted once, after every selected section has been
                    // rendered.
                    SpreadsheetHelper.InsertCellStyles(ssDoc, _reportDetails);
                }
                else
                {
                    // A report with a null section list fails with MidalinFatalException before
                    // any sheet is added.
                    log.Error("No report sections found for report:" + _reportDetails);
                    throw new MidalinFatalException("No report sections found for report:" + _reportDetails);
                }
                // A workbook with no rendered component still gets one empty Sheet1, so the file
                // has at least one sheet.
                if (shtIdx == 0)
                {
                    shtIdx++;
                    SpreadsheetHelper.AddSheetToWorkbook(ssDoc.WorkbookPart, shtIdx, "Sheet1");
                }
            }
            // Each post-processing step runs only when rendering queued work for it; charts with
            // VBA, for example, add themselves to XLVBAComponents. The flag tells CloseChartBook
            // whether any step ran, and the finally block calls it even when a step throws.
            bool hasGeneratedBooks = false;
            try
            {
                if (_reportDetails.XLTitleComponents.Count > 0)
                {
                    OfficeHelper.DoChartTitle(msApps, reportFilePath, null,
                     _reportDetails.XLTitleComponents, true);
                    hasGeneratedBooks = true;
                }
                if (_reportDetails.XLLegendComponents.Count > 0)
                {
                    OfficeHelper.FindLegendSize(msApps, reportFilePath, null,
                     _reportDetails.XLLegendComponents, true);
                    hasGeneratedBooks = true;
                }
                if (_reportDetails.XLVBAComponents.Count > 0)
                {
                    OfficeHelper.RunVBA(msApps, reportFilePath, null,
                     _reportDetails.XLVBAComponents, true);
                    hasGeneratedBooks = true;
                }
                if (_reportDetails.XLGridColumns.Count > 0)
                {
                    OfficeHelper.AdjustXLColumns(msApps, reportFilePath,
                     _reportDetails.XLGridColumns, true);
                    hasGeneratedBooks = true;
                }
            }
            finally
            {
                OfficeHelper.CloseChartBook(msApps, hasGeneratedBooks);
            }
            return null;
        }

        /// <summary>
        /// shtIdx is shared by reference with CreateReportDocument, so sheet numbering continues
        /// across areas and sections. A null list renders nothing.
        /// </summary>
        private void ProcessComponentList(SpreadsheetDocument ssDoc, List<DRAROVIOComponent> drarovioCompList, GeneralDAO dao, ref uint shtIdx, OfficeApps msApps)
        {
            log.Debug(String.Format("Entering {0} with parameters: [drarovioCompList={1}], [shtIdx={2}],",
                                MethodBase.GetCurrentMethod().Name,
                                (drarovioCompList != null ? drarovioCompList.Count : 0).ToString(), shtIdx.ToString()));
            int compNo = 0;
            string logEntry;
            if (drarovioCompList != null)
            {
                foreach (DRAROVIOComponent drarovioComp in drarovioCompList)
                {
                    // Table-of-contents and TemplateData components get no sheet at all in Excel
                    // output.
                    if (drarovioComp.Type != "TableOfContents"
                        && drarovioComp.Type != "TOC"
                        && drarovioComp.Type != "TemplateData")
                    {
                        // The ++_reportDetails.CurrentCompNo inside this format call is what
                        // advances the report-wide counter. Skipped table-of-contents and
                        // TemplateData entries never advance it or compNo, but drarovioCompList.Count
                        // still includes them.
                        logEntry = String.Format("Rendering Component {0} of {1} in {2}, {3} of {4} in report: {5}",
                          ++compNo, drarovioCompList.Count, CommonConstants.RegionType.ET_COMP.ToString(), ++_reportDetails.CurrentCompNo,
                          _reportDetails.TotalComponents, drarovioComp.Name);
                        if (dao != null)
                        {
                            dao.LogComponentLogToDB(_reportDetails, logEntry);
                        }
                        if (log.IsInfoEnabled)
                        {
                            log.Info(logEntry);
                        }

                        ProcessComponent(ssDoc, drarovioComp, ref shtIdx, msApps, dao);
                    }
                }
            }
        }

        /// <summary>
        /// Chart components load their data here, keyed by the sheet name set just before. Text,
        /// Grid, TOC and Raw need no preparation. Any other type throws MidalinFatalException, and
        /// because ProcessComponent calls this outside its try block, that exception propagates
        /// instead of becoming a sheet warning.
        /// </summary>
        public void PreprocessComponent(DRAROVIOComponent drarovioComp)
        {
            log.Debug(String.Format("Entering {0} with parameters: [drarovioComp={1}]",
                                MethodBase.GetCurrentMethod().Name,
                                drarovioComp.ToString()));
            switch (drarovioComp.Type)
            {
                case "BarChart":
                case "ColumnChart":
                case "LineChart":
                case "PieChart":
                case "ScatterChart":
                case "StockChart":
                    ChartRenderer.GetChartData(drarovioComp, _reportDetails, drarovioComp.XLSheetName);
                    break;
                case "Text":
                case "Grid":
                case "TableOfContents":
                case "TOC":
                case "Raw":
                    break;
                default:
                    log.Error("Component of unknown type:" + drarovioComp.Type + " in report " + _reportDetails);
                    throw new MidalinFatalException(
                         "Component of unknown type:" + drarovioComp.Type + " in report " + _reportDetails);
            }
        }

        private void ProcessComponent(SpreadsheetDocument ssDoc, DRAROVIOComponent drarovioComp, ref uint shtIdx, OfficeApps msApps, GeneralDAO dao)
        {
            log.Debug(String.Format("Entering {0} with parameters: [shtIdx={1}]",
                    MethodBase.GetCurrentMethod().Name, shtIdx.ToString()));
            // The restart check runs before a sheet is added for the component.
            RestartHelper.CheckForRestart();
            shtIdx++;
            // The sheet name is fixed before PreprocessComponent, because chart data loading
            // receives it.
            drarovioComp.XLSheetName = UtilityHelper.GetUniqueXLSheetName(drarovioComp);
            PreprocessComponent(drarovioComp);
            WorksheetPart partWorksheet = SpreadsheetHelper.AddSheetToWorkbook(ssDoc.WorkbookPart, shtIdx, drarovioComp.XLSheetName);

            // Rows restart at 1 on every new sheet, and the renderers advance this counter as they
            // write.
            _reportDetails.CurrrentXLRow = 1;

            if ((drarovioComp.ComponentData != null) && drarovioComp.ComponentData.HasCautions)
            {
                _reportDetails.HasCautions = true;
            }

            List<string> errorList = new List<string>();
            // Warnings are written at the top of the sheet only when ErrorMessageFlag is 1.
            // HasWarnings is set only if the helper reports that it wrote one.
            if ((drarovioComp.ComponentData != null) && drarovioComp.ComponentData.HasWarnings
                        && _reportDetails.ErrorMessageFlag == 1)
            {
                bool hasWarning = SpreadsheetHelper.InsertRedWarnings(partWorksheet, drarovioComp, _reportDetails, 1);
                if (hasWarning)
                {
                    _reportDetails.HasWarnings = true;
                }
            }

            // Any exception from a renderer, fatal ones included, is logged and kept as a message
            // for the sheet. CheckForOfficeError is given the exception, and the report is marked
            // as having warnings.
            try
            {
                switch (drarovioComp.Type)
                {
                    case "BarChart":
                    case "ColumnChart":
                    case "LineChart":
                    case "PieChart":
                    case "ScatterChart":
                    case "StockChart":
                        ChartRenderer.CreateChart(ssDoc, partWorksheet, drarovioComp
                            , _imageParts, _resourceCache, _reportDetails, msApps);
                        if (drarovioComp.hasVBA)
                        {
                            _reportDetails.XLVBAComponents.Add(drarovioComp);
                        }
                        break;
                    case "Text":
                        ExcelTextRenderer.RenderText(ssDoc.WorkbookPart, partWorksheet
                            , drarovioComp, _reportDetails, _resourceCache, _imageParts,
                            msApps);
                        break;
                    case "Grid":
                        ExcelGridRenderer.RenderGrid(partWorksheet, drarovioComp,
                            _reportDetails, _resourceCache, _imageParts,
                            msApps);
                        break;
                    case "TableOfContents":
                    case "TOC":
                        //No table of contents for ExcelRenderer
                        log.Info("TOC omponent " + drarovioComp.Name +
                         " ignored for report " + _reportDetails);
                        break;
                    case "Raw":
                        ExcelImportedFileRenderer.RenderImportedFile(partWorksheet, drarovioComp,
                            _reportDetails, _resourceCache, _imageParts,
                            msApps);
                        break;
                    default:
                        log.Error("Component of unknown type:" + drarovioComp.Type
                            + " in report " + _reportDetails);
                        throw new MidalinFatalException(
                            "Component of unknown type:" + drarovioComp.Type + " in report "
                                + _reportDetails);
                }

            }
            catch (Exception e)
            {
                log.Error("Error processing component " + drarovioComp.Name + " in report "
                                + _reportDetails + " : " + e.Message, e);

                errorList.Add(e.Message);

                RestartHelper.CheckForOfficeError(e);

                _reportDetails.HasWarnings = true;
            }
            // Messages the component collected during rendering follow any caught error, and the
            // combined list is written at the end of the sheet. The component is then logged to
            // the database, or a warning is logged when no DAO is supplied.
            errorList.AddRange(drarovioComp.NewErrorList);
            if (errorList.Count > 0)
            {
                SpreadsheetHelper.InsertRedWarningEnd(partWorksheet, drarovioComp, errorList,
                                                       _reportDetails, 1);
                _reportDetails.HasWarnings = true;
                if (dao != null)
                {
                    dao.LogComponentLogToDB(_reportDetails, drarovioComp);
                }
                else
                    log.Warn("No database logging supported by this component " +
                        drarovioComp.Name + " in report " + _reportDetails + ". Database logging is deactivated");
            }
        }
        /// <summary>
        /// EXCEL saves the file in xls format with the 2003 save setting and uses the returned path
        /// as OutFilePath, logging start and end when a DAO is given. EXCEL2010 keeps the generated
        /// file as the output. Any other value throws MidalinFatalException.
        /// </summary>
        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao)
        {
            log.Debug(String.Format("Entering {0} ",
                                MethodBase.GetCurrentMethod().Name));
            RestartHelper.CheckForRestart();
            switch (_reportDetails.FinalOutputFormat)
            {
                case "EXCEL":
                    //Save as Excel 2003 and Exit
                    if (dao != null)
                    {
                        dao.LogComponentLogToDB(_reportDetails, "Excel 2003 Conversion Started");
                    }
                    _reportDetails.OutFilePath = OfficeHelper.SaveExcelAsDifferentVersion(
                      msApps, _reportDetails.InFilePath, "xls", msApps._saveExcelFormat2003);
                    if (dao != null)
                    {
                        dao.LogComponentLogToDB(_reportDetails, "Excel 2003 Conversion Completed");
                    }
                    break;
                case "EXCEL2010":
                    _reportDetails.OutFilePath = _reportDetails.InFilePath;
                    break;
                default:
                    log.Error("Final Output format " + _reportDetails.FinalOutputFormat +
                        " not supported by this JALVORO yet for " + _reportDetails);
                    throw new MidalinFatalException("Final Output format " + _reportDetails.FinalOutputFormat +
                        " not supported by this JALVORO yet for " + _reportDetails);
            }
        }
    }
}
