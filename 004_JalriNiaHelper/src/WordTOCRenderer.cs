/*
 * Writes a table of contents into a Word document as plain paragraphs, one per TOC entry in
 * reportDetails.TOCProperties that has output text. RenderTOC drives the loop.
 * InsertDefaultParagraph builds each paragraph's indents, tab stops, keep rules and spacing from
 * the TOC style plus the entry level's overrides. InsertDefaultRun and GetDefaultRun build run
 * fonts the same way and may rewrite the run text for font case. "$ts$" markers become tab
 * characters, and a trailing tab plus a PAGEREF field to the entry's bookmark is added unless
 * HidePageNum is set. The ref flag doneToc makes the TC code go in at most once.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Settings;
using JalriNia.SubstitutionVar;
using JalriNia.Utility;
using System.Linq;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;

using log4net;

namespace JalriNia.Helper {
    public static class WordTOCRenderer {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Do some styling on the TOCs.
        /// </summary>
        public static void RenderTOC(DRAROVIOComponent drarovioTOCComp, WordprocessingHelper.DocumentHolder docHolder, List<ReportSpace> spaceList, ReportDetails reportDetails, TOCEntry tocEntry, ref bool doneToc, CommonConstants.RegionType regType, string hfType, RenderLogHelper.RenderLog renderLog, OfficeApps msApps) {
            // Entries whose TOCTextOutput is null or empty are dropped first, so isFirst and
            // isLast below refer to positions in this filtered list.
            var tocEntries = (from t in reportDetails.TOCProperties.TOCEntries
                              where t.TOCTextOutput != null && t.TOCTextOutput != ""
                              select t).ToList();
            VRSTOCStyle drarovioTOCStyle = (VRSTOCStyle)drarovioTOCComp.ComponentStyle;

            if (drarovioTOCComp.ComponentStyle.PrecedingHeading.Show) {
                // The preceding heading table goes in before any entry; InsertTable also receives
                // doneToc by ref.
                Table phTable = WordprocessingHelper.CreatePrecedingHeading(drarovioTOCComp, docHolder, reportDetails, regType, hfType, false, null, renderLog, msApps);
                WordprocessingHelper.InsertTable(docHolder, null, phTable, null, ref doneToc, tocEntry, renderLog);
            }
            // renderLog is optional; when present, the component is logged and a start mark is
            // placed before the TOC paragraphs.
            if (renderLog != null) {
                renderLog.LogComponent(drarovioTOCComp, null, -1d, drarovioTOCStyle.ComponentActualWidthTwips, drarovioTOCStyle.Default.LIndTwips,
                    0d, 0d, 0d, 0d, 0d, null, 1, hfType, regType);
                WordprocessingHelper.InsertRenderLogStartMark(docHolder.Root, renderLog);
            }

            for (int i = 0; i < tocEntries.Count; i++) {
                TOCEntry tEntry = tocEntries[i];
                Paragraph para;
                Run run;
                TOCLevel toLevel = tEntry.Level;
                bool isFirst = (i == 0);
                bool isLast = (i == (tocEntries.Count - 1));
                // Every paragraph takes its right tab position from spaceList[0], so the list must
                // have at least one element whenever there are entries.
                para = InsertDefaultParagraph(toLevel, isFirst, isLast, drarovioTOCStyle, docHolder.Root, spaceList[0], reportDetails);
                if (!doneToc) {
                    // The TC code is attached to the first paragraph written while doneToc is
                    // still false.
                    WordprocessingHelper.InsertTCCode(para, drarovioTOCComp.ComponentStyle.TOCEntry, docHolder);
                    doneToc = true; // Only the first para needs the TC
                }
                if (docHolder.Tracker != null && para != null) {
                    docHolder.Tracker.Paragraph = para;
                }
                string tocText = tEntry.TOCTextOutput;
                int markPos = 0;
                // Splits the text at each "$ts$" into text runs separated by tab runs. For
                // "A$ts$B", the mark is found at 1, giving run "A", a tab run and markPos 5; no
                // further mark is found, so nextMark becomes 6, giving run "B" and markPos 10,
                // which ends the loop. A text ending in "$ts$" ends with a tab run, and one
                // starting with it begins with an empty run.
                while (markPos < tocText.Length) {
                    int nextMark = tocText.IndexOf("$ts$", markPos);
                    bool foundTab;
                    if (nextMark == -1) {
                        nextMark = tocText.Length;
                        foundTab = false;
                    } else {
                        foundTab = true;
                    }
                    string text = tocText.Substring(markPos, nextMark - markPos);
                    run = InsertDefaultRun(toLevel, drarovioTOCStyle, para, ref text, reportDetails);
                    WordprocessingHelper.InsertText(run, text);
                    if (foundTab) {
                        TabChar tab = new TabChar();
                        // Setting text to null makes GetDefaultRun skip case conversion, so this
                        // run carries only the tab.
                        text = null;
                        run = InsertDefaultRun(toLevel, drarovioTOCStyle, para, ref text, reportDetails);
                        run.AppendChild(tab);
                    }
                    markPos = nextMark + 4;
                }
                // The page number follows a tab, which the right-aligned last tab stop with its
                // leader pushes to the right edge.
                if (!tEntry.HidePageNum) {
                    TabChar tab = new TabChar();
                    string text = null;
                    run = InsertDefaultRun(toLevel, drarovioTOCStyle, para, ref text, reportDetails);
                    run.AppendChild(tab);

                    run = InsertDefaultRun(toLevel, drarovioTOCStyle, para, ref text, reportDetails);
                    // reportDetails is passed to the PAGEREF helper except in subreport regions,
                    // where null is passed.
                    WordprocessingHelper.InsertPAGEREFCode(run, tEntry.BookmarkText,
                        (docHolder.RegionType != CommonConstants.RegionType.Subreport) ? reportDetails : null);
                }
            }
        }

        /// <summary>Inserts the default paragraph.</summary>
        ///
        /// <param name="isFirst">   True if first. </param>
        /// <param name="isLast">    True if last. </param>
        private static Paragraph InsertDefaultParagraph(TOCLevel toLevel, bool isFirst, bool isLast, VRSTOCStyle drarovioTOCStyle,
                OpenXmlElement root, ReportSpace space, ReportDetails reportdetails) {
            // Set paragraph default attributes
            VRSTOCDefault drarovioTOCDefault = drarovioTOCStyle.Default;
            // The right tab stop sits at the space width minus the right indent; a width of 9360
            // twips with a right indent of 360 puts it at 9000.
            int lastTab = (int)(space.WidthTwips - drarovioTOCDefault.RIndTwips);
            double LI = drarovioTOCDefault.LIndTwips;

            // Override paragraph attributes
            if (toLevel.overrides.ContainsKey(TOCLevel.LeftIndTwips)) {
                // Override values are strings and are parsed with double.Parse under the current
                // culture, so a non-numeric value throws here.
                LI = double.Parse(toLevel.overrides[TOCLevel.LeftIndTwips]);
            }

            // Override font attributes
            string fontColor = null;
            // The null fontColor fills GetDefaultRun's runText slot, so no case conversion runs;
            // only the built RunProperties are used, copied as the paragraph mark's properties.
            Run defaultRun = GetDefaultRun(toLevel, drarovioTOCStyle, ref fontColor, reportdetails);

            // Make paragraph
            OpenXmlElement parent = root;
            Paragraph para = parent.AppendChild(
                new WordprocessingHelper.JALVOROParagraph {
                    ParagraphProperties = new ParagraphProperties {
                        Indentation =
                            new Indentation {
                                Right = ((int)drarovioTOCDefault.RIndTwips).ToString(),
                                Left = ((int)LI).ToString()
                            },
                        Justification = new Justification { Val = WordprocessingHelper.GetJustification(drarovioTOCDefault.Align) },
                        Tabs = new Tabs(),
                        ParagraphMarkRunProperties = new ParagraphMarkRunProperties(defaultRun.RunProperties.OuterXml)
                    }
                });
            // Level tab overrides become left tab stops, in list order, ahead of the final right
            // tab stop.
            if (toLevel.tabOverrides.Count > 0) {
                foreach (double tabOverride in toLevel.tabOverrides) {
                    double tab = (double)tabOverride;
                    para.ParagraphProperties.Tabs.AppendChild(new TabStop {
                        Val = TabStopValues.Left,
                        Leader = TabStopLeaderCharValues.None,
                        Position = (int)tab
                    });
                }
            }
            // Add last tab because the doc default may not be set right
            para.ParagraphProperties.Tabs.AppendChild(new TabStop {
                Val = TabStopValues.Right,
                Leader = WordprocessingHelper.GetTabLeader(drarovioTOCDefault.TabLd),
                Position = lastTab
            });

            // KeepNext ties each paragraph to the next; the last one is left out so the chain
            // stops at the end of the TOC.
            if (drarovioTOCDefault.Nxt && !isLast) {
                para.ParagraphProperties.KeepNext = new KeepNext();
            }

            if (drarovioTOCDefault.Tog) {
                para.ParagraphProperties.KeepLines = new KeepLines();
            }

            // With PgBrk set, only the first entry gets a page break before it.
            if (drarovioTOCDefault.PgBrk) {
                if (isFirst) {
                    para.ParagraphProperties.PageBreakBefore = new PageBreakBefore();
                }
            }
            // Always do vertical spacing
            double SP = drarovioTOCDefault.SpBfrTwips;
            double SA = drarovioTOCDefault.SpAftTwips;
            // Level overrides replace the style's space before and after, both in twips.
            if (toLevel.overrides.ContainsKey(TOCLevel.SPAboveTwips)) {
                SP = double.Parse(toLevel.overrides[TOCLevel.SPAboveTwips]);
            }
            if (toLevel.overrides.ContainsKey(TOCLevel.SPBelowTwips)) {
                SA = double.Parse(toLevel.overrides[TOCLevel.SPBelowTwips]);
            }
            para.ParagraphProperties.SpacingBetweenLines =
                new SpacingBetweenLines {
                    Before = SP.ToString(),
                    After = SA.ToString()
                };
            // With the Exact rule, line height is fixed at GapTwips whatever the font size, so a
            // large level font can be clipped.
            para.ParagraphProperties.SpacingBetweenLines.Line = drarovioTOCDefault.GapTwips.ToString();
            para.ParagraphProperties.SpacingBetweenLines.LineRule = LineSpacingRuleValues.Exact;

            return para;
        }

        /// <summary>Inserts the default run.</summary>
        private static Run InsertDefaultRun(TOCLevel tocLevel, VRSTOCStyle drarovioTOCStyle,
                Paragraph para, ref string runText, ReportDetails reportDetails) {
            return para.AppendChild(GetDefaultRun(tocLevel, drarovioTOCStyle, ref runText, reportDetails));
        }

        /// <summary>Gets the default run.</summary>
        private static Run GetDefaultRun(TOCLevel tocLevel, VRSTOCStyle drarovioTOCStyle,
                ref string runText, ReportDetails reportDetails) {
            VRSTOCDefault drarovioTOCDefault = drarovioTOCStyle.Default;
            // The level may override the point size; Word stores sizes in half points, so 11 pt is
            // written as 22.
            double FS = drarovioTOCDefault.Font.FontSize;
            if (tocLevel.overrides.ContainsKey(TOCLevel.FontSize)) {
                FS = double.Parse(tocLevel.overrides[TOCLevel.FontSize]);
            }
            // Create run with correct override attribs
            Run run = new Run();
            run.RunProperties = new RunProperties {
                RunFonts = new RunFonts {
                    Ascii = drarovioTOCDefault.Font.FontName,
                    HighAnsi = drarovioTOCDefault.Font.FontName,
                    ComplexScript = drarovioTOCDefault.Font.FontName,
                    EastAsia = drarovioTOCDefault.Font.FontName
                },
                FontSize = new FontSize { Val = MeasureConverter.PointsToHalfPoints(FS).ToString() },
                FontSizeComplexScript = new FontSizeComplexScript { Val = MeasureConverter.PointsToHalfPoints(FS).ToString() }
            };
            if (drarovioTOCDefault.Font.HasAdvancedSettings) { run.AppendAdvancedFontSettings(reportDetails, drarovioTOCDefault.Font.OriginalFontName); }
            bool bo = drarovioTOCDefault.Font.FontBold;
            bool it = drarovioTOCDefault.Font.FontItalic;
            bool ul = drarovioTOCDefault.Font.FontUnderline;
            bool ss = drarovioTOCDefault.Font.FontSuperscript;
            bool su = drarovioTOCDefault.Font.FontSubscript;
            bool sk = drarovioTOCDefault.Font.FontStrike;

            string fontColor = drarovioTOCDefault.Font.FontFore.GetRGB();
            // For these effects the presence of the override key alone switches the effect on,
            // whatever its value, and overrides can never switch a style effect off; only RGB uses
            // the stored value.
            if (tocLevel.overrides.ContainsKey(TOCLevel.Bold)) {
                bo = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Italic)) {
                it = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Underline)) {
                ul = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Superscript)) {
                ss = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Subscript)) {
                su = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Strike)) {
                sk = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.RGB)) {
                fontColor = tocLevel.overrides[TOCLevel.RGB];
            }
            if (bo) {
                run.RunProperties.Bold = new Bold();
                run.RunProperties.BoldComplexScript = new BoldComplexScript();
            }
            if (it) {
                run.RunProperties.Italic = new Italic();
                run.RunProperties.ItalicComplexScript = new ItalicComplexScript();
            }
            if (ul) {
                run.RunProperties.Underline = new Underline { Val = UnderlineValues.Single };
            }
            // When both are set, superscript wins and subscript is ignored.
            if (ss) {
                run.RunProperties.VerticalTextAlignment = new VerticalTextAlignment { Val = VerticalPositionValues.Superscript };
            } else if (su) {
                run.RunProperties.VerticalTextAlignment = new VerticalTextAlignment { Val = VerticalPositionValues.Subscript };
            }
            if (sk) {
                run.RunProperties.Strike = new Strike();
            }
            // The color is written only when the foreground's A flag is false; the same A test
            // governs the background shading below.
            if (!drarovioTOCDefault.Font.FontFore.A) {
                run.RunProperties.Color = new Color { Val = fontColor };
            }
            // wtih docx need to set background color with shading rather than highlight color
            if (!drarovioTOCDefault.Font.FontBG.A) {
                run.RunProperties.Shading = new Shading { Val = ShadingPatternValues.Clear, Color = "auto", Fill = drarovioTOCDefault.Font.FontBG.GetRGB() };
            }
            if (drarovioTOCDefault.Font.FontShadow) {
                run.RunProperties.Shadow = new Shadow();
            }
            // UpperCase and SmallCaps are applied as run properties, while LowerCase, SentenceCase
            // and TitleCase rewrite runText through the ref parameter, so they affect only text
            // the caller passes in; null or empty text is left as is.
            if (drarovioTOCDefault.Font.FontCase.Equals("UpperCase")) {
                run.RunProperties.Caps = new Caps { Val = true };
            } else if (drarovioTOCDefault.Font.FontCase.Equals("LowerCase")) {
                if (runText != null && runText != "") {
                    runText = runText.ToLower();
                }
            } else if (drarovioTOCDefault.Font.FontCase.Equals("SentenceCase")) {
                if (runText != null && runText != "") {
                    runText = runText.ConvertToSentenceCase();
                }
            } else if (drarovioTOCDefault.Font.FontCase.Equals("SmallCaps")) {
                run.RunProperties.SmallCaps = new SmallCaps { Val = true };
            } else if (drarovioTOCDefault.Font.FontCase.Equals("TitleCase") ||
                       drarovioTOCDefault.Font.FontCase.Equals("TitleCaseSmallCaps")) {
                // ToTitleCase uses the current thread culture and leaves words that are entirely
                // upper case unchanged; TitleCaseSmallCaps also adds small caps.
                TextInfo myTI = Thread.CurrentThread.CurrentCulture.TextInfo;
                if (runText != null && runText != "") {
                    runText = myTI.ToTitleCase(runText);
                }
                if (drarovioTOCDefault.Font.FontCase.Equals("TitleCaseSmallCaps")) {
                    run.RunProperties.SmallCaps = new SmallCaps { Val = true };
                }
            }
            return run;
        }
    }
}
