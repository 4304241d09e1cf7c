/*
 * Builds slide elements for pictures, filled areas and charts, with positions given in twips and
 * converted to EMU. CreatePicture embeds an image through OpenXMLHelper and returns a picture
 * element. When no size is passed, it measures the image file first. CreateArea appends a filled,
 * outlined rectangle text box to a shape tree. GetChartGraphic copies a workbook beside itself and
 * moves the first worksheet's chart, with its images and chart drawing, into the target part. It
 * then embeds the edited copy as the chart's external data and deletes the copy.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Drawing.Spreadsheet;
using DocumentFormat.OpenXml.Presentation;
using DocumentFormat.OpenXml.Packaging;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Drawing;
using JalriNia.Utility;
using JalriNia.Settings;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using P = DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;

namespace JalriNia.Helper
{
    public static partial class PresentationHelper
    {
        /// <summary>
        /// Returns the picture without inserting it, so the caller must append it. A width or
        /// height of -1 means the size is measured from the file, and scale is applied only in that
        /// case. isPic chooses between EmbedPicture, which gets no filePath, and EmbedImage.
        /// </summary>
        public static P.Picture CreatePicture(OpenXmlPart partRoot, RenderLogHelper.ItemPosition itemPos, string filePath, string fileName, double scale, double widthEMU, double heightEMU, 
            Dictionary<string, ImagePart> imageParts, ReportDetails reportDetails, bool isPic, bool isPPTImport)
        {
            // One id from reportDetails serves as both the drawing id and the name suffix, so
            // picture 7 is named "Picture7".
            uint uId = reportDetails.GetUId();

            string presentationImageId;
            if(isPic)
                presentationImageId = OpenXMLHelper.EmbedPicture(partRoot, fileName, imageParts, reportDetails);
            else
                presentationImageId = OpenXMLHelper.EmbedImage(partRoot, fileName, filePath, imageParts, reportDetails);

            CommonConstants.RawFileFormat fileFormat = ConfigurationHelper.GetFileFormat(fileName);
            // If either dimension is -1, both are replaced by measured values, so a width passed
            // with a height of -1 is overwritten.
            if (widthEMU == -1 || heightEMU == -1)
            {
                // Image loading runs under the process-wide lock from ThreadLockHelper, so it is
                // serialized with other code holding that lock.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    switch (fileFormat)
                    {
                        // Metafile formats are loaded as Metafile, which gives pixel size and
                        // resolution the same way Bitmap does for raster files.
                        case CommonConstants.RawFileFormat.WMF:
                        case CommonConstants.RawFileFormat.EMF:
                            using (var mtf = new Metafile(IOHelper.PathCombine(filePath, fileName)))
                            {
                                // Scale multiplies the converted size, so a width that converts to
                                // 1,000,000 EMU with scale 0.5 becomes 500,000.
                                widthEMU = MeasureConverter.PixelsToEMU(mtf.Width, mtf.HorizontalResolution) * scale;
                                heightEMU = MeasureConverter.PixelsToEMU(mtf.Height, mtf.VerticalResolution) * scale;
                            }
                            break;
                        // Every format other than WMF and EMF goes through Bitmap, so a file that
                        // Bitmap cannot load throws here.
                        default:
                            using (var bmp = new Bitmap(IOHelper.PathCombine(filePath, fileName)))
                            {
                                widthEMU = MeasureConverter.PixelsToEMU(bmp.Width, bmp.HorizontalResolution) * scale;
                                heightEMU = MeasureConverter.PixelsToEMU(bmp.Height, bmp.VerticalResolution) * scale;
                            }
                            break;
                    }
                }
            }

            // The aspect lock and stretch fill make the image fill the extents exactly. The double
            // sizes are cast to whole EMU, which drops any fraction.
            P.Picture image = new P.Picture(
                    new P.NonVisualPictureProperties(
                        new P.NonVisualDrawingProperties() { Id = uId, Name = "Picture" + uId },
                        new P.NonVisualPictureDrawingProperties(new A.PictureLocks() { NoChangeAspect = true }),
                        new P.ApplicationNonVisualDrawingProperties()
                        ),
                    new P.BlipFill(new A.Stretch() { FillRectangle = new A.FillRectangle() })
                    {
                        // The relationship id returned by embedding is what ties this shape to its
                        // image part. An id from another part would not resolve.
                        Blip = new A.Blip() { Embed = presentationImageId }
                    },
                    new P.ShapeProperties(
                        new A.Transform2D
                        {
                            Offset = new A.Offset()
                            {
                                X = MeasureConverter.TwipsToEMU(itemPos.xTwips),
                                Y = MeasureConverter.TwipsToEMU(itemPos.yTwips)
                            },
                            Extents = new A.Extents()
                            {
                                Cx = (Int64Value)widthEMU,
                                Cy = (Int64Value)heightEMU
                            }
                        },
                        new A.PresetGeometry() { Preset = A.ShapeTypeValues.Rectangle, AdjustValueList = new A.AdjustValueList() }
                        )
                );
            // For PowerPoint imports, the name "ungroup" replaces "Picture" plus the id. The
            // drawing id itself is unchanged.
            if (isPPTImport)
                image.NonVisualPictureProperties.NonVisualDrawingProperties.Name = "ungroup";

            return image;
        }

        /// <summary>
        /// Draws an area as a text box shape that carries the area's background fill and border.
        /// The shape is appended directly to the given shape tree.
        /// </summary>
        public static void CreateArea(DRAROVIOArea drarovioArea, DRAROVIOSection drarovioSection, ShapeTree shapeTree, OpenXmlPart partRoot, Dictionary<string, ImagePart> imageParts, ReportDetails reportDetails, List<string> resourceCache, OfficeAutomation.OfficeApps msApps)
        {
            uint uId = reportDetails.GetUId();

            // The ItemPosition constructor takes height before width, matching the order in
            // GetChartGraphic's chartPos fields.
            RenderLogHelper.ItemPosition itemPos = new RenderLogHelper.ItemPosition(drarovioArea.PositionXTwips, drarovioArea.PositionYTwips, drarovioArea.HtTwips, drarovioArea.WdTwips);
            var shape = CreateTextBox(uId, "Area" + uId, itemPos);
            // A text body must hold at least one paragraph, so an empty one with end-run
            // properties is added.
            shape.TextBody.AppendChild(new A.Paragraph(new A.EndParagraphRunProperties()));

            // No component is passed, so the fill is driven only by the area background settings.
            OpenXMLHelper.CreateShapeFill(shape.ShapeProperties, drarovioArea.BG, (DRAROVIOComponent)null, reportDetails, partRoot, imageParts, resourceCache, msApps);
            OpenXMLHelper.CreateShapeOutline(shape.ShapeProperties, drarovioArea.BGBor, false, reportDetails);

            shapeTree.AppendChild<P.Shape>(shape);
        }

        /// <summary>
        /// Returns null when the first worksheet has no drawing. compId must parse as an unsigned
        /// integer, or uint.Parse throws, and it also names both the chart and its embedded
        /// workbook part.
        /// </summary>
        public static P.GraphicFrame GetChartGraphic(string originalChartPath, string compId, OpenXmlPart partRoot,
                                                RenderLogHelper.ItemPosition chartPos)
        {
            P.GraphicFrame gFrame = null;
            bool isExcelChart = false;
            ChartPart newWorksheetChartPart = null;

            Int64Value w = 0;
            Int64Value h = 0;

            //copy the excel file to parse and extract parts
            FileInfo originalExcelFileInfo = new FileInfo(originalChartPath);

            // The copy sits in the same folder with a "." prefix, so the original workbook is
            // never edited.
            String copiedExcelFileName = "." + originalExcelFileInfo.Name;

            UtilityHelper.CopyFile(originalExcelFileInfo.DirectoryName, originalExcelFileInfo.DirectoryName, originalExcelFileInfo.Name, copiedExcelFileName);
            string worksheetInputFileName = IOHelper.PathCombine(originalExcelFileInfo.DirectoryName, copiedExcelFileName);
            // The copy is opened for editing, so the drawing removal below is saved to it when the
            // document is disposed.
            using (SpreadsheetDocument excel = OpenXMLHelper.SpreadsheetDocumentOpen(worksheetInputFileName, true))
            {
                OpenXMLHelper.ValidateDocument(excel, worksheetInputFileName);
                // Only the first worksheet part is examined.
                WorksheetPart worksheetPart = excel.WorkbookPart.WorksheetParts.First();

                //copy the chart and related parts to the DRAROVIO.RD.pptx file
                if (worksheetPart.DrawingsPart != null && worksheetPart.DrawingsPart.WorksheetDrawing != null)
                {
                    isExcelChart = true;

                    WorksheetDrawing worksheetDrawing = worksheetPart.DrawingsPart.WorksheetDrawing;
                    // A one-cell anchor supplies the chart extent; other anchors leave it unset.
                    var oneCellAnchor = worksheetDrawing.GetFirstChild<OneCellAnchor>();
                    if (oneCellAnchor != null)
                    {
                        var Ext = oneCellAnchor.Extent;
                        w = Ext.Cx;
                        h = Ext.Cy;
                    }

                    // Only the first chart part is copied, even if the drawing holds several.
                    ChartPart worksheetChartPart = worksheetPart.DrawingsPart.ChartParts.First();

                    // FeedData copies only the chart XML and not its relationships, so image and
                    // drawing parts are recreated below.
                    newWorksheetChartPart = partRoot.AddNewPart<ChartPart>();
                    using (Stream stream = worksheetChartPart.GetStream())
                        newWorksheetChartPart.FeedData(stream);

                    foreach (var part in worksheetChartPart.ImageParts)
                    {
                        ImagePart imagePart = newWorksheetChartPart.AddImagePart(part.ContentType);
                        using (Stream data = part.GetStream())
                            imagePart.FeedData(data);
                        // The copied image gets the relationship id it had in the source, so
                        // r:embed references inside the copied chart XML still resolve.
                        newWorksheetChartPart.ChangeIdOfPart(imagePart, worksheetChartPart.GetIdOfPart(part));
                    }

                    ChartDrawingPart worksheetChartDrawingPart = worksheetChartPart.ChartDrawingPart;
                    if (worksheetChartDrawingPart != null)
                    {
                        ChartDrawingPart newWorksheetChartDrawingPart = newWorksheetChartPart.AddNewPart<ChartDrawingPart>();
                        using (Stream stream = worksheetChartDrawingPart.GetStream())
                            newWorksheetChartDrawingPart.FeedData(stream);

                        // The copied chart drawing also keeps its original relationship id so the
                        // chart's reference to it stays valid.
                        newWorksheetChartPart.ChangeIdOfPart(newWorksheetChartDrawingPart, worksheetChartPart.GetIdOfPart(worksheetChartDrawingPart));
                    }

                    // The drawing element is removed together with its part because it refers to
                    // the part by relationship id. The saved copy keeps the worksheet data without
                    // the chart drawing.
                    worksheetPart.DeletePart(worksheetPart.DrawingsPart);
                    worksheetPart.Worksheet.RemoveAllChildren<DocumentFormat.OpenXml.Spreadsheet.Drawing>();
                }
            }

            // This runs after the spreadsheet is disposed, so the copy on disk already has the
            // deletions when it is embedded.
            if (isExcelChart)
            {
                // The frame's position and size come from chartPos, converted from twips to EMU,
                // not from the anchor extent read above.
                var graphicFrame1 = new P.GraphicFrame(
                    new P.NonVisualGraphicFrameProperties(
                        new P.NonVisualDrawingProperties() { Id = uint.Parse(compId), Name = "Chart" + compId },
                        new P.NonVisualGraphicFrameDrawingProperties(),
                        new P.ApplicationNonVisualDrawingProperties()
                        ),
                    new P.Transform(
                        new A.Offset()
                        {
                            X = MeasureConverter.TwipsToEMU(chartPos.xTwips),
                            Y = MeasureConverter.TwipsToEMU(chartPos.yTwips)
                        },
                        new A.Extents()
                        {
                            Cx = MeasureConverter.TwipsToEMU(chartPos.wTwips),
                            Cy = MeasureConverter.TwipsToEMU(chartPos.hTwips)
                        }
                        ),
                    new A.Graphic(
                        new A.GraphicData(
                            new ChartReference() { Id = partRoot.GetIdOfPart(newWorksheetChartPart) }
                            ) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/chart" }
                        )
                    );

                //Embed the supporting excel file within the RD pptx
                String newEmbeddedParkagePartName = "Chart" + compId;

                // The edited workbook copy is embedded under the chart part as a spreadsheet
                // package with id "Chart" plus compId.
                var embeddedPackagePart = newWorksheetChartPart.AddNewPart<EmbeddedPackagePart>("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", newEmbeddedParkagePartName);

                // The file is reopened read-only, and its saved bytes become the embedded package
                // content.
                using (System.IO.FileStream fs = new System.IO.FileStream(worksheetInputFileName, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                {
                    embeddedPackagePart.FeedData(fs);
                }

                // In the chart space schema, externalData comes before printSettings, so it is
                // inserted ahead of printSettings when that element exists.
                PrintSettings printSettings = newWorksheetChartPart.ChartSpace.GetFirstChild<PrintSettings>();
                // ExternalData points the chart at the embedded workbook by its relationship id,
                // with automatic update turned on.
                var externalDataChild = new ExternalData() { Id = newWorksheetChartPart.GetIdOfPart(embeddedPackagePart), AutoUpdate = new AutoUpdate() { Val = true } };
                if (printSettings == null)
                    newWorksheetChartPart.ChartSpace.AppendChild(externalDataChild);
                else
                    printSettings.InsertBeforeSelf(externalDataChild);

                gFrame = graphicFrame1;
            }

            //Code to Delete the Copied Excel File
            UtilityHelper.DeleteFile(worksheetInputFileName);
            // The temporary copy has already been deleted whether or not a chart was found, and
            // gFrame is still null if none was.
            return gFrame;
        }
    }
}
