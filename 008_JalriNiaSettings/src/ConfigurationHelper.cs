/*
 * Loads the global and per-tenancy XML configuration files on first use and serves their values
 * from one static cache, alongside small helpers for file formats, tenancy folders and output
 * folders. Each getter builds a file path with getFileKey, looks up that path (or the path plus a
 * section suffix such as "fontMap") in _AllConfigSettings, and calls LoadConfigurationSettings
 * when the entry is absent, then looks again. LoadConfigurationSettings parses the whole file in
 * one pass, filling the plain key/value dictionary and, for local files, the font size, font map,
 * font setting and thread pool dictionaries. A read or parse failure ends the process instead of
 * returning to the caller.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using JalriNia.Utility;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using log4net;
using System.Text.RegularExpressions;
using System.Linq;

namespace JalriNia.Settings
{
    public static class ConfigurationHelper
    {
        /// <summary> 
        /// Get a generic named format 
        /// </summary>
        public static CommonConstants.RawFileFormat GetFileFormat(this string fileSource)
        {
            // Returns UNKNOWN for null, empty or whitespace-only input before any string work is
            // done.
            string ext = "";
            if (fileSource == null || fileSource.Trim() == "") return CommonConstants.RawFileFormat.UNKNOWN;
            fileSource = fileSource.Trim();
            // The extension is whatever follows the last dot, lowercased. A dot at index 0
            // (".pdf") or no dot at all gives UNKNOWN, because iIndex must be greater than 0.
            int iIndex = fileSource.LastIndexOf(".");
            if (iIndex > 0)
                ext = fileSource.Substring(iIndex + 1).ToLower();
            else
                return CommonConstants.RawFileFormat.UNKNOWN;

            // Macro-enabled Office extensions share the format of their plain counterpart, so
            // "Report.PPTM" gives PPTX. Anything unlisted, such as the "gz" of "a.tar.gz", gives
            // UNKNOWN.
            switch (ext)
            {
                case "ppt": return CommonConstants.RawFileFormat.PPT;
                case "pptx": case "pptm": return CommonConstants.RawFileFormat.PPTX;
                case "doc": return CommonConstants.RawFileFormat.DOC;
                case "docx": case "docm": return CommonConstants.RawFileFormat.DOCX;
                case "gif": return CommonConstants.RawFileFormat.GIF;
                case "jpg": case "jpeg": return CommonConstants.RawFileFormat.JPG;
                case "emf": return CommonConstants.RawFileFormat.EMF;
                case "wmf": return CommonConstants.RawFileFormat.WMF;
                case "xls": return CommonConstants.RawFileFormat.XLS;
                case "xlsx": case "xlsm": return CommonConstants.RawFileFormat.XLSX;
                case "pdf": return CommonConstants.RawFileFormat.PDF;
                case "png": return CommonConstants.RawFileFormat.PNG;
                case "eps": return CommonConstants.RawFileFormat.EPS;
                default: return CommonConstants.RawFileFormat.UNKNOWN;
            }
        }
        /// <summary>
        /// Builds ConfigPath + OutputLocalPath + reportId, creates the folder if it does not exist
        /// yet, and returns its path. For report 42 the last segment is "42".
        /// </summary>
        public static string GetOutputFolder(int reportId)
        {
            string temp = IOHelper.PathCombine(GlobalVariables.Instance.ConfigPath, CommonConstants.OutputLocalPath);
            string outputFolder = IOHelper.PathCombine(temp, reportId.ToString());
            if (!Directory.Exists(outputFolder))
                Directory.CreateDirectory(outputFolder);

            return outputFolder;
        }

        /// <summary>
        /// The comparison is case-sensitive, so "master" gives "_master". A null code throws at the
        /// Equals call.
        /// </summary>
        public static string GetTenancyFolder(string tcy)
        {

            ///Tenancies keep their config files in a folder named after the tenancy code
            ///prefixed with "_". When Tenancy is MASTER, MASTER itself is returned.
            if (tcy.Equals("MASTER")) return tcy;

            return "_" + tcy;
        }

        /// <summary>
        /// The trailing backslash is part of the second segment, so the result ends with a
        /// separator. For tenancy "ABC" it is ConfigPath combined with "_ABC\".
        /// </summary>
        public static string GetLocalRootPath(string tcy)
        {
            return Path.Combine(GlobalVariables.Instance.ConfigPath, GetTenancyFolder(tcy) + "\\");
        }

        /// <summary>
        /// The logger is named after the declaring type, which is ConfigurationHelper.
        /// </summary>
        static private readonly ILog log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The cache shared by every getter. Keys are file paths from getFileKey, or a local file
        /// path with the suffix "fontSizes", "fontMap", "fontSetting" or "ThreadPools". Values hold
        /// strings for plain keys and language entries, and nested dictionaries for the font and
        /// pool sections.
        /// </summary>
        private static Dictionary<string, Dictionary<string, object>> _AllConfigSettings = new Dictionary<string, Dictionary<string, object>>();

        /// <summary>
        /// Retrieves Values from the Local Control File
        /// </summary>
        public static string GetValue(string tenancyCd, bool isGlobal, string keyName, string defaultValue)
        {
            // Every reader and the loader lock on the type object. Monitor locks are re-entrant on
            // the same thread, so the nested lock taken inside LoadConfigurationSettings does not
            // block here.
            lock (typeof(ConfigurationHelper))
            {
                string result = "";

                string fileKey = getFileKey(tenancyCd, isGlobal);

                Dictionary<string, object> configSettings = null; ;

                _AllConfigSettings.TryGetValue(fileKey, out configSettings);

                result = "";
                // A missing entry means the file has not been loaded yet. The loader registers the
                // dictionary under fileKey, so the second TryGetValue finds it.
                if (configSettings == null)
                {
                    //File not loaded
                    ConfigurationHelper.LoadConfigurationSettings(tenancyCd, isGlobal);
                    _AllConfigSettings.TryGetValue(fileKey, out configSettings);

                    //Check again
                    if (configSettings == null)
                    {
                        log.Error(String.Format("Check missing configuration file {0}", fileKey));
                        throw new Exception("Check missing configuration file " + fileKey);
                    }
                }


                // With a null default, a missing key is logged as a warning and null is returned.
                // With any other default, including "", it is logged at debug level and the
                // default is returned.
                if (!configSettings.ContainsKey(keyName))
                {
                    if (defaultValue == null)
                        log.Warn(String.Format("Check configuration file " + fileKey + " for missing key = {0}.", keyName));
                    else
                        log.Debug(String.Format("Configuration file " + fileKey + " key {0} not found.  Using default {1}", keyName, defaultValue));
                    result = defaultValue;
                }
                else
                {
                    // Plain keys and language entries are stored as strings, so this cast holds
                    // for them.
                    result = (string)configSettings[keyName];
                }

                return result;
            }
        }

        /// <summary>
        /// Retrieves Values from the Local Control File, logs a warning and returns null if the keyName cannot be found
        /// </summary>
        public static string GetValue(string tenancyCd, bool isGlobal, string keyName)
        {

            // Passes a null default, so a missing key is logged as a warning and the result is
            // null.
            return GetValue(tenancyCd, isGlobal, keyName, null);
        }

        /// <summary>
        /// Retrieves global config values
        /// </summary>
        public static string GetGlobalValue(string keyName, string defaultValue)
        {
            // For global lookups getFileKey ignores the tenancy code, so "MASTER" here does not
            // choose the file.
            return GetValue("MASTER", true, keyName, defaultValue);
        }

        public static string GetGlobalValue(string keyName)
        {
            return GetValue("MASTER", true, keyName, null);
        }

        /// <summary>
        /// Retrieves local (per tenancy) config values
        /// </summary>
        public static string GetLocalValue(string tenancyCd, string keyName, string defaultValue)
        {
            // Reads from ConfigPath + "_" + tenancy + "\JALVOROLocalConfiguration.xml". The
            // tenancy "MASTER" uses the folder "MASTER" without an underscore.
            return GetValue(tenancyCd, false, keyName, defaultValue);
        }

        public static string GetLocalValue(string tenancyCd, string keyName)
        {
            return GetValue(tenancyCd, false, keyName, null);
        }

        /// <summary>
        /// Maps a size code to a point size, using the tenancy's FontSize entries first and a fixed
        /// table when the code is not configured.
        /// </summary>
        public static string GetFontSizeValue(string tenancyCd, string drarovioFontSize)
        {
            lock (typeof(ConfigurationHelper))
            {
                string fileKey = getFileKey(tenancyCd, false);

                Dictionary<string, object> fonts = null;

                _AllConfigSettings.TryGetValue(fileKey + "fontSizes", out fonts);

                if (fonts == null)
                {
                    ConfigurationHelper.LoadConfigurationSettings(tenancyCd, false);
                    _AllConfigSettings.TryGetValue(fileKey + "fontSizes", out fonts);
                }

                string result = null;
                if (fonts == null || !fonts.ContainsKey(drarovioFontSize))
                {
                    // The built-in table maps codes "1" to "7" onto 8, 10, 12, 14, 18, 24 and 36.
                    // Any other code, such as "0" or "9", gives "8".
                    switch (drarovioFontSize)
                    {
                        case "1": result = "8"; break;
                        case "2": result = "10"; break;
                        case "3": result = "12"; break;
                        case "4": result = "14"; break;
                        case "5": result = "18"; break;
                        case "6": result = "24"; break;
                        case "7": result = "36"; break;
                        default: result = "8"; break;
                    }
                }
                else
                {
                    string fullSize = fonts[drarovioFontSize].ToString();
                    // Drops the last two characters of the configured ActualSize, so "12pt" gives
                    // "12". A value shorter than two characters makes Substring throw.
                    result = fullSize.Substring(0, fullSize.Length - 2);
                }

                return result;
            }
        }

        public static Dictionary<string, string> GetFontMapping(string tenancyCd, string repDefCd, string outputFmt, string language)
        {
            Dictionary<string, string> fontMap = null;
            // The lookup key is "repCode|format", plus "|language" in lowercase when a language is
            // given. For example "R1|PDF|fr" is tried first. The loader lowercases the language
            // attribute the same way, while repCode and format must match case exactly.
            string baseKey = repDefCd + "|" + outputFmt;
            string key = baseKey + (language == null || language == "" ? "" : "|" + language.ToLower());

            lock (typeof(ConfigurationHelper))
            {
                string fileKey = getFileKey(tenancyCd, false);

                Dictionary<string, object> fonts = null;

                _AllConfigSettings.TryGetValue(fileKey + "fontMap", out fonts);

                if (fonts == null)
                {
                    ConfigurationHelper.LoadConfigurationSettings(tenancyCd, false);
                    _AllConfigSettings.TryGetValue(fileKey + "fontMap", out fonts);
                }

                if (fonts != null)
                {
                    // Falls back to the language-free mapping "R1|PDF" when no entry exists for
                    // the language. The result is null when neither key exists.
                    if (fonts.ContainsKey(key))
                        fontMap = (Dictionary<string, string>)fonts[key];
                    else if (fonts.ContainsKey(baseKey))
                        fontMap = (Dictionary<string, string>)fonts[baseKey];
                }
            }

            return fontMap;
        }

        /// <summary>
        /// Returns the cached per-font option dictionary itself, not a copy, or null when the font
        /// name has no FontSetting entry. Font names are matched case-sensitively.
        /// </summary>
        public static Dictionary<string, string> GetFontSetting(string tenancyCd, string face)
        {
            Dictionary<string, string> fonts = null;
            lock (typeof(ConfigurationHelper))
            {
                string fileKey = getFileKey(tenancyCd, false);

                Dictionary<string, object> fontSettings = null;

                _AllConfigSettings.TryGetValue(fileKey + "fontSetting", out fontSettings);

                if (fontSettings == null)
                {
                    ConfigurationHelper.LoadConfigurationSettings(tenancyCd, false);
                    _AllConfigSettings.TryGetValue(fileKey + "fontSetting", out fontSettings);
                }

                if (fontSettings != null && fontSettings.ContainsKey(face))
                {
                    Dictionary<string, string> font = (Dictionary<string, string>)fontSettings[face];
                    fonts = font;
                }
            }

            return fonts;
        }

        public static Dictionary<ThreadPoolPriorityEnum, int> GetThreadPoolPriority(string tenancyCd, string poolName, string @default)
        {
            Dictionary<ThreadPoolPriorityEnum, int> poolSizes = GetThreadPoolPriority(tenancyCd, poolName);

            if (poolSizes == null && !string.IsNullOrEmpty(@default))
                poolSizes = GetThreadPoolPriority(tenancyCd, @default);

            if (poolSizes == null)
            {
                var message = String.Format("Check missing settings for Pool ({0}) in Configuration file of Tenancy ({1})", poolName, tenancyCd);
                log.Error(message);
                throw new Exception(message);
            }
            return poolSizes;
        }

        /// <summary>
        /// Returns null when the pool id is not configured. It throws only when the tenancy's
        /// ThreadPools dictionary is absent even after loading.
        /// </summary>
        public static Dictionary<ThreadPoolPriorityEnum, int> GetThreadPoolPriority(string tenancyCd, string poolName)
        {
            Dictionary<ThreadPoolPriorityEnum, int> poolSizes = null;
            lock (typeof(ConfigurationHelper))
            {
                string fileKey = getFileKey(tenancyCd, false);

                Dictionary<string, object> threadPools = null;

                _AllConfigSettings.TryGetValue(fileKey + "ThreadPools", out threadPools);

                if (threadPools == null)
                {
                    ConfigurationHelper.LoadConfigurationSettings(tenancyCd, false);
                    _AllConfigSettings.TryGetValue(fileKey + "ThreadPools", out threadPools);
                }

                if (threadPools != null)
                {
                    // Pool ids come from the lowercase "id" attribute in the XML and are matched
                    // case-sensitively.
                    if (threadPools.ContainsKey(poolName))
                        poolSizes = (Dictionary<ThreadPoolPriorityEnum, int>)threadPools[poolName];
                }
                else
                {
                    var message = String.Format("Check missing settings for Pool ({0}) in Configuration file of Tenancy ({1})", "ThreadPools", tenancyCd);
                    log.Error(message);
                    throw new Exception(message);
                }
            }

            return poolSizes;
        }

        public static string GetLanguageValue(string locale, string key)
        {
            lock (typeof(ConfigurationHelper))
            {
                // Language entries are read from the global file. The empty tenancy code is
                // ignored, because getFileKey does not use it for global files.
                string fileKey = getFileKey("", true);

                Dictionary<string, object> configSettings = null; ;

                _AllConfigSettings.TryGetValue(fileKey, out configSettings);

                if (configSettings == null)
                {
                    //File not loaded
                    ConfigurationHelper.LoadConfigurationSettings("", true);
                    _AllConfigSettings.TryGetValue(fileKey, out configSettings);

                    //Check again
                    if (configSettings == null)
                    {
                        log.ErrorFormat("Check missing configuration file {0}", fileKey);
                        throw new Exception("Check missing configuration file " + fileKey);
                    }
                }

                string result = "";
                // The locale is lowercased here, while the loader stores keys with the id
                // attribute's own case. Only lowercase Lang ids are therefore found, for example
                // "en_dec" for locale "EN" and key "dec".
                string inputKey = locale.ToLower() + "_" + key;

                if (!configSettings.ContainsKey(inputKey))
                {
                    log.WarnFormat("Check configuration file for language locale = {0}.", locale);
                    // A Lang element with id "#" acts as the fallback for every locale that has no
                    // entry of its own.
                    inputKey = "#" + "_" + key;

                    if (!configSettings.ContainsKey(inputKey))
                    {
                        log.WarnFormat("Check configuration file for language key = {0} and locale = {1}.", key, locale);

                        // When neither the locale nor "#" has the key, built-in values are used:
                        // "." for "dec", "," for "thou", and the literal "[$-409]" for any other
                        // key.
                        if (key.Equals("dec"))
                            return ".";
                        else if (key.Equals("thou"))
                            return ",";
                        else return "[$-409]";
                    }
                }

                result = (string)configSettings[inputKey];
                return result;
            }
        }

        /// <summary>
        /// Loads configuration Settings from XML
        /// </summary>
        private static bool LoadConfigurationSettings(string tenancyCd, bool isGlobal)
        {
            // Called only after a cache miss. It reads the file named by getFileKey and fills the
            // cache, and it returns true when the root element has children.
            log.Debug(MethodInfo.GetCurrentMethod().Name + " started");
            string tmpKeyName = string.Empty;
            string tmpKeyValue = string.Empty;

            lock (typeof(ConfigurationHelper))
            {
                string fileKey = getFileKey(tenancyCd, isGlobal);

                Dictionary<string, object> configSettings = new Dictionary<string, object>();
                // The dictionary is registered before the file is parsed, so later lookups find it
                // even while parsing is still filling it. Dictionary.Add throws if this file key
                // is already cached.
                _AllConfigSettings.Add(fileKey, configSettings);

                //Create other dictionaries-- only for local config file
                Dictionary<string, object> fontSizes = null;
                Dictionary<string, object> fontMap = null;
                Dictionary<string, object> fontSetting = null;
                Dictionary<string, object> threadPools = null;
                // Section dictionaries exist only for local files. In a global file, Lang elements
                // are the only section kind that can be read; a FontSize, ThreadPool,
                // FontTransReport or FontSetting element there hits a null dictionary and ends the
                // process through the catch below.
                if (!isGlobal)
                {
                    fontSizes = new Dictionary<string, object>();
                    fontMap = new Dictionary<string, object>();
                    fontSetting = new Dictionary<string, object>();
                    threadPools = new Dictionary<string, object>();
                    _AllConfigSettings.Add(fileKey + "fontSizes", fontSizes);
                    _AllConfigSettings.Add(fileKey + "fontMap", fontMap);
                    _AllConfigSettings.Add(fileKey + "fontSetting", fontSetting);
                    _AllConfigSettings.Add(fileKey + "ThreadPools", threadPools);
                }

                XmlTextReader xmlReader = null;

                XmlDocument xmlDoc = new XmlDocument();
                try
                {
                    log.Info("Opening JALVORO Configuration File:" + fileKey);

                    xmlReader = new XmlTextReader(fileKey);
                    // With a null resolver, external DTDs or entities named in the file are not
                    // fetched while loading.
                    xmlReader.XmlResolver = null;
                    xmlDoc.Load(xmlReader);
                    // The root must be a top-level ConfigurationSettings element. A missing root
                    // or one without children is logged and ends the process.
                    XmlNode configSetNode = xmlDoc.SelectSingleNode("ConfigurationSettings");

                    if (configSetNode != null && configSetNode.ChildNodes.Count > 0)
                    {
                        foreach (XmlNode node in configSetNode.ChildNodes)
                        {
                            if (node.NodeType != XmlNodeType.Comment)
                            {
                                // Decides between a section and a plain key. A simple element such
                                // as <Key>v</Key> has a text first child with no children, so it
                                // is stored as a plain key/value. An element whose first child
                                // itself has children is walked as a section of FontSize,
                                // ThreadPool, FontTransReport, Lang or FontSetting entries. Any
                                // other child names are skipped.
                                if (node.ChildNodes.Item(0) != null && node.ChildNodes.Item(0).HasChildNodes)
                                {
                                    foreach (XmlNode childNode in node.ChildNodes)
                                    {
                                        // A repeated FontSize id makes Add throw, which ends the
                                        // process through the catch below.
                                        if (childNode.Name == "FontSize" && childNode.Attributes["id"] != null && childNode.SelectSingleNode("ActualSize") != null)
                                        {
                                            fontSizes.Add(childNode.Attributes["id"].InnerText, childNode.SelectSingleNode("ActualSize").InnerText);
                                        }
                                        else if (childNode.Name == CommonConstants.ThreadPoolTag && childNode.Attributes["id"] != null)
                                        {
                                            // The inner dictionary is added before its priorities
                                            // are read, so a pool with no valid ThreadPoolPriority
                                            // children is still cached, but empty. A repeated pool
                                            // id throws.
                                            var poolId = childNode.Attributes["id"].InnerText;
                                            var poolSizes = new Dictionary<ThreadPoolPriorityEnum, int>();
                                            threadPools.Add(poolId, poolSizes);
                                            foreach (XmlNode priorityNode in childNode.ChildNodes)
                                            {
                                                if (priorityNode.Name == CommonConstants.ThreadPoolPriorityTag &&
                                                    priorityNode.Attributes[CommonConstants.ThreadPoolPriorityIdAttrib] != null &&
                                                    priorityNode.Attributes[CommonConstants.ThreadPoolPrioritySizeAttrib] != null
                                                    )
                                                {
                                                    // Priority names are parsed case-insensitively. An
                                                    // unknown name, or a poolsize that is not an
                                                    // integer, throws and ends the process. A repeated
                                                    // priority within one pool throws too.
                                                    ThreadPoolPriorityEnum priority = (ThreadPoolPriorityEnum)Enum.Parse(
                                                        typeof(ThreadPoolPriorityEnum), 
                                                        priorityNode.Attributes[CommonConstants.ThreadPoolPriorityIdAttrib].Value,
                                                        true);
                                                    int poolSize = int.Parse(priorityNode.Attributes[CommonConstants.ThreadPoolPrioritySizeAttrib].Value);
                                                    poolSizes.Add(priority, poolSize);
                                                }
                                            }
                                        }
                                        else if (childNode.Name == "FontTransReport" && childNode.Attributes["repCode"] != null && childNode.Attributes["format"] != null)
                                        {
                                            string repCode = childNode.Attributes["repCode"].InnerText;
                                            string format = childNode.Attributes["format"].InnerText;
                                            string language = (childNode.Attributes["language"] == null ? "" : "|" + childNode.Attributes["language"].InnerText.ToLower());
                                            Dictionary<string, string> maps = new Dictionary<string, string>();
                                            // The map key has the same shape GetFontMapping
                                            // builds, for example "R1|PDF|fr". Repeating the same
                                            // repCode, format and language throws.
                                            fontMap.Add(repCode + "|" + format + language, maps);
                                            foreach (XmlNode mapNode in childNode.ChildNodes)
                                            {
                                                if (mapNode.Name == "Font" && mapNode.Attributes["fromFont"] != null && mapNode.Attributes["toFont"] != null)
                                                {
                                                    maps.Add(mapNode.Attributes["fromFont"].InnerText, mapNode.Attributes["toFont"].InnerText);
                                                }
                                            }
                                        }
                                        else if (childNode.Name == "Lang" && childNode.Attributes.GetNamedItem("id") != null)
                                        {
                                            // Each Lang element adds three keys: locale_dec,
                                            // locale_thou and locale_dt. They go into the file's
                                            // plain dictionary, so they share its key space with
                                            // ordinary settings.
                                            string locale = childNode.Attributes.GetNamedItem("id").InnerText;
                                            string key = locale + "_" + "dec";
                                            string langVal = null;
                                            if (childNode.SelectSingleNode("dec") != null)
                                                langVal = childNode.SelectSingleNode("dec").InnerText;
                                            else
                                                langVal = ".";
                                            configSettings.Add(key, langVal);

                                            key = locale + "_" + "thou";
                                            langVal = null;
                                            if (childNode.SelectSingleNode("thou") != null)
                                            {
                                                langVal = childNode.SelectSingleNode("thou").InnerText;
                                                // A thousands separator written as a quoted space,
                                                // either ' ' or " ", is stored as a single space
                                                // character.
                                                if (langVal == "' '" || langVal == "\" \"")
                                                    langVal = " ";
                                            }
                                            else
                                            {
                                                // Without a thou element, the separator is the
                                                // opposite of the decimal one. A dec of "," gives
                                                // ".", and any other dec gives ",".
                                                langVal = ((string)configSettings[locale + "_" + "dec"] == ",") ? "." : ",";
                                            }
                                            configSettings.Add(key, langVal);

                                            key = locale + "_" + "dt";
                                            langVal = null;
                                            if (childNode.SelectSingleNode("dt") != null)
                                            {
                                                langVal = childNode.SelectSingleNode("dt").InnerText;
                                            }
                                            else
                                            {
                                                langVal = ".";
                                            }
                                            configSettings.Add(key, langVal);
                                        }
                                        else if (childNode.Name == "FontSetting" && childNode.Attributes["fontName"] != null)
                                        {
                                            string fontName = childNode.Attributes["fontName"].InnerText;
                                            Dictionary<string, string> font = null;
                                            // Several FontSetting elements with the same fontName
                                            // merge into one dictionary. A later option value
                                            // overwrites an earlier one.
                                            if (!fontSetting.ContainsKey(fontName))
                                            {
                                                font = new Dictionary<string, string>();
                                                fontSetting.Add(fontName, font);
                                            }
                                            else
                                                font = (Dictionary<string, string>)fontSetting[fontName];
                                            var possibleOptions = new Dictionary<string, string>
                                            {
                                                { "Ligatures", "None|Standard|Contextual|Historical|Discretional|StandardContextual|StandardHistorical|ContextualHistorical|StandardDiscretional|ContextualDiscretional|HistoricalDiscretional|StandardContextualHistorical|StandardContextualDiscretional|StandardHistoricalDiscretional|ContextualHistoricalDiscretional|All" },
                                                { "NumberSpacing", "Default|Proportional|Tabular" },
                                                { "NumberForms", "Default|Lining|OldStyle" },
                                                { "StylisticSets", "Default|1|2|3|4|5|6|7|8|9|10|11|12|13|14|15|16|17|18|19|20" }
                                            };
                                            foreach (XmlNode fontOption in childNode.ChildNodes)
                                            {
                                                if (fontOption.Name == "FontOption" && fontOption.Attributes["settingName"] != null && fontOption.Attributes["settingOption"] != null)
                                                {
                                                    string settingName = fontOption.Attributes["settingName"].InnerText;
                                                    string settingValue = fontOption.Attributes["settingOption"].InnerText;

                                                    if (!possibleOptions.ContainsKey(settingName))
                                                    {
                                                        if (log.IsWarnEnabled)
                                                            log.WarnFormat("The [{0}] tenant's configuration have an unknown [{1}] Font' setting option [{2}]. Possible values are [{3}]", tenancyCd, fontName, settingName, string.Join(", ", possibleOptions.Keys.ToArray()));
                                                        continue;
                                                    }
                                                    // Builds \b(alt1|alt2|...)\b from the allowed list.
                                                    // The value passes if any allowed word appears in it
                                                    // as a whole word, case-sensitively, and the whole
                                                    // value is then stored. For NumberSpacing, "Tabular"
                                                    // passes, while "Tab" and "tabular" fail. For
                                                    // StylisticSets, "100" fails because no alternative
                                                    // is bounded inside it.
                                                    Regex reg = new Regex(string.Format(@"\b({0})\b", possibleOptions[settingName]));
                                                    var match = reg.Match(settingValue);
                                                    if (!match.Success)
                                                    {
                                                        if (log.IsWarnEnabled)
                                                            log.WarnFormat("The [{0}] tenant's configuration [{1}]'s Font setting option [{2}] have an incorrect value [{3}]. Possible values are [{4}]", tenancyCd, fontName, settingName, settingValue, possibleOptions[settingName].Replace("|", ", "));
                                                        continue;
                                                    }
                                                    // The last valid value for a setting name wins.
                                                    if (!font.ContainsKey(settingName))
                                                        font.Add(settingName, settingValue);
                                                    else
                                                        font[settingName] = settingValue;
                                                }
                                            }
                                        }


                                    }
                                }
                                else
                                {
                                    tmpKeyName = node.Name;
                                    if (node.InnerText != null || node.InnerText != string.Empty)
                                    {
                                        tmpKeyValue = node.InnerText;
                                    }

                                    // Adds the element name and its text. A repeated top-level
                                    // name makes Add throw, which ends the process. An empty
                                    // element is stored with an empty string as its value.
                                    configSettings.Add(tmpKeyName, tmpKeyValue);
                                }
                            }
                        }
                        return true;
                    }
                    else
                    {
                        log.Error("Error in configuration file:" + fileKey);
                        // Kills the running process outright rather than returning false to a
                        // caller that would carry on with an empty cache.
                        Process.GetCurrentProcess().Kill();
                        return false;
                    }
                }
                catch (Exception ex)
                {
                    log.Error("Failed to read configuration file:" + fileKey + ". " + ex.Message, ex);
                    // Any failure while opening or parsing, such as a missing file, malformed XML,
                    // a duplicate key or a bad number, is logged with its exception. Then the
                    // process is killed.
                    Process.GetCurrentProcess().Kill();
                    return false;
                }
                finally
                {
                    if (xmlReader != null)
                    {
                        // Closing in finally releases the file handle on every path that returns
                        // normally.
                        xmlReader.Close();
                        xmlReader = null;
                    }
                }
            }

        }

        private static string getFileKey(string tenancyCd, bool isGlobal)
        {
            // Plain concatenation, so ConfigPath must end with a separator. "C:\cfg\" gives
            // "C:\cfg\JALVOROGlobalConfiguration.xml" or "C:\cfg\_ABC\JALVOROLocalConfiguration.xml".
            string fileKey = GlobalVariables.Instance.ConfigPath;
            // The tenancy code plays no part in the global path, so every tenancy shares one
            // global file and one cache entry.
            if (isGlobal)
            {
                fileKey = fileKey + "JALVOROGlobalConfiguration.xml";
            }
            else
            {
                //need to go deep into the folder in this case..
                fileKey = fileKey + ConfigurationHelper.GetTenancyFolder(tenancyCd) + "\\" + "JALVOROLocalConfiguration.xml";
            }
            return fileKey;
        }
    }
}
