/*
 * Exposes the dashboard's persisted options as properties that a Windows Forms property grid can
 * show and edit, using the category, display name, editor and converter attributes on each. The
 * constructor opens the .config file that sits beside the calling assembly. It stores that file
 * and its appSettings section in the static AppConfig and AppSetting members reached through this
 * type, so every instance works on the same configuration. Most getters re-read their key through
 * GetSettingOrSetDefault and parse the text. Most setters compare with that fresh value, write
 * through SetSettingValueOrDefault and raise NotifyPropertyChanged. FirstRun alone also saves the
 * file and refreshes the appSettings section.
 */
using System;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Drawing.Design;
using System.ComponentModel;
using JalriNia.Utility.Configuration;
using JalriNia.Utility.ComponentModel;
using log4net;
using log4net.Core;
using System.Configuration;
using System.Reflection;
using System.Security.Permissions;
using log4net.Appender;

namespace JalriNia.Settings
{

    /// <summary>
    /// Class which implement how to manage, save and read settings when creating a desktop
    /// application based on Windows Form
    /// 
    /// Note : The Section names needs to match with the configSection name in the app.config file
    /// </summary>
    public class DashboardSettings : AbstractAppSettings, IDisposable
    {
        #region Private attributes

        /// <summary>
        /// Keys under which each option is stored in appSettings; renaming one leaves values
        /// already saved under the old key unread.
        /// </summary>
        private const string JALVOROConfigPathKey = @"JALVOROConfigPath";
        private const string JALVOROLogWatcherKey = @"JALVOROLogWatcher";
        private const string JALVOROLogLevelKey = @"JALVOROLogLevel";
        private const string MSMQRefreshRateKey = @"MSMQRefreshRate";
        private const string FirstRunKey = @"FirstRunKey";

        /// <summary>
        /// Backing fields hold the last value a getter read from storage, except _ContextMenu,
        /// which is the only copy of its value.
        /// </summary>
        private int _MSMQRefreshRate = -1;
        private string _JALVOROConfigPath;
        private bool _JALVOROLogWatcher;
        private Level _JALVOROLogLevel;
        private DashboardContextMenuEnum _ContextMenu;
        /// <summary>
        /// Guards the body of Dispose(bool) so its cleanup runs once however often Dispose is
        /// called.
        /// </summary>
        private bool disposed;

        #endregion

        #region Constructor / Destructor

        /// <summary>
        /// Constructor
        /// </summary>
        public DashboardSettings()
        {
            // The config path is the calling assembly's location plus ".config", e.g.
            // C:\app\Dash.exe becomes C:\app\Dash.exe.config; GetCallingAssembly is the assembly
            // whose code invoked this constructor.
            DashboardSettings.AppConfig = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap() { ExeConfigFilename = Assembly.GetCallingAssembly().Location + ".config" }, ConfigurationUserLevel.None);
            // The cast means the "appSettings" section must be an AppSettingsSection; the static
            // assignment replaces whatever an earlier instance loaded.
            DashboardSettings.AppSetting = (AppSettingsSection)DashboardSettings.AppConfig.GetSection("appSettings");
            log.Info("Loading application settings.");
        }


