/*
 * Holds one patch entry: a name, a description, a patch type, a version, and a Patch delegate that
 * takes an InstallContext and an XDocument.
 */
using System;
using System.Configuration.Install;
using System.Xml.Linq;

namespace JalriNia.Settings
{
    public class ConfigurationPatch
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public PatchTypeEnum PatchType { get; set; }
        public Version Version { get; set; }
        public Action<InstallContext, XDocument> Patch { get; set; }
    }
}
