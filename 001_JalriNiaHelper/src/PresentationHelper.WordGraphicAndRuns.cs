/*
 * Builds slide content for PresentationML: an embedded Word object with an EMF preview, DrawingML
 * run properties from a DRAROVIOFont, end-paragraph properties copied from a run, a red warning
 * run, and bullet settings for list paragraphs. GetWordDocGraphic turns twip positions into EMUs,
 * adds the Word file as a new part under partRoot, and wraps two OleObject elements in
 * AlternateContent; only the fallback one carries a picture made by CreatePicture.
 * CreateRunProperties can change both the font passed in and the run text it gets by ref.
 * CreateEndParagraphRunProperties copies a RunProperties such as the one CreateRunProperties
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using A = DocumentFormat.OpenXml.Drawing;
using JalriNia.Utility;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using System.Threading;
using System.IO;
using Microsoft.Office.Interop.Excel;
using Microsoft.Office.Interop.Word;
using JalriNia.Settings;

namespace JalriNia.Helper
{
    public static partial class PresentationHelper
    {
        #region - New utility functions to support Objects from Word
        /// <summary>
        /// Reads the whole file at wordPath into a new part of partRoot as a side effect. Uses
        /// compId both in the relationship id and as the numeric shape id.
        /// </summary>
        public static GraphicFrame GetWordDocGraphic(string wordPath, string emfFile, string compId, OpenXmlPart partRoot, 
                                                            Dictionary<string, ImagePart> imageParts,
                                                            RenderLogHelper.ItemPosition docPos, ReportDetails reportDetails)
        {
            double xTwips = docPos.xTwips, yTwips = docPos.yTwips;

            // Moves the frame 0.8 point left of the logged position; y is not shifted.
            xTwips = xTwips - (MeasureConverter.PointsToTwips(0.8));

            double wTwips = docPos.wTwips, hTwips = docPos.hTwips;
            // Runs only when the global setting UseAltPPTGrids is "1"; a missing setting counts as
            // "0". Width and height then come from the EMF's pixel size and resolution, while x
            // and y still come from docPos. The Metafile is opened under the lock object returned
            // by ThreadLockHelper, so it never runs alongside other code holding that same lock.
            if (JalriNia.Settings.ConfigurationHelper.GetGlobalValue("UseAltPPTGrids", "0") == "1")
            {
                lock (JalriNia.Helper.ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    using (Metafile emfMeta = new Metafile(emfFile))
                    {
                        wTwips = MeasureConverter.PixelsToTwips(emfMeta.Width, emfMeta.HorizontalResolution);
                        hTwips = MeasureConverter.PixelsToTwips(emfMeta.Height, emfMeta.VerticalResolution);
                    }
                }
            }
            
            // pos goes to CreatePicture for the fallback preview. Only the shifted x and the width
            // are written back into it; y and height stay as in docPos.
            RenderLogHelper.ItemPosition pos = new RenderLogHelper.ItemPosition(docPos);
            pos.xTwips = (long)xTwips;
            pos.wTwips = (long)wTwips;
            double lX = MeasureConverter.TwipsToEMU(xTwips),
                 lY = MeasureConverter.TwipsToEMU(yTwips),
                 lCX = MeasureConverter.TwipsToEMU(wTwips),
                 lCY = MeasureConverter.TwipsToEMU(hTwips);

            // partId becomes the relationship id of the new part, so each compId and UId pair must
            // be unique within partRoot.
            string partId = "Word" + compId + reportDetails.GetUId();
            OpenXmlPart embPart = null;
            string progId = "";
            // "PPT" output embeds the file with the legacy binary Word content type and ProgId
            // Word.Document.8. Every other format embeds a .docx package with Word.Document.12.
            // The file at wordPath is copied unchanged, so its format has to match the branch
            // taken here.
            if (reportDetails.FinalOutputFormat == "PPT")
            {
                embPart = partRoot.AddNewPart<EmbeddedObjectPart>("application/msword", partId);
                progId = "Word.Document.8";
            }
            else
            {
                embPart = partRoot.AddNewPart<EmbeddedPackagePart>("application/vnd.openxmlformats-officedocument.wordprocessingml.document", partId);
                progId = "Word.Document.12";
            }

            // The file is opened read-only, and the using block closes it once FeedData has copied
            // it into the part.
            using (System.IO.FileStream stream = new System.IO.FileStream(wordPath, System.IO.FileMode.Open,
                                                                                        System.IO.FileAccess.Read))
            {
                embPart.FeedData(stream);
            }

            // Becomes the AlternateContent choice, used by readers that understand the "v"
            // namespace. It has no preview picture.
            OleObject ole1 = new OleObject(new OleObjectEmbed()) {
                Name = "Document",
                Id = partRoot.GetIdOfPart(embPart),
                ImageWidth = (Int32Value)(int)lCX,
                ImageHeight = (Int32Value)(int)lCY,
                ProgId = progId
            };

            AlternateContentChoice acc = new AlternateContentChoice(ole1)
            {
                Requires = "v"
            };
            // Requires names the prefix "v", so that prefix must be declared on the choice
            // element.
            acc.AddNamespaceDeclaration("v", "urn:schemas-microsoft-com:vml");

            // Becomes the fallback for readers that skip the choice. It has the same id and ProgId
            // as ole1, plus a picture built from emfFile at pos.
            OleObject ole2 = new OleObject(new OleObjectEmbed(), CreatePicture(partRoot, pos, GlobalVariables.Instance.ImagesFolder, emfFile, 1, imageParts, reportDetails, false, false))
            {
                Name = "Document",
                Id = partRoot.GetIdOfPart(embPart),
                ImageWidth = (Int32Value) (int)lCX,
                ImageHeight = (Int32Value) (int)lCY,
                ProgId = progId
            };

            AlternateContentFallback acf = new AlternateContentFallback(ole2);

            // UInt32.Parse throws FormatException if compId is not a plain unsigned number. The
            // EMU doubles are truncated to long here, and ImageWidth and ImageHeight above were
            // truncated to int.
            return new GraphicFrame()
            {
                NonVisualGraphicFrameProperties = new NonVisualGraphicFrameProperties {
                    NonVisualDrawingProperties = new NonVisualDrawingProperties()
                    {
                        Id = UInt32.Parse(compId),
                        Name = "Word" + compId
                    },
                    NonVisualGraphicFrameDrawingProperties = new NonVisualGraphicFrameDrawingProperties {
                        GraphicFrameLocks = new A.GraphicFrameLocks()
                        {
                            NoChangeAspect = true
                        }
                    },
                    ApplicationNonVisualDrawingProperties = new ApplicationNonVisualDrawingProperties()
                },
                Transform = new Transform()
                {
                    Offset = new A.Offset()
                    {
                        X = (long)lX,
                        Y = (long)lY
                    },
                    Extents = new A.Extents()
                    {
                        Cx = (long)lCX,
                        Cy = (long)lCY
                    }
                },
                Graphic = new A.Graphic() {
                    GraphicData = new A.GraphicData(new AlternateContent(acc, acf)) {
                        Uri = "http://schemas.openxmlformats.org/presentationml/2006/ole"
                    }
                }
            };
        }
        #endregion

        /// <summary>
        /// Font size is written in hundredths of a point, and anything under 1 point is raised to 1
        /// point first. FontCase either sets the cap attribute and leaves the text alone, or
        /// rewrites runText through the ref parameter. A FontCase value it does not recognise
        /// leaves both unchanged.
        /// </summary>
        public static A.RunProperties CreateRunProperties(DRAROVIOFont drarovioFont, ref string runText)
        {
            // This writes back into drarovioFont, so the caller's font settings change too.
            if(drarovioFont.FontSize < 1)
            {
                //If the font is too small, change it to a tiny font that will fit on most reports.
                //This is another problem with rendering to PowerPoint.
                drarovioFont.FontSize = 1;
            }
            // Example: a size of 10.5 gives sz = 1050, and 10.555 truncates to 1055.
            A.RunProperties runProps = new A.RunProperties { FontSize = (Int32Value)(int)(drarovioFont.FontSize * 100.0d) };
            if (drarovioFont.FontBold)
            {
                runProps.Bold = true;
            }
            if (drarovioFont.FontItalic)
            {
                runProps.Italic = true;
            }
            if (drarovioFont.FontUnderline)
            {
                runProps.Underline = A.TextUnderlineValues.Single;
            }
            // Baseline is in thousandths of a percent. 30000 raises the text by 30%, -25000 lowers
            // it by 25%, and plain text still gets an explicit value of 1.
            if(drarovioFont.FontSuperscript)
            {
                runProps.Baseline = 30000;
            }
            else if (drarovioFont.FontSubscript)
            {
                runProps.Baseline = -25000;
            }
            else
            {
                runProps.Baseline = 1;
            }
            if (drarovioFont.FontStrike)
            {
                runProps.Strike = A.TextStrikeValues.SingleStrike;
            }
            // When FontFore.A is true no fill is written, so the text color is inherited.
            if (!drarovioFont.FontFore.A)
            {
                runProps.AppendChild(new A.SolidFill()
                {
                    RgbColorModelHex = new A.RgbColorModelHex() { Val = drarovioFont.FontFore.GetRGB() }
                });
            }
            if (drarovioFont.FontShadow)
            {
                // Blur and distance of 38100 EMU are 3 points each (12700 EMU per point).
                // Direction 2700000 is 45 degrees in 60000ths of a degree, and the alpha of 43137
                // means about 43% opacity.
                runProps.AppendChild(new A.EffectList() {
                                       OuterShadow = new A.OuterShadow() {
                                            BlurRadius = 38100L,
                                            Distance = 38100L,
                                            Direction = 2700000,
                                            Alignment = A.RectangleAlignmentValues.TopLeft,
                                            RgbColorModelHex = new A.RgbColorModelHex(new A.Alpha() { Val = 43137 }) {
                                                Val = "000000"
                                            }
                                        }
                                    });
            }
            // Only LowerCase, SentenceCase and the two TitleCase values change runText. UpperCase
            // and SmallCaps keep the text as it is and only set the cap attribute.
            if (drarovioFont.FontCase.Equals("UpperCase"))
            {
                runProps.Capital = A.TextCapsValues.All;
            }
            else if (drarovioFont.FontCase.Equals("LowerCase"))
            {
                if (runText != null && runText != "")
                {
                    runText = runText.ToLower();
                }
            }
            else if (drarovioFont.FontCase.Equals("SentenceCase"))
            {
                if (runText != null && runText != "")
                {
                    runText = StringExtension.ConvertToSentenceCase(runText);
                }
            }
            else if (drarovioFont.FontCase.Equals("SmallCaps"))
            {
                runProps.Capital = A.TextCapsValues.Small;
            }
            else if (drarovioFont.FontCase.Equals("TitleCase") || drarovioFont.FontCase.Equals("TitleCaseSmallCaps"))
            {
            	// TextInfo.ToTitleCase follows the current thread's culture and leaves words that
            	// are all upper case alone. Example: "hello WORLD" becomes "Hello WORLD".
            	System.Globalization.TextInfo textInfo = Thread.CurrentThread.CurrentCulture.TextInfo;
                if (runText != null && runText != "")
            	{
                	runText = textInfo.ToTitleCase(runText);
            	}
                if (drarovioFont.FontCase.Equals("TitleCaseSmallCaps"))
                {
                    runProps.Capital = A.TextCapsValues.Small;
                }
            }
            
            // The children are appended in schema order: fill, then effects, then latin and cs
            // fonts. Appending in another order would produce XML that does not match the
            // DrawingML schema.
            runProps.AppendChild(new A.LatinFont() { Typeface = drarovioFont.FontName });
            runProps.AppendChild(new A.ComplexScriptFont() { Typeface = drarovioFont.FontName });
            return runProps;
        }

        /// <summary>
        /// Copies every attribute, such as sz, b, i and baseline, and deep-clones every child. An
        /// OpenXmlElement that already has a parent cannot be appended elsewhere, so runProps and
        /// its children stay attached to their run unchanged.
        /// </summary>
        public static A.EndParagraphRunProperties CreateEndParagraphRunProperties(A.RunProperties runProps)
        {
            A.EndParagraphRunProperties endRunProps = new A.EndParagraphRunProperties();
            endRunProps.SetAttributes(runProps.GetAttributes());

            foreach (OpenXmlElement child in runProps.ChildElements)
            {
                endRunProps.AppendChild(child.CloneNode(true));
            }

            return endRunProps;

        }

        /// <summary>
        /// Returns a run with no text: 8-point Arial (sz 800) in pure red. The caller must add the
        /// Text element itself.
        /// </summary>
        public static A.Run GetRedWarningsRun()
        {
            return new A.Run {
                RunProperties = new A.RunProperties(
                                  new A.SolidFill()
                                  {
                                      RgbColorModelHex = new A.RgbColorModelHex() { Val = "FF0000" }
                                  },
                                  new A.LatinFont() { Typeface = "Arial" },
                                  new A.ComplexScriptFont() { Typeface = "Arial" }
                                ) {
                                    FontSize = 800
                                }
            };
        }

        /// <summary>
        /// Picks one of three bullet kinds: numbered for a "Sequential" list, a picture when IsPic
        /// is set, and otherwise a single character. A fontSize of -1 skips the size percentage.
        /// The bullet elements are appended to paraProps in color, size, font, type order.
        /// </summary>
        public static void CreateBulletProperties(DRAROVIOTextList drarovioTextList, DRAROVIOFont drarovioBulletFont, double fontSize,
                                                    OpenXmlPart partRoot, A.ParagraphProperties paraProps, 
                                                    Dictionary<string, ImagePart> imageParts, ReportDetails reportDetails,
                                                    List<string> resourceCache)
        {
            bool isAnimated = false;
            if (drarovioTextList.List == "Sequential")
            {
                paraProps.AppendChild(new A.BulletColor() { RgbColorModelHex = new A.RgbColorModelHex() { Val = drarovioBulletFont.FontFore.GetRGB() } });
                if (fontSize != -1)
                {
                    // The size percentage is in thousandths of a percent. Example: a 12-point
                    // bullet on 10-point text gives 120000, which is 120%.
                    paraProps.AppendChild(new A.BulletSizePercentage() { Val = (int)(100000.0 * drarovioBulletFont.FontSize / fontSize) });
                }
                paraProps.AppendChild(new A.BulletFont() { Typeface = drarovioBulletFont.FontName });

                paraProps.AppendChild(new A.AutoNumberedBullet() { Type = GetNumberingFormat(drarovioTextList.SeqStyle) });

            }
            else if (drarovioTextList.IsPic)
            {
                // Fetches the bullet file for U first. EmbedBullet then gets the same U and
                // returns the relationship id the blip embeds.
                UtilityHelper.DownloadBulletFile(reportDetails, drarovioTextList.U, resourceCache, out isAnimated);
                paraProps.AppendChild(new A.PictureBullet() { Blip = new A.Blip() { Embed = OpenXMLHelper.EmbedBullet(partRoot, drarovioTextList.U, imageParts, reportDetails) } });
            }
            else
            {
                paraProps.AppendChild(new A.BulletColor() { RgbColorModelHex = new A.RgbColorModelHex() { Val = drarovioTextList.GetRGB() } });
                if (fontSize != -1)
                {
                    paraProps.AppendChild(new A.BulletSizePercentage() { Val = (int)(100000.0 * drarovioTextList.Size / fontSize) });
                }
                paraProps.AppendChild(new A.BulletFont() { Typeface = drarovioTextList.Font });
                // Char is cast to a single UTF-16 character. Example: a value of 8226 gives the
                // one-character string U+2022.
                paraProps.AppendChild(new A.CharacterBullet() { Char = ((char)drarovioTextList.Char).ToString() });
            }
        }
    }
}
