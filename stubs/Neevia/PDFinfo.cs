// Stands in for the Neevia Document Converter COM library's PDFinfo and Page (namespace Neevia): the members
// 010 NeeviaPDFHelper.GetPageRotation calls, read with PDFsharp.
using PdfSharp.Pdf;

namespace Neevia
{
    public interface PDFinfo
    {
        int openPDF(string pdfFile);
        Page get_Pages(int pageNo);
    }

    public class Page
    {
        public int Rotation { get; internal set; }
    }

    public class PDFinfoClass : PDFinfo
    {
        private PdfDocument doc;

        /// <summary>0 when the file opens, -1 when it does not.</summary>
        public int openPDF(string pdfFile)
        {
            try
            {
                doc = docConverterClass.Open(pdfFile);
                return 0;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>Page pageNo (1-based); Rotation is its /Rotate in 0, 90, 180, 270.</summary>
        public Page get_Pages(int pageNo)
        {
            return new Page { Rotation = ((doc.Pages[pageNo - 1].Rotate % 360) + 360) % 360 };
        }
    }
}
