/*
 * Picks a renderer for a report from its template flag and preliminary output format, and runs it
 * with a newly created OfficeApps instance that is released afterward. RenderBasic draws the basic
 * report and turns any failure during that work into a logged error and the report's HasErrors
 * flag. ConvertAndFile converts the document to its final format and then files it, letting
 * failures propagate. Both methods select the renderer before Office starts, so an unsupported
 * format throws without creating any Office objects.
 */
using System;
using System.Reflection;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Utility;
using log4net;

namespace JalriNia.Helper
{
    public static class RendererController
    {
        private static readonly log4net.ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static void RenderBasic(ReportDetails reportDetails, GeneralDAO dao)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug(MethodBase.GetCurrentMethod().Name + " started for " + reportDetails.ToString());
            }

            // GetRenderer sits outside the try, so an unsupported format throws to the caller
            // instead of setting HasErrors.
            AbstractRenderer renderer = GetRenderer(reportDetails);
            OfficeApps office = null;

            try
            {
                // Creating OfficeApps inside the try means a failing constructor is caught too;
                // office then stays null and the finally block skips release.
                office = new OfficeApps();
                renderer.RenderBasicReport(dao,office);
            }
            catch (Exception e)
            {
                log.Error(e.Message, e);
                // Every exception, Office-related or not, goes to
                // RestartHelper.CheckForOfficeError before the report is marked as failed; the
                // exception is not rethrown.
                RestartHelper.CheckForOfficeError(e);
                reportDetails.HasErrors = true;                
            }
            finally //Dispose any remaining office objects.
            {
                if (office != null)
                {
                    office.ReleaseAll();
                }
            }//end try
        }

        public static void ConvertAndFile(ReportDetails reportDetails, GeneralDAO dao)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug(MethodBase.GetCurrentMethod().Name + " started for " + reportDetails.ToString());
            }

            AbstractRenderer renderer = GetRenderer(reportDetails);

            OfficeApps office = null;
            try
            {
                office = new OfficeApps();
                // There is no catch here: a conversion failure propagates after the finally block
                // releases Office, and FileReport is not reached.
                renderer.ConvertDocumentToFinalFormat(office, dao);
            }
            finally //Dispose any remaining office objects.
            {
                if (office != null)
                {
                    office.ReleaseAll();
                }
            }


            // Filing runs only after conversion has succeeded and after the Office objects have
            // been released.
            renderer.FileReport(dao);
        }

        /// <summary>
        /// Maps format strings to renderers by exact, case-sensitive match, and the 2010 names
        /// share a renderer with their plain names; for example "PPT2010" gives PPTReportRenderer
        /// for a normal report and PPTTemplateRenderer for a template report. HTML, XML and CSV
        /// exist only for normal reports and INDD only for templates; any other value is logged and
        /// thrown as a plain Exception, so null is never returned.
        /// </summary>
        private static AbstractRenderer GetRenderer(ReportDetails reportDetails)
        {
            AbstractRenderer renderer = null;

            if (!reportDetails.RDOStyle.isTemplateReport)
            {
                switch (reportDetails.PreliminaryOutputFormat)
                {
                    case "WORD":
                    case "WORD2010":
                        renderer = new WordReportRenderer(reportDetails);
                        break;

                    case "HTML":
                        renderer = new HTMLReportRenderer(reportDetails);
                        break;

                    case "EXCEL":
                    case "EXCEL2010":
                        renderer = new ExcelReportRenderer(reportDetails);
                        break;

                    case "PPT":
                    case "PPT2010":
                        renderer = new PPTReportRenderer(reportDetails);
                        break;

                    case "XML":
                    case "CSV":
                        renderer = new CSVXMLReportRenderer(reportDetails);
                        break;

                    default:
                        log.Error("Preliminary Output format not supported:" + reportDetails.PreliminaryOutputFormat);
                        throw new Exception("Preliminary Output format not supported:" + reportDetails.PreliminaryOutputFormat);
                }
            }
            else
            {
                switch (reportDetails.PreliminaryOutputFormat)
                {
                    case "WORD":
                    case "WORD2010":
                        renderer = new WordTemplateRenderer(reportDetails);
                        break;

                    case "EXCEL":
                    case "EXCEL2010":
                        renderer = new ExcelTemplateRenderer(reportDetails);
                        break;

                    case "PPT":
                    case "PPT2010":
                        renderer = new PPTTemplateRenderer(reportDetails);
                        break;

                    case "INDD":
                        renderer = new InDesignTemplateRenderer(reportDetails);
                        break;

                    default:
                        log.Error("Template Output format not supported:" + reportDetails.PreliminaryOutputFormat);
                        throw new Exception("Template Output format not supported:" + reportDetails.PreliminaryOutputFormat);
                }
            }
            return renderer;
        }
    }
}
