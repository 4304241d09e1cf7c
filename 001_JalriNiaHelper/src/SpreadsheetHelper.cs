/*
 * Writes report output into Excel workbooks with the Open XML SDK. It creates the package and its
 * sheets, appends typed cells, merged heading, caption and warning rows and images, and turns the
 * report's fonts, fills, borders and chart settings into SpreadsheetML and DrawingML elements.
 * Address helpers convert between one-based numbers, "$B$12" addresses and R1C1 tokens, and chart
 * helpers read "row,col"-keyed data into chart caches. ReportDetails.CurrrentXLRow is the shared
 * cursor: methods that add rows append a Row at its value and advance it. Styles are queued in
 * reportDetails.RDOStyle while rows are written and appended later by InsertCellStyles, so cell
 * style indices count from the StandardStylesheet defaults.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Drawing.Imaging;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using SpreadSheet = DocumentFormat.OpenXml.Spreadsheet;
using DrawingsML = DocumentFormat.OpenXml.Drawing;
using DDrawing = DocumentFormat.OpenXml.Drawing;
using DSSDrawing = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using CDrawing = DocumentFormat.OpenXml.Drawing.Charts;

using JalriNia.Domain.RD;
using JalriNia.Domain;
using JalriNia.Utility;
using JalriNia.Domain.Layout;
using JalriNia.Domain.Data;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Settings;
using log4net;

namespace JalriNia.Helper
{
    public static class SpreadsheetHelper
    {
        /// <summary>
        /// Lookbehind match: after each letter R it takes every character up to the next C, or to
        /// the end. In "R3C2:R5C2" it yields "3" and "5", so OffsetRCAddress rewrites only the row
        /// numbers.
        /// </summary>
        private static readonly Regex _RXRCAddress = new Regex(@"(?<=R)([^C]*)");
        /// <summary>
        /// Matches whole absolute row-column tokens such as "R12C2". Bracketed relative forms like
        /// "R[1]C" don't match, so ConvertRCAddressToA1 passes them through untouched.
        /// </summary>
        private static readonly Regex _RXRCAddress2 = new Regex(@"R\d+C\d+");

        #region Create Spreadsheet

        /// <summary>
        /// Creates the package at reportFilePath with a workbook that has one view and no sheets,
        /// the StandardStylesheet and an empty shared string table. Text cells built here use
        /// inline strings, so this class never adds entries to that table. Sheets are added
        /// afterwards with AddSheetToWorkbook.
        /// </summary>
        public static SpreadsheetDocument CreateEmptyExcelDocument(string reportFilePath)
        {
            SpreadsheetDocument ssDoc =
                SpreadsheetDocument.Create(reportFilePath, SpreadsheetDocumentType.Workbook);
            WorkbookPart partWorkbook = ssDoc.AddWorkbookPart();
            partWorkbook.Workbook = new Workbook(new BookViews(new WorkbookView()), new Sheets());
            WorkbookStylesPart partWBSS = partWorkbook.AddNewPart<WorkbookStylesPart>();
            partWBSS.Stylesheet = new StandardStylesheet();
            SharedStringTablePart stringTablePart = partWorkbook.AddNewPart<SharedStringTablePart>();
            stringTablePart.SharedStringTable = new SharedStringTable();
            return ssDoc;
        }

        /// <summary>
        /// A cell with only a reference and no value or type, used for empty data so that a style
        /// can still be applied to it. The "$" signs are stripped because cell references in the
        /// file carry none: "$B$12" becomes "B12".
        /// </summary>
        public class BlankCell : Cell
        {
            public BlankCell(string a1Addr)
            {
                this.CellReference = a1Addr.Replace("$", "");
            }
        }

        /// <summary>
        /// Stores the text inline in the cell rather than in the shared string table. Space is set
        /// to preserve, so leading and trailing blanks and runs of spaces survive when the file is
        /// read back.
        /// </summary>
        public class TextCell : SpreadSheet.Cell
        {
            public TextCell(string a1Addr, string text)
            {
                this.DataType = SpreadSheet.CellValues.InlineString;
                this.CellReference = a1Addr.Replace("$", "");
                SpreadSheet.InlineString iStr = new SpreadSheet.InlineString();
                iStr.Text = new SpreadSheet.Text();
                iStr.Text.Text = text;
                iStr.Text.Space = SpaceProcessingModeValues.Preserve;
                this.InlineString = iStr;
            }
        }

        /// <summary>
        /// The text is written to the value element as is. It must therefore already be a number in
        /// the file's invariant form, with a period as the decimal separator; InsertCellValue feeds
        /// it from the DataItem's text.
        /// </summary>
        public class NumberCell : SpreadSheet.Cell
        {
            public NumberCell(string a1Addr, string text)
            {
                this.DataType = SpreadSheet.CellValues.Number;
                this.CellReference = a1Addr.Replace("$", "");
                this.CellValue = new SpreadSheet.CellValue(text);
            }
        }

        /// <summary>
        /// Stores the date as an OLE Automation serial written in invariant culture, so the decimal
        /// point is a period whatever the thread culture. Style index 1 is the second cell format
        /// in StandardStylesheet, which applies numbering format 164, so the serial displays as a
        /// date.
        /// </summary>
        public class DateCell : SpreadSheet.Cell
        {
            public DateCell(string a1Addr, DateTime dateTime)
            {
                this.CellReference = a1Addr.Replace("$", "");
                this.StyleIndex = 1; //numberFormatId 164
                this.CellValue = new SpreadSheet.CellValue();
                this.CellValue.Text = dateTime.ToOADate().ToString(System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Holds only a formula with no cached value, and CalculateCell marks it for calculation.
        /// The data type is set to Number, so the result is treated as numeric.
        /// </summary>
        public class FomulaCell : SpreadSheet.Cell
        {
            public FomulaCell(string a1Addr, string text)
            {
                SpreadSheet.CellFormula formula = new SpreadSheet.CellFormula();
                formula.CalculateCell = true;
                formula.Text = text;
                this.CellFormula = formula;
                this.DataType = SpreadSheet.CellValues.Number;
                this.CellReference = a1Addr.Replace("$", "");
            }
        }

        /// <summary>
        /// Creates the worksheet part with empty SheetData, a sheet view bound to workbook view 0
        /// (the one made in CreateEmptyExcelDocument) and a 12.75-point default row height, then
        /// registers it in the workbook. The Sheet entry finds the part through its relationship
        /// id. shtIdx becomes the SheetId, which the file format requires to differ for each sheet.
        /// </summary>
        public static WorksheetPart AddSheetToWorkbook(WorkbookPart partWorkbook,
            UInt32Value shtIdx, string shtName)
        {
            WorksheetPart partWksht = partWorkbook.AddNewPart<WorksheetPart>();
            partWksht.Worksheet = new Worksheet(new SheetData());
            partWksht.Worksheet.SheetViews = new SheetViews(new SheetView
            { ShowGridLines = true, WorkbookViewId = (UInt32Value)0U });
            partWksht.Worksheet.SheetFormatProperties = new SheetFormatProperties
            { DefaultRowHeight = 12.75 };
            Sheet sheet = new Sheet()
            {
                Id = partWorkbook.GetIdOfPart(partWksht),
                SheetId = shtIdx,
                Name = shtName
            };
            // Appended at the end of Sheets, so the tabs appear in the order the sheets are added.
            partWorkbook.Workbook.Sheets.Append(sheet);
            return partWksht;
        }

        #endregion

        #region Address Utility Functions

        /// <summary>
        /// Compute Standard Excel Column Name
        /// e.g. A, AA, ABA
        /// </summary>
        /// <param name="columnNumberOneBased">column number.</param>
        /// <returns>Column name.</returns>
        public static string GetStandardExcelColumnName(int columnNumberOneBased)
        {
            // 'A' is 65, so adding a zero-based remainder 0..25 gives the letters A..Z.
            int baseValue = Convert.ToInt32('A');
            int columnNumberZeroBased = columnNumberOneBased - 1;

            string ret = "";

            // Bijective base 26: the last letter comes from the zero-based remainder and the
            // prefix from the zero-based quotient, computed recursively. 28 gives zero-based 27,
            // prefix GetStandardExcelColumnName(1) = "A" and last letter 27 % 26 = 1, "B", so
            // "AB". 703 gives prefix "AA" for 27, then 702 % 26 = 0, "A", so "AAA". Numbers below
            // 1 don't produce a letter in A..Z.
            if (columnNumberOneBased > 26)
            {
                ret = GetStandardExcelColumnName(columnNumberZeroBased / 26);
            }

            return ret + Convert.ToChar(baseValue + (columnNumberZeroBased % 26));
        }

        /// <summary>
        /// Expects the "$COL$ROW" form that A1Address produces: splitting on "$" and dropping empty
        /// parts gives ["AB", "3"] for "$AB$3". Letters must be upper case, because each one is its
        /// character code minus 64.
        /// </summary>
        public static int ColumnFromA1Address(string a1Address)
        {
            string[] arrColRow = a1Address.Split(new string[] { "$" },
                               StringSplitOptions.RemoveEmptyEntries);
            string colStr = arrColRow[0];
            int[] cArray = new int[colStr.Length];
            //'A'=1, 'B'=2...
            for (int i = 0; i < colStr.Length; i++)
            {
                cArray[i] = Convert.ToInt32(colStr[i]) - 64;
            }
            int multiple = 1;
            int sum = 0;
            //AA=1*26+1=27 AAA=676+26+1=703 ZZZ=26*676+26*26+26=18278
            for (int i = cArray.Length - 1; i >= 0; i--)
            {
                // Walks from the last letter, which gets weight 1, then 26, 676 and so on: "$AB$3"
                // gives 2*1 + 1*26 = 28.
                sum += cArray[i] * multiple;
                multiple *= 26;
            }
            return sum;
        }

        /// <summary>
        /// Takes the part after the column letters in a "$COL$ROW" address, so "$B$12" gives 12. An
        /// address with no "$" splits into a single part, and indexing [1] then throws
        /// IndexOutOfRangeException.
        /// </summary>
        public static int RowFromA1Address(string a1Address)
        {
            string[] arrColRow = a1Address.Split(new string[] { "$" },
                                    StringSplitOptions.RemoveEmptyEntries);
            return Convert.ToInt32(arrColRow[1]);
        }

        /// <summary>
        /// Builds an absolute address from one-based numbers: row 12, column 2 gives "$B$12".
        /// Callers strip the "$" signs where a plain reference is needed.
        /// </summary>
        public static string A1Address(int row, int col)
        {
            return "$" + GetStandardExcelColumnName(col) + "$" + row;
        }

        /// <summary>
        /// RC is "row,col" relative to a block starting at startRow. "3,2" with startRow 10 gives
        /// "$B$12". Anything other than two integers throws MidalinNonFatalException.
        /// </summary>
        public static string A1Address(string RC, int startRow)
        {
            string[] components = RC.Split(new char[] { ',' });
            if (components.Length != 2)
                throw new MidalinNonFatalException(
                    "Excel RC Address not correct format:" + RC);
            int row; int col;
            // Int32.TryParse with the default style accepts surrounding white space, so "3, 2"
            // reads the same as "3,2".
            if (!Int32.TryParse(components[0], out row))
                throw new MidalinNonFatalException(
                "Excel RC Address not correct format:" + RC); ;
            if (!Int32.TryParse(components[1], out col))
                throw new MidalinNonFatalException(
                "Excel RC Address not correct format:" + RC); ;
            // RC rows are one-based inside the block, so row 1 maps to startRow itself.
            row = row + startRow - 1;
            return A1Address(row, col);
        }

        /// <summary>
        /// Shifts every row number in an R1C1 formula by startRow - 1 and leaves the columns
        /// unchanged. Any sheet name up to the first "!" is cut off first and put back unchanged,
        /// so an R inside it isn't read as a row marker. With startRow 10, "Data!R3C2:R5C2" becomes
        /// "Data!R12C2:R14C2". The text after each R up to the next C must be an integer, or
        /// Int32.Parse throws; "R[1]C2", or an R followed directly by C, fails this way.
        /// </summary>
        public static string OffsetRCAddress(string formula, int startRow)
        {
            string prefix = "";
            if (formula.Contains('!'))
            {
                prefix = formula.Substring(0, formula.IndexOf('!') + 1);
                formula = formula.Substring(formula.IndexOf('!') + 1);
            }
            // Both branches apply the same replacement and differ only in putting the sheet prefix
            // back.
            if (prefix == "") // No sheet-specification in excel formulas
                return _RXRCAddress.Replace(formula,
                    m => (Int32.Parse(m.Value) + startRow - 1).ToString());
            else
                return prefix + _RXRCAddress.Replace(formula,
                        m => (Int32.Parse(m.Value) + startRow - 1).ToString());
        }

        /// <summary>
        /// Rewrites each absolute token such as "R12C2" into "$B$12" through A1Address and leaves
        /// the rest of the formula as it is.
        /// </summary>
        public static string ConvertRCAddressToA1(string formula)
        {
            string returnValue = _RXRCAddress2.Replace(formula, m =>
            {
                string val = m.Value;
                // The token has the form "R<digits>C<digits>", so the row is the text between R
                // and C and the column is the text after C.
                int idx = val.IndexOf('C');
                int row = Int32.Parse(val.Substring(1, idx - 1));
                int col = Int32.Parse(val.Substring(idx + 1));
                return SpreadsheetHelper.A1Address(row, col);
            });

            return returnValue;
        }

        #endregion

        #region Handle Cell Range to Values

        /// <summary>
        /// Reads the values of an R1C1 range from dataRange, keyed "row,col", as strings for a
        /// chart cache. Missing, null or empty-string items give "". DateTime items whose data type
        /// is "datetime" give their OLE Automation serial in invariant culture, and every other
        /// item gives DataItem.ToString(). dataTypes is read with the same key only for non-empty
        /// items, and it must hold that key or the indexer throws KeyNotFoundException.
        /// </summary>
        public static List<string> ExtractValuesFromRange(string RCAddr,
            Dictionary<string, DataItem> dataRange, Dictionary<string , string> dataTypes)
        {
            List<string> cacheVals = new List<string>();
            // The variable named colon first holds the position of "!"; everything up to and
            // including it is the sheet name and is dropped.
            int colon = RCAddr.IndexOf('!'); //Remove sheet-specification if existed
            if (colon > -1)
                RCAddr = RCAddr.Substring(colon + 1);

            int startRow = 0;
            int endRow = 0;
            int colIndex = 0;
            int endCol = 0;

            // For "R3C2", R is at index 0 and C at index 2, so the start row is the text between
            // them, "3".
            int idx = RCAddr.IndexOf('R');
            int col = RCAddr.IndexOf('C');
            startRow = Int32.Parse(RCAddr.Substring(idx + 1, col - idx - 1));
            colon = RCAddr.IndexOf(':');
            // A ":" marks a range such as "R3C2:R5C2". The start column is read up to the colon,
            // and the end row and column come from the second token, searched from the colon
            // onward, giving endRow 5 and endCol 2.
            if (colon > -1)
            {
                colIndex = Int32.Parse(RCAddr.Substring(col + 1, colon - col - 1));
                idx = RCAddr.IndexOf('R', colon);
                col = RCAddr.IndexOf('C', colon);
                endRow = Int32.Parse(RCAddr.Substring(idx + 1, col - idx - 1));
                endCol = Int32.Parse(RCAddr.Substring(col + 1));
            }
            else
                colIndex = Int32.Parse(RCAddr.Substring(col + 1));

            // endRow stays 0 when there is no colon, so the single-cell branch runs; a range whose
            // end row is written as 0 takes this branch too.
            if (endRow == 0) //single value
            {
                // A missing key leaves dataItem null, which yields "".
                dataRange.TryGetValue(startRow + "," + colIndex, out DataItem dataItem);
                if ((dataItem == null) || (dataItem.Value == null) ||
                    ((dataItem.Value is string) && ((string)(dataItem.Value) == string.Empty)))
                    cacheVals.Add("");
                else
                {
                    string dataType = dataTypes[startRow + "," + colIndex];
                    if (dataType == "datetime")
                    {
                        var dVal = ((DateTime)(dataItem.Value)).ToOADate();
                        cacheVals.Add(dVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                    else
                    {
                        cacheVals.Add(dataItem.ToString());
                    }
                }
            }
            else
            {
                // Produces one value per row from startRow to endRow inclusive, read in column
                // endCol: "R3C2:R5C2" gives three values, for rows 3, 4 and 5. An end row below
                // the start row gives an empty list.
                for (int r = startRow; r <= endRow; r++)
                {
                    dataRange.TryGetValue(r + "," + endCol, out DataItem dataItem);
                    if ((dataItem == null) || (dataItem.Value == null) ||
                    ((dataItem.Value is string) && ((string)(dataItem.Value) == string.Empty)))
                        cacheVals.Add("");
                    else
                    {
                        string dataType = dataTypes[r + "," + endCol];
                        if (dataType == "datetime")
                        {
                            var dVal = ((DateTime)(dataItem.Value)).ToOADate();
                            cacheVals.Add(dVal.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            cacheVals.Add(dataItem.ToString());
                        }
                    }
                }
            }
            return cacheVals;
        }

        #endregion
        
        #region Compute Caches for Chart Ranges

        /// <summary>
        /// Builds a chart string cache whose point count equals the list length. Points are indexed
        /// from 0 in list order, so cacheVals[2] becomes point 2. Each string is carried in a
        /// NumericValue element, the value element the chart schema uses for the points of both
        /// cache kinds.
        /// </summary>
        public static CDrawing.StringCache CreateStringCache(List<string> cacheVals)
        {
            CDrawing.StringCache retCache = new CDrawing.StringCache
            {
                PointCount = new CDrawing.PointCount()
                { Val = (UInt32)cacheVals.Count }
            };
            uint pointId = 0;
            foreach (string s in cacheVals)
            {
                CDrawing.StringPoint strPt = new CDrawing.StringPoint()
                {
                    Index = pointId,
                    NumericValue = new CDrawing.NumericValue() { Text = s }
                };
                retCache.AppendChild<CDrawing.StringPoint>(strPt);
                pointId++;
            }
            return retCache;
        }

        /// <summary>
        /// Builds a numeric cache the same way as CreateStringCache, with a format code added only
        /// when format isn't null. Entries that Double.TryParse can't read under the current
        /// culture are written as "0", so an empty string from ExtractValuesFromRange plots as
        /// zero. Entries that do parse keep their original text.
        /// </summary>
        public static CDrawing.NumberingCache CreateNumberingCache(
            List<string> cacheVals, string format = null)
        {
            CDrawing.NumberingCache numCache =
                new CDrawing.NumberingCache()
                {
                    PointCount = new CDrawing.PointCount()
                    { Val = (UInt32)cacheVals.Count }
                };
            if (format != null)
                numCache.FormatCode = new CDrawing.FormatCode() { Text = format };
            uint numPtId = 0;
            foreach (string va in cacheVals)
            {
                string val;
                double de;
                if (Double.TryParse(va, out de))
                    val = va;
                else
                    val = "0";

                CDrawing.NumericPoint numPt =
                    new CDrawing.NumericPoint()
                    {
                        Index = numPtId,
                        NumericValue = new CDrawing.NumericValue() { Text = val }
                    };
                numCache.AppendChild<CDrawing.NumericPoint>(numPt);
                ++numPtId;
            }
            return numCache;
        }

        #endregion

        /// <summary>
        /// Computes the Gap Width (percentage of a bar width) between
        /// the bars of Charts.
        /// Various Conditions:
        /// -Will default to 150 if Bar Width is left empty
        /// OR No of Rows is 0.
        /// -Uses the legacy formula if UseJALVOROLegacySettings is set to '1'.
        /// -Result is limited to the range 0 to 500.
        /// </summary>
        /// <param name="sBarWd"> Bar Width</param>
        /// <param name="pltAreaSize"> Cat Plot Size</param>
        /// <param name="noOfSeries"> No of Data Series </param>
        /// <param name="noOfRows"> No of Rows </param>
        /// <param name="isStacked"> Is it a Stacked Chart </param>
        /// <returns> Gap Width or Default Value 150 </returns>
        public static UInt16Value CalculateBarGapPC(string sBarWd, double pltAreaSize,
            int noOfSeries, int noOfRows, bool isStacked)
        {
            double barWd = 150;
            // A failed parse leaves dBarWd at 0, so any text that isn't a positive number, and not
            // only an empty one, keeps the default 150.
            double.TryParse(sBarWd, out double dBarWd);
            if (dBarWd > 0 && noOfRows > 0)
            {
                int cats = noOfRows;
                // The setting is read on every call, and only the exact string "1" selects the
                // legacy formula.
                if (ConfigurationHelper.GetGlobalValue("UseJALVOROLegacySettings", "0") == "1")
                {
                    //Below code from 2009.2 preserved for Legacy Support
                    if (isStacked == true)
                        noOfSeries = 1; //For a stacked chart, each col is just 1 bar wide
                    // The free plot width left after all bars, divided by the width of one bar per
                    // category. Plot 400, bar 20, 4 rows and 2 unstacked series give (400 -
                    // 4*2*20) / (4*20) * 100 = 300.
                    barWd = ((pltAreaSize - cats * noOfSeries * dBarWd) /
                                (cats * dBarWd)) * 100;
                }
                else
                {
                    if (isStacked == false)
                        cats = cats * noOfSeries; //Mutliple BarWd needed (multi-series)
                    // cats * dBarWd is the total width of all bars, so the ratio minus 1 is the
                    // spare width per bar. Plot 400, bar 20, 4 rows and 2 unstacked series make
                    // cats 8, so 400 / 160 = 2.5 and (2.5 - 1) * 100 = 150. A stacked chart keeps
                    // cats at 4 and gives 400.
                    barWd = ((pltAreaSize / (cats * dBarWd)) - 1) * 100;
                }
            }
            if (barWd < 0)
                barWd = 0;
            if (barWd > 500)
                barWd = 500;

            // The cast to ushort drops any fraction, so 149.9 becomes 149.
            return (UInt16Value)(ushort)barWd;
        }

        /// <summary>
        /// Create Strongly-Typed Text Properties for the Text Properties
        /// such as Titles or Labels in Charts.
        /// Holds a single Paragraph.
        /// </summary>
        /// <returns>Strongly-Typed Text Properties</returns>
        public static CDrawing.TextProperties CreateTextProperties(string text,
            DRAROVIOFont drarovioFont, bool useFontColour, DRAROVIOColour drarovioOverrideColour,
            DrawingsML.BodyProperties bodyProps, DRAROVIOReport drarovioReport)
        {
            // The single paragraph comes from CreateTextParagraph, so its font, size and colour
            // follow the same rules as other chart text here, and a non-null text adds one run. A
            // null bodyProps is replaced by empty BodyProperties.
            return new CDrawing.TextProperties(new DDrawing.Paragraph[] {
                CreateTextParagraph(text, drarovioFont, useFontColour,
                drarovioOverrideColour, drarovioReport) })
            { BodyProperties = bodyProps == null ? new DrawingsML.BodyProperties() : bodyProps,
            ListStyle = new DrawingsML.ListStyle() };
        }

        /// <summary>
        /// Uses the same paragraph and body properties as CreateTextProperties, but holds them as
        /// rich text inside a ChartText element instead of as text properties.
        /// </summary>
        public static CDrawing.ChartText CreateChartTextProperties(string text,
            DRAROVIOFont drarovioFont, bool useFontColour,
            DRAROVIOColour drarovioOverrideColour, DrawingsML.BodyProperties bodyProps,
            DRAROVIOReport drarovioReport)
        {
            CDrawing.ChartText chartText = new CDrawing.ChartText();
            chartText.RichText = new CDrawing.RichText(new DDrawing.Paragraph[] {
                CreateTextParagraph(text, drarovioFont, useFontColour,
            drarovioOverrideColour, drarovioReport)}) { BodyProperties = bodyProps == null ?
                new DrawingsML.BodyProperties() : bodyProps,
                ListStyle = new DrawingsML.ListStyle() };
            return chartText;
        }

        /// <summary>
        /// The font goes into the paragraph properties as default run properties, so it applies to
        /// the run and also to an empty paragraph. A null text adds only end-of-paragraph run
        /// properties and no run. An empty string still adds a run with empty text.
        /// </summary>
        public static DDrawing.Paragraph CreateTextParagraph(string text,
            DRAROVIOFont drarovioFont, bool useFontColour, DRAROVIOColour drarovioOverrideColour,
            DRAROVIOReport drarovioReport)
        {
            DDrawing.Paragraph paragraph = new DDrawing.Paragraph()
            {
                ParagraphProperties = new DDrawing.ParagraphProperties(
                    CreateDefaultRunProperties(drarovioFont, useFontColour, drarovioOverrideColour,
                    drarovioReport))
            };
            if (text == null)
                paragraph.AppendChild(new DDrawing.EndParagraphRunProperties());
            else
                paragraph.AppendChild(new DDrawing.Run(new DDrawing.Text(text)));
            return paragraph;
        }

        public static DDrawing.DefaultRunProperties CreateDefaultRunProperties(
            DRAROVIOFont drarovioFont, bool useFontColour, DRAROVIOColour drarovioOverrideColour,
            DRAROVIOReport drarovioReport)
        {
            // This changes the caller's DRAROVIOFont, so a size below 1 stays raised to 1 after the
            // call.
            if (drarovioFont.FontSize < 1)
                drarovioFont.FontSize = 1;

            // DrawingML sizes are in hundredths of a point, so 10.5 becomes 1050 and any finer
            // fraction is cut off. Baseline is in thousandths of a percent: 30000 raises the text
            // by 30% and -25000 lowers it by 25%. Superscript wins when both flags are set.
            DDrawing.DefaultRunProperties defRunProps =
                new DDrawing.DefaultRunProperties()
                {
                    FontSize = (int)(drarovioFont.FontSize * 100),
                    Bold = drarovioFont.FontBold,
                    Italic = drarovioFont.FontItalic,
                    Underline = drarovioFont.FontUnderline ? DDrawing.TextUnderlineValues.Single :
                        DDrawing.TextUnderlineValues.None,
                    Strike = drarovioFont.FontStrike ? DDrawing.TextStrikeValues.SingleStrike : DDrawing.TextStrikeValues.NoStrike,
                    Baseline = (drarovioFont.FontSuperscript ? 30000 :
                        drarovioFont.FontSubscript ? -25000 : 0)
                };

            // With useFontColour the font's own foreground colour is used; otherwise
            // drarovioOverrideColour is used. In both cases nothing is added when the colour is
            // null or its A flag is set. A colour that is written is also passed to
            // drarovioReport.AddXLColour.
            if (useFontColour)
            {
                if ((drarovioFont.FontFore != null) && (!drarovioFont.FontFore.A))
                {
                    defRunProps.AppendChild(new DDrawing.SolidFill()
                    {
                        RgbColorModelHex = new DDrawing.RgbColorModelHex()
                        {
                            Val = drarovioFont.FontFore.GetRGB()
                        }
                    });
                    drarovioReport.AddXLColour(drarovioFont.FontFore);
                }
            } else
            { //Override color specified?
                if ((drarovioOverrideColour != null) && (!drarovioOverrideColour.A)) {
                    defRunProps.AppendChild(new DDrawing.SolidFill()
                    {
                        RgbColorModelHex = new DDrawing.RgbColorModelHex()
                        {
                            Val = drarovioOverrideColour.GetRGB()
                        }
                    });
                    drarovioReport.AddXLColour(drarovioOverrideColour);
                }
            }
            // LatinFont is appended after any SolidFill, which matches the child order the
            // DrawingML schema requires for run properties.
            defRunProps.AppendChild(new DDrawing.LatinFont()
            {
                Typeface = drarovioFont.FontName
            });

            return defRunProps;
        }

        /// <summary>
        ///   Inserts a Heading Row to the Beginning of components
        /// </summary>
        /// <param name="partWorksheet"> Worksheet Object</param>
        /// <param name="drarovioComp"> Report Component Object</param>
        /// <param name="drarovioHeading"> Report Component Heading Style</param>
        /// <param name="reportDetails"> Report Details</param>
        public static void InsertPrecedingHeading(WorksheetPart partWorksheet,
            DRAROVIOComponent drarovioComp, DRAROVIOHeading drarovioHeading, ReportDetails reportDetails)
        {
            // The heading's font object supplies both the font and the fill, and the four border
            // sides make one border. The ids returned are combined into one cell format with
            // wrapping turned on.
            int fontId = reportDetails.RDOStyle.AddXLFont(drarovioHeading.Font());
            int fillId = reportDetails.RDOStyle.AddXLFill(drarovioHeading.Font());
            int borderId = reportDetails.RDOStyle.AddXLBorder(drarovioHeading.BRTop(), drarovioHeading.BRBottom(),
                drarovioHeading.BRLeft(), drarovioHeading.BRRight());
            int cellFormatId = reportDetails.RDOStyle.AddXLCellFormat(
                fontId, fillId, borderId, -1, drarovioHeading.HAlign, drarovioHeading.VAlign, true);

            // A template report puts the heading in column A alone, because a span of 1 adds no
            // merge in InsertRowSingleMergedCell.
            int lastCol = drarovioComp.XLLastColumn;
            if (reportDetails.RDOStyle.forTemplateReport)
                lastCol = 1;

            // Read before InsertRowSingleMergedCell advances CurrrentXLRow, so it holds the
            // heading's own row number.
            drarovioComp.XLPHRow = reportDetails.CurrrentXLRow;
            Cell cell = InsertRowSingleMergedCell(partWorksheet, drarovioHeading.Text, reportDetails, lastCol, cellFormatId);
            Row row = (Row)cell.Parent;
            // Only the "Fixed" height type writes a row height, converted from twips. Any other
            // type writes no height.
            if (drarovioHeading.HtType == "Fixed")
            {
                row.CustomHeight = true;
                row.Height = (double)MeasureConverter.TwipsToPoints(drarovioHeading.HtTwips);
            }
            cell.StyleIndex = (UInt32Value)(uint)cellFormatId;
        }

        /// <summary>
        /// Writes the caption as one merged row, the same way InsertPrecedingHeading writes a
        /// heading, but with border id 0, the caption's own alignment and an empty vertical
        /// alignment. The row is recorded in XLCapRow.
        /// </summary>
        public static void InsertCaption(WorksheetPart partWorksheet,
            DRAROVIOComponent drarovioComp, DRAROVIOCaption drarovioCaption, ReportDetails reportDetails)
        {
            int fontId = reportDetails.RDOStyle.AddXLFont(drarovioCaption.Font());
            int fillId = reportDetails.RDOStyle.AddXLFill(drarovioCaption.Font()); //Font takes care of Fill
            int cellFormatId = reportDetails.RDOStyle.AddXLCellFormat(fontId, fillId, 0, -1,
                                            drarovioCaption.Align, "", true);

            int lastCol = drarovioComp.XLLastColumn;
            if (reportDetails.RDOStyle.forTemplateReport)
                lastCol = 1;

            drarovioComp.XLCapRow = reportDetails.CurrrentXLRow; //Remember this for XLSheetCopyEnd
            Cell cell = InsertRowSingleMergedCell(partWorksheet, drarovioCaption.Text, reportDetails, lastCol, cellFormatId);
            cell.StyleIndex = (UInt32Value)(uint)cellFormatId;
        }

        /// <summary>
        /// This overload carries no report context, so it can only handle values that aren't
        /// pictures: the picture path uses reportDetails, shtData and the image parts, all null
        /// here.
        /// </summary>
        public static Cell InsertCellValue(Row currRow, string a1Addr, DataItem val, string dataType)
        {
            return InsertCellValue(currRow, a1Addr, val, dataType, null, null, null, null,
                null, null);
        }
        /// <summary>
        /// Appends one typed cell to currRow and returns it. Null, null-valued and empty-string
        /// items give a BlankCell whatever the data type. dataType is matched case-insensitively,
        /// and unknown names fall to the string case. A picture item can add up to two more rows to
        /// shtData, so the returned cell may sit in a later row than the one passed in.
        /// </summary>
        public static Cell InsertCellValue(Row currRow, string a1Addr,
            DataItem val, string dataType, ReportDetails reportDetails, WorksheetPart partWorksheet,
            SheetData shtData, List<string> resourceCache, Dictionary<string, ImagePart> imageParts,
            OfficeApps msApps)
        {
            Cell cell;
            if ((val == null) || (val.Value == null) ||
                ((val.Value is string) && ((string)val.Value == string.Empty)))
                cell = new SpreadsheetHelper.BlankCell(a1Addr);
            else
            {
                // dataType must not be null here, because ToLower is called on it.
                switch (dataType.ToLower())
                {
                    case "string":
                    default: //Excel of Old Vintages will hit this
                        // The comparison is on the exact type, so only items whose runtime type is
                        // DataItemPicture itself take the picture path.
                        if (typeof(DataItemPicture) == val.GetType())
                        {
                            DataItemPicture image = (DataItemPicture)val;
                            // The picture is fetched to a local file, and that file's folder and
                            // name are passed to InsertImage below.
                            string localPath = UtilityHelper.DownloadImageFile(reportDetails, image.Filename,
                                resourceCache, msApps, out bool perserveTmpImageFile);
                            FileInfo localFile = new FileInfo(localPath);
                            int col = SpreadsheetHelper.ColumnFromA1Address(a1Addr);
                            // Text before the image goes in the current row. A new row is then
                            // appended at the next CurrrentXLRow and the address moves to it in
                            // the same column, so the image and its Alt text land one row lower.
                            // At row 5, column 2 with BeforeText, the text goes in "$B$5" and the
                            // image and Alt text in "$B$6".
                            if (!String.IsNullOrEmpty(image.BeforeText))
                            {
                                cell = new SpreadsheetHelper.TextCell(a1Addr, image.BeforeText);
                                currRow.Append(cell);
                                currRow = shtData.AppendChild(new Row
                                { RowIndex = (UInt32)(++reportDetails.CurrrentXLRow) });
                                a1Addr = SpreadsheetHelper.A1Address(reportDetails.CurrrentXLRow, col);
                            }
                            cell = new SpreadsheetHelper.TextCell(a1Addr, image.Alt);
                            // The image is anchored at currRow's row and the cell's column.
                            // Passing true tells InsertImage to size the last row of shtData
                            // instead of appending one; after a BeforeText row, that last row is
                            // currRow.
                            SpreadsheetHelper.InsertImage(Convert.ToInt32(currRow.RowIndex.ToString()),
                                col, image.WidthEMU, image.HeightEMU,
                                localFile.DirectoryName, localFile.Name, partWorksheet,
                                shtData, imageParts, reportDetails, true);
                            // With AfterText, the Alt-text cell stays in the image's row and the
                            // after-text goes in a further new row. Without it, the Alt-text cell
                            // is the one appended at the end of this method.
                            if (!String.IsNullOrEmpty(image.AfterText))
                            {
                                currRow.Append(cell);
                                currRow = shtData.AppendChild(new Row
                                { RowIndex = (UInt32)(++reportDetails.CurrrentXLRow) });
                                a1Addr = SpreadsheetHelper.A1Address(reportDetails.CurrrentXLRow, col);
                                cell = new SpreadsheetHelper.TextCell(a1Addr, image.AfterText);
                            }
                        } else
                            cell = new SpreadsheetHelper.TextCell(a1Addr, val.ToString());
                        break;
                    case "decimal":
                    case "number":
                        // Numbers and integers are both written from the item's text form as it
                        // stands; nothing is rounded or parsed here.
                        cell = new SpreadsheetHelper.NumberCell(a1Addr, val.ToString());
                        break;
                    case "integer":
                        cell = new SpreadsheetHelper.NumberCell(a1Addr, val.ToString());
                        break;
                    case "datetime":
                        // A DateTime value is used directly. Any other value is parsed from its
                        // text under the current culture, and DateTime.Parse throws
                        // FormatException if that text isn't a date.
                        if (val.Value is DateTime)
                            cell = new SpreadsheetHelper.DateCell(a1Addr, (DateTime)(val.Value));
                        else //Use parsable DateTime by default
                            cell = new SpreadsheetHelper.DateCell(a1Addr,
                                DateTime.Parse(val.ToString()));
                        break;
                }
            }

            // Every path, including the last cell of the picture path, reaches this single append.
            currRow.Append(cell);
            return cell;
        }

        public static void InsertMergedCells(WorksheetPart partWorksheet,
            SheetData shtData, Row curRow, int row, int firstCol, int noOfCols,
            int cellFormatId)
        {
            int lastCol = firstCol + noOfCols - 1;
            // Blank cells carrying the same format are written for every covered column except the
            // first, which the caller already made. This way the fill and borders reach across the
            // whole merged area. Row 5, firstCol 1, 10 columns merges "A5:J5".
            for (int c = firstCol + 1; c <= lastCol; c++)
            {
                Cell sCell = InsertCellValue(curRow, A1Address(row, c), null, "string");
                if (cellFormatId != -1)
                    sCell.StyleIndex = (UInt32Value)(uint)cellFormatId;
            }

            // The merge list goes directly after SheetData, which is where the worksheet schema
            // places mergeCells when none of the elements allowed between them is present. Its
            // Count is kept equal to the number of MergeCell children.
            MergeCells mergedCells = partWorksheet.Worksheet.GetFirstChild<MergeCells>();
            if (mergedCells == null)
            {
                mergedCells = shtData.InsertAfterSelf(new MergeCells()
                { Count = (UInt32Value)1U });
            }
            else
                mergedCells.Count = (UInt32Value)((uint)mergedCells.Count + 1);
            // The reference is a plain range with no "$" signs, such as "A5:J5".
            mergedCells.AppendChild(new MergeCell()
            {
                Reference = (A1Address(row, firstCol) + ":" + A1Address(row, lastCol)).Replace("$", "")
            });
        }

        /// <summary>
        /// Inserts a RedText Warnings to the Beginning of components
        /// </summary>
        /// <param name="partWorksheet"> Worksheet Object</param>
        /// <param name="drarovioComp"> Report Component Object</param>
        /// <param name="reportDetails"> Report Details</param>
        /// <param name="noOfCols"> No of Columns</param>
        public static bool InsertRedWarnings(WorksheetPart partWorksheet,
            DRAROVIOComponent drarovioComp, ReportDetails reportDetails, int noOfCols)
        {
            // A no-data text counts only for a Grid component whose NoData settings have ShwNoDt
            // set and a NoDtTxt other than the empty string.
            bool bNoDtSpecified = false;
            if (drarovioComp.Type == "Grid")
            {
                DRAROVIOGridStyle gridStyle = drarovioComp.ComponentStyle as DRAROVIOGridStyle;
                if (gridStyle.NoData != null)
                {
                    if (gridStyle.NoData.ShwNoDt)
                    {
                        if (gridStyle.NoData.NoDtTxt != "") bNoDtSpecified = true;
                    }
                }
            }
            // wrnMsgs counts the lines actually written. It sets the row height and decides
            // whether a row is written at all.
            int wrnMsgs = 0;
            if ((drarovioComp.ComponentData != null) &&
                (drarovioComp.ComponentData.Warnings != null))
            {
                // The message is framed by an "X---" line and a "---X" line; these two lines are
                // why the height adds two line heights.
                StringBuilder sbWrn = new StringBuilder("X---\n");
                foreach (string warning in drarovioComp.ComponentData.Warnings)
                {
                    // A warning containing this text is either dropped, when a no-data text is
                    // set, or replaced by one "Data not found" line. That line is short with a
                    // timestamp when VerboseErrorMessages is "0", and otherwise names the data and
                    // the component.
                    if (warning.Contains("Data doesn't exist.")) //NOT localizable but fine
                    {
                        if (!bNoDtSpecified) //Do not display this message if NoData Specified
                        {
                            //Display friendlier error message in RedText (v7 Enhance)
                            if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                            {
                                sbWrn.Append("Data not found: ");
                                sbWrn.Append(DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                sbWrn.Append("\n");
                            }
                            else
                            {
                                //Display verbose bad data error message in RedText (v7 Enhance)
                                sbWrn.Append("Data not found: ");
                                // Appends ComponentData's own string form.
                                sbWrn.Append(drarovioComp.ComponentData);
                                sbWrn.Append(" for component \"");
                                sbWrn.Append(drarovioComp.Name);
                                sbWrn.Append("\"\n");
                            }
                            wrnMsgs++;
                        }
                    }
                    else
                    {
                        sbWrn.Append(warning);
                        sbWrn.Append("\n");
                        wrnMsgs++;
                    }
                }
                sbWrn.Append("---X");

                // If every warning was dropped, wrnMsgs stays 0, so no row is written and the
                // method returns false.
                if (wrnMsgs > 0)
                {
                    DRAROVIOFont redFont = new DRAROVIOFont(null)
                    {
                        FontFore = new DRAROVIOColour(null, null)
                        {
                            A = false,
                            R = 255,
                            G = 0,
                            B = 0
                        },
                        FontName = "Arial",
                        FontSize = 8
                    };
                    int fontId = reportDetails.RDOStyle.AddXLFont(redFont);
                    int cellFormatId = reportDetails.RDOStyle.AddXLCellFormat(fontId, -1, -1, -1,
                                                "Left", "", true);

                    // Read before InsertRowSingleMergedCell advances CurrrentXLRow, so it is the
                    // warning row itself.
                    drarovioComp.XLErrorRow = reportDetails.CurrrentXLRow; //Remember this now

                    // The warning always spans 10 columns, starting at column A.
                    Cell iCell = InsertRowSingleMergedCell(partWorksheet, sbWrn.ToString(),
                        reportDetails, 10, cellFormatId);
                    Row row = (Row)iCell.Parent;
                    row.CustomHeight = true;
                    // Two messages give (2 + 2) * 12 = 48 points.
                    row.Height = (double)((wrnMsgs + 2) * 12); //12 pts for each msg line
                    iCell.StyleIndex = (UInt32Value)(uint)cellFormatId;

                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Inserts a RedText Warnings to the End of components
        /// </summary>
        /// <param name="partWorksheet"> Worksheet Object</param>
        /// <param name="drarovioComp"> Report Component Object</param>
        /// <param name="messages"> Warning Messages</param>
        /// <param name="reportDetails"> Report Details</param>
        /// <param name="noOfCols"> No of Columns</param>
        public static void InsertRedWarningEnd(WorksheetPart partWorksheet,
            DRAROVIOComponent drarovioComp, List<string> messages, ReportDetails reportDetails, int noOfCols)
        {
            // Nothing is written for a null or empty list. Unlike InsertRedWarnings, every message
            // is written verbatim and counted, and the row is recorded in XLErrorRow2.
            if ((messages != null) && (messages.Count > 0))
            {
                StringBuilder sbWrn = new StringBuilder("X---\n");
                foreach (string warning in messages)
                {
                    sbWrn.Append(warning);
                    sbWrn.Append("\n");
                }
                sbWrn.Append("---X");

                DRAROVIOFont redFont = new DRAROVIOFont(reportDetails.RDOStyle)
                {
                    FontFore = new DRAROVIOColour(null, null)
                    {
                        A = false,
                        R = 255,
                        G = 0,
                        B = 0
                    },
                    FontName = "Arial",
                    FontSize = 8
                };
                int fontId = reportDetails.RDOStyle.AddXLFont(redFont);
                int cellFormatId = reportDetails.RDOStyle.AddXLCellFormat(fontId, -1, -1, -1,
                                            "Left", "", true);

                drarovioComp.XLErrorRow2 = reportDetails.CurrrentXLRow; //Remember this now

                Cell iCell = InsertRowSingleMergedCell(partWorksheet, sbWrn.ToString(),
                    reportDetails, 10, cellFormatId);
                Row row = (Row)iCell.Parent;
                row.CustomHeight = true;
                // Three messages give (3 + 2) * 12 = 60 points: one 12-point line per message plus
                // the two frame lines.
                row.Height = (double)((messages.Count + 2) * 12); //12 pts for each msg line
                iCell.StyleIndex = (UInt32Value)(uint)cellFormatId;
            }
        }

        /// <summary>
        /// This overload carries no report context, so like the short InsertCellValue overload it
        /// suits only text that doesn't parse into a picture item.
        /// </summary>
        public static Cell InsertSingleCell(WorksheetPart partWorksheet, string text, Row row,
            int startCol, int noOfCols, int cellFormatId, string dataType)
        {
            return InsertSingleCell(partWorksheet, text, row,
                startCol, noOfCols, cellFormatId, dataType,
                null, null, null, null, null);
        }

        /// <summary>
        /// Writes one cell at startCol in the given row and merges it with the following columns
        /// when noOfCols is more than 1: startCol 3 with 4 columns merges C to F. DataItem.Parse
        /// turns the text into a DataItem before dataType picks the kind of cell.
        /// </summary>
        public static Cell InsertSingleCell(WorksheetPart partWorksheet, string text, Row row,
            int startCol, int noOfCols, int cellFormatId, string dataType, ReportDetails reportDetails,
            SheetData shtData, List<string> resourceCache, Dictionary<string, ImagePart> imageParts,
            OfficeApps msApps)
        {
            // row.RowIndex must be set, because its value gives the row part of the address.
            string colAddr = A1Address((int)row.RowIndex.Value, startCol);

            DataItem dataItem = DataItem.Parse(text);
            Cell sCell = InsertCellValue(row, colAddr, dataItem, dataType, reportDetails,
                partWorksheet, shtData, resourceCache, imageParts, msApps);
            if (cellFormatId != -1)
                sCell.StyleIndex = (UInt32Value)(uint)cellFormatId;

            // The merge takes the row's parent as the sheet data rather than shtData, so the row
            // must already be attached to the sheet.
            if (noOfCols > 1)
                InsertMergedCells(partWorksheet, (SheetData)row.Parent,
                    row, (int)row.RowIndex.Value, startCol, noOfCols, cellFormatId);

            return sCell;
        }


        /// <summary>
        /// Appends a new row at CurrrentXLRow, writes the text as a string in column A, merges it
        /// across noOfCols columns and then advances CurrrentXLRow by one. Rows are appended at the
        /// end of SheetData, so CurrrentXLRow must be above every row already written for the rows
        /// to stay in ascending order. Callers that need the row number read CurrrentXLRow before
        /// the call.
        /// </summary>
        public static Cell InsertRowSingleMergedCell(WorksheetPart partWorksheet, string text,
            ReportDetails reportDetails, int noOfCols, int cellFormatId)
        {
            string colAddr = A1Address(reportDetails.CurrrentXLRow, 1);
            // The text is wrapped in a plain DataItem rather than parsed. Its type is DataItem, so
            // it never takes the picture path in InsertCellValue.
            DataItem dataItem = new DataItem(text);

            SheetData shtData = partWorksheet.Worksheet.GetFirstChild<SheetData>();
            Row row = shtData.AppendChild(new Row
            { RowIndex = (UInt32)reportDetails.CurrrentXLRow });
            Cell sCell = InsertCellValue(row, colAddr, dataItem, "string");
            if (cellFormatId != -1)
                sCell.StyleIndex = (UInt32Value)(uint)cellFormatId;

            if (noOfCols > 1)
                InsertMergedCells(partWorksheet, shtData,
                    row, reportDetails.CurrrentXLRow, 1, noOfCols, cellFormatId);

            reportDetails.CurrrentXLRow++;

            return sCell;
        }
        #region StyleSheet Functions

        /// <summary>
        /// The stylesheet every workbook starts with. Indices added later count from its entries:
        /// numbering format 164, one font, two fills, one border, one cell style format and two
        /// cell formats. It also holds a 64-entry indexed colour palette that InsertCellStyles
        /// partly overwrites.
        /// </summary>
        public class StandardStylesheet : Stylesheet
        {
            public StandardStylesheet()
            {
                // Custom numbering formats use ids from 164 upward, above the built-in ids. Format
                // 164 shows a date as day, abbreviated month and year.
                NumberingFormats numberingformats1 =
                      new NumberingFormats() { Count = ((UInt32Value)1U) };
                NumberingFormat numberingformat1 =
                    new NumberingFormat() { NumberFormatId = ((UInt32Value)164U),
                        FormatCode = "dd\\ mmm\\ yyyy" };
                numberingformats1.Append(numberingformat1);

                Fonts fonts1 = new Fonts() { Count = ((UInt32Value)1U) };
                Font font1 = new Font();
                FontSize fontSize1 = new FontSize() { Val = 11D };
                Color color1 = new Color() { Theme = ((UInt32Value)1U) };
                FontName fontName1 = new FontName() { Val = "Calibri" };
                FontFamilyNumbering fontFamilyNumbering1 =
                    new FontFamilyNumbering() { Val = 2 };
                FontScheme fontScheme1 =
                    new FontScheme() { Val = FontSchemeValues.Minor };
                font1.Append(fontSize1);font1.Append(color1);
                font1.Append(fontName1);font1.Append(fontFamilyNumbering1);font1.Append(fontScheme1);
                fonts1.Append(font1);

                // The file format reserves the first two fills for the none and gray125 patterns,
                // so report fills appended later start at index 2.
                Fills fills1 = new Fills() { Count = (UInt32Value)2U };
                Fill fill1 = new Fill();
                PatternFill patternFill1 =
                    new PatternFill() { PatternType = PatternValues.None };
                fill1.Append(patternFill1);
                Fill fill2 = new Fill();
                PatternFill patternFill2 =
                    new PatternFill() { PatternType = PatternValues.Gray125 };
                fill2.Append(patternFill2);
                fills1.Append(fill1);fills1.Append(fill2);

                Borders borders1 = new Borders() { Count = ((UInt32Value)1U) };
                Border border1 = new Border();
                LeftBorder leftBorder1 = new LeftBorder();
                RightBorder rightBorder1 = new RightBorder();
                TopBorder topBorder1 = new TopBorder();
                BottomBorder bottomBorder1 = new BottomBorder();
                DiagonalBorder diagonalBorder1 = new DiagonalBorder();
                border1.Append(leftBorder1);border1.Append(rightBorder1);border1.Append(topBorder1);
                border1.Append(bottomBorder1);border1.Append(diagonalBorder1);
                borders1.Append(border1);

                CellStyleFormats cellStyleFormats1 =
                    new CellStyleFormats() { Count = ((UInt32Value)1U) };
                CellFormat cellFormat1 =
                    new CellFormat() { NumberFormatId = ((UInt32Value)0U) };
                cellStyleFormats1.Append(cellFormat1);

                // Index 0 is the plain format and index 1 applies numbering format 164; DateCell
                // sets StyleIndex 1 to use it.
                CellFormats cellFormats1 = new CellFormats() { Count = ((UInt32Value)2U) };
                CellFormat cellFormat2 = new CellFormat()
                {
                    NumberFormatId = ((UInt32Value)0U),
                    FormatId = ((UInt32Value)0U)
                };
                CellFormat cellFormat3 = new CellFormat()
                {
                    NumberFormatId = ((UInt32Value)164U),
                    FormatId = ((UInt32Value)0U),
                    ApplyNumberFormat = true
                };
                cellFormats1.Append(cellFormat2);cellFormats1.Append(cellFormat3);

                CellStyles cellStyles1 = new CellStyles() { Count = ((UInt32Value)1U) };
                CellStyle cellStyle1 = new CellStyle()
                {
                    Name = "Normal",
                    FormatId = ((UInt32Value)0U),
                    BuiltinId = ((UInt32Value)0U)
                };cellStyles1.Append(cellStyle1);

                // Children are appended in the order the stylesheet schema requires: numFmts,
                // fonts, fills, borders, cellStyleXfs, cellXfs and cellStyles, with colors after
                // them.
                this.Append(numberingformats1);
                this.Append(fonts1);
                this.Append(fills1);
                this.Append(borders1);
                this.Append(cellStyleFormats1);
                this.Append(cellFormats1);
                this.Append(cellStyles1);

                Colors colors1 = new Colors();
                IndexedColors indexedColors1 = new IndexedColors();
                RgbColor rgbColor1 = new RgbColor() { Rgb = "00000000" };
                RgbColor rgbColor2 = new RgbColor() { Rgb = "00FFFFFF" };
                RgbColor rgbColor3 = new RgbColor() { Rgb = "00FF0000" };
                RgbColor rgbColor4 = new RgbColor() { Rgb = "0000FF00" };
                RgbColor rgbColor5 = new RgbColor() { Rgb = "000000FF" };
                RgbColor rgbColor6 = new RgbColor() { Rgb = "00FFFF00" };
                RgbColor rgbColor7 = new RgbColor() { Rgb = "00FF00FF" };
                RgbColor rgbColor8 = new RgbColor() { Rgb = "0000FFFF" };
                RgbColor rgbColor9 = new RgbColor() { Rgb = "00000000" };
                RgbColor rgbColor10 = new RgbColor() { Rgb = "00FFFFFF" };
                RgbColor rgbColor11 = new RgbColor() { Rgb = "00FF0000" };
                RgbColor rgbColor12 = new RgbColor() { Rgb = "0000FF00" };
                RgbColor rgbColor13 = new RgbColor() { Rgb = "000000FF" };
                RgbColor rgbColor14 = new RgbColor() { Rgb = "00FFFF00" };
                RgbColor rgbColor15 = new RgbColor() { Rgb = "00FF00FF" };
                RgbColor rgbColor16 = new RgbColor() { Rgb = "0000FFFF" };
                RgbColor rgbColor17 = new RgbColor() { Rgb = "00800000" };
                RgbColor rgbColor18 = new RgbColor() { Rgb = "00008000" };
                RgbColor rgbColor19 = new RgbColor() { Rgb = "00000080" };
                RgbColor rgbColor20 = new RgbColor() { Rgb = "00808000" };
                RgbColor rgbColor21 = new RgbColor() { Rgb = "00800080" };
                RgbColor rgbColor22 = new RgbColor() { Rgb = "00008080" };
                RgbColor rgbColor23 = new RgbColor() { Rgb = "00C0C0C0" };
                RgbColor rgbColor24 = new RgbColor() { Rgb = "00808080" };
                RgbColor rgbColor25 = new RgbColor() { Rgb = "009999FF" };
                RgbColor rgbColor26 = new RgbColor() { Rgb = "00993366" };
                RgbColor rgbColor27 = new RgbColor() { Rgb = "00FFFFCC" };
                RgbColor rgbColor28 = new RgbColor() { Rgb = "00CCFFFF" };
                RgbColor rgbColor29 = new RgbColor() { Rgb = "00660066" };
                RgbColor rgbColor30 = new RgbColor() { Rgb = "00FF8080" };
                RgbColor rgbColor31 = new RgbColor() { Rgb = "000066CC" };
                RgbColor rgbColor32 = new RgbColor() { Rgb = "00CCCCFF" };
                RgbColor rgbColor33 = new RgbColor() { Rgb = "00000080" };
                RgbColor rgbColor34 = new RgbColor() { Rgb = "00FF00FF" };
                RgbColor rgbColor35 = new RgbColor() { Rgb = "00FFFF00" };
                RgbColor rgbColor36 = new RgbColor() { Rgb = "0000FFFF" };
                RgbColor rgbColor37 = new RgbColor() { Rgb = "00800080" };
                RgbColor rgbColor38 = new RgbColor() { Rgb = "00800000" };
                RgbColor rgbColor39 = new RgbColor() { Rgb = "00008080" };
                RgbColor rgbColor40 = new RgbColor() { Rgb = "000000FF" };
                RgbColor rgbColor41 = new RgbColor() { Rgb = "0000CCFF" };
                RgbColor rgbColor42 = new RgbColor() { Rgb = "00CCFFFF" };
                RgbColor rgbColor43 = new RgbColor() { Rgb = "00CCFFCC" };
                RgbColor rgbColor44 = new RgbColor() { Rgb = "00FFFF99" };
                RgbColor rgbColor45 = new RgbColor() { Rgb = "0099CCFF" };
                RgbColor rgbColor46 = new RgbColor() { Rgb = "00FF99CC" };
                RgbColor rgbColor47 = new RgbColor() { Rgb = "00CC99FF" };
                RgbColor rgbColor48 = new RgbColor() { Rgb = "00FFCC99" };
                RgbColor rgbColor49 = new RgbColor() { Rgb = "003366FF" };
                RgbColor rgbColor50 = new RgbColor() { Rgb = "0033CCCC" };
                RgbColor rgbColor51 = new RgbColor() { Rgb = "0099CC00" };
                RgbColor rgbColor52 = new RgbColor() { Rgb = "00FFCC00" };
                RgbColor rgbColor53 = new RgbColor() { Rgb = "00FF9900" };
                RgbColor rgbColor54 = new RgbColor() { Rgb = "00FF6600" };
                RgbColor rgbColor55 = new RgbColor() { Rgb = "00666699" };
                RgbColor rgbColor56 = new RgbColor() { Rgb = "00969696" };
                RgbColor rgbColor57 = new RgbColor() { Rgb = "00003366" };
                RgbColor rgbColor58 = new RgbColor() { Rgb = "00339966" };
                RgbColor rgbColor59 = new RgbColor() { Rgb = "00003300" };
                RgbColor rgbColor60 = new RgbColor() { Rgb = "00333300" };
                RgbColor rgbColor61 = new RgbColor() { Rgb = "00993300" };
                RgbColor rgbColor62 = new RgbColor() { Rgb = "00993366" };
                RgbColor rgbColor63 = new RgbColor() { Rgb = "00333399" };
                RgbColor rgbColor64 = new RgbColor() { Rgb = "00333333" };
                indexedColors1.Append(rgbColor1);indexedColors1.Append(rgbColor2);
                indexedColors1.Append(rgbColor3);indexedColors1.Append(rgbColor4);
                indexedColors1.Append(rgbColor5);indexedColors1.Append(rgbColor6);
                indexedColors1.Append(rgbColor7);indexedColors1.Append(rgbColor8);
                indexedColors1.Append(rgbColor9);indexedColors1.Append(rgbColor10);
                indexedColors1.Append(rgbColor11);indexedColors1.Append(rgbColor12);
                indexedColors1.Append(rgbColor13);indexedColors1.Append(rgbColor14);
                indexedColors1.Append(rgbColor15);indexedColors1.Append(rgbColor16);
                indexedColors1.Append(rgbColor17);indexedColors1.Append(rgbColor18);
                indexedColors1.Append(rgbColor19);indexedColors1.Append(rgbColor20);
                indexedColors1.Append(rgbColor21);indexedColors1.Append(rgbColor22);
                indexedColors1.Append(rgbColor23);indexedColors1.Append(rgbColor24);
                indexedColors1.Append(rgbColor25);indexedColors1.Append(rgbColor26);
                indexedColors1.Append(rgbColor27);indexedColors1.Append(rgbColor28);
                indexedColors1.Append(rgbColor29);indexedColors1.Append(rgbColor30);
                indexedColors1.Append(rgbColor31);indexedColors1.Append(rgbColor32);
                indexedColors1.Append(rgbColor33);indexedColors1.Append(rgbColor34);
                indexedColors1.Append(rgbColor35);indexedColors1.Append(rgbColor36);
                indexedColors1.Append(rgbColor37);indexedColors1.Append(rgbColor38);
                indexedColors1.Append(rgbColor39);indexedColors1.Append(rgbColor40);
                indexedColors1.Append(rgbColor41);indexedColors1.Append(rgbColor42);
                indexedColors1.Append(rgbColor43);indexedColors1.Append(rgbColor44);
                indexedColors1.Append(rgbColor45);indexedColors1.Append(rgbColor46);
                indexedColors1.Append(rgbColor47);indexedColors1.Append(rgbColor48);
                indexedColors1.Append(rgbColor49);indexedColors1.Append(rgbColor50);
                indexedColors1.Append(rgbColor51);indexedColors1.Append(rgbColor52);
                indexedColors1.Append(rgbColor53);indexedColors1.Append(rgbColor54);
                indexedColors1.Append(rgbColor55);indexedColors1.Append(rgbColor56);
                indexedColors1.Append(rgbColor57);indexedColors1.Append(rgbColor58);
                indexedColors1.Append(rgbColor59);indexedColors1.Append(rgbColor60);
                indexedColors1.Append(rgbColor61);indexedColors1.Append(rgbColor62);
                indexedColors1.Append(rgbColor63);indexedColors1.Append(rgbColor64);

                // These 64 entries replace the built-in indexed palette, and InsertCellStyles
                // writes report colours into some of them.
                colors1.IndexedColors = indexedColors1;
                this.Colors = colors1;
            }
        }

        /// <summary>
        /// Inserts all the Cell Styles / extensions of all the components
        /// for a report before WRiteEnd is called. Queues all the styles and
        /// applies in order of insertion.
        /// </summary>
        /// <param name="ssDoc"></param>
        /// <param name="reportDetails"></param>
        public static void InsertCellStyles(SpreadsheetDocument ssDoc, ReportDetails reportDetails)
        {
            // Each list is appended after the defaults StandardStylesheet already holds, so an
            // entry's final index is its list position plus the number of defaults. The first
            // XLFont becomes font 1, the first XLFill fill 2, the first XLBorder border 1 and the
            // first XLCellFormat cell format 2. Indices set on cells while rows were written must
            // agree with this. Numbering formats carry their own ids instead.
            Stylesheet sSheet = ssDoc.WorkbookPart.WorkbookStylesPart.Stylesheet;

            //Insert XLNumberFormats at End of Each List
            if (reportDetails.RDOStyle.XLNumberFormatList != null)
                foreach (XLNumberFormat numFormat in reportDetails.RDOStyle.XLNumberFormatList)
                    sSheet.NumberingFormats.AppendChild(
                        CreateNumFmtFromXLNumFmt(numFormat));
            if (reportDetails.RDOStyle.XLFontList != null)
                foreach (XLFont font in reportDetails.RDOStyle.XLFontList)
                    sSheet.Fonts.AppendChild(CreateFontFromXLFont(font));
            if (reportDetails.RDOStyle.XLFillList != null)
                foreach (XLFill fill in reportDetails.RDOStyle.XLFillList)
                    sSheet.Fills.AppendChild(CreateFillFromXLFill(fill));
            if (reportDetails.RDOStyle.XLBorderList != null)
                foreach (XLBorder border in reportDetails.RDOStyle.XLBorderList)
                    sSheet.Borders.AppendChild(CreateBorderFromXLBorder(border));
            if (reportDetails.RDOStyle.XLCellFormats != null)
                foreach (XLCellFormat cFormat in reportDetails.RDOStyle.XLCellFormats)
                    sSheet.CellFormats.AppendChild(CreateCellFormatXLCellFormat(cFormat));

            //Update count for Numbering Format
            sSheet.NumberingFormats.Count =
                (uint)sSheet.NumberingFormats.Elements<NumberingFormat>().Count();
            //Update count for Fonts
            sSheet.Fonts.Count =
                (uint)sSheet.Fonts.Elements<Font>().Count();
            //Update count for Fill
            sSheet.Fills.Count =
                (uint)sSheet.Fills.Elements<Fill>().Count();
            //Update count for Border
            sSheet.Borders.Count =
                (uint)sSheet.Borders.Elements<Border>().Count();
            //Update count for Cell Format
            sSheet.CellFormats.Count =
                (uint)sSheet.CellFormats.Elements<CellFormat>().Count();

            //Add Colors To IndexedColors List
            if (reportDetails.RDOStyle.XLColourList != null)
            {
                // Report colours go into the indexed palette counting back from slot 55: three
                // colours take slots 53, 54 and 55 in list order. Only list positions below 56 are
                // written, and each value gets the "00" prefix used throughout the palette.
                for (int i = 0; i < reportDetails.RDOStyle.XLColourList.Count; i++)
                {
                    XLColour xlColour = reportDetails.RDOStyle.XLColourList[i];
                    if (i < 56) //Experimental Observation
                    {
                        RgbColor rgbColor = (RgbColor)sSheet.Colors.IndexedColors.Elements().
                            ElementAt(56 - reportDetails.RDOStyle.XLColourList.Count + i);
                        rgbColor.Rgb = "00" + xlColour.Colour;
                    }
                }
            }
        }

        /// <summary>
        /// Maps one queued font to a SpreadsheetML font. Superscript is set after subscript, so it
        /// replaces subscript when both flags are on. A null colour or "A" leaves the font without
        /// a colour. Any other value gets "FF" in front as the alpha part of an ARGB value.
        /// </summary>
        public static Font CreateFontFromXLFont(XLFont xlFont)
        {
            Font font = new Font()
            {
                FontName = new FontName() { Val = xlFont.FontName },
                FontSize = new FontSize() { Val = (double)xlFont.FontSize }
            };
            if (xlFont.FontBold)
                font.Bold = new Bold();
            if (xlFont.FontItalic)
                font.Italic = new Italic();
            if (xlFont.FontUnderline)
                font.Underline = new Underline();
            if (xlFont.FontStrike)
                font.Strike = new Strike();
            if (xlFont.FontSubscript)
                font.VerticalTextAlignment = new VerticalTextAlignment()
                {
                    Val = VerticalAlignmentRunValues.Subscript
                };
            if (xlFont.FontSuperscript)
                font.VerticalTextAlignment = new VerticalTextAlignment()
                {
                    Val = VerticalAlignmentRunValues.Superscript
                };
            if (xlFont.FontShadow)
                font.Shadow = new Shadow();

            if ((xlFont.Colour != null) && (xlFont.Colour != "A"))
                font.Color = new Color() { Rgb = "FF" + xlFont.Colour };
            return font;
        }

        /// <summary>
        /// "A" gives a fill with no pattern. Any other colour gives a solid fill with that colour,
        /// prefixed with "FF", as the foreground and an automatic background.
        /// </summary>
        public static Fill CreateFillFromXLFill(XLFill xlFill)
        {
            Fill fill;
            if (xlFill.Colour == "A")
            {
                fill = new Fill()
                {
                    PatternFill = new PatternFill()
                    {
                        PatternType = PatternValues.None
                    }
                };
            }
            else
            {
                fill = new Fill()
                {
                    PatternFill = new PatternFill()
                    {
                        PatternType = PatternValues.Solid,
                        ForegroundColor = new ForegroundColor()
                        {
                            Rgb = "FF" + xlFill.Colour
                        },
                        BackgroundColor = new BackgroundColor()
                        {
                            Auto = true
                        }
                    }
                };
            }
            return fill;
        }

        /// <summary>
        /// Gets PresetPatternValues enums for Magic Codes used in WRiter Designer
        /// </summary>
        /// <returns>PresetPattern Hatch Styles</returns>
        public static DDrawing.PresetPatternValues[] PatternMap = new DDrawing.PresetPatternValues[]
        {
                DDrawing.PresetPatternValues.Percent5, DDrawing.PresetPatternValues.Percent10, //0-1
                DDrawing.PresetPatternValues.Percent20, DDrawing.PresetPatternValues.Percent25, //2-3
                DDrawing.PresetPatternValues.Percent30, DDrawing.PresetPatternValues.Percent40, //4-5
                DDrawing.PresetPatternValues.Percent50, DDrawing.PresetPatternValues.Percent60, //6-7
                DDrawing.PresetPatternValues.Percent70, DDrawing.PresetPatternValues.Percent75, //8-9
                DDrawing.PresetPatternValues.Percent80, DDrawing.PresetPatternValues.Percent90, //10-11
                DDrawing.PresetPatternValues.DarkHorizontal, DDrawing.PresetPatternValues.DarkVertical, //12-13
                DDrawing.PresetPatternValues.DarkDownwardDiagonal,
                    DDrawing.PresetPatternValues.DarkUpwardDiagonal, //14-15
                DDrawing.PresetPatternValues.SmallCheck, DDrawing.PresetPatternValues.Trellis, //16-17
                DDrawing.PresetPatternValues.LightHorizontal,
                    DDrawing.PresetPatternValues.LightVertical, //18-19
                DDrawing.PresetPatternValues.LightDownwardDiagonal,
                    DDrawing.PresetPatternValues.LightUpwardDiagonal, //20-21
                DDrawing.PresetPatternValues.SmallGrid, DDrawing.PresetPatternValues.DottedDiamond, //22-23
                DDrawing.PresetPatternValues.WideDownwardDiagonal,
                    DDrawing.PresetPatternValues.WideUpwardDiagonal, //24-25
                DDrawing.PresetPatternValues.DashedUpwardDiagonal,
                    DDrawing.PresetPatternValues.DashedDownwardDiagonal, //26-27
                DDrawing.PresetPatternValues.NarrowVertical,
                    DDrawing.PresetPatternValues.NarrowHorizontal, //28-29
                DDrawing.PresetPatternValues.DashedVertical,
                    DDrawing.PresetPatternValues.DashedHorizontal, //30-31
                DDrawing.PresetPatternValues.LargeConfetti, DDrawing.PresetPatternValues.LargeGrid, //32-33
                DDrawing.PresetPatternValues.HorizontalBrick, DDrawing.PresetPatternValues.LargeCheck, //34-35
                DDrawing.PresetPatternValues.SmallConfetti, DDrawing.PresetPatternValues.ZigZag, //36-37
                DDrawing.PresetPatternValues.SolidDiamond, DDrawing.PresetPatternValues.DiagonalBrick, //38-39
                DDrawing.PresetPatternValues.OpenDiamond, DDrawing.PresetPatternValues.Plaid, //40-41
                DDrawing.PresetPatternValues.Sphere, DDrawing.PresetPatternValues.Weave, //42-43
                DDrawing.PresetPatternValues.DotGrid, DDrawing.PresetPatternValues.Divot, //44-45
                DDrawing.PresetPatternValues.Shingle, DDrawing.PresetPatternValues.Wave //46-47
        };

        /// <summary>
        /// The id is taken from the queued format as is, and cell formats refer to the format by
        /// this id, not by its position.
        /// </summary>
        public static NumberingFormat CreateNumFmtFromXLNumFmt(XLNumberFormat
            xlNumberFormat)
        {
            NumberingFormat numberFormat = new NumberingFormat()
            {
                NumberFormatId = (uint)xlNumberFormat.ID,
                FormatCode = xlNumberFormat.NumberFormat
            };

            return numberFormat;
        }

        /// <summary>
        /// All five sides are always present, left empty when a side has no type, so the element
        /// keeps the left, right, top, bottom, diagonal order. A side with a type gets its style
        /// from GetBorderValue, which throws for unknown styles. It also gets a colour: automatic
        /// for "A", and "FF" plus the value otherwise.
        /// </summary>
        public static Border CreateBorderFromXLBorder(XLBorder xlBorder)
        {
            Border border = new Border()
            {
                LeftBorder = new LeftBorder(),
                RightBorder = new RightBorder(),
                TopBorder = new TopBorder(),
                BottomBorder = new BottomBorder(),
                DiagonalBorder = new DiagonalBorder()
            };

            if (xlBorder.LType != null)
            {
                border.LeftBorder.Style =
                    GetBorderValue(xlBorder.LType, xlBorder.LWt);
                if (xlBorder.LColour != "A")
                    border.LeftBorder.Color = new Color() { Rgb = "FF" + xlBorder.LColour };
                else
                    border.LeftBorder.Color = new Color() { Auto = true };
            }
            if (xlBorder.RType != null)
            {
                border.RightBorder.Style =
                    GetBorderValue(xlBorder.RType, xlBorder.RWt);
                if (xlBorder.RColour != "A")
                    border.RightBorder.Color = new Color() { Rgb = "FF" + xlBorder.RColour };
                else
                    border.RightBorder.Color = new Color() { Auto = true };
            }
            if (xlBorder.TType != null)
            {
                border.TopBorder.Style =
                    GetBorderValue(xlBorder.TType, xlBorder.TWt);
                if (xlBorder.TColour != "A")
                    border.TopBorder.Color = new Color() { Rgb = "FF" + xlBorder.TColour };
                else
                    border.TopBorder.Color = new Color() { Auto = true };
            }
            if (xlBorder.BType != null)
            {
                border.BottomBorder.Style =
                    GetBorderValue(xlBorder.BType, xlBorder.BWt);
                if (xlBorder.BColour != "A")
                    border.BottomBorder.Color = new Color() { Rgb = "FF" + xlBorder.BColour };
                else
                    border.BottomBorder.Color = new Color() { Auto = true };
            }
            return border;
        }

        /// <summary>
        /// A -1 in any id leaves that id and its Apply flag unset, so the cell falls back to the
        /// defaults for that part. Wrapping is always written, and alignments only when they are
        /// non-empty; GetHorizontalAlignment and GetVerticalAlignment throw for unknown names.
        /// FormatId 0 ties the format to the single cell style format.
        /// </summary>
        public static CellFormat CreateCellFormatXLCellFormat(
             XLCellFormat xlCellFormat)
        {
            CellFormat cellFormat = new CellFormat()
            {
                FormatId = (uint)0,
                Alignment = new Alignment()
                {
                    WrapText = xlCellFormat.wrap
                },
                ApplyAlignment = true
            };
            if (xlCellFormat.fontId != -1)
            {
                cellFormat.FontId = (uint)xlCellFormat.fontId;
                cellFormat.ApplyFont = true;
            }
            if (xlCellFormat.fillId != -1)
            {
                cellFormat.FillId = (uint)xlCellFormat.fillId;
                cellFormat.ApplyFill = true;
            }
            if (xlCellFormat.borderId != -1)
            {
                cellFormat.BorderId = (uint)xlCellFormat.borderId;
                cellFormat.ApplyBorder = true;
            }
            if (xlCellFormat.numFormatId != -1)
            {
                cellFormat.NumberFormatId = (uint)xlCellFormat.numFormatId;
                cellFormat.ApplyNumberFormat = true;
            }

            if (((xlCellFormat.hAlign != null) && (xlCellFormat.hAlign != "")) ||
                ((xlCellFormat.vAlign != null) && (xlCellFormat.vAlign != "")))
            {
                if ((xlCellFormat.hAlign != null) && (xlCellFormat.hAlign != ""))
                    cellFormat.Alignment.Horizontal =
                        GetHorizontalAlignment(xlCellFormat.hAlign);
                if ((xlCellFormat.vAlign != null) && (xlCellFormat.vAlign != ""))
                    cellFormat.Alignment.Vertical =
                        GetVerticalAlignment(xlCellFormat.vAlign);
            }

            return cellFormat;
        }


        #endregion

        #region Insert images

        /// <summary>
        /// Measures an image in EMUs at the given scale, using the image's own resolution.
        /// Metafiles are read with Metafile and every other format with Bitmap. The file is read
        /// fully into memory first, so the image object holds no handle on the file. Decoding runs
        /// inside a lock on the object returned by ThreadLockHelper's GetGlobalMutex, so calls from
        /// several threads run one at a time. Read and decode errors propagate, and the zero
        /// outputs are only starting values.
        /// </summary>
        public static void FindImageSize(string filePath, CommonConstants.RawFileFormat fileFormat,
            double scale, out long widthEMU, out long heightEMU)
        {
            widthEMU = 0;
            heightEMU = 0;

            object dlock;
            lock (dlock = ThreadLockHelper.Instance.GetGlobalMutex())
            {
                switch (fileFormat)
                {
                    case CommonConstants.RawFileFormat.EnhancedMetafile:
                    case CommonConstants.RawFileFormat.WindowsMetafile:
                        using (Metafile wmfFile = new Metafile(new MemoryStream(File.ReadAllBytes(filePath))))
                        {
                            // A scale of 0.5 halves both sizes, and the cast to long drops any
                            // fraction.
                            widthEMU = (long)(MeasureConverter.PixelsToEMU(wmfFile.Width,
                                wmfFile.HorizontalResolution) * scale);
                            heightEMU = (long)(MeasureConverter.PixelsToEMU(wmfFile.Height,
                                wmfFile.VerticalResolution) * scale);
                        }
                        break;
                    default:
                        using (System.Drawing.Bitmap bmpFile = new System.Drawing.Bitmap(new MemoryStream(File.ReadAllBytes(filePath))))
                        {
                            widthEMU = (long)(MeasureConverter.PixelsToEMU(bmpFile.Width,
                                bmpFile.HorizontalResolution) * scale);
                            heightEMU = (long)(MeasureConverter.PixelsToEMU(bmpFile.Height,
                                bmpFile.VerticalResolution) * scale);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Adds a picture to the sheet's drawing, anchored at the top-left of one cell, and makes
        /// rows tall enough to show it. The drawings part and the worksheet's Drawing element are
        /// each created once per sheet and reused by later images. A zero width or height is
        /// measured from the file at scale 1, while the other dimension keeps the value passed in.
        /// </summary>
        public static void InsertImage(int row, int col, long widthEMU, long heightEMU,
            string localFolder, string fileName, WorksheetPart partWorksheet,
            SheetData shtData, Dictionary<string, ImagePart> imageParts,
            ReportDetails reportDetails, bool hasRow)
        {
            DrawingsPart shtDrawingsPart = partWorksheet.DrawingsPart;
            if (shtDrawingsPart == null)
                shtDrawingsPart = partWorksheet.AddNewPart<DrawingsPart>();

            //Bind the two parts.
            if (!partWorksheet.Worksheet.ChildElements.OfType<SpreadSheet.Drawing>().Any())
                partWorksheet.Worksheet.AppendChild(new SpreadSheet.Drawing()
                { Id = partWorksheet.GetIdOfPart(shtDrawingsPart) });


            if (shtDrawingsPart.WorksheetDrawing == null)
                shtDrawingsPart.WorksheetDrawing = new DSSDrawing.WorksheetDrawing();
            DSSDrawing.WorksheetDrawing worksheetDrawing =
                shtDrawingsPart.WorksheetDrawing;

            // Embed the image file, set the display size. 
            string embed =
                OpenXMLHelper.EmbedImage(shtDrawingsPart, fileName, localFolder,
                    imageParts, reportDetails);

            if ((widthEMU == 0) || (heightEMU == 0))
            {
                long rWidthEMU = 0;
                long rHeightEMU = 0;
                FindImageSize(Path.Combine(localFolder, fileName),
                    ConfigurationHelper.GetFileFormat(fileName),
                    1, out rWidthEMU, out rHeightEMU);
                widthEMU = (widthEMU == 0 ? rWidthEMU : widthEMU);
                heightEMU = (heightEMU == 0 ? rHeightEMU : heightEMU);
            }
            // The id from reportDetails.GetUId also names the picture: id 12 gives "Picture 12".
            uint imageUID = reportDetails.GetUId();
            // Define the reference of the image.
            DSSDrawing.OneCellAnchor oneCellAnchor =
                new DSSDrawing.OneCellAnchor(
                    new DSSDrawing.FromMarker
                    {
                        ColumnId = new DSSDrawing.ColumnId((col - 1).ToString()),
                        RowId = new DSSDrawing.RowId((row - 1).ToString()),
                        ColumnOffset = new DSSDrawing.ColumnOffset("0"),
                        RowOffset = new DSSDrawing.RowOffset("0")
                    },

                    new DSSDrawing.Extent { Cx = widthEMU, Cy = heightEMU },

                    new DSSDrawing.Picture(
                        new DSSDrawing.NonVisualPictureProperties(
                            new DSSDrawing.NonVisualDrawingProperties
                            {
                                Id = (UInt32Value)imageUID,
                                Name = "Picture " + imageUID,
                                Description = fileName
                            },
                            new DSSDrawing.NonVisualPictureDrawingProperties(
                                new DrawingsML.PictureLocks() { NoChangeAspect = true })
                        ),

                        new DSSDrawing.BlipFill
                        (
                            new DrawingsML.Blip()
                            {
                                Embed = embed,
                                CompressionState = DrawingsML.BlipCompressionValues.Print
                            },
                            new DrawingsML.Stretch(new DrawingsML.FillRectangle())
                        ),

                        new DSSDrawing.ShapeProperties(
                            new DrawingsML.Transform2D(
                                new DrawingsML.Offset() { X = 0, Y = 0 },
                                new DrawingsML.Extents() { Cx = 0, Cy = 0 }
                            ),
                            new DrawingsML.PresetGeometry()
                            {
                                Preset = DrawingsML.ShapeTypeValues.Rectangle
                            }
                        )
                    ),
                    new DSSDrawing.ClientData()

                );

            worksheetDrawing.Append(oneCellAnchor);

            // A row can be at most 409 points high, so a taller image is spread over several rows:
            // 900 points gives rows of 409, 409 and 82. A height of 409 or less fits in one row.
            double hgt = MeasureConverter.EMUToPoints(heightEMU);
            Row lastRow = shtData.Elements<Row>().LastOrDefault();

            // With no usable row, a new one is appended at CurrrentXLRow, which is then advanced.
            // With hasRow, the last row of shtData is used and its height is replaced by the image
            // height.
            if ((lastRow == null) || (!hasRow))
            {
                lastRow = shtData.AppendChild(new Row()
                { RowIndex = (UInt32)reportDetails.CurrrentXLRow++ });
            }
            int fullRows = 0;
            while (hgt > 409)
            {
                // The first full row reuses lastRow, and each further one is a new row at
                // CurrrentXLRow.
                if (fullRows > 0)
                    lastRow = shtData.AppendChild(new Row()
                    { RowIndex = (UInt32)reportDetails.CurrrentXLRow++ });
                lastRow.CustomHeight = true;
                lastRow.Height = 409D;
                hgt = hgt - 409;
                fullRows++;
            }
            // The remainder after the full rows goes into one more new row; 900 points leaves 82.
            if (fullRows > 0)
                lastRow = shtData.AppendChild(new Row()
                { RowIndex = (UInt32)reportDetails.CurrrentXLRow++ });
            lastRow.CustomHeight = true;
            lastRow.Height = (double)hgt;
        }
        #endregion

        #region Get Enums from txt

        /// <summary>
        /// Maps a separator name, matched case-insensitively, to separator text; "linefeed" uses
        /// Environment.NewLine. Any other name gives a Separator with no text.
        /// </summary>
        public static CDrawing.Separator GetLabelSeperator(string sep)
        {
            CDrawing.Separator seperator = new CDrawing.Separator();
            switch (sep.ToLower())
            {
                case "linefeed":
                    seperator.Text = Environment.NewLine;
                    break;
                case "comma":
                    seperator.Text = ", ";
                    break;
                case "space":
                    seperator.Text = " ";
                    break;
            }
            return seperator;
        }

        public static SpreadSheet.BorderStyleValues GetBorderValue(string lineStyle, double wt)
        {
            // "continuous" picks by weight: up to 0.25 is hair, up to 1.0 thin, up to 2.0 medium,
            // above that thick (1.5 gives medium). The dash styles turn medium above 1.0. Unknown
            // styles throw MidalinFatalException.
            switch (lineStyle.ToLower())
            {
                case "none":
                    return SpreadSheet.BorderStyleValues.None;
                case "continuous":
                    if (wt <= 0.25)
                        return SpreadSheet.BorderStyleValues.Hair;
                    if (wt <= 1.0)
                        return SpreadSheet.BorderStyleValues.Thin;
                    if (wt <= 2.0)
                        return SpreadSheet.BorderStyleValues.Medium;
                    return SpreadSheet.BorderStyleValues.Thick;
                // "dot" gives a dotted border at every weight.
                case "dot":
                    return SpreadSheet.BorderStyleValues.Dotted;
                case "dash":
                    return (wt <= 1.0 ? SpreadSheet.BorderStyleValues.Dashed :
                        SpreadSheet.BorderStyleValues.MediumDashed);
                case "dashdot":
                    return wt <= 1.0 ? SpreadSheet.BorderStyleValues.DashDot :
                        SpreadSheet.BorderStyleValues.MediumDashDot;
                case "dashdotdot":
                    return wt <= 1.0 ? SpreadSheet.BorderStyleValues.DashDotDot :
                        SpreadSheet.BorderStyleValues.MediumDashDotDot;
                default:
                    throw new MidalinFatalException("Unsupported BorderStyleValues: " + lineStyle);
            }
        }

        /// <summary>
        /// Unknown names throw MidalinFatalException, and a null name throws
        /// NullReferenceException. "" gives left, and "justify" and "justified" also give left
        /// rather than justified.
        /// </summary>
        public static SpreadSheet.HorizontalAlignmentValues
        GetHorizontalAlignment(string alignment)
        {
            switch (alignment.ToLower())
            {
                case "":
                case "left":
                    return SpreadSheet.HorizontalAlignmentValues.Left;
                case "centre":
                case "center":
                    return SpreadSheet.HorizontalAlignmentValues.Center;
                case "right":
                    return SpreadSheet.HorizontalAlignmentValues.Right;
                case "justify":
                case "justified":
                    return SpreadSheet.HorizontalAlignmentValues.Left;
                default:
                    throw new MidalinFatalException("Unsupported HorizontalAlignmentValues: " + alignment);
            }
        }

        /// <summary>
        /// "" gives bottom. Names other than top, centre or center, and bottom throw.
        /// </summary>
        public static SpreadSheet.VerticalAlignmentValues
            GetVerticalAlignment(string vAlign)
        {
            switch (vAlign.ToLower())
            {
                case "top":
                    return SpreadSheet.VerticalAlignmentValues.Top;
                case "centre":
                case "center":
                    return SpreadSheet.VerticalAlignmentValues.Center;
                case "bottom":
                    return SpreadSheet.VerticalAlignmentValues.Bottom;
                case "":
                    return SpreadSheet.VerticalAlignmentValues.Bottom;
                default:
                    throw new MidalinFatalException("Unsupported VerticalAlignmentValues: " + vAlign);
            }
        }

        /// <summary>
        /// Only the four edge-centre names are accepted; any other name, such as a corner, throws.
        /// </summary>
        public static CDrawing.LegendPositionValues GetLegendPos(string legPos)
        {
            switch (legPos.ToLower())
            {
                case "centrebottom":
                    return CDrawing.LegendPositionValues.Bottom;
                case "centretop":
                    return CDrawing.LegendPositionValues.Top;
                case "leftcentre":
                    return CDrawing.LegendPositionValues.Left;
                case "rightcentre":
                    return CDrawing.LegendPositionValues.Right;
                default:
                    throw new MidalinFatalException("Unsupported LegendPositionValues: " + legPos);
            }
        }

        /// <summary>
        /// "across" gives tick marks that cross the axis.
        /// </summary>
        public static CDrawing.TickMarkValues GetTickType(string tickType)
        {
            switch (tickType.ToLower())
            {
                case "across":
                    return CDrawing.TickMarkValues.Cross;
                case "inside":
                    return CDrawing.TickMarkValues.Inside;
                case "none":
                    return CDrawing.TickMarkValues.None;
                case "outside":
                    return CDrawing.TickMarkValues.Outside;
                default:
                    throw new MidalinFatalException("Unsupported TickMarkValues: " + tickType);
            }
        }

        /// <summary>
        /// "top" maps to High and "bottom" to Low, the label positions at the high and low ends of
        /// the crossing axis.
        /// </summary>
        public static CDrawing.TickLabelPositionValues GetTickLabelPos(string tickLabPos)
        {
            switch (tickLabPos.ToLower())
            {
                case "top":
                    return CDrawing.TickLabelPositionValues.High;
                case "bottom":
                    return CDrawing.TickLabelPositionValues.Low;
                case "none":
                    return CDrawing.TickLabelPositionValues.None;
                case "nexttoaxis":
                    return CDrawing.TickLabelPositionValues.NextTo;
                default:
                    throw new MidalinFatalException("Unsupported TickLabelPositionValues: " + tickLabPos);
            }
        }

        /// <summary>
        /// true gives Maximum and false gives AutoZero, both through the string overload.
        /// </summary>
        public static CDrawing.CrossesValues GetCrosses(bool crossesAtMax)
        {
            return GetCrosses(crossesAtMax ? "maximum" : "zero");
        }

        /// <summary>
        /// Null and "" count as "zero" and give AutoZero.
        /// </summary>
        public static CDrawing.CrossesValues GetCrosses(string crosses)
        {
            switch ((crosses ?? "").ToLower())
            {
                case "zero":
                case "":
                    return CDrawing.CrossesValues.AutoZero;
                case "maximum":
                    return CDrawing.CrossesValues.Maximum;
                case "minimum":
                    return CDrawing.CrossesValues.Minimum;
                default:
                    throw new MidalinFatalException("Unsupported CrossesValues: " + crosses);
            }
        }

        /// <summary>
        /// Only the "(s)" forms are accepted, matched case-insensitively, so "day" on its own
        /// throws.
        /// </summary>
        public static CDrawing.TimeUnitValues GetTimeUnit(string timeUnit)
        {
            switch (timeUnit.ToLower())
            {
                case "day(s)":
                    return CDrawing.TimeUnitValues.Days;
                case "month(s)":
                    return CDrawing.TimeUnitValues.Months;
                case "year(s)":
                    return CDrawing.TimeUnitValues.Years;
                default:
                    throw new MidalinFatalException("Unsupported TimeUnitValues: " + timeUnit);
            }
        }
        #endregion

        /// <summary>
        /// symbolCd must be an integer string, or Int32.Parse throws FormatException. An integer
        /// outside the listed codes throws MidalinFatalException.
        /// </summary>
        public static CDrawing.MarkerStyleValues GetMarkerSymbol(string symbolCd)
        {
            switch (Int32.Parse(symbolCd))
            {
                case -4142:
                    return CDrawing.MarkerStyleValues.None;
                case -4115:
                    return CDrawing.MarkerStyleValues.Dash;
                case -4118:
                    return CDrawing.MarkerStyleValues.Dot;
                case -4168:
                    return CDrawing.MarkerStyleValues.X;
                case 1:
                    return CDrawing.MarkerStyleValues.Square;
                case 2:
                    return CDrawing.MarkerStyleValues.Diamond;
                case 3:
                    return CDrawing.MarkerStyleValues.Triangle;
                case 5:
                    return CDrawing.MarkerStyleValues.Star;
                case 8:
                    return CDrawing.MarkerStyleValues.Circle;
                case 9:
                    return CDrawing.MarkerStyleValues.Plus;
                default:
                    throw new MidalinFatalException("Unsupported MarkerStyleValues: " + symbolCd);
            }
        }
    }
}
