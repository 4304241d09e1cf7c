/*
 * Fills a PowerPoint template in place. Every shape on every slide is scanned; $A.B.C$-style tags
 * inside text runs are replaced with values from the report's tag map. A tag with any other number
 * of dot-separated parts names a component, which is rendered into a separate presentation, pasted
 * onto the slide at the tag shape's position, and the tag shape is then deleted. Deletions are
 * reported back through the _shapeDeleted field so the loops over slides and group members step
 * back one index. The presentation is saved only when something was filled, and all COM objects
 * are released in finally blocks.
 */
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using log4net;
using JalriNia.SubstitutionVar;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.DS;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.FTP;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.PDFConverter;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper {
    public class PPTTemplateRenderer : AbstractTemplateRenderer {
        public PPTTemplateRenderer(ReportDetails reportDetails)
            : base(reportDetails) {
        }
        /// <summary>
        /// Opens the working copy, walks slides and shapes with PowerPoint's 1-based indexes, and
        /// saves only if at least one shape reports a fill. The presentation is always closed, even
        /// after an exception.
        /// </summary>
        public override void FillTemplateDocument(string reportFilePath, GeneralDAO dao, OfficeApps msApps) {
            Presentation presentation = null;
            PageSetup pptPageSetup = null;
            Slides pptSlides = null;
            bool docFilled = false;

            try {
                dao.LogComponentLogToDB(_reportDetails, "Preparing Base document");
                presentation = OfficeHelper.PreparePPTDoc(msApps, reportFilePath, false, true);
                pptSlides = presentation.Slides;
                pptPageSetup = presentation.PageSetup;
                // Slide width in twips is computed once. It bounds the width offered to every
                // component placed on any slide.
                double slideWdTwips = MeasureConverter.PointsToTwips(pptPageSetup.SlideWidth);

                dao.LogComponentLogToDB(_reportDetails, "Parsing Slides");
                for(int slide = 1; slide <= pptSlides.Count; slide++) {
                    Slide pptSlide = null;
                    Shapes pptShapes = null;

                    try {
                        pptSlide = pptSlides[slide];
                        pptShapes = pptSlide.Shapes;
                        dao.LogComponentLogToDB(_reportDetails, string.Format("Processing Slide [{0}]", pptSlide.Name));

                        for(int shape = 1; shape <= pptShapes.Count; shape++) {
                            Shape pptShape = null;

                            try {
                                pptShape = pptShapes[shape];
                                // The result says whether anything in the shape was filled, not
                                // whether it was deleted; deletion is signalled separately through
                                // _shapeDeleted.
                                var isDelete = ProcessShapeForTemplateOutput(pptSlide, pptShapes, pptShape, msApps, slideWdTwips, dao);
                                if(isDelete) {
                                    docFilled = true;
                                }
                                if(_shapeDeleted) {
                                    // The next shape moved into this index.
                                    _shapeDeleted = false;
                                    shape--;
                                }

                            } finally {
                                if(pptShape != null) {
                                    // Each COM wrapper is released as soon as its iteration ends,
                                    // so no slide or shape reference outlives its loop.
                                    OfficeHelper.NAR(pptShape);
                                    pptShape = null;
                                }
                            }
                        }
                    } finally {
                        if(pptShapes != null) {
                            OfficeHelper.NAR(pptShapes);
                            pptShapes = null;
                        }

                        if(pptSlide != null) {
                            OfficeHelper.NAR(pptSlide);
                            pptSlide = null;
                        }
                    }
                }

                // Save and close run under the global mutex because other report threads use the
                // same Office automation.
                if(docFilled) {
                    lock(ThreadLockHelper.Instance.GetGlobalMutex()) {
                        presentation.Save();
                        dao.LogComponentLogToDB(_reportDetails, string.Format("Report successfully saved"));
                    }
                }

            } finally {
                if(presentation != null) {
                    // A template where no tag was filled is logged as an error and closed without
                    // saving, leaving the unfilled copy on disk.
                    if(!docFilled) {
                        string errmsg = string.Format("Report not saved due to an invalid reference on the PowerPoint document when filling in the Template [{0}]", reportFilePath);
                        dao.LogComponentErrToDB(_reportDetails, errmsg);
                        log.Error(errmsg);
                    }
                    lock(ThreadLockHelper.Instance.GetGlobalMutex()) {
                        presentation.Close();
                    }

                    OfficeHelper.NAR(presentation);
                    presentation = null;
                }

                if(pptPageSetup != null) {
                    OfficeHelper.NAR(pptPageSetup);
                    pptPageSetup = null;
                }

                if(pptSlides != null) {
                    OfficeHelper.NAR(pptSlides);
                    pptSlides = null;
                }
            }
        }

        /// <summary>
        /// Handles one shape and returns true if any tag in it was filled or any component was
        /// processed. A group shape first recurses into each member and is then handled like any
        /// other shape. When a component tag is found in the component map, the shape is deleted
        /// and _shapeDeleted is set. Only the first component tag in a shape is acted on.
        /// </summary>
        public bool ProcessShapeForTemplateOutput(Slide pptSlide, Shapes pptShapes, Shape pptShape, OfficeApps msApps, double slideWdTwips, GeneralDAO dao) {
            bool fillDoc = false;
            GroupShapes pptGroupShapes = null;
            Shape pptGroupShape = null;
            TextFrame ppttf = null;
            TextRange pptRange = null;
            TextRange pptCRange = null;

            try {
                if(pptShape.Type == MsoShapeType.msoGroup) {
                    pptGroupShapes = pptShape.GroupItems;

                    for(int i = 1; i <= pptGroupShapes.Count; i++) {
                        pptGroupShape = pptGroupShapes[i];
                        var logMsg = string.Format("Processing Shape {0} of Slide {1} shapes group {2} on {3}",
                            pptGroupShape.Name.ToString(),
                            pptSlide.Name.ToString(),
                            i.ToString(),
                            pptGroupShapes.Count.ToString());
                        dao.LogComponentLogToDB(_reportDetails, logMsg);
                        // The same slide and Shapes collection are passed down, so components
                        // found inside a group are pasted onto the slide itself, not into the
                        // group.
                        if(ProcessShapeForTemplateOutput(pptSlide, pptShapes, pptGroupShape, msApps, slideWdTwips, dao)) {
                            fillDoc = true;
                        }
                        if(_shapeDeleted) {
                            // The next group member moved into this index.
                            _shapeDeleted = false;
                            i--;
                        }
                    }
                }

                // Clears any deletion flag left by the last group member, so the caller's loop
                // does not step back because of a member rather than this shape.
                _shapeDeleted = false;
                RestartHelper.CheckForRestart();

                if(pptShape.HasTextFrame == MsoTriState.msoTrue) {
                    ppttf = pptShape.TextFrame;
                    pptRange = ppttf.TextRange;
                    // Runs(-1, -1) returns all text runs. Its count is the upper bound for the run
                    // loop and is refreshed whenever a run is emptied.
                    pptCRange = pptRange.Runs(-1, -1);
                    var rCnt = pptCRange.Count;
                    bool bCompFound = false;

                    for(int run = 1; run <= rCnt; run++) {
                        // Once a component tag has been seen, the remaining runs of this shape are
                        // skipped.
                        if(!bCompFound) {
                            TextRange cp = null;

                            try {
                                cp = pptRange.Runs(run, 1);
                                var txt = cp.Text;
                                bool bReplaced = false;

                                // Each run is rebuilt in tags from its pieces: the text before
                                // each $...$ pair, then its replacement, then the text after the
                                // last pair. Tags are looked for only inside a single run, so a
                                // tag split across formatting runs is not recognised.
                                int k = txt.IndexOf("$");
                                if(k >= 0) {
                                    StringBuilder tags = new StringBuilder();
                                    while(k >= 0) {
                                        int kEnd = txt.IndexOf("$", k + 1);
                                        // The k check always holds inside this loop; kEnd > k
                                        // requires a closing $ after the opening one.
                                        if(k >= 0 && kEnd > k) {
                                            // The key includes both $ signs and is uppercased, so
                                            // map keys must be uppercase, e.g. "$ds.cust.name$" is
                                            // looked up as "$DS.CUST.NAME$".
                                            var currKey = txt.Substring(k, kEnd - k + 1).ToUpper();
                                            var currEnd = txt.Substring(0, k);
                                            var restStr = txt.Substring(kEnd + 1);
                                            tags.Append(currEnd);

                                            // Splitting "$A.B.C$" gives ["$A", "B", "C$"], three
                                            // parts, which marks a simple tag. Two or four parts
                                            // mark a component tag.
                                            if(currKey.Split('.').Length == 3) {
                                                //Replace Simple tags - no Ore output is picked up at this stage.
                                                bool containInMap = false;
                                                var text = "";
                                                // Only the first tag-value map is consulted.
                                                if(_reportDetails.RDOStyle.TagValueMap[0].ContainsKey(currKey)) {
                                                    text = _reportDetails.RDOStyle.TagValueMap[0][currKey];
                                                    containInMap = true;
                                                } else {
                                                    // Finds the second dot to get the source prefix. For
                                                    // "$A.B.C$" the dots are at 2 and 4, so the prefix
                                                    // is "$A.B.".
                                                    int pos = currKey.IndexOf('.');
                                                    pos = currKey.IndexOf('.', pos + 1);
                                                    // A tag whose source is known but whose field has no
                                                    // value is replaced with an empty string rather than
                                                    // kept.
                                                    if(_reportDetails.RDOStyle.TagSourceList.Contains(currKey.Substring(0, pos + 1))) {
                                                        text = "";
                                                        containInMap = true;
                                                    }
                                                }

                                                if(containInMap) {
                                                    tags.Append(text);
                                                    bReplaced = true;
                                                } else {
                                                    // An unknown tag is written back in its uppercased
                                                    // form. A run containing only unknown tags is not
                                                    // rewritten, because bReplaced stays false.
                                                    tags.Append(currKey);
                                                }
                                            } else {
                                                /*
                                                 * This is a component tag. Since a Template does not have an explicit structure to represent documentparts, the tag is effectively equated
                                                 * to what would be a documentpart in a canonical document. The component tag represents a DRAROVIO component tag indicating that a component
                                                 * should be rendered at this place. Since a component cannot appear along with other tags in the same text segment, no additional text
                                                 * can be present in the text before and after the component tag. 
                                                 */
                                                bCompFound = true;
                                                // A component key missing from the map leaves the
                                                // shape and its text untouched, apart from any
                                                // simple tags already replaced earlier in the same
                                                // run.
                                                if(_reportDetails.RDOStyle.TagComponentMap.Count > 0 && _reportDetails.RDOStyle.TagComponentMap[0].ContainsKey(currKey)) {
                                                    var drarovioComp = _reportDetails.RDOStyle.TagComponentMap[0][currKey];

                                                    if(!ProcessComponentPdfMetadataKeywords(drarovioComp)) {
                                                        // Components of type TemplateData produce no output
                                                        // here, but their tag shape is still deleted below.
                                                        if (drarovioComp.Type != "TemplateData") {

                                                            fillDoc = true;
                                                            //Shape position and available space in twips
                                                            var opShapeLeftTwips = MeasureConverter.PointsToTwips(pptShape.Left);
                                                            var opShapeTopTwips = MeasureConverter.PointsToTwips(pptShape.Top);
                                                            // The height offered to the component is a fixed
                                                            // value, independent of the tag shape's size.
                                                            var opShapeHtTwips = 31680d;
                                                            // The available width runs from the shape's left
                                                            // edge to the slide's right edge; with a slide of
                                                            // 19200 twips and a shape at 1440 twips, 17760 twips
                                                            // remain.
                                                            var opShapeWdTwips = slideWdTwips - opShapeLeftTwips;
                                                            string tmpFile = CreateComponentFile(drarovioComp, opShapeWdTwips, opShapeHtTwips, msApps, dao);

                                                            Presentation tmpPres = null;
                                                            Slides tmpSlides = null;
                                                            Slide tmpSlide = null;
                                                            Shapes tmpShapes = null;
                                                            ShapeRange tmpSRange = null;
                                                            ShapeRange pasteSR = null;

                                                            try {
                                                                tmpPres = OfficeHelper.PreparePPTDoc(msApps, tmpFile, false, true);
                                                                tmpSlides = tmpPres.Slides;
                                                                tmpSlide = tmpSlides[1];
                                                                tmpShapes = tmpSlide.Shapes;
                                                                // Takes the shape range of the first slide of the
                                                                // temporary presentation, which CreateComponentFile
                                                                // builds.
                                                                tmpSRange = tmpShapes.Range(msApps._missing);
                                                                // Copy and paste go through the clipboard, so both
                                                                // run under one lock and no other thread's copy can
                                                                // come between them.
                                                                lock(ThreadLockHelper.Instance.GetGlobalMutex()) {
                                                                    tmpSRange.Copy();
                                                                    pasteSR = pptShapes.Paste();
                                                                }
                                                                for(int k1 = 1; k1 <= pasteSR.Count; k1++) {
                                                                    Shape pasteShape = null;

                                                                    try {
                                                                        pasteShape = pasteSR[k1];
                                                                        // Pasted shapes keep their positions from the
                                                                        // temporary slide and are shifted by the tag shape's
                                                                        // offset, converted back from twips to points.
                                                                        pasteShape.Left += (float) MeasureConverter.TwipsToPoints(opShapeLeftTwips);
                                                                        pasteShape.Top += (float) MeasureConverter.TwipsToPoints(opShapeTopTwips);
                                                                    } finally {
                                                                        if(pasteShape != null) {
                                                                            OfficeHelper.NAR(pasteShape);
                                                                            pasteShape = null;
                                                                        }
                                                                    }
                                                                }
                                                            } finally {
                                                                // The temporary presentation is closed under the
                                                                // same mutex as other document closes. Its file is
                                                                // not deleted here.
                                                                if(tmpPres != null) {
                                                                    lock(ThreadLockHelper.Instance.GetGlobalMutex()) {
                                                                        tmpPres.Close();
                                                                    }
                                                                    OfficeHelper.NAR(tmpPres);
                                                                    tmpPres = null;
                                                                }
                                                                if(pasteSR != null) {
                                                                    OfficeHelper.NAR(pasteSR);
                                                                    pasteSR = null;
                                                                }
                                                                if(tmpSRange != null) {
                                                                    OfficeHelper.NAR(tmpSRange);
                                                                    tmpSRange = null;
                                                                }
                                                                if(tmpShapes != null) {
                                                                    OfficeHelper.NAR(tmpShapes);
                                                                    tmpShapes = null;
                                                                }
                                                                if(tmpSlides != null) {
                                                                    OfficeHelper.NAR(tmpSlides);
                                                                    tmpSlides = null;
                                                                }
                                                                if(tmpSlide != null) {
                                                                    OfficeHelper.NAR(tmpSlide);
                                                                    tmpSlide = null;
                                                                }
                                                            }
                                                            dao.LogComponentLogToDB(_reportDetails, string.Format("Processed Component [{0}]", drarovioComp.Name));
                                                        } else {
                                                            dao.LogComponentLogToDB(_reportDetails, string.Format("Ignored TemplateData Component [{0}]", drarovioComp.Name));
                                                        }
                                                    } else {
                                                        dao.LogComponentLogToDB(_reportDetails, string.Format("Processed Meta-data Component [{0}]", drarovioComp.Name));
                                                    }

                                                    // The tag shape is removed in every case where the
                                                    // key was in the map, including metadata and
                                                    // TemplateData components, so the tag text never
                                                    // reaches the output.
                                                    pptShape.Delete();
                                                    _shapeDeleted = true;
                                                    fillDoc = true;
                                                }
                                                // Leaves the tag loop; whatever follows the
                                                // component tag in the run is not processed.
                                                break;
                                            }

                                            // Scanning continues in the text after the closing $.
                                            // When no further $ remains, that tail is appended
                                            // unchanged.
                                            txt = restStr;
                                            k = txt.IndexOf("$");

                                            if(k < 0) {
                                                tags.Append(restStr);
                                            }
                                        } else {
                                            // A lone $ with no closing partner ends the scan, and
                                            // the remaining text is kept as it is.
                                            tags.Append(txt);
                                            txt = string.Empty;
                                            k = -1;
                                        }
                                    }

                                    // The run text is only rewritten when at least one tag was
                                    // actually replaced.
                                    if(bReplaced) {
                                        cp.Text = tags.ToString();
                                        fillDoc = true;
                                        if(tags.Length == 0) {
                                            // The emptied run is gone, so the following runs moved down.
                                            run--;
                                            // The run count is re-read because removing an empty
                                            // run shifts the following runs and lowers the total.
                                            TextRange allRuns = pptRange.Runs(-1, -1);
                                            rCnt = allRuns.Count;
                                            OfficeHelper.NAR(allRuns);
                                        }
                                    }
                                }

                            } finally {
                                if(cp != null) {
                                    OfficeHelper.NAR(cp);
                                    cp = null;
                                }
                            }
                        } else {
                            //No further processing for Components needed for this shape.
                        }
                    }
                } else {
                    // Shapes without a text frame, such as pictures, are logged and left alone.
                    dao.LogComponentLogToDB(_reportDetails, string.Format("Ignored Text Frame Shape [{0}]", pptShape.Name));
                }

            } finally {
                if(pptCRange != null) {
                    OfficeHelper.NAR(pptCRange);
                    pptCRange = null;
                }
                if(pptRange != null) {
                    OfficeHelper.NAR(pptRange);
                    pptRange = null;
                }
                if(ppttf != null) {
                    OfficeHelper.NAR(ppttf);
                    ppttf = null;
                }
                if(pptGroupShape != null) {
                    OfficeHelper.NAR(pptGroupShape);
                    pptGroupShape = null;
                }
                if(pptGroupShapes != null) {
                    OfficeHelper.NAR(pptGroupShapes);
                    pptGroupShapes = null;
                }
            }
            return fillDoc;
        }

        /// <summary>
        /// Renders one component into its own presentation and returns that file's path. A child
        /// ReportDetails drives a Word rendering of the component into a single page sized to the
        /// given space. A PPT renderer then turns that Word output into a .pptx next to it. Error,
        /// warning and component-number state from the child is copied back to this report.
        /// </summary>
        private string CreateComponentFile(DRAROVIOComponent drarovioComp, double bgWdTwips, double bgHtTwips, OfficeApps msApps, GeneralDAO dao) {

            // The child report is created for Word output but marked as owned by a PPT report,
            // which is the format it is rendered for.
            var compRD = new ReportDetails(_reportDetails, "WORD2010");

            var wrr = new WordReportRenderer(compRD);
            compRD.OwningFormat = "PPT2010";
            var reportSpaces = new List<ReportSpace>() { new ReportSpace(bgWdTwips, bgHtTwips) };
            // The section is one column with zero margins, so the whole width and height passed in
            // is usable by the component.
            var docSect = new DRAROVIOSection(null, 1) { PHtTwips = reportSpaces[0].HeightTwips, PWtTwips = reportSpaces[0].WidthTwips, Orient = "TBD", LIndTwips = 0, RIndTwips = 0, TIndTwips = 0, BIndTwips = 0, NoOfCol = 1, ColGapTwips = 0 };
            docSect.SectionBreaks = new List<SectionBreakTracker>();

            string compDocPart = UtilityHelper.GetDocumentPartCode(CommonConstants.RegionType.Component, drarovioComp.Id);
            var compChildren = new List<DRAROVIOComponent>() { drarovioComp };

            // The component's TOC text is cleared on the shared component object itself, not on a
            // copy.
            drarovioComp.ComponentStyle.TOCText = "";
            RenderLogHelper.RenderLog compLog = new RenderLogHelper.RenderLog();
            // The component is rendered as the sole child of a non-paging background part, and the
            // render log records where it landed for the PPT conversion.
            var wordCompFile = wrr.CreateDocumentForNonPagingPart(CommonConstants.RegionType.BackgroundImage, 1, reportSpaces,
                docSect, null, compChildren, "D", compLog, msApps, compDocPart, dao);

            // Errors and warnings only ever raise this report's flags, never clear them.
            if(compRD.HasErrors) {
                _reportDetails.HasErrors = true;
            }
            if(compRD.HasWarnings) {
                _reportDetails.HasWarnings = true;
            }
            _reportDetails.PassBackReportDetails(compRD);

            OfficeHelper.FillRenderLog(msApps, compLog, docSect, wordCompFile, _reportDetails);

            var slideRenderLogList = new List<RenderLogHelper.SlideRenderLog>() {
                new RenderLogHelper.SlideRenderLog() {
                    renderLog = compLog,
                    drarovioSection = docSect
                }
            };

            var fiWordDoc = new FileInfo(wordCompFile);
            // The .pptx name is the full Word file name plus .pptx; for example comp12.docx
            // becomes comp12.docx.pptx in the same folder.
            var pptCompFile = IOHelper.PathCombine(fiWordDoc.DirectoryName, fiWordDoc.Name + ".pptx");
            var pprr = new PPTReportRenderer(compRD);
            PresentationDocument pmlDoc = PresentationHelper.CreateEmptyPPTDocument(pptCompFile, docSect, compRD);
            // Numbering format IDs start at 1 for this standalone presentation and are advanced by
            // reference inside CreatePPTDocument.
            int currNumFormatID = 1;
            pprr.CreatePPTDocument(pmlDoc, ref currNumFormatID, pptCompFile, slideRenderLogList, dao, msApps);
            // The component counter is carried forward so numbering continues across components.
            _reportDetails.CurrentCompNo = compRD.CurrentCompNo;
            return pptCompFile;
        }

        /// <summary>
        /// Converts only when the final format is PDF. For any other format, OutFilePath stays at
        /// the filled template set in RenderBasicReport.
        /// </summary>
        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, GeneralDAO dao) {
            RestartHelper.CheckForRestart();

            //Handle conversion                
            switch(_reportDetails.FinalOutputFormat) {
                case "PDF":
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Started");
                    // PDF conversion receives the keywords gathered from metadata components
                    // during filling, so it must run after FillTemplateDocument.
                    _reportDetails.OutFilePath = NeeviaPDFHelper.getInstance().ConvertToPDF(_reportDetails.InFilePath, _reportDetails.OutputFormatVariation, ThreadLockHelper.Instance.GetGlobalMutex(), _reportDetails.Keywords);
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Completed");
                    break;
            }
        }

        /// <summary>
        /// Set by ProcessShapeForTemplateOutput after deleting a tag shape, and read and cleared by
        /// the enclosing loop so it re-checks the same index.
        /// </summary>
        private bool _shapeDeleted = false;

        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
