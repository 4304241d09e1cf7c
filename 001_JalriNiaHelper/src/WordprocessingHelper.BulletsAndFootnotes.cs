/*
 * Builds Word bullet numbering definitions and footnote content inside an Open XML wordprocessing
 * package. CreateBulletLevel adds one abstract numbering with a single level, either a picture
 * bullet or a character bullet, and passes it to AppendNumbering; it returns the num id that list
 * paragraphs reference. ProcessFootnote writes a superscript footnote symbol into the running text
 * and, for page-end footnotes, calls CreateFootnote, which appends a footnote to the footnotes
 * part and fills it through InsertFootnoteParagraph. InsertFootnotesInRoot writes footnote
 * paragraphs straight into a given root element instead. New ids are drawn from
 * reportDetails.GetUId, and when a render log is supplied, start and end marks bracket the
 * inserted footnote content.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalriNia.Domain;
using DocOpenXml = DocumentFormat.OpenXml;
using DocOpenXmlWP = DocumentFormat.OpenXml.Wordprocessing;
using DocOpenXmlVml = DocumentFormat.OpenXml.Vml;
using DocOpenXmlPackaging = DocumentFormat.OpenXml.Packaging;
using JalriNia.Utility;
using JalriNia.Settings;
using log4net;
using JalriNia.Domain.RD;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// Creates a bullet level in the numbering list based on the data in the drarovioTextList object
        /// </summary>
        /// <param name="drarovioTextList"> An DRAROVIOTextList object to plug data out of and in to the created level </param>
        /// <param name="lIndTwips">
        /// A double representing the twips indentation that the DRAROVIOComponent this is being applied to has
        /// - used for the hanging indent calculations
        /// </param>
        /// <param name="partDoc">The memory representation of the xml document</param>
        /// <param name="imageParts">
        /// A dictionary containing all unique image parts in the document
        /// - used when the DRAROVIOTextList is an image
        /// </param>
        public static int CreateBulletLevel(DRAROVIOTextList drarovioTextList, double lIndTwips,
                                            DocOpenXmlPackaging.MainDocumentPart partDoc, Dictionary<string,
                                            DocOpenXmlPackaging.ImagePart> imageParts,
                                            ReportDetails reportDetails, int id, List<string> resourceCache)
        {
            // The NumberingDefinitionsPart is read here, not created, so it must already exist on
            // the main document part.
            DocOpenXmlPackaging.NumberingDefinitionsPart numberingDefPart = partDoc.NumberingDefinitionsPart;

            DocOpenXml.OpenXmlElement docNumberingRoot = numberingDefPart.Numbering;
            // The abstract numbering id comes from the same report counter that also supplies
            // picture bullet, num and footnote ids in this file.
            int nextAbstractId = (int)reportDetails.GetUId();

            DocOpenXmlWP.AbstractNum abstractNum = new DocOpenXmlWP.AbstractNum() { AbstractNumberId = nextAbstractId };

            if (drarovioTextList.IsPic)
            {
                //Attempt to download the image
                bool fileDownloaded = false;

                // Fetches the bullet image named by U, with resourceCache passed through to the
                // download, before it is embedded below.
                UtilityHelper.DownloadBulletFile(reportDetails, drarovioTextList.U, resourceCache, out fileDownloaded);

                // This id links the picture bullet element to the level through
                // LevelPictureBulletId further down.
                int nextNumPicBulletId = (int)reportDetails.GetUId();

                //Create the NumberingPictureBullet that links to the image part
                DocOpenXmlWP.NumberingPictureBullet numberingPictureBullet1 = new DocOpenXmlWP.NumberingPictureBullet()
                {
                    NumberingPictureBulletId = nextNumPicBulletId
                };
                // The image relationship is created on the numbering part, because the VML image
                // data sits inside the numbering XML and its relationship id must resolve from
                // that part.
                numberingPictureBullet1.PictureBulletBase =
                new DocOpenXmlWP.PictureBulletBase(
                    new DocOpenXmlVml.Shape(
                        new DocOpenXmlVml.ImageData()
                        {
                            Title = drarovioTextList.U,
                            RelationshipId = OpenXMLHelper.EmbedBullet(numberingDefPart, drarovioTextList.U, imageParts, reportDetails)
                        })
                    {
                        // The picture is always drawn at a fixed 8.85pt square; drarovioTextList.Size
                        // affects only the symbol run properties below.
                        Style = "width:8.85pt;height:8.85pt",
                        Bullet = true
                    }
                );

                // The numbering schema puts numPicBullet elements ahead of abstractNum and num
                // elements, so the new picture bullet goes in front of the current first child.
                DocOpenXml.OpenXmlElement firstNumberingElement = docNumberingRoot.FirstChild;
                // An empty numbering root has no first child to insert before, so the bullet is
                // simply appended.
                if (firstNumberingElement == null)
                {
                    docNumberingRoot.AppendChild(numberingPictureBullet1);
                }
                else
                {
                    firstNumberingElement.InsertBeforeSelf(numberingPictureBullet1);
                }

                // Only level 0 is defined, so the list built from this abstract numbering has one
                // bullet level.
                DocOpenXmlWP.Level level = new DocOpenXmlWP.Level()
                {
                    LevelIndex = 0
                };
                level.StartNumberingValue = new DocOpenXmlWP.StartNumberingValue() { Val = 1 };
                level.NumberingFormat = new DocOpenXmlWP.NumberingFormat() { Val = DocOpenXmlWP.NumberFormatValues.Bullet };
                // The level still carries text; once LevelPictureBulletId is set, Word draws the
                // picture as the bullet.
                level.LevelText = new DocOpenXmlWP.LevelText() { Val = "." };

                level.LevelPictureBulletId = new DocOpenXmlWP.LevelPictureBulletId() { Val = nextNumPicBulletId };
                level.LevelJustification = new DocOpenXmlWP.LevelJustification() { Val = DocOpenXmlWP.LevelJustificationValues.Left };

                // The bullet starts at lIndTwips and the text at lIndTwips plus
                // BULLET_INDENT_TWIPS. For example, with a constant of 360 and lIndTwips 720.6,
                // Left becomes (int)1080.6 = 1080 and Hanging 360, so the bullet sits at 720.
                level.PreviousParagraphProperties =
                new DocOpenXmlWP.PreviousParagraphProperties(
                    new DocOpenXmlWP.Indentation()
                    {
                        Left = ((int)(CommonConstants.BULLET_INDENT_TWIPS + lIndTwips)).ToString(),
                        Hanging = CommonConstants.BULLET_INDENT_TWIPS.ToString()
                    }
                );

                // WordprocessingML font sizes are in half-points, so Size in points is converted
                // once for the Latin size and once, with the same value, for the complex-script
                // size.
                level.NumberingSymbolRunProperties =
                new DocOpenXmlWP.NumberingSymbolRunProperties(
                    new DocOpenXmlWP.RunFonts()
                    {
                        Ascii = drarovioTextList.Font,
                        HighAnsi = drarovioTextList.Font,
                        ComplexScript = drarovioTextList.Font,
                        EastAsia = drarovioTextList.Font,
                        Hint = DocOpenXmlWP.FontTypeHintValues.Default
                    },
                    new DocOpenXmlWP.Color() { Val = drarovioTextList.GetRGB() },
                    new DocOpenXmlWP.FontSize() { Val = MeasureConverter.PointsToHalfPoints(drarovioTextList.Size).ToString() },
                    new DocOpenXmlWP.FontSizeComplexScript() { Val = MeasureConverter.PointsToHalfPoints(drarovioTextList.Size).ToString() }
                );

                abstractNum.AppendChild(level);
            }
            else
            {
                // Character bullet branch: it sets the same indentation and symbol formatting as
                // the picture branch, but the bullet is a character shown in the list font.
                DocOpenXmlWP.Level level = new DocOpenXmlWP.Level();
                level.LevelIndex = 0;
                level.StartNumberingValue = new DocOpenXmlWP.StartNumberingValue() { Val = 1 };
                level.NumberingFormat = new DocOpenXmlWP.NumberingFormat() { Val = DocOpenXmlWP.NumberFormatValues.Bullet };
                // Char is cast to a single UTF-16 char and shown in drarovioTextList.Font.
                level.LevelText = new DocOpenXmlWP.LevelText() { Val = ((char)drarovioTextList.Char).ToString() };
                level.LevelJustification = new DocOpenXmlWP.LevelJustification() { Val = DocOpenXmlWP.LevelJustificationValues.Left };

                level.PreviousParagraphProperties =
                new DocOpenXmlWP.PreviousParagraphProperties(
                    new DocOpenXmlWP.Indentation()
                    {
                        Left = ((int)(CommonConstants.BULLET_INDENT_TWIPS + lIndTwips)).ToString(),
                        Hanging = CommonConstants.BULLET_INDENT_TWIPS.ToString()
                    }
                );

                level.NumberingSymbolRunProperties =
                new DocOpenXmlWP.NumberingSymbolRunProperties(
                    new DocOpenXmlWP.RunFonts()
                    {
                        Ascii = drarovioTextList.Font,
                        HighAnsi = drarovioTextList.Font,
                        ComplexScript = drarovioTextList.Font,
                        EastAsia = drarovioTextList.Font,
                        Hint = DocOpenXmlWP.FontTypeHintValues.Default
                    },
                    new DocOpenXmlWP.Color() { Val = drarovioTextList.GetRGB() },
                    new DocOpenXmlWP.FontSize() { Val = MeasureConverter.PointsToHalfPoints(drarovioTextList.Size).ToString() },
                    new DocOpenXmlWP.FontSizeComplexScript()
                        {  Val = MeasureConverter.PointsToHalfPoints(drarovioTextList.Size).ToString() }
                );

                abstractNum.AppendChild(level);
            }


            // Passing -1 makes the method take a new id from the counter. Any other value is used
            // as the num id as given, so the caller must keep it distinct.
            int nextNumId;
            if (id == -1)
                nextNumId = (int)reportDetails.GetUId();
            else
                nextNumId = id;

            // AppendNumbering receives the numbering root, the abstract definition and both ids.
            AppendNumbering(docNumberingRoot, abstractNum, nextAbstractId,
                nextNumId
            );

            // Paragraphs join this list by referencing the returned num id, not the abstract id.
            return nextNumId;
        }

        /// <summary>
        /// Registers the footnote with the component and writes its symbol as superscript into a
        /// run chosen from lastRun and useLastRun. Page-end footnotes in a section without its own
        /// footnote area also get a real Word footnote and a reference to it. For PPT2010 output,
        /// that happens only in body regions.
        /// </summary>
        public static void ProcessFootnote(DRAROVIOFootnote drarovioFootnote, DRAROVIOComponent drarovioComponent,
        DocOpenXmlWP.Paragraph para, DocOpenXmlWP.Run lastRun,
        bool useLastRun, DocumentHolder docHolder, ReportDetails reportDetails, bool secHasFnArea, RenderLogHelper.RenderLog renderLog,
        bool isPagination, CommonConstants.RegionType regType, OfficeAutomation.OfficeApps msApps
        )
        {
            // A null footnote, or one with null or empty text, leaves the paragraph untouched; not
            // even the symbol is written.
            if (drarovioFootnote != null && drarovioFootnote.FnTxt != null && drarovioFootnote.FnTxt != "")
            {
                // The footnote is recorded with the component's left indentation in twips.
                drarovioComponent.AddFootnote(drarovioFootnote, drarovioComponent.ComponentStyle.ComponentLIndTwips);

                DocOpenXmlWP.Run run;

                // Run choice: with no lastRun, a new run goes at the end of the paragraph; with
                // useLastRun, the symbol goes into lastRun itself; otherwise a new run is placed
                // right after lastRun and copies its formatting.
                if (lastRun == null)
                {
                    run =
                        para.AppendChild(new DocOpenXmlWP.Run()
                        {
                            RunProperties = new DocOpenXmlWP.RunProperties()
                        });
                }
                else if (useLastRun)
                {
                    run = lastRun;

                    // RunProperties must exist, because superscript is set on it below.
                    if (lastRun.RunProperties == null)
                    {
                        run.RunProperties = new DocOpenXmlWP.RunProperties();
                    }
                }
                else
                {
                    run = lastRun.InsertAfterSelf(new DocOpenXmlWP.Run());

                    if (lastRun.RunProperties != null)
                    {
                        // A deep clone lets the new run look like lastRun without the superscript
                        // change reaching lastRun.
                        run.RunProperties = lastRun.RunProperties.CloneNode(true) as DocOpenXmlWP.RunProperties;
                    }
                    else
                    {
                        run.RunProperties = new DocOpenXmlWP.RunProperties();
                    }
                }

                // Every branch makes the run superscript. When lastRun is reused, any text it
                // already holds becomes superscript as well.
                run.RunProperties.VerticalTextAlignment =
                new DocOpenXmlWP.VerticalTextAlignment() { Val = DocOpenXmlWP.VerticalPositionValues.Superscript };
                

                /// HACK ///
                //Opportunistically Add a run for the footnote to the Header/Footer if we need to
                DocOpenXmlWP.Run hfRun = null;
                // In footer regions, a hidden run is added to the tracker's first paragraph to
                // carry the footnote reference and symbol. This happens only when the tracker and
                // its FirstParagraph both exist.
                if (regType == CommonConstants.RegionType.Footer &&
                    docHolder.GetTracker() != null &&
                    docHolder.GetTracker().FirstParagraph != null)
                {
                    DocOpenXmlWP.Paragraph hfPara = docHolder.GetTracker().FirstParagraph;
                    hfRun =
                        hfPara.AppendChild(new DocOpenXmlWP.Run()
                        {
                            RunProperties = new DocOpenXmlWP.RunProperties()
                            {
                                Vanish = new DocOpenXmlWP.Vanish()  //InvisibleComponent
                            }
                        });
                }

                // Only a Pos of exactly "PageEnd" creates a Word footnote; any other position just
                // shows the symbol.
                if (drarovioFootnote.Pos == "PageEnd")
                {
                    // For output formats other than PPT2010, any region qualifies; PPT2010 output
                    // qualifies only in the body region.
                    if ((reportDetails.OwningFormat != "PPT2010") ||
                        (regType == CommonConstants.RegionType.Body))
                    {
                        // When the section already has a footnote area, no Word footnote is
                        // created, but the symbol text below is still written.
                        if (!secHasFnArea)
                        {
                            uint fnId =
                            CreateFootnote(docHolder, drarovioComponent, drarovioFootnote, reportDetails, renderLog, isPagination,
                            msApps);

                            // A footer's reference goes on the hidden run rather than the visible
                            // one. If there is no hidden run, the footnote exists but nothing
                            // refers to it.
                            if (regType != CommonConstants.RegionType.Footer)
                            {
                                // CustomMarkFollows tells Word not to number this reference
                                // automatically; the mark shown is the symbol text written into
                                // the same run just after it.
                                run.AppendChild(new DocOpenXmlWP.FootnoteReference()
                                {
                                    CustomMarkFollows = true,
                                    Id = fnId
                                });
                            }
                            else
                            {
                                if (hfRun != null)
                                {
                                    hfRun.AppendChild(new DocOpenXmlWP.FootnoteReference()
                                    {
                                        CustomMarkFollows = true,
                                        Id = fnId
                                    });
                                }
                            }

                        }
                    }
                }

                // The symbol is inserted after any reference already appended, so it follows the
                // reference as CustomMarkFollows expects.
                InsertText(run, drarovioFootnote.GetFootnoteSymbol());

                if (hfRun != null)
                {
                    // The hidden footer run gets the same symbol after its reference.
                    InsertText(hfRun, drarovioFootnote.GetFootnoteSymbol());
                }
            }
        }

        /// <summary>
        /// Creates a footnote at the end of the footnotes document and sets its footnoteRef to its own id
        /// </summary>
        /// <param name="drarovioComp">DRAROVIOComponent containing components to be included in the footnote</param>
        public static uint CreateFootnote(WordprocessingHelper.DocumentHolder docHolder, DRAROVIOComponent drarovioComp,
        DRAROVIOFootnote drarovioFootnote, ReportDetails reportDetails, RenderLogHelper.RenderLog renderLog,
        bool isPagination, OfficeAutomation.OfficeApps msApps)
        {
            // The footnote id comes from the report counter. The footnotes part must already
            // exist, since the new footnote is appended to its Footnotes root.
            uint fnId = reportDetails.GetUId();
            DocOpenXmlWP.Footnotes footnotes = docHolder.PartDoc.FootnotesPart.Footnotes;
            DocOpenXmlWP.Footnote appendedFootnote = footnotes.AppendChild
            (
                new DocOpenXmlWP.Footnote()
                {
                    Id = fnId
                }
            );

            if (renderLog != null)
            {
                // With no component, a newly drawn uid serves as the log's component id.
                string compId = drarovioComp == null ? reportDetails.GetUId().ToString() : drarovioComp.Id;

                renderLog.LogPageFootnotes(compId, fnId);
                // The start mark goes in before the paragraph and the end mark after it, so the
                // two bracket the footnote body.
                InsertRenderLogStartMark(appendedFootnote, renderLog);
            }

            InsertFootnoteParagraph(appendedFootnote, docHolder, drarovioFootnote, reportDetails, false, renderLog, isPagination,
            msApps);

            if (renderLog != null)
            {
                // The footnote is added to whichever entry is last in the log once the paragraph
                // has been written.
                renderLog.GetLastEntry().AddFootnote(drarovioFootnote);
                InsertRenderLogEndMark(appendedFootnote, renderLog);
            }

            // Callers put this id on a FootnoteReference to link the text to this footnote.
            return fnId;
        }


        /// <summary>
        /// Appends one FootnoteText paragraph to root. It holds an optional symbol run and a space,
        /// followed by the footnote text as either plain text or rendered HTML.
        /// </summary>
        public static void InsertFootnoteParagraph(DocOpenXml.OpenXmlElement root,
                                                         DocumentHolder docHolder, DRAROVIOFootnote drarovioFootnote,
                                                         ReportDetails reportDetails, bool keepNext, RenderLogHelper.RenderLog renderLog,
                                                         bool isPagination, OfficeAutomation.OfficeApps msApps)
        {
            // This value is passed by ref to the paragraph-mark and symbol-run property builders,
            // so each may read or change it.
            string origFntSymbol = "";

            DRAROVIOFont drarovioFont = drarovioFootnote.Font();
            DocOpenXml.OpenXmlElement docRoot = root;

            // Left indentation is the component's indent in twips, truncated to an integer; for
            // example, 540.9 becomes "540".
            DocOpenXmlWP.Paragraph paragraph = docRoot.AppendChild(new JALVOROParagraph()
                {
                    ParagraphProperties = new DocOpenXmlWP.ParagraphProperties()
                    {
                        ParagraphStyleId = new DocOpenXmlWP.ParagraphStyleId() { Val = "FootnoteText" },
                        ParagraphMarkRunProperties = CreateParagraphMarkRunProperties(drarovioFont,
                        ref origFntSymbol, false, reportDetails),
                        Indentation = new DocOpenXmlWP.Indentation() { Left = ((int)drarovioFootnote.CompLeftIndentTwips).ToString() }
                    }
                });

            // KeepNext is set on each paragraph written while the flag is true.
            if (keepNext)
            {
                paragraph.ParagraphProperties.KeepNext = new DocOpenXmlWP.KeepNext();
            }

            // A symbol run appears only when the symbol is non-empty. It uses the
            // FootnoteReference character style on top of the footnote font.
            if (drarovioFootnote.GetFootnoteSymbol() != null && drarovioFootnote.GetFootnoteSymbol() != "")
            {
                DocOpenXmlWP.Run runFnNumber =
                    new DocumentFormat.OpenXml.Wordprocessing.Run()
                    {
                        RunProperties =
                            CreateRunProperties(drarovioFont, ref origFntSymbol, false)
                    };

                runFnNumber.RunProperties.RunStyle =
                    new DocOpenXmlWP.RunStyle() { Val = "FootnoteReference" };

                if (drarovioFont.HasAdvancedSettings)
                {
                    OpenXMLHelper.AppendAdvancedFontSettings(runFnNumber, reportDetails, drarovioFont.OriginalFontName);
                }

                InsertText(runFnNumber, drarovioFootnote.GetFootnoteSymbol());

                DocOpenXmlWP.Run runFnText =
                    new DocOpenXmlWP.Run()
                    {
                        RunProperties =
                            CreateRunProperties(drarovioFont, ref drarovioFootnote.FnTxt, false)
                    };

                if (drarovioFont.HasAdvancedSettings)
                {
                    OpenXMLHelper.AppendAdvancedFontSettings(runFnText, reportDetails, drarovioFont.OriginalFontName);
                }

                // This run holds only a single space that separates the symbol from the footnote
                // text.
                InsertText(runFnText, " ");

                paragraph.AppendChild(runFnNumber);
                paragraph.AppendChild(runFnText);
            }

            // The check is case-insensitive, and the text is wrapped in one more pair of html tags
            // before it is rendered.
            if (drarovioFootnote.FnTxt.ToLower().Contains("<html>"))
            {
                DRAROVIOComponent tempComp = UtilityHelper.CreateTextCompForFont(drarovioFootnote.Font());
                string htmlText = "<html>" + drarovioFootnote.FnTxt + "</html>";
                bool useLastRun = true;

                // The local holder shares the document's parts but sets Root to this footnote root
                // and turns the tracker off. As a result, HTML output lands in the footnote and
                // not in the tracked body.
                WordprocessingHelper.DocumentHolder localHolder =
                    new WordprocessingHelper.DocumentHolder(docHolder.FileName);

                localHolder.WordDoc = docHolder.WordDoc;
                localHolder.Body = docHolder.Body;
                localHolder.PartDoc = docHolder.PartDoc;
                localHolder.PartRoot = docHolder.PartRoot;
                localHolder.UseTracker = false;
                localHolder.Root = root;

                // This footnote counter is local; whatever InsertHTML does to it is discarded.
                int footnoteId = 1;

                // The HTML is rendered into the new paragraph as a Body region, starting from that
                // paragraph because useLastRun is true.
                WordTextHTMLHelper.InsertHTML
                (
                    htmlText, -1, null, tempComp, reportDetails, null, ref useLastRun, null, 0, localHolder,
                    paragraph, renderLog, false, null, null, CommonConstants.RegionType.Body, false, ref footnoteId, null,
                    null, isPagination, msApps
                );
            }
            else
            {
                // Plain text becomes a single run in the footnote font.
                DocOpenXmlWP.Run runFnText =
                    new DocOpenXmlWP.Run()
                    {
                        RunProperties =
                            CreateRunProperties(drarovioFont, ref drarovioFootnote.FnTxt, false)
                    };

                if (drarovioFont.HasAdvancedSettings)
                {
                    OpenXMLHelper.AppendAdvancedFontSettings(runFnText, reportDetails, drarovioFont.OriginalFontName);
                }

                InsertText(runFnText, drarovioFootnote.FnTxt);

                paragraph.AppendChild(runFnText);
            }
        }


        /// <summary>
        /// Inserts an array of footnotes in to a root that can take a Paragraph
        /// </summary>
        /// <param name="footnotes">An array of DRAROVIOFootnotes to insert in to the root</param>
        /// <param name="keepNext">Supplies the keepnext property to the last paragraph if true</param>
        public static void InsertFootnotesInRoot(DocOpenXml.OpenXmlElement root, WordprocessingHelper.DocumentHolder docHolder,
                                                       List<DRAROVIOFootnote> footnotes, ReportDetails reportDetails,
                                                       DRAROVIOComponent drarovioComp, RenderLogHelper.RenderLog renderLog, double widthTwips,
                                                       string headFootType, CommonConstants.RegionType regType,
                                                       bool keepNext, bool isPagination, OfficeAutomation.OfficeApps msApps)
        {
            // Logging happens only when a log exists and the list is non-empty. The first
            // footnote's indent sets the width; for example, widthTwips 9000 with an indent of 720
            // logs a width of 8280.
            if (renderLog != null && footnotes.Count > 0)
            {
                //LogComponentFootnotes
                renderLog.LogComponentFootnotes(drarovioComp, widthTwips - footnotes[0].CompLeftIndentTwips, headFootType,
                                                footnotes[0].CompLeftIndentTwips, regType);

                // The marks go into docHolder.Root, which need not be the root the paragraphs are
                // written to.
                InsertRenderLogStartMark(docHolder.Root, renderLog);
            }

            // Each footnote gets its own paragraph, in list order. An empty list writes nothing
            // and adds no marks.
            foreach (DRAROVIOFootnote footnote in footnotes)
            {
                // The same keepNext value goes to every footnote paragraph, not only the last one.
                InsertFootnoteParagraph(root, docHolder, footnote, reportDetails, keepNext,
                                        renderLog, isPagination, msApps);

                if (renderLog != null)
                {
                    // Each footnote is attached to the log's last entry right after its paragraph
                    // is written.
                    renderLog.GetLastEntry().AddFootnote(footnote);
                }
            }

            if (renderLog != null && footnotes.Count > 0)
            {
                // This closes the span opened by the start mark above.
                InsertRenderLogEndMark(docHolder.Root, renderLog);
            }

        }


        /// <summary>
        /// Convenience overload that passes null as the fourth argument of the full
        /// CreateRunProperties.
        /// </summary>
        public static DocOpenXmlWP.RunProperties CreateRunProperties(DRAROVIOFont drarovioFont,
                                                                           ref string runText, bool ignoreBG)
        {
            return CreateRunProperties(drarovioFont, ref runText, ignoreBG, null);
        }
    }
}
