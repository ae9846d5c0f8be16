/*
 * These tests work on HKEY_LOCAL_MACHINE directly, so the setting test needs administrator rights.
 */
using Microsoft.Win32;
using Misaria.Norterel.Standalone.Common.Define;
using Xunit;

namespace Misaria.Norterel.Standalone.Common.Tests
{
    public class DefineTests
    {
        /// <summary>
        /// This repeats the path StandaloneSettingDefine builds from RegistryKeyPath; the two must
        /// change together.
        /// </summary>
        private const string SettingKeyPath = @"SOFTWARE\NorteRel\Standalone\Setting";

        // Initialize mode: nothing here writes the installer's licence define.
        [Fact]
        public void LicenceDefineIsNotValidWithoutTheInstallersKey()
        {
            Assert.False(StandaloneLicenseDefine.IsDefineValid);
        }

        [Fact]
        public void AdjustRegistriesWritesMissingDefaultsAndKeepsSetValues()
        {
            // With false, DeleteSubKeyTree does not throw when the key is absent, so each run
            // starts without a Setting key.
            Registry.LocalMachine.DeleteSubKeyTree(SettingKeyPath, false);
            try
            {
                using (var key = Registry.LocalMachine.CreateSubKey(SettingKeyPath))
                {
                    // A preset port shows that AdjustRegistries keeps existing values: 8443 must
                    // survive rather than become the default 50443.
                    key.SetValue("ServerPort", 8443, RegistryValueKind.DWord);
                }

                StandaloneSettingDefine.Instance.AdjustRegistries();

                using (var key = Registry.LocalMachine.OpenSubKey(SettingKeyPath))
                {
                    Assert.Equal(8443, key.GetValue("ServerPort"));
                    // DataPath was missing, so it receives the default path, which ends in the
                    // Data folder.
                    Assert.EndsWith("Data", (string)key.GetValue("DataPath"));
                }
            }
            finally
            {
                Registry.LocalMachine.DeleteSubKeyTree(SettingKeyPath, false);
            }
        }
    }
}
