// Stand-in for the Word primary interop assembly (Microsoft.Office.Interop.Word): the called types, members and enum values only.
// A document is its file plus the text of its paragraphs read from a .docx ('\r' ends a paragraph, '\f' is a page or section break);
// pages and sections are the parts between breaks. Nothing is laid out: text sits at the top margin and footnotes at the bottom one.
// Tables are not read, and SaveAs copies the opened file's bytes; a new document is saved as a .docx of its text and pasted pictures.
// A copied range is also a blank picture of the page's text area.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Core;
using W = DocumentFormat.OpenXml.Wordprocessing;

namespace Microsoft.Office.Interop.Word
{
    public enum WdAlertLevel { wdAlertsNone }
    public enum WdAutoFitBehavior { wdAutoFitFixed, wdAutoFitWindow }
    public enum WdBreakType { wdSectionBreakNextPage = 2, wdSectionBreakContinuous, wdPageBreak = 7, wdColumnBreak }
    public enum WdCollapseDirection { wdCollapseEnd, wdCollapseStart }
    public enum WdFindWrap { wdFindStop, wdFindContinue }
    public enum WdGoToDirection { wdGoToAbsolute = 1, wdGoToNext }
    public enum WdGoToItem { wdGoToPage = 1 }
    public enum WdHeaderFooterIndex { wdHeaderFooterPrimary = 1, wdHeaderFooterFirstPage, wdHeaderFooterEvenPages }
    public enum WdInformation { wdActiveEndPageNumber, wdActiveEndSectionNumber, wdFirstCharacterLineNumber, wdHorizontalPositionRelativeToPage, wdNumberOfPagesInDocument, wdVerticalPositionRelativeToPage }
    public enum WdInlineShapeType { wdInlineShapePicture = 3 }
    public enum WdLineSpacing { wdLineSpecificLineSpacing = 4 }
    public enum WdOLEPlacement { wdFloatOverText = 1 }
    public enum WdPageFit { wdPageFitBestFit = 2 }
    public enum WdPasteDataType { wdPasteEnhancedMetafile = 9 }
    public enum WdPreferredWidthType { wdPreferredWidthPercent = 2, wdPreferredWidthPoints }
    public enum WdRelativeHorizontalPosition { wdRelativeHorizontalPositionPage = 1 }
    public enum WdRelativeVerticalPosition { wdRelativeVerticalPositionPage = 1 }
    public enum WdReplace { wdReplaceNone }
    public enum WdSaveFormat { wdFormatDocument, wdFormatHTML = 8, wdFormatXMLDocument = 12, wdFormatPDF = 17 }
    public enum WdSaveOptions { wdDoNotSaveChanges }
    public enum WdStoryType { wdMainTextStory = 1, wdFootnotesStory, wdTextFrameStory = 5, wdEvenPagesHeaderStory, wdPrimaryHeaderStory, wdEvenPagesFooterStory, wdPrimaryFooterStory, wdFirstPageHeaderStory, wdFirstPageFooterStory }
    public enum WdUnits { wdWord = 2, wdParagraph = 4, wdLine }
    public enum WdViewType { wdPrintView = 3 }
    public enum WdWindowState { wdWindowStateMaximize = 1 }

    public class Items<T>
    {
        internal List<T> l;
        internal Items(IEnumerable<T> items = null) => l = (items ?? new T[0]).ToList();
        public int Count => l.Count;
        public T this[int index] => l[index - 1];
    }

    public class _Application
    {
        bool quit;
        internal Selection sel = new Selection();
        public _Application() => Documents = new Documents { app = this };
        public string Build => quit ? throw new COMException("Word has quit") : "16.0";
        public string Caption { get; set; }
        public WdAlertLevel DisplayAlerts { get; set; }
        public bool Visible { get; set; }
        public bool ScreenUpdating { get; set; }
        public WdWindowState WindowState { get; set; }
        public Options Options { get; } = new Options();
        public AutoCorrect AutoCorrect { get; } = new AutoCorrect();
        public CommandBars CommandBars { get; } = new CommandBars();
        public Documents Documents { get; }
        public Selection Selection => sel;
        public void Quit(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument)
        {
            Documents.l.Clear();
            quit = true;
        }
    }

