using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;
using JalriNia.DAO;
using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;
using JalriNia.Helper.OfficeAutomation;
using HeaderFooterValues = DocumentFormat.OpenXml.Wordprocessing.HeaderFooterValues;

namespace JalriNia.Helper
{
    /// <summary>
    /// Report loading, resource downloads, file housekeeping and the small layout sums shared by
    /// the renderers.
    /// </summary>
    public static class UtilityHelper
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Text holding one of these (any case) carries a system variable. Contains checks both whole
        /// texts and single $...$ tokens against them.
        /// </summary>
        public static readonly string[] SysVars = { "$pageNum", "$numPages", "$numSectionPages", "$sectionPageNum", "$today$", "$pageRef(", "$hyperlinkRef(", "$hyperlinkPage(" };

        private static readonly Regex varRegex = new Regex(@"\$(pageNum|numPages|numSectionPages|sectionPageNum|today|pageRef)(?:\(([^)]*)\))?\$", RegexOptions.IgnoreCase);

        #region Report loading

        /// <summary>
        /// Reads the report row and fills reportDetails. The plain fields go first, because
        /// assigning RDOData (after RDOStyle) runs the preprocessing, which reads OutputFormat,
        /// RepDefCd and OutputLang. The output format falls back to the definition's default.
        /// </summary>
        public static void GetData(ReportDetails reportDetails, GeneralDAO dao)
        {
            using (DbDataReader reader = dao.GetData(reportDetails))
            {
                if (!reader.Read())
                {
                    throw new MidalinFatalException("No report data found for " + reportDetails);
                }
                Func<string, string> text = c => Convert.ToString(reader[c]);
                Func<string, int> number = c => reader[c] is DBNull ? 0 : Convert.ToInt32(reader[c]);
                reportDetails.OutputFormat = text("OUTPUT_FORMAT_CD") != "" ? text("OUTPUT_FORMAT_CD") : text("DEFAULT_OUTP_TYPE_CD");
                reportDetails.RepDefCd = text("REPORT_DEFINITION_CODE_CD");
                reportDetails.OutputLang = text("OUTPUT_LANG_CD");
                reportDetails.ReportName = text("RVNAME") != "" ? text("RVNAME") : text("RINAME");
                reportDetails.ReportDefName = text("RDEFNAME");
                reportDetails.StartDate = text("START_DT");
                reportDetails.ErrorMessageFlag = number("ERROR_MESSAGE_FG");
                reportDetails.RequestType = number("PREVIEW_REPORT_NB");
                reportDetails.RDOStyle = WRSXMLParser.ParseStyleXML(dao.GetLOB(reader, "REPORT_PROPERTIES_TRANS_BLOB"));
                reportDetails.RDOData = WRSXMLParser.ParseDataXML(dao.GetLOB(reader, "REPORT_DATA_TRANS_BLOB"));
            }
        }

        #endregion

        #region Downloads

