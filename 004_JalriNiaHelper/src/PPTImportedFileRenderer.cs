using System.Collections.Generic;
using System.Linq;
using System.IO;
using JalriNia.Domain;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using OpenXmlDrawing = DocumentFormat.OpenXml.Drawing;
using A = DocumentFormat.OpenXml.Drawing;
using P = DocumentFormat.OpenXml.Presentation;

using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using JalriNia.Domain.Layout;
using RD = JalriNia.Domain.RD;
using Microsoft.Office.Interop.Excel;
using System.Windows.Forms;
using System.Drawing;
using JalriNia.Helper.OfficeAutomation;
using System.Runtime.InteropServices;
using System.Reflection;

using log4net;
using System.IO.Packaging;


namespace JalriNia.Helper
{
    /// <summary>
    /// Class for Powerpoint Renderer
    /// </summary>
    public static class PPTImportedFileRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Renders PPT Output.
        /// </summary>
        /// <param name="drarovioRawComp">Report component containing raw tag</param>
        /// <param name="partSlide">Slide on which the table needs to be inserted</param>
        /// <param name="reportDetails">Report Details </param>
        /// <param name="resourceCache">List of files copied into the current raw report directory since the start of the report</param>
        /// <param name="imageParts">List of all image parts that have been added to the report so far</param>
        /// <param name="logEntry">Refers to the log entry associated with current component</param>
        /// <param name="msApps">Office applications used for conversions</param>
        public static void RenderImportedFile(RD.DRAROVIOComponent drarovioRawComp, SlidePart partSlide, ReportDetails reportDetails,
            List<string> resourceCache, Dictionary<string, ImagePart> imageParts, RenderLogHelper.RenderLogEntry logEntry, OfficeApps msApps)
        {
            //Grab the raw style object
            RD.DRAROVIORawStyle drarovioRawStyle = (RD.DRAROVIORawStyle)drarovioRawComp.ComponentStyle;

            //Raw Files can be of different types, handle each type differently
            CommonConstants.RawFileFormat rawFileFormat = ConfigurationHelper.GetFileFormat(drarovioRawStyle.Default.FileName);

            //Grab the shape tree of the slide we want to attach the table to
            ShapeTree slideShapeTree = partSlide.Slide.CommonSlideData.ShapeTree;
            // Formats with no case below add nothing to the slide. Each handled case appends at
            // most one picture, except Word and TextBox, which append one per page.
            switch (rawFileFormat)
            {
                // An unrecognised format is skipped quietly. The slide keeps whatever the shape
                // tree already held.
                default:
                    {
                        return;
                    }
                // These formats are placed directly as one picture, scaled by the style's Scale
                // value.
                case CommonConstants.RawFileFormat.Image:
                case CommonConstants.RawFileFormat.Wmf:
                case CommonConstants.RawFileFormat.Gif:
                case CommonConstants.RawFileFormat.Emf:
                case CommonConstants.RawFileFormat.Svg:
                case CommonConstants.RawFileFormat.Vml:
                    {
                        FileInfo fileInfo1 = new FileInfo(logEntry.FileName);
                        //Create picture and attach the picture to the shape tree
                        P.Picture pic1 = PresentationHelper.CreatePicture(partSlide, logEntry.Position, fileInfo1.DirectoryName, fileInfo1.Name, drarovioRawStyle.Default.Scale, imageParts, reportDetails);
                        slideShapeTree.AppendChild<P.Picture>(pic1);
                        return;
                    }
                case CommonConstants.RawFileFormat.Word:
                case CommonConstants.RawFileFormat.TextBox:
                    {
                        //Note at present msWord and textbox are handled in the same block are they are both pictures

                        //From the file name we may need to explicitly specify where the file is  (FileInfo object i.e. file name + directory info..)
                        //..References made from components in the same RDT can simply use the file name, note this is not robust so would only work
                        //over this known directory relationship
                        //We should ensure that raw file references are always fully file qualified (i.e. "<INAFILE>FullFileName</INAFILE>")
                        //In addition we should do some checking (obviously!!) to ensure that this has happened!
                        FileInfo fileInfo2 = new FileInfo(logEntry.FileName);
                        // Conversion runs only when the source file exists and no first page image
                        // "_1.emf" is beside it yet. Pages left by an earlier conversion are
                        // reused rather than regenerated. With a single & both File.Exists checks
                        // always run.
                        if (File.Exists(logEntry.FileName) & File.Exists(logEntry.FileName + "_1.emf") == false)
                        {
                            OfficeHelper.SaveWordToPictures(msApps, logEntry.FileName, logEntry.FileName, false);
                        }

                        //Each page has been saved as a separate picture, add them in page order
                        int pageNumber = 1;
                        // Page images are named by appending "_N.emf" to the source name, with N
                        // counting from 1. For example "a.docx_1.emf" and "a.docx_2.emf". The loop
                        // stops at the first missing number, so pages after a gap are never added.
                        bool allPagesAdded = false;
                        while (!allPagesAdded)
                        {
                            string pageImageName = logEntry.FileName + "_" + pageNumber + ".emf";
                            FileInfo pageFileInfo = new FileInfo(pageImageName);
                            // Every page is placed at the same logEntry.Position at scale 1,
                            // ignoring the style's Scale.
                            if (File.Exists(pageImageName))
                            {
                                //Create picture and attach the picture to the shape tree
                                P.Picture pic2 = PresentationHelper.CreatePicture(partSlide, logEntry.Position, pageFileInfo.DirectoryName, pageFileInfo.Name, 1, imageParts, reportDetails);
                                slideShapeTree.AppendChild<P.Picture>(pic2);
                                pageNumber++;
                            }
                            else
                            {
                                allPagesAdded = true;
                            }
                        }
                        return;
                    }
                // Excel and PDF files are handed to CreatePicture as they are, at scale 1. No
                // conversion happens in this method.
                case CommonConstants.RawFileFormat.Excel:
                case CommonConstants.RawFileFormat.Pdf:
                    {
                        //Note: Pass in filename only, the upstream render has already made this file name fully qualified
                        FileInfo fileInfo = new FileInfo(logEntry.FileName);

                        //Create picture and attach the picture to the shape tree
                        P.Picture pic3 = PresentationHelper.CreatePicture(partSlide, logEntry.Position, fileInfo.DirectoryName, fileInfo.Name, 1, imageParts, reportDetails);
                        slideShapeTree.AppendChild<P.Picture>(pic3);
                        return;
                    }
                case CommonConstants.RawFileFormat.Powerpoint:
                case CommonConstants.RawFileFormat.Pics:
                    {
                        // This flag is set for every Powerpoint or Pics component, including .pptx
                        // files that add nothing to this slide here.
                        reportDetails.PPTHasPPTImports = true;
                        //Note: Pass in filename only, the upstream render has already made this file name fully qualified

                        FileInfo fileInfo11 = new FileInfo(logEntry.FileName);

                        //.pptx files are handled as an xml injection not as an embedded image
                        if (fileInfo11.Extension != ".pptx")
                        {
                            //Create picture and attach the picture to the shape tree
                            P.Picture pic5 = PresentationHelper.CreatePicture(partSlide, logEntry.Position, fileInfo11.DirectoryName, fileInfo11.Name, 1, imageParts, reportDetails, false, true);
                            slideShapeTree.AppendChild<P.Picture>(pic5);
                        }

                        return;
                    }
                // Visio uses the style's Scale like the image formats. The break has the same
                // effect as return, since nothing follows the switch.
                case CommonConstants.RawFileFormat.Visio:
                    {
                        //Note: Pass in filename only, the upstream render has already made this file name fully qualified
                        FileInfo fileInfo2 = new FileInfo(logEntry.FileName);

                        //Create picture and attach the picture to the shape tree
                        P.Picture pic = PresentationHelper.CreatePicture(partSlide, logEntry.Position, fileInfo2.DirectoryName, fileInfo2.Name, drarovioRawStyle.Default.Scale, imageParts, reportDetails);
                        slideShapeTree.AppendChild<P.Picture>(pic);
                        break;
                    }
            }
        }
    }
}
