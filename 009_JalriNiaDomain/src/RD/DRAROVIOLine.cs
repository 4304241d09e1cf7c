using System.Collections.Generic;

namespace JalriNia.Domain.RD {

	[System.Serializable]
	/// <summary>
	/// Border Details
	/// </summary>
	public class DRAROVIOLine : RDObject {
		private string _colourId = null;

		public string Type;
		public double Wt;
		public DRAROVIOColour drarovioColor;
		public string Id;

		/// <summary>
		/// Resolves a pending colour id on the first call and caches the result. The id is then
		/// cleared, so later calls return the cached colour. When an id was read, the parent must
		/// be a DRAROVIOComponentStyle.
		/// </summary>
		public DRAROVIOColour Color() {
			if(_colourId != null) {
				drarovioColor = (_parent as DRAROVIOComponentStyle).GetColourById(_colourId);
				_colourId = null;
			}
			return drarovioColor;
		}

		// default constructor
		public DRAROVIOLine(RDObject parent, string topTag) : base(parent, topTag) {
		}
		public DRAROVIOLine(RDObject parent, string topTag, string idx) : base(parent, topTag) {
			Id = idx;
		}

		#region "Load RD Methods"

		// START TAG open tag processing
		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes) {
			RDObject newOjb = this;

			switch(tag) {
				case "Color":
					if(!isEmptyTag)
						newOjb = drarovioColor = new DRAROVIOColour(this, "Color");
					break;
				default:
					break;
			}

			_currentTag = tag;
			return (newOjb);
		}

		// VALUE TAG closing tag processing
		public override void ValueTag(string value) {
			if(value == null || value.Length == 0) return;
			switch(_currentTag) {
				case "BdrLnSt":
				// Both tag spellings feed the same field, and "blank" is stored as "none".
				case "Type":	Type = value == "blank" ? "none" : value; break;
				case "BdrWt":
				case "Wt":		Wt = double.Parse(value); break;
				// Only the trimmed id is kept here. The colour lookup is deferred to Color().
				case "BdrClr":	_colourId = value.Trim(); break;
			}
		}

		#endregion
	}

}
