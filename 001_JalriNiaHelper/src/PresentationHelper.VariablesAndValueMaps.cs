/*
 * Replaces system-variable placeholders in DrawingML text with page numbers, totals, the current
 * date and time, or bookmark-resolved slide numbers. It also merges the slides of source
 * presentations into a destination, overlays the shapes of small presentations onto report slides,
 * and maps style strings to DrawingML enum values. ReplaceSystemVariables splits each matching
 * text into pieces and emits one run per piece, calling InsertSubstitutedVariable to chain each
 * new run after the last. The string-to-enum helpers throw MidalinFatalException on unsupported
 * input, except GetPresetColour, which falls back to White; all of them call ToLower or switch on
 * the string directly, so a null argument fails before any mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using Drawing = DocumentFormat.OpenXml.Drawing;

namespace JalriNia.Helper
{
    public static partial class PresentationHelper
    {
        #region System Variables Replacement
        /// <summary>
        /// Replaces system variables in Text
        /// </summary>
        public static int ReplaceSystemVariables(OpenXmlElement root, int currPageNo, int numPages, int numSectionPages, List<TOCEntry> tocEntries, List<KeyValuePair<int, int>> slideNoMap)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Starting {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            // The counter starts at -999 and is passed by reference into every
            // ParseTextForVariables call, so the method returns whatever the last parse left in
            // it; when no text contains a system variable no parse runs and -999 is returned
            // unchanged.
            int timesSoFar = -999;
            // recursive search to replace all memos of the system variable
            List<DocumentFormat.OpenXml.Drawing.Text> openXmlTexts = root.Descendants<DocumentFormat.OpenXml.Drawing.Text>().Where(t => UtilityHelper.Contains(t.Text, UtilityHelper.SysVars)).ToList();
            foreach (DocumentFormat.OpenXml.Drawing.Text openXmlText in openXmlTexts)
            {
                // Each RunProps in the result is treated as literal text when realText is
                // non-empty; otherwise the first of its variable flags that is set (page, page
                // count, section page count, today, bookmark) decides what is inserted, in that
                // order of precedence.
                List<RunProps> runPropsList = UtilityHelper.ParseTextForVariables(openXmlText.Text, ref timesSoFar);
                // The run that held the matched text serves as the template and insertion anchor:
                // every replacement run goes after it, and it is removed once all pieces are
                // placed.
                DocumentFormat.OpenXml.Drawing.Run currEle = openXmlText.Parent as DocumentFormat.OpenXml.Drawing.Run;
                // Removing the Text before any cloning means clones of the run carry its
                // formatting but not the original placeholder text.
                openXmlText.Remove();
                // Insert the page number and remove the memo.
                DocumentFormat.OpenXml.Drawing.Run originalParent = currEle;
                foreach (RunProps rp in runPropsList)
                {
                    DocumentFormat.OpenXml.Drawing.Run newParent = originalParent.CloneNode(true) as DocumentFormat.OpenXml.Drawing.Run;
                    if (rp.realText != "")
                    {
                        // A literal piece reuses a deep clone of the template run, so the
                        // template's run properties carry over unchanged to the new text.
                        newParent.Text = new DocumentFormat.OpenXml.Drawing.Text() { Text = rp.realText };
                        if (rp.superscript)
                        {
                            if (newParent.RunProperties == null)
                                newParent.RunProperties = new Drawing.RunProperties();
                            // DrawingML baseline is measured in thousandths of a percent, so 30000
                            // raises the text by 30% of the font size for superscript pieces.
                            newParent.RunProperties.Baseline = 30000;
                        }
                        // currEle advances to each newly inserted run so that pieces keep their
                        // source order; for example, pieces [literal, page, literal, total] end up
                        // as four consecutive runs after the template.
                        currEle = currEle.InsertAfterSelf(newParent);
                    }
                    else if (rp.pageCode)
                    {
                        // slideNoMap is read by position, not by key: for currPageNo 3 the third
                        // pair is taken and its Key is shown. If the list is shorter,
                        // FirstOrDefault yields a default pair and the page displays as 0.
                        KeyValuePair<int, int> kv = slideNoMap.Skip(currPageNo - 1).Take(1).FirstOrDefault();
                        int displaySlideNo = kv.Key;
                        string pageNo = WordprocessingHelper.GetFormattedPageNum(displaySlideNo.ToString(), rp.format, false);
                        currEle = InsertSubstitutedVariable(currEle, pageNo);
                    }
                    else if (rp.numPages)
                    {
                        string noPages = WordprocessingHelper.GetFormattedPageNum(numPages.ToString(), rp.format, false);
                        currEle = InsertSubstitutedVariable(currEle, noPages);
                    }
                    else if (rp.numSectionPages)
                    {
                        string noSectionPages = WordprocessingHelper.GetFormattedPageNum(numSectionPages.ToString(), rp.format, false);
                        currEle = InsertSubstitutedVariable(currEle, noSectionPages);
                    }
                    else if (rp.today)
                    {
                        // Today is the local time at the moment of replacement, written as
                        // two-digit day, full month name, four-digit year and 24-hour time with
                        // seconds.
                        string today = string.Format("{0:dd MMMM yyyy HH:mm:ss}", DateTime.Now);
                        currEle = InsertSubstitutedVariable(currEle, today);
                    }
                    else if (rp.bookmark != null && rp.bookmark != "")
                    {
                        // "X" is what remains in the output when there are no TOC entries or when
                        // no entry carries the requested bookmark.
                        string pageNo = "X";
                        if (tocEntries != null)
                        {
                            TOCEntry tocEntry = tocEntries.Where(t => t.TOCIdBookmark == rp.bookmark).FirstOrDefault();
                            if (tocEntry != null)
                            {
                                if (slideNoMap != null)
                                {
                                    // The TOC entry's slide number is treated as a 1-based
                                    // position into slideNoMap, and the displayed number is that
                                    // pair's Key; without a map the raw slide number is shown.
                                    KeyValuePair<int, int> kv = slideNoMap.Skip(tocEntry.SlideNumber - 1).Take(1).FirstOrDefault();
                                    int displaySlideNo = kv.Key;
                                    pageNo = displaySlideNo.ToString();
                                }
                                else
                                {
                                    pageNo = tocEntry.SlideNumber.ToString();
                                }
                            }
                        }
                        currEle = InsertSubstitutedVariable(currEle, pageNo);
                    }
                }

                // The template run is removed after its pieces are placed, so only the substituted
                // runs remain in the paragraph, even when the parse produced no pieces at all.
                originalParent.Remove();
            }
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("Finishing {0}", System.Reflection.MethodBase.GetCurrentMethod().Name);
            }
            return timesSoFar;
        }

        /// <summary>
        /// Inserts the substituted variable for the page number.
        /// </summary>
        public static DocumentFormat.OpenXml.Drawing.Run InsertSubstitutedVariable(DocumentFormat.OpenXml.Drawing.Run currEle, string text)
        {
            // The properties are taken from the run just before the insertion point, which is
            // either the template or the previously inserted piece, so each substituted value
            // inherits the formatting of whatever precedes it.
            OpenXmlElement prop = null;
            if (currEle.RunProperties != null)
            {
                prop = currEle.RunProperties;
            }
            DocumentFormat.OpenXml.Drawing.Run origEle = currEle;
            // The new run holds only a Text child and no properties of its own.
            currEle = currEle.InsertAfterSelf(new DocumentFormat.OpenXml.Drawing.Run(new OpenXmlElement[] { new DocumentFormat.OpenXml.Drawing.Text() { Text = text } }));
            // Lets set the style properties of the substituted value to the value of the previous text -
            // typically page numbers are in their own style so this is a good thing.
            if (prop != null)
            {
                // A clone is needed because prop still belongs to the previous run, and an element
                // can have only one parent.
                currEle.RunProperties = prop.CloneNode(true) as Drawing.RunProperties;
            }
            // Returning the new run lets the caller keep chaining insertions after it.
            return currEle;
        }
        #endregion

        #region Merging

        /// <summary>
        /// Merges the slides.
        /// </summary>
        /// <param name="sourcePresentation">The source presentation.</param>
        /// <param name="destPresPart">The destination pres part.</param>
        public static void MergeSlides(string sourcePresentation, PresentationPart destPresPart, bool first, bool last, DRAROVIOSection drarovioSection, ReportDetails reportDetails)
        {
            // A destination without a slide list gets an empty one, so the Append calls below have
            // a list to add to.
            if (destPresPart.Presentation.SlideIdList == null)
            {
                destPresPart.Presentation.SlideIdList = new SlideIdList();
            }
            // The source is opened read-only and disposed when the block ends, after its parts
            // have been copied.
            using (PresentationDocument sourceDoc = PresentationDocument.Open(sourcePresentation, false))
            {
                PresentationPart sourcePresPart = sourceDoc.PresentationPart;

                // Slides are taken in the source's slide-list order, so they are appended to the
                // destination in that same order.
                foreach (OpenXmlElement openXmlElement in sourcePresPart.Presentation.SlideIdList)
                {
                    SlideId sourceSlideId = (SlideId)openXmlElement;
                    SlideMasterId newSlideMasterId = new SlideMasterId();
                    SlidePart sourceSlidePart = (SlidePart)sourcePresPart.GetPartById(sourceSlideId.RelationshipId);
                    // The relationship id combines a fixed prefix with a unique id from
                    // reportDetails, so slides from several merged sources do not collide in the
                    // destination's relationships.
                    string relId = "pptx" + reportDetails.GetUId();
                    // Adding a part from another package copies it, along with the parts it
                    // references, into the destination; this is why the layout and master can be
                    // reached from newSlidePart straight afterwards.
                    SlidePart newSlidePart = destPresPart.AddPart(sourceSlidePart, relId);
                    SlideMasterPart newSlideMasterPart = newSlidePart.SlideLayoutPart.SlideMasterPart;

                    // The master must also be related directly to the presentation part so that
                    // SlideMasterIdList can point to it through the relationship id returned by
                    // GetIdOfPart.
                    destPresPart.AddPart(newSlideMasterPart);
                    newSlideMasterId.RelationshipId = destPresPart.GetIdOfPart(newSlideMasterPart);
                    newSlideMasterId.Id = (uint)reportDetails.GetPPTSlideMasterId();

                    // gobal master slide list
                    while (destPresPart.Presentation.SlideMasterIdList.FirstOrDefault(nu => ((SlideMasterId)nu).Id == newSlideMasterId.Id) != null)
                    {
                        // Fresh ids are drawn until one is found that no existing master entry
                        // uses, because duplicate master ids in the list would make the
                        // presentation invalid.
                        newSlideMasterId.Id = (uint)reportDetails.GetPPTSlideMasterId();
                    }
                    destPresPart.Presentation.SlideMasterIdList.Append(newSlideMasterId);

                    // The slide-list entry uses relId, the same relationship id the slide part was
                    // added under, which ties the new entry to the copied slide.
                    SlideId newSlideId = new SlideId();
                    newSlideId.RelationshipId = relId;
                    newSlideId.Id = (uint)reportDetails.GetPPTSlideId();
                    destPresPart.Presentation.SlideIdList.Append(newSlideId);

                    // Per-slide styling for the section is applied right after each slide is
                    // registered, with first and last passed through unchanged.
                    AddMasterSlideProperties(reportDetails.RDOStyle, drarovioSection, destPresPart, newSlidePart, first, last);
                }

                // After the copy, every layout id in every master of the destination is renumbered
                // from the same counter as the master ids, since PresentationML requires layout
                // and master ids to be unique across both lists.
                foreach (SlideMasterPart slideMasterPart in destPresPart.SlideMasterParts)
                {
                    foreach (OpenXmlElement openXmlElement in slideMasterPart.SlideMaster.SlideLayoutIdList)
                    {
                        SlideLayoutId slideLayoutId = (SlideLayoutId)openXmlElement;
                        slideLayoutId.Id = (uint)reportDetails.GetPPTSlideMasterId();
                    }
                    // Each master is saved because its layout list was edited in memory.
                    slideMasterPart.SlideMaster.Save();
                }

                // The slide size is copied only on the first merge, so the first source fixes the
                // dimensions and later sources cannot change them.
                if (first)
                {
                    destPresPart.Presentation.SlideSize.Cx = new Int32Value(sourcePresPart.Presentation.SlideSize.Cx);
                    destPresPart.Presentation.SlideSize.Cy = new Int32Value(sourcePresPart.Presentation.SlideSize.Cy);
                    destPresPart.Presentation.SlideSize.Type = sourcePresPart.Presentation.SlideSize.Type;
                }
            }
        }

        /// <summary>
        /// Sets the tab leader.
        /// </summary>
        /// <param name="run">The run.</param>
        /// <param name="tabLeader">Type of the tab leader.</param>
        public static void SetTabLeader(Drawing.Run run, string tabLeader)
        {
            Drawing.RunProperties runProps = run.RunProperties;
            // The leader name is compared case-insensitively and expressed as an underline style
            // on the run: continuous and line give single, dash gives dash, and dot or an empty
            // string gives dotted. None and space leave the run untouched, and any other value
            // throws.
            switch (tabLeader.ToLower())
            {
                case "continuous":
                case "line":
                    runProps.Underline = Drawing.TextUnderlineValues.Single;
                    break;
                case "dash":
                    runProps.Underline = Drawing.TextUnderlineValues.Dash;
                    break;
                // Same as default ("...")                    
                case "dot":
                case "":
                    runProps.Underline = Drawing.TextUnderlineValues.Dotted;
                    break;
                // Do nothing ("")
                case "none":
                case "space":
                    break;
                default:
                    throw new MidalinFatalException("Unsupported Tab Stop Leader: " + tabLeader);
            }

        }

        /// <summary>
        /// The match is case-insensitive, and both the British and American spellings of centre are
        /// accepted. Any other value, including an empty string, throws, so the initial Left is
        /// always either overwritten or never returned.
        /// </summary>
        public static Drawing.TextAlignmentTypeValues GetTextAlignment(string justification)
        {
            Drawing.TextAlignmentTypeValues textAlignmentType = Drawing.TextAlignmentTypeValues.Left;
            switch (justification.ToLower())
            {
                case "left":
                    textAlignmentType = Drawing.TextAlignmentTypeValues.Left;
                    break;
                case "centre":
                case "center":
                    textAlignmentType = Drawing.TextAlignmentTypeValues.Center;
                    break;
                case "right":
                    textAlignmentType = Drawing.TextAlignmentTypeValues.Right;
                    break;
                case "justify":
                case "justified":
                    textAlignmentType = Drawing.TextAlignmentTypeValues.Justified;
                    break;
                default:
                    throw new MidalinFatalException("Unsupported TextAlignmentTypeValues: " + justification);
            }
            return textAlignmentType;
        }

        /// <summary>
        /// The match is case-insensitive and only top, centre/center and bottom are accepted;
        /// anything else throws, so the initial Top is never returned unmatched.
        /// </summary>
        public static Drawing.TextAnchoringTypeValues GetVerticalAlignment(string vAlign)
        {
            Drawing.TextAnchoringTypeValues textAnchoringType = Drawing.TextAnchoringTypeValues.Top;
            switch (vAlign.ToLower())
            {
                case "top":
                    textAnchoringType = Drawing.TextAnchoringTypeValues.Top;
                    break;
                case "centre":
                case "center":
                    textAnchoringType = Drawing.TextAnchoringTypeValues.Center;
                    break;
                case "bottom":
                    textAnchoringType = Drawing.TextAnchoringTypeValues.Bottom;
                    break;
                default:
                    throw new MidalinFatalException("Unsupported TextAnchoringTypeValues: " + vAlign);
            }

            return textAnchoringType;
        }

        /// <summary>
        /// The match is case-insensitive; dash and its dot combinations map to the large-dash
        /// presets rather than the short ones, and unknown styles throw.
        /// </summary>
        public static Drawing.PresetLineDashValues GetBorderValue(string lineStyle)
        {
            Drawing.PresetLineDashValues presetLineDashValues = Drawing.PresetLineDashValues.Solid;
            switch (lineStyle.ToLower())
            {
                case "continuous":
                    presetLineDashValues = Drawing.PresetLineDashValues.Solid;
                    break;
                case "dot":
                    presetLineDashValues = Drawing.PresetLineDashValues.Dot;
                    break;
                case "dash":
                    presetLineDashValues = Drawing.PresetLineDashValues.LargeDash;
                    break;
                case "dashdot":
                    presetLineDashValues = Drawing.PresetLineDashValues.LargeDashDot;
                    break;
                case "dashdotdot":
                    presetLineDashValues = Drawing.PresetLineDashValues.LargeDashDotDot;
                    break;
                default:
                    throw new MidalinFatalException("Unsupported PresetLineDashValues: " + lineStyle);
            }
            return presetLineDashValues;
        }

        /// <summary>
        /// Unlike the other mappers, the switch here is case-sensitive because "A"/"a" and "I"/"i"
        /// choose upper- versus lower-case schemes; both "1" and an empty string give arabic
        /// numbering followed by a period.
        /// </summary>
        public static Drawing.TextAutoNumberSchemeValues GetNumberingFormat(string numFormat)
        {
            Drawing.TextAutoNumberSchemeValues textAutoNumberScvalues = Drawing.TextAutoNumberSchemeValues.ArabicPeriod;
            switch (numFormat)
            {
                case "1":
                    textAutoNumberScvalues = Drawing.TextAutoNumberSchemeValues.ArabicPeriod;
                    break;
                case "A":
                    textAutoNumberScvalues = Drawing.TextAutoNumberSchemeValues.AlphaUpperCharacterPeriod;
                    break;
                case "a":
                    textAutoNumberScvalues = Drawing.TextAutoNumberSchemeValues.AlphaLowerCharacterPeriod;
                    break;
                case "i":
                    textAutoNumberScvalues = Drawing.TextAutoNumberSchemeValues.RomanLowerCharacterPeriod;
                    break;
                case "I":
                    textAutoNumberScvalues = Drawing.TextAutoNumberSchemeValues.RomanUpperCharacterPeriod;
                    break;
                case "":
                    textAutoNumberScvalues = Drawing.TextAutoNumberSchemeValues.ArabicPeriod;
                    break;
                default:
                    throw new MidalinFatalException("Unsupported TextAutoNumberSchemeValues: " + numFormat);
            }
            return textAutoNumberScvalues;
        }

        /// <summary>
        /// Returns a preset colour sorted by it's name
        /// </summary>
        /// <param name="colour"></param>
        /// <returns></returns>
        public static Drawing.PresetColorValues GetPresetColour(string colour)
        {
            // The switch has no default case, so any unrecognised colour name silently returns
            // White instead of throwing.
            Drawing.PresetColorValues presetcolor = Drawing.PresetColorValues.White;
            switch (colour.ToLower())
            {
                case "white":
                    presetcolor = Drawing.PresetColorValues.White;
                    break;
                case "red":
                    presetcolor = Drawing.PresetColorValues.Red;
                    break;
                case "green":
                    presetcolor = Drawing.PresetColorValues.Green;
                    break;
                case "blue":
                    presetcolor = Drawing.PresetColorValues.Blue;
                    break;
                case "yellow":
                    presetcolor = Drawing.PresetColorValues.Yellow;
                    break;
                case "brown":
                    presetcolor = Drawing.PresetColorValues.Brown;
                    break;
                case "pink":
                    presetcolor = Drawing.PresetColorValues.Pink;
                    break;
                case "black":
                    presetcolor = Drawing.PresetColorValues.Black;
                    break;
                case "cyan":
                    presetcolor = Drawing.PresetColorValues.Cyan;
                    break;
                case "grey":
                    presetcolor = Drawing.PresetColorValues.Grey;
                    break;
                case "magenta":
                    presetcolor = Drawing.PresetColorValues.Magenta;
                    break;
                case "purple":
                    presetcolor = Drawing.PresetColorValues.Purple;
                    break;
                case "violet":
                    presetcolor = Drawing.PresetColorValues.Violet;
                    break;
                case "indigo":
                    presetcolor = Drawing.PresetColorValues.Indigo;
                    break;
                case "orange":
                    presetcolor = Drawing.PresetColorValues.Orange;
                    break;
                case "silver":
                    presetcolor = Drawing.PresetColorValues.Silver;
                    break;
                case "gold":
                    presetcolor = Drawing.PresetColorValues.Gold;
                    break;
            }
            return presetcolor;
        }

        #region PPT Merging
        /// <summary>
        /// Merges pptImports from the rle parameter into the report file.
        /// </summary>
        /// <param name="reportFilePath">The fully qualified path of the report file.</param>
        /// <param name="pptImports">A RenderLog instance containing the list of slides to import into the report.</param>
        /// <exception cref="ArgumentNullException">Thrown when parameters are null.</exception>
        /// <exception cref="FileNotFoundException">Thrown when parameter references a file that does not exist.</exception>
        /// <exception cref="ArgumentOutOfRangeException">Thrown when rle contains a RenderLogEntry with an invalid slide number.</exception>
        public static void MergeSlides(string reportFilePath, List<RenderLogHelper.RenderLogEntry> pptImports, bool ImportMSlide)
        {
            // The arguments are checked before the report is opened, so these exceptions are the
            // only ones that reach the caller from validation.
            if (string.IsNullOrEmpty(reportFilePath))
            {
                throw new ArgumentNullException("reportFilePath");
            }
            if (!File.Exists(reportFilePath))
            {
                throw new FileNotFoundException("reportFilePath references a file that does not exist.", reportFilePath);
            }
            if (pptImports == null)
            {
                throw new ArgumentNullException("pptImports");
            }
            using (PresentationDocument reportPPT = PresentationDocument.Open(reportFilePath, true))
            {
                // The slide count is read once and used to bound every entry's SlideNo; the
                // imports only add shapes, so the count does not change during the loop.
                int reportPPTSldCnt = PresentationHelper.CountSlides(reportPPT);

                // Each entry is processed inside its own try block: any failure, including the
                // per-entry validation exceptions below, is logged and skipped, and the remaining
                // entries are still merged.
                foreach (var logEntry in pptImports)
                {
                    try
                    {
                        if (logEntry == null)
                        {
                            throw new ArgumentNullException("logEntry");
                        }
                        // SlideNo is 1-based; with five slides in the report, values 1 to 5 are
                        // accepted and 0 or 6 are rejected.
                        if (logEntry.SlideNo - 1 < 0 || logEntry.SlideNo - 1 >= reportPPTSldCnt)
                        {
                            throw new ArgumentOutOfRangeException("logEntry.SlideNo", string.Format("Must be greater than zero and lower than {0}", reportPPTSldCnt));
                        }
                        if (string.IsNullOrEmpty(logEntry.FileName))
                        {
                            throw new ArgumentNullException("logEntry.FileName", "Must represent a valid pptx file.");
                        }
                        if (!File.Exists(logEntry.FileName))
                        {
                            throw new FileNotFoundException("logEntry.FileName references a file that does not exist.", logEntry.FileName);
                        }

                        using (PresentationDocument newPPTSmallPPTX = PresentationDocument.Open(logEntry.FileName, false))
                        {
                            // The single-argument overload picks the slide to copy from the small
                            // presentation, while the two-argument call below locates the report
                            // slide by its number.
                            SlidePart PPTChartItemSlidePart = PresentationHelper.GetSlidePart(newPPTSmallPPTX);
                            if (PPTChartItemSlidePart == null)
                            {
                                throw new ArgumentNullException("sourceSlide");
                            }

                            SlidePart PPTReportSlidePart = PresentationHelper.GetSlidePart(reportPPT, logEntry.SlideNo);
                            if (PPTReportSlidePart == null)
                            {
                                throw new ArgumentNullException("targetSlide");
                            }

                            List<OpenXmlElement> newElements = new List<OpenXmlElement>();
                            // Create new positioning offsets for any new elements.
                            List<GraphicFrame> GraphFrames = PPTChartItemSlidePart.Slide.CommonSlideData.ShapeTree.Elements<GraphicFrame>().Any() ? PPTChartItemSlidePart.Slide.CommonSlideData.ShapeTree.Elements<GraphicFrame>().ToList() : new List<GraphicFrame>();
                            foreach (GraphicFrame frm in GraphFrames)
                            {
                                // Every Offset under the frame is shifted by the entry's position,
                                // converted from twips, so the copy appears at that displacement
                                // from its position in the source.
                                IEnumerable<DocumentFormat.OpenXml.Drawing.Offset> offsets = frm.Descendants<DocumentFormat.OpenXml.Drawing.Offset>();
                                if (offsets != null)
                                {
                                    foreach (DocumentFormat.OpenXml.Drawing.Offset os in offsets)
                                    {
                                        os.X.Value += (long)MeasureConverter.TwipsToEMU(logEntry.Position.xTwips);
                                        os.Y.Value += (long)MeasureConverter.TwipsToEMU(logEntry.Position.yTwips);
                                    }
                                }
                                // The offsets are edited on the source's in-memory tree, which was
                                // opened read-only, so only the clones carry the shifted positions
                                // into the report.
                                newElements.Add(frm.CloneNode(true));
                            }
                            List<GroupShape> GroupShps = PPTChartItemSlidePart.Slide.CommonSlideData.ShapeTree.Elements<GroupShape>().Any() ? PPTChartItemSlidePart.Slide.CommonSlideData.ShapeTree.Elements<GroupShape>().ToList() : new List<GroupShape>();
                            foreach (GroupShape shp in GroupShps)
                            {
                                // For groups, only the offsets inside the group's own properties
                                // are shifted; the child shapes keep their coordinates in the
                                // group's internal space and move together with the group.
                                IEnumerable<DocumentFormat.OpenXml.Drawing.Offset> offsets = shp.GroupShapeProperties.Descendants<DocumentFormat.OpenXml.Drawing.Offset>();
                                if (offsets != null)
                                {
                                    foreach (DocumentFormat.OpenXml.Drawing.Offset os in offsets)
                                    {
                                        os.X.Value += (long)MeasureConverter.TwipsToEMU(logEntry.Position.xTwips);
                                        os.Y.Value += (long)MeasureConverter.TwipsToEMU(logEntry.Position.yTwips);
                                    }
                                }
                                newElements.Add(shp.CloneNode(true));
                            }
                            List<Shape> Shapes = PPTChartItemSlidePart.Slide.CommonSlideData.ShapeTree.Elements<Shape>().Any() ? PPTChartItemSlidePart.Slide.CommonSlideData.ShapeTree.Elements<Shape>().ToList() : new List<Shape>();
                            foreach (Shape shp in Shapes)
                            {
                                // Plain shapes have every Offset descendant shifted, the same as
                                // graphic frames.
                                IEnumerable<DocumentFormat.OpenXml.Drawing.Offset> offsets = shp.Descendants<DocumentFormat.OpenXml.Drawing.Offset>();
                                if (offsets != null)
                                {
                                    foreach (DocumentFormat.OpenXml.Drawing.Offset os in offsets)
                                    {
                                        os.X.Value += (long)MeasureConverter.TwipsToEMU(logEntry.Position.xTwips);
                                        os.Y.Value += (long)MeasureConverter.TwipsToEMU(logEntry.Position.yTwips);
                                    }
                                }
                                newElements.Add(shp.CloneNode(true));
                            }
                            // Add the new items to the report.
                            PPTReportSlidePart.Slide.CommonSlideData.ShapeTree.Append(newElements);
                            // The slide part is saved after each entry, so entries that succeeded
                            // stay saved even if a later entry fails.
                            PPTReportSlidePart.Slide.Save();
                            newPPTSmallPPTX.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        if (log.IsErrorEnabled)
                        {
                            log.Error(ex);
                        }
                    }
                }
                reportPPT.Close();
            }
        }
        #endregion
        #endregion
    }
}
