using System;
using System.Runtime.InteropServices;

namespace JalriNia.Utility.Configuration
{
    /// <summary>
    /// Checks a Windows account (used by the service installers).
    /// </summary>
    public static class WindowCredentials
    {
        private const int LOGON32_LOGON_NETWORK = 3;
        private const int LOGON32_PROVIDER_DEFAULT = 0;

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// True when Windows accepts the password for the user, given as "DOMAIN\user",
        /// "MACHINE\user" or "user@domain".
        /// </summary>
        public static bool CheckUser(string userName, string password)
        {
            string domain = null;
            int slash = userName.IndexOf('\\');
            if (slash >= 0)
            {
                domain = userName.Substring(0, slash);
                userName = userName.Substring(slash + 1);
            }

            IntPtr token;
            if (!LogonUser(userName, domain, password, LOGON32_LOGON_NETWORK, LOGON32_PROVIDER_DEFAULT, out token)) return false;
            CloseHandle(token);
            return true;
        }
    }
}
