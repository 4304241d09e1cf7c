/*
 * Renders one imported raw file component into a WordprocessingML document that is being built.
 * RenderImportedFile downloads the file, classifies it by the format derived from its file name,
 * and hands it to one handler for each family of formats. Images are measured and placed inline.
 * Word files are converted into cached .docx copies and merged as altChunks. PowerPoint slides and
 * Excel ranges are converted to EMF files and then placed through the image path. PDF pages become
 * either placeholder paragraphs for a later PDF merge or floating JPG images. Converted outputs
 * are cached beside the download under dot-prefixed names that encode the settings they depend on,
 * and the cache is purged when the download reports a change; handlers share the ref doneToc flag,
 * rewrite the component's raw style as they go, and do conversions and GDI+ reads under one global
 * mutex.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using System.Drawing;
using System.Drawing.Imaging;
using System.Reflection;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

using log4net;

using JalriNia.Settings;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using JalriNia.Utility;
using JalriNia.PDFConverter;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.SubstitutionVar;

namespace JalriNia.Helper
{
    public static class WordImportedFileRenderer
    {
        /// <summary>
        /// Logger named after the declaring type, obtained through reflection so the same line
        /// works unchanged in any class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Entry point for one raw component. Only spaceList[0] is used, as the space whose width
        /// drives image alignment. isFirstComp, isLastComp, drarovioSection and isShadow matter
        /// only for PDF imports. doneToc is passed by ref into every handler, and whichever handler
        /// first writes the TC field sets it to true, so the caller sees whether this component's
        /// entry has been placed.
        /// </summary>
        public static void RenderImportedFile(OfficeApps msApps, 
            List<ReportSpace> spaceList, DRAROVIOComponent drarovioRawComp, DRAROVIOSection drarovioSection, WordprocessingHelper.DocumentHolder docHolder,
            ReportDetails reportDetails, List<string> resourceCache, TOCEntry tocEntry, ref bool doneToc,
            CommonConstants.RegionType regType, string hfType, bool isFirstComp, bool isLastComp,
            RenderLogHelper.RenderLog renderLog, bool isShadow)
        {
            // The cast requires the component to carry a raw style; every handler below reads and
            // rewrites this same style object.
            DRAROVIORawStyle drarovioRawStyle = (DRAROVIORawStyle)drarovioRawComp.ComponentStyle;
            // The format comes from the configured file name, not from the downloaded file's
            // contents. An unrecognised name stops the whole render with a fatal exception rather
            // than skipping the component.
            CommonConstants.RawFileFormat fileFormat = ConfigurationHelper.GetFileFormat(drarovioRawStyle.Default.FileName);
            if (fileFormat == CommonConstants.RawFileFormat.UNKNOWN)
            {
                log.Error("Unknown file format for import:" + drarovioRawStyle.Default.FileName);
                throw new MidalinFatalException("Unknown file format for import:" + drarovioRawStyle.Default.FileName);
            }
            bool fileChanged = true;
            // fileChanged comes from the download and controls whether cached conversions get
            // purged.
            string workingFile = UtilityHelper.DownloadImportFile(reportDetails, drarovioRawStyle.Default.FileName,resourceCache, out fileChanged);

            // UNKNOWN cannot reach this switch because it was rejected above, and any format not
            // listed falls to the default branch, which does nothing.
            switch (fileFormat)
            {
                case CommonConstants.RawFileFormat.EMF:
                case CommonConstants.RawFileFormat.WMF:
                case CommonConstants.RawFileFormat.JPG:
                case CommonConstants.RawFileFormat.PNG:
                case CommonConstants.RawFileFormat.GIF:
                case CommonConstants.RawFileFormat.BMP:
                    // Image files are inserted as they are, with imageOnly false so a preceding
                    // heading may be drawn.
                    ProcessImageFile(workingFile, fileFormat, drarovioRawComp, spaceList[0], docHolder, reportDetails,
                        ref doneToc, renderLog, hfType, regType, tocEntry, false, msApps);
                    break;
                case CommonConstants.RawFileFormat.DOC:
                case CommonConstants.RawFileFormat.RTF:
                case CommonConstants.RawFileFormat.DOCX:
                    ProcessWordDoc(fileChanged, msApps, workingFile, drarovioRawComp, docHolder, reportDetails,
                        ref doneToc, renderLog, hfType, regType, tocEntry);
                    break;
                case CommonConstants.RawFileFormat.XLS:
                case CommonConstants.RawFileFormat.XLSX:
                    // Spreadsheets are rendered to an EMF and then placed through the image path,
                    // sized against the first report space.
                    ProcessXLSDoc(fileChanged, msApps, workingFile, drarovioRawComp, docHolder, reportDetails,
                        ref doneToc, renderLog, hfType, spaceList[0], regType, tocEntry);
                    break;
                case CommonConstants.RawFileFormat.PPT:
                case CommonConstants.RawFileFormat.PPTX:
                    //We need to handle the conversion of the PPT in a loop if
                    //the $PPTPageList$ value is in use
                    if (drarovioRawStyle.Default.SlideNumber == null ||
                        drarovioRawStyle.Default.SlideNumber == "" ||
                        drarovioRawStyle.Default.SlideNumber == "*")
                    {
                        // A missing, empty or "*" slide number means every slide. The value is
                        // rewritten to "1" on the shared style, so the first call below renders
                        // slide 1, heading included.
                        drarovioRawStyle.Default.SlideNumber = "1";

                        // The first page alawas gets processed regardless of the 
                        //   $PPTPageList$ value.
                        ProcessPPTDoc(fileChanged, msApps, workingFile, drarovioRawComp, docHolder,
                            reportDetails, ref doneToc, renderLog, hfType, spaceList[0], regType,
                            tocEntry, false);
                        //Prepare to process the other slides    
                        fileChanged = false;  //We need to reset this variable          
                        // The slide count is read from the first line of a text file named after
                        // the working file plus ".txt", for example Deck.pptx.txt. If that file is
                        // absent or its first line is not an integer, only slide 1 is rendered.
                        string ppmFile = workingFile + ".txt";
                        bool gotPageNo = false;
                        int numPages = 0;

                        if (File.Exists(ppmFile))
                        {
                            using (StreamReader sr = new StreamReader(ppmFile))
                            {
                                string buffer = sr.ReadLine();
                                gotPageNo = int.TryParse(buffer, out numPages);
                            }
                        }
                        
                        if (gotPageNo)
                        {
                            //Now loop through the other pages
                            for (int i = 2; i <= numPages; i++)
                            {
                                // Each later slide runs with fileChanged false, so the purge
                                // inside ProcessPPTDoc keeps the outputs already made for earlier
                                // slides. It also runs with imageOnly true, so the preceding
                                // heading is not repeated. After the loop the style keeps the last
                                // slide value that was set.
                                drarovioRawStyle.Default.SlideNumber = i.ToString();
                                ProcessPPTDoc(fileChanged, msApps, workingFile, drarovioRawComp, docHolder,
                                    reportDetails, ref doneToc, renderLog, hfType, spaceList[0], regType,
                                    tocEntry, true);

                            }

                        }
                    }
                    else
                    {
                        // An explicit slide value is passed through as is and renders just that
                        // selection, with its heading.
                        ProcessPPTDoc(fileChanged, msApps, workingFile, drarovioRawComp, docHolder,
                            reportDetails, ref doneToc, renderLog, hfType, spaceList[0], regType,
                            tocEntry, false);

                    }
                    break;
                case CommonConstants.RawFileFormat.PDF:
                    // PDF imports are the only path that needs the section and the first/last
                    // flags, for page sizes and page breaks.
                    ProcessPDFDoc(fileChanged, workingFile, drarovioRawComp, drarovioSection, docHolder,
                        reportDetails, ref doneToc, isFirstComp, isLastComp, renderLog, hfType,
                        isShadow, regType);
                    break;
                case CommonConstants.RawFileFormat.UNKNOWN:
                default:
                    break;
            }
            

        }

        /// <summary>
        /// Places one image file as an inline drawing in a new left-indented paragraph. The size in
        /// EMU is pixel count divided by resolution, times the style's Scale: at the standard
        /// 914,400 EMU per inch, a 960-pixel-wide image at 96 DPI is 10 inches, or 9,144,000 EMU,
        /// and at Scale 0.5 it becomes 4,572,000. Alignment is then folded into a left indent, and
        /// the style is rewritten to left alignment with the measured width, so anything reading
        /// the style afterwards sees the image's real width. The PPT and XLS handlers also route
        /// their EMF outputs through here.
        /// </summary>
        private static void ProcessImageFile(string rawFilePath, 
            CommonConstants.RawFileFormat fileFormat,
            DRAROVIOComponent drarovioRawComp, ReportSpace reportSpace, WordprocessingHelper.DocumentHolder docHolder,
            ReportDetails reportDetails, ref bool doneToc, RenderLogHelper.RenderLog renderLog,
            string hfType, CommonConstants.RegionType regType, TOCEntry tocEntry, bool imageOnly,
            OfficeApps msApps)

        {
            DRAROVIORawStyle drarovioRawStyle = drarovioRawComp.ComponentStyle as DRAROVIORawStyle;
            DRAROVIORawDefault drarovioRawDefault = drarovioRawStyle.Default;

            Double emuWidth = 0;
            Double emuHeight = 0;

            //Set image width and height (read through a stream: GDI+ on Mono takes no backslashed path)
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                // Metafiles and raster images are opened with different GDI+ types. Both report
                // pixels together with separate horizontal and vertical resolutions, so a
                // non-square DPI is honoured.
                switch (fileFormat)
                {
                    case CommonConstants.RawFileFormat.EMF:
                    case CommonConstants.RawFileFormat.WMF:
                        using (Metafile metafile = new Metafile(new MemoryStream(File.ReadAllBytes(rawFilePath))))
                        {
                            emuWidth = MeasureConverter.PixelsToEMU(metafile.Width, metafile.HorizontalResolution) * drarovioRawDefault.Scale;
                            emuHeight = MeasureConverter.PixelsToEMU(metafile.Height, metafile.VerticalResolution) * drarovioRawDefault.Scale;
                        }

                        break;
                    default:
                        using (Image image = new Bitmap(new MemoryStream(File.ReadAllBytes(rawFilePath))))
                        {
                            emuWidth = MeasureConverter.PixelsToEMU(image.Width, image.HorizontalResolution) * drarovioRawDefault.Scale;
                            emuHeight = MeasureConverter.PixelsToEMU(image.Height, image.VerticalResolution) * drarovioRawDefault.Scale;
                        }

                        break;

                }
            }

            //If the file has just been produced from a PPTX with JALVORO legacy settings in the 2010
            //add-in, then we correct the width of any oversize images.
            if (reportDetails.OwningFormat == "PPT2010" && reportDetails.UseJALVOROLegacySettings)
            {
                // Example: a component 7,200 twips wide allows 4,572,000 EMU at 635 EMU per twip.
                // An image of 9,144,000 by 6,858,000 EMU is then scaled by 0.5 to 4,572,000 by
                // 3,429,000, which keeps its aspect ratio. Images narrower than the limit are not
                // enlarged.
                double maxEMUWidth = MeasureConverter.TwipsToEMU(drarovioRawStyle.ComponentActualWidthTwips);
                if (emuWidth > maxEMUWidth)
                {
                    emuHeight = (maxEMUWidth / emuWidth) * emuHeight;
                    emuWidth = maxEMUWidth;
                }
            }

            //Now the width of the image is known we can determine the left indent adjustment required
            //if centering or right aligning.
            double widthAdjust = UtilityHelper.CalculateImageLeftIndent(drarovioRawDefault.Align,
                reportSpace.WidthTwips, MeasureConverter.EMUToTwips(emuWidth),
                drarovioRawDefault.LIndTwips, drarovioRawDefault.RIndTwips);

            //as the adjust for alignment has been performed we need to replace any left or centre
            //alignment with left.
            drarovioRawDefault.Align = "Left";
            // widthAdjust has already been computed from the original alignment, so the alignment
            // can now be overwritten. Reversing these steps would lose centring or right
            // alignment. The style keeps the new width and indent, and the heading width below
            // copies that width.
            drarovioRawStyle.ComponentAlignment = "Left";
            drarovioRawStyle.ComponentActualWidthTwips = MeasureConverter.EMUToTwips(emuWidth);
            drarovioRawStyle.ComponentLIndTwips = widthAdjust;
      
            //Insert a precedding heading if one is defined
            if (!imageOnly && drarovioRawStyle.PrecedingHeading.Show)
            {
                // For Component and Automatic heading types the heading is made exactly as wide as
                // the image; any other type keeps its configured PHWidthTwips.
                switch (drarovioRawStyle.PrecedingHeading.WdType)
                {
                    case "Component":
                    case "Automatic":
                        drarovioRawStyle.PHWidthTwips = drarovioRawStyle.ComponentActualWidthTwips;
                        break;
                }
                Table headingTable = WordprocessingHelper.CreatePrecedingHeading(drarovioRawComp, docHolder, reportDetails, regType, hfType,
                    false, null, renderLog, msApps);

                // The heading table is appended before the image paragraph, so it precedes the
                // image in the body. InsertTable also receives doneToc and may therefore be the
                // one that writes the TC field.
                WordprocessingHelper.InsertTable(docHolder, null, headingTable, null, ref doneToc,
                    tocEntry, renderLog);
            }

            // The indent is written in twips as a string. Justification is always Left here
            // because centring and right alignment were already folded into widthAdjust. The same
            // properties object is also handed to the render log start mark.
            ParagraphProperties paragraphProperties = new WordprocessingHelper.JALVOROParagraphProperties()
            {
                Indentation = new Indentation() { Left = widthAdjust.ToString() },
                Justification = new Justification() { Val = JustificationValues.Left }
            };

            //Draw a render log box around the first page of the import
            if (renderLog != null)
            {
                // Height and width are logged in points, and the recorded path is the file
                // actually placed. For PPT imports this is the EMF, and ProcessPPTDoc may later
                // repoint the entry at the PPTX.
                renderLog.LogComponent(drarovioRawComp, null,
                    MeasureConverter.EMUToPoints(emuHeight),
                    MeasureConverter.EMUToPoints(emuWidth),
                    0, 0, 0, 0, 0, 0, rawFilePath, 1, hfType, regType);
                WordprocessingHelper.InsertRenderLogStartMark(docHolder.Root, renderLog, paragraphProperties);
            }

            Paragraph para = new WordprocessingHelper.JALVOROParagraph()
            {
                ParagraphProperties = paragraphProperties
            };

            Run run = para.AppendChild(new Run());
            uint imageIdxNo;
            run.AppendChild(WordprocessingHelper.CreateInlineDrawing(docHolder,
                emuWidth, emuHeight, rawFilePath, reportDetails, out imageIdxNo, false));

            docHolder.Root.AppendChild(para);

            // If no TC field has been placed for this component yet, it is attached to this image
            // paragraph after the paragraph has been appended to the body.
            if (!doneToc)
            {
                WordprocessingHelper.InsertTCCode(para, drarovioRawStyle.TOCEntry, docHolder);
                doneToc = true;
            }

            // When a tracker exists, it is given the image paragraph.
            if (docHolder.GetTracker() != null && para != null)
                docHolder.GetTracker().Paragraph = para;


            if (renderLog != null)
            {
                WordprocessingHelper.InsertRenderLogEndMark(docHolder.Root, renderLog);
            }
        }

        /// <summary>
        /// Merges a DOC, RTF or DOCX import as an altChunk. The source is converted once into a
        /// dot-prefixed .docx beside it, whose name encodes the slide value and the truncated left
        /// and right indents. For example, Report.docx with a slide value that cleans to 2 and
        /// indents of 144.7 and 0 twips gives .Report_2_L144_R0.docx. A changed indent or slide
        /// value therefore produces a new cached file instead of reusing an old one. When a render
        /// log is active, a second copy sized to the section's printable area is also produced, and
        /// that copy is the file the log records.
        /// </summary>
        private static void ProcessWordDoc(bool fileChanged, OfficeApps msApps, string rawFilePath,
            DRAROVIOComponent drarovioRawComp, WordprocessingHelper.DocumentHolder docHolder,
            ReportDetails reportDetails, ref bool doneToc, RenderLogHelper.RenderLog renderLog,
            string hfType, CommonConstants.RegionType regType, TOCEntry tocEntry)
        {
            DRAROVIORawStyle drarovioRawStyle = drarovioRawComp.ComponentStyle as DRAROVIORawStyle;

            //First we need to get a pargraph to tack the TC fields too.  We will just insert it
            //in a paragraph at the current point in the document. 
            if (!doneToc)
            {
                Paragraph tempPara1 = docHolder.Root.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                WordprocessingHelper.InsertTCCode(tempPara1, drarovioRawStyle.TOCEntry, docHolder);
                doneToc = true;
            }

            if (drarovioRawStyle.Default.SlideNumber != null)
            {
                // Substitution variables in the slide value are resolved for the output language
                // before the value is used in the cache name or passed to the converter. The
                // resolved value is written back to the shared style.
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(
                    drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);
            }

            FileInfo fi = new FileInfo(rawFilePath);

            //create a new imported raw file name..
            StringBuilder sb = new StringBuilder(".");
            sb.Append(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));
            sb.Append("_");
            sb.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            sb.Append("_L");
            // The long cast truncates indents to whole twips, so 144.7 and 144.2 map to the same
            // cached file.
            sb.Append(((long)drarovioRawStyle.Default.LIndTwips).ToString());
            sb.Append("_R");
            sb.Append(((long)drarovioRawStyle.Default.RIndTwips).ToString());
            sb.Append(".docx");
            string newRawFileName = IOHelper.PathCombine(fi.DirectoryName, sb.ToString());

            //Set up the variables required for the render log version
            uint pRenderLogWidth = 0;
            uint pRenderLogHeight = 0;
            string rawRenderLogFileName = null;
            if (renderLog != null)
            {
                //Set up the replacement values for the render log file
                DRAROVIOSection drarovioSection = drarovioRawComp.Section;
                // The printable area is page size less margins: for example, 12,240 twips wide
                // with 1,440 on each side gives 9,360. These dimensions go into the render log
                // file name and to that copy's update step, so a different page setup produces a
                // separate copy.
                pRenderLogWidth = (uint)(drarovioSection.PWtTwips - (drarovioSection.LIndTwips + drarovioSection.RIndTwips));
                pRenderLogHeight = (uint)(drarovioSection.PHtTwips - (drarovioSection.TIndTwips + drarovioSection.BIndTwips));

                sb = new StringBuilder(".");
                sb.Append(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));
                sb.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
                sb.Append("_L");
                sb.Append(((long)drarovioRawStyle.Default.LIndTwips).ToString());
                sb.Append("_R");
                sb.Append(((long)drarovioRawStyle.Default.RIndTwips).ToString());
                sb.Append("_H");
                sb.Append(pRenderLogHeight.ToString());
                sb.Append("_W");
                sb.Append(pRenderLogWidth.ToString());
                sb.Append("_html.docx");
                rawRenderLogFileName = IOHelper.PathCombine(fi.DirectoryName, sb.ToString());
            }

            // Purge, conversion and insertion all run under the global mutex, so two components
            // cannot convert into or delete from this cache at the same time.
            lock(ThreadLockHelper.Instance.GetGlobalMutex())
            {

                if (fileChanged)
                {
                    //Get all the files with this import name and delete them as the rev of the doc
                    //has changed.  Note this does mean that the doc will always need to the be regenerated in 
                    //this scenario.
                    string filter =
                        "." + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + "*.*";
                    // For Report.docx the filter is ".Report*.*". It matches the cached
                    // conversions, including the render log copy, so after a change both are
                    // rebuilt below.
                    string[] filesToDelete = Directory.GetFiles(fi.DirectoryName, filter);
                    foreach (string file in filesToDelete)
                    {
                        UtilityHelper.DeleteFile(file);
                    }
                }

                //Do not import the file again if it already exists.  This is safe since any file changes
                //that effect rendering are reflected in the cache key.
                if (!File.Exists(newRawFileName))
                {
                    // Indents and sections are updated only right after a fresh conversion, so a
                    // cached file is not re-indented on later runs.
                    OfficeHelper.GetWordImportWordMLFile(msApps, rawFilePath, newRawFileName, drarovioRawStyle.Default.SlideNumber);
                    WordprocessingHelper.UpdateInsertWithIndentsAndSections(newRawFileName, drarovioRawStyle.Default.LIndTwips, drarovioRawStyle.Default.RIndTwips,
                        false, 0, 0);
                }

                //Do not import the file again if it already exists
                if (renderLog != null)
                {
                    if (!File.Exists(rawRenderLogFileName))
                    {
                        // The render log copy is converted the same way, but its update step
                        // receives true plus the printable width and height.
                        OfficeHelper.GetWordImportWordMLFile(msApps, rawFilePath, rawRenderLogFileName, drarovioRawStyle.Default.SlideNumber);
                        WordprocessingHelper.UpdateInsertWithIndentsAndSections(rawRenderLogFileName, drarovioRawStyle.Default.LIndTwips, drarovioRawStyle.Default.RIndTwips,
                             true, pRenderLogWidth, pRenderLogHeight);
                    }
                }

                //Insert a precedding heading if one is defined
                if (drarovioRawStyle.PrecedingHeading.Show)
                {
                    // The heading goes in before the chunk, while still inside the lock.
                    Table headingTable = WordprocessingHelper.CreatePrecedingHeading(drarovioRawComp, docHolder, reportDetails, regType, hfType,
                        false, null, renderLog, msApps);

                    WordprocessingHelper.InsertTable(docHolder, null, headingTable, null, ref doneToc,
                        tocEntry, renderLog);
                }

                //Start the render log annotation
                if (renderLog != null)
                {
                    // Height is passed as -1, and width and left indent are taken from the style.
                    // The logged file is the render log copy, not the chunk inserted below.
                    renderLog.LogComponent(drarovioRawComp, null, -1, drarovioRawStyle.ComponentActualWidthTwips, drarovioRawStyle.Default.LIndTwips,
                        0, 0, 0, 0, 0, rawRenderLogFileName, 1, hfType, regType);
                    WordprocessingHelper.InsertRenderLogStartMark(docHolder.Root, renderLog);
                }

                // If the conversion produced no file, no chunk is inserted, but any heading and
                // the render log marks are still written.
                if (File.Exists(newRawFileName))
                {
                    // InsertChunk is given the main document part so the converted file can be
                    // attached to it. The returned altChunk element is appended at the current end
                    // of the body.
                    AltChunk tmpAc1 = WordprocessingHelper.InsertChunk(newRawFileName,
                docHolder.PartRoot, AlternativeFormatImportPartType.WordprocessingML,
                        reportDetails);
                    docHolder.Root.AppendChild(tmpAc1);
                }
                if (renderLog != null)
                {
                    WordprocessingHelper.InsertRenderLogEndMark(docHolder.Root, renderLog);
                }
            }
        }

        /// <summary>
        /// Renders one slide of a presentation as an EMF image through ProcessImageFile. The cache
        /// name encodes the resolved slide value and the RetainRelPos, ImportBG and ImportMSlide
        /// flags as 1 or 0. For example, Deck.pptx at slide 3 with the first and last flags set
        /// gives .Deck_3_1_0_1.emf and .Deck_3_1_0_1.pptx. One converter call produces both files,
        /// and they are reused while both exist. When a render log is active, the last log entry is
        /// repointed at the PPTX.
        /// </summary>
        private static void ProcessPPTDoc(bool fileChanged, OfficeApps msApps, string rawFilePath,
            DRAROVIOComponent drarovioRawComp, WordprocessingHelper.DocumentHolder docHolder,
            ReportDetails reportDetails, ref bool doneToc, RenderLogHelper.RenderLog renderLog,
            string hfType, ReportSpace reportSpace, CommonConstants.RegionType regType, TOCEntry tocEntry, bool imageOnly)
        {
            DRAROVIORawStyle drarovioRawStyle = drarovioRawComp.ComponentStyle as DRAROVIORawStyle;

            //First we need to get a pargraph to tack the TC fields too.  We will just insert it
            //in a paragraph at the current point in the document
            if (!doneToc)
            {
                Paragraph tempPara1 = docHolder.Root.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                WordprocessingHelper.InsertTCCode(tempPara1, drarovioRawStyle.TOCEntry, docHolder);
                doneToc = true;
            }

            // If the companion .txt file beside the source is missing, the cache is treated as
            // stale: it is purged and the converter receives fileChanged as true.
            string tempFileName = rawFilePath + ".txt";
            if (!File.Exists(tempFileName))
            {
                fileChanged = true;
            }

            if (drarovioRawStyle.Default.SlideNumber != null)
            {
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(
                    drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);
            }

            //Create the imported image raw file name.
            FileInfo fi = new FileInfo(rawFilePath);
            StringBuilder sb = new StringBuilder(".");
            sb.Append(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));
            sb.Append("_");
            sb.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            sb.Append("_");
            sb.Append((drarovioRawStyle.Default.RetainRelPos ? "1" : "0"));
            sb.Append("_");
            sb.Append((drarovioRawStyle.Default.ImportBG ? "1" : "0"));
            sb.Append("_");
            sb.Append((drarovioRawStyle.Default.ImportMSlide ? "1" : "0"));
            string emfFile = IOHelper.PathCombine(fi.DirectoryName, sb.ToString() + ".emf");
            string pptxFile = IOHelper.PathCombine(fi.DirectoryName, sb.ToString() + ".pptx");


            //Get the PPT export to image
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {

                // Because fileChanged may have been forced true above, the ".Deck*.*" filter
                // removes cached outputs for every slide of this presentation, not just the
                // current one.
                if (fileChanged)
                {
                    //Get all the files with this import name and delete them as the rev of the doc
                    //has changed.  Note this does mean that the doc will always need to the be regenerated in 
                    //this scenario.
                    string filter =
                        "." + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + "*.*";
                    string[] filesToDelete = Directory.GetFiles(fi.DirectoryName, filter);
                    foreach (string file in filesToDelete)
                    {
                        UtilityHelper.DeleteFile(file);
                    }
                }

                // If either output is missing, a new conversion of both is requested. The
                // converter receives the whole raw default, which covers the slide value and all
                // three flags.
                if (!File.Exists(emfFile) || !File.Exists(pptxFile))
                {
                    OfficeHelper.GetPPTImportFile(msApps, rawFilePath, emfFile, pptxFile,
                        drarovioRawStyle.Default, fileChanged);
                }

                //Add it to the doc if it was converted
                if (File.Exists(emfFile))
                    ProcessImageFile(emfFile, CommonConstants.RawFileFormat.EMF,
                        drarovioRawComp, reportSpace, docHolder, reportDetails, ref doneToc, renderLog, hfType, regType, tocEntry,
                        imageOnly, msApps);

                //Add a render log entry to tell the caller to switch the file name
                if (renderLog != null &&
                    File.Exists(pptxFile) &&
                    ConfigurationHelper.GetGlobalValue("UseAltPPTImports", "0") == "0")
                {
                    // When the EMF was inserted, the last entry is the one ProcessImageFile just
                    // logged for it. Its file becomes the PPTX and it is flagged as a PPT import.
                    // If the global setting UseAltPPTImports is anything other than "0", the entry
                    // keeps the EMF.
                    RenderLogHelper.RenderLogEntry rentry = renderLog.GetLastEntry();
                    rentry.FileName = pptxFile;
                    rentry.IsPPTImport = true;
                }

            }
        }

        /// <summary>
        /// Renders a spreadsheet selection, named by the slide value, as an EMF and places it
        /// through ProcessImageFile. Cached files are looked up with a one-character wildcard, for
        /// example .Book_Sheet1_?.emf, because the character before .emf varies and the converter
        /// returns the name it actually wrote.
        /// </summary>
        private static void ProcessXLSDoc(bool fileChanged, OfficeApps msApps, string rawFilePath,
            DRAROVIOComponent drarovioRawComp, WordprocessingHelper.DocumentHolder docHolder,
            ReportDetails reportDetails, ref bool doneToc, RenderLogHelper.RenderLog renderLog,
            string hfType, ReportSpace reportSpace, CommonConstants.RegionType regType, TOCEntry tocEntry)
        {

            DRAROVIORawStyle drarovioRawStyle = drarovioRawComp.ComponentStyle as DRAROVIORawStyle;

            //First we need to get a pargraph to tack the TC fields too.  We will just insert it
            //in a paragraph at the current point in the document
            if (!doneToc)
            {
                Paragraph tempPara1 = docHolder.Root.AppendChild(WordprocessingHelper.GetInvisibleParagraph());
                WordprocessingHelper.InsertTCCode(tempPara1, drarovioRawStyle.TOCEntry, docHolder);
                doneToc = true;
            }

            // Check for variables in the slide Number.
            if (drarovioRawStyle.Default.SlideNumber != null)
            {
                // As in the other handlers, the resolved slide value replaces the one on the
                // shared style.
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(
                    drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);
            }


            //Create the imported image raw file name.
            FileInfo fi = new FileInfo(rawFilePath);
            StringBuilder sb = new StringBuilder(".");
            sb.Append(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));
            sb.Append("_");
            sb.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            sb.Append("_?.emf");

            string emfFile;
            // Directory.GetFiles treats ? as any single character. The first match, in whatever
            // order the file system returns, is used.
            string[] ef1 = Directory.GetFiles(fi.DirectoryName, sb.ToString());
            if (ef1.Length > 0)
            {
                emfFile = IOHelper.PathCombine(fi.DirectoryName, ef1[0]);
            }
            else
            {
                // With no match, emfFile holds the pattern itself, which File.Exists below does
                // not find. The converter therefore runs, and its returned path replaces the
                // pattern.
                emfFile = IOHelper.PathCombine(fi.DirectoryName, sb.ToString());
            }

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                if (fileChanged)
                {
                    //Get all the files with this import name and delete them as the rev of the doc
                    //has changed.  Note this does mean that the doc will always need to the be regenerated in 
                    //this scenario.
                    string filter =
                        "." + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + "*.*";
                    string[] filesToDelete = Directory.GetFiles(fi.DirectoryName, filter);
                    foreach (string file in filesToDelete)
                    {
                        UtilityHelper.DeleteFile(file);
                    }
                }


                // The lookup above ran before the purge, so a cached file it found may just have
                // been deleted. In that case this check fails and a new conversion is made.
                if (!File.Exists(emfFile))
                {

                    emfFile = OfficeHelper.GetXLSImportEMFFile(msApps, rawFilePath, emfFile,
                        drarovioRawStyle.Default);
                }

                if (File.Exists(emfFile))
                {
                    // This reads the character just before ".emf". For .Book_Sheet1_R.emf, which
                    // has length 18, index 13 is R. In that case Scale is multiplied by 0.75 on
                    // the shared style, so a Scale of 1.0 becomes 0.75 for this placement and for
                    // anything later that reads the same style.
                    if (emfFile.Substring(emfFile.Length - 5, 1) == "R")
                    {
                        drarovioRawStyle.Default.Scale *= 0.75;
                    }
                    ProcessImageFile(emfFile, CommonConstants.RawFileFormat.EMF,
                        drarovioRawComp, reportSpace, docHolder, reportDetails, ref doneToc, renderLog, hfType, regType, tocEntry,
                        false, msApps);
                }
            }
        }

        /// <summary>
        /// Imports selected pages of a PDF. The slide value is a page range expression, optionally
        /// prefixed with F, evaluated against the page count. For PDF final output, each page
        /// becomes a tagged placeholder paragraph plus a page map entry, which a later merge
        /// replaces with the real page. For other outputs the PDF is rendered to JPG images, and
        /// each page is placed as a floating drawing. Page breaks separate pages and components,
        /// and the first paragraph produced receives the TC field and the tracker.
        /// </summary>
        private static void ProcessPDFDoc(bool fileChanged, string rawFilePath,
            DRAROVIOComponent drarovioRawComp, DRAROVIOSection drarovioSection, WordprocessingHelper.DocumentHolder docHolder,
            ReportDetails reportDetails, ref bool doneToc, bool isFirstComp, bool isLastComp,
            RenderLogHelper.RenderLog renderLog, string hfType, bool isShadow,
            CommonConstants.RegionType regType)
        {
            DRAROVIORawStyle drarovioRawStyle = drarovioRawComp.ComponentStyle as DRAROVIORawStyle;
            FileInfo fi = new FileInfo(rawFilePath);
            Paragraph tpara = null;

            //Make sure that two Neevia conversions are not launched at the same time.
            //Also Neevia seems to fail if two documents with the same name are started at the
            //same time.
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {

                //Determine the number of pages in the PDF
                int pdfPageCnt = NeeviaPDFHelper.getInstance().GetPageCount(rawFilePath);

                //Determine if we have an import specification.
                bool validImportSpec = true;
                bool overlay = false;
                // A leading F is removed and turns overlay on; for "F2" the expression becomes
                // "2". The stripped value is written back to the style, so the prefix is consumed
                // by this call.
                if (drarovioRawStyle.Default.SlideNumber.StartsWith("F"))
                {
                    drarovioRawStyle.Default.SlideNumber = drarovioRawStyle.Default.SlideNumber.Remove(0, 1);
                    overlay = true;
                }
                List<int> importPages = UtilityHelper.GetPagesFromExpression(
                    drarovioRawStyle.Default.SlideNumber, pdfPageCnt, ref validImportSpec);

                // An empty page list stops the import with a non-fatal exception. When
                // validImportSpec has been cleared the message calls the expression invalid;
                // otherwise it says the expression matched no pages.
                if (importPages.Count == 0)
                {
                    string err;
                    if (validImportSpec)
                    {
                        err = "The page range expression '" + drarovioRawStyle.Default.SlideNumber +
                            "' returned no pages for the PDF " + fi.Name + ".";
                    }
                    else
                    {
                        err = "The page range expression '" + drarovioRawStyle.Default.SlideNumber +
                            "' is invalid for the PDF " + fi.Name + ".";
                    }
                    log.Warn(err);
                    throw new MidalinNonFatalException(err);
                }

                //Determine the creation date and time of the PDF file (not the target).  Create a name for
                //the PDF convert target. Convert the PDF to a JPG image.  This is not required for the PDF output.
                string tempImageFileNamePart1 = null;
                if (reportDetails.FinalOutputFormat != "PDF")
                {
                    // The JPG base name joins the source's last write time, as a file time, with
                    // its name minus extension. For Spec.pdf it is "<filetime>_Spec", and page 3
                    // is later read from "<filetime>_Spec3.jpg". A file rewritten later therefore
                    // gets a different base name.
                    tempImageFileNamePart1 = fi.LastWriteTime.ToFileTime() + "_" + fi.Name.Substring(0, fi.Name.LastIndexOf("."));

                    // The document is converted once, before the page loop. Any nonzero return
                    // code abandons the import with a non-fatal exception.
                    int tempImageCreateRC = NeeviaPDFHelper.getInstance().SaveDocumentAsImages(rawFilePath, fileChanged);

                    //If we get a non N.O.K. RC then there has been an issue with the conversion.  Bail
                    if (tempImageCreateRC != 0)
                    {
                        string msg = "Error while converting the PDF " + fi.Name +
                            " to images.  Please check the logs and the PDF Converter configuration.";
                        log.Error(msg);
                        throw new MidalinNonFatalException(msg);
                    }
                }

                for (int i = 0; i < importPages.Count; i++)
                {

                    //Add a page break as required.  This can occur even if the import spec has defined a subset of pages.
                    if (i != 0 || !isFirstComp)
                    {
                        // A break goes before every page except the first page of the first
                        // component. It is skipped when the body already ends with a paragraph
                        // whose single run holds exactly one Break of page type, so an existing
                        // break is not doubled into a blank page.
                        bool needsBreak = true;
                        OpenXmlElement oe1 = docHolder.Root.LastChild;
                        if (oe1 != null && oe1 is Paragraph && oe1.Elements<Run>().Count() == 1 &&
                                oe1.Elements<Run>().First().Elements<DocumentFormat.OpenXml.Wordprocessing.Break>().Count() == 1 &&
                                oe1.Elements<Run>().First().Elements<DocumentFormat.OpenXml.Wordprocessing.Break>().First().Type == BreakValues.Page)
                        {
                            needsBreak = false;
                        }

                        if (needsBreak)
                        {
                            docHolder.Root.AppendChild(WordprocessingHelper.CreatePageOrColumnBreak(1, false));
                        }
                    }

                    //Don't import the file if the page number is an invalid page
                    if (importPages[i] < 1)
                    {
                        // A page number below 1 is taken as a page missing from the PDF, and its
                        // negation is reported, so -7 reads as page 7. The import stops there, but
                        // breaks and pages already appended stay in the body.
                        string err = "Page number " + (importPages[i] * -1) + " does not exist in PDF file " + fi.Name + ".";
                        log.Warn(err);
                        throw new MidalinNonFatalException(err);
                    }

                    switch (reportDetails.FinalOutputFormat)
                    {
                        case ("PDF"):
                            Paragraph tempPara;
                            if (!isShadow)
                            {
                                // The tag embeds the report's unique id and opens a visible
                                // placeholder paragraph. The same tag and text are recorded in the
                                // page map together with the file, page, left and top indents,
                                // scale and section height.
                                string uniqueTag = "###PDF" + reportDetails.GetUId() + "###";
                                string tempComment = uniqueTag + ": Page will be replaced by PDF Merge for file " +
                                    fi.Name + " page " + importPages[i];
                                if (overlay)
                                {
                                    reportDetails.RDOStyle.AddPDFPageMapFull(uniqueTag, tempComment, fi.FullName, importPages[i], drarovioRawStyle.Default.LIndTwips,
                                        drarovioRawStyle.Default.TIndTwips, drarovioRawStyle.Default.Scale, drarovioSection.PHtTwips, drarovioSection.PHtTwips);
                                }
                                else
                                {
                                    reportDetails.RDOStyle.AddPDFPageMapOverlay(uniqueTag, tempComment, fi.FullName, importPages[i], drarovioRawStyle.Default.LIndTwips,
                                        drarovioRawStyle.Default.TIndTwips, drarovioRawStyle.Default.Scale, drarovioSection.PHtTwips, drarovioSection.PHtTwips);
                                }
                                tempPara = docHolder.Root.AppendChild(WordprocessingHelper.CreateTextParagraph(tempComment, "20"));
                            }
                            else
                            {
                                // Shadow renders write only an untagged placeholder with the same
                                // wording and add no page map entry.
                                tempPara = docHolder.Root.AppendChild(WordprocessingHelper.CreateTextParagraph(
                                    "Page will be replaced by PDF Merge for file " + fi.Name + " page " + importPages[i], "20"));
                            }

                            //Capture the first paragraph for tracker 
                            if (tpara == null)
                                tpara = tempPara;
                            break;
                        default:

                            //Check for HF Components and log error
                            if (drarovioSection.hasHeaderFooterComponents  )
                            {

                                // Header or footer components in the section do not stop the
                                // import; an error is attached to the component instead. When
                                // VerboseErrorMessages is "0" the error is generic and
                                // time-stamped; otherwise, including the default "1", it is
                                // descriptive.
                                if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0"))
                                {
                                    drarovioRawComp.AddNewError("PDF import error " + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]"));
                                }
                                else
                                {
                                    drarovioRawComp.AddNewError("There are components in the header and/or footer behind this PDF import");
                                }
                            }

                            //Full page import
                            if (overlay)
                            {
                                // A full-page overlay sits at the top left at natural size. These
                                // values are written to the shared style, so later pages in this
                                // loop also use them.
                                drarovioRawStyle.Default.LIndTwips = 0;
                                drarovioRawStyle.Default.TIndTwips = 0;
                                drarovioRawStyle.Default.Scale = 1.0;
                            }


                            //Get the dimentions of the jpeg
                            long widthEmu = 0; 
                            long heightEmu = 0; 
                            // The left and top indents become the drawing's offsets in EMU; for
                            // example, 1,440 twips gives 914,400.
                            long leftEmu = (long)MeasureConverter.TwipsToEMU(drarovioRawStyle.Default.LIndTwips);
                            long topEmu = (long)MeasureConverter.TwipsToEMU(drarovioRawStyle.Default.TIndTwips);
                            // The path is built from the configured root with Windows separators,
                            // the base name and the page number. The image must already exist from
                            // the conversion above, or File.ReadAllBytes throws.
                            string rsFile = GlobalVariables.Instance.ConfigPath + @"Neevia\JPG\Out\" +
                                tempImageFileNamePart1 + importPages[i] + ".jpg";

                            lock (ThreadLockHelper.Instance.GetGlobalMutex())
                            {
                                using (Image importImg = new Bitmap(new MemoryStream(File.ReadAllBytes(rsFile))))
                                {
                                    // Size follows the same pixel and resolution rule as
                                    // ProcessImageFile, multiplied by Scale and truncated to whole
                                    // EMU.
                                    widthEmu = (long)(MeasureConverter.PixelsToEMU(importImg.Width, importImg.HorizontalResolution) * drarovioRawStyle.Default.Scale);
                                    heightEmu = (long)(MeasureConverter.PixelsToEMU(importImg.Height, importImg.VerticalResolution) * drarovioRawStyle.Default.Scale);
                                }
                            }

                            //Draw a render log box around the page of the import
                            if (renderLog != null)
                            {
                                // Unlike the image path, this entry logs the left and top indents,
                                // then height and width in twips.
                                renderLog.LogComponent(drarovioRawComp, null,
                                    drarovioRawStyle.Default.LIndTwips,
                                    drarovioRawStyle.Default.TIndTwips,
                                    MeasureConverter.EMUToTwips(heightEmu),
                                    MeasureConverter.EMUToTwips(widthEmu),
                                    0, 0, 0, 0, 0, 0, rsFile, 1, hfType, regType);
                                WordprocessingHelper.InsertRenderLogStartMark(docHolder.Root, renderLog);
                            }

                            //Add it to the Word document
                            Paragraph para = new WordprocessingHelper.JALVOROParagraph();
                            Run run = para.AppendChild(new Run());
                            // The page image floats at the computed offsets, so it is positioned
                            // by offset rather than by text flow.
                            run.AppendChild(WordprocessingHelper.CreateFloatingDrawing(docHolder,
                                widthEmu, heightEmu, leftEmu, topEmu, rsFile, reportDetails));
                            docHolder.Root.AppendChild(para);

                            //Capture the first paragraph for tracker        
                            if (tpara == null)
                                tpara = para;

                            break;

                    }

                }
            }



            //Add a page or col break at the end of the imported range if requested. Do not add a break if
            //this is the last component on the page.
            if (!isLastComp)
            {
                // This break is appended after the mutex is released, for placeholder and image
                // output alike.
                docHolder.Root.AppendChild(WordprocessingHelper.CreatePageOrColumnBreak(1, false));
            }

            //Make sure TCs get inserted.  Set the TOC entry to the first paragraph
            if (!doneToc)
            {
                // tpara is the first placeholder or image paragraph created, because both branches
                // set it on the first loop pass. The TC field therefore lands on the import's
                // first page.
                WordprocessingHelper.InsertTCCode(tpara, drarovioRawStyle.TOCEntry, docHolder);
                doneToc = true;
            }


            // When a tracker exists, it is given the first paragraph of the import rather than the
            // last.
            if (docHolder.GetTracker() != null && tpara != null)
                docHolder.GetTracker().Paragraph = tpara;
        }
    }
}
