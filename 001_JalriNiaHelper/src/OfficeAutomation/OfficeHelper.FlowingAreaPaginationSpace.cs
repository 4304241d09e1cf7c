/*
 * Measures how much background and component space is left in a flowing area and its follow-on
 * flow areas by laying out a shadow Word document. The document is opened once. Each pass sizes
 * its page to each remaining background space, finds where the content ends, and passes the
 * resulting height and positions to addBackgroundSpace and addComponentSpace. Those two calls fill
 * dictionaries keyed by page order and then by flow index. Passes repeat until the first component
 * mapping has no unsettled space, and the finally block closes the document and hands every COM
 * reference to NAR.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Word;
using JalriNia.Domain.Layout;
using JalriNia.Domain.RD;
using JalriNia.Settings;
using JalriNia.Utility;

namespace JalriNia.Helper.OfficeAutomation
{
	public static partial class OfficeHelper
	{
		#region Component Spacing is needed for Publish

		private static Dictionary<CommonConstants.ReportSpaceType, Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>> getFlowingAreaPaginationSpace(OfficeApps msApps, WordprocessingHelper.DocumentHolder docHolderShadow, DRAROVIOArea drarovioArea, DRAROVIOComponentStyle drarovioCompStyle, List<ReportSpace> compSpaceList, List<ReportSpace> bgSpaceList, bool zoomDoc)
		{
			Window window = null;
			Document Document = null;
			Range docRange = null;
			PageSetup pageSetup = null;
			// This flag is the only exit condition of the outer do-while loop, and it is only ever
			// set from false to true after a pass.
			bool isAllInOnepage = false;
			var pageOrderType = CommonConstants.PageOrderType.MultipleColumnsPage;
			Dictionary<int, RectangleF> pageColRectF = null;
			Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> multi_colSortedReportSpaceMapping = new Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>();
			Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>> single_colSortedReportSpaceMapping = new Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>();

			// The result holds the two live dictionaries, so entries that addBackgroundSpace and
			// addComponentSpace add during the passes appear in the returned value.
			Dictionary<CommonConstants.ReportSpaceType, Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>> ColumnReportSpaceMapping = new Dictionary<CommonConstants.ReportSpaceType, Dictionary<CommonConstants.PageOrderType, Dictionary<int, ReportSpace>>>()
			{
				{ CommonConstants.ReportSpaceType.BackgroundSpace, multi_colSortedReportSpaceMapping },
				{ CommonConstants.ReportSpaceType.ComponentSpace, single_colSortedReportSpaceMapping }
			};

			// The document and its window are acquired before the try block, and the finally block
			// releases them with the other references.
			Document = PrepareWordDoc(msApps, docHolderShadow.FileName, zoomDoc, true);
			window = ((_Document)Document).ActiveWindow;

			try
			{
				do
				{
					PointF startPoint = new PointF(0, 0);
					PointF componentBottomRight = new PointF(0, 0);
					bool singleColumnRegion = true;

					float pageMinMargin = 0;
					bool pageMinIsTwip = false;
					pageColRectF = getColumnsRectF(msApps, CommonConstants.RegionType.BodyRegion, drarovioCompStyle, Document, out pageMinMargin, out pageMinIsTwip);

					List<int> remainingFlowAreaJALVOROFlow = null;

					// Only background indices not yet mapped for this page order are processed.
					// For example, with three background spaces and key 0 already mapped, the list
					// is [1, 2].
					if (multi_colSortedReportSpaceMapping.Keys.Contains(pageOrderType))
						remainingFlowAreaJALVOROFlow = bgSpaceList.Select((area, idx) => new { area, idx }).ToDictionary(x => x.idx, x => x.area).Keys.Except(multi_colSortedReportSpaceMapping[pageOrderType].Keys).OrderBy(k => k).ToList();
					else
						remainingFlowAreaJALVOROFlow = bgSpaceList.Select((area, idx) => new { area, idx }).ToDictionary(x => x.idx, x => x.area).Keys.OrderBy(k => k).ToList();

					int flowCounter = 0;
					// This is captured before the while loop empties the list, so an empty pass
					// still ends the outer loop.
					bool passHasAreas = remainingFlowAreaJALVOROFlow != null && remainingFlowAreaJALVOROFlow.Count > 0;
					DRAROVIOArea currentArea = drarovioArea;
					// The columns from the call above are discarded. The dictionary is refilled
					// below with one rectangle per flow index, taken from column key 1 after the
					// page is resized.
					pageColRectF.Clear();
					while (remainingFlowAreaJALVOROFlow != null && remainingFlowAreaJALVOROFlow.Count > 0)
					{
						// Each COM reference is given to NAR and set to null before it is taken
						// again, and docRange follows the same pattern below.
						if (pageSetup != null)
						{
							NAR(pageSetup);
							pageSetup = null;
						}
						pageSetup = ((_Document)Document).PageSetup;
						// The page takes the remaining size of this background space. Twips are
						// converted to points at 20 twips per point, so 12240 twips becomes 612
						// points.
						pageSetup.PageWidth = (float)MeasureConverter.TwipsToPoints(bgSpaceList[flowCounter].RemainingWidthTwips);
						pageSetup.PageHeight = (float)MeasureConverter.TwipsToPoints(bgSpaceList[flowCounter].RemainingHeightTwips);

						var cols = getColumnsRectF(msApps, CommonConstants.RegionType.BodyRegion, drarovioCompStyle, Document, out pageMinMargin, out pageMinIsTwip);

						pageColRectF.Add(flowCounter, cols[1]);

						object pageNum = -1;
						if (docRange != null)
						{
							NAR(docRange);
							docRange = null;
						}
						docRange = ((_Document)Document).Content;
						// This is the page that the end of the content falls on. GoTo then moves
						// the selection to the start of that page.
						pageNum = docRange.get_Information(WdInformation.wdActiveEndPageNumber);


						if (docRange != null)
						{
							NAR(docRange);
							docRange = null;
						}
						docRange = ((_Document)Document).ActiveWindow.Selection.GoTo(WdGoToItem.wdGoToPage, WdGoToDirection.wdGoToAbsolute, pageNum, Type.Missing);
						docRange.get_Information(WdInformation.wdFirstCharacterLineNumber);

						startPoint = new PointF((float)MeasureConverter.PointsToTwips((float)docRange.get_Information(WdInformation.wdHorizontalPositionRelativeToPage)),
							(float)MeasureConverter.PointsToTwips((float)docRange.get_Information(WdInformation.wdVerticalPositionRelativeToPage)));


						if (docRange != null)
						{
							NAR(docRange);
							docRange = null;
						}
						docRange = ((_Document)Document).Content;
						// The position reported for the Content range, converted to twips, is used
						// as the component's bottom-right extent. It is offset by the component
						// space's left and top when passed to addComponentSpace.
						componentBottomRight = new PointF((float)MeasureConverter.PointsToTwips((float)docRange.get_Information(WdInformation.wdHorizontalPositionRelativeToPage)), (float)MeasureConverter.PointsToTwips((float)docRange.get_Information(WdInformation.wdVerticalPositionRelativeToPage)));

						// The usable height is the area height minus its top and bottom indents.
						// For example, 15840 - 1440 - 1440 = 12960, and content at Y 3000 leaves
						// 9960 twips.
						float verticalMax = (float)(currentArea.HtTwips - currentArea.TIndTwips - currentArea.BIndTwips);
						float compSpaceH = 0;
						compSpaceH = Math.Min(verticalMax, verticalMax) - componentBottomRight.Y;

						//used to ensure that Component is not cut off - should never be the case
						if (compSpaceH < 0)
							compSpaceH = 0;

						//Add Background Spaces
						var space = addBackgroundSpace(pageColRectF[flowCounter], multi_colSortedReportSpaceMapping, pageOrderType, flowCounter, compSpaceH, new PointF((float)bgSpaceList[flowCounter].LeftPosTwips, (float)bgSpaceList[flowCounter].TopPosTwips), currentArea.AreaCode);

						addComponentSpace(space, compSpaceList[flowCounter], drarovioCompStyle, pageColRectF, single_colSortedReportSpaceMapping, null, pageOrderType, flowCounter, new PointF((float)compSpaceList[flowCounter].LeftPosTwips, (float)compSpaceList[flowCounter].TopPosTwips), new PointF((float)compSpaceList[flowCounter].LeftPosTwips + componentBottomRight.X, (float)compSpaceList[flowCounter].TopPosTwips + componentBottomRight.Y), currentArea.AreaCode, (int)pageNum, singleColumnRegion);

						// Removing the current index marks it as laid out, and the while loop
						// keeps going only while other indices remain.
						if (remainingFlowAreaJALVOROFlow != null && remainingFlowAreaJALVOROFlow.Count > 0)
							remainingFlowAreaJALVOROFlow.Remove(flowCounter);

						if (remainingFlowAreaJALVOROFlow != null && remainingFlowAreaJALVOROFlow.Count > 0)
						{
							flowCounter++;
							// Index 0 uses drarovioArea, index 1 uses FlowAreas[0] and index 2
							// uses FlowAreas[1], so index n uses FlowAreas[n - 1].
							if (currentArea.Equals(drarovioArea))
								currentArea = drarovioArea.FlowAreas[0];
							else
								currentArea = drarovioArea.FlowAreas[flowCounter - 1];
						}

					}

					if (!isAllInOnepage)
						flowCounter = flowCounter + 1;

					// The loop ends when a pass had no areas, or when the first component mapping
					// has no space with zero fixed used height that is not at the page top.
					if (!isAllInOnepage)
						isAllInOnepage = !passHasAreas || ((from pageSpaces in single_colSortedReportSpaceMapping.Take(1)
										  let colSpaces = pageSpaces.Value
										  from space in colSpaces.Values
										  where space.FixedUsedHeightTwips == 0 && !space.IsAtPageTop
										  select 1).Count() == 0);

					// Every space goes back to column 1 before the next pass lays it out again.
					if (bgSpaceList != null) bgSpaceList.ForEach((space) => space.Column = 1);
					if (compSpaceList != null) compSpaceList.ForEach((space) => space.Column = 1);
				}
				while (!isAllInOnepage); //Loop until all components laid.
			}
			finally
			{
				// References are released in reverse order of dependency, and the document is
				// closed with msApps._false as the SaveChanges argument, so the resized pages are
				// not saved.
				if (docRange != null)
				{
					NAR(docRange);
					docRange = null;
				}
				if (pageSetup != null)
				{
					NAR(pageSetup);
					pageSetup = null;
				}
				if (window != null)
				{
					NAR(window);
					window = null;
				}
				if (Document != null)
				{
					((_Document)Document).Close(ref msApps._false, ref msApps._missing, ref msApps._missing);
					NAR(Document);
					Document = null;
				}
			}
			// The combined mapping is returned only after the finally block has closed the
			// document.
			return ColumnReportSpaceMapping;
		}
		#endregion
	}
}
