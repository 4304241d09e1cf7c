/*
 * Implements the PDF helper on PDFsharp, exposed through one shared static instance. Every call
 * that reaches PDFsharp opens the file anew by name, so no document is kept between calls. Page
 * info and page count open it read-only. Keyword adding opens it for modification, appends
 * key=value pairs to Keywords, sets Creator, adjusts the MediaBox of certain rotated landscape
 * pages, and saves over the same file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

using log4net;

using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace JalriNia.PDFConverter
{
    public sealed class PdfSharpHelper : AbstractPdfHelper
    {
        private bool disposed = false;
        /// <summary>
        /// Created when the type initializes; Instance hands back this same object on every call,
        /// so callers share it.
        /// </summary>
        private static PdfSharpHelper mInstance = new PdfSharpHelper();

        /// <summary>
        /// Keeps its own flag, then always chains to the base so the base flag is set as well.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Singleton
        /// </summary>
        /// <returns></returns>
        public static PdfSharpHelper Instance()
        {
            return mInstance;
        }

        /// <summary>
        /// Get the page info for a specific page number in a specific PDF file
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="pageNumber"></param>
        /// <returns></returns>
        public override PageInfo GetPageInfo(string fileName, int pageNumber)
        {
            log.Debug(string.Format("Entering {0} with parameters: [pdfFile={1}], [pdfPage={2}]", MethodBase.GetCurrentMethod().Name, fileName, pageNumber.ToString()));
            //initialize the output
            PageInfo _retValue = new PageInfo(new PageSize(0.0f, 0.0f, SizeUnit.Inches) , PageOrientation.Portrait, 0X0);
            try
            {
                PdfDocument _doc = PdfReader.Open(fileName, PdfDocumentOpenMode.ReadOnly);
                #region height and width are automatically returned as Points (http://www.pdfsharp.net/wiki/Working_from_the_Outside-ExaminePdfFile.ashx)
                // pageNumber is 1-based, so page 1 reads index 0; 0 or a number past the count
                // throws, which the catch logs and rethrows.
                PdfPage _page = _doc.Pages[(pageNumber - 1)];
                _retValue.Size.Unit = SizeUnit.Points;
                // PDFsharp gives these in points, which is why Unit is set to Points; a US Letter
                // portrait page yields Height 792 and Width 612.
                _retValue.Size.Height = _page.Height.Point;
                _retValue.Size.Width = _page.Width.Point;
                //Calculate Rotate Value
                _retValue.Rotate = _page.Rotate;
                //calculate orientation
                _retValue.Orientation = (_page.Orientation == PdfSharp.PageOrientation.Landscape) ? PageOrientation.Landscape : PageOrientation.Portrait;
                #endregion
            }
            catch (Exception _ex)
            {
                // The failure is logged with page and file, then passed on to the caller.
                log.Error(string.Format("An error occured when trying to get the page ({0}) from file ({1})", pageNumber.ToString(), fileName), _ex);
                throw _ex;
            }
            return _retValue;
        }

        /// <summary>
        /// Get the number of pages in a PDF Document
        /// </summary>
        /// <returns></returns>
        public override int GetPageCount(string fileName)
        {
            log.Debug(string.Format("Entering {0} with parameters: [pdfFile={1}]", MethodBase.GetCurrentMethod().Name, fileName));
            // Unlike GetPageInfo, there is no catch here, so open errors reach the caller
            // unlogged.
            PdfDocument _doc = PdfReader.Open(fileName, PdfDocumentOpenMode.ReadOnly);
            return _doc.Pages.Count;
        }

        /// <summary>
        /// Add a collection of keywords to the document's meta data
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="metadata"></param>
        public override void AddKeywords(string fileName, IDictionary<string, string> metadata)
        {
            // A null or empty dictionary only logs at Info level and leaves the file untouched.
            if (metadata != null && metadata.Count > 0)
            {
                try
                {
                    // Opened in the default mode rather than ReadOnly because the document is
                    // saved back to the same path; the using block disposes it.
                    using (PdfDocument _doc = PdfReader.Open(fileName))
                    {
                        string _strKeywords = string.Empty;
                        if (metadata.Count > 0)
                        {
                            // For {a=1, b=2} this yields "a=1;b=2".
                            _strKeywords = string.Join(";", metadata.Select(x => x.Key + "=" + x.Value).ToArray());
                        }
                        try
                        {
                            // The new text is joined straight onto any existing keywords with no
                            // separator: existing "x" plus "a=1" gives "xa=1".
                            _doc.Info.Keywords = _doc.Info.Keywords + _strKeywords; 
                            
                            // Records the full name of the assembly that called AddKeywords.
                            _doc.Info.Creator = Assembly.GetCallingAssembly().FullName;

                            #region Auto fix PDF landscape pages
                            if (_doc != null && _doc.Pages != null && _doc.Pages.Count > 0)
                            {
                                for (int _pIndex = 0; _pIndex < _doc.Pages.Count; _pIndex++)
                                {
                                    PdfPage _page = _doc.Pages[_pIndex];

                                    // Only pages that have a nonzero Rotate and report Landscape
                                    // are considered.
                                    if (_page != null && _page.Rotate != 0 && _page.Orientation == PdfSharp.PageOrientation.Landscape)
                                    {
                                        // When the MediaBox dimensions are the page's Width and
                                        // Height swapped, the box is rebuilt from the origin as
                                        // Width by Height. For example, Width 792, Height 612 and
                                        // a box 612 wide by 792 tall becomes (0,0)–(792,612).
                                        if (_page.MediaBox.Width == _page.Height && _page.MediaBox.Height == _page.Width)
                                        {
                                            _page.MediaBox = new PdfSharp.Pdf.PdfRectangle(new PdfSharp.Drawing.XPoint(0.0, 0.0), new PdfSharp.Drawing.XPoint(_page.Width, _page.Height));
                                        }
                                    }
                                }
                            }
                            #endregion

                            // Failures here or earlier in this block are logged with the keywords
                            // and not rethrown.
                            _doc.Save(fileName);
                        }
                        catch (Exception _exSaving)
                        {
                            log.Error(string.Format("An error occured while trying to add Keywords [{1}] to the PDF file [{0}]'s metadata", fileName, string.IsNullOrEmpty(_strKeywords) ? "No Keywords" : _strKeywords), _exSaving);
                        }
                    }
                }
                catch (Exception _exOpen)
                {
                    // Open failures are also only logged, so the caller gets no signal that
                    // nothing was written.
                    log.Error(string.Format("An error occured while trying to open the PDF file [{0}] to add Keywords metadata", fileName), _exOpen);
                }
            }
            else
            {
                log.Info(string.Format("There are no Keywords metadata to add to the PDF file [{0}].", fileName));
            }
        }
    }
}
