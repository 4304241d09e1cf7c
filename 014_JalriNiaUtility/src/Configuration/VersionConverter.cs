/*
 * Lets the property grid edit a Version as plain text. Strings are parsed with ToVersion and
 * values are written back with Version.ToString, so "3.8.0" round-trips unchanged.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace JalriNia.Utility.Configuration
{
    /// <summary>
    /// Shows a System.Version as "3.8.0" in the property grid and reads it back.
    /// </summary>
    public class VersionConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType)
        {
            return sourceType == typeof(string) || base.CanConvertFrom(context, sourceType);
        }

        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            string text = value as string;
            // Text that is no version, such as "3.x", converts to null instead of throwing.
            return text != null ? text.ToVersion() : base.ConvertFrom(context, culture, value);
        }

        public override object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, object value, Type destinationType)
        {
            // A null Version shows as an empty cell.
            if (destinationType == typeof(string)) return value == null ? "" : value.ToString();
            return base.ConvertTo(context, culture, value, destinationType);
        }
    }
}
