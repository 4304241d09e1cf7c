using System;
using System.Diagnostics;
using System.IO;

namespace JalriNia.Utility
{
    /// <summary>
    /// File system helpers.
    /// </summary>
    public static class IOHelper
    {
        /// <summary>
        /// Joins a folder and a relative part. Unlike Path.Combine, a part starting with '/' or '\'
        /// is still put under the folder ("C:\cfg\" + "/Output/" gives "C:\cfg\Output/"), and a
        /// trailing separator on the part is kept. A part that is already a full path (a drive
        /// letter, a UNC name, one that already starts with the folder, or an existing file named
        /// from the root, as on Linux) is returned as it is.
        /// </summary>
        public static string PathCombine(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1)) return path2;
            if (string.IsNullOrEmpty(path2)) return path1;

            string folder = path1.Replace('\\', '/').TrimEnd('/');
            string part = path2.Replace('\\', '/');
            if ((path2.Length > 1 && path2[1] == ':') || part.StartsWith("//") ||
                (folder.Length > 0 && part.StartsWith(folder + "/")) || (part.StartsWith("/") && File.Exists(part)))
            {
                return path2;
            }

            return path1.TrimEnd('/', '\\') + Path.DirectorySeparatorChar + path2.TrimStart('/', '\\');
        }

        /// <summary>
        /// Joins two URL parts with one '/' between them: "/_files/" + "a.png" gives "/_files/a.png".
        /// </summary>
        public static string URLCombine(string url1, string url2)
        {
            return url1.TrimEnd('/', '\\') + "/" + url2.TrimStart('/', '\\');
        }

        /// <summary>
        /// Runs a command file through the shell, as "cmd /c "file" args", and waits for it to end.
        /// </summary>
        public static void ExecuteCommand(string file, string[] args)
        {
            using (Process process = Process.Start(new ProcessStartInfo("cmd", "/c \"" + file + "\" " + string.Join(" ", args)) { UseShellExecute = false }))
            {
                process.WaitForExit();
            }
        }
    }
}
