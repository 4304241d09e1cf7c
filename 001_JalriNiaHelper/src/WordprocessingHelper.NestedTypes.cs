/*
 * Defines ready-made Open XML pieces for building a Word document: style subclasses whose
 * constructors fill in table, footer and footnote formatting, a settings subclass with footnote
 * and compatibility options, paragraph subclasses that preset properties, and a tracker that
 * remembers the first paragraph it is given. DocumentHolder keeps one open WordprocessingDocument,
 * the element and part that content is currently written into, and maps for footnote bookmarks and
 * image parts. Close(true) moves the final section properties from the last paragraph to the end
 * of the body before closing the file. Restore reopens the same file by name, trims the trailing
 * paragraphs and section properties so writing can continue, and starts a fresh tracker.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using Ap = DocumentFormat.OpenXml.ExtendedProperties;
using W = DocumentFormat.OpenXml.Wordprocessing;
using M = DocumentFormat.OpenXml.Math;
using A = DocumentFormat.OpenXml.Drawing;
using Wps = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using JalriNia.Settings;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using log4net;
using JalriNia.Utility;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// Default table style with zero indentation and no top or bottom cell padding; left and
        /// right cell margins are 108 dxa, i.e. twentieths of a point, so 5.4 pt each side.
        /// </summary>
        public class NormalTable : Style
        {
            public NormalTable()
            {
                Type = StyleValues.Table;
                StyleId = "TableNormal";
                Default = true;
                StyleName = new StyleName() { Val = "Normal Table" };

                StyleTableProperties sTblPr = new StyleTableProperties
                {
                    TableIndentation = new TableIndentation { Width = 0, Type = TableWidthUnitValues.Dxa }
                };
                TableCellMarginDefault tblCellMarDefault = new TableCellMarginDefault();
                tblCellMarDefault.TopMargin = new TopMargin { Width = "0", Type = TableWidthUnitValues.Dxa };
                tblCellMarDefault.TableCellLeftMargin = new TableCellLeftMargin { Width = 108, Type = TableWidthValues.Dxa };
                tblCellMarDefault.BottomMargin = new BottomMargin { Width = "0", Type = TableWidthUnitValues.Dxa };
                tblCellMarDefault.TableCellRightMargin = new TableCellRightMargin { Width = 108, Type = TableWidthValues.Dxa };
                sTblPr.TableCellMarginDefault = tblCellMarDefault;
                StyleTableProperties = sTblPr;
            }
        }

        /// <summary>
        /// Paragraph style based on Normal with a centre tab stop at 4153 and a right tab stop at
        /// 8306, the centre position being half the right one.
        /// </summary>
        public class Footer : Style
        {
            public Footer()
            {
                Type = StyleValues.Paragraph;
                StyleId = "Footer";
                StyleName styleName1 = new StyleName() { Val = "footer" };
                BasedOn basedOn1 = new BasedOn() { Val = "Normal" };
                StyleParagraphProperties styleParagraphProperties1 = new StyleParagraphProperties
                {
                    Tabs = new Tabs(
                        new TabStop
                        {
                            Val = TabStopValues.Center, Position = 4153
                        },
                        new TabStop
                        {
                            Val = TabStopValues.Right, Position = 8306
                        })
                };

                StyleName = styleName1;
                BasedOn = basedOn1;
                StyleParagraphProperties = styleParagraphProperties1;
            }
        }

        /// <summary>
        /// Footnote text style based on Normal; font sizes are in half-points, so "20" gives 10 pt
        /// for both regular and complex-script runs.
        /// </summary>
        public class FootnoteText : Style
        {
            public FootnoteText()
            {
                Type = StyleValues.Paragraph;
                StyleId = "FootnoteText";
                StyleName styleName1 = new StyleName() { Val = "footnote text" };
                BasedOn basedOn1 = new BasedOn() { Val = "Normal" };
                SemiHidden semiHidden1 = new SemiHidden();
                StyleRunProperties styleRunProperties1 = new StyleRunProperties
                {
                    FontSize = new FontSize() { Val = "20" },
                    FontSizeComplexScript = new FontSizeComplexScript() { Val = "20" }
                };

                StyleName = styleName1;
                BasedOn = basedOn1;
                SemiHidden = semiHidden1;
                StyleRunProperties = styleRunProperties1;
            }
        }

        /// <summary>
        /// Character style that raises footnote reference marks to superscript.
        /// </summary>
        public class FootnoteReference : Style
        {
            public FootnoteReference()
            {
                Type = StyleValues.Character;
                StyleId = "FootnoteReference";
                StyleName styleName1 = new StyleName() { Val = "footnote reference" };
                SemiHidden semiHidden1 = new SemiHidden();
                StyleRunProperties styleRunProperties1 = new StyleRunProperties
                {
                    VerticalTextAlignment = new VerticalTextAlignment() { Val = VerticalPositionValues.Superscript }
                };
                                
                StyleName = styleName1;
                SemiHidden = semiHidden1;
                StyleRunProperties = styleRunProperties1;
            }
        }

        /// <summary>
        /// Settings part content with document-wide footnote properties followed by a compatibility
        /// block.
        /// </summary>
        public class DefaultSettings : W.Settings
        {
            public DefaultSettings() : base()
            {
                // Special references point at footnotes by id, so the footnotes part needs
                // footnotes with ids -1 and 0 for this to resolve.
                FootnoteDocumentWideProperties footnoteDocumentWideProperties = new FootnoteDocumentWideProperties(
                    new FootnoteSpecialReference() { Id = -1, },
                    new FootnoteSpecialReference() { Id = 0, })
                {
                    NumberingRestart = new NumberingRestart() { Val = RestartNumberValues.EachSection },
                };

                // Footnote properties are appended before the compatibility element because the
                // settings schema orders footnote properties ahead of compatibility.
                AppendChild(footnoteDocumentWideProperties);

                AppendChild<Compatibility>(new Compatibility(
                    new CompatibilitySetting()
                    {
                        Name = CompatSettingNameValues.CompatibilityMode, Uri = "http://schemas.microsoft.com/office/word", Val= "14" ,
                    },
                    new CompatibilitySetting()
                    {
                        Name = CompatSettingNameValues.EnableOpenTypeFeatures, Uri = "http://schemas.microsoft.com/office/word", Val= "1" ,
                    }));
            }
        }

        /// <summary>
        /// Paragraph that starts with an empty properties element, so callers can set properties on
        /// it without first checking for null.
        /// </summary>
        public class JALVOROParagraph : Paragraph
        {
            public JALVOROParagraph() : base()
            {
                ParagraphProperties = new ParagraphProperties();
            }
        }

        /// <summary>
        /// OpenXml 2.20's typed getters (Paragraph.ParagraphProperties) match the exact type, so
        /// they return null for this subclass: use plain ParagraphProperties (Normal carries these
        /// settings).
        /// </summary>
        public class JALVOROParagraphProperties : ParagraphProperties
        {
            public JALVOROParagraphProperties() : base()
            {
                // Turning off AutoSpaceDE and AutoSpaceDN stops Word adding automatic spacing
                // between East Asian text and Latin text or numbers.
                AutoSpaceDE = new AutoSpaceDE()
                {
                    Val = new DocumentFormat.OpenXml.OnOffValue(false),
                };

                AutoSpaceDN = new AutoSpaceDN()
                {
                    Val = new DocumentFormat.OpenXml.OnOffValue(false),
                };
            }
        }
                
        /// <summary>
        /// Records only the first paragraph assigned; later assignments are ignored once one is
        /// held.
        /// </summary>
        public class ParagraphTracker
        {
            public Paragraph Paragraph
            {
                set
                {
                    // A null assignment leaves FirstParagraph null, so a later non-null paragraph
                    // can still be recorded.
                    if (FirstParagraph == null)
                    {
                        FirstParagraph = value;
                    }
                }
            }
            public Paragraph FirstParagraph { get; set; }

            public ParagraphTracker()
            {
            }

        }
        
        /// <summary>
        /// Holds the open document and where new content goes: Root is the element to append to and
        /// PartRoot the part that owns it, which may be a text box root instead of the body.
        /// </summary>
        public class DocumentHolder
        {
            public string FileName { get; set; }
            public WordprocessingDocument WordDoc { get; set; }
            public MainDocumentPart PartDoc { get; set; }
            public Body Body { get; set; }
            public OpenXmlElement Root { get; set; }
            public OpenXmlPart PartRoot { get; set; }
            public CommonConstants.RegionType RegionType { get; set; }
            public ParagraphTracker Tracker { get; set; }
            public bool UseTracker { get; set; }
            public Dictionary<DRAROVIOFootnote,string> FootnoteBookmarkMap { get; set; }
            public Dictionary<string, ImagePart> ImageParts { get; set; }
            public List<TOCEntry> tocsNotFromBody { get; set; }

            /// <summary>
            /// The dictionaries are created here so they exist before Initialise; the document
            /// itself is not opened here.
            /// </summary>
            public DocumentHolder(string fileName)
            {
                FileName = fileName;
                RegionType = CommonConstants.RegionType.Body;
                FootnoteBookmarkMap = new Dictionary<DRAROVIOFootnote, string>();
                ImageParts = new Dictionary<string, ImagePart>();
            }

            /// <summary>
            /// Switches the write target; the tracker is used only when useTracker is true, which
            /// is what GetTracker checks.
            /// </summary>
            public void SetRoot(OpenXmlElement root, OpenXmlPart partRoot, bool useTracker, CommonConstants.RegionType regionType)
            {
                Root = root;
                PartRoot = partRoot;
                UseTracker = useTracker;
                RegionType = regionType;
            }

            /// <summary>A body root without the paragraph tracker (as for the grid's own file parts).</summary>
            public void SetRoot(OpenXmlElement root, OpenXmlPart partRoot)
            {
                // Resets tracking off and the region to Body in addition to setting the root.
                SetRoot(root, partRoot, false, CommonConstants.RegionType.Body);
            }

            public ParagraphTracker GetTracker()
            {
                // Callers get null when tracking is off for the current root, even if a Tracker
                // object exists.
                if (!UseTracker)
                {
                    return null;
                }

                return Tracker;
            }

            /// <summary>
            /// Clears all per-document state except FileName and RegionType, which Restore relies
            /// on to pick the root again after reopening.
            /// </summary>
            public void Initialise(WordprocessingDocument wordDoc)
            {
                WordDoc = wordDoc;
                PartDoc = WordDoc.MainDocumentPart;
                Body = PartDoc.Document.Body;
                Tracker = null;
                PartRoot = null;
                Root = null;
                FootnoteBookmarkMap = new Dictionary<DRAROVIOFootnote, string>();
                ImageParts = new Dictionary<string, ImagePart>();
            }

            public void Close()
            {
                Close(false);
            }

            /// <summary>
            /// The section properties must be moved before the document is closed so they are saved
            /// at body level.
            /// </summary>
            public void Close(bool closeLastSection)
            {
                if (closeLastSection)
                {
                    this.closeLastSection();
                }

                if (WordDoc != null)
                {
                    OpenXMLHelper.WordprocessingDocumentClose(WordDoc);
                }

                // References are cleared after closing; FootnoteBookmarkMap is kept and only
                // rebuilt by Initialise.
                WordDoc = null;
                PartDoc = null;
                Body = null;
                Root = null;
                PartRoot = null;
                Tracker = null;
                ImageParts = null;
            }

            public bool Restore()
            {
                return Restore(false);
            }
            /// <summary>
            /// Returns true only when the reopened body has section properties directly under it;
            /// with openLastSection those are moved into a paragraph, otherwise the last one is
            /// deleted.
            /// </summary>
            public bool Restore(bool openLastSection)
            {
                bool ret = false;
                Initialise(OpenXMLHelper.WordprocessingDocumentOpen(FileName, true));
                // Content written after restoring goes to the main document part unless SetRoot
                // changes it.
                PartRoot = PartDoc;

                if (RegionType == CommonConstants.RegionType.TextBox)
                {
                    // For a text box region the root becomes the last text box content anywhere in
                    // the body, so writing resumes in the most recent text box.
                    IEnumerable<TextBoxContent> textBoxContents = Body.Descendants<TextBoxContent>();
                    if (textBoxContents.Any())
                    {
                        Root = textBoxContents.Last();
                    }
                }
                else
                {
                    Root = Body;
                }

                // Removes the root's last paragraph, and for a text box a second one too, before
                // writing continues.
                if (Root.Elements<Paragraph>().Any()) Root.Elements<Paragraph>().Last().Remove();
                if (RegionType == CommonConstants.RegionType.TextBox && Root.Elements<Paragraph>().Any())
                {
                    Root.Elements<Paragraph>().Last().Remove();
                }

                if (Body.Elements<SectionProperties>().Any())
                {
                    if (openLastSection)
                    {
                        this.openLastSection();
                    }
                    else
                    {
                        Body.Elements<SectionProperties>().Last().Remove();
                    }
                    ret = true;
                }

                // A new tracker is seeded with the body's last paragraph, so FirstParagraph after
                // a restore is that existing paragraph rather than the first newly written one.
                Tracker = new ParagraphTracker();
                IEnumerable<Paragraph> paragraphs = Body.Elements<Paragraph>();
                if (paragraphs.Any())
                {
                    Tracker.Paragraph = paragraphs.Last();
                }
                else
                {
                    Tracker.Paragraph = null;
                }

                return ret;
            }
            private void closeLastSection()
            {
                // Acts only when no body-level section properties exist yet; e.g. a body ending in
                // a paragraph whose properties hold sectPr gets that sectPr detached and appended
                // as the body's final child.
                if (!Body.Elements<SectionProperties>().Any() && Body.Elements<Paragraph>().Any())
                {
                    Paragraph p = Body.Elements<Paragraph>().Last();
                    if (p.ParagraphProperties != null)
                    {
                        ParagraphProperties pp = p.ParagraphProperties;
                        if (pp.SectionProperties != null)
                        {
                            SectionProperties sp = pp.SectionProperties;
                            pp.SectionProperties = null;
                            Body.AppendChild(sp);
                        }
                    }
                }
            }

            public void openLastSection()
            {
                // Reverses closeLastSection by taking the last body-level section properties and
                // placing them in a paragraph's properties.
                if (Body.Elements<SectionProperties>().Any() && Body.Elements<SectionProperties>().Any())
                {
                    SectionProperties sp = Body.Elements<SectionProperties>().Last();
                    Body.Elements<SectionProperties>().Last().Remove();
                    Paragraph p = null;
                    // If no body-level section properties remain after the removal, a new empty
                    // paragraph is appended to carry them; otherwise the last existing paragraph
                    // receives them.
                    if (Body.Elements<SectionProperties>().Any())
                    {
                        p = Body.Elements<Paragraph>().Last();
                    }
                    else
                    {
                        p = Body.AppendChild(new Paragraph());
                    }
                    // A paragraph without properties gets new properties built around the section
                    // properties; otherwise they replace any section properties already present.
                    if (p.ParagraphProperties == null)
                    {
                        ParagraphProperties pp = new ParagraphProperties(sp);
                        p.ParagraphProperties = pp;
                    }
                    else
                    {
                        p.ParagraphProperties.SectionProperties = sp;
                    }
                }
            }
        }
    }
}