    public class Application : _Application { }
    public class ApplicationClass : Application { }

    public class Options
    {
        public bool ConfirmConversions { get; set; }
        public bool CheckSpellingAsYouType { get; set; }
        public bool CheckGrammarAsYouType { get; set; }
        public bool SuggestSpellingCorrections { get; set; }
        public bool SuggestFromMainDictionaryOnly { get; set; }
        public bool AnimateScreenMovements { get; set; }
        public int SaveInterval { get; set; }
        public bool UpdateLinksAtOpen { get; set; }
        public bool ShowReadabilityStatistics { get; set; }
        public bool LabelSmartTags { get; set; }
        public bool DisplaySmartTagButtons { get; set; }
        public bool Pagination { get; set; }
    }

    public class AutoCorrect
    {
        public bool ReplaceText { get; set; }
        public bool ReplaceTextFromSpellingChecker { get; set; }
        public bool CorrectTableCells { get; set; }
    }

    public class Documents : Items<Document>
    {
        internal _Application app;
        /// <summary>
        /// The template path is opened as the new document itself, so it takes that file's text and
        /// path and SaveAs later copies the template file, whereas Word creates an unsaved document
        /// based on the template. A null template gives an empty document with no path.
        /// </summary>
        public Document Add(ref object Template, ref object NewTemplate, ref object DocumentType, ref object Visible) => Open(Template as string);
        public Document Open(ref object FileName, ref object ConfirmConversions, ref object ReadOnly, ref object AddToRecentFiles, ref object PasswordDocument, ref object PasswordTemplate,
            ref object Revert, ref object WritePasswordDocument, ref object WritePasswordTemplate, ref object Format, ref object Encoding, ref object Visible, ref object OpenAndRepair,
            ref object DocumentDirection, ref object NoEncodingDialog, ref object XMLTransform) => File.Exists((string)FileName) ? Open((string)FileName) : throw new COMException("File not found: " + FileName);
        Document Open(string path)
        {
            var d = new Document();
            d.Load(app, path);
            l.Add(d);
            app.sel.r = new Range(d, 0, 0);
            return d;
        }
    }

    public class _Document
    {
        static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";
        internal _Application app;
        internal string path;
        internal StringBuilder t = new StringBuilder();
        internal List<InlineShape> inline = new List<InlineShape>();
        internal List<byte[]> pics = new List<byte[]>();
        internal Footnotes notes = new Footnotes();
        internal bool foot;
        Window w;

        internal void Load(_Application a, string p)
        {
            app = a;
            path = p;
            w = new Window { app = a };
            XDocument x = null;
            if (File.Exists(p))
                try
                {
                    using (var d = WordprocessingDocument.Open(p, false)) x = XDocument.Load(d.MainDocumentPart.GetStream());
                    t.Append(Text(x));
                }
                catch (Exception e) when (!(e is IOException)) { }
            // Every section shares the page setup of the document's last section properties,
            // whereas Word keeps a separate page setup for each section.
            var s = x?.Descendants(W + "sectPr").LastOrDefault();
            float A(string e, string at, float d) => (float?)s?.Element(W + e)?.Attribute(W + at) / 20 ?? d;
            PageSetup = new PageSetup
            {
                PageWidth = A("pgSz", "w", 612), PageHeight = A("pgSz", "h", 792), TopMargin = A("pgMar", "top", 72), BottomMargin = A("pgMar", "bottom", 72),
                LeftMargin = A("pgMar", "left", 72), RightMargin = A("pgMar", "right", 72), HeaderDistance = A("pgMar", "header", 36), FooterDistance = A("pgMar", "footer", 36)
            };
        }

