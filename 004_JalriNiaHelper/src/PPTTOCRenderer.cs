using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using log4net;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using RD = JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using OpenXmlDrawing = DocumentFormat.OpenXml.Drawing;

namespace JalriNia.Helper
{
    //Putting the namespace static class declaration here as reports rendered in PPTX are likely to use this renderer
    //compared to OOXML formatted reports which are more likely to use the table of content field functionality in word

    // This file serves to implement the table of contents renderer (static)class 
    public static class PPTTOCRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Renders a table of contents output
        /// </summary>
        /// <param name="drarovioTOCComp">Report component containing a table of contents</param>
        /// <param name="partSlide">Slide on which the shape (TOC) needs to be inserted</param>
        /// <param name="reportDetails">Report Details</param>
        /// <param name="logEntry"></param>
        public static void RenderTOC(RD.DRAROVIOComponent drarovioTOCComp, SlidePart partSlide, ReportDetails reportDetails, RenderLogHelper.RenderLogEntry logEntry)
        {
            //Grab the toc style object from the component
            RD.VRSTOCStyle drarovioTOCStyle = (RD.VRSTOCStyle)drarovioTOCComp.ComponentStyle;

            //Grab the shape tree of the slide we want to attach the toc shape to
            ShapeTree slideShapeTree = partSlide.Slide.CommonSlideData.ShapeTree;

            // Entries with null or empty output text are dropped, so they never produce blank
            // lines or slide numbers.
            List<TOCEntry> outputTocEntries = reportDetails.TOCProperties.TOCEntries.Where(t => t.TOCTextOutput != null && t.TOCTextOutput != "").ToList();

            // No TOC entries found, return and dont proces this zero length toc tag
            if (outputTocEntries.Count == 0)
            {
                // With nothing to list, no text box is added to the slide at all.
                return;
            }

            //Create the TOC shape
            //The shape is created with its geometry (transform 2d) populated
            Shape tocShape = PresentationHelper.CreateTextBox(reportDetails.GetUId(), "TOC Component " + drarovioTOCComp.Id, logEntry.Position);
            // The shape is attached first and filled afterwards. Each entry adds one paragraph to
            // its TextBody, in the order of TOCEntries.
            slideShapeTree.AppendChild<Shape>(tocShape);

            //For each toc line item we will populate a single paragraph containing multiple runs

            foreach (var toc in outputTocEntries)
            {
                //Get the level of the current toc object
                TOCLevel toclevel = toc.Level;

                //Write out the shape properties, Note toclevel WILL always exist (even if just the default attributes are applied - toclevel.property)
                // the tableshape render handles table levels where no specific level attribute exists (which will mean the default renderers are called)
                OpenXmlDrawing.Paragraph tocPara = InsertDefaultParagraph(toclevel, tocShape.TextBody, drarovioTOCStyle, logEntry.Position.wTwips);

                //Handle tab characters
                string TOCTextOutput = toc.TOCTextOutput;
                // Every "$ts$" marker in the text becomes a tab character, for example
                // "1.2$ts$Scope" becomes "1.2\tScope". After a marker, startPos jumps its four
                // characters. When no marker is left, currentPos is set to Length, which ends the
                // loop. A trailing marker ("A$ts$") still yields "A\t".
                int startPos = 0;
                int currentPos;
                StringBuilder sb = new StringBuilder();

                bool bTabFound;
                while (startPos < TOCTextOutput.Length)
                {
                    // Check if another special case char exists, 
                    currentPos = TOCTextOutput.IndexOf("$ts$", startPos);
                    //Special case char not found, set pointer to last char and mark function for return
                    if (currentPos == -1)
                    {
                        currentPos = TOCTextOutput.Length;
                        bTabFound = false;
                    }
                    else
                    {
                        bTabFound = true;
                    }
                    sb.Append(TOCTextOutput.Substring(startPos, currentPos - startPos));
                    if (bTabFound)
                    {
                        sb.Append(("\t"));
                    }
                    startPos = currentPos + 4;
                }

                TOCTextOutput = sb.ToString();
                //Okay now we just need to handle a single run....
                OpenXmlDrawing.Run tocLineItemRun = InsertDefaultRun(toclevel, drarovioTOCStyle, tocPara, ref TOCTextOutput);

                // Break the lineItem run text up with tab chars
                OpenXmlDrawing.Text drT = new OpenXmlDrawing.Text();
                drT.Text = TOCTextOutput;
                tocLineItemRun.AppendChild(drT);

                //..............LINE ITEM ARRAY SECTION.......................

                //Insert a tab char so that the line item content is spread onto the rhs of the page.....
                if (!toc.HidePageNum)
                {
                    // Null text makes the case conversion in GetDefaultRun leave the tab and
                    // number runs alone.
                    TOCTextOutput = null;
                    tocLineItemRun = InsertDefaultRun(toclevel, drarovioTOCStyle, tocPara, ref TOCTextOutput);
                    OpenXmlDrawing.Run drt = tocLineItemRun;

                    OpenXmlDrawing.Text drtl = new OpenXmlDrawing.Text();
                    drtl.Text = ("\t");
                    drt.AppendChild(drtl);

                    // With legacy settings the tab has no leader set here.
                    if (!reportDetails.UseJALVOROLegacySettings)
                    {
                        //Append tabchar to last run so we can move the right hand text to a suitable position in the shape
                        PresentationHelper.SetTabLeader(tocLineItemRun, drarovioTOCStyle.Default.TabLd);
                    }

                    //And then an output for the slide number from the array. 

                    TOCTextOutput = null; tocLineItemRun = InsertDefaultRun(toclevel, drarovioTOCStyle, tocPara, ref TOCTextOutput);

                    //Pick up the slide number for this entry from the slide number map
                    KeyValuePair<int, int> pos = reportDetails.SlideNoMap.Skip(toc.SlideNumber - 1).Take(1).FirstOrDefault();

                    OpenXmlDrawing.Run drt1 = tocLineItemRun;
                    OpenXmlDrawing.Text drt2 = new OpenXmlDrawing.Text();
                    drt2.Text = pos.Key.ToString();
                    drt1.AppendChild(drt2);
                }
            }
        }

