/*
 * Holds a shared spreadsheet XML namespace string constant and a logger for this class; no methods
 * are defined here.
 */
using log4net;
using JalriNia.Domain.RD;
using JalriNia.Utility;

namespace JalriNia.Domain.ExcelML
{
    public static class ExcelMLHelper
    {
        public const string sns2003 = "urn:schemas-microsoft-com:office:spreadsheet";     

        private static readonly ILog log = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);       
    }
}
