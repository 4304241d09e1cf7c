using DocumentFormat.OpenXml;
using JalriNia.Domain.RD;

namespace JalriNia.Domain
{
	namespace Layout
	{
		public class SideBySide
		{
			/// <summary>
			/// the width of the side-by-side element in Twips
			/// </summary>
			public int WidthTwips { get; set; }
			/// <summary>
			/// the element within the Body the side-by-side will eventually be inserted before
			/// </summary>
			public OpenXmlElement InsertPoint { get; set; }
			/// <summary>
			/// the RD style (not component) that is this element
			/// </summary>
			public DRAROVIOComponentStyle DRAROVIOCompStyle { get; set; }
			/// <summary>
			/// the column position within the page, in Twips - 
			/// (within inserted table, so will always start at 0 - col styles controlled externally."
			/// </summary>
			public double CompLeftEdgeTwips { get; set; }
			/// <summary>
			/// the table properties Id (table id), used to track any subsequently-created elements internally.
			/// </summary>
			public int Id { get; set; }

			/// <summary>
			/// Id -1 marks an element not yet tied to a table. WidthTwips stays 0 and InsertPoint
			/// stays null until they are set.
			/// </summary>
			public SideBySide()
			{
				DRAROVIOCompStyle = null;
				CompLeftEdgeTwips = 0.0;
				Id = -1;
			}
		}
	}
}
