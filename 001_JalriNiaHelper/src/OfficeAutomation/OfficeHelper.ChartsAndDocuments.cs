/*
 * Drives Excel, PowerPoint, Word and InDesign through their interop objects. It exports charts,
 * moves chart legends to an edge, adds chart titles, converts files to other formats and opens
 * documents ready for use. The chart methods share one open workbook through msApps._chartBook.
 * SaveChartAs, FindLegendSize and DoChartTitle reuse it when it is set and store it when they open
 * it. With keepOpen true they leave it open for the next call, so a run of chart edits is finished
 * with CloseChartBook. Interop objects fetched along the way are handed to NAR in finally blocks,
 * and chart failures are logged and rethrown as MidalinFatalException.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.PowerPoint;
using Microsoft.Office.Interop.Word;
using JalriNia.Domain.RD;
using Chart = Microsoft.Office.Interop.Excel.Chart;
using ChartArea = Microsoft.Office.Interop.Excel.ChartArea;
using Characters = Microsoft.Office.Interop.Excel.Characters;
using FillFormat = Microsoft.Office.Interop.Excel.FillFormat;
using Legend = Microsoft.Office.Interop.Excel.Legend;
using PlotArea = Microsoft.Office.Interop.Excel.PlotArea;
using Shapes = Microsoft.Office.Interop.Excel.Shapes;
using TextFrame = Microsoft.Office.Interop.Excel.TextFrame;
using View = Microsoft.Office.Interop.Word.View;
using Window = Microsoft.Office.Interop.Word.Window;

namespace JalriNia.Helper.OfficeAutomation
{
    /// <summary>
    /// A helper class for office automation
    /// </summary>
    public static partial class OfficeHelper
    {
        #region Public Methods

        /// <summary>
        ///  Saves the chart as...
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="inFilePath">The in file path.</param>
        /// <param name="outFilePath">The out file path.</param>
        /// <param name="saveType">Type of the save.</param>
        /// <param name="keepOpen">if set to <c>true</c> [keep open].</param>
        public static void SaveChartAs(OfficeApps msApps, string inFilePath, string outFilePath, string saveType, bool keepOpen)
        {
            Microsoft.Office.Interop.Excel.Application msExcel = msApps.GetNewExcelApp();
            Workbooks xlBooks = null;
            Workbook xlBook = null;
            Worksheet xlSheet = null;
            ChartObjects xlCharts = null;
            ChartObject chtX = null;
            Chart excelChart = null;

            try
            {
                // Only the first chart on the first worksheet is exported. If msApps._chartBook is
                // already set, that workbook is used and inFilePath only shows up in error
                // messages. Otherwise the file is opened with true in the position PrepareXLSDoc
                // uses for its readOnly flag, and the book is stored for later chart calls.
                if (msApps._chartBook != null)
                {
                    xlBook = msApps._chartBook;
                }
                else
                {
                    xlBooks = msExcel.Workbooks;
                    xlBook = OpenWorkbook(msApps, inFilePath, xlBooks, true);
                    msApps._chartBook = xlBook;
                }

                // Worksheets is indexed from 1, and ChartObjects(msApps._missing) returns the
                // whole collection, so Item(1) is the first embedded chart. A sheet without charts
                // throws here and lands in the catch.
                xlSheet = (Worksheet)xlBook.Worksheets[1];
                xlCharts = (ChartObjects)xlSheet.ChartObjects(msApps._missing);
                chtX = (ChartObject)xlCharts.Item(1);
                excelChart = chtX.Chart;

                // The export itself is left to the overload that takes a Chart, which does its own
                // locking and wraps its own errors.
                SaveChartAs(excelChart, msApps, outFilePath, saveType);
            }
            catch (Exception ex)
            {
                // Clearing keepOpen below makes the finally close the workbook and clear
                // msApps._chartBook, so a failed call does not leave the shared book open for the
                // next one. The new exception carries only the message text; the original with its
                // stack goes to the log.
                log.Error(@"Exception converting chart to " + saveType + @" for " + inFilePath + ":" + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
                keepOpen = false;
                throw new Utility.MidalinFatalException(@"Exception converting chart to " + saveType + @" for " + inFilePath + ":" + ex.Message);
            }
            finally
            {
                // With keepOpen true the workbook stays in msApps._chartBook for the next chart
                // call or CloseChartBook. Otherwise it is closed without saving under the global
                // mutex, and the shared field is cleared too. Both references point to the same
                // workbook, whichever branch supplied it.
                if (xlBook != null && !keepOpen)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        xlBook.Close(false, msApps._missing, msApps._missing);
                    }
                    NAR(xlBook);
                    xlBook = null;

                    if (msApps._chartBook != null)
                    {
                        NAR(msApps._chartBook);
                        msApps._chartBook = null;
                    }
                }
                // The chart, chart object, collection and sheet are handed to NAR whatever
                // keepOpen says, since they are fetched again on every call.
                if (excelChart != null)
                {
                    NAR(excelChart);
                    excelChart = null;
                }
                if (chtX != null)
                {
                    NAR(chtX);
                    chtX = null;
                }
                if (xlCharts != null)
                {
                    NAR(xlCharts);
                    xlCharts = null;
                }
                if (xlSheet != null)
                {
                    NAR(xlSheet);
                    xlSheet = null;
                }
            }
        }

        /// <summary>
        /// Saves the chart as a different type.
        /// </summary>
        /// <param name="chtX">The chart to save.</param>
        /// <param name="msApps">The OfficeApp instance.</param>
        /// <param name="outFilePath">The full path to save to.</param>
        /// <param name="saveType">Save as...</param>
        public static void SaveChartAs(Microsoft.Office.Interop.Excel.Chart chtX, OfficeApps msApps, string outFilePath, string saveType)
        {
            try
            {
                // The whole export, SaveXLToPicture included, runs inside the global mutex lock.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    // Only "PNG" and "EMF" are accepted, and the string match is case-sensitive.
                    // PNG goes through Chart.Export with the interactive filter dialog turned off,
                    // and EMF is handed to SaveXLToPicture. Any other value throws inside the try,
                    // so the catch below logs it a second time and wraps the message again.
                    switch (saveType)
                    {
                        case "PNG":
                            chtX.Export(outFilePath, "PNG", false);
                            break;
                        case "EMF":
                            SaveXLToPicture(msApps, true, null, chtX, outFilePath);
                            break;
                        default:
                            log.Error("Unknown ChartSaveType:" + saveType);
                            throw new Utility.MidalinFatalException("Unknown ChartSaveType:" + saveType);
                    }
                }
                
            }
            catch (Exception ex)
            {
                log.Error("Exception converting chart to " + saveType + ":" + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
                throw new Utility.MidalinFatalException("Exception converting chart to " + saveType + ":" + ex.Message);
            }
        }

        /// <summary>
        /// Finds the legend size.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="inFilePath">The in file path.</param>
        /// <param name="drarovioCompX">The DRAROVIO comp X.</param>
        /// <param name="drarovioComps">The DRAROVIO comps.</param>
        /// <param name="keepOpen">if set to <c>true</c> [keep open].</param>
        public static void FindLegendSize(OfficeApps msApps, string inFilePath, DRAROVIOComponent drarovioCompX, List<DRAROVIOComponent> drarovioComps, bool keepOpen)
        {
            Microsoft.Office.Interop.Excel.Application msExcel = msApps.GetNewExcelApp();
            Workbooks xlBooks = null;
            Workbook xlBook = null;
            try
            {
                // Uses the same shared-workbook rule as SaveChartAs. Here the file is opened with
                // false in the readOnly position, since the method may save the workbook at the
                // end.
                if (msApps._chartBook != null)
                {
                    xlBook = msApps._chartBook;
                }
                else
                {
                    xlBooks = msExcel.Workbooks;
                    xlBook = OpenWorkbook(msApps, inFilePath, xlBooks, false);
                    msApps._chartBook = xlBook;
                }

                if (drarovioComps == null)
                {
                    // this came from a webgraphic - 1 and done
                    drarovioCompX.XLSheetName = "Data";
                    // drarovioCompX is changed in place: its XLSheetName is overwritten before it
                    // becomes the only entry of the new list. When drarovioComps is given,
                    // drarovioCompX is not used at all.
                    drarovioComps = new List<DRAROVIOComponent> { drarovioCompX };
                }


                // Each component names a worksheet. The first chart on that sheet has its legend
                // snapped to one chart edge, and the legend's measured size and place are then put
                // back.
                foreach (DRAROVIOComponent drarovioCompC in drarovioComps)
                {
                    Worksheet xlSheet = null;
                    ChartObjects xlCharts = null;
                    ChartObject chtX = null;
                    Chart excelChart = null;
                    ChartArea ca = null;
                    Legend lX = null;
                    PlotArea pa = null;

                    try
                    {
                        // The cast throws for a component whose style is not a DRAROVIOChartStyle.
                        // The inner finally still runs, and the outer catch then wraps the error.
                        DRAROVIOChartStyle chtS = (DRAROVIOChartStyle)drarovioCompC.ComponentStyle;

                        // Worksheets is indexed by name here, so XLSheetName must match a sheet in
                        // the workbook or the lookup throws.
                        xlSheet = (Worksheet)xlBook.Worksheets[drarovioCompC.XLSheetName];
                        xlCharts = (ChartObjects)xlSheet.ChartObjects(msApps._missing);
                        chtX = (ChartObject)xlCharts.Item(1);
                        excelChart = chtX.Chart;
                        ca = excelChart.ChartArea;

                        string posString = string.Empty;
                        lX = excelChart.Legend;
                        // Position, size and centre are read before Position is assigned, because
                        // the saved values are written back after that assignment.
                        double legLeft = lX.Left;
                        double legTop = lX.Top;
                        double legWd = lX.Width;
                        double legHt = lX.Height;
                        double legCentX = legLeft + (legWd / 2.0);
                        double legCentY = legTop + (legHt / 2.0);

                        pa = excelChart.PlotArea;

                        // The centre falls into one of nine regions around the plot area's inside
                        // rectangle. Left, right, above or below maps straight to an edge. The
                        // four corners are settled by UtilityHelper.AboveTheLine, and a centre
                        // inside the rectangle by CalculateQuadrantPosition. Example: with
                        // InsideLeft 60, InsideWidth 320, InsideTop 40 and InsideHeight 200, a
                        // legend at Left 400, Top 100, 80 wide and 60 high has centre (440, 130).
                        // That is right of 380 and between 40 and 240, so posString is "r".
                        if (legCentX < pa.InsideLeft) //left
                        {
                            if (legCentY < pa.InsideTop) //top
                            {
                                // Top-left corner: AboveTheLine gets the corner region's width and
                                // height, measured from the chart origin, and the centre's offsets
                                // from that origin. True picks the top edge, false the left.
                                if (UtilityHelper.AboveTheLine(pa.InsideLeft, pa.InsideTop, legCentX,
                                    legCentY))
                                {
                                    posString = "t";
                                }
                                else
                                {
                                    posString = "l";
                                }
                            }
                            else if (legCentY > pa.InsideTop + pa.InsideHeight) //bottom
                            {
                                // Bottom-left corner: the region is InsideLeft wide and as tall as
                                // the space under the plot area. The offsets are the centre's
                                // distance left of the plot and below it; true picks left, false
                                // bottom.
                                if (UtilityHelper.AboveTheLine(pa.InsideLeft,
                                    ca.Height - (pa.InsideTop + pa.InsideHeight),
                                    pa.InsideLeft - legCentX,
                                    legCentY - (pa.InsideTop + pa.InsideHeight)))
                                {
                                    posString = "l";
                                }
                                else
                                {
                                    posString = "b";
                                }
                            }
                            else //left
                            {
                                posString = "l";
                            }
                        }
                        else if (legCentX > pa.InsideLeft + pa.InsideWidth) // right
                        {
                            if (legCentY < pa.InsideTop) //top
                            {
                                // Top-right corner: the region runs from the plot's right edge to
                                // the chart area's width and down to InsideTop. The offsets are
                                // taken from the chart's right edge and from the top; true picks
                                // top, false right.
                                if (UtilityHelper.AboveTheLine(ca.Width - (pa.InsideLeft + pa.InsideWidth),
                                    pa.InsideTop, ca.Width - legCentX, legCentY))
                                {
                                    posString = "t";
                                }
                                else
                                {
                                    posString = "r";
                                }
                            }
                            else if (legCentY > pa.InsideTop + pa.InsideHeight) //bottom
                            {
                                // Bottom-right corner: both the region size and the offsets are
                                // measured from the plot area's bottom-right inside corner. True
                                // picks right, false bottom.
                                if (UtilityHelper.AboveTheLine(ca.Width - (pa.InsideLeft + pa.InsideWidth),
                                    ca.Height - (pa.InsideTop + pa.InsideHeight),
                                    legCentX - (pa.InsideLeft + pa.InsideWidth),
                                    legCentY - (pa.InsideTop + pa.InsideHeight)))
                                {
                                    posString = "r";
                                }
                                else
                                {
                                    posString = "b";
                                }
                            }
                            else //right
                            {
                                posString = "r";
                            }
                        }
                        else if (legCentY < pa.InsideTop) //top
                        {
                            posString = "t";
                        }
                        else if (legCentY > pa.InsideTop + pa.InsideHeight) //bottom
                        {
                            posString = "b";
                        }
                        else // it is inside somewhere, but where?
                        {
                            // A centre on or inside the rectangle's edges ends up here. The
                            // offsets are taken from the plot's inside top-left corner, so they
                            // are not negative and Math.Abs leaves them as they are.
                            posString = UtilityHelper.CalculateQuadrantPosition(pa.InsideWidth, pa.InsideHeight,
                                Math.Abs(legCentX - pa.InsideLeft), Math.Abs(legCentY - pa.InsideTop));
                        }

                        // Any value other than t, b, l or r falls back to the bottom position.
                        switch (posString)
                        {
                            case "t":
                                lX.Position = XlLegendPosition.xlLegendPositionTop;
                                break;
                            case "b":
                                lX.Position = XlLegendPosition.xlLegendPositionBottom;
                                break;
                            case "l":
                                lX.Position = XlLegendPosition.xlLegendPositionLeft;
                                break;
                            case "r":
                                lX.Position = XlLegendPosition.xlLegendPositionRight;
                                break;
                            default:
                                lX.Position = XlLegendPosition.xlLegendPositionBottom;
                                break;
                        }

                        // Assigning Position may move or resize the legend, so the saved
                        // measurements are put back. Top and Left are first set to 0, then the
                        // saved height and width are reapplied, and the saved Top and Left are
                        // restored last.
                        lX.Top = 0;
                        lX.Left = 0;

                        // CalcLegendHeight or CalcLegendWidth set to true keeps whatever size
                        // Excel gave the legend on that axis for its new position.
                        if (chtS.CalcLegendHeight == false)
                        {
                            lX.Height = legHt;
                        }
                        if (chtS.CalcLegendWidth == false)
                        {
                            lX.Width = legWd;
                        }
                        lX.Top = legTop;
                        lX.Left = legLeft;
                    }
                    finally
                    {
                        // Every interop object fetched for this component is handed to NAR at the
                        // end of its own iteration, even when the iteration throws.
                        if (ca != null)
                        {
                            NAR(ca);
                            ca = null;
                        }
                        if (excelChart != null)
                        {
                            NAR(excelChart);
                            excelChart = null;
                        }
                        if (chtX != null)
                        {
                            NAR(chtX);
                            chtX = null;
                        }
                        if (xlCharts != null)
                        {
                            NAR(xlCharts);
                            xlCharts = null;
                        }
                        if (xlSheet != null)
                        {
                            NAR(xlSheet);
                            xlSheet = null;
                        }
                        if (pa != null)
                        {
                            NAR(pa);
                            pa = null;
                        }
                        if (lX != null)
                        {
                            NAR(lX);
                            lX = null;
                        }
                    }
                }
                // With keepOpen false the changed legends are saved here, before the finally
                // closes the book without saving. With keepOpen true nothing is saved, so the
                // changes exist only in the shared open workbook until CloseChartBook is called
                // with needSave true.
                if (keepOpen == false)
                {
                    xlBook.Save();
                }
            }
            catch (Exception ex)
            {
                log.Error(@"Exception getting chart legend size for " + inFilePath + ":" + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
                // A failure forces the shared workbook closed without saving, so any unsaved
                // legend changes are discarded.
                keepOpen = false;
                throw new Utility.MidalinFatalException(@"Exception getting chart legend size for " + inFilePath + ":" + ex.Message);
            }
            finally
            {
                if (xlBook != null && !keepOpen)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        xlBook.Close(false, msApps._missing, msApps._missing);
                    }
                    NAR(xlBook);
                    xlBook = null;

                    if (msApps._chartBook != null)
                    {
                        NAR(msApps._chartBook);
                        msApps._chartBook = null;
                    }
                }
                // xlBooks is set only when this call opened the workbook itself, and it is
                // released whether or not the book stays open.
                if (xlBooks != null)
                {
                    NAR(xlBooks);
                    xlBooks = null;
                }
            }
        }

        /// <summary>
        /// Does the chart title.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="inFilePath">The in file path.</param>
        /// <param name="drarovioCompX">The DRAROVIO comp X.</param>
        /// <param name="drarovioComps">The DRAROVIO comps.</param>
        /// <param name="keepOpen">if set to <c>true</c> [keep open].</param>
        public static void DoChartTitle(OfficeApps msApps, string inFilePath, DRAROVIOComponent drarovioCompX, List<DRAROVIOComponent> drarovioComps, bool keepOpen)
        {
            Microsoft.Office.Interop.Excel.Application excelApp = msApps.GetNewExcelApp();
            Workbooks xlBooks = null;
            Workbook xlBook = null;
            try
            {
                // Shares FindLegendSize's rules for the workbook, the component list and keepOpen.
                // The work done for each component is adding a text box to the chart as its title.
                if (msApps._chartBook != null)
                {
                    xlBook = msApps._chartBook;
                }
                else
                {
                    xlBooks = excelApp.Workbooks;
                    xlBook = OpenWorkbook(msApps, inFilePath, xlBooks, false);
                    msApps._chartBook = xlBook;
                }

                if (drarovioComps == null)
                {
                    // this came from a webgraphic - 1 and done
                    drarovioCompX.XLSheetName = "Data";
                    drarovioComps = new List<DRAROVIOComponent> { drarovioCompX };
                }

                foreach (DRAROVIOComponent drarovioCompC in drarovioComps)
                {
                    Worksheet xlSheet = null;
                    ChartObjects xlCharts = null;
                    ChartObject chtX = null;
                    Chart excelChart = null;
                    ChartArea ca = null;
                    PlotArea pa = null;
                    Shapes shX = null;
                    Microsoft.Office.Interop.Excel.Shape txtbX = null;
                    TextFrame txtMX = null;
                    FillFormat ffX = null;
                    Characters txtCX = null;
                    Microsoft.Office.Interop.Excel.Font txtFX = null;

                    // The style cast happens outside the inner try. A component whose style is not
                    // a DRAROVIOChartStyle throws straight to the outer catch.
                    DRAROVIOChartStyle drarovioSty = (DRAROVIOChartStyle)drarovioCompC.ComponentStyle;
                    // drarovioCT supplies the text, font, alignment, position and size of the
                    // title for this component.
                    DRAROVIOChartTitle drarovioCT = drarovioSty.Title;

                    try
                    {
                        xlSheet = (Worksheet)xlBook.Worksheets[drarovioCompC.XLSheetName];
                        xlCharts = (ChartObjects)xlSheet.ChartObjects(msApps._missing);
                        chtX = (ChartObject)xlCharts.Item(1);
                        excelChart = chtX.Chart;
                        ca = excelChart.ChartArea;

                        // Shapes here is the chart's own shape collection, so the title box is
                        // drawn inside the chart, not on the worksheet.
                        shX = excelChart.Shapes;

                        // The box starts at the origin at 1 by 1 point. Its real place and size
                        // are set only after the text and font are in.
                        txtbX = shX.AddTextbox(MsoTextOrientation.msoTextOrientationHorizontal, 0, 0, 1, 1);
                        ffX = txtbX.Fill;
                        // Transparency 1.0 makes the fill fully see-through, so only the text
                        // shows over the chart.
                        ffX.Transparency = 1.0f;
                        txtMX = txtbX.TextFrame;

                        // Centred text with all four margins at 0 means the size given to the box
                        // below is the space the text gets.
                        txtMX.HorizontalAlignment = XlHAlign.xlHAlignCenter;
                        txtMX.VerticalAlignment = XlVAlign.xlVAlignCenter;
                        txtMX.MarginBottom = 0;
                        txtMX.MarginLeft = 0;
                        txtMX.MarginRight = 0;
                        txtMX.MarginTop = 0;
                        // Characters with both arguments missing covers the whole text frame, so
                        // the text and every font setting below apply to all of it.
                        txtCX = txtMX.Characters(msApps._missing, msApps._missing);
                        // ApplyFontCase changes the title text according to the style's FontCase
                        // before the text is placed.
                        txtCX.Text = Utility.StringExtension.ApplyFontCase(drarovioCT.Text, drarovioCT.Font.FontCase);
                        txtFX = txtCX.Font;
                        txtFX.Name = drarovioCT.Font.FontName;
                        txtFX.Size = drarovioCT.Font.FontSize;
                        txtFX.Bold = drarovioCT.Font.FontBold;
                        txtFX.Italic = drarovioCT.Font.FontItalic;
                        // Excel takes an underline style, not a flag, so true maps to a single
                        // underline and false to none.
                        txtFX.Underline = (drarovioCT.Font.FontUnderline ? XlUnderlineStyle.xlUnderlineStyleSingle : XlUnderlineStyle.xlUnderlineStyleNone);
                        txtFX.Strikethrough = drarovioCT.Font.FontStrike;
                        txtFX.Superscript = drarovioCT.Font.FontSuperscript;
                        txtFX.Subscript = drarovioCT.Font.FontSubscript;
                        txtFX.Shadow = drarovioCT.Font.FontShadow;
                        // ColorTranslator.ToOle turns the System.Drawing colour into the OLE
                        // colour value that the interop Font takes.
                        txtFX.Color = ColorTranslator.ToOle(drarovioCT.Font.FontFore);
                        // The AutoSize toggle runs only when the style asks for an automatic width
                        // or height. Otherwise the box keeps its 1 by 1 size until WdPts and HtPts
                        // are applied below.
                        if (drarovioCT.UseAutoWd || drarovioCT.UseAutoHt)
                        {
                            // trick to make the chart shape resize down — should be new height from here
                            txtMX.AutoSize = true;
                            txtMX.AutoSize = false;
                        }

                        // Align is compared lower-cased, so any casing of "floating" keeps the
                        // style's own position. Any other alignment pins the title to the chart
                        // area's top-left corner at 0, 0. Floating example: a chart area 300 high
                        // and a title 40 high at Y 280 would end 20 past the bottom, so Y becomes
                        // 260.
                        if (drarovioCT.Align.ToLower() == "floating")
                        {
                            // don't let it fall off the shape box...
                            if (drarovioCT.PositionXPts + drarovioCT.WdPts > ca.Width)
                            {
                                drarovioCT.PositionXPts = ca.Width - drarovioCT.WdPts;
                            }
                            if (drarovioCT.PositionYPts + drarovioCT.HtPts > ca.Height)
                            {
                                drarovioCT.PositionYPts = ca.Height - drarovioCT.HtPts;
                            }
                        }
                        else
                        {
                            drarovioCT.PositionXPts = 0;
                            drarovioCT.PositionYPts = 0; 
                        }

                        // These clamps run after the floating adjustment and write back into
                        // drarovioCT, so the caller's title style keeps the corrected values. Example:
                        // a chart area 400 wide and a title 500 wide at X 50. The floating step
                        // gives X -100, this step gives X 0, and the width is then cut to 400.
                        if (drarovioCT.PositionXPts < 0)
                        {
                            drarovioCT.PositionXPts = 0.0;
                        }
                        if (drarovioCT.WdPts > ca.Width)
                        {
                            drarovioCT.WdPts = ca.Width;
                        }
                        if (drarovioCT.PositionYPts < 0)
                        {
                            drarovioCT.PositionYPts = 0.0;
                        }
                        if (drarovioCT.HtPts > ca.Height)
                        {
                            drarovioCT.HtPts = ca.Height;
                        }
                        // The clamped values are kept in the style as doubles and cast to float
                        // for the interop shape.
                        txtbX.Left = (float)drarovioCT.PositionXPts;
                        txtbX.Top = (float)drarovioCT.PositionYPts;
                        txtbX.Height = (float)drarovioCT.HtPts;
                        txtbX.Width = (float)drarovioCT.WdPts;

                        //select so it isn't clipped
                        txtbX.Select(msApps._missing);
                    }
                    finally
                    {
                        // Released child-first: fill, font, characters and text frame go before
                        // the text box, then the chart's collections and objects up to the
                        // worksheet.
                        if (ffX != null)
                        {
                            NAR(ffX);
                            ffX = null;
                        }
                        if (txtFX != null)
                        {
                            NAR(txtFX);
                            txtFX = null;
                        }
                        if (txtCX != null)
                        {
                            NAR(txtCX);
                            txtCX = null;
                        }
                        if (txtMX != null)
                        {
                            NAR(txtMX);
                            txtMX = null;
                        }
                        if (txtbX != null)
                        {
                            NAR(txtbX);
                            txtbX = null;
                        }
                        if (shX != null)
                        {
                            NAR(shX);
                            shX = null;
                        }
                        if (pa != null)
                        {
                            NAR(pa);
                            pa = null;
                        }
                        if (ca != null)
                        {
                            NAR(ca);
                            ca = null;
                        }
                        if (excelChart != null)
                        {
                            NAR(excelChart);
                            excelChart = null;
                        }
                        if (chtX != null)
                        {
                            NAR(chtX);
                            chtX = null;
                        }
                        if (xlCharts != null)
                        {
                            NAR(xlCharts);
                            xlCharts = null;
                        }
                        if (xlSheet != null)
                        {
                            NAR(xlSheet);
                            xlSheet = null;
                        }
                    }
                }
                // Same saving rule as FindLegendSize: the book is saved here only when keepOpen is
                // false.
                if (keepOpen == false)
                {
                    xlBook.Save();
                }
            }
            catch (Exception ex)
            {
                log.Error(@"Exception creating chart title for " + inFilePath + ":" + ex.Message, ex);
                RestartHelper.CheckForOfficeError(ex);
                // Forcing keepOpen false makes the finally close the shared book and drop any
                // unsaved titles.
                keepOpen = false;
                throw new Utility.MidalinFatalException(@"Exception creating chart title for " + inFilePath + ":" + ex.Message);
            }
            finally
            {
                if (xlBook != null && !keepOpen)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        xlBook.Close(false, msApps._missing, msApps._missing);
                    }
                    NAR(xlBook);
                    xlBook = null;

                    if (msApps._chartBook != null)
                    {
                        NAR(msApps._chartBook);
                        msApps._chartBook = null;
                    }
                }
                if (xlBooks != null)
                {
                    NAR(xlBooks);
                    xlBooks = null;
                }
            }
        }

        /// <summary>
        /// Closes the chart book.
        /// </summary>
        /// <param name="msApps">The MS apps.</param>
        /// <param name="needSave">if set to <c>true</c> [need save].</param>
        public static void CloseChartBook(OfficeApps msApps, bool needSave)
        {
            // Ends a run of chart calls made with keepOpen true. Nothing happens when no shared
            // workbook is open.
            if (msApps._chartBook != null)
            {
                try
                {
                    // The save is optional, but the close in the finally always runs. The book is
                    // closed and the shared field cleared even when Save throws, and that
                    // exception still propagates.
                    if (needSave)
                    {
                        lock (ThreadLockHelper.Instance.GetGlobalMutex()) // the prior processes will still be saving
                        {
                            msApps._chartBook.Save();
                        }
                    }
                }
                finally
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        // Close is told not to save, since any wanted save has already happened
                        // above.
                        msApps._chartBook.Close(false, msApps._missing, msApps._missing);
                    }
                    NAR(msApps._chartBook);
                    msApps._chartBook = null;
                }
            }
        }

        /// <summary>
        /// Saves the excel as different version.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="inputPath">The input path.</param>
        /// <param name="newExt">The new ext.</param>
        /// <param name="saveFormat">The save format.</param>
        /// <returns></returns>
        public static string SaveExcelAsDifferentVersion(OfficeApps msApps, string inputPath, string newExt, Object saveFormat)
        {
            // The new path keeps everything up to and including the last dot and then appends
            // newExt. For example, "report.xls" with "xlsx" gives "report.xlsx". A path without a
            // dot gives newExt alone, because LastIndexOf returns -1 and the substring is empty.
            string outputPath = inputPath.Substring(0, (inputPath.LastIndexOf('.') + 1)) + newExt;

            // When newExt is already the file's extension the two paths match. The input path is
            // then returned unchanged, without opening Excel.
            if (inputPath != outputPath)
            {
                Microsoft.Office.Interop.Excel.Application msExcel = msApps.GetNewExcelApp();
                Workbooks xlBooks = null;
                Workbook xlBook = null;

                try
                {
                    // This method does not touch msApps._chartBook. It opens its own workbook and
                    // closes that workbook in the finally.
                    xlBooks = msExcel.Workbooks;
                    xlBook = OpenWorkbook(msApps, inputPath, xlBooks, true);

                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        // saveFormat goes in as the FileFormat argument and xlExclusive as the
                        // access mode. The other optional arguments stay missing.
                        xlBook.SaveAs(outputPath, saveFormat, msApps._missing,
                              msApps._missing, msApps._missing, msApps._missing,
                              XlSaveAsAccessMode.xlExclusive, msApps._missing, msApps._missing, msApps._missing, msApps._missing,
                              msApps._missing);
                    }
                }
                finally
                {
                    if (xlBook != null)
                    {
                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                        {
                            // Closed without saving because SaveAs has already written the output.
                            // There is no catch here, so an Open or SaveAs failure propagates
                            // after this cleanup.
                            xlBook.Close(msApps._false, msApps._missing, msApps._missing);
                        }
                        NAR(xlBook);
                        xlBook = null;
                    }
                    if (xlBooks != null)
                    {
                        NAR(xlBooks);
                        xlBooks = null;
                    }
                }
            }
            return outputPath;
        }

        /// <summary>
        /// Saves the PPT as different version.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="inputPath">The input path.</param>
        /// <param name="newExt">The new ext.</param>
        /// <param name="saveFormat">The save format.</param>
        /// <returns></returns>
        public static string SavePPTAsDifferentVersion(OfficeApps msApps, string inputPath, string newExt, PpSaveAsFileType saveFormat)
        {
            // The output path is built the same way as in SaveExcelAsDifferentVersion, with the
            // same no-op when the extension does not change.
            string outputPath = inputPath.Substring(0, (inputPath.LastIndexOf('.') + 1)) + newExt;

            if (inputPath != outputPath)
            {
                Presentations pptPress = null;
                Presentation pptPres = null;
                try
                {
                    // A presentation already held in msApps._pptPres is used as the source instead
                    // of opening inputPath. Otherwise the file is opened read-only, not untitled,
                    // with a window, and stored in msApps._pptPres.
                    if (msApps._pptPres != null)
                    {
                        pptPres = msApps._pptPres;
                    }
                    else
                    {
                        Microsoft.Office.Interop.PowerPoint.Application msPPT = msApps.GetNewPPTApp();
                        pptPress = msPPT.Presentations;


                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                        {
                            pptPres = pptPress.Open(inputPath, MsoTriState.msoTrue, MsoTriState.msoFalse, MsoTriState.msoTrue);
                        }
                        msApps._pptPres = pptPres;
                    }
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        // The third argument asks PowerPoint to embed TrueType fonts in the saved
                        // file.
                        pptPres.SaveAs(outputPath, saveFormat, MsoTriState.msoTrue);

                    }
                }
                finally
                {
                    // The presentation is closed and msApps._pptPres cleared, however the
                    // presentation was obtained. A shared presentation is used up by this call,
                    // and the next caller has to open its file again.
                    if (pptPres != null)
                    {
                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                        {
                            pptPres.Close();
                        }
                        NAR(pptPres);
                        pptPres = null;

                        if (msApps._pptPres != null)
                        {
                            NAR(msApps._pptPres);
                            msApps._pptPres = null;
                        }
                    }
                    if (pptPress != null)
                    {
                        NAR(pptPress);
                        pptPress = null;
                    }
                }
            }
            return outputPath;
        }

        /// <summary>
        /// Prepares the name of the word doc.
        /// </summary>
        /// <param name="msApps">The MS apps.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="zoom">if set to <c>true</c> [zoom].</param>
        /// <returns></returns>
        public static Document PrepareWordDoc(OfficeApps msApps, string fileName, bool zoom)
        {
            // The shorter overload always opens the document read-only.
            return OfficeHelper.PrepareWordDoc(msApps, fileName, zoom, true);
        }

        /// <summary>
        /// Prepares the name of the word doc.
        /// </summary>
        /// <param name="msApps">The MS apps.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="zoom">if set to <c>true</c> [zoom].</param>
        /// <param name="readOnly">if set to <c>true</c> [read only].</param>
        /// <returns>The Document that was modified</returns>
        public static Document PrepareWordDoc(OfficeApps msApps, string fileName, bool zoom, bool readOnly)
        {
            // Opens the file in Word and sets up its window for viewing. The Document is returned
            // open, so the caller owns it and must close it. The window, view, zoom and Documents
            // objects are released here.
            Document wordDoc = null;
            Documents wordDocs = null;
            Window wordWin = null;
            View wordView = null;
            Zoom wordZoom = null;

            try
            {
                var msWord = msApps.GetNewWordApp();

                wordDocs = msWord.Documents;

                object wdFname = fileName;
                object wdReadOnly = readOnly;

                // Only FileName and ReadOnly are set. The other optional Open arguments are passed
                // as msApps._missing by reference, because the Word interop signature takes ref
                // objects.
                wordDoc = wordDocs.Open(ref wdFname, ref msApps._missing, ref wdReadOnly, ref msApps._missing, ref msApps._missing,
                    ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing,
                    ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);

                wordWin = wordDoc.ActiveWindow;
                wordView = wordWin.View;
                wordView.Type = WdViewType.wdPrintView;
                wordZoom = wordView.Zoom;
                // PageFit is set before Percentage. The percentage is 60 for a normal view and 500
                // when zoom is true.
                wordZoom.PageFit = WdPageFit.wdPageFitBestFit;
                if (!zoom)
                {
                    wordZoom.Percentage = 60;
                }
                else
                {
                    wordZoom.Percentage = 500; // zoom to acturate zoom for graphics.
                }

                // hide the ribbon
                try
                {
                    // The ribbon is toggled only when its command bar reports a height of at least
                    // 59. Any exception from the CommandBars lookup or from the toggle is
                    // swallowed, so preparing the document carries on.
                    if (msWord.CommandBars["Ribbon"].Height >= 59)
                    {
                        wordWin.ToggleRibbon();
                    }
                }
                catch
                {
                    // CommandBars are not supported
                }
                // Formatting marks and hidden text are switched off before Repaginate, so
                // pagination runs with the final view settings.
                wordView.ShowAll = false;
                wordView.ShowHiddenText = false;

                wordDoc.Repaginate();
            }
            finally
            {
                if (wordZoom != null)
                {
                    NAR(wordZoom);
                    wordZoom = null;
                }
                if (wordView != null)
                {
                    NAR(wordView);
                    wordView = null;
                }
                if (wordWin != null)
                {
                    NAR(wordWin);
                    wordWin = null;
                }
                if (wordDocs != null)
                {
                    NAR(wordDocs);
                    wordDocs = null;
                }
            }
            return wordDoc;
        }

        /// <summary>
        /// Prewarms the word application for use
        /// </summary>
        public static void PrepareWordAppOnStartup()
        {            
            // The OfficeApps instance only supplies the missing, false and quit placeholders. Word
            // is started directly through ApplicationClass, not through msApps, and is shut down
            // again before the method returns.
            OfficeApps jalvoroObj = new OfficeApps();
            Microsoft.Office.Interop.Word.Application msWord = null;
            Document wordDoc = null;
            Documents docs = null;
            Window wordWin = null;
            View view = null;

            try
            {
                msWord = new Microsoft.Office.Interop.Word.ApplicationClass();
                msWord.DisplayAlerts = WdAlertLevel.wdAlertsNone;
                msWord.Visible = true;
                msWord.WindowState = WdWindowState.wdWindowStateMaximize;
                msWord.ScreenUpdating = true;

                docs = msWord.Documents;
                // A blank document is added so that a window and view exist to be put into print
                // view.
                wordDoc = docs.Add(ref jalvoroObj._missing, ref jalvoroObj._missing, ref jalvoroObj._missing, ref jalvoroObj._missing);

                wordWin = wordDoc.ActiveWindow;
                view = wordWin.View;
                view.Type = WdViewType.wdPrintView;
                view.ShowAll = false;
            }
            finally
            {
                if (view != null)
                {
                    NAR(view);
                    view = null;
                }
                if (wordWin != null)
                {
                    NAR(wordWin);
                    wordWin = null;
                }                
                if (docs != null)
                {
                    NAR(docs);
                    docs = null;
                }
                // Close and Quit each sit in an empty catch, so a failure there still lets the
                // object reach NAR and the reference be cleared. The view, window and collection
                // are released before the document is closed, and the document before Word quits.
                if (wordDoc != null)
                {
                    try
                    {
                        wordDoc.Close(ref jalvoroObj._false, ref jalvoroObj._missing, ref jalvoroObj._missing);
                    }
                    catch
                    {
                        // NOOP
                    }
                    NAR(wordDoc);
                    wordDoc = null;
                }
                if (msWord != null)
                {
                    try
                    {
                        msWord.Quit(ref jalvoroObj._quitWithoutSave, ref jalvoroObj._missing, ref jalvoroObj._missing);
                    }
                    catch
                    {
                        // NOOP
                    }
                    NAR(msWord);
                    msWord = null;
                }
            }            
        }

        /// <summary>
        /// Prepares the name of the XLS doc.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <returns></returns>
        public static Workbook PrepareXLSDoc(OfficeApps msApps, string fileName)
        {
            // The shorter overload always opens the workbook read-only.
            return PrepareXLSDoc(msApps, fileName, true);
        }

        /// <summary>
        /// Prepares the name of the XLS doc.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="readOnly">if set to <c>true</c> [read only].</param>
        /// <returns></returns>
        public static Workbook PrepareXLSDoc(OfficeApps msApps, string fileName, bool readOnly)
        {
            Workbooks xlBooks = null;
            Workbook xlBook = null;

            try
            {
                // The workbook is returned open and is not stored in msApps._chartBook, so the
                // caller owns it. Only the Workbooks collection is released here.
                var msExcel = msApps.GetNewExcelApp();
                xlBooks = msExcel.Workbooks;
                xlBook = OpenWorkbook(msApps, fileName, xlBooks, readOnly);
            }
            finally
            {
                if (xlBooks != null)
                {
                    NAR(xlBooks);
                    xlBooks = null;
                }
            }
            return xlBook;
        }

        /// <summary>
        /// Prepares the PPT doc.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="visible">if set to <c>true</c> [visible].</param>
        /// <returns></returns>
        public static Presentation PreparePPTDoc(OfficeApps msApps, string fileName, bool visible)
        {
            // Always opens read-only; visible decides whether PowerPoint gives the presentation a
            // window.
            return PreparePPTDoc(msApps, fileName, true, visible);
        }

        /// <summary>
        /// Prepares the PPT doc.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="readOnly">if set to <c>true</c> [read only].</param>
        /// <param name="visible">if set to <c>true</c> [visible].</param>
        /// <returns></returns>
        public static Presentation PreparePPTDoc(OfficeApps msApps, string fileName, bool readOnly, bool visible)
        {
            Presentation pptPres = null;
            Presentations pptPress = null;
            try
            {
                Microsoft.Office.Interop.PowerPoint.Application msPPT = msApps.GetNewPPTApp();
                pptPress = msPPT.Presentations;

                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    // Open's arguments are file name, read-only, untitled (always false here) and
                    // with-window. The presentation is returned open and is not stored in
                    // msApps._pptPres.
                    pptPres = pptPress.Open(fileName, (readOnly ? MsoTriState.msoTrue : MsoTriState.msoFalse), MsoTriState.msoFalse, (visible ? MsoTriState.msoTrue : MsoTriState.msoFalse));
                }

            }
            finally
            {
                if (pptPress != null)
                {
                    NAR(pptPress);
                    pptPress = null;
                }
            }
            return pptPres;
        }

        /// <summary>
        /// Prepares the name of the in design doc.
        /// </summary>
        /// <param name="msApps">The MS Apps.</param>
        /// <param name="fileName">Name of the file.</param>
        /// <param name="readOnly">if set to <c>true</c> [read only].</param>
        /// <returns></returns>
        public static InDesign.Document PrepareInDesignDoc(OfficeApps msApps, string fileName, bool readOnly)
        {

            var inDesd = msApps.GetNewInDesignApp();

            // The object returned by Open is cast to InDesign.Document and handed back open to the
            // caller.
            InDesign.Document inDesd1 = (InDesign.Document)inDesd.Open(fileName, true);


            return inDesd1;
        }
        #endregion
        /// <summary>
        /// Shows or Hides the paragraph marks on a Word document.
        /// </summary>
        /// <param name="wordDoc">The word doc.</param>
        /// <param name="show">if set to <c>true</c> [show].</param>
        public static void ShowHideWordParagraphs(Document wordDoc, bool show)
        {
            Window wordWin = null;
            View wordView = null;
            try
            {
                // Works on the document's active window. The window and view are released here,
                // but the document stays with the caller.
                wordWin = wordDoc.ActiveWindow;
                wordView = wordWin.View;

                //// show the hidden paras
                wordView.ShowAll = show;
            }
            finally
            {
                if (wordView != null)
                {
                    NAR(wordView);
                    wordView = null;
                }
                if (wordWin != null)
                {
                    NAR(wordWin);
                    wordWin = null;
                }     
            }

        }
    }


}
