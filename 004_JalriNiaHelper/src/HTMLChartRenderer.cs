/*
 * Puts a chart component into the current HTML page. ChartRenderer first renders the chart as a
 * PNG. The file at the component's filePath is then copied into the report output's "_files"
 * folder. An img stretched to 100% is wrapped in a div sized in points from the chart style. The
 * markup and its CSS class style are added to the page as one HTMLChunk, and the method returns
 * the path that ChartRenderer produced.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Reflection;

using log4net;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;

using Microsoft.Office.Interop.PowerPoint;

using JalriNia.Helper;
using JalriNia.Helper.OfficeAutomation;
using JalriNia.Domain;
using JalriNia.Domain.DS;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;

using Graphics = System.Drawing.Graphics;
using Exception = System.Exception;

namespace JalriNia.Helper {
    class HTMLChartRenderer {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>Renders the chart.</summary>
        ///
        /// <param name="drarovioChartComp">      . </param>
        /// <param name="reportDetails">     . </param>
        /// <returns>Full pathname of the rendered chart image.</returns>
        public static string RenderChart(
            OfficeApps msApps,
            HTMLReport htmlReport,
            DRAROVIOComponent drarovioChartComp,
            ReportDetails reportDetails,
            bool doneToc,
            List<string> resourceCache
            )
        {
            // A fresh dictionary is handed to ChartRenderer for its image parts; it is not read
            // again in this method.
            var imageParts = new Dictionary<string, DocumentFormat.OpenXml.Packaging.ImagePart>();
            string imageFullPath = ChartRenderer.RenderChart(msApps, drarovioChartComp, imageParts, resourceCache,
                                                             reportDetails, "PNG");
            DRAROVIOChartStyle drarovioChartStyle = (DRAROVIOChartStyle)drarovioChartComp.ComponentStyle;
            // The suffix from NextClassId gives each chart div on the page its own class, so width
            // and height rules do not clash.
            string cssClass = "chartDiv" + htmlReport.CurrentHTMLPage().NextClassId();
            HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(cssClass);
            htmlCSSStyle.Add("width:" + drarovioChartStyle.Default.BGWdPts + "pt");
            htmlCSSStyle.Add("height:" + drarovioChartStyle.Default.BGHtPts + "pt");

            StringBuilder content = new StringBuilder();
            // The TOC bookmark goes in front of the chart markup only when the caller reports that
            // none has been written yet.
            if (!doneToc) {
                content.Append(HTMLHelper.BookmarkTOC(htmlReport.CurrentHTMLPage(), drarovioChartComp.ComponentStyle.TOCEntry));
                doneToc = true;
            }
            // Copy the image over
            FileInfo imageFile = new FileInfo(drarovioChartComp.filePath);
            // Copies the file named by drarovioChartComp.filePath, keeping its name, from its own
            // directory into the "/_files/" folder under the report's output folder.
            UtilityHelper.CopyFile(imageFile.DirectoryName,
                                   IOHelper.PathCombine(ConfigurationHelper.GetOutputFolder(reportDetails.ReportId),
                                                        "/_files/"), imageFile.Name);
            // The img src is built from the same "/_files/" segment and file name, so it points at
            // the copied file.
            string imgPath = HTMLHelper.CheckForLeadingDot(IOHelper.URLCombine("/_files/", imageFile.Name));
            content.Append("<div class=\"" + cssClass + "\"><img src=\"" + imgPath
                             + "\" height=\"100%\" width=\"100%\"/></div>");
            // Registers the image path with the page under the kind "chart".
            htmlReport.CurrentHTMLPage().AddImageReference(imgPath, "chart");
            // The chunk pairs the div markup with the style element content for its unique class.
            HTMLChunk htmlChunk = new HTMLChunk(content.ToString(), htmlCSSStyle.CreateStyleElementContent());
            htmlReport.CurrentHTMLPage().addHTMLChunk(htmlChunk);
            return imageFullPath;
        }
    }
}
