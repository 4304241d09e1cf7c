/*
 * Describes one row of a grid style. Identity values come in through the constructor, while the
 * row type, group level and four hide flags are read from child elements. RowKey combines the row
 * type with the field that tells rows of that type apart.
 */
using System;
using JalriNia.Utility;
using System.Xml.Serialization;
using JalriNia.Settings;

namespace JalriNia.Domain.RD
{
    [Serializable]
    public class DRAROVIOGridRowStyle : RDObject
    {

        private const string TOP_TAG = "Row";
       
        #region Properties

        public string rowNo;
        public string rowType;
        public string recNo;
        public string groupHTLevel;
        public string groupHTLevelRow;
        public string groupDataLevel;
        public string groupHTLevelFirstRow;
        /// <summary>
        /// lastGroupHeaderRows and groupHTLevelFirstRow are not set by this class and stay null
        /// until assigned.
        /// </summary>
        public string[] lastGroupHeaderRows;
        //non rdd data
        public bool HideIfGridPt1;
        public bool HideIfNotGridPt1;
        public bool HideIfPgTop;
        public bool HideIfNotPgTop;
        /// <summary>
        /// realRowIdx starts at -1, and nothing in this class changes it.
        /// </summary>
        public int realRowIdx=-1;

        #endregion

        public DRAROVIOGridRowStyle(DRAROVIOGridStyle parent, string row, string rec, string gLvlRow, string grpChgLvl): base(parent, TOP_TAG)
        {
            this.rowNo = row;
            this.recNo = rec;
            this.groupHTLevelRow = gLvlRow;
            this.groupDataLevel = grpChgLvl;            
        }

        #region RDObject Methods

        public override void ValueTag(string value)
        {
            if (value != null && value.Length > 0)
            {
                switch (_currentTag)
                {
                    case "RwTyp":
                        this.rowType = value;
                        break;
                    case "RwGrpLvl":
                       this.groupHTLevel = value; 
                        break;
                    case "HideIfGridPt1":
                        this.HideIfGridPt1 = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "HideIfNotGridPt1":
                        this.HideIfNotGridPt1 = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "HideIfPgTop":
                        this.HideIfPgTop = (value.Equals("1") || value.Equals("Y"));
                        break;
                    case "HideIfNotPgTop":
                        this.HideIfNotPgTop = (value.Equals("1") || value.Equals("Y"));
                        break;
                }
            }
        }

       #endregion

        public string RowKey()
        {
            // Data with recNo "3" gives "Data3", and Header with rowNo "2" gives "Header2".
            // GroupHeader and GroupTotal append groupHTLevelFirstRow, where a null adds nothing.
            // Any other row type returns rowType alone, and a null rowType returns null.
            string key = rowType;
            //generate a key based on the row type and row info
            switch (rowType)
            {
                case "GroupHeader":
                case "GroupTotal":
                    key += groupHTLevelFirstRow;
                    break;
                case "Data":
                    key += recNo;
                    break;
                case "Header":
                    // Header rows need a non-null rowNo, since ToString is called on it.
                    key += rowNo.ToString();
                    break;
            }
             return key;
        }

    }
}
