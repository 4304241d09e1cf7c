/*
 * Builds Open XML tables and break paragraphs and adds tables to the body held by a
 * DocumentHolder. CreateSpacerTable makes a borderless single-cell table that serves as a fixed
 * vertical gap. ConvertWordMLToTable parses table markup from an XDocument, and
 * CreateNewSkeletonTable copies only a table's properties and grid. InsertTable copies missing
 * styles into the target style part and pins the table width before appending the table to
 * docHolder.Root. Once per caller-held doneToc flag, it also puts a TC code in the table's first
 * paragraph, between optional render-log marks.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Xml.Linq;
using System.Xml.Serialization;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using JalriNia.DAO;
using JalriNia.Settings;
using log4net;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// Returns a one-row, one-column table with no borders and zero side cell margins, whose
        /// row is exactly heightTwips tall. For example, CreateSpacerTable(240, 9000) gives a
        /// 9000-twip-wide gap one-sixth of an inch high, since 1440 twips make an inch.
        /// </summary>
        public static Table CreateSpacerTable(int heightTwips, int widthTwips)
        {
            var table = new Table();

            TableProperties tableProperties = new TableProperties();
            // Width "0" with Auto leaves the table's size to the grid column and cell width set
            // below.
            TableWidth tableWidth = new TableWidth() { Width = "0", Type = TableWidthUnitValues.Auto };
            TableBorders tableBorders = new TableBorders();
            TopBorder topBorder = new TopBorder() { Val = BorderValues.None, Color = "auto", Size = (UInt32Value)0U, Space = (UInt32Value)0U };
            LeftBorder leftBorder = new LeftBorder() { Val = BorderValues.None, Color = "auto", Size = (UInt32Value)0U, Space = (UInt32Value)0U };
            BottomBorder bottomBorder = new BottomBorder() { Val = BorderValues.None, Color = "auto", Size = (UInt32Value)0U, Space = (UInt32Value)0U };
            RightBorder rightBorder = new RightBorder() { Val = BorderValues.None, Color = "auto", Size = (UInt32Value)0U, Space = (UInt32Value)0U };
            // Fixed layout stops Word from resizing the column to fit the cell content.
            TableLayout tableLayout = new TableLayout() { Type = TableLayoutValues.Fixed };
            TableCellMarginDefault tableCellMarginDefault = new TableCellMarginDefault();
            // Zero default left and right margins make the cell's content area the full
            // widthTwips.
            TableCellLeftMargin tableCellLeftMargin = new TableCellLeftMargin() { Width = 0, Type = TableWidthValues.Dxa };
            TableCellRightMargin tableCellRightMargin = new TableCellRightMargin() { Width = 0, Type = TableWidthValues.Dxa };
            GridColumn gridColumn = new GridColumn() { Width = widthTwips.ToString() };

            tableBorders.TopBorder = topBorder;
            tableBorders.LeftBorder = leftBorder;
            tableBorders.BottomBorder = bottomBorder;
            tableBorders.RightBorder = rightBorder;
            tableCellMarginDefault.TableCellLeftMargin = tableCellLeftMargin;
            tableCellMarginDefault.TableCellRightMargin = tableCellRightMargin;
            tableProperties.TableWidth = tableWidth;
            tableProperties.TableBorders = tableBorders;
            tableProperties.TableLayout = tableLayout;
            tableProperties.TableCellMarginDefault = tableCellMarginDefault;

            // A table cell must hold at least one paragraph, so a JALVOROParagraph is placed in
            // it.
            TableCell tableCell = new TableCell(new JALVOROParagraph());
            TableCellProperties tableCellProperties = new TableCellProperties();
            TableCellWidth tableCellWidth = new TableCellWidth() { Width = widthTwips.ToString(), Type = TableWidthUnitValues.Dxa };
            tableCellProperties.TableCellWidth = tableCellWidth;
            tableCell.TableCellProperties = tableCellProperties;

            // Assemble the table.
            TableGrid tableGrid = new TableGrid(gridColumn);

            TableRow tableRow = new TableRow(tableCell);
            // CantSplit keeps the row on one page, and the Exact height rule holds the row at
            // heightTwips whatever the paragraph's font size.
            TableRowProperties tableRowProperties = new TableRowProperties(new CantSplit(),
                new TableRowHeight() { Val = (UInt32Value)((uint)heightTwips), HeightType = HeightRuleValues.Exact });
            tableRow.TableRowProperties = tableRowProperties;

            // Add the table properties and table elements to the
            // table object.
            table.Append(tableProperties, tableGrid, tableRow);
            return table;
        }

        /// <summary>
        /// Converts a WordML string (from Table.ToString() to a Table object.
        /// </summary>
        /// <param name="xMainDoc"></param>
        /// <param name="nsW"></param>
        /// <returns></returns>
        public static Table ConvertWordMLToTable(this XDocument xMainDoc, nsW nsW)
        {
            if (log.IsDebugEnabled)
            { log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name); }

            string tmpStr = "";
            // Only the first direct tbl child of the root is used; without one, the whole root
            // element is treated as the table markup.
            if (xMainDoc.Root.Element(nsW.tbl) != null)
            {
                // DisableFormatting keeps indentation whitespace out of the string, so no stray
                // text nodes are parsed into the table.
                tmpStr = xMainDoc.Root.Element(nsW.tbl).ToString(SaveOptions.DisableFormatting);
            }
            else
            {
                tmpStr = xMainDoc.Root.ToString(SaveOptions.DisableFormatting);
            }

            // Markup in the 2003 WordML namespace is passed through
            // WordMLHelper.ChangeWordNameSpace before the Table(string) constructor parses it.
            if (nsW.nsw == @"http://schemas.microsoft.com/office/word/2003/wordml")
            { tmpStr = WordMLHelper.ChangeWordNameSpace(tmpStr); }

            Table tbl = new Table(tmpStr);
            if (log.IsDebugEnabled)
            { log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name); }
            return tbl;
        }

        /// <summary>
        /// Returns a new <see cref="Table"/> that is a copy of the original except that it the 
        /// <see cref="TableRow"/> and <see cref="TableCell"/> level markup has been removed.
        /// </summary>
        /// <param name="inTab"></param>
        /// <returns></returns>
        public static Table CreateNewSkeletonTable(Table inTab)
        {
            if (log.IsDebugEnabled)
            { log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name); }

            Table newTab = new Table();
            // The first TableProperties and TableGrid are deep-cloned in schema order, so the
            // result shares no nodes with inTab and has no rows. Callers can append fresh rows
            // that keep the original column widths and table styling.
            if (inTab.GetFirstChild<TableProperties>() != null)
            {
                newTab.AppendChild(inTab.GetFirstChild<TableProperties>().CloneNode(true));
            }
            if (inTab.GetFirstChild<TableGrid>() != null)
            {
                newTab.AppendChild(inTab.GetFirstChild<TableGrid>().CloneNode(true));
            }

            if (log.IsDebugEnabled)
            { log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name); }
            return newTab;
        }
       
        /// <summary>
        /// Convenience wrapper for InsertTable
        /// </summary>
        /// <param name="docHolder"></param>
        /// <param name="xStylesDoc"></param>
        /// <param name="tbl"></param>
        /// <param name="nsW"></param>
        public static void InsertTable(DocumentHolder docHolder, XDocument xStylesDoc,
            Table tbl, nsW nsW, ref bool doneToc, TOCEntry tocEntry, RenderLogHelper.RenderLog renderLog)
        {
            // A width of 0 makes the other overload sum the grid column widths instead.
            InsertTable(0, docHolder, xStylesDoc, tbl, nsW, ref doneToc, tocEntry, renderLog);
        }

        /// <summary>
        /// Convenience wrapper for InsertTable
        /// </summary>
        /// <param name="tabWidthTwips">The table width in twips.  If zero the table width is set 
        /// to the sum of the widths of the table's columns.  NB Must be set now since subsequent 
        /// additions of paragraphs to the cells may change the widths</param>
        /// <param name="docHolder"></param>
        /// <param name="xStylesDoc"></param>
        /// <param name="tbl"></param>
        /// <param name="nsW"></param>
        public static void InsertTable(double tabWidthTwips, DocumentHolder docHolder, XDocument xStylesDoc,
            Table tbl, nsW nsW, ref bool doneToc, TOCEntry tocEntry, RenderLogHelper.RenderLog renderLog)
        {
            if (log.IsDebugEnabled)
            { log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name); }

            // The start mark goes in before any separating paragraph, so the marked range covers
            // that paragraph as well as the table.
            if (renderLog != null)
            {
                InsertRenderLogStartMark(docHolder.Root, renderLog);
            }

            //Word requires an empty paragraph between adjacent tables
            if (docHolder.Root.LastChild != null && docHolder.Root.LastChild.GetType() == typeof(Table))
            { docHolder.Root.AppendChild(GetInvisibleParagraph()); }

            // Each style in xStylesDoc whose styleId is not yet in the target style part is
            // appended. Ids that already exist keep their current definition, so the first
            // definition seen wins.
            if (xStylesDoc != null)
            {
                if (docHolder.PartDoc.StyleDefinitionsPart != null && docHolder.PartDoc.StyleDefinitionsPart.Styles != null)
                {
                    Styles styles = docHolder.PartDoc.StyleDefinitionsPart.Styles;
                    foreach (XElement styleEle in xStylesDoc.Root.Elements(nsW.style))
                    {
                        // Every style element in xStylesDoc is expected to carry a styleId
                        // attribute, since its Value is read directly.
                        if (styles.Elements<Style>().Where(s => s.StyleId == styleEle.Attribute(nsW.styleId).Value).Any() == false)
                        {
                            Style style = null;
                            if (nsW.nsw != @"http://schemas.microsoft.com/office/word/2003/wordml")
                            {
                                style = new Style(styleEle.ToString(SaveOptions.DisableFormatting));
                            }
                            else
                            {
                                // The rewritten markup is parsed as the InnerXml of a throwaway
                                // Styles element, and the resulting Style is detached with Remove.
                                // An element that still has a parent cannot be appended to the
                                // real styles element.
                                style = (Style)new Styles() { InnerXml = WordMLHelper.ChangeWordNameSpace(styleEle.ToString(SaveOptions.DisableFormatting)) }.FirstChild;
                                style.Remove();
                            }

                            styles.AppendChild(style);
                        }
                    }
                }
                else
                {
                    // A missing style part is only logged; the table is still inserted without its
                    // styles.
                    log.Error("InsertTable expected to find styles definition.  Please contact support");
                }
            }

            //Set the table width so that subsequent changes such as addition of paragraphs 
            //  to the cells don't relax the widths
            TableProperties tProps = tbl.GetFirstChild<TableProperties>();
            if (tProps == null)
            { tProps = new TableProperties(); }

            //Word will have initially set the table width to 0 so if that's the default set something else
            if (tProps.TableWidth == null)
            { tProps.TableWidth = new TableWidth { Width = "0", Type = TableWidthUnitValues.Dxa }; }

            // A width is computed only when the current width is "0". For example, grid columns of
            // 3000, 2500 and 4000 with tabWidthTwips 0 give a width of 9500 dxa.
            if (tProps.TableWidth.Width == "0")
            {
                if (tabWidthTwips == 0)
                {
                    TableGrid tGrid = tbl.GetFirstChild<TableGrid>();
                    if (tGrid != null)
                    {
                        long newWidth = 0;
                        foreach (GridColumn gCol in tGrid.Elements<GridColumn>())
                        {
                            if (gCol.Width != null)
                            {
                                // Columns without a width are skipped. If every column lacks one
                                // or the sum is 0, the width stays "0".
                                newWidth += long.Parse(gCol.Width);
                            }
                        }
                        if (newWidth != 0)
                        {
                            tProps.TableWidth = new TableWidth { Width = newWidth.ToString(), Type = TableWidthUnitValues.Dxa };
                        }
                    }
                }
                else
                {
                    // Fractional twips are truncated by the cast, so 9000.7 becomes 9000.
                    tProps.TableWidth = new TableWidth() { Width = ((long)tabWidthTwips).ToString(), Type = TableWidthUnitValues.Dxa };
                }
            }

            docHolder.Root.AppendChild(tbl);

            // This is the first paragraph anywhere in the table, including inside nested tables.
            Paragraph firstPara = tbl.Descendants<Paragraph>().FirstOrDefault();
            // doneToc is passed by ref, so across a sequence of calls the TC code lands only in
            // the first table that contains a paragraph. A table with no paragraph leaves the flag
            // false.
            if (doneToc == false && firstPara != null)
            {
                InsertTCCode(firstPara, tocEntry, docHolder);
                doneToc = true;
            }
            // The end mark follows the table, so the render-log marks bracket everything appended
            // by this call.
            if (renderLog != null)
            {
                InsertRenderLogEndMark(docHolder.Root, renderLog);
            }

            // The tracker is pointed at the table's first paragraph, which stays unchanged when
            // the table has no paragraph.
            if (docHolder.GetTracker() != null && firstPara != null)
            { docHolder.GetTracker().Paragraph = firstPara; }


            if (log.IsDebugEnabled)
            { log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name); }
        }

        /// <summary>
        /// Inserts a paragraph containing a column or page break.
        /// </summary>
        /// <param name="noOfCols"></param>
        /// <param name="hidePara">when true hides column breaks to prevent extraneous content in right hand column</param>
        /// <returns></returns>
        public static Paragraph CreatePageOrColumnBreak(int noOfCols, bool hidePara)
        {
            // A noOfCols value above 1 gives a column break; 1, 0 or a negative value gives a page
            // break.
            Paragraph p = new Paragraph(
                new Run(new Break() { Type = (noOfCols > 1 ? BreakValues.Column : BreakValues.Page) }))
            {
                // FontSize is in half-points, so Val "2" makes the paragraph mark 1 point and
                // keeps the break paragraph almost no taller than a line of nothing.
                ParagraphProperties = new ParagraphProperties
                    {
                        ParagraphMarkRunProperties = new ParagraphMarkRunProperties(
                            new FontSize() { Val = "2" },
                            new FontSizeComplexScript() { Val = "2" })
                    }
            }; //Reduces font size of paragraph mark

            //Hide the corresponding column break if necessary
            if (noOfCols > 1 && hidePara)
            {
                // Vanish goes in at index 0 because the run-properties schema places vanish before
                // sz and szCs. Page breaks are never hidden, even when hidePara is true.
                p.ParagraphProperties.ParagraphMarkRunProperties.InsertAt(new Vanish(), 0);
            }


            return p;
        }


    }
}
