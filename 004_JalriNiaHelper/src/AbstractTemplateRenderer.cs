/*
 * Runs the template-based rendering sequence shared by template renderers. It downloads the named
 * template and copies it into the report's working folder under the template's own extension. It
 * then prepares VBA and hands the copy to the derived FillTemplateDocument. InFilePath and
 * OutFilePath both point at that working copy, so a later conversion step reads InFilePath and may
 * replace OutFilePath. FileReport sends the finished files and records success or failure on the
 * report and in the database log.
 */
using DocumentFormat.OpenXml.Packaging;
using Microsoft.Office.Interop.PowerPoint;
using System.IO;
using System.Reflection;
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
    public abstract class AbstractTemplateRenderer : AbstractRenderer {
        public AbstractTemplateRenderer(ReportDetails reportDetails) {
            _reportDetails = reportDetails;
        }

        public override void RenderBasicReport(GeneralDAO dao, OfficeApps msApps) {

            // The working file sits under RootFolder and is named from the final output format and
            // the report name. Its extension may be changed below.
            var reportFileName = UtilityHelper.GetFileName(_reportDetails.FinalOutputFormat, _reportDetails.ReportName);
            _reportDetails.InFilePath = IOHelper.PathCombine(_reportDetails.RootFolder, reportFileName);
            _reportDetails.RDOStyle.TemplateReportName = Substitute.getOutput(_reportDetails.RDOStyle.TemplateReportName, _reportDetails.OutputLang); //Substitute language variables
            bool isFileCached;
            string reportFilePath = null;
            try {
                reportFilePath = UtilityHelper.DownloadTemplateFile(_reportDetails, _reportDetails.RDOStyle.TemplateReportName, null, out isFileCached);
            } catch (System.Exception e) {
                // A missing template is recorded against the report in the database before the
                // exception propagates.
                dao.LogComponentErrToDB(_reportDetails, "Template Report '" + _reportDetails.RDOStyle.TemplateReportName + "' not found.");
                throw e;
            }
            // The extension compared below is the template's extension in lowercase.
            FileInfo fi = new FileInfo(reportFilePath.ToLower());
            FileInfo fo = new FileInfo(_reportDetails.InFilePath);
            // The template's extension wins. For example, a working path Sales.pdf with template
            // Base.PPTX becomes Sales.pptx, because the template path was lowercased above.
            if(fi.Extension != fo.Extension) {
                //Only convert extension in input file.
                int fileExtPos = _reportDetails.InFilePath.LastIndexOf('.');
                _reportDetails.InFilePath = _reportDetails.InFilePath.Substring(0, fileExtPos) + fi.Extension;
            }
            //Setup OutFilePath so as to return final output
            _reportDetails.OutFilePath = _reportDetails.InFilePath;

            // The copy overwrites any earlier file at the working path. It runs under the
            // process-wide mutex used around other file and Office operations.
            lock(ThreadLockHelper.Instance.GetGlobalMutex()) {
                //Copy Template Doc to working directory
                File.Copy(reportFilePath, _reportDetails.InFilePath, true);
            }

            // VBA preparation is skipped for CSV and XML, which is decided by OutputFormat rather
            // than FinalOutputFormat.
            if((_reportDetails.OutputFormat != "CSV")   && (_reportDetails.OutputFormat != "XML")) {
                OfficeHelper.PrepareVBA(msApps, _reportDetails.TenancyCd, _reportDetails.RDOStyle.Components);
            }

            // The template is filled in place at OutFilePath, which equals InFilePath at this
            // point.
            this.FillTemplateDocument(_reportDetails.OutFilePath, dao, msApps);

            if(log.IsInfoEnabled) {
                log.Info("Template Report Document Created: " + _reportDetails);
            }
        }

        public abstract void FillTemplateDocument(string reportFilePath, GeneralDAO dao, OfficeApps msApps);

        public override void FileReport(GeneralDAO dao) {
            dao.LogComponentLogToDB(_reportDetails, "Document Filing Started");
            // A failed transfer marks the report as having errors but does not throw, so the
            // caller continues normally.
            var ok = FileTransfer.SendCompletedFiles(_reportDetails);
            if(!ok) {
                _reportDetails.HasErrors = true;
                dao.LogComponentLogToDB(_reportDetails, "Document Filing Aborted");
            } else {
                dao.LogComponentLogToDB(_reportDetails, "Document Filing Completed");
            }
            if(log.IsInfoEnabled) {
                log.Info("Report Document(s) sent to DRAROVIO Server: " + _reportDetails);
            }
        }
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
