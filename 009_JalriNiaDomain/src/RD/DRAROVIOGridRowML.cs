using System.Collections.Generic;
using System.Xml.Linq;
using System;

namespace JalriNia.Domain
{
	namespace RD 
	{
        /// <summary>
        /// One row of the generated table. The two cell maps are inverses of each other and must be
        /// updated together. heightTwips is -1 until set.
        /// </summary>
        [Serializable]
        public class DRAROVIOGridRowML
        {
            public int mlRow = 0;  // the actual tablerow number in the ML document
            public string drarovioRow = null; // the "vermDrarovioRow" value, on group and detail rows
            public string drarovioGrpChLvl = null; // the drarovio_ grid group break level
            public string drarovioBreakable = null; // whether the row is breakable across pages on break/nobreak
            public string drarovioRecNum = null; // the drarovioRecNum for data rows
            public bool drarovioData = false; // true if the row was a data row: false if a pretend data row (ful of nulls, but present to ensure grid symmetry). Null drarovioRecNum is not enough to distinguish the two. F helps to know when to allow templating (ignore pretend rows)
            public double heightTwips = -1;
            public XElement eleTableRow = null;
            public Dictionary<string, int> drarovioCellToTCMap = new Dictionary<string, int>(); // the table cell number map - this is from an rd row
            public Dictionary<int, string> drarovioTCToCellMap = new Dictionary<int, string>(); // the table cell name given table cell number - this is from an rd row
        }
    }
}
