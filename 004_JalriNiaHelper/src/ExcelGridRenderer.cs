/*
 * Copies a grid component's Excel ML template into an OpenXML worksheet. RenderGrid downloads the
 * template, loads it as XML and hands it to ParseExcelML, which first registers each named style
 * in the report's shared font, fill, border, number-format and cell-format tables, then writes the
 * template's columns and rows into the sheet starting at reportDetails.CurrrentXLRow and advances
 * that counter past them. ParseExcelML records the area the grid occupies on the component and
 * returns one type letter per column, which RenderGrid stores on reportDetails.XLGridColumns.
 * Because the row counter is shared, each grid's rows follow those of the grid rendered before it.
 */
using JalriNia.Domain;
using JalriNia.Domain.ExcelML;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Utility;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using DocumentFormat.OpenXml.Validation;
using System;
using System.Collections.Generic;
using System.Globalization;

using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Reflection;
using System.IO;


namespace JalriNia.Helper {

    public static class ExcelGridRenderer {

        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public static void RenderGrid(WorksheetPart partWorksheet, DRAROVIOComponent drarovioGridComp,
                                      ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, OfficeApps msApps) {

            string outLoc = IOHelper.PathCombine(reportDetails.RootFolder, "/Grids/");

            if (!Directory.Exists(outLoc)) {
                Directory.CreateDirectory(outLoc);
            }

            // The component's style must be a DRAROVIOGridStyle or this cast throws.
            // WordMLLocalFile is overwritten with the downloaded template's path, which is reused
            // below as XLMLFile in the column map.
            DRAROVIOGridStyle gridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;
            gridStyle.WordMLLocalFile = UtilityHelper.DownloadWordMLFile(
                reportDetails.TenancyId,
                reportDetails.TenancyCd,
                gridStyle.WordMLURL,
                reportDetails
            );

            XDocument xDoc;

            // The template is opened read-only and fully loaded into memory before the file handle
            // is released.
            using (StreamReader reader = new StreamReader(File.Open(gridStyle.WordMLLocalFile, FileMode.Open, FileAccess.Read))) {
                xDoc = System.Xml.Linq.XDocument.Load(XmlReader.Create(reader), LoadOptions.None);
            }

            // Throws MidalinNonFatalException when the template has no Worksheet element.
            var colTypes = ParseExcelML(partWorksheet, xDoc, drarovioGridComp, reportDetails, resourceCache, imageParts, msApps);

            // A null result means every declared template column had a fixed width, so no column
            // map is recorded; otherwise LastRow comes from XLCompRow2, which ParseExcelML has
            // just set.
            if (colTypes != null) {

                ExcelColumnMap xcm = new ExcelColumnMap() {
                    SheetName = drarovioGridComp.XLSheetName,
                    LastRow = drarovioGridComp.XLCompRow2,
                    XLMLFile = gridStyle.WordMLLocalFile,
                    ColumnTypes = colTypes
                };

                if (reportDetails.XLGridColumns == null) {
                    reportDetails.XLGridColumns = new List<ExcelColumnMap>();
                }

                reportDetails.XLGridColumns.Add(xcm);
            }
        }


