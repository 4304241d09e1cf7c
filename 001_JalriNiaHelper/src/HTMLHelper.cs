/*
 * Builds the XHTML text of report pages as plain strings and appends it to pages through HTMLChunk
 * objects. Most builders take an HTMLPage, or the current page of an HTMLReport, and draw unique
 * CSS class names from its NextClassId counter. They fill HTMLCSSStyle objects with declarations
 * and add one chunk holding markup plus style content. Several helpers only open or only close an
 * element, so callers must pair them in order, as the sticky-by-side, container and
 * component-width methods do. Anchor names go into the page's tag references, which CreateFilesXML
 * later writes to filelist.xml, and ZipFilesInFolder packs the output folder.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;


using ICSharpCode.SharpZipLib.Zip;

using log4net;

using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.DAO;
using JalriNia.Utility;
using JalriNia.Helper.OfficeAutomation;

namespace JalriNia.Helper {
    /// <summary>
    /// HTML Helper Class
    /// </summary>
    public static class HTMLHelper {

        #region Fields & Properties
        
        // LOGGER

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Doctype Element
        private static string doctypeS = "<!DOCTYPE html PUBLIC \"-//W3C//DTD XHTML 1.0 Transitional//EN\" \"http://www.w3.org/TR/xhtml1/DTD/xhtml1-transitional.dtd\">" + HTMLHelper.newLine;
        
        /// <summary>
        /// Returns the Document Type Element for xhtml
        /// </summary>
        /// <returns>Document Type Element for xhtml</returns>
        public static string DoctypeElement() {
            // Hands back the shared doctype string held in doctypeS, so every call returns the
            // same value rather than building a new one.
            return doctypeS;
        }

        // Enter
        public static string newLine = "\r\n";
        // White space
        public static string whiteSpace = " ";
        // Ratio for Line height
        public static double lineHeightMultiplier = 1.15;
        // Dot
        public static string dot = ".";
        // File extension
        public static string extension = ".htm";

    

        #endregion Fields & Properties
        
        #region HTML Page and Basic Style Elements

        /// <summary>
        /// Returns the HTML Open Tag
        /// </summary>
        /// <returns>HTML Open Tag</returns>
        public static string HtmlOpenTag() {
            // The xmlns attribute puts the root element in the XHTML namespace named by the
            // doctype; HtmlCloseTag ends it after the body.
            return "<html xmlns=\"http://www.w3.org/1999/xhtml\">";
        }

        /// <summary>
        /// Returns the HTML Close Tag
        /// </summary>
        /// <returns> HTML Close Tag</returns>
        public static string HtmlCloseTag() {
            return "</html>";
        }


        /// <summary>
        /// Returns the Body Open Tag
        /// </summary>
        /// <returns> Body Open Tag</returns>
        public static string BodyOpenTag() {
            // The bodyClass name must match the rule that StyleOpenTag emits, which clears padding
            // and margin and sets a white background.
            return "<body class=\"bodyClass\">";
        }

        /// <summary>
        /// Returns the Body Close Tag
        /// </summary>
        /// <returns>Body Close Tag</returns>
        public static string BodyCloseTag() {
            return "</body>";
        }

        /// <summary>
        /// Returns the Style Open Tag
        /// </summary>
        /// <returns>Style Open Tag</returns>
        public static string StyleOpenTag() {
            // The returned text leaves the style element open after the bodyClass rule, so page
            // class rules can be appended before StyleCloseTag ends it.
            return "<style type= \"text/css\">" +
                   " .bodyClass{background-color:white;padding:0;margin:0;font-weight:normal;font-style:normal;}";
        }

        /// <summary>
        /// Returns the Style Close Tag
        /// </summary>
        /// <returns>Style Close Tag</returns>
        public static string StyleCloseTag() {
            return "</style>";
        }

        /// <summary>
        /// Creates the Head Element
        /// </summary>
        /// <param name="title">Page title</param>
        /// <param name="stylesElement">Styles element to be included into the head element</param>
        /// <returns>Head Element</returns>
        public static StringBuilder HeadElement(string title, StringBuilder stylesElement) {
            StringBuilder sb = new StringBuilder();
            // Parts are appended in a fixed order: the title, the four meta elements,
            // stylesElement exactly as given, then the closing head tag. stylesElement is not
            // wrapped here, so it should already hold a complete style element, for example
            // StyleOpenTag text, the rules and StyleCloseTag text. The title is inserted without
            // encoding.
            return sb.Append("<head><title>" + title + "</title>" + HTMLHelper.newLine)
                   .Append("\t               <meta http-equiv=\"content-type\" content=\"application/xhtml+xml; charset=UTF-8\" />")
                   .Append(HTMLHelper.newLine + "                   <meta http-equiv=\"Pragma\" content=\"no-cache, no-store\" />")
                   .Append(HTMLHelper.newLine + "                   <meta http-equiv=\"Expires\" content=\"-1\" />")
                   .Append(HTMLHelper.newLine + "\t               <meta http-equiv=\"content-language\" content=\"en\" />" + HTMLHelper.newLine)
                   .Append(stylesElement)
                   .Append("</head>" + HTMLHelper.newLine);
        }

        #endregion HTML Page and Basic Style Elements

        #region Areas Borders

        /// <summary>
        /// Gets area borders style
        /// </summary>
        /// <param name="drarovioLine">Border Line</param>
        /// <returns>The border style</returns>
        public static string GetAreaBordersStyle(DRAROVIOLine drarovioLine) {
            // Areas use one line for all four sides and pass isArea as true, so GetBorder writes
            // the border colour for every drawn side whatever the colour's A flag is.
            return GetCellBordersStyle(drarovioLine, drarovioLine, drarovioLine, drarovioLine, true);
        }

        /// <summary>
        /// Gets cell borders style
        /// </summary>
        /// <param name="drarovioTLine">Top Border line</param>
        /// <param name="drarovioLLine">Left Border Line</param>
        /// <param name="drarovioBLine">Bottom Border Line</param>
        /// <param name="drarovioRLine">Right Border Line</param>
        /// <param name="isArea">Is Area</param>
        /// <returns>Cell borders style</returns>
        public static string GetCellBordersStyle(DRAROVIOLine drarovioTLine, DRAROVIOLine drarovioLLine, DRAROVIOLine drarovioBLine, DRAROVIOLine drarovioRLine, bool isArea) {
            // Sides are written in the order top, left, bottom, right. A side whose Type is
            // exactly "none" is left out, so when all four are "none" the result is the empty
            // string.
            StringBuilder sb = new StringBuilder();
            if (drarovioTLine.Type != "none") {
                sb.Append(GetBorder(drarovioTLine, "t", isArea));
            }
            if (drarovioLLine.Type != "none") {
                sb.Append(GetBorder(drarovioLLine, "l", isArea));
            }
            if (drarovioBLine.Type != "none") {
                sb.Append(GetBorder(drarovioBLine, "b", isArea));
            }
            if (drarovioRLine.Type != "none") {
                sb.Append(GetBorder(drarovioRLine, "r", isArea));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Gets border style
        /// </summary>
        /// <param name="drarovioLine">Border Line</param>
        /// <param name="which">The cell edge (t - top, l - left, b - bottom, r - right)</param>
        /// <param name="isArea">Is Area</param>
        /// <returns>The border style</returns>
        private static string GetBorder(DRAROVIOLine drarovioLine, string which, bool isArea) {
            // Produces a run of CSS declarations, each ending in a semicolon. For example, a top
            // line of Type "dot" and Wt 1 gives border-top-style:dotted; then any colour, then
            // border-top-width:1pt;. A which value other than t, l, b or r returns the empty
            // string.
            string style = "";
            switch (which) {
                case "t":
                    style = "border-top-style:" + GetBorderValue(drarovioLine.Type) + ";";
                    // For cells the colour is written only when the colour's A flag is false. For
                    // areas this expression yields nothing and the if below writes the colour
                    // instead, so an area side is never left without it.
                    style += (isArea || drarovioLine.Color().A) ? "" : "border-top-color:#" + drarovioLine.Color().GetRGB() + ";";
                    if (isArea) {
                        style += "border-top-color:#" + drarovioLine.Color().GetRGB() + ";";
                    }
                    // Wt is written as is, followed by a pt unit, so a weight of 0.75 becomes
                    // border-top-width:0.75pt;.
                    style += "border-top-width:" + drarovioLine.Wt + "pt;";
                    break;
                case "l":
                    style = "border-left-style:" + GetBorderValue(drarovioLine.Type) + ";";
                    style += (isArea || drarovioLine.Color().A) ? "" : "border-left-color:#" + drarovioLine.Color().GetRGB() + ";";
                    if (isArea) {
                        style += "border-left-color:#" + drarovioLine.Color().GetRGB() + ";";
                    }
                    style += "border-left-width:" + drarovioLine.Wt + "pt;";
                    break;
                case "b":
                    style = "border-bottom-style:" + GetBorderValue(drarovioLine.Type) + ";";
                    style += (isArea || drarovioLine.Color().A) ? "" : "border-bottom-color:#" + drarovioLine.Color().GetRGB() + ";";
                    if (isArea) {
                        style += "border-bottom-color:#" + drarovioLine.Color().GetRGB() + ";";
                    }
                    style += "border-bottom-width:" + drarovioLine.Wt + "pt;";
                    break;
                case "r":
                    style = "border-right-style:" + GetBorderValue(drarovioLine.Type) + ";";
                    style += (isArea || drarovioLine.Color().A) ? "" : "border-right-color:#" + drarovioLine.Color().GetRGB() + ";";
                    if (isArea) {
                        style += "border-right-color:#" + drarovioLine.Color().GetRGB() + ";";
                    }
                    style += "border-right-width:" + drarovioLine.Wt + "pt;";
                    break;
            }
            return style;
        }

        /// <summary>
        /// Gets the border value
        /// </summary>
        /// <param name="lineStyle">The line style</param>
        /// <returns>A line style supported by HTML</returns>
        private static string GetBorderValue(string lineStyle) {
            // The initial solid value is never returned as such, because every listed case assigns
            // its own value and any other input throws before the return. A null lineStyle fails
            // at the ToLower call.
            string newVal = "solid";
            // Matching is case-insensitive, and dash, dashdot and dashdotdot all map to dashed.
            // Unknown styles throw MidalinFatalException.
            switch (lineStyle.ToLower()) {
                case "continuous":
                    newVal = "solid";
                    break;
                case "dot":
                    newVal = "dotted";
                    break;
                case "dash":
                    newVal = "dashed";
                    break;
                case "dashdot":
                    newVal = "dashed";
                    break;
                case "dashdotdot":
                    newVal = "dashed";
                    break;
                default:
                    throw new MidalinFatalException("Unsupported BorderValues: " + lineStyle);
            }
            return newVal;
        }

        #endregion Areas Borders
        
        #region XHTML elements

        /// <summary>
        /// Strips off the HTML Tags
        /// </summary>
        /// <param name="xhtml">XHTML input string</param>
        /// <returns>The body element</returns>
        public static string StripHTMLTags(string xhtml) {
            // Every occurrence of the exact bare tags <html> and </html> is removed. An opening
            // tag with attributes, such as the one HtmlOpenTag returns, is left in the string.
            return xhtml.Replace("<html>", string.Empty).Replace("</html>", string.Empty);                        
        }
        
        /// <summary>
        /// Creates a table open tag
        /// </summary>
        /// <param name="tClassName"></param>
        /// <returns>A table open tag</returns>
        public static string TableOpenTag(string tClassName) {
            // In this file the names passed here are NextClassId-based names that also get an
            // HTMLCSSStyle with the same name, as in OpenPHComponentCaptionTable, so the table
            // picks up that rule.
            return "<table class=\"" + tClassName + "\">";
        }

        /// <summary>
        /// Gets the table close tag
        /// </summary>
        /// <returns>A table close tag</returns>
        public static string TableCloseTag() {
            return "</table>";
        }

        /// <summary>
        /// Creates a div open tag passing in the align argument
        /// </summary>
        /// <param name="align"></param>
        /// <returns>A div open tag with the align attribute</returns>
        public static string DivOpenTag(string align) {
            // Callers in this file pass values from AlignComponentValue, which gives left, center
            // or right.
            return "<div align=\"" + align + "\">";
        }

        /// <summary>
        /// Creates a div open tag with the class specified
        /// </summary>
        /// <param name="className"></param>
        /// <returns>A div open tag</returns>
        public static string DivOpenTagWithClass(string className) {
            return "<div class=\"" + className + "\">";
        }

        /// <summary>
        /// Creates a div open tag with the align and class attributes
        /// </summary>
        /// <param name="align"></param>
        /// <param name="className"></param>
        /// <returns>A div open tag with the align and class attributes</returns>
        public static string DivOpenTag(string align, string className) {
            return "<div align=\"" + align + "\" class=\"" + className + "\">";
        }

        /// <summary>
        /// Creates a div close tag
        /// </summary>
        /// <returns>A div close tag</returns>
        public static string DivCloseTag() {
            return "</div>";
        }

        #endregion XHTML elements

        #region Numbering Styles

        /// <summary>
        /// Gets the list numbering style
        /// </summary>
        /// <param name="numFormat">String representing the sequential format</param>
        /// <returns>List numbering style</returns>
        public static string GetSequentialNumberingStyle(string numFormat) {
            // Maps a sequential list format to a CSS list-style-type keyword: 1 and the empty
            // string give decimal, A gives upper-alpha, a gives lower-alpha and i gives
            // lower-roman. Matching is case-sensitive, so A and a differ. These are the same
            // format codes that CreateListNumbering accepts.
            string style = "";
            switch (numFormat) {
                case "1":
                    style = "decimal";
                    break;
                case "A":
                    style = "upper-alpha";
                    break;
                case "a":
                    style = "lower-alpha";
                    break;
                case "i":
                    style = "lower-roman";
                    break;
                case "":
                    style = "decimal";
                    break;
                default:
                    // Any other format, including an upper-case I, stops generation with
                    // MidalinFatalException instead of falling back to a default style.
                    throw new MidalinFatalException("Unsupported NumberFormatValues: " + numFormat);
            }
            return style;
        }

        #endregion

        /// <summary>
        /// Embeds Pictures as base64 encoded strings into the page
        /// </summary>
        /// <param name="reportDetails">The shared ReportDetails object</param>
        /// <param name="htmlPage">The HTML page being processed</param>
        /// <param name="fileName">Image file name</param>
        /// <param name="resourceCache"></param>
        /// <returns>the image path</returns>
        public static string EmbedHTMLPicture(
            ReportDetails reportDetails, HTMLPage htmlPage, string fileName, List<string> resourceCache, OfficeApps msApps) {
            bool fromCache;
            // The picture is first obtained as a local file through
            // UtilityHelper.DownloadImageFile, which also receives the shared resourceCache and
            // the OfficeApps instance.
            string localPath = UtilityHelper.DownloadImageFile(reportDetails, fileName, resourceCache, msApps, out fromCache);
            FileInfo f = new FileInfo(localPath);
            // From here on, the file name is the name of the local file, not the one the caller
            // passed. The copied file, the returned path and the registered reference therefore
            // all agree with what was downloaded.
            fileName = f.Name;
            // Copies from the report's Images/Pictures area into its _files output folder; the
            // returned path below refers to that copy.
            UtilityHelper.CopyLocalFileToOutputFolder(reportDetails, "/Images/Pictures/", "/_files/", fileName);
            // CheckForLeadingDot makes the combined path relative. If URLCombine yields
            // /_files/logo.png, the result is ./_files/logo.png.
            string imagePath = CheckForLeadingDot((IOHelper.URLCombine("/_files/", fileName)));
            // Registering the path with type image places it in the page's image references, which
            // CreateFilesXML writes out as an image element of filelist.xml.
            htmlPage.AddImageReference(imagePath, "image");
            return imagePath;
        }

        /// <summary>
        /// Embeds HTML Bullet as base64 encoded strings into the page
        /// </summary>
        /// <param name="reportDetails">The shared ReportDetails object</param>
        /// <param name="htmlPage">The HTML page being processed</param>
        /// <param name="fileName">Image file name</param>
        /// <param name="resourceCache"></param>
        /// <returns>the image path</returns>
        public static string EmbedHTMLBullet(
            ReportDetails reportDetails, HTMLPage htmlPage, string fileName, List<string> resourceCache) {
            bool fromCache;
            // Unlike pictures, the bullet keeps the caller's file name, so both the copy from
            // Images/Bullets and the returned path use fileName exactly as passed.
            UtilityHelper.DownloadBulletFile(reportDetails, fileName, resourceCache, out fromCache);
            UtilityHelper.CopyLocalFileToOutputFolder(reportDetails, "/Images/Bullets/", "/_files/", fileName);
            string bulletPath = CheckForLeadingDot((IOHelper.URLCombine("/_files/", fileName)));
            // The path is registered with type bullet, which becomes the type attribute of its
            // image element in filelist.xml.
            htmlPage.AddImageReference(bulletPath, "bullet");
            return bulletPath;
        }

        #region Miscellaneous

        /// <summary>
        /// Prefixes a leading dot
        /// (Note that this is system sepecific and depends on file name
        /// conventions used on the *jalvoro4.0* server, which needs to be correct
        /// for 'trees with client XSL' to work correctly in the browser)
        /// </summary>
        /// <param name="s">any valid file or directory path</param>
        /// <returns>prefixed path</returns>
        public static string CheckForLeadingDot(string s) {
            // Prefixes a dot unless one is already there: /_files/a.png becomes ./_files/a.png,
            // and ./x stays as it is. A path without a leading slash also just gets the dot, so
            // a.png would become .a.png; the callers in this file pass paths built from /_files/.
            string result = s;
            if (!s.StartsWith(".")) {
                result = "." + s;
            }
            return result;            
        }

        /// <summary>
        /// Creates a bookmark for TOC
        /// </summary>
        /// <param name="htmlPage">HTML page</param>
        /// <param name="tocEntry">TOC entry</param>
        /// <returns>The bookmark for TOC</returns>
        public static string BookmarkTOC(HTMLPage htmlPage, TOCEntry tocEntry) {
            // With no TOC entry, nothing is emitted and no tag is registered, so callers may pass
            // null.
            if (tocEntry != null) {
                // The anchor name uses the entry's Id, so Id 7 gives bookmark_toc_7. HyperlinkRef
                // builds its fragment in the same form from the id it looks up.
                string bookmarkName = "bookmark_toc_" + tocEntry.Id.ToString();
                // Each anchor name is recorded in the page's tag references, so CreateFilesXML can
                // list it under the page's tags element.
                htmlPage.AddTagReference(bookmarkName);
                return "<a name=\"" + bookmarkName + "\"></a>";
            } else {
                return string.Empty;
            }
        }

        /// <summary>
        /// Creates a page top bookmark
        /// </summary>
        /// <param name="htmlPage">HTML page</param>
        /// <param name="pageNo">Page number</param>
        /// <returns>A page top bookmark</returns>
        public static string BookmarkPageTop(HTMLPage htmlPage, int pageNo) {
            // The anchor uses the page number exactly as passed, so 3 gives bookmark_pagetop_3.
            // HyperlinkPage builds its fragments with the same prefix from the report's page
            // numbers.
            string bookmarkName = "bookmark_pagetop_" + pageNo;
            htmlPage.AddTagReference(bookmarkName);
            return "<a name=\"" + bookmarkName + "\"></a>";
        }

        /// <summary>
        /// Creates a page bottom bookmark
        /// </summary>
        /// <param name="htmlPage">HTML page</param>
        /// <param name="pageNo">Page number</param>
        /// <returns>A page bottom bookmark</returns>
        public static string BookmarkPageBottom(HTMLPage htmlPage, int pageNo) {
            // Bottom anchors use the bookmark_pagebottom_ prefix, which the bottom case of
            // HyperlinkPage targets on the current page.
            string bookmarkName = "bookmark_pagebottom_" + pageNo;
            htmlPage.AddTagReference(bookmarkName);
            return "<a name=\"" + bookmarkName + "\"></a>";
        }

        /// <summary>
        /// Creates a hyperlink page functionality
        /// </summary>
        /// <param name="htmlReport">HTML report</param>
        /// <param name="page">Page name</param>
        /// <param name="text">Link text</param>
        /// <returns>The hyperlink page functionality</returns>
        public static string HyperlinkPage(HTMLReport htmlReport, string page, string text) {
            string link = "";
            string fileName = "";
            // The fallback link points to the top anchor of the current page. It is used whenever
            // a target cannot be resolved, so every branch ends with some link.
            string defaultLink = "<a href=\"#bookmark_pagetop_" + htmlReport.CurrentPageNo() + "\">" + text + "</a>";
            page = page.Trim();
            // The page argument is trimmed and compared case-insensitively, so " Next " and "next"
            // both select the next page.
            switch (page.ToLower()) {
                case "next": {
                    fileName = htmlReport.NextPageFileName();
                    if (fileName != null) {
                        // When NextPageFileName returns a name, the link targets that file plus
                        // the next page's top anchor. When it returns null, the fallback link to
                        // the current page top is used.
                        link = "<a href=\"" + fileName + "#bookmark_pagetop_" + htmlReport.NextPageNo() + "\">" + text + "</a>";
                    } else {
                        link = defaultLink;
                    }
                }break;
                case "previous": {
                    fileName = htmlReport.PreviousPageFileName();
                    if (fileName == null) {
                        link = defaultLink;
                    } else {
                        link = "<a href=\"" + fileName + "#bookmark_pagetop_" + htmlReport.PreviousPageNo() + "\">" + text + "</a>";
                    }
                } break;
                case "top": {
                    link = defaultLink;
                } break;
                case "bottom": {
                    link = "<a href=\"#bookmark_pagebottom_" + htmlReport.CurrentPageNo() + "\">" + text + "</a>";
                } break;
                default: {
                    try {
                        // Any other argument is read as a page number. Text that is not an integer
                        // makes int.Parse throw, and the catch below picks the fallback.
                        int p = int.Parse(page);
                        // The number is taken as one-based and turned into a zero-based index, so
                        // 0 or a negative number falls back to the current page top. For example,
                        // hyperlinkPage(3,here) asks PageFileName for index 2 and targets
                        // bookmark_pagetop_2.
                        p--;
                        if (p < 0) {
                            link = defaultLink;
                        } else {
                            fileName = htmlReport.PageFileName(p);
                            if (fileName != null) {
                                link = "<a href=\"" + fileName + "#bookmark_pagetop_" + p + "\">" + text + "</a>";
                            } else {
                                link = defaultLink;
                            }
                        }
                    } catch {
                        // Any exception in this branch ends here with the current page top link,
                        // for example a non-numeric argument or a digit string too long for an
                        // int.
                        link = defaultLink;
                    }
                } break;
            }
            return link;
         }
        
        /// <summary>
        /// Creates the hyperlink for reference
        /// </summary>
        /// <param name="htmlReport">HTML Report</param>
        /// <param name="tocIdentifier">TOC Entry identifier</param>
        /// <param name="text">Link text</param>
        /// <returns>The hyperlink for refrence</returns>
        public static string HyperlinkRef(HTMLReport htmlReport, string tocIdentifier, string text) {
            string link = string.Empty;
            // Both the file and the numeric id are looked up from the TOC identifier, and a link
            // is produced only when the id is non-zero and the file is known. Otherwise the empty
            // string is returned, so a $hyperlinkRef$ token with an unresolved identifier
            // disappears from the text.
            string fileName = htmlReport.GetPageForTocIdentifier(tocIdentifier);
            uint id = htmlReport.GetIDForTocIdentifier(tocIdentifier);
            if ((id != 0) && (fileName != null)) {
                link = "<a href=\"" + fileName + "#bookmark_toc_" + id + "\">" + text + "</a>";
            }
            return link;
        }

        /// <summary>
        /// Creates a footnote marker
        /// </summary>
        /// <param name="htmlPage">HTML page</param>
        /// <param name="drarovioFootnote">DRAROVIO footnote</param>
        /// <param name="drarovioStyle">DRAROVIO component style</param>
        /// <returns>The footnote marker</returns>
        public static string CreateFootnoteMarker(HTMLPage htmlPage, DRAROVIOFootnote drarovioFootnote, DRAROVIOComponentStyle drarovioStyle) {
            string res = string.Empty;
            long id = 0;
            // No marker is produced without a footnote or with null or empty footnote text. The
            // empty result then leaves the surrounding text unchanged, and no footnote is queued.
            if ((drarovioFootnote != null) && (drarovioFootnote.FnTxt != null) && (drarovioFootnote.FnTxt.Length > 0)) {
                // CompEnd footnotes are collected per component and take the component's left
                // indent and alignment, so that CreateFootNote can indent and align them like the
                // component. AlignComponentValue throws for alignment values it does not know.
                if (drarovioFootnote.Pos == "CompEnd") {
                    if (drarovioStyle != null) {
                        drarovioFootnote.CompLeftIndentTwips = drarovioStyle.ComponentLIndTwips;
                        drarovioFootnote.CompAlign = AlignComponentValue(drarovioStyle.ComponentAlignment);
                    }
                    // The page assigns the id. The same id links this marker with the footnote
                    // paragraph that CreateFootNotes writes later.
                    id = htmlPage.AddCurrentComponentFootnote(drarovioFootnote);
                } else {
                    // Footnotes in any other position are queued for the page bottom and are
                    // written when CreateFootNotes runs with isCompEnd false.
                    id = htmlPage.AddBottomFootnote(drarovioFootnote);
                }
                // The displayed symbol comes from SetFootnoteSymbol with the page-assigned id.
                // CreateFootNote calls it again with the same id for the footnote paragraph.
                string footnoteSymbol = drarovioFootnote.SetFootnoteSymbol(id);
                string bookmarkName = "footnote_marker_" + id;
                htmlPage.AddTagReference(bookmarkName);
                // Two anchors are produced: footnote_marker_N, which the footnote links back to,
                // and a link to footnote_N, where the paragraph made by CreateFootNote sits. For
                // id 4 the link target is #footnote_4. The footnote text is HTML-encoded into the
                // title attribute.
                res = "<a name=\"" + bookmarkName + "\"/>" +
                      "<a href=\"#footnote_" + id + "\"><sup><span title=\"" + HttpUtility.HtmlEncode(drarovioFootnote.FnTxt) + "\">" + footnoteSymbol + "</span></sup></a>";
            }
            return res;
        }

        /// <summary>
        /// Creates footnotes
        /// </summary>
        /// <param name="htmlReport">HTML report</param>
        /// <param name="drarovioSection">DRAROVIO section</param>
        /// <param name="isCompEnd">Whether footnote position is CompEnd or not</param>
        /// <returns>Number of footnotes that were created</returns>
        public static int CreateFootNotes(HTMLReport htmlReport, DRAROVIOSection drarovioSection, bool isCompEnd) {
            // isCompEnd chooses which queue of the current page is written: the current
            // component's footnotes or the page-bottom footnotes.
            HTMLPage currentHtmlPage = htmlReport.CurrentHTMLPage();
            Dictionary<long, DRAROVIOFootnote> footnotes = null;
            if (isCompEnd) {
                footnotes = currentHtmlPage.GetCurrentComponentFootnotes();
            } else {
                footnotes = currentHtmlPage.GetBottomFootnotes();
            }
            // Sort footnotes by id
            long[] footnoteIds = new long[footnotes.Keys.Count];
            footnotes.Keys.CopyTo(footnoteIds, 0);
            // Dictionary key order is not guaranteed, so the ids are copied and sorted to write
            // footnotes in ascending id order; ids 3, 1, 2 come out as 1, 2, 3.
            Array.Sort(footnoteIds);
            if (!isCompEnd) {
                // Page-bottom footnotes are wrapped in a div indented by the section's left and
                // right indents, converted from twips to points, with no minimum height. With an
                // empty queue, the div is still opened and then closed after the loop.
                string footnotesPageBottomDivClassName = "footnotesPageBottomDiv" + currentHtmlPage.NextClassId();
                OpenDivContainer(htmlReport, 
                    footnotesPageBottomDivClassName, 
                    MeasureConverter.TwipsToPoints(drarovioSection.LIndTwips), 
                    MeasureConverter.TwipsToPoints(drarovioSection.RIndTwips),
                    0.0);
            }
            // Loop through footnotes and create HTML paragraphs for each
            foreach (long id in footnoteIds) {
                CreateFootNote(currentHtmlPage, id, footnotes[id]);
            }
            if (!isCompEnd) {
                // Closes the container opened above. Both steps depend on the same !isCompEnd
                // test, so the div tags stay balanced.
                HTMLChunk chunk = new HTMLChunk(DivCloseTag());
                htmlReport.CurrentHTMLPage().addHTMLChunk(chunk);
            }
            if (isCompEnd) {
                // Only the component queue is cleared after writing, so footnotes already written
                // are not repeated for the next component. The page-bottom queue is left untouched
                // here.
                currentHtmlPage.CleanCurrentComponentFootnotes();
            }
            return footnotes.Count;
        }

        /// <summary>
        /// Creates a DRAROVIO component footnote
        /// </summary>
        /// <param name="htmlPage">The HTML Page</param>
        /// <param name="drarovioFootnote">The DRAROVIO Footnote</param>
        private static void CreateFootNote(HTMLPage htmlPage, long id, DRAROVIOFootnote drarovioFootnote) {
            // Each footnote becomes one chunk. The chunk holds an anchor named footnote_N, a
            // paragraph whose superscript symbol links back to footnote_marker_N, the HTML-encoded
            // text, and a style rule under a fresh class name.
            string footnoteSymbol = drarovioFootnote.SetFootnoteSymbol(id);
            string className = "footnote" + htmlPage.NextClassId();
            HTMLCSSStyle footnoteCSSStyle = new HTMLCSSStyle(className);
            string bookmarkName = "footnote_" + id;
            htmlPage.AddTagReference(bookmarkName);
            string content = "<a name=\"" + bookmarkName + "\"></a>" +
                             "<p align=\"" + drarovioFootnote.CompAlign + "\" class=\"" + className + "\">" +
                             "<a href=\"#footnote_marker_" + id + "\"><sup>" + footnoteSymbol + "</sup></a>" +
                             "<span>" + HttpUtility.HtmlEncode(drarovioFootnote.FnTxt) + "</span>" +
                             "</p>";
            // A non-zero component indent, which CreateFootnoteMarker sets for CompEnd footnotes,
            // becomes the left margin, and the other three margins are zero. Otherwise a single
            // margin:0pt declaration is used.
            if (drarovioFootnote.CompLeftIndentTwips != 0.0) {
                string leftMargin = "margin-left:" + MeasureConverter.TwipsToPoints(drarovioFootnote.CompLeftIndentTwips) + "pt";
                string rightMargin = "margin-right:0pt";
                string topMargin = "margin-top:0pt";
                string bottomMargin = "margin-bottom:0pt";
                footnoteCSSStyle.Add(leftMargin);
                footnoteCSSStyle.Add(rightMargin);
                footnoteCSSStyle.Add(topMargin);
                footnoteCSSStyle.Add(bottomMargin);
            } else {
                footnoteCSSStyle.Add("margin:0pt");
            }
            string fontFamily = "font-family:" + drarovioFootnote.Font().FontName;
            footnoteCSSStyle.Add(fontFamily);
            string fontSize = "font-size:" + drarovioFootnote.Font().FontSize + "pt";
            footnoteCSSStyle.Add(fontSize);
            if (drarovioFootnote.Font().FontBold) {
                footnoteCSSStyle.Add("font-weight:bold");
            }
            if (drarovioFootnote.Font().FontItalic) {
                footnoteCSSStyle.Add("font-style:italic");
            }
            if (drarovioFootnote.Font().FontUnderline) {
                footnoteCSSStyle.Add("text-decoration:underline");
            }
            if (drarovioFootnote.Font().FontStrike) {
                footnoteCSSStyle.Add("text-decoration:line-through");
            }
            // A colour is set only when the font colour's A flag is false; otherwise the paragraph
            // keeps the inherited CSS colour.
            if (!drarovioFootnote.Font().FontFore.A) {
                string fontColor = "color:#" + drarovioFootnote.Font().FontFore.GetRGB();
                footnoteCSSStyle.Add(fontColor);
            }
            string footnoteStyleElementContent = footnoteCSSStyle.CreateStyleElementContent();
            HTMLChunk chunk = new HTMLChunk(content, footnoteStyleElementContent);
            htmlPage.addHTMLChunk(chunk);
        }

        /// <summary>
        /// Creates list numbering
        /// </summary>
        /// <param name="drarovioTextList">DRAROVIO Text List</param>
        /// <returns>List Numbering</returns>
        public static string CreateListNumbering(long id, DRAROVIOTextList drarovioTextList) {
            // Non-sequential lists return the bare id, for example 3. Sequential lists add a
            // trailing dot: style 1 or empty gives 3., A and a pass the id minus one to
            // NumberToLetter with the upper or lower flag, and i converts the id to Roman
            // numerals. Unknown styles throw, as in GetSequentialNumberingStyle.
            string numbering = id.ToString();
            if (drarovioTextList.List == "Sequential") {
                switch (drarovioTextList.SeqStyle) {
                    case "1": {
                        numbering = (id.ToString() + dot); // as a decimal number
                    } break;
                    case "A": {
                        // The letter converter receives id - 1, so the first item, id 1, is passed
                        // as 0.
                        numbering = (NumericConverter.NumberToLetter(id - 1, false) + dot); // uppercase letter
                    } break;
                    case "a": {
                        numbering = (NumericConverter.NumberToLetter(id - 1, true) + dot); // lowercase letter
                    } break;
                    case "i": {
                        // The long id is cast to int before it is handed to the Roman numeral
                        // converter.
                        numbering = (NumericConverter.ConvertToRomanNumerals((int)id) + dot); // lowercase roman numerals
                    } break;
                    case "": {
                        numbering = (id.ToString() + dot); // as a decimal number
                    } break;
                    default: {
                        throw new MidalinFatalException("Unsupported NumberFormatValues: " + drarovioTextList.SeqStyle);
                    }
                }
            }                    
            return numbering;
        }

        /// <summary>
        /// Gets the open tag
        /// </summary>
        /// <param name="tag"></param>
        /// <param name="attributeName"></param>
        /// <param name="attributeValue"></param>
        /// <returns></returns>
        private static string OpenTag(string tag, string attributeName, string attributeValue) {
            // Builds a start tag with a single attribute, so OpenTag("td", "class", "c1") gives
            // <td class="c1">. The value is inserted without escaping.
            return "<" + tag + HTMLHelper.whiteSpace + attributeName + "=\"" + attributeValue + "\">";
        }

        /// <summary>
        /// Gets the open tag
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private static string OpenTag(string tag) {
            return "<" + tag + ">";
        }

        /// <summary>
        /// Gets the close tag
        /// </summary>
        /// <param name="tag"></param>
        /// <returns></returns>
        private static string CloseTag(string tag) {
            return "</" + tag + ">";
        }

        /// <summary>
        /// Gets a paragraph element
        /// </summary>
        /// <param name="text">The test to show in the paragraph</param>
        /// <param name="className">The class name</param>
        /// <returns>A paragraph element</returns>
        public static string CreateParagraph(string text, string className) {
            string par = "";
            // A null class name gives a bare paragraph, while any other value, even an empty one,
            // adds a class attribute. The text is inserted as is, so callers encode it first, as
            // CreateRedWarningsParagraph does.
            if (className == null) {
                par = "<p>" + text + "</p>";
            } else {
                par = "<p class=\"" + className + "\" >" + text + "</p>";
            }
            return par;
        }

        /// <summary>
        /// Gets a span
        /// </summary>
        /// <param name="text">The test to show in the span</param>
        /// <param name="className">The class name</param>
        /// <returns>A span</returns>
        public static string CreateSpan(string text, string className) {
            string span = "";
            // Follows the same null rule as CreateParagraph. The heading, caption and no-data
            // builders pass text that was HTML-encoded before any system variables were resolved.
            if (className == null) {
                span += "<span>" + text + "</span>";
            } else {
                span += "<span class=\"" + className + "\" >" + text + "</span>";
            }
            return span;
        }

        /// <summary>
        /// Gets a table row
        /// </summary>
        /// <returns>A table row</returns>
        public static string OpenTableRow() {
            return "<tr>";
        }

        /// <summary>
        /// Gets a table cell
        /// </summary>
        /// <returns>A table cell</returns>
        public static string OpenTableCell() {
            return "<td>";
        }

        /// <summary>
        /// Gets a table cell
        /// </summary>
        /// <param name="className">The class name</param>
        /// <returns>A table cell</returns>
        public static string OpenTableCell(string className) {
            return "<td class=\"" + className + "\">";
        }

        /// <summary>
        /// Gets a table row
        /// </summary>
        /// <param name="rowClassName">The class name</param>
        /// <returns>A table row</returns>
        public static string OpenTableRow(string rowClassName) {
            if (rowClassName == null) {
                return OpenTableRow();
            } else {
                // With a class name, this opens both a row and a cell carrying the class, so the
                // caller must close the cell as well as the row.
                return "<tr><td class=\"" + rowClassName + "\">";
            }
        }

        /// <summary>
        /// Closes a table row
        /// </summary>
        /// <returns>A closing table row</returns>
        public static string CloseTableRow() {
            return "</tr>";
        }

        /// <summary>
        /// Closes a table cell
        /// </summary>
        /// <returns>A closing table cell</returns>
        public static string CloseTableCell() {
            return "</td>";
        }

        /// <summary>
        /// Creates a container device for component data
        /// </summary>
        /// <param name="beforePH">A boolean indicating if container is for the PreHeading</param>
        /// <param name="beforeComp">A boolean indicating if container is for the Component</param>
        /// <param name="beforeCaption">A boolean indicating if container is for the Caption</param>        
        /// <param name="htmlReport">HTMLReport</param>
        /// <param name="drarovioComp">DRAROVIOComponent</param>
        public static void CreatePHComponentCaptionContainerWhenCompWidth(bool beforePH, bool beforeComp, bool beforeCaption,
            HTMLReport htmlReport, DRAROVIOComponent drarovioComp) {
            // The flags say where in a component's output the call is made, and the table opened
            // by one call is closed by a later one. The calls must therefore come in the order
            // heading, component, caption, then all flags false. With both parts shown, the
            // heading call opens the table, the component and caption calls each start a row, and
            // the final call closes it. With only the heading, the caption call closes it; with
            // only the caption, the component call opens it.
            DRAROVIOComponentStyle drarovioStyle = drarovioComp.ComponentStyle;
            HTMLPage currentHtmlPage = htmlReport.CurrentHTMLPage();
            // The component width is converted to points. A width of zero or less keeps both show
            // flags false, so no wrapper table is produced.
            double cw = MeasureConverter.TwipsToPoints(drarovioStyle.ComponentActualWidthTwips);
            string prefix = "<td style=\"border:0;padding:0\">";
            bool showPH = false;
            bool showCaption = false;
            if (drarovioStyle.PrecedingHeading != null) {
                if (drarovioStyle.PrecedingHeading.Show) {
                    // The heading joins the wrapper only when it is shown and its width type is
                    // Automatic or Component; headings of other width types stay outside it.
                    if ((drarovioStyle.PrecedingHeading.WdType == "Automatic") || (drarovioStyle.PrecedingHeading.WdType == "Component")) {
                        if (cw > 0.0) {
                            showPH = true;
                        }
                    }
                }
            }
            if (drarovioComp.ComponentStyle.Caption != null) {
                if (drarovioComp.ComponentStyle.Caption.Show) {
                    // The caption counts when no no-data message is shown, or when one is shown
                    // but NoData.HideCp is false.
                    if (!drarovioComp.showNoDataMsg || drarovioComp.showNoDataMsg && !drarovioComp.ComponentStyle.NoData.HideCp) {
                        if (cw > 0.0) {
                            showCaption = true;
                        }
                    }
                }
            }
            if (beforePH) {
                if (showPH) {
                    OpenPHComponentCaptionTable(currentHtmlPage, drarovioStyle, cw);
                }
            }
            if (beforeComp) {
                if (showPH) {
                    // Ends the heading cell and starts the component's row and cell in the same
                    // table, using the borderless, unpadded cell prefix.
                    HTMLChunk chunk = new HTMLChunk(CloseTableCell() + CloseTableRow() + OpenTableRow() + prefix);
                    currentHtmlPage.addHTMLChunk(chunk);
                }
            }
            // Without a heading in the table, the component call is where the table opens if a
            // caption follows.
            if (beforeComp && !showPH) {
                if (showCaption) {
                    OpenPHComponentCaptionTable(currentHtmlPage, drarovioStyle, cw);
                }
            }
            if (beforeCaption) {
                if (showCaption) {
                    HTMLChunk chunk = new HTMLChunk(CloseTableCell() + CloseTableRow() + OpenTableRow() + prefix);
                    currentHtmlPage.addHTMLChunk(chunk);
                }
            }
            // With the heading shown but no caption, the caption point is the end of the table, so
            // the cell, row, table and div are closed here.
            if (beforeCaption && !showCaption) {
                if (showPH) {
                    HTMLChunk chunk = new HTMLChunk(CloseTableCell() + CloseTableRow() + HTMLHelper.TableCloseTag() + DivCloseTag());
                    htmlReport.CurrentHTMLPage().addHTMLChunk(chunk);
                }
            }
            // The final call closes the table only when a caption was in it; the heading-only case
            // was already closed at the caption point.
            if (!beforePH && !beforeComp && !beforeCaption) {
                if (showCaption) {
                    HTMLChunk chunk = new HTMLChunk(CloseTableCell() + CloseTableRow() + HTMLHelper.TableCloseTag() + DivCloseTag());
                    htmlReport.CurrentHTMLPage().addHTMLChunk(chunk);
                }
            }
        }

        /// <summary>
        /// Opens a PreHeading-Component-Caption table
        /// </summary>
        /// <param name="htmlPage">HTMLPage</param>
        /// <param name="drarovioStyle">DRAROVIOComponentStyle</param>
        /// <param name="compWidth">Component width in points</param>        
        private static void OpenPHComponentCaptionTable(HTMLPage htmlPage, DRAROVIOComponentStyle drarovioStyle, double compWidth) {
            // Takes a fresh class id, fixes the table width to the component width in points and
            // removes the cell spacing. The outer div carries the component alignment, and the
            // cell is left open for the caller's content.
            string tClassName = "prHeadingCompAndCaptionTableClass" + htmlPage.NextClassId();
            HTMLCSSStyle htmlCSSStyle = new HTMLCSSStyle(tClassName);
            htmlCSSStyle.Add("width:" + compWidth + "pt");
            htmlCSSStyle.Add("border-spacing:0pt");
            string align = AlignComponentValue(drarovioStyle.ComponentAlignment);
            HTMLChunk chunk = new HTMLChunk(HTMLHelper.DivOpenTag(align) + HTMLHelper.TableOpenTag(tClassName) + HTMLHelper.OpenTableRow() + "<td style=\"border:0;padding:0\">");
            chunk.AddStyle(htmlCSSStyle.CreateStyleElementContent());
            htmlPage.addHTMLChunk(chunk);
        }

        #endregion Miscellaneous

        #region Preceding Heading

        /// <summary>
        /// Creates a preceding heading component
        /// </summary>
        /// <param name="htmlReport">The HTML report</param>
        /// <param name="drarovioHeading">The DRAROVIO heading component</param>
        /// <param name="drarovioStyle">The DRAROVIO component style</param>
        /// <param name="tocEntry">The TOC entry</param>
        /// <param name="doneToc">A boolean indicating wether it's done of not</param>
        /// <param name="dao">The system DAO</param>
        public static void CreatePrecedingHeading(
            HTMLReport htmlReport,
            DRAROVIOHeading drarovioHeading,
            DRAROVIOComponentStyle drarovioStyle,
            TOCEntry tocEntry,
            bool doneToc,
            ReportDetails reportDetails,
            GeneralDAO dao) {
            // Builds the heading as one chunk: a div for alignment and indents, a single-cell
            // table for width, background, borders and padding, and a span for the font settings.
            // Each of these elements gets its own class and style rule.
            HTMLPage currentHtmlPage = htmlReport.CurrentHTMLPage();
            StringBuilder sb = new StringBuilder();
            string text = drarovioHeading.Text;
            if (text == null) {
                text = string.Empty;
            }            
            // The raw text is HTML-encoded before system variables are resolved. Author text is
            // therefore escaped, while the links produced by $hyperlinkRef$ and $hyperlinkPage$
            // stay as markup.
            text = ResolveSystemVariables(htmlReport, HttpUtility.HtmlEncode(text), dao, reportDetails);
            // Font case is applied to the resolved text, and the footnote marker is appended
            // afterwards, so the marker's markup is not case-changed.
            text = StringExtension.ApplyFontCase(text, drarovioHeading.Font().FontCase) + CreateFootnoteMarker(currentHtmlPage, drarovioHeading.Footnote, drarovioStyle);
            // Four class ids are drawn from the page counter, one per element, so that the names
            // are unique within the page. If the counter returns 12 to 15, the names run from
            // prHeadingDivClass12 to prHeadingCellSpanClass15.
            string divClassName = "prHeadingDivClass" + currentHtmlPage.NextClassId();
            string tClassName = "prHeadingClass" + currentHtmlPage.NextClassId();
            string celClassName = "prHeadingCellClass" + currentHtmlPage.NextClassId();
            string spanClassName = "prHeadingCellSpanClass" + currentHtmlPage.NextClassId();
            // The TOC anchor is emitted only when a TOC entry is given and doneToc is false.
            if ((tocEntry != null) && (!doneToc)) {
                // Create a bookmark of it to allow links to place you at it
                sb.Append(BookmarkTOC(currentHtmlPage, tocEntry));
            }
            string align = AlignComponentValue(drarovioStyle.ComponentAlignment);
            // Automatic and Component headings take the full width (see the width switch below),
            // so their div gets left alignment through the empty value instead of the component
            // alignment.
            if (drarovioHeading.WdType == "Component" || drarovioHeading.WdType == "Automatic") {
                align = AlignComponentValue("");
            }
            sb.Append("<div class=\"" + divClassName + "\" align=\"" + align + "\">"
                       + "<table class=\"" + tClassName + "\"")
                       .Append("><tr>" + "<td class=\"" + celClassName + "\">")
                       .Append(CreateSpan(text, spanClassName))
                       .Append("</td>" + "</tr></table></div>");
            HTMLCSSStyle divStyle = new HTMLCSSStyle(divClassName);
            HTMLCSSStyle tStyle = new HTMLCSSStyle(tClassName);
            HTMLCSSStyle cellStyle = new HTMLCSSStyle(celClassName);            
            HTMLCSSStyle paraStyle = new HTMLCSSStyle(spanClassName);

            double width = 0.0;
            bool isAutomatic = false;
            // Only Fixed headings get a width in points from WdTwips. Automatic, Component and any
            // other type take width:100% of the div.
            switch (drarovioHeading.WdType) {
                case "Fixed":
                    width = MeasureConverter.TwipsToPoints(drarovioHeading.WdTwips);
                    break;
                case "Automatic":
                case "Component":
                    isAutomatic = true;
                    break;
                default:
                    isAutomatic = true;
                    break;
            }            
            if (isAutomatic) {
                tStyle.Add("width:100%");
            } else {
                tStyle.Add("width:" + width + "pt");
            }
            tStyle.Add("border-spacing:0pt");
            if (!drarovioHeading.Font().FontBG.A) {
                string backcolor = "background-color:#" + drarovioHeading.Font().FontBG.GetRGB();
                tStyle.Add(backcolor);
            }            
            // Indents are converted to points and truncated toward zero by the int cast, so 7.9pt
            // becomes 7pt. Unlike in the caption, zero margins are written too.
            int margin_right = (int)MeasureConverter.TwipsToPoints(drarovioStyle.ComponentRIndTwips);            
            divStyle.Add("margin-right:" + margin_right + "pt");
            int margin_left = (int)MeasureConverter.TwipsToPoints(drarovioStyle.ComponentLIndTwips);
            divStyle.Add("margin-left:" + margin_left + "pt");
            divStyle.Add("width:auto");
            // Height and vertical alignment apply only to Fixed-height headings. VAlignValue
            // throws on values it does not know, so the check here only skips null or empty
            // values.
            if (drarovioHeading.HtType == "Fixed") {
                int height = (int)MeasureConverter.TwipsToPoints(drarovioHeading.HtTwips);
                cellStyle.Add("height:" + height + "pt");
                if ((drarovioHeading.VAlign != null) && (drarovioHeading.VAlign.Length > 0)) {
                    string vAlign = VAlignValue(drarovioHeading.VAlign);
                    cellStyle.Add("vertical-align:" + vAlign);
                }
            }
            // Heading borders are treated as cell borders, so each side's colour is written only
            // when that line's A flag is false.
            cellStyle.Add(GetCellBordersStyle(
                drarovioHeading.BRTop(),
                drarovioHeading.BRLeft(),
                drarovioHeading.BRBottom(),
                drarovioHeading.BRRight(), false));            
            string textAlign = AlignTextValue(drarovioHeading.HAlign);
            cellStyle.Add("text-align:" + textAlign);
            double right = MeasureConverter.TwipsToPoints(drarovioHeading.IndRtTwips);
            string textAlignRight = "padding-right:" + right + "pt";
            cellStyle.Add(textAlignRight);
            double left = MeasureConverter.TwipsToPoints(drarovioHeading.IndLtTwips);
            string textAlignLeft = "padding-left:" + left + "pt";
            cellStyle.Add(textAlignLeft);
            double top = MeasureConverter.TwipsToPoints(drarovioHeading.IndTpTwips);
            double bottom = MeasureConverter.TwipsToPoints(drarovioHeading.IndBmTwips);
            cellStyle.Add("padding-top:" + top + "pt");
            cellStyle.Add("padding-bottom:" + bottom + "pt");            
            string fontFamilyCSS = "font-family:" + drarovioHeading.Font().FontName;
            paraStyle.Add(fontFamilyCSS);
            string fontSizeCSS = "font-size:" + drarovioHeading.Font().FontSize + "pt";
            paraStyle.Add(fontSizeCSS);
            double vLine = 0.0;
            // A non-single line spacing with a non-zero value can raise the line height, but the
            // comparison below keeps it from going below the default.
            if ((drarovioHeading.LnSpType != "Single") && (drarovioHeading.LnSpValTwips != 0.0)) {
                vLine = MeasureConverter.TwipsToPoints(drarovioHeading.LnSpValTwips);
            }
            // The default line height is the font size times lineHeightMultiplier, roughly 11.5pt
            // for a 10pt font. If the spacing converts to 15pt, that exceeds the default and
            // line-height:15pt is used instead.
            string lineHeight = "line-height:" + (drarovioHeading.Font().FontSize * HTMLHelper.lineHeightMultiplier) + "pt";
            if (vLine > (drarovioHeading.Font().FontSize * HTMLHelper.lineHeightMultiplier)) {
                lineHeight = "line-height:" + vLine + "pt";
            }
            paraStyle.Add(lineHeight);
            if (drarovioHeading.Font().FontBold) {
                paraStyle.Add("font-weight:bold");
            }
            if (drarovioHeading.Font().FontItalic) {
                paraStyle.Add("font-style:italic");
            }
            if (drarovioHeading.Font().FontUnderline) {
                paraStyle.Add("text-decoration:underline");
            }
            if (drarovioHeading.Font().FontStrike) {
                paraStyle.Add("text-decoration:line-through");
            }
            if (drarovioHeading.Font().FontSuperscript) {
                paraStyle.Add("vertical-align:super");
            }
            if (drarovioHeading.Font().FontSubscript) {
                paraStyle.Add("vertical-align:sub");
            }
            // Each of the three small-caps case names adds font-variant:small-caps on top of the
            // casing that ApplyFontCase already applied to the text.
            if (drarovioHeading.Font().FontCase.Equals("SmallCaps") ||
                drarovioHeading.Font().FontCase.Equals("TitleCaseSmallCaps") ||
                drarovioHeading.Font().FontCase.Equals("TitleSmallCaps")) {
                paraStyle.Add("font-variant:small-caps");
            }
            if (drarovioHeading.Font().FontShadow) {
                string textShadow = "text-shadow:0.1em 0.1em #333";
                paraStyle.Add(textShadow);
            }
            if (!drarovioHeading.Font().FontFore.A) {
                string fontColor = "color:#" + drarovioHeading.Font().FontFore.GetRGB();
                paraStyle.Add(fontColor);
            }
            // All four rules are added to the one chunk, in div, table, cell, span order.
            HTMLChunk chunk = new HTMLChunk(sb.ToString());
            chunk.AddStyle(divStyle.CreateStyleElementContent());
            chunk.AddStyle(tStyle.CreateStyleElementContent());
            chunk.AddStyle(cellStyle.CreateStyleElementContent());
            chunk.AddStyle(paraStyle.CreateStyleElementContent());
            currentHtmlPage.addHTMLChunk(chunk);
        }

        /// <summary>
        /// Creates a Caption
        /// </summary>
        /// <param name="htmlReport">The HTML report</param>
        /// <param name="drarovioCaption">The DRAROVIOCaption</param>
        /// <param name="drarovioStyle">The DRAROVIOComponentStyle</param>
        /// <param name="dao">The system DAO</param>
        public static void CreateCaption(
            HTMLReport htmlReport, DRAROVIOCaption drarovioCaption, DRAROVIOComponentStyle drarovioStyle, GeneralDAO dao, ReportDetails reportDetails) {
            // Follows the heading layout with four classes, but the table and cell are always full
            // width, padding is zero, and margins are written only when positive.
            HTMLPage currentHtmlPage = htmlReport.CurrentHTMLPage();
            StringBuilder sb = new StringBuilder();
            string text = drarovioCaption.Text;
            if (text == null) {
                text = string.Empty;
            }
            // As with headings, the text is encoded first and system variables are resolved
            // afterwards, so generated links remain markup.
            text = ResolveSystemVariables(htmlReport, HttpUtility.HtmlEncode(text), dao, reportDetails);
            text = StringExtension.ApplyFontCase(text, drarovioCaption.Font().FontCase) + CreateFootnoteMarker(currentHtmlPage, drarovioCaption.Footnote, drarovioStyle);
            string divClassName = "divCaptionClass" + currentHtmlPage.NextClassId();
            string captionClassName = "captionClass" + currentHtmlPage.NextClassId();
            string captionCellClassName = "captionCellClass" + currentHtmlPage.NextClassId();
            string captionSpanClassName = "captionSpanClass" + currentHtmlPage.NextClassId();
            string align = AlignComponentValue(drarovioStyle.ComponentAlignment);
            sb.Append("<div class=\"" + divClassName + "\" align=\"" + align + "\">"
                       + "<table class=\"" + captionClassName + "\"")
                       .Append("><tr>" + "<td class=\"" + captionCellClassName + "\">")
                       .Append(CreateSpan(text, captionSpanClassName))
                       .Append("</td>" + "</tr></table></div>");
            HTMLCSSStyle divCaptionStyle = new HTMLCSSStyle(divClassName);
            HTMLCSSStyle tStyle = new HTMLCSSStyle(captionClassName);
            HTMLCSSStyle cellStyle = new HTMLCSSStyle(captionCellClassName);
            HTMLCSSStyle paraStyle = new HTMLCSSStyle(captionSpanClassName);
            // Both branches set width:100% on the table and on the cell, so
            // ComponentActualWidthTwips does not change the caption's width.
            string width = String.Empty;
            if (drarovioStyle.ComponentActualWidthTwips == 0.0) {
                width = "width:100%";
                tStyle.Add(width);
                cellStyle.Add(width);
            } else {
                width = "width:100%";
                tStyle.Add(width);
                cellStyle.Add(width);
            }
            tStyle.Add("border-spacing:0pt");
            if (!drarovioCaption.Font().FontBG.A) {
                string backcolor = "background-color:#" + drarovioCaption.Font().FontBG.GetRGB();
                tStyle.Add(backcolor);
            }            
            int margin_right = (int)MeasureConverter.TwipsToPoints(drarovioStyle.ComponentRIndTwips);
            // Margins are truncated to whole points, and a value under 1pt, such as 0.9pt,
            // truncates to 0 and is left out.
            if (margin_right > 0) {
                divCaptionStyle.Add("margin-right:" + margin_right + "pt");
            }            
            int margin_left = (int)MeasureConverter.TwipsToPoints(drarovioStyle.ComponentLIndTwips);
            if (margin_left > 0) {
                divCaptionStyle.Add("margin-left:" + margin_left + "pt");
            }
            divCaptionStyle.Add("width:auto");
            cellStyle.Add("padding-right:" + 0 + "pt");
            cellStyle.Add("padding-left:" + 0 + "pt");
            cellStyle.Add("padding-top:" + 0 + "pt");
            cellStyle.Add("padding-bottom:" + 0 + "pt");            
            // The cell's text alignment comes from the caption's Align through AlignTextValue,
            // which keeps justify; the div uses the component alignment.
            string textAlign = AlignTextValue(drarovioCaption.Align);
            cellStyle.Add("text-align:" + textAlign);            
            string fontFamilyCSS = "font-family:" + drarovioCaption.Font().FontName;
            paraStyle.Add(fontFamilyCSS);
            string fontSizeCSS = "font-size:" + drarovioCaption.Font().FontSize + "pt";
            paraStyle.Add(fontSizeCSS);
            // Captions use only the default line height, the font size times lineHeightMultiplier,
            // with no line-spacing override.
            string lineHeight = "line-height:" + (drarovioCaption.Font().FontSize * HTMLHelper.lineHeightMultiplier) + "pt";
            paraStyle.Add(lineHeight);
            if (drarovioCaption.Font().FontBold) {
                paraStyle.Add("font-weight:bold");
            }
            if (drarovioCaption.Font().FontItalic) {
                paraStyle.Add("font-style:italic");
            }
            if (drarovioCaption.Font().FontUnderline) {
                paraStyle.Add("text-decoration:underline");
            }
            if (drarovioCaption.Font().FontStrike) {
                paraStyle.Add("text-decoration:line-through");
            }
            if (drarovioCaption.Font().FontSuperscript) {
                paraStyle.Add("vertical-align:super");
            }
            if (drarovioCaption.Font().FontSubscript) {
                paraStyle.Add("vertical-align:sub");
            }
            if (drarovioCaption.Font().FontCase.Equals("SmallCaps") ||
                drarovioCaption.Font().FontCase.Equals("TitleCaseSmallCaps") ||
                drarovioCaption.Font().FontCase.Equals("TitleSmallCaps")) {
                paraStyle.Add("font-variant:small-caps");
            }
            if (drarovioCaption.Font().FontShadow) {
                string textShadow = "text-shadow:0.1em 0.1em #333";
                paraStyle.Add(textShadow);
            }
            if (!drarovioCaption.Font().FontFore.A) {
                string fontColor = "color:#" + drarovioCaption.Font().FontFore.GetRGB();
                paraStyle.Add(fontColor);
            }
            HTMLChunk chunk = new HTMLChunk(sb.ToString());
            chunk.AddStyle(divCaptionStyle.CreateStyleElementContent());
            chunk.AddStyle(tStyle.CreateStyleElementContent());
            chunk.AddStyle(cellStyle.CreateStyleElementContent());
            chunk.AddStyle(paraStyle.CreateStyleElementContent());
            currentHtmlPage.addHTMLChunk(chunk);
        }

        /// <summary>
        /// Creates a No Data Message
        /// </summary>
        /// <param name="htmlPage">The HTML Page</param>
        /// <param name="drarovioNoData">The DRAROVIO No Data</param>
        /// <param name="drarovioStyle">The DRAROVIO Component Style</param>
        public static void CreateNoDataMessage(HTMLPage htmlPage, DRAROVIONoData drarovioNoData, DRAROVIOComponentStyle drarovioStyle) {
            // Builds the no-data message with the same structure as the caption. Its text is
            // HTML-encoded, but no system variables are resolved.
            StringBuilder sb = new StringBuilder();
            string text = drarovioNoData.NoDtTxt;
            if (text == null) {
                text = string.Empty;
            }
            text = StringExtension.ApplyFontCase(HttpUtility.HtmlEncode(text), drarovioNoData.Font().FontCase) + CreateFootnoteMarker(htmlPage, drarovioNoData.Footnote, drarovioStyle);
            string divClassName = "noDataDivClass" + htmlPage.NextClassId();
            string noDataClassName = "noDataClass" + htmlPage.NextClassId();
            string noDataCellClassName = "noDataCellClass" + htmlPage.NextClassId();
            string noDataSpanClassName = "noDataSpanClass" + htmlPage.NextClassId();
            string align = AlignComponentValue(drarovioStyle.ComponentAlignment);
            sb.Append("<div class=\"" + divClassName + "\" align=\"" + align + "\">"
                       + "<table class=\"" + noDataClassName + "\"")
                       .Append("><tr>" + "<td class=\"" + noDataCellClassName + "\">")
                       .Append(CreateSpan(text, noDataSpanClassName))
                       .Append("</td>" + "</tr></table></div>");
            HTMLCSSStyle divNoDataStyle = new HTMLCSSStyle(divClassName);
            HTMLCSSStyle tStyle = new HTMLCSSStyle(noDataClassName);
            HTMLCSSStyle cellStyle = new HTMLCSSStyle(noDataCellClassName);
            HTMLCSSStyle paraStyle = new HTMLCSSStyle(noDataSpanClassName);
            string width = String.Empty;
            if (drarovioStyle.ComponentActualWidthTwips == 0.0) {
                width = "width:100%";
                tStyle.Add(width);
                cellStyle.Add(width);
            } else {
                // With a known component width, the message table and cell get that width in whole
                // points, truncated by the int cast; with a width of zero, they fill the div.
                width = "width:" + (int)MeasureConverter.TwipsToPoints(drarovioStyle.ComponentActualWidthTwips) + "pt";
                tStyle.Add(width);
                cellStyle.Add(width);
            }
            tStyle.Add("border-spacing:0pt");
            if (!drarovioNoData.Font().FontBG.A) {
                string backcolor = "background-color:#" + drarovioNoData.Font().FontBG.GetRGB();
                tStyle.Add(backcolor);
            }
            int margin_right = (int)MeasureConverter.TwipsToPoints(drarovioStyle.ComponentRIndTwips);
            if (margin_right > 0) {
                divNoDataStyle.Add("margin-right:" + margin_right + "pt");
            }
            int margin_left = (int)MeasureConverter.TwipsToPoints(drarovioStyle.ComponentLIndTwips);
            if (margin_left > 0) {
                divNoDataStyle.Add("margin-left:" + margin_left + "pt");
            }
            divNoDataStyle.Add("width:auto");
            cellStyle.Add("padding-right:" + 0 + "pt");
            cellStyle.Add("padding-left:" + 0 + "pt");
            cellStyle.Add("padding-top:" + 0 + "pt");
            cellStyle.Add("padding-bottom:" + 0 + "pt");
            string textAlign = AlignTextValue(drarovioNoData.NoDtTxtAlgn);
            cellStyle.Add("text-align:" + textAlign);            
            string fontFamilyCSS = "font-family:" + drarovioNoData.Font().FontName;
            paraStyle.Add(fontFamilyCSS);
            string fontSizeCSS = "font-size:" + drarovioNoData.Font().FontSize + "pt";
            paraStyle.Add(fontSizeCSS);
            string lineHeight = "line-height:" + (drarovioNoData.Font().FontSize * HTMLHelper.lineHeightMultiplier) + "pt";
            paraStyle.Add(lineHeight);
            if (drarovioNoData.Font().FontBold) {
                paraStyle.Add("font-weight:bold");
            }
            if (drarovioNoData.Font().FontItalic) {
                paraStyle.Add("font-style:italic");
            }
            if (drarovioNoData.Font().FontUnderline) {
                paraStyle.Add("text-decoration:underline");
            }
            if (drarovioNoData.Font().FontStrike) {
                paraStyle.Add("text-decoration:line-through");
            }
            if (drarovioNoData.Font().FontSuperscript) {
                paraStyle.Add("vertical-align:super");
            }
            if (drarovioNoData.Font().FontSubscript) {
                paraStyle.Add("vertical-align:sub");
            }
            if (drarovioNoData.Font().FontCase.Equals("SmallCaps") ||
                drarovioNoData.Font().FontCase.Equals("TitleCaseSmallCaps") ||
                drarovioNoData.Font().FontCase.Equals("TitleSmallCaps")) {
                paraStyle.Add("font-variant:small-caps");
            }
            if (drarovioNoData.Font().FontShadow) {
                string textShadow = "text-shadow:0.1em 0.1em #333";
                paraStyle.Add(textShadow);
            }
            if (!drarovioNoData.Font().FontFore.A) {
                string fontColor = "color:#" + drarovioNoData.Font().FontFore.GetRGB();
                paraStyle.Add(fontColor);
            }
            HTMLChunk chunk = new HTMLChunk(sb.ToString());
            chunk.AddStyle(divNoDataStyle.CreateStyleElementContent());
            chunk.AddStyle(tStyle.CreateStyleElementContent());
            chunk.AddStyle(cellStyle.CreateStyleElementContent());
            chunk.AddStyle(paraStyle.CreateStyleElementContent());
            htmlPage.addHTMLChunk(chunk);
        }

        /// <summary>
        /// Gets the DRAROVIO Heading VAlign value
        /// </summary>
        /// <param name="value">The text align value</param>
        /// <returns>he DRAROVIO Heading VAlign value</returns>
        public static string VAlignValue(string value) {
            string retVal = String.Empty;
            // The value is lower-cased first, so Top and TOP match. An empty value, centre, center
            // and middle all give middle, and a null value fails at ToLower.
            switch (value.ToLower()) {
                case "top":
                    retVal = "top";
                    break;
                case "":
                case "centre":
                case "center":
                case "middle":
                    retVal = "middle";
                    break;
                case "bottom":
                    retVal = "bottom";
                    break;
                default:
                    throw new MidalinFatalException("Unsupported vertical alignment value: " + value.ToLower());
            }
            return retVal;
        }

        /// <summary>
        /// Gets the component alignment value
        /// </summary>
        /// <param name="value">The text align value</param>
        /// <returns>The component alignment value</returns>
        public static string AlignComponentValue(string value) {
            string retVal = String.Empty;
            // Gives the value for a block's align attribute. An empty value means left, both
            // spellings of centre map to center, and justify or justified map to left.
            switch (value.ToLower()) {
                case "":
                case "left":
                    retVal = "left";
                    break;
                case "centre":
                case "center":
                    retVal = "center";
                    break;
                case "right":
                    retVal = "right"; ;
                    break;
                case "justify":
                case "justified":
                    retVal = "left";
                    break;
                default:
                    throw new MidalinFatalException("Unsupported component alignment value: " + value.ToLower());
            }
            return retVal;
        }

        /// <summary>
        /// Gets the text align value
        /// </summary>
        /// <param name="value">The text align value</param>
        /// <returns>The text align value</returns>
        public static string AlignTextValue(string value) {
            string retVal = String.Empty;
            // An empty value means left. Unknown values throw MidalinFatalException.
            switch (value.ToLower()) {
                case "":
                case "left":
                    retVal = "left";
                    break;
                case "centre":
                case "center":
                    retVal = "center";
                    break;
                case "right":
                    retVal = "right"; ;
                    break;
                // Unlike AlignComponentValue, text alignment keeps justified text as the CSS value
                // justify.
                case "justify":
                case "justified":
                    retVal = "justify";
                    break;
                default:
                    throw new MidalinFatalException("Unsupported text alignment value: " + value.ToLower());
            }
            return retVal;
        }

        #endregion Preceding Heading

        #region Sticky-By-Side
        
        /// <summary>
        /// Gets open sticky-by-side table
        /// </summary>
        /// <param name="htmlPage">The page being processed</param>
        public static void OpenSBySideTable(HTMLPage htmlPage) {
            // Opens a full-width, single-row table inside a div for components placed side by
            // side. Each component then sits in a cell opened by OpenSBySideCell and closed by
            // CloseSBySideCell, and CloseSBySideTable ends the row, table and div.
            StringBuilder sb = new StringBuilder();
            string className = "sBySTableClass" + htmlPage.NextClassId();
            HTMLCSSStyle stbCSSStyle = new HTMLCSSStyle(className);
            // Create sBySTable
            sb.Append("<div>" + "<table class=\"" + className + "\">");
            // Create tr
            sb.Append("<tr>");
            // Create sBySTable css
            stbCSSStyle.Add("width:100%");
            HTMLChunk chunk = new HTMLChunk(sb.ToString(), stbCSSStyle.CreateStyleElementContent());
            htmlPage.addHTMLChunk(chunk);
        }

        /// <summary>
        /// Closes open sticky-by-side table
        /// </summary>
        /// <param name="htmlPage">The page being processed</param>
        public static void CloseSBySideTable(HTMLPage htmlPage) {
            // The closing text must mirror what OpenSBySideTable opened, so it closes the row,
            // then the table, then the div.
            HTMLChunk chunk = new HTMLChunk("</tr></table></div>");
            htmlPage.addHTMLChunk(chunk);
        }
        
        /// <summary>
        /// Gets open sticky-by-side cell
        /// </summary>
        /// <param name="htmlPage">The page being processed</param>
        /// <param name="sBySRun">The sticky-by-side run</param>
        /// <param name="sBySIdx">The sticky-by-side index</param>
        /// <param name="totalFixedWidth">Total fixed width of a sticky-by-side components</param>
        public static void OpenSBySideCell(HTMLPage htmlPage, List<double> sBySRun, int sBySIdx, double totalFixedWidth) {            
            // sBySRun holds one width in points per component of the run, with zero meaning no
            // fixed width. sBySIdx selects this cell's entry and must lie within the list.
            double width = sBySRun[sBySIdx];            
            StringBuilder sb = new StringBuilder();
            string className = "sBySCellClass" + htmlPage.NextClassId();
            HTMLCSSStyle stcCSSStyle = new HTMLCSSStyle(className);
            sb.Append("<td class=\"" + className + "\">");
            if (width == 0.0) {
                if (totalFixedWidth == 0.0) {
                    // When the run has no fixed widths, each cell gets an equal share by integer
                    // division, so three components give width:33%.
                    stcCSSStyle.Add("width:" + (100 / sBySRun.Count) + "%");
                } else {
                    // When some cells in the run are fixed, the cells without a width use auto and
                    // take the remaining space.
                    stcCSSStyle.Add("width:auto");
                }                
            } else {
                // A fixed width is written in points as given, so 144 gives width:144pt.
                stcCSSStyle.Add("width:" + width + "pt");
            }
            HTMLChunk chunk = new HTMLChunk(sb.ToString(), stcCSSStyle.CreateStyleElementContent());
            htmlPage.addHTMLChunk(chunk);
        }

        /// <summary>
        /// Closes open sticky-by-side cell
        /// </summary>
        /// <param name="htmlPage">The page being processed</param>
        public static void CloseSBySideCell(HTMLPage htmlPage) {
            HTMLChunk chunk = new HTMLChunk("</td>");
            htmlPage.addHTMLChunk(chunk);
        }

        #endregion Sticky-By-Side

        #region Red Warnings

        /// <summary>
        /// Creates the Red Warnings paragraph
        /// </summary>
        /// <param name="htmlPage">HTML Page</param>
        /// <param name="text">Text</param>
        public static void CreateRedWarningsParagraph(HTMLPage htmlPage, string text) {
            // Warning lines use a fixed red 8pt Arial style with no margins, under a fresh class
            // for each paragraph.
            string className = "warningP" + htmlPage.NextClassId();
            HTMLCSSStyle pCSSStyle = new HTMLCSSStyle(className);
            string fontFamily = "font-family:Arial";
            pCSSStyle.Add(fontFamily);
            string fontSize = "font-size:8pt";
            string fontColor = "color:#FF0000";
            string fontMargins = "margin:0pt";
            pCSSStyle.Add(fontColor);
            pCSSStyle.Add(fontSize);
            pCSSStyle.Add(fontMargins);
            // The text is HTML-encoded here, so warnings may contain characters such as < or &
            // taken from data.
            string par = CreateParagraph(HttpUtility.HtmlEncode(text), className);
            HTMLChunk chunk = new HTMLChunk(par, pCSSStyle.CreateStyleElementContent());
            htmlPage.addHTMLChunk(chunk);
        }

        /// <summary>
        /// Creates the Red Warning Start
        /// </summary>
        /// <param name="htmlPage">HTML Page</param>
        /// <param name="drarovioComp">Component</param>
        /// <returns></returns>
        public static bool InsertRedWarningStart(HTMLPage htmlPage, DRAROVIOComponent drarovioComp) {
            // Writes a component's red warnings before its output and reports whether any were
            // written. The X--- line opens the block once, before the first warning, and
            // InsertRedWarningEnd writes the closing ---X.
            bool hasWarnings = false;
            bool noDataMsg = false;
            // For grids whose no-data message is enabled and not empty, noDataMsg is set, and
            // missing-data warnings are skipped below.
            if (drarovioComp.Type == "Grid") {
                DRAROVIOGridStyle drarovioStyle = drarovioComp.ComponentStyle as DRAROVIOGridStyle;
                if ((drarovioStyle.NoData != null) && 
                    drarovioStyle.NoData.ShwNoDt &&
                    drarovioStyle.NoData.NoDtTxt != String.Empty) {
                    noDataMsg = true;
                }
            }            
            if ((drarovioComp.ComponentData != null) &&
                (drarovioComp.ComponentData.Warnings != null)) {                 
                foreach (string w in drarovioComp.ComponentData.Warnings) {
                    string warning = null;
                    // Warnings containing the missing-data text are rewritten; any other warning
                    // is shown unchanged.
                    if (w.Contains("Data doesn't exist.")) {
                        if (noDataMsg) {
                            continue;
                        }
                        // When the VerboseErrorMessages setting is 0 after trimming, a short
                        // message with a timestamp is shown. Any other value, including the
                        // default of 1, names the data and the component.
                        if (ConfigurationHelper.GetGlobalValue("VerboseErrorMessages", "1").Trim().Equals("0")) {
                            warning = "Data not found" + DateTime.Now.ToString("[yyyy-MM-dd HH:mm:ss,fff]");
                        } else {
                            warning = "Data not found: " + drarovioComp.ComponentData + " for component \"" + drarovioComp.Name + "\"";
                        }
                    } else {
                        warning = w;
                    }
                    // The opening X--- line is written only before the first warning that is
                    // actually shown, so warnings that are all skipped produce no block.
                    if (!hasWarnings) {
                        CreateRedWarningsParagraph(htmlPage, "X---");
                    }
                    CreateRedWarningsParagraph(htmlPage, warning);
                    hasWarnings = true;
                }                
            }
            // True only when at least one warning paragraph was added.
            return hasWarnings;
        }

        /// <summary>
        /// Creates the Red Warning End
        /// </summary>
        /// <param name="htmlPage">HTML Page</param>
        /// <param name="messages">List of messages</param>
        public static void InsertRedWarningEnd(HTMLPage htmlPage, List<string> messages) {
            // Any closing messages get their own X--- line first. The ---X line below is written
            // in every case, even when InsertRedWarningStart wrote nothing.
            if ((messages != null) && (messages.Count > 0)) {
                CreateRedWarningsParagraph(htmlPage, "X---");
                foreach (string m in messages) {
                    CreateRedWarningsParagraph(htmlPage, m);
                }
            }
            CreateRedWarningsParagraph(htmlPage, "---X");
        }

        #endregion Red Warnings

        #region DivContainers

        /// <summary>
        /// Creates the div container
        /// </summary>
        /// <param name="htmlReport">The report being processed</param>
        /// <param name="className">The container style class name</param>
        /// <param name="leftIndent">The left indent in points</param>
        /// <param name="rightIndent">The right indent in points</param>
        /// <param name="minHeight">The minimum height in points</param>
        public static void OpenDivContainer(HTMLReport htmlReport, string className, double leftIndent, double rightIndent, double minHeight) {
            // Opens a div under the given class, with zero padding and vertical margins and the
            // indents as side margins. The div is left open, so the caller must add a DivCloseTag
            // chunk, as CreateFootNotes does.
            StringBuilder sb = new StringBuilder();
            HTMLCSSStyle cosSSTyle = new HTMLCSSStyle(className);            
            sb.Append(HTMLHelper.DivOpenTagWithClass(className));
            cosSSTyle.Add("padding:0pt");
            cosSSTyle.Add("margin-top:0pt");
            cosSSTyle.Add("margin-bottom:0pt");
            cosSSTyle.Add("margin-left:" + leftIndent + "pt");
            cosSSTyle.Add("margin-right:" + rightIndent + "pt");
            // min-height is written only for a positive value; CreateFootNotes passes 0.0 and so
            // gets none.
            if (minHeight > 0.0) {
                cosSSTyle.Add("min-height:" + minHeight + "pt");
            }
            HTMLChunk chunk = new HTMLChunk(sb.ToString());
            chunk.AddStyle(cosSSTyle.CreateStyleElementContent());
            htmlReport.CurrentHTMLPage().addHTMLChunk(chunk);
        }

        #endregion

        #region System Variables

        /// <summary>
        /// Replaces the known $...$ tokens with links, page numbers or page counts, then logs a
        /// warning for each distinct $...$ token that is not a known system variable. Each pass
        /// matches against originalText but edits the shared builder, so earlier replacements do
        /// not change what later passes match. A null input is returned as null.
        /// </summary>
        public static string ResolveSystemVariables(HTMLReport htmlReport, string originalText, GeneralDAO dao, ReportDetails reportDetails) {
            if (originalText == null){
                return originalText;
            }            
            StringBuilder sb = new StringBuilder(originalText);
            // $hyperlinkRef(tocId,text)$            
            sb = ResolveFunction(
                htmlReport,
                sb, 
                originalText, 
                @"\$hyperlinkRef\(([^)]*)\)\$", 
                "hyperlinkRef", 
                2);
            // $hyperlinkPage(1,here)$ 
            sb = ResolveFunction(
                htmlReport, 
                sb, 
                originalText, 
                @"\$hyperlinkPage\(([^)]*)\)\$", 
                "hyperlinkPage", 
                2);
            // $pageRef(tocId)$
            sb = ResolveFunction(
                htmlReport, 
                sb, 
                originalText, 
                @"\$pageRef\(([^)]*)\)\$", 
                "pageRef", 
                1);
            // $pageNum$
            sb = ResolveFunction(
                htmlReport, 
                sb, 
                originalText, 
                @"\$pageNum\$", 
                "pageNum", 
                0);
            // $numPages$
            sb = ResolveFunction(
                htmlReport, 
                sb, 
                originalText, 
                @"\$numPages\$", 
                "numPages", 
                0);
            // Finds the shortest $...$ spans in the original text; tokens listed in
            // UtilityHelper.SysVars are not reported.
            Regex variableRegex = new Regex(@"(\B|^)(\$)(.*?)(\$)(\B|$)");            
            List<string> unknownSystemVariables = 
                (from System.Text.RegularExpressions.Match match in variableRegex.Matches(originalText)
                where !(UtilityHelper.Contains(match.Value, UtilityHelper.SysVars))
                select match.Value).Distinct().ToList();
            // Unknown tokens are only logged, once each because of Distinct, and are left
            // unchanged in the returned text.
            if ((unknownSystemVariables != null) && (unknownSystemVariables.Count > 0)) {
                unknownSystemVariables.ForEach(delegate(string s) {
                    string message = string.Format("Unknown variable found {0}", s);                    
                    log.Warn(message);                    
                });
            }
            return sb.ToString();
        }

        /// <summary>
        /// Finds each regex match in originalText, case-insensitively, and replaces the matched
        /// text in sb with the function's result. StringBuilder.Replace swaps every occurrence, so
        /// repeated identical tokens are all replaced on their first match, and later matches find
        /// nothing left to replace.
        /// </summary>
        private static StringBuilder ResolveFunction(
            HTMLReport htmlReport, StringBuilder sb, string originalText, string regex, string functionName, int numOfParams) {
            string param1 = "", param2 = "";

            Match match = Regex.Match(originalText, regex, RegexOptions.IgnoreCase);
            while (match.Success) {
                string wholeValue = match.Value;

                if (numOfParams > 0) {
                    // The parameters are the text between the first ( and the first ) of the
                    // match. The patterns exclude ) inside the brackets, so
                    // $hyperlinkPage(2,here)$ gives 2,here.
                    int startOfParams = wholeValue.IndexOf("(");
                    int endOfParams = wholeValue.IndexOf(")");
                    string tmpValue = wholeValue.Substring(startOfParams + 1, endOfParams - startOfParams - 1);
                    if (numOfParams == 1) {
                        param1 = tmpValue;
                    } else if (tmpValue.Contains(","))  {
                        string[] toks = tmpValue.Split(',');
                        param1 = toks[0];
                        param2 = toks[1];
                    }
                }
                switch (functionName.ToLower()) {
                    case "pagenum": {
                        // CurrentPageNo is shown plus one, so a current page number of 0 appears
                        // as 1.
                        sb.Replace(
                            wholeValue, (htmlReport.CurrentPageNo() + 1).ToString());
                    } break;
                    case "numpages": {
                        sb.Replace(
                            wholeValue, htmlReport.PagesNum().ToString());
                    } break;
                    case "hyperlinkref": {
                        sb.Replace(
                            wholeValue, HTMLHelper.HyperlinkRef(htmlReport, param1, param2));
                    } break;
                    case "hyperlinkpage": {
                        sb.Replace(
                            wholeValue, HTMLHelper.HyperlinkPage(htmlReport, param1, param2));
                    } break;
                    case "pageref": {
                        // When the lookup gives 0, the token is left in place.
                        int pageNo = htmlReport.GetPageNoForTocIdentifier(param1);
                        if (pageNo != 0) {
                            sb.Replace(
                                wholeValue, pageNo.ToString());
                        }
                    } break;
                    default: {
                        
                    } break;
                }
                // Moves to the next match in originalText, not in the builder being edited.
                match = match.NextMatch();
            }
            return sb;
        }

        #endregion

        #region FilesXML

        /// <summary>
        /// Creates the Files XML for the report
        /// </summary>
        /// <param name="reportDetails">The report details</param>
        /// <param name="htmlReport">The HTML Report</param>
        public static void CreateFilesXML(ReportDetails reportDetails, HTMLReport htmlReport) {
            // Writes filelist.xml to the report's output folder, replacing any earlier file. It
            // lists each page with its file name, title, anchor names and image references.
            StringBuilder sb = new StringBuilder();
            sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
            sb.Append("<filelist>");            
            ArrayList pages = htmlReport.GetPages();
            foreach (HTMLPage p in pages) {
                string type = "";
                // The element name depends only on the report's paging mode, so all pages in one
                // file list share it: report, section, or component for any other mode.
                if (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.PagePerReport) { 
                    type = "report"; 
                } else if (htmlReport.PagingMode() == HTMLReport.PagingModeEnum.PagePerSection) {
                    type = "section";
                } else {
                    type = "component";
                }
                sb.Append("<" + type + " filename=\"" + p.FileName() + "\">");
                // The title is wrapped in CDATA so markup characters in it need no escaping.
                sb.Append(CreateCDATAElement(p.Title()));
                // Create tags node
                sb.Append("<tags>");
                // Tag references are the anchor names registered by the bookmark and footnote
                // helpers, written one per tag element in the page's order.
                List<string> tags = p.GetTagReferences();
                foreach (string t in tags) {
                    sb.Append("<tag>");
                    sb.Append(t);
                    sb.Append("</tag>");                    
                }
                sb.Append("</tags>");
                Dictionary<string, string> images = p.GetImageReferences();
                sb.Append("<images>");
                foreach (string i in images.Keys) {
                    sb.Append("<image ");                    
                    // The type attribute is the value stored for that path in the page's image
                    // references, which the embed helpers set to image or bullet.
                    sb.Append("filename=\"" + i + "\" type=\"" + ArrayExtension.Get(images, i) + "\">");
                    sb.Append("</image>");
                }
                sb.Append("</images>");                
                sb.Append("</" + type + ">");
            }   
            sb.Append("</filelist>");
            // Create the file
            string outDir = ConfigurationHelper.GetOutputFolder(reportDetails.ReportId);
            string outPath = IOHelper.PathCombine(outDir, "filelist.xml");
            // A StreamWriter opened with just a path writes UTF-8, which matches the encoding
            // declared in the XML header.
            using (StreamWriter outfile = new StreamWriter(outPath)) {
                outfile.Write(sb);
            }
        }

        private static string CreateCDATAElement(string value) {
            return "<![CDATA[" + value + "]]>";
        }

        #endregion FilesXML

        #region CreateZIP

        /// <summary>
        /// Creates a ZIP file
        /// (Requires System.IO, System.Text, ICSharpCode.SharpZipLib.Zip)
        /// </summary>
        /// <param name="inFolderPath">The input folder path</param>
        /// <param name="zipFileName">The name of the output file</param>
        public static void ZipFilesInFolder(string inFolderPath, string zipFileName) {
            // set the current directory to the input folder
            Directory.SetCurrentDirectory(inFolderPath);
            // get all the files in the source folder
            string[] tFiles = Directory.GetFiles(@".", "*.*", SearchOption.AllDirectories);
            // zip all the files
            using (ZipOutputStream s = new ZipOutputStream(File.Create(zipFileName))) {
                // compression level: 0 = none, 1 = best speed, 9 = best compression
                s.SetLevel(6);

                // Zips everything under inFolderPath except the Data, Style, Grids and Charts
                // folders and any .zip or .xlsx file. The current directory of the whole process
                // is switched to inFolderPath first, so a relative zipFileName is created inside
                // that folder. Paths are gathered as ./ or .\ relative ones, which is why the
                // prefix checks use both separator forms. This 4096-byte buffer is reused for
                // every file.
                byte[] buffer = new byte[4096];
                // if there are no files in the folder then don't do anything
                // just pass an empty folder
                foreach (string tFile in tFiles) {
                    // Data folder is ignored, because it's managed outside the report
                    // Style folder is ignored because it's added afterwards via global styles
                    if (!tFile.StartsWith("./Data") &&
                        !tFile.StartsWith(@".\Data") &&
                        !tFile.StartsWith("./Style") &&
                        !tFile.StartsWith(@".\Style") &&
                        !tFile.StartsWith("./Grids/") &&
                        !tFile.StartsWith(@".\Grids\") &&
                        !tFile.StartsWith("./Charts/") &&
                        !tFile.StartsWith(@".\Charts\") &&
                        !tFile.EndsWith(".zip")  &&
                        !tFile.EndsWith(".xlsx")) {
                        // trim off leading dot only
                        string withOutLeadingDot = tFile.Substring(1, tFile.Length - 1);
                        // After the leading dot is cut off, ZipEntry.CleanName makes the entry
                        // name relative and uses forward slashes, so .\Images\a.png ends up as
                        // Images/a.png.
                        string theName = ZipEntry.CleanName(withOutLeadingDot);
                        ZipEntry zipEntry = new ZipEntry(theName);
                        // Each entry is stamped with the time of zipping rather than the file's
                        // own time.
                        zipEntry.DateTime = System.DateTime.Now;
                        s.PutNextEntry(zipEntry);

                        using (FileStream fs = File.OpenRead(tFile)) {
                            int sourceBytes;

                            // Copies in buffer-sized blocks until Read returns 0; the final Write
                            // then passes a count of 0 and writes nothing.
                            do {
                                sourceBytes = fs.Read(buffer, 0, buffer.Length);
                                s.Write(buffer, 0, sourceBytes);
                            } while (sourceBytes > 0);
                        }
                    }
                }

                // Finish/Close arch
                s.Finish();
                // Finish has already written the archive's central directory, and the using block
                // also disposes the stream.
                s.Close();
            }
        }

        #endregion CreateZIP

        #region FacingPage

        /// <summary>
        /// Applies facingPage rules to the provided DRAROVIO Component
        /// </summary>       
        public static bool ApplyFacingPagesRules(DRAROVIOComponent drarovioComp, int pageNo) {
            // Facing pages - if component is not supposed to show on a specific
            // type of page then bail
            string facPgValue = drarovioComp.FacPg;
            // pageNo is a zero-based page index. A null or ALL value, and any value not listed
            // below, lets the component show on every page.
            if (facPgValue == null || facPgValue.Equals("ALL")) {
                return true;
            }
            // 1PG shows the component only on index 0, and EX1 shows it everywhere except there.
            if (facPgValue.Equals("1PG")) {
                return IsPageFirst(pageNo);
            }
            if (facPgValue.Equals("EX1")) {
                return !IsPageFirst(pageNo);
            }
            // EVN and ODD refer to one-based page numbers, so index 0 is page 1 and odd, and index
            // 1 is page 2 and even.
            if (facPgValue.Equals("EVN")) {
                return !IsPageOdd(pageNo);
            }
            if (facPgValue.Equals("ODD")) {
                return IsPageOdd(pageNo);
            }
            return true;            
        }

        /// <summary>
        /// Adds one to turn the index into a page number: index 2 gives 3, and 3 % 2 is 1, so the
        /// page is odd.
        /// </summary>
        private static bool IsPageOdd(int pageNo) {
            // page number - 1 accounts for the page being stored
            // 0 indexed. Therefore an "odd" number facing page will
            // give you an index of + 1, thus even, false                          
            if (((pageNo + 1) % 2) == 0) {
                return false;
            } else {
                return true;
            }
        }

        private static bool IsPageFirst(int pageNo) {
            // Only index 0 counts as the first page.
            if (pageNo == 0) {
                return true;
            } else {
                return false;
            }
        }

        #endregion

        #region URL
                
        /// <summary>
        /// Encods the URL Path
        /// </summary>
        /// <param name="urlPath">URL path</param>
        /// <returns>Encoded URL path</returns>
        public static string EncodeURLPath(string urlPath) {
            // UrlEncode writes spaces as +, which is not read as a space in a path, so each +
            // becomes %20: my file.htm gives my+file.htm and then my%20file.htm. A literal + was
            // already encoded as %2b, so only spaces are affected. Slashes are encoded as well.
            return HttpUtility.UrlEncode(urlPath, Encoding.UTF8).Replace("+", "%20");
        }

        /// <summary>
        /// Decodes the URL Path
        /// </summary>
        /// <param name="urlPath">URL path</param>
        /// <returns>Decoded URL path</returns>
        public static string DecodeURLPath(string urlPath) {
            // UrlDecode also turns + into a space, so it reverses EncodeURLPath output but also
            // changes any plus sign that was left unencoded.
            return HttpUtility.UrlDecode(urlPath, Encoding.UTF8);
        }

        #endregion
    }
}
