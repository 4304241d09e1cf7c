// Stands in for the Neevia Document Converter COM library (namespace Neevia): only the docConverter and
// PDFinfo members that 010 NeeviaPDFHelper calls. Conversions go to LibreOffice (soffice) and
// poppler-utils (pdftops, pdftoppm); page work (count, split, merge, extract, stamp, rotation) to PDFsharp.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace Neevia
{
    public interface docConverter
    {
        void setParameter(string name, string value);
        int submitFile(string file, string inFolder);
        int checkStatus(string file, string inFolder);
        void doSleep(int milliseconds);
        int getNumPages(string pdfFile);
        int splitPDF(string pdfFile, string folder);
        int stampPDF(string inFile, string outFile);
        int mergeMultiplePDF(string files, string outFile);
        int extractPDFpages(string srcFile, string dstFile, int fromPage, int toPage);
    }

    public class docConverterClass : docConverter
    {
        // One soffice at a time, on a profile of this process's own: runs on one profile hand over to each other and fail.
        private static readonly object sofficeLock = new object();
        private static readonly string sofficeProfile = "file://" + Path.Combine(Path.GetTempPath(), "neevia-soffice-" + Process.GetCurrentProcess().Id);
        private readonly Dictionary<string, string> parameters = new Dictionary<string, string>();

        public void setParameter(string name, string value)
        {
            parameters[name] = value;
        }

        private string Param(string name, string dflt)
        {
            string v;
            return parameters.TryGetValue(name, out v) ? v : dflt;
        }

        // The callers build Windows paths; outside processes and PDFsharp get Linux ones.
        internal static string LinuxPath(string path)
        {
            return path.Replace('\\', '/');
        }

        // Out\ and Err\ are siblings of the submit folder: Neevia\PDF\In\ and Neevia\PDF\<variation>\ both give Neevia\PDF\Out\.
        private static string Sibling(string inFolder, string name)
        {
            return Path.Combine(Path.GetDirectoryName(LinuxPath(inFolder).TrimEnd('/')), name);
        }

        // The name the callers wait for: <name>.pdf or <name>.ps, and for images the first page <name>1.jpg or <name>1.png.
        private string OutName(string file)
        {
            string ext = Param("DocumentOutputFormat", "PDF").ToLower();
            return Path.GetFileNameWithoutExtension(LinuxPath(file)) + (ext == "jpg" || ext == "png" ? "1." : ".") + ext;
        }

        /// <summary>
        /// Copies the file into the submit folder and converts it at once (the real converter watches its folders),
        /// so the caller's first look finds the output in Out\, or on failure a file of the output's name in Err\
        /// holding the reason. Returns -2 for a missing input file, else 0.
        /// </summary>
        public int submitFile(string file, string inFolder)
        {
            file = LinuxPath(file);
            if (!File.Exists(file)) return -2;
            string name = Path.GetFileNameWithoutExtension(file), outDir = Sibling(inFolder, "Out");
            string inCopy = Path.Combine(LinuxPath(inFolder), Path.GetFileName(file));
            string tmp = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(tmp);
            try
            {
                File.Copy(file, inCopy, true);
                string pdf = inCopy;
                if (!inCopy.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
                {
                    string said;
                    lock (sofficeLock) said = Run("soffice", "-env:UserInstallation=" + sofficeProfile + " --headless --convert-to pdf --outdir " + Quote(tmp) + " " + Quote(inCopy));
                    pdf = Path.Combine(tmp, name + ".pdf");
                    if (!File.Exists(pdf)) throw new Exception("soffice made no PDF of " + file + ": " + said);
                }
                string format = Param("DocumentOutputFormat", "PDF").ToUpper();
                if (format == "PDF")
                {
                    PdfDocument doc = PdfReader.Open(pdf, PdfDocumentOpenMode.Modify);
                    doc.Info.Keywords = Param("DocumentKeywords", "");
                    doc.Save(Path.Combine(outDir, name + ".pdf"));
                }
                else if (format == "PS")
                    Run("pdftops", Quote(pdf) + " " + Quote(Path.Combine(outDir, name + ".ps")));
                else
                {
                    // pdftoppm writes p-1.jpg or p-01.jpg ...; the callers want <name>1.jpg, <name>2.jpg ... (150 dpi is pdftoppm's own default).
                    string ext = format == "JPG" ? ".jpg" : ".png";
                    Run("pdftoppm", (format == "JPG" ? "-jpeg" : "-png") + " -rx " + Param("ImgResH", "150") + " -ry " + Param("ImgResV", "150") + " " + Quote(pdf) + " " + Quote(Path.Combine(tmp, "p")));
                    foreach (string img in Directory.GetFiles(tmp, "p-*" + ext))
                        File.Move(img, Path.Combine(outDir, name + int.Parse(Path.GetFileNameWithoutExtension(img).Substring(2)) + ext));
                }
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.Combine(Sibling(inFolder, "Err"), OutName(file)), ex.ToString());
            }
            finally
            {
                File.Delete(inCopy);
                Directory.Delete(tmp, true);
            }
            return 0;
        }

        /// <summary>0 when the output is in Out\, 2 while the file is still in the submit folder, -1 otherwise (failed: see Err\).</summary>
        public int checkStatus(string file, string inFolder)
        {
            if (File.Exists(Path.Combine(Sibling(inFolder, "Out"), OutName(file)))) return 0;
            return File.Exists(Path.Combine(LinuxPath(inFolder), Path.GetFileName(LinuxPath(file)))) ? 2 : -1;
        }

        public void doSleep(int milliseconds)
        {
            Thread.Sleep(milliseconds);
        }

        // Runs a tool and returns what it wrote to stderr (soffice reports a failed load there with exit code 0).
        private static string Run(string exe, string args)
        {
            ProcessStartInfo psi = new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                System.Threading.Tasks.Task<string> err = p.StandardError.ReadToEndAsync();
                p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(exe + " " + args + " failed (" + p.ExitCode + "): " + err.Result);
                return err.Result;
            }
        }

        private static string Quote(string s)
        {
            return "\"" + s + "\"";
        }

        internal static PdfDocument Open(string pdfFile)
        {
            return PdfReader.Open(LinuxPath(pdfFile), PdfDocumentOpenMode.Import);
        }

        // Pages fromPage..toPage (1-based) of src into a new file.
        private static int SavePages(PdfDocument src, int fromPage, int toPage, string dstFile)
        {
            PdfDocument dst = new PdfDocument();
            for (int i = fromPage; i <= toPage; i++) dst.AddPage(src.Pages[i - 1]);
            dst.Save(LinuxPath(dstFile));
            return 0;
        }

        public int getNumPages(string pdfFile)
        {
            return Open(pdfFile).PageCount;
        }

        /// <summary>One file a page, <name>-<page>.pdf, in folder.</summary>
        public int splitPDF(string pdfFile, string folder)
        {
            PdfDocument src = Open(pdfFile);
            string name = Path.GetFileNameWithoutExtension(LinuxPath(pdfFile));
            for (int i = 1; i <= src.PageCount; i++) SavePages(src, i, i, Path.Combine(LinuxPath(folder), name + "-" + i + ".pdf"));
            return 0;
        }

        public int extractPDFpages(string srcFile, string dstFile, int fromPage, int toPage)
        {
            return SavePages(Open(srcFile), fromPage, toPage, dstFile);
        }

        /// <summary>All pages of the '+'-separated files, in order, into outFile.</summary>
        public int mergeMultiplePDF(string files, string outFile)
        {
            PdfDocument dst = new PdfDocument();
            foreach (string f in files.Split('+'))
                foreach (PdfPage page in Open(f).Pages) dst.AddPage(page);
            dst.Save(LinuxPath(outFile));
            return 0;
        }

        /// <summary>
        /// Draws page StampPDFOverlayPage of StampPDFOverlay, scaled by StampScale percent, over page PlaceStampOnPages,
        /// its lower left corner StampX/StampY points from the page's lower left corner (StampUnits=0, StampPlaceAs=1: the
        /// values the caller sets).
        /// </summary>
        public int stampPDF(string inFile, string outFile)
        {
            PdfDocument doc = PdfReader.Open(LinuxPath(inFile), PdfDocumentOpenMode.Modify);
            PdfPage page = doc.Pages[int.Parse(Param("PlaceStampOnPages", "1")) - 1];
            double scale = double.Parse(Param("StampScale", "100")) / 100;
            using (XPdfForm form = XPdfForm.FromFile(LinuxPath(Param("StampPDFOverlay", ""))))
            {
                form.PageNumber = int.Parse(Param("StampPDFOverlayPage", "1"));
                double w = form.PointWidth * scale, h = form.PointHeight * scale;
                using (XGraphics gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
                    gfx.DrawImage(form, double.Parse(Param("StampX", "0")), page.Height.Point - double.Parse(Param("StampY", "0")) - h, w, h);
                doc.Save(LinuxPath(outFile));
            }
            return 0;
        }
    }
}
