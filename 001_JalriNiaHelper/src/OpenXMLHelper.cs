/*
 * Builds and reads Office Open XML packages for report output. Shape outlines and fills are
 * written as DrawingML children of caller-supplied property elements, and picture fills go through
 * EmbedImage, which adds or reuses an image part and returns the relationship id the blip needs.
 * OpcToFlatOpc and FlatOpcToOpc convert between a package file and a single Flat OPC XML document;
 * WrapWordMLForInsert uses the first direction to return a freshly built docx body as an
 * XDocument. The extraction methods open generated xlsx, docx or pptx files, copy embedded images
 * to disk and record each image's size in twips on render-log entries. Document open and close,
 * and EmbedImage's file reads, share one global mutex from ThreadLockHelper, while the Run and
 * Paragraph extensions chain to build complex fields and apply per-tenancy font settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Validation;
using DocumentFormat.OpenXml.Drawing;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Xml.Linq;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using JalriNia.Settings;
using System.IO;
using System.Xml;
using JalriNia.Helper.OfficeAutomation;
using System.Linq.Expressions;
using System.IO.Packaging;
using System.Xml.XPath;
using log4net;
using System.Reflection;
using Outline = DocumentFormat.OpenXml.Drawing.Outline;
using Run = DocumentFormat.OpenXml.Wordprocessing.Run;
using Paragraph = DocumentFormat.OpenXml.Wordprocessing.Paragraph;
using RunProperties = DocumentFormat.OpenXml.Wordprocessing.RunProperties;
using W14 = DocumentFormat.OpenXml.Office2010.Word;

namespace JalriNia.Helper
{
    /// <summary>
    /// Holds no state apart from the logger; it must be static because several members are
    /// extension methods on Run, Paragraph and RunProperties.
    /// </summary>
    public static class OpenXMLHelper
    {
        
        /// <summary>
        /// The logger is named after this class: in a static field initializer GetCurrentMethod
        /// returns the type initializer, whose declaring type is OpenXMLHelper.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Validation runs only when the global setting ValidateOpenXML is exactly "1"; for any
        /// other value the method returns without doing anything. Each schema error is logged as a
        /// warning, with a header naming filePath written once before the first one, and any error
        /// at all makes the call throw. filePath is used only in messages.
        /// </summary>
        public static void ValidateDocument(OpenXmlPackage reportDoc, string filePath)
        {
            if (ConfigurationHelper.GetGlobalValue("ValidateOpenXML") == "1")
            {
                try
                {
                    OpenXmlValidator validator = new OpenXmlValidator();

                    int errCount = 0;
                    // Validate yields its errors as they are found; errCount both counts them and
                    // makes sure the header is logged only before the first error.
                    foreach (ValidationErrorInfo error in validator.Validate(reportDoc))
                    {

                        if (errCount == 0)
                        {
                            log.Warn("Error validating " + filePath);
                        }

                        log.Warn("Description: " + error.Description + ", ErrorType: " + error.ErrorType + ", Node: " + error.Node + ", Path: " + error.Path.XPath + ", Part: " + error.Part.Uri);
                        errCount++;
                    }

                    // This exception is thrown inside the try, so the catch below receives it as
                    // well. The caller therefore gets a MidalinFatalException built in the catch,
                    // whose message ends with this text after a colon, and the failure is logged
                    // twice.
                    if (errCount > 0)
                    {
                        log.Error("Exception performing OpenXML Package validation on " + filePath + ".  See warnings above");

                        throw new MidalinFatalException("Exception performing OpenXML Package validation on " + filePath + ".  See warnings above");
                    }
                }
                catch (Exception e)
                {
                    // Failures raised by the validator itself also arrive here. They are rethrown
                    // as MidalinFatalException carrying only the message text, not the inner
                    // exception.
                    log.Error("Exception performing OpenXML Package validation on " + filePath + ":" + e.Message);
                    throw new MidalinFatalException("Exception performing OpenXML Package validation on " + filePath + ":" + e.Message);
                }
            }
        }

        /// <summary>
        /// Appends exactly one a:ln Outline to shapeProps. A null line, or a Type of "none" in any
        /// case, produces an outline that holds only NoFill, so no border is drawn. Otherwise the
        /// width, solid colour and dash are set, and the colour is registered with
        /// reportDetails.RDOStyle.
        /// </summary>
        public static void CreateShapeOutline(OpenXmlCompositeElement shapeProps, DRAROVIOLine vLine, bool isChartBG, ReportDetails reportDetails)
        {
            Outline outline = null;

            if (vLine == null || vLine.Type.ToLower() == "none")
            {
                outline = new Outline(new NoFill());
            }
            else
            {
                // Both legacy adjustments apply only when UseJALVOROLegacySettings is on. One is
                // limited to PPT2010 preliminary output, the other to chart backgrounds.
                bool hack = reportDetails.PreliminaryOutputFormat == "PPT2010" && reportDetails.UseJALVOROLegacySettings;
                bool isChartBGHack = isChartBG && reportDetails.UseJALVOROLegacySettings;

                // Width is in EMUs as returned by BorderWidthToEMU from vLine.Wt, with the two
                // legacy flags passed through; the int cast drops any fraction.
                outline = new Outline()
                {
                    Width = (int)UtilityHelper.BorderWidthToEMU(vLine.Wt, isChartBGHack, hack)
                };
               
                // The fill is appended before PresetDash because the DrawingML line-properties
                // sequence puts the line fill ahead of the dash element. Reversing the order would
                // produce markup that OpenXmlValidator rejects.
                outline.AppendChild<SolidFill>(new SolidFill()
                {
                    RgbColorModelHex = new RgbColorModelHex()
                    {
                        Val = vLine.Color().GetRGB()
                    }
                });
            
                // GetLineStyle throws MidalinFatalException for any Type other than continuous,
                // dot, dash, dashdot or dashdotdot (case ignored), so an unknown style aborts the
                // whole outline. "none" never reaches this point because it is handled above.
                outline.AppendChild<PresetDash>(new PresetDash()
                {
                    Val = GetLineStyle(vLine.Type)
                });
                
                // The colour is recorded only on this visible-line path; the NoFill branch
                // registers nothing.
                reportDetails.RDOStyle.AddXLColour(vLine.Color());
            }
            shapeProps.AppendChild<Outline>(outline);
        }

        /// <summary>
        /// Convenience overload that passes noFillAllowed = true, so an explicit NoFill can be
        /// written.
        /// </summary>
        public static void CreateShapeFill(OpenXmlCompositeElement shapeProps, DRAROVIOColour vColour, DRAROVIOComponent drarovioComp, ReportDetails reportDetails, OpenXmlPart partRoot, Dictionary<string, ImagePart> imageParts, List<string> resourceCache, OfficeApps msApps)
        {
            CreateShapeFill(shapeProps, vColour, drarovioComp, reportDetails, partRoot, imageParts, resourceCache, msApps, true);
        }

        /// <summary>
        /// Appends at most one fill child to shapeProps. When U is null, empty or "nopicture" (any
        /// case), P and A decide between a pattern, a solid or no fill. Otherwise U is handed to
        /// DownloadImageFile, and a stretched BlipFill embedded in partRoot is written. Only the
        /// picture path modifies vColour, replacing U with a bare file name.
        /// </summary>
        public static void CreateShapeFill(OpenXmlCompositeElement shapeProps, DRAROVIOColour vColour, DRAROVIOComponent drarovioComp, ReportDetails reportDetails, OpenXmlPart partRoot, Dictionary<string, ImagePart> imageParts, List<string> resourceCache, OfficeApps msApps, bool noFillAllowed)
        {
            if (vColour.U == null || vColour.U.ToLower() == "nopicture" || vColour.U == string.Empty)
            {
                // With P zero, A chooses between a solid fill and NoFill. A nonzero P indexes
                // SpreadsheetHelper.PatternMap at P - 1, so P = 1 picks entry 0, and a P whose P -
                // 1 lies outside the map throws.
                if (vColour.P == 0)
                {
                    // When A is false, a solid fill in vColour.GetRGB() is written and the colour
                    // is registered with RDOStyle.
                    if (vColour.A == false)
                    {
                        shapeProps.AppendChild<SolidFill>(new SolidFill()
                        {
                            RgbColorModelHex = new RgbColorModelHex()
                            {
                                Val = vColour.GetRGB()
                            }
                        });

                        reportDetails.RDOStyle.AddXLColour(vColour);
                    }
                    else
                    {
                        // When noFillAllowed is false, this branch appends nothing, which leaves
                        // shapeProps without any fill element.
                        if (noFillAllowed)
                        {
                            shapeProps.AppendChild<NoFill>(new NoFill());
                        }
                    }
                }
                else
                {
                    // The pattern's foreground uses the same GetRGB colour and no background
                    // colour is set. The colour is registered just as for a solid fill.
                    shapeProps.AppendChild<PatternFill>(new PatternFill()
                    {
                        Preset = SpreadsheetHelper.PatternMap[vColour.P - 1],
                        ForegroundColor = new ForegroundColor()
                        {
                            RgbColorModelHex = new RgbColorModelHex()
                            {
                                Val = vColour.GetRGB()
                            }
                        }
                    });

                    reportDetails.RDOStyle.AddXLColour(vColour);
                }
            }
            else
            {
                bool usingAlternateImage;
				
				// Download linked image and return file name including path
                string imageFile = UtilityHelper.DownloadImageFile(reportDetails, vColour.U, resourceCache, msApps, out usingAlternateImage);

                //Report when unable to find image
                if (imageFile.EndsWith("red.png"))
                {
                    // The missing-image check depends on DownloadImageFile returning a path that
                    // ends with "red.png". That file is still embedded below, and an error is
                    // added to drarovioComp only when one is supplied.
                    if (drarovioComp != null)
                    {
                        // VerboseErrorMessages defaults to "1". Only an explicit "0", after
                        // trimming, switches to the short message stamped with the local time,
                        // which leaves U out of the text.
                        if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                        {
                            drarovioComp.AddNewError("File not found " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                        }
                        else
                        {
                            drarovioComp.AddNewError("Could not find image file " + vColour.U);
                        }
                    }
                }

                // FileInfo is used only to take the name part of the downloaded path; a path
                // ending in \Pictures\logo.png gives "logo.png". EmbedPicture then rebuilds the
                // full path under the tenancy's Images/Pictures folder, so the downloaded file
                // must sit there.
                FileInfo img = new FileInfo(imageFile);
                // Overwriting U changes the caller's colour object, so a later use of the same
                // vColour sees the bare file name instead of the original value.
                vColour.U = img.Name;

                // A Stretch holding an empty FillRectangle scales the picture to fill the whole
                // shape. Embed receives the relationship id from partRoot to the image part.
                shapeProps.AppendChild<BlipFill>(new BlipFill(new OpenXmlElement[]
                {
                    new Stretch() { FillRectangle = new FillRectangle() }
                })
                {
                    Blip = new Blip()
                    {
                        Embed = EmbedPicture(partRoot, vColour.U, imageParts, reportDetails)
                    }
                });

            }
        }

        /// <summary>
        /// Resolves fileName under the tenancy's local Images/Pictures folder and embeds it.
        /// EmbedBullet below does the same with Images/Bullets. The returned string is a
        /// relationship id that is valid only within partRoot.
        /// </summary>
        public static string EmbedPicture(OpenXmlPart partRoot, string fileName, Dictionary<string, ImagePart> imageParts, ReportDetails reportDetails)
        {
            string localPath = IOHelper.PathCombine(ConfigurationHelper.GetLocalRootPath(reportDetails.TenancyCd), "/Images/Pictures/");

            return EmbedImage(partRoot, fileName, localPath, imageParts, reportDetails);
        }

        public static string EmbedBullet(OpenXmlPart partRoot, string fileName, Dictionary<string, ImagePart> imageParts, ReportDetails reportDetails)
        {
            string localPath = IOHelper.PathCombine(ConfigurationHelper.GetLocalRootPath(reportDetails.TenancyCd), "/Images/Bullets/");

            return EmbedImage(partRoot, fileName, localPath, imageParts, reportDetails);
        }

        /// <summary>
        /// Returns the relationship id from partRoot to an ImagePart that holds the file at
        /// localPath + fileName. When imageParts is given, it acts as a cache keyed by that full
        /// path. On a hit, the already-filled part is reused and only a relationship from partRoot
        /// is added, so one file's bytes are stored once however many parts reference it. On a
        /// miss, a new part is created under partRoot, filled from disk and cached. With imageParts
        /// null, every call creates and fills a new part.
        /// </summary>
        public static string EmbedImage(OpenXmlPart partRoot, string fileName, string localPath, Dictionary<string, ImagePart> imageParts, ReportDetails reportDetails)
        {
            string imageFile = IOHelper.PathCombine(localPath, fileName);
            ImagePart foundImage;

            if (imageParts != null && imageParts.ContainsKey(imageFile))
            {

                foundImage = imageParts[imageFile];
                // The cached part was created under whichever part first embedded this file. This
                // call links it to partRoot as well, without copying any data.
                partRoot.CreateRelationshipToPart(foundImage);

            }
            else
            {
                // The runtime type of partRoot decides which AddImagePart is called; any type not
                // listed is logged and throws MidalinFatalException. GetImageType runs before
                // AddImagePart in each branch, so an unsupported extension throws before any part
                // is added.
                if (partRoot is ChartPart)
                {
                    foundImage = (partRoot as ChartPart).AddImagePart(GetImageType(fileName));
                }
                else if (partRoot is DrawingsPart)
                {
                    foundImage = (partRoot as DrawingsPart).AddImagePart(GetImageType(fileName));
                }
                else if (partRoot is MainDocumentPart)
                {
                    foundImage = (partRoot as MainDocumentPart).AddImagePart(GetImageType(fileName));
                }
                else if (partRoot is HeaderPart)
                {
                    foundImage = (partRoot as HeaderPart).AddImagePart(GetImageType(fileName));
                }
                else if (partRoot is FooterPart)
                {
                    foundImage = (partRoot as FooterPart).AddImagePart(GetImageType(fileName));
                }
                else if (partRoot is NumberingDefinitionsPart)
                {
                    foundImage = (partRoot as NumberingDefinitionsPart).AddImagePart(GetImageType(fileName));
                }
                else if (partRoot is SlidePart)
                {
                    foundImage = (partRoot as SlidePart).AddImagePart(GetImageType(fileName));
                }
                else
                {
                    log.Error("Unknown partRoot when inserting image for " + reportDetails);
                    throw new MidalinFatalException("Unknown mainPart when inserting image for " + reportDetails);
                }
                
                // The file read runs under the same global mutex that guards the document Open and
                // Close wrappers below, so threads using that mutex pass through this block one at
                // a time.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    using (FileStream fileStream = new FileStream(imageFile, FileMode.Open, FileAccess.Read))
                    {
                        foundImage.FeedData(fileStream);
                    }
                }


                // The part is cached only after FeedData has returned, so a failed read leaves
                // nothing in imageParts. The key was found absent above, so Add meets no duplicate
                // here.
                if (imageParts != null)
                {
                    imageParts.Add(imageFile, foundImage);
                }
            }

            // Valid for both branches, because each one has made sure partRoot holds a
            // relationship to foundImage.
            return partRoot.GetIdOfPart(foundImage);
        }

        /// <summary>
        /// Maps a line type name to a DrawingML preset dash, ignoring case; for example "dash"
        /// gives LargeDash and "dashdot" gives LargeDashDot. Any other text, "none" included,
        /// throws MidalinFatalException, and a null lineStyle throws NullReferenceException from
        /// ToLower.
        /// </summary>
        public static PresetLineDashValues GetLineStyle(string lineStyle)
        {
            PresetLineDashValues presetLineDashValues;
            switch (lineStyle.ToLower())
            {
                case "continuous":
                    presetLineDashValues = PresetLineDashValues.Solid;
                    break;
                case "dot":
                    presetLineDashValues = PresetLineDashValues.Dot;
                    break;
                case "dash":
                    presetLineDashValues = PresetLineDashValues.LargeDash;
                    break;
                case "dashdot":
                    presetLineDashValues = PresetLineDashValues.LargeDashDot;
                    break;
                case "dashdotdot":
                    presetLineDashValues = PresetLineDashValues.LargeDashDotDot;
                    break;
                default:
                    throw new MidalinFatalException("Unsupported PresetLineDashValues: " + lineStyle);
            }
            return presetLineDashValues;
        }

        /// <summary>
        /// Accepts the same five names as GetLineStyle but returns the dash as a string;
        /// "continuous" gives "solid" and "dashdot" gives "longDashDot". Unknown names throw
        /// MidalinFatalException from inside the lambda, which is invoked exactly once.
        /// </summary>
        public static string GetLineStyle2(string lineStyle)
        {
            string result;
            Func<string, string> map = (l) => {
                string lineStyle2;

                switch (l.ToLower())
                {
                    case "continuous":
                        lineStyle2 = "solid";
                        break;
                    case "dot":
                        lineStyle2 = "dot";
                        break;
                    case "dash":
                        lineStyle2 = "longDash";
                        break;
                    case "dashdot":
                        lineStyle2 = "longDashDot";
                        break;
                    case "dashdotdot":
                        lineStyle2 = "longDashDotDot";
                        break;
                    default:
                        throw new MidalinFatalException("Unsupported lineStyle: " + l);
                }

                return lineStyle2;
            };

            result = map(lineStyle);

            return result;
        }

        /// <summary>
        /// Compares the text returned by UtilityHelper.GetFileExtention against fixed strings. Both
        /// "jpg" and "jpeg" give Jpeg, and "tif" gives Tiff. Any other result, empty included,
        /// throws MidalinFatalException naming the file.
        /// </summary>
        public static ImagePartType GetImageType(string fileName)
        {
            ImagePartType imageType;

            string ext = UtilityHelper.GetFileExtention(fileName);

            switch (ext)
            {
                case "bmp":
                    imageType = ImagePartType.Bmp;
                    break;
                case "emf":
                    imageType = ImagePartType.Emf;
                    break;
                case "gif":
                    imageType = ImagePartType.Gif;
                    break;
                case "jpg":
                case "jpeg":
                    imageType = ImagePartType.Jpeg;
                    break;
                case "png":
                    imageType = ImagePartType.Png;
                    break;
                case "tif":
                    imageType = ImagePartType.Tiff;
                    break;
                case "wmf":
                    imageType = ImagePartType.Wmf;
                    break;
                default:
                    throw new MidalinFatalException("Unsupported image type for file: " + fileName);
            }

            return imageType;
        }

        /// <summary>
        /// Returns a new WordML document whose root holds one table with copies of the source
        /// table's tblPr and tblGrid but no rows, ready for rows to be added. The source must have
        /// a tbl element as a direct child of its root. xDoc itself is left unchanged.
        /// </summary>
        public static XDocument WrapWordMLRowsForInsert(XDocument xDoc, nsW nsW)
        {
            XDocument tempXDoc;

            // tblElement is placed in the new tree before its children are added. XElement is a
            // reference, so the Add calls below still land inside the returned document.
            XElement tblElement = new XElement(nsW.tbl);

            // Only the 2003 WordML namespace gets the extra wx prefix declaration; every other
            // namespace gets only w, v and o.
            if (nsW.nsw == @"http://schemas.microsoft.com/office/word/2003/wordml")
            {
                tempXDoc = new XDocument(new XElement(nsW.WordML,
                   new XAttribute(XNamespace.Xmlns + "w", nsW.nsw),
                   new XAttribute(XNamespace.Xmlns + "wx", nsW.nswx),
                   new XAttribute(XNamespace.Xmlns + "v", nsW.nsv),
                   new XAttribute(XNamespace.Xmlns + "o", nsW.nso),
                   tblElement));
            }
            else
            {
                tempXDoc = new XDocument(new XElement(nsW.WordML,
                   new XAttribute(XNamespace.Xmlns + "w", nsW.nsw),
                   new XAttribute(XNamespace.Xmlns + "v", nsW.nsv),
                   new XAttribute(XNamespace.Xmlns + "o", nsW.nso),
                   tblElement));
            }

            // Element returns the first match, so if the source root holds several tables, only
            // the first one's properties and grid are copied.
            tblElement.Add(UtilityHelper.CloneElement(xDoc.Root.Element(nsW.tbl).Element(nsW.tblPr)));
            tblElement.Add(UtilityHelper.CloneElement(xDoc.Root.Element(nsW.tbl).Element(nsW.tblGrid)));

            return tempXDoc;
        }

        /// <summary>
        /// Round-trips one element through a real package. An empty document is created at
        /// tempFile, xmlElement is appended to its body, and the saved file is read back as Flat
        /// OPC. The first using block must end before Package.Open, because disposal writes the
        /// changes to tempFile and releases the file. xmlElement must not already belong to another
        /// tree, or Append throws.
        /// </summary>
        public static XDocument WrapWordMLForInsert(string tempFile, OpenXmlElement xmlElement, XDocument xStylesDoc, nsW nsW)
        {
            using (WordprocessingDocument tempWordprocessingDocument = WordprocessingHelper.CreateEmptyWordDocument(tempFile, xStylesDoc, nsW))
            {
                tempWordprocessingDocument.MainDocumentPart.Document.Body.Append(xmlElement);
            }

            {
                // The extension of tempFile decides which mso-application processing instruction
                // is written at the top of the result.
                using (Package xmlPackage = System.IO.Packaging.Package.Open(tempFile))
                {
                    return OpcToFlatOpc(tempFile, xmlPackage);
                }
            }
        }

        /// <summary>
        /// Builds a Flat OPC document: an XML declaration, an optional processing instruction and
        /// one pkg:part element for each package part, in the order GetParts returns them.
        /// </summary>
        private static XDocument OpcToFlatOpc(string tempFile, Package xmlPackage)
        {
            XNamespace pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";

            XDeclaration declaration = new XDeclaration("1.0", "UTF-8", "yes");

            // GetProcessingInstruction returns null for extensions other than .docx and .pptx.
            // LINQ to XML skips null content, so in that case the document has no processing
            // instruction.
            XDocument tempXDoc = new XDocument(
                declaration,
                GetProcessingInstruction(tempFile),
                new XElement(pkg + "package",
                    new XAttribute(XNamespace.Xmlns + "pkg", pkg.ToString()),
                        from part in xmlPackage.GetParts()
                        select GetContentsAsXml(part)
                )
            );
            return tempXDoc;
        }

        /// <summary>
        /// Encodes one package part as a pkg:part carrying its URI and content type. Content types
        /// ending in "xml", including "+xml" types such as relationships, are parsed and nested
        /// under pkg:xmlData. Everything else becomes base64 text under pkg:binaryData, marked with
        /// compression "store". A part whose type ends in "xml" but whose content is not
        /// well-formed makes XElement.Load throw.
        /// </summary>
        private static XElement GetContentsAsXml(PackagePart part)
        {
            XNamespace pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
            
            if (part.ContentType.EndsWith("xml"))
            {
                using (Stream streamPart = part.GetStream())
                {
                    using (StreamReader streamReader = new StreamReader(streamPart))
                    {
                        using (XmlReader xmlReader = XmlReader.Create(streamReader))
                        {
                            return new XElement(pkg + "part",
                                new XAttribute(pkg + "name", part.Uri),
                                new XAttribute(pkg + "contentType", part.ContentType),
                                    new XElement(pkg + "xmlData", XElement.Load(xmlReader))
                            );
                        }
                    }
                }
            }
            else
            {
                //Binary parts are stored as base64 in <pkg:binaryData>, in lines of 76 characters
                using (Stream streamPart = part.GetStream())
                {
                    using (BinaryReader br = new BinaryReader(streamPart))
                    {
                        // The whole part is read into memory, so its length must fit in an int.
                        int charCount = (int)br.BaseStream.Length;
                        var binaryPart = br.ReadBytes(charCount);

                        // Each base64 character is tagged with chunk index i / 76 and grouped, and
                        // each group is written followed by Environment.NewLine. For example, 100
                        // bytes encode to 136 characters: indexes 0-75 form chunk 0 and 76-135
                        // form chunk 1. That gives a 76-character line and a 60-character line,
                        // each ending in a newline.
                        var asciiCharacters = Convert.ToBase64String(binaryPart)
                            .Select((c, i) => new { Character = c, Chunk = i / 76 })
                            .GroupBy(c => c.Chunk)
                            .Aggregate(new StringBuilder(), (s, i)
                                => s.Append(i.Aggregate(new StringBuilder(), (seed, it)
                                    => seed.Append(it.Character)).ToString()).Append(Environment.NewLine),
                                   s => s.ToString());

                        return new XElement(pkg + "part",
                            new XAttribute(pkg + "name", part.Uri),
                            new XAttribute(pkg + "contentType", part.ContentType),
                            new XAttribute(pkg + "compression", "store"),
                            new XElement(pkg + "binaryData", asciiCharacters));
                    }
                }
            }
        }

        /// <summary>
        /// The suffix match ignores case, so "Report.DOCX" also gets the docx progid. Any other
        /// path yields null.
        /// </summary>
        private static XProcessingInstruction GetProcessingInstruction(string path)
        {
            if (path.ToLower().EndsWith(".docx"))
            {
                return new XProcessingInstruction("mso-application", "progid=\"Word.Document\"");
            }
            else if (path.ToLower().EndsWith(".pptx"))
            {
                return new XProcessingInstruction("mso-application", "progid=\"PowerPoint.Show\"");
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Rebuilds a package file at docxPath from Flat OPC text, replacing any existing file.
        /// Parts are created in a first pass and relationships in a second, because a part's
        /// relationships can only be added once that part exists in the package. Relationship parts
        /// are never created directly; the package writes them from the CreateRelationship calls.
        /// </summary>
        public static void FlatOpcToOpc(string xml, string docxPath)
        {
            XDocument flatOpc = new XDocument();

            using (StringReader xmlReader = new StringReader(xml))
            {
                // The whole string is parsed before Package.Open, so malformed XML throws before
                // docxPath is touched.
                flatOpc = XDocument.Load(XmlReader.Create(xmlReader));
            }

            XNamespace pkg = "http://schemas.microsoft.com/office/2006/xmlPackage";
            XNamespace rel = "http://schemas.openxmlformats.org/package/2006/relationships";
            using (Package package = Package.Open(docxPath, FileMode.Create))
            {
                // Relationship parts are skipped here by their exact content type. Every remaining
                // pkg:part needs pkg:name and pkg:contentType, because both are used unchecked
                // below.
                foreach (var part in
                    from p in flatOpc.Root.Elements()
                    where (string)p.Attribute(pkg + "contentType") != "application/vnd.openxmlformats-package.relationships+xml"
                    select p)
                {
                    string name = (string)part.Attribute(pkg + "name");
                    string contentType = (string)part.Attribute(pkg + "contentType");

                    if (contentType.EndsWith("xml"))
                    {
                        Uri u = new Uri(name, UriKind.Relative);

                        PackagePart pp = package.CreatePart(u, contentType, CompressionOption.SuperFast);
                        using (var partStream = pp.GetStream(FileMode.Create))
                        {
                            using (XmlWriter writer = XmlWriter.Create(partStream))
                            {
                                // Only the first child element of pkg:xmlData becomes the part's
                                // content.
                                part.Element(pkg + "xmlData").Elements().First().WriteTo(writer);
                            }
                        }
                    }
                    else
                    {
                        Uri u = new Uri(name, UriKind.Relative);

                        PackagePart pp = package.CreatePart(u, contentType, CompressionOption.SuperFast);
                        using (BinaryWriter partStream = new BinaryWriter(pp.GetStream(FileMode.Create)))
                        {
                            string base64StringInChunks = (string)part.Element(pkg + "binaryData");
                            // Removing CR and LF undoes the line breaking from GetContentsAsXml,
                            // so lines of 76 and 60 characters become one 136-character array to
                            // decode.
                            char[] base64Chars = base64StringInChunks.Where(
                                c => c != '\r' && c != '\n').ToArray();

                            byte[] base64 = System.Convert.FromBase64CharArray(
                                base64Chars, 0, base64Chars.Length);

                            // BinaryWriter.Write(byte[]) writes the raw bytes with no length
                            // prefix.
                            partStream.Write(base64);
                        }
                    }
                }

                // The second pass visits every pkg:part again but acts only on relationship parts.
                // The source parts they belong to must already have been created in the first
                // pass.
                foreach (XElement part in flatOpc.Root.Elements())
                {
                    string name = (string)part.Attribute(pkg + "name");
                    string contentType = (string)part.Attribute(pkg + "contentType");

                    if (contentType == "application/vnd.openxmlformats-package.relationships+xml")
                    {
                        // "/_rels/.rels" holds the package-level relationships, so these are
                        // attached to the package instead of to a part.
                        if (name == "/_rels/.rels")
                        {
                            foreach (XElement xit in part.Descendants(rel + "Relationship"))
                            {
                                string id = (string)xit.Attribute("Id");
                                string type = (string)xit.Attribute("Type");
                                string target = (string)xit.Attribute("Target");
                                string targetMode = (string)xit.Attribute("TargetMode");

                                // External targets must parse as absolute URIs, while internal
                                // ones are relative. Passing the original Id keeps every r:id
                                // reference inside the part XML valid.
                                if (targetMode == "External")
                                {
                                    package.CreateRelationship(new Uri(target, UriKind.Absolute), TargetMode.External, type, id);
                                }
                                else
                                {
                                    package.CreateRelationship(new Uri(target, UriKind.Relative), TargetMode.Internal, type, id);
                                }
                            }
                        }
                        else
                        {
                            //Relationships in /word/_rels/document.xml.rels belong to the part /word/document.xml

                            string firstPart = name.Substring(0, name.IndexOf("/_rels"));
                            // Trace for "/word/_rels/document.xml.rels": firstPart is "/word", and
                            // secondPart starts as "/document.xml.rels" and is cut before ".rels"
                            // to "/document.xml", giving "/word/document.xml". A name without
                            // "/_rels" makes IndexOf return -1, and Substring then throws.
                            string secondPart = name.Substring(name.LastIndexOf('/'));
                            secondPart = secondPart.Substring(0, secondPart.IndexOf(".rels"));

                            // GetPart throws if the source part was not listed in the Flat OPC,
                            // since the first pass only creates parts that appear there.
                            PackagePart pp = package.GetPart(new Uri(firstPart + secondPart, UriKind.Relative));

                            foreach (XElement xit in part.Descendants(rel + "Relationship"))
                            {
                                string id = (string)xit.Attribute("Id");
                                string type = (string)xit.Attribute("Type");
                                string target = (string)xit.Attribute("Target");
                                string targetMode = (string)xit.Attribute("TargetMode");

                                // As at package level, ids are reused unchanged so that references
                                // inside pp's XML still match.
                                if (targetMode == "External")
                                {
                                    pp.CreateRelationship(new Uri(target, UriKind.Absolute), TargetMode.External, type, id);
                                }
                                else
                                {
                                    pp.CreateRelationship(new Uri(target, UriKind.Relative), TargetMode.Internal, type, id);
                                }
                            }
                        }
                    }

                } // foreach relationship part
            }


        }

        /// <summary>
        /// Copies partFrom's content into partTo as text. The content is decoded by a StreamReader
        /// and re-encoded by a StreamWriter, so this suits text parts such as XML rather than
        /// binary ones. FileMode.Create replaces partTo's previous content.
        /// </summary>
        public static void CopyPackagePart(OpenXmlPart partFrom, OpenXmlPart partTo)
        {
            StreamReader sr;

            // Read the content file stream 
            using (sr = new StreamReader(partFrom.GetStream()))
            {
                StreamWriter sw;

                // Write to the target part stream.
                using (sw = new StreamWriter(partTo.GetStream(FileMode.Create)))
                {
                    // ReadToEnd loads the whole part into one string before anything is written.
                    sw.Write(sr.ReadToEnd());
                }
            }
        }

        /// <summary>
        /// Opens the workbook read-only and copies to imageFileName the first image of the first
        /// worksheet whose drawings part has any images. First throws InvalidOperationException
        /// when no worksheet qualifies.
        /// </summary>
        public static void ExtractImageFromXLFile(string xlFileName, string imageFileName)
        {
            using (SpreadsheetDocument docFile = SpreadsheetDocumentOpen(xlFileName, false))
            {
                ImagePart slidePart1 = docFile.WorkbookPart.WorksheetParts.Where(w => w.DrawingsPart != null && w.DrawingsPart.ImageParts != null && w.DrawingsPart.ImageParts.Any()).First().DrawingsPart.ImageParts.First();

                using (Stream streamReader = slidePart1.GetStream())
                {
                    using (Stream streamWriter = File.OpenWrite(imageFileName))
                    {
                        UtilityHelper.CopyStream(streamReader, streamWriter);
                    }
                }
            }
        }

        /// <summary>
        /// Fills render-log entries from a workbook that holds embedded OLE objects. For each
        /// entry, the object's image part is written to FileName + ".emf", and width and height in
        /// twips are taken from the matching VML shape style. Entries are paired by index with the
        /// OLE objects sorted by anchor row. imgFiles must therefore be in ascending row order and
        /// have exactly as many items, or MidalinFatalException is thrown.
        /// </summary>
        public static void ExtractImagesFromXLFile(string xlFileName, List<RenderLogHelper.RenderLogEntry> imgFiles)
        {
            using (SpreadsheetDocument docFile = SpreadsheetDocumentOpen(xlFileName, false))
            {
                // Only the first worksheet whose part has image relationships of its own is used;
                // later sheets are ignored.
                WorksheetPart workSheetPart = docFile.WorkbookPart.WorksheetParts.Where(w => w.ImageParts != null && w.ImageParts.Any()).First();

                // Each AlternateContent under the first OleObjects element must hold a Choice
                // containing an OleObject with an anchor. The sort key is the from-marker row
                // parsed as int, so rows "12", "3" and "7" sort to 3, 7, 12. OrderBy is stable, so
                // objects on the same row keep document order.
                AlternateContent[] acs = workSheetPart.Worksheet.Elements<DocumentFormat.OpenXml.Spreadsheet.OleObjects>().First().Elements<AlternateContent>().OrderBy(a =>
                {
                    return
                    int.Parse(
                    a.
                    GetFirstChild<AlternateContentChoice>().
                    GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.OleObject>().
                    EmbeddedObjectProperties.ObjectAnchor.
                    FromMarker.
                    RowId.
                    Text);

                }).ToArray();



                XDocument xDoc = null;

                // The first VML drawing part holds the legacy shapes whose style attribute carries
                // the size. It is read as text and parsed into an XDocument.
                using (Stream reader = workSheetPart.VmlDrawingParts.First().GetStream())
                {
                    using (StreamReader sr = new StreamReader(reader))
                    {
                        xDoc = XDocument.Parse(sr.ReadToEnd());
                    }
                }

                // Maps each VML shape id to its raw style string. A duplicate id makes Add throw,
                // and a shape missing id or style throws NullReferenceException at .Value.
                Dictionary<string, string> attributes = new Dictionary<string, string>();

                foreach (XElement shape in xDoc.Root.Elements(nsW.shape))
                {
                    string id = shape.Attribute("id").Value;
                    string style = shape.Attribute("style").Value;

                    attributes.Add(id, style);
                }




                if (imgFiles.Count == acs.Length)
                {
                    // The loop runs from last to first, but each step pairs imgFiles[i] only with
                    // acs[i], so the visiting order does not change which image goes to which
                    // entry.
                    for (int i = imgFiles.Count - 1; i >= 0; i--)
                    {
                        RenderLogHelper.RenderLogEntry logEntry = imgFiles[i];

                        // The ".emf" suffix is added to FileName whatever the image part's actual
                        // content type is.
                        logEntry.FileNameImg = logEntry.FileName + ".emf";

                        string fileName = new FileInfo(logEntry.FileName).Name;

                        // EmbeddedObjectProperties.Id is the worksheet-part relationship id of the
                        // object's image, which GetPartById resolves below.
                        string relationshipID =
                            acs[i].GetFirstChild<AlternateContentChoice>().
                                GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.OleObject>().EmbeddedObjectProperties.Id.Value;

                        // ShapeId links the OLE object to the drawing shape with the same
                        // non-visual Id; First throws if no shape matches.
                        var shapeId = (string)acs[i].
                            GetFirstChild<AlternateContentChoice>().
                                GetFirstChild<DocumentFormat.OpenXml.Spreadsheet.OleObject>().ShapeId;



                        var shape = workSheetPart.DrawingsPart.WorksheetDrawing.
                            Descendants<DocumentFormat.OpenXml.Drawing.Spreadsheet.NonVisualDrawingProperties>().
                                Where(n => (string)n.Id == shapeId).First();


                        // The first child of that shape's first extension is parsed as XML, and
                        // its first attribute's value is used as the key into the VML style map.
                        // This requires that attribute to come first and its value to equal a VML
                        // shape id.
                        var bbb = shape.NonVisualDrawingPropertiesExtensionList.GetFirstChild<DocumentFormat.OpenXml.Drawing.NonVisualDrawingPropertiesExtension>().FirstChild;


                        var aa = XElement.Parse(bbb.OuterXml);

                        var clientId = aa.Attributes().First().Value;

                        string cc = attributes[clientId];

                        string[] sss = cc.Split(';');

                        // Only "width:" and "height:" entries are read, matched as split without
                        // trimming, so " width:72pt" with a leading space is ignored. The units
                        // pt, px, in and cm are stripped and converted by MeasureConverter; any
                        // other unit leaves the earlier value in place. For example, "width:72pt"
                        // becomes "72pt", then "72", which is passed to PointsToTwips.
                        // double.Parse uses the current culture, and the long cast drops any
                        // fraction.
                        foreach (string s in sss)
                        {
                            if (s.StartsWith("width:"))
                            {
                                string w = s.Substring(6);

                                if (w.EndsWith("pt"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.PointsToTwips(double.Parse(w));
                                }
                                else if (w.EndsWith("px"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.PixelsToTwips(double.Parse(w));
                                }
                                else if (w.EndsWith("in"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.InchesToTwips(double.Parse(w));
                                }
                                else if (w.EndsWith("cm"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.CentimetersToTwips(double.Parse(w));
                                }
                            }
                            else if (s.StartsWith("height:"))
                            {
                                string h = s.Substring(7);

                                if (h.EndsWith("pt"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.PointsToTwips(double.Parse(h));
                                }
                                else if (h.EndsWith("px"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.PixelsToTwips(double.Parse(h));
                                }
                                else if (h.EndsWith("in"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.InchesToTwips(double.Parse(h));
                                }
                                else if (h.EndsWith("cm"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.CentimetersToTwips(double.Parse(h));
                                }
                            }
                        }

                        // Image bytes are copied through File.OpenWrite to FileNameImg.
                        using (Stream streamReader = workSheetPart.GetPartById(relationshipID).GetStream())
                        {
                            using (Stream streamWriter = File.OpenWrite(logEntry.FileNameImg))
                            {
                                UtilityHelper.CopyStream(streamReader, streamWriter);
                            }
                        }
                    }
                }
                else
                {
                    string msg = "Number of images in xlsx file (" + acs.Length + ") does not match number expected (" + imgFiles.Count + ")";
                    log.Error(msg);
                    throw new MidalinFatalException(msg);
                }
            }
        }

        /// <summary>
        /// Copies the first image part of the main document part to imageFileName; headers, footers
        /// and other parts are not searched. First throws if the main part has no images.
        /// </summary>
        public static void ExtractImageFromWordFile(string wordFileName, string imageFileName)
        {
            using (WordprocessingDocument docFile = WordprocessingDocumentOpen(wordFileName, false))
            {
                ImagePart slidePart1 = docFile.MainDocumentPart.ImageParts.Select(w => w).First();

                using (Stream streamReader = slidePart1.GetStream())
                {
                    using (Stream streamWriter = File.OpenWrite(imageFileName))
                    {
                        UtilityHelper.CopyStream(streamReader, streamWriter);
                    }
                }
            }
        }

        /// <summary>
        /// Same contract as ExtractImagesFromXLFile, for a docx. The VML shapes in the main
        /// document are counted against imgFiles, but each entry is matched to its shape by name
        /// rather than by position.
        /// </summary>
        public static void ExtractImagesFromWordFile(string wordFileName, List<RenderLogHelper.RenderLogEntry> imgFiles)
        {
            using (WordprocessingDocument docFile = WordprocessingDocumentOpen(wordFileName, false))
            {
                // Descendants walks the whole document tree, so shapes nested at any depth are
                // counted.
                List<DocumentFormat.OpenXml.Vml.Shape> shapes = docFile.MainDocumentPart.Document.Descendants<DocumentFormat.OpenXml.Vml.Shape>().ToList();

                if (imgFiles.Count == shapes.Count)
                {
                    for (int i = 0; i < imgFiles.Count; i++)
                    {
                        RenderLogHelper.RenderLogEntry logEntry = imgFiles[i];

                        logEntry.FileNameImg = logEntry.FileName + ".emf";

                        string fileName = new FileInfo(logEntry.FileName).Name;

                        // The shape is found by its alt text equalling the entry's bare file name;
                        // a FileName ending in \chart1.png looks for Alternate "chart1.png". With
                        // no match, shape is null and the next line throws. A shape without an alt
                        // attribute makes Alternate null, which throws inside the lambda.
                        var shape = shapes.Where(s => s.Alternate.Value == fileName).FirstOrDefault();

                        // The ImageData relationship id leads to the image; the cast below
                        // requires that target to be an ImagePart.
                        var x = shape.GetFirstChild<DocumentFormat.OpenXml.Vml.ImageData>().RelationshipId.Value;

                        ImagePart slidePart1 = (ImagePart)docFile.MainDocumentPart.GetPartById(x);

                        using (Stream streamReader = slidePart1.GetStream())
                        {
                            using (Stream streamWriter = File.OpenWrite(logEntry.FileNameImg))
                            {
                                UtilityHelper.CopyStream(streamReader, streamWriter);
                            }
                        }


                        // Same width and height parsing as in ExtractImagesFromXLFile, applied
                        // here to the VML shape's own style attribute.
                        string[] sss = shape.Style.Value.Split(';');

                        foreach (string s in sss)
                        {
                            if (s.StartsWith("width:"))
                            {
                                string w = s.Substring(6);

                                if (w.EndsWith("pt"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.PointsToTwips(double.Parse(w));
                                }
                                else if (w.EndsWith("px"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.PixelsToTwips(double.Parse(w));
                                }
                                else if (w.EndsWith("in"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.InchesToTwips(double.Parse(w));
                                }
                                else if (w.EndsWith("cm"))
                                {
                                    w = w.Remove(w.Length - 2);

                                    logEntry.Position.wTwips = (long)MeasureConverter.CentimetersToTwips(double.Parse(w));
                                }
                            }
                            else if (s.StartsWith("height:"))
                            {
                                string h = s.Substring(7);

                                if (h.EndsWith("pt"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.PointsToTwips(double.Parse(h));
                                }
                                else if (h.EndsWith("px"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.PixelsToTwips(double.Parse(h));
                                }
                                else if (h.EndsWith("in"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.InchesToTwips(double.Parse(h));
                                }
                                else if (h.EndsWith("cm"))
                                {
                                    h = h.Remove(h.Length - 2);

                                    logEntry.Position.hTwips = (long)MeasureConverter.CentimetersToTwips(double.Parse(h));
                                }
                            }
                        }
                    }
                }
                else
                {
                    string msg = "Number of images in docx file (" + shapes.Count + ") does not match number expected (" + imgFiles.Count + ")";
                    log.Error(msg);
                    throw new MidalinFatalException(msg);
                }
            }
        }

        /// <summary>
        /// Reads only the first slide. Its top-level graphic frames are counted against imgFiles,
        /// and each entry is matched to a frame by description text.
        /// </summary>
        public static void ExtractImagesFromPPTFile(string pptFileName, List<RenderLogHelper.RenderLogEntry> imgFiles)
        {
            using (PresentationDocument docFile = PresentationDocumentOpen(pptFileName, false))
            {
                SlidePart slidePart1 = docFile.PresentationPart.SlideParts.Select(w => w).First();

                // Only direct children of the shape tree count; frames inside groups are neither
                // counted nor found.
                List<DocumentFormat.OpenXml.Presentation.GraphicFrame> ss = slidePart1.Slide.CommonSlideData.ShapeTree.Elements<DocumentFormat.OpenXml.Presentation.GraphicFrame>().ToList();

                if (imgFiles.Count == ss.Count)
                {
                    for (int i = 0; i < imgFiles.Count; i++)
                    {
                        RenderLogHelper.RenderLogEntry logEntry = imgFiles[i];

                        logEntry.FileNameImg = logEntry.FileName + ".emf";

                        // Unlike the docx version, the full FileName is compared with the frame's
                        // description, not just the file name part. A miss leaves shape null,
                        // which throws on the next line.
                        var shape = ss.Where(g => g.NonVisualGraphicFrameProperties.NonVisualDrawingProperties.Description == logEntry.FileName).FirstOrDefault();

                        string fileName = shape.NonVisualGraphicFrameProperties.NonVisualDrawingProperties.Description;

                        // The OLE object is taken from the AlternateContent Fallback branch, whose
                        // picture carries the image. A frame missing any link in this chain throws
                        // NullReferenceException.
                        DocumentFormat.OpenXml.Presentation.OleObject oleObject = shape.
                            Graphic.
                            GraphicData.
                            GetFirstChild<AlternateContent>().
                            GetFirstChild<AlternateContentFallback>().
                            GetFirstChild<DocumentFormat.OpenXml.Presentation.OleObject>();

                        string rid = (string)oleObject.GetFirstChild<DocumentFormat.OpenXml.Presentation.Picture>().BlipFill.Blip.Embed;

                        ImagePart slidePart2 = (ImagePart)slidePart1.GetPartById(rid);

                        using (Stream streamReader = slidePart2.GetStream())
                        {
                            using (Stream streamWriter = File.OpenWrite(logEntry.FileNameImg))
                            {
                                UtilityHelper.CopyStream(streamReader, streamWriter);
                            }
                        }

                        // The size comes from the OLE object's ImageHeight and ImageWidth through
                        // EMUToTwips, not from a style string.
                        logEntry.Position.hTwips = MeasureConverter.EMUToTwips(oleObject.ImageHeight);
                        logEntry.Position.wTwips = MeasureConverter.EMUToTwips(oleObject.ImageWidth);
                    }
                }
                else
                {
                    string msg = "Number of images in ppt file (" + ss.Count + ") does not match number expected (" + imgFiles.Count + ")";
                    log.Error(msg);
                    throw new MidalinFatalException(msg);
                }
            }
        }

        /// <summary>
        /// Each Open and Close wrapper runs its SDK call under ThreadLockHelper's global mutex, the
        /// same lock EmbedImage takes while reading image files, so threads using the mutex perform
        /// these calls one at a time. With isEditable false the package opens read-only, as every
        /// extraction method in this class does. The caller owns the returned document.
        /// </summary>
        public static WordprocessingDocument WordprocessingDocumentOpen(string path, bool isEditable)
        {
            WordprocessingDocument wordprocessingDocument;

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                wordprocessingDocument = WordprocessingDocument.Open(path, isEditable);
            }

            return wordprocessingDocument;
        }

        /// <summary>
        /// Close also runs under the mutex. The extraction methods above end their documents with
        /// using blocks instead, so their disposal takes place outside the lock.
        /// </summary>
        public static void WordprocessingDocumentClose(WordprocessingDocument wordprocessingDocument)
        {
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                wordprocessingDocument.Close();
            }
        }

        public static SpreadsheetDocument SpreadsheetDocumentOpen(string path, bool isEditable)
        {
            SpreadsheetDocument spreadsheetDocument;

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                spreadsheetDocument = SpreadsheetDocument.Open(path, isEditable);
            }

            return spreadsheetDocument;
        }

        public static void SpreadsheetDocumentClose(SpreadsheetDocument spreadsheetDocument)
        {
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                spreadsheetDocument.Close();
            }
        }

        public static PresentationDocument PresentationDocumentOpen(string path, bool isEditable)
        {
            PresentationDocument presentationDocument;

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                presentationDocument = PresentationDocument.Open(path, isEditable);
            }

            return presentationDocument;
        }

        public static void PresentationDocumentClose(PresentationDocument presentationDocument)
        {
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                presentationDocument.Close();
            }
        }

        /// <summary>
        /// Inserts directly after run a new run holding a FieldChar of the given type, and returns
        /// the new run. Calls can therefore chain to build a complex field: begin, field code,
        /// separate, result, end. The new run gets a deep clone of run's properties so the field
        /// keeps the same formatting. run must already have a parent for InsertAfterSelf.
        /// </summary>
        public static Run AppendFieldChar(this Run run, FieldCharValues fieldCharType)
        {
            return run.InsertAfterSelf(new Run(
                    new FieldChar()
                    {
                        FieldCharType = fieldCharType
                    }
                )
                {
                    RunProperties = run.RunProperties != null ? run.RunProperties.CloneNode(true) as RunProperties : null
                });
        }

        /// <summary>
        /// The Paragraph form appends at the end of para and copies properties from its last direct
        /// Run. With no runs, or a last run without properties, the new run has no properties.
        /// </summary>
        public static Run AppendFieldChar(this Paragraph para, FieldCharValues fieldCharType)
        {
            Run run = para.Elements<Run>().LastOrDefault();

            return para.AppendChild(new Run(
                    new FieldChar()
                    {
                        FieldCharType = fieldCharType
                    }
                )
                {
                    RunProperties = run != null && run.RunProperties != null ? run.RunProperties.CloneNode(true) as RunProperties : null
                });
        }

        /// <summary>
        /// Works like AppendFieldChar, but the new run carries FieldCode instruction text. With
        /// Space set to Preserve, leading and trailing spaces in text such as " PAGE " are kept.
        /// </summary>
        public static Run AppendFieldCode(this Run run, string text, SpaceProcessingModeValues space)
        {
            return run.InsertAfterSelf(new Run(
                    new FieldCode()
                    {
                        Text = text,
                        Space = space
                    }
                )
                {
                    RunProperties = run.RunProperties != null ? run.RunProperties.CloneNode(true) as RunProperties : null
                });
        }

        /// <summary>
        /// Paragraph form of AppendFieldCode, copying the last run's properties in the same way as
        /// the Paragraph AppendFieldChar.
        /// </summary>
        public static Run AppendFieldCode(this Paragraph para, string text, SpaceProcessingModeValues space)
        {
            Run run = para.Elements<Run>().LastOrDefault();

            return para.AppendChild(new Run(
                    new FieldCode()
                    {
                        Text = text,
                        Space = space
                    }
                )
                {
                    RunProperties = run != null && run.RunProperties != null ? run.RunProperties.CloneNode(true) as RunProperties : null
                });
        }

        //This function sets the swapped font and typographic features in Word 2010 (as defined in the tenancy's font settings)
        public static Run AppendAdvancedFontSettings(this Run currRun, ReportDetails reportDetails, string originalFontName)
        {
            // The font name returned by RDOStyle.SwapFont is written into each RunFonts slot that
            // already has a value; empty slots stay empty, and a missing RunFonts is not created.
            // RunProperties must not be null. The typographic settings are then looked up by the
            // original font name, not the swapped one.
            string fontName = reportDetails.RDOStyle.SwapFont(originalFontName);

            // Everything from the first '[' onward is removed, so "Name[Option]" becomes "Name"
            // and "Name [Option]" keeps its trailing space.
            if (fontName.Contains('['))
            {
                fontName = fontName.Remove(fontName.IndexOf('['));
            }

            if (currRun.RunProperties.RunFonts != null)
            {
                if (currRun.RunProperties.RunFonts.Ascii != null)
                {
                    currRun.RunProperties.RunFonts.Ascii = fontName;
                }
                if (currRun.RunProperties.RunFonts.HighAnsi != null)
                {
                    currRun.RunProperties.RunFonts.HighAnsi = fontName;
                }
                if (currRun.RunProperties.RunFonts.ComplexScript != null)
                {
                    currRun.RunProperties.RunFonts.ComplexScript = fontName;
                }
                if (currRun.RunProperties.RunFonts.EastAsia != null)
                {
                    currRun.RunProperties.RunFonts.EastAsia = fontName;
                }
            }

            AppendAdvancedFontSettings(currRun.RunProperties, reportDetails, originalFontName);

            return currRun;
        }

        //This function sets typographic features in Word 2010 (as defined in the tenancy's font settings)
        public static RunProperties AppendAdvancedFontSettings(this RunProperties currRunProperties, ReportDetails reportDetails, string originalFontName)
        {
            //Advanced font settings only apply to Word 2010
            if (reportDetails.OutputFormat == "WORD2010" || reportDetails.PreliminaryOutputFormat == "WORD2010" || reportDetails.FinalOutputFormat == "WORD2010" || reportDetails.FinalOutputFormat == "PDF")
            {
                // The check passes for WORD2010 in any of the three format fields, and also for a
                // final output format of PDF. Settings are looked up per tenancy and font; a null
                // or empty dictionary leaves currRunProperties unchanged. Each setting is
                // optional, and setting it replaces any element of that kind already present.
                Dictionary<string, string> currFontSetting = ConfigurationHelper.GetFontSetting(reportDetails.TenancyCd, originalFontName);

                if (currFontSetting != null && currFontSetting.Count > 0)
                {
                    if (currFontSetting.ContainsKey("Ligatures"))
                    {

                        // Values are parsed into the W14 enum ignoring case, so "standard" and
                        // "Standard" both work; an unknown value makes Enum.Parse throw
                        // ArgumentException.
                        currRunProperties.Ligatures = new W14.Ligatures() { Val = (W14.LigaturesValues)Enum.Parse(typeof(W14.LigaturesValues), currFontSetting["Ligatures"], true) };

                    }

                    if (currFontSetting.ContainsKey("NumberForms"))
                    {
                        // The setting key is "NumberForms", while the element written is
                        // NumberingFormat.
                        currRunProperties.NumberingFormat = new W14.NumberingFormat() { Val = (W14.NumberFormValues)Enum.Parse(typeof(W14.NumberFormValues), currFontSetting["NumberForms"], true) };
                    }

                    if (currFontSetting.ContainsKey("NumberSpacing"))
                    {
                        currRunProperties.NumberSpacing = new W14.NumberSpacing() { Val = (W14.NumberSpacingValues)Enum.Parse(typeof(W14.NumberSpacingValues), currFontSetting["NumberSpacing"], true) };
                    }

                    // The exact text "Default" means no stylistic-set element is written.
                    if (currFontSetting.ContainsKey("StylisticSets") && !currFontSetting["StylisticSets"].Equals("Default"))
                    {
                        currRunProperties.StylisticSets = new W14.StylisticSets();
                        // The value is parsed as a double and then cast to uint, so "4" gives Id 4
                        // and "4.9" gives 4. Only one StyleSet is ever written.
                        W14.StyleSet styleSet = new W14.StyleSet() { Id = (uint)double.Parse(currFontSetting["StylisticSets"]) };
                        currRunProperties.StylisticSets.Append(styleSet);
                    }
                }
            }

            return currRunProperties;
        }

        
    }
}
