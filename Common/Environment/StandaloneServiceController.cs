using System;
using System.Diagnostics;
using System.Linq;

namespace Misaria.Norterel.Standalone.Common.Environment
{
    /// <summary>
    /// The product's Windows service, controlled through Windows' sc.exe. Where sc ends with an
    /// exit code other than 0, each member throws InvalidOperationException holding its output.
    /// </summary>
    public static class StandaloneServiceController
    {
        private const string ServiceName = "NorteRelStandalone";

        /// <summary>
        /// Whether the service's state is RUNNING.
        /// </summary>
        public static bool Running
        {
            get
            {
                return RunSc("query " + ServiceName)
                    .Split('\n')
                    .Any(line => line.Trim().StartsWith("STATE") && line.Contains("RUNNING"));
            }
        }

        public static void Start()
        {
            RunSc("start " + ServiceName);
        }

        public static void Stop()
        {
            RunSc("stop " + ServiceName);
        }

        /// <summary>
        /// Sets the service to start automatically, so that it comes back by itself.
        /// </summary>
        public static void SetWakeupAutomaticStart()
        {
            RunSc("config " + ServiceName + " start= auto");
        }

        private static string RunSc(string arguments)
        {
            var startInfo = new ProcessStartInfo("sc", arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
            };
            using (var process = Process.Start(startInfo))
            {
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                if (process.ExitCode != 0)
                {
                    throw new InvalidOperationException("sc " + arguments + " failed (" + process.ExitCode + "): " + output);
                }
                return output;
            }
        }
    }
}
