using System;
using System.Collections.Generic;
using System.Text;
using JalriNia.Domain.RD;
using System.IO;
using JalriNia.Utility;
using log4net;
using System.Reflection;

namespace JalriNia.Helper
{
    /// <summary>
    /// One output HTML page. It collects chunks, footnotes, and tag and image references, then
    /// renders all chunk styles into the head and all chunk bodies into the body, in the order they
    /// were added.
    /// </summary>
    public class HTMLPage
    {
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType); 

        private string title; // Document Title
        private string fileName; // File Name to be used of saving
        private int pageNo; // Page No for Page Boot HTML output page links
        /// <summary>
        /// Both counters start at 0, so the first class id is "_uid_1" and the first footnote is 1.
        /// </summary>
        private long lastClassId; // Last used CSS class id
        private long lastFootnoteNo; // Last used Page Footnote id

        private Dictionary<long, DRAROVIOFootnote> bottomFootnotes = new Dictionary<long, DRAROVIOFootnote>(); // Bottom Page Footnotes
        private Dictionary<long, DRAROVIOFootnote> currentComponentFootnotes = new Dictionary<long, DRAROVIOFootnote>(); //Component Footnotes

        private List<string> tags = new List<string>(); // List of RTF Tags
        private Dictionary<string, string> images = new Dictionary<string, string>(); // List of Image references

        private List<HTMLChunk> HTMLChunks = new List<HTMLChunk>(); //List of HTML chunks

        /// <summary>
        /// HTMLPage Constructor
        /// </summary>
        /// <param name="title">Document Title</param>
        /// <param name="fileName">File Name to save</param>
        /// <param name="pageNo">Page No</param>
        public HTMLPage(string title, string fileName, int pageNo)
        {
            this.title = title;
            this.fileName = fileName;
            this.pageNo = pageNo;
        }

        /// <summary>
        /// Method for adding html content to the HTML content that is being created
        /// </summary>
        /// <param name="htmlChunk">HTML chunk to be added</param>
        public void addHTMLChunk(HTMLChunk htmlChunk)
        {
            HTMLChunks.Add(htmlChunk);
        }

        /// <summary>
        /// Returns list of all HTML chunks
        /// </summary>
        /// <returns>List of HTML chunks</returns>
        public List<HTMLChunk> GetHTMLChunks()
        {
            // The getters here return the live collections, so changes made by callers change the
            // page.
            return this.HTMLChunks;
        }

        /// <summary>
        /// Returns Title for the HTML page that is being created
        /// </summary>
        /// <returns>Returns Title from the Style XML</returns>
        public string Title()
        {
            return this.title;
        }

        /// <summary>
        /// Returns filename
        /// </summary>
        /// <returns>Returns filename</returns>
        public string FileName()
        {
            return this.fileName;
        }

        /// <summary>
        /// Returns new Class Id to be used for CSS class. Increments the counter
        /// </summary>
        /// <returns>"_uid_" + Class id</returns>
        public string NextClassId()
        {
            // The counter is per page. Each new HTMLPage starts again at "_uid_1", so ids are
            // unique only within one page.
            this.lastClassId++;
            return "_uid_" + this.lastClassId;
        }

        /// <summary>
        /// Footnote counter. Increments the counter
        /// </summary>
        /// <returns>Footnote counter</returns>
        private long GetNextFootnoteNo()
        {
            // One counter feeds both bottom and component footnotes, so numbers never repeat
            // across the two on a page. For example: bottom 1, component 2, bottom 3.
            return (this.lastFootnoteNo = this.lastFootnoteNo + 1);
        }

        /// <summary>
        /// Returns a collection of Bottom Footnotes
        /// </summary>
        /// <returns>Returns a collection of Bottom Footnotes</returns>
        public Dictionary<long, DRAROVIOFootnote> GetBottomFootnotes()
        {
            return this.bottomFootnotes;
        }

        /// <summary>
        /// Returns Collection of Component Footnotes
        /// </summary>
        /// <returns>Returns Collection of Component Footnotes</returns>
        public Dictionary<long, DRAROVIOFootnote> GetCurrentComponentFootnotes()
        {
            return this.currentComponentFootnotes;
        }

        /// <summary>
        /// Clears collection of component footnote
        /// </summary>
        public void CleanCurrentComponentFootnotes()
        {
            // Replaced, not cleared, so a dictionary already handed out keeps its entries. The
            // footnote counter is not reset, so numbering continues.
            this.currentComponentFootnotes = new Dictionary<long, DRAROVIOFootnote>();
        }

