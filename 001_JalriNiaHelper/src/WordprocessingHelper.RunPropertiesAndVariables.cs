/*
 * Builds WordprocessingML run formatting from a font description and rewrites text runs in a
 * document tree. CreateRunProperties turns font flags into a RunProperties element and may also
 * rewrite the caller's text for some case modes. CreateParagraphMarkRunProperties reuses its
 * result. ReplaceSystemVariables and SetTextDirection scan Text elements in the same way, taking
 * either every descendant of root or only the siblings after lastSibling. Each matching Text is
 * removed, its parent Run is cloned once per parsed piece, the clones are chained in order after
 * the original, and the original run is then deleted.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;

using log4net;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.DAO;
using JalriNia.Utility;

using static JalriNia.Settings.CommonConstants;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// runText is passed by ref because the LowerCase, SentenceCase and TitleCase modes change
        /// the text itself, while UpperCase and SmallCaps only add a property. Null or empty text
        /// is never rewritten.
        /// </summary>
        public static RunProperties CreateRunProperties(DRAROVIOFont drarovioFont, ref string runText, bool ignoreBG, ReportDetails reportDetails)
        {
            // The same face is set for the ASCII, high-ANSI, complex-script and East Asian slots
            // so it applies to every character range. sz and szCs are measured in half-points in
            // WordprocessingML, so a 10-point font should come out as "20".
            RunProperties rp = new RunProperties
                    (
                        new RunFonts()
                        {
                            Ascii = drarovioFont.FontName,
                            HighAnsi = drarovioFont.FontName,
                            ComplexScript = drarovioFont.FontName,
                            EastAsia = drarovioFont.FontName
                        },
                        new FontSize()
                        {
                            Val = MeasureConverter.PointsToHalfPoints(drarovioFont.FontSize).ToString()
                        },
                        new FontSizeComplexScript()
                        {
                            Val = MeasureConverter.PointsToHalfPoints(drarovioFont.FontSize).ToString()
                        }
                    );
            // Advanced settings are added only when reportDetails is given, and they are looked up
            // by OriginalFontName rather than FontName.
            if (reportDetails != null)
                OpenXMLHelper.AppendAdvancedFontSettings(rp, reportDetails, drarovioFont.OriginalFontName);
            // Bold and italic also set their complex-script variants, so right-to-left and
            // complex-script text is formatted too.
            if (drarovioFont.FontBold)
            {
                rp.Bold = new Bold();
                rp.BoldComplexScript = new BoldComplexScript();
            }
            if (drarovioFont.FontItalic)
            {
                rp.Italic = new Italic();
                rp.ItalicComplexScript = new ItalicComplexScript();
            }
            if (drarovioFont.FontUnderline)
            {
                rp.Underline = new Underline() { Val = new EnumValue<UnderlineValues>(UnderlineValues.Single) };
            }

            // The else-if makes superscript win when both superscript and subscript are set.
            if (drarovioFont.FontSuperscript)
                rp.VerticalTextAlignment = new VerticalTextAlignment() { Val = new EnumValue<VerticalPositionValues>(VerticalPositionValues.Superscript) };
            else if (drarovioFont.FontSubscript)
                rp.VerticalTextAlignment = new VerticalTextAlignment() { Val = new EnumValue<VerticalPositionValues>(VerticalPositionValues.Subscript) };
            if (drarovioFont.FontStrike)
            {
                rp.Strike = new Strike();
            }
            // When FontFore.A is set, no Color element is written and the run keeps its inherited
            // colour.
            if (!drarovioFont.FontFore.A)
            {
                rp.Color = new Color() { Val = drarovioFont.FontFore.GetRGB() };
            }
            // ignoreBG suppresses the background entirely. Otherwise a Clear pattern with Fill
            // gives a solid background in the FontBG colour.
            if (!ignoreBG && drarovioFont.FontBG != null)
            {
                if (!drarovioFont.FontBG.A)
                {
                    rp.Shading = new Shading()
                    {
                        Val = ShadingPatternValues.Clear,
                        Color = "auto",
                        Fill = drarovioFont.FontBG.GetRGB()
                    };
                }
            }
            if (drarovioFont.FontShadow)
            {
                rp.Shadow = new Shadow();
            }
            // FontCase is compared case-sensitively. Any value not listed leaves both the text and
            // the properties unchanged.
            if (drarovioFont.FontCase.Equals("UpperCase"))
            {
                rp.Caps = new Caps() { Val = true };
            }
            else if (drarovioFont.FontCase.Equals("LowerCase"))
            {
                if (runText != null && runText != "")
                {
                    runText = runText.ToLower();
                }
            }
            else if (drarovioFont.FontCase.Equals("SentenceCase"))
            {
                if (runText != null && runText != "")
                {
                    runText = runText.ConvertToSentenceCase();
                }
            }
            else if (drarovioFont.FontCase.Equals("SmallCaps"))
            {
                rp.SmallCaps = new SmallCaps() { Val = true };
            }
            else if (drarovioFont.FontCase.Equals("TitleCase") || drarovioFont.FontCase.Equals("TitleCaseSmallCaps"))
            {
                //Turn on title caps
                TextInfo textInfo = Thread.CurrentThread.CurrentCulture.TextInfo;
                // ToTitleCase follows the current thread culture and leaves words that are
                // entirely uppercase as they are, so "quarterly REPORT" becomes "Quarterly
                // REPORT".
                if (runText != null && runText != "")
                {
                    runText = textInfo.ToTitleCase(runText);
                }
                if (drarovioFont.FontCase.Equals("TitleCaseSmallCaps"))
                {
                    rp.SmallCaps = new SmallCaps() { Val = true };
                }
            }
            return rp;
        }

        /// <summary>
        /// The run properties are serialised to OuterXml and parsed again, so the paragraph mark
        /// gets its own element with the same children. runText can still be rewritten here.
        /// </summary>
        public static ParagraphMarkRunProperties CreateParagraphMarkRunProperties(DRAROVIOFont drarovioFont, ref string runText, bool ignoreBG, ReportDetails reportDetails)
        {
            RunProperties rp = CreateRunProperties(drarovioFont, ref runText, ignoreBG, reportDetails);
            return new ParagraphMarkRunProperties(rp.OuterXml);
        }

        /// <summary>
        /// Returns foundMatchingFormat, which starts at -999 and is passed by ref to
        /// ParseTextForVariables for each Text holding a system variable. It stays -999 when no
        /// such Text is found.
        /// </summary>
        public static int ReplaceSystemVariables(OpenXmlElement root, OpenXmlElement lastSibling, RegionType regType, bool insertCodes, int currPageNo, int numPages, int sectionPageNum, int numSectionPages, string secBookmark, ReportDetails reportDetails, List<TOCEntry> tocEntries, bool replaceVars, List<KeyValuePair<int, int>> slideNoMap, GeneralDAO dao)
        {
            int foundMatchingFormat = -999;
            if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            //Search for a word that contains a $
            Regex searchTerm = new Regex(@"(\B|^)(\$)(.*?)(\$)(\B|$)");
            List<Text> allSystemVariables;
            List<string> unresolvedVariables;
            // With no lastSibling the whole root is scanned. Otherwise only the elements after
            // lastSibling are scanned, and root is not used.
            if (lastSibling == null)
            {
                // System variables are found by checking the text against SysVars. Any other $...$
                // match counts as a user variable and is collected only so it can be logged.
                allSystemVariables = root.Descendants<Text>().Where(t => UtilityHelper.Contains(t.Text, UtilityHelper.SysVars)).ToList();
                var userVariables = root.Descendants<Text>().Select(t => new { t = t, matches = searchTerm.Matches(t.Text) }).SelectMany(a => a.matches.Cast<Match>(), (a, match) => new { a, match }).Where(a => !UtilityHelper.Contains(a.match.Value, UtilityHelper.SysVars));
                unresolvedVariables = userVariables.Select(a => a.match.Value).Distinct().ToList();
            }
            else
            {
                allSystemVariables = new List<Text>();
                unresolvedVariables = new List<string>();
                // Starting from the next sibling excludes lastSibling itself, and the loop runs to
                // the end of its parent's children.
                lastSibling = lastSibling.NextSibling();
                while (lastSibling != null)
                {
                    allSystemVariables.AddRange(lastSibling.Descendants<Text>().Where(t => UtilityHelper.Contains(t.Text, UtilityHelper.SysVars)).ToList());
                    // Matches already collected from earlier siblings are filtered out here, and
                    // Distinct removes repeats within this sibling.
                    var userVariables = lastSibling.Descendants<Text>().Select(t => new { t = t, matches = searchTerm.Matches(t.Text) }).SelectMany(a => a.matches.Cast<Match>(), (a, match) => new { a, match }).Where(a => !UtilityHelper.Contains(a.match.Value, UtilityHelper.SysVars) && !unresolvedVariables.Contains(a.match.Value));
                    unresolvedVariables.AddRange(userVariables.Select(a => a.match.Value).Distinct().ToList());
                    lastSibling = lastSibling.NextSibling();
                }

            }
            // When replaceVars is false, each text is only parsed: the document is left unchanged
            // and only the returned format value is produced.
            foreach (Text text in allSystemVariables)
            {
                List<RunProps> allProps = UtilityHelper.ParseTextForVariables(text.Text, ref foundMatchingFormat);
                if (replaceVars)
                {
                    // The Text is removed before any cloning, so each clone of the run starts with
                    // the run's properties and no text, and then receives only its own piece.
                    Run textParentRun = text.Parent as Run;
                    text.Remove();
                    // lastInsertedChild advances after each insertion so the pieces stay in parse
                    // order after the original run.
                    Run lastInsertedChild = textParentRun;
                    foreach (RunProps rp in allProps)
                    {
                        Run newRun = textParentRun.CloneNode(true) as Run;
                        // Literal text is checked first. After that the flags are tested in the
                        // order page, page count, section page count, section page, date and
                        // bookmark, and the first one set wins. A piece with empty text and no
                        // flag inserts nothing.
                        if (rp.realText != "")
                        {
                            InsertText(newRun, rp.realText);
                            if (rp.superscript)
                            {
                                newRun.RunProperties.VerticalTextAlignment = new VerticalTextAlignment() { Val = new EnumValue<VerticalPositionValues>(VerticalPositionValues.Superscript) };
                            }
                            lastInsertedChild = lastInsertedChild.InsertAfterSelf<Run>(newRun);
                        }
                        else if (rp.pageCode)
                        {
                            if (insertCodes)
                            {
                                // With true, GetFormattedPageNum builds a field instruction around
                                // the keyword. With false, as in the else branch, it formats the
                                // current number as plain text.
                                string pageCode = GetFormattedPageNum("PAGE", rp.format, true);
                                // Footer regions pass null instead of reportDetails to the field
                                // insertion helpers.
                                lastInsertedChild = InsertPAGECode(lastInsertedChild, pageCode, currPageNo.ToString(), (regType == RegionType.PAGEFOOTER) ? null : reportDetails);
                            }
                            else
                            {
                                var pageNum = GetFormattedPageNum(currPageNo.ToString(), rp.format, false);
                                lastInsertedChild = InsertSubstitutedVariable(lastInsertedChild, pageNum);
                            }
                        }
                        else if (rp.numPages)
                        {
                            if (insertCodes)
                            {
                                string numpagesCode = GetFormattedPageNum("NUMPAGES", rp.format, true);
                                lastInsertedChild = InsertPAGECode(lastInsertedChild, numpagesCode, numPages.ToString(), (regType == RegionType.PAGEFOOTER) ? null : reportDetails);
                            }
                            else
                            {
                                var pageNum = GetFormattedPageNum(numPages.ToString(), rp.format, false);
                                lastInsertedChild = InsertSubstitutedVariable(lastInsertedChild, pageNum);
                            }
                        }
                        else if (rp.numSectionPages)
                        {
                            if (insertCodes)
                            {
                                string numSectionPagesCode = GetFormattedPageNum("SECTIONPAGES", rp.format, true);
                                lastInsertedChild = InsertPAGECode(lastInsertedChild, numSectionPagesCode, numSectionPages.ToString(), (regType == RegionType.PAGEFOOTER) ? null : reportDetails);
                            }
                            else
                            {
                                var pageNum = GetFormattedPageNum(numSectionPages.ToString(), rp.format, false);
                                lastInsertedChild = InsertSubstitutedVariable(lastInsertedChild, pageNum);
                            }
                        }
                        else if (rp.sectionPageNum)
                        {
                            if (insertCodes)
                            {
                                // The section page number is built from the secBookmark argument
                                // rather than from a formatted field keyword.
                                lastInsertedChild = InsertSECTIONPAGECode(lastInsertedChild, secBookmark, (regType == RegionType.PAGEFOOTER) ? null : reportDetails);
                            }
                            else
                            {
                                lastInsertedChild = InsertSubstitutedVariable(lastInsertedChild, sectionPageNum.ToString());
                            }
                        }
                        else if (rp.today)
                        {
                            // The value uses the current culture's month names. The DATE field
                            // below uses the same picture string, so its displayed result matches
                            // the computed value.
                            string today = string.Format("{0:dd MMMM yyyy HH:mm:ss}", DateTime.Now);
                            if (insertCodes)
                            {
                                string pageCode = GetFormattedPageNum("DATE \\@ \"dd MMMM yyyy HH:mm:ss\"", rp.format, true);
                                lastInsertedChild = InsertPAGECode(lastInsertedChild, pageCode, today, (regType == RegionType.PAGEFOOTER) ? null : reportDetails);
                            }
                            else
                            {
                                lastInsertedChild = InsertSubstitutedVariable(lastInsertedChild, today);
                            }
                        }
                        else if ((rp.bookmark != null) && (rp.bookmark != ""))
                        {
                            if (insertCodes)
                            {
                                lastInsertedChild = InsertPAGEREFCode(lastInsertedChild, rp.bookmark, (regType == RegionType.PAGEFOOTER) ? null : reportDetails);
                            }
                            else
                            {
                                // "X" is written when there are no TOC entries or none matches the
                                // bookmark.
                                string fnd = "X";
                                if (tocEntries != null)
                                {
                                    // Bookmarks are compared case-insensitively by lowering both
                                    // sides.
                                    var tocEntry = tocEntries.Where(t => t.TOCIdBookmark != null && rp.bookmark != null && t.TOCIdBookmark.ToLower() == rp.bookmark.ToLower()).FirstOrDefault();
                                    if (tocEntry != null)
                                    {
                                        //Find the actual page number by skipping the actual slide no to get the page
                                        if (slideNoMap != null)
                                        {
                                            // slideNoMap is read by position, and the pair at
                                            // index SlideNumber - 1 supplies the page in its Key.
                                            // For SlideNumber 3, the third pair's Key is used. If
                                            // the position is past the end, the default pair gives
                                            // "0".
                                            var pagePair = slideNoMap.Skip(tocEntry.SlideNumber - 1).Take(1).FirstOrDefault();
                                            fnd = pagePair.Key.ToString();
                                        }
                                        else
                                        {
                                            fnd = tocEntry.SlideNumber.ToString();
                                        }
                                    }
                                }
                                lastInsertedChild = InsertSubstitutedVariable(lastInsertedChild, fnd);
                            }
                        }
                    }
                    // The original run is removed last because it is the anchor that every clone
                    // was inserted after.
                    textParentRun.Remove();

                }
            }
            // Unknown variables are only logged and stay in the document text.
            if (unresolvedVariables.Count > 0)
            {
                unresolvedVariables.ForEach(uv =>
                {
                    var msg = string.Format("Unknown variable found {0}", uv);
                    log.Warn(msg);
                });
            }
            if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
            return foundMatchingFormat;
        }

        /// <summary>
        /// Splits each Text containing right-to-left characters into direction runs, one cloned Run
        /// per piece. Each piece's rightToLeft flag is passed to InsertText so it can mark the
        /// direction. This uses the same scanning and clone-and-replace pattern as
        /// ReplaceSystemVariables, without the field or variable handling.
        /// </summary>
        public static void SetTextDirection(OpenXmlElement root, OpenXmlElement lastSibling)
        {
            if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);
            List<Text> allSystemVariables;
            if (lastSibling == null)
            {
                allSystemVariables = root.Descendants<Text>().Where(t => UtilityHelper.IsAnyCharacterRightToLeft(t.Text)).ToList();
            }
            else
            {
                allSystemVariables = new List<Text>();
                lastSibling = lastSibling.NextSibling();
                while (lastSibling != null)
                {
                    allSystemVariables.AddRange(lastSibling.Descendants<Text>().Where(t => UtilityHelper.IsAnyCharacterRightToLeft(t.Text)).ToList());
                    lastSibling = lastSibling.NextSibling();
                }

            }
            foreach (Text text in allSystemVariables)
            {
                List<RunProps> allProps = UtilityHelper.ParseTextForRightToLeftText(text.Text);
                Run textParentRun = text.Parent as Run;
                // As in ReplaceSystemVariables, removing the Text before cloning keeps the
                // original text out of the clones.
                text.Remove();
                OpenXmlElement lastInsertedChild = textParentRun;
                foreach (RunProps rp in allProps)
                {
                    Run newRun = textParentRun.CloneNode(true) as Run;
                    // Empty pieces are skipped, so no empty runs are added.
                    if (rp.text != "")
                    {
                        InsertText(newRun, rp.text, rp.rightToLeft);
                        lastInsertedChild = lastInsertedChild.InsertAfterSelf<Run>(newRun);
                    }
                }
                // The original run is deleted only after all its pieces have been placed after it.
                textParentRun.Remove();
            }
            if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
        }
    }
}
