/*
 * Checks typed text for an integer property in two steps. Int32Converter parses it first, so text
 * that is not a number fails there. Then, when the grid supplies a context whose property carries
 * a MinMax attribute, the parsed number is bounded inclusively at both ends.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace JalriNia.Utility.ComponentModel
{
    /// <summary>
    /// Converts typed text to an integer property, refusing values outside the property's MinMax
    /// range.
    /// </summary>
    public class NumericUpDownTypeConverter : Int32Converter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            object number = base.ConvertFrom(context, culture, value);
            MinMaxAttribute range = context == null || context.PropertyDescriptor == null ? null : (MinMaxAttribute)context.PropertyDescriptor.Attributes[typeof(MinMaxAttribute)];
            // With Min 1 and Max 10, 0 and 11 are refused while 1 and 10 pass; without the
            // attribute any Int32 passes.
            if (range != null && ((int)number < range.Min || (int)number > range.Max))
            {
                throw new ArgumentOutOfRangeException(context.PropertyDescriptor.DisplayName, number, string.Format("The value must lie between {0} and {1}.", range.Min, range.Max));
            }
            return number;
        }
    }
}
