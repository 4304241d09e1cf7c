/*
 * Builds the caption of a report component as a standalone one-row, one-cell Word table and
 * returns it without inserting it anywhere. CreateCaption reads the component's style and caption,
 * then sets the table-level width, shading, left indentation, fixed layout and zero cell margins.
 * It then fills the single cell with a paragraph whose run carries the caption font settings.
 * Caption text that contains an "<html>" tag is rendered through WordTextHTMLHelper.InsertHTML
 * under a global lock, and any other text goes through InsertText. Footnotes for the caption are
 * then processed against the paragraph's last run, and the caption geometry is written to the
 * render log when one is given.
 */
namespace JalriNia.Helper
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using DocumentFormat.OpenXml;
    using DocumentFormat.OpenXml.Packaging;
    using DocumentFormat.OpenXml.Wordprocessing;
    using HtmlAgilityPack;
    using log4net;
    using log4net.Appender;
    using log4net.Core;
    using log4net.Layout;
    using log4net.Repository.Hierarchy;
    using JalriNia.DAO;
    using JalriNia.Domain;
    using JalriNia.Utility;
    using JalriNia.Domain.RD;
    using Color = DocumentFormat.OpenXml.Wordprocessing.Color;
    using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
    using static JalriNia.Settings.CommonConstants;
    using JalriNia.Helper.OfficeAutomation;

    /// <summary>
    ///     All wordprocessingDocument methods go in this class.
    /// </summary>
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// The method to create a JALVORO Caption.
        /// </summary>
        /// <param name="drarovioComponent">DRAROVIOComponent object whose caption is created.</param>
        /// <param name="docHolder">DocumentHolder object of the document it is to be inserted.</param>
        /// <param name="reportDetails">The particular ReportDetails object.</param>
        /// <param name="regType">Region Type in which caption is added.</param>
        /// <param name="hfType">Header Foter type in which caption is added. NONE if body content.</param>
        /// <param name="isPagination">Tells if the paginated content is getting rendered or not.</param>
        /// <param name="renderLog">The RenderLog object which maintains the log for render process</param>
        /// <param name="msApps">The OfficeApps object which has Powerpoint instance.</param>
        public static Table CreateCaption(DRAROVIOComponent drarovioComponent , DocumentHolder docHolder, ReportDetails reportDetails, RegionType regType, string hfType, bool isPagination, RenderLogHelper.RenderLog renderLog, OfficeApps msApps)
        {
            // The caption style comes from the component style, and every caption setting below is
            // read from reportCaption and its Font().
            DRAROVIOComponentStyle drarovioCompStyle = drarovioComponent.ComponentStyle;
            DRAROVIOCaption reportCaption = drarovioCompStyle.Caption;
            var table = new Table();

            // Create the properties for the caption
            var tblProp = table.AppendChild(new TableProperties());
            // A width of zero with the Auto type leaves the table's overall width open; the real
            // width is fixed by the grid column and the cell width further down.
            TableWidth width = new TableWidth() { Width = "0", Type = TableWidthUnitValues.Auto };
            tblProp.TableWidth = width;

            // Set the background color
            if (!reportCaption.Font().FontBG.A)
            {
                // Table-level shading is set only when FontBG.A is false; otherwise the table gets
                // no Shading element at all.
                var shading = new Shading
                {
                    Val = ShadingPatternValues.Clear,
                    Color = "auto",
                    Fill = reportCaption.Font().FontBG.GetRGB(),

                };

                tblProp.Shading = shading;
            }

            // Set the table width properties if .
            var lWidth = drarovioCompStyle.ComponentFinalAvailableWidthTwips + drarovioCompStyle.ComponentLIndTwips + drarovioCompStyle.ComponentRIndTwips;
            // lWidth is the full span the component occupies: the available width plus both
            // indents, for example 9000 + 360 + 360 = 9720 twips. CalculateTableLeftIndent places
            // the caption's actual width within that span according to the component alignment and
            // the region type.
            var calculatedLeftIndent = UtilityHelper.CalculateTableLeftIndent(drarovioCompStyle.ComponentAlignment, lWidth, drarovioCompStyle.ComponentFinalActualWidthTwips, drarovioCompStyle.ComponentLIndTwips, drarovioCompStyle.ComponentRIndTwips, 0, regType, isPagination);
            double calcLIndTwips = calculatedLeftIndent;

            // When a render log is present, the indentation written to the table is recomputed
            // with RegionType.NONE, while the value computed with regType is the one later passed
            // to LogCaption. Without a render log, the table uses the regType value.
            if (renderLog != null)
            {
                calcLIndTwips = UtilityHelper.CalculateTableLeftIndent(drarovioCompStyle.ComponentAlignment, lWidth, drarovioCompStyle.ComponentFinalActualWidthTwips, drarovioCompStyle.ComponentLIndTwips, drarovioCompStyle.ComponentRIndTwips, 0, RegionType.NONE, isPagination);   
            }

            // Set the table to full width : Align with Margin
            var tja = new TableJustification { Val = TableRowAlignmentValues.Left };
            // Justification stays left, so the horizontal position is driven only by the
            // TableIndentation below.
            tblProp.TableJustification = tja;

            // Set the position w.r.t margin
            TableIndentation indent = new TableIndentation()
            {
                Width = (int)calcLIndTwips,
                Type = TableWidthUnitValues.Dxa
            };
            // Indentation is in dxa (twentieths of a point), so a computed 720 shifts the table
            // half an inch to the right; the int cast truncates the double rather than rounding
            // it.
            tblProp.TableIndentation = indent;

            // Fixed layout keeps the column at the grid width instead of letting Word resize it to
            // fit the caption text.
            TableLayout layout = new TableLayout() { Type = TableLayoutValues.Fixed };
            tblProp.TableLayout = layout;

            // Zero default cell margins on all four sides make the caption text start at the table
            // edge, so vertical space comes only from the paragraph spacing set below.
            TableCellMarginDefault tcmd = new TableCellMarginDefault()
            {
                TopMargin = new TopMargin() { Width = "0", Type = TableWidthUnitValues.Dxa },
                TableCellLeftMargin = new TableCellLeftMargin() { Width = 0, Type = TableWidthValues.Dxa },
                BottomMargin = new BottomMargin() { Width = "0", Type = TableWidthUnitValues.Dxa },
                TableCellRightMargin = new TableCellRightMargin() { Width = 0, Type = TableWidthValues.Dxa }
            };

            tblProp.TableCellMarginDefault = tcmd;

            // Grid with one column of the full width
            table.AppendChild(new TableGrid(new GridColumn { Width = ((int)drarovioCompStyle.ComponentFinalActualWidthTwips).ToString() }));

            // Table with one row
            var row = table.AppendChild(new TableRow());
            // One column
            var column1 = row.AppendChild(new TableCell());

            // Set the size to full width of the box.
            var prop1 = new TableCellProperties();
            // The cell width repeats the grid column width, and both are truncated to whole twips
            // from ComponentFinalActualWidthTwips, so the grid and the cell agree.
            var hpCol1 = new TableCellWidth()
            {
                Width = ((int)drarovioCompStyle.ComponentFinalActualWidthTwips).ToString(),
                Type = TableWidthUnitValues.Dxa
            };

            prop1.TableCellWidth = hpCol1;
            column1.TableCellProperties = prop1;

            // Set the background color
            var innerShading = new Shading
            {
                Val = ShadingPatternValues.Clear,
                Color = "auto",
                Fill = !reportCaption.Font().FontBG.A ? reportCaption.Font().FontBG.GetRGB() : "auto"
            };

            // Unlike the table shading, the cell shading is always written; it falls back to an
            // "auto" fill when FontBG.A is true.
            column1.TableCellProperties.Shading = innerShading;

            // Now add a paragraph.
            var paragraphInHeaderFooterCaption = column1.AppendChild(new JALVOROParagraph());

            // Now Set the position of the paragraph.    Remember this is within the Caption Table.
            var pParagraphProperties = new ParagraphProperties { KeepNext = new KeepNext() };

            // Set the space after.

            pParagraphProperties.SpacingBetweenLines =
                new SpacingBetweenLines
                {
                    Before = reportCaption.spBfrTwips.ToString(),
                    After = reportCaption.spAftTwips.ToString()
                };

            // Caption alignment is mapped through GetJustification, so the paragraph, not the
            // table, aligns the text within the fixed-width cell.
            pParagraphProperties.Justification =
                new Justification { Val = GetJustification(reportCaption.Align) };

            // Set the run based on the font.
            // This justification will effect the run.
            pParagraphProperties.ParagraphMarkRunProperties = CreateParagraphMarkRunProperties(reportCaption.Font(), ref DUMMY, true, reportDetails);
            // KeepNext keeps the caption on the same page as the following paragraph. The
            // paragraph mark run properties are built from the same caption font, so the mark
            // matches the caption text.
            paragraphInHeaderFooterCaption.ParagraphProperties = pParagraphProperties;

            // create a run.
            var captionText1 = paragraphInHeaderFooterCaption.AppendChild(new Run());

            // Set the caption font
            var runProperties1 = new RunProperties();
            // The same font name is applied to all four script ranges, so ASCII, high-ANSI,
            // complex-script and East Asian characters all render in one font.
            var runFonts1 = new RunFonts
            {
                Ascii = reportCaption.Font().FontName,
                HighAnsi = reportCaption.Font().FontName,
                ComplexScript = reportCaption.Font().FontName,
                EastAsia = reportCaption.Font().FontName
            };
            runProperties1.RunFonts = runFonts1;

            // Word stores font sizes in half-points, so an 11 point caption is written as 22; the
            // complex-script size below gets the same value.
            var fontSize1 = new FontSize
            {
                Val = MeasureConverter.PointsToHalfPoints(reportCaption.Font().FontSize).ToString()
            };
            runProperties1.FontSize = fontSize1;

            var fontSizeCs1 = new FontSizeComplexScript
            {
                Val = MeasureConverter.PointsToHalfPoints(reportCaption.Font().FontSize).ToString()
            };

            runProperties1.FontSizeComplexScript = fontSizeCs1;
            captionText1.RunProperties = runProperties1;

            //Set the Advanced Settings for Component Caption.
            if (reportCaption.Font().HasAdvancedSettings)
            {
                // Advanced font settings are appended to the run after its basic properties are
                // assigned, using the font's OriginalFontName rather than FontName.
                OpenXMLHelper.AppendAdvancedFontSettings(captionText1, reportDetails, reportCaption.Font().OriginalFontName);
            }

            // Set the caption bold
            if (reportCaption.Font().FontBold)
            {
                // Bold, and italic below, are set on both the regular and the complex-script
                // properties so that the style applies to any script in the caption.
                captionText1.RunProperties.Bold = new Bold();
                captionText1.RunProperties.BoldComplexScript = new BoldComplexScript();
            }

            // Set the caption italic
            if (reportCaption.Font().FontItalic)
            {
                captionText1.RunProperties.Italic = new Italic();
                captionText1.RunProperties.ItalicComplexScript = new ItalicComplexScript();
            }

            if (reportCaption.Font().FontUnderline)
            {
                captionText1.RunProperties.Underline = new Underline() { Val = UnderlineValues.Single };
            }

            // Set the caption superscript or subscript
            if (reportCaption.Font().FontSuperscript)
            {
                // Superscript takes precedence: when both flags are set, only superscript is
                // applied.
                captionText1.RunProperties.VerticalTextAlignment = new VerticalTextAlignment() { Val = VerticalPositionValues.Superscript };
            }
            else if (reportCaption.Font().FontSubscript)
            {
                captionText1.RunProperties.VerticalTextAlignment = new VerticalTextAlignment() { Val = VerticalPositionValues.Subscript };
            }

            if (reportCaption.Font().FontStrike)
            {
                captionText1.RunProperties.Strike = new Strike();
            }

            // A text color is written only when FontFore.A is false; otherwise the run gets no
            // Color element.
            if (!reportCaption.Font().FontFore.A)
            {
                captionText1.RunProperties.Color = new Color { Val = reportCaption.Font().FontFore.GetRGB() };
            }

            if (reportCaption.Font().FontShadow)
            {
                captionText1.RunProperties.Shadow = new Shadow();
            }

            //caption insert into table
            var captionAsString = reportCaption.Text;

            // Caption text is treated as HTML when its lower-cased form contains "<html>"; a null
            // caption skips this branch and goes to InsertText.
            if (captionAsString != null && captionAsString.ToLower().Contains("<html>"))
            {
                // A text component built from the caption font is passed to the HTML renderer as
                // the font source for the inserted content.
                DRAROVIOComponent textCompForFont = UtilityHelper.CreateTextCompForFont(reportCaption.Font());
                // The HTML insertion runs while holding the global mutex from ThreadLockHelper, so
                // callers that use that lock run this block one thread at a time.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    var elementProcessor = true;
                    // The temporary holder shares the WordDoc, Body and parts of docHolder but
                    // sets Root to the caption run and UseTracker to false, which leaves docHolder
                    // itself unchanged.
                    var tempDocHolder = new DocumentHolder(docHolder.FileName)
                    {
                        WordDoc = docHolder.WordDoc,
                        Body = docHolder.Body,
                        PartDoc = docHolder.PartDoc,
                        PartRoot = docHolder.PartRoot,
                        UseTracker = false,
                        Root = captionText1
                    };

                    // sectionId starts at 1 and is passed by ref; any value InsertHTML writes back
                    // is not used after the call.
                    Int32 sectionId = 1;

                    WordTextHTMLHelper.InsertHTML(captionAsString, -1, null, textCompForFont, reportDetails, null, ref elementProcessor, null, 0, tempDocHolder, paragraphInHeaderFooterCaption, renderLog, false, null, null, RegionType.NONE, false, ref sectionId, null, null, isPagination, msApps);
                }
            }
            else
            {
                InsertText(captionText1, captionAsString);

            }

            // Footnotes are attached after the caption content exists. They use the last Run
            // directly under the paragraph (null if there is none) and the section's
            // hasFootnoteArea flag.
            ProcessFootnote(reportCaption.Footnote, drarovioComponent, paragraphInHeaderFooterCaption, paragraphInHeaderFooterCaption.Elements<Run>().LastOrDefault(), false, docHolder, reportDetails, drarovioComponent.Section.hasFootnoteArea, renderLog, isPagination,regType, msApps);

            // Logging
            if (renderLog != null)
            {
                // The logged indent is calculatedLeftIndent, computed with regType, which can
                // differ from the RegionType.NONE value applied to the table.
                renderLog.LogCaption(drarovioComponent, drarovioCompStyle.ComponentFinalActualWidthTwips, hfType, calculatedLeftIndent, regType);
            }

            // The table is returned detached, so the caller must place it in the document.
            return table;
        }
    }
}
