using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace JalriNia.Utility
{
    /// <summary>
    /// String helpers, most of them extension methods.
    /// </summary>
    public static class StringExtension
    {
        /// <summary>
        /// "3.8.0" gives that Version; null or text that is no version gives null.
        /// </summary>
        public static Version ToVersion(this string value)
        {
            Version version;
            return Version.TryParse(value, out version) ? version : null;
        }

        /// <summary>
        /// The preferred value when it has text, else the shown value.
        /// </summary>
        public static string PrefValue(this string preferred, string value)
        {
            return string.IsNullOrEmpty(preferred) ? value : preferred;
        }

        /// <summary>
        /// Applies a FontCase code to the text: UpperCase, LowerCase, SentenceCase (first letter
        /// upper, the rest lower) and the title-case codes (TitleCase, TitleCaseSmallCaps,
        /// TitleSmallCaps, in the current culture). Other codes, such as SmallCaps, are styling
        /// only and leave the text as it is.
        /// </summary>
        public static string ApplyFontCase(this string text, string fontCase)
        {
            if (string.IsNullOrEmpty(text)) return text;
            switch (fontCase)
            {
                case "UpperCase": return text.ToUpper();
                case "LowerCase": return text.ToLower();
                case "SentenceCase": return text.Substring(0, 1).ToUpper() + text.Substring(1).ToLower();
                case "TitleCase":
                case "TitleCaseSmallCaps":
                case "TitleSmallCaps": return Thread.CurrentThread.CurrentCulture.TextInfo.ToTitleCase(text);
                default: return text;
            }
        }

        /// <summary>
        /// A name fit for XML names and bookmarks: every character other than a letter, a digit
        /// or '_' becomes '_', so "Part 1-A" gives "Part_1_A".
        /// </summary>
        public static string ToXmlName(this string value)
        {
            StringBuilder name = new StringBuilder(value);
            for (int i = 0; i < name.Length; i++)
            {
                if (!char.IsLetterOrDigit(name[i]) && name[i] != '_') name[i] = '_';
            }
            return name.ToString();
        }

        /// <summary>
        /// The number at the start of the text (invariant culture), or 0 when there is none:
        /// "12.5pt" gives 12.5, "abc" gives 0.
        /// </summary>
        public static double Val(string value)
        {
            Match number = Regex.Match(value ?? "", @"^\s*[-+]?(\d+\.?\d*|\.\d+)([eE][-+]?\d+)?");
            return number.Success ? double.Parse(number.Value, NumberStyles.Float, CultureInfo.InvariantCulture) : 0;
        }

        /// <summary>First letter upper case, the rest lower case.</summary>
        public static string ConvertToSentenceCase(this string text)
        {
            return text.ApplyFontCase("SentenceCase");
        }
    }
}
