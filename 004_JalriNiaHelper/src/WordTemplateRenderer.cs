/*
 * Fills a Word template in place by replacing $-delimited tags in the text runs of the main body,
 * headers and footers. A tag with three dot-separated parts is a data tag: it is swapped for its
 * value, or blanked when its source prefix is listed. A tag found in the component map instead has
 * its whole paragraph replaced by the component. That component is rendered through a separate
 * Word report run sized to the page's text area and embedded as an altChunk. After filling, PDF
 * output is produced by a separate converter call, and other formats are left as they are.
 */
using DocumentFormat.OpenXml.Packaging;
using log4net;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using DocumentFormat.OpenXml;
using W = DocumentFormat.OpenXml.Wordprocessing;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.PDFConverter;
using JalriNia.Settings;

namespace JalriNia.Helper
{
    /// <summary>
    /// Template renderer for Word output; its state is the shared `_reportDetails`, which both the
    /// tag filling and the PDF conversion read and update.
    /// </summary>
    public class WordTemplateRenderer : AbstractTemplateRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public WordTemplateRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {
        }

        /// <summary>
        /// Renders one component into its own Word file on a single one-column page with no
        /// indents, sized to the given width and height, and returns the file name. Error and
        /// warning flags and the component counter from that inner run are copied back into the
        /// outer report.
        /// </summary>
        private String CreateComponentFile(DRAROVIOComponent drarovioComp, double bgWdTwips, double bgHtTwips, OfficeApps msApps, DAO.GeneralDAO dao)
        {
            // A separate ReportDetails marked for WORD2010 is built, so the inner run's flags and
            // counters can be merged back after rendering.
            ReportDetails reportDetailsWord = new ReportDetails(_reportDetails, "WORD2010");
            WordReportRenderer wordReportRenderer = new WordReportRenderer(reportDetailsWord);
            List<ReportSpace> spaceList = new List<ReportSpace>() { new ReportSpace(bgWdTwips, bgHtTwips) };

            // The whole page is the available space because the template page's margins were
            // already subtracted by the caller.
            DRAROVIOSection drarovioSection = new DRAROVIOSection(null, 1)
            {
                PHtTwips = spaceList[0].HeightTwips,
                PWtTwips = spaceList[0].WidthTwips,
                Orient = "TBD",
                LIndTwips = 0,
                RIndTwips = 0,
                TIndTwips = 0,
                BIndTwips = 0,
                NoOfCol = 1,
                ColGapTwips = 0
            };

            drarovioSection.SectionBreaks = new List<SectionBreakTracker>();

            String outFilePath = UtilityHelper.GetDocumentPartCode(CommonConstants.RegionType.Body, drarovioComp.Id);
            List<DRAROVIOComponent> compList = new List<DRAROVIOComponent>() { drarovioComp };
            // TOC text is cleared before rendering, so the rendered copy carries empty TOC text.
            drarovioComp.ComponentStyle.TOCText = "";
            String fileName = wordReportRenderer.CreateDocumentForNonPagingPart(CommonConstants.RegionType.Template, 1, spaceList, drarovioSection, null, compList,
                                             "D", null, msApps, outFilePath, dao);

            // Flags are only raised here, never cleared, so an earlier error in the outer report
            // survives a clean inner run.
            if (reportDetailsWord.HasErrors)
            {
                _reportDetails.HasErrors = true;
            }
            if (reportDetailsWord.HasWarnings)
            {
                _reportDetails.HasWarnings = true;
            }
            _reportDetails.PassBackReportDetails(reportDetailsWord);
            _reportDetails.CurrentCompNo = reportDetailsWord.CurrentCompNo;

            return fileName;
        }

