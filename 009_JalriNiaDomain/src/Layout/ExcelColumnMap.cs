/*
 * Holds one sheet name, a file path, a last row index that starts at -1, and an ordered list of
 * column type strings.
 */
using System.Collections.Generic;

namespace JalriNia.Domain.Layout {
	public class ExcelColumnMap {

		public string SheetName;
		public string XLMLFile;
		public int LastRow = -1;
		public List<string> ColumnTypes = new List<string>();

	}
}
