using System;

namespace JalriNia.Utility.ComponentModel
{
    /// <summary>
    /// The range a numeric property may take in the property grid (NumericUpDownTypeConverter and
    /// NumericUpDownTypeEditor read it).
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class MinMaxAttribute : Attribute
    {
        public int Min { get; private set; }
        public int Max { get; private set; }

        public MinMaxAttribute(int min, int max)
        {
            Min = min;
            Max = max;
        }
    }
}
