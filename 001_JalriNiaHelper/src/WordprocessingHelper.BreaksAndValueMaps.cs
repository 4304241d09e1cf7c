/*
 * Merges adjacent text runs that share formatting in a Word body, then marks each page-starting
 * section break as a vrsbr element in a matching XHTML document. It also supplies default
 * paragraph and character styles, a last-paragraph lookup, and maps from strings to Open XML
 * values for alignment, borders, numbering and tab leaders. FindSectionBreaks runs
 * CombineIdenticalRuns before AddBreaksToHTML, so a "{##...##}" token that was split across runs
 * with the same formatting is one Text when AddBreaksToHTML searches for it. The value-map methods
 * throw MidalinFatalException for any string they do not list.
 */
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System;
using System.Linq;
using System.Text;
using wpg = DocumentFormat.OpenXml.Wordprocessing;
using dw = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using d = DocumentFormat.OpenXml.Drawing;
using piw = DocumentFormat.OpenXml.Office2013.Word;
using ap = DocumentFormat.OpenXml.ExtendedProperties;
using m = DocumentFormat.OpenXml.Math;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.CustomProperties;
using System.Collections.Generic;
using log4net;
using JalriNia.Domain.RD;
using System.Xml.Linq;
using System.Xml;
using JalriNia.Utility;
using JalriNia.Domain;
using System.Web;
using System.Text.RegularExpressions;
using System.Reflection;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// Logger keyed to the declaring type, WordprocessingHelper, so every partial file of the
        /// class shares this one logger.
        /// </summary>
        static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Matches a digit run with an optional decimal part that starts at a word boundary: in "w
        /// 12.5pt" it matches "12.5", and in ".5" only "5", because there is no boundary before the
        /// dot.
        /// </summary>
        static readonly Regex _RXNums = new Regex(@"\b[0-9]*\.?[0-9]+");

        /// <summary>
        /// Default paragraph style with id "Normal": no space after a paragraph, and single line
        /// spacing, since with the Auto rule Line counts 240ths of a line, so 240 is one line.
        /// </summary>
        public class NormalParagraph : Style
        {
            public NormalParagraph()
            {
                this.Type = StyleValues.Paragraph;
                this.StyleId = "Normal";
                this.Default = true;
                this.StyleName = new StyleName() { Val = "Normal" };
                this.PrimaryStyle = new PrimaryStyle();

                this.StyleParagraphProperties =
                new StyleParagraphProperties()
                {
                    // No automatic spacing between East Asian and Latin text or numbers, for every
                    // paragraph (typed getters do not see a ParagraphProperties subclass, so the
                    // paragraphs themselves carry plain ParagraphProperties).
                    AutoSpaceDE = new AutoSpaceDE() { Val = false },
                    AutoSpaceDN = new AutoSpaceDN() { Val = false },
                    SpacingBetweenLines = new SpacingBetweenLines() { After = "0", Line = "240", LineRule = LineSpacingRuleValues.Auto }
                };
            }
        }

        /// <summary>
        /// Default character style with id "DefaultParagraphFont", the style runs fall back to when
        /// they name none.
        /// </summary>
        public class DefaultCharacter : Style
        {
            public DefaultCharacter()
            {
                this.Type = StyleValues.Character;
                this.StyleId = "DefaultParagraphFont";
                this.Default = true;
                this.StyleName = new StyleName() { Val = "Default Paragraph Font" };
            }
        }
        public static string DUMMY = "";

        /// <summary>
        /// Returns the properties of the last paragraph under eleRoot, or of the last paragraph in
        /// the last cell of the last row if eleRoot ends with a table. It returns null if eleRoot
        /// is empty, ends with some other element, or the table has no row, cell or paragraph to
        /// reach.
        /// </summary>
        public static ParagraphProperties GetLastParagraphProperties(OpenXmlElement eleRoot)
        {
            ParagraphProperties result = null;
            OpenXmlElement lastChild = eleRoot.LastChild;
            if (lastChild != null)
            {
                Paragraph p = null;
                // The exact type comparison means an element of a subclass of Paragraph or Table
                // is not matched and yields null.
                if (lastChild.GetType() == typeof(Paragraph))
                {
                    p = lastChild as Paragraph;
                }
                else if (lastChild.GetType() == typeof(Table))
                {
                    var table = lastChild as Table;
                    var row = table.Elements<TableRow>().LastOrDefault();
                    if (row != null)
                    {
                        var tablecell = row.Elements<TableCell>().LastOrDefault();
                        if (tablecell != null)
                        {
                            if (tablecell != null)
                            {
                                p = tablecell.Elements<Paragraph>().LastOrDefault();
                            }
                        }
                    }
                }
                // An empty ParagraphProperties is attached when the paragraph has none, so the
                // caller always gets a live object whose changes land in the document.
                if (p != null)
                {
                    // ugly first time 
                    if (p.ParagraphProperties == null)
                        p.ParagraphProperties = new ParagraphProperties();

                    result = p.ParagraphProperties;
                }
            }

            return result;
        }

        /// <summary>
        /// The order matters: runs are merged before the section breaks are searched, so that token
        /// text split between runs with the same formatting is found in one Text.
        /// </summary>
        public static void FindSectionBreaks(string filePath, XDocument xHTML)
        {
            using (var oXmlPackage = OpenXMLHelper.WordprocessingDocumentOpen(filePath, true))
            {
                var body = oXmlPackage.MainDocumentPart.Document.Body;
                CombineIdenticalRuns(body);
                AddBreaksToHTML(body, xHTML);
            }
        }

        /// <summary>
        /// Merges each run into the run before it when both have a Text child, their RunProperties
        /// XML is equal, and the later run holds nothing but that Text and its properties. A tab, a
        /// break or a second Text in the later run keeps it separate.
        /// </summary>
        public static void CombineIdenticalRuns(Body body)
        {
            List<Run> runsToBeRemoved = new List<Run>();

            foreach (Paragraph para in body.Descendants<Paragraph>())
            {
                List<Run> runs = para.Elements<Run>().ToList();
                // Walking backwards lets merges build up: for runs "a", "b" and "c" with the same
                // style, i=1 makes "bc" and i=0 makes "abc". The first run ends up with all the
                // text, and the other two are marked for removal.
                for (int i = runs.Count - 2; i >= 0; i--)
                {
                    Text text1 = runs[i].GetFirstChild<Text>();
                    Text text2 = runs[i + 1].GetFirstChild<Text>();

                    if (text1 != null && text2 != null)
                    {
                        // Runs without RunProperties compare as the empty string, so two
                        // unformatted runs count as identical.
                        string style1 = "", style2 = "";
                        if (runs[i].RunProperties != null)
                        {
                            style1 = runs[i].RunProperties.OuterXml;
                        }
                        if (runs[i + 1].RunProperties != null)
                        {
                            style2 = runs[i + 1].RunProperties.OuterXml;
                        }

                        if (style1 == style2 && runs[i + 1].ChildElements.All(c => c == text2 || c is RunProperties))
                        {
                            text1.Text += text2.Text;
                            runsToBeRemoved.Add(runs[i + 1]);
                        }
                    }
                }
            }

            // Removal waits until every paragraph has been read, because removing runs while
            // Descendants is being enumerated would disturb that enumeration.
            foreach (Run run in runsToBeRemoved)
            {
                run.Remove();
            }
        }

        /// <summary>
        /// SectionProperties come in document order, and each one holds the break type of the
        /// section it ends. Because a section's type says how that section starts, the type stored
        /// in sectionProps[i+1] describes the break after section i. The loop stops one short
        /// because the last section has no break after it.
        /// </summary>
        public static void AddBreaksToHTML(Body body, XDocument xHTML)
        {
            var sectionProps = body.Descendants<SectionProperties>().ToArray();
            for (int i = 0; i < sectionProps.Length - 1; i++)
            {
                var sectionType = sectionProps[i + 1].Elements<SectionType>().FirstOrDefault();
                // A missing SectionType counts as a page-starting break, the same as any type
                // other than Continuous.
                if (sectionType == null || sectionType.Val != SectionMarkValues.Continuous)
                {
                    // Expects the section properties to sit in a paragraph's ParagraphProperties,
                    // so the grandparent is the paragraph that ends the section.
                    var thisParagraph = (Paragraph)sectionProps[i].Parent.Parent;
                    // Takes the last Text in the paragraph that contains "{##"; the LINQ pairs
                    // keep the run alongside each text but only the text is selected.
                    Text text = thisParagraph.Elements<Run>()
                        .SelectMany(r => r.Elements<Text>(), (r, t) => new { r, t })
                        .Where(a => a.t.Text != null && a.t.Text.IndexOf("{##") >= 0)
                        .Select(a => a.t)
                        .LastOrDefault();

                    // When the paragraph that ends the section has no token, earlier sibling
                    // paragraphs are searched one by one, skipping non-paragraph siblings, until a
                    // token is found or none are left.
                    while (text == null && thisParagraph != null)
                    {
                        thisParagraph = thisParagraph.PreviousSibling<Paragraph>();
                        if (thisParagraph != null)
                        {
                            text = thisParagraph.Elements<Run>()
                                .SelectMany(r => r.Elements<Text>(), (r, t) => new { r, t })
                                .Where(a => a.t.Text != null && a.t.Text.IndexOf("{##") >= 0)
                                .Select(a => a.t)
                                .LastOrDefault();
                        }
                    }

                    if (text != null)
                    {
                        // Uses the last opening and the last closing marker. For "x{##AB|1##}y",
                        // begin=1 and end=8, so str is "{##AB|1##}" (length 10), token is "AB|1",
                        // and tokens[0] is "AB".
                        int begin = text.Text.LastIndexOf("{##"), end = text.Text.LastIndexOf("##}");
                        if (begin != -1 && end != -1 && end > begin)
                        {
                            string str = text.Text.Substring(begin, end - begin + 3),
                                   token = str.Substring(3, end - begin - 3);
                            var tokens = token.Split('|');
                            // No marker is added when the first '|' field of the token is "PB".
                            if (tokens[0] != "PB")
                            {
                                // The HTML element is matched on its drarovioToken attribute
                                // containing the full token with its braces. The first match wins.
                                XElement element = xHTML.Descendants()
                                    .Where(e => e.Attribute("drarovioToken") != null && e.Attribute("drarovioToken").Value.Contains(str))
                                    .FirstOrDefault();

                                // Gathers the text of the first Text in every run after the
                                // token's run in the same paragraph. This is the text that stands
                                // between the token and the break, and it fixes how far past the
                                // element the marker goes.
                                StringBuilder sb = new StringBuilder();
                                var nextRun = (Run)text.Parent;
                                while ((nextRun = nextRun.NextSibling<Run>()) != null)
                                {
                                    var runText = nextRun.GetFirstChild<Text>();
                                    if (runText != null)
                                    {
                                        sb.Append(runText.Text);
                                    }
                                }
                                XAttribute htAtt = null;

                                // The page height of the section that ends at this break becomes
                                // the pht attribute. With no PageSize, htAtt stays null, and LINQ
                                // to XML ignores null content, so vrsbr gets no pht.
                                var pageSize = sectionProps[i].GetFirstChild<PageSize>();
                                if (pageSize != null)
                                {
                                    htAtt = new XAttribute("pht", pageSize.Height);
                                }

                                // With no trailing text the marker goes straight after the token
                                // element. Otherwise it goes inside the HTML, that many characters
                                // past the element.
                                if (sb.Length > 0)
                                {
                                    int pos = 0;
                                    var e = element;
                                    // Climbs to the nearest enclosing "p" element, or to the root
                                    // if there is none, so the character count can run over the
                                    // whole HTML paragraph.
                                    for (; e.Name != "p" && e.Parent != null; e = e.Parent) { }
                                    bool foundElement = false;
                                    // Nodes are visited in document order, so text inside the
                                    // token element itself comes after it and is counted too. If
                                    // the text after the element is shorter than sb, the loop ends
                                    // and no marker is added.
                                    foreach (var node in e.DescendantNodesAndSelf())
                                    {
                                        if (foundElement)
                                        {
                                            if (node.NodeType != XmlNodeType.Text)
                                                continue;   // we need the element into which to add or it's no use looking

                                            var txt = (XText)node;
                                            var nodeText = new StringBuilder(txt.Value);
                                            // Whole text nodes are skipped while they end before
                                            // the target offset. For sb of length 7 and nodes of 4
                                            // and 5 characters, the first sets pos=4, and the
                                            // second gives len=3.
                                            if (pos + nodeText.Length < sb.Length)
                                            {
                                                pos += nodeText.Length;
                                                continue;   // looking for the last text element
                                            }

                                            int len = sb.Length - pos;
                                            // The break falls exactly at the end of this node, so
                                            // the marker follows it whole and carries para="1"; a
                                            // single 7-character node, or nodes of 4 and 3
                                            // characters, land here.
                                            if (len == nodeText.Length)
                                            {
                                                txt.AddAfterSelf(new XElement("vrsbr", htAtt, new XAttribute("para", "1")));
                                            }
                                            else
                                            {
                                                // Splits the node at len: "abcde" with len=3 becomes
                                                // "abc", then vrsbr, then "de".
                                                var stxt = nodeText.ToString();
                                                txt.Value = stxt.Substring(0, len);
                                                txt.AddAfterSelf(new XText(stxt.Substring(len)));
                                                // This is added second but sits directly after txt,
                                                // so it lands between the head and the tail text
                                                // added just above.
                                                txt.AddAfterSelf(new XElement("vrsbr", htAtt));
                                            }

                                            break;
                                        }

                                        // when we find the token, we start looking for the last text node.
                                        if (node == element)
                                        {
                                            foundElement = true;
                                            continue;
                                        }
                                    }
                                }
                                else
                                {
                                    element.AddAfterSelf(new XElement("vrsbr", htAtt));
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when the paragraph sits directly in a table cell and has a paragraph style id set.
        /// </summary>
        private static bool lp(Paragraph p) { return p.Parent is TableCell && p.ParagraphProperties != null && p.ParagraphProperties.ParagraphStyleId != null; }

        /// <summary>
        /// Sides whose line Type is exactly "none" (a case-sensitive check) get no border element.
        /// Every other type goes through GetBorderValue, which throws for styles it does not list.
        /// </summary>
        public static TableCellBorders GetCellBorders(DRAROVIOLine drarovioTLine, DRAROVIOLine drarovioLLine, DRAROVIOLine drarovioBLine, DRAROVIOLine drarovioRLine)
        {
            var result = new TableCellBorders();

            if (drarovioTLine.Type != "none")
                result.TopBorder = (TopBorder)GetBorder(drarovioTLine, "t");
            if (drarovioLLine.Type != "none")
                result.LeftBorder = (LeftBorder)GetBorder(drarovioLLine, "l");
            if (drarovioBLine.Type != "none")
                result.BottomBorder = (BottomBorder)GetBorder(drarovioBLine, "b");
            if (drarovioRLine.Type != "none")
                result.RightBorder = (RightBorder)GetBorder(drarovioRLine, "r");

            return result;
        }

        /// <summary>
        /// which must be "t", "l", "b" or "r". The switch has no default, so any other value leaves
        /// result null for the assignments below.
        /// </summary>
        public static BorderType GetBorder(DRAROVIOLine drarovioLine, string which)
        {
            BorderType result = null;
            switch (which)
            {
                case "t": result = new TopBorder(); break;
                case "l": result = new LeftBorder(); break;
                case "b": result = new BottomBorder(); break;
                case "r": result = new RightBorder(); break;
            }

            result.Val = GetBorderValue(drarovioLine.Type);
            // Writes "auto" when the colour's A flag is set, and otherwise the colour's RGB
            // string.
            result.Color = drarovioLine.Color().A ? "auto" : drarovioLine.Color().GetRGB();
            // In Word border markup the size is measured in eighths of a point, so the point
            // weight is converted before it is stored.
            result.Size = (uint)MeasureConverter.PointsToEighthPoints(drarovioLine.Wt);
            // A space of zero leaves no gap between the border and the cell's content.
            result.Space = 0;

            return result;
        }
        /// <summary>
        /// Case-insensitive, and accepts both spellings of centre. "justify" and "justified" map to
        /// Both, and any other value, including empty, throws.
        /// </summary>
        public static JustificationValues GetJustification(string justification)
        {
            JustificationValues result = JustificationValues.Left;
            switch (justification.ToLower())
            {
                case "left":
                    result = JustificationValues.Left;
                    break;
                case "centre":
                case "center":
                    result = JustificationValues.Center;
                    break;
                case "right":
                    result = JustificationValues.Right;
                    break;
                case "justify":
                case "justified":
                    result = JustificationValues.Both;
                    break;
                default: throw new MidalinFatalException("Unsupported JustificationValues: " + justification);
            }
            return result;
        }

        /// <summary>
        /// Unlike paragraph justification, empty input is allowed and means Left, and the justify
        /// spellings also fall back to Left, so only unknown words throw.
        /// </summary>
        public static TableRowAlignmentValues GetTableAlignment(string alignment)
        {
            TableRowAlignmentValues result = TableRowAlignmentValues.Left;
            switch (alignment.ToLower())
            {
                case "":
                case "left":
                    result = TableRowAlignmentValues.Left;
                    break;
                case "centre":
                case "center":
                    result = TableRowAlignmentValues.Center;
                    break;
                case "right":
                    result = TableRowAlignmentValues.Right;
                    break;
                case "justify":
                case "justified":
                    result = TableRowAlignmentValues.Left;
                    break;
                default: throw new MidalinFatalException("Unsupported TableRowAlignmentValues: " + alignment);
            }

            return result;
        }

        /// <summary>
        /// Empty input is not accepted here, so a blank vertical alignment throws rather than
        /// defaulting to Top.
        /// </summary>
        public static TableVerticalAlignmentValues GetVerticalAlignment(string vAlign)
        {
            TableVerticalAlignmentValues result = TableVerticalAlignmentValues.Top;
            switch (vAlign.ToLower())
            {
                case "top":
                    result = TableVerticalAlignmentValues.Top;
                    break;
                case "centre":
                case "center":
                    result = TableVerticalAlignmentValues.Center;
                    break;
                case "bottom":
                    result = TableVerticalAlignmentValues.Bottom;
                    break;
                default: throw new MidalinFatalException("Unsupported TableVerticalAlignmentValues: " + vAlign);
            }
            return result;
        }

        /// <summary>
        /// Maps line style names case-insensitively. "none" is not listed and would throw, which is
        /// why GetCellBorders filters it out before calling.
        /// </summary>
        public static BorderValues GetBorderValue(string lineStyle)
        {
            BorderValues result = BorderValues.Single;
            switch (lineStyle.ToLower())
            {
                case "continuous":
                    result = BorderValues.Single;
                    break;
                case "dot":
                    result = BorderValues.Dotted;
                    break;
                case "dash":
                    result = BorderValues.Dashed;
                    break;
                case "dashdot":
                    result = BorderValues.DotDash;
                    break;
                case "dashdotdot":
                    result = BorderValues.DotDotDash;
                    break;
                default: throw new MidalinFatalException("Unsupported BorderValues: " + lineStyle);
            }
            return result;
        }

        /// <summary>
        /// Case-sensitive on purpose, since "A" and "a", and "I" and "i", pick upper and lower
        /// letters or numerals. Empty means Decimal. Every case assigns a value or throws, so the
        /// initial Bullet is never returned.
        /// </summary>
        public static NumberFormatValues GetNumberingFormat(string numFormat)
        {
            var result = NumberFormatValues.Bullet;
            switch (numFormat)
            {
                case "1":
                    result = NumberFormatValues.Decimal;
                    break;
                case "A":
                    result = NumberFormatValues.UpperLetter;
                    break;
                case "a":
                    result = NumberFormatValues.LowerLetter;
                    break;
                case "i":
                    result = NumberFormatValues.LowerRoman;
                    break;
                case "I":
                    result = NumberFormatValues.UpperRoman;
                    break;
                case "":
                    result = NumberFormatValues.Decimal;
                    break;
                default: throw new MidalinFatalException("Unsupported NumberFormatValues: " + numFormat);
            }
            return result;
        }

        /// <summary>
        /// Case-insensitive. Empty and "dot" give Dot, "none" and "space" give no leader, and
        /// "continuous" and "line" both give Underscore.
        /// </summary>
        public static TabStopLeaderCharValues GetTabLeader(string tabLeader)
        {
            TabStopLeaderCharValues result = TabStopLeaderCharValues.Dot;
            switch (tabLeader.ToLower())
            {
                case "none":
                case "space":
                    result = TabStopLeaderCharValues.None;
                    break;
                case "continuous":
                case "line":
                    result = TabStopLeaderCharValues.Underscore;
                    break;
                case "dash":
                    result = TabStopLeaderCharValues.Hyphen;
                    break;
                case "dot":
                case "":
                    result = TabStopLeaderCharValues.Dot;
                    break;
                default: throw new MidalinFatalException("Unsupported TabStopLeaderCharValues: " + tabLeader);
            }
            return result;
        }

    }
}
