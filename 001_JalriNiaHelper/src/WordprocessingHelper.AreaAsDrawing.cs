/*
 * Builds a floating text-box shape for a report area and attaches it to the given paragraph. It
 * returns the empty TextBoxContent that the caller fills with text. The Drawing goes into the
 * paragraph first and is then filled in with an anchor placed relative to the page, a rectangle
 * shape, fill and outline from OpenXMLHelper, and text-body settings. The returned content ends up
 * in the document only for a standalone box (flowSeq of -1); otherwise the shape only joins a
 * chain of linked boxes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using JalriNia.Domain;

using WP = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DSP = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using A = DocumentFormat.OpenXml.Drawing;
using DFC = DocumentFormat.OpenXml.Office2010.Word.Drawing;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        public static TextBoxContent CreateAreaAsDrawing(DRAROVIOArea drarovioArea, DRAROVIOSection drarovioSection, Paragraph cip, DocumentHolder docHolder, ReportDetails reportDetails, int mainGUId, int flowSeq, List<String> resourceCache, OfficeApps msApps)
        {
            Drawing dwg = new Drawing();

            // Attach textBox to the paragraph.
            cip.AppendChild<Run>(new Run(new AlternateContent(new AlternateContentChoice(dwg) { Requires = "wps" })));

            // BehindDoc places the box behind body text. The left and right distances of 114300
            // EMU are 0.125 inch, at 914400 EMU per inch.
            dwg.Anchor = new WP.Anchor()
            {
                DistanceFromTop = (UInt32Value)0U,
                DistanceFromBottom = (UInt32Value)0U,
                DistanceFromLeft = (UInt32Value)114300U,
                DistanceFromRight = (UInt32Value)114300U,
                SimplePos = false,
                RelativeHeight = (UInt32Value)1U,
                BehindDoc = true,
                Locked = false,
                LayoutInCell = false,
                AllowOverlap = true
            };

            dwg.Anchor.SimplePosition = new WP.SimplePosition() { X = 0L, Y = 0L };
            // Area positions and sizes are stored in twips and converted to the EMU units the
            // anchor expects. Offsets are measured from the page edge, not the margin.
            dwg.Anchor.HorizontalPosition = new WP.HorizontalPosition() { RelativeFrom = WP.HorizontalRelativePositionValues.Page, PositionOffset = new WP.PositionOffset() { Text = MeasureConverter.TwipsToEMU(drarovioArea.PositionXTwips).ToString() } };
            dwg.Anchor.VerticalPosition = new WP.VerticalPosition() { RelativeFrom = WP.VerticalRelativePositionValues.Page, PositionOffset = new WP.PositionOffset() { Text =MeasureConverter.TwipsToEMU(drarovioArea.PositionYTwips).ToString() } };
            dwg.Anchor.Extent = new WP.Extent() { Cx = MeasureConverter.TwipsToEMU(drarovioArea.WdTwips), Cy = MeasureConverter.TwipsToEMU(drarovioArea.HtTwips) };
            dwg.Anchor.EffectExtent = new WP.EffectExtent() { BottomEdge = 0L, LeftEdge = 0L, RightEdge = 0L, TopEdge = 0L };
            dwg.Anchor.AppendChild<WP.WrapSquare>(new WP.WrapSquare() { WrapText = WP.WrapTextValues.BothSides });
            // Each drawing gets its id from reportDetails.GetUId. The area code becomes its name.
            dwg.Anchor.AppendChild<WP.DocProperties>(new WP.DocProperties() { Id = (UInt32Value)reportDetails.GetUId(), Name = drarovioArea.AreaCode });
            dwg.Anchor.AppendChild<WP.NonVisualGraphicFrameDrawingProperties>(new WP.NonVisualGraphicFrameDrawingProperties() { GraphicFrameLocks = new A.GraphicFrameLocks() });

            A.Graphic aGraphic = dwg.Anchor.AppendChild<A.Graphic>(new A.Graphic() { GraphicData = new A.GraphicData() { Uri = "http://schemas.microsoft.com/office/word/2010/wordprocessingShape" } });
            DSP.WordprocessingShape dwgShape = aGraphic.GraphicData.AppendChild<DSP.WordprocessingShape>(new DSP.WordprocessingShape());
            dwgShape.AppendChild<DSP.NonVisualDrawingShapeProperties>(new DSP.NonVisualDrawingShapeProperties() { TextBox = true, ShapeLocks = new A.ShapeLocks() { NoChangeArrowheads = true } });
            // The transform copies the anchor's extent so the shape fills its frame exactly.
            // Transform and geometry are placed first so that anything the fill and outline
            // helpers add follows them, as the shape-properties element order requires.
            DSP.ShapeProperties shapeProperties = dwgShape.AppendChild<DSP.ShapeProperties>(new DSP.ShapeProperties(new A.Transform2D() { Offset = new A.Offset() { X = 0L, Y = 0L }, Extents = new A.Extents() { Cx = dwg.Anchor.Extent.Cx, Cy = dwg.Anchor.Extent.Cy } }, new A.PresetGeometry(new A.AdjustValueList()) { Preset = A.ShapeTypeValues.Rectangle }));

            OpenXMLHelper.CreateShapeFill(shapeProperties, drarovioArea.BG, (DRAROVIOComponent)null, reportDetails, docHolder.PartDoc, docHolder.ImageParts, resourceCache, msApps);
            OpenXMLHelper.CreateShapeOutline(shapeProperties, drarovioArea.BGBor, false, reportDetails);

            TextBoxContent txbc = new TextBoxContent();
            // A flowSeq of -1 makes a box that owns its text, keyed by the area's GUId. Any other
            // value links this shape into the chain headed by mainGUId at position flowSeq. The
            // UInt16 casts keep only the low 16 bits of larger values.
            if (flowSeq == -1)
            {
                dwgShape.AppendChild<DSP.TextBoxInfo2>(new DSP.TextBoxInfo2 { Id = (UInt16)drarovioArea.GUId, TextBoxContent = txbc, });
            }
            else
            {
                // In this branch txbc is never attached. Text in the linked box flows in from the
                // main box's content.
                dwgShape.AppendChild <DSP.LinkedTextBox>(new DSP.LinkedTextBox { Id = (UInt16)mainGUId, Sequence = (UInt16)flowSeq });
            }

            // The body properties come after the text-box element, as the shape's element order
            // requires. The area's indents become the inner margins.
            dwgShape.AppendChild<DSP.TextBodyProperties>(new DSP.TextBodyProperties() { Rotation = 0, Vertical = A.TextVerticalValues.Horizontal, Wrap = A.TextWrappingValues.Square, LeftInset = (Int32)MeasureConverter.TwipsToEMU(drarovioArea.LIndTwips), TopInset = (Int32)MeasureConverter.TwipsToEMU(drarovioArea.TIndTwips), RightInset = (Int32)MeasureConverter.TwipsToEMU(drarovioArea.RIndTwips), BottomInset = (Int32)MeasureConverter.TwipsToEMU(drarovioArea.BIndTwips), Anchor = A.TextAnchoringTypeValues.Top, AnchorCenter = false });
            // Relative width and height of "0" leave the shape at its absolute extent, not a
            // percentage of the margin.
            dwg.Anchor.AppendChild<DFC.RelativeWidth>(new DFC.RelativeWidth() { ObjectId = DFC.SizeRelativeHorizontallyValues.Margin, PercentageWidth = new DFC.PercentageWidth() { Text = "0" } });
            dwg.Anchor.AppendChild<DFC.RelativeHeight>(new DFC.RelativeHeight() { RelativeFrom = DFC.SizeRelativeVerticallyValues.Margin, PercentageHeight = new DFC.PercentageHeight() { Text = "0" } });

            return txbc;
        }
    }
}
