/*
 * Reads the server certificate embedded in this assembly and checks for it in, or adds it to, the
 * local machine's trusted root store. Each public member loads the certificate afresh from the
 * resource and opens the store through OpenRootStore, disposing the store when done.
 */
using System.IO;
using System.Security.Cryptography.X509Certificates;

namespace Misaria.Norterel.Standalone.Common.Security.Certificate
{
    /// <summary>
    /// The local server's certificate (ServerCertificate.cer, embedded) in the local machine's
    /// trusted root store.
    /// </summary>
    public static class ServerCertificateUtils
    {
        /// <summary>
        /// Whether the trusted root store holds the server certificate, found by thumbprint.
        /// </summary>
        public static bool ServerCertificateInstalled
        {
            get
            {
                using (var store = OpenRootStore(OpenFlags.ReadOnly))
                {
                    // Matching is by thumbprint with validOnly false, so an expired or untrusted
                    // copy of the same certificate still counts as installed.
                    return store.Certificates.Find(X509FindType.FindByThumbprint, LoadServerCertificate().Thumbprint, false).Count > 0;
                }
            }
        }

        public static void InstallServerCertificate()
        {
            using (var store = OpenRootStore(OpenFlags.ReadWrite))
            {
                store.Add(LoadServerCertificate());
            }
        }

        internal static X509Certificate2 LoadServerCertificate()
        {
            // This overload qualifies the resource name with the type's namespace.
            using (var stream = typeof(ServerCertificateUtils).Assembly.GetManifestResourceStream(typeof(ServerCertificateUtils), "ServerCertificate.cer"))
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return new X509Certificate2(memory.ToArray());
            }
        }

        /// <summary>
        /// The store comes back already open; the caller owns it and must dispose it. Opening
        /// LocalMachine Root read-write needs administrator rights.
        /// </summary>
        internal static X509Store OpenRootStore(OpenFlags flags)
        {
            var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
            store.Open(flags);
            return store;
        }
    }
}
