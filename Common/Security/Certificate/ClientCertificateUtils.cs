using System.Security.Cryptography;

namespace Misaria.Norterel.Standalone.Common.Security.Certificate
{
    /// <summary>
    /// The client key, kept in a persisted machine key container.
    /// </summary>
    public static class ClientCertificateUtils
    {
        private const string KeyContainerName = "NorteRelStandaloneClient";

        /// <summary>
        /// The provider on the client key container: the first read creates a 2048-bit key pair
        /// there, later reads give the same key.
        /// </summary>
        public static RSACryptoServiceProvider CryptoServiceProvider
        {
            get
            {
                var parameters = new CspParameters
                {
                    KeyContainerName = KeyContainerName,
                    Flags = CspProviderFlags.UseMachineKeyStore,
                };
                return new RSACryptoServiceProvider(2048, parameters) { PersistKeyInCsp = true };
            }
        }
    }
}
