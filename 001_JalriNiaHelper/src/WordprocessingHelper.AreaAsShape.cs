/*
 * Builds WordprocessingML markup for report content, in two independent ways. CreateAreaAsShape
 * turns a report area into a VML text box shape. It is absolutely positioned against the page and
 * drawn inside a picture run appended to the given paragraph. Its border, fill and inner margins
 * come from the area's settings, and it returns the empty text box content for the caller to fill.
 * CreateInlineDrawing builds a DrawingML picture that flows in line with the text, sized in EMU.
 * Both take ids from reportDetails.GetUId and embed images through OpenXMLHelper with the
 * docHolder.ImageParts collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using A = DocumentFormat.OpenXml.Drawing;
using Pic = DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using wordprocessingDrawing = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// Reads drarovioArea.BG without a null check, so every area passed here needs a background
        /// object. BGBor may be null, which means no border. The paragraph cip is changed as a side
        /// effect.
        /// </summary>
        public static TextBoxContent CreateAreaAsShape(DRAROVIOArea drarovioArea, Paragraph cip,
            DocumentHolder docHolder, ReportDetails reportDetails, List<string> resourceCache,
            OfficeAutomation.OfficeApps msApps)
        {
            Picture shapePic = new Picture();
            // The run is attached before the picture has children; the shapetype and shape
            // appended to shapePic later still end up inside this paragraph, because the same
            // object is used.
            cip.AppendChild(new Run(shapePic));

            StringBuilder sbS = new StringBuilder();
            // Builds the VML style string with every twip value written in points, for example
            // "position:absolute;margin-left:<x>pt;margin-top:<y>pt;width:<w>pt;height:<h>pt;z-index:3;..."
            // for a ZOrder of 3.
            sbS.Append("position:absolute;margin-left:");
            sbS.Append(MeasureConverter.TwipsToPoints(drarovioArea.PositionXTwips));
            sbS.Append("pt;margin-top:");
            sbS.Append(MeasureConverter.TwipsToPoints(drarovioArea.PositionYTwips));
            sbS.Append("pt;width:");
            sbS.Append(MeasureConverter.TwipsToPoints(drarovioArea.WdTwips));
            sbS.Append("pt;height:");
            sbS.Append(MeasureConverter.TwipsToPoints(drarovioArea.HtTwips));
            sbS.Append("pt;z-index:");
            sbS.Append(drarovioArea.ZOrder);
            // Positions are relative to the page in both directions, matching the page anchors of
            // the TextWrap appended at the end.
            sbS.Append(";mso-wrap-style:tight;mso-position-horizontal:absolute;" +
                "mso-position-horizontal-relative:page;mso-position-vertical:absolute;" +
                "mso-position-vertical-relative:page");

            // Text box inset in the VML order left, top, right, bottom, e.g.
            // "<l>pt,<t>pt,<r>pt,<b>pt".
            StringBuilder sbIn = new StringBuilder();
            sbIn.Append(MeasureConverter.TwipsToPoints(drarovioArea.LIndTwips));
            sbIn.Append("pt,");
            sbIn.Append(MeasureConverter.TwipsToPoints(drarovioArea.TIndTwips));
            sbIn.Append("pt,");
            sbIn.Append(MeasureConverter.TwipsToPoints(drarovioArea.RIndTwips));
            sbIn.Append("pt,");
            sbIn.Append(MeasureConverter.TwipsToPoints(drarovioArea.BIndTwips));
            sbIn.Append("pt");

            // Shapetype 202 is the VML text box type, with a 21600 by 21600 coordinate space and a
            // rectangle edge path.
            DocumentFormat.OpenXml.Vml.Shapetype shapeType = shapePic.AppendChild(
                new DocumentFormat.OpenXml.Vml.Shapetype(
                    new DocumentFormat.OpenXml.Vml.Stroke()
                    {
                        JoinStyle =
                            DocumentFormat.OpenXml.Vml.StrokeJoinStyleValues.Miter
                    },
                    new DocumentFormat.OpenXml.Vml.Path()
                    {
                        AllowGradientShape = true,
                        ConnectionPointType =
                            DocumentFormat.OpenXml.Vml.Office.ConnectValues.Rectangle
                    })
                    {
                        // A fresh id per call, so each shape gets its own shapetype; the shape
                        // below links to it through "#" plus this id.
                        Id = reportDetails.GetUId().ToString(),
                        CoordinateSize = "21600,21600",
                        OptionalNumber = 202,
                        EdgePath = "m,l,21600r21600,l21600,xe"
                    });

            // The shape id is the area code, which is what another area's mso-next-textbox link
            // points at.
            DocumentFormat.OpenXml.Vml.Shape shape = shapePic.AppendChild(
                new DocumentFormat.OpenXml.Vml.Shape()
                {
                    Id = drarovioArea.AreaCode,
                    Style = sbS.ToString(),
                    Type = "#" + shapeType.Id
                });

            //borders
            if (drarovioArea.BGBor == null ||
                drarovioArea.BGBor.Type.ToLower() == "none")
            {
                // No border object, or a type of "none" in any letter case, draws the shape
                // without an outline.
                shape.Stroked = false;
            }
            else
            {
                // The legacy width conversion applies only when the owning format is "PPT2010" and
                // the legacy setting is on.
                bool useJALVOROLegacy = (reportDetails.OwningFormat == "PPT2010" &&
                    reportDetails.UseJALVOROLegacySettings);
                // Border weight goes from width to EMU to points and is written with a "pt"
                // suffix; the (int) cast drops any fraction of Wt first.
                shape.StrokeWeight = MeasureConverter.EMUToPoints(
                    UtilityHelper.BorderWidthToEMU((int)drarovioArea.BGBor.Wt, false, useJALVOROLegacy))
                    .ToString() + "pt";
                shape.StrokeColor = "#" + drarovioArea.BGBor.Color().GetRGB();
            }

            //background
            if (drarovioArea.BG.U == null || drarovioArea.BG.U.ToLower() == "nopicture" || drarovioArea.BG.U == String.Empty)
            {
                // The U checks run in order, so ToLower is reached only when U is not null. A P of
                // 0 means no pattern, leaving either a plain colour or transparency.
                if (drarovioArea.BG.P == 0)
                {
                    //background color
                    if (!drarovioArea.BG.A)
                    {
                        // Solid fill in the background colour when the area is not marked
                        // transparent (A false).
                        shape.FillColor = "#" + drarovioArea.BG.GetRGB();
                    }
                    //transparent
                    else
                    {
                        // A true leaves the shape unfilled so whatever is behind it shows through.
                        shape.Filled = false;
                    }
                }
                else
                {
                    // Pattern fill: the colour is set and a pattern fill element is added, then
                    // its image is looked up by number.
                    shape.FillColor = "#" + drarovioArea.BG.GetRGB();
                    DocumentFormat.OpenXml.Vml.Fill fill = shape.AppendChild(new DocumentFormat.OpenXml.Vml.Fill()
                    {
                        Type = DocumentFormat.OpenXml.Vml.FillTypeValues.Pattern,
                        Title = "pattern"
                    });
                    // The pattern image name comes from the pattern number, e.g. P = 5 gives
                    // "pat5.gif" in the images folder.
                    string imagePath = "pat" + drarovioArea.BG.P.ToString() + ".gif";
                    if (!File.Exists(GlobalVariables.Instance.ImagesFolder + imagePath))
                    {
                        // A missing pattern file is only logged; the fill stays without a
                        // relationship id and the shape is still built.
                        log.Error("Pattern file " + imagePath + " not found for report " + reportDetails);
                    }
                    else
                    {
                        // The pattern image is embedded into PartDoc, and the returned
                        // relationship id links the fill to it.
                        fill.RelationshipId = OpenXMLHelper.EmbedImage(docHolder.PartDoc, imagePath,
                            GlobalVariables.Instance.ImagesFolder, docHolder.ImageParts, reportDetails);
                    }
                }
            }
            else //we have a background picture
            {
                bool cleanUp;
                // Fetches the picture named by BG.U to a local path, using and adding to
                // resourceCache.
                string tempImagePath = UtilityHelper.DownloadImageFile(reportDetails,
                    drarovioArea.BG.U, resourceCache, msApps, out cleanUp);
                System.IO.FileInfo fi = new System.IO.FileInfo(tempImagePath);
                // BG.U is overwritten with the bare file name, so anything reading this area
                // afterwards sees the local name, not the original reference.
                drarovioArea.BG.U = fi.Name;
                DocumentFormat.OpenXml.Vml.Fill fill = shape.AppendChild(new DocumentFormat.OpenXml.Vml.Fill()
                {
                    Type = DocumentFormat.OpenXml.Vml.FillTypeValues.Frame,
                    Title = "image",
                    RelationshipId = OpenXMLHelper.EmbedPicture(docHolder.PartDoc, drarovioArea.BG.U,
                        docHolder.ImageParts, reportDetails),
                });
            }

            //stroke
            if (drarovioArea.BGBor != null &&
                drarovioArea.BGBor.Type.ToLower() != "none")
            {
                // Same condition as the border branch; the dash style is added only for drawn
                // borders, after any fill element.
                shape.AppendChild(new DocumentFormat.OpenXml.Vml.Stroke()
                {
                    DashStyle = OpenXMLHelper.GetLineStyle2(drarovioArea.BGBor.Type)
                });
            }

            //textbox
            TextBoxContent tbc = new TextBoxContent();
            // The text box wraps tbc, the object returned below, so content the caller adds to it
            // appears inside this shape.
            DocumentFormat.OpenXml.Vml.TextBox textBox = shape.AppendChild(new DocumentFormat.OpenXml.Vml.TextBox(tbc)
            {
                Inset = sbIn.ToString()
            });
            // When a next area is set, text that overflows this box continues in the shape whose
            // id equals NextAreaCode; null or empty leaves the box unlinked.
            if (drarovioArea.NextAreaCode != null && drarovioArea.NextAreaCode != "")
            {
                textBox.Style = "mso-next-textbox:#" + drarovioArea.NextAreaCode;
            }

            //additional features
            shape.AppendChild(
                new DocumentFormat.OpenXml.Vml.Wordprocessing.TextWrap()
                {
                    Type = DocumentFormat.OpenXml.Vml.Wordprocessing.WrapValues.Square,
                    AnchorX = DocumentFormat.OpenXml.Vml.Wordprocessing.HorizontalAnchorValues.Page,
                    AnchorY = DocumentFormat.OpenXml.Vml.Wordprocessing.VerticalAnchorValues.Page
                });
            // The returned content is empty; paragraphs for the area are added by the caller.
            return tbc;
        }

        /// <summary>
        /// Create a drawing containing an image that is in-line with the text
        /// </summary>
        public static Drawing CreateInlineDrawing(DocumentHolder docHolder, double widthEMU, double heightEMU, string fileName, ReportDetails reportDetails, 
            out uint UId, bool isChart)
        {
            // The id is returned through UId so the caller can refer to this drawing; a second
            // GetUId call below means each call uses two ids.
            UId = reportDetails.GetUId();
            string description = null;
            // Charts get no Title, while pictures use the id text as their Title.
            if (!isChart)
            {
                description = UId.ToString();
            }
            // The Extent and the Transform2D extents use the same values, so the shown size is
            // widthEMU by heightEMU. The casts drop fractions, e.g. 914400.7 becomes 914400 EMU,
            // one inch.
            Drawing drawing = new Drawing(
                         new wordprocessingDrawing.Inline(
                             new wordprocessingDrawing.Extent() { Cx = (Int64)widthEMU, Cy = (Int64)heightEMU },
                             new wordprocessingDrawing.EffectExtent()
                             {
                                 LeftEdge = 0L,
                                 TopEdge = 0L,
                                 RightEdge = 0L,
                                 BottomEdge = 0L
                             },
                             new wordprocessingDrawing.DocProperties()
                             {
                                 Id = UId,
                                 Name = "Picture" + UId.ToString(),
                                 Description = fileName,
                                 Title = description
                             },
                             new wordprocessingDrawing.NonVisualGraphicFrameDrawingProperties(
                                 new A.GraphicFrameLocks() { NoChangeAspect = true }),
                             new A.Graphic(
                                 new A.GraphicData(
                                     new Pic.Picture(
                                         new Pic.NonVisualPictureProperties(
                                             new Pic.NonVisualDrawingProperties()
                                             {
                                                 Id = reportDetails.GetUId(),
                                                 Name = fileName,
                                                 Description = fileName
                                             },
                                             new Pic.NonVisualPictureDrawingProperties(
                                                 new A.PictureLocks() { NoChangeAspect = true, NoChangeArrowheads = true }
                                             )
                                         ),
                                         new Pic.BlipFill(
                                             new A.Stretch(
                                                 new A.FillRectangle()),
                                             new A.Blip(
                                                 new A.BlipExtensionList(
                                                     new A.BlipExtension(
                                                         new DocumentFormat.OpenXml.Office2010.Drawing.UseLocalDpi()
                                                         {
                                                             Val = false
                                                         }

                                                     )
                                                     {
                                                         // The URI names the blip extension that holds
                                                         // UseLocalDpi, set to false here.
                                                         Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}"
                                                     }
                                                 )
                                             )
                                             {
                                                 // Embeds the file named by fileName on PartRoot,
                                                 // unlike the area fills, which embed on PartDoc. The
                                                 // relationship id it returns becomes Embed.
                                                 Embed = OpenXMLHelper.EmbedPicture(docHolder.PartRoot, fileName,
                                                     docHolder.ImageParts, reportDetails),
                                                 CompressionState = A.BlipCompressionValues.Print
                                             },
                                             new A.SourceRectangle()
                                         ),
                                         new Pic.ShapeProperties(
                                             new A.Transform2D(
                                                 new A.Offset() { X = 0L, Y = 0L },
                                                 new A.Extents()
                                                 {
                                                     Cx = (Int64)widthEMU,
                                                     Cy = (Int64)heightEMU
                                                 }
                                             ),
                                             new A.PresetGeometry(
                                                 new A.AdjustValueList()
                                             )
                                             { Preset = A.ShapeTypeValues.Rectangle },
                                             new A.NoFill(),
                                             new A.Outline(
                                                 new A.NoFill()
                                             )
                                         )
                                         { BlackWhiteMode = A.BlackWhiteModeValues.Auto }
                                     )
                                 ) { Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture" }
                             )
                         )
                         {
                             // Zero distances leave no extra space between the image and the text
                             // around it.
                             DistanceFromTop = 0U,
                             DistanceFromBottom = 0U,
                             DistanceFromLeft = 0U,
                             DistanceFromRight = 0U
                         }
                    );
            // The drawing is not attached anywhere; the caller has to place it in a run.
            return drawing;
        }
    }
}
