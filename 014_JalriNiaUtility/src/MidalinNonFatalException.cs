using System;

namespace JalriNia.Utility
{
    /// <summary>
    /// Raised when one step fails in a way the caller can log, retry or work around.
    /// </summary>
    [Serializable]
    public class MidalinNonFatalException : Exception
    {
        public MidalinNonFatalException(string message)
            : base(message)
        {
        }
    }
}
