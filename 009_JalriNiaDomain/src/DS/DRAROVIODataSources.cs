using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using JalriNia.Domain.RD;
using JalriNia.Utility;
using System.Text.RegularExpressions;
using log4net;
using System.Reflection;


namespace JalriNia.Domain.DS
{
    /// <summary>
    /// Root of the data XML, holding one DRAROVIODataSource per non-empty Data element.
    /// </summary>
    [Serializable]
    public class DRAROVIODataSources : RDObject
    {
		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

		#region Properties

		private const string TOP_TAG = "DRAROVIODataXML";
		public List<DRAROVIODataSource> DataSourceList { get; set; }
        public string EntityValues { get; set; }
		// Entity to check for empty data row conditions. NULL value will not remove rows.
		private Dictionary<string, string> _entityValues { get; set; }
		#endregion


		public DRAROVIODataSources(RDObject parent) : base(parent, TOP_TAG)
		{
			DataSourceList = new List<DRAROVIODataSource>();
		}

		#region RD file

		public override RDObject StartTag(string tag, bool isEmptyTag, Dictionary<string, String> attributes)
		{
			RDObject newObj = this;

			switch (tag)
			{
				case "Data":
					if (!isEmptyTag)
					{
						DRAROVIODataSource drarovioDataSource = new DRAROVIODataSource(this, attributes.GetAttribute("compid"), attributes.GetAttribute("warnings"));
						DataSourceList.Add(drarovioDataSource);
						newObj = drarovioDataSource;
					}
					break;
			}
			_currentTag = tag;
			return newObj;
		}

		public override void ValueTag(string value)
		{
			if (value != null && value.Length > 0)
			{
				switch (_currentTag)
				{
					case "EntityValues":
						EntityValues = value;
						break;

				}
			}
		}

		// Get an Entity value for condition checking if data matches these values.
		// Parse .rd file Entity values and sore in a dictionary.
		public string EntityValue(string entityName)
		{
			string entityValue = null;

			// The dictionary is built on the first call only; later changes to EntityValues are
			// not picked up.
			if (_entityValues == null)
			{
				_entityValues = new Dictionary<string, string>();

				if (EntityValues != null && EntityValues != "")
				{
					// Matches [name='value'] pairs, e.g. "[Region='North']" stores region → North.
					// Names are trimmed and lower-cased and values trimmed. A value cannot be
					// empty or contain a quote.
					Regex r = new Regex(@"\[([^=]+)\=\'([^']+)\'\]{1}?");

					try
					{
						MatchCollection mc = r.Matches(EntityValues);

						foreach (Match m in mc)
						{
							if (m.Groups.Count == 3)
							{
								_entityValues.Add(m.Groups[1].Value.Trim().ToLower(), m.Groups[2].Value.Trim());
							}
						}

					}
					catch (Exception ex)
					{
						// A repeated name throws in Add, and the pairs stored before it are kept.
						log.Warn("Could not parse entity values:" + EntityValues + " : " + ex.Message);
					}
				}
			}

			// The name is compared as given, so only lower-case names can match. Unknown names
			// return null.
			if (_entityValues.ContainsKey(entityName))
			{
				entityValue = _entityValues[entityName];
			}

			return entityValue;
		}
		#endregion

	}
}
