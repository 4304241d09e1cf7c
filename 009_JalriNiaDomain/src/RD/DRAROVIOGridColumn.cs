/*
 * Holds the settings of one grid column, filled from tag values as a parser walks the column's
 * "Col" element.
 */
using System;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOGridColumn : RDObject
    {
        private const string TOP_TAG = "Col";

        public string ColNo;
        /// <summary>The column's number as the grid WordML's drarovioCol attribute gives it.</summary>
        public string DRAROVIOCol { get { return ColNo; } }
        public string ColAutoWd;
        public double ColWdFixTwips;
        public double ColSpLOfCelTwips;
        public double ColSpROfCelTwips;
        public double SpBtwColsTwips;

        public DRAROVIOGridColumn(DRAROVIOGridStyle parent, string col)
            : base(parent, TOP_TAG)
        {
            this.ColNo = col;
        }

        /// <summary>
        /// Null or empty values are skipped, and so is any tag not listed. The numeric tags are
        /// stored as parsed, and a value that is not a number makes double.Parse throw
        /// FormatException.
        /// </summary>
        public override void ValueTag(string value)
        {
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "ColAutoWd": this.ColAutoWd = value; break;
                    case "ColWdFix": this.ColWdFixTwips = double.Parse(value); break;
                    case "ColSpLOfCel": this.ColSpLOfCelTwips = double.Parse(value); break;
                    case "ColSpROfCel": this.ColSpROfCelTwips = double.Parse(value); break;
                    case "SpBtwCols": this.SpBtwColsTwips = double.Parse(value); break;
                }
            }
        }
    }
}
