/*
 * Builds Open XML wordprocessing documents for reports: it creates a new package with settings,
 * styles, numbering and footnote parts, builds text paragraphs with an optional font size, and
 * fills in section properties. The section overloads take page size, margins and column settings
 * from a DRAROVIOSection or a ReportSpace and pass them to one UpdateSectionProperties method,
 * which appends the matching elements to the SectionProperties it is given. Styles from an
 * external styles XDocument are copied in; styles in the 2003 WordML namespace first go through a
 * namespace change. Only the package creation call runs under a global lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;
using RP = DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using System.Linq.Expressions;
using System.IO;
using DocumentFormat.OpenXml.Office2013.Word;
using System.Reflection;
using log4net;
using DA = DocumentFormat.OpenXml.Drawing;
using System.Windows;
using DocumentFormat.OpenXml.Vml;
using DocumentFormat.OpenXml.Vml.Office;
using JalriNia.Settings;
using JalriNia.Helper;
using PIC = DocumentFormat.OpenXml.Drawing.Pictures;
using A = DocumentFormat.OpenXml.Drawing;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// Adds the main part and then its settings, styles, numbering and footnotes parts to a new
        /// package at reportFilePath. The document comes back open and is not disposed here, so the
        /// caller must save and dispose it.
        /// </summary>
        public static WordprocessingDocument CreateEmptyWordDocument(string reportFilePath, XDocument xStylesDoc, nsW nsW)
        {
            if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", MethodInfo.GetCurrentMethod().Name);

            WordprocessingDocument wDoc = null;

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                wDoc = WordprocessingDocument.Create(reportFilePath, WordprocessingDocumentType.Document);
            }

            MainDocumentPart mainDocPart = wDoc.AddMainDocumentPart();

            DocumentSettingsPart docSettingsPart = mainDocPart.AddNewPart<DocumentSettingsPart>();

            docSettingsPart.Settings = new DefaultSettings();

            StyleDefinitionsPart docStylesPart = mainDocPart.AddNewPart<StyleDefinitionsPart>();

            // These six style elements are in place before any external style is appended. When
            // xStylesDoc is null, they are the only styles.
            docStylesPart.Styles = new Styles(new NormalParagraph(), new DefaultCharacter(), new NormalTable(), new Footer(), new FootnoteText(), new FootnoteReference());

            if (xStylesDoc != null)
            {
                Styles docSpaceStyles = mainDocPart.StyleDefinitionsPart.Styles;

                // Add styles from DRAROVIO Report Format
                foreach (XElement style in xStylesDoc.Root.Elements(nsW.style))
                {
                    Style newStyle;

                    // A 2003 WordML style is rewritten by ChangeWordNameSpace and then parsed
                    // inside a temporary Styles, so the SDK returns a typed Style. Remove detaches
                    // it from that temporary parent, because the SDK refuses to append a node that
                    // still has a parent.
                    if (nsW.nsw == "http://schemas.microsoft.com/office/word/2003/wordml")
                    {
                        // get rid of the w:wordDocument part. Keep xmlns:w from old schema
                        Styles newTempStyles = new Styles();
                        newTempStyles.InnerXml = WordMLHelper.ChangeWordNameSpace(style.ToString(SaveOptions.DisableFormatting));
                        newStyle = (Style)newTempStyles.FirstChild;
                        newStyle.Remove();
                    }
                    else
                        newStyle = new Style(style.ToString(SaveOptions.DisableFormatting));

                    docSpaceStyles.AppendChild(newStyle);
                }
            }

            mainDocPart.Document = new Document(new Body());

            // These prefix declarations on the document root let later content that uses 2010
            // shape, canvas and w14 elements serialize with these prefixes.
            mainDocPart.Document.AddNamespaceDeclaration("wps", "http://schemas.microsoft.com/office/word/2010/wordprocessingShape");
            mainDocPart.Document.AddNamespaceDeclaration("wpc", "http://schemas.microsoft.com/office/word/2010/wordprocessingCanvas");
            mainDocPart.Document.AddNamespaceDeclaration("w14", "http://schemas.microsoft.com/office/word/2010/wordml");

            mainDocPart.AddNewPart<NumberingDefinitionsPart>().Numbering = new Numbering();

            FootnotesPart footnotesPart = mainDocPart.AddNewPart<FootnotesPart>();

            footnotesPart.Footnotes = new Footnotes();

            Footnotes footnotes = mainDocPart.FootnotesPart.Footnotes;

            Footnote footNote;

            // The separator footnote (id -1) and the continuation separator (id 0) are added
            // before any real footnote, so footnotes added later need ids other than these two.
            footNote = footnotes.AppendChild(new Footnote() { Type = FootnoteEndnoteValues.Separator, Id = -1 });

            footNote.AppendChild(new Paragraph(

                new ParagraphProperties() { ParagraphStyleId = new ParagraphStyleId() { Val = "Footer" } }

            ));

            footNote = footnotes.AppendChild(new Footnote() { Type = FootnoteEndnoteValues.ContinuationSeparator, Id = 0 });

            footNote.AppendChild(new Paragraph(

                new Run(new ContinuationSeparatorMark())

            ));

            if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", MethodInfo.GetCurrentMethod().Name);

            return wDoc;

        }

        /// <summary>
        /// Font sizes are OOXML half-points, so "20" gives 10 pt. The size is set both on the
        /// paragraph mark and on the text run, so an empty line takes the same height. A null text
        /// gives a paragraph with no run, and a null fontSize adds no properties at all.
        /// </summary>
        public static Paragraph CreateTextParagraph(string text, string fontSize)
        {
            
            Paragraph paragraph = new JALVOROParagraph();

            if (fontSize != null)
                paragraph.ParagraphProperties = new ParagraphProperties()
                {
                    ParagraphMarkRunProperties = new ParagraphMarkRunProperties(

                        new FontSize() { Val = fontSize },
                        new FontSizeComplexScript() { Val = fontSize }
                        )

                };

            if (text != null)
            {
                Run run;

                run = paragraph.AppendChild(new Run());

                InsertText(run, text);

                if (fontSize != null)
                    run.RunProperties = new RunProperties()
                    {

                        FontSize = new FontSize() { Val = fontSize },
                        FontSizeComplexScript = new FontSizeComplexScript() { Val = fontSize }

                    };


            }

            return paragraph;

        }

        /// <summary>
        /// Every page dimension, margin and column setting comes from drarovioSection itself.
        /// </summary>
        public static SectionProperties UpdateMainSectionProperties(SectionProperties secProps, DRAROVIOSection drarovioSection, int pageNumRestart, bool firstInSection, bool isShadow)
        {
            return UpdateSectionProperties(secProps, drarovioSection, drarovioSection.PHtTwips, drarovioSection.PWtTwips, drarovioSection.Orient, drarovioSection.LIndTwips, drarovioSection.RIndTwips, drarovioSection.TIndTwips, drarovioSection.BIndTwips, drarovioSection.NoOfCol, drarovioSection.ColGapTwips, pageNumRestart, firstInSection, isShadow);
        }

        /// <summary>
        /// Page size and margins come from drarovioSection, but the caller supplies the column
        /// count and gap, for example to split one DRAROVIO section into differently columned Word
        /// sections.
        /// </summary>
        public static SectionProperties UpdateSectionProperties(SectionProperties secProps, DRAROVIOSection drarovioSection, int noOfCols, double colGapTwips, int pageNumRestart, bool firstInSection, bool isShadow)
        {
            return UpdateSectionProperties(secProps, drarovioSection, drarovioSection.PHtTwips, drarovioSection.PWtTwips, drarovioSection.Orient, drarovioSection.LIndTwips, drarovioSection.RIndTwips, drarovioSection.TIndTwips, drarovioSection.BIndTwips, noOfCols, colGapTwips, pageNumRestart, firstInSection, isShadow);
        }
        /// <summary>
        /// This section has no DRAROVIOSection. The page is sized to the report space's remaining
        /// height and width, orientation follows from those sizes ("TBD"), all margins are zero,
        /// there is one column, and -999 means no page-number restart. Because it is marked first,
        /// it gets footnote restart but no header or footer references.
        /// </summary>
        public static SectionProperties CreateSectionProperties(ReportSpace reportSpace, bool isShadow)
        {
            SectionProperties sectionProperties = new SectionProperties();

            UpdateSectionProperties(sectionProperties, null, reportSpace.RemainingHeightTwips, reportSpace.RemainingWidthTwips, "TBD", 0, 0, 0, 0, 1, 0, -999, true, isShadow);

            return sectionProperties;
        }

        /// <summary>
        /// Elements are appended in the w:sectPr schema order (references, footnotePr, type, pgSz,
        /// pgMar, pgNumType, cols, titlePg), so changing the order of steps would produce invalid
        /// markup. Children already in secProps are kept, so a second call on the same object adds
        /// a second set.
        /// </summary>
        public static SectionProperties UpdateSectionProperties(SectionProperties secProps, DRAROVIOSection drarovioSection, double pHtTwips, double pWtTwips,
                            string pOrient, double lIndTwips, double rIndTwips, double tIndTwips, double bIndTwips, int noOfCol,
                            double colGapTwips, int pageNumRestart, bool firstInSection, bool isShadow)
        {
            DRAROVIOSection.HeadFootPartIds relIds = null;

            // Only the first section properties of a DRAROVIO section carry header/footer references
            // and restart footnote numbering. Later ones are continuous breaks that carry no
            // references, so they inherit the previous section's headers and footers.
            if (firstInSection)
            {
                if (drarovioSection != null)
                {
                    // Shadow output uses its own set of header and footer part ids.
                    if (isShadow)
                    {
                        relIds = drarovioSection.headFootPartIdsShadow;
                    }
                    else
                    {
                        relIds = drarovioSection.headFootPartIds;
                    }

                    // When drarovioSection is given, the chosen id set must not be null.
                    if (relIds.defHeaderPartId != null)
                        secProps.AppendChild(new HeaderReference()
                        {
                            Type = HeaderFooterValues.Default,
                            Id = relIds.defHeaderPartId
                        });

                    if (relIds.defFooterPartId != null)
                        secProps.AppendChild(new FooterReference()
                        {
                            Type = HeaderFooterValues.Default,
                            Id = relIds.defFooterPartId
                        });

                    if (relIds.firstHeaderPartId != null)
                        secProps.AppendChild(new HeaderReference()
                        {
                            Type = HeaderFooterValues.First,
                            Id = relIds.firstHeaderPartId
                        });

                    if (relIds.firstFooterPartId != null)
                        secProps.AppendChild(new FooterReference()
                        {
                            Type = HeaderFooterValues.First,
                            Id = relIds.firstFooterPartId
                        });

                    if (relIds.evenHeaderPartId != null)
                        secProps.AppendChild(new HeaderReference()
                        {
                            Type = HeaderFooterValues.Even,
                            Id = relIds.evenHeaderPartId
                        });

                    if (relIds.evenFooterPartId != null)
                        secProps.AppendChild(new FooterReference()
                        {
                            Type = HeaderFooterValues.Even,
                            Id = relIds.evenFooterPartId
                        });
                }

                // Footnote numbering restarts in each DRAROVIO section, but only its first Word
                // section carries this setting.
                secProps.AppendChild(new FootnoteProperties()
                {
                    NumberingRestart = new NumberingRestart()
                    {
                        Val = RestartNumberValues.EachSection
                    }

                });
            }
            else
            {
                secProps.AppendChild(new SectionType()
                {
                    Val = SectionMarkValues.Continuous
                });
            }

            PageOrientationValues pOr = PageOrientationValues.Portrait;

            // With "TBD", the page is landscape only when its width is strictly greater than its
            // height. For example, 16838 wide and 11906 high gives landscape, and a square page
            // stays portrait.
            if (pOrient == "TBD")
            {
                pOr = pWtTwips > pHtTwips ? PageOrientationValues.Landscape : PageOrientationValues.Portrait;
            }
            else
            {
                // Any other value is compared case-sensitively with "LANDSCAPE", so "Landscape"
                // gives portrait. A null pOrient throws here.
                pOr = pOrient.Equals("LANDSCAPE") ? PageOrientationValues.Landscape : PageOrientationValues.Portrait;
            }

            // Height and width are capped at 31680 twips (22 inches) before the unsigned cast.
            // Fractions are truncated.
            if (pHtTwips > 31680)
            {
                pHtTwips = 31680;
            }
            if (pWtTwips > 31680)
            {
                pWtTwips = 31680;
            }
            secProps.AppendChild(new PageSize()
            {
                Orient = pOr,
                Height = (uint)pHtTwips,
                Width = (uint)pWtTwips
            });

            // When the section has a header, the top margin is the header's TIndTwips and the
            // tIndTwips argument is ignored. Without a section, the value falls back to 0 and is
            // then replaced below.
            PageMargin pml = new PageMargin()
            {
                Header = 0,
                Top = (int)(drarovioSection != null && drarovioSection.Header != null ? drarovioSection.Header.TIndTwips : (drarovioSection != null ? drarovioSection.TIndTwips : 0)),
                Right = (uint)rIndTwips,
                Bottom = (int)bIndTwips,
                Left = (uint)lIndTwips,
                Footer = 0,
                Gutter = 0
            };

            // Without a header, the top margin is tIndTwips and the header distance stays 0. With
            // a header of TIndTwips 720, both Top and Header become 720.
            if (drarovioSection == null || drarovioSection.Header == null)
            {
                pml.Top = (int)tIndTwips;
            }
            else
            {
                pml.Header = (uint)drarovioSection.Header.TIndTwips;
            }

            // The footer distance comes from the footer's BIndTwips, while the bottom margin stays
            // bIndTwips.
            if (drarovioSection != null && drarovioSection.Footer != null)
            {
                pml.Footer = (uint)drarovioSection.Footer.BIndTwips;
            }

            secProps.AppendChild(pml);

            // -999 means "no restart". Any other value, including 0 or a negative number, is
            // written as the start page, but only on a section's first Word section.
            if (firstInSection && pageNumRestart != -999)
                secProps.AppendChild(new PageNumberType()
                {
                    Start = pageNumRestart
                });

            // The gap is truncated to a whole number of twips (360.7 becomes "360"). A count of 1
            // or less leaves ColumnCount unset, which Word reads as a single column.
            Columns columns = secProps.AppendChild(new Columns() { Space = ((long)colGapTwips).ToString() });

            if (noOfCol > 1)
                columns.ColumnCount = (short)noOfCol;

            // TitlePage is added only when a first-page header or footer id exists, so that Word
            // uses those first-page references instead of the default ones on the opening page.
            if (firstInSection && relIds != null && (relIds.firstHeaderPartId != null || relIds.firstFooterPartId != null))
                secProps.AppendChild(new TitlePage()
                {
                    Val = true
                });

            return secProps;
        }

    }

}