        internal static string Text(XContainer x) => string.Concat(x.Descendants(W + "p").Select(p =>
            string.Concat(p.Descendants(W + "r").Where(r => r.Ancestors(W + "p").First() == p).Elements().Select(e =>
                e.Name == W + "t" ? e.Value : e.Name == W + "br" && (string)e.Attribute(W + "type") == "page" ? "\f" : ""))
            + (p.Element(W + "pPr")?.Element(W + "sectPr") == null ? "\r" : "\f")));

        internal IEnumerable<Range> Parts(params char[] ends)
        {
            int a = 0;
            for (int i = 0; i < t.Length; i++)
                if (ends.Contains(t[i]))
                {
                    yield return new Range(this, a, i + 1);
                    a = i + 1;
                }
            if (a < t.Length || a == 0) yield return new Range(this, a, t.Length);
        }

        public string Name => Path.GetFileName(path);
        public Fields Fields { get; } = new Fields();
        public Window ActiveWindow => w;
        public PageSetup PageSetup { get; internal set; }
        public Range Content => new Range(this, 0, t.Length);
        public Range Range(ref object Start, ref object End) => new Range(this, Start as int? ?? 0, End as int? ?? t.Length);
        public Sections Sections => Content.Sections;
        public Tables Tables => Content.Tables;
        public Shapes Shapes { get; } = new Shapes();
        public StoryRanges StoryRanges => new StoryRanges { d = this };
        public void Repaginate() { }
        public void UndoClear() { }
        /// <summary>
        /// Writes nothing here, whereas Word writes the document back to its file.
        /// </summary>
        public void Save() { }
        public void SaveAs(ref object FileName, ref object FileFormat, ref object LockComments, ref object Password, ref object AddToRecentFiles, ref object WritePassword,
            ref object ReadOnlyRecommended, ref object EmbedTrueTypeFonts, ref object SaveNativePictureFormat, ref object SaveFormsData, ref object SaveAsAOCELetter,
            ref object Encoding, ref object InsertLineBreaks, ref object AllowSubstitutions, ref object LineEnding, ref object AddBiDiMarks)
        {
            // FileFormat is ignored, so asking for PDF or HTML still yields a copy of the opened
            // file's bytes, and edits made through ranges are lost for opened documents, whereas
            // Word converts and writes the current content.
            var f = (string)FileName;
            if (path == null)
                using (var x = WordprocessingDocument.Create(f, DocumentFormat.OpenXml.WordprocessingDocumentType.Document))
                {
                    var m = x.AddMainDocumentPart();
                    m.Document = new W.Document(new W.Body(Parts('\r', '\f').Select(r => new W.Paragraph(new W.Run(new W.Text(r.Text.TrimEnd('\r', '\f')))))));
                    foreach (var pic in pics) m.AddImagePart(ImagePartType.Emf).FeedData(new MemoryStream(pic));
                }
            else if (Path.GetFullPath(f) != Path.GetFullPath(path)) File.Copy(path, f, true);
            path = f;
        }
        public void Close(ref object SaveChanges, ref object OriginalFormat, ref object RouteDocument) => app.Documents.l.Remove((Document)this);
    }

    public class Document : _Document { }

    // Fields are not read, so there is none to update.
    public class Fields
    {
        public int Update() => 0;
    }

    public class StoryRanges
    {
        internal _Document d;
        /// <summary>
        /// Throws for the footnotes story even after Footnotes.Add, whereas Word returns that story
        /// once the document has footnotes.
        /// </summary>
        public Range this[WdStoryType index] => index == WdStoryType.wdMainTextStory ? d.Content : throw new COMException("The requested story does not exist");
    }

    public class Window
    {
        internal _Application app;
        public View View { get; } = new View();
        public Selection Selection => app.sel;
        public void ToggleRibbon() { }
    }

    public class View
    {
        public WdViewType Type { get; set; }
        public bool ShowAll { get; set; }
        public bool ShowHiddenText { get; set; }
        public Zoom Zoom { get; } = new Zoom();
    }

    public class Zoom
    {
        public WdPageFit PageFit { get; set; }
        public int Percentage { get; set; }
    }

