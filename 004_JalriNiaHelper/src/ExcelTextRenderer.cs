/*
 * Writes a text component into an Excel worksheet. It adds an optional preceding heading and a
 * wide first column, then writes one value per data row. Values that count as HTML go to
 * ExcelTextHTMLHelper.InsertHTML; all other values become styled single cells in column 1. Plain
 * rows advance reportDetails.CurrrentXLRow, and the component's span is recorded in
 * XLCompRow1/XLCompRow2 before an optional caption is added.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;

using log4net;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using JalriNia.Helper;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Domain;
using JalriNia.Domain.DS;
using JalriNia.Domain.RD;

namespace JalriNia.Helper {
    public static class ExcelTextRenderer {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void RenderText(
            WorkbookPart		partWorkbook,
            WorksheetPart		partWorksheet,
            DRAROVIOComponent		drarovioTextComp,
            ReportDetails		reportDetails,
            List<string>		resourceCache,
            Dictionary<string, ImagePart> imageParts,
            OfficeApps msApps)
        {
            DRAROVIOTextStyle drarovioTextStyle = (DRAROVIOTextStyle)drarovioTextComp.ComponentStyle;

            if (drarovioTextComp.ComponentStyle.PrecedingHeading.Show) {
                SpreadsheetHelper.InsertPrecedingHeading(partWorksheet, drarovioTextComp, drarovioTextComp.ComponentStyle.PrecedingHeading, reportDetails);
            }

            SheetData sData = partWorksheet.Worksheet.GetFirstChild<SheetData>();
            // The Columns element is inserted before SheetData because the spreadsheet schema puts
            // column definitions ahead of sheet data; column 1 is set to width 140.
            Columns cols = sData.InsertBeforeSelf(new Columns());
            cols.AppendChild(new Column() { Min = 1, Max = 1, CustomWidth = true, Width = 140 });

            // With no rows the method returns here, after the heading and column width are
            // written, so the XLComp bounds and the caption are never set.
            if (drarovioTextComp.ComponentData.RowList.Count == 0) {
                return;
            }

            // Matches DMSrVal to a column name without regard to case; First throws if no column
            // matches.
            DRAROVIODataColumn valueColumn = drarovioTextComp.ComponentData.ColumnList.Where(c => c.Name.ToLower() == drarovioTextComp.DMSrVal.ToLower()).First();

            int valueIndex = drarovioTextComp.ComponentData.ColumnList.IndexOf(valueColumn);
            string valueType = valueColumn.DataType;

            DRAROVIODataRow row;
            // Passed by ref to every InsertHTML call, so its value carries over from one HTML row
            // to the next.
            bool firstTextWasHTML = true;
            drarovioTextComp.XLCompRow1 = reportDetails.CurrrentXLRow;
            drarovioTextComp.XLCompCol1 = 1;

            for (int i = 0; i < drarovioTextComp.ComponentData.RowList.Count; i++) {
                row = drarovioTextComp.ComponentData.RowList[i];
                string text = row.SortableValue(valueIndex, valueType, drarovioTextStyle.Default.Font.FontCase).ToString();

                // A row takes the HTML path if the column type is "html" or if its own text starts
                // with "<html>" in any case, so single rows of another type can still be treated
                // as HTML.
                if (valueType == "html" ||
                    text.StartsWith("<html>", StringComparison.CurrentCultureIgnoreCase)) {
                    ExcelTextHTMLHelper.InsertHTML(text, drarovioTextComp, partWorkbook, partWorksheet, sData, ref firstTextWasHTML, reportDetails, resourceCache, imageParts, msApps);
                } else {
                    Row newRow = sData.AppendChild(new Row() { RowIndex = (uint)reportDetails.CurrrentXLRow, CustomHeight = false});
                    int colIndex = 1;
                    int masterRowIndex = 1;
                    // Font, fill and cell format are registered with RDOStyle for each plain row,
                    // and the returned format index becomes the cell's StyleIndex.
                    int fontIndex = reportDetails.RDOStyle.AddXLFont(drarovioTextStyle.Default.Font);
                    int fillIndex = reportDetails.RDOStyle.AddXLFill(drarovioTextStyle.Default.Font);
                    int cellFormat = reportDetails.RDOStyle.AddXLCellFormat(fontIndex, fillIndex, -1, -1, drarovioTextStyle.Default.Align, "", true);
                    Cell cell = SpreadsheetHelper.InsertSingleCell(partWorksheet, text, newRow, colIndex, masterRowIndex, cellFormat, valueType);
                    cell.StyleIndex = (uint)cellFormat;
                    reportDetails.CurrrentXLRow++;
                }
            }
            // CurrrentXLRow points to the next free row, hence the minus one; starting at row 5
            // with three plain rows, the counter ends at 8 and XLCompRow2 is 7.
            drarovioTextComp.XLCompRow2 = reportDetails.CurrrentXLRow-1;
            drarovioTextComp.XLCompCol2 = 1;
            // Last, add Caption for Text component, if enabled 
            if (drarovioTextComp.ComponentStyle.Caption != null && drarovioTextComp.ComponentStyle.Caption.Show) {
                // The caption is suppressed only when the no-data message is shown and
                // NoData.HideCp is set.
                if (!drarovioTextComp.showNoDataMsg || (drarovioTextComp.showNoDataMsg && !drarovioTextComp.ComponentStyle.NoData.HideCp)) {
                    SpreadsheetHelper.InsertCaption(partWorksheet, drarovioTextComp, drarovioTextComp.ComponentStyle.Caption, reportDetails);
                }
            }
        }
    }
}
