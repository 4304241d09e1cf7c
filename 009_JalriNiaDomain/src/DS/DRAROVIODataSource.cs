/*
 * Builds one data set from a Data element as its parse callbacks arrive. StartTag opens Record
 * rows, remembers a column's dataType and the current entity name, and records the Dst name, while
 * ValueTag files text under whichever tag was opened last. Columns take their names from element
 * text and their type from the preceding Col attribute. Entity values are filled in after their
 * Ent tag creates the key, and Error and Caution texts are collected together with their flags.
 * ToString renders the Dst name and entity values in a bracket form.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Serialization;
using JalriNia.Domain.RD;
using JalriNia.Utility;


namespace JalriNia.Domain.DS
{
    [Serializable]
    public class DRAROVIODataSource : RDObject
    {
		#region Properties
		/// <summary>
		/// Tag name passed to the base class as this object's top tag.
		/// </summary>
		private const string TOP_TAG = "Data";

		public List<DRAROVIODataColumn> ColumnList { get; set; }
		public List<DRAROVIODataRow> RowList { get; set; }
		public string CompId { get; set; }
        public bool HasWarnings { get; set; }
        public List<string> Warnings { get; set; }
        public bool HasCautions { get; set; }
        public List<string> Cautions { get; set; }
        public string DSTName { get; set; }
        public Dictionary<string, string> EntityValues{ get; set; }
		/// <summary>
		/// _datatype and _entName carry attribute values from StartTag to the ValueTag call that
		/// follows it.
		/// </summary>
		private string _datatype;
        private string _entName;
        #endregion

        public DRAROVIODataSource(RDObject parent, string compid, string warnings)
            : base(parent, TOP_TAG)
        {
            this.CompId = compid;
            this.DSTName = "";
            this.ColumnList = new List<DRAROVIODataColumn>();
            this.RowList = new List<DRAROVIODataRow>();
            this.Warnings = new List<string>();
            this.Cautions = new List<string>();
            this.EntityValues = new Dictionary<string, string>();
            // HasWarnings starts true only for a warnings attribute of exactly "1" or "Y", and the
            // check is case-sensitive. Null or any other text gives false, and a later Error value
            // can still turn it on.
            this.HasWarnings = (warnings == null || !(warnings.Equals("1") || warnings.Equals("Y"))) ? false : true;
		}

        public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, string> attributes)
        {
            RDObject newObj = this;

            switch (tag)
            {
                case "Record":
                    // An empty Record element adds no row and returns this object as the handler.
                    if (!isEmptyTag)
                    {
                        DRAROVIODataRow drarovioRecord = new DRAROVIODataRow(this, attributes.GetAttribute("id"));
                        RowList.Add(drarovioRecord);
                        newObj = drarovioRecord;
                    }
                    break;

                case "Col":
                    _datatype = attributes.GetAttribute("dataType");
                    break;
                case "Dst":
                    this.DSTName = attributes.GetAttribute("name") ?? "";
                    break;
                case "Ent":
                    if (!isEmptyTag)
                    {
                        _entName = attributes.GetAttribute("name");
                        if (_entName != null)
                        {
                            // The key is added with an empty value so an Ent element without text
                            // still appears. A second Ent with the same name makes Dictionary.Add
                            // throw ArgumentException.
                            this.EntityValues.Add(_entName, "");
                        }
                    }
                    break;
            }
            _currentTag = tag;
            return newObj;
		}

        public override void ValueTag(string value)
		{
			// Null or empty text is skipped, so defaults such as an entity's empty value stay in
			// place.
			if (value != null && value.Length > 0)
			{
                switch (_currentTag)
                {
                    case "Ent":
                        if (_entName != null)
                        {
                            this.EntityValues[_entName] = value;
                        }
                        break;
                    case "Error":
                        Warnings.Add(value);
                        HasWarnings = true;
                        break;
                    case "Caution":
                        Cautions.Add(value);
                        HasCautions = true;
                        break;
                    case "Col":
                        // The column name is the element text, and its DataType is the attribute
                        // read at the most recent Col start tag.
                        DRAROVIODataColumn drarovioDataColumnNew = new DRAROVIODataColumn();
                        drarovioDataColumnNew.Name = value;
                        drarovioDataColumnNew.DataType = this._datatype;
                        ColumnList.Add(drarovioDataColumnNew);
                        break;
                }
            }
        }

        /// <summary>
        /// "Sales" with region=North gives "\"Sales\" [region='North']", the bracket form the
        /// DRAROVIODataSources.EntityValue pattern matches. An empty value is written as [name=''],
        /// which that pattern does not match.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            // With an empty DSTName the result still starts with two quotes and a space.
            sb.Append(String.Format("\"{0}\" ", DSTName));

            foreach (string s in EntityValues.Keys)
            {
                sb.Append(String.Format("[{0}='{1}']", s, EntityValues[s]));
            }
            return sb.ToString();
        }
    }
}