        /// <summary>
        /// Returns "A" for each auto-fit column and "F" for each fixed-width column in template
        /// order, or null when none is auto-fit; a template with no Column elements yields one "A"
        /// per column up to the highest cell start column.
        /// </summary>
        public static List<string> ParseExcelML(WorksheetPart partWorksheet,
                                            XDocument xDoc, DRAROVIOComponent drarovioGridComp, ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, OfficeApps msApps) {

            List<XLFont> fonts = new List<XLFont>();
            List<XLFill> fills = new List<XLFill>();
            List<XLBorder> borders = new List<XLBorder>();

            // Maps each template style ID other than Default to the index returned by
            // AddXLCellFormat; every cell is looked up here, so a cell whose StyleID is Default or
            // undefined throws KeyNotFoundException.
            Dictionary<string, int> styleDict = new Dictionary<string, int>();

            XElement xStyles = xDoc.Root.Element(nsSS.Styles);

            if(xStyles != null) {
            
                foreach (XElement xStyle in xStyles.Elements(nsSS.Style)) {

                    var xStyleId = xStyle.Attribute(nsSS.ID).Value;

                    if(xStyleId != "Default") {

                        // -1 marks a part the style does not define; all five indexes are passed
                        // to AddXLCellFormat as they stand.
                        int fontIdx = -1;
                        int fillIdx = -1;
                        int borderIdx = -1;
                        int numberIdx = -1;
                        int xfIdx = -1;

                        XElement xStyleAlignment = xStyle.Element(nsSS.Alignment);
                        XElement xStyleBorders = xStyle.Element(nsSS.Borders);
                        XElement xStyleFont = xStyle.Element(nsSS.Font);
                        XElement xStyleInterior = xStyle.Element(nsSS.Interior);
                        XElement xStyleNumberFormat = xStyle.Element(nsSS.NumberFormat);

                        if (xStyleFont != null) {
                            DRAROVIOFont drarovioFont = new DRAROVIOFont(reportDetails.RDOStyle);

                            if (xStyleFont.Attribute(nsSS.FontName) != null) {
                                drarovioFont.FontName = xStyleFont.Attribute(nsSS.FontName).Value;
                            }

                            if (xStyleFont.Attribute(nsSS.Size) != null) {
                                // Parsed with the invariant culture; a malformed size throws
                                // FormatException.
                                drarovioFont.FontSize = Double.Parse(xStyleFont.Attribute(nsSS.Size).Value, CultureInfo.InvariantCulture);
                            }

                            if (xStyleFont.Attribute(nsSS.Color) != null) {
                                drarovioFont.FontFore = new DRAROVIOColour(xStyleFont.Attribute(nsSS.Color).Value);
                            }

                            if (xStyleFont.Attribute(nsSS.Bold) != null) {
                                // Bold, Italic, StrikeThrough, Subscript and Superscript count as
                                // set only for the exact value "1", and Underline only for
                                // "Single", so a value such as "Double" leaves underline off.
                                drarovioFont.FontBold = xStyleFont.Attribute(nsSS.Bold).Value == "1";
                            }

                            if (xStyleFont.Attribute(nsSS.Italic) != null) {
                                drarovioFont.FontItalic = xStyleFont.Attribute(nsSS.Italic).Value == "1";
                            }

                            if (xStyleFont.Attribute(nsSS.Underline) != null) {
                                drarovioFont.FontUnderline = xStyleFont.Attribute(nsSS.Underline).Value == "Single";
                            }

                            if (xStyleFont.Attribute(nsSS.StrikeThrough) != null) {
                                drarovioFont.FontStrike = xStyleFont.Attribute(nsSS.StrikeThrough).Value == "1";
                            }

                            if (xStyleFont.Attribute(nsSS.Subscript) != null) {
                                drarovioFont.FontSubscript = xStyleFont.Attribute(nsSS.Subscript).Value == "1";
                            }

                            if (xStyleFont.Attribute(nsSS.Superscript) != null) {
                                drarovioFont.FontSuperscript = xStyleFont.Attribute(nsSS.Superscript).Value == "1";
                            }

                            fontIdx = reportDetails.RDOStyle.AddXLFont(drarovioFont);
                        }

                        if (xStyleInterior != null) {
                            DRAROVIOFont drarovioFont = new DRAROVIOFont(reportDetails.RDOStyle);

                            // A fill is registered only when Interior carries a Color; an Interior
                            // without one leaves fillIdx at -1.
                            if (xStyleInterior.Attribute(nsSS.Color) != null) {
                                drarovioFont.FontBG = new DRAROVIOColour(xStyleInterior.Attribute(nsSS.Color).Value);
                                fillIdx = reportDetails.RDOStyle.AddXLFill(drarovioFont);
                            }
                        }

                        if (xStyleBorders != null) {

                            // All four sides start empty and stay so unless a Border names their
                            // Position; other Position values are ignored, and a repeated Position
                            // overwrites the earlier one.
                            DRAROVIOLine topLine = new DRAROVIOLine(null, null);
                            DRAROVIOLine btmLine = new DRAROVIOLine(null, null);
                            DRAROVIOLine lftLine = new DRAROVIOLine(null, null);
                            DRAROVIOLine rgtLine = new DRAROVIOLine(null, null);

                            foreach (XElement xBorder in xStyleBorders.Elements(nsSS.Border)) {

                                string lineType = xBorder.Attribute(nsSS.LineStyle).Value;
                                // Weight defaults to 2 when absent or not a number in invariant
                                // format: Weight="1" gives 1, Weight="thick" gives 2. LineStyle,
                                // Color and Position must be present or reading them throws.
                                double lineWt = 2;
                                var v = xBorder.Attribute(nsSS.Weight);
                                if (v != null) {
                                    bool isDouble = double.TryParse(v.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out lineWt);
                                    if (!isDouble) {
                                        lineWt = 2;
                                    }
                                }
                                string lineCol = (string)xBorder.Attribute(nsSS.Color).Value;

                                switch (xBorder.Attribute(nsSS.Position).Value) {
                                    case "Top":
                                        topLine.drarovioColor = new DRAROVIOColour(lineCol);
                                        topLine.Type = lineType;
                                        topLine.Wt = lineWt;
                                        break;
                                    case "Bottom":
                                        btmLine.drarovioColor = new DRAROVIOColour(lineCol);
                                        btmLine.Type = lineType;
                                        btmLine.Wt = lineWt;
                                        break;
                                    case "Left":
                                        lftLine.drarovioColor = new DRAROVIOColour(lineCol);
                                        lftLine.Type = lineType;
                                        lftLine.Wt = lineWt;
                                        break;
                                    case "Right":
                                        rgtLine.drarovioColor = new DRAROVIOColour(lineCol);
                                        rgtLine.Type = lineType;
                                        rgtLine.Wt = lineWt;
                                        break;
                                    default:
                                        break;

                                }
                            }

                            borderIdx = reportDetails.RDOStyle.AddXLBorder(topLine, btmLine, lftLine, rgtLine);
                        }

                        if (xStyleNumberFormat != null) {
                            numberIdx = reportDetails.RDOStyle.AddXLNumberFormat(xStyleNumberFormat.Attribute(nsSS.Format).Value, reportDetails);
                        }

                        // Without an Alignment element both alignments stay null and wrapText
                        // false; with one, a missing Horizontal or Vertical becomes an empty
                        // string instead, and WrapText is on only for "1".
                        string alignHorizontal = null;
                        string alignVertical = null;
                        bool wrapText = false;

                        if (xStyleAlignment != null) {

                            alignHorizontal = (xStyleAlignment.Attribute(nsSS.Horizontal) == null) ? "" :
                                                xStyleAlignment.Attribute(nsSS.Horizontal).Value;

                            alignVertical = (xStyleAlignment.Attribute(nsSS.Vertical) == null) ? "" :
                                                xStyleAlignment.Attribute(nsSS.Vertical).Value;

                            wrapText = (xStyleAlignment.Attribute(nsSS.WrapText) != null) ?
                                                (xStyleAlignment.Attribute(nsSS.WrapText).Value == "1") : false;
                        }

                        xfIdx = reportDetails.RDOStyle.AddXLCellFormat(fontIdx, fillIdx, borderIdx, numberIdx, alignHorizontal, alignVertical, wrapText);
                        // Add throws ArgumentException if two styles share an ID.
                        styleDict.Add(xStyleId, xfIdx);
                    }
                }
            }


            // These are set before the Worksheet check, so they remain on the component even when
            // the template is rejected.
            drarovioGridComp.XLCompRow1 = reportDetails.CurrrentXLRow;
            drarovioGridComp.XLCompCol1 = 1;
            int maxCols = 1;

            List<string> colTypes = new List<string>();
            bool foundGridCols = false;

            if (xDoc.Root.Element(nsSS.Worksheet) != null) {

                SheetData xlSheetData = partWorksheet.Worksheet.GetFirstChild<SheetData>();

                XElement xWsTable = xDoc.Root.Element(nsSS.Worksheet).Element(nsSS.Table);

                uint colCount = 1;
                Columns cols = null;
                // Template columns are numbered by order of appearance from 1, and a Columns
                // element is inserted before SheetData only when the first one is met, so a
                // template without Column elements adds none.
                foreach (XElement xColumn in xWsTable.Elements(nsSS.Column)) {
                    if (colCount == 1) {
                        cols = xlSheetData.InsertBeforeSelf<Columns>(new Columns());
                    }

                    Column col = cols.AppendChild<Column>(
                                            new Column() { Min = (UInt32Value)colCount, Max = (UInt32Value)colCount }
                                      );

                    // Auto-fit columns get BestFit and type "A"; any other column must carry a
                    // Width in points, which is converted to Excel's column width unit and marked
                    // "F".
                    if (xColumn.Attribute(nsSS.AutoFitWidth) != null && xColumn.Attribute(nsSS.AutoFitWidth).Value == "1") {
                        col.BestFit = true;

                        colTypes.Add("A");
                        foundGridCols = true;
                    }
                    else {
                        col.CustomWidth = true;
                        col.Width = (DoubleValue)MeasureConverter.PointsToXLColumnWidth(Double.Parse(xColumn.Attribute(nsSS.Width).Value, CultureInfo.InvariantCulture));
                        colTypes.Add("F");
                    }
                    colCount++;
                }

                foreach (XElement xRow in xWsTable.Elements(nsSS.Row)) {

                    // Each template row becomes a sheet row at CurrrentXLRow, which is advanced by
                    // one after the row's cells are written.
                    Row excelRow = xlSheetData.AppendChild<Row>(
                                            new Row() { RowIndex = (UInt32Value)(uint)reportDetails.CurrrentXLRow }
                                      );

                    // A fixed height is applied only to rows that are not auto-fit and carry a
                    // Height; other rows keep the sheet default.
                    if (!(xRow.Attribute(nsSS.AutoFitHeight) != null && xRow.Attribute(nsSS.AutoFitHeight).Value == "1")) {
                        if (xRow.Attribute(nsSS.Height) != null) {
                            excelRow.CustomHeight = true;
                            excelRow.Height = (DoubleValue)Double.Parse(xRow.Attribute(nsSS.Height).Value, CultureInfo.InvariantCulture);
                        }
                    }

                    int nextColumn = 1;
                    foreach (XElement xCell in xRow.Elements(nsSS.Cell)) {

                        var xCellStyleId = xCell.Attribute(nsSS.StyleID).Value;

                        int mergeColumns = 1;
                        // A cell without Index follows the previous cell in the row.
                        int indexColumn = nextColumn;

                        string cellValue = null;
                        string cellType = null;

                        if (xCell.Attribute(nsSS.MergeAcross) != null) {
                            // MergeAcross counts extra columns, so MergeAcross 2 spans 3. Example:
                            // a cell with Index 2 and MergeAcross 1 covers columns 2 and 3, and a
                            // following cell without Index lands in column 4.
                            mergeColumns = int.Parse(xCell.Attribute(nsSS.MergeAcross).Value) + 1;
                        }

                        if (xCell.Attribute(nsSS.Index) != null) {
                            indexColumn = int.Parse(xCell.Attribute(nsSS.Index).Value);
                        }

                        XElement xData = xCell.Element(nsSS.Data);

                        if (xData != null) {
                            if (xData.Attribute(nsSS.Type) != null) {
                                cellType = xData.Attribute(nsSS.Type).Value;
                            }
                            cellValue = xData.Value;
                        }


                        int xlStyleIdx = styleDict[xCellStyleId];


                        // Inserts Excel ML into pre-expanded rows as cells.
                        SpreadsheetHelper.InsertSingleCell(partWorksheet, cellValue, excelRow, indexColumn, mergeColumns, xlStyleIdx, cellType, reportDetails, xlSheetData, resourceCache, imageParts, msApps);
                        nextColumn = indexColumn + mergeColumns;

                        // maxCols tracks the highest starting column, not the end of a merge: a
                        // last cell starting at column 3 with MergeAcross 2 gives 3, not 5.
                        if (indexColumn > maxCols) {
                            maxCols = indexColumn;
                        }
                    }

                    reportDetails.CurrrentXLRow = reportDetails.CurrrentXLRow + 1;
                }

                // When the template declares no columns, every column up to maxCols is treated as
                // auto-fit; cells reaching column 4 give "A", "A", "A", "A".
                if (colTypes.Count == 0) {
                    for (int idx = 1; idx <= maxCols; idx++) {
                        colTypes.Add("A");
                    }

                    foundGridCols = true;
                }

                // XLCompRow2 is the last row written; for a template with no rows it is one less
                // than XLCompRow1.
                drarovioGridComp.XLCompRow2 = reportDetails.CurrrentXLRow - 1;
                drarovioGridComp.XLCompCol2 = maxCols;
            }
            else {
                log.Warn("Grid component " + drarovioGridComp.Name + " has invalid Excel ML.");
                throw new MidalinNonFatalException("Grid component " + drarovioGridComp.Name + " has invalid Excel ML.");
            }

            // When every declared column is fixed-width, null is returned so RenderGrid records no
            // column map for this grid.
            if (!foundGridCols) {
                colTypes = null;
            }

            return colTypes;

        }


    }
}
