using System;
using System.Collections.Generic;
using System.Linq;

namespace JalriNia.Dashboard
{
    /// <summary>
    /// An attribute that tags an enum value with a value of type T.
    /// </summary>
    public interface IEnumAttribute<T>
    {
        T Value { get; }
    }

    public static class EnumExtension
    {
        /// <summary>
        /// True when one of the TAttr attributes on the enum value holds a value that matches.
        /// </summary>
        public static bool GetAttributeEnumValue<TEnum, TAttr, TVal>(TEnum value, Func<TVal, bool> match) where TAttr : Attribute, IEnumAttribute<TVal>
        {
            return Attributes<TEnum, TAttr>(value).Any(a => match(a.Value));
        }

        /// <summary>
        /// The value of the first TAttr attribute on the enum value, or TVal's default when it has none.
        /// </summary>
        public static TVal GetAttributeEnumValue<TEnum, TAttr, TVal>(TEnum value) where TAttr : Attribute, IEnumAttribute<TVal>
        {
            return Attributes<TEnum, TAttr>(value).Select(a => a.Value).FirstOrDefault();
        }

        private static IEnumerable<TAttr> Attributes<TEnum, TAttr>(TEnum value)
        {
            return typeof(TEnum).GetField(value.ToString()).GetCustomAttributes(typeof(TAttr), false).Cast<TAttr>();
        }
    }

    public static class EnumLoop<T>
    {
        /// <summary>
        /// Runs the action on each value of the enum T, in declaration order.
        /// </summary>
        public static void ForEach(Action<T> action)
        {
            foreach (T value in Enum.GetValues(typeof(T))) action(value);
        }
    }
}