        /// <summary>
        /// Dispose of the dashboard settings instance.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // A second call skips this block but still reaches base.Dispose below.
            if (!this.disposed)
            {
                // If disposing equals true, dispose all managed 
                // and unmanaged resources.
                if (disposing)
                {
                    log.Debug("Cleanup <whatever need to be cleaned up> resources.");
                }

                // Note disposing has been done.
                disposed = true;

            }
            // Called on every Dispose, so the base class handles its own repeated calls.
            base.Dispose(disposing);
        }

        #endregion

        #region Public properties

        /// <summary>
        /// Get / Set MSMQ refresh rate for the JALVORO tray binding
        /// </summary>
        [Category("Dashboard")]
        [DisplayName("Refresh rate")]
        [Description("Set the time in second between each call to MSMQ message count.")]
        [TypeConverter(typeof(NumericUpDownTypeConverter))]
        [MinMax(0, 32)]
        [Editor(typeof(NumericUpDownTypeEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public int MSMQLRefreshRate
        {
            get
            {
                // With nothing stored the default "-1" parses to -1; int.Parse throws
                // FormatException for text such as "5s" and OverflowException beyond the int
                // range.
                _MSMQRefreshRate = int.Parse(base.GetSettingOrSetDefault(MSMQRefreshRateKey, "-1"));
                return _MSMQRefreshRate;
            }
            set
            {
                // Change detection compares against the stored value. MinMax
                // bounds only the editor, and this setter stores any integer.
                if (!MSMQLRefreshRate.Equals(value))
                {
                    // Stores the decimal text, e.g. 15 becomes "15", which the getter parses back.
                    base.SetSettingValueOrDefault(MSMQRefreshRateKey, value.ToString(), "-1");
                    // GetCurrentMethod runs inside the setter, so the name passed is the
                    // accessor's, "set_MSMQLRefreshRate", not the property name; listeners see
                    // that string.
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Get / Set the JALVORO configuration path
        /// </summary>
        [Category("JALVORO")]
        [DisplayName("Configuration folder")]
        [Description("Provides the full path to the directoy where the JALVORO configuration files are located")]
        [Editor(typeof(FolderNameEditor), typeof(System.Drawing.Design.UITypeEditor))]
        public string JALVOROConfigPath
        {
            get
            {
                // An empty string is both the default and what the getter returns before a path is
                // stored.
                _JALVOROConfigPath = base.GetSettingOrSetDefault(JALVOROConfigPathKey, "");
                return _JALVOROConfigPath;
            }
            set
            {
                // string.Equals is ordinal and null-safe, so null and "" count as different and a
                // change between them is written.
                if (!string.Equals(JALVOROConfigPath, value))
                {
                    base.SetSettingValueOrDefault(JALVOROConfigPathKey, value, "");
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Get / Set the log watcher for the JALVORO
        /// </summary>
        [Category("JALVORO")]
        [DisplayName("Log watcher")]
        [Description("Activate or not the log watcher. This will [listen] to the JALVORO log system")]
        [DefaultValue(false)]
        public bool JALVOROLogWatcher
        {
            get
            {
                // bool.Parse accepts "True" or "False" in any case; any other stored text throws
                // FormatException.
                _JALVOROLogWatcher = bool.Parse(base.GetSettingOrSetDefault(JALVOROLogWatcherKey, bool.FalseString));
                return _JALVOROLogWatcher;
            }
            set
            {
                if (!JALVOROLogWatcher.Equals(value))
                {
                    // Writes bool.TrueString or bool.FalseString so the getter's bool.Parse reads
                    // it back.
                    base.SetSettingValueOrDefault(JALVOROLogWatcherKey, ((value) ? bool.TrueString : bool.FalseString), bool.FalseString);
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Lists and converts log4net levels by name for the property grid.
        /// </summary>
        private class LevelTypeConverter : TypeConverter
        {
            /// <summary>
            /// Exclusive standard values make the grid offer a drop-down that accepts only the
            /// listed levels.
            /// </summary>
            public override bool GetStandardValuesSupported(ITypeDescriptorContext context) { return true; }
            public override bool GetStandardValuesExclusive(ITypeDescriptorContext context) { return true; }
            public override StandardValuesCollection GetStandardValues(ITypeDescriptorContext context)
            {
                // Lists every level in the default repository's LevelMap, including custom levels
                // added to it.
                return new StandardValuesCollection(LogManager.GetRepository().LevelMap.AllLevels);
            }
            public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
            {
                return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
            }
            public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
            {
                string name = value as string;
                // Strings are resolved by level name in the default repository; other source types
                // go to the base converter.
                return (name != null) ? LogManager.GetRepository().LevelMap[name] : base.ConvertFrom(context, culture, value);
            }
            public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destinationType)
            {
                Level level = value as Level;
                // Shows a level by its Name, e.g. Level.Warn as "WARN".
                return (destinationType == typeof(string) && level != null) ? level.Name : base.ConvertTo(context, culture, value, destinationType);
            }
        }

        /// <summary>
        /// Get / Set the Log Level Used by the Log Watcher
        /// </summary>
        [Category("JALVORO")]
        [DisplayName("Log Level")]
        [Description("Set the Logging Level being used by the Log Watcher")]
        [TypeConverter(typeof(LevelTypeConverter))]
        public Level JALVOROLogLevel
        {
            get
            {
                // The stored text is a level name, "INFO" by default, resolved through the
                // LevelMap of the repository behind this class's logger.
                _JALVOROLogLevel = log.Logger.Repository.LevelMap[base.GetSettingOrSetDefault(JALVOROLogLevelKey, Level.Info.Name)];
                return _JALVOROLogLevel;
            }
            set
            {
                // object.Equals tolerates null on either side when comparing with the freshly read
                // level.
                if (!object.Equals(JALVOROLogLevel, value))
                {
                    // Only the level's Name is stored, so the getter can look it up again.
                    base.SetSettingValueOrDefault(JALVOROLogLevelKey, value.Name, Level.Info.Name);
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Get / Set the "Context menu" usage of the dashboard
        /// </summary>
        [Category("Dashboard")]
        [DisplayName("Context Menu")]
        [TypeConverter(typeof(EnumConverter))]
        [Description("Define how the riht-click should display the selected view's associated commands")]
        public DashboardContextMenuEnum ContextMenu
        {
            // This value lives only in the field and is not written to appSettings, so each new
            // instance starts at the enum's zero value.
            get { return _ContextMenu; }
            set
            {
                // Compares with the field, not with storage, unlike the other setters here.
                if (!_ContextMenu.Equals(value))
                {
                    _ContextMenu = value;
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }

        /// <summary>
        /// Get / Set the first run -> will be set to false once the configuration has been opened
        /// </summary>
        [Browsable(false)]
        [DefaultValue(false)]
        public bool FirstRun
        {
            // Defaults to TrueString, so FirstRun reads true until a value is stored under
            // FirstRunKey.
            get { return bool.Parse(base.GetSettingOrSetDefault(FirstRunKey, bool.TrueString)); }
            set
            {
                // Stores bool.FalseString with bool.TrueString passed as the default.
                base.SetSettingValueOrDefault(FirstRunKey, bool.FalseString, bool.TrueString);
                // This setter calls AppConfig.Save itself; forceSaveAll true writes the section
                // even if it is not marked modified.
                AppConfig.Save(ConfigurationSaveMode.Minimal,true);
                // Makes ConfigurationManager.AppSettings re-read the section from disk on its next
                // access instead of using its cached copy.
                ConfigurationManager.RefreshSection("appSettings");
                
            }
        }

        #endregion
    }
}