        /// <summary>
        /// Insert the default paragraph level properties for a text box within a shape.
        /// </summary>
        /// <param name="textBody">The text body for the shape.</param>
        /// <returns>
        /// Return the last paragraph created within the shape body.
        /// </returns>
        /// <remarks>
        /// Insert the paragraph description elements for tbe text box. These attributes define how the
        /// text is initially parsed.
        ///     1. Alignment    : the horizontal alignment within the box.
        ///     2. Margins      : the margins define the left-hand margin for the text.
        ///     3. Spacing      : the line spacing, pre and post spacing.
        /// </remarks>
        private static OpenXmlDrawing.Paragraph InsertDefaultParagraph(TOCLevel toLevel, TextBody textBody, RD.VRSTOCStyle drarovioTOCStyle, double spaceWdTwips)

        {
            // spaceWdTwips is the box width taken from the position. It becomes the final
            // right-aligned tab stop, so page numbers end at the box's right edge.
            RD.VRSTOCDefault textBox = drarovioTOCStyle.Default;
            double tabWidthTwips = spaceWdTwips;

            //Grab toclevel attribute "Paragraph left margin" (left indent)
            //This is specific to each toc line level
            double indentWidthTwips = 0;
            // Level overrides are parsed with Double.Parse in the current culture. A non-numeric
            // value throws FormatException.
            if (toLevel.overrides.ContainsKey(TOCLevel.LeftIndTwips)) //LI
            {
                indentWidthTwips = Double.Parse(toLevel.overrides[TOCLevel.LeftIndTwips]);
            }

            //Create paragraph attributes
            OpenXmlDrawing.Paragraph paragraph;

            // Initialise the tabstop position, each tab stop has a value and an alignment.
            OpenXmlDrawing.TabStopList tabList = new OpenXmlDrawing.TabStopList();

            // tabList is passed in empty and filled below. The appended stops still land in this
            // paragraph's properties because the same element is used.
            paragraph = new OpenXmlDrawing.Paragraph
            {
                ParagraphProperties = new OpenXmlDrawing.ParagraphProperties(tabList)
                {
                    LeftMargin = (Int32)(MeasureConverter.TwipsToEMU(indentWidthTwips)),
                    Alignment = PresentationHelper.GetTextAlignment(textBox.Align)
                }
            };

            textBody.AppendChild<OpenXmlDrawing.Paragraph>(paragraph);

            // Level override stops, all left aligned, come first in list order. The right-aligned
            // stop at the box width is always added last, so it is never missing.
            List<double> tocTabOverrides = toLevel.tabOverrides;
            // If overrides are available, for the selected tab add additional defined tabstops using that value
            if (tocTabOverrides.Count > 0)
            {
                foreach (double tocTabOverride in tocTabOverrides)
                {
                    double overridePos = (double)tocTabOverride;
                    tabList.AppendChild<OpenXmlDrawing.TabStop>(new OpenXmlDrawing.TabStop
                    {
                        Alignment = OpenXmlDrawing.TextTabAlignmentValues.Left,
                        Position = (Int32)MeasureConverter.TwipsToEMU(overridePos)
                    });

                }
            }
            //Add tabstop for break/line leaders
            tabList.AppendChild<OpenXmlDrawing.TabStop>(new OpenXmlDrawing.TabStop
            {
                Alignment = OpenXmlDrawing.TextTabAlignmentValues.Right,
                Position = (Int32)MeasureConverter.TwipsToEMU(tabWidthTwips)
            });

            //Spacing attributes
            //
            double beforeTwips = textBox.SpBfrTwips;
            double afterTwips = textBox.SpAftTwips;
            // Line spacing has no level override; it always comes from the default. Spacing values
            // are written in hundredths of a point, so 240 twips, which is 12 pt, becomes 1200.
            double gapTwips = textBox.GapTwips;

            //The hierarchal attribute value of the heading will override the main default
            if (toLevel.overrides.ContainsKey(TOCLevel.SPAboveTwips))//"SP"
            {
                // "SP" replaces the space before and "SB" the space after.
                beforeTwips = Double.Parse(toLevel.overrides[TOCLevel.SPAboveTwips]);
            }
            if (toLevel.overrides.ContainsKey(TOCLevel.SPBelowTwips))//"SB"
            {
                afterTwips = Double.Parse(toLevel.overrides[TOCLevel.SPBelowTwips]);
            }

            //  Pre TOC paragraph spacing
            paragraph.ParagraphProperties.SpaceBefore = new OpenXmlDrawing.SpaceBefore()
            {
                SpacingPoints = new OpenXmlDrawing.SpacingPoints()
                {
                    Val = (Int32)(MeasureConverter.TwipsToPoints(beforeTwips) * 100)
                }
            };
            //  Post TOC paragraph spacing
            paragraph.ParagraphProperties.SpaceAfter = new OpenXmlDrawing.SpaceAfter()
            {
                SpacingPoints = new OpenXmlDrawing.SpacingPoints()
                {
                    Val = (Int32)(MeasureConverter.TwipsToPoints(afterTwips) * 100)
                }
            };
            // TOC line spacing
            paragraph.ParagraphProperties.LineSpacing = new OpenXmlDrawing.LineSpacing()
            {
                SpacingPoints = new OpenXmlDrawing.SpacingPoints()
                {
                    Val = (Int32)(MeasureConverter.TwipsToPoints(gapTwips) * 100)
                }
            };
            return paragraph;
        }

