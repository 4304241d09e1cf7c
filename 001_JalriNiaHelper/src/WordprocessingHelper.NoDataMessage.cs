/*
 * Builds a one-row, one-cell Word table that displays a component's "no data" message, styled
 * entirely from the NoData settings in the component's style. The table gets auto width, fixed
 * layout, zero cell margins, left justification with a computed left indent, and a single grid
 * column as wide as the component's final actual width. Inside the cell, one paragraph holds one
 * run whose properties copy the NoData font. The message text is inserted into that run, any
 * NoData footnote is attached after it, and an optional render log records the result. The table
 * is returned unattached, so the caller must place it in the document.
 */
using System;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

using JalriNia.Domain;
using JalriNia.Utility;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;

using JalriNia.Settings;
using CommonConstants = JalriNia.Settings.CommonConstants;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        #region [3.1.0.0] No Data

        /// <summary>
        /// Widths and indents come from the style's Twips values and are written with Dxa units,
        /// which are also twentieths of a point, so no conversion is needed; they are cast to int,
        /// which truncates, so 7200.9 becomes 7200.
        /// </summary>
        public static Table CreateNoDataMessage(DRAROVIOComponent drarovioComponent, DocumentHolder docHolder,
                                ReportDetails reportDetails, CommonConstants.RegionType regType,
                                string hfType, bool isPagination, RenderLogHelper.RenderLog renderLog, OfficeApps msApps)
        {
            // Every size, indent and alignment below is read from this style, so it must already
            // hold its final computed widths.
            DRAROVIOComponentStyle style = drarovioComponent.ComponentStyle;

            // Supplies the message text, spacing, alignment, font and footnote; the whole table is
            // built from this one object.
            DRAROVIONoData componentNoData = style.NoData;

            // Nodata table
            Table noDataTable = new Table();

            // Table Properties
            TableProperties tblProp = noDataTable.AppendChild<TableProperties>(new TableProperties());

            //table width
            tblProp.TableWidth = new TableWidth() { Width = "0", Type = TableWidthUnitValues.Auto };

            //table shading
            if (!componentNoData.Font().FontBG.A)
            {
                // Table-level shading is set only when FontBG.A is false; the cell below also gets
                // shading, falling back to "auto" in that case.
                tblProp.Shading = new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = componentNoData.Font().FontBG.GetRGB()
                };
            }

            // Get available width subtracting components indent
            double availableWidth = style.ComponentFinalAvailableWidthTwips + style.ComponentLIndTwips + style.ComponentRIndTwips;

            // Calculate the table indent left
            double tableLeftInd = UtilityHelper.CalculateTableLeftIndent(style.ComponentAlignment, availableWidth, style.ComponentFinalActualWidthTwips,
                                                        style.ComponentLIndTwips, style.ComponentRIndTwips, 0.0, regType, isPagination);

            // This value, not tableLeftInd, is what the table indentation below uses; it equals
            // tableLeftInd unless a render log is supplied.
            double tableLeftIndForLogging = tableLeftInd;

            // With a render log, the indent is recomputed as if the table were in the body region,
            // while the log call at the end still receives the region-specific tableLeftInd.
            if (renderLog != null)
            {
                //calculate for the body region
                tableLeftIndForLogging = UtilityHelper.CalculateTableLeftIndent(style.ComponentAlignment, availableWidth, style.ComponentFinalActualWidthTwips,
                                                       style.ComponentLIndTwips, style.ComponentRIndTwips, 0.0, CommonConstants.RegionType.BODY, isPagination);
            }

            // Table justification
            tblProp.TableJustification = new TableJustification() { Val = TableRowAlignmentValues.Left };

            //table indentation
            tblProp.TableIndentation = new TableIndentation()
            {
                Width = (int)tableLeftIndForLogging,
                Type = TableWidthUnitValues.Dxa
            };

            ///table layout fixed
            tblProp.TableLayout = new TableLayout() { Type = TableLayoutValues.Fixed };

            //table cell margin
            tblProp.TableCellMarginDefault = new TableCellMarginDefault()
            {
                TopMargin = new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                TableCellLeftMargin = new TableCellLeftMargin { Width = 0, Type = TableWidthValues.Dxa },
                BottomMargin = new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa },
                TableCellRightMargin = new TableCellRightMargin { Width = 0, Type = TableWidthValues.Dxa }
            };

            //Table grid and grid column            
            noDataTable.AppendChild<TableGrid>(new TableGrid(new GridColumn() { Width = ((int)style.ComponentFinalActualWidthTwips).ToString() }));

            //Table row
            TableRow noDataTableRow = noDataTable.AppendChild<TableRow>(new TableRow());

            //Table cell
            TableCell noDataTableCell = noDataTableRow.AppendChild<TableCell>(new TableCell());

            // Table cell properties
            noDataTableCell.TableCellProperties = new TableCellProperties()
            {
                TableCellWidth = new TableCellWidth() { Width = ((int)style.ComponentFinalActualWidthTwips).ToString(), Type = TableWidthUnitValues.Dxa },

                Shading = new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = !componentNoData.Font().FontBG.A ? componentNoData.Font().FontBG.GetRGB() : "auto"
                }
            };
            // Pargraph properties
            ParagraphProperties jalvoroParaProp = new ParagraphProperties();
            // Keep-with-next keeps this paragraph on the same page as the one that follows it.
            jalvoroParaProp.KeepNext = new KeepNext();
            // Before and after spacing are taken straight from the NoData twips values and written
            // as strings, the unit these attributes expect.
            jalvoroParaProp.SpacingBetweenLines = new SpacingBetweenLines()
            {
                Before = componentNoData.SpBfrTwips.ToString(),
                After = componentNoData.SpAftrTwips.ToString()
            };

            // The horizontal alignment of the message comes from NoDtTxtAlgn through
            // GetJustification, while the table itself stays left-justified and is positioned by
            // its indent.
            jalvoroParaProp.Justification = new Justification() { Val = GetJustification(componentNoData.NoDtTxtAlgn) };

            //Paragraph mark mun properties
            jalvoroParaProp.ParagraphMarkRunProperties = CreateParagraphMarkRunProperties(componentNoData.Font(), ref DUMMY, true, reportDetails);

            //Paragraph
            JALVOROParagraph noDataTableParagraph = new JALVOROParagraph();
            // Properties are attached before the paragraph is appended to the cell, so the
            // appended element already carries its spacing, alignment and mark formatting.
            noDataTableParagraph.ParagraphProperties = jalvoroParaProp;

            //Add paragraph in table cell
            Paragraph noDataTableCellParagraph = noDataTableCell.AppendChild<Paragraph>(noDataTableParagraph);

            //Run
            Run noDataTableParegraphRun = noDataTableCellParagraph.AppendChild<Run>(new Run());

            //run properties
            noDataTableParegraphRun.RunProperties = new RunProperties()
            {
                RunFonts = new RunFonts()
                {
                    Ascii = componentNoData.Font().FontName,
                    HighAnsi = componentNoData.Font().FontName,
                    ComplexScript = componentNoData.Font().FontName,
                    EastAsia = componentNoData.Font().FontName
                },

                FontSize = new FontSize()
                {
                    Val = MeasureConverter.PointsToHalfPoints(componentNoData.Font().FontSize).ToString()
                },

                FontSizeComplexScript = new FontSizeComplexScript()
                {
                    Val = MeasureConverter.PointsToHalfPoints(componentNoData.Font().FontSize).ToString()
                }
            };

            #region [3.2.0a.2] Advanced Font Setting
            // Advanced settings are applied only when the font asks for them, and only after the
            // run properties above have been created.
            if (componentNoData.Font().HasAdvancedSettings)
            {
                // Receives OriginalFontName, whereas the run fonts above use FontName.
                OpenXMLHelper.AppendAdvancedFontSettings(noDataTableParegraphRun,
                    reportDetails, componentNoData.Font().OriginalFontName);
            }
            #endregion

            // Each formatting flag below adds its element only when set, so unset options leave
            // the run to inherit from the paragraph and style.
            if (componentNoData.Font().FontBold)
            {
                // Bold is set for both normal and complex-script text so right-to-left or complex
                // scripts render the same weight.
                noDataTableParegraphRun.RunProperties.Bold = new Bold();
                noDataTableParegraphRun.RunProperties.BoldComplexScript = new BoldComplexScript();
            }

            if (componentNoData.Font().FontItalic)
            {
                // As with bold, italic is applied to both the normal and complex-script variants.
                noDataTableParegraphRun.RunProperties.Italic = new Italic();
                noDataTableParegraphRun.RunProperties.ItalicComplexScript = new ItalicComplexScript();
            }

            if (componentNoData.Font().FontUnderline)
            {
                // Any underline request maps to a single underline; no other underline style is
                // produced here.
                noDataTableParegraphRun.RunProperties.Underline = new Underline{
                        Val = UnderlineValues.Single
                    };
            }

            // Superscript is checked first, so when both flags are set the text is superscript and
            // the subscript flag is ignored.
            if (componentNoData.Font().FontSuperscript)
            {
                noDataTableParegraphRun.RunProperties.VerticalTextAlignment = new VerticalTextAlignment() { Val = VerticalPositionValues.Superscript };
            }
            else if (componentNoData.Font().FontSubscript)
            {
                noDataTableParegraphRun.RunProperties.VerticalTextAlignment = new VerticalTextAlignment() { Val = VerticalPositionValues.Subscript };
            }

            if (componentNoData.Font().FontStrike)
            {
                // A single strike line is used.
                noDataTableParegraphRun.RunProperties.Strike = new Strike();
            }

            if (!componentNoData.Font().FontFore.A)
            {
                // The text colour is written only when FontFore.A is false; otherwise the run
                // keeps the inherited colour.
                noDataTableParegraphRun.RunProperties.Color = new Color() { Val = componentNoData.Font().FontFore.GetRGB() };
            }

            if (componentNoData.Font().FontShadow)
            {
                noDataTableParegraphRun.RunProperties.Shadow = new Shadow();
            }

            // Fills the run created above with the NoData message text.
            InsertText(noDataTableParegraphRun, componentNoData.NoDtTxt);


            // The footnote reference is placed after the paragraph's last run, so it follows the
            // message text.
            ProcessFootnote(componentNoData.Footnote, drarovioComponent, noDataTableCellParagraph,
                                     noDataTableCellParagraph.Elements<Run>().LastOrDefault(), false, docHolder, reportDetails, drarovioComponent.Section.hasFootnoteArea, renderLog, isPagination, regType, msApps);

            if (renderLog != null)
            {
                // Logs the final actual width together with the region-specific indent and the
                // header/footer type passed in.
                renderLog.LogNoData(drarovioComponent, style.ComponentFinalActualWidthTwips, hfType, tableLeftInd, regType);
            }

            // The table is not yet inserted anywhere; the caller owns placing it.
            return noDataTable;
        }
        #endregion //[3.1.0.0]: End Here: To support NoData
    }
}
