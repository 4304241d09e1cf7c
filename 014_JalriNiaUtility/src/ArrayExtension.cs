using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace JalriNia.Utility
{
    /// <summary>
    /// Lookups on arrays, dictionaries and lists that give a default instead of throwing.
    /// </summary>
    public static class ArrayExtension
    {
        /// <summary>
        /// The element at index converted to T (invariant culture), or default(T) past the end,
        /// so a message with fewer fields still reads.
        /// </summary>
        public static T TryParse<T>(this string[] values, int index)
        {
            if (values == null || index < 0 || index >= values.Length) return default(T);
            return (T)Convert.ChangeType(values[index], typeof(T), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The value of key, or default(TValue) when the key, or the dictionary itself, is missing.
        /// </summary>
        public static TValue Get<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key)
        {
            TValue value;
            return dictionary != null && dictionary.TryGetValue(key, out value) ? value : default(TValue);
        }

        /// <summary>
        /// An XML attribute from the parser's attribute dictionary, which is null for an element
        /// without attributes; a missing attribute gives null.
        /// </summary>
        public static string GetAttribute(this Dictionary<string, string> attributes, string name)
        {
            return attributes.Get(name);
        }

        /// <summary>
        /// True when the list holds the item (Equals).
        /// </summary>
        public static bool In<T>(this T item, IEnumerable<T> list)
        {
            return list != null && list.Contains(item);
        }

        /// <summary>The first element, or null for an empty sequence.</summary>
        public static T FirstOrNull<T>(this IEnumerable<T> items) where T : class
        {
            return items.FirstOrDefault();
        }
    }
}
