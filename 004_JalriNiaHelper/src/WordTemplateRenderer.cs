using DocumentFormat.OpenXml.Packaging;
using log4net;
using System;
using System.Collections.Generic;
using System.Reflection;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.PDFConverter;
using JalriNia.Settings;

namespace JalriNia.Helper
{
    public class WordTemplateRenderer : AbstractTemplateRenderer
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public WordTemplateRenderer(ReportDetails reportDetails)
            : base(reportDetails)
        {
        }

        /// <summary>
        /// Builds a Word document holding only this component, on a page the size of the given
        /// space. Error and warning flags and the component counter are then copied back to the
        /// outer report details.
        /// </summary>
        private String CreateComponentFile(DRAROVIOComponent drarovioComp, double bgWdTwips, double bgHtTwips, OfficeApps msApps, DAO.GeneralDAO dao)
        {
            // Rendering runs against a WORD2010 copy of the report details. Its results reach the
            // outer report only through the copy-back below.
            ReportDetails reportDetailsWord = new ReportDetails(_reportDetails, "WORD2010");
            WordReportRenderer wordReportRenderer = new WordReportRenderer(reportDetailsWord);
            List<ReportSpace> spaceList = new List<ReportSpace>() { new ReportSpace(bgWdTwips, bgHtTwips) };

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
            // This changes the component passed in, and the cleared TOC text is not put back
            // afterwards.
            drarovioComp.ComponentStyle.TOCText = "";
            String fileName = wordReportRenderer.CreateDocumentForNonPagingPart(CommonConstants.RegionType.Template, 1, spaceList, drarovioSection, null, compList,
                                             "D", null, msApps, outFilePath, dao);

            // Flags are only ever raised here, so an error or warning already on the outer report
            // is never cleared.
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

        public override void ConvertDocumentToFinalFormat(OfficeApps msApps, DAO.GeneralDAO dao)
        {
            RestartHelper.CheckForRestart();
            // Only PDF starts a conversion. Any other final format does nothing here, and
            // OutFilePath keeps its value.
            switch (_reportDetails.FinalOutputFormat)
            {
                case "PDF":
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Started");
                    _reportDetails.OutFilePath = NeeviaPDFHelper.getInstance().ConvertToPDF(_reportDetails.InFilePath, _reportDetails.OutputFormatVariation, ThreadLockHelper.Instance.GetGlobalMutex(), _reportDetails.Keywords);                        
                    
                    // Logged only when ConvertToPDF returns; an exception skips this entry.
                    dao.LogComponentLogToDB(_reportDetails, "PDF Conversion Completed");
                    break;
                default:
                    break;
            }
        }
    }
}
