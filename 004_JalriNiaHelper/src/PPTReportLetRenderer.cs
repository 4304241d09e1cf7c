/*
 * Adds one slide of a PowerPoint file to a destination presentation. The source is fetched through
 * UtilityHelper and a shared resource cache, then split into per-slide files that sit next to the
 * download. The chosen slide's file is then merged into the destination part. Download, cleanup
 * and splitting all hold the global mutex from ThreadLockHelper, so only one thread works on the
 * files at a time, while merging runs without it.
 */
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Interop.PowerPoint;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using JalriNia.PDFConverter;
using JalriNia.Utility;
using Application = Microsoft.Office.Interop.PowerPoint.Application;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Helper;
using log4net;
using System.Threading;

namespace JalriNia.Helper
{
    public static class PPTReportletRenderer
    {
        #region Global Variables
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        #region Public Method

        /// <summary>
        /// Returns the image path for the chosen slide, even when that image was not produced;
        /// sourceSlideNo picks which split file is merged.
        /// </summary>
        public static string RenderPPTReportlet(string fileURL, int sourceSlideNo, bool first, bool last, DRAROVIOSection drarovioSection, ReportDetails reportDetails, PresentationPart destPresPart, List<string> resourceCache, OfficeApps msApps)
        {
            string targetFilePath;
            string localImgPath;
            string tmpFilePath;
            string splitIndex;
            bool isFileCached = true;

            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                tmpFilePath = UtilityHelper.DownloadImportFile(reportDetails, fileURL, resourceCache, out isFileCached);
                FileInfo tmpFileInfo = new System.IO.FileInfo(tmpFilePath);
                // When the cached flag is set, earlier split output is deleted first; for "AA.xls"
                // the pattern ".AA*.*" matches every file starting with ".AA".
                if (isFileCached)
                {
                    //clean local file with same name like "AA.xls".
                    splitIndex = "." + tmpFileInfo.Name.Substring(0, tmpFileInfo.Name.Length - tmpFileInfo.Extension.Length) + "*.*";
                    string[] splitFilePaths = Directory.GetFiles(tmpFileInfo.DirectoryName, splitIndex);
                    foreach (string splitFilePath in splitFilePaths)
                    {
                        UtilityHelper.DeleteFile(splitFilePath);
                    }
                }

                // Example: downloaded "Deck.pptx" and slide 3 give ".Deck_P_3.png" and
                // ".Deck_P_3.pptx" in the same folder.
                StringBuilder tmpSb = new StringBuilder(".");
                tmpSb.Append(tmpFileInfo.Name.Substring(0, tmpFileInfo.Name.Length - tmpFileInfo.Extension.Length));
                tmpSb.Append("_P_");
                tmpSb.Append(sourceSlideNo);
                splitIndex = tmpSb.ToString();
                localImgPath = IOHelper.PathCombine(tmpFileInfo.DirectoryName, splitIndex + ".png");
                targetFilePath = IOHelper.PathCombine(tmpFileInfo.DirectoryName, splitIndex + ".pptx");
            }

            if (reportDetails.FinalOutputFormat == "SECTTHUMBNAIL")
            {
                bool splitedFileIsExist = System.IO.File.Exists(targetFilePath);
                bool thumbnailFileIsExist = System.IO.File.Exists(localImgPath);

                // Needs both the image and the slide file. A thread that gets the mutex within 250
                // ms splits the file and leaves the loop; the others recheck the files and stop
                // once another thread has made both.
                while (!thumbnailFileIsExist || !splitedFileIsExist)
                {
                    if (Monitor.TryEnter(ThreadLockHelper.Instance.GetGlobalMutex(), 250))
                    {
                        try
                        {
                            OfficeHelper.SplitPPTFileToSlides(msApps, tmpFilePath, isFileCached);
                        }
                        finally
                        {
                            Monitor.Exit(ThreadLockHelper.Instance.GetGlobalMutex());
                        }
                        break;
                    }
                    splitedFileIsExist = System.IO.File.Exists(targetFilePath);
                    thumbnailFileIsExist = System.IO.File.Exists(localImgPath);
                }
            }
            else
            {
                // Needs only the slide file, and checks for it before locking, so a caller that
                // finds the file already split never waits for the mutex.
                if (!System.IO.File.Exists(targetFilePath))
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        OfficeHelper.SplitPPTFileToSlides(msApps, tmpFilePath, isFileCached);
                    }
                }
            }


            PresentationHelper.MergeSlides(targetFilePath, destPresPart, first, last, drarovioSection, reportDetails);
            
            return localImgPath;
        }

       

        #endregion
    }
}
