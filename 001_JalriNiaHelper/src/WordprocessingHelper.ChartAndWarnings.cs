/*
 * Builds WordprocessingML pieces for embedding spreadsheet charts and for showing component
 * warnings as red text. GetChartDrawing copies the chart out of a workbook file into a new chart
 * part under the given root part and embeds the workbook itself as the chart's external data. It
 * then returns an inline drawing that points at that chart part. The small-paragraph helpers
 * shrink or hide paragraph marks. The red-warning methods append red Arial paragraphs to the
 * document root and mirror their text into an optional render log. InsertRedWarningStart writes
 * the opening "X---" and InsertRedWarningEnd writes the closing "---X".
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using System.IO;
using DocumentFormat.OpenXml;

using DocumentFormat.OpenXml.Packaging;
using W = DocumentFormat.OpenXml.Wordprocessing;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using X = DocumentFormat.OpenXml.Spreadsheet;
using Xdr = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using WP = DocumentFormat.OpenXml.Drawing.Wordprocessing;

using JalriNia.Settings;
using JalriNia.Domain.RD;
using JalriNia.Utility;

using log4net;
using log4net.Config;
using log4net.Appender;
using log4net.Layout;
using M = DocumentFormat.OpenXml.Math;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {

        /// <summary>
        /// Returns null when the workbook's first worksheet has no drawing, and the caller then
        /// gets no chart. compId must parse as an unsigned integer, because it becomes the
        /// drawing's DocProperties Id. For example, compId "12" gives the Id 12, the name "Chart12"
        /// and the embedded-package relationship id "Chart12".
        /// </summary>
        public static W.Drawing GetChartDrawing(string originalChartPath, string compId,
            OpenXmlPart partRoot, DRAROVIOChartStyle drarovioChartStyle)
        {
            W.Drawing wpDrawing = null;
            Boolean hasExternalData = false;
            ChartPart part2 = null;
            // Chart size in EMUs, taken from the worksheet anchor. It stays 0 only when there is
            // no drawing, and in that case no drawing is built.
            Int64Value cx = (Int64Value)0L;
            Int64Value cy = (Int64Value)0L;

            FileInfo fiChartPath = new FileInfo(originalChartPath);
            // Works on a dot-prefixed copy in the same directory, so the worksheet edits below
            // never touch the caller's file. The copy is deleted at the end of the method.
            String tempChartName = "."+fiChartPath.Name;
            UtilityHelper.CopyFile(fiChartPath.DirectoryName, fiChartPath.DirectoryName, fiChartPath.Name, tempChartName);
            string tempChartPath = IOHelper.PathCombine(fiChartPath.DirectoryName, tempChartName);

            using (SpreadsheetDocument spreadDoc = OpenXMLHelper.SpreadsheetDocumentOpen(tempChartPath, true))
            {
                // Only the first worksheet, and below only its first anchor and first chart, is
                // used.
                OpenXMLHelper.ValidateDocument(spreadDoc, tempChartPath);
                WorksheetPart oldWorksheetPart = spreadDoc.WorkbookPart.WorksheetParts.First();


                //Get the Drawing Parts for the Old WorkSheet Part
                //  Get that part,
                //  Get the XDrawing from the Part
                //    Get the Extent for the DrawingPart
                //      Get the WIDTH and HEIGHT from the Extent
                //  Get the ChartParts that are in that DrawingParts
                if (oldWorksheetPart.DrawingsPart != null && oldWorksheetPart.DrawingsPart.WorksheetDrawing != null)
                {
                    hasExternalData = true;

                    Xdr.WorksheetDrawing wsDrawing = oldWorksheetPart.DrawingsPart.WorksheetDrawing;
                    // Takes the size from the first one-cell anchor. A workbook whose drawing uses
                    // another anchor kind has none here.
                    var oneCellAnchorExtent = wsDrawing.GetFirstChild<Xdr.OneCellAnchor>().Extent;
                    cx = oneCellAnchorExtent.Cx;
                    cy = oneCellAnchorExtent.Cy;

                    var chartPart = oldWorksheetPart.DrawingsPart.ChartParts.First();

                    // The new chart part lives under partRoot, so partRoot's relationship id for
                    // it is what the ChartReference below uses.
                    part2 = partRoot.AddNewPart<ChartPart>();

                    using (Stream part1Data = chartPart.GetStream())
                    {
                        part2.FeedData(part1Data);
                    }

                    foreach (var imgPart in chartPart.ImageParts)
                    {
                        var newImagePart = part2.AddImagePart(imgPart.ContentType);
                        using (var stream = imgPart.GetStream())
                        {
                            newImagePart.FeedData(stream);
                        }
                        // The copied chart XML still refers to images by their old relationship
                        // ids. Giving each new image part the same id keeps those references
                        // resolving.
                        part2.ChangeIdOfPart(newImagePart, chartPart.GetIdOfPart(imgPart));
                    }

                    //Need to get the ChartDrawingPart from the old ChartPart,
                    //and reattach that DrawingPart to the new ChartPart
                    ChartDrawingPart oldChartDrawingPart = chartPart.ChartDrawingPart;
                    if (oldChartDrawingPart != null)
                    {
                        var newChartDrawingPart = part2.AddNewPart<ChartDrawingPart>();
                        using (var stream = oldChartDrawingPart.GetStream())
                        {
                            newChartDrawingPart.FeedData(stream);
                        }
                        // Same id reuse as for the images, so the chart's user-shape reference
                        // still finds its drawing part.
                        part2.ChangeIdOfPart(newChartDrawingPart, chartPart.GetIdOfPart(oldChartDrawingPart));
                    }

                    // Strips the chart from the temp workbook before it is embedded. The embedded
                    // data then holds only the sheet data, while the chart itself lives in the
                    // Word chart part.
                    oldWorksheetPart.DeletePart(oldWorksheetPart.DrawingsPart);
                    oldWorksheetPart.Worksheet.RemoveAllChildren<X.Drawing>();
                }
            }

            if (hasExternalData)
            {
                // The same "Chart"+compId string is used as the relationship id here and as the
                // drawing name below.
                String relId = "Chart" + compId;
                var ep = part2.AddNewPart<EmbeddedPackagePart>(
                        "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", relId);

                // Reads the temp workbook only after the using block above has closed it, so the
                // embedded bytes reflect the drawing removal.
                using (var fileStream = new FileStream(
                    tempChartPath, FileMode.Open, FileAccess.Read))
                {
                    ep.FeedData(fileStream);
                }

                // In the chart-space schema externalData comes just before printSettings.
                // Inserting it there keeps element order valid, and when there is no printSettings
                // element it is appended at the end instead.
                Boolean injectJsonData = (part2.ChartSpace.GetFirstChild<C.PrintSettings>() == null);

                if (injectJsonData)
                {
                    part2.ChartSpace.AppendChild(
                        new C.ExternalData()
                        {
                            Id = part2.GetIdOfPart(ep),
                            AutoUpdate = new C.AutoUpdate()
                            {
                                Val = true
                            }
                        });
                }
                else
                {
                    part2.ChartSpace.GetFirstChild<C.PrintSettings>().InsertBeforeSelf(
                        new C.ExternalData()
                        {
                            Id = part2.GetIdOfPart(ep),
                            AutoUpdate = new C.AutoUpdate()
                            {
                                Val = true
                            }
                        });
                }

                // Inline drawing whose Extent is the worksheet anchor size, with the graphic data
                // URI marking the content as a DrawingML chart.
                wpDrawing = new W.Drawing
                        (
                            new WP.Inline
                            (
                                new WP.Extent() { Cx = cx, Cy = cy },
                                new WP.DocProperties()
                                {
                                    Id = UInt32Value.FromUInt32(uint.Parse(compId)),
                                    Name = "Chart" + compId
                                },
                                new A.Graphic
                                (
                                    new A.GraphicData
                                        (
                                            new C.ChartReference()
                                            {
                                                Id = partRoot.GetIdOfPart(part2)
                                            }
                                        )
                                    { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" }
                                )
                            )
                        );

                // Border types are compared case-insensitively, so "None" and "NONE" also count as
                // no border.
                if (drarovioChartStyle.Default.BGBorder != null && drarovioChartStyle.Default.BGBorder.Type.ToLower() != "none")
                {
                    // Effect extents are EMUs outside the drawing's extent (12700 EMU = 1 pt).
                    // This reserves 1.7 pt at the bottom and 1 pt at the right for the visible
                    // border, and none on the top or left.
                    wpDrawing.Inline.EffectExtent = new WP.EffectExtent()
                    {
                        LeftEdge = (Int64Value)0L,
                        TopEdge = (Int64Value)0L,
                        BottomEdge = (Int64Value)21590L,
                        RightEdge = (Int64Value)12700L
                    };
                }
            }

            // Runs whether or not a chart was found, so the dot-prefixed copy never outlives the
            // call.
            UtilityHelper.DeleteFile(tempChartPath);
            return wpDrawing;
        }

        /// <summary>
        /// Builds on GetSmallParagraph, so the paragraph mark already has a FontSize child for
        /// Vanish to go before. Vanish must precede sz in run-property order. The hidden 1 pt mark
        /// plus KeepNext lets the paragraph take no visible space while staying with what follows.
        /// </summary>
        public static W.Paragraph GetInvisibleParagraph()
        {
            W.Paragraph para = WordprocessingHelper.GetSmallParagraph();
            para.ParagraphProperties.KeepNext = new W.KeepNext();
            W.FontSize fontSize = para.ParagraphProperties.ParagraphMarkRunProperties.GetFirstChild<W.FontSize>();
            fontSize.InsertBeforeSelf(new W.Vanish());
            return para;
        }
        public static W.Paragraph GetSmallParagraph()
        {
            // Font sizes are in half-points, so "2" makes the paragraph mark 1 pt for both regular
            // and complex-script text.
            JALVOROParagraph para = new JALVOROParagraph()
            {
                ParagraphProperties = new W.ParagraphProperties()
                {
                    ParagraphMarkRunProperties = new W.ParagraphMarkRunProperties(
                        new W.FontSize() { Val = "2" },
                        new W.FontSizeComplexScript() { Val = "2" }
                        )
                }
            };
            return para;
        }

        /// <summary>
        /// Changes paraProps in place and returns the same instance for chaining. Existing size
        /// elements are overwritten to "2", and missing ones are appended after whatever the mark
        /// properties already hold.
        /// </summary>
        public static W.ParagraphProperties MakeParagraphSmall(W.ParagraphProperties paraProps)
        {
            if (paraProps.ParagraphMarkRunProperties == null)
            {
                paraProps.ParagraphMarkRunProperties = new W.ParagraphMarkRunProperties(
                    new W.FontSize() { Val = "2" },
                    new W.FontSizeComplexScript() { Val = "2" }
                );
            }
            else
            {
                W.FontSize paraMarkRunPropsFontSize = paraProps.ParagraphMarkRunProperties.GetFirstChild<W.FontSize>();
                if (paraMarkRunPropsFontSize == null)
                {
                    paraProps.ParagraphMarkRunProperties.AppendChild(new W.FontSize() { Val = "2" });
                }
                else { paraMarkRunPropsFontSize.Val = "2"; }

                W.FontSizeComplexScript paraMarkRunPropsCSFontSize = paraProps.ParagraphMarkRunProperties.GetFirstChild<W.FontSizeComplexScript>();
                if (paraMarkRunPropsCSFontSize == null)
                {
                    paraProps.ParagraphMarkRunProperties.AppendChild(new W.FontSizeComplexScript() { Val = "2" });
                }
                else { paraMarkRunPropsCSFontSize.Val = "2"; }

            }
            return paraProps;
        }


        /// <summary>
        /// Appends a new paragraph to root and returns its still-empty run, so text the caller adds
        /// through InsertText appears at that point. Each call therefore adds one line. The run and
        /// the paragraph mark both use 8 pt (16 half-points) red Arial in all four font slots.
        /// KeepNext keeps each warning line with the next paragraph.
        /// </summary>
        public static W.Run GetRedWarningsParagraph(OpenXmlElement root)
        {
            #region create Run
            var run = new W.Run(
                new W.RunProperties(
                new W.RunFonts()
                {
                    Ascii = "Arial",
                    HighAnsi = "Arial",
                    ComplexScript = "Arial",
                    EastAsia = "Arial"
                },
                new W.Color() { Val = "FF0000" },
                new W.FontSize() { Val = "16" },
                new W.FontSizeComplexScript() { Val = "16" }));
            #endregion

            #region Create the Paragraph
            root.AppendChild(
                    new W.Paragraph(run)
                    {
                        ParagraphProperties = new W.ParagraphProperties()
                        {
                            ParagraphMarkRunProperties = new W.ParagraphMarkRunProperties(
                                 new W.RunFonts()
                                {
                                    Ascii = "Arial",
                                    HighAnsi = "Arial",
                                    ComplexScript = "Arial",
                                    EastAsia = "Arial"
                                },
                                new W.Color() { Val = "FF0000" },
                                new W.FontSize() { Val = "16" },
                                new W.FontSizeComplexScript() { Val = "16" }
                                ),
                            KeepNext = new W.KeepNext()
                        }
                    }
                );
            #endregion
            
            return run;
        }


        /// <summary>
        /// Returns true only if at least one warning line was written. In that case the opening
        /// "X---" line has been added and the render-log start and end marks are balanced. A false
        /// return means nothing was written to the document or log.
        /// </summary>
        public static bool InsertRedWarningStart(DocumentHolder docHolder, DRAROVIOComponent drarovioComp, RenderLogHelper.RenderLog renderLog, double widthTwips, string headFootType, CommonConstants.RegionType regType)
        {
            bool retVal = false;

            //Check for NoData
            bool hasNoData = false;
            // A Grid with a shown, non-empty no-data text displays that text itself, so the
            // generic missing-data warning is suppressed further down.
            if (drarovioComp.Type == "Grid")
            {
                DRAROVIOGridStyle gridStyle = drarovioComp.ComponentStyle as DRAROVIOGridStyle;
                if (gridStyle.NoData != null && gridStyle.NoData.ShwNoDt && gridStyle.NoData.NoDtTxt != "")
                {
                    hasNoData = true;
                }
            }

            if (drarovioComp.ComponentData != null && drarovioComp.ComponentData.Warnings != null)
            {
                foreach (String warning in drarovioComp.ComponentData.Warnings)
                {
                    String warningPrefix = "";
                    // Only warnings containing this exact phrase are rewritten or suppressed. Any
                    // other warning text is shown as it is.
                    if (warning.Contains("Data doesn't exist."))
                    {
                        //if nodata set
                        if (hasNoData)
                        {
                            // skip to next, we will show nodata
                            continue;
                        }

                        //if verboseerrormessages = 1
                        if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                        {
                            warningPrefix = "Data not found " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]");
                        }
                        else
                        {
                            warningPrefix = "Data not found: " + drarovioComp.ComponentData + " for component \"" + drarovioComp.Name + "\"";
                        }
                    }
                    else
                    {
                        warningPrefix = warning;
                    }

                    // The opening marker is written once, before the first warning that is
                    // actually shown. For example, warnings ["Data doesn't exist.", "Bad"] on a
                    // Grid with no-data text skip the first and write "X---" then "Bad".
                    if (!retVal)
                    {
                        if (renderLog != null)
                        {
                            renderLog.LogErrorStart(drarovioComp, widthTwips, headFootType, regType);
                            InsertRenderLogStartMark(docHolder.Root, renderLog);
                            renderLog.GetLastEntry().AddText("X---");
                        }
                        var warningStartRun = WordprocessingHelper.GetRedWarningsParagraph(docHolder.Root);
                        WordprocessingHelper.InsertText(warningStartRun, "X---");
                    }

                    var redMessageRun = WordprocessingHelper.GetRedWarningsParagraph(docHolder.Root);
                    WordprocessingHelper.InsertText(redMessageRun, warningPrefix);
                    if (renderLog != null)
                    {
                        renderLog.GetLastEntry().AddText(warningPrefix);
                    }

                    retVal = true;
                }

                if (retVal && renderLog != null)
                {
                    // Closes the log span opened with the first shown warning, once after all
                    // lines.
                    InsertRenderLogEndMark(docHolder.Root, renderLog);
                }
            }

            return retVal;
        }


        /// <summary>
        /// Always writes the closing "---X" line and balanced render-log marks, even with null or
        /// empty messages. When there are messages, a fresh "X---" line precedes them, so they form
        /// their own block before the close. Each message becomes its own red paragraph and, when a
        /// log is given, its own text in the log's last entry.
        /// </summary>
        public static void InsertRedWarningEnd(DocumentHolder docHolder, List<String> messages, DRAROVIOComponent drarovioComp, RenderLogHelper.RenderLog renderLog, double widthTwips, string headFootType, CommonConstants.RegionType regType)
        {
            if (renderLog != null)
            {
                renderLog.LogErrorEnd(drarovioComp, widthTwips, headFootType, regType);
                // The log span for the closing block opens here, before any text, and
                // InsertRenderLogEndMark at the end closes it.
                InsertRenderLogStartMark(docHolder.Root, renderLog);
            }

            if (messages != null && messages.Count > 0)
            {
                var warningStartRun = WordprocessingHelper.GetRedWarningsParagraph(docHolder.Root);
                WordprocessingHelper.InsertText(warningStartRun, "X---");
                if (renderLog != null)
                {
                    renderLog.GetLastEntry().AddText("X---");
                }

                foreach (String message in messages)
                {
                    var redMessageRun = WordprocessingHelper.GetRedWarningsParagraph(docHolder.Root);
                    WordprocessingHelper.InsertText(redMessageRun, message);
                    if (renderLog != null)
                    {
                        renderLog.GetLastEntry().AddText(message);
                    }
                }
            }

            // Written unconditionally, so a caller that got true from InsertRedWarningStart gets
            // the matching "---X" even with no further messages.
            var warningEndRun = WordprocessingHelper.GetRedWarningsParagraph(docHolder.Root);
            WordprocessingHelper.InsertText(warningEndRun, "---X");
            if (renderLog != null)
            {
                renderLog.GetLastEntry().AddText("---X");
                InsertRenderLogEndMark(docHolder.Root, renderLog);
            }
        }
    }
}
