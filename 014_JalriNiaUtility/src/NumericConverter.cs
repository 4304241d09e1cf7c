using System;
using System.Text;

namespace JalriNia.Utility
{
    /// <summary>
    /// Turns sequence numbers into letters and roman numerals for footnote and list symbols.
    /// </summary>
    public static class NumericConverter
    {
        private static readonly int[] RomanValues = { 1000, 900, 500, 400, 100, 90, 50, 40, 10, 9, 5, 4, 1 };
        private static readonly string[] RomanDigits = { "m", "cm", "d", "cd", "c", "xc", "l", "xl", "x", "ix", "v", "iv", "i" };

        /// <summary>
        /// Zero-based index to letters, as spreadsheet columns count: 0 gives "A", 25 "Z", 26 "AA".
        /// </summary>
        public static string NumberToLetter(long index, bool lowerCase)
        {
            StringBuilder letters = new StringBuilder();
            for (long n = index + 1; n > 0; n = (n - 1) / 26)
            {
                letters.Insert(0, (char)((lowerCase ? 'a' : 'A') + (n - 1) % 26));
            }
            return letters.ToString();
        }

        /// <summary>
        /// Lower-case roman numerals: 4 gives "iv", 1990 "mcmxc". Callers upper-case the result
        /// themselves.
        /// </summary>
        public static string ConvertToRomanNumerals(int number)
        {
            StringBuilder roman = new StringBuilder();
            for (int i = 0; i < RomanValues.Length; i++)
            {
                for (; number >= RomanValues[i]; number -= RomanValues[i])
                {
                    roman.Append(RomanDigits[i]);
                }
            }
            return roman.ToString();
        }
    }
}
