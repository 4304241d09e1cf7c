using System.Collections.Generic;
using System.Threading;
using System.Xml.Linq;
using JalriNia.Domain.RD;
using JalriNia.Settings;

namespace JalriNia.Helper.RenderLogHelper
{
    /// <summary>
    /// One logged item. Its Token is unique in the process: the Word document carries the marks
    /// "START" + Token and "END" + Token around the item, from which FillRenderLog reads the page
    /// and position.
    /// </summary>
    public class RenderLogEntry
    {
        static int _lastToken;

        public ItemPosition Position = new ItemPosition();
        public RenderType Type;
        public CommonConstants.RegionType RegType;
        public DRAROVIOComponent Component;
        public DRAROVIOArea Area;
        public string FileName, FileNameImg;
        public string Token = "_" + Interlocked.Increment(ref _lastToken) + "_";
        public int PageNo = -1, PartNo, SlideNo;
        public XDocument XHTML;
        public bool IsPPTImport;
        /// <summary>Lines of a warning entry and footnotes of a footnote entry, in order.</summary>
        public List<string> Texts = new List<string>();
        public List<DRAROVIOFootnote> Footnotes = new List<DRAROVIOFootnote>();

        public RenderLogEntry() { }

        /// <summary>A copy with its own position and lists, sharing the component and area.</summary>
        public RenderLogEntry(RenderLogEntry e)
        {
            Position = new ItemPosition(e.Position);
            Type = e.Type; RegType = e.RegType; Component = e.Component; Area = e.Area;
            FileName = e.FileName; FileNameImg = e.FileNameImg; Token = e.Token;
            PageNo = e.PageNo; PartNo = e.PartNo; SlideNo = e.SlideNo; XHTML = e.XHTML; IsPPTImport = e.IsPPTImport;
            Texts = new List<string>(e.Texts); Footnotes = new List<DRAROVIOFootnote>(e.Footnotes);
        }

        public void AddText(string text) { Texts.Add(text); }

        public void AddFootnote(DRAROVIOFootnote footnote) { Footnotes.Add(footnote); }
    }
}
