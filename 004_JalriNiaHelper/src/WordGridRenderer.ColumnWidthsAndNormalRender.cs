/*
 * Resizes grid columns and renders a grid into Word output. The two column-width methods write the
 * per-column twip widths held in the grid style to the table's grid columns, and to the cells that
 * are auto-sized or span several columns. One method works on a WordML XDocument and the other on
 * an Open XML SDK Table. RenderGridNormally inserts, in this order, an optional preceding heading,
 * the multiline-row grid and an optional no-data message. For the grid it converts the WordML to a
 * Table, attaches the footnotes grouped by MapFootnotesInGrid and sets the table's left indent.
 * When a render log is given, it also writes an unindented copy of the grid to a separate file
 * part. CreateHTMLTextBullets replaces BULLET and NUMBERED list markers in table cells with
 * numbering references created in the document parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Collections;
using System.Globalization;
using System.Drawing;
using StringBuilder = System.Text.StringBuilder;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using log4net;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using JalriNia.DAO;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Helper;
using JalriNia.Settings;
using DRAROVIOCommon = JalriNia.Settings.CommonConstants;

namespace JalriNia.Helper
{
    /// <summary>
    /// This class is a static class responsible for all Word related rendering.
    /// Centralized here to avoid duplication of code.
    /// </summary>
    public static partial class WordGridRenderer
    {
        /// <summary>
        /// Modify WordML columns width.  Used when auto-sizing
        /// </summary>
        /// <param name="xMainDoc"></param>
        /// <param name="drarovioGridStyle"></param>
        /// <param name="nsW"></param>
        private static void ModifyWordMLColumnWidths(XDocument xMainDoc, XDocument xStyleDoc, DRAROVIOGridStyle drarovioGridStyle, nsW nsW)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }
            
            // The tblGrid is looked up directly under the root's tbl. When it is absent, a new
            // empty one is placed right after tblPr, which must then exist. A newly made grid has
            // no gridCol children, so the width loop below is skipped for it.
            XElement xTblGrid = xMainDoc.Element(nsW.WordML).Element(nsW.tbl).Element(nsW.tblGrid);
            if (xTblGrid == null)
            {
                XElement xTblPr = xMainDoc.Element(nsW.WordML).Element(nsW.tbl).Element(nsW.tblPr);
                xTblGrid = new XElement(nsW.tblGrid);
                xTblPr.AddAfterSelf(xTblGrid);
            }
            
            // xOldGridcols is a lazy query, so every ElementAt call below re-reads the children of
            // xTblGrid and sees the padding columns added inside the while loop.
            IEnumerable<XElement> xOldGridcols = xTblGrid.Elements(nsW.gridCol);
            if (xOldGridcols.Any())
            {
                // ValidColsPos maps the i-th width entry to a physical grid column position, and
                // ColsIsAutoWd and CurrColWdTwips are indexed by the same i. Example: ValidColsPos
                // [0, 2] on three gridCols writes widths into columns 0 and 2 and leaves column 1
                // untouched.
                for (int iColWd = 0; iColWd < drarovioGridStyle.ValidColsPos.Count; iColWd++)
                {
                    // Pads the grid with zero-width columns until the target position exists. With
                    // two gridCols and a target position of 3, two columns are appended, at
                    // positions 2 and 3.
                    while (xOldGridcols.ElementAtOrDefault(drarovioGridStyle.ValidColsPos.ElementAt(iColWd)) == null)
                    {
                        xTblGrid.Add(new XElement(nsW.gridCol, new XAttribute(nsW.w, "0")));
                    }
                    XElement xCol = xOldGridcols.ElementAt(drarovioGridStyle.ValidColsPos.ElementAt(iColWd));
                    if (drarovioGridStyle.ColsIsAutoWd[iColWd])
                    {
                        // The cast truncates the width to whole twips, so 1440.7 becomes 1440.
                        xCol.Attribute(nsW.w).Value = ((long)drarovioGridStyle.CurrColWdTwips[iColWd]).ToString();
                    }
                    else
                    {
                        // Attribute is non-existent only when we 'ungroup' DRAROVIORow.  Case 3.3
                        if (xCol.Attribute(nsW.w) == null)
                        {
                            xCol.Add(new XAttribute(nsW.w, "0"));
                        }
                        xCol.Attribute(nsW.w).Value = ((long)drarovioGridStyle.CurrColWdTwips[iColWd]).ToString();
                    }
                }
            }

            // One dictionary serves every GetStyleElement call for the whole table, across all
            // rows.
            Dictionary<string, XElement> styleDict = new Dictionary<string, XElement>();
            foreach (XElement tr in xMainDoc.Element(nsW.WordML).Element(nsW.tbl).Elements(nsW.tr))
            {
                // iExtra is the running total of extra grid columns taken by the spans of the
                // cells before the current one. For cell spans 1, 2, 1 the offsets iCol + iExtra
                // come out as 0, 1 and 3.
                int iCol = 0, iExtra = 0, iSpan = 1;
                foreach (XElement tc in tr.Elements(nsW.tc))
                {
                    // A missing drarovioData attribute gives false. Two attributes with local name
                    // drarovioData and value Y in different namespaces would make SingleOrDefault
                    // throw.
                    bool drarovioData = tc.Attributes()
                                        .Where(attr => attr.Name.LocalName.Trim().Equals("drarovioData") && attr.Value.Trim().Equals("Y"))
                                        .Select(attr => true)
                                        .SingleOrDefault();

                    if (drarovioData)
                    {
                        // A cell without tcPr gets a span of 1, and GetStyleElement is then handed
                        // a null tcPr.
                        XElement xTcPr = tc.Elements(nsW.tcPr).FirstOrDefault();
                        XElement xGridSpan = null;
                        if (xTcPr != null)
                        {
                            xGridSpan = xTcPr.Elements(nsW.gridSpan).FirstOrDefault();
                        }
                        // int.Parse throws if the gridSpan val is not an integer. Spans are only
                        // counted for drarovioData cells here, yet iCol advances for every tc.
                        iSpan = (xGridSpan != null) ? int.Parse(xGridSpan.Attribute(nsW.val).Value) : 1;
                        // Cells whose offset is at or past the number of width entries are left
                        // unchanged.
                        if (iCol >= 0 && (iCol + iExtra) < drarovioGridStyle.ColsIsAutoWd.Count)
                        {
                            // A cell is resized when its first column is auto-sized or when it
                            // spans more than one column, even if that first column has a fixed
                            // width.
                            if (drarovioGridStyle.ColsIsAutoWd[iCol + iExtra] || iSpan > 1)
                            {
                                // Move up one level to find cell style
                                XElement xTcStyle = WordMLHelper.GetStyleElement(xTcPr, xMainDoc, xStyleDoc, nsW.tcStyle, styleDict, nsW);

                                // Sums the widths of the iSpan columns starting at the cell's
                                // offset. With widths [1000, 1500, 2000], offset 1 and span 2,
                                // this gives 1500 + 2000 = 3500. Take stops at the end of the
                                // list, so a span running past it sums only the columns that
                                // exist.
                                long width = (long)drarovioGridStyle.CurrColWdTwips.Skip(iCol + iExtra).Take(iSpan).Sum();
                                // If there is non-existent width property in the component style, use and modify the table width
                                if (xTcStyle.Element(nsW.tcW) != null)
                                {
                                    xTcStyle.Element(nsW.tcW).Attribute(nsW.w).Value = width.ToString();
                                }
                                else
                                {
                                    // The type dxa states the width in twentieths of a point,
                                    // which matches the twip values summed above.
                                    xTcStyle.Add(new XElement(nsW.tcW, new XAttribute(nsW.w, width.ToString()), new XAttribute(nsW.type, "dxa")));
                                }
                            }
                        }
                        // Only drarovioData cells add their extra span columns to the offset.
                        iExtra += (iSpan - 1);
                    }
                    iCol++;
                }
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Modify OpenXML columns width. Only used when columns are automatically closing up
        /// </summary>
        /// <param name="tbl"></param>
        /// <param name="drarovioGridStyle"></param>
        private static void ModifyOpenXMLColumnWidths(Table tbl, DRAROVIOGridStyle drarovioGridStyle)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }

            TableGrid tg = tbl.GetFirstChild<TableGrid>();
            // Unlike the WordML path, missing grid columns are not padded here. ElementAt throws
            // if TableGrid has no column at a ValidColsPos position, and only auto-sized columns
            // are written.
            for (int iColWd = 0; iColWd < drarovioGridStyle.ValidColsPos.Count; iColWd++)
            {
                if (drarovioGridStyle.ColsIsAutoWd[iColWd])
                {
                    GridColumn gc = tg.Elements<GridColumn>().ElementAt(drarovioGridStyle.ValidColsPos.ElementAt(iColWd));
                    gc.Width = ((long)drarovioGridStyle.CurrColWdTwips[iColWd]).ToString();
                }
            }

            foreach (TableRow tr in tbl.Elements<TableRow>())
            {
                int iCol = 0, iExtra = 0, iSpan = 1;
                foreach (TableCell tc in tr.Elements<TableCell>())
                {
                    bool drarovioData = tc.ExtendedAttributes
                                        .Where(extAttr => extAttr.LocalName.Trim().Equals("drarovioData") && extAttr.Value.Trim().Equals("Y"))
                                        .Select(extAttr => true)
                                        .SingleOrDefault();

                    TableCellProperties tcp = tc.Elements<TableCellProperties>().FirstOrDefault();
                    GridSpan gs = null;
                    if (tcp != null)
                    {
                        gs = tcp.Elements<GridSpan>().FirstOrDefault();
                    }
                    // Unlike the WordML path, spans are counted for every cell here, whether or
                    // not it is a drarovioData cell.
                    iSpan = (gs != null) ? int.Parse(gs.Val) : 1;
                    // Uses the same offset check and resize rule as the WordML path. The width is
                    // written straight onto the cell's TableCellWidth, which is created when
                    // absent, instead of onto a cell style.
                    if (iCol >= 0 && (iCol + iExtra) < drarovioGridStyle.ColsIsAutoWd.Count)
                    {
                        if (drarovioGridStyle.ColsIsAutoWd[iCol + iExtra] || iSpan > 1)
                        {
                            if (tcp.TableCellWidth == null)
                            {
                                tcp.TableCellWidth = new TableCellWidth();
                            }
                            // Example: widths [1000, 1500, 2000] with offset 0 and span 2 give a
                            // Width of 2500 in dxa.
                            tcp.TableCellWidth.Width = ((long)drarovioGridStyle.CurrColWdTwips.Skip(iCol + iExtra).Take(iSpan).Sum()).ToString();
                            tcp.TableCellWidth.Type = TableWidthUnitValues.Dxa;
                        }
                    }
                    // iExtra grows for every spanning cell here, so the offsets of the following
                    // cells track the physical grid.
                    iExtra += (iSpan - 1);
                    iCol++;
                }
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Create text bullets in HTML
        /// </summary>
        /// <param name="xDoc"></param>
        /// <param name="partDoc"></param>
        /// <param name="partDocShadow"></param>
        /// <param name="reportDetails"></param>
        private static void CreateHTMLTextBullets(
            XDocument xDoc,
            MainDocumentPart partDoc,
            MainDocumentPart partDocShadow,
            ReportDetails reportDetails,
            List<string> resourceCache,
            nsW nsW)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }
            // Only listPr elements inside the cells of the root table are considered, and only
            // those whose ilfo carries a listType of BULLET or NUMBERED. The query is lazy and is
            // evaluated again by the Remove call after the loop.
            IEnumerable<XElement> xTextLists = xDoc.Root.Element(nsW.tbl).Elements(nsW.tr).Elements(nsW.tc).Descendants(nsW.listPr).Where(
                lp => lp.Element(nsW.ilfo) != null && 
                    lp.Element(nsW.ilfo).Attribute(nsW.listType) != null &&
                    (
                        lp.Element(nsW.ilfo).Attribute(nsW.listType).Value == "BULLET" || 
                        lp.Element(nsW.ilfo).Attribute(nsW.listType).Value == "NUMBERED"
                    )
            );

            // Slot 0 holds the numbering id for bullets and slot 1 the id for numbered lists, with
            // -1 meaning not yet created. Each kind is created once, on its first list, and every
            // later list of that kind reuses the same id.
            int[] bulletId = { -1, -1 };
            foreach (XElement xTextList in xTextLists)
            {
                XElement xParaPr = xTextList.Parent;
                // An ind element is removed only when it has a left attribute; an ind without one
                // is kept.
                if (xParaPr.Element(nsW.ind) != null && xParaPr.Element(nsW.ind).Attribute(nsW.left) != null)
                {
                    xParaPr.Element(nsW.ind).Remove();
                }

                int bId;
                string listType = xTextList.Element(nsW.ilfo).Attribute(nsW.listType).Value;
                if (listType == "BULLET")
                {
                    if (bulletId[0] == -1)
                    {
                        DRAROVIOTextList drarovioTextList = new DRAROVIOTextList(null);
                        // Bullets use character 183 of the Symbol font at size 10 in black,
                        // regardless of the text's own run style.
                        drarovioTextList.Char = 183;
                        drarovioTextList.Font = "Symbol";
                        drarovioTextList.Size = 10;
                        drarovioTextList.R = 0;
                        drarovioTextList.G = 0;
                        drarovioTextList.B = 0;
                        // The main part is given -1, and the id it returns is passed to the shadow
                        // part's call. The shadow call's return value is not kept.
                        bulletId[0] = WordprocessingHelper.CreateBulletLevel(drarovioTextList, 0, partDoc, null, reportDetails, -1, resourceCache);
                        if (partDocShadow != null)
                        {
                            WordprocessingHelper.CreateBulletLevel(drarovioTextList, 0, partDocShadow, null, reportDetails, bulletId[0], resourceCache);
                        }
                    }
                    bId = bulletId[0];
                }
                else
                {
                    if (bulletId[1] == -1)
                    {
                        // The sequence type comes from the first numbered list only, since later
                        // numbered lists reuse bulletId[1].
                        string seqType = xTextList.Element(nsW.ilfo).Attribute(nsW.seqType).Value;
                        // The defaults are Arial at size 10 in black, and the run style of the
                        // paragraph's first run overrides them when found. Because the level is
                        // created once, the font of the first numbered list applies to all
                        // numbered lists.
                        DRAROVIOFont drarovioFont = new DRAROVIOFont(reportDetails.RDOStyle);
                        drarovioFont.FontName = "Arial";
                        drarovioFont.FontSize = 10;
                        drarovioFont.FontFore = new DRAROVIOColour(null, null);
                        drarovioFont.FontFore.R = 0;
                        drarovioFont.FontFore.G = 0;
                        drarovioFont.FontFore.B = 0;
                        XElement parent = xParaPr.Parent;
                        if (parent.Element(nsW.r) != null && parent.Element(nsW.r).Element(nsW.rPr) != null)
                        {
                            XElement xRunStyle = WordMLHelper.GetStyleElement(parent.Element(nsW.r).Element(nsW.rPr), xDoc, null, nsW.rStyle, null, nsW);
                            if (xRunStyle != null)
                            {
                                if (xRunStyle.Element(nsW.rFonts) != null && xRunStyle.Element(nsW.rFonts).Attribute(nsW.ascii) != null)
                                {
                                    drarovioFont.FontName = xRunStyle.Element(nsW.rFonts).Attribute(nsW.ascii).Value;
                                }
                                if (xRunStyle.Element(nsW.sz) != null && xRunStyle.Element(nsW.sz).Attribute(nsW.val) != null)
                                {
                                    // sz is given in half-points, so a val of 24 gives a font size
                                    // of 12.
                                    drarovioFont.FontSize = double.Parse(xRunStyle.Element(nsW.sz).Attribute(nsW.val).Value) / 2;
                                }
                                if (xRunStyle.Element(nsW.color) != null && xRunStyle.Element(nsW.color).Attribute(nsW.val) != null)
                                {
                                    string fontColor = xRunStyle.Element(nsW.color).Attribute(nsW.val).Value;
                                    // Only six-character hex values are read; FF8000 gives R 255,
                                    // G 128, B 0. Any other value keeps the black default.
                                    if (fontColor.Length == 6)
                                    {
                                        drarovioFont.FontFore.R = byte.Parse(fontColor.Substring(0, 2), NumberStyles.HexNumber);
                                        drarovioFont.FontFore.G = byte.Parse(fontColor.Substring(2, 2), NumberStyles.HexNumber);
                                        drarovioFont.FontFore.B = byte.Parse(fontColor.Substring(4, 2), NumberStyles.HexNumber);
                                    };
                                }
                            }
                        }
                        // As for bullets, the main part gets -1 and the id it returns is handed to
                        // the shadow part.
                        bulletId[1] = WordprocessingHelper.CreateSequentialLevel(drarovioFont, 0, seqType, partDoc, reportDetails, -1);
                        if (partDocShadow != null)
                        {
                            WordprocessingHelper.CreateSequentialLevel(drarovioFont, 0, seqType, partDocShadow, reportDetails, bulletId[1]);;
                        }
                    }
                    bId = bulletId[1];
                }

                // The numbering reference at level 0 of the chosen id is built with the Open XML
                // SDK and turned into an XElement through its outer XML. It is then placed just
                // before the listPr it replaces.
                NumberingProperties numPr = new NumberingProperties();
                numPr.NumberingLevelReference = new NumberingLevelReference { Val = 0 };
                numPr.NumberingId = new NumberingId { Val = bId };

                XElement xNumPr = XElement.Parse(numPr.OuterXml);
                xTextList.AddBeforeSelf(xNumPr);
            }
            // Removes every matched listPr once all numbering references are in place, leaving
            // only the numPr elements in front of where the markers were.
            xTextLists.Remove();

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Rendering grid normally if it's not nested with preceding heading and no data message.
        /// Render cross-section components if there is any.
        /// </summary>
        /// <param name="drarovioGridComp">Component grid</param>
        /// <param name="xMainDoc">Main document in its final embedded state</param>
        /// <param name="xStylesDoc">Style document in its final embedded state</param>
        /// <param name="spaceWidthTwips">Available width in twips after the component paddings are deducted</param>
        /// <param name="docHolder">Document holder</param>
        /// <param name="resourceCache">List of available resources</param>
        /// <param name="reportDetails">Report details</param>
        /// <param name="doneToc">Whether a Table of Content has been generated for this report</param>
        /// <param name="tocEntry">Table of Content entry</param>
        /// <param name="hasMLRows">Whether the grid has multilines row</param>
        /// <param name="tableMap">Table element in the grid</param>
        /// <param name="nsW">Word namespace</param>
        /// <param name="regType">Region where the grid is</param>
        /// <param name="isPagination">Whether the report is paginated</param>
        /// <param name="renderLog">If rendering for record log, this is the log</param>
        /// <param name="hfType">Header/footer type if we are rendering this in an HF</param>
        /// <param name="msApps">MS Office automation</param>
        private static void RenderGridNormally(DRAROVIOComponent drarovioGridComp,
            XDocument xMainDoc,
            XDocument xStylesDoc,
            double spaceWidthTwips,
            WordprocessingHelper.DocumentHolder docHolder,
            List<string> resourceCache,
            ReportDetails reportDetails,
            ref bool doneToc, TOCEntry tocEntry,
            bool hasMLRows,
            bool[] tableMap,
            DRAROVIOCommon.RegionType regType,
            string hfType,
            bool isPagination,
            RenderLogHelper.RenderLog renderLog,
            nsW nsW,
            OfficeApps msApps)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }
            // The component style is cast directly, so a component whose style is not a
            // DRAROVIOGridStyle throws here.
            DRAROVIOGridStyle drarovioGridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;

            #region render preceding heading
            if (drarovioGridStyle.PrecedingHeading.Show)
            {
                // the preceding heading can be suppressed if no data message is needed
                // in this case we only render the heading in the no data message
                if (!drarovioGridComp.showNoDataMsg || (drarovioGridComp.showNoDataMsg && !drarovioGridStyle.NoData.HidePrcHd))
                {
                    Table precedingHeadingTable = WordprocessingHelper.CreatePrecedingHeading(
                            drarovioGridComp,
                            docHolder,
                            reportDetails,
                            regType,
                            hfType,
                            isPagination,
                            null,
                            renderLog,
                            msApps
                    );
                    WordprocessingHelper.InsertTable(docHolder, null, precedingHeadingTable, null, ref doneToc, tocEntry, renderLog);
                    // Slots 0, 1 and 2 of tableMap record that the heading, the grid and the
                    // no-data message were inserted, so a non-null tableMap needs at least three
                    // entries.
                    if (tableMap != null)
                    {
                        tableMap[0] = true;
                    }
                }
            }
            #endregion render preceding heading

            // Without multiline rows, no grid table is inserted at all; only the heading and the
            // no-data message can be rendered.
            if (hasMLRows)
            {
                #region render multilines rows
                XElement xTable = xMainDoc.Root.Element(nsW.tbl);
                // Only pict elements that hold a shape are collected, in document order.
                // EmbedPictures fills newPictsList, which the loop below pairs with pictsList by
                // index.
                List<XElement> pictsList = xTable.Elements(nsW.tr).Elements(nsW.tc).Descendants(nsW.pict)
                                                .Where(p => p.Elements(nsW.shape).Any())
                                                .ToList();
                List<XElement> newPictsList = new List<XElement>();

                WordprocessingHelper.EmbedPictures(drarovioGridComp, docHolder, pictsList, newPictsList, reportDetails, resourceCache, msApps);
                
                // Conversion happens before the loop below puts the original pictures back, so the
                // Table is built from the document as EmbedPictures left it.
                Table mlRowTable = WordprocessingHelper.ConvertWordMLToTable(xMainDoc, nsW);

                // Each original picture goes back in front of its counterpart at the same index,
                // and then all counterparts are removed from their parents. newPictsList must not
                // be longer than pictsList.
                for (int j = 0; j < newPictsList.Count; j++)
                {
                    XElement newPict = newPictsList[j];
                    XElement currPict = pictsList[j];
                    newPict.AddBeforeSelf(currPict);
                }
                newPictsList.Remove();

                #region modify table preamble
                TableProperties tblPrp = mlRowTable.GetFirstChild<TableProperties>();

                // The two maps are filled in parallel and keyed by multiline row index: the n-th
                // column index for a row belongs to the n-th footnote for that row. Footnotes are
                // then inserted over all rows, from 0 to the last row of the converted table.
                Dictionary<int, List<int>> mlRowColIdxMap = new Dictionary<int, List<int>>();
                Dictionary<int, List<DRAROVIOFootnote>> mlRowColFnMap = new Dictionary<int, List<DRAROVIOFootnote>>();
                MapFootnotesInGrid(drarovioGridComp, mlRowColIdxMap, mlRowColFnMap);
                InsertFootnotesInGrid(0, mlRowTable.Elements<TableRow>().Count() - 1, mlRowTable, drarovioGridComp, mlRowColIdxMap, mlRowColFnMap, docHolder, reportDetails, renderLog, isPagination, regType, msApps);

                //modify table alignment
                double leftMostColIndt = WordprocessingHelper.FindTopLeftCellIndent(mlRowTable);
                // The indent is first computed for the grid's actual region. With a render log it
                // is computed again as if the grid were in the body, and that body value is the
                // one applied to the table.
                double tableLTwips = UtilityHelper.CalculateTableLeftIndent(
                    drarovioGridComp.ComponentStyle.ComponentAlignment,
                    spaceWidthTwips,
                    drarovioGridComp.ComponentStyle.ComponentActualWidthTwips,
                    drarovioGridComp.ComponentStyle.ComponentLIndTwips,
                    drarovioGridComp.ComponentStyle.ComponentRIndTwips,
                    leftMostColIndt,
                    regType,
                    isPagination
                );
                // Respect what is in render log.  No need to look up margins
                double tableLTwipsRL = tableLTwips;
                if (renderLog != null)
                {
                    tableLTwipsRL = UtilityHelper.CalculateTableLeftIndent(
                        drarovioGridComp.ComponentStyle.ComponentAlignment,
                        spaceWidthTwips,
                        drarovioGridComp.ComponentStyle.ComponentActualWidthTwips,
                        drarovioGridComp.ComponentStyle.ComponentLIndTwips,
                        drarovioGridComp.ComponentStyle.ComponentRIndTwips,
                        leftMostColIndt,
                        DRAROVIOCommon.RegionType.Body,
                        isPagination
                    );
                }

                tblPrp.TableJustification = new TableJustification { Val = TableRowAlignmentValues.Left };
                // The cast drops any fraction of a twip, and left justification lets the
                // indentation alone set the table's position.
                tblPrp.TableIndentation = new TableIndentation { Width = (int)tableLTwipsRL, Type = TableWidthUnitValues.Dxa };
                #endregion modify table preamble

                // The grid copy written to the separate file part has zero indentation and no
                // footnote references, while the table inserted into the main document keeps both.
                if (renderLog != null)
                {
                    // here we write the info needed by the white spaces determination
                    // note that the info written by our clients in hybrid is not already adjusted because some clients need the real info
                    bool tocG = true;
                    WordprocessingHelper.DocumentHolder dhG = null;
                    try
                    {
                        // The finally block closes the separate part even when the insert throws.
                        // After that, dhG is used below only for its FileName.
                        dhG = OpenGridFilePartForInsert(docHolder, mlRowTable, drarovioGridComp, 1, pictsList, resourceCache, reportDetails);
                        Table mlRowTableG = (Table)mlRowTable.CloneNode(true);
                        mlRowTableG.GetFirstChild<TableProperties>().TableIndentation.Width = 0;
                        mlRowTableG.Descendants<FootnoteReference>().ToList().ForEach(f => f.Remove());
                        
                        WordprocessingHelper.InsertTable(
                            drarovioGridStyle.ComponentActualWidthTwips,
                            dhG,
                            xStylesDoc,
                            mlRowTableG,
                            nsW,
                            ref tocG,
                            null,
                            null
                        );
                    }
                    finally
                    {
                        if (dhG != null)
                        {
                            CloseGridFilePartForInsert(dhG, drarovioGridComp);
                        }
                    }
                    double leftIndtR, leftOverflowR, rightIndtR, rightOverflowR;
                    WordprocessingHelper.FindIndentForPPT(mlRowTable, leftMostColIndt, out leftIndtR, out leftOverflowR,
                        0, 0, out rightIndtR, out rightOverflowR);

                    // The logged offset is the table indent minus the top-left cell indent; an
                    // indent of 720 with a cell indent of 108 gives 612.
                    renderLog.LogComponent(
                        drarovioGridComp,
                        null,
                        -1,
                        drarovioGridStyle.ComponentActualWidthTwips,
                        tableLTwipsRL - leftMostColIndt,
                        leftIndtR,
                        leftOverflowR,
                        leftMostColIndt,
                        rightIndtR,
                        rightOverflowR,
                        dhG.FileName,
                        1,
                        hfType,
                        regType
                    );
                    // The start and end marks wrap the main-document insert, which is itself
                    // passed a null renderLog.
                    WordprocessingHelper.InsertRenderLogStartMark(docHolder.Root, renderLog);

                }
                WordprocessingHelper.InsertTable(docHolder, xStylesDoc, mlRowTable, nsW, ref doneToc, tocEntry, null);
                if (renderLog != null)
                {
                    WordprocessingHelper.InsertRenderLogEndMark(docHolder.Root, renderLog);
                }

                if (tableMap != null)
                {
                    tableMap[1] = true;
                }
                #endregion render multilines rows
            }

            # region render no data message if present
            // The no-data message comes after the grid and can appear together with it when both
            // hasMLRows and showNoDataMsg are set.
            if (drarovioGridComp.showNoDataMsg)
            {
                Table noDataTbl = WordprocessingHelper.CreateNoDataMessage(
                    drarovioGridComp,
                    docHolder,
                    reportDetails,
                    regType,
                    hfType,
                    isPagination,
                    renderLog,
                    msApps
                );
                WordprocessingHelper.InsertTable(docHolder, null, noDataTbl, null, ref doneToc, tocEntry, renderLog);
                if (tableMap != null)
                {
                    tableMap[2] = true;
                }
            }
            #endregion render no data message if present

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }
        }

        /// <summary>
        /// Map footnotes in the grid to rows and columns now that we know it.  But we still can't align it with WordML yet
        /// because it will be disturbed by merge cells and/or embedded DRAROVIO components
        /// </summary>
        /// <param name="drarovioGridComp"></param>
        /// <param name="mlRowColIdxMap"></param>
        /// <param name="mlRowColFnMap"></param>
        private static void MapFootnotesInGrid(
            DRAROVIOComponent drarovioGridComp,
            Dictionary<int, List<int>> mlRowColIdxMap,
            Dictionary<int, List<DRAROVIOFootnote>> mlRowColFnMap)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            }

            DRAROVIOGridStyle drarovioGridStyle = drarovioGridComp.ComponentStyle as DRAROVIOGridStyle;

            // Footnotes are visited in list order, so within one row the entries keep that order.
            // Two footnotes on the same cell produce two entries.
            foreach (DRAROVIOFootnote fNote in drarovioGridStyle.Footnotes)
            {
                // Footnotes not already given in multiline indices are translated in two steps.
                // The grid row becomes a multiline row through drarovioRowToMLRowsMap, then the
                // grid column becomes a cell index through that row's drarovioCellToTCMap.
                if (!fNote.RowColsIdxIsML)
                {
                    if (drarovioGridStyle.drarovioRowToMLRowsMap.ContainsKey(fNote.CellRow)) // The grid presumably has multiline rows
                    {
                        // Example: if the footnote's row maps to 2 and MLRows[2] maps its column
                        // to 4, tc index 4 goes under key 2 in the index map and the footnote goes
                        // under key 2 in the footnote map.
                        int mlRowIdx = drarovioGridStyle.drarovioRowToMLRowsMap[fNote.CellRow];
                        DRAROVIOGridRowML mlRow = drarovioGridStyle.MLRows[mlRowIdx];
                        if (mlRow.drarovioCellToTCMap.ContainsKey(fNote.CellCol))
                        {
                            int tcIdx = mlRow.drarovioCellToTCMap[fNote.CellCol];

                            // Each row's lists are created on its first footnote. The maps come
                            // from the caller and are only appended to, never cleared.
                            if (!mlRowColIdxMap.ContainsKey(mlRowIdx))
                            {
                                mlRowColIdxMap.Add(mlRowIdx, new List<int>());
                            }
                            if (!mlRowColFnMap.ContainsKey(mlRowIdx))
                            {
                                mlRowColFnMap.Add(mlRowIdx, new List<DRAROVIOFootnote>());
                            }

                            mlRowColIdxMap[mlRowIdx].Add(tcIdx);
                            mlRowColFnMap[mlRowIdx].Add(fNote);
                        }
                        else
                        {
                            // A footnote whose column or row cannot be translated is only logged
                            // and is left out of both maps.
                            log.Warn("Unknown footnote grid column " + fNote.CellCol + " in component " + drarovioGridComp.Name);
                        }
                    }
                    else
                    {
                        log.Warn("Unknown footnote grid row " + fNote.CellRow + " in component " + drarovioGridComp.Name);
                    }
                }
                else
                {
                    // Here CellRow and CellCol already hold multiline row and cell indices as
                    // text, and int.Parse throws if either is not an integer.
                    int mlRowIdx = int.Parse(fNote.CellRow);
                    int tcIdx = int.Parse(fNote.CellCol);
                    if (!mlRowColIdxMap.ContainsKey(mlRowIdx))
                    {
                        mlRowColIdxMap.Add(mlRowIdx, new List<int>());
                    }
                    if (!mlRowColFnMap.ContainsKey(mlRowIdx))
                    {
                        mlRowColFnMap.Add(mlRowIdx, new List<DRAROVIOFootnote>());
                    }

                    mlRowColIdxMap[mlRowIdx].Add(tcIdx);
                    mlRowColFnMap[mlRowIdx].Add(fNote);
                }
            }

            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            }
        }
    }
}
