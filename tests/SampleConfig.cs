using System;
using System.IO;
using System.Xml;
using JalriNia.Settings;

namespace JalriNia.Tests
{
    /// <summary>
    /// Copies the sample configuration shipped with 008 (008_JalriNiaSettings/config) to a new temp
    /// folder, sets the given global keys in the copy and makes it GlobalVariables' ConfigPath.
    /// ConfigurationHelper caches each file by its path, so every copy is read afresh and the
    /// tests do not depend on their order. Tests that use it share the "ConfigPath" collection,
    /// which runs them one at a time.
    /// </summary>
    public static class SampleConfig
    {
        public static string Use(params string[] keyValues)
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "008_JalriNiaSettings", "config"))) dir = Path.GetDirectoryName(dir);
            string src = Path.Combine(dir, "008_JalriNiaSettings", "config");
            string dst = Path.Combine(Path.GetTempPath(), "jalvoro-config-" + Guid.NewGuid().ToString("N"));
            foreach (string d in Directory.GetDirectories(src, "*", SearchOption.AllDirectories)) Directory.CreateDirectory(dst + d.Substring(src.Length));
            foreach (string f in Directory.GetFiles(src, "*", SearchOption.AllDirectories)) File.Copy(f, dst + f.Substring(src.Length));

            string global = Path.Combine(dst, "JALVOROGlobalConfiguration.xml");
            var doc = new XmlDocument();
            doc.Load(global);
            for (int i = 0; i < keyValues.Length; i += 2)
            {
                XmlNode node = doc.DocumentElement.SelectSingleNode(keyValues[i]) ?? doc.DocumentElement.AppendChild(doc.CreateElement(keyValues[i]));
                node.InnerText = keyValues[i + 1];
            }
            doc.Save(global);

            GlobalVariables.Instance.ConfigPath = dst;
            return dst;
        }
    }
}
