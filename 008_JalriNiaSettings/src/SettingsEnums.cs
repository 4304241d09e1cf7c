/*
 * Declares constants and XML-serializable enumerations for the settings code. XmlSerializer writes
 * and reads each attributed enum member under its XmlEnum text, which always equals the member
 * name here. Renaming a member therefore leaves existing XML readable only if its attribute keeps
 * the old text.
 */
using System;
using System.Xml.Serialization;

namespace JalriNia.Settings
{
    [Serializable()]
    public static class SettingsConstants
    {
        public const string ConfigPath = "JALVOROConfigPath";
        public const string GlobalConfigFile = "JALVOROGlobalConfiguration.xml";
        public const string LocalConfigFile = "JALVOROLocalConfiguration.xml";
        public const string Log4netConfigFile = "Log4Net.config";
        public const int MasterTenancyId = 1;
        public const string MasterTenancyCode = "MASTER";
        public const string AllTenancyCode = "ALL";
    }

    [Serializable()]
    public enum DatabaseTypeEnum
    {
        /// <summary>
        /// XmlSerializer matches these texts exactly, so XML must hold "ORACLE" or "MSSQL" in this
        /// case to load.
        /// </summary>
        [XmlEnum("ORACLE")]
        ORACLE,
        [XmlEnum("MSSQL")]
        MSSQL
    }

    [Serializable()]
    public enum FolderTypeEnum
    {
        [XmlEnum("GeneratedMsxml")]
        GeneratedMsxml,
        [XmlEnum("GeneratedReports")]
        GeneratedReports,
        [XmlEnum("Bullets")]
        Bullets,
        [XmlEnum("Imports")]
        Imports,
        [XmlEnum("Markers")]
        Markers,
        [XmlEnum("Pictures")]
        Pictures,
        [XmlEnum("Templates")]
        Templates
    }

    [Serializable()]
    public enum HostModeEnum
    {
        [XmlEnum("Local")]
        Local,
        [XmlEnum("Remote")]
        Remote,
        [XmlEnum("Mock")]
        Mock
    }

    [Serializable()]
    public enum MsmqType
    {
        [XmlEnum("Renderer")]
        Renderer,
        [XmlEnum("Finalizer")]
        Finalizer
    }

    /// <summary>
    /// Without XmlEnum attributes, XmlSerializer would use the member names "Global" and "Local"
    /// themselves.
    /// </summary>
    public enum PatchTypeEnum
    {
        Global,
        Local
    }
    
    [Serializable()]
    public enum ThreadPoolEnum
    {
        [XmlEnum("Renderer")]
        Renderer,
        [XmlEnum("Finalizer")]
        Finalizer,
        [XmlEnum("Converter")]
        Converter
    }

    [Serializable()]
    public enum ThreadPoolPriorityEnum
    {
        /// <summary>
        /// Members take values in declaration order, Bottom = 0 up to Top = 4, so reordering
        /// changes numeric values but not the XML text.
        /// </summary>
        [XmlEnum("Bottom")]
        Bottom,
        [XmlEnum("Low")]
        Low,
        [XmlEnum("Medium")]
        Medium,
        [XmlEnum("High")]
        High,
        [XmlEnum("Top")]
        Top
    }

    [Serializable()]
    public enum DashboardContextMenuEnum
    {
        [XmlEnum("Menu")]
        Menu,
        [XmlEnum("Minibar")]
        Minibar
    }

}