        /// <summary>
        /// Inserts default run
        /// </summary>
        /// <param name="tocLevel"></param>
        /// <param name="drarovioTOCStyle"></param>
        /// <param name="para"></param>
        /// <param name="runText"></param>
        /// <returns></returns>
        private static OpenXmlDrawing.Run InsertDefaultRun(TOCLevel tocLevel, RD.VRSTOCStyle drarovioTOCStyle, OpenXmlDrawing.Paragraph para, ref string runText)
        {
            return para.AppendChild(GetDefaultRun(tocLevel, drarovioTOCStyle, ref runText));
        }

        /// <summary>
        /// Gets a default run
        /// </summary>
        /// <param name="tocLevel"></param>
        /// <param name="drarovioTOCStyle"></param>
        /// <param name="runText"></param>
        /// <returns></returns>
        private static OpenXmlDrawing.Run GetDefaultRun(TOCLevel tocLevel, RD.VRSTOCStyle drarovioTOCStyle, ref string runText)
        {
            //Grab the specific model details from the default object. 
            RD.VRSTOCDefault textBox = drarovioTOCStyle.Default;

            //Need to grab the underlying font.
            DRAROVIOFont font = textBox.Font;

            //Set the font size first (so that default setting can be overridden);

            double fontSize = textBox.Font.FontSize;

            if (tocLevel.overrides.ContainsKey(TOCLevel.FontSize))//Font size = "FS"
            {
                fontSize = double.Parse(tocLevel.overrides[TOCLevel.FontSize]);
            }

            // Sizes below 1 pt, including zero or negative overrides, are clamped to 1 pt.
            // FontSize is in hundredths of a point, so 10.5 pt becomes 1050.
            if (fontSize < 1.0)
            {
                fontSize = 1.0;
            }

            OpenXmlDrawing.Run tocRun = new OpenXmlDrawing.Run
            {
                RunProperties = new OpenXmlDrawing.RunProperties
                {
                    FontSize = (Int32)(fontSize * 100)
                }
            };

            //Selected Font selects do it conditiionally at present.
            //Others should and look like they are serialised by openxmldom correctly if added to the object in the right order
            #region attributes

            bool fontbold = font.FontBold;
            bool fontitalic = font.FontItalic;
            bool fontunderline = font.FontUnderline;
            bool fontsuperscript = font.FontSuperscript;
            bool fontsubscript = font.FontSubscript;
            bool fontstrike = font.FontStrike;
            string fontforeground = font.FontFore.GetRGB();

            // Override keys can only switch attributes on; the value stored under them is ignored.
            // A level cannot turn off bold, italic and so on that the default font sets.
            if (tocLevel.overrides.ContainsKey(TOCLevel.Bold))//Font bold = "BO"
            {
                fontbold = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Italic))//Font italic = "IT"
            {
                fontitalic = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Underline))//Font underline = "UL"
            {
                fontunderline = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Superscript))//Superscript = "SS"
            {
                fontsuperscript = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Subscript)) //Subscript = "SU"
            {
                fontsubscript = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.Strike))//Strike-out = "SK"
            {
                fontstrike = true;
            }
            if (tocLevel.overrides.ContainsKey(TOCLevel.RGB))//Font Colour = "RG"
            {
                fontforeground = tocLevel.overrides[TOCLevel.RGB];
            }

            if (fontbold)
            {
                tocRun.RunProperties.Bold = true;
            }
            if (fontitalic)
            {
                tocRun.RunProperties.Italic = true;
            }
            if (fontunderline)
            {
                tocRun.RunProperties.Underline = OpenXmlDrawing.TextUnderlineValues.Single;
            }
            // Superscript wins when both are set. Baseline is in thousandths of a percent: 30000
            // raises text 30% and -25000 lowers it 25%.
            if (fontsuperscript)
            {
                tocRun.RunProperties.Baseline = 30000;
            }
            else if (fontsubscript)
            {
                tocRun.RunProperties.Baseline = -25000;
            }
            else
            {
                tocRun.RunProperties.Baseline = 1;
            }
            if (fontstrike)
            {
                tocRun.RunProperties.Strike = OpenXmlDrawing.TextStrikeValues.SingleStrike;
            }
            // The colour, including an "RG" override, is written only when font.FontFore.A is
            // false. Otherwise no fill is added.
            if (font.FontFore.A == false)
            {
                tocRun.RunProperties.AppendChild(new OpenXmlDrawing.SolidFill
                {
                    RgbColorModelHex = new OpenXmlDrawing.RgbColorModelHex
                    {
                        Val = fontforeground
                    }
                }
                );
            }
            #endregion


            #region effects
            //Effects
            if (font.FontShadow == true)
            {
                // Blur and distance are in EMU, and 38100 EMU is 3 pt. Direction is in 60000ths of
                // a degree, so 2700000 is 45 degrees.
                tocRun.RunProperties.AppendChild(new OpenXmlDrawing.EffectList()
                {
                    OuterShadow = new OpenXmlDrawing.OuterShadow()
                    {
                        BlurRadius = 38100,
                        Distance = 38100,
                        Direction = 2700000,
                        Alignment = OpenXmlDrawing.RectangleAlignmentValues.TopLeft,
                        RgbColorModelHex = new OpenXmlDrawing.RgbColorModelHex(new OpenXmlDrawing.Alpha { Val = 43137 })
                        {
                            Val = "000000"
                        }
                    }
                });
            }

            #endregion

            //Kerning attribute
            tocRun.RunProperties.Kerning = 0; //switch off automatic font kerning in tocs

            //CASE attribute
            //Perform underlying text run conversions to implement case attribute
            if (font.FontCase.Equals("UpperCase"))
            {
                tocRun.RunProperties.Capital = OpenXmlDrawing.TextCapsValues.All;
            }
            else if (font.FontCase.Equals("LowerCase"))
            {
                //Need to set the underlying selected text to lowercase
                if (((runText != null) && (runText != "")))
                {
                    runText = runText.ToLower();
                }
            }
            else if (font.FontCase.Equals("SentenceCase"))//Only use Headings are assoicated with TOC's 
            {
                if (((runText != null) && (runText != "")))
                {
                    runText = runText.ConvertToSentenceCase();
                }
            }
            else if (font.FontCase.Equals("SmallCaps"))
            {
                tocRun.RunProperties.Capital = OpenXmlDrawing.TextCapsValues.Small;
            }
            else if ((font.FontCase.Equals("TitleCase") || (font.FontCase.Equals("TitleCaseSmallCaps"))))
            {
                // Title case uses the current thread culture. ToTitleCase leaves words that are
                // entirely upper case unchanged.
                System.Globalization.TextInfo textInfo = System.Threading.Thread.CurrentThread.CurrentCulture.TextInfo;
                if (((runText != null) && (runText != "")))
                {
                    runText = textInfo.ToTitleCase(runText);
                }
                if (font.FontCase.Equals("TitleCaseSmallCaps"))
                {
                    tocRun.RunProperties.Capital = OpenXmlDrawing.TextCapsValues.Small;
                }
            }

            // The font elements are appended after the fill and effect list, which keeps the run
            // properties in the schema's child order.
            tocRun.RunProperties.AppendChild(new OpenXmlDrawing.LatinFont
            {
                Typeface = font.FontName
            });

            tocRun.RunProperties.AppendChild(new OpenXmlDrawing.ComplexScriptFont
            {
                Typeface = font.FontName
            });

            return tocRun;
        }
    }
}
