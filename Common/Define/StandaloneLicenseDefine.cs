using System;
using Microsoft.Win32;

namespace Misaria.Norterel.Standalone.Common.Define
{
    /// <summary>
    /// ライセンス定義
    /// </summary>
    public static class StandaloneLicenseDefine
    {
        /// <summary>
        /// The product's key under HKEY_LOCAL_MACHINE, written by its installer.
        /// </summary>
        internal const string RegistryKeyPath = @"SOFTWARE\NorteRel\Standalone";

        private const string LicenseKeyName = "LicenseKey";

        /// <summary>
        /// True when the installer's licence define (a non-empty LicenseKey) is present; a missing
        /// key or value, or a registry error, gives false.
        /// </summary>
        public static bool IsDefineValid
        {
            get
            {
                try
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(RegistryKeyPath))
                    {
                        return key != null && !string.IsNullOrEmpty(key.GetValue(LicenseKeyName) as string);
                    }
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }
    }
}
