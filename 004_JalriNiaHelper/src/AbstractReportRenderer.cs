/*
 * Provides the shared flow for renderers that build a report document from a ReportDetails
 * instance. RenderBasicReport derives the output file name from the final and preliminary formats
 * and the report name, and stores the combined path on the report details. For every output format
 * other than CSV and XML it then copies the VBA components into the Office applications, and
 * finally hands the path to the abstract CreateReportDocument that each subclass implements.
 * FileReport runs after rendering: it transfers the completed files and records the filing outcome
 * in the database log.
 */
using System.Collections.Generic;
using JalriNia.Domain;
using JalriNia.DAO;
using JalriNia.Settings;
using JalriNia.FTP;
using JalriNia.SubstitutionVar;
using JalriNia.Helper.OfficeAutomation;
using log4net;
using System.Reflection;
using JalriNia.Domain.RD;
using System.Drawing.Imaging;
using JalriNia.Utility;
using System.Web.UI.WebControls;
using System.Web.UI;
using JalriNia.Helper.RenderLogHelper;
using JalriNia.PDFConverter;
using HtmlAgilityPack;
using ConfigurationHelper = JalriNia.Settings.ConfigurationHelper;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using DocumentFormat.OpenXml.Office.CustomUI;
using drawing = DocumentFormat.OpenXml.Drawing;
using JalriNia.Domain.Layout;
using DocumentFormat.OpenXml.Packaging;
using System.IO.Compression;

using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;


namespace JalriNia.Helper
{
    public abstract class  AbstractReportRenderer : AbstractRenderer
    {
        /// <summary>
        /// Image parts keyed by string, created empty by the constructor so that subclasses can add
        /// to the dictionary without a null check.
        /// </summary>
        protected Dictionary<string, ImagePart> _imageParts;

        public AbstractReportRenderer(ReportDetails reportDetails)
        {
            _reportDetails = reportDetails;

            if (_imageParts == null)
            {
                _imageParts = new Dictionary<string, ImagePart>();
            }
        }

        public override void RenderBasicReport(GeneralDAO dao, OfficeApps msApps)
        {
            string fileName = UtilityHelper.GetFileName(_reportDetails.FinalOutputFormat, _reportDetails.PreliminaryOutputFormat, _reportDetails.ReportName);
            string reportFilePath = IOHelper.PathCombine(_reportDetails.RootFolder, fileName);

            _reportDetails.InFilePath = reportFilePath;
            //If we are not a CSV or XML, we need the VBA
            if (_reportDetails.OutputFormat != "CSV" && _reportDetails.OutputFormat != "XML")
            {
                // Copy the VBA
                OfficeHelper.PrepareVBA(msApps, _reportDetails.TenancyCd, _reportDetails.RDOStyle.Components);
            }

            // The short overload passes -1 as the section number and turns variable replacement
            // on; the RenderLog it returns is not used here.
            CreateReportDocument(reportFilePath, dao, msApps);

            if (log.IsInfoEnabled)
            {
                log.Info("Report Document Created: " + _reportDetails);
            }
        }

        public override void FileReport(GeneralDAO dao)
        {
            dao.LogComponentLogToDB(_reportDetails, "Document Filing Started");

            bool result = FileTransfer.SendCompletedFiles(_reportDetails);

            // A failed transfer does not throw: it marks HasErrors on the report details and logs
            // the abort to the database, and the info log below is written in both cases.
            if (!result)
            {
                _reportDetails.HasErrors = true;
                dao.LogComponentLogToDB(_reportDetails, "Document Filing Aborted");
            }
            else
            {
                dao.LogComponentLogToDB(_reportDetails, "Document Filing Completed");
            }

            if (log.IsInfoEnabled)
            {
                log.Info("Report Document(s) sent to DRAROVIO Server: " + _reportDetails);
            }
        }

        public abstract RenderLog CreateReportDocument(string reportFilePath, int sectionNo, bool replaceVars, GeneralDAO dao, OfficeApps msApps);
        protected RenderLog CreateReportDocument(string reportFilePath, GeneralDAO dao, OfficeApps msApps)
        {
            return CreateReportDocument(reportFilePath, -1, true, dao, msApps);
        }

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
