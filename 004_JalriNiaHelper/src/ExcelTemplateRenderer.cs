/*
 * Fills an Excel report template with report data through Excel automation. It opens the workbook,
 * resaves it in the format that matches its extension, and builds one set of worksheets per report
 * section by copying the original sheets. Each sheet is then scanned for $...$ tags in tab names
 * and cell text. Each tag is replaced from the per-section maps in the report details, expanded
 * down a column for wildcard tags, or replaced by charts and cell blocks copied from a temporary
 * component workbook built by ExcelReportRenderer. Each Excel COM object obtained is handed to
 * OfficeHelper.NAR in finally blocks, and workbooks are closed under the shared mutex from
 * ThreadLockHelper.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using JalriNia.Helper.OfficeAutomation;

using log4net;
using System.Reflection;
using System.Linq;

namespace JalriNia.Helper
{
    /// <summary>
    /// Template renderer for Excel workbooks. Tag values, tag sources and component maps all come
    /// from the _reportDetails field inherited from AbstractTemplateRenderer, keyed by section
    /// number as uint. FillTemplateDocument is the entry point and the only method that opens or
    /// closes workbooks; the private helpers work on the worksheets and ranges it hands them.
    /// </summary>
    public class ExcelTemplateRenderer : AbstractTemplateRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Only passes the report details to the base class, which holds them as the _reportDetails
        /// used by every method below.
        /// </summary>
        public ExcelTemplateRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {

        }

        /// <summary>
        /// Method for generating a JALVORO data filled Template Excel WR from supplied Report Template Excel
        /// </summary>
        /// <param name="reportFilePath">Input Report Template file name</param>
        /// <param name="dao">Input Data Access Object</param>
        /// <param name="msApps">Input MS Office APPS</param>
        public override void FillTemplateDocument(string reportFilePath, GeneralDAO dao, OfficeApps msApps)
        {
            // Data tag: a dollar sign, two dot-separated word parts and a number, closed by a
            // dollar sign, such as $SRC.FIELD.2$. It is matched anywhere inside a string, so one
            // cell or tab name can hold several.
            Regex rxDataTag = new Regex(@"\$[a-zA-Z0-9_]+\.[a-zA-Z0-9_]+\.[0-9]+\$");
            // Wildcard tag: the whole text must be one tag whose last part is an asterisk,
            // optionally followed by a colon and letters, such as $SRC.FIELD.*$ or
            // $SRC.FIELD.*:P$. Any other text around the tag stops the match.
            Regex rxWildCardMatchTag = new Regex(@"^\$[a-zA-Z0-9_]+\.[a-zA-Z0-9_]+\.\*(:[a-zA-Z]+)?\$$");
            // Component tag: from the first dollar sign to a later dollar sign with no space in
            // between. The pattern is greedy, so $A$$B$ matches as one run, while a space between
            // two tags keeps them apart.
            Regex rxComponentTag = new Regex(@"(?s)\$[^ ]*\$");

            msApps.GetNewExcelApp();
            Microsoft.Office.Interop.Excel.Workbook xlWBTmpl = null;
            Microsoft.Office.Interop.Excel.Sheets xlSheetsTmpl = null;
            Microsoft.Office.Interop.Excel.Workbook xlWBComp = null;
            Microsoft.Office.Interop.Excel.Sheets xlSheetsComp = null;
            Microsoft.Office.Interop.Excel.Worksheet xlWorkSheetComp = null;
            // Maps a section number to that section's worksheets, in the same order as the
            // template sheets. Key 0 holds the originals, and keys 1 up to the section count minus
            // one hold their copies.
            Dictionary<int, List<Microsoft.Office.Interop.Excel.Worksheet>> allSheets = new Dictionary<int, List<Microsoft.Office.Interop.Excel.Worksheet>>();
            // Stays null until the first component tag that needs rendered content is found, so
            // the component workbook is built at most once per call, and only when some cell needs
            // it.
            string componentFile = null;
            bool needToSave = false;

            // The work runs in four phases: resave the template, rename the original tabs and copy
            // them once per extra section, replace tags cell by cell per section, then reset each
            // sheet's selection and save. The finally block closes both workbooks without saving,
            // because the save has already happened by then, and deletes the temporary component
            // file.
            try
            {
                xlWBTmpl = OfficeHelper.PrepareXLSDoc(msApps, reportFilePath, false);
                FileInfo inFileInfo = new FileInfo(reportFilePath);
                // The resave keeps the same path and picks the save format from the lower-cased
                // extension: .xls uses the 2003 format field, .xlsm the macro 2010 field, and any
                // other extension the plain 2010 field. It runs while holding the global mutex
                // from ThreadLockHelper, the same lock taken around the Close calls and the
                // clipboard paste in PasteFormats.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    switch (inFileInfo.Extension.ToLower())
                    {
                        case ".xls":
                            xlWBTmpl.SaveAs(reportFilePath, msApps._saveExcelFormat2003, msApps._missing, msApps._missing, msApps._missing, msApps._missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlExclusive, msApps._missing, msApps._missing, msApps._missing, msApps._missing, msApps._missing);
                            break;
                        case ".xlsm":
                            xlWBTmpl.SaveAs(reportFilePath, msApps._saveExcelFormat2010m, msApps._missing, msApps._missing, msApps._missing, msApps._missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlExclusive, msApps._missing, msApps._missing, msApps._missing, msApps._missing, msApps._missing);
                            break;
                        default:
                            xlWBTmpl.SaveAs(reportFilePath, msApps._saveExcelFormat2010, msApps._missing, msApps._missing, msApps._missing, msApps._missing, Microsoft.Office.Interop.Excel.XlSaveAsAccessMode.xlExclusive, msApps._missing, msApps._missing, msApps._missing, msApps._missing, msApps._missing);
                            break;
                    }
                }
                xlSheetsTmpl = xlWBTmpl.Worksheets;

                // With zero sections the tag-replacement loop below never runs. With one section
                // no sheet is copied.
                int secCount = _reportDetails.RDOStyle.SecList.Count();
                bool useSectionLoop = _reportDetails.RDOStyle.HasSectionLoop;
                // origTabNames keeps each template tab's name before substitution, at the same
                // index as its sheet in allSheets[0], so copies for later sections can be named
                // from the raw tag text. allTabNames collects every name assigned so far, so
                // validateTabName can avoid duplicates across all sections.
                List<string> origTabNames = new List<string>();
                List<string> allTabNames = new List<string>();
                allSheets.Add(0, new List<Microsoft.Office.Interop.Excel.Worksheet>());

                // Excel's Sheets collection is 1-based; this loop visits each template sheet once,
                // before any copies exist.
                for (int i = 1; i <= xlSheetsTmpl.Count; i++)
                {
                    Microsoft.Office.Interop.Excel.Worksheet xlWorkSheetTmpl = null;
                    try
                    {
                        xlWorkSheetTmpl = (Microsoft.Office.Interop.Excel.Worksheet)xlSheetsTmpl[i];
                        allSheets[0].Add(xlWorkSheetTmpl);
                        string origTabName = string.Copy(xlWorkSheetTmpl.Name);
                        string newTabName = xlWorkSheetTmpl.Name;
                        int startPosition = 0;
                        // Tab names of the originals use section 0 values. If tags were found but
                        // all resolved to blank, the original name is kept, tags included. If no
                        // tag was found and the style loops over sections, 1 is appended, so
                        // "Summary" becomes "Summary1".
                        bool substituted = SubstituteTags(ref newTabName, out startPosition, 0, rxDataTag);
                        if (substituted && newTabName.Trim().Length == 0)
                        {
                            newTabName = string.Copy(origTabName);
                        }
                        if (!substituted && useSectionLoop)
                        {
                            newTabName = string.Copy(origTabName) + "1";
                        }
                        origTabNames.Add(origTabName);
                        // The 1-based sheet position i is the last-resort suffix validateTabName
                        // appends when a name is still blank or taken.
                        xlWorkSheetTmpl.Name = validateTabName(newTabName, allTabNames, 1, i);
                    }
                    finally
                    {
                        if (xlWorkSheetTmpl != null)
                        {
                            // Only drops the local reference; the sheet stays in allSheets[0] and
                            // reaches OfficeHelper.NAR in the outer finally.
                            xlWorkSheetTmpl = null;
                        }
                    }
                }

                Microsoft.Office.Interop.Excel.Worksheet xlWorkSheetTmpl2 = null;
                // workSheetNum starts at the template sheet count and grows by one per extra
                // section, not per copied sheet; it is the last-resort suffix for copies. With 3
                // template sheets and 3 sections, copies in section 1 use 4 and those in section 2
                // use 5.
                int workSheetNum = allSheets[0].Count;
                try
                {
                    // Starts as the last sheet. Each copy is placed after it and then becomes the
                    // new last sheet, so the workbook ends up with the originals followed by
                    // section 1's copies, then section 2's, each block in template order.
                    xlWorkSheetTmpl2 = (Microsoft.Office.Interop.Excel.Worksheet)xlSheetsTmpl[xlSheetsTmpl.Count];
                    for (int sec = 1; sec < secCount; sec++)
                    {
                        workSheetNum++;
                        allSheets.Add(sec, new List<Microsoft.Office.Interop.Excel.Worksheet>());
                        foreach (Microsoft.Office.Interop.Excel.Worksheet xlWorkSheetTmpl in allSheets[0])
                        {
                            // Copying happens before any cell tag is replaced, so every copy still
                            // carries the raw tags that the scan below fills with its own
                            // section's values.
                            xlWorkSheetTmpl.Copy(msApps._missing, xlWorkSheetTmpl2);
                            xlWorkSheetTmpl2 = (Microsoft.Office.Interop.Excel.Worksheet)xlSheetsTmpl[xlSheetsTmpl.Count];
                            allSheets[sec].Add(xlWorkSheetTmpl2);

                            // Copies are named from the original tab text by the same rules, but
                            // with this section's tag values and with sec + 1 as the appended
                            // number. A tag-free "Summary" in section index 1 becomes "Summary2".
                            string newName = string.Copy(origTabNames[allSheets[0].IndexOf(xlWorkSheetTmpl)]);
                            int startPosition = 0;
                            bool substituted = SubstituteTags(ref newName, out startPosition, sec, rxDataTag);
                            if (substituted && newName.Trim().Length == 0)
                            {
                                newName = string.Copy(origTabNames[allSheets[0].IndexOf(xlWorkSheetTmpl)]);
                            }
                            if (!substituted && useSectionLoop)
                            {
                                newName = string.Copy(origTabNames[allSheets[0].IndexOf(xlWorkSheetTmpl)]) + (sec + 1);
                            }

                            xlWorkSheetTmpl2.Name = validateTabName(newName, allTabNames, sec + 1, workSheetNum);
                        }
                    }
                }
                finally
                {
                    if (xlWorkSheetTmpl2 != null)
                    {
                        xlWorkSheetTmpl2 = null;
                    }
                }

                // Each section's sheets are scanned with that section's number, which selects the
                // TagValueMap and TagComponentMap entries used for every tag on them.
                for (int sec = 0; sec < secCount; sec++)
                {
                    for (int j = 0; j < allSheets[sec].Count; j++)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet xlWorkSheetTmpl = null;
                        Microsoft.Office.Interop.Excel.Range xlCells = null;
                        Microsoft.Office.Interop.Excel.Range xlRange = null;
                        Microsoft.Office.Interop.Excel.Range xlFoundRange = null;
                        Microsoft.Office.Interop.Excel.Range xlEntireCell = null;

                        string foundAddress = string.Empty;
                        string thisAddress = string.Empty;
                        List<string> foundAddresses = new List<string>();

                        try
                        {
                            xlWorkSheetTmpl = allSheets[sec][j];
                            xlCells = xlWorkSheetTmpl.Cells;
                            // Excel's wildcard pattern $*$ locates cells whose values contain text
                            // between two dollar signs, searching forward and ignoring case.
                            xlFoundRange = xlCells.Find("$*$", msApps._missing, Microsoft.Office.Interop.Excel.XlFindLookIn.xlValues, msApps._missing, msApps._missing, Microsoft.Office.Interop.Excel.XlSearchDirection.xlNext, false, false, msApps._missing);

                            // FindNext wraps back to earlier hits instead of returning null. The
                            // loop therefore ends when an address repeats, either the first
                            // address found or any address already in foundAddresses.
                            while (xlFoundRange != null)
                            {
                                RestartHelper.CheckForRestart();

                                thisAddress = xlFoundRange.get_Address(msApps._missing, msApps._missing, Microsoft.Office.Interop.Excel.XlReferenceStyle.xlA1, msApps._missing, msApps._missing);
                                if (foundAddress == string.Empty)
                                {
                                    foundAddress = thisAddress;
                                    foundAddresses.Add(foundAddress);
                                }
                                else if (foundAddress == thisAddress || foundAddresses.Contains(thisAddress))
                                {
                                    break;
                                }
                                else
                                {
                                    foundAddresses.Add(thisAddress);
                                }

                                // The displayed text is read, and the row and column are kept,
                                // because inserting cells for a component can move the found cell.
                                string textIn = (string)xlFoundRange.Text;
                                int rowIndex = xlFoundRange.Row;
                                int colIndex = xlFoundRange.Column;

                                // A cell that is exactly one wildcard tag goes to ProcessWildCard.
                                // Example: $src.fld.*:p$ is upper-cased to $SRC.FLD.*:P$ and split
                                // into $SRC.FLD.* and P$, giving the tag $SRC.FLD.*$ and the
                                // instruction P. Any suffix other than P becomes D, and D is also
                                // used when there is no suffix.
                                Match rxMatch = rxWildCardMatchTag.Match(textIn);
                                if (rxMatch.Success)
                                {
                                    string instruction = "D";
                                    string matchText = rxMatch.Value.Trim().ToUpper();
                                    string[] list = matchText.Split(':');
                                    if (list.Length == 2)
                                    {
                                        matchText = list[0] + "$";
                                        instruction = (list[1].Substring(0, list[1].Length - 1));
                                        if (instruction != "P")
                                        {
                                            instruction = "D";
                                        }
                                    }
                                    ProcessWildCard(matchText, instruction, sec, rowIndex, colIndex, xlWorkSheetTmpl, msApps);
                                    // Emptying the text keeps the data and component steps below
                                    // from touching this cell again.
                                    textIn = "";
                                }

                                int startPosition = 0;
                                // Data tags are replaced for this section and the result written
                                // back as the cell value. startPosition returns where the tag scan
                                // stopped, so the component search below starts after the last
                                // data tag examined. A cell with no data tag is searched from its
                                // start.
                                bool substituted = SubstituteTags(ref textIn, out startPosition, sec, rxDataTag);
                                if (substituted)
                                {
                                    OfficeHelper.NAR(xlEntireCell); xlEntireCell = null;
                                    xlEntireCell = xlFoundRange.Cells;
                                    xlEntireCell.set_Value(Microsoft.Office.Interop.Excel.XlRangeValueDataType.xlRangeValueDefault, textIn);
                                    needToSave = true;
                                }

                                // Only the first component tag at or after that point is handled.
                                // Example: $chart1:ad$ becomes $CHART1:AD$, split into $CHART1 and
                                // AD$, giving the key $CHART1$ and the instruction AD. Without a
                                // colon the instruction is empty, and ShiftRange then inserts
                                // nothing.
                                Match removeRxMatch = rxComponentTag.Match(textIn, startPosition);
                                if (removeRxMatch.Success)
                                {
                                    int start = removeRxMatch.Index;
                                    int end = removeRxMatch.Index + removeRxMatch.Length;
                                    string instruction = "";
                                    string matchText = removeRxMatch.Value.Trim().ToUpper();
                                    string[] list = matchText.Split(':');
                                    if (list.Length == 2)
                                    {
                                        matchText = list[0] + "$";
                                        instruction = list[1].Substring(0, list[1].Length - 1);
                                    }

                                    // The tag is acted on only when this section's TagComponentMap
                                    // holds it; otherwise the cell is left as it is. On a match
                                    // the tag is cut out and the remaining text written back, so
                                    // "Sales $CHART1$" becomes "Sales ", before the component is
                                    // placed.
                                    if (_reportDetails.RDOStyle.TagComponentMap.ContainsKey((uint)sec) && _reportDetails.RDOStyle.TagComponentMap[(uint)sec].ContainsKey(matchText))
                                    {
                                        textIn = textIn.Substring(0, start) + textIn.Substring(end);
                                        OfficeHelper.NAR(xlEntireCell); xlEntireCell = null;
                                        xlEntireCell = xlFoundRange.Cells;
                                        xlEntireCell.set_Value(Microsoft.Office.Interop.Excel.XlRangeValueDataType.xlRangeValueDefault, textIn);
                                        needToSave = true;

                                        DRAROVIOComponent drarovioComp = _reportDetails.RDOStyle.TagComponentMap[(uint)sec][matchText];
                                        // TemplateData components only lose their tag. For any
                                        // other type, the component workbook is rendered and
                                        // opened on first use, and the sheet named by XLSheetName
                                        // is fetched before ProcessComponent places the content at
                                        // the found cell.
                                        if (drarovioComp.Type != "TemplateData")
                                        {
                                            if (componentFile == null)
                                            {
                                                componentFile = CreateComponentFile(dao, msApps);
                                                xlWBComp = OfficeHelper.PrepareXLSDoc(msApps, componentFile);
                                                xlSheetsComp = xlWBComp.Worksheets;
                                            }
                                            xlWorkSheetComp = (Microsoft.Office.Interop.Excel.Worksheet)xlSheetsComp.get_Item(drarovioComp.XLSheetName);
                                            ProcessComponent(drarovioComp, reportFilePath, instruction, xlWorkSheetTmpl, xlWorkSheetComp, xlFoundRange, msApps);
                                        }
                                    }
                                }

                                OfficeHelper.NAR(xlFoundRange);
                                // The search resumes after the cell at the recorded row and
                                // column, not after xlFoundRange, which was just passed to NAR.
                                // After an insertion that position holds inserted cells, and the
                                // tag cell has moved down or right.
                                xlRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(rowIndex, colIndex);
                                xlFoundRange = xlCells.FindNext(xlRange);
                                OfficeHelper.NAR(xlRange); xlRange = null;
                            }
                        }
                        finally
                        {
                            if (xlRange != null)
                            {
                                OfficeHelper.NAR(xlRange);
                                xlRange = null;
                            }
                            if (xlFoundRange != null)
                            {
                                OfficeHelper.NAR(xlFoundRange);
                                xlFoundRange = null;
                            }
                            if (xlCells != null)
                            {
                                OfficeHelper.NAR(xlCells);
                                xlCells = null;
                            }
                            if (xlEntireCell != null)
                            {
                                OfficeHelper.NAR(xlEntireCell);
                                xlEntireCell = null;
                            }
                            if (xlWorkSheetTmpl != null)
                            {
                                OfficeHelper.NAR(xlWorkSheetTmpl);
                                xlWorkSheetTmpl = null;
                            }
                        }
                    }
                }

                // workSheetNum is at least the template sheet count, so this block runs whenever
                // the workbook has a sheet. Sheets are visited from last to first, each activated
                // with A1 selected, so the workbook is saved with the first sheet active. Forcing
                // needToSave means the save below always happens in that case.
                if (workSheetNum > 0)
                {
                    for (int i = xlWBTmpl.Worksheets.Count; i > 0; i--)
                    {
                        Microsoft.Office.Interop.Excel.Worksheet xlWorkSheetTmpl = (Microsoft.Office.Interop.Excel.Worksheet)xlWBTmpl.Worksheets[i];
                        xlWorkSheetTmpl.Activate();
                        Microsoft.Office.Interop.Excel.Range cells = xlWorkSheetTmpl.get_Range("A1", "A1");
                        cells.Select();
                        if (cells != null)
                        {
                            OfficeHelper.NAR(cells);
                            cells = null;
                        }
                        if (xlWorkSheetTmpl != null)
                        {
                            OfficeHelper.NAR(xlWorkSheetTmpl);
                            xlWorkSheetTmpl = null;
                        }
                    }
                    needToSave = true;
                }
                if (needToSave)
                {
                    xlWBTmpl.Save();
                }
            }
            finally
            {
                // The component workbook, then the template, are closed without saving under the
                // global mutex. The sheet wrappers in allSheets and the Sheets collections then go
                // to OfficeHelper.NAR. The component file is deleted last, after its workbook has
                // been closed.
                if (xlWBComp != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        xlWBComp.Close(false, msApps._missing, msApps._missing);
                    }
                    OfficeHelper.NAR(xlWBComp);
                    xlWBComp = null;
                }

                if (xlWBTmpl != null)
                {
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        xlWBTmpl.Close(false, msApps._missing, msApps._missing);
                    }
                    OfficeHelper.NAR(xlWBTmpl);
                    xlWBTmpl = null;
                }

                foreach (int key in allSheets.Keys)
                {
                    for (int i = 0; i < allSheets[key].Count; i++)
                    {
                        OfficeHelper.NAR(allSheets[key][i]);
                        allSheets[key][i] = null;
                    }
                }

                if (xlSheetsComp != null)
                {
                    OfficeHelper.NAR(xlSheetsComp);
                    xlSheetsComp = null;
                }
                if (xlWorkSheetComp != null)
                {
                    OfficeHelper.NAR(xlWorkSheetComp);
                    xlWorkSheetComp = null;
                }
                if (xlSheetsTmpl != null)
                {
                    OfficeHelper.NAR(xlSheetsTmpl);
                    xlSheetsTmpl = null;
                }

                if (componentFile != null)
                {
                    UtilityHelper.DeleteFile(componentFile);
                }
            }
        }

        /// <summary>
        /// Replaces every data tag in inText, left to right, with this section's value. A tag is
        /// first looked up in upper case in TagValueMap for secNo. Failing that, it becomes an
        /// empty string if its prefix up to and including the second dot, such as $SRC.FIELD., is
        /// in TagSourceList. Otherwise it is left as is. Returns true when at least one tag was
        /// replaced, even by an empty string.
        /// </summary>
        private bool SubstituteTags(ref string inText, out int startPosition, int secNo, Regex rxDataTag)
        {
            bool substituted = false;
            startPosition = 0;
            // An empty string skips the loop, returning false with startPosition 0.
            while (startPosition < inText.Length)
            {
                Match rxMatch = rxDataTag.Match(inText, startPosition);
                if (!rxMatch.Success)
                {
                    break;
                }
                int start = rxMatch.Index;
                int end = rxMatch.Index + rxMatch.Length;
                string tagToFind = rxMatch.Value.Trim();
                bool matched = false;

                string tagValue = "";

                if (_reportDetails.RDOStyle.TagValueMap.ContainsKey((uint)secNo) && _reportDetails.RDOStyle.TagValueMap[(uint)secNo].ContainsKey(tagToFind.ToUpper()))
                {
                    tagValue = _reportDetails.RDOStyle.TagValueMap[(uint)secNo][tagToFind.ToUpper()];
                    matched = true;
                    substituted = true;
                }
                else
                {
                    // The second dot ends the source part of the tag, so Substring keeps the text
                    // up to and including it.
                    int index = tagToFind.IndexOf('.');
                    index = tagToFind.IndexOf('.', index + 1);
                    if (_reportDetails.RDOStyle.TagSourceList.Contains(tagToFind.Substring(0, index + 1).ToUpper()))
                    {
                        tagValue = "";
                        matched = true;
                        substituted = true;
                    }
                }
                if (matched)
                {
                    // Scanning resumes right after the inserted value, so a value that looks like
                    // a tag is not expanded again, and an unresolved tag is stepped over. Example:
                    // "Total $A.B.1$ of $X.Y.2$", with $A.B.1$ mapped to 10 and no source for X.Y,
                    // becomes "Total 10 of $X.Y.2$". It returns true with startPosition 19, the
                    // end of the text.
                    inText = inText.Substring(0, start) + tagValue + inText.Substring(end);
                    startPosition = start + tagValue.Length;
                }
                else
                {
                    startPosition = end;
                }
            }
            return substituted;
        }

        /// <summary>
        /// Writes every value whose tag starts with the wildcard's prefix into consecutive cells
        /// down the column from the tag cell, one per row, in the order the map's keys are
        /// enumerated. matchText arrives upper-cased and ending in .*$, so dropping its last two
        /// characters turns $SRC.FLD.*$ into the prefix "$SRC.FLD.".
        /// </summary>
        private void ProcessWildCard(string matchText, string instruction, int secNo, int currRow, int currCol, Microsoft.Office.Interop.Excel.Worksheet workSheetTmpl, OfficeApps msApps)
        {
            Microsoft.Office.Interop.Excel.Range xlCells = null;
            Microsoft.Office.Interop.Excel.Range xlCurrRange = null;
            Microsoft.Office.Interop.Excel.Range xlEndRange = null;

            try
            {
                string matchPrefix = matchText.Substring(0, matchText.Length - 2);
                List<string> matchingTags = _reportDetails.RDOStyle.TagValueMap[(uint)secNo].Keys.Where(t => t.StartsWith(matchPrefix)).ToList();
                xlCells = workSheetTmpl.Cells;
                if (matchingTags.Count > 0)
                {
                    // With more than one value, room for the extra values is made below the tag
                    // cell first. Example: three values at row 5, column 2 with D insert cells at
                    // rows 6 and 7, shift the cells below down, copy the tag cell's formats onto
                    // the new cells, then write rows 5, 6 and 7. With P nothing is inserted, and
                    // rows 6 and 7 are overwritten as they are.
                    if (matchingTags.Count > 1)
                    {
                        xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(currRow + 1, currCol);
                        xlEndRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(currRow + matchingTags.Count - 1, currCol);
                        string entire = ShiftRange(instruction, xlCurrRange, xlEndRange, xlCells, msApps);
                        if (instruction != "P")
                        {
                            PasteFormats(currRow, currCol, currRow + 1, currCol, currRow + matchingTags.Count - 1, currCol, entire, xlCells, msApps);
                        }
                    }
                    // The first value replaces the wildcard tag itself in the tag cell.
                    foreach (string tag in matchingTags)
                    {
                        OfficeHelper.NAR(xlCurrRange);
                        xlCurrRange = null;
                        xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(currRow, currCol);
                        xlCurrRange.set_Value(Microsoft.Office.Interop.Excel.XlRangeValueDataType.xlRangeValueDefault, _reportDetails.RDOStyle.TagValueMap[(uint)secNo][tag]);
                        currRow++;
                    }
                }
                else
                {
                    // With no matching value, the cell is blanked only when the tag's source
                    // prefix is in TagSourceList; otherwise the wildcard text stays.
                    int index = matchText.IndexOf('.');
                    index = matchText.IndexOf('.', index + 1);
                    if (_reportDetails.RDOStyle.TagSourceList.Contains(matchText.Substring(0, index + 1).ToUpper()))
                    {
                        xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(currRow, currCol);
                        xlCurrRange.set_Value(Microsoft.Office.Interop.Excel.XlRangeValueDataType.xlRangeValueDefault, "");
                    }
                }
            }
            finally
            {
                if (xlEndRange != null)
                {
                    OfficeHelper.NAR(xlEndRange);
                    xlEndRange = null;
                }
                if (xlCurrRange != null)
                {
                    OfficeHelper.NAR(xlCurrRange);
                    xlCurrRange = null;
                }
                if (xlCells != null)
                {
                    OfficeHelper.NAR(xlCells);
                    xlCells = null;
                }
            }
        }

        /// <summary>
        /// Returns a name Excel accepts that is not yet in tabNames, and records it there. A blank
        /// or taken name gets secNo appended; if that is still blank or taken, sheetNo is appended
        /// as well. Each time, the name is trimmed from the front so the number survives. Example:
        /// with "Sales" used, secNo 1 and sheetNo 3 give "Sales1", or "Sales13" if "Sales1" is
        /// taken too.
        /// </summary>
        private string validateTabName(string tabName, List<string> tabNames, int secNo, int sheetNo)
        {
            int MaxTabNameLength = 31;
            //Excel Sheet name cannot have these chars.
            //  /    \    ?    *    [    ]    :    '
            tabName = tabName.Replace('[', '_').Replace(']', '_').Replace('*', '_').Replace('/', '_').Replace('\\', '_').Replace('?', '_').Replace(':', '_').Replace('\'', '_');
            //Excel Sheet name cannot be more than 31 chars.
            if (tabName.Length > MaxTabNameLength) tabName = tabName.Substring(0, MaxTabNameLength);

            if (tabName.Trim().Length == 0 || tabNames.Contains(tabName))
            {
                tabName = TruncateTabNameAtFront(tabName + secNo, MaxTabNameLength);
                if (tabName.Trim().Length == 0 || tabNames.Contains(tabName))
                {
                    tabName = TruncateTabNameAtFront(tabName + sheetNo, MaxTabNameLength);
                }
            }
            // Every returned name is recorded, including names that needed no change, so later
            // sheets are checked against it.
            tabNames.Add(tabName);
            return tabName;
        }

        /// <summary>
        /// Keeps the last maxTabNameLength characters, so a suffix just appended survives: a
        /// 33-character name loses its first two characters.
        /// </summary>
        private string TruncateTabNameAtFront(string tabName, int maxTabNameLength)
        {
            if (tabName.Length > maxTabNameLength)
            {
                tabName = tabName.Substring(tabName.Length - maxTabNameLength, maxTabNameLength);
            }
            return tabName;
        }

        /// <summary>
        /// Does nothing for this renderer; the workbook saved by FillTemplateDocument is the
        /// result.
        /// </summary>
        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao)
        {
        }

        /// <summary>
        /// Renders the report's components into a separate Excel 2010 workbook, so their charts and
        /// cell blocks can be copied from it. A copy of the report details for EXCEL2010 is pointed
        /// at an xls_tmp_-prefixed file in the report's root folder. It is flagged as built for a
        /// template report rather than being one before ExcelReportRenderer builds it.
        /// FillTemplateDocument opens the returned path and deletes the file in its finally block.
        /// </summary>
        private string CreateComponentFile(GeneralDAO dao, OfficeApps msApps)
        {
            ReportDetails templateReportDetails = new ReportDetails(_reportDetails, "EXCEL2010");
            string compFileName = UtilityHelper.GetFileName("EXCEL2010", templateReportDetails.ReportName);
            string compFile = IOHelper.PathCombine(templateReportDetails.RootFolder, "xls_tmp_" + compFileName);
            templateReportDetails.InFilePath = compFile;
            templateReportDetails.RDOStyle.isTemplateReport = false;
            templateReportDetails.RDOStyle.forTemplateReport = true;
            ExcelReportRenderer renderer = new ExcelReportRenderer(templateReportDetails);
            renderer.CreateReportDocument(compFile, -1, true, dao, msApps);
            // Error, warning and caution flags are only raised on the main report details, never
            // cleared, so problems met while rendering components show on this report.
            // CurrentCompNo is then copied back from the component render.
            if (templateReportDetails.HasErrors)
            {
                _reportDetails.HasErrors = true;
            }
            if (templateReportDetails.HasWarnings)
            {
                _reportDetails.HasWarnings = true;
            }
            if (templateReportDetails.HasCautions)
            {
                _reportDetails.HasCautions = true;
            }
            _reportDetails.PassBackReportDetails(templateReportDetails);
            _reportDetails.CurrentCompNo = templateReportDetails.CurrentCompNo;

            return compFile;
        }

        /// <summary>
        /// Chart types go to ProcessChart, and Text, Grid and Raw go to ProcessGridTextImport. Any
        /// other type leaves the cell with only its tag removed.
        /// </summary>
        private void ProcessComponent(DRAROVIOComponent drarovioComp, string xlFilePath, string instruction, Microsoft.Office.Interop.Excel.Worksheet workSheetTmpl, Microsoft.Office.Interop.Excel.Worksheet workSheetComp, Microsoft.Office.Interop.Excel.Range xlRange, OfficeApps msApps)
        {
            switch (drarovioComp.Type)
            {
                case "BarChart":
                case "ColumnChart":
                case "LineChart":
                case "PieChart":
                case "ScatterChart":
                case "StockChart":
                    ProcessChart(drarovioComp, xlFilePath, instruction, workSheetTmpl, workSheetComp, xlRange, msApps);
                    break;
                case "Text":
                case "Grid":
                case "Raw":
                    ProcessGridTextImport(drarovioComp, xlFilePath, instruction, workSheetTmpl, workSheetComp, xlRange, msApps);
                    break;
            }
        }
        /// <summary>
        /// Places the first chart on the component sheet into the template as an EMF picture at the
        /// tag cell. Around it go any error, heading, caption and second error rows, copied from
        /// column 1 of the component sheet. Rows are written top to bottom: error, heading,
        /// picture, caption, second error. currRow moves down one per row written, and also past
        /// the extra rows a tall picture spans.
        /// </summary>
        private void ProcessChart(DRAROVIOComponent drarovioComp, string xlFilePath, string instruction, Microsoft.Office.Interop.Excel.Worksheet workSheetTmpl, Microsoft.Office.Interop.Excel.Worksheet workSheetComp, Microsoft.Office.Interop.Excel.Range firstRange, OfficeApps msApps)
        {
            Microsoft.Office.Interop.Excel.ChartObjects xlChartObjects = null;
            Microsoft.Office.Interop.Excel.ChartObject xlChartObject = null;
            Microsoft.Office.Interop.Excel.Chart xlChart = null;
            Microsoft.Office.Interop.Excel.Shapes xlShapes = null;
            Microsoft.Office.Interop.Excel.Range componentCells = null;
            Microsoft.Office.Interop.Excel.Range templateCells = null;
            Microsoft.Office.Interop.Excel.Range currRange = null;
            Microsoft.Office.Interop.Excel.Range endRange = null;
            Microsoft.Office.Interop.Excel.Range tmpRange = null;
            int currRow = firstRange.Row;
            int currCol = firstRange.Column;

            const int imgWidthCols = 1;
            int imgHeightRows;
            string currDecimalSeparator = null;
            string currThousandSeparator = null;

            Microsoft.Office.Interop.Excel.Application xlCurrApp = msApps.GetNewExcelApp();
            // When the report sets its own decimal separator, Excel's current separators are kept
            // here. They are replaced by the report's before the chart export and restored in the
            // finally block, so the application ends with its previous settings.
            if (_reportDetails.DecimalSeparator != null)
            {
                currDecimalSeparator = xlCurrApp.DecimalSeparator;
                currThousandSeparator = xlCurrApp.ThousandsSeparator;
            }
            // The picture is exported beside the output workbook under its name plus .emf, and
            // deleted in the finally block.
            string emfFileName = xlFilePath + ".emf";

            try
            {
                xlChartObjects = (Microsoft.Office.Interop.Excel.ChartObjects)workSheetComp.ChartObjects(msApps._missing);
                xlChartObject = (Microsoft.Office.Interop.Excel.ChartObject)xlChartObjects.Item(1);
                xlChart = xlChartObject.Chart;
                componentCells = workSheetComp.Cells;
                templateCells = workSheetTmpl.Cells;

                if (_reportDetails.DecimalSeparator != null)
                {
                    xlCurrApp.DecimalSeparator = _reportDetails.DecimalSeparator; ;
                    xlCurrApp.ThousandsSeparator = _reportDetails.ThousandSeparator;
                }
                OfficeHelper.SaveChartAs(xlChart, msApps, emfFileName, "EMF");
                long width;
                long height;

                // The EMF size is read in EMUs and converted to points; the height decides how
                // many rows the picture needs.
                SpreadsheetHelper.FindImageSize(emfFileName, CommonConstants.RawFileFormat.emf, 1, out width, out height);
                float picWidthPts = (float)MeasureConverter.EMUToPoints(width);
                float picHeightPts = (float)MeasureConverter.EMUToPoints(height);
                imgHeightRows = GetNumOfPictureRows(picHeightPts);

                // The block height is the picture rows plus one row for each error, second error
                // and heading row present, plus the caption row unless the instruction is P.
                // Example: a 500-point chart with an error row and a caption needs 2 + 1 + 1 = 4
                // rows.
                if (drarovioComp.XLErrorRow > 0)
                {
                    imgHeightRows++;
                }
                if (drarovioComp.XLErrorRow2 > 0)
                {
                    imgHeightRows++;
                }
                if (drarovioComp.XLPHRow > 0)
                {
                    imgHeightRows++;
                }
                if (drarovioComp.XLCapRow > 0 && instruction != "P")
                {
                    imgHeightRows++;
                }

                // endRange is the top cell and currRange the bottom cell of a block imgWidthCols
                // wide. ShiftRange makes room as the instruction says. PasteFormats then copies
                // the starting cell's formats across the block, or the formats of the row above or
                // column to the left after whole-row or whole-column insertion.
                endRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow, currCol);
                currRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow + imgHeightRows - 1, currCol + imgWidthCols - 1);
                string entire = ShiftRange(instruction, endRange, currRange, templateCells, msApps);
                if (instruction != "P")
                {
                    PasteFormats(currRow, currCol, currRow, currCol, currRow + imgHeightRows - 1, currCol + imgWidthCols - 1, entire, templateCells, msApps);
                }

                OfficeHelper.NAR(endRange); endRange = null;
                // Fetched again after the insertion so it refers to the cell now at the tag's
                // position.
                endRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow, currCol);

                if (instruction != "P")
                {
                    // Widens the column to fit the picture; a column already wide enough is left
                    // alone.
                    SetColumnWidth(picWidthPts, endRange);
                }

                if (drarovioComp.XLErrorRow > 0)
                {
                    OfficeHelper.NAR(endRange); endRange = null;
                    endRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow, currCol);
                    currRow++;
                    OfficeHelper.NAR(tmpRange); tmpRange = null;
                    tmpRange = (Microsoft.Office.Interop.Excel.Range)componentCells.get_Item(drarovioComp.XLErrorRow, 1);
                    OfficeHelper.CopyExcelRangeCells(tmpRange, endRange, msApps);
                }

                if (drarovioComp.XLPHRow > 0)
                {
                    OfficeHelper.NAR(endRange); endRange = null;
                    endRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow, currCol);
                    currRow++;
                    OfficeHelper.NAR(tmpRange); tmpRange = null;
                    tmpRange = (Microsoft.Office.Interop.Excel.Range)componentCells.get_Item(drarovioComp.XLPHRow, 1);
                    OfficeHelper.CopyExcelRangeCells(tmpRange, endRange, msApps);
                    // A Fixed heading gets its height converted from twips; any other heading has
                    // its entire row auto-fitted to the copied content.
                    if (drarovioComp.ComponentStyle.PrecedingHeading.HtType == "Fixed")
                    {
                        endRange.RowHeight = MeasureConverter.TwipsToPoints(drarovioComp.ComponentStyle.PrecedingHeading.HtTwips);
                    }
                    else
                    {
                        OfficeHelper.NAR(currRange); currRange = null;
                        currRange = endRange.EntireRow;
                        currRange.AutoFit();
                    }
                }

                OfficeHelper.NAR(endRange); endRange = null;
                endRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow, currCol);
                currRow++;
                // The picture's top-left corner is the current cell's left and top in points.
                // AddPicture stores the image in the workbook rather than linking to the file, at
                // its exported width and height.
                double xlLeft = (double)endRange.Left;
                double xlTop = (double)endRange.Top;

                xlShapes = workSheetTmpl.Shapes;
                xlShapes.AddPicture(emfFileName, Microsoft.Office.Core.MsoTriState.msoFalse, Microsoft.Office.Core.MsoTriState.msoTrue, (float)xlLeft, (float)xlTop, picWidthPts, picHeightPts);

                if (instruction != "P")
                {
                    // The rows under the picture are sized to its height, and currRow returns as
                    // the row after the last one the picture covers, ready for the caption.
                    currRow = SetHeightOfPictureRows(picHeightPts, ref endRange, templateCells, currRow);
                }

                // Caption and second error rows follow the picture, each copied from column 1 of
                // its row on the component sheet into the next template row.
                if (drarovioComp.XLCapRow > 0)
                {
                    OfficeHelper.NAR(endRange); endRange = null;
                    endRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow, currCol);
                    currRow++;
                    OfficeHelper.NAR(tmpRange); tmpRange = null;
                    tmpRange = (Microsoft.Office.Interop.Excel.Range)componentCells.get_Item(drarovioComp.XLCapRow, 1);
                    OfficeHelper.CopyExcelRangeCells(tmpRange, endRange, msApps);
                }

                if (drarovioComp.XLErrorRow2 > 0)
                {
                    OfficeHelper.NAR(endRange); endRange = null;
                    endRange = (Microsoft.Office.Interop.Excel.Range)templateCells.get_Item(currRow, currCol);
                    currRow++;
                    OfficeHelper.NAR(tmpRange); tmpRange = null;
                    tmpRange = (Microsoft.Office.Interop.Excel.Range)componentCells.get_Item(drarovioComp.XLErrorRow2, 1);
                    OfficeHelper.CopyExcelRangeCells(tmpRange, endRange, msApps);
                }
            }
            finally
            {
                if (xlShapes != null)
                {
                    OfficeHelper.NAR(xlShapes);
                    xlShapes = null;
                }
                if (xlChart != null)
                {
                    OfficeHelper.NAR(xlChart);
                    xlChart = null;
                }
                if (xlChartObject != null)
                {
                    OfficeHelper.NAR(xlChartObject);
                    xlChartObject = null;
                }
                if (xlChartObjects != null)
                {
                    OfficeHelper.NAR(xlChartObjects);
                    xlChartObjects = null;
                }
                if (tmpRange != null)
                {
                    OfficeHelper.NAR(tmpRange);
                    tmpRange = null;
                }
                if (componentCells != null)
                {
                    OfficeHelper.NAR(componentCells);
                    componentCells = null;
                }
                if (templateCells != null)
                {
                    OfficeHelper.NAR(templateCells);
                    templateCells = null;
                }
                if (endRange != null)
                {
                    OfficeHelper.NAR(endRange);
                    endRange = null;
                }
                if (currRange != null)
                {
                    OfficeHelper.NAR(currRange);
                    currRange = null;
                }
                if (_reportDetails.DecimalSeparator != null)
                {
                    xlCurrApp.DecimalSeparator = currDecimalSeparator;
                    xlCurrApp.ThousandsSeparator = currThousandSeparator;
                }
                UtilityHelper.DeleteFile(emfFileName);
            }
        }

        /// <summary>
        /// Copies a Text, Grid or Raw component's cell block, from XLCompRow1/XLCompCol1 to
        /// XLCompRow2/XLCompCol2 on the component sheet, into the template at the tag cell. The
        /// same optional error, heading, caption and second error rows used for charts surround it.
        /// </summary>
        private void ProcessGridTextImport(DRAROVIOComponent drarovioComp, string xlFilePath, string instruction, Microsoft.Office.Interop.Excel.Worksheet workSheetTmpl, Microsoft.Office.Interop.Excel.Worksheet workSheetComp, Microsoft.Office.Interop.Excel.Range firstRange, OfficeApps msApps)
        {
            Microsoft.Office.Interop.Excel.Range xlCompCells = null;
            Microsoft.Office.Interop.Excel.Range xlTmplCells = null;
            Microsoft.Office.Interop.Excel.Range xlTmpRange = null;
            Microsoft.Office.Interop.Excel.Range xlCurrRange = null;
            Microsoft.Office.Interop.Excel.Range xlEndRange = null;
            Microsoft.Office.Interop.Excel.Range xlEntireCell = null;
            int currRow = firstRange.Row;
            int currCol = firstRange.Column;

            try
            {
                xlCompCells = workSheetComp.Cells;
                xlTmplCells = workSheetTmpl.Cells;

                // Example: a block over rows 3 to 7 and columns 1 to 4, with an error row and a
                // caption, gives 4 columns and 5 + 2 = 7 rows to make room for. The caption is not
                // counted with P. If either count is zero or less, nothing is inserted or copied.
                int numberColumns = drarovioComp.XLCompCol2 - drarovioComp.XLCompCol1 + 1;
                int numberRows = drarovioComp.XLCompRow2 - drarovioComp.XLCompRow1 + 1;
                if (drarovioComp.XLErrorRow > 0)
                {
                    numberRows++;
                }
                if (drarovioComp.XLErrorRow2 > 0)
                {
                    numberRows++;
                }
                if (drarovioComp.XLPHRow > 0)
                {
                    numberRows++;
                }
                if (drarovioComp.XLCapRow > 0 && instruction != "P")
                {
                    numberRows++;
                }

                if (numberColumns > 0 && numberRows > 0)
                {
                    xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow, currCol);
                    xlEndRange = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow + numberRows - 1, currCol + numberColumns - 1);
                    string entire = ShiftRange(instruction, xlCurrRange, xlEndRange, xlTmplCells, msApps);
                    if (instruction != "P")
                    {
                        PasteFormats(currRow, currCol, currRow, currCol, currRow + numberRows - 1, currCol + numberColumns - 1, entire, xlTmplCells, msApps);
                    }

                    // The error row's cell is copied and, unless the instruction is P, its row
                    // height too.
                    if (drarovioComp.XLErrorRow > 0)
                    {
                        OfficeHelper.NAR(xlCurrRange); xlCurrRange = null;
                        xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow, currCol);
                        currRow++;
                        OfficeHelper.NAR(xlTmpRange); xlTmpRange = null;
                        xlTmpRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(drarovioComp.XLErrorRow, 1);
                        OfficeHelper.CopyExcelRangeCells(xlTmpRange, xlCurrRange, msApps);
                        if (instruction != "P")
                        {
                            xlCurrRange.RowHeight = (double)xlTmpRange.RowHeight;
                        }
                    }

                    if (drarovioComp.XLPHRow > 0)
                    {
                        OfficeHelper.NAR(xlCurrRange); xlCurrRange = null;
                        xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow, currCol);
                        currRow++;
                        OfficeHelper.NAR(xlTmpRange); xlTmpRange = null;
                        xlTmpRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(drarovioComp.XLPHRow, 1);
                        OfficeHelper.CopyExcelRangeCells(xlTmpRange, xlCurrRange, msApps);
                        // A Fixed heading height from twips applies even with P; otherwise the
                        // component row's height is copied unless the instruction is P.
                        if (drarovioComp.ComponentStyle.PrecedingHeading.HtType == "Fixed")
                        {
                            xlCurrRange.RowHeight = MeasureConverter.TwipsToPoints(drarovioComp.ComponentStyle.PrecedingHeading.HtTwips);
                        }
                        else if (instruction != "P")
                        {
                            xlCurrRange.RowHeight = (double)xlTmpRange.RowHeight;
                        }
                    }

                    OfficeHelper.NAR(xlCurrRange); xlCurrRange = null;
                    xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow, currCol);
                    // The block is copied only when its first row is positive, with its top-left
                    // corner at the current cell. Unless the instruction is P, each target row and
                    // column then grows, never shrinks, to at least the component's row height and
                    // column width.
                    if (drarovioComp.XLCompRow1 > 0)
                    {
                        OfficeHelper.NAR(xlEndRange); xlEndRange = null;
                        xlEndRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(drarovioComp.XLCompRow1, drarovioComp.XLCompCol1);
                        OfficeHelper.NAR(xlEntireCell); xlEntireCell = null;
                        xlEntireCell = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(drarovioComp.XLCompRow2, drarovioComp.XLCompCol2);
                        OfficeHelper.NAR(xlTmpRange); xlTmpRange = null;
                        xlTmpRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Range(xlEndRange, xlEntireCell);

                        OfficeHelper.CopyExcelRangeAll(xlTmpRange, xlCurrRange, msApps);
                        if (instruction != "P")
                        {
                            for (int row = drarovioComp.XLCompRow1; row <= drarovioComp.XLCompRow2; row++)
                            {
                                OfficeHelper.NAR(xlEndRange); xlEndRange = null;
                                xlEndRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(row, drarovioComp.XLCompCol1);
                                OfficeHelper.NAR(xlEntireCell); xlEntireCell = null;
                                xlEntireCell = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow + row - drarovioComp.XLCompRow1, currCol);
                                if ((double)xlEndRange.RowHeight > (double)xlEntireCell.RowHeight)
                                {
                                    xlEntireCell.RowHeight = (double)xlEndRange.RowHeight;
                                }
                            }
                            for (int column = drarovioComp.XLCompCol1; column <= drarovioComp.XLCompCol2; column++)
                            {
                                OfficeHelper.NAR(xlEndRange); xlEndRange = null;
                                xlEndRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(drarovioComp.XLCompRow1, column);
                                OfficeHelper.NAR(xlEntireCell); xlEntireCell = null;
                                xlEntireCell = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow, currCol + column - drarovioComp.XLCompCol1);
                                if ((double)xlEndRange.ColumnWidth > (double)xlEntireCell.ColumnWidth)
                                {
                                    xlEntireCell.ColumnWidth = (double)xlEndRange.ColumnWidth;
                                }
                            }
                        }
                        // currRow moves past the block; for rows 3 to 7 it advances by 5.
                        currRow = currRow + drarovioComp.XLCompRow2 - drarovioComp.XLCompRow1 + 1;
                    }
                    // Caption and second error rows are copied below the block; only the caption
                    // also takes its row height, and only when the instruction is not P.
                    if (drarovioComp.XLCapRow > 0)
                    {
                        OfficeHelper.NAR(xlCurrRange); xlCurrRange = null;
                        xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow, currCol);
                        currRow++;
                        OfficeHelper.NAR(xlTmpRange);xlTmpRange = null;
                        xlTmpRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(drarovioComp.XLCapRow, 1);
                        OfficeHelper.CopyExcelRangeCells(xlTmpRange, xlCurrRange, msApps);
                        if (instruction != "P")
                        {
                            xlCurrRange.RowHeight = (double)xlTmpRange.RowHeight;
                        }
                    }
                    if (drarovioComp.XLErrorRow2 > 0)
                    {
                        OfficeHelper.NAR(xlCurrRange); xlCurrRange = null;
                        xlCurrRange = (Microsoft.Office.Interop.Excel.Range)xlTmplCells.get_Item(currRow, currCol);
                        currRow++;
                        OfficeHelper.NAR(xlTmpRange);xlTmpRange = null;
                        xlTmpRange = (Microsoft.Office.Interop.Excel.Range)xlCompCells.get_Item(drarovioComp.XLErrorRow2, 1);
                        OfficeHelper.CopyExcelRangeCells(xlTmpRange, xlCurrRange, msApps);
                    }
                }
            }
            finally
            {
                if (xlTmpRange != null)
                {
                    OfficeHelper.NAR(xlTmpRange);
                    xlTmpRange = null;
                }
                if (xlEntireCell != null)
                {
                    OfficeHelper.NAR(xlEntireCell);
                    xlEntireCell = null;
                }
                if (xlCompCells != null)
                {
                    OfficeHelper.NAR(xlCompCells);
                    xlCompCells = null;
                }
                if (xlTmplCells != null)
                {
                    OfficeHelper.NAR(xlTmplCells);
                    xlTmplCells = null;
                }
                if (xlCurrRange != null)
                {
                    OfficeHelper.NAR(xlCurrRange);
                    xlCurrRange = null;
                }
                if (xlEndRange != null)
                {
                    OfficeHelper.NAR(xlEndRange);
                    xlEndRange = null;
                }
            }
        }

        /// <summary>
        /// Fits a column to a picture width in points. ColumnWidth is in characters while Width is
        /// in points, so the width starts at widthPts / 5.7. It then steps up one character at a
        /// time until the column is at least as wide, then down by tenths until it is no wider.
        /// Example: a 200-point picture starts near 35.09 characters.
        /// </summary>
        private void SetColumnWidth(float widthPts, Microsoft.Office.Interop.Excel.Range exlRange)
        {
            if (widthPts > (double)exlRange.Width)
            {
                exlRange.ColumnWidth = widthPts / 5.7F;
                while (Convert.ToSingle(exlRange.Width) < widthPts)
                {
                    exlRange.ColumnWidth = Convert.ToSingle(exlRange.ColumnWidth) + 1;
                }
                while (Convert.ToSingle(exlRange.Width) > widthPts)
                {
                    exlRange.ColumnWidth = Convert.ToSingle(exlRange.ColumnWidth) - .1F;
                }
            }
        }
        /// <summary>
        /// Counts the rows, of at most 409 points each, needed to stack a picture of this height.
        /// 409 points or less needs 1 row, 410 needs 2, and 1000 needs 3 (409 + 409 + 182).
        /// </summary>
        private int GetNumOfPictureRows(float shapeHeight)
        {
            const int CELL_HEIGHT_MAX = 409; //409pts (or 545px or 5.67in)
            int imgHeightRows = 1;
            if (shapeHeight > CELL_HEIGHT_MAX)
            {
                float glp = shapeHeight;
                do
                {
                    imgHeightRows++;
                    glp = glp - CELL_HEIGHT_MAX;
                } while (glp > CELL_HEIGHT_MAX);
            }
            return imgHeightRows;
        }

        /// <summary>
        /// Sizes the rows under a picture to its height and returns the row after the last one
        /// used. A picture of 409 points or less only raises the first row if that row is shorter.
        /// A taller picture puts 409 on each full row and the remainder on the last row. Example:
        /// for 1000 points, the picture row and the next row get 409 and the third gets 182, and
        /// currRow comes back two higher than it entered.
        /// </summary>
        private int SetHeightOfPictureRows(float shapeHeight, ref Microsoft.Office.Interop.Excel.Range xlRange, Microsoft.Office.Interop.Excel.Range xlToCells, int currRow)
        {
            const int CELL_HEIGHT_MAX = 409; //409pts (or 545px or 5.67in)
            Microsoft.Office.Interop.Excel.Range exlRangeTmp = null;
            try
            {
                exlRangeTmp = xlRange;
                double startRowHeight = (double)exlRangeTmp.RowHeight;

                if (shapeHeight <= CELL_HEIGHT_MAX)
                {
                    if (shapeHeight > startRowHeight)
                    {
                        exlRangeTmp.RowHeight = shapeHeight;
                    }
                }
                else
                {
                    float shapeHeightPts = shapeHeight;
                    do
                    {
                        exlRangeTmp.RowHeight = CELL_HEIGHT_MAX;
                        OfficeHelper.NAR(exlRangeTmp); exlRangeTmp = null;
                        // Reads currRow and then increments it, so the next row is addressed in
                        // column 1, where only its height matters.
                        exlRangeTmp = (Microsoft.Office.Interop.Excel.Range)xlToCells[currRow++, 1];
                        shapeHeightPts = shapeHeightPts - CELL_HEIGHT_MAX;
                    } while (shapeHeightPts > CELL_HEIGHT_MAX);
                    exlRangeTmp.RowHeight = shapeHeightPts;
                }
            }
            finally
            {

                if (exlRangeTmp != null)
                {
                    OfficeHelper.NAR(exlRangeTmp);
                    exlRangeTmp = null;
                }
            }
            return currRow;
        }

        /// <summary>
        /// Inserts blank cells over the range between the two cells, taking formats from the left
        /// or above. R shifts existing cells right, D shifts them down, AR inserts whole columns
        /// and AD whole rows across the range. Any other instruction, including P and empty,
        /// inserts nothing. The result tells PasteFormats what happened: C for whole columns, R for
        /// whole rows, empty otherwise.
        /// </summary>
        private string ShiftRange(string instruction, Microsoft.Office.Interop.Excel.Range xlCurrRange, Microsoft.Office.Interop.Excel.Range xlEndRange, Microsoft.Office.Interop.Excel.Range xlCells, OfficeApps msApps)
        {
            Microsoft.Office.Interop.Excel.Range xlTempRange1 = null;
            Microsoft.Office.Interop.Excel.Range xlTempRange2 = null;
            Microsoft.Office.Interop.Excel.Range xlTempRange = null;
            string entire = "";
            try
            {
                switch (instruction)
                {
                    case "R":
                        xlTempRange = xlCells.get_Range(xlCurrRange, xlEndRange);
                        xlTempRange.Insert(msApps._xlShiftRight, msApps._xlFormatFromLeftOrAbove);
                        break;
                    case "D":
                        xlTempRange = xlCells.get_Range(xlCurrRange, xlEndRange);
                        xlTempRange.Insert(msApps._xlShiftDown, msApps._xlFormatFromLeftOrAbove);
                        break;
                    case "AR":
                        xlTempRange1 = xlCurrRange.EntireColumn;
                        xlTempRange2 = xlEndRange.EntireColumn;
                        xlTempRange = xlCells.get_Range(xlTempRange1, xlTempRange2);
                        xlTempRange.Insert(msApps._missing, msApps._xlFormatFromLeftOrAbove);
                        entire = "C";
                        break;
                    case "AD":
                        xlTempRange1 = xlCurrRange.EntireRow;
                        xlTempRange2 = xlEndRange.EntireRow;
                        xlTempRange = xlCells.get_Range(xlTempRange1, xlTempRange2);
                        xlTempRange.Insert(msApps._missing, msApps._xlFormatFromLeftOrAbove);
                        entire = "R";
                        break;
                }
            }
            finally
            {
                if (xlTempRange1 != null)
                {
                    OfficeHelper.NAR(xlTempRange1);
                    xlTempRange1 = null;
                }
                if (xlTempRange2 != null)
                {
                    OfficeHelper.NAR(xlTempRange2);
                    xlTempRange2 = null;
                }
                if (xlTempRange != null)
                {
                    OfficeHelper.NAR(xlTempRange);
                    xlTempRange = null;
                }
            }
            return entire;
        }

        /// <summary>
        /// Copies formats from one source onto the block from (R1, C1) to (R2, C2). With R, the
        /// source is the whole row above R0, or row 1 when R0 is 1, pasted onto whole rows. With C,
        /// it is the whole column left of C0, pasted onto whole columns. Otherwise it is the single
        /// cell at (R0, C0). Example: whole rows inserted at rows 5 to 8 take row 4's formats.
        /// </summary>
        private void PasteFormats(int R0, int C0, int R1, int C1, int R2, int C2, string entire, Microsoft.Office.Interop.Excel.Range xlCells, OfficeApps msApps)
        {
            Microsoft.Office.Interop.Excel.Range currRange = null;
            Microsoft.Office.Interop.Excel.Range sourceRange = null;
            Microsoft.Office.Interop.Excel.Range start = null;
            Microsoft.Office.Interop.Excel.Range current = null;
            Microsoft.Office.Interop.Excel.Range end = null;
            Microsoft.Office.Interop.Excel.Range pasteToRange = null;
            Microsoft.Office.Interop.Excel.Range xlDest = null;

            try
            {
                switch (entire)
                {
                    case "R":
                        if (R0 > 1) R0--;
                        start = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R0, C0);
                        current = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R1, C1);
                        end = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R2, C2);
                        currRange = start.EntireRow;
                        sourceRange = current.EntireRow;
                        pasteToRange = end.EntireRow;
                        break;
                    case "C":
                        if (C0 > 1) C0--;
                        start = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R0, C0);
                        current = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R1, C1);
                        end = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R2, C2);
                        currRange = start.EntireColumn;
                        sourceRange = current.EntireColumn;
                        pasteToRange = end.EntireColumn;
                        break;
                    default:
                        start = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R0, C0);
                        currRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R0, C0);
                        sourceRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R1, C1);
                        pasteToRange = (Microsoft.Office.Interop.Excel.Range)xlCells.get_Item(R2, C2);
                        break;
                }

                xlDest = xlCells.get_Range(sourceRange, pasteToRange);

                // Copy and PasteSpecial go through the clipboard, so they run under the global
                // mutex together with the CutCopyMode reset that ends copy mode. Other code taking
                // the same lock cannot copy in between.
                lock (ThreadLockHelper.Instance.GetGlobalMutex())
                {
                    currRange.Copy(msApps._missing);
                    xlDest.PasteSpecial(Microsoft.Office.Interop.Excel.XlPasteType.xlPasteFormats, Microsoft.Office.Interop.Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone, msApps._false, msApps._false);
                    Microsoft.Office.Interop.Excel.Application xlApp = msApps.GetNewExcelApp();
                    xlApp.CutCopyMode = 0;
                }
            }
            finally
            {
                if (currRange != null)
                {
                    OfficeHelper.NAR(currRange);
                    currRange = null;
                }
                if (sourceRange != null)
                {
                    OfficeHelper.NAR(sourceRange);
                    sourceRange = null;
                }
                if (end != null)
                {
                    OfficeHelper.NAR(end);
                    end = null;
                }
                if (current != null)
                {
                    OfficeHelper.NAR(current);
                    current = null;
                }
                if (pasteToRange != null)
                {
                    OfficeHelper.NAR(pasteToRange);
                    pasteToRange = null;
                }
                if (xlDest != null)
                {
                    OfficeHelper.NAR(xlDest);
                    xlDest = null;
                }
            }
        }

    }
}
