/*
 * Describes one group of log files, made of a folder, a list of file names and a watcher switch,
 * stored in appSettings under keys that begin with the instance's KeyPrefix. Several instances
 * with different prefixes can therefore share one configuration. Each getter re-reads its key with
 * a constructor-supplied default and caches the result in a backing field. Each setter compares
 * with that field, writes through SetSettingValueOrDefault and raises NotifyPropertyChanged. The
 * file list is kept as a single comma-joined string.
 */
using System;
using System.Linq;
using JalriNia.Utility.Configuration;
using System.ComponentModel;
using System.Windows.Forms.Design;
using System.Windows.Forms;
using System.Drawing.Design;
using System.Reflection;

namespace JalriNia.Settings
{
    public class LogFileSetting : AbstractAppSettings
    {
        #region Path
        private const string _PathKey = @"LogPath";
        private string PathKey
        {
            // Prefix plus key, e.g. prefix "Svc" gives "SvcLogPath".
            get { return base.KeyPrefix + _PathKey; }
        }
        private string _Path = "";

        [Browsable(false)]
        public string DefaultPath { get; set; }

        [Description("Provides the full path to the directoy where the log files are located")]
        [DisplayName("Location")]
        [Editor(typeof(FolderNameEditor), typeof(UITypeEditor))]
        public string Path
        {
            get
            {
                // The assignment refreshes the cache that the setter compares against.
                return _Path = base.GetSettingOrSetDefault<string>(PathKey, DefaultPath);
            }
            set
            {
                // _Path starts as "", so Equals is never called on null; it compares with the last
                // value read or set.
                if (!_Path.Equals(value))
                {
                    _Path = value;
                    base.SetSettingValueOrDefault<string>(PathKey, value, DefaultPath);
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }
        #endregion

        #region Files
        private const string _FilesKey = @"LogFiles";
        private string FilesKey
        {
            get { return base.KeyPrefix + _FilesKey; }
        }
        private string[] _Files = null;

        [Browsable(false)]
        public string[] DefaultFiles { get; set; }

        [Description("Provides the full list of log files")]
        [DisplayName("Files")]
        public string[] Files
        {
            get
            {
                // Defaults {"a.log","b.log"} join to "a.log,b.log" and split back into two names;
                // empty text splits into one empty entry, and names containing commas split apart.
                string [] values = base.GetSettingOrSetDefault<string>(FilesKey, String.Join(",", DefaultFiles ?? new string[0])).Split(',');
                _Files = values;
                return values;
            }
            set
            {
                if (_Files == null || !_Files.Equals(value))
                {
                    _Files = value;
                    // Joined with commas so the getter's Split restores the array.
                    base.SetSettingValueOrDefault<string>(FilesKey, String.Join(",", _Files), "");
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }
        #endregion

        #region Watcher
        private const string _WatcherKey = @"LogWatcher";
        private string WatcherKey
        {
            get { return base.KeyPrefix + _WatcherKey; }
        }

        private bool _Watcher;

        [Browsable(false)]
        public bool DefaultWatcher { get; set; }

        [Description("Activate or not the log watcher. This will [listen] to the JALVORO log system")]
        [DisplayName("Log watcher")]
        [DefaultValue(false)]
        public bool Watcher
        {
            get
            {
                // The default text follows DefaultWatcher; bool.Parse throws on anything other
                // than True or False.
                this._Watcher = bool.Parse(base.GetSettingOrSetDefault(WatcherKey, DefaultWatcher ? bool.TrueString : bool.FalseString));
                return _Watcher;
            }
            set
            {
                if (!_Watcher.Equals(value))
                {
                    _Watcher = value;
                    base.SetSettingValueOrDefault(WatcherKey, ((value) ? bool.TrueString : bool.FalseString), bool.FalseString);
                    base.NotifyPropertyChanged(MethodInfo.GetCurrentMethod().Name);
                }
            }
        }
        #endregion

        #region Constructor
        public LogFileSetting( string keyPrefix, bool defaultWatcher, string[] defaultFiles, string defaultPath)
        {
            // KeyPrefix is set first because every key property depends on it.
            this.KeyPrefix = keyPrefix;
            this.DefaultFiles = defaultFiles;
            this.DefaultPath = defaultPath;
            this.DefaultWatcher = defaultWatcher;
        }

        /// <summary>
        /// Short form: watcher off, no default files and an empty default path.
        /// </summary>
        public LogFileSetting( string keyPrefix)
            : this( keyPrefix, false, null, string.Empty) { }
        #endregion
    }
}
