/*
 * Carries one text run's text and format, plus a set of flags and an optional bookmark name.
 */
namespace JalriNia.Domain.Layout {
	public class RunProps {
		public string text = "";
		public string format = "";
		string _realText = "";
		public string realText {
			get {
				return _realText;
			}

			// Setting realText stores the original in _realText and a lower-cased copy in text; a
			// null value throws on ToLower before either field is set.
			set {
				text = value.ToLower();
				_realText = value;
			}
		}
		public bool pageCode = false;
		public bool today = false;
		public bool numPages = false;
		public bool numSectionPages = false;
		public bool sectionPageNum = false;
		public string bookmark = null;
		public bool superscript = false;
		public bool rightToLeft = false;
	}
}
