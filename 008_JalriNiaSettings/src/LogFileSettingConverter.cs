/*
 * Lets a property grid expand a LogFileSetting into its members and shows a one-line summary in
 * its collapsed row.
 */
using System;
using System.Linq;
using System.ComponentModel;
using System.Globalization;

namespace JalriNia.Settings
{
    class LogFileSettingConverter : ExpandableObjectConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type t)
        {
            if (t == typeof(string)) return true;
            return base.CanConvertFrom(context, t);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture,
                                          object value, Type destType)
        {
            if (destType == typeof(string) && value is LogFileSetting)
            {
                LogFileSetting s = value as LogFileSetting;

                if (s == null)
                    return "Not setup";

                // Files re-reads storage on each call, so these two counts read the setting twice.
                if (s.Files.Count() <= 0)
                    return "No files to watch";

                // E.g. three files with Watcher on gives "Files (3), Active".
                return String.Format("Files ({0}), {1}", s.Files.Count(), ((s.Watcher) ? "Active" : "Inactive"));
            }
            return base.ConvertTo(context, culture, value, destType);
        }
    }
}
