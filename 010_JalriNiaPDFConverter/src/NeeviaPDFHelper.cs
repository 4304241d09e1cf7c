/*
 * Drives the Neevia document converter to turn documents into PDF, PostScript, PNG thumbnails or
 * JPG page images, and to rebuild a master PDF from pages of other PDFs. The format-specific
 * conversions go through ConvertDocument, which clears stale files, submits the input to a
 * per-format In folder under the configured path, polls for the result, and then moves it next to
 * the input. MergePDFPages splits PDFs into one-page files named "<name>-N.pdf", caches imported
 * splits under a last-write-time prefix, and joins the pages with a '+'-separated merge string.
 * MergePDFPages3 extracts page ranges instead, and MergePDFPages2 stamps source pages onto the
 * master in place. One shared instance is reached through getInstance, and image conversion is
 * serialized by a lock on that instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Neevia;
using JalriNia.Utility;
using log4net;
using System.Threading;
using JalriNia.Settings;
using JalriNia.Helper;
using System.IO;
using JalriNia.Domain.Layout;
using JalriNia.Domain;
using System.Reflection;

namespace JalriNia.PDFConverter
{
    /// <summary>
    /// Converter objects are created per call and never stored on the instance. The only state
    /// shared between callers is the singleton itself and its lock objects.
    /// </summary>
    public class NeeviaPDFHelper:IDisposable
    {
        private bool disposed = false;
        /// <summary>
        /// Dispose off the Unmanaged Objects that are created from this 
        /// Component in the protected method.
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // The flag is set only once. Later calls, from either Dispose or the finalizer, find
            // it already set and do nothing more.
            if (!this.disposed)
            {
                this.disposed = true;
            }
        }


        #region IDisposable Members
        /// <summary>
        /// Consumers call this method to dispose off the resources explicitly.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            // Dispose has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }
        #endregion

        protected static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Built when the type is initialised, so every getInstance call returns this same object,
        /// and the lock fields below are shared by all callers.
        /// </summary>
        private static NeeviaPDFHelper mInstance = new NeeviaPDFHelper();

        public static NeeviaPDFHelper getInstance()
        {
            return mInstance;
        }

        /// <summary>
        /// Held for the whole image conversion. Two callers therefore can't delete, convert and
        /// rename images in the shared JPG Out folder at the same time.
        /// </summary>
        private object imgMutex = new object();
        private object splitMutex = new object();

        private NeeviaPDFHelper()
        {
        }
        ~NeeviaPDFHelper()
        {
            Dispose(false);
        }

        /// <summary>
        /// Method to give the number of pages for the supplied PDF file
        /// </summary>
        /// <param name="pdfFileName">the file to count the pages for</param>
        /// <param name="DC">Document Converter object to use Neevia functions on</param>
        /// <returns>the number of pages in the PDF file</returns>
        private int GetPageCount(string pdfFileName, Neevia.docConverter DC)
        {
            int pageCt = 0;

            // Any exception from the converter is logged and swallowed, so a failure shows up as a
            // count of 0. Callers that loop up to the page count then do no iterations.
            try
            {
                pageCt = DC.getNumPages(pdfFileName);
            }
            catch (Exception ex)
            {
                log.Error("Error getting PDF Page Count:" + ex.Message, ex);
            }

            return pageCt;
        }

        /// <summary>
        /// Save Document As Images
        /// </summary>
        /// <param name="documentFileName"></param>
        public int SaveDocumentAsImages(string documentFileName, bool fileChanged)
        {
            log.Debug(string.Format("Entering {0} with parameters: [documentFileName={1}], [fileChanged={2}]", MethodBase.GetCurrentMethod().Name, documentFileName, fileChanged.ToString()));

            log.Info("Converting Document to images:" + documentFileName);

            // Stays 0 when cached images are reused, so 0 means success either way. Any other
            // value is a converter status code handed back to the caller.
            int retVal = 0;
            string convInDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"\Neevia\JPG\In\");
            string convOutDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"\Neevia\JPG\Out\");
            string convErrDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath , @"\Neevia\JPG\Err\");
            ConfirmDirectory(convInDir);
            ConfirmDirectory(convOutDir);
            ConfirmDirectory(convErrDir);
            
            FileInfo inFileInfo = new FileInfo(documentFileName);
            // Strips only the last extension: "Report.v2.docx" gives "Report.v2". A name with no
            // dot makes LastIndexOf return -1, and Substring then throws.
            string inFileNmWoExt = inFileInfo.Name.Substring(0, inFileInfo.Name.LastIndexOf("."));

            // The input's last-write time, as a FILETIME number, is the cache key. Images are
            // named "<filetime>_<name>N.jpg", so editing the document changes the key and the
            // first-page check below misses.
            string convHashFld = inFileInfo.LastWriteTime.ToFileTime() + "";
            string outFileNm1st = IOHelper.PathCombine(convOutDir, (convHashFld + "_" + inFileNmWoExt + "1.jpg"));
            log.Info("Document to image:File to check:" + outFileNm1st);
            lock (imgMutex)
            {
                // Converts only when the caller reports a change or the first-page image for this
                // version is absent. Otherwise the cached images are kept and 0 is returned.
                if (fileChanged || (!File.Exists(outFileNm1st)))
                {
                    // clean out old images just in case the previous update was changed
                    DirectoryInfo outFldInfo = new DirectoryInfo(convOutDir);
                    // Removes images of earlier versions, whatever their prefix, before
                    // converting. Stale pages don't linger when the new version has fewer pages.
                    FileInfo[] prevFiles = outFldInfo.GetFiles("*" + inFileNmWoExt + "*.jpg");
                    if (prevFiles.Length > 0) log.Info("Document to image:deleting old images:" + inFileNmWoExt);
                    foreach (FileInfo prevF in prevFiles)
                    {
                        prevF.Delete();
                    }

                    Neevia.docConverter DC = new Neevia.docConverterClass();
                    DC.setParameter("DocumentOutputFormat", "JPG");

                    log.Info("Document to image:converting the file:" + documentFileName+" in "+convInDir);
                    // A nonzero submit status is returned to the caller at once, without waiting
                    // for a conversion that never started.
                    retVal = DC.submitFile(documentFileName, convInDir);
                    if (retVal != 0)
                    {
                        log.Error("Document to image:Error converting file to images:" + documentFileName + ". Status=" + retVal);
                        return retVal;
                    }
                    // Seeds the loop with 2, the status checkStatus keeps returning while the job
                    // runs. The loop polls about every 100 ms and ends on the first other status.
                    retVal = 2;
                    while (retVal == 2)
                    {
                        retVal = DC.checkStatus(documentFileName, convInDir);
                        DC.doSleep(100);
                    }
                    if (retVal == 0)
                    {
                        log.Info("Document to image:conversion successful so renaming files:" + inFileNmWoExt + "*.jpg to " + convOutDir + convHashFld + "_...");

                        // Pages come out as "<name>N.jpg". Each is renamed with the version
                        // prefix, so "Report3.jpg" becomes "<filetime>_Report3.jpg", the form the
                        // cache check above looks for.
                        FileInfo[] files = outFldInfo.GetFiles(inFileNmWoExt + "*.jpg");
                        foreach (FileInfo file in files)
                        {
                            File.Move(file.FullName, IOHelper.PathCombine(convOutDir, convHashFld + "_" + file.Name));
                        }
                    }
                    else
                    {
                        log.Error("Document to image:Error converting file to images:" + documentFileName + ". Status=" + retVal);
                    }
                }
            }
            return retVal;
        }

        /// <summary>
        /// Convert the supplied file to PDF using Neevia
        /// </summary>
        /// <param name="inFileName"></param>
        /// <param name="outputFormatVariation">
        ///     (e.g. when specified may be ninedigitNo uses folder \Neevia\PDF\ninedigitNo \In and no-zero length value indicates this) OR
        ///     (null or zero length value indicates use specified default In folder [no variation])
        /// </param>
        /// <param name="mutex">the mutex object to use for splitting PDFs</param>
        /// <param name="metadata">keywords to be stored with the pdf for later indexing</param>
        /// <returns></returns>
        public string ConvertToPDF(string inFileName, string outputFormatVariation, object mutex, IDictionary<string, string> metadata)
        {
            log.Debug(string.Format("Entering {0} with parameters: [masterFileNm={1}], [outputFormatVariation={2}]", MethodBase.GetCurrentMethod().Name, inFileName, outputFormatVariation));

            log.Info("Converting to PDF:" + inFileName);
            string convInDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\PDF\In\");
            // A non-blank variation selects the In folder Neevia\PDF\<variation>\, while Out and
            // Err stay shared. Null or blank keeps the default In folder.
            if (outputFormatVariation != null && outputFormatVariation.Trim().Length > 0)
            {
                outputFormatVariation = outputFormatVariation.Trim();
                // Only a bare folder name is accepted. Any slash or backslash makes the call log
                // and throw before anything is submitted.
                if (outputFormatVariation.Contains("\\") || outputFormatVariation.Contains("/"))
                {
                    string invalidOutputFormatVariationFolderError = "Invalid output format variation folder name:" + outputFormatVariation;
                    log.Error(invalidOutputFormatVariationFolderError);
                    throw new Exception(invalidOutputFormatVariationFolderError);
                }
                else convInDir = IOHelper.PathCombine(IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\PDF\"), outputFormatVariation + @"\");
            }
            string convOutDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\PDF\Out\");
            string convErrDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\PDF\Err\");
            FileInfo inFileInfo = new FileInfo(inFileName);
            string outFileName = inFileInfo.Name.Substring(0, inFileInfo.Name.LastIndexOf(".")) + ".pdf";
            Neevia.docConverter DC = new Neevia.docConverterClass();
            DC.setParameter("DocumentOutputFormat", "PDF");

            string metadataString = string.Empty;
            // Pairs are joined as "key=value" separated by semicolons, in the dictionary's
            // enumeration order: a=1 and b=2 give "a=1;b=2". An empty dictionary sets an empty
            // keyword string.
            if(metadata.Count>0)
                metadataString = string.Join(";",metadata.Select(x => x.Key+"="+x.Value).ToArray());
            DC.setParameter("DocumentKeywords", metadataString);
            
            // Returns the PDF's path next to the input: "C:\docs\Memo.doc" yields
            // "C:\docs\Memo.pdf". Conversion failures surface as exceptions from ConvertDocument.
            string fullFilePath = ConvertDocument(inFileName, outFileName, convInDir, convOutDir, convErrDir, "PDF", DC);
            return fullFilePath;
        }

        /// <summary>
        /// Convert the supplied file to post script using Neevia
        /// </summary>
        /// <param name="inFileName"></param>
        /// <param name="rootFolder"></param>
        /// <param name="mutex"></param>
        /// <returns></returns>
        public string ConvertToPostScript(string inFileName, string rootFolder, object mutex)
        {
            log.Debug(string.Format("Entering {0} with parameters: [masterFileNm={1}], [rootFolder={2}]", MethodBase.GetCurrentMethod().Name, inFileName, rootFolder));

            log.Info("Converting to PostScript:" + inFileName);
            string convInDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\PS\In\");
            string convOutDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\PS\Out\");
            string convErrDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\PS\Err\");
            FileInfo inFileInfo = new FileInfo(inFileName);
            // Follows the same flow as ConvertToPDF, but with fixed PS folders, a ".ps" name and
            // no keywords. The result lands next to the input.
            string outFileName = inFileInfo.Name.Substring(0, inFileInfo.Name.LastIndexOf(".")) + ".ps";
            Neevia.docConverter DC = new Neevia.docConverterClass();
            DC.setParameter("DocumentOutputFormat", "PS");

            string fullFilePath = ConvertDocument(inFileName, outFileName, convInDir, convOutDir, convErrDir, "PostScript", DC);
            return fullFilePath;
        }

        /// <summary>
        /// Renders the document as 300 dpi PNG pages and keeps only the first. ConvertDocument
        /// waits for "&lt;name&gt;1.png" and moves it next to the input. The remaining page images
        /// left in the Thumbnail Out folder are then deleted.
        /// </summary>
        public string ConvertToThumbnail(string inFileName, string rootFolder, object mutex)
        {
            log.Debug(string.Format("Entering {0} with parameters: [inFileName={1}], [rootFolder={2}]", MethodBase.GetCurrentMethod().Name, inFileName, rootFolder));

            log.Info("Converting to Thumbnail:" + inFileName);
            string convInDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\Thumbnail\In\");
            string convOutDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\Thumbnail\Out\");
            string convErrDir = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, @"Neevia\Thumbnail\Err\");
            FileInfo inFileInfo = new FileInfo(inFileName);
            string outFileName = inFileInfo.Name.Substring(0, inFileInfo.Name.LastIndexOf(".")) + "1.png";
            Neevia.docConverter DC = new Neevia.docConverterClass();
            DC.setParameter("DocumentOutputFormat", "PNG");
            DC.setParameter("ImgResH", "300");
            DC.setParameter("ImgResV", "300");
            string fullFilePath = ConvertDocument(inFileName, outFileName, convInDir, convOutDir, convErrDir, "Thumbnail", DC);

            // we want to get rid of excess pages
            string[] previousThumbnails = Directory.GetFiles(convOutDir, inFileInfo.Name.Substring(0, inFileInfo.Name.LastIndexOf(".")) + "*.png");
            // The first page has already been moved out of the Out folder, so this loop removes
            // pages 2 onward.
            foreach (string prevThumb in previousThumbnails)
            {
                UtilityHelper.DeleteFile(prevThumb);
            }
            return fullFilePath;
        }

        /// <summary>
        /// Rebuilds the master PDF page by page. Each page named as a target in the map is replaced
        /// by a page of a source PDF, and every other page keeps the master's own content. The
        /// master file is deleted before the merge writes it anew.
        /// </summary>
        public void MergePDFPages(string masterFileNm, string rootFolder, List<PDFPageMapEntry> pdfPageMap)
        {
            log.Debug(string.Format("Entering {0} with parameters: [masterFileNm={1}], [rootFolder={2}]", MethodBase.GetCurrentMethod().Name, masterFileNm, rootFolder));

            Neevia.docConverter DC = new Neevia.docConverterClass();
            // Only the file-name part of masterFileNm is used; its folder always comes from
            // rootFolder.
            masterFileNm = new FileInfo(masterFileNm).Name;
            string masterFilePath = IOHelper.PathCombine(rootFolder, masterFileNm);
            string outFolderNm = IOHelper.PathCombine(rootFolder, @"\split\");
            ConfirmDirectory(outFolderNm);

            string fileNameWoExt = masterFileNm.Substring(0, masterFileNm.LastIndexOf("."));

            int retVal = 0;
            log.Info("About to split master file " + masterFilePath + " to " + outFolderNm);
            // Split pages land as "<name>-N.pdf" in the split folder under rootFolder. A nonzero
            // status throws before the master is deleted.
            retVal = SplitPDFFile(masterFilePath, outFolderNm, DC);
            if (retVal != 0)
            {
                log.Error("Error splitting master file " + masterFilePath + " status=" + retVal);
                throw new Exception("Neevia PDF Split Error for file " + masterFilePath + " - Ret Val:" + retVal);
            }
            // Counted after the split but before the delete on the next line, since counting needs
            // the file to exist. A failed count gives 0, which leaves the merge string empty.
            int pageCt = GetPageCount(masterFilePath, DC);
            UtilityHelper.DeleteFile(masterFilePath);

            log.Info("Deleted Master file " + masterFilePath + ". Page Ct=" + pageCt);
            List<string> imports = new List<string>();
            Dictionary<int, string> pdfPagePdfPageTermMap = new Dictionary<int, string>();
            // Each distinct source file is split only once per call, and SplitImportPDFFile reuses
            // an earlier split when the file hasn't changed. Dictionary.Add throws if two entries
            // name the same target page.
            foreach (PDFPageMapEntry pm in pdfPageMap)
            {
                if (!imports.Contains(pm.SourceFile))
                {
                    SplitImportPDFFile(pm.SourceFile, DC);
                    imports.Add(pm.SourceFile);
                }
                pdfPagePdfPageTermMap.Add(pm.TargetFilePageFrom, pm.SourceFile + "~" + pm.SourceFilePageFrom);
            }
            log.Info("Split import files done now build the merge string.");
            StringBuilder mergeStr = new StringBuilder("");
            // Worked example: pageCt 3, with page 2 mapped to page 5 of S.pdf. The string becomes
            // the master's "-1.pdf" split, then S's cached "<filetime>_S-5.pdf", then the master's
            // "-3.pdf", joined by '+' with no trailing '+'. Map entries whose target page exceeds
            // the count are never read.
            for (int i = 1; i <= pageCt; i++)
            {
                if (pdfPagePdfPageTermMap.ContainsKey(i))
                {
                    string[] sourceFileTerms = pdfPagePdfPageTermMap[i].Split(new char[] { '~' });
                    string sourceFileNm = sourceFileTerms[0];
                    int sourcePageNo = int.Parse(sourceFileTerms[1]);
                    FileInfo sourceFile = new FileInfo(sourceFileNm);
                    string splitCacheFolderNm = IOHelper.PathCombine(sourceFile.DirectoryName, @"\split\");
                    string srcPdfWoExt = sourceFile.Name.Substring(0, sourceFile.Name.LastIndexOf("."));
                    // This name must match what SplitImportPDFFile produced for the source:
                    // last-write-time prefix, '_', name, '-', page number.
                    mergeStr.Append(IOHelper.PathCombine(splitCacheFolderNm, sourceFile.LastWriteTime.ToFileTime() + "_" + srcPdfWoExt + "-" + sourcePageNo + ".pdf"));
                }
                else mergeStr.Append(IOHelper.PathCombine(outFolderNm, fileNameWoExt + "-" + i + ".pdf"));
                if (i < pageCt) mergeStr.Append("+");
            }
            log.Info("Merge string for " + masterFilePath + " is " + mergeStr.ToString());
            // Writes the merged pages to the master path that was deleted above.
            retVal = DC.mergeMultiplePDF(mergeStr.ToString(), masterFilePath);
            if (retVal != 0)
            {
                log.Error("Error merging to master file " + masterFileNm + " status=" + retVal);
                throw new Exception("Neevia PDF Merge Error for file " + masterFileNm + " - Ret Val:" + retVal);
            }
            log.Info("Remove the temporary split files in " + outFolderNm + " for " + fileNameWoExt + "-*.pdf");
            DirectoryInfo outFldInfo = new DirectoryInfo(outFolderNm);
            // Removes this master's split pages once the merge has succeeded.
            FileInfo[] files = outFldInfo.GetFiles(fileNameWoExt + "-*.pdf");
            foreach (FileInfo file in files)
            {
                file.Delete();
            }
        }

        /// <summary>
        /// Avoids one file per page. It lists where each master page should come from, collapses
        /// runs of consecutive pages from one file into ranges, extracts each range to a temp file,
        /// and merges the ranges over the master. Returns false, with the master untouched, when
        /// any target page is mapped more than once.
        /// </summary>
        public bool MergePDFPages3(string masterFileNm, string rootFolder, List<PDFPageMapEntry> pdfPageMap)
        {
            log.Debug(string.Format("Entering {0} with parameters: [masterFileNm={1}], [rootFolder={2}]", MethodBase.GetCurrentMethod().Name, masterFileNm, rootFolder));

            bool successful = true;
            Neevia.docConverter DC = new Neevia.docConverterClass();
            masterFileNm = new FileInfo(masterFileNm).Name;
            string masterFilePath = IOHelper.PathCombine(rootFolder, masterFileNm);
            string outFolderNm = IOHelper.PathCombine(rootFolder, @"\split\");
            ConfirmDirectory(outFolderNm);

            string fileNameWoExt = masterFileNm.Substring(0, masterFileNm.LastIndexOf("."));
            // A failed count gives 0, so both lists stay empty and so does the merge string.
            int pageCount = GetPageCount(masterFilePath, DC);
            List<PDFPageMapEntry> expediteMap = new List<PDFPageMapEntry>();
            // Unmapped pages take the master's own page; a page with exactly one map entry takes
            // that entry's source file and page. Example: a 4-page master with page 3 mapped to
            // page 7 of S gives M1, M2, S7, M4.
            for (int iPageNum = 1; iPageNum <= pageCount; iPageNum++)
            {
                if (pdfPageMap.Where(pm => iPageNum == pm.TargetFilePageFrom).ToList().Count == 0)
                {
                    // Every entry here is a new object, so extending ranges later never alters the
                    // caller's pdfPageMap.
                    expediteMap.Add(new PDFPageMapEntry()
                    {
                        SourceFile = masterFilePath,
                        SourceFilePageFrom = iPageNum
                    });
                }
                else
                if (pdfPageMap.Where(pm => iPageNum == pm.TargetFilePageFrom).ToList().Count == 1)
                {
                    expediteMap.Add(new PDFPageMapEntry()
                    {
                        SourceFile = pdfPageMap.Where(pm => iPageNum == pm.TargetFilePageFrom).ToList()[0].SourceFile,
                        SourceFilePageFrom = pdfPageMap.Where(pm => iPageNum == pm.TargetFilePageFrom).ToList()[0].SourceFilePageFrom
                    });
                }
                else
                { successful = false; return successful; }
            }
            // Collapses neighbours that continue the same file by one page, so M1, M2, S7, M4
            // becomes M1-2, S7, M4. The first entry of each run stays in map3, and only its
            // SourceFilePageTo is extended.
            List<PDFPageMapEntry> map3 = new List<PDFPageMapEntry>();
            if (expediteMap.Count > 0)
            {
                PDFPageMapEntry mapEntry = expediteMap[0];
                map3.Add(mapEntry);
                for (int i = 1; i < expediteMap.Count; i++)
                {
                    if (expediteMap[i].SourceFile == expediteMap[i - 1].SourceFile && expediteMap[i].SourceFilePageFrom == expediteMap[i - 1].SourceFilePageFrom + 1)
                    {
                        mapEntry.SourceFilePageTo = expediteMap[i].SourceFilePageFrom;
                    }
                    else
                    {
                        mapEntry = expediteMap[i];
                        map3.Add(mapEntry);
                    }
                }
            }

            int retVal;
            int cntr = 1;
            StringBuilder mergeStr = new StringBuilder("");
            foreach (PDFPageMapEntry entry in map3)
            {
                FileInfo srcFile = new FileInfo(entry.SourceFile);
                // A counter prefix keeps the temp names unique, for example "1.Master.pdf" and
                // "2.S.pdf", so two ranges from one file don't overwrite each other. Extracting to
                // temp files first matters because the master is both a source and the merge
                // output.
                string destFile = cntr + "." + srcFile.Name;
                entry.TempFile = outFolderNm + destFile;
                // A range whose end was never set (-1) covers a single page.
                if (entry.SourceFilePageTo == -1)
                    entry.SourceFilePageTo = entry.SourceFilePageFrom;
                retVal = DC.extractPDFpages(entry.SourceFile, entry.TempFile, entry.SourceFilePageFrom, entry.SourceFilePageTo);
                mergeStr.Append(entry.TempFile);
                if (cntr < map3.Count) mergeStr.Append("+");
                cntr++;
            }

            log.Info("Merge string for " + masterFilePath + " is " + mergeStr.ToString());
            retVal = DC.mergeMultiplePDF(mergeStr.ToString(), masterFilePath);
            if (retVal != 0)
            {
                log.Error("Error merging to master file " + masterFileNm + " status=" + retVal);
                throw new Exception("Neevia PDF Merge Error for file " + masterFileNm + " - Ret Val:" + retVal);
            }
            log.Info("Remove the temporary split files in " + outFolderNm + " for " + fileNameWoExt + "-*.pdf");
            DirectoryInfo outFldInfo = new DirectoryInfo(outFolderNm);
            // Removes the whole split folder and everything in it, since every temp file of this
            // call was written there.
            outFldInfo.Delete(true);
            return successful;
        }


        /// <summary>
        /// Splits an imported PDF into "&lt;filetime&gt;_&lt;name&gt;-N.pdf" files in a split
        /// folder next to it. The work is skipped when page 1 for the file's current last-write
        /// time already exists.
        /// </summary>
        private void SplitImportPDFFile(string inPDFName, Neevia.docConverter DC)
        {
            log.Debug(string.Format("Entering {0} with parameters: [inPDFName={1}]", MethodBase.GetCurrentMethod().Name, inPDFName));

            FileInfo inPDFInfo = new FileInfo(inPDFName);
            string outFolderNm = IOHelper.PathCombine(inPDFInfo.DirectoryName, @"\split\");
            ConfirmDirectory(outFolderNm);
            string fileNameWoExt = inPDFInfo.Name.Substring(0, inPDFInfo.Name.LastIndexOf("."));
            string hashFld = inPDFInfo.LastWriteTime.ToFileTime() + "";
            string existCheck = IOHelper.PathCombine(outFolderNm, hashFld + "_" + fileNameWoExt + "-1.pdf");
            //only split the files if they have not been done already
            log.Info("Splitting the file " + inPDFName + ". Checking for " + existCheck);
            if (!File.Exists(existCheck))
            {
                DirectoryInfo outFldDirInf = new DirectoryInfo(outFolderNm);
                FileInfo[] prevSpltFls = outFldDirInf.GetFiles("*" + fileNameWoExt + "-*.pdf");
                if (prevSpltFls.Length > 0) log.Info("Removing old file from " + outFolderNm + " for *" + fileNameWoExt + "-*.pdf");
                foreach (FileInfo prevSpltFl in prevSpltFls)
                {
                    // The glob is loose, so the regex keeps only this file's own splits, ignoring
                    // case. For "Report", "123_Report-4.pdf" and "Report-4.pdf" are deleted, but
                    // "OtherReport-4.pdf" and "Report-final-1.pdf" are skipped.
                    if (!Regex.IsMatch(prevSpltFl.Name, "^(\\d+_)?" + Regex.Escape(fileNameWoExt) + "-\\d+\\.pdf$", RegexOptions.IgnoreCase)) continue;
                    prevSpltFl.Delete();
                }
                log.Info("About to solit the imported file " + inPDFName + " from " + outFolderNm);
                // SplitPDFFile throws on a converter error itself, so the check below only ever
                // sees its timeout code -50.
                int retVal = SplitPDFFile(inPDFName, outFolderNm, DC);
                if (retVal != 0)
                {
                    log.Error("Error splitting imported file " + inPDFName + " status=" + retVal);
                    throw new Exception("Neevia PDF Split Error for file " + inPDFName + " - Ret Val:" + retVal);
                }
                else
                {
                    log.Info("PDF Split done.  Renaming files from " + fileNameWoExt + "-*.pdf to " + outFolderNm + hashFld + "_...");
                    // Fresh split files carry no prefix yet. Each gets the last-write-time prefix,
                    // so later calls find page 1 in the existence check above.
                    FileInfo[] files = outFldDirInf.GetFiles(fileNameWoExt + "-*.pdf");
                    foreach (FileInfo file in files)
                    {
                        file.MoveTo(outFolderNm + hashFld + "_" + file.Name);
                    }
                }
            }
        }

        /// <summary>
        /// Splits a PDF into one file per page and waits until "&lt;name&gt;-1.pdf" through
        /// "&lt;name&gt;-N.pdf" exist, N being the page count read before splitting. Returns 0 when
        /// all pages appear and -50 when they don't within 100 checks about 100 ms apart. Throws
        /// when the converter rejects the split.
        /// </summary>
        private int SplitPDFFile(string pdfFile, string splitFolder, Neevia.docConverter DC)
        {
            log.Debug(string.Format("Entering {0} with parameters: [pdfFile={1}], [splitFolder={2}]", MethodBase.GetCurrentMethod().Name, pdfFile, splitFolder));

            FileInfo pdfFileInfo = new FileInfo(pdfFile);
            ConfirmDirectory(splitFolder);
            string fileNameWoExt = pdfFileInfo.Name.Substring(0, pdfFileInfo.Name.LastIndexOf("."));
            // Built by concatenation, so splitFolder has to end with a path separator for the page
            // names to fall inside it.
            string outFileNm = splitFolder + fileNameWoExt + "-";
            // A failed count gives 0. The wait loop below then finds no page missing and returns
            // 0.
            int pageCt = GetPageCount(pdfFile, DC);
            int retVal = DC.splitPDF(pdfFile, splitFolder);
            if (retVal != 0)
            {
                log.Error("Error splitting imported file " + pdfFile + " status=" + retVal);
                throw new Exception("Neevia PDF Split Error for file " + pdfFile + " - Ret Val:" + retVal);
            }

            bool outputFound = false;
            int waitForSplit = 100;
            // Each pass checks again from page 1 and stops at the first missing page. With 3 pages
            // and only "-1" and "-2" present, the loop sleeps and retries.
            while (!outputFound && (waitForSplit > 0))
            {
                outputFound = true;
                for (int i = 1; i <= pageCt; i++)
                {
                    string pageSplitToCheck = outFileNm + i + ".pdf";
                    if (!File.Exists(pageSplitToCheck))
                    {
                        outputFound = false;
                        break;
                    }
                }
                if (!outputFound) System.Threading.Thread.Sleep(100);
                waitForSplit--;
            }
            if (!outputFound) retVal = -50;
            return retVal;
        }

        /// <summary>
        /// Overlays source pages onto master pages in place rather than replacing them, making one
        /// stamp call per map entry, and each call rewrites the master file. Entries with no target
        /// page (-1) are logged with their token and the report details, then skipped.
        /// </summary>
        public void MergePDFPages2(string masterFileNm, string rootFolder, List<PDFPageMapEntry> pdfPageMap, ReportDetails reportDetails)
        {
            log.Debug(string.Format("Entering {0} with parameters: [masterFileNm={1}], [rootFolder={2}]", MethodBase.GetCurrentMethod().Name, masterFileNm, rootFolder));

            Neevia.docConverter DC = new Neevia.docConverterClass();
            // Unlike the other merge methods, masterFileNm is joined to rootFolder as given,
            // without dropping any folder part.
            string masterFilePath = IOHelper.PathCombine(rootFolder, masterFileNm);
            FileInfo masterInfo = new FileInfo(masterFilePath);

            foreach (PDFPageMapEntry pm in pdfPageMap)
            {
                if (pm.TargetFilePageFrom != -1)
                {
                    WatermarkPDFFile(masterFilePath, pm.TargetFilePageFrom, pm.SourceFile, pm.SourceFilePageFrom, pm.LIndTwips, pm.TIndTwips, pm.Scale, pm.SourcePageHeight, pm.TargetPageHeight, DC);
                }
                else
                {
                    log.Error("Error merging PDF pages for token " + pm.Token + ". " + reportDetails);
                }
            }
            log.Info("Examined import files done now build the merge string.");
        }

        /// <summary>
        /// Stamps one page of watermarkFile onto one page of pdfInFile and writes the result back
        /// over pdfInFile. The same converter is reused across calls, but every stamp parameter is
        /// set again here, so nothing carries over from the previous page.
        /// </summary>
        private int WatermarkPDFFile(string pdfInFile, int pdfFilePage, string watermarkFile, int watermarkFilePage, double lIndTwips, double tIndTwips, double scale, double sourcePageHeight, double targetPageHeight, Neevia.docConverter DC)
        {
            log.Debug(String.Format("Entering {0} with parameters: [pdfInFile={1}], [pdfFilePage={2}], [watermarkFile={3}], [watermarkFilePage={4}], [lIndTwips={5}], [tIndTwips={6}], [scale={7}], [sourcePageHeight={8}], [targetPageHeight={9}]",
                MethodBase.GetCurrentMethod().Name, pdfInFile, pdfFilePage, watermarkFile, watermarkFilePage.ToString(), lIndTwips.ToString(), tIndTwips.ToString(), scale.ToString(), sourcePageHeight.ToString(), targetPageHeight.ToString()));

            // Turns a top-based offset into a bottom-based Y. The stamp's lower edge sits the
            // scaled source height plus the top offset below the page top. Example: target 15840,
            // source 15840, scale 0.5 and top offset 1440 give 15840 - 7920 - 1440 = 6480 twips.
            // The heights must be in twips for this to hold.
            double tIndWMTwips = targetPageHeight - (sourcePageHeight * scale) - tIndTwips;
            int rotation = GetPageRotation(watermarkFile, watermarkFilePage);
            // Page rotation is switched off for watermark pages rotated 90 or 180. It stays on for
            // every other value, including 0 returned when the rotation can't be read.
            bool doNotUsePageRotation = (rotation == 90 || rotation == 180);
            DC.setParameter("StampUsePageRotation", doNotUsePageRotation ? "false" : "true");
            // Passed as a percentage, so a scale of 0.5 becomes "50".
            DC.setParameter("StampScale", (scale * 100).ToString());
            DC.setParameter("PlaceStampOnPages", pdfFilePage.ToString());
            DC.setParameter("StampUnits", "0");
            DC.setParameter("StampX", MeasureConverter.TwipsToPoints(lIndTwips).ToString());
            DC.setParameter("StampY", MeasureConverter.TwipsToPoints(tIndWMTwips).ToString());
            DC.setParameter("StampPlaceAs", "1");
            DC.setParameter("StampPDFOverlay", watermarkFile);
            DC.setParameter("StampPDFOverlayPage", watermarkFilePage.ToString());
            int retVal = DC.stampPDF(pdfInFile, pdfInFile);
            if (retVal != 0)
            {
                log.Error("Error watermarking pdf file " + pdfInFile + " status=" + retVal);
                throw new Exception("Neevia PDF Watermarking Error for file " + pdfInFile + " - Ret Val:" + retVal);
            }
            return retVal;
        }

        /// <summary>
        /// Runs one conversion through the converter's watched folders and returns the path of
        /// outFileName in the input's folder. Throws on a rejected submission, a failed conversion,
        /// or a move that still fails after its retries.
        /// </summary>
        public string ConvertDocument(string inFilePath, string outFileName, string convInDir, string convOutDir, string convErrDir, string convType, Neevia.docConverter DC)
        {
            log.Debug(string.Format("Entering {0} with parameters: [inFilePath={1}], [outFileName={2}], [convInDir={3}], [convOutDir={4}], [convErrDir={5}], [convType={6}]",
                MethodBase.GetCurrentMethod().Name, inFilePath, outFileName, convInDir, convOutDir, convErrDir, convType));

            int retVal = 0;
            // The alternate mode polls the converter with checkStatus; the default mode watches
            // the Out and Err folders for a file named outFileName.
            bool UseAltPdfConv = ConfigurationHelper.GetGlobalValue("UseAltPDFConv", "0") == "1";
            ConfirmDirectory(convInDir);
            ConfirmDirectory(convOutDir);
            ConfirmDirectory(convErrDir);
            FileInfo inFileInfo = new FileInfo(inFilePath);
            string convPathInFile = IOHelper.PathCombine(convInDir, outFileName);
            string convPathOutFile = IOHelper.PathCombine(convOutDir, outFileName);
            string convPathErrFile = IOHelper.PathCombine(convErrDir, outFileName);
            string sourcePathOutFile = IOHelper.PathCombine(inFileInfo.DirectoryName, outFileName);
            // Clears leftovers from an earlier run under the same output name in all four places.
            // An old file then can't be taken for this run's result or block the final move.
            UtilityHelper.DeleteFile(convPathInFile);
            UtilityHelper.DeleteFile(convPathOutFile);
            UtilityHelper.DeleteFile(convPathErrFile);
            UtilityHelper.DeleteFile(sourcePathOutFile);

            log.Info("Converting Document With Neevia DCPro:" + inFilePath);
            retVal = DC.submitFile(inFilePath, convInDir); //inFilePath is the complete path of the file to be converted
            string errMsg = "Successfully submitted";
            // Translates the listed submit codes into readable messages; every nonzero code throws
            // below.
            switch (retVal)
            {
                case -1: errMsg = "Internal error"; break;
                case -2: errMsg = string.Format("Neevia convertion failed due to Invalid input file [{0}]. Solution: Make sure that the user account you are calling the submitFile method from has full access to the where the file is. Ex: If you are calling this method from ASP then make sure that the IUSR_ and IWAM_ user accounts have full access to the folder where your file is.", inFilePath); break;
                case -3: errMsg = string.Format("Neevia convertion failed due to Invalid input folder [{0}]. Solution: Make sure that the input folder you are trying to use is defined in the Document Converter folder interface (Settings->Folders)", convInDir); break;
                case -4: errMsg = string.Format("Neevia convertion failed due to A file with the same name already exists in the Input folder [{0}]", inFilePath); break;
                case -5: errMsg = string.Format("Neevia convertion failed due to Unable to copy file to convert into the input folder [{0}]. Solution : make sure that the document you are trying to submit exists and Document Converter has full access to it.", inFilePath); break;
                case -6: errMsg = string.Format("Neevia convertion failed due to Unable to copy file to convert into the output folder [{0}]. Solution : make sure that the account your application runs under has full access to it the output folder.", convOutDir); break;
                case -7: errMsg = "Neevia convertion failed due to Invalid parameter - check the user manual for valid parameters."; break;
                case -9: errMsg = "Neevia convertion failed due to invalid URL"; break;
                default: log.InfoFormat("Converting to [{0}] Submitted. Waiting for [{1}]", convType,convPathOutFile);break;
            }
            if (retVal != 0)
            {
                log.Error(errMsg);
                throw new Exception(errMsg);
            }
            // 2 seeds the wait. In the alternate mode the loop ends on any status other than 2,
            // and anything but 0 becomes an error after the loop.
            retVal = 2;
            while (retVal == 2)
            {
                if (log.IsDebugEnabled) log.Debug("Converting to " + convType + ":Still waiting for " + convPathOutFile);
                if (UseAltPdfConv)
                {
                    retVal = DC.checkStatus(inFileInfo.Name, convInDir);
                    if (retVal == 0)
                    {
                        log.Info("Converting to " + convType + ":File finished with CheckStatus " + convPathOutFile);
                        break;
                    }
                }
                else
                {
                    // In the default mode, a file in Out means success and a file in Err means
                    // failure, reported as -99. Polling continues every 100 ms until one of them
                    // appears.
                    if (File.Exists(convPathOutFile))
                    {
                        log.Info("Converting to " + convType + ":File found before CheckStatus " + convPathOutFile);
                        retVal = 0;
                        break;
                    }
                    if (File.Exists(convPathErrFile))
                    {
                        retVal = -99;
                        break;
                    }
                }
                Thread.Sleep(100);
            }
            if (retVal != 0)
            {
                log.Error("Convert to " + convType + ":Error converting file:" + inFilePath + ". Status=" + retVal);
                throw new Exception("Neevia Conversion Error - Ret Val:" + retVal);
            }
            log.Info("Convert to " + convType + ":conversion successful so moving file:" + convPathOutFile + " to " + sourcePathOutFile);
            // Counts attempts, not seconds: up to 100 tries about 100 ms apart while the finished
            // file may still be held open by the converter.
            int tryUntilSecsFromNow = 100;
            while (tryUntilSecsFromNow > 0)
            {
                try
                {
                    File.Move(convPathOutFile, sourcePathOutFile);
                    break;
                }
                catch (System.IO.IOException)
                {
                    tryUntilSecsFromNow -= 1;
                    Thread.Sleep(100);
                }
            }
            // After the retries run out, one more Move runs outside the catch, so its IOException
            // reaches the caller.
            if (tryUntilSecsFromNow == 0) File.Move(convPathOutFile, sourcePathOutFile);
            return sourcePathOutFile;
        }

        private void ConfirmDirectory(string theDir)
        {
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(theDir)) Directory.CreateDirectory(theDir);
        }

        public int GetPageCount(string pdfFileName)
        {
            return GetPageCount(pdfFileName, new Neevia.docConverterClass());
        }



        /// <summary>
        /// Reads one page's rotation through a separate PDF info object. Returns 0 when the file
        /// can't be opened, the same value as an unrotated page, and logs only a warning.
        /// </summary>
        public int GetPageRotation(string pdfFileName, int pageNo)
        {
            int retVal = 0; int retVal2 = 0;
            Neevia.PDFinfo pdfInfo = new Neevia.PDFinfoClass();
            retVal2 = pdfInfo.openPDF(pdfFileName);
            if (retVal2 != 0)
                log.Warn("Could not get PDF page rotation for file:" + pdfFileName);
            else
            {
                Neevia.Page thePage = pdfInfo.get_Pages(pageNo);
                retVal = thePage.Rotation;
            }
            return retVal;
        }
    }
}
