/*
 * Maps a tenant's local settings to XML and reads and writes them in a per-tenant file. Load first
 * builds an instance from the tenant code only to resolve the file path, then deserializes the
 * file. It reassigns the tenant code afterwards because the deserializer creates its own instance
 * through the parameterless constructor. Save rewrites that same file in place. Unknown XML
 * elements and attributes are logged as warnings instead of failing the read.
 */
using JalriNia.Utility;
using JalriNia.Utility.Configuration;
using System;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace JalriNia.Settings
{
	/// <summary>
	/// The root element is named ConfigurationSettings, taken from XmlType since no XmlRoot is
	/// given.
	/// </summary>
	[Serializable]
	[XmlType("ConfigurationSettings")]
	[XmlInclude(typeof(FontTransReportConfigElement))]
	[XmlInclude(typeof(FontSizeConfigElement))]
	[XmlInclude(typeof(ThreadPoolConfigElement))]
	public class LocalConfigSection : AbstractConfigSection
	{
        /// <summary>
        /// Starts as "MASTER"; the file path is derived only when the setter sees a different code.
        /// </summary>
        [XmlIgnore]
        private string _TenantCd = "MASTER";
        protected internal  string TenantCd {
            get {
                return _TenantCd;
            }
            set {
                value = value.Trim();

                // The trimmed value is compared with the lowercased current code. For example,
                // current "MASTER" and value " Acme " compare "master" with "Acme"; they differ,
                // so the code becomes "Acme" and FileName is rebuilt. A null value throws at Trim.
                if (!_TenantCd.ToLower().Equals(value))
                {
                    _TenantCd = value;

                    // The file is always named JALVOROLocalConfiguration.xml inside the tenant's
                    // local root folder.
                    base.FileName = Path.Combine(ConfigurationHelper.GetLocalRootPath(value), "JALVOROLocalConfiguration.xml");
                }
            }
        }

		[XmlIgnore]
		private object _mutex = new object();

		public LocalConfigSection()
			: base()
		{ }

		public LocalConfigSection(string tenant)
			: this()
		{
			this.TenantCd = tenant;
		}

		[XmlIgnore]
		[TypeConverter(typeof(VersionConverter))]
		public Version Version { get; set; }

		/// <summary>
		/// The XML carries the version as a string attribute. The getter formats Version and the
		/// setter parses through ToVersion, so a file without the attribute leaves Version unset.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		[XmlAttribute("Version")]
		public string VersionString
		{
			get
			{
				return Version.ToString();
			}
			set
			{
				Version = value.ToVersion();
			}
		}

		/// <summary>
		/// XmlArray wraps the items in a ThreadPools container element, and each item is named
		/// ThreadPool by its XmlType.
		/// </summary>
		[XmlArray]
		public ThreadPoolConfigElement[] ThreadPools { get; set; }

		#region FTP Connection

		[XmlElement]
		public string FtpUserName { get; set; }

		[XmlElement]
		public string FtpPassword { get; set; }

		[XmlElement]
		public string FtpEncryptedPassword { get; set; }

		[XmlElement]
		public string FtpPassEncryptionKeyLocation { get; set; }

		[XmlElement]
		public string FtpHomeFolder { get; set; }

		#endregion

		[XmlElement]
		public string SFTPIdentityFile { get; set; }

		[XmlElement]
		public string DirectSavePath { get; set; }

		[XmlElement]
		public bool DoChartsAsImages { get; set; }

        [XmlElement]
        public bool DoNotCompressWordImages { get; set; }

		[XmlArray]
		public FontSizeConfigElement[] FontMap { get; set; }

		[XmlArray]
		public FontTransReportConfigElement[] FontTranslation { get; set; }

		public static LocalConfigSection Load(string tenant)
		{
			LocalConfigSection bcs = new LocalConfigSection(tenant);
			// FileMode.Open requires an existing file. A missing file throws here, outside the
			// try, so the catch below neither logs it nor wraps it.
			using (FileStream readFs = new FileStream(bcs.FileName, FileMode.Open))
			{
				try
				{
					XmlSerializer xser = new XmlSerializer(typeof(LocalConfigSection));
					xser.UnknownNode += new XmlNodeEventHandler(serializer_UnknownNode);
					xser.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);

					bcs = (LocalConfigSection)xser.Deserialize(readFs);
					// The deserialized object replaced the one used for the path lookup, so its
					// tenant code is set again here to restore FileName.
					bcs.TenantCd = tenant;

					log.Info(String.Format("[{0}] configuration file has been successfully loaded.", new object[] { bcs.FileName }));
					return bcs;
				}
				catch (Exception ex)
				{

					log.Error(String.Format("An exception occured while loaded the [{0}] configuration file.", new object[] { bcs.FileName }), ex);
					// Any deserialization failure is logged and rethrown as an IOException naming
					// the file, with the original exception kept as the inner exception.
					throw new IOException(String.Format("An exception occured while loaded the [{0}] configuration file.", new object[] { bcs.FileName }), ex);
				}
			}
		}

		public void Save()
		{
			lock (_mutex)
			{
				// FileMode.Truncate empties the existing file before writing and throws if the
				// file does not exist, so Save cannot create a new configuration file.
				using (FileStream writeFs = new FileStream(this.FileName, FileMode.Truncate, FileAccess.ReadWrite))
				{
					try
					{
						XmlSerializer xser = new XmlSerializer(typeof(LocalConfigSection));
						xser.UnknownNode += new XmlNodeEventHandler(serializer_UnknownNode);
						xser.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);

						XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
						// Mapping the empty prefix to the empty namespace stops the serializer
						// from emitting its default xsi and xsd namespace declarations on the root
						// element.
						namespaces.Add(String.Empty, String.Empty);

						xser.Serialize(writeFs, this, namespaces);
					}
					catch (Exception ex)
					{
						log.Error(String.Format("An exception occured while saving the [{0}] configuration file.", new object[] { this.FileName }), ex);
						throw new IOException(String.Format("An exception occured while saving the [{0}] configuration file.", new object[] { this.FileName }), ex);
					}
				}
			}
		}

		/// <summary>
		/// Both handlers only log, so unrecognized content is left out of the loaded object and is
		/// not written back by Save.
		/// </summary>
		private static void serializer_UnknownNode(object sender, XmlNodeEventArgs e)
		{
			log.Warn(String.Format("Unknown Node: [{0}] \t Value: {1}]", e.Name, e.Text));
		}

		private static void serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
		{
			XmlAttribute attr = e.Attr;
			log.Warn(String.Format("Unknown Node: [{0}] \t Value: {1}]", attr.Name, attr.Value));
		}
	}

	/// <summary>
	/// One pool entry: the id attribute holds a ThreadPoolEnum value, and ThreadPoolPriority
	/// children appear directly under the entry with no wrapper element.
	/// </summary>
	[Serializable]
	[XmlType("ThreadPool")]
	[XmlInclude(typeof(ThreadPoolPriorityConfigElement))]
	[XmlInclude(typeof(ThreadPoolEnum))]
	public class ThreadPoolConfigElement
	{
		public ThreadPoolConfigElement() { }
		[XmlAttribute("id")]
		public ThreadPoolEnum Id { get; set; }

		[XmlElement]
		public ThreadPoolPriorityConfigElement[] ThreadPoolPriority { get; set; }
	}

}
