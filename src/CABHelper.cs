/*
 * Installs and removes cab packages on Windows CE. Each method starts the platform's wceload or
 * unload program, waits for it to exit, and then flushes the registry through RegistryHelper. On
 * any other platform, or when the given file does not exist, both methods return without doing
 * anything.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace CommunicationServer.Protocols
{
    internal class CabHelper
    {
        public static void Uninstall(string path, string cabName)
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return;
            }

            if (!File.Exists(path))
            {
                return;
            }

            var newLocation = String.Format(@"\Windows\{0}", Path.GetFileName(path));

            var arguments = String.Format(@"Weldera Electronics AB {0}", cabName);

            // The unload file is moved into \Windows under its own file name before unload runs.
            // File.Move throws if a file with that name already exists there.
            File.Move(path, newLocation);
            using (var process = Process.Start("unload", arguments))
            {
                process.WaitForExit();
            }

            RegistryHelper.FlushRegistry();
        }

        /// <summary>
        /// Installs the specified cab file.
        /// </summary>
        /// <param name="filePath">Path to cab file.</param>
        public static void Install(string filePath)
        {
            if (Environment.OSVersion.Platform != PlatformID.WinCE)
            {
                return;
            }

            filePath = filePath.Replace("\\", "/");
            if (!File.Exists(filePath))
            {
                return;
            }

            var arguments = String.Format(@"{0} ""{1}""", "/noaskdest /noui /delete 1", filePath);
            using (var process = Process.Start("wceload", arguments))
            {
                process.WaitForExit();
            }

            RegistryHelper.FlushRegistry();
        }
    }
}