        /// <summary>
        /// Fills the copied Word template, run by run in the body, headers and footers. A "$A.B.C$" data tag
        /// takes its value from TagValueMap (a tag of a listed source without a value is blanked; others stay,
        /// upper-cased). A component tag from TagComponentMap replaces its paragraph with the component,
        /// rendered at the page's text width into a document of its own and inserted as an altChunk.
        /// </summary>
        public override void FillTemplateDocument(string reportFilePath, DAO.GeneralDAO dao, OfficeApps msApps)
        {
            dao.LogComponentLogToDB(_reportDetails, "Preparing Base document");
            using (WordprocessingDocument doc = WordprocessingDocument.Open(reportFilePath, true))
            {
                MainDocumentPart main = doc.MainDocumentPart;
                var parts = new List<OpenXmlPart> { main };
                parts.AddRange(main.HeaderParts);
                parts.AddRange(main.FooterParts);
                // Only the first PageSize and PageMargin in the body set the text area. For
                // example, a 11906-twip width with 1440-twip left and right margins gives 9026
                // twips.
                var pgSz = main.Document.Body.Descendants<W.PageSize>().FirstOrDefault();
                var pgMar = main.Document.Body.Descendants<W.PageMargin>().FirstOrDefault();
                double wdTwips = (pgSz == null ? 11906d : pgSz.Width.Value) - (pgMar == null ? 0d : (double)pgMar.Left.Value + pgMar.Right.Value);
                double htTwips = (pgSz == null ? 16838d : pgSz.Height.Value) - (pgMar == null ? 0d : (double)pgMar.Top.Value + pgMar.Bottom.Value);
                foreach (OpenXmlPart part in parts)
                {
                    // ToList snapshots the runs, because paragraphs are removed while the loop is
                    // still iterating.
                    foreach (W.Run run in part.RootElement.Descendants<W.Run>().ToList())
                    {
                        string txt = string.Concat(run.Elements<W.Text>().Select(t => t.Text));
                        var tags = new StringBuilder();
                        bool replaced = false;
                        // Tags are read in pairs of '$'. For "Total $a.b.c$ end", k=6 and kEnd=12,
                        // so currKey is "$A.B.C$", "Total " goes to tags and txt becomes " end". A
                        // lone '$' with no closing one ends the loop and stays in txt.
                        int k = txt.IndexOf("$"), kEnd;
                        while (k >= 0 && (kEnd = txt.IndexOf("$", k + 1)) > k)
                        {
                            string currKey = txt.Substring(k, kEnd - k + 1).ToUpper();
                            tags.Append(txt.Substring(0, k));
                            txt = txt.Substring(kEnd + 1);
                            k = txt.IndexOf("$");
                            string text;
                            // "$A.B.C$" splits into three parts, so it is a data tag. Any other
                            // dot count is looked up as a component tag.
                            bool isData = currKey.Split('.').Length == 3;
                            // When no value is found but the prefix up to the last dot (here
                            // "$A.B.") is in TagSourceList, the assignment sets text to "" and the
                            // comparison is always true, so the tag is blanked.
                            if (isData && (_reportDetails.RDOStyle.TagValueMap[0].TryGetValue(currKey, out text)
                                || _reportDetails.RDOStyle.TagSourceList.Contains(currKey.Substring(0, currKey.LastIndexOf('.') + 1)) && (text = "") == ""))
                            {
                                tags.Append(text);
                                replaced = true;
                            }
                            else if (!isData && _reportDetails.RDOStyle.TagComponentMap != null && _reportDetails.RDOStyle.TagComponentMap.Count > 0 && _reportDetails.RDOStyle.TagComponentMap[0].ContainsKey(currKey))
                            {
                                DRAROVIOComponent drarovioComp = _reportDetails.RDOStyle.TagComponentMap[0][currKey];
                                var para = run.Ancestors<W.Paragraph>().FirstOrDefault();
                                // Metadata-keyword components and TemplateData components are not
                                // inserted. Their paragraph is still removed on the next line.
                                if (!ProcessComponentPdfMetadataKeywords(drarovioComp) && drarovioComp.Type != "TemplateData" && para != null)
                                {
                                    string compFile = CreateComponentFile(drarovioComp, wdTwips, htTwips, msApps, dao);
                                    para.InsertBeforeSelf(WordprocessingHelper.InsertChunk(compFile, part, AlternativeFormatImportPartType.WordprocessingML, _reportDetails));
                                }
                                para?.Remove();
                                // Setting txt to null stops the run from being rewritten after its
                                // paragraph has been removed, and break skips any further tags in
                                // that run.
                                txt = null;
                                break;
                            }
                            else
                            {
                                tags.Append(currKey);
                            }
                        }
                        // The run is rewritten only if at least one data tag was replaced.
                        // Unmatched tags come back upper-cased, followed by the text after the
                        // last tag.
                        if (replaced && txt != null)
                        {
                            run.RemoveAllChildren<W.Text>();
                            run.AppendChild(new W.Text(tags.Append(txt).ToString()) { Space = SpaceProcessingModeValues.Preserve });
                        }
                    }
                }
                main.Document.Save();
            }
        }

        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, DAO.GeneralDAO dao)
        {
            RestartHelper.CheckForRestart();
            // Only "PDF" triggers conversion, which replaces OutFilePath with the converter's
            // result. Every other format keeps the filled document as the output.
            switch (_reportDetails.FinalOutputFormat)
            {
                case "PDF":
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Started");
                    _reportDetails.OutFilePath = NeeviaPDFHelper.getInstance().ConvertToPDF(_reportDetails.InFilePath, _reportDetails.OutputFormatVariation, ThreadLockHelper.Instance.GetGlobalMutex(), _reportDetails.Keywords);                        
                    
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Completed");
                    break;
                default:
                    break;
            }
        }
    }
}
