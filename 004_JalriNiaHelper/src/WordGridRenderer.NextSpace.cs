using System;
using System.Collections.Generic;
using System.Linq;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Wordprocessing;
using System.Reflection;
using log4net;
using JalriNia.Domain;
using JalriNia.Domain.RD;
using JalriNia.Domain.Layout;
using JalriNia.DAO;
using JalriNia.Utility;
using JalriNia.Settings;
using JalriNia.Helper.OfficeAutomation;
using W = Microsoft.Office.Interop.Word;

namespace JalriNia.Helper 
{
	public static partial class WordGridRenderer 
	{	
		private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Returns the index of the space a grid continues into after currSpace. With one space or
		/// none, currSpace is returned unchanged.
		/// </summary>
		private static int GetNextSpaceIdx(int currSpace, CommonConstants.RegionType regType,
										   List<ReportSpace> compActualSpaceList, DRAROVIOGridStyle drarovioGridStyle)
		{			
			int nextSpace = currSpace;
			
			if (compActualSpaceList.Count > 1)
			{
					// News regions step to the following space and stay on the last one once it is
					// reached.
					if (regType == CommonConstants.RegionType.News)
					{
						if (currSpace < compActualSpaceList.Count - 1)
							nextSpace++;
					}
					else
					{
						bool Found = false;
						if (nextSpace < compActualSpaceList.Count - 1)
						{
							// Step forward while the next space shares the current page order, or
							// when the current space has no page order.
							if (compActualSpaceList[nextSpace].PageOrder == compActualSpaceList[nextSpace + 1].PageOrder ||
								compActualSpaceList[nextSpace].PageOrder == CommonConstants.PageOrderType.None)
								nextSpace++;
							else
								Found = true;
						}
						else
							Found = true;

						// Otherwise jump to the first space with a different, non-None page order;
						// the current space is kept if there is none. The filter reads nextSpace before it is
						// reassigned, and the reset then clears used heights for every space of
						// the new page order.
						if (Found)
						{
							int diffIdx = compActualSpaceList.FindIndex(space => space.PageOrder != CommonConstants.PageOrderType.None
																									   && space.PageOrder != compActualSpaceList[nextSpace].PageOrder);
							if (diffIdx >= 0)
							{
								nextSpace = diffIdx;

								//reset
								compActualSpaceList.Where(s => s.PageOrder == compActualSpaceList[nextSpace].PageOrder).ToList().ForEach(s => 
                                                                                                          {s.UsedHeightTwips = 0; s.FixedUsedHeightTwips = 0;});
							}
						}
					}
			}
			
			return nextSpace;
		}
	}
}
