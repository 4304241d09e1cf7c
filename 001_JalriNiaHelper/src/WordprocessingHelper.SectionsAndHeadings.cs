/*
 * Builds Word section breaks and a one-cell heading table for a report document with the Open XML
 * SDK. InsertMainSectionProperties appends a next-page break through InsertBasicSectionProperties,
 * which records each new SectionProperties in a SectionBreakTracker list, and then fills that
 * break in through UpdateMainSectionProperties. ProcessSectionBreaks later walks every tracked
 * break in order and applies either continuous-column or main settings to it.
 * FindTopLeftCellIndent and FindIndentForPPT read cell margins from a table to derive a left
 * offset and a width offset. CreatePrecedingHeading builds a fixed-layout heading table whose text
 * goes in either as HTML, inserted under a global lock, or as a plain run, and then attaches
 * footnotes and logs the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalriNia.Settings;
using JalriNia.Domain;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using JalriNia.Domain.RD;
using DocumentFormat.OpenXml.Wordprocessing;
using JalriNia.DAO;
using System.Drawing;
using JalriNia.Utility;
using HtmlAgilityPack;
using DocumentFormat.OpenXml.Validation;
using JalriNia.Domain.Layout;
using System.Web;
using System.Xml.Linq;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        public static DocumentFormat.OpenXml.OpenXmlElement InsertMainSectionProperties(DRAROVIOSection drarovioSec, MainDocumentPart partDoc, int pageNumRestart, bool lastOneInDoc, bool isShadow)
        {
            // The shadow pass keeps its own tracker list, so its breaks never mix with those of
            // the normal pass.
            List<SectionBreakTracker> SectionBreaks = isShadow ? drarovioSec.SectionBreaksShadow : drarovioSec.SectionBreaks;
            // Columns and gap are passed as -1 because next-page breaks take their layout from
            // UpdateMainSectionProperties, not from column settings, and checkAlreadyProps is
            // false so a new break is always created and tracked.
            OpenXmlElement retVal = InsertBasicSectionProperties(partDoc, SectionBreaks, CommonConstants.SectionBreakType.NEXT_PAGE, -1, -1, lastOneInDoc, false);
            // Last() is the break that was just added; a count of 1 tells the update that this is
            // the section's first break.
            UpdateMainSectionProperties(SectionBreaks.Last().SecProps, drarovioSec, pageNumRestart, SectionBreaks.Count == 1, isShadow);

            return retVal;
        }

        /// <summary>
        /// In WordprocessingML the properties of a non-final section sit in the pPr of that
        /// section's last paragraph, while the final section's sectPr is a direct child of body,
        /// which is why the two branches below differ.
        /// </summary>
        public static OpenXmlElement InsertBasicSectionProperties(MainDocumentPart partDoc, List<SectionBreakTracker> sectionBreaks, CommonConstants.SectionBreakType secType, int noCols, double colGapTwips,
            bool lastOneInDoc, bool checkAlreadyProps)
        {
            DocumentFormat.OpenXml.Wordprocessing.Body body = partDoc.Document.Body;

            OpenXmlElement lastNode = body.LastChild;

            // When asked to check, a trailing paragraph that already carries a sectPr is returned
            // as is, so no duplicate break is created and nothing is added to the tracker list.
            if (checkAlreadyProps && lastNode != null && lastNode is Paragraph)
            {
                DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties pPr = lastNode.GetFirstChild<ParagraphProperties>();

                if (pPr != null && pPr.SectionProperties != null)
                {
                    return lastNode;
                }
            }

            DocumentFormat.OpenXml.Wordprocessing.SectionProperties sectionProperties = new DocumentFormat.OpenXml.Wordprocessing.SectionProperties();

            // A null list still gets the break inserted, but it is not tracked, so
            // ProcessSectionBreaks will never update it.
            if (sectionBreaks != null)
            {
                sectionBreaks.Add(new SectionBreakTracker() { Type = secType, NoCols = noCols, ColGapTwips = colGapTwips, SecProps = sectionProperties });
            }

            if (lastOneInDoc)
            {
                // The body-level sectPr must come after content, so a small paragraph is added
                // first when the body is empty or ends with something other than a paragraph, such
                // as a table.
                if (lastNode == null || !(lastNode is Paragraph))
                {
                    Paragraph lastPara = GetSmallParagraph();
                    body.AppendChild(lastPara);
                }

                body.AppendChild(sectionProperties);
                // For the final section the returned node is the sectPr itself, not a paragraph.
                lastNode = sectionProperties;
            }
            else
            {
                if (lastNode == null || !(lastNode is Paragraph))
                {
                    Paragraph lastPara = GetSmallParagraph();
                    // Append the new paragraph.
                    lastPara.ParagraphProperties.SectionProperties = sectionProperties;
                    // The returned node here is the newly added break paragraph.
                    lastNode = body.AppendChild(lastPara);
                }
                else
                {
                    // The break goes on a new paragraph appended after the existing one, and its
                    // pPr is cloned so the break paragraph keeps the same formatting. The returned
                    // lastNode stays the earlier paragraph, not the new one.
                    Paragraph para = lastNode as Paragraph;
                    Paragraph newPara = new JALVOROParagraph();

                    if (para.ParagraphProperties == null)
                    {
                        newPara.ParagraphProperties = new ParagraphProperties();
                    }
                    else
                    {
                        newPara.ParagraphProperties = (DocumentFormat.OpenXml.Wordprocessing.ParagraphProperties)para.ParagraphProperties.CloneNode(true);
                    }

                    // The cloned paragraph-mark properties may carry Vanish; it is removed so the
                    // mark that carries the section break is not hidden.
                    if (newPara.ParagraphProperties.ParagraphMarkRunProperties != null)
                    {
                        DocumentFormat.OpenXml.Wordprocessing.Vanish vanish = newPara.ParagraphProperties.ParagraphMarkRunProperties.GetFirstChild<Vanish>();

                        if (vanish != null)
                        {
                            vanish.Remove();
                        }
                    }

                    newPara.ParagraphProperties.SectionProperties = sectionProperties;
                    body.AppendChild(newPara);
                }
            }

            return lastNode;
        }

        /// <summary>
        /// Breaks are visited in insertion order; only the first one (i == 0) is flagged as the
        /// section start, matching the Count == 1 test in InsertMainSectionProperties.
        /// </summary>
        public static void ProcessSectionBreaks(List<SectionBreakTracker> sectionBreaks, DRAROVIOSection drarovioSec, MainDocumentPart partDoc, int pageNumRestart, bool isShadow)
        {
            for (int i = 0; i < sectionBreaks.Count; i++)
            {
                SectionProperties secProps = sectionBreaks[i].SecProps;

                // Continuous breaks reuse the column count and gap recorded when they were
                // tracked; every other type gets the main page settings.
                if (sectionBreaks[i].Type == CommonConstants.SectionBreakType.CONTINUOUS)
                {
                    UpdateSectionProperties(secProps, drarovioSec, sectionBreaks[i].NoCols, sectionBreaks[i].ColGapTwips, pageNumRestart, 
                        i == 0, isShadow);
                }
                else
                {
                    UpdateMainSectionProperties(secProps, drarovioSec, pageNumRestart, i == 0, isShadow);
                }
            }
        }

        /// <summary>
        /// Returns the left margin of the first cell in the first row, in the units stored in the
        /// attribute, or 0 when the row, the cell or any margin element is missing.
        /// </summary>
        public static double FindTopLeftCellIndent(Table tbl)
        {
            double topLeftTwips = 0;
            TableRow tableRow = tbl.GetFirstChild<TableRow>();

            if (tableRow != null)
            {
                TableCell tc_topLeft = tableRow.GetFirstChild<TableCell>();

                if (tc_topLeft != null)
                {
                    if (tc_topLeft.TableCellProperties != null && tc_topLeft.TableCellProperties.TableCellMargin != null &&
                        tc_topLeft.TableCellProperties.TableCellMargin.LeftMargin != null && tc_topLeft.TableCellProperties.TableCellMargin.LeftMargin.Width != null)
                    {
                        String width = tc_topLeft.TableCellProperties.TableCellMargin.LeftMargin.Width;

                        if (width != null)
                        {
                            topLeftTwips = Double.Parse(width);
                        }
                    }
                }
            }

            return topLeftTwips;
        }

        /// <summary>
        /// Scans row margins to find the widest left and right cell margins, seeded with maxLIn and
        /// maxRIn. Example: maxLIn = 0, maxRIn = 0, topLeft = 100, a second row with a left margin
        /// of 150, and right margins of 80 and 120 give maxLOut = 150, maxROut = 120, leftOffset =
        /// 100 − 150 = −50 and widthOffset = 150 + 120 = 270.
        /// </summary>
        public static void FindIndentForPPT(Table tbl, double topLeftTwips, out double leftOffsetTwips, out double widthOffsetTwips, 
            double maxLIn, double maxRIn, out double maxLOut, out double maxROut)
        {
            leftOffsetTwips = maxLIn;
            widthOffsetTwips = maxRIn;

            maxLOut = 0;
            maxROut = 0;
            int rowIndex = 0;

            foreach (TableRow tableRow in tbl.Elements<TableRow>())
            {
                // The first row's left margin is skipped here because the caller supplies it
                // separately as topLeftTwips.
                if (rowIndex != 0)
                {
                    // Left max
                    TableCell tc_Left = tableRow.Elements<TableCell>().FirstOrDefault();

                    if (tc_Left != null)
                    {
                        if (tc_Left.TableCellProperties != null && tc_Left.TableCellProperties.TableCellMargin != null &&
                            tc_Left.TableCellProperties.TableCellMargin.LeftMargin != null && tc_Left.TableCellProperties.TableCellMargin.LeftMargin.Width != null)
                        {
                            String width = tc_Left.TableCellProperties.TableCellMargin.LeftMargin.Width;

                            if (width != null)
                            {
                                // maxLOut serves only as scratch for the current row's value until
                                // it is overwritten below.
                                maxLOut = Double.Parse(width);

                                if (maxLOut > leftOffsetTwips)
                                {
                                    leftOffsetTwips = maxLOut;
                                }
                            }
                        }
                    }
                }

                // Right max
                TableCell tc_Right = tableRow.Elements<TableCell>().LastOrDefault();

                if (tc_Right != null)
                {
                    if (tc_Right.TableCellProperties != null && tc_Right.TableCellProperties.TableCellMargin != null &&
                        tc_Right.TableCellProperties.TableCellMargin.RightMargin != null && tc_Right.TableCellProperties.TableCellMargin.RightMargin.Width != null)
                    {
                        String width = tc_Right.TableCellProperties.TableCellMargin.RightMargin.Width;

                        if (width != null)
                        {
                            maxROut = Double.Parse(width);

                            if (maxROut > widthOffsetTwips)
                            {
                                widthOffsetTwips = maxROut;
                            }
                        }
                    }
                }

                rowIndex++;
            }

            maxLOut = leftOffsetTwips;
            maxROut = widthOffsetTwips;

            // The left offset is how far the top-left margin falls short of the widest left
            // margin, clamped so that it is never positive.
            leftOffsetTwips = topLeftTwips - maxLOut;
            
            if (leftOffsetTwips > 0)
            {
                leftOffsetTwips = 0;
            }

            // The left total used for the width is the larger of the top-left margin and the
            // widest other left margin.
            if (topLeftTwips > maxLOut)
            {
                maxLOut = topLeftTwips;
            }

            widthOffsetTwips = maxLOut + maxROut;
        }

        /// <summary>
        /// Builds a one-row, one-cell table that holds the component's preceding heading. The table
        /// is returned without being added to the document here.
        /// </summary>
        public static Table CreatePrecedingHeading(DRAROVIOComponent drarovioComponent, DocumentHolder docHolder, ReportDetails reportDetails, 
            CommonConstants.RegionType regType, string hfType, bool isPagination, string continuedText, RenderLogHelper.RenderLog renderLog, OfficeApps msApps)
        {
            DRAROVIOComponentStyle componentStyle = drarovioComponent.ComponentStyle;
            DRAROVIOHeading precHeading = componentStyle.PrecedingHeading;
            double precedingHeadingHeight = -1;

            Table table = new Table();

            TableProperties tblProperties = table.AppendChild(new TableProperties());

            // Auto width 0 with fixed layout leaves the actual width to the grid column and the
            // cell width, both set to PHWidthTwips.
            TableWidth tableWidth = new TableWidth() { Width = "0", Type = TableWidthUnitValues.Auto };
            tblProperties.TableWidth = tableWidth;

            // The table-level fill is set only when FontBG.A is false; the cell below uses the
            // same test and falls back to "auto".
            if (!precHeading.Font().FontBG.A)
            {
                tblProperties.Shading = new Shading() { Val = ShadingPatternValues.Clear, Color = "auto", Fill = precHeading.Font().FontBG.GetRGB() };
            }

            // indents
            double finalWidth = componentStyle.ComponentFinalAvailableWidthTwips + componentStyle.ComponentLIndTwips + componentStyle.ComponentRIndTwips;

            double actualLeftIndent = UtilityHelper.CalculateTableLeftIndent(componentStyle.ComponentAlignment, 
                finalWidth, componentStyle.PHWidthTwips, componentStyle.ComponentLIndTwips, componentStyle.ComponentRIndTwips,
                0, regType, isPagination);

            double renderLeftIndent = actualLeftIndent;

            // When logging, the rendered indent is computed as if for the Main region, while
            // actualLeftIndent for the requested region is what gets logged.
            if (renderLog != null)
            {
                renderLeftIndent = UtilityHelper.CalculateTableLeftIndent(componentStyle.ComponentAlignment, 
                    finalWidth, componentStyle.PHWidthTwips, componentStyle.ComponentLIndTwips, componentStyle.ComponentRIndTwips,
                    0, CommonConstants.RegionType.Main, isPagination);
            }

            tblProperties.TableJustification = new TableJustification() { Val = TableRowAlignmentValues.Left };
            tblProperties.TableIndentation = new TableIndentation() { Width = (int)renderLeftIndent, Type = TableWidthUnitValues.Dxa };

            tblProperties.TableLayout = new TableLayout() { Type = TableLayoutValues.Fixed };
            // Left and right cell margins are zero, so horizontal spacing comes only from the
            // paragraph indentation set further down; top and bottom come from the heading's
            // IndTp/IndBm values.
            tblProperties.TableCellMarginDefault = new TableCellMarginDefault(
                new TopMargin() { Width = ((long)precHeading.IndTpTwips).ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellLeftMargin() { Width = (short)0, Type = TableWidthValues.Dxa },
                new BottomMargin() { Width = ((long)precHeading.IndBmTwips).ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellRightMargin() { Width = (short)0, Type = TableWidthValues.Dxa });

            table.AppendChild<TableGrid>(new TableGrid(
                new GridColumn() { Width = ((long)componentStyle.PHWidthTwips).ToString() }));

            TableRow tr = table.AppendChild(new TableRow());

            // Only "Fixed" gives the row an exact height; otherwise the row sizes to its content
            // and the logged height stays -1.
            if (precHeading.HtType == "Fixed")
            {
                tr.AppendChild(new TableRowProperties(
                    new TableRowHeight() { Val = (uint)precHeading.HtTwips, HeightType = HeightRuleValues.Exact }));

                precedingHeadingHeight = precHeading.HtTwips;
            }

            TableCell tc = tr.AppendChild(new TableCell());

            tc.TableCellProperties = new TableCellProperties(
                new TableCellWidth() { Width = ((long)componentStyle.PHWidthTwips).ToString(), Type = TableWidthUnitValues.Dxa },
                new TableCellVerticalAlignment() { Val = GetVerticalAlignment(precHeading.VAlign) });

            tc.TableCellProperties.TableCellBorders = GetCellBorders(precHeading.BRTop(), precHeading.BRLeft(), 
                precHeading.BRBottom(), precHeading.BRRight());
            tc.TableCellProperties.Shading = new Shading() { Val = ShadingPatternValues.Clear, Color = "auto", 
                Fill = precHeading.Font().FontBG.A ? "auto" : precHeading.Font().FontBG.GetRGB() };

            JALVOROParagraph para = tc.AppendChild<JALVOROParagraph>(new JALVOROParagraph());
            ParagraphProperties paragraphProperties = new ParagraphProperties();

            // KeepNext keeps the heading on the same page as whatever follows it.
            paragraphProperties.KeepNext = new KeepNext() { };
            paragraphProperties.Indentation = new Indentation() { Left = ((int)precHeading.IndLtTwips).ToString(), Right = ((int)precHeading.IndRtTwips).ToString() };
            paragraphProperties.Justification = new Justification() { Val = GetJustification(precHeading.HAlign) };
            paragraphProperties.ParagraphMarkRunProperties = CreateParagraphMarkRunProperties(precHeading.Font(), ref DUMMY, true, reportDetails);

            para.ParagraphProperties = paragraphProperties;

            // Any line-spacing type other than "Single" is written as exact spacing of
            // LnSpValTwips.
            if (precHeading.LnSpType != "Single")
            {
                para.ParagraphProperties.SpacingBetweenLines = new SpacingBetweenLines() { Line = precHeading.LnSpValTwips.ToString(), LineRule = LineSpacingRuleValues.Exact };
            }

            String str = precHeading.Text;
            // HTML is detected by a case-insensitive search for "<html>" anywhere in the text.
            if(str != null && str.ToLower().Contains("<html>"))
            {
                if (continuedText != null && continuedText != "")
                {
                    // The continued text goes just before the last closing tag, for example
                    // "<html>Sales</html>" with "(cont.)" becomes "<html>Sales (cont.)</html>".
                    str = str.Insert(str.ToLower().LastIndexOf("</html>", StringComparison.CurrentCultureIgnoreCase), " " + continuedText);
                }

                Run run = new Run(); 
                // str is passed by ref, so later steps use whatever text this call leaves in it.
                run.RunProperties = CreateRunProperties(precHeading.Font(), ref str, true);
                
                Run curRun = run;

                if (precHeading.Font().HasAdvancedSettings)
                {
                    OpenXMLHelper.AppendAdvancedFontSettings(curRun, reportDetails, precHeading.Font().OriginalFontName);
                }

                para.AppendChild<Run>(curRun);
                DRAROVIOComponent txtComp = UtilityHelper.CreateTextCompForFont(precHeading.Font());

                // InsertHTML calls are serialized across threads on the shared global mutex.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    bool isPrecHeading = true;
                    // The temporary holder shares the same document parts but turns the tracker
                    // off and roots insertion at curRun, so the HTML lands beside this run without
                    // touching the main holder's tracker.
                    DocumentHolder tempDocHolder = new DocumentHolder(docHolder.FileName);
                    tempDocHolder.WordDoc = docHolder.WordDoc;
                    tempDocHolder.Body = docHolder.Body;
                    tempDocHolder.PartDoc = docHolder.PartDoc;
                    tempDocHolder.PartRoot = docHolder.PartRoot;
                    tempDocHolder.UseTracker = false;            
                    tempDocHolder.Root = curRun;
                    int picCounter = 1;
                    WordTextHTMLHelper.InsertHTML(str, -1, null, txtComp, reportDetails, null, 
                        ref isPrecHeading, null, 0, tempDocHolder, para, renderLog, false, null, null, CommonConstants.RegionType.Main, false, ref picCounter, null, null, isPagination,
						msApps);
                }
            }
            else
            {
                // Plain text gets the continued text appended after a single space.
                if (continuedText != null && continuedText != "")
                {
                    str = str + " " + continuedText;
                }

                Run run = new Run();
                run.RunProperties = CreateRunProperties(precHeading.Font(), ref str, true);
                
                Run curRun = run;

                if (precHeading.Font().HasAdvancedSettings)
                {
                    OpenXMLHelper.AppendAdvancedFontSettings(curRun, reportDetails, precHeading.Font().OriginalFontName);
                }

                InsertText(curRun, str);

                para.AppendChild<Run>(curRun);
            }

            // The footnote attaches to the paragraph's last run, which after HTML insertion may be
            // a run that InsertHTML added rather than curRun.
            ProcessFootnote(precHeading.Footnote, drarovioComponent, para, para.Elements<Run>().LastOrDefault(), false, docHolder, 
                reportDetails, drarovioComponent.Section.hasFootnoteArea, renderLog, isPagination, regType, msApps);

            if (docHolder.GetTracker() != null && para != null)
            {
                // The tracker is pointed at the heading paragraph so later tracked insertions
                // refer to it.
                docHolder.Tracker.Paragraph = para;
            }

            if (renderLog != null)
            {
                // The log receives the region-specific indent, the heading height (-1 unless
                // fixed) and whether continued text was added.
                renderLog.LogPrecedingHeading(drarovioComponent, componentStyle.PHWidthTwips, precedingHeadingHeight,
                    hfType, actualLeftIndent, (continuedText != null && continuedText != ""), regType);
            }

            return table;
        }
    }
}
