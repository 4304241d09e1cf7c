/*
 * Reads a chart marker's style, weight and colour from a tag stream: a non-empty Color element
 * gets its own colour object to receive the nested tags, and the text of MrkStyle and Wt is stored
 * as given, without parsing.
 */
using System.Collections.Generic;

namespace JalriNia.Domain.RD {
	[System.Serializable]
	/// <summary>
	/// Chart Marker Details.
	/// </summary>
	public class DRAROVIOChartMarker : RDObject {

		private const string TOP_TAG = "Marker";

		public string MarkerStyle;
		public string MarkerWt;
		public DRAROVIOColour Color;

		public DRAROVIOChartMarker(DRAROVIOChartDefault parent) : base(parent, TOP_TAG) {
		}

		#region "Load RD Methods"

		// START TAG open tag processing
		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes) {
			RDObject newOjb = this;

			// An empty Color tag creates nothing, so Color stays null unless a non-empty one
			// appears.
			switch(tag) {
				case "Color":
					if(!isEmptyTag)
						newOjb = Color = new DRAROVIOColour(this, "Color");
					break;
				default:
					break;
			}

			_currentTag = tag;
			return (newOjb);
		}

		// VALUE TAG closing tag processing
		public override void ValueTag(string value) {
			// Null or empty text is ignored, and tags other than MrkStyle and Wt are skipped.
			if(value == null || value.Length == 0) return;
			switch(_currentTag) {
				case "MrkStyle":	MarkerStyle	= value; break;
				case "Wt":			MarkerWt	= value; break;
			}
		}

		#endregion
	}
}
