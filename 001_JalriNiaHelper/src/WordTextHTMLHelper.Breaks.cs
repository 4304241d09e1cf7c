using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using WDS = DocumentFormat.OpenXml.Office2010.Word.DrawingShape;
using VML = DocumentFormat.OpenXml.Vml;

namespace JalriNia.Helper
{
    public static partial class WordTextHTMLHelper
    {
        /// <summary>
        /// Ends the current space at a vrsbr. In a flowing area (TextBox region) the text moves on
        /// to the next area's text box; elsewhere a page break (or a column break when the section
        /// has columns) is written. currRoot follows docHolder.Root, currSpace steps to the next
        /// space (staying on the last) and pageNo counts the break.
        /// </summary>
        private static void InsertBreak(DRAROVIOSection drarovioSection, DRAROVIOArea drarovioCurrArea, WordprocessingHelper.DocumentHolder docHolder,
            ref OpenXmlElement currRoot, CommonConstants.RegionType regType, bool isShadow, List<ReportSpace> spaceList, ref int currSpace, ref int pageNo)
        {
            // The text after the break must not be kept with the text before it.
            var pPr = WordprocessingHelper.GetLastParagraphProperties(docHolder.Root);
            if (pPr != null)
            {
                pPr.KeepNext = null;
            }

            if (regType == CommonConstants.RegionType.TextBox && drarovioCurrArea != null && drarovioCurrArea.FlowAreas != null
                && currSpace < drarovioCurrArea.FlowAreas.Count)
            {
                // Space 0 is the area itself and space n is FlowAreas[n-1].
                DRAROVIOArea areaToBreak = currSpace == 0 ? drarovioCurrArea : drarovioCurrArea.FlowAreas[currSpace - 1];
                DRAROVIOArea areaToStart = drarovioCurrArea.FlowAreas[currSpace];
                if (isShadow)
                {
                    // The first link of the old chain becomes a text box of its own for the new area.
                    var links = docHolder.Body.Descendants<WDS.LinkedTextBox>().Where(l => l.Id == areaToBreak.GUId).OrderBy(l => l.Sequence.Value).ToList();
                    var link = links.FirstOrDefault();
                    if (link != null)
                    {
                        var info = link.InsertAfterSelf(new WDS.TextBoxInfo2() { Id = (ushort)areaToStart.GUId, TextBoxContent = new TextBoxContent() });
                        link.Remove();
                        docHolder.Root = info.TextBoxContent;
                        // The later links follow the new text box.
                        for (var j = 1; j < links.Count; j++)
                        {
                            links[j].Id = (ushort)areaToStart.GUId;
                            links[j].Sequence = (ushort)j;
                        }
                    }
                }
                else
                {
                    // The old text box stops linking on, so its text cannot overflow into the next one.
                    docHolder.Body.Descendants<VML.Shape>().First(s => s.Id == areaToBreak.AreaCode).GetFirstChild<VML.TextBox>().Style = null;
                    docHolder.Root = docHolder.Body.Descendants<VML.Shape>().First(s => s.Id == areaToStart.AreaCode)
                                              .GetFirstChild<VML.TextBox>().GetFirstChild<TextBoxContent>();
                }
            }
            else
            {
                docHolder.Root.AppendChild(WordprocessingHelper.CreatePageOrColumnBreak(drarovioSection.NoOfCol, false));
            }

            currRoot = docHolder.Root;
            pageNo++;
            if (currSpace < spaceList.Count - 1)
            {
                currSpace++;
            }
        }
    }
}
