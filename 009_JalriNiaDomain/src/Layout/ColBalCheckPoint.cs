/*
 * Holds a snapshot of column-balancing layout state as plain settable properties: page, column and
 * row counters, remaining space and row height, used space, and a saved list of strings that
 * starts null.
 */
using System.Collections.Generic;

namespace JalriNia.Domain.Layout
{
    public class ColBalCheckPoint
    {
        public int PaginationMapMLCount { get; set; }
        public int ColumnPageNo { get; set; }
        public int ColumnNo { get; set; }
        public int CurrentSpace { get; set; }
        public int CurrentRealRowIdx { get; set; }
        public bool IsBalancingMode { get; set; }
        public double RowHeightLeft { get; set; }
        public List<string> LastGoodPaginationMapML { get; set; }
        public int TotalRows { get; set; }
        public double TotalUsedSpace { get; set; }

        public ColBalCheckPoint()
        {
            /// valid null required for other check
            LastGoodPaginationMapML = null;
        }
    }
}
