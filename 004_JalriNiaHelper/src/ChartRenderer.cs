/*
 * Turns one chart component of a report into an Excel workbook on disk that holds the chart's data
 * grid and a native chart built on it, then optionally finishes the book through Excel automation.
 * RenderChart creates the .xlsx, and GetChartData lays the component's rows out on the chart style
 * as a "row,col" keyed grid (DataRange/DataTypes) plus parallel series lists of R1C1 references,
 * cached values, axis groups and row counts. CreateChart then shifts those references by the
 * report's current row, writes the grid to the Data sheet and builds the drawing and chart parts
 * from the same style state. Building the chart part also sets the legend size flags that
 * RenderChart reads afterwards, under a global lock, to decide which Excel steps (title, legend
 * size, VBA, save-as) to run. GetChartData must therefore run before CreateChart, and both mutate
 * the shared style and ReportDetails.CurrrentXLRow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Office2010.Excel;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using log4net;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using D = DocumentFormat.OpenXml.Packaging;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using Data = JalriNia.Domain.Data;
using DS = JalriNia.Domain.DS;
using Excel = Microsoft.Office.Interop.Excel;
using RD = JalriNia.Domain.RD;

using JalriNia.Domain;
using JalriNia.Helper;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper
{
    public static partial class ChartRenderer
    {
		#region Public methods 

		/// <summary>
		/// Returns the message of the first exception thrown by the Excel automation steps, or ""
		/// when they all succeed. Exceptions raised while building or validating the OpenXML
		/// package are not caught here and propagate to the caller. As a side effect it sets the
		/// component's filePath and XLSheetName and fills the chart style's data and series lists.
		/// </summary>
		public static string RenderChart(OfficeApps msApps, RD.DRAROVIOComponent drarovioChartComp, Dictionary<String, ImagePart> imageParts, List<string> resourceCache, ReportDetails reportDetails, String saveType)
		{
            //Get the style and the data            
            RD.DRAROVIOChartStyle drarovioChartStyle = (RD.DRAROVIOChartStyle) drarovioChartComp.ComponentStyle;

            // Workbooks go into a Charts folder under the report root, which is created on first
            // use.
            String rootFolder = IOHelper.PathCombine(reportDetails.RootFolder, "/Charts/");
            if (! Directory.Exists(rootFolder))
            {
                Directory.CreateDirectory(rootFolder);
            }

            // Base path without extension, shared by the .xlsx and the optional export file. For
            // report id R7 and component C3 this gives .../Charts/R7-C3, so the book is R7-C3.xlsx
            // and, with saveType "PNG", filePath becomes R7-C3.png because the extension is
            // lower-cased.
            String xlChartBookLocation = IOHelper.PathCombine(rootFolder , reportDetails.ReportId + "-" + drarovioChartComp.Id);
            String ssDocLocation = xlChartBookLocation + ".xlsx";
            if (saveType != null)
            {
                drarovioChartComp.filePath = xlChartBookLocation + '.' + saveType.ToLower();
            }
            else
            {
                drarovioChartComp.filePath = ssDocLocation;
            }

            // The using block disposes the package before any Excel step starts, so the file Excel
            // opens below is complete and no longer held open by the OpenXML writer.
            using (var ssDoc = SpreadsheetHelper.CreateEmptyExcelDocument(ssDocLocation))
            {
                // GetChartData builds every series reference with this sheet name, so the sheet
                // added on the next line must carry the same name or the chart formulas would
                // point nowhere.
                drarovioChartComp.XLSheetName = "Data";
                var partWorksheet = SpreadsheetHelper.AddSheetToWorkbook(ssDoc.WorkbookPart, 1, drarovioChartComp.XLSheetName);
                // Fills DataRange, DataTypes and the series lists that CreateChart reads; swapping
                // these two calls would give a chart with no series and an empty data sheet.
                GetChartData(drarovioChartComp, reportDetails, drarovioChartComp.XLSheetName);
                CreateChart(ssDoc, partWorksheet, drarovioChartComp, imageParts, resourceCache, reportDetails, msApps);
                // Validation runs on the finished package while it is still open, before the using
                // block closes and saves it.
                OpenXMLHelper.ValidateDocument(ssDoc, ssDocLocation);
            }
            String error = "";
            // All automation work is serialised on one global mutex: the separator settings
            // changed below belong to the shared Excel application and the chart book stays open
            // across several calls, so another thread's steps must not interleave with these.
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                //Create the chart in Excel
                bool run = false;
                bool bookOpened = false;
                string dsep = null;
                string tsep = null;
                try
                {
                    // The separators are switched only when at least one Excel step below will
                    // actually run; the test repeats the conditions of those steps.
                    // CalcLegendHeight and CalcLegendWidth are set by DoLegend while CreateChart
                    // ran, so this check must stay after CreateChart.
                    if (drarovioChartStyle.Title.Show || drarovioChartStyle.CalcLegendHeight || drarovioChartStyle.CalcLegendWidth || drarovioChartComp.hasVBA || saveType != null)
                    {
                        if (reportDetails.DecimalSeparator != null)
                        {
                            run = true;
                            // System separators are turned off first so the report's own
                            // separators take effect; the application's current values are
                            // captured in dsep and tsep so the finally block can put them back.
                            msApps.GetNewExcelApp().UseSystemSeparators = false;
                            dsep = msApps.GetNewExcelApp().DecimalSeparator;
                            tsep = msApps.GetNewExcelApp().ThousandsSeparator;
                            msApps.GetNewExcelApp().DecimalSeparator = reportDetails.DecimalSeparator;
                            msApps.GetNewExcelApp().ThousandsSeparator = reportDetails.ThousandSeparator;
                        }
                    }
                    // Each step that opens the chart book sets bookOpened, which tells
                    // CloseChartBook in the finally block whether there is a book to close.
                    if (drarovioChartStyle.Title.Show)
                    {
                        OfficeHelper.DoChartTitle(msApps, ssDocLocation, drarovioChartComp, null, true);
                        bookOpened = true;
                    }
                    if (drarovioChartStyle.CalcLegendHeight || drarovioChartStyle.CalcLegendWidth)
                    {
                        OfficeHelper.FindLegendSize(msApps, ssDocLocation, drarovioChartComp, null, true);
                        bookOpened = true;
                    }
                    if (drarovioChartComp.hasVBA)
                    {
                        // The macro book for the report's tenancy is opened before RunVBA runs the
                        // component's code against the chart book.
                        msApps.OpenMacroBook(reportDetails.TenancyCd);
                        OfficeHelper.RunVBA(msApps, ssDocLocation, drarovioChartComp, null, true);
                        bookOpened = true;
                    }
                    if (saveType != null)
                    {
                        // Exports the chart book to filePath, the path with the lower-cased
                        // saveType extension set at the start.
                        OfficeHelper.SaveChartAs(msApps, ssDocLocation, drarovioChartComp.filePath, saveType, true);
                    }
                }
                catch (Exception ex)
                {
                    // Only the message goes back to the caller; the full exception with its stack
                    // trace goes to the log.
                    error = ex.Message;
                    log.Error(ex.Message, ex);
                }
                finally
                {
                    // Runs whether or not a step threw, so the chart book is closed and the
                    // application's separators are restored even after a failure.
                    OfficeHelper.CloseChartBook(msApps, bookOpened);
                    // run is true only when the separators were changed above, and both saved
                    // values must have been read before they are written back.
                    if (run && dsep != null && tsep != null)
                    {
                        msApps.GetNewExcelApp().DecimalSeparator = dsep;
                        msApps.GetNewExcelApp().ThousandsSeparator = tsep;
                        msApps.GetNewExcelApp().UseSystemSeparators = true;
                    }
                }
            }
            return error;
        }

        #endregion Public methods

        #region Private Methods
        /// <summary>
        /// Builds the worksheet content and chart for one component inside an open package:
        /// optional heading, the data grid, then the drawing and chart parts, and finally an
        /// optional caption. It expects GetChartData to have filled the chart style, and it
        /// advances ReportDetails.CurrrentXLRow past the data it writes.
        /// </summary>
        public static void CreateChart(SpreadsheetDocument ssDoc, WorksheetPart partWorksheet, RD.DRAROVIOComponent drarovioChartComp, Dictionary<String, ImagePart> imageParts, List<String> resourceCache, ReportDetails reportDetails, OfficeApps msApps)
        {
            RD.DRAROVIOChartStyle drarovioChartStyle = (RD.DRAROVIOChartStyle) drarovioChartComp.ComponentStyle;
            // Headings and captions are written into the sheet only when the report's preliminary
            // output is EXCEL or EXCEL2010.
            if (reportDetails.PreliminaryOutputFormat == "EXCEL" || reportDetails.PreliminaryOutputFormat == "EXCEL2010")
            {
                if (drarovioChartComp.ComponentStyle.PrecedingHeading.Show)
                {
                    SpreadsheetHelper.InsertPrecedingHeading(partWorksheet, drarovioChartComp, drarovioChartComp.ComponentStyle.PrecedingHeading, reportDetails);
                }
            }

            // When earlier content such as the heading already occupies rows, every R1C1 reference
            // that GetChartData built from row 1 is shifted by CurrrentXLRow through
            // OffsetRCAddress. The three lists are indexed in parallel, one entry per series, so
            // they are updated together; the cached values stay as they are.
            if (reportDetails.CurrrentXLRow > 1)
            {
                for (int ii = 0; ii < drarovioChartStyle.SeriesNames.Count; ii++)
                {
                    drarovioChartStyle.SeriesNames[ii] = SpreadsheetHelper.OffsetRCAddress(drarovioChartStyle.SeriesNames[ii], reportDetails.CurrrentXLRow);
                    drarovioChartStyle.SeriesValues[ii] = SpreadsheetHelper.OffsetRCAddress(drarovioChartStyle.SeriesValues[ii], reportDetails.CurrrentXLRow);
                    drarovioChartStyle.SeriesXValues[ii] = SpreadsheetHelper.OffsetRCAddress(drarovioChartStyle.SeriesXValues[ii], reportDetails.CurrrentXLRow);
                }
            }

            // Writes the grid starting at CurrrentXLRow and moves that row past it, so this call
            // must follow the offset loop, which needs the row value from before the data was
            // written.
            StoreDataSheet(partWorksheet, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes, reportDetails);

            DrawingsPart partDrawings = partWorksheet.AddNewPart<DrawingsPart>();
            // The Drawing element links the worksheet to its drawings part through the
            // relationship id created when the part was added.
            partWorksheet.Worksheet.AppendChild(new Drawing() { Id = partWorksheet.GetIdOfPart(partDrawings) });

            // The chart part is a child of the drawings part; CreateDrawingsContent later refers
            // to it by the id that the drawings part gives it.
            ChartPart partChart = partDrawings.AddNewPart<ChartPart>();
            CreateChartContent(drarovioChartComp, reportDetails, partChart, imageParts, resourceCache, msApps);
            CreateDrawingsContent(drarovioChartComp, partDrawings, partChart, partWorksheet, reportDetails);
            if (reportDetails.PreliminaryOutputFormat == "EXCEL" || reportDetails.PreliminaryOutputFormat == "EXCEL2010")
            {
                if (drarovioChartComp.ComponentStyle.Caption != null && drarovioChartComp.ComponentStyle.Caption.Show)
                {
                    // The caption is skipped only when the no-data message is shown and the NoData
                    // style asks to hide the caption; the test reduces to not showNoDataMsg or not
                    // HideCp.
                    if (! drarovioChartComp.showNoDataMsg || ( drarovioChartComp.showNoDataMsg && !drarovioChartComp.ComponentStyle.NoData.HideCp) )
                    {
                        SpreadsheetHelper.InsertCaption(partWorksheet, drarovioChartComp, drarovioChartComp.ComponentStyle.Caption, reportDetails);
                    }
                }
            }
        }


        /// <summary>
        /// Places the chart on the sheet in a one-cell anchor at row 0, with its zero-based column
        /// set to XLLastColumn so the chart starts just right of the data. With data in grid
        /// columns 1 to 4 (A to D), XLLastColumn is 4, which as a zero-based marker is column E.
        /// The anchor extent is the background size converted from points to EMUs.
        /// </summary>
        private static void CreateDrawingsContent (RD.DRAROVIOComponent drarovioChartComp, DrawingsPart partDrawings, ChartPart partChart, WorksheetPart partWorksheet, ReportDetails reportDetails)
        {
            RD.DRAROVIOChartStyle drarovioChartStyle = (RD.DRAROVIOChartStyle)drarovioChartComp.ComponentStyle;

            // The drawings part is created empty by CreateChart, so its root element is added here
            // before the anchor is appended.
            if (partDrawings.WorksheetDrawing == null)
                partDrawings.WorksheetDrawing = new WorksheetDrawing();

            Xdr.OneCellAnchor onecellAnchor = new Xdr.OneCellAnchor(new Xdr.FromMarker() { RowId = new Xdr.RowId("0"),
                                                                                   RowOffset = new Xdr.RowOffset("0"),
                                                                                   ColumnId = new Xdr.ColumnId(drarovioChartComp.XLLastColumn.ToString ()),
                                                                                   ColumnOffset = new Xdr.ColumnOffset("0")},
                                                            new Xdr.Extent() { Cx = (long)MeasureConverter.PointsToEMU(drarovioChartStyle.Default.BGWdPts), Cy = (long)MeasureConverter.PointsToEMU(drarovioChartStyle.Default.BGHtPts) });

            // GetUId supplies a fresh id from the report details, used both as the drawing object
            // id and in its name, for example Chart12.
            UInt32 uid = reportDetails.GetUId();
            
            // The graphic frame points at the chart part through a chart reference. Its transform
            // is left at zero because the anchor's extent decides the size on the sheet.
            onecellAnchor.Append(new Xdr.GraphicFrame(
                                new Xdr.NonVisualGraphicFrameProperties(
                                    new Xdr.NonVisualDrawingProperties() { Id = uid, Name = "Chart" + uid }, 
                                    new Xdr.NonVisualGraphicFrameDrawingProperties()),
                                    new Xdr.Transform(new A.Offset() { X = 0, Y = 0 },
                                                new A.Extents() { Cx = 0, Cy = 0 }), new A.Graphic(
                                                 new A.GraphicData(new C.ChartReference { Id = partDrawings.GetIdOfPart(partChart) })
                                                 { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" })));

            // ClientData closes the anchor; the anchor is appended to the drawing only after it is
            // complete.
            onecellAnchor.Append(new Xdr.ClientData());

            partDrawings.WorksheetDrawing.Append(onecellAnchor);
        }

        /// <summary>
        /// Writes the chart's data grid ("row,col" keys, 1-based) from the next free row on, where
        /// the series addresses point, and moves the next free row past it.
        /// </summary>
        private static void StoreDataSheet(WorksheetPart partWorksheet, Dictionary<string, Data.DataItem> dataRange,
            Dictionary<string, string> dataTypes, ReportDetails reportDetails)
        {
            // The sheet was created by AddSheetToWorkbook, which is expected to give it a
            // SheetData element; rows are appended to it in ascending order.
            SheetData shtData = partWorksheet.Worksheet.GetFirstChild<SheetData>();
            int startRow = reportDetails.CurrrentXLRow, lastRow = 0;
            // Keys are parsed into [row, col] pairs, sorted by row then column and grouped by row,
            // so each sheet row is appended once with its cells in column order. For keys "2,1",
            // "1,2" and "1,1" this yields row 1 with (1,1) and (1,2), then row 2 with (2,1).
            foreach (var cells in dataRange.Keys.Select(k => k.Split(',').Select(int.Parse).ToArray())
                .OrderBy(rc => rc[0]).ThenBy(rc => rc[1]).GroupBy(rc => rc[0]))
            {
                // Grid rows are 1-based and are placed relative to startRow; with startRow 5, grid
                // row 1 becomes sheet row 5 and grid row 3 becomes sheet row 7.
                Row row = shtData.AppendChild(new Row { RowIndex = (UInt32)(cells.Key + startRow - 1) });
                foreach (int[] rc in cells)
                {
                    // The key is rebuilt from the parsed numbers to look up the value and its
                    // type; cells with no recorded type are written as strings.
                    string key = rc[0] + "," + rc[1];
                    SpreadsheetHelper.InsertCellValue(row, SpreadsheetHelper.A1Address(key, startRow), dataRange[key],
                        dataTypes.ContainsKey(key) ? dataTypes[key] : "string");
                }
                // Groups come in ascending row order, so after the loop lastRow holds the highest
                // grid row.
                lastRow = cells.Key;
            }
            // With startRow 5 and a grid of 3 rows the next free row becomes 8. An empty grid
            // leaves lastRow at 0, so the row stays at 5.
            reportDetails.CurrrentXLRow = startRow + lastRow;
        }

        /// <summary>
        /// Lays the component's rows out as a chart grid and records one series per value column.
        /// Row 1 holds series names and column 1 holds categories or X values. For each series it
        /// adds R1C1 references for the name, the values and the X values, the values read back
        /// from the grid as caches, the axis group ("P" or "S") and a row count. It then sets
        /// XLLastColumn to the highest column used and wraps long category labels.
        /// </summary>
        public static void GetChartData(RD.DRAROVIOComponent drarovioChartComp, ReportDetails reportDetails, String shtName)
        {
            int topColCt = 0;
            int lstRowCt;

            // With no rows the component gets XLLastColumn 1 and no grid or series, so the chart
            // is built with no series.
            if (drarovioChartComp.ComponentData == null || drarovioChartComp.ComponentData.RowList == null || drarovioChartComp.ComponentData.RowList.Count == 0)
            {
                drarovioChartComp.XLLastColumn = 1;
                return;
            }

            int cols = drarovioChartComp.ComponentData.ColumnList.Count;
            DS.DRAROVIODataRow dataRow;
            Data.DataItem val;
            String[] colNames = new String[cols];
            int cSer = 0;
            // cGrp stays -1 when no heading matches the group value, and cSer stays 0 when no
            // heading matches the series value.
            int cGrp = -1;
            // catIdxs collects the columns that become primary-axis series and dtaIdxs the columns
            // that become secondary-axis series, both in column order.
            List<int> catIdxs = new List<int>();
            List<int> dtaIdxs = new List<int>();
            List<Data.DataItem> cDta = new List<Data.DataItem>();
            List<Data.DataItem> dDta = new List<Data.DataItem>();
            List<String> cTyp = new List<String>();
            List<String> dTyp = new List<String>();

            // Every heading is tested against each role, and colNames keeps the prefix of the last
            // role that matched. A heading in the DMPa list goes to catIdxs only; the DMSa list is
            // searched only when it was not found there, so no column becomes both a primary and a
            // secondary series.
            for (int ii = 0; ii < cols; ii++)
            {
                String strHeading = drarovioChartComp.ComponentData.ColumnList[ii].Name;
                if (strHeading == drarovioChartComp.DMSrVal)
                {
                    cSer = ii;
                    colNames[ii] = drarovioChartComp.DMSrPref;
                }
                if (strHeading == drarovioChartComp.DMGpVal)
                {
                    cGrp = ii;
                    colNames[ii] = drarovioChartComp.DMGpPref;
                }
                if (strHeading == drarovioChartComp.DMHVal)
                {
                    colNames[ii] = drarovioChartComp.DMHPref;
                }
                if (strHeading == drarovioChartComp.DMLVal)
                {
                    colNames[ii] = drarovioChartComp.DMLPref;
                }
                if (strHeading == drarovioChartComp.DMCVal)
                {
                    colNames[ii] = drarovioChartComp.DMCPref;
                }
                Boolean found = false;
                for (int jj = 0; jj < drarovioChartComp.DMPaVal.Count; jj++)
                {
                    if (strHeading == drarovioChartComp.DMPaVal[jj])
                    {
                        catIdxs.Add(ii);
                        colNames[ii] = drarovioChartComp.DMPaPref[jj];
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    for (int jj = 0; jj < drarovioChartComp.DMSaVal.Count; jj++)
                    {
                        if (strHeading == drarovioChartComp.DMSaVal[jj])
                        {
                            dtaIdxs.Add(ii);
                            colNames[ii] = drarovioChartComp.DMSaPref[jj];
                            break;
                        }
                    }
                }
            }

            var drarovioChartStyle = (RD.DRAROVIOChartStyle)drarovioChartComp.ComponentStyle;
            String hFntCase;

            String vFntCase;
            String sFntCase;
            // Each axis font case falls back to the legend's font case when that axis is not
            // configured, so chart types without axes still get a case to apply.
            hFntCase = (drarovioChartStyle.HorizAxis == null ? drarovioChartStyle.Legend.Font.FontCase : drarovioChartStyle.HorizAxis.Font.FontCase);
            vFntCase = (drarovioChartStyle.PrimAxis == null ? drarovioChartStyle.Legend.Font.FontCase : drarovioChartStyle.PrimAxis.Font.FontCase);
            sFntCase = (drarovioChartStyle.SecAxis == null ? drarovioChartStyle.Legend.Font.FontCase : drarovioChartStyle.SecAxis.Font.FontCase);
            String lFntCase = drarovioChartStyle.Legend.Font.FontCase;

            // The data type of the series column is used for every series-name value read below.
            String type = drarovioChartComp.ComponentData.ColumnList[cSer].DataType;
            String sType, dType;
            // Grouped layout, used for scatter charts or whenever a group column exists: each
            // distinct series value becomes a column and the group values become the rows or X
            // values.
            if (drarovioChartComp.Type == "ScatterChart" || cGrp != -1)
            {
                dType = drarovioChartComp.ComponentData.ColumnList[cGrp].DataType;
                // Collects the distinct series values (cDta) and group values (dDta) in first-seen
                // order, each with its type. Duplicates are detected by List.Contains, so DataItem
                // equality decides what counts as the same value.
                for (int ii = 0; ii < drarovioChartComp.ComponentData.RowList.Count; ii++)
                {
                    dataRow = drarovioChartComp.ComponentData.RowList[ii];
                    val = dataRow.SortableValue(cSer, type, lFntCase);
                    if (!cDta.Contains(val))
                    {
                        cDta.Add(val);
                        cTyp.Add(type);
                    }
                    val = dataRow.SortableValue(cGrp, dType, hFntCase);
                    if (!dDta.Contains(val))
                    {
                        dDta.Add(val);
                        dTyp.Add(dType);
                    }
                }
                // Data rows start at 2 under the header row, and column 1 is kept for categories
                // or X values.
                int curRow = 2;
                int curCol = 1;

                int grp = 0;
                for (int ii = 0; ii < cDta.Count; ii++)
                {
                    // A primary column is added for this series value only when at least one
                    // primary value column was mapped.
                    if (catIdxs.Count > 0)
                    {
                        curCol++;
                        // The series value itself becomes the column header, and so the series
                        // name.
                        drarovioChartStyle.DataRange.Add("1," + curCol.ToString(), cDta[ii]);
                        drarovioChartStyle.DataTypes.Add("1," + curCol.ToString(), cTyp[ii]);

                        if (curCol > topColCt)
                        {
                            topColCt = curCol;
                        }

                        // strtRow marks the first grid row of this series' block, used for the
                        // value and X ranges below.
                        int strtRow = curRow;
                        for (int jj = 0; jj < drarovioChartComp.ComponentData.RowList.Count; jj++)
                        {
                            dataRow = drarovioChartComp.ComponentData.RowList[jj];
                            val = dataRow.SortableValue(cSer, type, lFntCase);
                            if (cDta[ii] == val)
                            {
                                val = dataRow.SortableValue(cGrp, dType, hFntCase);
                                // Scatter series are stacked downward: each matching data row
                                // yields one grid row per primary column, with its X value in
                                // column 1 and its Y value in this series' column. Since curRow
                                // carries over, a first series in rows 2 to 4 is followed by a
                                // second starting at row 5.
                                if (drarovioChartComp.Type == "ScatterChart")
                                {
                                    for (int kk = 0; kk < catIdxs.Count; kk++)
                                    {
                                        if (!drarovioChartStyle.DataRange.ContainsKey(curRow + ",1"))
                                        {
                                            drarovioChartStyle.DataRange.Add(curRow + ",1", val);
                                            drarovioChartStyle.DataTypes.Add(curRow + ",1", dType);
                                        }
                                        drarovioChartStyle.DataRange.Add(curRow + "," + curCol.ToString(), dataRow.SortableValue(catIdxs[kk], drarovioChartComp.ComponentData.ColumnList[catIdxs[kk]].DataType, vFntCase));
                                        drarovioChartStyle.DataTypes.Add(curRow + "," + curCol.ToString(), drarovioChartComp.ComponentData.ColumnList[catIdxs[kk]].DataType);
                                        curRow++;
                                    }
                                }
                                else
                                {
                                    // Non-scatter series share rows: the row is fixed by the group
                                    // value's position, so the first group value is row 2 and the
                                    // third is row 4, and all series line up on the same
                                    // categories.
                                    int tmpRow = dDta.IndexOf(val);
                                    curRow = tmpRow + 2;
                                    if (!drarovioChartStyle.DataRange.ContainsKey(curRow + ",1"))
                                    {
                                        drarovioChartStyle.DataRange.Add(curRow + ",1", dDta[tmpRow]);
                                        drarovioChartStyle.DataTypes.Add(curRow + ",1", dTyp[tmpRow]);
                                    }
                                    // A second row with the same series value and group value
                                    // would need a cell that is already filled. The first value is
                                    // kept and an error is recorded on the component. When
                                    // VerboseErrorMessages is "0" the error is a generic message
                                    // stamped with the current time.
                                    if (drarovioChartStyle.DataRange.ContainsKey(curRow + "," + curCol.ToString()))
                                    {
                                        if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                                        {
                                            drarovioChartComp.AddNewError("Data error " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                        }
                                        else
                                        {
                                            drarovioChartComp.AddNewError("Duplicate data found for grouped chart so not all data shown.  Please correct the data.");
                                        }
                                    }
                                    else
                                    {
                                        // Only the first primary column supplies the value in this
                                        // layout; other primary columns are not written here.
                                        drarovioChartStyle.DataRange.Add(curRow + "," + curCol.ToString(), dataRow.SortableValue(catIdxs[0], drarovioChartComp.ComponentData.ColumnList[catIdxs[0]].DataType, vFntCase));
                                        drarovioChartStyle.DataTypes.Add(curRow + "," + curCol.ToString(), drarovioChartComp.ComponentData.ColumnList[catIdxs[0]].DataType);
                                    }
                                }
                            }
                        }
                        // For non-scatter charts every series spans rows 2 to dDta.Count + 1, even
                        // when some groups have no value for it, so the chart shows gaps there.
                        // With 3 groups the block is rows 2 to 4 and curRow becomes 5.
                        if (drarovioChartComp.Type != "ScatterChart")
                        {
                            strtRow = 2;
                            curRow = dDta.Count + 2;
                        }
                        grp++;
                        // With sheet Data, strtRow 2, curRow 5 and column 2 the references are
                        // 'Data'!R1C2 for the name, 'Data'!R2C2:R4C2 for the values and
                        // 'Data'!R2C1:R4C1 for the X values. The caches are read from the grid
                        // now; CreateChart may shift the references later but not these cached
                        // values.
                        drarovioChartStyle.SeriesNames.Add("'" + shtName + "'!R1C" + curCol);
                        drarovioChartStyle.SeriesNamesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R1C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                        drarovioChartStyle.SeriesValues.Add("'" + shtName + "'!R" + strtRow + "C" + curCol + ":R" + (curRow - 1) + "C" + curCol);
                        drarovioChartStyle.SeriesValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R" + strtRow + "C" + curCol + ":R" + (curRow - 1) + "C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                        drarovioChartStyle.SeriesXValues.Add("'" + shtName + "'!R" + strtRow + "C1:R" + (curRow - 1) + "C1");
                        drarovioChartStyle.SeriesXValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R" + strtRow + "C1:R" + (curRow - 1) + "C1", drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                        drarovioChartStyle.SeriesAxisGroup.Add("P");

                        // The row count, 3 in the example above, feeds DoSeries, which takes the
                        // largest count for bar gap widths, and the pie code, which adds one data
                        // point and one label per row.
                        drarovioChartStyle.SeriesRowCt.Add(curRow - strtRow);
                        // CategoryDataType is overwritten by each series, so the type of the last
                        // series' first category cell is the one used for category axis data.
                        drarovioChartStyle.CategoryDataType = drarovioChartStyle.DataTypes[strtRow + ",1"];
                    }
                    // The secondary column for a series value comes right after its primary
                    // column, so with both kinds mapped two series values take columns 2 (P), 3
                    // (S), 4 (P) and 5 (S).
                    if (dtaIdxs.Count > 0)
                    {
                        curCol++;
                        drarovioChartStyle.DataRange.Add("1," + curCol.ToString(), cDta[ii]);
                        drarovioChartStyle.DataTypes.Add("1," + curCol.ToString(), cTyp[ii]);

                        if (curCol > topColCt)
                        {
                            topColCt = curCol;
                        }

                        // Skip rows already written by earlier secondary series.
                        while (drarovioChartStyle.DataRange.ContainsKey(curRow + ",1"))
                        {
                            curRow++;
                        }
                        // Secondary blocks always stack below what is already in column 1, even
                        // for non-scatter charts; with 3 group rows in rows 2 to 4 the first
                        // secondary block starts at row 5.
                        int strtRow = curRow;
                        for (int jj = 0; jj < drarovioChartComp.ComponentData.RowList.Count; jj++)
                        {
                            dataRow = drarovioChartComp.ComponentData.RowList[jj];
                            val = dataRow.SortableValue(cSer, type, lFntCase);
                            if (cDta[ii] == val)
                            {
                                val = dataRow.SortableValue(cGrp, dType, hFntCase);
                                // Each matching data row yields one grid row per secondary column,
                                // carrying its own group value in column 1 and the value in this
                                // series' column.
                                for (int kk = 0; kk < dtaIdxs.Count; kk++)
                                {
                                    drarovioChartStyle.DataRange.Add(curRow + ",1", val);
                                    drarovioChartStyle.DataTypes.Add(curRow + ",1", dType);
                                    drarovioChartStyle.DataRange.Add(curRow + "," + curCol.ToString(), dataRow.SortableValue(dtaIdxs[kk], drarovioChartComp.ComponentData.ColumnList[dtaIdxs[kk]].DataType, sFntCase));
                                    drarovioChartStyle.DataTypes.Add(curRow + "," + curCol.ToString(), drarovioChartComp.ComponentData.ColumnList[dtaIdxs[kk]].DataType);
                                    curRow++;
                                }
                            }
                        }
                        grp++;
                        drarovioChartStyle.SeriesNames.Add("'" + shtName + "'!R1C" + curCol);
                        drarovioChartStyle.SeriesNamesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R1C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                        drarovioChartStyle.SeriesValues.Add("'" + shtName + "'!R" + strtRow + "C" + curCol + ":R" + (curRow - 1) + "C" + curCol);
                        drarovioChartStyle.SeriesValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R" + strtRow + "C" + curCol + ":R" + (curRow - 1) + "C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                        drarovioChartStyle.SeriesXValues.Add("'" + shtName + "'!R" + strtRow + "C1:R" + (curRow - 1) + "C1");
                        drarovioChartStyle.SeriesXValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R" + strtRow + "C1:R" + (curRow - 1) + "C1", drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                        drarovioChartStyle.SeriesAxisGroup.Add("S");
                        // hasSecondaryAxis makes CreateChartContent build a second chart-type
                        // element and a second pair of axes.
                        drarovioChartStyle.hasSecondaryAxis = true;
                        drarovioChartStyle.SeriesRowCt.Add(curRow - strtRow);
                        drarovioChartStyle.CategoryDataType = drarovioChartStyle.DataTypes[strtRow + ",1"];
                    }
                }
                // Last grid row used by any series, which bounds the label wrapping below.
                lstRowCt = curRow - 1;

            }
            else
            {
                // Flat layout: each data row becomes one grid row from row 2 on, with the series
                // column value in column 1, then the primary columns, then the secondary columns.
                // With 2 primary columns, 1 secondary column and 3 rows, the values fill columns 2
                // to 4 of rows 2 to 4, and cell 1,1 holds the series prefix text.
                drarovioChartStyle.DataRange.Add("1,1", new Data.DataItem(drarovioChartComp.DMSrPref.PrefValue(drarovioChartComp.DMSrVal)));
                drarovioChartStyle.DataTypes.Add("1,1", "string");
                for (int ii = 0; ii < drarovioChartComp.ComponentData.RowList.Count; ii++)
                {
                    int curRow = ii + 2;
                    dataRow = drarovioChartComp.ComponentData.RowList[ii];
                    // Column 1 is the category axis here, so its values take the horizontal axis
                    // font case.
                    val = dataRow.SortableValue(cSer, type, hFntCase);
                    drarovioChartStyle.DataRange.Add(curRow + ",1", val);
                    drarovioChartStyle.DataTypes.Add(curRow + ",1", type);
                    int curCol = 2;
                    for (int jj = 0; jj < catIdxs.Count; jj++)
                    {
                        drarovioChartStyle.DataRange.Add(curRow + "," + curCol.ToString(), dataRow.SortableValue(catIdxs[jj], drarovioChartComp.ComponentData.ColumnList[catIdxs[jj]].DataType, vFntCase));
                        drarovioChartStyle.DataTypes.Add(curRow + "," + curCol.ToString(), drarovioChartComp.ComponentData.ColumnList[catIdxs[jj]].DataType);
                        curCol++;
                    }
                    for (int jj = 0; jj < dtaIdxs.Count; jj++)
                    {
                        drarovioChartStyle.DataRange.Add(curRow + "," + curCol.ToString(), dataRow.SortableValue(dtaIdxs[jj], drarovioChartComp.ComponentData.ColumnList[dtaIdxs[jj]].DataType, sFntCase));
                        drarovioChartStyle.DataTypes.Add(curRow + "," + curCol.ToString(), drarovioChartComp.ComponentData.ColumnList[dtaIdxs[jj]].DataType);
                        curCol++;
                    }
                }
                {
                    {
                        int curCol = 2;
                        int grp = 0;
                        for (int ii = 0; ii < catIdxs.Count; ii++)
                        {
                            // The header is the column's prefix applied to the column name, then
                            // converted to the legend's font case because series names show in the
                            // legend.
                            val = new Data.DataItem(colNames[catIdxs[ii]].PrefValue(drarovioChartComp.ComponentData.ColumnList[catIdxs[ii]].Name));
                            val.Value = val.ToString().ApplyFontCase(lFntCase);
                            drarovioChartStyle.DataRange.Add("1," + curCol, val);
                            drarovioChartStyle.DataTypes.Add("1," + curCol, "string");
                            if (curCol > topColCt)
                            {
                                topColCt = curCol;
                            }
                            grp++;
                            drarovioChartStyle.SeriesNames.Add("'" + shtName + "'!R1C" + curCol);
                            drarovioChartStyle.SeriesNamesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R1C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                            // In this layout every series covers the same rows; with 3 data rows
                            // the values of column 2 are 'Data'!R2C2:R4C2 and the categories are
                            // 'Data'!R2C1:R4C1.
                            drarovioChartStyle.SeriesValues.Add("'" + shtName + "'!R2C" + curCol + ":R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C" + curCol);
                            drarovioChartStyle.SeriesValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R2C" + curCol + ":R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                            drarovioChartStyle.SeriesXValues.Add("'" + shtName + "'!R2C1:R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C1");
                            drarovioChartStyle.SeriesXValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R2C1:R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C1", drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                            drarovioChartStyle.SeriesAxisGroup.Add("P");

                            drarovioChartStyle.SeriesRowCt.Add(drarovioChartComp.ComponentData.RowList.Count);
                            // Cell 2,1 is known to exist because the row list is not empty at this
                            // point.
                            drarovioChartStyle.CategoryDataType = drarovioChartStyle.DataTypes["2,1"];
                            curCol++;
                        }
                        for (int ii = 0; ii < dtaIdxs.Count; ii++)
                        {
                            val = new Data.DataItem(colNames[dtaIdxs[ii]].PrefValue(drarovioChartComp.ComponentData.ColumnList[dtaIdxs[ii]].Name));
                            val.Value = val.ToString().ApplyFontCase(lFntCase);
                            drarovioChartStyle.DataRange.Add("1," + curCol, val);
                            drarovioChartStyle.DataTypes.Add("1," + curCol, "string");
                            if (curCol > topColCt)
                            {
                                topColCt = curCol;
                            }
                            grp++;
                            drarovioChartStyle.SeriesNames.Add("'" + shtName + "'!R1C" + curCol);
                            drarovioChartStyle.SeriesNamesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R1C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                            drarovioChartStyle.SeriesValues.Add("'" + shtName + "'!R2C" + curCol + ":R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C" + curCol);
                            drarovioChartStyle.SeriesValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R2C" + curCol + ":R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C" + curCol, drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                            drarovioChartStyle.SeriesXValues.Add("'" + shtName + "'!R2C1:R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C1");
                            drarovioChartStyle.SeriesXValuesCache.Add(SpreadsheetHelper.ExtractValuesFromRange("'" + shtName + "'!R2C1:R" + (drarovioChartComp.ComponentData.RowList.Count + 1) + "C1", drarovioChartStyle.DataRange, drarovioChartStyle.DataTypes));
                            drarovioChartStyle.SeriesAxisGroup.Add("S");
                            // Any secondary column turns on the second chart-type element and axis
                            // pair in CreateChartContent.
                            drarovioChartStyle.hasSecondaryAxis = true;
                            drarovioChartStyle.SeriesRowCt.Add(drarovioChartComp.ComponentData.RowList.Count);
                            drarovioChartStyle.CategoryDataType = drarovioChartStyle.DataTypes["2,1"];
                            curCol++;
                        }
                    }
                }
                // The last grid row is the data row count plus the header row.
                lstRowCt = drarovioChartComp.ComponentData.RowList.Count + 1;

            }
            // CreateDrawingsContent uses this as the anchor column of the chart, so the chart
            // starts right of the last data column.
            drarovioChartComp.XLLastColumn = topColCt;
            // Labels are wrapped only when there are at least two categories, since rows 2 to
            // lstRowCt hold lstRowCt - 1 of them.
            if (lstRowCt > 2)
            {
                // Wrapping applies to column charts and to line charts without a time-scale axis,
                // and only when the chart is 2D with unrotated axis labels.
                if (drarovioChartComp.Type == "ColumnChart" || (drarovioChartComp.Type == "LineChart" && drarovioChartStyle.HorizAxis.XAxisType.ToLower() != "time-scale"))
                {
                    if (!drarovioChartStyle.Default.Is3D && drarovioChartStyle.HorizAxis.LabelRotDegs == 0)
                    {
                        // Each category gets an equal share of the plot width minus 4 points; with
                        // WdPts 400 and lstRowCt 5 there are 4 categories, giving 100 and then 96
                        // points per label.
                        double bucket = drarovioChartStyle.Default.WdPts / (lstRowCt - 1);
                        bucket = bucket - 4;
                        // Only string cells in column 1 are wrapped. The DataItem is changed in
                        // place, so StoreDataSheet later writes the wrapped text to the sheet.
                        for (int cc = 2; cc <= lstRowCt; cc++)
                        {
                            String rc = cc + ",1";
                            if (drarovioChartStyle.DataTypes.ContainsKey(rc) && drarovioChartStyle.DataTypes[rc] == "string")
                            {
                                val = drarovioChartStyle.DataRange[rc];
                                val.Value = UtilityHelper.AutoWrapText(val.ToString(), drarovioChartStyle.HorizAxis.Font, bucket);
                            }                                
                        }
                        // The X value caches were filled before wrapping, so they are wrapped
                        // separately to match the text written to the sheet.
                        foreach (List<String> seriesXList in drarovioChartStyle.SeriesXValuesCache)
                        {
                            for (int jj = 0; jj < seriesXList.Count; jj++)
                            {
                                seriesXList[jj] = UtilityHelper.AutoWrapText(seriesXList[jj], drarovioChartStyle.HorizAxis.Font, bucket);
                            }
                        }
                    }
                }
            }
        }

        private static void SortForGrouping(List<DS.DRAROVIODataRow> rowList, int colSer, int colGrp, String typSer, String typGrp, String fntCase)
        {
            for (int jj = rowList.Count - 2; jj >= 0; jj--)
            {
                for (int ii = 0; ii <= jj; ii++)
				{
                    DS.DRAROVIODataRow rw1 = rowList[ii];
                    DS.DRAROVIODataRow rw2 = rowList[ii+1];
                    IComparable obj1 = rw1.SortableValue(colSer, typSer, fntCase).Value;
                    IComparable obj2 = rw2.SortableValue(colSer, typSer, fntCase).Value;
                    int res = 0;
                    if (obj1 == null)
                    {
                        if (obj2 == null)
						{
                            res = 0;
						}
						else
						{
                            res = -1;
						}
					}
                    else
                    {
                        if (obj2 == null)
						{
                            res = 1;
						}
						else
						{
                            res = obj1.CompareTo(obj2);
						}
					}
                    if (res == 0)
                    {
                        obj1 = rw1.SortableValue(colGrp, typGrp, fntCase).Value;
                        obj2 = rw2.SortableValue(colGrp, typGrp, fntCase).Value;
                        if (obj1 == null)
                        {
                            if (obj2 == null)
                            {
                                res = 0;
                            }
                            else
                            {
                                res = -1;
                            }
                        }
                        else
                        {
                            if (obj2 == null)
                            {
                                res = 1;
                            }
                            else
                            {
                                res = obj1.CompareTo(obj2);
                            }
                        }
                    }
                    if (res > 0)
                    {
                        DS.DRAROVIODataRow tmpDS = rowList[ii];
                        rowList[ii] = rowList[ii+1];
                        rowList[ii+1] = tmpDS;
                    }
                }
            }
		}

        private static String FormatExcelText (Data.DataItem val, String dataType)
        {
            String formText;
            if (val == null || val.Value == null)
            {
                formText = "";
            }
            else
            {
                switch (dataType)
                {
                    case "decimal":
                        formText = ((double) val.Value).ToString();
                        break;
                    case "integer":
                        formText = ((long) val.Value).ToString();
                        break;
                    case "datetime":
                        formText = ((DateTime) val.Value).ToOADate().ToString();
                        break;
                    default:
                        formText = (String) val.Value;
                        break;
                }
            }
            return formText;
        }

        // Generate the chart part of a spreadsheet.
        private static void CreateChartContent(RD.DRAROVIOComponent drarovioChartComp, ReportDetails reportDetails, ChartPart partChart,
                                               Dictionary<String, ImagePart> imageParts, List<string> resourceCache, OfficeApps msApps)
        {
            // Fills the chart part in element order: optional 3D view, plot area layout, the
            // primary chart-type element with its series, an optional secondary element, axes,
            // plot area fill, legend, chart-level flags and finally the chart space background.
            // Several helpers change the chart style in place, for example the plot size and the
            // legend size flags, and later steps and RenderChart read those changes.
            RD.DRAROVIOChartStyle drarovioChartStyle = (RD.DRAROVIOChartStyle) drarovioChartComp.ComponentStyle;

            C.ChartSpace chartSpace = new C.ChartSpace();
            chartSpace.Date1904 = new C.Date1904 { Val = false };
            chartSpace.RoundedCorners = new C.RoundedCorners { Val = false };

            // The chart space is attached to the part first, and the chart element is then
            // appended as its child.
            partChart.ChartSpace = chartSpace;
            C.Chart chtChart = chartSpace.AppendChild(new C.Chart());

            if (drarovioChartStyle.Default.Is3D)
            {
                // The 3D view has to come before the plot area among the chart's children, so it
                // is appended before DoPlotArea runs.
                chtChart.AppendChild(DoView3D(drarovioChartComp, drarovioChartStyle));
            }

            DoPlotArea(drarovioChartComp, drarovioChartStyle, reportDetails, chtChart);
            OpenXmlCompositeElement chtSpecific1 = null;
            OpenXmlCompositeElement chtSpecific2 = null;

            // The first chart-type element gets the primary-axis series and, from DoAxes, axis ids
            // 1 and 2; the second, built only for a secondary axis, gets the "S" series and axis
            // ids 3 and 4.
            chtSpecific1 = DoChartSpecific1(drarovioChartComp, drarovioChartStyle, chtChart.PlotArea, reportDetails);
            DoSeries(drarovioChartComp, drarovioChartStyle, reportDetails, partChart, chtSpecific1, true, imageParts, resourceCache, msApps);
            DoChartSpecific2(drarovioChartComp, drarovioChartStyle, reportDetails, chtSpecific1);

            if (drarovioChartStyle.hasSecondaryAxis)
            {
                chtSpecific2 = DoChartSpecific1(drarovioChartComp, drarovioChartStyle, chtChart.PlotArea, reportDetails);
                DoSeries(drarovioChartComp, drarovioChartStyle, reportDetails, partChart, chtSpecific2, false, imageParts, resourceCache, msApps);
                DoChartSpecific2(drarovioChartComp, drarovioChartStyle, reportDetails, chtSpecific2);
            }
            // Axes come after the series because DoGeneralAxisProperties appends the axis ids to
            // the chart-type element after its series and labels.
            DoAxes(drarovioChartComp, drarovioChartStyle, chtChart.PlotArea, reportDetails, chtSpecific1, true);
            if (drarovioChartStyle.hasSecondaryAxis)
            {
                DoAxes(drarovioChartComp, drarovioChartStyle, chtChart.PlotArea, reportDetails, chtSpecific2, false);
            }
            // The plot area fill and outline are appended after the axes, as the last children of
            // the plot area.
            DoPlotArea2(drarovioChartStyle, reportDetails, partChart, chtChart.PlotArea, imageParts, resourceCache, msApps);
            DoLegend(drarovioChartComp, drarovioChartStyle, chtChart, reportDetails);
            // The title is not written into the chart part; the component is queued on the report,
            // and RenderChart adds the title through Excel when Title.Show is set.
            if (drarovioChartStyle.Title.Show)
            {
                reportDetails.XLTitleComponents.Add(drarovioChartComp);
            }

            // Only visible cells are plotted, and empty cells are drawn as gaps.
            chtChart.PlotVisibleOnly = new C.PlotVisibleOnly() { Val = true };
            chtChart.DisplayBlanksAs = new C.DisplayBlanksAs() { Val = C.DisplayBlanksAsValues.Gap };

            chtChart.ShowDataLabelsOverMaximum = new C.ShowDataLabelsOverMaximum { Val = true };
            C.ChartShapeProperties chtPltAreaShpPrp = new C.ChartShapeProperties();

		    if (reportDetails.PreliminaryOutputFormat == "EXCEL" || reportDetails.PreliminaryOutputFormat == "EXCEL2010")
            {
                // For Excel output, a background with no picture, pattern 0 and the A flag set is
                // switched to white with the A flag cleared. The change is made on the style
                // object itself, so any later user of this style sees the white colour.
                if ((drarovioChartStyle.Default.BGColour.U == null || drarovioChartStyle.Default.BGColour.U.ToLower() == "nopicture" || drarovioChartStyle.Default.BGColour.U == string.Empty) && drarovioChartStyle.Default.BGColour.P == 0 && drarovioChartStyle.Default.BGColour.A)
                {
                    drarovioChartStyle.Default.BGColour.A = false;
                    drarovioChartStyle.Default.BGColour.R = 255;
                    drarovioChartStyle.Default.BGColour.G = 255;
                    drarovioChartStyle.Default.BGColour.B = 255;
			    }
		    }

            // The last argument is true when the chart has at least one series.
            OpenXMLHelper.CreateShapeFill(chtPltAreaShpPrp, drarovioChartStyle.Default.BGColour, drarovioChartComp, reportDetails, partChart, imageParts, resourceCache, msApps, (drarovioChartStyle.SeriesNames.Count > 0));
            OpenXMLHelper.CreateShapeOutline(chtPltAreaShpPrp, drarovioChartStyle.Default.BGBorder, true, reportDetails);
            chartSpace.AppendChild(chtPltAreaShpPrp);
        }

        /// <summary>
        /// Creates the chart-type element, adds it to the plot area and returns it so series and
        /// axis ids can be appended. An unknown Type is logged and throws MidalinFatalException,
        /// so every later switch on Type only meets the six known types.
        /// </summary>
        private static OpenXmlCompositeElement DoChartSpecific1(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, C.PlotArea pltArea, ReportDetails reportDetails)
        {
            OpenXmlCompositeElement chtSpecific = null;
            switch (drarovioChartComp.Type)
            {
                case "BarChart":
                    // Bar and column charts differ only in bar direction; BarIsStack chooses
                    // stacked over clustered grouping and Is3D chooses the 3D element.
                    if (drarovioChartStyle.Default.BarIsStack)
                    {
                        if (drarovioChartStyle.Default.Is3D)
                        {
                            chtSpecific = new C.Bar3DChart(new C.BarDirection { Val = C.BarDirectionValues.Bar }, new C.BarGrouping { Val = C.BarGroupingValues.Stacked });
                        }
                        else
                        {
                            chtSpecific = new C.BarChart(new C.BarDirection { Val = C.BarDirectionValues.Bar }, new C.BarGrouping { Val = C.BarGroupingValues.Stacked });
                        }
                    }
                    else if (drarovioChartStyle.Default.Is3D)
                    {
                        chtSpecific = new C.Bar3DChart(new C.BarDirection { Val = C.BarDirectionValues.Bar }, new C.BarGrouping { Val = C.BarGroupingValues.Clustered });
                    }
                    else
                    {
                        chtSpecific = new C.BarChart(new C.BarDirection { Val = C.BarDirectionValues.Bar }, new C.BarGrouping { Val = C.BarGroupingValues.Clustered });
                    }
                    break;
                case "ColumnChart":
                    if (drarovioChartStyle.Default.BarIsStack)
                    {
                        if (drarovioChartStyle.Default.Is3D)
                        {
                            chtSpecific = new C.Bar3DChart(new C.BarDirection { Val = C.BarDirectionValues.Column }, new C.BarGrouping { Val = C.BarGroupingValues.Stacked });
                        }
                        else
                        {
                            chtSpecific = new C.BarChart(new C.BarDirection { Val = C.BarDirectionValues.Column }, new C.BarGrouping { Val = C.BarGroupingValues.Stacked });
                        }
                    }
                    else if (drarovioChartStyle.Default.Is3D)
                    {
                        chtSpecific = new C.Bar3DChart(new C.BarDirection { Val = C.BarDirectionValues.Column }, new C.BarGrouping { Val = C.BarGroupingValues.Clustered });
                    }
                    else
                    {
                        chtSpecific = new C.BarChart(new C.BarDirection { Val = C.BarDirectionValues.Column }, new C.BarGrouping { Val = C.BarGroupingValues.Clustered });
                    }
                    break;
                case "LineChart":
                    if (drarovioChartStyle.Default.Is3D)
                    {
                        chtSpecific = new C.Line3DChart();
                    }
                    else
                    {
                        chtSpecific = new C.LineChart();
                    }
                    break;
                case "PieChart":
                    if (drarovioChartStyle.Default.Is3D)
                    {
                        chtSpecific = new C.Pie3DChart();
                    }
                    else
                    {
                        chtSpecific = new C.PieChart();
                    }
                    break;
                case "ScatterChart":
                    // Scatter charts are always built with the line scatter style.
                    chtSpecific = new C.ScatterChart { ScatterStyle = new C.ScatterStyle { Val = C.ScatterStyleValues.Line } };
                    break;
                case "StockChart":
                    chtSpecific = new C.StockChart();
                    break;
                default:
                    String errMsg = String.Format("Invalid Chart Type:{0}, compId:{1}, reportDetails:{2}", drarovioChartComp.Type, drarovioChartComp.Id, reportDetails);
                    if (log.IsErrorEnabled)
                    {
                        log.Error(errMsg);
                    }
                    throw new MidalinFatalException(errMsg);
            }

            // Line charts need a grouping value, which is appended as the element's first child.
            if (drarovioChartComp.Type == "LineChart")
            {
                chtSpecific.AppendChild(new C.Grouping { Val = C.GroupingValues.Standard });
            }
            if (drarovioChartComp.Type != "StockChart")
            {
                // VaryColors is true only for pie charts, so each slice takes its own colour;
                // stock charts get no VaryColors element.
                chtSpecific.AppendChild(new C.VaryColors { Val = (drarovioChartComp.Type == "PieChart") });
            }
            pltArea.Append(chtSpecific);
            return chtSpecific;
        }

        /// <summary>
        /// Runs after the series were appended, so FirstSliceAngle follows them as the schema
        /// requires; only 2D pies get the 30 degree start angle.
        /// </summary>
        private static void DoChartSpecific2(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, ReportDetails reportDetails, OpenXmlCompositeElement chtSpecific)
        {
            if (drarovioChartComp.Type == "PieChart")
            {
                if (!drarovioChartStyle.Default.Is3D)
                {
                    chtSpecific.AppendChild(new C.FirstSliceAngle { Val = 30 });
                }
            }
        }

        /// <summary>
        /// Pies use Ele3D as X rotation and Rot3D as Y rotation, with a fixed 66 percent height and
        /// no perspective; other types swap the two angles and take perspective from Pers3D. The
        /// values are cast straight to the narrow types each element expects.
        /// </summary>
        private static C.View3D DoView3D(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle)
        {
            C.View3D poView3D = new C.View3D { RightAngleAxes = new C.RightAngleAxes { Val = false }, };
            if (drarovioChartComp.Type == "PieChart")
            {
                poView3D.RotateX = new C.RotateX { Val = (SByte) drarovioChartStyle.Default.Ele3D };
                poView3D.RotateY = new C.RotateY { Val = (UInt16) drarovioChartStyle.Default.Rot3D };
                poView3D.HeightPercent = new C.HeightPercent { Val = 66 };
                poView3D.Perspective = new C.Perspective { Val = 0 };
            }
            else 
            {
                poView3D.RotateX = new C.RotateX { Val = (SByte)drarovioChartStyle.Default.Rot3D };
                poView3D.RotateY = new C.RotateY { Val = (UInt16)drarovioChartStyle.Default.Ele3D };
                poView3D.Perspective = new C.Perspective { Val = (Byte)drarovioChartStyle.Default.Pers3D };
            }
            return poView3D;
        }

        private static void Do3DFloorAndWalls(C.Chart chtChart)
        {
            chtChart.Floor = new C.Floor { Thickness = new C.Thickness { Val = 0 } };
            chtChart.SideWall = new C.SideWall { Thickness = new C.Thickness { Val = 0 }, 
                ShapeProperties = new C.ShapeProperties(new A.NoFill(), new A.Outline(new A.NoFill())) };
            chtChart.BackWall = new C.BackWall { Thickness = new C.Thickness { Val = 0 }, 
                ShapeProperties = new C.ShapeProperties(new A.NoFill(), new A.Outline(new A.NoFill())) };

        }

        /// <summary>
        /// Adds the plot area with a manual inner layout given as fractions of the background size.
        /// The legacy branch changes the style's size and position in place, and DoSeries later
        /// reads the adjusted width for bar gap widths.
        /// </summary>
        private static void DoPlotArea(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, ReportDetails reportDetails, C.Chart chtChart)
        {
            // Legacy settings keep at least 2 points between the plot and the right and bottom
            // edges, then inset the plot by 4 points on every side. With BGWdPts 500, WdPts 498
            // and PositionXPts 10 the margin is -8, so WdPts becomes 488; then X becomes 14 and
            // the width 480.
            if (reportDetails.UseJALVOROLegacySettings)
            {
                //Make sure that chart fits in background with correct margins otherwise Excel can barf
                if ((drarovioChartStyle.Default.BGWdPts - drarovioChartStyle.Default.WdPts - drarovioChartStyle.Default.PositionXPts) < 2)
                {
                    drarovioChartStyle.Default.WdPts = drarovioChartStyle.Default.BGWdPts - drarovioChartStyle.Default.PositionXPts - 2;
                }
                if ((drarovioChartStyle.Default.BGHtPts - drarovioChartStyle.Default.HtPts - drarovioChartStyle.Default.PositionYPts) < 2)
                {
                    drarovioChartStyle.Default.HtPts = drarovioChartStyle.Default.BGHtPts - drarovioChartStyle.Default.PositionYPts - 2;
                }
                drarovioChartStyle.Default.PositionXPts += 4;
                drarovioChartStyle.Default.PositionYPts += 4;
                drarovioChartStyle.Default.WdPts -= 8;
                drarovioChartStyle.Default.HtPts -= 8;
            }

            Double ht;
            // For a 3D pie the height is WdPts times sin(Ele3D) plus 0.066 times WdPts times
            // sin(90 - Ele3D); with WdPts 300 and Ele3D 30 that is 150 + 17.1 = about 167 points.
            // A flat pie is made square by using the width, and other types use HtPts.
            if (drarovioChartComp.Type == "PieChart" && drarovioChartStyle.Default.Is3D)
            {
                // Mimic the way Excel 2007 pie charts work
                ht = drarovioChartStyle.Default.WdPts * Math.Sin(drarovioChartStyle.Default.Ele3D * Math.PI / 180) +
                     drarovioChartStyle.Default.WdPts * 0.066 * Math.Sin((90 - drarovioChartStyle.Default.Ele3D) * Math.PI / 180);
            }
            else
            {
                ht = drarovioChartComp.Type == "PieChart" ? drarovioChartStyle.Default.WdPts : drarovioChartStyle.Default.HtPts;
            }

            // Each value is divided by the background size; left 14 out of 500 is 0.028 and width
            // 480 out of 500 is 0.96.
            PlotArea pltArea = chtChart.AppendChild(new PlotArea(new C.Layout(new C.ManualLayout(
                                                                                new C.LayoutTarget{ Val = C.LayoutTargetValues.Inner },
                                                                                new C.LeftMode { Val = C.LayoutModeValues.Factor},
                                                                                new C.TopMode { Val = C.LayoutModeValues.Factor},
                                                                                new C.Left { Val = (Double) drarovioChartStyle.Default.PositionXPts / drarovioChartStyle.Default.BGWdPts },
                                                                                new C.Top { Val = (Double) drarovioChartStyle.Default.PositionYPts / drarovioChartStyle.Default.BGHtPts },
                                                                                new C.Width { Val = (Double) drarovioChartStyle.Default.WdPts / drarovioChartStyle.Default.BGWdPts},
                                                                                new C.Height { Val = (Double) ht / drarovioChartStyle.Default.BGHtPts} ))));
        }

        /// <summary>
        /// Gives the plot area its own fill and outline, taking the owning component from the
        /// style's _parent for the fill helper.
        /// </summary>
        private static void DoPlotArea2(RD.DRAROVIOChartStyle drarovioChartStyle, ReportDetails reportDetails, ChartPart partChart, C.PlotArea pltArea, 
                                        Dictionary<String, ImagePart> imageParts, List<string> resourceCache, OfficeApps msApps)
        {
            C.ShapeProperties pltAreaShape = new C.ShapeProperties();
            OpenXMLHelper.CreateShapeFill(pltAreaShape, drarovioChartStyle.Default.PlotAreaColour, drarovioChartStyle._parent as RD.DRAROVIOComponent, reportDetails, partChart, imageParts, resourceCache, msApps);
            OpenXMLHelper.CreateShapeOutline(pltAreaShape, drarovioChartStyle.Default.PlotAreaBorder, false, reportDetails);
            pltArea.AppendChild(pltAreaShape);
        }

        /// <summary>
        /// Adds one series element for each series in the requested axis group, then group-level
        /// data labels, bar spacing and stock high-low lines. The loop index is the series'
        /// position across both groups, so Index and Order values stay unique over the two
        /// chart-type elements.
        /// </summary>
        private static void DoSeries(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, ReportDetails reportDetails, ChartPart partChart, 
                                     OpenXmlCompositeElement chtSpecific, Boolean isPrimary,
                                     Dictionary<String, ImagePart> imageParts, List<string> resourceCache, OfficeApps msApps)
        {
            List<OpenXmlCompositeElement> serList = new List<OpenXmlCompositeElement>();
            int maxRows = 0;
            for (int ii = 0; ii < drarovioChartStyle.SeriesNames.Count; ii++)
            {
                // Series whose axis group is "P" go to the primary element and "S" series go to
                // the secondary one.
                if ((isPrimary && drarovioChartStyle.SeriesAxisGroup[ii] == "P") || (!isPrimary && drarovioChartStyle.SeriesAxisGroup[ii] == "S"))
                {
                    // maxRows is the largest row count among the series of this group and is used
                    // for the bar gap width below.
                    if (drarovioChartStyle.SeriesRowCt[ii] > maxRows)
                    {
                        maxRows = drarovioChartStyle.SeriesRowCt[ii];
                    }
                    OpenXmlCompositeElement ser = null;
                    // Bar and column both use bar series, and stock charts use line series;
                    // DoChartSpecific1 has already rejected any other type.
                    switch (drarovioChartComp.Type)
                    {
                        case "BarChart":
                            ser = new C.BarChartSeries();
                            break;
                        case "ColumnChart":
                            ser = new C.BarChartSeries();
                            break;
                        case "LineChart":
                            ser = new C.LineChartSeries();
                            break;
                        case "PieChart":
                            ser = new C.PieChartSeries();
                            break;
                        case "ScatterChart":
                            ser = new C.ScatterChartSeries();
                            break;
                        case "StockChart":
                            ser = new C.LineChartSeries();
                            break;
                    }
                    DoGeneralSeriesProperties(ser, drarovioChartComp, drarovioChartStyle, reportDetails, partChart, (UInt32) ii, imageParts, resourceCache, msApps);
                    chtSpecific.AppendChild(ser);
                    serList.Add(ser);
                }
            }

            // The group-level DataLabels element turns every label kind off; labels requested by
            // the style are added for each series by DoValueLabels.
            chtSpecific.AppendChild(new C.DataLabels(new C.ShowLegendKey { Val = false }, new C.ShowValue { Val = false }, new C.ShowCategoryName { Val = false },
                      new C.ShowSeriesName { Val = false }, new C.ShowPercent { Val = false }, new C.ShowBubbleSize { Val = false }));

            if (drarovioChartComp.Type == "BarChart" || drarovioChartComp.Type == "ColumnChart")
            {
                double WidthPt;
                // With legacy settings the plot width is always used; otherwise horizontal bar
                // charts use the plot height because their bars stack along the vertical axis.
                if (reportDetails.UseJALVOROLegacySettings)
                {
                    WidthPt = drarovioChartStyle.Default.WdPts;
                }
                else
                {
                    WidthPt = (drarovioChartComp.Type == "BarChart" ? drarovioChartStyle.Default.HtPts : drarovioChartStyle.Default.WdPts);
                }
                if (!drarovioChartStyle.Default.BarColWdAuto)
                {
                    // The gap percentage comes from the requested bar width, the plot size, the
                    // count of all series in both groups, maxRows and the stacking flag.
                    chtSpecific.AppendChild(new C.GapWidth() { Val = SpreadsheetHelper.CalculateBarGapPC(drarovioChartStyle.Default.BarColWd, WidthPt, drarovioChartStyle.SeriesNames.Count,
                                                                                                       maxRows, drarovioChartStyle.Default.BarIsStack) });
                }

                if (!drarovioChartStyle.Default.Is3D)
                {
                    // Overlap is written only for 2D charts, using the style value cast to a
                    // signed byte.
                    chtSpecific.AppendChild(new C.Overlap() { Val = (SByte) drarovioChartStyle.Default.BarColOverlap });
                }
            }
            if (drarovioChartComp.Type == "StockChart")
            {
                ChartShapeProperties stockChtShpPrp = new ChartShapeProperties();
                // High-low lines take their outline from the first line style, so stock charts
                // depend on at least one line style being configured.
                OpenXMLHelper.CreateShapeOutline(stockChtShpPrp, drarovioChartStyle.Default.LineSeries[0], false, reportDetails);
                chtSpecific.AppendChild (new C.HighLowLines(stockChtShpPrp));
            }
        }

        /// <summary>
        /// Fills one series element in schema order: index, order and name, shape properties,
        /// type-specific points or markers, data labels, category or X data, values, and the smooth
        /// flag for line charts. currEle tracks the last element written so DoValueLabels can
        /// insert the labels directly after it.
        /// </summary>
        private static void DoGeneralSeriesProperties(OpenXmlCompositeElement series, RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, ReportDetails reportDetails, ChartPart partChart,
                                     UInt32 serIdx, Dictionary<String, ImagePart> imageParts, List<string> resourceCache, OfficeApps msApps)
        {
            series.AppendChild(new C.Index { Val = serIdx });
            series.AppendChild(new C.Order { Val = serIdx });
            // The name is an A1 reference to the header cell, converted from the stored R1C1 text,
            // with the cached name so the chart shows without recalculation.
            series.AppendChild(new C.SeriesText { StringReference = new C.StringReference { Formula = new C.Formula(SpreadsheetHelper.ConvertRCAddressToA1(drarovioChartStyle.SeriesNames[(int)serIdx])),
                                                                                                    StringCache = SpreadsheetHelper.CreateStringCache(drarovioChartStyle.SeriesNamesCache[(int)serIdx]) } });
            C.ChartShapeProperties serShapePrp = series.AppendChild(new C.ChartShapeProperties());
            OpenXmlElement currEle = serShapePrp;

            switch (drarovioChartComp.Type)
            {
                case "PieChart":
                    int ii = 0;
                    // Pie charts get one data point per row, each inserted after the previous one,
                    // with colours cycling through ColourSeries; with 3 colours and 5 rows the
                    // points use colours 0, 1, 2, 0, 1.
                    for (int jj = 0; jj < drarovioChartStyle.SeriesRowCt[(int)serIdx]; jj++)
                    {
                        C.DataPoint datPt = currEle.InsertAfterSelf(new C.DataPoint(new C.Index { Val = (UInt32)jj }, new C.Bubble3D { Val = false }));
                        C.ChartShapeProperties datPtShpPrp = datPt.AppendChild(new C.ChartShapeProperties());
                        OpenXMLHelper.CreateShapeFill(datPtShpPrp, drarovioChartStyle.Default.ColourSeries[ii], drarovioChartComp, reportDetails, partChart, imageParts, resourceCache, msApps);
                        OpenXMLHelper.CreateShapeOutline(datPtShpPrp, drarovioChartStyle.Default.SeriesBorder, false, reportDetails);
                        if (ii < drarovioChartStyle.Default.ColourSeries.Count - 1)
                        {
                            ii++;
                        }
                        else
                        {
                            ii = 0;
                        }
                        currEle = datPt;
                    }
                    break;
                case "LineChart":
                case "ScatterChart":
                    if (drarovioChartStyle.Default.LineSeries.Count > 0)
                    {
                        // The style index is the series index wrapped by repeated subtraction, a
                        // modulo; series 5 with 2 line styles uses style 1.
                        int idx = (int)serIdx;
                        while(idx >= drarovioChartStyle.Default.LineSeries.Count)
                        {
                            idx -= drarovioChartStyle.Default.LineSeries.Count;
                        }
                        OpenXMLHelper.CreateShapeOutline(serShapePrp, drarovioChartStyle.Default.LineSeries[idx], false, reportDetails);
                    }
                    if (drarovioChartStyle.Default.MarkerSeries.Count > 0)
                    {
                        int idx = (int)serIdx;
                        while(idx >= drarovioChartStyle.Default.MarkerSeries.Count)
                        {
                            idx -= drarovioChartStyle.Default.MarkerSeries.Count;
                        }
                        RD.DRAROVIOChartMarker mkrSer = drarovioChartStyle.Default.MarkerSeries[idx];
                        byte mkrWd = 5;
                        // TryParse writes 0 when the weight does not parse, so the check below
                        // also restores the default size 5 in that case, not only for weights
                        // below 2.
                        Byte.TryParse(mkrSer.MarkerWt, out mkrWd);
                        if (mkrWd < 2)
                            mkrWd = 5; // The default for a marker
                        C.Marker mkr = new C.Marker { Symbol = new C.Symbol { Val = SpreadsheetHelper.GetMarkerSymbol(mkrSer.MarkerStyle) },
                                                      Size = new C.Size { Val = mkrWd } };
                        C.ChartShapeProperties mkrShpPrp = new C.ChartShapeProperties();
                        // The marker style must be numeric here, since Int32.Parse throws
                        // otherwise. Styles 1, 2, 3 and 8 get a solid fill with no outline, and
                        // any other style gets no fill with a coloured outline.
                        switch (Int32.Parse(mkrSer.MarkerStyle))
                        {
                            case 1:
                            case 2:
                            case 3:
                            case 8:
                                mkrShpPrp.AppendChild(new A.SolidFill { RgbColorModelHex = new A.RgbColorModelHex() { Val = mkrSer.Color.GetRGB() } }); 
                                mkrShpPrp.AppendChild(new A.Outline(new A.NoFill()));
                                break;
                            default:
                                mkrShpPrp.AppendChild(new A.NoFill());
                                mkrShpPrp.AppendChild(new A.Outline(new A.SolidFill { RgbColorModelHex = new A.RgbColorModelHex() { Val = mkrSer.Color.GetRGB() } }));
                                break;
                        }
                        // The marker colour is also registered with the report style's Excel
                        // colours.
                        reportDetails.RDOStyle.AddXLColour(mkrSer.Color);
                        mkr.ChartShapeProperties = mkrShpPrp;
                        currEle = series.AppendChild(mkr);
                    }
                    else
                    {
                        // With no marker styles configured, lines are drawn without markers.
                        currEle = series.AppendChild(new C.Marker { Symbol = new C.Symbol { Val = C.MarkerStyleValues.None } });
                    }
                    break;
                case "StockChart":
                    OpenXMLHelper.CreateShapeOutline(serShapePrp, null, false, reportDetails);
                    // Series 0 and 1 of a stock chart carry no markers, and from the third series
                    // on each point is a 3-point dash coloured from the first line style.
                    if (serIdx < 2)
                    {
                        currEle = series.AppendChild(new C.Marker { Symbol = new C.Symbol { Val = C.MarkerStyleValues.None } });
                    }
                    else
                    {
                        C.ChartShapeProperties mkrShpPrp = new C.ChartShapeProperties();
                        OpenXMLHelper.CreateShapeFill(mkrShpPrp, drarovioChartStyle.Default.LineSeries[0].Color(), drarovioChartComp, reportDetails, partChart, imageParts, resourceCache, msApps);
                        OpenXMLHelper.CreateShapeOutline(mkrShpPrp, drarovioChartStyle.Default.LineSeries[0], false, reportDetails);
                        C.Marker  mkr = new C.Marker { Symbol = new C.Symbol { Val = C.MarkerStyleValues.Dash },
                                                       Size = new C.Size { Val = 3 } ,
                                                       ChartShapeProperties = mkrShpPrp};
                        currEle = series.AppendChild(mkr);
                    }
                    break;
                default:
                    // Bars and columns take their fill from ColourSeries, cycling by series index
                    // in the same way as the line styles, and their outline from SeriesBorder.
                    if (drarovioChartStyle.Default.ColourSeries.Count > 0)
                    {
                        int idx = (int)serIdx;
                        while(idx >= drarovioChartStyle.Default.ColourSeries.Count)
                        {
                            idx -= drarovioChartStyle.Default.ColourSeries.Count;
                        }
                        OpenXMLHelper.CreateShapeFill(serShapePrp, drarovioChartStyle.Default.ColourSeries[idx], drarovioChartComp, reportDetails, partChart, imageParts, resourceCache, msApps);
                    }
                    OpenXMLHelper.CreateShapeOutline(serShapePrp, drarovioChartStyle.Default.SeriesBorder, false, reportDetails);
                    currEle = series.AppendChild(new C.InvertIfNegative { Val = false });
                    break;
            }

            // Labels must follow the shape, point or marker elements written above and come before
            // the category and value data.
            DoValueLabels(drarovioChartComp, drarovioChartStyle, reportDetails, series, currEle, (int)serIdx);

            if (drarovioChartComp.Type == "ScatterChart")
            {
                // Scatter series take numeric X values from column 1 and Y values from their own
                // column, both as A1 references with cached numbers.
                series.AppendChild(new C.XValues { NumberReference = new C.NumberReference { Formula = new C.Formula(SpreadsheetHelper.ConvertRCAddressToA1(drarovioChartStyle.SeriesXValues[(int)serIdx])),
                                                                                              NumberingCache = SpreadsheetHelper.CreateNumberingCache(drarovioChartStyle.SeriesXValuesCache[(int)serIdx] ) } });
                series.AppendChild(new C.YValues { NumberReference = new C.NumberReference { Formula = new C.Formula(SpreadsheetHelper.ConvertRCAddressToA1(drarovioChartStyle.SeriesValues[(int)serIdx])),
                                                                                             NumberingCache = SpreadsheetHelper.CreateNumberingCache(drarovioChartStyle.SeriesValuesCache[(int)serIdx]) } });
            }
            else
            {
                String dateLocale = null;
                if (drarovioChartStyle.HorizAxis != null)
                {
                    // The horizontal axis label format, or dd mmm yyyy when it is empty, becomes
                    // the number format of a numeric category cache.
                    dateLocale = ProcessFormatString (drarovioChartStyle.HorizAxis.LabelForm, reportDetails, "dd mmm yyyy");
                }
                // Time-scale line charts and charts whose last series has decimal, integer or
                // datetime categories get numeric category data; all others get string categories.
                if (drarovioChartComp.Type == "LineChart" && drarovioChartStyle.HorizAxis.XAxisType.ToLower() == "time-scale")
                {
                    series.AppendChild(new C.CategoryAxisData { NumberReference = new C.NumberReference { Formula = new C.Formula(SpreadsheetHelper.ConvertRCAddressToA1(drarovioChartStyle.SeriesXValues[(int)serIdx])),
                                                                                                          NumberingCache =SpreadsheetHelper.CreateNumberingCache(drarovioChartStyle.SeriesXValuesCache[(int)serIdx], dateLocale)} });
                }
                else if (drarovioChartStyle.CategoryDataType == "decimal" || drarovioChartStyle.CategoryDataType == "integer" || drarovioChartStyle.CategoryDataType == "datetime")
                {
                    series.AppendChild(new C.CategoryAxisData { NumberReference = new C.NumberReference { Formula = new C.Formula(SpreadsheetHelper.ConvertRCAddressToA1(drarovioChartStyle.SeriesXValues[(int)serIdx])),
                                                                                                          NumberingCache = SpreadsheetHelper.CreateNumberingCache(drarovioChartStyle.SeriesXValuesCache[(int)serIdx], dateLocale) } });
                }
                else
                {
                    series.AppendChild(new C.CategoryAxisData { StringReference = new C.StringReference { Formula = new C.Formula(SpreadsheetHelper.ConvertRCAddressToA1(drarovioChartStyle.SeriesXValues[(int)serIdx])),
                                                                                                          StringCache = SpreadsheetHelper.CreateStringCache(drarovioChartStyle.SeriesXValuesCache[(int)serIdx]) } });
                }
                series.AppendChild(new C.Values { NumberReference = new C.NumberReference { Formula = new C.Formula(SpreadsheetHelper.ConvertRCAddressToA1(drarovioChartStyle.SeriesValues[(int)serIdx])),
                                                                                             NumberingCache = SpreadsheetHelper.CreateNumberingCache(drarovioChartStyle.SeriesValuesCache[(int)serIdx]) } });
            }
            if (drarovioChartComp.Type == "LineChart")
            {
                series.AppendChild(new C.Smooth { Val = false });
            }
        }

        /// <summary>
        /// Adds a DataLabels element right after currEle when at least one label kind is on. Pie
        /// charts get one DataLabel per point, with text colours cycling through LabelSeries in the
        /// same way as the slice colours, followed by the shared settings for the series.
        /// </summary>
        private static void DoValueLabels(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, ReportDetails reportDetails, OpenXmlCompositeElement seriesX, OpenXmlElement currEle, int serIdx)
        {
            RD.DRAROVIOChartLabel crtLabel = drarovioChartStyle.Label;
            if (crtLabel.ShowSeriesLabel || crtLabel.ShowValueLabel || crtLabel.ShowCatLabel || crtLabel.ShowPCentLabel)
            {
                C.DataLabels dtaLab = new C.DataLabels();
                if (drarovioChartComp.Type == "PieChart")
                {
                    int ii = 0;
                    for (int jj = 0; jj < drarovioChartStyle.SeriesRowCt[serIdx]; jj++)
                    {
                        C.DataLabel dataLbl = new C.DataLabel(new C.Index { Val = (UInt32)jj });
                        dataLbl.AppendChild(new C.NumberingFormat { FormatCode = ProcessFormatString(crtLabel.ValueFormat, reportDetails, "General"), SourceLinked = false });
                        C.ChartShapeProperties dataLblShpPrp = dataLbl.AppendChild(new C.ChartShapeProperties());
                        // An opaque font background gives each pie label a solid fill.
                        if (crtLabel.Font.FontBackground.ToLower() == "opaque")
                        {
                            dataLblShpPrp.AppendChild(new A.SolidFill());
                        }
                        dataLbl.AppendChild(SpreadsheetHelper.CreateTextProperties(null, crtLabel.Font, false, drarovioChartStyle.Default.LabelSeries[ii], null, reportDetails.RDOStyle));
                        dataLbl.AppendChild(new C.DataLabelPosition { Val = C.DataLabelPositionValues.OutsideEnd });
                        dataLbl.AppendChild(new C.ShowLegendKey { Val = false });
                        dataLbl.AppendChild(new C.ShowValue { Val = crtLabel.ShowValueLabel });
                        dataLbl.AppendChild(new C.ShowCategoryName { Val = crtLabel.ShowCatLabel });
                        dataLbl.AppendChild(new C.ShowSeriesName { Val = crtLabel.ShowSeriesLabel });
                        dataLbl.AppendChild(new C.ShowPercent { Val = crtLabel.ShowPCentLabel });
                        dataLbl.AppendChild(new C.ShowBubbleSize { Val = false });
                        dtaLab.AppendChild(dataLbl);
                        if (ii < drarovioChartStyle.Default.LabelSeries.Count - 1)
                        {
                            ii++;
                        }
                        else
                        {
                            ii = 0;
                        }
                    }
                }
                // The number format comes from ProcessFormatString, with General when the style
                // gives none.
                dtaLab.AppendChild(new C.NumberingFormat { FormatCode = ProcessFormatString(crtLabel.ValueFormat, reportDetails, "General"), SourceLinked = false });
                C.ChartShapeProperties dtaLabShpPrp = dtaLab.AppendChild(new C.ChartShapeProperties());
                if (crtLabel.Font.FontBackground.ToLower() == "opaque")
                {
                    dtaLabShpPrp.AppendChild(new A.SolidFill());
                }
                else
                {
                    dtaLabShpPrp.AppendChild(new A.NoFill());
                }
                dtaLabShpPrp.AppendChild(new A.Outline(new A.NoFill()));
                dtaLab.AppendChild(SpreadsheetHelper.CreateTextProperties(null, crtLabel.Font, true, null, null, reportDetails.RDOStyle));

                // Pie labels sit outside the slices; 2D unstacked bar and column labels sit
                // outside the bar end, and other charts keep Excel's default position.
                if (drarovioChartComp.Type == "PieChart")
                {
                        dtaLab.AppendChild(new C.DataLabelPosition { Val = C.DataLabelPositionValues.OutsideEnd });
                }
                else if (!drarovioChartStyle.Default.Is3D && !drarovioChartStyle.Default.BarIsStack)
                {
                    if (drarovioChartComp.Type == "BarChart" || drarovioChartComp.Type == "ColumnChart")
                    {
                        dtaLab.AppendChild(new C.DataLabelPosition { Val = C.DataLabelPositionValues.OutsideEnd });
                    }
                }
                dtaLab.AppendChild(new C.ShowLegendKey { Val = false });
                dtaLab.AppendChild(new C.ShowValue { Val = crtLabel.ShowValueLabel });
                dtaLab.AppendChild(new C.ShowCategoryName { Val = crtLabel.ShowCatLabel });
                dtaLab.AppendChild(new C.ShowSeriesName { Val = crtLabel.ShowSeriesLabel });
                dtaLab.AppendChild(new C.ShowPercent { Val = crtLabel.ShowPCentLabel });
                if (drarovioChartComp.Type == "PieChart")
                {
                    dtaLab.AppendChild(new C.ShowBubbleSize { Val = false });
                }
                    // The separator between label parts is added for every chart type.
                    dtaLab.Append(SpreadsheetHelper.GetLabelSeperator(crtLabel.LabelSep));
                if (drarovioChartComp.Type == "PieChart")
                {
                    dtaLab.AppendChild(new C.ShowLeaderLines { Val = false });
                }
                currEle = currEle.InsertAfterSelf(dtaLab);
            }
        }

        /// <summary>
        /// Builds the legend when it is shown and flags the component when Excel must measure the
        /// legend size afterwards. RenderChart checks CalcLegendWidth and CalcLegendHeight and then
        /// runs FindLegendSize.
        /// </summary>
        private static void DoLegend(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, C.Chart chtChart, ReportDetails reportDetails)
        {
            RD.DRAROVIOChartLegend drarovioLegend = drarovioChartStyle.Legend;
            if (!drarovioLegend.Show)
                return;

            C.Legend legend = new C.Legend();
            C.Layout layout = new C.Layout();

            // A manual layout is needed for a floating legend or for any fixed width or height, so
            // it exists before the code below sets its members.
            if (drarovioLegend.Place.ToLower() == "floating" || !drarovioLegend.UseAutoWd || ! drarovioLegend.UseAutoHt)
            {
                layout.ManualLayout = new C.ManualLayout();
            }
            if (drarovioLegend.Place.ToLower() != "floating")
            {
                // A docked legend takes its position from Place.
                legend.LegendPosition = new C.LegendPosition { Val = SpreadsheetHelper.GetLegendPos(drarovioLegend.Place) };
            }
            else
            {
                // A floating legend keeps the right-centre position but is placed by edge-mode
                // left and top values computed from its point position against the background
                // size.
                legend.LegendPosition = new C.LegendPosition { Val = SpreadsheetHelper.GetLegendPos("rightcentre") };
                layout.ManualLayout.TopMode = new C.TopMode { Val = C.LayoutModeValues.Edge };
                layout.ManualLayout.LeftMode = new C.LeftMode { Val = C.LayoutModeValues.Edge };
                layout.ManualLayout.Left = new C.Left { Val = (Double) UtilityHelper.Percentage(drarovioLegend.PositionXPts, drarovioChartStyle.Default.BGWdPts) };
                layout.ManualLayout.Top = new C.Top { Val = (Double) UtilityHelper.Percentage(drarovioLegend.PositionYPts, drarovioChartStyle.Default.BGHtPts) };
            }
            if (!drarovioLegend.UseAutoWd)
            {
                layout.ManualLayout.Width = new C.Width { Val = (Double) UtilityHelper.Percentage(drarovioLegend.WdPts, drarovioChartStyle.Default.BGWdPts) };
            }
            if (!drarovioLegend.UseAutoHt)
            {
                layout.ManualLayout.Height = new C.Height { Val = (Double) UtilityHelper.Percentage(drarovioLegend.HtPts, drarovioChartStyle.Default.BGHtPts) };
            }
            // A floating legend asks Excel to measure any dimension left on auto. A docked legend
            // asks only when exactly one of width and height is auto; with both auto, Excel sizes
            // it without a measuring step.
            if (drarovioLegend.Place.ToLower() == "floating")
            {
                if (drarovioLegend.UseAutoWd)
                {
                    drarovioChartStyle.CalcLegendWidth = true;
                    // The component is added to XLLegendComponents at most once, even when both
                    // dimensions need measuring.
                    if (!reportDetails.XLLegendComponents.Contains(drarovioChartComp))
                    {
                        reportDetails.XLLegendComponents.Add(drarovioChartComp);
                    }
                }
                if (drarovioLegend.UseAutoHt )
                {
                    drarovioChartStyle.CalcLegendHeight = true;
                    if (!reportDetails.XLLegendComponents.Contains(drarovioChartComp))
                    {
                        reportDetails.XLLegendComponents.Add(drarovioChartComp);
                    }
                }
            }
            else
            {
                if (drarovioLegend.UseAutoWd && !drarovioLegend.UseAutoHt)
                {
                    drarovioChartStyle.CalcLegendWidth = true;
                    if (!reportDetails.XLLegendComponents.Contains(drarovioChartComp))
                    {
                        reportDetails.XLLegendComponents.Add(drarovioChartComp);
                    }
                }
                if (!drarovioLegend.UseAutoWd && drarovioLegend.UseAutoHt)
                {
                    drarovioChartStyle.CalcLegendHeight = true;
                    if (!reportDetails.XLLegendComponents.Contains(drarovioChartComp))
                    {
                        reportDetails.XLLegendComponents.Add(drarovioChartComp);
                    }
                }
            }

            legend.Append(layout);
            C.ChartShapeProperties legShpPrp = new C.ChartShapeProperties();
            if (drarovioLegend.Font.FontBackground.ToLower() == "opaque")
            {
                legShpPrp.AppendChild(new A.SolidFill());
            }
            else
            {
                legShpPrp.AppendChild(new A.NoFill());
            }
            OpenXMLHelper.CreateShapeOutline(legShpPrp, drarovioLegend.Border, false, reportDetails);
            legend.AppendChild(legShpPrp);
            legend.AppendChild(SpreadsheetHelper.CreateTextProperties(null, drarovioLegend.Font, true, null, null, reportDetails.RDOStyle));
            // Assigning through the Legend property places the element in its schema position
            // within the chart.
            chtChart.Legend = legend;
        }

        private static void DoTitle(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, C.Chart chtChart, ReportDetails reportDetails)
        {
            RD.DRAROVIOChartTitle drarovioTitle = drarovioChartStyle.Title;
            if (!drarovioTitle.Show)
                return;

            C.Layout layout = new C.Layout();
            C.Title title = new C.Title { ChartText = SpreadsheetHelper.CreateChartTextProperties(drarovioTitle.Text.ApplyFontCase(drarovioTitle.Font.FontCase), drarovioTitle.Font, true, null, null, reportDetails.RDOStyle) };

            if (drarovioTitle.Align.ToLower() == "floating" || !drarovioTitle.UseAutoWd || ! drarovioTitle.UseAutoHt)
            {
                layout.ManualLayout = new C.ManualLayout();
            }
            if (drarovioTitle.Align.ToLower() == "floating")
            {
                layout.ManualLayout.AppendChild(new C.TopMode { Val = C.LayoutModeValues.Factor });
                layout.ManualLayout.AppendChild(new C.LeftMode { Val = C.LayoutModeValues.Factor });
                layout.ManualLayout.AppendChild(new C.Left { Val = (Double) drarovioTitle.PositionXPts / drarovioChartStyle.Default.BGWdPts });
                layout.ManualLayout.AppendChild(new C.Top { Val = (Double) drarovioTitle.PositionYPts / drarovioChartStyle.Default.BGHtPts });
            }
            if (!drarovioTitle.UseAutoWd)
            {
                layout.ManualLayout.AppendChild(new C.Width { Val = (Double) drarovioTitle.WdPts / drarovioChartStyle.Default.BGWdPts });
            }
            if (!drarovioTitle.UseAutoHt)
            {
                layout.ManualLayout.AppendChild(new C.Height { Val = (Double) drarovioTitle.HtPts / drarovioChartStyle.Default.BGHtPts });
            }

            title.AppendChild(layout);
            if (drarovioTitle.Font.FontBackground.ToLower() == "opaque")
            {
                title.AppendChild(new C.ChartShapeProperties(new A.SolidFill()));
            }
            chtChart.Title = title;
        }

        /// <summary>
        /// Adds a horizontal and a vertical axis to the plot area for one chart-type element; pie
        /// charts have no axes. Scatter charts use a value axis for X, time-scale line charts use a
        /// date axis, and all others use a category axis.
        /// </summary>
        private static void DoAxes(RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, C.PlotArea pltArea, ReportDetails reportDetails, OpenXmlCompositeElement chtSpecific, Boolean isPrimary)
        {
            if (drarovioChartComp.Type == "PieChart")
                return;

            OpenXmlCompositeElement horizAxis;
            if (drarovioChartComp.Type == "ScatterChart")
            {
                horizAxis = new C.ValueAxis();
            }
            else if (drarovioChartComp.Type == "LineChart" && drarovioChartStyle.HorizAxis.XAxisType.ToLower() == "time-scale")
            {
                horizAxis = new C.DateAxis();
            }
            else 
            {
                horizAxis = new C.CategoryAxis();
            }

            RD.DRAROVIOChartAxis drarovioHorizAxis = drarovioChartStyle.HorizAxis;
            // The primary pair uses axis ids 1 (horizontal) and 2 (vertical), and the secondary
            // pair uses 3 and 4. Both pairs take their horizontal settings from HorizAxis, while
            // the vertical axis uses PrimAxis or SecAxis.
            UInt32 horizAxIdx = (UInt32)(isPrimary ? 1 : 3);
            RD.DRAROVIOChartAxis drarovioVertAxis = (isPrimary ? drarovioChartStyle.PrimAxis : drarovioChartStyle.SecAxis);
            UInt32 vertAxIdx = (UInt32)(isPrimary ? 2 : 4);

            DoGeneralAxisProperties(true, horizAxis, drarovioChartComp, drarovioChartStyle, drarovioHorizAxis, drarovioVertAxis, pltArea, reportDetails, 
                                    chtSpecific, horizAxIdx, vertAxIdx, isPrimary);

            C.ValueAxis vertAxis = new C.ValueAxis();
            DoGeneralAxisProperties(false, vertAxis, drarovioChartComp, drarovioChartStyle, drarovioVertAxis, drarovioHorizAxis, pltArea, reportDetails, 
                                    chtSpecific, vertAxIdx, horizAxIdx, isPrimary);
        }

        /// <summary>
        /// Appends one axis in schema order: id, scaling, delete, position, gridlines, title,
        /// number format, ticks, shape and text properties, crossing axis, crossing settings and
        /// type-specific units. It also adds the axis id to the chart-type element and the axis to
        /// the plot area. A secondary horizontal axis gets no limits, no gridlines and no shape or
        /// text properties, and is hidden.
        /// </summary>
        private static void DoGeneralAxisProperties(Boolean isCatAxis, OpenXmlCompositeElement axis, RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle,
                                                    RD.DRAROVIOChartAxis drarovioAxis, RD.DRAROVIOChartAxis drarovioCrossAxis, C.PlotArea pltArea, ReportDetails reportDetails,
                                                    OpenXmlCompositeElement chtSpecific, UInt32Value axId, UInt32Value crossAxId, Boolean isPrimary)
        {
            axis.AppendChild(new C.AxisId { Val = axId });
            pltArea.AppendChild(axis);
            chtSpecific.AppendChild(new C.AxisId { Val = axId});
            // InRev reverses the axis by using max-to-min orientation.
            C.Scaling axisScaling = new C.Scaling { Orientation = new C.Orientation { Val =  ( drarovioAxis.InRev ? C.OrientationValues.MaxMin : C.OrientationValues.MinMax ) } };

            if (isPrimary || !isCatAxis)
            {
                // Category axes get limits only for time-scale line charts: manual dates when not
                // HasCalc and not on auto, otherwise the calculated dates, each parsed and stored
                // as an OLE date number.
                if (isCatAxis && drarovioChartComp.Type != "ScatterChart")
                {
                    if (drarovioChartComp.Type == "LineChart" && drarovioAxis.XAxisType.ToLower() == "time-scale")
                    {
                        if (!drarovioAxis.HasCalc)
                        {
                            if (!drarovioAxis.AutoMaxDate && drarovioAxis.MaxDat != null && drarovioAxis.MaxDat != "")
                            {
                                axisScaling.MaxAxisValue = new C.MaxAxisValue { Val = DateTime.Parse(drarovioAxis.MaxDat).ToOADate() };
                            }
                            if (!drarovioAxis.AutoMinDate && drarovioAxis.MinDat != null && drarovioAxis.MinDat != "")
                            {
                                axisScaling.MinAxisValue = new C.MinAxisValue { Val = DateTime.Parse(drarovioAxis.MinDat).ToOADate() };
                            }
                        }
                        else
                        {
                            if (drarovioAxis.CalcMaxDate != null && drarovioAxis.CalcMaxDate != "")
                            {
                                axisScaling.MaxAxisValue = new C.MaxAxisValue { Val = DateTime.Parse(drarovioAxis.CalcMaxDate).ToOADate() };
                            }
                            if (drarovioAxis.CalcMinDate != null && drarovioAxis.CalcMinDate != "")
                            {
                                axisScaling.MinAxisValue = new C.MinAxisValue { Val = DateTime.Parse(drarovioAxis.CalcMinDate).ToOADate() };
                            }
                        }
                    }
                }
                else if (drarovioAxis.UseLog || !drarovioAxis.HasCalc)
                {
                    if (drarovioAxis.UseLog)
                        axisScaling.LogBase = new C.LogBase() { Val = 10 };

                    if (drarovioChartComp.Type != "ScatterChart")
                    {
                        if (!drarovioAxis.AutoMax)
                        {
                            axisScaling.MaxAxisValue = new C.MaxAxisValue { Val = drarovioAxis.Max };
                        }
                        if (!drarovioAxis.AutoMin)
                        {
                            axisScaling.MinAxisValue = new C.MinAxisValue { Val = drarovioAxis.Min };
                        }
                    }
                }
                else 
                {
                    // Calculated limits are stored as text and parsed as doubles; a null value
                    // leaves that end automatic.
                    if (drarovioAxis.CalcMax != null)
                    {
                        axisScaling.MaxAxisValue = new C.MaxAxisValue { Val = Double.Parse(drarovioAxis.CalcMax) };
                    }
                    if (drarovioAxis.CalcMin != null)
                    {
                        axisScaling.MinAxisValue = new C.MinAxisValue { Val = Double.Parse(drarovioAxis.CalcMin) };
                    }
                }
                //Excel 2007 does not like min values greater than the max value - excel 2010 does ok
                if (axisScaling.MinAxisValue != null && axisScaling.MaxAxisValue != null && (Double) axisScaling.MaxAxisValue.Val < (Double) axisScaling.MinAxisValue.Val)
                {
                    axisScaling.MaxAxisValue = null;
                    axisScaling.MinAxisValue = null;
                }
            }
            
            axis.AppendChild(axisScaling);
            if (isPrimary || !isCatAxis)
            {
                // The axis is hidden when ShowAxis is false.
                axis.AppendChild(new C.Delete { Val = !drarovioAxis.ShowAxis });
            }
            else
            {
                axis.AppendChild(new C.Delete { Val = true });
            }
            C.AxisPositionValues axisPosition = C.AxisPositionValues.Left;
            if (isCatAxis)
            {
                // The category axis moves to the far side when its crossing axis crosses at
                // maximum: right for 2D bar charts, top for other 2D charts, and left or bottom in
                // 3D. Otherwise it sits left for bar charts and bottom for the rest.
                if (drarovioCrossAxis.Crosses != null && drarovioCrossAxis.Crosses.ToLower() == "maximum")
                {
                    if (drarovioChartComp.Type == "BarChart")
                    {
                        axisPosition = (drarovioChartStyle.Default.Is3D ? C.AxisPositionValues.Left : C.AxisPositionValues.Right);
                    }
                    else
                    {
                        axisPosition = (drarovioChartStyle.Default.Is3D ? C.AxisPositionValues.Bottom : C.AxisPositionValues.Top);
                    }
                }
                else if (drarovioChartComp.Type == "BarChart")
                {
                    axisPosition = C.AxisPositionValues.Left;
                }
                else
                {
                    axisPosition = C.AxisPositionValues.Bottom;
                }
            }
            else
            {
                // The primary 2D value axis sits on the crossing side: top or right when it
                // crosses at maximum, bottom or left otherwise. Secondary and 3D value axes take
                // the opposite side, so a secondary column-chart axis that does not cross at
                // maximum sits on the right.
                if (drarovioCrossAxis.XYAxisCrossesMax)
                {
                    if (drarovioChartComp.Type == "BarChart")
                    {
                        axisPosition = (isPrimary && !drarovioChartStyle.Default.Is3D ? C.AxisPositionValues.Top : C.AxisPositionValues.Bottom);
                    }
                    else
                    {
                        axisPosition = (isPrimary && !drarovioChartStyle.Default.Is3D ? C.AxisPositionValues.Right : C.AxisPositionValues.Left);
                    }
                }
                else if (drarovioChartComp.Type == "BarChart")
                {
                    axisPosition = (isPrimary && !drarovioChartStyle.Default.Is3D ? C.AxisPositionValues.Bottom : C.AxisPositionValues.Top);
                }
                else
                {
                    axisPosition = (isPrimary && ! drarovioChartStyle.Default.Is3D ? C.AxisPositionValues.Left : C.AxisPositionValues.Right);
                }
            }
            axis.AppendChild(new C.AxisPosition { Val = axisPosition });



            // Gridlines must come right after the position element; DoAxisGridlines adds them only
            // for primary axes.
            DoAxisGridlines(isCatAxis, axis, drarovioChartComp, drarovioChartStyle, drarovioAxis, reportDetails, isPrimary);

            if (drarovioAxis.Title != null && drarovioAxis.Title != String.Empty)
            {
                axis.AppendChild(DoAxisTitle(drarovioChartStyle, drarovioAxis, reportDetails));
            }
            axis.AppendChild(new C.NumberingFormat { FormatCode = ProcessFormatString(drarovioAxis.LabelForm, reportDetails, "General"), SourceLinked = false });
            axis.AppendChild(new C.MajorTickMark { Val = SpreadsheetHelper.GetTickType(drarovioAxis.MajTick) });
            axis.AppendChild(new C.MinorTickMark { Val = SpreadsheetHelper.GetTickType(drarovioAxis.MinTick) });
            axis.AppendChild(new C.TickLabelPosition { Val = SpreadsheetHelper.GetTickLabelPos(drarovioAxis.ValLabPos) });
            if (isPrimary || !isCatAxis)
            {
                C.ChartShapeProperties shpPrp = new C.ChartShapeProperties();
                OpenXMLHelper.CreateShapeOutline(shpPrp, drarovioAxis.AxisLine, false, reportDetails);
                axis.AppendChild(shpPrp);
                // Label rotation comes from LabelRotDegs, corrected and converted to the angle
                // units the body properties expect.
                A.BodyProperties bodyPrp = new A.BodyProperties { Rotation = MeasureConverter.DegreesToAngles(MeasureConverter.CorrectRotation(drarovioAxis.LabelRotDegs)).ToInt32Value () };
                axis.AppendChild(SpreadsheetHelper.CreateTextProperties(null, drarovioAxis.Font, true, null, bodyPrp, reportDetails.RDOStyle));
            }
            axis.AppendChild(new C.CrossingAxis { Val = crossAxId });
            // Crossing settings are left out for 3D charts. A category axis crosses as the
            // crossing axis's Crosses value says.
            if (! drarovioChartStyle.Default.Is3D)
            {
                if (isCatAxis)
                {
                    axis.AppendChild(new C.Crosses { Val = SpreadsheetHelper.GetCrosses(drarovioCrossAxis.Crosses) });
                }
                else
                {
                    if (isPrimary)
                    {
                        // The primary value axis crosses at maximum when asked. Otherwise it
                        // crosses at a parsed date for time-scale line charts or at the parsed
                        // XYAxisCrossesCatNum number, and when neither is set it falls back to
                        // GetCrosses(false).
                        if (drarovioCrossAxis.XYAxisCrossesMax)
                        {
                            axis.AppendChild(new C.Crosses { Val = SpreadsheetHelper.GetCrosses(drarovioCrossAxis.XYAxisCrossesMax) });
                        }
                        else
                        {
                            Boolean retain = false;
                            if (drarovioChartComp.Type == "LineChart" && drarovioCrossAxis.XAxisType.ToLower () == "time-scale")
                            {
                                if ((drarovioCrossAxis.YAxisCrosses ?? "") != string.Empty)
                                {
                                    axis.AppendChild(new C.CrossesAt { Val = DateTime.Parse(drarovioCrossAxis.YAxisCrosses).ToOADate() });
                                    retain = true;
                                }
                            }
                            else if ((drarovioCrossAxis.XYAxisCrossesCatNum ?? "") != string.Empty)
                            {
                                axis.AppendChild(new C.CrossesAt { Val = Double.Parse(drarovioCrossAxis.XYAxisCrossesCatNum) });
                                retain = true;
                            }
                            if (!retain)
                            {
                                axis.AppendChild(new C.Crosses { Val = SpreadsheetHelper.GetCrosses(drarovioCrossAxis.XYAxisCrossesMax) });
                            }
                        }
                    }
                    else
                    {
                        // The secondary value axis always crosses at the maximum, so it sits
                        // opposite the primary one.
                        axis.AppendChild(new C.Crosses { Val = C.CrossesValues.Maximum });
                    }
                    axis.AppendChild(new C.CrossBetween { Val = drarovioCrossAxis.XYAxisCrossesBetween ? C.CrossBetweenValues.Between : C.CrossBetweenValues.MidpointCategory });
                }
            }
            if (isCatAxis && drarovioChartComp.Type != "ScatterChart")
            {
                // Category labels are not auto-labelled, and non-time-scale axes start with a
                // label skip of 1, meaning every label is shown.
                axis.AppendChild(new C.AutoLabeled { Val = false });
                if (drarovioAxis.XAxisType.ToLower() != "time-scale")
                {
                    axis.AppendChild(new C.TickLabelSkip { Val = 1 });
                }
            }

            if (isPrimary || !isCatAxis)
            {
                if (isCatAxis && drarovioChartComp.Type != "ScatterChart")
                {
                    if (drarovioChartComp.Type == "LineChart" && drarovioAxis.XAxisType.ToLower() == "time-scale")
                    {
                        // Time-scale axes take base, major and minor units from the manual steps
                        // when HasCalc is false and each step is not on auto, otherwise from the
                        // calculated steps; a step is written only when greater than 0 and a unit
                        // only when not empty.
                        if (drarovioAxis.DateUnit != null && drarovioAxis.DateUnit != "")
                        {
                            axis.AppendChild(new C.BaseTimeUnit { Val = SpreadsheetHelper.GetTimeUnit(drarovioAxis.DateUnit) });
                        }
                        if (!drarovioAxis.HasCalc)
                        {
                            if (!drarovioAxis.AutoMajStep)
                            {
                                if (drarovioAxis.MajStep > 0)
                                {
                                    axis.AppendChild(new C.MajorUnit { Val = drarovioAxis.MajStep });
                                }
                                if (drarovioAxis.MajStepUnit != null && drarovioAxis.MajStepUnit != "")
                                {
                                    axis.AppendChild(new C.MajorTimeUnit { Val = SpreadsheetHelper.GetTimeUnit(drarovioAxis.MajStepUnit) });
                                }
                            }
                            if (!drarovioAxis.AutoMnrStep)
                            {
                                if (drarovioAxis.MnrStep > 0)
                                {
                                    axis.AppendChild(new C.MinorUnit { Val = drarovioAxis.MnrStep });
                                }
                                if (drarovioAxis.MnrStepUnit != null && drarovioAxis.MnrStepUnit != "")
                                {
                                    axis.AppendChild(new C.MinorTimeUnit { Val = SpreadsheetHelper.GetTimeUnit(drarovioAxis.MnrStepUnit) });
                                    return;
                                }
                            }
                        }
                        else 
                        {
                            if (drarovioAxis.CalcMajStep > 0)
                            {
                                axis.AppendChild(new C.MajorUnit { Val = drarovioAxis.CalcMajStep });
                            }
                            if (drarovioAxis.CalcMajStepUnit != null && drarovioAxis.CalcMajStepUnit != "")
                            {
                                axis.AppendChild(new C.MajorTimeUnit { Val = SpreadsheetHelper.GetTimeUnit(drarovioAxis.CalcMajStepUnit) });
                            }
                            if (drarovioAxis.CalcMnrStep > 0)
                            {
                                axis.AppendChild(new C.MinorUnit { Val = drarovioAxis.CalcMnrStep });
                            }
                            if (drarovioAxis.CalcMnrStepUnit != null && drarovioAxis.CalcMnrStepUnit != "")
                            {
                                axis.AppendChild(new C.MinorTimeUnit { Val = SpreadsheetHelper.GetTimeUnit(drarovioAxis.CalcMnrStepUnit) });
                                return;
                            }
                        }
                    }
                    else
                    { 
                        // CatTickLabels replaces the value of the skip element added above instead
                        // of adding a second one; "3" shows every third category label.
                        if (drarovioAxis.CatTickLabels != null && drarovioAxis.CatTickLabels != String.Empty)
                        {
                            C.TickLabelSkip  tickLblSkip = axis.Elements<C.TickLabelSkip>().FirstOrDefault();
                            if (tickLblSkip == null)
                            {
                                axis.AppendChild(new C.TickLabelSkip { Val = Int32.Parse(drarovioAxis.CatTickLabels) });
                            }
                            else
                            {
                                tickLblSkip.Val = Int32.Parse(drarovioAxis.CatTickLabels);
                            }
                        }
                        // CatTicks sets how many categories lie between tick marks.
                        if (drarovioAxis.CatTicks != null && drarovioAxis.CatTicks != String.Empty)
                        {
                            axis.AppendChild(new C.TickMarkSkip { Val = Int32.Parse(drarovioAxis.CatTicks) });
                        }
                    }
                }
                else
                {
                    C.MajorUnit majStep = null;
                    C.MinorUnit mnrStep = null;
                    // Value axes use the manual steps (not on scatter charts) when UseLog is set
                    // or HasCalc is false, otherwise the calculated steps; only positive steps are
                    // kept.
                    if (drarovioAxis.UseLog || !drarovioAxis.HasCalc)
                    {
                        if (drarovioChartComp.Type != "ScatterChart")
                        {
                            if (!drarovioAxis.AutoMajStep && drarovioAxis.MajStep > 0)
                            {
                                majStep = new C.MajorUnit() { Val = drarovioAxis.MajStep };
                            }
                            if (!drarovioAxis.AutoMnrStep && drarovioAxis.MnrStep > 0)
                            {
                                mnrStep = new C.MinorUnit() { Val = drarovioAxis.MnrStep };
                            }
                        }
                    }
                    else
                    {
                        if (drarovioAxis.CalcMajStep > 0)
                        {
                            majStep = new C.MajorUnit() { Val = drarovioAxis.CalcMajStep };
                        }
                        if (drarovioAxis.CalcMnrStep > 0)
                        {
                            mnrStep = new C.MinorUnit() { Val = drarovioAxis.CalcMnrStep };
                        }
                    }
                    // A zero major step is raised to 0.1, and a minor step larger than the major
                    // makes the major equal to it; major 5 with minor 10 becomes major 10.
                    if (majStep != null && majStep.Val == 0)
                    {
                        majStep.Val = 0.1;
                    }
                    if (majStep != null && mnrStep != null && mnrStep.Val > majStep.Val)
                    {
                        majStep.Val = mnrStep.Val.Value;
                    }
                    if (majStep != null)
                    {
                        axis.AppendChild(majStep);
                    }
                    if (mnrStep != null)
                    {
                        axis.AppendChild(mnrStep);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the Excel number format to write. An empty format becomes defFormat with no
        /// locale prefix, while a non-empty one gets DateLocale in front unless it already starts
        /// with it.
        /// </summary>
        private static String ProcessFormatString(String format, ReportDetails reportDetails, String defFormat)
        {
            if ((format ?? "") == string.Empty)
            {
                format = defFormat;
            }
            else
            {
                if (reportDetails.DateLocale != "" && !format.StartsWith(reportDetails.DateLocale))
                {
                    format = reportDetails.DateLocale + format;
                }
            }
            // When ConvertExcelNumberFormats is "1" the separators are swapped through a '|'
            // placeholder so the two replacements do not collide. With decimal "," and thousands
            // ".", "#,##0.00" becomes "#,##0|00", then "#.##0|00", then "#.##0,00".
            if (ConfigurationHelper.GetGlobalValue("ConvertExcelNumberFormats", "0") == "1")
            {
                if (reportDetails.DecimalSeparator != ".")
                {
                    format = format.Replace('.', '|');
                }
                if (reportDetails.ThousandSeparator != ",")
                {
                    format = format.Replace(",", reportDetails.ThousandSeparator);
                }
                if (reportDetails.DecimalSeparator != ".")
                {
                    format = format.Replace("|", reportDetails.DecimalSeparator);
                }
            }
            return format;
        }

        /// <summary>
        /// Builds an axis title with the axis font case and rotation. A floating title gets
        /// factor-mode left and top values from its point position against the background size,
        /// otherwise an empty layout leaves placement to Excel; an opaque background adds a solid
        /// fill.
        /// </summary>
        private static C.Title DoAxisTitle(RD.DRAROVIOChartStyle drarovioChartStyle, RD.DRAROVIOChartAxis drarovioAxis, ReportDetails reportDetails)
        {
            A.BodyProperties titlBodyProps = new A.BodyProperties { Rotation = (int) MeasureConverter.DegreesToAngles(MeasureConverter.CorrectRotation(drarovioAxis.TitleRotDegs)),
                                                                                                              Vertical = A.TextVerticalValues.Horizontal};
            C.Title title = new C.Title { ChartText = SpreadsheetHelper.CreateChartTextProperties(drarovioAxis.Title.ApplyFontCase(drarovioAxis.Font.FontCase), drarovioAxis.Font, true, null, titlBodyProps, reportDetails.RDOStyle) };

            if (drarovioAxis.TitlePlace.ToLower() == "floating")
            {
                C.Layout layout = new C.Layout { ManualLayout = new C.ManualLayout() };
                layout.ManualLayout.AppendChild(new C.LeftMode { Val = C.LayoutModeValues.Factor});
                layout.ManualLayout.AppendChild(new C.TopMode { Val = C.LayoutModeValues.Factor});
                layout.ManualLayout.AppendChild(new C.Left { Val = (double) drarovioAxis.TitleXPts / drarovioChartStyle.Default.BGWdPts });
                layout.ManualLayout.AppendChild(new C.Top { Val = (double) drarovioAxis.TitleYPts / drarovioChartStyle.Default.BGHtPts });
                title.AppendChild(layout);
            }
            else
            {
                title.AppendChild(new C.Layout());
            }
            if (drarovioAxis.Font.FontBackground.ToLower() == "opaque")
            {
                title.AppendChild(new C.ChartShapeProperties(new A.SolidFill()));
            }
            return title;
        }

        /// <summary>
        /// Only primary axes get gridlines. In bar charts the category axis runs vertically, so it
        /// takes the horizontal gridline settings and the value axis takes the vertical ones; other
        /// chart types use the reverse mapping.
        /// </summary>
        private static void DoAxisGridlines(Boolean isCatAxis, OpenXmlCompositeElement axis, RD.DRAROVIOComponent drarovioChartComp, RD.DRAROVIOChartStyle drarovioChartStyle, 
                                            RD.DRAROVIOChartAxis drarovioAxis, ReportDetails reportDetails, Boolean isPrimary)
        {
            RD.DRAROVIOLine maj = null;
            RD.DRAROVIOLine min = null;
            if (!isPrimary)
                return;
            if (drarovioChartComp.Type == "BarChart")
            {
                if (isCatAxis)
                {
                    if ( drarovioChartStyle.GridLines.ShoHMaj )
                    {
                        maj = drarovioChartStyle.GridLines.HMajGrid;
                    }
                    if ( drarovioChartStyle.GridLines.ShoHMin )
                    {
                        min = drarovioChartStyle.GridLines.HMinGrid;
                    }
                }
                else
                {
                    if ( drarovioChartStyle.GridLines.ShoVMaj )
                    {
                        maj = drarovioChartStyle.GridLines.VMajGrid;
                    }
                    if ( drarovioChartStyle.GridLines.ShoVMin )
                    {
                        min = drarovioChartStyle.GridLines.VMinGrid;
                    }
                }
            }
            else
            {
                if (isCatAxis)
                {
                    if ( drarovioChartStyle.GridLines.ShoVMaj )
                    {
                        maj = drarovioChartStyle.GridLines.VMajGrid;
                    }
                    if ( drarovioChartStyle.GridLines.ShoVMin )
                    {
                        min = drarovioChartStyle.GridLines.VMinGrid;
                    }
                }
                else
                {
                    if ( drarovioChartStyle.GridLines.ShoHMaj )
                    {
                        maj = drarovioChartStyle.GridLines.HMajGrid;
                    }
                    if ( drarovioChartStyle.GridLines.ShoHMin )
                    {
                        min = drarovioChartStyle.GridLines.HMinGrid;
                    }
                }
            }

            // Major gridlines are appended before minor ones, each with an outline taken from its
            // line style.
            if (maj != null)
            {
                C.ChartShapeProperties majShapeProps = new C.ChartShapeProperties();
                OpenXMLHelper.CreateShapeOutline(majShapeProps, maj, false, reportDetails);
                axis.AppendChild(new C.MajorGridlines(majShapeProps));
            }
            if (min != null)
            {
                C.ChartShapeProperties minShapeProps = new C.ChartShapeProperties();
                OpenXMLHelper.CreateShapeOutline(minShapeProps, min, false, reportDetails);
                axis.AppendChild(new C.MinorGridlines(minShapeProps));
            }
        }
        private static int CompareCellAddresses (String a, String b)
        {
            int ret;
            ret = int.Parse(a.Split(',')[0]).CompareTo(int.Parse(b.Split(',')[0]));
            if (ret == 0)
            {
                ret = (int.Parse(a.Split(',')[1]).CompareTo(int.Parse(b.Split(',')[1])));
            }
            return ret;
        }

        #endregion Private Methods

        #region Private Data
        /// <summary>
        /// Logger for this class; RenderChart uses it for caught automation errors and
        /// DoChartSpecific1 for unknown chart types.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
		#endregion Private Data
    }
}
