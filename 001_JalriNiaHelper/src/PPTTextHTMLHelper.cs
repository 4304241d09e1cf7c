/*
 * Converts an HTML fragment into DrawingML paragraphs and runs inside a slide text body.
 * InsertHTML turns the markup into well-formed XML with HtmlAgilityPack, and ParseHTML streams
 * that XML through an XmlTextReader, sending start tags to StartTag, text to ValueTag and end tags
 * to EndTag. These handlers share the current paragraph, the current run, three flags and a
 * paragraph counter by ref. They also share two stacks of cloned paragraph and run properties: an
 * opening tag pushes the outer formatting and the matching close pops it back, so nested tags
 * restore what was in force before. A part counter, advanced by vrsbr elements, decides which
 * stretch of the HTML is actually appended to the text body, and CreateParagraph and CreateRun
 * build the starting formatting from the text style.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml.Linq;
using System.Xml;
using HtmlAgilityPack;
using System.Web;

using System.IO.Packaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Drawing;

using JalriNia.Helper.OfficeAutomation;
using JalriNia.Utility;

namespace JalriNia.Helper

{
    /// <summary>
    /// Keeps no state between calls: all parse state lives in locals passed by ref, and the static
    /// fields are a logger and a read-only regex.
    /// </summary>
    public static class PPTTextHTMLHelper
    {
        private static readonly log4net.ILog log = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Finds the first unsigned number in an attribute value, with an optional decimal part:
        /// "120px" gives "120" and "12.5pt" gives "12.5". A leading minus sign is not part of the
        /// match, so "-5" yields 5.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex _RXNums = new System.Text.RegularExpressions.Regex(@"\b[0-9]*\.?[0-9]+");

        public static void InsertHTML(string htmlText, JalriNia.Domain .RD.DRAROVIOComponent drarovioTextComp, SlidePart partSlide, DocumentFormat.OpenXml.Presentation.TextBody textBody, JalriNia.Domain.ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, DocumentFormat.OpenXml.Drawing.Paragraph existingPara, int partNo, OfficeApps msApps)
        {
            // Wrapping gives the XML a single root even when the fragment is bare text or has
            // several top-level elements, and that root is the html element StartTag handles.
            htmlText = "<html>" + htmlText.Trim() + "</html>";

            HtmlDocument htmlDoc = new HtmlDocument();
            htmlDoc.LoadHtml(htmlText);
            // Save must emit XML rather than HTML, with void tags such as br and img closed, or
            // the XmlTextReader in ParseHTML cannot read it.
            htmlDoc.OptionOutputAsXml = true;    //prints out valid XML 
            using (MemoryStream ms = new MemoryStream())
            {
                // The writer is closed before reading: ParseHTML closes the stream.
                using (XmlWriter xmlWriter = XmlWriter.Create(ms))
                    htmlDoc.Save(xmlWriter);
                // Rewinds the stream after writing; without this the reader would start at the end
                // and see no nodes.
                ms.Position = 0;

                ParseHTML(ms, drarovioTextComp, partSlide, textBody, reportDetails, resourceCache, imageParts, existingPara, partNo, msApps);
            }
        }

        private static void ParseHTML(Stream xmlStream, JalriNia.Domain .RD.DRAROVIOComponent drarovioTextComp, SlidePart partSlide, DocumentFormat.OpenXml.Presentation.TextBody textBody, JalriNia.Domain.ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, DocumentFormat.OpenXml.Drawing.Paragraph existingPara, int partNo, OfficeApps msApps)
        {
            // If the component style is not a DRAROVIOTextStyle, the cast yields null and the
            // first use of the style throws.
            JalriNia.Domain .RD.DRAROVIOTextStyle drarovioTextStyle = drarovioTextComp.ComponentStyle as JalriNia.Domain .RD.DRAROVIOTextStyle;

            // The bottom entry of each stack is the starting formatting; every block or inline tag
            // pushes the formatting that was in force outside it and pops it again on close.
            Stack<ParagraphProperties> paraPropStack = new Stack<ParagraphProperties>();
            Stack<RunProperties> runPropStack = new Stack<RunProperties>();
            DocumentFormat.OpenXml.Drawing.Paragraph para;
            // Counts paragraphs attached so far. PushNewParagraph uses it to keep the style's
            // bullets on the first paragraph only.
            int paraNo = 0;
            // paraUsed means the current paragraph has been handled for the body, runUsed means
            // the current run is already a child of the current paragraph, and paraEmpty means
            // nothing has been written to the paragraph yet. Together they let content be attached
            // lazily, only when text or an inline object arrives.
            bool paraUsed = false;
            bool runUsed = false;
            bool paraEmpty = true;
            bool isLIBullet = false;

            if (existingPara == null)
            {
                // Builds the starting paragraph from the style at the default font size.
                DocumentFormat.OpenXml.Drawing.Paragraph defPara = CreateParagraph(drarovioTextStyle.Default.Font.FontSize, drarovioTextStyle, partSlide, imageParts, reportDetails, resourceCache);
                // With paraNo at 0 no bullets are stripped. The pushed properties become the
                // bottom of the paragraph stack, and the returned paragraph stays detached until
                // the first text attaches it.
                para = PushNewParagraph(paraPropStack, defPara, drarovioTextStyle, paraNo, isLIBullet);
            }
            else
            {
                //must always use existing para as we're wrapping the HTML with <html> ... </html>
                para = existingPara;
                // Marking the existing paragraph as used means text before the first block tag
                // goes straight into it without appending it to the body again. Later pushes clone
                // its ParagraphProperties, so it must have them.
                paraUsed = true;
            }

            // The base run comes from the style's default font and kerning.
            DocumentFormat.OpenXml.Drawing.Run run = CreateRun(drarovioTextStyle.Default.Font, drarovioTextStyle.Default.Kerning);
            // Pushing stores the default run properties at the bottom of the run stack; the
            // returned run is a fresh copy not yet in any paragraph.
            run = PushNewRun(runPropStack, run.RunProperties);

            // Parts are numbered from 1, so HTML with no vrsbr elements is all part 1 and reaches
            // the body only when partNo is 1.
            int currPart = 1;

            try
            {
                using (XmlTextReader reader = new XmlTextReader(new StreamReader(xmlStream, Encoding.Unicode)))
                {
                    // Clearing the resolver stops the reader from fetching any external DTD or
                    // entity.
                    reader.XmlResolver = null;
                    while (reader.Read())
                    {
                        switch (reader.NodeType)
                        {
                            case XmlNodeType.Element:
                                StartTag(reader, ref para, ref run, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, drarovioTextComp, runPropStack, paraPropStack, reportDetails, resourceCache, imageParts, partSlide, textBody, partNo, ref currPart, ref isLIBullet, msApps);
                                break;

                            // Whitespace-only text between tags arrives as a Whitespace node type,
                            // which this switch does not handle, so it produces no output.
                            case XmlNodeType.Text:
                            case XmlNodeType.CDATA:
                                ValueTag(reader.Value, ref para, ref run, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, runPropStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart);
                                break;

                            case XmlNodeType.EndElement:
                                EndTag(reader.Name, ref para, ref run, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, paraPropStack, runPropStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart, ref isLIBullet);
                                break;

                            case XmlNodeType.Attribute:
                                break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Logs and rethrows. Paragraphs appended before the failure stay in the text body.
                log.Error("Error occurred parsing HTML:" + e.Message, e);
                throw e;
            }

        }

        private static void StartTag(XmlTextReader reader, ref DocumentFormat.OpenXml.Drawing.Paragraph currPara, ref DocumentFormat.OpenXml.Drawing.Run currRun, ref bool runUsed, ref bool paraUsed, ref bool paraEmpty, ref int paraNo, 
                                        JalriNia.Domain .RD.DRAROVIOComponent drarovioTextComp, Stack<RunProperties> rpStack, Stack<ParagraphProperties> ppStack, 
                                        JalriNia.Domain.ReportDetails reportDetails, List<string> resourceCache, Dictionary<string, ImagePart> imageParts, SlidePart partSlide, DocumentFormat.OpenXml.Presentation.TextBody textBody, int partNo, ref int currPart, ref bool isLIBullet, OfficeApps msApps)
        {
            JalriNia.Domain .RD.DRAROVIOTextStyle drarovioTextStyle = drarovioTextComp.ComponentStyle as JalriNia.Domain .RD.DRAROVIOTextStyle;

            // Lowercasing makes tag matching case-insensitive.
            string tag = reader.Name.ToLower();
            // Empty elements such as a self-closed p produce no EndElement node, so the block
            // cases below call EndTag themselves to keep the stacks balanced.
            bool isEmpty = reader.IsEmptyElement;

            Dictionary<string, string> attribs = null;
            attribs = new Dictionary<string, string>();
            if (reader.HasAttributes)
            {
                for (int i = 0; i < reader.AttributeCount; i++)
                {
                    reader.MoveToAttribute(i);
                    // Attribute names are lowercased as well. If two names collide after
                    // lowercasing, the first value is kept.
                    if (!attribs.ContainsKey(reader.Name.ToLower()))
                    {
                        attribs.Add(reader.Name.ToLower(), reader.Value);
                    }
                }
                // Returns the reader from the last attribute to the element, so the next Read
                // continues after this element.
                reader.MoveToElement();
            }

            switch (tag)
            {
                case "html":
                    // Applies only when the whole html element is empty and nothing has been
                    // emitted yet. A single space is written so the shape still gets one line of
                    // text.
                    if (isEmpty && paraNo == 0)
                    {
                        //need to make a blank line if an empty HTML was fed to us so we create a space
                        ValueTag(" ", ref currPara, ref currRun, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, rpStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart);
                        EndTag(tag, ref currPara, ref currRun, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, ppStack, rpStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart, ref isLIBullet);
                    }
                    break;

                case "vrsdatarow":
                case "p":
                    if (tag == "vrsdatarow")
                    {
                        // Resetting the counter makes the row's first paragraph count as the first
                        // one again, so it keeps the style's bullet properties.
                        paraNo = 0;
                    }
                    // Pushes the outer paragraph and run formatting and starts a detached
                    // paragraph; it is attached when content arrives or when the tag closes empty.
                    currPara = PushNewParagraph(ppStack, currPara, drarovioTextStyle, paraNo, isLIBullet);
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    paraUsed = false;
                    runUsed = false;
                    paraEmpty = true;
                    if (attribs.ContainsKey("align"))
                    {
                        // Maps the align attribute onto this paragraph only; the outer properties
                        // on the stack are unaffected.
                        currPara.ParagraphProperties.Alignment = PresentationHelper.GetTextAlignment(attribs["align"]);
                    }
                    if (isEmpty)
                    {
                        // An empty p still attaches its paragraph with an empty Text so it takes
                        // up a line, and EndTag then pops the stacks it pushed.
                        ValueTag("", ref currPara, ref currRun, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, rpStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart);
                        EndTag(tag, ref currPara, ref currRun, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, ppStack, rpStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart, ref isLIBullet);
                    }
                    break;

                case "img":
                    if (attribs.ContainsKey("src"))
                    {
                        string url = attribs["src"].Trim();

                        // Keeps only the last path segment whichever separator is used, so
                        // "img\\sub/pic.png" gives "pic.png" and a bare name is used as is.
                        int idx = url.LastIndexOfAny(new char[] { '\\', '/' });
                        string filename;
                        if (idx != -1)
                        {
                            filename = url.Substring(idx + 1);
                        }
                        else
                        {
                            filename = url;
                        }
                        string imgName = filename;
                        switch (imgName.ToLower())
                        {
                            // The marker gif names below are matched case-insensitively, because
                            // the switch is on the lowercased name.
                            case "vrsfootnote.gif":
                                // The alt text is URL-decoded and the literal "&#13;" and "&#10;"
                                // strings are removed before it is wrapped in a Footnote element
                                // and parsed.
                                string tmp = HttpUtility.UrlDecode(attribs["alt"], Encoding.UTF8);
                                string xml = "<Footnote>" + tmp.Replace("&#13;", "").Replace("&#10;", "") + "</Footnote>";

                                JalriNia.Domain .RD.DRAROVIOFootnote drarovioFootnote = new JalriNia.Domain .RD.DRAROVIOFootnote(null);

                                MemoryStream xmlStream = new MemoryStream(Encoding.UTF8.GetBytes(xml));
                                WRSXMLParser.ParseXML(xmlStream, drarovioFootnote);
                                // The parsed footnote gets a fresh UID from the report details.
                                drarovioFootnote.UID = reportDetails.GetUId();

                                // Same lazy attach as ValueTag: the paragraph joins the body only
                                // in the selected part, but paraNo counts it regardless.
                                if (!paraUsed)
                                {
                                    if (currPart == partNo)
                                        textBody.AppendChild(currPara);
                                    paraUsed = true;
                                    paraNo++;
                                }

                                if (!runUsed)
                                {
                                    currPara.AppendChild(currRun);
                                }
                                runUsed = true;

                                // Appends a fresh run with the current properties and an empty
                                // Text as the inline object. The pop then hands back another
                                // detached run with the same properties, so text that follows
                                // starts a new run after this one, and the stack depth is
                                // unchanged.
                                currRun = PushNewRun(rpStack, currRun.RunProperties);
                                currPara.AppendChild(currRun);
                                if (currRun.Text == null)
                                    currRun.Text = new Text();

                                currRun = PopNewRun(rpStack);
                                runUsed = false;
                                paraEmpty = false;

                                break;
                            #region keep options
                            // Keep-option markers produce no output.
                            case "keepwithnext.gif":
                                break;
                            case "keeptogether.gif":
                                break;
                            #endregion
                            // Footnote-insert markers are skipped entirely.
                            case "insert_fn.gif":
                                break;
                            case "insert_pagebreak.gif":
                                // No break element is emitted; the marker only makes sure the
                                // paragraph and current run are attached and that the run holds a
                                // Text element.
                                if (!paraUsed)
                                {
                                    if (currPart == partNo)
                                        textBody.AppendChild(currPara);
                                    paraUsed = true;
                                    paraNo++;
                                }

                                if (!runUsed)
                                {
                                    currPara.AppendChild(currRun);
                                }
                                runUsed = true;

                                if (currRun.Text == null)
                                {
                                    currRun.Text = new Text();
                                }
                                break;

                            default:
                                bool downloadFlag;
                                // Resolves the image name to a local file path, using the resource
                                // cache.
                                string imgFilename = Helper.UtilityHelper.DownloadImageFile(reportDetails, imgName, resourceCache, msApps, out downloadFlag);
                                // A returned path ending in red.png is treated as an image that
                                // could not be found. An error is recorded on the component, and
                                // processing carries on with that file.
                                if (imgFilename.EndsWith("red.png"))
                                {
                                    // A VerboseErrorMessages value of "0" gives a generic
                                    // timestamped message; any other value, including the default
                                    // "1", names the missing image.
                                    if (JalriNia.Settings.ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                                    {
                                        drarovioTextComp.AddNewError("File not found " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                    }
                                    else
                                    {
                                        drarovioTextComp.AddNewError("Could not find image file " + imgName);
                                    }
                                }
                                System.IO.FileInfo fi = new System.IO.FileInfo(imgFilename);
                                // From here on the name is the one of the file actually on disk.
                                imgName = fi.Name;

                                double imgWidth = 0, imgHeight = 0;
                                bool fixedSize = true;
                                // The size is fixed only when both attributes are present, both
                                // contain a number and both convert to a positive value. For
                                // example, width="120px" gives 120 pixels passed to PixelsToEMU;
                                // anything else falls back to the bitmap.
                                if (attribs.ContainsKey("width") && attribs.ContainsKey("height"))
                                {
                                    System.Text.RegularExpressions.Match wid = _RXNums.Match(attribs["width"]);
                                    if (wid.Success)
                                    {
                                        imgWidth = MeasureConverter.PixelsToEMU(Double.Parse(wid.Value));
                                    }
                                    else
                                    {
                                        fixedSize = false;
                                    }

                                    wid = _RXNums.Match(attribs["height"]);
                                    if (wid.Success)
                                    {
                                        imgHeight = MeasureConverter.PixelsToEMU(Double.Parse(wid.Value));
                                    }
                                    else
                                    {
                                        fixedSize = false;
                                    }
                                    if (imgWidth <= 0 || imgHeight <= 0)
                                        fixedSize = false;
                                }
                                else
                                {
                                    fixedSize = false;
                                }

                                if (!fixedSize)
                                {
                                    // The fallback opens the bitmap and converts its pixel size
                                    // using its own horizontal and vertical DPI. The work is done
                                    // under the global mutex, so it is serialized with any other
                                    // code holding that lock.
                                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                    {
                                        using (System.Drawing.Image img = new System.Drawing.Bitmap(imgFilename))
                                        {
                                            imgWidth = MeasureConverter.PixelsToEMU(img.Width, (double)img.HorizontalResolution);
                                            imgHeight = MeasureConverter.PixelsToEMU(img.Height, (double)img.VerticalResolution);
                                        }
                                    }
                                }

                                // Attaches the paragraph and run lazily, as for text, before the
                                // image's own run is added.
                                if (!paraUsed)
                                {
                                    if (currPart == partNo)
                                        textBody.AppendChild(currPara);
                                    paraUsed = true;
                                    paraNo++;
                                }
                                if (!runUsed)
                                {
                                    currPara.AppendChild(currRun);
                                    if (currRun.Text == null)
                                        currRun.Text = new Text();
                                }
                                runUsed = true;

                                // Adds the image's placeholder run and then swaps in a detached
                                // run with the same properties, as in the footnote case.
                                currRun = PushNewRun(rpStack, currRun.RunProperties);
                                currPara.AppendChild(currRun);
                                if (currRun.Text == null)
                                    currRun.Text = new Text();

                                currRun = PopNewRun(rpStack);
                                runUsed = false;
                                paraEmpty = false;

                                break;

                        }
                    }
                    break;

                case "blockquote":
                    // Unlike p, blockquote leaves paraEmpty as it was, so a quote closed without
                    // content only gets a blank line if nothing was written before it.
                    currPara = PushNewParagraph(ppStack, currPara, drarovioTextStyle, paraNo, isLIBullet);
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    paraUsed = false;
                    runUsed = false;
                    if (currPara.ParagraphProperties.LeftMargin == null)
                    {
                        // Each level adds 1.27 cm (half an inch) to the left margin, so two nested
                        // quotes indent by 2.54 cm; the pop on close restores the outer margin.
                        currPara.ParagraphProperties.LeftMargin = MeasureConverter.ToInt32Value(MeasureConverter.CentimetersToEMU(1.27d));
                    }
                    else
                    {
                        currPara.ParagraphProperties.LeftMargin = (int)currPara.ParagraphProperties.LeftMargin + (int)MeasureConverter.CentimetersToEMU(1.27d);
                    }
                    break;

                case "br":
                    // A break needs an attached paragraph, so one is attached first if necessary.
                    if (!paraUsed)
                    {
                        if (currPart == partNo)
                            textBody.AppendChild(currPara);
                        paraUsed = true;
                        paraNo++;
                    }
                    // The break goes after any run already in the paragraph.
                    currPara.AppendChild(new DocumentFormat.OpenXml.Drawing.Break());
                    // Push then pop yields a detached run with the same properties and leaves the
                    // stack depth unchanged. Text after the break then lands in a new run placed
                    // after the break, rather than in the earlier run that sits before it.
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    currRun = PopNewRun(rpStack);
                    runUsed = false;
                    paraEmpty = false;

                    break;

                case "ul":
                    // Describes a bullet list: character '·' in the Symbol font, 10 pt, black.
                    JalriNia.Domain .RD.DRAROVIOTextList drarovioTextListUL = new JalriNia.Domain .RD.DRAROVIOTextList(null);
                    drarovioTextListUL.Char = (int)'·';
                    drarovioTextListUL.Font = "Symbol";
                    drarovioTextListUL.Size = 10;
                    drarovioTextListUL.R = 0;
                    drarovioTextListUL.G = 0;
                    drarovioTextListUL.B = 0;
                    drarovioTextListUL.List = "Bullet";

                    // The push happens before bullets are set, so the outer properties saved on
                    // the stack stay bullet-free and are restored on the closing ul. No run is
                    // pushed, which matches EndTag's ul case popping only a paragraph.
                    currPara = PushNewParagraph(ppStack, currPara, drarovioTextStyle, paraNo, isLIBullet);
                    paraUsed = false;

                    PresentationHelper.CreateBulletProperties(drarovioTextListUL, drarovioTextStyle.Default.Font, -1, partSlide, currPara.ParagraphProperties, imageParts, reportDetails, resourceCache);
                    // Left margin and an equal negative indent form a hanging indent, with the
                    // bullet sitting left of the text. The legacy report setting chooses which
                    // twips constant is used.
                    currPara.ParagraphProperties.LeftMargin = MeasureConverter.ToInt32Value(MeasureConverter.TwipsToEMU(reportDetails.UseJALVOROLegacySettings ? JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS_LEGACY : JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS));
                    currPara.ParagraphProperties.Indent = MeasureConverter.ToInt32Value(MeasureConverter.TwipsToEMU((reportDetails.UseJALVOROLegacySettings ? JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS_LEGACY : JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS) * -1));

                    break;

                case "ol":
                    currPara = PushNewParagraph(ppStack, currPara, drarovioTextStyle, paraNo, isLIBullet);
                    paraUsed = false;

                    JalriNia.Domain .RD.DRAROVIOTextList drarovioTextListOL = new JalriNia.Domain .RD.DRAROVIOTextList(null);
                    drarovioTextListOL.List = "Sequential";
                    // Numbering defaults to "1"; a type attribute such as "a" or "I" overrides it.
                    drarovioTextListOL.SeqStyle = "1";
                    if (attribs.ContainsKey("type"))
                    {
                        drarovioTextListOL.SeqStyle = attribs["type"];
                    }

                    // The numbering glyphs use a separate 10 pt black Symbol font rather than the
                    // style's default font.
                    JalriNia.Domain .RD.DRAROVIOFont drarovioFont = new JalriNia.Domain .RD.DRAROVIOFont(null);
                    drarovioFont.FontName = "Symbol";
                    drarovioFont.FontSize = 10;
                    drarovioFont.FontFore = new JalriNia.Domain .RD.DRAROVIOColour("000000");

                    PresentationHelper.CreateBulletProperties(drarovioTextListOL, drarovioFont, -1, partSlide, currPara.ParagraphProperties, imageParts, reportDetails, resourceCache);
                    currPara.ParagraphProperties.LeftMargin = MeasureConverter.ToInt32Value(MeasureConverter.TwipsToEMU(reportDetails.UseJALVOROLegacySettings ? JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS_LEGACY : JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS));
                    currPara.ParagraphProperties.Indent = MeasureConverter.ToInt32Value(MeasureConverter.TwipsToEMU((reportDetails.UseJALVOROLegacySettings ? JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS_LEGACY : JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS) * -1));

                    break;

                case "li":
                    // The item's paragraph inherits the list's bullet properties through the
                    // clone, unless PushNewParagraph strips them because paraNo is above 0 and the
                    // style has a list.
                    currPara = PushNewParagraph(ppStack, currPara, drarovioTextStyle, paraNo, isLIBullet);
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    paraUsed = false;
                    runUsed = false;
                    // Set after the push, the flag protects paragraphs opened inside the item,
                    // such as a nested p, from bullet stripping, not the item's own paragraph.
                    // EndTag clears it when the item closes.
                    isLIBullet = true;
                    break;

                case "hr":
                    currPara = PushNewParagraph(ppStack, currPara, drarovioTextStyle, paraNo, isLIBullet);
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    // A rule is attached immediately with an empty Text, so it yields an empty
                    // paragraph line even though it carries no content.
                    if (currPart == partNo)
                        textBody.AppendChild(currPara);
                    currPara.AppendChild(currRun);
                    if (currRun.Text == null)
                        currRun.Text = new Text();
                    paraUsed = true;
                    paraNo++;
                    runUsed = true;
                    paraEmpty = false;
                    if (isEmpty)
                    {
                        // The usual self-closed hr has no EndElement, so it closes itself here and
                        // pops what it pushed.
                        EndTag(tag, ref currPara, ref currRun, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, ppStack, rpStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart, ref isLIBullet);
                    }
                    break;

                case "strong":
                case "b":
                    // Inline tags push the outer run properties and edit only the copy on the new
                    // run; EndTag pops to restore the outer formatting.
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    runUsed = false;
                    currRun.RunProperties.Bold = true;
                    break;

                case "em":
                case "i":
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    runUsed = false;
                    currRun.RunProperties.Italic = true;
                    break;

                case "u":
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    runUsed = false;
                    currRun.RunProperties.Underline = TextUnderlineValues.Single;
                    break;

                case "strike":
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    runUsed = false;
                    currRun.RunProperties.Strike = TextStrikeValues.SingleStrike;
                    break;

                case "sup":
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    runUsed = false;
                    // Baseline is in thousandths of a percent, so 30000 raises the text by 30%.
                    currRun.RunProperties.Baseline = (Int32Value)30000;
                    break;

                case "sub":
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    runUsed = false;
                    // -25000 lowers the text by 25%.
                    currRun.RunProperties.Baseline = (Int32Value)(-25000);
                    break;

                case "font":
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    runUsed = false;
                    if (attribs.ContainsKey("face"))
                    {
                        string orig = attribs["face"];
                        // Swaps the requested face through the report style, and any text from the
                        // first '[' on is dropped: a swapped value of "Arial[2]" becomes "Arial".
                        string swapped = reportDetails.RDOStyle.SwapFont(orig);
                        if (swapped.IndexOf('[') != -1)
                            swapped = swapped.Remove(swapped.IndexOf('['));
                        // Both the Latin and complex-script typefaces are set, by updating
                        // existing children or appending new ones.
                        LatinFont font1 = currRun.RunProperties.GetFirstChild<LatinFont>();
                        ComplexScriptFont font2 = currRun.RunProperties.GetFirstChild<ComplexScriptFont>();
                        if (font1 != null)
                            font1.Typeface = swapped;
                        else
                            currRun.RunProperties.AppendChild(new LatinFont() { Typeface = swapped });
                        if (font2 != null)
                            font2.Typeface = swapped;
                        else
                            currRun.RunProperties.AppendChild(new ComplexScriptFont() { Typeface = swapped });
                    }
                    if (attribs.ContainsKey("size"))
                    {
                        // The size attribute is mapped through tenant configuration to a point
                        // value and stored in hundredths of a point, so a mapped "12" becomes
                        // 1200. Double.Parse throws if the mapped value is not numeric.
                        currRun.RunProperties.FontSize = (int)(100 * (Double.Parse(JalriNia.Settings.ConfigurationHelper.GetFontSizeValue(reportDetails.TenancyCd, attribs["size"]))));
                    }
                    if (attribs.ContainsKey("color"))
                    {
                        // "#ff8800" becomes "FF8800". An existing solid fill has its colour
                        // replaced, otherwise a new fill is appended.
                        string col = attribs["color"].ToUpper();
                        if (col.StartsWith("#"))
                            col = col.Substring(1);
                        SolidFill solidFill = currRun.RunProperties.GetFirstChild<SolidFill>();
                        if (solidFill != null)
                            solidFill.RgbColorModelHex = new RgbColorModelHex() { Val = col };
                        else
                            currRun.RunProperties.AppendChild(new SolidFill() { RgbColorModelHex = new RgbColorModelHex() { Val = col } });

                    }
                    break;

                case "vrsbr":	//<drarovio-br para="1" />
                    //need to make sure we're on a fresh line:
                    if (paraUsed && runUsed)
                    {
                        // The line break is added only when this paragraph and run already hold
                        // content and the para attribute is not "1". The break carries a copy of
                        // the current run properties.
                        if (!attribs.ContainsKey("para") || attribs["para"] != "1")
                        {
                            currPara.AppendChild(new DocumentFormat.OpenXml.Drawing.Break() { RunProperties = (DocumentFormat.OpenXml.Drawing.RunProperties)currRun.RunProperties.CloneNode(true) });
                        }
                    }
                    // Advances to the next part. Each push/pop pair hands back a detached
                    // paragraph and run with the current properties and leaves the stacks
                    // unchanged; the push may strip bullets once paraNo is above 0. With partNo 2,
                    // content before the first vrsbr is built but never appended, and content
                    // between the first and second vrsbr reaches the body.
                    currPart++;
                    currPara = PushNewParagraph(ppStack, currPara, drarovioTextStyle, paraNo, isLIBullet);
                    currPara = PopNewParagraph(ppStack);
                    currRun = PushNewRun(rpStack, currRun.RunProperties);
                    currRun = PopNewRun(rpStack);
                    paraUsed = false;
                    runUsed = false;
                    paraEmpty = false;
                    break;

            }
        }

        private static void ValueTag(string value, ref DocumentFormat.OpenXml.Drawing.Paragraph currPara, ref DocumentFormat.OpenXml.Drawing.Run currRun, ref bool runUsed, ref bool paraUsed, ref bool paraEmpty, ref int paraNo,
                                    Stack<RunProperties> rpStack, JalriNia.Domain .RD.DRAROVIOTextStyle drarovioTextStyle, JalriNia.Domain.ReportDetails reportDetails, DocumentFormat.OpenXml.Presentation.TextBody textBody, int partNo, int currPart)
        {
            // Attaches the paragraph on first content, but only within the selected part. paraNo
            // still counts paragraphs in other parts, so bullet stripping follows the whole HTML.
            if (!paraUsed)
            {
                if (currPart == partNo)
                    textBody.AppendChild(currPara);
                paraUsed = true;
                paraNo++;
            }
            if (!runUsed)
            {
                // The run is attached once; later text reuses it until a handler swaps in a new
                // run.
                currPara.AppendChild(currRun);
            }
            runUsed = true;
            // Appends to an existing Text, so adjacent text nodes in one run merge: "Hello", a
            // comment, then "World" gives "HelloWorld".
            Text t = currRun.GetFirstChild<Text>();
            if (t == null)
            {
                // DeEntitize turns entity references left in the value into characters. An empty
                // value still creates an empty Text, which is how blank lines are kept.
                currRun.AppendChild(new Text() { Text = HtmlEntity.DeEntitize(value) });
            }
            else
            {
                t.Text += HtmlEntity.DeEntitize(value);
            }
            paraEmpty = false;
        }

        private static void EndTag(string tag, ref DocumentFormat.OpenXml.Drawing.Paragraph currPara, ref DocumentFormat.OpenXml.Drawing.Run currRun, ref bool runUsed, ref bool paraUsed, ref bool paraEmpty, ref int paraNo,
                                    Stack<ParagraphProperties> ppStack, Stack<RunProperties> rpStack, JalriNia.Domain .RD.DRAROVIOTextStyle drarovioTextStyle, JalriNia.Domain.ReportDetails reportDetails, DocumentFormat.OpenXml.Presentation.TextBody textBody, int partNo, int currPart, 
                                    ref bool isLIBullet)
        {
            switch (tag)
            {
                case "vrsdatarow":
                case "p":
                case "blockquote":
                case "li":
                case "hr":
                    // A block that was never attached and got no content is given an empty Text
                    // here, so an empty p or li still takes up a line.
                    if (!paraUsed)
                    {
                        if (paraEmpty)
                        {
                            ValueTag("", ref currPara, ref currRun, ref runUsed, ref paraUsed, ref paraEmpty, ref paraNo, rpStack, drarovioTextStyle, reportDetails, textBody, partNo, currPart);
                        }
                    }
                    // Pops back the outer run and paragraph formatting as new detached elements.
                    // Text after the close tag therefore starts its own paragraph, attached when
                    // that text arrives.
                    currRun = PopNewRun(rpStack);
                    runUsed = false;

                    currPara = PopNewParagraph(ppStack);
                    paraUsed = false;

                    if (tag == "li")
                    {
                        // Closing an item turns bullet protection off for paragraphs that follow.
                        isLIBullet = false;
                    }
                    break;

                case "strong":
                case "b":
                case "em":
                case "i":
                case "u":
                case "strike":
                case "sup":
                case "sub":
                case "font":
                    // Inline tags pushed only a run, so only a run is popped.
                    currRun = PopNewRun(rpStack);
                    runUsed = false;
                    break;

                case "ul":
                case "ol":
                    // List tags pushed only a paragraph, so only a paragraph is popped.
                    currPara = PopNewParagraph(ppStack);
                    paraUsed = false;
                    break;

            }

        }

        private static DocumentFormat .OpenXml.Drawing.Run PushNewRun(Stack<RunProperties> rpStack, DocumentFormat.OpenXml.Drawing.RunProperties runProps)
        {
            // The stack gets one clone of the outer properties and the new run gets a separate
            // clone for the caller to edit. An OpenXml element can have only one parent, and a
            // popped entry is later attached to a run, so the two must not be the same element.
            rpStack.Push(runProps.CloneNode(true) as DocumentFormat.OpenXml.Drawing.RunProperties);
            DocumentFormat.OpenXml.Drawing.Run run = new DocumentFormat.OpenXml.Drawing.Run()
            {
                RunProperties = (DocumentFormat.OpenXml.Drawing.RunProperties)runProps.CloneNode(true),
            };
            return run;
        }

        private static DocumentFormat.OpenXml.Drawing.Run PopNewRun(Stack<RunProperties> rpStack)
        {
            // The popped element is used directly, so each stack entry is attached once. Pop on an
            // empty stack throws InvalidOperationException, so pushes and pops must stay balanced.
            DocumentFormat.OpenXml.Drawing.Run run = new DocumentFormat.OpenXml.Drawing.Run()
            {
                RunProperties = rpStack.Pop(),
            };
            return run;
        }

        private static DocumentFormat.OpenXml.Drawing.Paragraph PushNewParagraph(Stack<DocumentFormat.OpenXml.Drawing.ParagraphProperties> ppStack, DocumentFormat.OpenXml.Drawing.Paragraph para, JalriNia.Domain .RD.DRAROVIOTextStyle drarovioTextStyle, int paraNo, bool isLIBullet)
        {
            // Cloning leaves the given paragraph's own properties untouched; this throws if that
            // paragraph has no ParagraphProperties.
            DocumentFormat.OpenXml.Drawing.ParagraphProperties paragraphPropsSource = (DocumentFormat.OpenXml.Drawing.ParagraphProperties)para.ParagraphProperties.CloneNode(true);

            // Only the first paragraph keeps the style's bullet. With a style list of "Bullet",
            // the first p keeps it; once paraNo is 1, the next p gets indent 0 and every bullet
            // child removed. Stripping happens before the push, so the saved entry loses the
            // bullet too and popping does not bring it back.
            if (paraNo > 0 && drarovioTextStyle.Lists.List != "None" && !isLIBullet)
            {
                paragraphPropsSource.Indent = 0;
                BulletSizePercentage bsp = paragraphPropsSource.GetFirstChild<BulletSizePercentage>();
                BulletColor bc = paragraphPropsSource.GetFirstChild<BulletColor>();
                BulletFont bf = paragraphPropsSource.GetFirstChild<BulletFont>();
                AutoNumberedBullet anb = paragraphPropsSource.GetFirstChild<AutoNumberedBullet>();
                PictureBullet pb = paragraphPropsSource.GetFirstChild<PictureBullet>();
                CharacterBullet cb = paragraphPropsSource.GetFirstChild<CharacterBullet>();
                if (bsp != null)
                    bsp.Remove();
                if (bc != null)
                    bc.Remove();
                if (bf != null)
                    bf.Remove();
                if (anb != null)
                    anb.Remove();
                if (pb != null)
                    pb.Remove();
                if (cb != null)
                    cb.Remove();
            }

            // As with runs, the stack entry and the returned paragraph are separate clones.
            ppStack.Push(paragraphPropsSource.CloneNode(true) as DocumentFormat.OpenXml.Drawing.ParagraphProperties);
            DocumentFormat.OpenXml.Drawing.Paragraph paragraph = new DocumentFormat.OpenXml.Drawing.Paragraph()
            {
                ParagraphProperties = (DocumentFormat.OpenXml.Drawing.ParagraphProperties)paragraphPropsSource.CloneNode(true)
            };
            return paragraph;
        }

        private static DocumentFormat .OpenXml.Drawing.Paragraph PopNewParagraph(Stack<DocumentFormat.OpenXml.Drawing.ParagraphProperties> ppStack)
        {
            // Uses the popped properties directly, so each stack entry ends up on exactly one
            // paragraph.
            DocumentFormat.OpenXml.Drawing.Paragraph paragraph = new DocumentFormat.OpenXml.Drawing.Paragraph()
            {
                ParagraphProperties = ppStack.Pop()
            };
            return paragraph;
        }

        public static DocumentFormat.OpenXml.Drawing.Paragraph CreateParagraph(double fontSize, JalriNia.Domain .RD.DRAROVIOTextStyle drarovioTextStyle, SlidePart slidePart, Dictionary<string, ImagePart> imageParts, JalriNia.Domain.ReportDetails reportDetails, List<string> resourceCache)
        {
            DocumentFormat.OpenXml.Drawing.Paragraph paragraph = new DocumentFormat.OpenXml.Drawing.Paragraph()
            {
                ParagraphProperties = new DocumentFormat.OpenXml.Drawing.ParagraphProperties()
                {
                    Alignment = PresentationHelper.GetTextAlignment(drarovioTextStyle.Default.Align)
                }
            };

            // A list style adds bullet properties and a hanging indent: the left margin, with an
            // equal negative first-line indent.
            if (drarovioTextStyle.Lists.List != "None")
            {
                PresentationHelper.CreateBulletProperties(drarovioTextStyle.Lists, drarovioTextStyle.Default.Font, fontSize, slidePart, paragraph.ParagraphProperties, imageParts, reportDetails, resourceCache);
                paragraph.ParagraphProperties.LeftMargin = (int)MeasureConverter.TwipsToEMU(reportDetails.UseJALVOROLegacySettings ? JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS_LEGACY : JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS);
                paragraph.ParagraphProperties.Indent = (int)MeasureConverter.TwipsToEMU((reportDetails.UseJALVOROLegacySettings ? JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS_LEGACY : JalriNia.Settings.CommonConstants.BULLET_INDENT_TWIPS) * -1);
            }

            // Spacing is stored in hundredths of a point, so 240 twips, which is 12 pt, becomes
            // 1200.
            paragraph.ParagraphProperties.SpaceBefore = new DocumentFormat.OpenXml.Drawing.SpaceBefore()
            {
                SpacingPoints = new DocumentFormat.OpenXml.Drawing.SpacingPoints()
                {
                    Val = (int)(MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.SpBfrTwips) * 100)
                }
            };
            paragraph.ParagraphProperties.SpaceAfter = new DocumentFormat.OpenXml.Drawing.SpaceAfter()
            {
                SpacingPoints = new DocumentFormat.OpenXml.Drawing.SpacingPoints()
                {
                    Val = (int)(MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.SpAftTwips) * 100)
                }
            };

            // Line spacing is set as an exact point value only when the gap type is not "Single",
            // for example 360 twips giving 1800; single spacing leaves the default.
            if (drarovioTextStyle.Default.GapTyp != "Single")
            {
                paragraph.ParagraphProperties.LineSpacing = new DocumentFormat.OpenXml.Drawing.LineSpacing()
                {
                    SpacingPoints = new DocumentFormat.OpenXml.Drawing.SpacingPoints()
                    {
                        Val = (int)(MeasureConverter.TwipsToPoints(drarovioTextStyle.Default.GapTwips) * 100)
                    }
                };
            }
            return paragraph;
        }

        public static DocumentFormat.OpenXml.Drawing.Run CreateRun(JalriNia.Domain .RD.DRAROVIOFont drarovioFont, double kerning)
        {
            DocumentFormat.OpenXml.Drawing.Run r = new DocumentFormat.OpenXml.Drawing.Run();
            // The clamp writes back to the font object passed in, so the caller's style also holds
            // 1 afterwards.
            if (drarovioFont.FontSize < 1)
            {
                drarovioFont.FontSize = 1;
            }
            r.RunProperties = new DocumentFormat.OpenXml.Drawing.RunProperties()
            {
                FontSize = (int)(drarovioFont.FontSize * 100),
            };
            r.RunProperties.Bold = drarovioFont.FontBold;
            r.RunProperties.Italic = drarovioFont.FontItalic;
            r.RunProperties.Underline = drarovioFont.FontUnderline ? TextUnderlineValues.Single : TextUnderlineValues.None;
            // Superscript takes precedence over subscript; otherwise the baseline is set to 1.
            if (drarovioFont.FontSuperscript)
            {
                r.RunProperties.Baseline = 30000;
            }
            else if (drarovioFont.FontSubscript)
            {
                r.RunProperties.Baseline = -25000;
            }
            else
            {
                r.RunProperties.Baseline = 1;
            }
            r.RunProperties.Strike = drarovioFont.FontStrike ? DocumentFormat.OpenXml.Drawing.TextStrikeValues.SingleStrike : DocumentFormat.OpenXml.Drawing.TextStrikeValues.NoStrike;

            // A solid fill is added only when FontFore.A is false, using the hex value from
            // GetRGB.
            if (!drarovioFont.FontFore.A)
            {
                r.RunProperties.AppendChild(new SolidFill() { RgbColorModelHex = new RgbColorModelHex() { Val = drarovioFont.FontFore.GetRGB() } });
            }

            if (drarovioFont.FontShadow)
            {
                EffectList effList = new EffectList();
                // Blur and distance are in EMU, direction in 60000ths of a degree (2700000 is 45
                // degrees), and alpha in thousandths of a percent.
                DocumentFormat.OpenXml.Drawing.OuterShadow os = new DocumentFormat.OpenXml.Drawing.OuterShadow();
                os.BlurRadius = 38100;
                os.Distance = 38100;
                os.Direction = 2700000;
                os.Alignment = RectangleAlignmentValues.TopLeft;
                DocumentFormat.OpenXml.Drawing.RgbColorModelHex rgb = new DocumentFormat.OpenXml.Drawing.RgbColorModelHex(new DocumentFormat.OpenXml.Drawing.Alpha() { Val = 43137 }) { Val = "000000" };
                os.RgbColorModelHex = rgb;
                effList.OuterShadow = os;
                r.RunProperties.AppendChild(effList);
            }

            if (kerning > 0)
            {
                // The kerning value is stored in hundredths of a point, so 12 becomes 1200; zero
                // or negative input gives 0.
                r.RunProperties.Kerning = (int)(kerning * 100);
            }
            else
            {
                r.RunProperties.Kerning = 0;
            }

            // Font tags later overwrite these same two typeface children rather than adding
            // duplicates.
            r.RunProperties.AppendChild(new LatinFont() { Typeface = drarovioFont.FontName });
            r.RunProperties.AppendChild(new ComplexScriptFont() { Typeface = drarovioFont.FontName });

            return r;
        }
    }
}
