using System.Diagnostics;
using System.Security.Principal;

namespace Misaria.Norterel.Standalone.Common.Environment
{
    /// <summary>
    /// 実行環境
    /// </summary>
    public static class EnvironmentUtils
    {
        /// <summary>
        /// The common application data folder (ProgramData on Windows).
        /// </summary>
        public static string ProgramDataPath
        {
            get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData); }
        }

        /// <summary>
        /// Whether the current Windows identity is in the Administrators role.
        /// </summary>
        public static bool IsAdministrator()
        {
            using (var identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }
        }

        /// <summary>
        /// Starts fileName elevated (the shell's "runas" verb). Returns true when it started and,
        /// where waited on, ended with exit code 0. Exceptions, such as the user refusing
        /// elevation, go to the caller.
        /// </summary>
        public static bool RunElevated(string fileName, string arguments, bool wait)
        {
            var startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
            };
            using (var process = Process.Start(startInfo))
            {
                if (process == null)
                {
                    return false;
                }
                if (!wait)
                {
                    return true;
                }
                process.WaitForExit();
                return process.ExitCode == 0;
            }
        }
    }
}
