/*
 * Holds the global application settings as one object that serves both an XmlSerializer and a
 * PropertyGrid-style editor. The XmlElement, XmlAttribute and XmlIgnore attributes decide the file
 * layout, while Category, DisplayName, Description, ReadOnly, TypeConverter and Editor only shape
 * how each setting is shown and edited. The constructor fixes the file path under
 * Config.Instance.ConfigPath, and every instance gets that path, including the one the serializer
 * creates. Load reads that file into a fresh instance, and Save overwrites the same file from the
 * current object under a per-instance lock. Unknown XML met while loading is logged through two
 * static handlers and then dropped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using JalriNia.Utility.Configuration;
using System.ComponentModel;
using JalriNia.Utility;
using System.Drawing.Design;
using System.Windows.Forms.Design;


namespace JalriNia.Settings
{
    /// <summary>
    /// This is an example of a typed configuration
    /// </summary>
    [XmlType("ConfigurationSettings")] 
    [XmlInclude(typeof(FontSizeConfigElement))]
    [XmlInclude(typeof(FontTransReportConfigElement))]  
    [XmlInclude(typeof(LanguageConfigElement))]
    [Serializable()]
    public class GlobalConfigSection : AbstractConfigSection
    {
        /// <summary>
        /// Syncronization for Load/Save
        /// </summary>
        [XmlIgnore]
        private object _mutex = new object();

        /// <summary>
        /// Create the new GlobalConfigSection and hardcode the file name it will be saved under
        /// </summary>
        public GlobalConfigSection()
        {
            // Every instance computes this same path, including each one XmlSerializer builds
            // through this constructor inside Load, so Config.Instance must be usable before any
            // instance is created; Load offers no way to read another path.
            this.FileName = Path.Combine(Config.Instance.ConfigPath, "JALVOROGlobalConfiguration.xml");
        }

        /*
         * ========================================
         * JALVOROGenerator
         * ========================================
         */

        /// <summary>
        /// The current version of the configuration file
        /// </summary>
        [Category("Information")]
        [DisplayName("Version")]
        [Description("The current version of the configuration file")]
        [ReadOnly(true)]
        [TypeConverter(typeof(VersionConverter))]
        [XmlIgnore]
        public Version Version { get; set; }

        /// <summary>
        /// The serialized version of the configuration file
        /// </summary>
        [XmlAttribute("Version")]
        [Browsable(false), EditorBrowsable(EditorBrowsableState.Never)]
        public string VersionString
        {
            // A null Version yields a null string, and XmlSerializer writes no attribute for a
            // null value, so the saved file then carries no Version attribute at all.
            get { return this.Version == null ? null : this.Version.ToString(); }
            // On load the attribute text comes in here and is converted by the ToVersion
            // extension; Version itself is XmlIgnore and reaches the XML only through this string
            // pair.
            set { this.Version = value.ToVersion(); }
        }

        /// <summary>
        /// Queue names are stored exactly as given; nothing in this class checks them or compares
        /// the in queue with the processing queue.
        /// </summary>
        [Category("MSMQ")]
        [DisplayName("In Queue Name")]
        [Description("This is the name of the MSMQ Queue receivin all requests")]
        [XmlElement]
        public string InQueueName { get; set; }


        [Category("MSMQ")]
        [DisplayName("Processing Queue Name")]
        [Description("This is the name of the MSMQ Queue stoing the request being currently processed.")]
        [XmlElement]
        public string ProcessingQueueName { get; set; }


        /// <summary>
        /// Hours are doubles, so fractions are allowed: 0.5 means 30 minutes and 36 means a day and
        /// a half.
        /// </summary>
        [Category("MSMQ")]
        [DisplayName("Message Expiry (In Hour)")]
        [Description("This is the Expiry time of the message expressed in hour unit.")]
        [XmlElement]
        public double ExpireMessageInHour { get; set; }


        [Category("MSMQ")]
        [DisplayName("Maximum Message (to Run)")]
        [Description("This is the maximum number of messages to be processed at once.")]
        [XmlElement]
        public int MaxMessageRun { get; set; }


        [Category("MSMQ")]
        [DisplayName("Run After (In Hour)")]
        [Description("This is the time expressed in hour when the messages must be processed.")]
        [XmlElement]
        public double RunAfterInHour { get; set; }


        /// <summary>
        /// The enum is written to the XML as its member name, and EnumConverter lets the grid offer
        /// the members as a drop-down list.
        /// </summary>
        [Category("Database")]
        [DisplayName("Driver")]
        [Description("The database type: ORACLE or MSSQL")]
        [TypeConverter(typeof(EnumConverter))]
        [XmlElement]
        public DatabaseTypeEnum DRAROVIODbType { get; set; }

        [Category("Database")]
        [DisplayName("Data source")]
        [Description("The database source name")]
        [XmlElement]
        public string DRAROVIODbDataSource { get; set; }

        [Category("Database")]
        [DisplayName("User ID")]
        [Description("The database user ID")]
        [XmlElement]
        public string DRAROVIODbUserID { get; set; }


        /// <summary>
        /// Both the plain and the encrypted password are ordinary elements, so Save writes whatever
        /// each one holds into the file as text.
        /// </summary>
        [Category("Database")]
        [DisplayName("Password")]
        [Description("the database user's password")]
        [XmlElement]
        public string DRAROVIODbPassword { get; set; }

        [Category("Database")]
        [DisplayName("Encrypted Password")]
        [Description("The database user's encrypted password")]
        [XmlElement]
        public string DRAROVIODbEncryptedPassword { get; set; }

        /// <summary>
        /// FileNameEditor only gives the grid a file-picker dialog; the value kept and saved is
        /// just the path string, and this class does not check that the file exists.
        /// </summary>
        [Category("Database")]
        [DisplayName("Encryption Key")]
        [Description("The full filename path of the Encryption key.")]
        [XmlElement]
        [Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public string DRAROVIODbEncryptionKeyLocation { get; set; }

        /// <summary>
        /// Min and max pool sizes are independent ints; this class enforces neither min &lt;= max
        /// nor any range on either value.
        /// </summary>
        [Category("Database")]
        [DisplayName("Min PoolSize")]
        [Description("The database minimum poolsize")]
        [XmlElement]
        public int DRAROVIODbMinPoolSize { get; set; }

        [Category("Database")]
        [DisplayName("Max PoolSize")]
        [Description("The database maximum poolsize")]
        [XmlElement]
        public int DRAROVIODbMaxPoolSize { get; set; }

        [Category("Database")]
        [DisplayName("Connection Lifetime")]
        [Description("The database connection lifetime")]
        [XmlElement]
        public int DRAROVIODbConnectionLifetime { get; set; }

        
        [Category("FTP Server")]
        [DisplayName("HostName")]
        [Description("The FTP hostname")]
        [XmlElement]
        public string FtpHostName { get; set; }

        /// <summary>
        /// The port is kept as text and StringConverter lets the grid edit it freely, so a
        /// non-numeric value is stored and saved unchanged.
        /// </summary>
        [Category("FTP Server")]
        [DisplayName("Port")]
        [Description("The FTP port number to connect to.")]
        [TypeConverter(typeof(StringConverter))]
        [XmlElement]
        public string FtpPortNumber { get; set; }


        /// <summary>
        /// These three flags have no XmlElement attribute, yet as public read/write properties
        /// XmlSerializer still writes and reads them as elements named after the property.
        /// </summary>
        [Category("FTP Server")]
        [DisplayName("SFTP")]
        [Description("Flag indicating if we shouldSecure FTP protocoal.")]
        [TypeConverter(typeof(BooleanConverter))] 
        public bool UseSFTP { get; set; }


        [Category("FTP Server")]
        [DisplayName("SSO")]
        [Description("Flag indicating if we should us SSO security protocol.")]
        [TypeConverter(typeof(BooleanConverter))]
        public bool UseSSO { get; set; }

        [Category("FTP Server")]
        [DisplayName("Bypass HTTP Proxy")]
        [Description("Flag indicating if we should bypass the HTTP proxy.")]
        [TypeConverter(typeof(BooleanConverter))]
        public bool BypassHTTPProxy { get; set; }

        /// <summary>
        /// Each folder setting is a plain string that may hold a local path or a URI; this class
        /// neither normalises nor checks it.
        /// </summary>
        [Category("Ressource Folders")]
        [DisplayName("Image")]
        [Description("This is the DRAROVIO Image's Path|URI")]
        [XmlElement]
        public string ImageFolderPath { get; set; }

        [Category("Ressource Folders")]
        [DisplayName("Bullet")]
        [Description("This is the DRAROVIO Bullet's Path|URI")]
        [XmlElement]
        public string BulletFolderPath { get; set; }

        [Category("Ressource Folders")]
        [DisplayName("RawData")]
        [Description("This is the DRAROVIO RawData's Path|URI")]
        [XmlElement]
        public string RawDataFolderPath { get; set; }

        [Category("Ressource Folders")]
        [DisplayName("Template")]
        [Description("This is the DRAROVIO Template's Path|URI")]
        [XmlElement]
        public string TemplateFolderPath { get; set; }

        [Category("Ressource Folders")]
        [DisplayName("Generated Report")]
        [Description("This is the DRAROVIO Generated report's Path|URI ")]
        [XmlElement]
        public string GeneratedReportFolderPath { get; set; }
        
        [Category("MS Office")]
        [DisplayName("Idle Timeout (Secs)")]
        [Description("OfficeIdleTimeoutSecs is the time an app stays open after use.  This means it can be reused in that time. -1 means close immediately otherwise clean up by a poller")]
        [XmlElement]
        public int OfficeIdleTimeoutSecs { get; set; }
        
        [Category("MS Office")]
        [DisplayName("Use Count")]
        [Description("OfficeUseCount is the number of times an Office app can be (re)used before being closed. -1 means infinite until it timesout.")]
        [XmlElement]
        public int OfficeUseCount { get; set; }
        
        [Category("MS Office")]
        [DisplayName("Convert Excel NumberFormats")]
        [Description("Flag that indicate if Excel should convert the NumberFormats.")]
        [XmlElement]
        [TypeConverter(typeof(BooleanConverter))]
        public bool ConvertExcelNumberFormats { get; set; }

        /// <summary>
        /// Unlike its neighbours this bool has no BooleanConverter attribute; the grid then falls
        /// back to the converter registered for bool, which is also BooleanConverter, so editing
        /// behaves the same.
        /// </summary>
        [Category("MS Office")]
        [DisplayName("Force Word Close")]
        [Description("Flag indicating if we should force to close Word instance after it is not needed rather than keep it alive for another report.")]
        [XmlElement]
        public bool ForceWordClose { get; set; }

        [Category("MS Office")]
        [DisplayName("Use Alternate PPT Grids")]
        [Description("Flag indicating if the rendering of grid, when the output format is powerpoint, should use an alternate rendering method.")]
        [XmlElement]
        [TypeConverter(typeof(BooleanConverter))]
        public bool UseAltPPTGrids { get; set; }

        [Category("MS Office")]
        [DisplayName("Use Alternate PPT Imports")]
        [Description("Flag indicating if the powerpoint import should use an alternate method")]
        [XmlElement]
        [TypeConverter(typeof(BooleanConverter))]
        public bool UseAltPPTImports { get; set; }

        [Category("MS Office")]
        [DisplayName("Use Alternate PDF conversion")]
        [Description("Flag indicating if the PDF conversion should use an alternate method")]
        [XmlElement]
        [TypeConverter(typeof(BooleanConverter))]
        public bool UseAltPDFConv { get; set; }

        /// <summary>
        /// The RGB value is kept as a string; this class does not parse or validate it.
        /// </summary>
        [Category("MS Office")]
        [DisplayName("Thumbnail Green Screen RGB")]
        [Description("The RBG value for the Thumbnail Green Screen")]
        [XmlElement]
        public string ThumbnailGreenScreenRGB { get; set; }

        [Category("MS Office")]
        [DisplayName("Use Picture Resolution")]
        [Description("Due to a bug in v3.9.x and pior, images in Text and Grid component had their resolution ignored. Activate this option to apply image resolution (when dimension are set in pixel)")]
        [XmlElement]
        [TypeConverter(typeof(BooleanConverter))]
        public bool UsePictureResolution { get; set; }


        [Category("Services")]
        [TypeConverter(typeof(BooleanConverter))]
        [DisplayName("Check if Running")]
        [Description("Flag indicating if the rendeing engine shall check for the services.")]
        [XmlElement]
        public bool CheckServiceRunning { get; set; }
        
        [Category("Services")]
        [TypeConverter(typeof(BooleanConverter))]
        [DisplayName("Use Restart Monitor")]
        [Description("Flag indicating if the Monitor service shall be used or not.")]
        [XmlElement]
        public bool UseRestartMonitor { get; set; }
        
        /// <summary>
        /// Minutes are a plain int, so zero or negative values are accepted and saved as they are.
        /// </summary>
        [Category("Services")]
        [DisplayName("Monitor Inactivity Timeout (Mins)")]
        [Description("Express the Monitor Inactivity timeout in minutes.")]
        [XmlElement]
        public int MonitorInactivityTimeoutMins { get; set; }
        
        [Category("Services")]
        [DisplayName("JALVORORestart File")]
        [Description("Name of the batch file handling the restart of the JALVORO services.")]
        [XmlElement]
        [Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        public string JALVORORestartFile { get; set; }

        [Category("Debugging")]
        [DisplayName("Debug")]
        [Description("For debug only. Activate the debugging options o the JALVORO rendering engine and the Dashboard.")]
        [TypeConverter(typeof(BooleanConverter))]
        [XmlElement]
        public bool IsDebug { get; set; }

        [Category("Debugging")]
        [DisplayName("DRAROVIO Local Port")]
        [Description("For debug only. This is the port number of the local DRAROVIO instance.")]
        [XmlElement]
        public int DRAROVIOLocalPort { get; set; }

        [Category("Debugging")]
        [DisplayName("DRAROVIO Local Active")]
        [Description("For debug only. This will inform to dynamically rewrite all URL contained in the XMLData and XMLStyle to use the local instance of DRAROVIO.")]
        [TypeConverter(typeof(BooleanConverter))]
        [XmlElement]
        public bool DRAROVIOLocalActive { get; set; }

        [Category("Output")]
        [DisplayName("Validate OpenXML")]
        [Description("Flag indicating if the OpenXML file must be validated or not.")]
        [TypeConverter(typeof(BooleanConverter))]
        [XmlElement]
        public bool ValidateOpenXML { get; set; }

        [Category("Output")]
        [DisplayName("Create Output XML Files")]
        [Description("Flag indicating if the XMLData and XMLStyle files are generated. This is usefull for debug.")]
        [TypeConverter(typeof(BooleanConverter))]
        [XmlElement]
        public bool CreateOutputXMLFiles { get; set; }

        /// <summary>
        /// Retention counts are whole days with no range check; this class only stores and saves
        /// the value.
        /// </summary>
        [Category("Output")]
        [DisplayName("Output Retention Days")]
        [Description("Number of days to keep the report outputs before the cleanup monitor delete them.")]
        [XmlElement]
        public int OutputRetentionDays { get; set; }

        [Category("Output")]
        [DisplayName("Generated Report Retention Days")]
        [Description("Number of days to keep the generated reports before the cleanup monitor delete them.")]
        [XmlElement]
        public int GeneratedReportRetentionDays { get; set; }
        
        [Category("Tenancies")]
        [DisplayName("Authorized Tenants")]
        [Description("List of authoized tenants.")]
        [XmlElement]
        [TypeConverter(typeof(ArrayConverter))] 
        public string JALVOROTenancies { get; set; }
        
        [Category("Legacy")]
        [DisplayName("Use Legacy")]
        [Description("Uses the Legacy JALVORO settings.")]
        [XmlElement]
        [TypeConverter(typeof(BooleanConverter))]
        public bool UseJALVOROLegacySettings { get; set; }
        
        [Category("Legacy")]
        [DisplayName("Use WMF For EPS")]
        [Description("Uses WMF format instead of EPS.")]
        [XmlElement]
        [TypeConverter(typeof(BooleanConverter))]
        public bool UseWMFForEPSFiles { get; set; }
      
        /// <summary>
        /// XmlArray writes a LanguageSettings wrapper element with one child per array item, and on
        /// load the array is rebuilt from those children; a null array writes no element.
        /// ExpandableObjectConverter lets the grid unfold the array.
        /// </summary>
        [Category("Language")]
        [DisplayName("Number Format")]
        [Description("List the number formating settings per language.")]
        [XmlArray]
        [TypeConverter(typeof(ExpandableObjectConverter))]
        public LanguageConfigElement[] LanguageSettings { get; set; }


        #region // XML Serialisation Helpers

        /// <summary>
        /// Load the specified config file using XML serialisation
        /// </summary>
        /// <returns></returns>
        public static GlobalConfigSection Load()
        {
            // This instance exists only so the constructor can compute FileName; it is replaced by
            // the deserialized object, but the catch still uses it to name the file in the
            // message.
            GlobalConfigSection config = new GlobalConfigSection();

            // FileMode.Open throws when the file is missing, and because this constructor runs
            // before the try, that exception reaches the caller unlogged and not wrapped in
            // IOException.
            using (FileStream inStream = new FileStream(config.FileName, FileMode.Open))
            {
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(GlobalConfigSection));
                    // These handlers let the load succeed while recording any element or attribute
                    // that matches no member of this class.
                    serializer.UnknownNode += new XmlNodeEventHandler(serializer_UnknownNode);
                    serializer.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);
                    // The deserializer creates its result through the public constructor, so the
                    // returned object gets the same FileName before being filled from the XML;
                    // settings absent from the file keep their C# defaults of null, 0 or false.
                    config = (GlobalConfigSection)serializer.Deserialize(inStream);
                    log.Info(string.Format("[{0}] configuration file has been successfully loaded.", config.FileName));
                    return config;
                }
                catch (Exception ex)
                {
                    string msg = string.Format("An exception occured while loaded the [{0}] configuration file.", config.FileName);
                    log.Error(msg, ex);
                    // Any failure inside the try, such as malformed XML, is logged and rethrown as
                    // an IOException that names the file and keeps the original as its inner
                    // exception.
                    throw new IOException(msg, ex);
                }
                finally
                {
                   inStream.Close();
                }
            }
        }

        /// <summary>
        /// Save the current config using XML serialisation
        /// </summary>
        public void Save()
        {
            // only allow one save at a time incase we have background processes also trying to save fiddling with config at runtime
            lock (_mutex)
            {
                //tehnically an overwrite NOT a save
                using (FileStream outStream = new FileStream(this.FileName, FileMode.Truncate, FileAccess.ReadWrite))
                {
                    // FileMode.Truncate needs an existing file and empties it on open, before
                    // serialization starts. A missing file throws from the constructor above,
                    // outside the try. If Serialize then fails, the file is left empty or only
                    // partly written.
                    try
                    {
                        // The lock object is per instance, so it orders Save calls made on this
                        // object only; saves through two separate instances are not ordered
                        // against each other.
                        XmlSerializer serializer = new XmlSerializer(typeof(GlobalConfigSection));
                        serializer.UnknownNode += new XmlNodeEventHandler(serializer_UnknownNode);
                        serializer.UnknownAttribute += new XmlAttributeEventHandler(serializer_UnknownAttribute);

                        //remove default namespaces
                        XmlSerializerNamespaces ns = new XmlSerializerNamespaces();
                        // Registering an empty prefix for the empty namespace stops the serializer
                        // from emitting the xmlns:xsi and xmlns:xsd declarations on the root
                        // element.
                        ns.Add(String.Empty, String.Empty);
                        serializer.Serialize(outStream, this, ns);
                    }
                    catch (Exception ex)
                    {
                        string msg = string.Format("An exception occured while saving the [{0}] configuration file.", this.FileName);
                        log.Error(msg, ex);
                        // As in Load, the failure is logged and rethrown as an IOException that
                        // names the file, with the original as inner exception.
                        throw new IOException(msg, ex);
                    }
                    finally
                    {
                        outStream.Close();
                    }
                }
            }
        }

        /// <summary>
        /// This handler only logs; deserialization continues and the node's content is kept
        /// nowhere, so a later Save writes the file without it.
        /// </summary>
        static void serializer_UnknownNode(object sender, XmlNodeEventArgs e)
        {
            log.Warn(string.Format("Unknown Node: [{0}] \t Value: {1}]", e.Name, e.Text));
        }

        /// <summary>
        /// Unknown attributes are handled the same way: the name and value are logged, and the
        /// attribute is then missing from the loaded object and from any later Save.
        /// </summary>
        static void serializer_UnknownAttribute(object sender, XmlAttributeEventArgs e)
        {
           System.Xml.XmlAttribute attr = e.Attr;
           log.Warn(string.Format("Unknown Node: [{0}] \t Value: {1}]", attr.Name, attr.Value));
        }

        #endregion // Serialisation helpers

    }
}
