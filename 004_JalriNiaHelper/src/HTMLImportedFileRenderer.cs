/*
 * Turns an imported raw file into HTML chunks on the current page of an HTMLReport.
 * RenderImportedFile takes the format from the raw style's file name, downloads the file, adds a
 * TOC bookmark when asked, and dispatches by format. Word, PowerPoint and Excel files are
 * converted through Office automation into EMF metafiles, cached as dot-prefixed files beside the
 * download and cleared when the download reports a change. PDF pages are read as JPEGs from the
 * converter's output folder. Each resulting picture goes through ProcessImage, which sizes it in
 * points, copies it into the report's _files folder and emits the img markup, with cache and
 * conversion work held under the shared lock from ThreadLockHelper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using JalriNia.Domain;
using JalriNia.Settings;
using System.IO;
using JalriNia.SubstitutionVar;
using JalriNia.Utility;
using log4net;
using System.Reflection;
using JalriNia.Domain.RD;
using JalriNia.FTP;
using JalriNia.Helper;
using System.Web.UI.WebControls;
using JalriNia.Helper.OfficeAutomation;
using System.Runtime.InteropServices;
using JalriNia.Domain.Layout;
using JalriNia.PDFConverter;
using System.Drawing;
using System.Drawing.Imaging;

namespace JalriNia.Helper
{
    class HTMLImportedFileRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Handles one raw component. An unknown format stops it with a fatal exception, while
        /// formats the switch does not list are ignored without output; the rawFileChanged flag
        /// from the download is passed to each converter so it knows whether cached output can be
        /// reused.
        /// </summary>
        public static void  RenderImportedFile(HTMLReport htmlReport, DRAROVIOComponent drarovioRawComp, DRAROVIOSection drarovioSection, ReportDetails reportDetails, List<string> resourceCache, TOCEntry tocEntry, bool doneToc, OfficeApps msApps)
        {
            // Check form of import
            DRAROVIORawStyle drarovioRawStyle = (DRAROVIORawStyle) drarovioRawComp.ComponentStyle;
            CommonConstants.RawFileFormat fileFormat = ConfigurationHelper.GetFileFormat(drarovioRawStyle.Default.FileName);

            if (fileFormat == CommonConstants.RawFileFormat.Unknown)
            {
                log.Error("Unknown file format for import:" + drarovioRawStyle.Default.FileName);
                throw new MidalinFatalException("Unknown file format for import:" + drarovioRawStyle.Default.FileName);
            }

            // Get the file
            bool rawFileChanged;
            // DownloadImportFile also sets rawFileChanged, which the converters below treat as the
            // signal to delete their cached output before converting again.
            var rawFilePath = UtilityHelper.DownloadImportFile(reportDetails, drarovioRawStyle.Default.FileName, resourceCache,
                                                       out rawFileChanged);
            // Now need to output TOC element if needed
            StringBuilder sb;
            HTMLChunk chunk;

            // The bookmark chunk is added before any image chunk, so the TOC target precedes the
            // imported content on the page.
            if (!doneToc)
            {
                sb = new StringBuilder();
                sb.Append(HTMLHelper.BookmarkTOC(htmlReport.CurrentHTMLPage(),drarovioRawComp.ComponentStyle.TOCEntry));
                doneToc = true;
                chunk = new HTMLChunk(sb.ToString());
                htmlReport.CurrentHTMLPage().addHTMLChunk(chunk);
            }

            // Obtain preview style images
            switch (fileFormat)
            {
                case CommonConstants.RawFileFormat.Emf:
                case CommonConstants.RawFileFormat.Wmf:
                case CommonConstants.RawFileFormat.Png:
                case CommonConstants.RawFileFormat.Jpg:
                case CommonConstants.RawFileFormat.UnknownImage:
                case CommonConstants.RawFileFormat.Gif:
                    ProcessImage(htmlReport, rawFilePath, fileFormat, drarovioRawStyle, reportDetails, -1, -1, false);
                    break;
                case CommonConstants.RawFileFormat.Doc:
                case CommonConstants.RawFileFormat.Docx:
                    ProcessWordDoc(htmlReport, rawFilePath, drarovioRawStyle, reportDetails, rawFileChanged, msApps, drarovioSection);
                    break;
                case CommonConstants.RawFileFormat.Xls:
                case CommonConstants.RawFileFormat.Xlsx:
                    ProcessXLSDoc(htmlReport, rawFilePath, drarovioRawStyle, reportDetails, rawFileChanged, msApps);
                    break;
                case CommonConstants.RawFileFormat.Ppt:
                case CommonConstants.RawFileFormat.Pptx:
                    // A missing, empty or '*' slide number means every slide. Slide 1 is converted
                    // first, and the total is then read from the first line of rawFilePath +
                    // ".txt" if that file exists.
                    if (drarovioRawStyle.Default.SlideNumber == null || drarovioRawStyle.Default.SlideNumber == "" || drarovioRawStyle.Default.SlideNumber == "*")
                    {
                        //Import ALL slides
                        //Process first slide and get count from the metafiles
                        drarovioRawStyle.Default.SlideNumber = "1";
                        ProcessPPTDoc(htmlReport, rawFilePath, drarovioRawStyle, reportDetails, rawFileChanged, msApps);
                        // Cleared after the first slide so the later calls reuse the cache instead
                        // of deleting what the first call produced.
                        rawFileChanged = false;
                        var fileName = rawFilePath + ".txt";
                        if (File.Exists(fileName))
                        {
                            //Read the total
                            string countLine;
                            using (StreamReader reader = new StreamReader(fileName))
                            {
                                countLine = reader.ReadLine();
                            }
                            int countPages;
                            // A missing file, empty file or non-numeric first line leaves only
                            // slide 1 imported; with a count of 3 the loop converts slides 2 and
                            // 3.
                            var isNumber = Int32.TryParse(countLine, out countPages);
                            if (isNumber)
                            {
                                //Now process others
                                for (int page = 2; page <= countPages; page++)
                                {
                                    drarovioRawStyle.Default.SlideNumber = page.ToString();
                                    ProcessPPTDoc(htmlReport, rawFilePath, drarovioRawStyle, reportDetails, rawFileChanged, msApps);
                                }
                            }

                        }
                    }
                    else
                    {
                        ProcessPPTDoc(htmlReport, rawFilePath, drarovioRawStyle, reportDetails, rawFileChanged, msApps);
                    }
                    break;
                case CommonConstants.RawFileFormat.Pdf:
                    ProcessPDFDoc(htmlReport, rawFilePath, drarovioRawStyle, reportDetails, rawFileChanged);
                    break;
                default:
                    break;
            }


        }
        /// <summary>
        /// Processes the image raw file
        /// </summary>
        /// <param name="rawFilePath">The path to the file</param>
        private static void ProcessImage(HTMLReport htmlReport,string rawFilePath, CommonConstants.RawFileFormat fileFormat, DRAROVIORawStyle drarovioRawStyle, ReportDetails reportDetails, float hRez, float vRez, bool alwaysLeftAlign)
        {
            // hRez and vRez of -1 mean use the resolution stored in the image itself. Callers that
            // rendered a PNG from a metafile pass the EMF's resolution instead, so the PNG is
            // sized as the metafile was; the width and height come out in points and are
            // multiplied by the style's Scale.
            DRAROVIORawDefault def = drarovioRawStyle.Default;
            StringBuilder sb = new StringBuilder();
            double width = 0;
            double height = 0;
            // Calculate width and height in pt
            // If it is an emf or wmf, create a png version
            switch (fileFormat)
            {
                case CommonConstants.RawFileFormat.Emf:
                case CommonConstants.RawFileFormat.Wmf:
                    // The image is built from bytes already read into memory rather than from the
                    // path, inside the shared lock. A C# lock is re-entrant, so callers that
                    // already hold the same lock on this thread do not block here.
                    lock(ThreadLockHelper.Instance.GetGlobalMutex()) {
                        using (Metafile meta = new Metafile(new MemoryStream(File.ReadAllBytes(rawFilePath))))
                        {
                          
                            float temp_hRez = hRez == -1 ? meta.HorizontalResolution : hRez;
                            float temp_vRez = vRez == -1 ? meta.VerticalResolution : vRez;
                            width = MeasureConverter.PixelsToPoints(meta.Width, (double)temp_hRez) * def.Scale;
                            height = MeasureConverter.PixelsToPoints(meta.Height, (double)temp_vRez) * def.Scale;
                            // From here the path names the PNG written beside the metafile, so the
                            // copy and the img tag below use the PNG rather than the EMF or WMF.
                            rawFilePath = rawFilePath.Trim();
                            rawFilePath = Path.ChangeExtension(rawFilePath, ".png");
                            SaveMetafileAsPng(meta, rawFilePath);
                            
                        }
                    }
                    break;
                default:
            
                    lock(ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        using (Bitmap bm = new Bitmap(new MemoryStream(File.ReadAllBytes(rawFilePath))))
                        {
                            float temp_hRez = hRez == -1 ? bm.HorizontalResolution : hRez;
                            float temp_vRez = vRez == -1 ? bm.VerticalResolution : vRez;
                            width = MeasureConverter.PixelsToPoints(bm.Width, (double)temp_hRez) * def.Scale;
                            height = MeasureConverter.PixelsToPoints(bm.Height, (double)temp_vRez) * def.Scale;
                        }
                    }

                    
                    break;
            }

            // Style the image
            string id = "importedFileImageDiv" + htmlReport.CurrentHTMLPage().NextClassId();
            HTMLCSSStyle imageCSS = new HTMLCSSStyle(id);
            imageCSS.Add("width:" + width + "pt");
            imageCSS.Add("height:" + height + "pt");
            // Styles for left and right indents
            double rigthIndent = MeasureConverter.TwipsToPoints(def.RIndTwips);
            string rightInd = "margin-right:" + rigthIndent + "pt";
            imageCSS.Add(rightInd);
            double leftIndent = MeasureConverter.TwipsToPoints(def.LIndTwips);
            string leftInd = "margin-left:" + leftIndent + "pt";
            imageCSS.Add(leftInd);
            // Write the html for the image
            string align;
            // Word and PDF pages pass true and are always left aligned; images, slides and sheets
            // follow the style's Align value.
            if (alwaysLeftAlign)
            {
                align = "left";
            }
            else
            {
                align = HTMLHelper.AlignComponentValue(def.Align);
            }
            // The picture is copied into the report's output folder under _files, and the src is
            // built as a relative URL to that copy.
            FileInfo fi = new FileInfo(rawFilePath);
            string dirName = ConfigurationHelper.GetOutputFolder(reportDetails.ReportId);
            UtilityHelper.CopyFile(fi.DirectoryName, IOHelper.PathCombine(dirName, "/_files/"), fi.Name);
             string imgSrc = HTMLHelper.CheckForLeadingDot(IOHelper.URLCombine("/_files/", fi.Name));
             
            // The outer div carries the alignment and the inner classed div carries the size in
            // points, so the img set to 100% fills exactly that size. The chunk below holds both
            // the markup and the style element content.
            sb.Append(HTMLHelper.DivOpenTag(align));
            sb.Append(HTMLHelper.DivOpenTagWithClass(id));
            sb.Append("<img src=\"" + imgSrc + "\" height=\"100%\" width=\"100%\"/>");
            sb.Append(HTMLHelper.DivCloseTag());
            sb.Append(HTMLHelper.DivCloseTag());
            htmlReport.CurrentHTMLPage().AddImageReference(imgSrc, "raw");
            HTMLChunk chunk = new HTMLChunk(sb.ToString(), imageCSS.CreateStyleElementContent());
            htmlReport.CurrentHTMLPage().addHTMLChunk(chunk);

        }
        private static void ProcessWordDoc(HTMLReport htmlReport, string rawFilePath, DRAROVIORawStyle drarovioRawStyle, ReportDetails reportDetails, bool rawFileChanged, OfficeApps msApps, DRAROVIOSection drarovioSection)
        {
            // The slide number is passed to the Word conversion below. It is first run through
            // variable substitution in the output language, so the cache name also uses the
            // substituted value.
            if (drarovioRawStyle.Default.SlideNumber != null)
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);

            // Usable section area in twips: a 12240 by 15840 page with 1440 on every margin gives
            // a width of 9360 and a height of 12960.
            UInt32 pageWidth = (UInt32)(drarovioSection.PWtTwips - (drarovioSection.LIndTwips + drarovioSection.RIndTwips)); // Total widh less margins in twips
            UInt32 pageHeight = (UInt32)(drarovioSection.PHtTwips - (drarovioSection.TIndTwips + drarovioSection.BIndTwips));  // Total height less in margins in twips

            // Find a unique file name so that caching will work
            FileInfo fi = new FileInfo(rawFilePath);
            // The cache name encodes the source name, the cleaned slide value, the style's left
            // and right indents and the usable page size, so a change to any of these produces a
            // new converted file. The leading dot lets the reset below find it.
            StringBuilder fileName = new StringBuilder(".");
            fileName.Append(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));
            fileName.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            fileName.Append("_L");
            fileName.Append(drarovioRawStyle.Default.LIndTwips.ToString());
            fileName.Append("_R");
            fileName.Append(drarovioRawStyle.Default.RIndTwips.ToString());
            fileName.Append("_H");
            fileName.Append(pageHeight.ToString());
            fileName.Append("_W");
            fileName.Append(pageWidth.ToString());
            fileName.Append("_html.docx");
            string xmlFile = IOHelper.PathCombine(fi.DirectoryName, fileName.ToString());

            // See if the source doc has been updated in which case we cannot use any cached file
            lock(ThreadLockHelper.Instance.GetGlobalMutex()) 
            {
                // When the download changed, files matching a dot plus the source name without
                // extension are deleted; for report.docx the pattern is .report*.*, which covers
                // the cached .docx, .emf and .png output.
                if (rawFileChanged)
                {
                    // Reset the cache
                    string search = "." + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + "*.*";
                    string[] cachedFiles = Directory.GetFiles(fi.DirectoryName, search);
                    foreach (string cachedFile in cachedFiles)
                    {
                        UtilityHelper.DeleteFile(cachedFile);
                    }
                }

                // Check if the xml file already exists
                if (!File.Exists(xmlFile))
                {
                    // Only a missing cached .docx triggers a new Word conversion and the indent
                    // and section rewrite; otherwise the existing file is reused.
                    OfficeHelper.GetWordImportWordMLFile(msApps, rawFilePath, xmlFile, drarovioRawStyle.Default.SlideNumber);
                    WordprocessingHelper.UpdateInsertWithIndentsAndSections(xmlFile, drarovioRawStyle.Default.LIndTwips, drarovioRawStyle.Default.RIndTwips, true, pageWidth, pageHeight);
                }

                // Page pictures are produced only when the first page's PNG is absent; the loop
                // below reads them as xmlFile_1.emf, xmlFile_2.emf and so on.
                if (File.Exists(xmlFile) & !File.Exists(xmlFile + "_1.png"))
                {
                    OfficeHelper.SaveWordToPictures(msApps, xmlFile, xmlFile, false);
                }

                //---------------------------------------
                // Convert files from page 1 to n to .pngs
                //---------------------------------------

                int page = 1;
                // Pages are numbered from 1 and the loop stops at the first missing EMF, so a gap
                // ends the import at that page; with three EMF files in sequence it adds three
                // images.
                bool moreFiles = false;
                while (!moreFiles)
                {
                    string emfFile = xmlFile + "_" + page + ".emf";
                    if (!File.Exists(emfFile))
                    {
                        moreFiles = true;
                    }
                    else
                    {
                        // Convert to png
                        string pngFile = xmlFile + "_" + page + ".png";
                        if (!File.Exists(pngFile))
                        {
                            using (Metafile meta = new Metafile(new MemoryStream(File.ReadAllBytes(emfFile))))
                            {
                                SaveMetafileAsPng(meta, pngFile);
                            }
                        }
                        // Reading the resolution from the EMF makes the PNG's size in points
                        // follow the metafile rather than the bitmap's own resolution.
                        float hRez = -1;
                        float vRez = -1;
                        if (File.Exists(emfFile))
                        {
                            using (Metafile meta = new Metafile(new MemoryStream(File.ReadAllBytes(emfFile))))
                            {
                                vRez = meta.VerticalResolution;
                                hRez = meta.HorizontalResolution;
                            }
                        }
                        // Call image section of this
                        ProcessImage(htmlReport, pngFile, CommonConstants.RawFileFormat.UnknownImage, drarovioRawStyle, reportDetails, hRez, vRez, true);

                        // Bump the page number
                        page++;
                    }
                }
            }
        }

        /// <summary>
        /// Processes the PPt doc raw file
        /// </summary>
        /// <param name="rawFilePath">The path to the file</param>
        private static void ProcessPPTDoc(HTMLReport htmlReport, string rawFilePath, DRAROVIORawStyle drarovioRawStyle, ReportDetails reportDetails, bool rawFileChanged, OfficeApps msApps)
        {

            // Substituted as in ProcessWordDoc before it becomes part of the cache name.
            if (drarovioRawStyle.Default.SlideNumber != null)
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);

            // See if we know how many pages we have
            // The cache will have failed if this file was previously not present
            string textFileName = rawFilePath + ".txt";
            // Without the slide-count text file the cache is treated as stale. This forces the
            // cache reset below and passes true to the PowerPoint conversion.
            if (!File.Exists(textFileName))
            {
                rawFileChanged = true;
            }
            // Find a unique file name so that caching will work
            FileInfo fi = new FileInfo(rawFilePath);
            // The cache name combines the source name, the cleaned slide value and the
            // RetainRelPos, ImportBG and ImportMSlide flags as 1 or 0. For deck.pptx with only
            // RetainRelPos set, the name begins .deck_ and ends _1_0_0, and it is used with both
            // .emf and .pptx.
            StringBuilder fileName = new StringBuilder(".");
            fileName.Append(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));
            fileName.Append("_");
            fileName.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            fileName.Append("_");
            fileName.Append(drarovioRawStyle.Default.RetainRelPos ? "1" : "0");
            fileName.Append("_");
            fileName.Append(drarovioRawStyle.Default.ImportBG ? "1" : "0");
            fileName.Append("_");
            fileName.Append(drarovioRawStyle.Default.ImportMSlide ? "1" : "0");
            string emfFile = IOHelper.PathCombine(fi.DirectoryName, fileName.ToString() + ".emf");
            string rawPptFile = IOHelper.PathCombine(fi.DirectoryName, fileName.ToString() + ".pptx");
            lock(ThreadLockHelper.Instance.GetGlobalMutex()) 
            {
                // See if the source doc has been updated in which case we cannot use any cached file
                if (rawFileChanged)
                {
                    // Reset the cache
                    string search = "." + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + "*.*";
                    string[] cachedFiles = Directory.GetFiles(fi.DirectoryName, search);
                    foreach (string cachedFile in cachedFiles)
                    {
                        UtilityHelper.DeleteFile(cachedFile);
                    }
                }
                // Check if the xml file already exists
                if (!File.Exists(emfFile) || !File.Exists(rawPptFile))
                {
                    // Conversion runs if either the EMF or the extracted .pptx is missing, so both
                    // must be present for the cache to be reused.
                    OfficeHelper.GetPPTImportFile(msApps, rawFilePath, emfFile, rawPptFile, drarovioRawStyle.Default, rawFileChanged);
                }

                // Make sure we have a png version
                string pngFile = Path.ChangeExtension(emfFile, ".png");
                // The PNG sits beside the EMF under the same name and is created only once. If the
                // EMF is missing at this point, File.ReadAllBytes throws.
                if (!File.Exists(pngFile))
                {
                    using (Metafile meta = new Metafile(new MemoryStream(File.ReadAllBytes(emfFile))))
                    {
                        SaveMetafileAsPng(meta, pngFile);
                    }
                }

                if (File.Exists(pngFile))
                {
                    float hRez = -1;
                    float vRez = -1;
                    if (File.Exists(emfFile))
                    {
                        using (Metafile meta = new Metafile(new MemoryStream(File.ReadAllBytes(emfFile))))
                        {
                            vRez = meta.VerticalResolution;
                            hRez = meta.HorizontalResolution;
                        }
                    }
                    // Call image section of this
                    ProcessImage(htmlReport, pngFile, CommonConstants.RawFileFormat.UnknownImage, drarovioRawStyle, reportDetails, hRez, vRez, false);
                }
            }
        }
        /// <summary>
        /// Processes the XLS raw file
        /// </summary>
        /// <param name="rawFilePath">The path to the file</param>
        private static void ProcessXLSDoc(HTMLReport htmlReport, string rawFilePath, DRAROVIORawStyle drarovioRawStyle, ReportDetails reportDetails, bool rawFileChanged, OfficeApps msApps)
        {
            if (drarovioRawStyle.Default.SlideNumber != null)
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);

            // The search name ends in _?.emf, a wildcard for a single character after the last
            // underscore. Directory.GetFiles therefore finds whichever variant an earlier Excel
            // conversion produced, such as one ending _R.emf.
            FileInfo fi = new FileInfo(rawFilePath);
            StringBuilder fileName = new StringBuilder(".");
            fileName.Append(fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length));
            fileName.Append("_");
            fileName.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            fileName.Append("_?.emf");
            string emfFile;
            // See if there is an 'R' file
            // Otherwise use the good old '_' version
            // Check for files and if we are using a file different from the cached one try harder to clean up
            string[] files = Directory.GetFiles(fi.DirectoryName, fileName.ToString());
            // When nothing matches, the wildcard name itself is kept, and the return value of the
            // Excel conversion below replaces it.
            if (files.Length > 0)
            {
                emfFile = IOHelper.PathCombine(fi.DirectoryName, files[0]);
            }
            else
            {
                emfFile = IOHelper.PathCombine(fi.DirectoryName, fileName.ToString());
            }

            // See if the source doc has been updated in which case we cannot use any cached file
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                if (rawFileChanged)
                {
                    // Reset the cache
                    string search = "." + fi.Name.Substring(0, fi.Name.Length - fi.Extension.Length) + "*.*";
                    string[] cachedFiles = Directory.GetFiles(fi.DirectoryName, search);
                    foreach (string cachedFile in cachedFiles)
                    {
                        UtilityHelper.DeleteFile(cachedFile);
                    }
                }
                // File has not yet been processed
                if (!File.Exists(emfFile))
                {
                    emfFile = OfficeHelper.GetXLSImportEMFFile(msApps, rawFilePath, emfFile, drarovioRawStyle.Default);
                }

                // Make sure we have a png version
                string pngFile = Path.ChangeExtension(emfFile, ".png");
                if (!File.Exists(pngFile))
                {
                    using (Metafile meta = new Metafile(new MemoryStream(File.ReadAllBytes(emfFile))))
                    {
                        SaveMetafileAsPng(meta, pngFile);
                    }
                }

                if (File.Exists(pngFile))
                {
                    float hRez = -1;
                    float vRez = -1;
                    if (File.Exists(emfFile))
                    {
                        using (Metafile meta = new Metafile(new MemoryStream(File.ReadAllBytes(emfFile))))
                        {
                            vRez = meta.VerticalResolution;
                            hRez = meta.HorizontalResolution;
                        }
                    }
                    // Tests the character just before .emf. For a name ending _R.emf it is R, so
                    // Scale is cut to three quarters (1.0 becomes 0.75); the new value is written
                    // to the style object, which ProcessImage reads next.
                    if (emfFile.Substring(emfFile.Length - 5, 1) == "R")
                    {
                        // Scale back rendered XLS
                        // Landscape fit to page tends to arrive at 144 dpi
                        drarovioRawStyle.Default.Scale = drarovioRawStyle.Default.Scale * 0.75;
                    }
                    // Call image section of this
                    ProcessImage(htmlReport, pngFile, CommonConstants.RawFileFormat.UnknownImage, drarovioRawStyle, reportDetails, hRez, vRez, false);
                }
            }

        }
        /// <summary>
        /// Processes the PDF raw file
        /// </summary>
        /// <param name="rawFilePath">The path to the file</param>
        private static void ProcessPDFDoc(HTMLReport htmlReport, string rawFilePath, DRAROVIORawStyle drarovioRawStyle, ReportDetails reportDetails, bool rawFileChanged)
        {
            FileInfo fi = new FileInfo(rawFilePath);

            lock(ThreadLockHelper.Instance.GetGlobalMutex()) 
            {
                int pageCount = NeeviaPDFHelper.getInstance().GetPageCount(rawFilePath);

                bool pageCountResult = true;
                // The page expression in SlideNumber is resolved against the PDF's page count. An
                // empty result throws a non-fatal exception whose message depends on
                // pageCountResult: true means the expression matched no pages, false means it was
                // invalid.
                List<int> pageNumbers = UtilityHelper.GetPagesFromExpression(drarovioRawStyle.Default.SlideNumber, pageCount, ref pageCountResult);
                if (pageNumbers.Count == 0)
                {
                    string message;
                    if (pageCountResult)
                    {
                        message = "The page range expression '" + drarovioRawStyle.Default.SlideNumber
                                       + "' returned no pages for the PDF " + fi.Name + ".";
                    }
                    else
                    {
                        message = "The page range expression '" + drarovioRawStyle.Default.SlideNumber
                                       + "' is invalid for the PDF " + fi.Name + ".";
                    }
                    log.Error(message);
                    throw new MidalinNonFatalException(message);
                }
                
                string jpeg4Page = null;
                #region "Getting File Name"
                {
                    // Converter images are named from the source's last write time as a file time,
                    // an underscore and the name before the last dot; page 3 of a.pdf is then that
                    // prefix followed by a3.jpg. A name without a dot makes Substring throw.
                    jpeg4Page = fi.LastWriteTime.ToFileTime() + "_"+ fi.Name.Substring(0, fi.Name.LastIndexOf("."));
                } 
                #endregion
                // Any non-zero result from the converter is treated as failure and stops the
                // component with a non-fatal exception.
                int result = NeeviaPDFHelper.getInstance().SaveDocumentAsImages(rawFilePath, rawFileChanged);

                if (result != 0)
                {
                    string message = "Error while converting the PDF " + fi.Name + " to images.  Please check the logs and the PDF Converter configuration.";
                    log.Error(message);
                    throw new MidalinNonFatalException(message);
                }

                for (int i = 0; i < pageNumbers.Count; i++)
                {
                    
                    // A page number below 1 aborts the import with the same conversion error
                    // message.
                    if (pageNumbers[i] < 1)
                    {
                        string message = "Error while converting the PDF " + fi.Name + " to images.  Please check the logs and the PDF Converter configuration.";
                        log.Error(message);
                        throw new MidalinNonFatalException(message);
                    }

                    // Pages are read from the JPG output folder under the configured path, not
                    // from the download folder, and are sized from each JPEG's own resolution.
                    string pngFilePath = GlobalVariables.Instance.ConfigPath + @"Neevia\JPG\Out\" + jpeg4Page + pageNumbers[i].ToString() + ".jpg";

                    ProcessImage(htmlReport, pngFilePath, CommonConstants.RawFileFormat.Jpg, drarovioRawStyle, reportDetails, -1, -1, true);
                }
            }
        }

        /// <summary>
        /// Draws the metafile into a bitmap of its size and saves that as PNG (libgdiplus cannot
        /// encode a metafile, and opens no backslashed path itself).
        /// </summary>
        private static void SaveMetafileAsPng(Metafile meta, string pngFile)
        {
            // The bitmap takes the metafile's pixel width and height, so the PNG has the pixel
            // size the metafile reports. The file is written through a stream from File.Create,
            // which replaces any existing file at that path.
            using (Bitmap bm = new Bitmap(meta.Width, meta.Height))
            {
                using (Graphics g = Graphics.FromImage(bm))
                {
                    g.DrawImage(meta, 0, 0, meta.Width, meta.Height);
                }
                using (Stream png = File.Create(pngFile))
                {
                    bm.Save(png, ImageFormat.Png);
                }
            }
        }
    }
}
