using System;
using System.Collections.Generic;
using System.Drawing;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using Word = Microsoft.Office.Interop.Word;

namespace JalriNia.Helper.OfficeAutomation
{
    public static partial class OfficeHelper
    {
        /// <summary>
        /// Looks for text in one story of the document. On a match the range is set to the found
        /// text (a range passed in is released first) and true is returned.
        /// </summary>
        public static bool FindTextInRange(Word.Document doc, string text, OfficeApps msApps, ref Word.Range range, Word.WdStoryType story)
        {
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                Word.Range found = doc.StoryRanges[story];
                int at = found.Text.IndexOf(text, StringComparison.Ordinal);
                if (at < 0)
                {
                    NAR(found);
                    return false;
                }
                found.Start += at;
                found.End = found.Start + text.Length;
                NAR(range);
                range = found;
                return true;
            }
        }

        /// <summary>
        /// Closes without saving the documents that Word opened while the named files (names
        /// without folders) were embedded.
        /// </summary>
        public static void CloseTempWordDocs(OfficeApps msApps, List<string> bareFileNames)
        {
            Word.Documents wordDocs = msApps.GetNewWordApp().Documents;
            try
            {
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    for (int i = wordDocs.Count; i >= 1; i--)
                    {
                        Word.Document wordDoc = wordDocs[i];
                        if (bareFileNames.Contains(wordDoc.Name)) wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                        NAR(wordDoc);
                    }
                }
            }
            finally
            {
                NAR(wordDocs);
            }
        }

        /// <summary>
        /// The shapes' rectangles in twips under the given page order, overlapping ones merged. No
        /// shapes give an empty dictionary.
        /// </summary>
        private static Dictionary<CommonConstants.PageOrderType, List<RectangleF>> getShapesRectF(Word.Shapes shapes, CommonConstants.PageOrderType pageOrder)
        {
            Dictionary<CommonConstants.PageOrderType, List<RectangleF>> shapesRectF = new Dictionary<CommonConstants.PageOrderType, List<RectangleF>>();
            for (int s = 1; s <= shapes.Count; s++)
            {
                Word.Shape shape = shapes[s];
                RectangleF rectF = new RectangleF((float)MeasureConverter.PointsToTwips(shape.Left), (float)MeasureConverter.PointsToTwips(shape.Top),
                    (float)MeasureConverter.PointsToTwips(shape.Width), (float)MeasureConverter.PointsToTwips(shape.Height));
                NAR(shape);
                shapesRectF[pageOrder] = removeOverlapedShapes(shapesRectF.ContainsKey(pageOrder) ? shapesRectF[pageOrder] : new List<RectangleF>(), rectF, true);
            }
            return shapesRectF;
        }

        /// <summary>
        /// Measures the space left in a fixed area: the shadow page takes the size still free in
        /// the first background space, and the component space is the area's height inside its
        /// indents less the height the content already takes.
        /// </summary>
        private static Dictionary<CommonConstants.ReportSpaceType, Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>> getAreaPaginationSpace(OfficeApps msApps, WordprocessingHelper.DocumentHolder docHolderShadow, DRAROVIOArea drarovioArea, DRAROVIOComponentStyle drarovioCompStyle, List<ReportSpace> compSpaceList, List<ReportSpace> bgSpaceList, bool zoomDoc)
        {
            Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> backgroundSpace = new Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>();
            Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> componentSpace = new Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>();
            CommonConstants.PageOrderType pageOrder = CommonConstants.PageOrderType.Typical;
            Word.Document wordDoc = PrepareWordDoc(msApps, docHolderShadow.FileName, zoomDoc, true);
            Word.PageSetup pageSetup = null;
            Word.Range docRange = null;
            try
            {
                pageSetup = wordDoc.PageSetup;
                pageSetup.PageWidth = (float)MeasureConverter.TwipsToPoints(bgSpaceList[0].RemainingWidthTwips);
                pageSetup.PageHeight = (float)MeasureConverter.TwipsToPoints(bgSpaceList[0].RemainingHeightTwips);
                float colSpacingTwips;
                bool useColBal;
                Dictionary<int, RectangleF> columnsRectF = getColumnsRectF(msApps, CommonConstants.RegionType.Area, drarovioCompStyle, wordDoc, out colSpacingTwips, out useColBal);

                docRange = wordDoc.Content;
                int pageNum = (int)docRange.get_Information(Word.WdInformation.wdActiveEndPageNumber);
                PointF endTwips = new PointF((float)MeasureConverter.PointsToTwips((float)docRange.get_Information(Word.WdInformation.wdHorizontalPositionRelativeToPage)),
                    (float)MeasureConverter.PointsToTwips((float)docRange.get_Information(Word.WdInformation.wdVerticalPositionRelativeToPage)));

                double compSpaceH = Math.Max(0, drarovioArea.HtTwips - drarovioArea.TIndTwips - drarovioArea.BIndTwips - endTwips.Y);
                ReportSpace space = addBackgroundSpace(columnsRectF[1], backgroundSpace, pageOrder, 1, compSpaceH,
                    new PointF((float)bgSpaceList[0].LeftPosTwips, (float)bgSpaceList[0].TopPosTwips), drarovioArea.AreaCode);
                PointF compTop = new PointF((float)compSpaceList[0].LeftPosTwips, (float)compSpaceList[0].TopPosTwips);
                addComponentSpace(space, compSpaceList[0], drarovioCompStyle, columnsRectF, componentSpace, null, pageOrder, 1, compTop,
                    new PointF(compTop.X + endTwips.X, compTop.Y + endTwips.Y), drarovioArea.AreaCode, pageNum, true);
            }
            finally
            {
                NAR(docRange);
                NAR(pageSetup);
                wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                NAR(wordDoc);
            }
            return new Dictionary<CommonConstants.ReportSpaceType, Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>>()
                { { CommonConstants.ReportSpaceType.Background, backgroundSpace }, { CommonConstants.ReportSpaceType.Component, componentSpace } };
        }

        /// <summary>
        /// Saves the Word document with its extension replaced by newExt (with or without the dot)
        /// in saveFormat and returns the new path. With updateRefs the fields are updated first,
        /// even when the path stays the same; otherwise an unchanged path is returned as it is.
        /// </summary>
        public static string SaveWordAsDifferentVersion(OfficeApps msApps, string inputPath, string newExt, object saveFormat, bool updateRefs)
        {
            string outputPath = inputPath.Substring(0, inputPath.LastIndexOf('.') + 1) + newExt.TrimStart('.');
            if (inputPath != outputPath || updateRefs)
            {
                Word.Document wordDoc = PrepareWordDoc(msApps, inputPath, false, inputPath != outputPath);
                try
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        if (updateRefs) wordDoc.Fields.Update();
                        object fileName = outputPath;
                        wordDoc.SaveAs(ref fileName, ref saveFormat, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing,
                            ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                    }
                }
                finally
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                    }
                    NAR(wordDoc);
                }
            }
            return outputPath;
        }

        /// <summary>
        /// Saves each page of sourceDoc as the picture fileName_1.emf, fileName_2.emf and so on,
        /// or with singlePicture the whole document as fileName.emf. Returns the first picture's
        /// path.
        /// </summary>
        public static string SaveWordToPictures(OfficeApps msApps, string sourceDoc, string fileName, bool singlePicture)
        {
            Word.Document wordDoc = PrepareWordDoc(msApps, sourceDoc, false);
            Word.Range content = null;
            try
            {
                content = wordDoc.Content;
                if (singlePicture)
                {
                    SaveWordRangeToPicture(msApps, content, fileName + ".emf");
                    return fileName + ".emf";
                }
                int pages = (int)content.get_Information(Word.WdInformation.wdNumberOfPagesInDocument);
                for (int page = 1; page <= pages; page++)
                {
                    Word.Range pageRange = getWordRange(wordDoc, getWordPageStart(msApps, content, page), page < pages ? getWordPageStart(msApps, content, page + 1) : content.End);
                    SaveWordRangeToPicture(msApps, pageRange, fileName + "_" + page + ".emf");
                    NAR(pageRange);
                }
                return fileName + "_1.emf";
            }
            finally
            {
                NAR(content);
                wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                NAR(wordDoc);
            }
        }

        /// <summary>
        /// Saves the imported Word file as a .docx at outPath. A page number in pageNumber keeps
        /// that page only; any other value keeps the whole document.
        /// </summary>
        public static void GetWordImportWordMLFile(OfficeApps msApps, string rawPath, string outPath, string pageNumber)
        {
            int page;
            int.TryParse(pageNumber, out page);
            saveWordPage(msApps, rawPath, outPath, page, msApps._saveWordXMLFormat);
        }

        /// <summary>
        /// Whether the {CIP} marker closing the shadow document, the insertion point, has left the
        /// area: it is past the first page, or below the area's height less its bottom indent.
        /// </summary>
        public static bool IsInsertionPointOutsideArea(OfficeApps msApps, WordprocessingHelper.DocumentHolder docHolderShadow, DRAROVIOArea drarovioArea)
        {
            Word.Document wordDoc = PrepareWordDoc(msApps, docHolderShadow.FileName, false);
            Word.Range marker = null;
            try
            {
                if (!FindTextInRange(wordDoc, "{CIP}", msApps, ref marker, Word.WdStoryType.wdMainTextStory)) return false;
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    return (int)marker.get_Information(Word.WdInformation.wdActiveEndPageNumber) > 1 ||
                        MeasureConverter.PointsToTwips((float)marker.get_Information(Word.WdInformation.wdVerticalPositionRelativeToPage)) > drarovioArea.HtTwips - drarovioArea.BIndTwips;
                }
            }
            finally
            {
                NAR(marker);
                wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                NAR(wordDoc);
            }
        }

        /// <summary>
        /// A thumbnail shows the report's first page, so the rendered document keeps only that
        /// page before it is converted.
        /// </summary>
        public static void PrepareThumbnail(OfficeApps msApps, string inFilePath, ReportDetails reportDetails)
        {
            saveWordPage(msApps, inFilePath, inFilePath, 1, msApps._saveWordXMLFormat);
        }

        /// <summary>
        /// Saves inPath as outPath in saveFormat, keeping only the given page when the document has
        /// it.
        /// </summary>
        private static void saveWordPage(OfficeApps msApps, string inPath, string outPath, int page, object saveFormat)
        {
            Word.Document wordDoc = PrepareWordDoc(msApps, inPath, false, inPath != outPath);
            Word.Range content = null;
            try
            {
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    content = wordDoc.Content;
                    int pages = (int)content.get_Information(Word.WdInformation.wdNumberOfPagesInDocument);
                    if (page >= 1 && page <= pages)
                    {
                        // The later pages go first, so the page's start stays where GoTo found it.
                        if (page < pages) getWordRange(wordDoc, getWordPageStart(msApps, content, page + 1), content.End).Delete(ref msApps._missing, ref msApps._missing);
                        if (page > 1) getWordRange(wordDoc, 0, getWordPageStart(msApps, content, page)).Delete(ref msApps._missing, ref msApps._missing);
                    }
                    object fileName = outPath;
                    wordDoc.SaveAs(ref fileName, ref saveFormat, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing,
                        ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing, ref msApps._missing);
                }
            }
            finally
            {
                NAR(content);
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    wordDoc.Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
                }
                NAR(wordDoc);
            }
        }

        private static int getWordPageStart(OfficeApps msApps, Word.Range range, int page)
        {
            object pageNum = page;
            Word.Range pageStart = range.GoTo(ref msApps._gotoPage, ref msApps._gotoAbsolute, ref pageNum, ref msApps._missing);
            int start = pageStart.Start;
            NAR(pageStart);
            return start;
        }

        private static Word.Range getWordRange(Word.Document wordDoc, int start, int end)
        {
            object from = start, to = end;
            return wordDoc.Range(ref from, ref to);
        }
    }
}
