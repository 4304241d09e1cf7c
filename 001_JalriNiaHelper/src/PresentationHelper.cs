/*
 * Builds PresentationML slides and the text boxes placed on them for a report renderer, using the
 * Open XML SDK. AddSlideToPresentation creates a slide part, registers it in the presentation's
 * slide id list and links it to a layout. When masters are in use, it hands off to
 * AddMasterSlideProperties, which picks a layout of the first slide master from the section's and
 * the report's master settings and returns a short code for that choice. CreatePrecedingHeading
 * and CreateCaption each turn a component's style settings into a text-box shape with one
 * paragraph, filled with plain text or with HTML rendered by PPTTextHTMLHelper, and append it to a
 * caller-supplied shape tree. The private helpers at the top build gradient stops, outlines and
 * shadow effects tied to the placeholder color, where -1 means leave a modifier out.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;

using HtmlAgilityPack;

using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using JalriNia.Helper.OfficeAutomation;

using Hyperlink = DocumentFormat.OpenXml.Drawing.Hyperlink;
using ShapeProperties = DocumentFormat.OpenXml.Presentation.ShapeProperties;
using TextBody = DocumentFormat.OpenXml.Presentation.TextBody;
using Text = DocumentFormat.OpenXml.Drawing.Text;


namespace JalriNia.Helper
{
    public static partial class PresentationHelper
    {
        #region Properties

        /// <summary>
        /// Builds a gradient stop whose color is the placeholder scheme color (phClr), so the final
        /// color comes from the style reference of the shape using it. Any of tint, shade or
        /// saturation passed as -1 is left out, and the rest are appended in the order tint, shade,
        /// saturation modulation. Position and modifier values are in DrawingML's thousandths of a
        /// percent, so position 50000 places the stop halfway and a shade of 30000 means 30%.
        /// </summary>
        private static GradientStop GetGradientStop(int position, int tint, int shade, int saturation)
        {
            GradientStop stop = new GradientStop() { Position = position,
                SchemeColor = new SchemeColor() { Val = SchemeColorValues.PhColor } };
            if (tint != -1)
            {
                Tint tintT = new Tint();
                tintT.Val = tint;
                stop.SchemeColor.AppendChild(tintT);
            }
            if (shade != -1)
            {
                Shade shadeT = new Shade();
                shadeT.Val = shade;
                stop.SchemeColor.AppendChild(shadeT);
            }
            if (saturation != -1)
            {
                SaturationModulation saturationT = new SaturationModulation();
                saturationT.Val = saturation;
                stop.SchemeColor.AppendChild(saturationT);
            }
            return stop;
        }

        /// <summary>
        /// Builds a solid, flat-capped, single, centered line of the given width in EMUs, colored
        /// by the placeholder scheme color. Saturation is applied only together with shade. Passing
        /// shade -1 drops both modifiers, whatever saturation holds, while any other shade adds the
        /// shade and then the saturation modulation.
        /// </summary>
        private static Outline GetOutline(int width, int shade, int saturation)
        {
            SolidFill solidB = new SolidFill() { SchemeColor = new SchemeColor() { Val = SchemeColorValues.PhColor } };
            if (shade != -1)
            {
                Shade shadeT = new Shade();
                shadeT.Val = shade;
                solidB.SchemeColor.AppendChild(shadeT);
                SaturationModulation saturationT = new SaturationModulation();
                saturationT.Val = saturation;
                solidB.SchemeColor.AppendChild(saturationT);
            }
            // The fill has to come before the dash element inside a DrawingML outline, and the
            // constructor argument order gives that sequence.
            Outline outline = new Outline(solidB,
                                 new PresetDash() { Val = PresetLineDashValues.Solid })
            {
                Width = width,
                CapType = LineCapValues.Flat,
                CompoundLineType = CompoundLineValues.Single,
                Alignment = PenAlignmentValues.Center
            };

            return outline;
        }

        /// <summary>
        /// Builds an effect list holding one black outer shadow with a fixed 40000 EMU blur, offset
        /// by distance EMUs. Direction 5400000 is in 60000ths of a degree, i.e. 90 degrees, so the
        /// shadow falls straight below the shape. RotateWithShape false keeps it there when the
        /// shape is rotated. Alpha is in thousandths of a percent, so 40000 gives a shadow at 40%
        /// opacity.
        /// </summary>
        private static EffectList GetEffectList(long distance, int alpha)
        {
            EffectList effectList = new EffectList();
            effectList.OuterShadow = new OuterShadow
            {
                BlurRadius = 40000L,
                Distance = distance,
                Direction = 5400000,
                RotateWithShape = false,
                RgbColorModelHex = new RgbColorModelHex(
                    new Alpha { Val = alpha }
                )
                {
                    Val = (HexBinaryValue)"000000"
                }
            };
            return effectList;
        }

        #endregion

        #region Slide Management

        /// <summary>
        /// Creates a new slide part, appends its entry to the presentation's slide id list and
        /// links it to a layout. slideId is written as given, so the caller must keep it unique
        /// among slides and, per PresentationML, at least 256. Without a slide master, the slide
        /// gets the first layout of the first slide master. With one, AddMasterSlideProperties
        /// chooses the layout and its code is returned through masterSlideType; first and last are
        /// only passed through for that choice.
        /// </summary>
        public static SlidePart AddSlideToPresentation(PresentationPart partPresentation, DRAROVIOReport drarovioReport, DRAROVIOSection drarovioSection,
                                                       bool useSlideMaster, ref string masterSlideType,
                                                       UInt32Value slideId, bool first, bool last)
        {
            // Reset so the caller reads null whenever the no-master branch runs.
            masterSlideType = null;
            SlidePart partSlideSlide = partPresentation.AddNewPart<SlidePart>();

            // The common slide data is parsed from StandardCommonSlideData's XML, and the empty
            // master color mapping makes the slide use its master's color map unchanged.
            partSlideSlide.Slide = new Slide(
                                    new CommonSlideData(new StandardCommonSlideData().OuterXml),
                                    new ColorMapOverride(
                                        new MasterColorMapping()
                                    )
                                );

            // The relationship id is taken from the part just added, so the slide part has to
            // exist before its list entry is built.
            partPresentation.Presentation.SlideIdList.AppendChild(
                new SlideId
                {
                    Id = slideId,
                    RelationshipId = partPresentation.GetIdOfPart(partSlideSlide)
                }
            );

            if (!useSlideMaster)
            {
                // Needs at least one slide master with at least one layout; otherwise
                // GetFirstChild yields null or First throws.
                string slideMasterPartId = partPresentation.Presentation.SlideMasterIdList.GetFirstChild<SlideMasterId>().RelationshipId;
                SlideMasterPart partSlideMaster = (SlideMasterPart)partPresentation.GetPartById(slideMasterPartId);
                SlideLayoutPart partSlideLayout = partSlideMaster.SlideLayoutParts.First();
                partSlideSlide.AddPart(partSlideLayout);
            }
            else
            {
                masterSlideType = AddMasterSlideProperties(drarovioReport, drarovioSection, 
                    partPresentation, partSlideSlide, first, last);
            }

            return partSlideSlide;
        }
        
        /// <summary>
        /// Chooses a layout of the first slide master from the section's MasterSlide setting,
        /// deferring to the report's UseSlideMaster when the section says Report, and links the
        /// slide to it. It returns "N" for no master, "M" for the mixed layout or "T" for the title
        /// layout, with "~" appended when no layout was found for the choice. For example, section
        /// Report, report FirstLast and first true yields "T"; if the master has no title layout,
        /// the result is "T~" and the first layout is used instead.
        /// </summary>
        public static String AddMasterSlideProperties(DRAROVIOReport drarovioReport, DRAROVIOSection drarovioSection, PresentationPart partPresentation, SlidePart partSlide, bool first, bool last)
        {
            string slideMasterPartId = partPresentation.Presentation.SlideMasterIdList.GetFirstChild<SlideMasterId>().RelationshipId;
            SlideMasterPart partSlideMaster = (SlideMasterPart)partPresentation.GetPartById(slideMasterPartId);

            SlideLayoutPart partNoLayout = null;
            String masterSlideType = null;
            // The title layout is the first one typed Title, and the mixed layout is the first one
            // that is untyped or typed otherwise. A master holding only Title layouts therefore
            // leaves the mixed layout null.
            SlideLayoutPart partSlideLayoutTitleOnly = partSlideMaster.SlideLayoutParts.Where(
                                                        slp => slp.SlideLayout.Type != null && slp.SlideLayout.Type == SlideLayoutValues.Title
                                                    ).FirstOrDefault();
            SlideLayoutPart partSlideLayoutMixed = partSlideMaster.SlideLayoutParts.Where(
                                                    slp => slp.SlideLayout.Type == null || slp.SlideLayout.Type != SlideLayoutValues.Title
                                                ).FirstOrDefault();
            // Fallback by layout name, made case-insensitive through ToLower. Any name containing
            // "title", such as that of a title-and-content layout, can match here; layouts without
            // a name are skipped.
            if (partSlideLayoutTitleOnly == null)
            {
                partSlideLayoutTitleOnly = partSlideMaster.SlideLayoutParts.Where(
                                            slp => slp.SlideLayout.CommonSlideData.Name != null && slp.SlideLayout.CommonSlideData.Name.Value.ToLower().Contains("title")
                                            ).FirstOrDefault();    
            }

            CommonConstants.MasterSectionType mst = drarovioSection.MasterSlide;

            // compare Section Master value
            switch (mst)
            {
                // no master
                case CommonConstants.MasterSectionType.None:
                    // No master: the first layout is linked, but its master shapes are hidden and
                    // the background is set to no fill, so nothing from the master shows on the
                    // slide.
                    partNoLayout = partSlideMaster.SlideLayoutParts.First();
                    partSlide.Slide.ShowMasterShapes = false;
                    partSlide.Slide.CommonSlideData.Background = new Background()
                    {
                        BackgroundProperties = new BackgroundProperties(
                                                    new NoFill(),
                                                    new DocumentFormat.OpenXml.Drawing.EffectList()
                                               )
                    };
                    masterSlideType = "N";
                    break;

                // mixed master
                case CommonConstants.MasterSectionType.Mixed:
                    partNoLayout = partSlideLayoutMixed;
                    masterSlideType = "M";
                    break;

                // with title master
                case CommonConstants.MasterSectionType.Title:
                    partNoLayout = partSlideLayoutTitleOnly;
                    masterSlideType = "T";
                    break;

                // if master from report
                case CommonConstants.MasterSectionType.Report:
                {
                    // The report-level setting decides here, and first and last are read only in
                    // this branch, so they matter only for FirstLast and Last.
                    CommonConstants.MasterType mt = drarovioReport.UseSlideMaster;

                    // compare Report Master value
                    switch (mt)
                    {
                        // no master
                        case CommonConstants.MasterType.None:
                            partNoLayout = partSlideMaster.SlideLayoutParts.First();
                            partSlide.Slide.ShowMasterShapes = false;
                            partSlide.Slide.CommonSlideData.Background = new Background()
                            {
                                BackgroundProperties = new BackgroundProperties(
                                                            new NoFill(),
                                                            new EffectList()
                                                       )
                            };
                            masterSlideType = "N";
                            break;

                        // mixed master
                        case CommonConstants.MasterType.Mixed:
                            partNoLayout = partSlideLayoutMixed;
                            masterSlideType = "M";
                            break;

                        // first-last with title master
                        case CommonConstants.MasterType.FirstLast:
                            // Only first is tested here, so only the first slide gets the title
                            // layout; every other slide, the last one included, gets the mixed
                            // layout.
                            if (first)
                            {
                                partNoLayout = partSlideLayoutTitleOnly;
                                masterSlideType = "T";
                            }
                            else
                            {
                                partNoLayout = partSlideLayoutMixed;
                                masterSlideType = "M";
                            }
                            break;

                        // last with title master
                        case CommonConstants.MasterType.Last:
                            // Only the last slide gets the title layout, and every earlier slide
                            // gets the mixed layout.
                            if (last)
                            {
                                partNoLayout = partSlideLayoutTitleOnly;
                                masterSlideType = "T";
                            }
                            else
                            {
                                partNoLayout = partSlideLayoutMixed;
                                masterSlideType = "M";
                            }
                            break;
                        
                        // ignore master
                        default:
                            // Unlisted report settings leave the layout null. The fallback below
                            // then uses the first layout with code "~", since masterSlideType is
                            // still null.
                            break;
                    }
                    break;
                }
            }
            // populate default layout if any slide type not matched
            if (partNoLayout == null)
            {
                // Concatenating onto null gives "~" alone, while onto "T" or "M" it gives "T~" or
                // "M~". The slide then gets the same master-free look as the None case.
                masterSlideType = masterSlideType + "~";
                partNoLayout = partSlideMaster.SlideLayoutParts.First();
                partSlide.Slide.ShowMasterShapes = false;
                partSlide.Slide.CommonSlideData.Background = new Background()
                {
                    BackgroundProperties = new BackgroundProperties(
                                                new NoFill(),
                                                new EffectList()
                                           )
                };
            }
            else if (masterSlideType == "T" || masterSlideType == "M")
            {
                // Copies the chosen layout's slide-number placeholders into the slide as deep
                // clones, so the slide carries its own slide-number shapes matching the layout's.
                // Only "T" and "M" slides get this; "N" and fallback slides hide master shapes
                // anyway.
                foreach (DocumentFormat.OpenXml.Presentation.Shape s in partNoLayout.SlideLayout.CommonSlideData.ShapeTree.Elements<DocumentFormat.OpenXml.Presentation.Shape>().
                                                                Where(s => s.NonVisualShapeProperties != null
                                                                            && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties != null
                                                                            && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties.PlaceholderShape != null
                                                                            && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties.PlaceholderShape.Type != null
                                                                            && s.NonVisualShapeProperties.ApplicationNonVisualDrawingProperties.PlaceholderShape.Type == PlaceholderValues.SlideNumber))
                {
                    partSlide.Slide.CommonSlideData.ShapeTree.AppendChild(
                        s.CloneNode(true)
                    );
                }
            }

            // A slide relates to exactly one layout, so any layout already linked is removed
            // before the chosen one is added.
            if (partSlide.SlideLayoutPart != null)
            {
                partSlide.DeletePart(partSlide.SlideLayoutPart); 
            }
            partSlide.AddPart(partNoLayout);

            return masterSlideType;
        }

        #endregion
        
        /// <summary>
        /// Renders a component's preceding heading as a text box at phPos and appends it, followed
        /// by its border shapes, to shapeTree, so the borders come later in the tree and draw above
        /// the box. Style settings set the background color or no fill, the vertical anchor, four
        /// insets converted from twips, the horizontal alignment and optional fixed line spacing.
        /// Non-empty continuedText is added after the heading text with a space: inside the HTML
        /// just before the closing tag, or at the end of plain text.
        /// </summary>
        public static void CreatePrecedingHeading(DRAROVIOComponent drarovioComponent, ReportDetails reportDetails, RenderLogHelper.ItemPosition phPos,
                                                  ShapeTree shapeTree,
                                                  String continuedText,
                                                  SlidePart partSlide,
                                                  List<String> resourceCache, Dictionary<String, ImagePart> imageParts,
                                                  OfficeApps msApps)
        {
            // Get Settings
            DRAROVIOComponentStyle drarovioStyle = drarovioComponent.ComponentStyle;
            DRAROVIOHeading drarovioHeading = drarovioStyle.PrecedingHeading;
            
            // Text Box
            String idName = "Preceding Heading " + drarovioComponent.Id;
            // The shape id comes from reportDetails.GetUId, and the same name is later passed to
            // CreateBoxBorders.
            DocumentFormat.OpenXml.Presentation.Shape assetTextboxShape = CreateTextBox(reportDetails.GetUId(), idName, phPos);
            ShapeProperties assetTextboxShapeProperties = assetTextboxShape.ShapeProperties;
            TextBody assetTextboxTextBody = assetTextboxShape.TextBody;

            // Background
            if (!drarovioHeading.Font().FontBG.A)
            {
                // FontBG.A being false selects a solid fill in the font background's RGB; true
                // gives no fill.
                assetTextboxShapeProperties.AppendChild(new SolidFill
                {
                    RgbColorModelHex = new RgbColorModelHex { Val = drarovioHeading.Font().FontBG.GetRGB() }
                });
            }
            else
            {
                assetTextboxShapeProperties.AppendChild(new NoFill());
            }

            // Set Vertical Positioning
            assetTextboxTextBody.BodyProperties.Anchor = GetVerticalAlignment(drarovioHeading.VAlign);
            // Insets are held in twips, converted to EMUs and cast to int, which is the type
            // BodyProperties takes.
            assetTextboxTextBody.BodyProperties.LeftInset = (int)MeasureConverter.TwipsToEMU(drarovioHeading.IndLtTwips);
            assetTextboxTextBody.BodyProperties.RightInset = (int)MeasureConverter.TwipsToEMU(drarovioHeading.IndRtTwips);
            assetTextboxTextBody.BodyProperties.TopInset = (int)MeasureConverter.TwipsToEMU(drarovioHeading.IndTpTwips);
            assetTextboxTextBody.BodyProperties.BottomInset = (int)MeasureConverter.TwipsToEMU(drarovioHeading.IndBmTwips);

            // Create Paragraph
            Paragraph paragraph = assetTextboxTextBody.AppendChild(new Paragraph());

            // Paragraph Alignment
            paragraph.ParagraphProperties = new ParagraphProperties
            {
                Alignment = GetTextAlignment(drarovioHeading.HAlign),
            };

            // Fixed Line Spacing (as indicated by point spacing) if not Single
            if (drarovioHeading.LnSpType != "Single")
            {
                // Any LnSpType other than exactly "Single" gives exact line spacing, because the
                // comparison is case-sensitive. SpacingPoints is in hundredths of a point, so 14
                // points becomes Val 1400.
                paragraph.ParagraphProperties.LineSpacing = new LineSpacing
                {
                    SpacingPoints = new SpacingPoints
                    {
                        Val = (Int32)(MeasureConverter.TwipsToPoints(drarovioHeading.LnSpValTwips) * 100)
                    }
                };
            }

            // Text Content
            {
                // A null Text skips the HTML branch, because assetContent, which holds the same
                // value, is null-checked first.
                String assetContent = drarovioHeading.Text;
                
                // Create Run
                Run textboxRun = PPTTextHTMLHelper.CreateRun(drarovioHeading.Font(), 0.0);
                
                {
                    // Set HTML Content
                    if (assetContent != null
                        && drarovioHeading.Text.ToLower().Contains("<html>"))
                    {
                        // Get Dummy Component from Font
                        DRAROVIOComponent drarovioComponentDummy = UtilityHelper.CreateTextCompForFont(drarovioHeading.Font());

                        if (continuedText != null && continuedText != "")
                        {
                            // Inserts before the last closing html tag, found case-insensitively.
                            // For "<html>Sales</html>" and continuedText "(cont.)", the content
                            // becomes "<html>Sales (cont.)</html>". Content with an opening tag
                            // but no closing one makes LastIndexOf return -1 and Insert throw.
                            assetContent = assetContent.Insert(assetContent.ToLower().LastIndexOf("</html>", StringComparison.CurrentCultureIgnoreCase), " " + continuedText);
                        }

                        // InsertHTML fills the paragraph and text body from the HTML, using the
                        // dummy component built from the heading font; the run created above is
                        // not appended on this path.
                        PPTTextHTMLHelper.InsertHTML(assetContent, drarovioComponentDummy, partSlide, assetTextboxTextBody, reportDetails, resourceCache, imageParts, paragraph, 1, msApps);
                    }
                    else
                    {
                        if (continuedText != null && continuedText != "")
                        {
                            assetContent = assetContent + " " + continuedText;
                        }

                        // Plain path: the whole content goes into one run styled by CreateRun.
                        textboxRun.AppendChild(new Text { Text = assetContent });
                        paragraph.AppendChild(textboxRun);
                    }
                    
                    // Create footnote symbol and append to paragraph
                    Run fnSymbol = CreateFootnoteSymbol(drarovioHeading.Footnote, drarovioHeading.Font());
                    // The footnote symbol follows the content in the same paragraph; when
                    // CreateFootnoteSymbol returns null, nothing is added.
                    if (fnSymbol != null)
                    {
                        paragraph.AppendChild(fnSymbol);
                    }
                    
                    // Append to shape tree
                    shapeTree.AppendChild(assetTextboxShape);

                    // Add borders
                    CreateBoxBorders(drarovioHeading.BRTop(), drarovioHeading.BRLeft(), drarovioHeading.BRBottom(), drarovioHeading.BRRight(), phPos,
                                     reportDetails, idName, shapeTree);
                }
            }

        }

        /// <summary>
        /// Renders a component's caption as a text box at phPos and appends it to shapeTree. Unlike
        /// the preceding heading, it sets no insets, vertical anchor, line spacing, continuation
        /// text or borders. It always sets space before and after from the caption's twip values;
        /// if TwipsToPoints returns 12, the spacing Val is 1200 hundredths of a point. Run
        /// properties come from CreateRunProperties, which receives the text by reference and can
        /// change it before it is written.
        /// </summary>
        public static void CreateCaption(DRAROVIOComponent drarovioComponent, ReportDetails reportDetails, RenderLogHelper.ItemPosition phPos,
                                         ShapeTree shapeTree, SlidePart partSlide,
                                         List<String> resourceCache, Dictionary<String, ImagePart> imageParts,
                                         OfficeApps msApps)
        {
            // Get Settings
            DRAROVIOComponentStyle drarovioStyle = drarovioComponent.ComponentStyle;
            DRAROVIOCaption drarovioHeading = drarovioStyle.Caption;
            
            // Text Box
            String idName = "Caption " + drarovioComponent.Id;
            DocumentFormat.OpenXml.Presentation.Shape assetTextboxShape = CreateTextBox(reportDetails.GetUId(), idName, phPos);
            ShapeProperties assetTextboxShapeProperties = assetTextboxShape.ShapeProperties;
            TextBody assetTextboxTextBody = assetTextboxShape.TextBody;

            // Background
            if (!drarovioHeading.Font().FontBG.A)
            {
                // FontBG.A being false gives a solid fill in the caption font's background RGB;
                // true gives no fill.
                assetTextboxShapeProperties.AppendChild(new SolidFill
                {
                    RgbColorModelHex = new RgbColorModelHex { Val = drarovioHeading.Font().FontBG.GetRGB() }
                });
            }
            else
            {
                assetTextboxShapeProperties.AppendChild(new NoFill());
            }

            // Create Paragraph
            Paragraph paragraph = assetTextboxTextBody.AppendChild(new Paragraph());

            // Paragraph Alignment
            paragraph.ParagraphProperties = new ParagraphProperties
            {
                Alignment = GetTextAlignment(drarovioHeading.Align),
            };

            // Spacing Before
            paragraph.ParagraphProperties.SpaceBefore = new SpaceBefore
            {
                SpacingPoints = new SpacingPoints
                {
                    Val = (Int32)(MeasureConverter.TwipsToPoints(drarovioHeading.spBfrTwips) * 100)
                }
            };

            // Spacing After
            paragraph.ParagraphProperties.SpaceAfter = new SpaceAfter
            {
                SpacingPoints = new SpacingPoints
                {
                    Val = (Int32)(MeasureConverter.TwipsToPoints(drarovioHeading.spAftTwips) * 100)
                }
            };

            // Text Content
            {
                String assetContent = drarovioHeading.Text;

                // Create Run
                Run textboxRun = PPTTextHTMLHelper.CreateRun(drarovioHeading.Font(), 0.0);
                // Replaces the run properties set by CreateRun. Because assetContent is passed by
                // reference, the text written below, or handed to InsertHTML, is whatever
                // CreateRunProperties leaves in it.
                textboxRun.RunProperties = CreateRunProperties(drarovioHeading.Font(), ref assetContent);

                {
                    // Set HTML Content
                    if (assetContent != null
                        && drarovioHeading.Text.ToLower().Contains("<html>"))
                    {
                        // Get Dummy Component from Font
                        DRAROVIOComponent drarovioComponentDummy = UtilityHelper.CreateTextCompForFont(drarovioHeading.Font());

                        // The HTML test reads drarovioHeading.Text rather than the possibly
                        // changed assetContent, and only the null check uses assetContent.
                        PPTTextHTMLHelper.InsertHTML(assetContent, drarovioComponentDummy, partSlide, assetTextboxTextBody, reportDetails, resourceCache, imageParts, paragraph, 1, msApps);
                    }
                    else
                    {
                        // Plain path: one run holding the caption text.
                        textboxRun.AppendChild(new Text { Text = assetContent });
                        paragraph.AppendChild(textboxRun);
                    }
                    
                    // Create footnote symbol and append to paragraph
                    Run fnSymbol = CreateFootnoteSymbol(drarovioHeading.Footnote, drarovioHeading.Font());
                    // The footnote symbol, if CreateFootnoteSymbol returns one, trails the caption
                    // text in the same paragraph.
                    if (fnSymbol != null)
                    {
                        paragraph.AppendChild(fnSymbol);
                    }
                    
                    // Append to shape tree
                    shapeTree.AppendChild(assetTextboxShape);
                }
            }
            
        }

    }
}
