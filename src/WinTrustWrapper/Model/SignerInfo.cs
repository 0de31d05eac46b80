/*
 * Managed copy of one signer's details read from WinVerifyTrust provider data: its error code, the
 * friendly names of its hash and encryption algorithms, and its certificate chain.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zenlavo.DigitalSignatureCheck.NativeInterop;

namespace Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model
{
    class SignerInfo
    {
        /// <summary>
        /// The null-conditional access keeps ToString working for an empty chain, where
        /// LeafCertificate is null. CodeSignatureVerifier puts this text into every failure
        /// message.
        /// </summary>
        public string Summary => $"Error={Error} Hash={HashAlgorithm} Enc={HashEncAlgorithm} " +
            $"Subject='{LeafCertificate?.Subject}' Issuer='{LeafCertificate?.Issuer}'";

        public CryptoError Error { get; set; }

        public string HashAlgorithm { get; set; }

        public string HashEncAlgorithm { get; set; }

        public X509Certificate2[] CertChain { get; set; }
        /// <summary>
        /// The first chain entry in the order GetSignerInfo builds it, or null when the chain is
        /// empty.
        /// </summary>
        public X509Certificate2 LeafCertificate => CertChain.FirstOrDefault();

        public SignerInfo(CryptoError error, string hashAlgorithm, string hashEncAlgorithm, X509Certificate2[] certChain)
        {
            Error = error;
            HashAlgorithm = hashAlgorithm;
            HashEncAlgorithm = hashEncAlgorithm;
            CertChain = certChain;
        }

        public override string ToString()
        {
            return Summary;
        }
    }
}
