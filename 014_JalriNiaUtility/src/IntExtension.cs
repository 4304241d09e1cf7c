namespace JalriNia.Utility
{
    public static class IntExtension
    {
        /// <summary>
        /// Whether the number is odd, e.g. a page number: 3 gives true, 4 and -4 false.
        /// </summary>
        public static bool IsOdd(this int value)
        {
            return value % 2 != 0;
        }

        public static bool IsEven(this int value)
        {
            return value % 2 == 0;
        }
    }
}
