using System.Linq;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Wordprocessing;

namespace JalriNia.Helper
{
    public static partial class WordprocessingHelper
    {
        /// <summary>
        /// Fits a converted import (a .docx on disk) to the component: every section gets the
        /// component's left and right indents as its margins, no top or bottom margin, and, when
        /// setPageSize is true, the given page size (otherwise it keeps its own).
        /// </summary>
        public static void UpdateInsertWithIndentsAndSections(string wordFilePath, double lIndTwips, double rIndTwips, bool setPageSize,
            double pageWidthTwips, double pageHeightTwips)
        {
            lock (ThreadLockHelper.Instance.GetGlobalMutex())
            {
                using (WordprocessingDocument wordDoc = WordprocessingDocument.Open(wordFilePath, true))
                {
                    foreach (SectionProperties secProps in wordDoc.MainDocumentPart.Document.Body.Descendants<SectionProperties>().ToList())
                    {
                        PageSize pageSize = secProps.GetFirstChild<PageSize>();
                        double wt = setPageSize || pageSize == null ? pageWidthTwips : (double)pageSize.Width.Value;
                        double ht = setPageSize || pageSize == null ? pageHeightTwips : (double)pageSize.Height.Value;
                        secProps.RemoveAllChildren();
                        UpdateSectionProperties(secProps, null, ht, wt, "TBD", lIndTwips, rIndTwips, 0, 0, 1, 0, -999, true, false);
                    }
                }
            }
        }
    }
}