    public class PageSetup
    {
        public PageSetup() => TextColumns = new TextColumns { p = this };
        public float PageWidth { get; set; }
        public float PageHeight { get; set; }
        public float TopMargin { get; set; }
        public float BottomMargin { get; set; }
        public float LeftMargin { get; set; }
        public float RightMargin { get; set; }
        public float HeaderDistance { get; set; }
        public float FooterDistance { get; set; }
        public TextColumns TextColumns { get; }
    }

    // Columns share the text width between them.
    public class TextColumns
    {
        internal PageSetup p;
        public int Count { get; private set; } = 1;
        public float Spacing { get; set; } = 36;
        public void SetCount(int NumColumns) => Count = NumColumns;
        public TextColumn this[int index] => new TextColumn { Width = (p.PageWidth - p.LeftMargin - p.RightMargin - (Count - 1) * Spacing) / Count };
    }

    public class TextColumn
    {
        public float Width { get; set; }
    }

    public class Range
    {
        static string clip = "";
        static byte[] pic;
        internal _Document d;
        int s, e;
        internal Range(_Document doc, int start, int end)
        {
            d = doc;
            End = end;
            Start = start;
        }

        public int Start { get => s; set { s = Math.Max(0, Math.Min(value, d.t.Length)); e = Math.Max(e, s); } }
        public int End { get => e; set { e = Math.Max(0, Math.Min(value, d.t.Length)); s = Math.Min(s, e); } }
        public string Text
        {
            get => d.t.ToString(s, e - s);
            set
            {
                d.t.Remove(s, e - s).Insert(s, value);
                e = s + value.Length;
            }
        }
        public Font Font { get; } = new Font();
        public ParagraphFormat ParagraphFormat { get; } = new ParagraphFormat();
        public PageSetup PageSetup => d.PageSetup;
        /// <summary>
        /// Returns every footnote of the document regardless of this range's bounds, whereas Word
        /// returns only those within the range.
        /// </summary>
        public Footnotes Footnotes => d.notes;
        bool In(Range x) => x.Start <= e && (s < x.End || x.End == d.t.Length);
        public Paragraphs Paragraphs => new Paragraphs(d.Parts('\r', '\f').Where(In));
        public Sections Sections => new Sections(d.Parts('\f').Where(In));
        public Tables Tables => new Tables();
        public Cells Cells => new Cells();
        public Rows Rows => new Rows();
        public InlineShapes InlineShapes => new InlineShapes(d.inline.Where(i => i.p >= s && i.p <= e)) { r = this };

        public object get_Information(WdInformation Type)
        {
            int page = 1 + d.t.ToString(0, e).Count(c => c == '\f');
            switch (Type)
            {
                case WdInformation.wdNumberOfPagesInDocument: return d.Parts('\f').Count();
                case WdInformation.wdHorizontalPositionRelativeToPage: return d.PageSetup.LeftMargin;
                case WdInformation.wdVerticalPositionRelativeToPage: return d.foot ? d.PageSetup.PageHeight - d.PageSetup.BottomMargin : d.PageSetup.TopMargin;
                case WdInformation.wdFirstCharacterLineNumber: return 1;
                default: return page;
            }
        }

        // Goes to the start of a page, or to the last page when there is no such page.
        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name)
        {
            var pages = d.Parts('\f').ToList();
            int n = Count as int? ?? 1;
            int i = (WdGoToDirection)Which == WdGoToDirection.wdGoToAbsolute ? n : (int)get_Information(WdInformation.wdActiveEndPageNumber) + n;
            var p = pages[Math.Max(1, Math.Min(i, pages.Count)) - 1].Start;
            return new Range(d, p, p);
        }
        public Range GoToNext(WdGoToItem What)
        {
            object w = What, n = WdGoToDirection.wdGoToNext, c = 1, m = null;
            return GoTo(ref w, ref n, ref c, ref m);
        }

