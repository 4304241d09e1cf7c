using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

using JalriNia.Domain;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Helper.OfficeAutomation;

using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;

namespace JalriNia.Helper
{
    public static partial class WordGridRenderer
    {
        /// <summary>
        /// Renders a grid that PaginateGrid has split. The grid is rendered as normal, then its table is cut
        /// into parts by the pagination map: "S|n" starts a part at WordML row n after a page, column or
        /// text box break (InsertBreak); "P" repeats the preceding heading, "H|n|…" the header rows and
        /// "G|n|…" the group header rows ("~level" adds that level's continuation text) at the top of the
        /// part; "B" moves on to the next space. Rows in MLRowsToHide are left out, and repeated values are
        /// filled in on the first data row of each further part.
        /// </summary>
        private static void RenderGridPaginated(DRAROVIOComponent drarovioGridComp, DRAROVIOSection drarovioSection, DRAROVIOArea drarovioArea,
            XDocument wordML, XDocument tsDoc, List<ReportSpace> compActualSpaceList, List<ReportSpace> bgSpaceList2,
            WordprocessingHelper.DocumentHolder docHolder, List<string> resourceCache, ReportDetails reportDetails, ref bool doneToc, TOCEntry tocEntry,
            List<string> paginationMap, CommonConstants.RegionType regType, string hfType, int firstSpace, bool isShadow,
            RenderLogHelper.RenderLog renderLog, nsW nsW, OfficeApps msApps)
        {
            var drarovioGridStyle = (DRAROVIOGridStyle)drarovioGridComp.ComponentStyle;
            int before = docHolder.Root.ChildElements.Count;
            RenderGridNormally(drarovioGridComp, wordML, tsDoc, bgSpaceList2[firstSpace].WidthTwips, docHolder, resourceCache, reportDetails, ref doneToc, tocEntry, true, null, regType, hfType, true, renderLog, nsW, msApps);

            // Take back what was rendered: the lead (heading and separator), the table and what follows it.
            var added = docHolder.Root.ChildElements.Skip(before).ToList();
            var tbl = added.OfType<Table>().Last();
            var lead = added.Take(added.IndexOf(tbl)).ToList();
            var tail = added.Skip(added.IndexOf(tbl) + 1).ToList();
            added.ForEach(e => e.Remove());
            var heading = drarovioGridStyle.PrecedingHeading.Show ? lead.OfType<Table>().FirstOrDefault() : null;
            var rows = tbl.Elements<TableRow>().ToList();
            rows.ForEach(r => r.Remove());
            var emptyTbl = (Table)tbl.CloneNode(true);
            var hide = drarovioGridStyle.MLRowsToHide ?? new List<int>();

            int currSpace = firstSpace, pageNo = 0, from = 1;
            var part = tbl;
            var partRows = new List<TableRow>();
            foreach (var entry in paginationMap)
            {
                var tokens = entry.Split('|');
                switch (tokens[0])
                {
                    case "S":
                        int to = int.Parse(tokens[1]);
                        AppendGridPart(docHolder, lead, part, partRows, rows, from, to, hide, drarovioGridStyle, from > 1);
                        from = to;
                        part = (Table)emptyTbl.CloneNode(true);
                        lead = new List<OpenXmlElement>();
                        partRows = new List<TableRow>();
                        InsertBreak(drarovioGridStyle, drarovioSection, drarovioArea, part, docHolder, regType, isShadow, reportDetails.OwningFormat == "PPT2010",
                            compActualSpaceList, bgSpaceList2, ref currSpace, ref pageNo, drarovioSection.NoOfCol, false);
                        break;
                    case "B":
                        InsertBreak(drarovioGridStyle, drarovioSection, drarovioArea, part, docHolder, regType, isShadow, reportDetails.OwningFormat == "PPT2010",
                            compActualSpaceList, bgSpaceList2, ref currSpace, ref pageNo, drarovioSection.NoOfCol, false);
                        break;
                    case "P":
                        if (heading != null)
                        {
                            lead.Add(heading.CloneNode(true));
                            lead.Add(WordprocessingHelper.GetInvisibleParagraph());
                        }
                        break;
                    case "H":
                    case "G":
                        foreach (var t in tokens.Skip(1))
                        {
                            var mark = t.Split('~');
                            var row = (TableRow)rows[int.Parse(mark[0]) - 1].CloneNode(true);
                            string cntTxt;
                            if (mark.Length > 1 && drarovioGridStyle.GrpHdrCntTxt.TryGetValue(mark[1], out cntTxt) && row.Descendants<Text>().Any())
                            {
                                row.Descendants<Text>().Last().Text += " " + cntTxt;
                            }
                            partRows.Add(row);
                        }
                        break;
                }
            }
            AppendGridPart(docHolder, lead, part, partRows, rows, from, rows.Count + 1, hide, drarovioGridStyle, from > 1);
            tail.ForEach(e => docHolder.Root.AppendChild(e));
        }

        /// <summary>
        /// Appends one part of a paginated grid: its lead, then its table holding the repeated rows and the
        /// WordML rows from up to (not including) to, less the hidden ones. An empty part is left out.
        /// </summary>
        private static void AppendGridPart(WordprocessingHelper.DocumentHolder docHolder, List<OpenXmlElement> lead, Table part, List<TableRow> partRows,
            List<TableRow> rows, int from, int to, List<int> hide, DRAROVIOGridStyle drarovioGridStyle, bool repeatValues)
        {
            bool doneRpt = !repeatValues;
            for (int mlRow = from; mlRow < to && mlRow <= rows.Count; mlRow++)
            {
                if (hide.Contains(mlRow)) continue;
                RepeatValuesOnPaginate(drarovioGridStyle, rows[mlRow - 1], mlRow - 1, ref doneRpt);
                partRows.Add(rows[mlRow - 1]);
            }
            lead.ForEach(e => docHolder.Root.AppendChild(e));
            if (partRows.Any())
            {
                partRows.ForEach(r => part.AppendChild(r));
                docHolder.Root.AppendChild(part);
            }
        }
    }
}
