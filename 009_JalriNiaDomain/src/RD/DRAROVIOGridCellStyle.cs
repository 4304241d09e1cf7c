/*
 * Carries one grid cell style: the id passed to the constructor plus two yes/no options and a text
 * value read from child elements. Only "1" or "Y" count as true, and empty text leaves a field
 * unchanged.
 */
using System;
using JalriNia.Utility;
using System.Xml.Serialization;
using JalriNia.Settings;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOGridCellStyle : RDObject
    {

        private const string TOP_TAG = "CellStyle";

        #region Properties
        /// <summary>
        /// ValueTag never changes id; it comes only from the constructor.
        /// </summary>
        public string id;
        //NONRDD values
        public bool CelHideDupVals;
        public bool CelRptValsOnPBr;
        public string CelRptTxt;
        #endregion

        public DRAROVIOGridCellStyle(DRAROVIOGridStyle parent, string Id)
            : base(parent, TOP_TAG)
        {
              this.id = Id;
        }

        #region RDObject Methods

        public override void ValueTag(string value)
        {
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "CelHideDupVals":
                        this.CelHideDupVals = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "CelRptValsOnPBr":
                        this.CelRptValsOnPBr = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "CelRptTxt":
                        // CelRptTxt keeps the text exactly as given, without trimming.
                        this.CelRptTxt = value;
                        break;
                }
            }
        }

        #endregion


    }
}
