using System;
using System.ComponentModel;
using System.Reflection;
using System.Xml.Serialization;
using log4net;

namespace JalriNia.Utility.Configuration
{
    /// <summary>
    /// Base of the XML-serialised configuration files shown in the dashboard's property grid.
    /// </summary>
    [Serializable]
    public abstract class AbstractConfigSection : INotifyPropertyChanged
    {
        protected static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        [field: NonSerialized]
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The file the section is loaded from and saved to; not part of the XML.
        /// </summary>
        [XmlIgnore]
        [Browsable(false)]
        public string FileName { get; set; }

        protected void NotifyPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null) PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
