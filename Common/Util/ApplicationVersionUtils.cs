using System.Reflection;

namespace Misaria.Norterel.Standalone.Common.Util
{
    /// <summary>
    /// アプリケーションバージョン
    /// </summary>
    public static class ApplicationVersionUtils
    {
        /// <summary>
        /// The running program's (entry assembly's) version, e.g. "1.0.0.0".
        /// </summary>
        public static string GetCurrentVersion()
        {
            return Assembly.GetEntryAssembly().GetName().Version.ToString();
        }
    }
}
