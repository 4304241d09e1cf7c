using System;
using System.Collections.Generic;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOGridRow
    {
        public string rowType;
        public string grpHTLvl;
        public string GrpChLvl;
        public string firstDataRowInGroup;
        public int rowInGroup;
        public int rowInGroupRev;
        public bool willBreakBefore;
        public int[] realGroupHeadersIdx; // Can be the actual Data Row passing through a GroupRow of Section containing multiple alternating GRPCHLVL and DATA rows
                                          // Used by <!--$$SEC_GROUPHEADER_ROWS-->
        public string assumedRowType;   // 'GRPHT'/'GRPCH' can be assumed for Data Row preceeding or following a Group row. Using 'DATACANBREAK' to be used for ML data row breaks
        public List<DRAROVIOGridRowStyle> StyleRows // Used only when Grid has multiple GrpLevels

        {
            // Add row only if it is not existing in the row for eg, Style for GrpLvl2 will be added only once even when there are 100 GrpLvl2 rows
            // Both GrphtLvl2 and GrpchLvl2 can (and will) use same style
            // Row Style during rendering will be fetched for a section based on GrpHtLvl/GrpChLvl + LvlNum for a specific row and not the index
            get { return _styleRows; }
        }

        /// <summary>
        /// Adds a style only if List.Contains, which uses DRAROVIOGridRowStyle's Equals, finds no equal
        /// one. The scan is linear in the number of styles held.
        /// </summary>
        public void AddStyleRow(DRAROVIOGridRowStyle styleRow)
        {
            if (!_styleRows.Contains(styleRow))
            {
                _styleRows.Add(styleRow);
            }
        }
        /// <summary>
        /// Initialized with the field, so StyleRows is never null and AddStyleRow needs no null
        /// check.
        /// </summary>
        private List<DRAROVIOGridRowStyle> _styleRows = new List<DRAROVIOGridRowStyle>();

        public List<DRAROVIOGridRowML> MLRows = new List<DRAROVIOGridRowML>();

        /// <summary>
        /// The initial -99 is none of the listed codes, so a check for any listed code never
        /// matches a row whose value was not yet assigned.
        /// </summary>
        public int canBreakBefore = -99;   // [-1:pageBreakBefore(to be used only for the data row that is already broken), 0: canBreakBefore, 98: Should'nt be broken Before, 99: Must be broken before, 100: Not known yet]

        public List<double> heightTwips = new List<double>();
    }
}
