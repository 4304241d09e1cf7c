/*
 * Places an imported external file on an Excel worksheet as one or more pictures.
 * RenderImportedFile records the component's first row and chooses a handler from the configured
 * file name's format. Word, PowerPoint and Excel files are turned into EMF pictures through Office
 * automation, and PDF pages into JPG files. Converted files are cached beside the download under
 * names that begin with a dot and the source's base name. Every handler passes each picture to
 * ProcessImage under one global lock, and a changed source purges its cached files before they are
 * rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System.IO;
using Word = Microsoft.Office.Interop.Word;
using JalriNia.Domain.RD;
using JalriNia.Domain;
using JalriNia.Utility;
using JalriNia.Settings;
using JalriNia.PDFConverter;
using log4net;
using System.Reflection;
using DocumentFormat.OpenXml.Vml;
using System.Threading;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.SubstitutionVar;


namespace JalriNia.Helper
{
    public static class ExcelImportedFileRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        
        /// <summary>
        /// Renders one Raw component starting at reportDetails.CurrrentXLRow, with an optional
        /// preceding heading before the content and caption after it. imageParts and resourceCache
        /// are passed through to the download and insert helpers. An unrecognised file format
        /// throws MidalinFatalException.
        /// </summary>
        public static void RenderImportedFile(WorksheetPart partWorksheet,
            DRAROVIOComponent drarovioRawComp, ReportDetails reportDetails,
            List<string> resourceCache, Dictionary<string, ImagePart> imageParts,
            OfficeApps msApps)
        {
            // The component style must be a DRAROVIORawStyle; any other style type makes this cast
            // throw InvalidCastException.
            DRAROVIORawStyle rawStyle = (DRAROVIORawStyle)drarovioRawComp.ComponentStyle;
            if (drarovioRawComp.ComponentStyle.PrecedingHeading.Show)
            {
                SpreadsheetHelper.InsertPrecedingHeading(partWorksheet, drarovioRawComp,
                    ((DRAROVIOComponentStyle)rawStyle).PrecedingHeading, reportDetails);
            }

            // The column span is fixed to column 1 because ProcessImage anchors every picture
            // there; the end row is filled in only after the content has been placed.
            drarovioRawComp.XLCompRow1 = reportDetails.CurrrentXLRow;
            drarovioRawComp.XLCompCol1 = 1;
            drarovioRawComp.XLCompCol2 = 1;

            //Download the file to import
            CommonConstants.RawFileFormat fileFormat =
                ConfigurationHelper.GetFileFormat(rawStyle.Default.FileName);
            // The format is judged from the configured file name before any download, so an
            // unsupported name fails without fetching the file.
            if (fileFormat == CommonConstants.RawFileFormat.OTHER)
            {
                log.Error("Unknown file format for import:" + rawStyle.Default.FileName);
                throw new MidalinFatalException("Unknown file format for import:" +
                    rawStyle.Default.FileName);
            }
            bool rawFileChanged;
            // rawFileChanged is handed to each handler, which deletes the cached converted files
            // for this source when it is true.
            string rawFilePath = UtilityHelper.DownloadImportFile(reportDetails
                , rawStyle.Default.FileName, resourceCache, out rawFileChanged);

            switch (fileFormat)
            {
                case CommonConstants.RawFileFormat.JPG:
                case CommonConstants.RawFileFormat.GIF:
                case CommonConstants.RawFileFormat.PNG:
                case CommonConstants.RawFileFormat.BMP:
                case CommonConstants.RawFileFormat.EMF:
                case CommonConstants.RawFileFormat.WMF:
                    ProcessImage(rawFilePath, fileFormat, rawStyle, partWorksheet,
                        reportDetails, imageParts);
                    break;
                case CommonConstants.RawFileFormat.DOC:
                case CommonConstants.RawFileFormat.DOCX:
                    ProcessWordDoc(rawFilePath, rawStyle, imageParts,
                        reportDetails, rawFileChanged, msApps, drarovioRawComp.Section, partWorksheet);
                    break;
                case CommonConstants.RawFileFormat.XLS:
                case CommonConstants.RawFileFormat.XLSX:
                    ProcessXLSDoc(rawFilePath, rawStyle, imageParts,
                            reportDetails, rawFileChanged, msApps, partWorksheet);
                    break;
                case CommonConstants.RawFileFormat.PPT:
                case CommonConstants.RawFileFormat.PPTX:
                    // An empty, missing or all-pages slide number expands to every slide. Slide 1
                    // is rendered first, then the count read from the file beside the download
                    // decides how many more slides follow.
                    if (rawStyle.Default.SlideNumber == null || rawStyle.Default.SlideNumber == ""
                        || rawStyle.Default.SlideNumber == CommonConstants.All_PAGES)
                    {
                        // SlideNumber is written back into the shared style, so after this branch
                        // it holds the last slide number rendered.
                        rawStyle.Default.SlideNumber = "1";
                        ProcessPPTDoc(rawFilePath, rawStyle, imageParts,
                            reportDetails, rawFileChanged, msApps, partWorksheet);
                        // Cleared after the first slide so that later slides reuse the cache
                        // instead of purging the files just produced for slide 1.
                        rawFileChanged = false;
                        //read the number of slides
                        string countFilePath = rawFilePath + ".txt";
                        if (File.Exists(countFilePath))
                        {
                            string countString;
                            using (StreamReader sr = new StreamReader(countFilePath))
                            {
                                countString = sr.ReadLine();
                            }
                            Int32 slideCount;
                            // Example: a count file whose first line is 3 renders slides 2 and 3
                            // after slide 1. A missing file or a non-numeric first line leaves
                            // slide 1 as the only slide rendered.
                            if (Int32.TryParse(countString, out slideCount))
                            {
                                for (int i = 2; i <= slideCount; i++)
                                {
                                    rawStyle.Default.SlideNumber = i.ToString();
                                    ProcessPPTDoc(rawFilePath, rawStyle, imageParts,
                                        reportDetails, rawFileChanged, msApps, partWorksheet);
                                }
                            }

                        }
                    }
                    else
                        ProcessPPTDoc(rawFilePath, rawStyle, imageParts,
                                reportDetails, rawFileChanged, msApps, partWorksheet);
                    break;
                case CommonConstants.RawFileFormat.PDF:
                    ProcessPDFDoc(rawFilePath, rawStyle, imageParts,
                       reportDetails, rawFileChanged, partWorksheet);
                    break;

            }

            // Set to one less than the row counter, so the component's range ends on the row just
            // before the one the next content would use.
            drarovioRawComp.XLCompRow2 = reportDetails.CurrrentXLRow - 1;


            // The caption is skipped only when the no-data message is shown and NoData.HideCp is
            // set; in every other case a visible caption is inserted.
            if ((drarovioRawComp.ComponentStyle.Caption != null) && drarovioRawComp.ComponentStyle.Caption.Show)
            {
                if (!drarovioRawComp.showNoDataMsg || (drarovioRawComp.showNoDataMsg && !drarovioRawComp.ComponentStyle.NoData.HideCp))
                {
                    SpreadsheetHelper.InsertCaption(partWorksheet, drarovioRawComp
                   , drarovioRawComp.ComponentStyle.Caption, reportDetails);
                }
            }
        }

        /// <summary>
        /// Places one picture file at column 1 of the current row. FindImageSize measures the
        /// picture from the file and the style's Scale, in EMUs as the conversion below treats
        /// them.
        /// </summary>
        private static void ProcessImage(string rawFilePath,
          CommonConstants.RawFileFormat fileFormat, DRAROVIORawStyle drarovioRawStyle,
            WorksheetPart partWorksheet, ReportDetails reportDetails,
            Dictionary<string, ImagePart> imageParts)
        {
            DRAROVIORawDefault drarovioRawDefault = drarovioRawStyle.Default;
            FileInfo rawFileInfo = new FileInfo(rawFilePath);
            long imageWidth, imageHeight;
            SpreadsheetHelper.FindImageSize(rawFilePath, fileFormat,
                drarovioRawDefault.Scale,
                out imageWidth, out imageHeight);

            // Columns must precede SheetData in a worksheet. Each call reuses the one element
            // and sets column 1 to this picture's width.
            SheetData sheetData = partWorksheet.Worksheet.GetFirstChild<SheetData>();
            Columns columns = partWorksheet.Worksheet.GetFirstChild<Columns>()
                ?? sheetData.InsertBeforeSelf(new Columns());
            // Only a Column element covering exactly column 1 is reused. A range such as Min 1 to
            // Max 3 is left alone, and a new single-column element is prepended instead.
            Column column = columns.Elements<Column>().FirstOrDefault(c => c.Min != null
                && c.Min.Value == 1 && c.Max != null && c.Max.Value == 1);
            if (column == null)
                column = columns.PrependChild(new Column() { Min = 1, Max = 1 });
            column.CustomWidth = true;
            // The width goes from EMU to points to Excel column-width units. When several pictures
            // land on one sheet, the last one processed decides the width of column 1.
            column.Width = MeasureConverter.PointsToXLColumnWidth(
                         MeasureConverter.EMUToPoints(imageWidth));

            // The picture is anchored at CurrrentXLRow, column 1, and its file is addressed by
            // directory and file name separately.
            SpreadsheetHelper.InsertImage(reportDetails.CurrrentXLRow, 1,
                   imageWidth, imageHeight, rawFileInfo.DirectoryName,
                   rawFileInfo.Name, partWorksheet, sheetData, imageParts, reportDetails, false);
        }

        /// <summary>
        /// Converts a Word document into a cached DOCX fitted to the section's printable area, then
        /// into one EMF picture per page, and places the pages in page order.
        /// </summary>
        private static void ProcessWordDoc(string rawFilePath,
            DRAROVIORawStyle drarovioRawStyle, Dictionary<string, ImagePart> imageParts,
            ReportDetails reportDetails, bool rawFileChanged, OfficeApps msApps,
            DRAROVIOSection drarovioSection, WorksheetPart partWorksheet)
        {
            // The SlideNumber value, which this method also uses for Word pages, is run through
            // variable substitution for the output language, and the result replaces the stored
            // value.
            if (drarovioRawStyle.Default.SlideNumber != null)
            {
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);
            }
            // The printable size is the page size minus both indents. Example: PWtTwips 12240 with
            // LIndTwips and RIndTwips of 1440 each gives 9360 twips.
            uint widthInTwips = (uint)(drarovioSection.PWtTwips -
                 (drarovioSection.LIndTwips + drarovioSection.RIndTwips));
            uint heightInTwips = (uint)(drarovioSection.PHtTwips -
                 (drarovioSection.TIndTwips + drarovioSection.BIndTwips));
            FileInfo rawFileInfo = new FileInfo(rawFilePath);
            // The cache name encodes every setting that shapes the output. Example: report.docx,
            // slide number 2 (if CleanFileName leaves it unchanged), style indents 0 and 0, height
            // 12960 and width 9360 give .report2_L0_R0_H12960_W9360_html.docx. Changing any of
            // these values yields a different cache file.
            StringBuilder fileNm = new StringBuilder(".");
            fileNm.Append(rawFileInfo.Name.Substring(0,
                   rawFileInfo.Name.Length - rawFileInfo.Extension.Length));
            fileNm.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            fileNm.Append("_L"); fileNm.Append(drarovioRawStyle.Default.LIndTwips.ToString());
            fileNm.Append("_R"); fileNm.Append(drarovioRawStyle.Default.RIndTwips.ToString());
            fileNm.Append("_H");
            fileNm.Append(heightInTwips.ToString());
            fileNm.Append("_W");
            fileNm.Append(widthInTwips.ToString());
            fileNm.Append("_html.docx");
            string wordmlFilePath = IOHelper.PathCombine(rawFileInfo.DirectoryName, fileNm.ToString());
            #region Mutex Lock
            // The global lock serialises the purge, the Office conversion and the page scan, so
            // callers that take this lock never convert or delete the same cached files at the
            // same time.
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                if (rawFileChanged)
                {
                    // The pattern is a dot, the base name and any suffix, so every cached file
                    // derived from this source is deleted, whatever settings produced it.
                    string searchString = "." + rawFileInfo.Name.Substring(0,
                        rawFileInfo.Name.Length - rawFileInfo.Extension.Length) + "*.*";
                    string[] files = Directory.GetFiles(rawFileInfo.DirectoryName, searchString);
                    foreach (string fileName in files)
                    {
                        UtilityHelper.DeleteFile(fileName);
                    }
                }
                // The DOCX is built, then re-laid out with the style indents and the printable
                // width and height. This happens only when no cache file with these settings
                // exists.
                if (!File.Exists(wordmlFilePath))
                {
                    OfficeHelper.GetWordImportWordMLFile(msApps, rawFilePath, wordmlFilePath,
                       drarovioRawStyle.Default.SlideNumber);
                    WordprocessingHelper.UpdateInsertWithIndentsAndSections(wordmlFilePath,
                        drarovioRawStyle.Default.LIndTwips, drarovioRawStyle.Default.RIndTwips, true,
                         widthInTwips, heightInTwips);
                }
                FileInfo wordmlFileInfo = new FileInfo(wordmlFilePath);
                // The first page picture serves as the marker that the pages were already
                // exported. Page pictures are named after the DOCX path with _N.emf appended.
                if (File.Exists(wordmlFilePath) & !File.Exists(wordmlFilePath + "_1.emf"))
                {
                    OfficeHelper.SaveWordToPictures(msApps, wordmlFilePath, wordmlFilePath, false);
                }
                int curPage = 1;
                bool fileSearchFinished = false;
                // Pages are read from _1 upward, and the scan stops at the first missing number.
                // Example: _1.emf and _2.emf present with _3.emf absent places two pictures.
                do
                {
                    string pageEmfPath = wordmlFilePath + "_" + curPage + ".emf";
                    if (File.Exists(pageEmfPath))
                    {
                        ProcessImage(pageEmfPath, CommonConstants.RawFileFormat.EMF, drarovioRawStyle,
                             partWorksheet, reportDetails, imageParts);
                        curPage++;
                    }
                    else
                        fileSearchFinished = true;
                } while (!fileSearchFinished);

            }
            #endregion
        }

        /// <summary>
        /// Renders the one slide chosen by SlideNumber as an EMF picture. The cached EMF and PPTX
        /// pair is regenerated when either file is missing.
        /// </summary>
        private static void ProcessPPTDoc(string rawFilePath,
            DRAROVIORawStyle drarovioRawStyle, Dictionary<string, ImagePart> imageParts,
            ReportDetails reportDetails, bool rawFileChanged, OfficeApps msApps,
            WorksheetPart partWorksheet)
        {
            if (drarovioRawStyle.Default.SlideNumber != null)
            {
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);
            }
            // Without the slide-count file the cache is treated as stale. This forces a purge and
            // passes true to the conversion; the change affects only this call.
            string countFilePath = rawFilePath + ".txt";
            if (!File.Exists(countFilePath))
            {
                rawFileChanged = true;
            }

            FileInfo rawFileInfo = new FileInfo(rawFilePath);
            // Example: deck.pptx, slide 3, RetainRelPos true, ImportBG false and ImportMSlide true
            // give .deck_3_1_0_1.emf and .deck_3_1_0_1.pptx, if CleanFileName keeps 3 as is.
            StringBuilder fileNm = new StringBuilder(".");
            fileNm.Append(rawFileInfo.Name.Substring(0,
                   rawFileInfo.Name.Length - rawFileInfo.Extension.Length));
            fileNm.Append("_");
            fileNm.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            fileNm.Append("_");
            fileNm.Append(drarovioRawStyle.Default.RetainRelPos ? "1" : "0");
            fileNm.Append("_");
            fileNm.Append(drarovioRawStyle.Default.ImportBG ? "1" : "0");
            fileNm.Append("_");
            fileNm.Append(drarovioRawStyle.Default.ImportMSlide ? "1" : "0");
            string metafile = IOHelper.PathCombine(rawFileInfo.DirectoryName, fileNm.ToString() + ".emf");
            string nonMetafile = IOHelper.PathCombine(rawFileInfo.DirectoryName, fileNm.ToString() + ".pptx");
            #region Mutex Lock
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                if (rawFileChanged)
                {
                    string searchString = "." + rawFileInfo.Name.Substring(0,
                        rawFileInfo.Name.Length - rawFileInfo.Extension.Length) + "*.*";
                    string[] files = Directory.GetFiles(rawFileInfo.DirectoryName, searchString);
                    foreach (string fileName in files)
                    {
                        UtilityHelper.DeleteFile(fileName);
                    }
                }
                // Both files of the pair must exist for the cache to be reused; if either is
                // missing, both are requested again.
                if (!File.Exists(metafile) || !File.Exists(nonMetafile))
                {
                    OfficeHelper.GetPPTImportFile(msApps, rawFilePath, metafile, nonMetafile, drarovioRawStyle.Default,rawFileChanged);
                }

                // Only the EMF is placed on the sheet. If the conversion did not produce it,
                // nothing is inserted and no error is raised here.
                if (File.Exists(metafile))
                {
                    ProcessImage(metafile, CommonConstants.RawFileFormat.EMF, drarovioRawStyle,
                       partWorksheet, reportDetails, imageParts);
                }
            }
            #endregion
        }

        /// <summary>
        /// Renders an Excel source as one EMF picture. It reuses a cached EMF whose name has any
        /// single character between the slide value and .emf.
        /// </summary>
        private static void ProcessXLSDoc(string rawFilePath,
          DRAROVIORawStyle drarovioRawStyle, Dictionary<string, ImagePart> imageParts,
          ReportDetails reportDetails, bool rawFileChanged, OfficeApps msApps,
            WorksheetPart partWorksheet)
        {
            if (drarovioRawStyle.Default.SlideNumber != null)
            {
                drarovioRawStyle.Default.SlideNumber = Substitute.getOutput(drarovioRawStyle.Default.SlideNumber, reportDetails.OutputLang);
            }
            FileInfo rawFileInfo = new FileInfo(rawFilePath);
            StringBuilder fileNm = new StringBuilder(".");
            fileNm.Append(rawFileInfo.Name.Substring(0,
                   rawFileInfo.Name.Length - rawFileInfo.Extension.Length));
            fileNm.Append("_");
            fileNm.Append(UtilityHelper.CleanFileName(drarovioRawStyle.Default.SlideNumber));
            // For Directory.GetFiles the ? matches one character, so .book_2_R.emf and
            // .book_2_X.emf both match. Without a match, the pattern text itself becomes the
            // target path handed to the converter.
            fileNm.Append("_?.emf");
            //Look for an EMF file with a particular styling
            string emfFilePath;
            // The search runs before the lock and before any purge. If rawFileChanged then deletes
            // the match, the existence check below fails and the EMF is regenerated.
            string[] files = Directory.GetFiles(rawFileInfo.DirectoryName, fileNm.ToString());
            if (files.Length > 0)
                emfFilePath = IOHelper.PathCombine(rawFileInfo.DirectoryName, files[0]);
            else
                emfFilePath = IOHelper.PathCombine(rawFileInfo.DirectoryName, fileNm.ToString());
            #region Mutex Lock
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                if (rawFileChanged)
                {
                    //Delete all files which start with '.'+ filename, ignore extension. i.e.
                    //.myfile.*.*
                    string searchString = "." + rawFileInfo.Name.Substring(0,
                        rawFileInfo.Name.Length - rawFileInfo.Extension.Length) + "*.*";
                    string[] files1 = Directory.GetFiles(rawFileInfo.DirectoryName, searchString);
                    foreach (string fileName in files1)
                    {
                        UtilityHelper.DeleteFile(fileName);
                    }
                }
                if (!File.Exists(emfFilePath))
                {
                    // The converter returns the path it actually wrote, which may differ from the
                    // pattern path passed in, so its result replaces emfFilePath.
                    emfFilePath = OfficeHelper.GetXLSImportEMFFile(msApps, rawFilePath, emfFilePath, drarovioRawStyle.Default);
                }
                if (File.Exists(emfFilePath))
                {
                    // Position Length - 5 is the character just before .emf, the wildcard slot.
                    // When it is R, Scale is multiplied by 0.75, so 1.0 becomes 0.75. The new
                    // value is stored on the style, so a later call with the same style starts
                    // from the reduced scale.
                    if (emfFilePath.Substring(emfFilePath.Length - 5, 1) == "R")
                    {
                        drarovioRawStyle.Default.Scale *= 0.75;
                    }
                    ProcessImage(emfFilePath, CommonConstants.RawFileFormat.EMF, drarovioRawStyle,
                       partWorksheet, reportDetails, imageParts);
                }
            }
            #endregion
        }

        /// <summary>
        /// Converts the whole PDF into JPG pages, then places the pages selected by the SlideNumber
        /// range expression in the order the expression returns them.
        /// </summary>
        private static void ProcessPDFDoc(string rawFilePath,
            DRAROVIORawStyle drarovioRawStyle, Dictionary<string, ImagePart> imageParts,
            ReportDetails reportDetails, bool rawFileChanged,
            WorksheetPart partWorksheet)
        {
            FileInfo rawFileInfo = new FileInfo(rawFilePath);
            #region Mutex Lock
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                //Find the number of pages in the source PDF
                int pageCount = NeeviaPDFHelper.getInstance().GetPageCount(rawFilePath);
                //Get all the page numbers to pick from this PDF
                bool fullySuccess = true;
                // The parser clears fullySuccess when part of the expression is invalid. The flag
                // only changes the error message when no page is selected.
                List<int> pageNos = UtilityHelper.GetPagesFromExpression(
                    drarovioRawStyle.Default.SlideNumber, pageCount, ref fullySuccess);
                // An empty selection throws MidalinNonFatalException, which ProcessComponent
                // catches and writes to the sheet as a warning.
                if (pageNos.Count == 0)
                {
                    string logEntry;
                    if (fullySuccess)
                        logEntry = "The page range expression '" + drarovioRawStyle.Default.SlideNumber + "' returned no pages for the PDF " + rawFileInfo.Name + ".";
                    else
                        logEntry = "The page range expression '" + drarovioRawStyle.Default.SlideNumber + "' is invalid for the PDF " + rawFileInfo.Name + ".";

                    log.Error(logEntry);
                    throw new MidalinNonFatalException(logEntry);
                }
                //Set the file prefix according to the last write time and the file name
                string startFileName = null;
                // The prefix is the file's last write time as a FILETIME number, an underscore and
                // the name up to its last dot. A rewritten PDF therefore maps to new page image
                // names.
                startFileName = rawFileInfo.LastWriteTime.ToFileTime()
                    + "_" + rawFileInfo.Name.Substring(0, rawFileInfo.Name.LastIndexOf("."));

                //Save the selected pages (may be more than one) from the full PDF as images
                int conversionResult = NeeviaPDFHelper.getInstance().SaveDocumentAsImages(
                    rawFilePath, rawFileChanged);
                if (conversionResult != 0)
                {
                    string errorMessage = "Error while converting the PDF " + rawFileInfo.Name +
                        " to images.  Please check the logs and the PDF Converter configuration.";
                    log.Error(errorMessage);
                    throw new MidalinNonFatalException(errorMessage);
                }

                //For images, call the method to create a jpg from the image
                for (int i = 0; i < pageNos.Count; i++)
                {
                    // Page numbers below 1 raise the same conversion error as a failed conversion.
                    if (pageNos[i] < 1)
                    {
                        string errorMessage = "Error while converting the PDF " + rawFileInfo.Name +
                            " to images.  Please check the logs and the PDF Converter configuration.";
                        log.Error(errorMessage);
                        throw new MidalinNonFatalException(errorMessage);
                    }
                    // Page images are read from the JPG output folder under ConfigPath. Example:
                    // annual.pdf and page 4 give the filetime prefix followed by _annual4.jpg.
                    string fileName2 = GlobalVariables.Instance.ConfigPath + "Neevia\\JPG\\Out\\" +
                        startFileName + pageNos[i] + ".jpg";
                    ProcessImage(fileName2, CommonConstants.RawFileFormat.JPG,
                           drarovioRawStyle, partWorksheet,
                           reportDetails, imageParts);
                }
            }
            #endregion
        }
    }
}
