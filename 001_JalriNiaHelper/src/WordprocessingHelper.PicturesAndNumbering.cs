/*
 * Turns picture elements in an XML tree into inline drawings sized in EMU, and builds single-level
 * numbering definitions in a WordprocessingML numbering part. For each picture, EmbedPictures
 * downloads the file named by the imagedata href and sizes it from the shape's width/height style,
 * or from the image file itself when there is no style. It throws a fatal exception when no
 * positive size results. Each new drawing goes before its source element and into the caller's
 * list, and the source elements are removed only after the loop. CreateSequentialLevel builds one
 * abstract numbering level, then hands it to AppendNumbering, which places it and a numbering
 * instance that references it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

using System.Reflection;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;

using log4net;

using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml;

using JalriNia.Utility;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Settings;

namespace JalriNia.Helper
{
    /// <summary>
    /// This class provides helper methods for the Word publish. It provides various methods facilitate the creation of a WordprocessingML document out
    /// of the source document, which in the case of Word is the .docx file.
    /// </summary>
    public static partial class WordprocessingHelper
    {
        #region Pictures

        /// <summary>
        /// Embed the pictures in the altchunk xhtml for Word
        /// </summary>
        /// <param name="drarovioComp"></param>
        /// <param name="docHolder"></param>
        /// <param name="oldPictList"></param>
        /// <param name="newPictList"></param>
        /// <param name="reportDetails"></param>
        /// <param name="resourceCache"></param>
        /// <param name="msApps"></param>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="MidalinFatalException"></exception>
        public static void EmbedPictures(DRAROVIOComponent drarovioComp, DocumentHolder docHolder, List<XElement> oldPictList, List<XElement> newPictList, ReportDetails reportDetails, List<string> resourceCache, OfficeAutomation.OfficeApps msApps)
        {
            if (log.IsDebugEnabled) log.DebugFormat("Starting {0}", MethodBase.GetCurrentMethod().Name);

            foreach (XElement item in oldPictList)
            {
                // Only the text after the last '/' is used as the file name: "images/a.png" gives
                // "a.png". With no '/', LastIndexOf returns -1, so the whole href is kept.
                string pictPath = item.Element(nsW.shape).Element(nsW.imagedata).Attribute(nsW.href).Value;

                bool photoDL;
                string downloadedFilePath = UtilityHelper.DownloadImageFile(reportDetails, pictPath.Substring(pictPath.LastIndexOf('/') + 1), resourceCache, msApps, out photoDL);
                // A downloaded path ending in "red.png" is reported as a missing image, but
                // processing goes on with that returned file, so a drawing is still produced.
                if (downloadedFilePath.EndsWith("red.png"))
                {
                    // When VerboseErrorMessages is "0", the error is a terse timestamped message.
                    // The default "1" or any other value names the missing file instead.
                    if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                    {
                        drarovioComp.AddNewError("File not found " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                    }
                    else
                    {
                        drarovioComp.AddNewError("Could not find image file " + pictPath.Substring(pictPath.LastIndexOf('/') + 1));
                    }
                }

                // Only the file name, without its directory, is passed on as the image part name
                // for CreateInlineDrawing.
                FileInfo fileInfo = new FileInfo(downloadedFilePath);
                string imagePart = fileInfo.Name;

                // Despite their names, these two variables end up holding EMU values, because
                // every branch below converts to EMU.
                double widthTwips = 0, heightTwips = 0;
                bool readImage = true;

                // With a style attribute, the size comes only from the style text. Without one,
                // the image file's own pixel size and resolution are used.
                XAttribute styleAttr = item.Element(nsW.shape).Attribute(nsW.xstyle);
                if (styleAttr != null)
                {
                    //arrived in sample as: "width:999.75pt;height:750pt" we will be using RegularExpressions to do the translation

                    string[] styleProps = styleAttr.Value.ToLower().Split(';');

                    // The style must split into exactly two ';' parts. A trailing semicolon or a
                    // third property gives a different count and makes the picture invalid.
                    if (styleProps.Length == 2)
                    {
                        foreach (string itemProp in styleProps)
                        {
                            string[] arrStyle = itemProp.Split(':');
                            if (arrStyle.Length == 2)
                            {
                                // The _RXNums match is parsed as the number. The rest of the
                                // value, with that match removed and trimmed, is taken as the
                                // unit.
                                Match numMatch = _RXNums.Match(arrStyle[1]);
                                if (numMatch.Success)
                                {
                                    double fromSize = Double.Parse(numMatch.Value);
                                    string unitOfMeasure = arrStyle[1].Replace(numMatch.Value, "").Trim();

                                    // Pixel sizes are converted at 96 per inch unless the tenancy
                                    // setting UsePictureResolution is "1". In that case the file's
                                    // horizontal or vertical resolution is used, matching the
                                    // property being read.
                                    double pixelResolution = 96;
                                    //It plays havoc if we change the picture resolution then try to embbed them
                                    if (ConfigurationHelper.GetLocalValue(reportDetails.TenancyCd, "UsePictureResolution", "0") == "1")
                                    {
                                        // Bitmap loading here and in the no-style branch runs
                                        // under the shared global mutex, so image file access is
                                        // serialised across threads.
                                        lock (ThreadLockHelper.Instance.GetGlobalMutex())
                                        {
                                            using (Image image1 = new Bitmap(downloadedFilePath))
                                            {
                                                if (arrStyle[0].Trim() == "width")
                                                {
                                                    pixelResolution = image1.HorizontalResolution;
                                                }
                                                else if (arrStyle[0].Trim() == "height")
                                                {
                                                    pixelResolution = image1.VerticalResolution;
                                                }
                                            }
                                        }
                                    }

                                    // An unrecognised or empty unit falls through to the pixel
                                    // conversion, the same as "px". Centimetres and inches go
                                    // through twips before becoming EMU.
                                    switch (unitOfMeasure)
                                    {
                                        case "px":
                                            fromSize = MeasureConverter.PixelsToEMU(fromSize, pixelResolution);
                                            break;
                                        case "pt":
                                            fromSize = MeasureConverter.PointsToEMU(fromSize);
                                            break;
                                        case "cm":
                                            fromSize = MeasureConverter.TwipsToEMU(MeasureConverter.CentimetersToTwips(fromSize));
                                            break;
                                        case "in":
                                            fromSize = MeasureConverter.TwipsToEMU(MeasureConverter.InchesToTwips(fromSize));
                                            break;
                                        default:
                                            fromSize = MeasureConverter.PixelsToEMU(fromSize, pixelResolution);
                                            break;
                                    }

                                    // Any property other than width or height invalidates the
                                    // picture. If width appears twice, height stays 0 and the
                                    // check below rejects the picture.
                                    if (arrStyle[0].Trim() == "width")
                                        widthTwips = fromSize;
                                    else if (arrStyle[0].Trim() == "height")
                                        heightTwips = fromSize;
                                    else
                                        readImage = false;
                                }
                                else
                                {
                                    readImage = false;
                                }
                            }
                            else
                            {
                                readImage = false;
                            }
                        }
                    }
                    else
                    {
                        readImage = false;
                    }
                }
                else
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        // WMF and EMF files are measured through Metafile and everything else
                        // through Bitmap. In both cases the pixel dimensions are divided by the
                        // file's own resolution.
                        CommonConstants.RawFileFormat rff = ConfigurationHelper.GetFileFormat(downloadedFilePath);
                        switch (rff)
                        {
                            case CommonConstants.RawFileFormat.Wmf:
                            case CommonConstants.RawFileFormat.Emf:
                                using (Metafile metaFile = new Metafile(downloadedFilePath))
                                {
                                    widthTwips = MeasureConverter.PixelsToEMU(metaFile.Width, metaFile.HorizontalResolution);
                                    heightTwips = MeasureConverter.PixelsToEMU(metaFile.Height, metaFile.VerticalResolution);
                                }
                                break;
                            default:

                                using (Image image2 = new Bitmap(downloadedFilePath))
                                {
                                    widthTwips = MeasureConverter.PixelsToEMU(image2.Width, image2.HorizontalResolution);
                                    heightTwips = MeasureConverter.PixelsToEMU(image2.Height, image2.VerticalResolution);
                                }
                                break;
                        }
                    }
                }

                // A zero or negative size in either direction invalidates the picture, whichever
                // branch produced it.
                if (widthTwips <= 0 || heightTwips <= 0) readImage = false;

                // The exception stops the whole loop. Drawings already inserted for earlier
                // pictures stay in the tree and in newPictList, and no source elements are
                // removed.
                if (!readImage)
                {
                    string error = "Invalid picture style:" + item.Element(nsW.shape).Attribute(nsW.xstyle).Value + " for grid in " + reportDetails;
                    log.Error(error);
                    throw new MidalinFatalException(error);
                }

                // Only PowerPoint 2010 output with legacy settings is constrained. A picture wider
                // than the component is shrunk to the component width with its aspect ratio kept,
                // and a narrower one is never enlarged.
                if (reportDetails.OwningFormat == "PPT2010" && reportDetails.UseJALVOROLegacySettings)
                {
                    //Ignore PowerPoint background colour, and constrain the image within component width
                    double drarovioWidthEmu = MeasureConverter.TwipsToEMU(drarovioComp.ComponentStyle.ComponentActualWidthTwips);
                    if (widthTwips > drarovioWidthEmu)
                    {
                        // For example, width 2,000,000 and height 1,500,000 EMU in a 1,000,000 EMU
                        // wide component give height 1,000,000 / 2,000,000 × 1,500,000 = 750,000
                        // and width 1,000,000.
                        heightTwips = drarovioWidthEmu / widthTwips * heightTwips;
                        widthTwips = drarovioWidthEmu;
                    }
                }

                uint drawingId;
                // The drawing's OuterXml is reparsed into an XElement so that it can be placed in
                // the LINQ to XML tree.
                XElement xe = XElement.Parse(CreateInlineDrawing(docHolder, widthTwips, heightTwips, imagePart, reportDetails, out drawingId, false).OuterXml);
                // Inserting before the source element keeps the picture at its original position
                // once the source is removed.
                item.AddBeforeSelf(xe);
                newPictList.Add(xe);
            }

            // This Remove detaches every element of the list from its parent in one step, after
            // all replacements are in place. The list object itself is left unchanged.
            oldPictList.Remove();

            if (log.IsDebugEnabled) log.DebugFormat("Finishing {0}", MethodBase.GetCurrentMethod().Name);
        }
        #endregion

        #region Numbering (Bulleting) methods

        //Document -> Numbering Definition -> Abstract Numbering -> Level (List/Numbered) -> Numbering -> Run Properties

        /// <summary>
        /// Append the bullet 
        /// </summary>
        /// <param name="numbering"></param>
        /// <param name="absNum"></param>
        /// <param name="anId"></param>
        /// <param name="nId"></param>
        public static void AppendNumbering(OpenXmlElement numbering, AbstractNum absNum, int anId, int nId)
        {
            // The new abstract numbering goes after the last existing one, or is appended when
            // there is none. This keeps abstract numbering definitions grouped together in the
            // numbering part.
            OpenXmlElement absNumber = numbering.Elements<AbstractNum>().LastOrDefault<AbstractNum>();

            if (absNumber == null)
            {
                numbering.AppendChild<AbstractNum>(absNum);
            }
            else
            {
                absNumber.InsertAfterSelf(absNum);
            }

            // The instance links to the abstract numbering only through anId. The caller must pass
            // the same value that absNum carries as its AbstractNumberId.
            NumberingInstance num = new NumberingInstance()
            {
                NumberID = nId, //NumberID
                AbstractNumId = new AbstractNumId() { Val = anId } //Reference Abstract Numbering: Abstract NumberID
            };

            // Numbering instances are placed the same way: after the last existing instance, or
            // appended when there are none.
            OpenXmlElement numMax = numbering.Elements<NumberingInstance>().LastOrDefault<NumberingInstance>();

            if (numMax == null)
            {
                numbering.AppendChild<NumberingInstance>(num);
            }
            else
            {
                numMax.InsertAfterSelf(num);
            }
        }

        /// <summary>
        /// Create a lettered level
        /// Sample XML we trying to replicate
        ///     &lt;w:num w:numId="14"&gt;
        ///         &lt;w:abstractNumId w:val="11" /&gt;
        ///     &lt;/w:num&gt;
        /// </summary>
        /// <param name="seqStyle"></param>
        /// <param name="partDoc"></param>
        /// <param name="id"></param>
        /// <returns></returns>
        /// <exception cref="ArgumentOutOfRangeException"></exception>
        /// <exception cref="MidalinTechnicalException"></exception>
        public static int CreateSequentialLevel(DRAROVIOFont drarovioBulletFont, double lIndTwips, string seqStyle, MainDocumentPart partDoc, ReportDetails reportDetails, int id)
        {
            //Get the NumberingDefinitionsPart and its root element
            OpenXmlElement numberingDoc = partDoc.NumberingDefinitionsPart.Numbering;

            //Get an unique identifier - multiple components should generate a sequence of bullets separated by clear spacing
            int anId = (int)reportDetails.GetUId();

            // Each call gets a fresh id from the report, so separate lists never share an abstract
            // definition and do not continue each other's count.
            AbstractNum absNum = new AbstractNum() { AbstractNumberId = anId };

            //Define a Level of this Abstract Numbering - each Abstract Numbering can have 9 Levels with Index 0 - 8 , this example has only have 1 level Index 0
            absNum.Append(
                new Level()
                {
                    LevelIndex = 0, //Indicate this is the Level 1 (Index 0) of this Abstract Numbering
                    StartNumberingValue = new StartNumberingValue() { Val = 1 },
                    
                    NumberingFormat = new NumberingFormat() { Val = GetNumberingFormat(seqStyle) },
                    LevelText = new LevelText() { Val = "%1." }, //Specify how to display the number, demo lower letter with '.' => a., b., c., …                          
                    LevelJustification = new LevelJustification() { Val = LevelJustificationValues.Left }, //Justification of this Numbering Format. Here we align as left

                    PreviousParagraphProperties = new PreviousParagraphProperties //The indentation of this numbering format. Here we configure to result in the effect of tab - meaning the bullet appears as soon tab is pressed.
                    {
                        Indentation = new Indentation() 
                        { 
                            Left = ((int)(CommonConstants.BULLET_INDENT_TWIPS + lIndTwips)).ToString(), Hanging = CommonConstants.BULLET_INDENT_TWIPS.ToString() 
                        }
                    },
                    NumberingSymbolRunProperties = new NumberingSymbolRunProperties
                    {
                        RunFonts = new RunFonts()
                        {
                            Ascii = drarovioBulletFont.FontName,
                            HighAnsi = drarovioBulletFont.FontName,
                            ComplexScript = drarovioBulletFont.FontName,
                            EastAsia = drarovioBulletFont.FontName,
                            Hint = FontTypeHintValues.Default
                        },
                        Color = new DocumentFormat.OpenXml.Wordprocessing.Color() { Val = drarovioBulletFont.FontFore.GetRGB() },
                        FontSize = new FontSize() { Val = MeasureConverter.PointsToHalfPoints(drarovioBulletFont.FontSize).ToString() },
                        FontSizeComplexScript = new FontSizeComplexScript() { Val = MeasureConverter.PointsToHalfPoints(drarovioBulletFont.FontSize).ToString() },
                    }
                });

            // An id of -1 asks for a new unique instance id. Any other value is used as given, so
            // the caller can choose the instance id.
            int nId;

            if (id == -1)
            {
                nId = (int)reportDetails.GetUId();
            }
            else
            {
                nId = id;
            }
            // The level must be fully built before this call, because AppendNumbering inserts the
            // same AbstractNum object into the part.
            AppendNumbering(numberingDoc, absNum, anId, nId);

            // The instance id is returned so the caller can reference this numbering.
            return nId;
        }
        #endregion
    }
}
