using System;

namespace JalriNia.Utility
{
    /// <summary>
    /// Raised for a value the renderers cannot handle at all, such as an unsupported format code.
    /// </summary>
    [Serializable]
    public class MidalinFatalException : Exception
    {
        public MidalinFatalException(string message)
            : base(message)
        {
        }
    }
}