        /// <summary>
        /// Adds bottom footnote to the collection of Bottom Footnotes
        /// </summary>
        /// <param name="drarovioFootnote">DRAROVIOFootnote object</param>
        /// <returns>Next available footnote number</returns>
        public long AddBottomFootnote(DRAROVIOFootnote drarovioFootnote)
        {
            long footnoteNo = this.GetNextFootnoteNo();
            // The number is always fresh, so Add cannot hit a duplicate key.
            this.bottomFootnotes.Add(footnoteNo, drarovioFootnote);
            return footnoteNo;
        }

        /// <summary>
        /// Adds component footnote to the collection of Component Footnotes
        /// </summary>
        /// <param name="drarovioFootnote">DRAROVIOFootnote object</param>
        /// <returns>Next available footnote number</returns>
        public long AddCurrentComponentFootnote(DRAROVIOFootnote drarovioFootnote)
        {
            long footnoteNo = this.GetNextFootnoteNo();
            this.currentComponentFootnotes.Add(footnoteNo, drarovioFootnote);
            return footnoteNo;
        }

        /// <summary>
        /// Iterates through HTML chunks to collect all styles to be output to CSS
        /// </summary>
        /// <returns>HTML String</returns>
        private StringBuilder StylesElement()
        {
            // Styles from every chunk, in chunk order, go inside one style element.
            StringBuilder html = new StringBuilder();

            html.Append(HTMLHelper.StyleOpenTag()).Append(HTMLHelper.newLine);
            foreach(HTMLChunk c in HTMLChunks)
            {
                html.Append(c.GetStyles());
            }
            html.Append(HTMLHelper.newLine).Append(HTMLHelper.StyleCloseTag()).Append(HTMLHelper.newLine);

            return html;
        }

        /// <summary>
        /// Iterates through HTML chunks and outputs their content
        /// </summary>
        /// <returns>HTML String</returns>
        public StringBuilder BodyElement()
        {
            StringBuilder html = new StringBuilder(HTMLHelper.BodyOpenTag());
            // Page top and bottom bookmarks wrap the chunk contents for this page number.
            html.Append(HTMLHelper.BookmarkPageTop(this, pageNo));
            foreach (HTMLChunk c in HTMLChunks)
            {
                html.Append(c.toString());
            }
            html.Append(HTMLHelper.BookmarkPageBottom(this, pageNo));
            html.Append(HTMLHelper.BodyCloseTag());

            return html;
        }

        /// <summary>
        /// Outputs the HTML file content
        /// </summary>
        /// <returns>HTML page content</returns>
        public StringBuilder toStringBuilder()
        {
            StringBuilder html = new StringBuilder();

            // Output all HTML chunks. Add Styles, Doctype and headers
            html.Append(HTMLHelper.DoctypeElement())
                .Append(HTMLHelper.HtmlOpenTag())
                .Append(HTMLHelper.HeadElement(this.title, StylesElement()))
                .Append(BodyElement())
                .Append(HTMLHelper.HtmlCloseTag());

            return html;
        }

        /// <summary>
        /// Method to record RTF tags (Header/footer).
        /// </summary>
        /// <param name="tag">RTF tag to record</param>
        public void AddTagReference(string tag)
        {
            // Null or empty tags are skipped. Repeated tags are kept.
            if (tag != null && tag.Length > 0)
            {
                tags.Add(tag);
            }
        }

        /// <summary>
        /// Returns collection of RTF tags (Header/footer).
        /// </summary>
        /// <returns></returns>
        public List<string> GetTagReferences()
        {
            return tags;
        }

        /// <summary>
        /// Adds Image references for this page
        /// </summary>
        /// <param name="image">Image file name</param>
        /// <param name="HTMLImageType">Image format (e.g. jpeg)</param>
        public void AddImageReference(string image, string HTMLImageType)
        {
            // Keyed by file name. The first type recorded for a name wins and later ones are
            // ignored.
            if (image != null && image.Length > 0 && !images.ContainsKey(image))
            {
                images.Add(image, HTMLImageType);
            }
        }

        /// <summary>
        /// Returns collection of Images that were recorded for this page
        /// </summary>
        /// <returns>Collection of image references</returns>
        public Dictionary<string, string> GetImageReferences()
        {
            return images;
        }

        /// <summary>
        /// Outputs the HTML page to a disk
        /// </summary>
        /// <param name="outputFolder">folder to output HTML page to</param>
        public void Save(string outputFolder)
        {
            string fullFileName = IOHelper.PathCombine(outputFolder, this.fileName);
            // StreamWriter on a path creates or overwrites the file and writes UTF-8.
            using (StreamWriter fs = new StreamWriter(fullFileName))
            {
                fs.Write(this.toStringBuilder());
            }
        }
    }
}
