/*
 * Builds WordprocessingML elements for report output: a floating picture anchored to the page, a
 * one-cell table that frames header or footer content, and a one-row table that lays out
 * side-by-side items. The picture method embeds the image file through OpenXMLHelper.EmbedPicture
 * and draws two ids from reportDetails.GetUId. Both table methods append their table to the given
 * root. The header/footer method returns its empty cell for the caller to fill, while the
 * side-by-side method stores each cell on its item's InsertPoint. GetInvisibleParagraph supplies a
 * paragraph that goes after the header/footer table, and before a side-by-side table when root
 * already ends in a table.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.IO;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Office2010.Word.Drawing;
using DocumentFormat.OpenXml.Office2010.Drawing;
using DWord = DocumentFormat.OpenXml.Office2010.Word.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using DocumentFormat.OpenXml.Drawing;
using JalriNia.Domain.RD;
using DocumentFormat.OpenXml.Packaging;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using Table = DocumentFormat.OpenXml.Wordprocessing.Table;
using TableRow = DocumentFormat.OpenXml.Wordprocessing.TableRow;
using TableCell = DocumentFormat.OpenXml.Wordprocessing.TableCell;
using TableProperties = DocumentFormat.OpenXml.Wordprocessing.TableProperties;
using TableCellProperties = DocumentFormat.OpenXml.Wordprocessing.TableCellProperties;
using TableGrid = DocumentFormat.OpenXml.Wordprocessing.TableGrid;
using GridColumn = DocumentFormat.OpenXml.Wordprocessing.GridColumn;
using Transform2D = DocumentFormat.OpenXml.Drawing.Transform2D;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        #region "Overloaded Methods"

        #region "Float Drawing"

        /// <summary>
        /// Returns a Drawing whose Anchor places the image at lIndEMU, tIndEMU from the page's
        /// top-left corner, sized widthEMU by heightEMU, with no text wrap. At 914400 EMU per inch,
        /// a one-inch square set half an inch in has widthEMU = heightEMU = 914400 and lIndEMU =
        /// 457200.
        /// </summary>
        public static DocumentFormat.OpenXml.Wordprocessing.Drawing CreateFloatingDrawing(DocumentHolder docHolder,
            long widthEMU, long heightEMU, long lIndEMU, long tIndEMU,
            string fileName, ReportDetails reportDetails)
        {
            // This id feeds DocProperties Id and its name, such as "Picture12". A second GetUId
            // call below gives the picture's own id, so each call uses two ids.
            uint uniqueDrawingObjectID = reportDetails.GetUId();

            // BehindDoc puts the image behind body text, RelativeHeight sets its stacking order,
            // and LayoutInCell lets it be laid out inside a table cell.
            var element =
                 new DW.Anchor()
                 {
                     DistanceFromTop = (UInt32Value)0U,
                     DistanceFromBottom = (UInt32Value)0U,
                     DistanceFromLeft = (UInt32Value)0U,
                     DistanceFromRight = (UInt32Value)0U,
                     SimplePos = false,
                     RelativeHeight = (UInt32Value)1000U,
                     BehindDoc = (BooleanValue)true,
                     Locked = (BooleanValue)false,
                     LayoutInCell = (BooleanValue)true,
                     AllowOverlap = (BooleanValue)true
                 };

            // The SimplePosition child is still set even though SimplePos is false, in which case
            // the Horizontal and VerticalPosition offsets below govern placement.
            var element2 = new DW.SimplePosition() { X = 0L, Y = 0L };
            element.SimplePosition = element2;

            var element3 = new DW.HorizontalPosition()
            {
                RelativeFrom = DW.HorizontalRelativePositionValues.Page
            };

            var element4 = new DW.PositionOffset();
            // The offset is written as a decimal EMU string measured from the page edge, not the
            // margin.
            element4.Text = lIndEMU.ToString();

            element3.PositionOffset = element4;
            element.HorizontalPosition = element3;

            var element5 = new DW.VerticalPosition()
            {
                RelativeFrom = DW.VerticalRelativePositionValues.Page
            };

            var element6 = new DW.PositionOffset();
            element6.Text = tIndEMU.ToString();

            element5.PositionOffset = element6;
            element.VerticalPosition = element5;

            // ********************
            var element7 = new DW.Extent() { Cx = widthEMU, Cy = heightEMU };
            var element8 = new DW.EffectExtent()
            {
                BottomEdge = 0L,
                LeftEdge = 0L,
                RightEdge = 0L,
                TopEdge = 0L
            };
            element.Extent = element7;
            element.EffectExtent = element8;
            // The remaining anchor children are appended in schema order: wrap, docPr, frame
            // properties, graphic, then the two relative-size elements. Reordering these calls
            // would produce an anchor whose children are out of sequence.
            element.AppendChild<DW.WrapNone>(new DW.WrapNone());
            var element9 = new DW.DocProperties()
            {
                Id = (UInt32Value)uniqueDrawingObjectID,
                Name = "Picture" + uniqueDrawingObjectID
            };
            element.AppendChild<DW.DocProperties>(element9);

            var element10 = new DW.NonVisualGraphicFrameDrawingProperties();
            // Locks the aspect ratio when the picture is resized in the editor.
            var element11 = new GraphicFrameLocks() { NoChangeAspect = true };

            element10.GraphicFrameLocks = element11;
            element.AppendChild<DW.NonVisualGraphicFrameDrawingProperties>(element10);

            // ********************
            var element12 = new Graphic();
            var element13 = new PIC.Picture();
            var element14 = new PIC.NonVisualPictureProperties();
            // Only the file name is kept as the picture name, so "images/logo.png" becomes
            // "logo.png".
            var element15 = new PIC.NonVisualDrawingProperties()
            {
                Id = (UInt32Value)reportDetails.GetUId(),
                Name = new FileInfo(fileName).Name
            };

            element14.NonVisualDrawingProperties = element15;
            element14.NonVisualPictureDrawingProperties = new PIC.NonVisualPictureDrawingProperties();
            element13.NonVisualPictureProperties = element14;

            //BLIP FILL START
            var element16 = new PIC.BlipFill(
                new Stretch(
                    new FillRectangle()
                )
            );


            var element17 = new Blip(
                   new BlipExtensionList(
                       new BlipExtension(
                           new UseLocalDpi() { Val = false }
                       )
                       { Uri = "{28A0092B-C50C-407E-A947-70E740481C1C}" }
                   )
            );
            // Embed receives the relationship id returned by EmbedPicture, which is given
            // docHolder.PartRoot, the image file, docHolder.ImageParts and reportDetails. That id
            // links the Blip to the image part.
            element17.Embed = OpenXMLHelper.EmbedPicture(docHolder.PartRoot, fileName, docHolder.ImageParts, reportDetails);

            element16.Blip = element17;

            element13.BlipFill = element16;
            //BLIP FILL END


            var element18 = new PIC.ShapeProperties(
                               new Transform2D(
                                   new Offset() { X = 0L, Y = 0L },
                                   new Extents() { Cx = widthEMU, Cy = heightEMU }
                               ),
                               new PresetGeometry(
                                   new AdjustValueList(
                               )
                               )
                               { Preset = ShapeTypeValues.Rectangle }
                           );
            element13.ShapeProperties = element18;

            var element19 = new GraphicData(
                 element13
            );

            // The URI tells readers that the GraphicData holds a pic:pic picture element.
            element19.Uri = "http://schemas.openxmlformats.org/drawingml/2006/picture";
            element12.GraphicData = element19;
            element.AppendChild<Graphic>(element12);
            // Relative width and height are written with percentage 0, leaving the absolute Extent
            // to set the size.
            var element22 = new RelativeWidth()
            {
                ObjectId = SizeRelativeHorizontallyValues.Margin
            };
            var element23 = new PercentageWidth();
            element23.Text = "0";
            element22.PercentageWidth = element23;
            element.AppendChild<RelativeWidth>(element22);
            var element24 = new RelativeHeight()
            {
                RelativeFrom = SizeRelativeVerticallyValues.Margin
            };
            var element25 = new PercentageHeight();
            element25.Text = "0";
            element24.PercentageHeight = element25;
            element.AppendChild<RelativeHeight>(element24);
            var drawing20 = new DocumentFormat.OpenXml.Wordprocessing.Drawing();
            drawing20.Anchor = element;
            return drawing20;
        }

        #endregion "Float Drawing"

        #region "Create Table and Cell for Header and Footer"

        /// <summary>
        /// Builds a one-row, one-cell table whose width is the page width minus the header/footer
        /// indents. For example, PWtTwips 12240 with 1440 on each side gives 9360 twips.
        /// </summary>
        public static OpenXmlElement CreateHeaderFooterTable(DRAROVIOHeaderFooter drarovioHeaderFooter, DRAROVIOSection drarovioSection, OpenXmlElement root)
        {
            TableCell tableCell;
            TableRow tableRow;
            Table table;
            TableProperties tableProperties1;
            TableCellProperties tableCellProperties = new TableCellProperties();
            // The cast truncates any fraction, so the cell, table and grid column all share one
            // integer width.
            int pageLineWidthTwips = (int)(drarovioSection.PWtTwips - drarovioHeaderFooter.LIndTwips - drarovioHeaderFooter.RIndTwips);
            TableCellWidth tableCellWidth = new TableCellWidth() { Width = (pageLineWidthTwips).ToString(), Type = TableWidthUnitValues.Dxa };

            tableCellProperties.Append(tableCellWidth);
            tableCell = new TableCell(tableCellProperties);

            // The indentation is measured from the section's left indent, so a header indent of
            // 1440 in a section indented 1080 gives 360. Zero default cell margins let content
            // start at the cell edge.
            tableProperties1 = new TableProperties(
        new TableWidth() { Width = (pageLineWidthTwips).ToString(), Type = TableWidthUnitValues.Dxa },
        new TableIndentation() { Width = (int)(drarovioHeaderFooter.LIndTwips - drarovioSection.LIndTwips), Type = TableWidthUnitValues.Dxa },
        new TableCellMarginDefault(
            new TableCellLeftMargin() { Width = 0, Type = TableWidthValues.Dxa },
            new TableCellRightMargin() { Width = 0, Type = TableWidthValues.Dxa })
        );

            GridColumn gridColumn = new GridColumn() { Width = pageLineWidthTwips.ToString() };
            TableGrid tableGrid = new TableGrid(gridColumn);

            tableRow = new TableRow(tableCell);
            table = new Table(tableProperties1, tableGrid, tableRow);

            root.AppendChild(table);
            // The invisible paragraph follows the table in root, so the next content does not sit
            // directly after it.
            root.AppendChild(GetInvisibleParagraph());

            // The cell holds only its properties; the caller appends the content.
            return tableCell;
        }

        #endregion "Create Table and Cell for Header and Footer"

        #region "Create SBySContainer"

        /// <summary>
        /// Lays out sBySRun as one table row, with one cell and one grid column per item. The table
        /// width is totalWidthTwips truncated to an integer.
        /// </summary>
        public static void CreateSBySContainer(List<SideBySide> sBySRun, double totalWidthTwips,
            OpenXmlElement root)
        {
            Table sBySTable = new Table();
            TableProperties tableProperties1 = new TableProperties(
                new TableWidth() { Width = ((int)totalWidthTwips).ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellMarginDefault(
                        new TableCellLeftMargin() { Width = 0, Type = TableWidthValues.Dxa },
                        new TableCellRightMargin() { Width = 0, Type = TableWidthValues.Dxa }));

            sBySTable.Append(tableProperties1);

            TableGrid tableGrid = sBySTable.AppendChild(new TableGrid());

            // CantSplit keeps the row, and so every side-by-side item, on a single page.
            var tableRow = sBySTable.AppendChild(new TableRow(new TableRowProperties(new CantSplit() { Val = OnOffOnlyValues.On })));

            TableCell tableCell;

            foreach (var sByS in sBySRun)
            {
                // Items with zero or negative width get no cell, and their InsertPoint is left
                // unchanged. Widths of 3000 and 0 yield one 3000-twip cell.
                if (sByS.WidthTwips > 0)
                {
                    TableCellProperties tableCellProperties = new TableCellProperties();
                    TableCellWidth tableCellWidth = new TableCellWidth() { Width = (sByS.WidthTwips).ToString(), Type = TableWidthUnitValues.Dxa };

                    tableCellProperties.Append(tableCellWidth);
                    tableCell = new TableCell(tableCellProperties);

                    tableGrid.AppendChild(new GridColumn() { Width = (sByS.WidthTwips).ToString() });
                    tableRow.AppendChild(tableCell);

                    // INSERT POINT
                    sByS.InsertPoint = tableCell;
                }
            }

            // The exact type check means only a plain Table as root's last child triggers the
            // separator paragraph. This keeps two tables from becoming adjacent.
            if (root.LastChild != null && root.LastChild.GetType() == typeof(Table))
            {
                root.AppendChild(GetInvisibleParagraph());
            }
            root.AppendChild(sBySTable);
        }

        #endregion "Create SBySContainer"

        #endregion "Overloaded Methods"
    }
}
