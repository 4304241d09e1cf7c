using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using JalriNia.Domain.RD;
using JalriNia.Settings;

namespace JalriNia.Helper.RenderLogHelper
{
    /// <summary>
    /// The items of one rendered Word document in the order they were written. Each Log* call
    /// adds an entry that the caller then marks in the document (InsertRenderLogStartMark); the
    /// PPT renderer turns the measured entries into slide shapes.
    /// </summary>
    public class RenderLog
    {
        readonly List<RenderLogEntry> _entries = new List<RenderLogEntry>();

        public int GetLogCount() { return _entries.Count; }

        public RenderLogEntry GetEntry(int index) { return _entries[index]; }

        public RenderLogEntry GetLastEntry() { return _entries.LastOrDefault(); }

        public void AddLogEntry(RenderLogEntry entry) { _entries.Add(entry); }

        public List<RenderLogEntry> GetEntriesOfType(RenderType type) { return _entries.Where(e => e.Type == type).ToList(); }

        /// <summary>Entries whose file is a PowerPoint import to paste into the finished report.</summary>
        public List<RenderLogEntry> GetPPTImportList() { return _entries.Where(e => e.IsPPTImport).ToList(); }

        /// <summary>
        /// The grid files made for this report (a grid's .docx and its pictures), for deleting
        /// once the report is built; imported files stay, as they are cached.
        /// </summary>
        public List<string> GetTempFileList()
        {
            return _entries.Where(e => e.Type == RenderType.COMP && e.Component != null && e.Component.Type == "Grid")
                           .SelectMany(e => new[] { e.FileName, e.FileNameImg }).Where(f => f != null).Distinct().ToList();
        }

        public void MergeLog(RenderLog other) { _entries.AddRange(other._entries); }

        /// <summary>Puts the area entries first, so that areas are drawn beneath the page content.</summary>
        public void MoveAreas()
        {
            var areas = _entries.Where(e => e.RegType == CommonConstants.RegionType.Area).ToList();
            _entries.RemoveAll(e => e.RegType == CommonConstants.RegionType.Area);
            _entries.InsertRange(0, areas);
        }

        public void UpdateLastHeight(double hTwips) { GetLastEntry().Position.hTwips = hTwips; }

        RenderLogEntry Add(RenderType type, DRAROVIOComponent comp, double hTwips, double wTwips, double indentTwips, string hfType, CommonConstants.RegionType regType)
        {
            var e = new RenderLogEntry { Type = type, Component = comp, RegType = regType };
            e.Position.hTwips = hTwips; e.Position.wTwips = wTwips; e.Position.indentTwips = indentTwips;
            _entries.Add(e);
            return e;
        }

        /// <summary>
        /// A component part: height (-1 = measure it), width, left indent, then the offsets found by
        /// FindIndentForPPT (left offset, width offset, top-left cell indent, left and right overflow).
        /// </summary>
        public void LogComponent(DRAROVIOComponent comp, XDocument xhtml, double hTwips, double wTwips, double leftTwips,
            double leftOffsetTwips, double widthOffsetTwips, double topLeftTwips, double leftOutTwips, double rightOutTwips,
            string fileName, int partNo, string hfType, CommonConstants.RegionType regType)
        {
            var e = Add(RenderType.COMP, comp, hTwips, wTwips, leftTwips, hfType, regType);
            e.Position.leftOffsetTwips = leftOffsetTwips;
            e.XHTML = xhtml; e.FileName = fileName; e.PartNo = partNo;
        }

        /// <summary>A component placed at a known left and top (a floating picture).</summary>
        public void LogComponent(DRAROVIOComponent comp, XDocument xhtml, double xTwips, double yTwips, double hTwips, double wTwips,
            double leftOffsetTwips, double widthOffsetTwips, double topLeftTwips, double leftOutTwips, double rightOutTwips, double extraTwips,
            string fileName, int partNo, string hfType, CommonConstants.RegionType regType)
        {
            LogComponent(comp, xhtml, hTwips, wTwips, 0, leftOffsetTwips, widthOffsetTwips, topLeftTwips, leftOutTwips, rightOutTwips, fileName, partNo, hfType, regType);
            GetLastEntry().Position.xTwips = xTwips; GetLastEntry().Position.yTwips = yTwips;
        }

        public void LogArea(DRAROVIOArea area)
        {
            var e = new RenderLogEntry { Type = RenderType.AREA, Area = area, RegType = CommonConstants.RegionType.Area, PageNo = 1,
                                         Position = new ItemPosition(area.PositionXTwips, area.PositionYTwips, area.HtTwips, area.WdTwips) };
            _entries.Add(e);
        }

        public void LogPrecedingHeading(DRAROVIOComponent comp, double wTwips, double hTwips, string hfType, double leftTwips, bool continued, CommonConstants.RegionType regType)
        {
            Add(continued ? RenderType.TABLEHEAD : RenderType.HEADING, comp, hTwips, wTwips, leftTwips, hfType, regType);
        }

        public void LogCaption(DRAROVIOComponent comp, double wTwips, string hfType, double leftTwips, CommonConstants.RegionType regType)
        {
            Add(RenderType.TABLECAP, comp, -1, wTwips, leftTwips, hfType, regType);
        }

        public void LogNoData(DRAROVIOComponent comp, double wTwips, string hfType, double leftTwips, CommonConstants.RegionType regType)
        {
            Add(RenderType.NODATA, comp, -1, wTwips, leftTwips, hfType, regType);
        }

        public void LogComponentFootnotes(DRAROVIOComponent comp, double wTwips, string hfType, double leftTwips, CommonConstants.RegionType regType)
        {
            Add(RenderType.FOOTNOTETEXT, comp, -1, wTwips, leftTwips, hfType, regType);
        }

        /// <summary>The warnings shown before a component's content.</summary>
        public void LogErrorStart(DRAROVIOComponent comp, double wTwips, string hfType, CommonConstants.RegionType regType)
        {
            Add(RenderType.TABLEALERT, comp, -1, wTwips, 0, hfType, regType);
        }

        /// <summary>The closing warning block after a component.</summary>
        public void LogErrorEnd(DRAROVIOComponent comp, double wTwips, string hfType, CommonConstants.RegionType regType)
        {
            Add(RenderType.SECTIONALERT, comp, -1, wTwips, 0, hfType, regType);
        }

        /// <summary>A footnote at the page bottom; the footnote id is kept as the part number.</summary>
        public void LogPageFootnotes(string compId, uint fnId)
        {
            Add(RenderType.PageFootnotes, null, -1, -1, 0, null, CommonConstants.RegionType.Body).PartNo = (int)fnId;
        }

        /// <summary>A picture inside HTML text; FillRenderLog finds it by its drawing id (PartNo).</summary>
        public void LogHTMLTextImage(DRAROVIOComponent comp, double hTwips, double wTwips, string imgPath, int docPropId, string hfType, CommonConstants.RegionType regType)
        {
            var e = Add(RenderType.HTMLImage, comp, hTwips, wTwips, 0, hfType, regType);
            e.FileName = imgPath; e.PartNo = docPropId;
        }

        /// <summary>A slide copied from a reportlet file; the slide id is kept as the part number.</summary>
        public void LogPPTReportlet(string fileName, int slideUid)
        {
            _entries.Add(new RenderLogEntry { Type = RenderType.PPTREPORTLET, FileName = fileName, PartNo = slideUid, PageNo = 1 });
        }
    }
}
