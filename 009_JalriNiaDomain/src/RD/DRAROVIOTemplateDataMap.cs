/*
 * Collects template column definitions from a data map: each non-empty Col opens a new column that
 * is appended to the parent component's list, and the Name, Tag and Format values that follow are
 * written onto that column.
 */
using System.Collections.Generic;

namespace JalriNia.Domain.RD {
	[System.Serializable]
	public class DRAROVIOTemplateDataMap : RDObject {
		private const string TOP_TAG = "DataMap";
		/// <summary>
		/// The column that receives Name, Tag and Format values; null until the first non-empty
		/// Col.
		/// </summary>
		private DRAROVIOTemplateColumn _currentCol = null;

		public DRAROVIOTemplateDataMap(DRAROVIOComponent parent) : base(parent, TOP_TAG) {
		}

		#region "Load RD Methods"

		// START TAG open tag processing
		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes) {
			RDObject newOjb = this;

			switch(tag) {
				case "Col":
					if(!isEmptyTag) {
						// Columns are added as soon as they open, so list order follows document
						// order, even for a column that later gets no values.
						_currentCol = new DRAROVIOTemplateColumn();
						(_parent as DRAROVIOComponent).TemplateColumnList.Add(_currentCol);
					}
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
				// A value arriving before any non-empty Col finds _currentCol null and throws
				// NullReferenceException.
				case "Name":	_currentCol.Name	= value;	break;
				case "Tag":		_currentCol.Tag		= value;	break;
				case "Format":	_currentCol.Format	= value;	break;
			}
		}

		#endregion
	}
}
