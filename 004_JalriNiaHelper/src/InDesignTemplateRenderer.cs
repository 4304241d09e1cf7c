/*
 * Fills placeholders in an InDesign document opened through COM. FillTemplateDocument walks pages,
 * text frames, table cells and text style ranges, and hands each range to
 * ProcessStyleRangeForTemplateOutput, which rewrites $...$ tags with exactly two dots using the
 * report's tag map or tag source list. Every COM object picked up during the walk is passed to
 * OfficeHelper.NAR in a finally block, innermost first, so this also happens when a step throws.
 * The document is saved only when at least one range was rewritten, and once opened it is closed
 * without saving under a global lock before its own reference goes to NAR.
 */
using System;
using System.Linq;
using System.Text;

using InDesign;
using log4net;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper
{
    /// <summary>
    /// The report data used for substitution comes from the ReportDetails given to the constructor
    /// and is read back through the inherited _reportDetails field.
    /// </summary>
    public class InDesignTemplateRenderer : AbstractTemplateRenderer
    {
        public InDesignTemplateRenderer(Domain.ReportDetails reportDetails) : base(reportDetails) { }

        /// <summary>
        /// Works on the file at reportFilePath in place: tags are substituted, the document is
        /// saved only if something changed, and it is closed on every exit path, including
        /// exceptions thrown during the traversal.
        /// </summary>
        public override void FillTemplateDocument(string reportFilePath, DAO.GeneralDAO dao, Helper.OfficeAutomation.OfficeApps msApps)
        {
            // Stays null until PrepareInDesignDoc returns, so the outer finally block closes only
            // a document that was actually opened.
            Document doc = null;

            try
            {
                doc = OfficeHelper.PrepareInDesignDoc(msApps, reportFilePath, false);

                // Set once any style range reports a substitution and never reset, so a single
                // rewritten range anywhere in the document triggers the save at the end.
                bool BII_Found = false;
                // InDesign collections are 1-based, so every loop here runs from 1 to Count
                // inclusive.
                for (int x = 1; x <= doc.Pages.Count; x++)
                {
                    Pages pages = null;
                    Page page = null;
                    TextFrames pagetextFrames = null;

                    try
                    {
                        // The Pages collection is fetched again on each pass, so each iteration
                        // owns its own reference and hands it to NAR in its own finally block.
                        pages = doc.Pages;
                        page = (InDesign.Page)pages[x];
                        pagetextFrames = page.TextFrames;
                        for (int textFrameCounter = 1; textFrameCounter <= pagetextFrames.Count; textFrameCounter++)
                        {
                            TextFrame textFrame = null;
                            Tables tables = null;
                            TextStyleRanges textStyleRanges = null;

                            try
                            {
                                textFrame = (TextFrame)pagetextFrames[textFrameCounter];

                                tables = textFrame.Tables;
                                // A frame that holds tables is processed only through its table
                                // cells; text style ranges of that frame outside the tables are
                                // not visited in this case.
                                if (tables.Count > 0)
                                {
                                    for (int tableCounter = 1; tableCounter <= tables.Count; tableCounter++)
                                    {
                                        Table objTable = null;
                                        Cells cells = null;

                                        try
                                        {
                                            objTable = (Table)tables[tableCounter];

                                            cells = objTable.Cells;
                                            // Each cell's style ranges get the same treatment as
                                            // those of a frame without tables.
                                            for (int i = 1; i <= cells.Count; i++)
                                            {
                                                Cell cell = null;
                                                TextStyleRanges tableTextStyleRanges = null;

                                                try
                                                {

                                                    cell = (Cell)cells[i];
                                                    tableTextStyleRanges = cell.TextStyleRanges;
                                                    for (int j = 1; j <= tableTextStyleRanges.Count; j++)
                                                    {
                                                        TextStyleRange idStyleRange = null;

                                                        try
                                                        {
                                                            idStyleRange = (TextStyleRange)tableTextStyleRanges[j];
                                                            // True means this range's Contents were already
                                                            // rewritten inside the call; false means the range
                                                            // was left untouched.
                                                            bool isSound = ProcessStyleRangeForTemplateOutput(idStyleRange);
                                                            if (isSound)
                                                                BII_Found = true;
                                                        }
                                                        finally
                                                        {
                                                            if (idStyleRange != null)
                                                            {
                                                                OfficeHelper.NAR(idStyleRange);
                                                                idStyleRange = null;
                                                            }
                                                        }
                                                    }

                                                }
                                                finally
                                                {
                                                    if (tableTextStyleRanges != null)
                                                    {
                                                        OfficeHelper.NAR(tableTextStyleRanges);
                                                        tableTextStyleRanges = null;
                                                    }
                                                    if (cell != null)
                                                    {
                                                        OfficeHelper.NAR(cell);
                                                        cell = null;
                                                    }
                                                }
                                            }

                                        }
                                        finally
                                        {
                                            if (objTable != null)
                                            {
                                                OfficeHelper.NAR(objTable);
                                                objTable = null;
                                            }
                                        }
                                    }
                                }
                                else
                                {
                                    // Taken only for frames with no tables; this is the only path
                                    // that assigns textStyleRanges.
                                    textStyleRanges = textFrame.TextStyleRanges;
                                    for (int i = 1; i <= textStyleRanges.Count; i++)
                                    {
                                        TextStyleRange idStyleRange = null;

                                        try
                                        {
                                            idStyleRange = (TextStyleRange)textStyleRanges[i];
                                            bool isSound = ProcessStyleRangeForTemplateOutput(idStyleRange);
                                            if (isSound)
                                                BII_Found = true;
                                        }
                                        finally
                                        {
                                            if (idStyleRange != null)
                                            {
                                                OfficeHelper.NAR(idStyleRange);
                                                idStyleRange = null;
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                // References go to NAR in reverse order of acquisition. The null
                                // checks cover frames that took the table path, where
                                // textStyleRanges is never set, and frames that threw before a
                                // variable was assigned.
                                if (textStyleRanges != null)
                                {
                                    OfficeHelper.NAR(textStyleRanges);
                                    textStyleRanges = null;
                                }
                                if (tables != null)
                                {
                                    OfficeHelper.NAR(tables);
                                    tables = null;
                                }
                                if (textFrame != null)
                                {
                                    OfficeHelper.NAR(textFrame);
                                    textFrame = null;
                                }
                            }
                        }
                    }
                    finally
                    {
                        // Same reverse-order hand-off for the per-page objects, which runs even if
                        // processing a frame on this page threw.
                        if (pagetextFrames != null)
                        {
                            OfficeHelper.NAR(pagetextFrames);
                            pagetextFrames = null;
                        }
                        if (page != null)
                        {
                            OfficeHelper.NAR(page);
                            page = null;
                        }
                        if (pages != null)
                        {
                            OfficeHelper.NAR(pages);
                            pages = null;
                        }
                    }
                }

                // Skipping the save leaves the file unchanged when no tag was substituted
                // anywhere.
                if (BII_Found)
                {
                    doc.Save(Type.Missing, false, Type.Missing, false);
                }
            }
            finally
            {
                if (doc != null)
                {
                    // Closing happens under the process-wide mutex from ThreadLockHelper, so only
                    // one thread closes a document through this path at a time.
                    lock (ThreadLockHelper.Instance.GetGlobalMutex())
                    {
                        // idNo discards unsaved edits; any wanted changes were already written by
                        // the Save call above.
                        doc.Close(idSaveOptions.idNo, Type.Missing, Type.Missing, false);
                    }
                    OfficeHelper.NAR(doc);
                    doc = null;
                }
            }
        }


        /// <summary>
        /// Rewrites one style range's text and returns true only when at least one tag was
        /// resolved; only then is Contents written back. Example: "Total: $a.b.c$ units" with
        /// "$A.B.C$" mapped to "5" in the tag map becomes "Total: 5 units".
        /// </summary>
        public bool ProcessStyleRangeForTemplateOutput(TextStyleRange idStyleRange)
        {
            bool isSuccess = false;
            // The whole text of the range is scanned, and result shrinks as tags are consumed from
            // the left.
            string result = (string)idStyleRange.Contents;

            bool isBIIAvailable = false;
            StringBuilder outputStr = new StringBuilder();
            // Each loop pass appends the text before a tag and the tag's replacement, then
            // continues on the remainder after the closing $.
            int startTagIndex = result.IndexOf("$");

            while (startTagIndex >= 0)
            {
                int endTagIndex = result.IndexOf("$", startTagIndex + 1);

                // The first condition always holds inside the loop, so the branch turns only on
                // whether a closing $ exists.
                if (startTagIndex >= 0 && endTagIndex > startTagIndex)
                {
                    // The tag keeps both dollar signs and is uppercased, so "$a.b.c$" is looked up
                    // as "$A.B.C$".
                    string tagVariable = result.Substring(startTagIndex, (endTagIndex - startTagIndex) + 1).ToUpper();
                    string preTagVariableString = result.Substring(0, startTagIndex);
                    string postTagVariableString = result.Substring(endTagIndex + 1);
                    outputStr.Append(preTagVariableString);

                    // Exactly two dots make a substitutable tag: "$A.B.C$" splits into three
                    // parts, while "$X$", "$$" or "$A.B$" are copied through below with their
                    // original case.
                    bool isBIIVariable = (tagVariable.Split('.').Length == 3);

                    if (isBIIVariable)
                    {
                        bool isMatchFound = false;
                        string substitutionVariableValue = "";

                        // 1. Check tag value map first
                        if (_reportDetails.RDOStyle.TagValueMap[0].ContainsKey(tagVariable))
                        {
                            // The value comes from the first dictionary in TagValueMap, keyed by
                            // the full uppercased tag including the dollar signs.
                            substitutionVariableValue = _reportDetails.RDOStyle.TagValueMap[0][tagVariable];
                            isMatchFound = true;
                        }
                        else
                        {
                            // 2. Check if within source records
                            int startIndex = tagVariable.IndexOf('.');
                            // After the two IndexOf calls startIndex points at the second dot; for
                            // "$A.B.C$" that is index 4, so the prefix checked next is "$A.B."
                            // with its trailing dot.
                            startIndex = tagVariable.IndexOf('.', startIndex + 1);
                            if (_reportDetails.RDOStyle.TagSourceList.Contains(tagVariable.Substring(0, startIndex + 1)))
                            {
                                // A tag whose prefix is in the source list but has no mapped value
                                // is replaced with empty text, so it disappears from the output.
                                substitutionVariableValue = "";
                                isMatchFound = true;
                            }
                        }

                        if (isMatchFound)
                        {
                            outputStr.Append(substitutionVariableValue);
                            isBIIAvailable = true;
                        }
                        else
                        {
                            // An unresolved two-dot tag is kept in uppercase. That change reaches
                            // the document only if another tag in the same range was resolved,
                            // because Contents is written only when isBIIAvailable is set.
                            outputStr.Append(tagVariable);
                        }
                    }
                    else
                    {
                        // Taken from result rather than tagVariable, so non-variable text between
                        // dollar signs keeps its original case.
                        outputStr.Append(result.Substring(startTagIndex, (endTagIndex - startTagIndex) + 1));
                    }

                    // The scan restarts on the text after the closing $, so a $ consumed as a
                    // closing marker is never treated as an opening one.
                    result = postTagVariableString;
                    startTagIndex = result.IndexOf("$");

                    // With no $ left, the remainder is appended here and the loop ends because
                    // startTagIndex is negative.
                    if (startTagIndex < 0)
                    {
                        outputStr.Append(postTagVariableString);
                    }
                }
                else
                {
                    // A lone $ without a closing partner: the remaining text, that $ included, is
                    // copied verbatim and the scan stops.
                    outputStr.Append(result);
                    result = String.Empty;
                    startTagIndex = -1;
                }
            }

            // If no tag was resolved, any uppercasing in outputStr is dropped and the range keeps
            // its original text.
            if (isBIIAvailable)
            {
                idStyleRange.Contents = outputStr.ToString();
                isSuccess = true;
            }
            return isSuccess;
        }


        /// <summary>
        /// Does nothing, so this step leaves the document exactly as FillTemplateDocument saved it.
        /// </summary>
        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, DAO.GeneralDAO dao) { }

        /// <summary>
        /// GetCurrentMethod runs inside the type initializer, so DeclaringType resolves to
        /// InDesignTemplateRenderer and the logger is named after this class.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }

}