        public void Collapse(ref object Direction)
        {
            if (Direction is WdCollapseDirection.wdCollapseEnd) s = e;
            else e = s;
        }
        public int Delete(ref object Unit, ref object Count)
        {
            // Unit and Count are ignored, and a collapsed range deletes the one following
            // character, whereas Word deletes Count units of Unit.
            if (s == e) End = s + 1;
            int n = e - s;
            Text = "";
            return n;
        }
        public void InsertBefore(string Text)
        {
            d.t.Insert(s, Text);
            e += Text.Length;
        }
        public void InsertParagraphAfter()
        {
            d.t.Insert(e, "\r");
            e++;
        }
        public void InsertBreak(ref object Type)
        {
            Text = Type is WdBreakType.wdColumnBreak ? "\u000e" : "\f";
            s = e;
        }
        /// <summary>
        /// Keeps only paragraph text and page breaks and drops formatting, pictures and Transform,
        /// whereas Word inserts the full formatted content.
        /// </summary>
        public void InsertXML(string XML, ref object Transform) => Text = _Document.Text(XDocument.Parse(XML));
        public int MoveEnd(ref object Unit, ref object Count)
        {
            int o = e;
            // Unit is ignored and the end always moves by characters, whereas Word moves it by the
            // given unit.
            End = e + (Count as int? ?? 1);
            return e - o;
        }
        public void Select() => d.app.sel.r = this;
        public void Copy()
        {
            // Both clipboard values are static fields shared by every stub application, not the
            // system clipboard that Word uses.
            clip = Text;
            var p = d.PageSetup;
            pic = Picture.Emf(p.PageWidth - p.LeftMargin - p.RightMargin, p.PageHeight - p.TopMargin - p.BottomMargin);
        }
        public void PasteSpecial(ref object IconIndex, ref object Link, ref object Placement, ref object DisplayAsIcon, ref object DataType, ref object IconFileName, ref object IconLabel)
        {
            // The metafile is only queued for a new document's SaveAs and nothing enters this
            // range, whereas Word inserts the picture at the range; other data types paste the
            // copied plain text.
            if (DataType is WdPasteDataType.wdPasteEnhancedMetafile) d.pics.Add(pic);
            else Text = clip;
        }
    }

    public class Selection
    {
        internal Range r;
        public Range Range => r;
        public Columns Columns => new Columns();
        public Range GoTo(object What, object Which, object Count, object Name) => GoTo(ref What, ref Which, ref Count, ref Name);
        public Range GoTo(ref object What, ref object Which, ref object Count, ref object Name) => r = r.GoTo(ref What, ref Which, ref Count, ref Name);
        public int HomeKey(ref object Unit, ref object Extend)
        {
            // Unit and Extend are ignored and the selection jumps to the start of its first
            // paragraph, whereas Word moves to the start of the current line by default.
            r = r.Paragraphs[1].Range;
            r.End = r.Start;
            return 0;
        }
        public void InsertBreak(ref object Type) => r.InsertBreak(ref Type);
    }

    public class Font
    {
        public int Hidden { get; set; }
        public double Size { get; set; }
        public string Name { get; set; }
    }

    public class ParagraphFormat
    {
        public float LineSpacing { get; set; }
        public WdLineSpacing LineSpacingRule { get; set; }
    }

    public class Paragraph
    {
        public Range Range { get; internal set; }
    }

    public class Paragraphs : Items<Paragraph>
    {
        internal Paragraphs(IEnumerable<Range> r) : base(r.Select(x => new Paragraph { Range = x })) { }
    }

    public class Section
    {
        public Range Range { get; internal set; }
        public PageSetup PageSetup => Range.PageSetup;
        public HeadersFooters Headers { get; } = new HeadersFooters();
        public HeadersFooters Footers { get; } = new HeadersFooters();
    }

    public class Sections : Items<Section>
    {
        internal Sections(IEnumerable<Range> r) : base(r.Select(x => new Section { Range = x })) { }
        public Section Last => l.Last();
    }

    public class HeadersFooters
    {
        public HeaderFooter this[WdHeaderFooterIndex index] => new HeaderFooter();
    }

    public class HeaderFooter
    {
        public Shapes Shapes { get; } = new Shapes();
    }

    public class Footnote
    {
        internal Footnotes n;
        public Range Range { get; internal set; }
        public void Delete() => n.l.Remove(this);
    }

    public class Footnotes : Items<Footnote>
    {
        public Footnote Add(Range Range, ref object Reference, ref object Text)
        {
            // The footnote's text lives in a separate document that is not in Documents, and
            // Reference is ignored, so no mark enters the main text, whereas Word inserts a
            // numbered reference mark at Range.
            var d = new Document { PageSetup = Range.PageSetup, foot = true };
            d.t.Append(Text as string);
            var f = new Footnote { n = this, Range = d.Content };
            l.Add(f);
            return f;
        }
    }

    public class InlineShape
    {
        internal _Document d;
        internal int p;
        public string AlternativeText { get; set; }
        public string Title { get; set; }
        public WdInlineShapeType Type { get; internal set; }
        public Range Range => new Range(d, p, p);
        public Shape ConvertToShape()
        {
            d.inline.Remove(this);
            var s = new Shape { i = this };
            d.Shapes.l.Add(s);
            return s;
        }
    }

    public class InlineShapes : Items<InlineShape>
    {
        internal Range r;
        internal InlineShapes(IEnumerable<InlineShape> i) : base(i) { }
        InlineShape Add(object range, WdInlineShapeType type)
        {
            var x = (range as Range) ?? r;
            var i = new InlineShape { d = x.d, p = x.Start, Type = type };
            x.d.inline.Add(i);
            return i;
        }
        /// <summary>
        /// FileName is ignored, so the shape holds no image data, whereas Word loads the picture
        /// from the file.
        /// </summary>
        public InlineShape AddPicture(string FileName, ref object LinkToFile, ref object SaveWithDocument, ref object Range) => Add(Range, WdInlineShapeType.wdInlineShapePicture);
        public InlineShape AddOLEObject(ref object ClassType, ref object FileName, ref object LinkToFile, ref object DisplayAsIcon, ref object IconFileName, ref object IconIndex,
            ref object IconLabel, ref object Range) => Add(Range, 0);
    }

    public class Shape
    {
        internal InlineShape i;
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public WdRelativeHorizontalPosition RelativeHorizontalPosition { get; set; }
        public WdRelativeVerticalPosition RelativeVerticalPosition { get; set; }
        public InlineShape ConvertToInlineShape()
        {
            i.d.Shapes.l.Remove(this);
            i.d.inline.Add(i);
            return i;
        }
    }

    public class Shapes : Items<Shape> { }

    public class Tables : Items<Table> { }
    public class Cells : Items<Cell> { }
    public class Columns : Items<Column> { }

    public class Rows : Items<Row>
    {
        public Row Add(ref object BeforeRow)
        {
            var r = new Row();
            l.Insert(BeforeRow is Row b ? l.IndexOf(b) : l.Count, r);
            return r;
        }
        public void Delete() => l.Clear();
    }

    public class Table
    {
        public Range Range { get; internal set; }
        public Rows Rows { get; } = new Rows();
        public Columns Columns { get; } = new Columns();
        public WdPreferredWidthType PreferredWidthType { get; set; }
        public float PreferredWidth { get; set; }
        public Cell Cell(int Row, int Column) => Rows[Row].Cells[Column];
        public void Delete() => Rows.Delete();
        public Table Split(ref object BeforeRow)
        {
            var t = new Table { Range = Range };
            int i = Rows.l.IndexOf((Row)BeforeRow);
            t.Rows.l.AddRange(Rows.l.Skip(i));
            Rows.l.RemoveRange(i, Rows.Count - i);
            return t;
        }
    }

    public class Row
    {
        public Cells Cells { get; } = new Cells();
    }

    public class Cell
    {
        public Range Range { get; internal set; }
        public int RowIndex { get; internal set; }
        public void Select() => Range.Select();
    }

    public class Column
    {
        public WdPreferredWidthType PreferredWidthType { get; set; }
        public float PreferredWidth { get; set; }
    }
}
