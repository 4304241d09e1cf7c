using System.Runtime.InteropServices;

namespace JalriNia.Utility.OfficeAutomation
{
    public static class ComObjectExtension
    {
        /// <summary>
        /// Releases an Office COM wrapper until its reference count reaches zero. A null or non-COM
        /// object is left alone, and no failure escapes, so it can be called from finally blocks.
        /// </summary>
        public static void NAR(this object comObj)
        {
            try
            {
                if (comObj != null && Marshal.IsComObject(comObj))
                {
                    while (Marshal.ReleaseComObject(comObj) > 0) ;
                }
            }
            catch
            {
            }
        }
    }
}
