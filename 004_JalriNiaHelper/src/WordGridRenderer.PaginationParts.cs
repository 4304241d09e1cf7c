/*
 * Fits a rendered grid to the measured space on a page and builds the document for the next
 * pagination part. resizePage works on a live Word interop document. It sets the page to the
 * remaining width and height of one ReportSpace and repaginates. When the preceding heading
 * repeats, it also sets the preferred width of the first table, and of the last table if the
 * caption shows. CreateNextPaginationPartDoc copies the grid's temp file to a ".part.docx" file
 * and edits it through Open XML. It drops rows outside a row range, removes tables according to
 * tableMap, and sets the page size.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.DAO;
using System.Data;
using Word = Microsoft.Office.Interop.Word;
using System.IO;
using HtmlAgilityPack;
using JalriNia.Utility.OfficeAutomation;
using JalriNia.Domain.Layout;
using System.Web.UI.HtmlControls;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Office2010.Word;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DW = DocumentFormat.OpenXml.Drawing.Wordprocessing;

namespace JalriNia.Helper
{
    public static partial class WordGridRenderer
    {


        #region resizing page to the actual space available and repeating sections where appropriate
        /// <summary>
        /// Every COM reference is released with NAR before it is reassigned and again at the end,
        /// so each object taken from wordDoc is freed once.
        /// </summary>
        private static void resizePage(Microsoft.Office.Interop.Word.Document wordDoc,
                                        List<ReportSpace> compActualSpaceList, DRAROVIOComponent drarovioGridComp,
                                        DRAROVIOGridStyle drarovioGridStyle, bool repeatPH, int spaceIdx)
        {
            Microsoft.Office.Interop.Word.Range rng = null;
            Microsoft.Office.Interop.Word.Table wTbl = null;
            Microsoft.Office.Interop.Word.Tables wTbls = null;
            Microsoft.Office.Interop.Word.Column wCol = null;
            Microsoft.Office.Interop.Word.Columns wCols = null;
            Microsoft.Office.Interop.Word.PageSetup wPgSetup = null;

            if (wPgSetup != null)
            {
                wPgSetup.NAR();
                wPgSetup = null;
            }

            // The table width is taken from the space at spaceIdx and is used for the page width
            // and for every table resize below.
            float tblWdth = (float)MeasureConverter.TwipsToPoints(compActualSpaceList[spaceIdx].RemainingWidthTwips);

            // The page is set exactly to the remaining space, so content laid out afterwards fills
            // that area and no more.
            wPgSetup = wordDoc.PageSetup;
            wPgSetup.PageWidth = (float)tblWdth;
            wPgSetup.PageHeight = (float)MeasureConverter.TwipsToPoints(compActualSpaceList[spaceIdx].RemainingHeightTwips);

          

            // Repaginate makes Word lay the content out again at the new page size before any
            // table widths are changed.
            wordDoc.Repaginate();

            if (repeatPH)
            {
                // -1 means the heading table keeps its own width. Any other value triggers the
                // resize below.
                double widthRequired = -1d;
                // "Fixed" keeps -1. "Component" and "Automatic" stretch only when GrdAlgn is
                // "justified", so "Automatic" with "left" is not resized. Any other WdType,
                // including an unexpected one, stretches to the full width.
                switch (drarovioGridStyle.PrecedingHeading.WdType)
                {

                    case "Fixed":
                        break;
                    case "Component":
                    case "Automatic":
                        {
                            if (drarovioGridStyle.GrdAlgn == "justified")
                            {
                                widthRequired = tblWdth;
                            }
                            break;
                        }
                    default:
                        widthRequired = tblWdth;
                        break;
                }

                if (widthRequired != -1d)
                {
                    #region resize PH
                    if (rng != null)
                    {
                        rng.NAR();
                        rng = null;
                    }
                    if (wTbls != null)
                    {
                        wTbls.NAR();
                        wTbls = null;
                    }
                    if (wTbl != null)
                    {
                        wTbl.NAR();
                        wTbl = null;
                    }
                    if (wCols != null)
                    {
                        wCols.NAR();
                        wCols = null;
                    }
                    if (wCol != null)
                    {
                        wCol.NAR();
                        wCol = null;
                    }

                    // Word collections are 1-based, so index 1 is the first table in the document,
                    // which is the repeating preceding heading here. The table and its first
                    // column both get the page width in points.
                    rng = wordDoc.Content;
                    wTbls = rng.Tables;
                    wTbl = wTbls[1];
                    wCols = wTbl.Columns;
                    wCol = wCols[1];
                    wTbl.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPoints;
                    wTbl.PreferredWidth = (float)tblWdth;
                    wCol.PreferredWidth = (float)tblWdth;
                    #endregion


                    #region resize CH
                    // The caption table is resized when the caption is shown and either there is
                    // data or the no-data message does not hide the caption.
                    if (drarovioGridComp.ComponentStyle.Caption != null && drarovioGridComp.ComponentStyle.Caption.Show)
                    {
                        if (!drarovioGridComp.showNoDataMsg || (drarovioGridComp.showNoDataMsg && !drarovioGridComp.ComponentStyle.NoData.HideCp))
                        {
                            // These references still hold the heading's objects from above. They
                            // must be released here before being replaced, or those COM objects
                            // stay referenced.
                            if (rng != null)
                            {
                                rng.NAR();
                                rng = null;
                            }
                            if (wTbls != null)
                            {
                                wTbls.NAR();
                                wTbls = null;
                            }
                            if (wTbl != null)
                            {
                                wTbl.NAR();
                                wTbl = null;
                            }
                            if (wCols != null)
                            {
                                wCols.NAR();
                                wCols = null;
                            }
                            if (wCol != null)
                            {
                                wCol.NAR();
                                wCol = null;
                            }

                            rng = wordDoc.Content;
                            wTbls = rng.Tables;
                            //last table = remainder table
                            wTbl = wTbls[wTbls.Count];
                            wCols = wTbl.Columns;
                            wCol = wCols[1];
                            wTbl.PreferredWidthType = Microsoft.Office.Interop.Word.WdPreferredWidthType.wdPreferredWidthPoints;
                            wTbl.PreferredWidth = (float)tblWdth;
                            wCol.PreferredWidth = (float)tblWdth;
                        }
                    }
                    #endregion
                   
                    // A second repagination brings the layout up to date with the new table
                    // widths.
                    wordDoc.Repaginate();
                }
            }

            // Each release is guarded because the resize blocks may not have run, leaving some
            // references null.
            if (wPgSetup != null)
            {
                wPgSetup.NAR();
                wPgSetup = null;
            }
            if (wCol != null)
            {
                wCol.NAR();
                wCol = null;
            }
            if (wCols != null)
            {
                wCols.NAR();
                wCols = null;
            }

            if (wTbl != null)
            {
                wTbl.NAR();
                wTbl = null;
            }

            if (wTbls != null)
            {
                wTbls.NAR();
                wTbls = null;
            }

            if (rng != null)
            {
                rng.NAR();
                rng = null;
            }
        }
        #endregion
      
        
    
        /// <summary>
        /// create another part based on the pagination but with logical page height only
        /// doesn't deal with next page maps now - final one of CH, GCH, GF and CF have already been removed
        /// only create a part if maybe more content on next on next physical page
        /// </summary>
        private static string CreateNextPaginationPartDoc(string originalFile, bool[] tableMap, bool repeatPH, List<int>HRows, List<int>GHRows, int startRow, int endRow, double pgHeightTwips, double pgWidthTwips, DRAROVIOComponent drarovioGridComp)
        {
            // The component style must be a DRAROVIOGridStyle; the cast throws otherwise.
            DRAROVIOGridStyle drarovioGridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;

            // The part file name is fixed per component. Copying with overwrite set to true
            // replaces any part file left by an earlier call.
            string wordFileRC1 = drarovioGridStyle.WordMLLocalFile + ".part.docx";
            System.IO.File.Copy(drarovioGridStyle.WordMLLocalTempFile, wordFileRC1,true);

            using (WordprocessingDocument wpd = OpenXMLHelper.WordprocessingDocumentOpen(wordFileRC1, true))
            {


                // The holder is rooted at the document body, so the tables listed next are only
                // the body's top-level tables.
                WordprocessingHelper.DocumentHolder xmlWpd = new WordprocessingHelper.DocumentHolder(wordFileRC1);
                xmlWpd.Initialise(wpd);
                xmlWpd.SetRoot(xmlWpd.Body, xmlWpd.PartDoc, false, CommonConstants.RegionType.DocumentBody);

                // This list is a snapshot. Removing a table later does not shift its indices, so
                // tables.Last() still refers to the same element.
                List<Table> tables = xmlWpd.Root.Elements<Table>().ToList();
                Table tbl;
                if (tableMap[0])//repeating PH before top of table so actual table is the second table
                { 
                    tbl = tables[1];
                }
                else//no repeating PH - actual table is the først table on the page
                    tbl = tables[0];

                //remove the PH for page 2+ when it doesn't repeat
                if (!repeatPH && tableMap[0])//repeating PH before top of table
                {
                    // tableMap is an array, so clearing entry 0 also changes the caller's map to
                    // show that no heading precedes the table.
                    tables.First().Remove();
                    tableMap[0] = false;
                }

                //remove the rows not required on base docFile
                IEnumerable<TableRow> allRows = tbl.Elements<TableRow>();

                // The index is the zero-based position of the row in the table. A row is kept if
                // it lies between startRow-1 and endRow, or if it is listed in HRows or GHRows. An
                // endRow of -1 removes the upper bound. Example: startRow 5, endRow 9, HRows {0}
                // keeps rows 0 and 4 to 9 and deletes rows 1 to 3 and 10 onward.
                Func<TableRow, int, bool> del = (tr, index) =>
                {//If the row isn't within the start/end row and the index isn't in the list of  ishHeightRows
                    if (((index < startRow - 1) || ((endRow != -1) && (index > endRow))) && (!(index.In(HRows) || index.In(GHRows))))
                    {
                        return true;
                    }
                    return false;
                };

                var rowsToDelete = allRows.Where(del);

                // The lazy query is materialised first, because removing rows while enumerating
                // the live child list would disturb the enumeration.
                rowsToDelete.ToList().ForEach(tr => tr.Remove());

                //removre final CF & GCF  
                if (tableMap[3] && (endRow != -1))
                {//final CF there is AND we remove info from the current file
                    //remove the final GF and CF from the file
                    tables.Last().Remove();
                }

                //set height
                SectionProperties sctPr = xmlWpd.Root.Elements<SectionProperties>().Last();
                // The page size is set on the body's last section properties, which govern the
                // final section of the document.
                PageSize pgSize = sctPr.GetFirstChild<PageSize>();
                // Casting to uint drops any fractional twips, so 15840.7 becomes 15840.
                pgSize.Height = (uint)pgHeightTwips;
                pgSize.Width = (uint)pgWidthTwips;

 
                // The holder is closed while the package is still open; the using block then
                // disposes the package.
                xmlWpd.Close();                

                // The caller receives the path of the edited part file, not the original file.
                return wordFileRC1;
            }
        }

    }
}
