using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Telritor.Helpers.Crypto
{
    /// <summary>
    /// Makes self-signed certificates. Open creates the RSA key container that the next
    /// certificate's key is generated in, and Dispose releases it.
    /// </summary>
    public class CryptContext : IDisposable
    {
        #region Private Fields

        private RSACng rsa = null;

        #endregion

        #region Public Methods

        public void Open()
        {
            this.rsa = new RSACng();
        }

        /// <summary>
        /// The certificate is signed with its own SHA-256 RSA key of KeyBitLength bits and holds
        /// that private key, which is exportable when IsPrivateKeyExportable is set.
        /// </summary>
        public X509Certificate2 CreateSelfSignedCertificate(SelfSignedCertProperties properties)
        {
            this.rsa.KeySize = properties.KeyBitLength;
            var request = new CertificateRequest(properties.Name, this.rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using (X509Certificate2 certificate = request.CreateSelfSigned(properties.ValidFrom, properties.ValidTo))
            {
                X509KeyStorageFlags keyStorageFlags = properties.IsPrivateKeyExportable ? X509KeyStorageFlags.Exportable : X509KeyStorageFlags.DefaultKeySet;
                return new X509Certificate2(certificate.Export(X509ContentType.Pkcs12), (string)null, keyStorageFlags);
            }
        }

        public void Dispose()
        {
            if (this.rsa != null)
            {
                this.rsa.Dispose();
                this.rsa = null;
            }
        }

        #endregion
    }
}
