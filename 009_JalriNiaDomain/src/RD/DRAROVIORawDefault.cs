/*
 * Reads the content defaults of a raw-content style from tag values: file name and format, slide
 * number, import flags, alignment, four indents, a scale and a unit string. Each value is stored
 * by the current tag, and a file name is also registered on the report's import list.
 */
namespace JalriNia.Domain.RD {
	[System.Serializable]
	public class DRAROVIORawDefault : RDObject {

		private const string TOP_TAG = "Content";
		public string FileName;
		public string FileFormat;
		public string SlideNumber;
		public bool RetainRelPos;
		public bool ImportBG;
		public bool ImportMSlide;
		public string Align;
		public double LIndTwips;
		public double RIndTwips;
		public double TIndTwips;
		public double BIndTwips;
		public double Scale;
		public string rawUOM;

		// default constructor
		public DRAROVIORawDefault(DRAROVIORawStyle parent) : base(parent, TOP_TAG) {
		}

		#region "Load RD Methods"

		// VALUE TAG closing tag processing
		public override void ValueTag(string value) {
			// Null or empty text returns early, so no case below ever sees an empty string.
			if(value == null || value.Length == 0) return;
			switch(_currentTag) {
				case "TocDt":
				// Both tags set the table-of-contents text on the parent style, not on this
				// object. The direct cast throws if the parent is not a DRAROVIOComponentStyle.
				case "Toc":				((DRAROVIOComponentStyle)_parent).TOCText = value; break;
				// Each FileName value is appended to the import list of the top object, which is
				// cast to DRAROVIOReport and throws if it is another type; a name given twice is
				// added twice.
				case "FileName":		FileName	= value;
										if(!FileName.Equals(""))
											((DRAROVIOReport)_topObject).ImportList.Add(FileName); 
										break;
				case "FileFormat":		FileFormat	= value;	break;
				case "SlideNumber":		SlideNumber = value != null ? value.Trim() : value; break;
				case "RetainRelPos":	RetainRelPos = (value.Equals("1") || value.Equals("Y")); break;
				case "ImportBG":		ImportBG	= (value.Equals("1") || value.Equals("Y")); break;
				case "ImportMSlide":	ImportMSlide = (value.Equals("1") || value.Equals("Y")); break;
				case "Align":			Align		= value; break;
				case "LInd":			LIndTwips	= double.Parse(value); break;
				case "RInd":			RIndTwips	= double.Parse(value); break;
				case "TInd":			TIndTwips	= double.Parse(value); break;
				case "BInd":			BIndTwips	= double.Parse(value); break;
				// The value is a percentage turned into a factor: "150" becomes 1.5 and "50"
				// becomes 0.5.
				case "Scale":			Scale = ((double.Parse(value))/100); break;
				case "rawUOM":			rawUOM = value; break;
			}
		}

		#endregion
	}
}
