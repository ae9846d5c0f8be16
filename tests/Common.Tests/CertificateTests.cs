/*
 * These tests use the real machine root store and a persisted machine key container, so they
 * change machine state and need administrator rights.
 */
using System.Security.Cryptography.X509Certificates;
using Misaria.Norterel.Standalone.Common.Security.Certificate;
using Xunit;

namespace Misaria.Norterel.Standalone.Common.Tests
{
    public class CertificateTests
    {
        [Fact]
        public void ServerCertificateIsInstalledWhenMissing()
        {
            var certificate = ServerCertificateUtils.LoadServerCertificate();
            using (var root = ServerCertificateUtils.OpenRootStore(OpenFlags.ReadWrite))
            {
                try
                {
                    // Removing the certificate first makes the check start from the missing state,
                    // whatever earlier runs left behind.
                    root.Remove(certificate);
                    Assert.False(ServerCertificateUtils.ServerCertificateInstalled);

                    ServerCertificateUtils.InstallServerCertificate();
                    Assert.True(ServerCertificateUtils.ServerCertificateInstalled);
                }
                finally
                {
                    // The store is left without the certificate, even when an assertion fails.
                    root.Remove(certificate);
                }
            }
        }

        [Fact]
        public void ClientKeyPersistsAcrossReads()
        {
            string first = ClientCertificateUtils.CryptoServiceProvider.ToXmlString(false);
            // ToXmlString(false) exports only the public key, so equal strings show that the
            // second read reopened the persisted key rather than making a new one.
            Assert.Equal(first, ClientCertificateUtils.CryptoServiceProvider.ToXmlString(false));
        }
    }
}
