using System;
using System.ComponentModel;
using System.Configuration;
using System.Reflection;
using log4net;

namespace JalriNia.Utility.Configuration
{
    /// <summary>
    /// Base of settings kept in an application's .config appSettings. The subclass opens the file
    /// into AppConfig/AppSetting; values are read and written there and saved on Dispose.
    /// </summary>
    public abstract class AbstractAppSettings : INotifyPropertyChanged, IDisposable
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static System.Configuration.Configuration AppConfig { get; set; }
        public static AppSettingsSection AppSetting { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Put before every key, so that several instances can share one appSettings section.
        /// </summary>
        [Browsable(false)]
        public string KeyPrefix { get; set; }

        /// <summary>
        /// The stored value of key; when the key is missing, the default is stored and returned.
        /// </summary>
        protected T GetSettingOrSetDefault<T>(string key, T defaultValue)
        {
            KeyValueConfigurationElement setting = AppSetting.Settings[key];
            if (setting == null)
            {
                AppSetting.Settings.Add(key, Convert.ToString(defaultValue));
                return defaultValue;
            }
            return (T)Convert.ChangeType(setting.Value, typeof(T));
        }

        /// <summary>
        /// Stores value under key, or the default when value is null.
        /// </summary>
        protected void SetSettingValueOrDefault<T>(string key, T value, T defaultValue)
        {
            string text = Convert.ToString(value == null ? defaultValue : value);
            if (AppSetting.Settings[key] == null) AppSetting.Settings.Add(key, text); else AppSetting.Settings[key].Value = text;
        }

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Saves the settings to the .config file (in full: Mono's Modified and Minimal modes drop an
        /// appSettings section that did not change).
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing && AppConfig != null) AppConfig.Save(ConfigurationSaveMode.Full);
        }
    }
}