        /// <summary>
        /// Fetches name (an absolute URL, or a name under the URL held by the global key) into
        /// folder and returns the local path. A name already in resourceCache is not fetched again.
        /// changed tells whether the local copy was new or differed. When the fetch fails an
        /// existing local copy is used; with none, FileNotFoundException.
        /// </summary>
        private static string Download(string urlKey, string folder, string name, List<string> resourceCache, out bool changed)
        {
            changed = false;
            bool isUrl = Uri.IsWellFormedUriString(name, UriKind.Absolute);
            string local = IOHelper.PathCombine(folder, isUrl ? Path.GetFileName(Uri.UnescapeDataString(new Uri(name).AbsolutePath)) : name);
            if (resourceCache != null && resourceCache.Contains(local) && File.Exists(local))
            {
                return local;
            }
            string baseUrl = urlKey == null ? "" : ConfigurationHelper.GetGlobalValue(urlKey, "");
            if (isUrl || baseUrl != "")
            {
                try
                {
                    WebRequest request = WebRequest.Create(isUrl ? name : IOHelper.URLCombine(baseUrl, name));
                    request.Timeout = int.Parse(ConfigurationHelper.GetGlobalValue("DownloadTimeout", "10000"));
                    MemoryStream data = new MemoryStream();
                    using (WebResponse response = request.GetResponse())
                    {
                        response.GetResponseStream().CopyTo(data);
                    }
                    changed = !File.Exists(local) || !File.ReadAllBytes(local).SequenceEqual(data.ToArray());
                    if (changed)
                    {
                        Directory.CreateDirectory(folder);
                        File.WriteAllBytes(local, data.ToArray());
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Download of " + name + " failed", ex);
                }
            }
            if (!File.Exists(local))
            {
                throw new FileNotFoundException("File not found: " + name, local);
            }
            if (resourceCache != null)
            {
                resourceCache.Add(local);
            }
            return local;
        }

        private static string TenancyFolder(ReportDetails reportDetails, string subFolder)
        {
            return IOHelper.PathCombine(ConfigurationHelper.GetLocalRootPath(reportDetails.TenancyCd), subFolder);
        }

        /// <summary>
        /// Picture into the tenancy's Images/Pictures folder. A picture that cannot be had gives the
        /// red.png placeholder, which callers test for.
        /// </summary>
        public static string DownloadImageFile(ReportDetails reportDetails, string fileName, List<string> resourceCache, OfficeApps msApps, out bool changed)
        {
            try
            {
                return Download("ImageFolderPath", TenancyFolder(reportDetails, CommonConstants.PictureLocalPath), fileName, resourceCache, out changed);
            }
            catch (Exception ex)
            {
                log.Error("Image " + fileName + " not found for " + reportDetails, ex);
                changed = false;
                return GlobalVariables.Instance.RedImagePath;
            }
        }

        public static string DownloadBulletFile(ReportDetails reportDetails, string fileName, List<string> resourceCache, out bool changed)
        {
            return Download("BulletFolderPath", TenancyFolder(reportDetails, CommonConstants.BulletLocalPath), fileName, resourceCache, out changed);
        }

        public static string DownloadImportFile(ReportDetails reportDetails, string fileName, List<string> resourceCache, out bool changed)
        {
            return Download("RawDataFolderPath", TenancyFolder(reportDetails, CommonConstants.ImportsLocalPath), fileName, resourceCache, out changed);
        }

        public static string DownloadTemplateFile(ReportDetails reportDetails, string fileName, List<string> resourceCache, out bool changed)
        {
            return Download("TemplateFolderPath", TenancyFolder(reportDetails, CommonConstants.TemplatesLocalPath), fileName, resourceCache, out changed);
        }

        /// <summary>
        /// A report generated earlier, for conversion. baseFileUsed is true when the local copy was
        /// used as it stood.
        /// </summary>
        public static string DownloadGeneratedReportFile(ReportDetails reportDetails, string fileName, List<string> resourceCache, ref bool baseFileUsed)
        {
            string path = Download("GeneratedReportFolderPath", TenancyFolder(reportDetails, CommonConstants.GeneratedReportsLocalPath), fileName, resourceCache, out bool changed);
            baseFileUsed = !changed;
            return path;
        }

        /// <summary>
        /// A grid's layout file (WordML or HTML) into the report's Grids folder.
        /// </summary>
        public static string DownloadWordMLFile(int tenancyId, string tenancyCd, string url, ReportDetails reportDetails)
        {
            return Download(null, IOHelper.PathCombine(reportDetails.RootFolder, CommonConstants.GridLocalPath), url, null, out bool changed);
        }

        /// <summary>
        /// Copies a tenancy file (e.g. fromSub "/Images/Pictures/") into the report's output folder
        /// (toSub "/_files/"). A name missing there is taken from the program's images folder, where
        /// the red.png placeholder lives.
        /// </summary>
        public static void CopyLocalFileToOutputFolder(ReportDetails reportDetails, string fromSub, string toSub, string fileName)
        {
            string from = TenancyFolder(reportDetails, fromSub);
            if (!File.Exists(IOHelper.PathCombine(from, fileName)))
            {
                from = GlobalVariables.Instance.ImagesFolder;
            }
            CopyFile(from, IOHelper.PathCombine(reportDetails.RootFolder, toSub), fileName);
        }

        #endregion

        #region Files

        /// <summary>
        /// Deletes a file if it is there. Failures are logged, never thrown.
        /// </summary>
        public static void DeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                log.Warn("Could not delete " + path, ex);
            }
        }

        public static void CopyFile(string fromDir, string toDir, string fileName)
        {
            CopyFile(fromDir, toDir, fileName, fileName);
        }

        /// <summary>
        /// Copies, overwriting, and creates the target folder when needed.
        /// </summary>
        public static void CopyFile(string fromDir, string toDir, string fromName, string toName)
        {
            Directory.CreateDirectory(toDir);
            File.Copy(IOHelper.PathCombine(fromDir, fromName), IOHelper.PathCombine(toDir, toName), true);
        }

        public static void RenameFile(string from, string to)
        {
            DeleteFile(to);
            File.Move(from, to);
        }

        /// <summary>
        /// Removes the folders and files directly under folder last written more than days ago.
        /// Each failure is logged and the rest go on.
        /// </summary>
        public static void CleanUpOutputFolder(string folder, int days)
        {
            if (!Directory.Exists(folder))
            {
                return;
            }
            DateTime limit = DateTime.Now.AddDays(-days);
            foreach (string entry in Directory.GetFileSystemEntries(folder))
            {
                try
                {
                    if (Directory.Exists(entry) && Directory.GetLastWriteTime(entry) < limit)
                    {
                        Directory.Delete(entry, true);
                    }
                    else if (File.Exists(entry) && File.GetLastWriteTime(entry) < limit)
                    {
                        File.Delete(entry);
                    }
                }
                catch (Exception ex)
                {
                    log.Warn("Could not clean up " + entry, ex);
                }
            }
        }

        /// <summary>
        /// Report name with the extension of the document the format is built as: WORD*, EXCEL*
        /// and PPT* give Open XML files, HTML a zip, others the format in lower case.
        /// </summary>
        public static string GetFileName(string format, string reportName)
        {
            string f = (format ?? "").ToUpper();
            string ext = f.StartsWith("WORD") ? ".docx" : f.StartsWith("EXCEL") ? ".xlsx" : f.StartsWith("PPT") ? ".pptx" : f == "HTML" ? ".zip" : "." + f.ToLower();
            return Path.ChangeExtension(CleanFileName(reportName), ext);
        }

        /// <summary>
        /// The document built first is the preliminary format's, when there is one.
        /// </summary>
        public static string GetFileName(string finalFormat, string preliminaryFormat, string reportName)
        {
            return GetFileName(string.IsNullOrEmpty(preliminaryFormat) ? finalFormat : preliminaryFormat, reportName);
        }

        public static string CleanFileName(string fileName)
        {
            return string.Concat(fileName.Select(c => CommonConstants.INVALID_FILE_CHARS.Contains(c) ? '_' : c));
        }

        /// <summary>
        /// Names a document part file, e.g. "Header_D" or "Area_5".
        /// </summary>
        public static string GetDocumentPartCode(CommonConstants.RegionType regionType, string id)
        {
            return regionType + "_" + CleanFileName(id);
        }

        /// <summary>
        /// Lower case, without the dot.
        /// </summary>
        public static string GetFileExtention(string fileName)
        {
            return Path.GetExtension(fileName).TrimStart('.').ToLower();
        }

        public static void CopyStream(Stream from, Stream to)
        {
            from.CopyTo(to);
        }

        /// <summary>
        /// Makes the configured green-screen colour (ThumbnailGreenScreenRGB) transparent and writes
        /// the result as PNG; the input is removed.
        /// </summary>
        public static void ProcessGreenScreen(string pngIn, string pngOut)
        {
            string rgb = ConfigurationHelper.GetGlobalValue("ThumbnailGreenScreenRGB", CommonConstants.DEFAULT_GREENSCREEN_RGB);
            using (Bitmap bitmap = new Bitmap(pngIn))
            {
                bitmap.MakeTransparent(ColorTranslator.FromHtml("#" + rgb));
                bitmap.Save(pngOut, ImageFormat.Png);
            }
            DeleteFile(pngIn);
        }

        #endregion

        #region Expressions and text

        /// <summary>
        /// Pages named by an expression such as "1-3,5,7-" ("-3" from the first, "7-" to the last);
        /// empty, "*" or "all" give every page. Pages past pageCount are dropped. An expression that
        /// cannot be read gives no pages and valid false.
        /// </summary>
        public static List<int> GetPagesFromExpression(string expression, int pageCount, ref bool valid)
        {
            List<int> pages = new List<int>();
            string all = (expression ?? "").Trim().ToLower();
            if (all == "" || all == "*" || all == "all")
            {
                pages.AddRange(Enumerable.Range(1, Math.Max(pageCount, 0)));
                return pages;
            }
            foreach (string part in all.Split(','))
            {
                string[] ends = part.Split('-');
                int from = 1, to = pageCount;
                if (ends.Length > 2 || (ends[0].Trim() != "" && !int.TryParse(ends[0], out from))
                    || (ends.Length == 1 ? !int.TryParse(ends[0], out to) : ends[1].Trim() != "" && !int.TryParse(ends[1], out to)))
                {
                    valid = false;
                    return new List<int>();
                }
                for (int page = Math.Max(from, 1); page <= Math.Min(to, pageCount); page++)
                {
                    pages.Add(page);
                }
            }
            return pages;
        }

        public static bool Contains(string text, string[] variables)
        {
            return text != null && variables.Any(v => text.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <summary>
        /// Splits text into literal pieces (realText) and system variables: $pageNum$, $numPages$,
        /// $numSectionPages$ and $sectionPageNum$ with an optional number format ($pageNum(i)$),
        /// $today$ and $pageRef(tocIdentifier)$. $pageNum(format,n)$ restarts the numbering at n,
        /// which is handed back through pageNumRestart.
        /// </summary>
        public static List<RunProps> ParseTextForVariables(string text, ref int pageNumRestart)
        {
            List<RunProps> props = new List<RunProps>();
            int last = 0;
            foreach (Match match in varRegex.Matches(text))
            {
                if (match.Index > last)
                {
                    props.Add(new RunProps { realText = text.Substring(last, match.Index - last) });
                }
                string[] args = match.Groups[2].Value.Split(',');
                RunProps rp = new RunProps { format = args[0].Trim() };
                switch (match.Groups[1].Value.ToLower())
                {
                    case "pagenum": rp.pageCode = true; break;
                    case "numpages": rp.numPages = true; break;
                    case "numsectionpages": rp.numSectionPages = true; break;
                    case "sectionpagenum": rp.sectionPageNum = true; break;
                    case "today": rp.today = true; break;
                    // The same bookmark name a TOC entry gets from $TOCIdentifier(...)$.
                    default: rp.bookmark = "X" + Regex.Replace(rp.format, "[^A-Z|a-z|0-9|_]+?", "_"); rp.format = ""; break;
                }
                if (rp.pageCode && args.Length > 1)
                {
                    int.TryParse(args[1], out pageNumRestart);
                }
                props.Add(rp);
                last = match.Index + match.Length;
            }
            if (last < text.Length)
            {
                props.Add(new RunProps { realText = text.Substring(last) });
            }
            return props;
        }

        private static bool IsRightToLeft(char c)
        {
            return (c >= '\u0590' && c <= '\u08FF') || (c >= '\uFB1D' && c <= '\uFDFF') || (c >= '\uFE70' && c <= '\uFEFC');
        }

        public static bool IsAnyCharacterRightToLeft(string text)
        {
            return text != null && text.Any(IsRightToLeft);
        }

        /// <summary>
        /// Splits text into runs of one direction (text, rightToLeft). Characters that are not
        /// letters stay with the run they follow.
        /// </summary>
        public static List<RunProps> ParseTextForRightToLeftText(string text)
        {
            List<RunProps> props = new List<RunProps>();
            foreach (char c in text)
            {
                bool rtl = IsRightToLeft(c);
                if (props.Count == 0 || ((rtl || char.IsLetter(c)) && props[props.Count - 1].rightToLeft != rtl))
                {
                    props.Add(new RunProps { rightToLeft = rtl });
                }
                props[props.Count - 1].text += c;
            }
            return props;
        }

        /// <summary>
        /// Breaks text into lines no wider than widthPts in the given font, at spaces.
        /// </summary>
        public static string AutoWrapText(string text, DRAROVIOFont font, double widthPts)
        {
            List<string> lines = new List<string>();
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Font gdiFont = new Font(font.FontName, (float)Math.Max(font.FontSize, 1), GraphicsUnit.Point))
            {
                graphics.PageUnit = GraphicsUnit.Point;
                foreach (string word in (text ?? "").Split(' '))
                {
                    int l = lines.Count - 1;
                    if (l >= 0 && graphics.MeasureString(lines[l] + " " + word, gdiFont).Width <= widthPts)
                    {
                        lines[l] += " " + word;
                    }
                    else
                    {
                        lines.Add(word);
                    }
                }
            }
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Unique sheet name from the component's name: characters Excel refuses are dropped, at
        /// most 31 characters, " (2)", " (3)"… added when another component of the report has it.
        /// </summary>
        public static string GetUniqueXLSheetName(DRAROVIOComponent drarovioComp)
        {
            string name = string.Concat((drarovioComp.Name ?? "").Where(c => !CommonConstants.INVALID_XLSHEET_CHARS.Contains(c))).Trim().Trim('\'');
            name = name == "" ? "Sheet" : name;
            RDObject top = drarovioComp;
            while (top._parent != null)
            {
                top = top._parent;
            }
            List<string> used = top is DRAROVIOReport report ? report.Components.Where(c => c != drarovioComp && c.XLSheetName != null).Select(c => c.XLSheetName.ToLower()).ToList() : new List<string>();
            string unique = name.Length > 31 ? name.Substring(0, 31) : name;
            for (int i = 2; used.Contains(unique.ToLower()); i++)
            {
                string suffix = " (" + i + ")";
                unique = (name.Length + suffix.Length > 31 ? name.Substring(0, 31 - suffix.Length) : name) + suffix;
            }
            return unique;
        }

        public static TKey FindKeyByValue<TKey, TValue>(Dictionary<TKey, TValue> dictionary, TValue value)
        {
            return dictionary.FirstOrDefault(p => Equals(p.Value, value)).Key;
        }

        public static XElement CloneElement(XElement element)
        {
            return new XElement(element);
        }

        #endregion

        #region Layout

        /// <summary>
        /// Left indent of a table aligned in a space of spaceTwips: left at lInd, right against
        /// rInd, centred between; less the first column's own indent so the text lines up.
        /// </summary>
        public static double CalculateTableLeftIndent(string align, double spaceTwips, double widthTwips, double lIndTwips, double rIndTwips, double firstColIndTwips, CommonConstants.RegionType regionType, bool isPagination)
        {
            return CalculateImageLeftIndent(align, spaceTwips, widthTwips, lIndTwips, rIndTwips) - firstColIndTwips;
        }

        public static double CalculateImageLeftIndent(string align, double spaceTwips, double widthTwips, double lIndTwips, double rIndTwips)
        {
            string a = (align ?? "").ToLower();
            return a.StartsWith("r") ? spaceTwips - rIndTwips - widthTwips
                : a.StartsWith("c") ? lIndTwips + (spaceTwips - lIndTwips - rIndTwips - widthTwips) / 2 : lIndTwips;
        }

        /// <summary>
        /// Sets the component's indents, alignment, available and actual width and the preceding
        /// heading's width from its style, for a space availableTwips wide. With no space (0, as for
        /// HTML) the page sets the width and the available width is the component's own. Done once,
        /// except for side-by-side members, which are redone for their column.
        /// </summary>
        public static void CalculateComponentWidth(DRAROVIOComponent drarovioComp, double availableTwips, string format, bool sideBySide)
        {
            DRAROVIOComponentStyle style = drarovioComp.ComponentStyle;
            if (style == null || (style.DoneCalcWidth && !sideBySide))
            {
                return;
            }
            string align = "left";
            double lInd = 0, rInd = 0, width = 0;
            if (style is DRAROVIOTextStyle text && text.Default != null) { align = text.Default.Align; lInd = text.Default.LIndTwips; rInd = text.Default.RIndTwips; }
            else if (style is VRSTOCStyle toc && toc.Default != null) { align = toc.Default.Align; lInd = toc.Default.LIndTwips; rInd = toc.Default.RIndTwips; }
            else if (style is DRAROVIORawStyle raw && raw.Default != null) { align = raw.Default.Align; lInd = raw.Default.LIndTwips; rInd = raw.Default.RIndTwips; }
            else if (style is DRAROVIOGridStyle grid) { align = grid.GrdAlgn; lInd = grid.GrdLIndTwips; rInd = grid.GrdRIndTwips; width = grid.GrdWdTwips; }
            else if (style is DRAROVIOChartStyle chart && chart.Default != null) { width = MeasureConverter.PointsToTwips(chart.Default.WdPts); }
            style.ComponentAlignment = align ?? "left";
            style.ComponentLIndTwips = lInd;
            style.ComponentRIndTwips = rInd;
            style.ComponentAvailableWidthTwips = availableTwips > 0 ? availableTwips - lInd - rInd : width;
            style.ComponentActualWidthTwips = width > 0 ? width : style.ComponentAvailableWidthTwips;
            DRAROVIOHeading heading = style.PrecedingHeading;
            style.PHWidthTwips = heading == null || heading.WdType == "Component" || heading.WdType == "Automatic" ? style.ComponentActualWidthTwips
                : heading.WdTwips > 0 ? heading.WdTwips : style.ComponentAvailableWidthTwips;
            style.DoneCalcWidth = true;
        }

        /// <summary>
        /// The components of a header or footer part: First shows on page 1 (odd), Even on even
        /// pages, Default on the rest (odd pages only when the report has odd/even components, page
        /// 1 too when the section has no first-page part). FacPg null counts as ALL.
        /// </summary>
        public static List<DRAROVIOComponent> ChooseComponentsForHeaderFooter(List<DRAROVIOComponent> components, HeaderFooterValues type, bool hasOddEvenComps, bool hasFirstComps)
        {
            List<string> shown = new List<string> { "ALL" };
            if (type == HeaderFooterValues.First) shown.AddRange(new[] { "1PG", "ODD" });
            else if (type == HeaderFooterValues.Even) shown.AddRange(new[] { "EX1", "EVN" });
            else
            {
                shown.Add("EX1");
                if (hasOddEvenComps) shown.Add("ODD");
                if (!hasFirstComps) shown.Add("1PG");
            }
            return components.Where(c => shown.Contains(c.FacPg ?? "ALL")).ToList();
        }

        public static bool HasGridsInBody(DRAROVIOSection drarovioSection)
        {
            return drarovioSection.ComList.Any(c => c.ComponentStyle is DRAROVIOGridStyle);
        }

        public static bool HasComponentsInAreas(DRAROVIOSection drarovioSection)
        {
            return drarovioSection.AreaList.Any(a => a.ComList != null && a.ComList.Count > 0);
        }

        /// <summary>
        /// A section whose body may run over pages: more than one column, or a grid allowed to
        /// paginate.
        /// </summary>
        public static bool SectionCouldPaginate(DRAROVIOSection drarovioSection)
        {
            return drarovioSection.NoOfCol > 1 || drarovioSection.ComList.Any(c => c.ComponentStyle is DRAROVIOGridStyle g && g.GrdCanPgnt);
        }

        /// <summary>
        /// A text component carrying only the given font, for inserting heading/caption HTML.
        /// </summary>
        public static DRAROVIOComponent CreateTextCompForFont(DRAROVIOFont font)
        {
            DRAROVIOComponent comp = new DRAROVIOComponent(null, null) { Type = "Text" };
            DRAROVIOTextStyle style = new DRAROVIOTextStyle(comp);
            style.Default = new DRAROVIOTextDefault(style) { Font = font, Align = "left" };
            comp.ComponentStyle = style;
            return comp;
        }

        /// <summary>
        /// Line weight in points to EMU. The two legacy switches of older releases are accepted and
        /// not applied.
        /// </summary>
        public static double BorderWidthToEMU(double weightPts, bool isChartBGLegacy, bool pptLegacy)
        {
            return weightPts * 12700;
        }

        public static double Percentage(double part, double whole)
        {
            return whole == 0 ? 0 : part / whole;
        }

        /// <summary>
        /// Whether (x, y) lies above the diagonal from the origin to (x1, y1) (y grows downwards):
        /// splits a corner region between its two neighbouring sides.
        /// </summary>
        public static bool AboveTheLine(double x1, double y1, double x, double y)
        {
            return y * x1 < y1 * x;
        }

        /// <summary>
        /// The side ("t", "b", "l" or "r") of a w by h box nearest to (x, y) inside it, relative to
        /// its size.
        /// </summary>
        public static string CalculateQuadrantPosition(double w, double h, double x, double y)
        {
            double[] distances = { y / h, (h - y) / h, x / w, (w - x) / w };
            return new[] { "t", "b", "l", "r" }[Array.IndexOf(distances, distances.Min())];
        }

        #endregion
    }
}
