using System.IO;
using Microsoft.Win32;
using Misaria.Norterel.Standalone.Common.Environment;

namespace Misaria.Norterel.Standalone.Common.Define
{
    /// <summary>
    /// 設定定義
    /// </summary>
    public class StandaloneSettingDefine
    {
        private const string SettingKeyPath = StandaloneLicenseDefine.RegistryKeyPath + @"\Setting";

        public static StandaloneSettingDefine Instance { get; } = new StandaloneSettingDefine();

        private StandaloneSettingDefine()
        {
        }

        /// <summary>
        /// Writes each default setting that is missing; a value already present stays as it is.
        /// Registry errors go to the caller.
        /// </summary>
        public void AdjustRegistries()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(SettingKeyPath))
            {
                SetDefault(key, "ServerPort", 50443, RegistryValueKind.DWord);
                SetDefault(key, "DataPath", Path.Combine(EnvironmentUtils.ProgramDataPath, "NorteRel", "Standalone", "Data"), RegistryValueKind.String);
            }
        }

        private static void SetDefault(RegistryKey key, string name, object value, RegistryValueKind kind)
        {
            if (key.GetValue(name) == null)
            {
                key.SetValue(name, value, kind);
            }
        }
    }
}
