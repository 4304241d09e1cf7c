/*
 * Fills in system variables in a saved document's body and then sets text direction on it.
 * Resolves a style's inherited formatting by merging paragraph and run properties from the style,
 * its linked style and its base styles into caller-owned property objects, filling only slots that
 * are still empty. Adds small marker paragraphs for a render log that hold "START" or "END" plus
 * the log's last entry token. Writes text into runs, turning hyphen characters into ASCII or
 * non-breaking hyphen elements and setting or clearing the right-to-left flag on the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Bit = DocumentFormat.OpenXml.OnOffValue;
using JalriNia.Settings;
using JalriNia.Domain.Layout;
using JalriNia.DAO;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        #region Public Methods
        /// <summary>
        /// Opens the file for editing and does all work on the main body inside the using block, so
        /// the document is disposed as soon as both passes finish.
        /// </summary>
        public static void ReplaceSystemVariablesInDoc(string filePath, int currPageNo, int numPages, int sectionPageNum, int numSectionPages, List<TOCEntry> tocEntries, List<KeyValuePair<int, int>> slideNoMap, GeneralDAO dao)
        {
            using (WordprocessingDocument doc = OpenXMLHelper.WordprocessingDocumentOpen(filePath, true))
            {
                OpenXmlElement node = doc.MainDocumentPart.Document.Body;
                // Starts at the body with the DEFAULT region type and several null arguments. It
                // runs before SetTextDirection, so the direction pass sees the substituted
                // content.
                ReplaceSystemVariables(node, null, CommonConstants.RegionType.DEFAULT, false, currPageNo, numPages, sectionPageNum, numSectionPages, null, null, tocEntries, true, slideNoMap, dao);
                SetTextDirection(node, null);
            }
        }

        /// <summary>
        /// Fills paraProps and runProps in place, first writer wins: the style's own properties
        /// come first, then its linked style, then its BasedOn chain. Because the copy helpers fill
        /// only empty slots, nearer styles override farther ones. Example: H1 (Bold, size 32) based
        /// on Normal (size 22, Color) gives Bold, size 32 and Color. A linked style is visited
        /// before the base style, so its values beat the base's.
        /// </summary>
        public static void GetParagraphAndRunPropsFromStyles(ParagraphProperties paraProps, RunProperties runProps, Styles styles, string styleId, Dictionary<string, Style> styleCache, List<string> visited, bool isLinked)
        {
            // visited is shared by every branch of the recursion. A style reached a second time,
            // whether through a cycle or through both the link and base paths, is skipped, and ids
            // already in the caller's list are never applied.
            if (visited.Contains(styleId)) return;

            visited.Add(styleId);

            Style style = null;
            // The cache also stores null for ids that match no style, so a missing id is searched
            // only once per cache.
            if (styleCache.ContainsKey(styleId))
            {
                style = styleCache[styleId];
            }
            else
            {
                // Linear scan comparing each style's StyleId string with the requested id; only
                // the first match is used.
                style = styles.Elements<Style>().Where(s => s.StyleId.ToString() == styleId).FirstOrDefault();
                styleCache.Add(styleId, style);
            }

            if (style != null)
            {
                if (style.StyleParagraphProperties != null)
                    CopyParagraphProps(new ParagraphProperties(style.StyleParagraphProperties.OuterXml), paraProps);

                if (style.StyleRunProperties != null)
                    CopyRunProps(new RunProperties(style.StyleRunProperties.OuterXml), runProps);

                // isLinked is passed as true for the linked style, so that style's own link is not
                // followed. Its BasedOn chain is still followed, with isLinked reset to false.
                if (!isLinked && style.LinkedStyle != null)
                    GetParagraphAndRunPropsFromStyles(paraProps, runProps, styles, style.LinkedStyle.Val, styleCache, visited, true);

                if (style.BasedOn != null)
                    GetParagraphAndRunPropsFromStyles(paraProps, runProps, styles, style.BasedOn.Val, styleCache, visited, false);
            }
        }

        /// <summary>
        /// Merges spp into pp property by property. A slot in pp is filled only when it is null and
        /// spp has a value, so anything already set in pp is kept. Values are deep clones, so pp
        /// never takes nodes that belong to spp's tree. Elements not listed here, such as
        /// ParagraphStyleId or ParagraphMarkRunProperties, are not carried over.
        /// </summary>
        public static void CopyParagraphProps(ParagraphProperties spp, ParagraphProperties pp)
        {
            if (pp.AutoSpaceDE == null && spp.AutoSpaceDE != null)
            {
                pp.AutoSpaceDE = (AutoSpaceDE)spp.AutoSpaceDE.CloneNode(true);
            }
            if (pp.AutoSpaceDN == null && spp.AutoSpaceDN != null)
            {
                pp.AutoSpaceDN = (AutoSpaceDN)spp.AutoSpaceDN.CloneNode(true);
            }
            if (pp.BiDi == null && spp.BiDi != null)
            {
                pp.BiDi = (BiDi)spp.BiDi.CloneNode(true);
            }
            if (pp.ContextualSpacing == null && spp.ContextualSpacing != null)
            {
                pp.ContextualSpacing = (ContextualSpacing)spp.ContextualSpacing.CloneNode(true);
            }
            if (pp.FrameProperties == null && spp.FrameProperties != null)
            {
                pp.FrameProperties = (FrameProperties)spp.FrameProperties.CloneNode(true);
            }
            if (pp.Indentation == null && spp.Indentation != null)
            {
                pp.Indentation = (Indentation)spp.Indentation.CloneNode(true);
            }
            if (pp.Justification == null && spp.Justification != null)
            {
                pp.Justification = (Justification)spp.Justification.CloneNode(true);
            }
            if (pp.KeepLines == null && spp.KeepLines != null)
            {
                pp.KeepLines = (KeepLines)spp.KeepLines.CloneNode(true);
            }
            if (pp.KeepNext == null && spp.KeepNext != null)
            {
                pp.KeepNext = (KeepNext)spp.KeepNext.CloneNode(true);
            }
            if (pp.Kinsoku == null && spp.Kinsoku != null)
            {
                pp.Kinsoku = (Kinsoku)spp.Kinsoku.CloneNode(true);
            }
            if (pp.MirrorIndents == null && spp.MirrorIndents != null)
            {
                pp.MirrorIndents = (MirrorIndents)spp.MirrorIndents.CloneNode(true);
            }
            if (pp.NumberingProperties == null && spp.NumberingProperties != null)
            {
                pp.NumberingProperties = (NumberingProperties)spp.NumberingProperties.CloneNode(true);
            }
            if (pp.OutlineLevel == null && spp.OutlineLevel != null)
            {
                pp.OutlineLevel = (OutlineLevel)spp.OutlineLevel.CloneNode(true);
            }
            if (pp.OverflowPunctuation == null && spp.OverflowPunctuation != null)
            {
                pp.OverflowPunctuation = (OverflowPunctuation)spp.OverflowPunctuation.CloneNode(true);
            }
            if (pp.PageBreakBefore == null && spp.PageBreakBefore != null)
            {
                pp.PageBreakBefore = (PageBreakBefore)spp.PageBreakBefore.CloneNode(true);
            }
            if (pp.ParagraphBorders == null && spp.ParagraphBorders != null)
            {
                pp.ParagraphBorders = (ParagraphBorders)spp.ParagraphBorders.CloneNode(true);
            }
            if (pp.ParagraphPropertiesChange == null && spp.ParagraphPropertiesChange != null)
            {
                // Revision-tracking data is copied the same way as formatting, so a style's
                // recorded change also lands in pp.
                pp.ParagraphPropertiesChange = (ParagraphPropertiesChange)spp.ParagraphPropertiesChange.CloneNode(true);
            }
            if (pp.Shading == null && spp.Shading != null)
            {
                pp.Shading = (Shading)spp.Shading.CloneNode(true);
            }
            if (pp.SnapToGrid == null && spp.SnapToGrid != null)
            {
                pp.SnapToGrid = (SnapToGrid)spp.SnapToGrid.CloneNode(true);
            }
            if (pp.SpacingBetweenLines == null && spp.SpacingBetweenLines != null)
            {
                pp.SpacingBetweenLines = (SpacingBetweenLines)spp.SpacingBetweenLines.CloneNode(true);
            }
            if (pp.SuppressAutoHyphens == null && spp.SuppressAutoHyphens != null)
            {
                pp.SuppressAutoHyphens = (SuppressAutoHyphens)spp.SuppressAutoHyphens.CloneNode(true);
            }
            if (pp.SuppressLineNumbers == null && spp.SuppressLineNumbers != null)
            {
                pp.SuppressLineNumbers = (SuppressLineNumbers)spp.SuppressLineNumbers.CloneNode(true);
            }
            if (pp.SuppressOverlap == null && spp.SuppressOverlap != null)
            {
                pp.SuppressOverlap = (SuppressOverlap)spp.SuppressOverlap.CloneNode(true);
            }
            if (pp.Tabs == null && spp.Tabs != null)
            {
                pp.Tabs = (Tabs)spp.Tabs.CloneNode(true);
            }
            if (pp.TextAlignment == null && spp.TextAlignment != null)
            {
                pp.TextAlignment = (TextAlignment)spp.TextAlignment.CloneNode(true);
            }
            if (pp.TextBoxTightWrap == null && spp.TextBoxTightWrap != null)
            {
                pp.TextBoxTightWrap = (TextBoxTightWrap)spp.TextBoxTightWrap.CloneNode(true);
            }
            if (pp.TextDirection == null && spp.TextDirection != null)
            {
                pp.TextDirection = (TextDirection)spp.TextDirection.CloneNode(true);
            }
            if (pp.TopLinePunctuation == null && spp.TopLinePunctuation != null)
            {
                pp.TopLinePunctuation = (TopLinePunctuation)spp.TopLinePunctuation.CloneNode(true);
            }
            if (pp.WidowControl == null && spp.WidowControl != null)
            {
                pp.WidowControl = (WidowControl)spp.WidowControl.CloneNode(true);
            }
            if (pp.WordWrap == null && spp.WordWrap != null)
            {
                pp.WordWrap = (WordWrap)spp.WordWrap.CloneNode(true);
            }
        }

        /// <summary>
        /// Applies the same fill-only, deep-clone merge as CopyParagraphProps, this time to run
        /// formatting. Run elements not listed here, for example RunStyle and RightToLeftText, are
        /// left as they are in rp.
        /// </summary>
        public static void CopyRunProps(RunProperties srp, RunProperties rp)
        {
            if (rp.Bold == null && srp.Bold != null)
            {
                rp.Bold = (Bold)srp.Bold.CloneNode(true);
            }
            if (rp.BoldComplexScript == null && srp.BoldComplexScript != null)
            {
                rp.BoldComplexScript = (BoldComplexScript)srp.BoldComplexScript.CloneNode(true);
            }
            if (rp.Border == null && srp.Border != null)
            {
                rp.Border = (Border)srp.Border.CloneNode(true);
            }
            if (rp.Caps == null && srp.Caps != null)
            {
                rp.Caps = (Caps)srp.Caps.CloneNode(true);
            }
            if (rp.CharacterScale == null && srp.CharacterScale != null)
            {
                rp.CharacterScale = (CharacterScale)srp.CharacterScale.CloneNode(true);
            }
            if (rp.Color == null && srp.Color != null)
            {
                rp.Color = (Color)srp.Color.CloneNode(true);
            }
            if (rp.DoubleStrike == null && srp.DoubleStrike != null)
            {
                rp.DoubleStrike = (DoubleStrike)srp.DoubleStrike.CloneNode(true);
            }
            if (rp.EastAsianLayout == null && srp.EastAsianLayout != null)
            {
                rp.EastAsianLayout = (EastAsianLayout)srp.EastAsianLayout.CloneNode(true);
            }
            if (rp.Emboss == null && srp.Emboss != null)
            {
                rp.Emboss = (Emboss)srp.Emboss.CloneNode(true);
            }
            if (rp.Emphasis == null && srp.Emphasis != null)
            {
                rp.Emphasis = (Emphasis)srp.Emphasis.CloneNode(true);
            }
            if (rp.FitText == null && srp.FitText != null)
            {
                rp.FitText = (FitText)srp.FitText.CloneNode(true);
            }
            if (rp.FontSize == null && srp.FontSize != null)
            {
                rp.FontSize = (FontSize)srp.FontSize.CloneNode(true);
            }
            if (rp.FontSizeComplexScript == null && srp.FontSizeComplexScript != null)
            {
                rp.FontSizeComplexScript = (FontSizeComplexScript)srp.FontSizeComplexScript.CloneNode(true);
            }
            if (rp.Imprint == null && srp.Imprint != null)
            {
                rp.Imprint = (Imprint)srp.Imprint.CloneNode(true);
            }
            if (rp.Italic == null && srp.Italic != null)
            {
                rp.Italic = (Italic)srp.Italic.CloneNode(true);
            }
            if (rp.ItalicComplexScript == null && srp.ItalicComplexScript != null)
            {
                rp.ItalicComplexScript = (ItalicComplexScript)srp.ItalicComplexScript.CloneNode(true);
            }
            if (rp.Kern == null && srp.Kern != null)
            {
                rp.Kern = (Kern)srp.Kern.CloneNode(true);
            }
            if (rp.Languages == null && srp.Languages != null)
            {
                rp.Languages = (Languages)srp.Languages.CloneNode(true);
            }
            if (rp.NoProof == null && srp.NoProof != null)
            {
                rp.NoProof = (NoProof)srp.NoProof.CloneNode(true);
            }
            if (rp.Outline == null && srp.Outline != null)
            {
                rp.Outline = (Outline)srp.Outline.CloneNode(true);
            }
            if (rp.Position == null && srp.Position != null)
            {
                rp.Position = (Position)srp.Position.CloneNode(true);
            }
            if (rp.RunFonts == null && srp.RunFonts != null)
            {
                rp.RunFonts = (RunFonts)srp.RunFonts.CloneNode(true);
            }
            if (rp.RunPropertiesChange == null && srp.RunPropertiesChange != null)
            {
                rp.RunPropertiesChange = (RunPropertiesChange)srp.RunPropertiesChange.CloneNode(true);
            }
            if (rp.Shading == null && srp.Shading != null)
            {
                rp.Shading = (Shading)srp.Shading.CloneNode(true);
            }
            if (rp.Shadow == null && srp.Shadow != null)
            {
                rp.Shadow = (Shadow)srp.Shadow.CloneNode(true);
            }
            if (rp.SmallCaps == null && srp.SmallCaps != null)
            {
                rp.SmallCaps = (SmallCaps)srp.SmallCaps.CloneNode(true);
            }
            if (rp.SnapToGrid == null && srp.SnapToGrid != null)
            {
                rp.SnapToGrid = (SnapToGrid)srp.SnapToGrid.CloneNode(true);
            }
            if (rp.Spacing == null && srp.Spacing != null)
            {
                rp.Spacing = (Spacing)srp.Spacing.CloneNode(true);
            }
            if (rp.SpecVanish == null && srp.SpecVanish != null)
            {
                rp.SpecVanish = (SpecVanish)srp.SpecVanish.CloneNode(true);
            }
            if (rp.Strike == null && srp.Strike != null)
            {
                rp.Strike = (Strike)srp.Strike.CloneNode(true);
            }
            if (rp.TextEffect == null && srp.TextEffect != null)
            {
                rp.TextEffect = (TextEffect)srp.TextEffect.CloneNode(true);
            }
            if (rp.Underline == null && srp.Underline != null)
            {
                rp.Underline = (Underline)srp.Underline.CloneNode(true);
            }
            if (rp.Vanish == null && srp.Vanish != null)
            {
                rp.Vanish = (Vanish)srp.Vanish.CloneNode(true);
            }
            if (rp.VerticalTextAlignment == null && srp.VerticalTextAlignment != null)
            {
                rp.VerticalTextAlignment = (VerticalTextAlignment)srp.VerticalTextAlignment.CloneNode(true);
            }
            if (rp.WebHidden == null && srp.WebHidden != null)
            {
                rp.WebHidden = (WebHidden)srp.WebHidden.CloneNode(true);
            }
        }

        /// <summary>
        /// Start marks are added whenever renderLog is non-null. The check is made inside
        /// InsertRenderLogMark.
        /// </summary>
        public static void InsertRenderLogStartMark(OpenXmlElement eleRoot, RenderLogHelper.RenderLog renderLog, ParagraphProperties paraProps)
        {
            InsertRenderLogMark(eleRoot, renderLog, "START", paraProps);
        }

        public static void InsertRenderLogStartMark(OpenXmlElement eleRoot, RenderLogHelper.RenderLog renderLog)
        {
            InsertRenderLogMark(eleRoot, renderLog, "START", null);
        }

        /// <summary>
        /// Adds an END mark only when the log's last entry still has Position.hTwips equal to -1;
        /// otherwise nothing is added. A null log is ignored before GetLastEntry is called.
        /// </summary>
        public static void InsertRenderLogEndMark(OpenXmlElement eleRoot, RenderLogHelper.RenderLog renderLog, ParagraphProperties paraProps)
        {
            if (renderLog == null) return;
            var entry = renderLog.GetLastEntry();
            if (entry.Position.hTwips == -1)
            {
                InsertRenderLogMark(eleRoot, renderLog, "END", paraProps);
            }
        }

        /// <summary>
        /// Same rule as the overload above, but the marker paragraph takes its formatting from
        /// GetSmallParagraph instead of caller properties.
        /// </summary>
        public static void InsertRenderLogEndMark(OpenXmlElement eleRoot, RenderLogHelper.RenderLog renderLog)
        {
            if (renderLog == null) return;
            var entry = renderLog.GetLastEntry();
            if (entry.Position.hTwips == -1)
            {
                InsertRenderLogMark(eleRoot, renderLog, "END", null);
            }
        }

        /// <summary>
        /// Appends one marker paragraph to the end of eleRoot. Its text is prefix plus the last
        /// entry's token, so a token "abc" gives "STARTabc" or "ENDabc".
        /// </summary>
        static void InsertRenderLogMark(OpenXmlElement eleRoot, RenderLogHelper.RenderLog renderLog, string prefix, ParagraphProperties paraProps)
        {
            if (renderLog != null)
            {
                var entry = renderLog.GetLastEntry();

                // The caller's paraProps is cloned before MakeParagraphSmall, so the caller's
                // object is never changed or attached to the new paragraph.
                Paragraph para = paraProps == null ? GetSmallParagraph() : new JALVOROParagraph() { ParagraphProperties = MakeParagraphSmall((ParagraphProperties)paraProps.CloneNode(true)) };
                // KeepNext replaces any existing value so the marker stays on the same page as the
                // paragraph that follows it. This line assumes ParagraphProperties exists on both
                // branches above.
                para.ParagraphProperties.KeepNext = new KeepNext();
                eleRoot.AppendChild<Paragraph>(para);
                var run = para.AppendChild<Run>(new Run());
                // Called before RunProperties is set and with isRL false, so InsertText adds only
                // text here.
                InsertText(run, prefix + entry.Token);
                // Gives the run the same formatting as the paragraph mark. This relies on
                // ParagraphMarkRunProperties being present after the paragraph is built, and the
                // typed setter places the properties ahead of the text already in the run.
                run.RunProperties = new RunProperties(para.ParagraphProperties.ParagraphMarkRunProperties.OuterXml);
            }
        }

        public static void InsertText(Run run, string text)
        {
            InsertText(run, text, false);
        }

        /// <summary>
        /// Appends the text to the run, after any existing children, with spaces preserved. A null
        /// text becomes an empty Text element. When isRL is true the run is marked right-to-left.
        /// When isRL is false, an existing flag is removed.
        /// </summary>
        public static void InsertText(Run run, string text, bool isRL)
        {
            text = text ?? "";

            // Swaps the Unicode hyphen character for an ASCII '-' before any splitting, so only
            // the non-breaking hyphen below gets special handling.
            if (text.Contains('‐'))
            {
                //Convert Unicode hyphen to ASCII hyphen
                text = text.Replace('‐', '-');
            }

            // Each non-breaking hyphen character becomes a NoBreakHyphen element between text
            // pieces. Example: "a‑‑b" splits into "a", "", "b" and gives Text "a", NoBreakHyphen,
            // NoBreakHyphen, Text "b". A leading hyphen gives NoBreakHyphen and then the text.
            if (text.Contains('‑'))
            {
                var nbstrs = text.Split('‑');
                for (var j = 0; j < nbstrs.Length; j++)
                {
                    // Empty pieces come from leading, trailing or consecutive hyphens. They add no
                    // Text element, but their separators are still written below.
                    if (nbstrs[j] != "")
                    {
                        run.AppendChild<Text>(new Text()
                        {
                            Text = nbstrs[j],
                            Space = SpaceProcessingModeValues.Preserve
                        });
                    }
                    // A separator is written only between pieces, so n hyphens always produce
                    // exactly n NoBreakHyphen elements.
                    if (j < nbstrs.Length - 1)//Append non-breaking hyphen
                    {
                        run.AppendChild<NoBreakHyphen>(new NoBreakHyphen());
                    }
                }
            }
            else
            {
                run.AppendChild<Text>(new Text()
                {
                    Text = text,
                    Space = SpaceProcessingModeValues.Preserve
                });
            }

            //RTL property
            var tempRP = run.RunProperties;
            // A run without properties gets new ones only when isRL is true. Otherwise it stays
            // without RunProperties.
            if (tempRP == null)
            {
                if (isRL)
                {
                    // Parent is a Paragraph only if the run was attached before this call. An
                    // unattached run gets bare properties holding just the right-to-left flag.
                    var tempP = run.Parent as Paragraph;
                    if (tempP == null)
                        tempRP = run.RunProperties = new RunProperties() { RightToLeftText = new RightToLeftText() };
                    else
                    {
                        if (tempP.ParagraphProperties != null && tempP.ParagraphProperties.ParagraphMarkRunProperties != null)
                        {
                            // Starts from the paragraph mark's formatting, so the run looks like
                            // its paragraph and then adds the right-to-left flag.
                            tempRP = run.RunProperties = new RunProperties(tempP.ParagraphProperties.ParagraphMarkRunProperties.OuterXml);
                            tempRP.RightToLeftText = new RightToLeftText();
                        }
                        else
                            tempRP = run.RunProperties = new RunProperties() { RightToLeftText = new RightToLeftText() };
                    }
                }
            }
            else
            {
                // Existing properties are always updated. A false isRL removes any right-to-left
                // flag set earlier, so repeated calls leave the last caller's choice.
                if (isRL)
                    tempRP.RightToLeftText = new RightToLeftText();
                else
                    tempRP.RightToLeftText = null;
            }
        }
        #endregion
    }
}
