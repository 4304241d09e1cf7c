/*
 * Reads the legend part of a chart style from a tag stream. StartTag is called as each element
 * opens and returns the object that should receive the following tags, and ValueTag stores the
 * element's text into the field named by the current tag. Font values go into a font object
 * created up front, while nested colour and border elements get their own child objects to parse
 * their contents.
 */
using System.Collections.Generic;

namespace JalriNia.Domain.RD {
	[System.Serializable]
	/// <summary>
	/// Chart Legend Details.
	/// </summary>
	public class DRAROVIOChartLegend : RDObject {

		private const string TOP_TAG = "Legend";

		public bool Show;
		public string Place;
		public double PositionXPts;
		public double PositionYPts;
		public bool UseAutoWd;
		public double WdPts;
		public bool UseAutoHt;
		public double HtPts;
		public DRAROVIOLine Border;
		public DRAROVIOFont Font;

		/// <summary>
		/// The font is created at once with the top object as parent, so ValueTag can assign font
		/// values without a null check; Border stays null until a non-empty Bor element arrives.
		/// </summary>
		public DRAROVIOChartLegend(DRAROVIOChartStyle parent) : base(parent, TOP_TAG) {
			Font = new DRAROVIOFont(_topObject);
		}

		#region "Load RD Methods"

		// START TAG open tag processing
		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes) {
			// Unrecognised tags and empty child tags keep this object as the receiver; only
			// non-empty FontFore, FontBG and Bor hand off to a new child.
			RDObject newOjb = this;

			switch(tag) {
				case "FontFore":
					if(!isEmptyTag)
						newOjb = Font.FontFore = new DRAROVIOColour(this, "Color");
					break;
				case "FontBG":
					if(!isEmptyTag)
						newOjb = Font.FontBG = new DRAROVIOColour(this, "Color");
					break;
				case "Bor":
					if(!isEmptyTag)
						newOjb = Border = new DRAROVIOLine(this, "Line");
					break;
				default:
					break;
			}

			// Stored so ValueTag knows which field the next text belongs to.
			_currentTag = tag;
			return (newOjb);
		}

		// VALUE TAG closing tag processing
		public override void ValueTag(string value) {
			// Missing or empty text leaves every field unchanged.
			if(value == null || value.Length == 0) return;
			switch(_currentTag) {
				// Only exactly "1" or "Y" mean true; "y", "yes" or "0" all give false.
				case "Show":				Show = ( value.Equals("1") || value.Equals("Y") ); break;
				case "Place":				Place = value; break;
				// double.Parse uses the current culture and throws FormatException on text such as
				// "12pt".
				case "PositionX":			PositionXPts = double.Parse(value); break;
				case "PositionY":			PositionYPts = double.Parse(value); break;
				case "UseAutoWd":			UseAutoWd = (value.Equals("1") || value.Equals("Y")); break;
				case "Wd":					WdPts = double.Parse(value); break;
				case "WdVal":				if(value.Equals("")) UseAutoWd = true; break;
				case "UseAutoHt":			UseAutoHt = (value.Equals("1") || value.Equals("Y")); break;
				case "Ht":					HtPts = double.Parse(value); break;
				case "HtVal":				if(value.Equals("")) UseAutoHt = true; break;
				case "FontName":			Font.FontName = value; break;
				case "FontCase":			Font.FontCase = value; break;
				case "FontSize":			Font.FontSize = double.Parse(value); break;
				case "FontBold":			Font.FontBold = (value.Equals("1") || value.Equals("Y")); break;
				case "FontItalic":			Font.FontItalic = (value.Equals("1") || value.Equals("Y")); break;
				case "FontUnderline":		Font.FontUnderline = (value.Equals("1") || value.Equals("Y")); break;
				case "FontStrike":			Font.FontStrike = (value.Equals("1") || value.Equals("Y")); break;
				case "FontSuperscript":		Font.FontSuperscript = (value.Equals("1") || value.Equals("Y")); break;
				case "FontSubscript":		Font.FontSubscript = (value.Equals("1") || value.Equals("Y")); break;
				case "FontShadow":			Font.FontShadow = (value.Equals("1") || value.Equals("Y")); break;
				case "FontBackground":		Font.FontBackground = value; break;
			}
		}

		#endregion
	}
}
