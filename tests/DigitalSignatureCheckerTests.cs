/*
 * Drives DigitalSignatureChecker.IsSignatureValid end to end against freshly signed DLL copies and
 * asserts both the verdict and the exceptions it reports. Before any test runs, the type
 * initializer exports a PEM bundle holding one root. Sign issues a leaf under a chosen root and
 * chains signing-tool runs, each output feeding the next. Check temporarily replaces the first
 * entry of CodeSignatureVerifier.PublicKeyPins with a key hash, and AssertRejected narrows Check
 * to exactly one exception of a given type and message.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Xunit;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Exceptions;

namespace Zenlavo.DigitalSignatureCheck.Tests
{
    /// <summary>
    /// Signs copies of the library's own DLL with osslsigncode under test roots, and checks them
    /// through the wintrust.dll stand-in, which trusts the roots in SSL_CERT_FILE.
    /// </summary>
    public class DigitalSignatureCheckerTests
    {
        /// <summary>
        /// The subject used by the passing tests; each SubjectOutsideTheAllowedSetsIsRejected row
        /// alters its organisation part.
        /// </summary>
        private const string CompanySubject = "C=HU, L=Budapest, O=Zenlavo Kft., CN=Zenlavo Kft.";
        /// <summary>
        /// Created once per run, with Sign's Guid-based names keeping each test's files apart.
        /// </summary>
        private static readonly string Folder = Directory.CreateTempSubdirectory().FullName;
        /// <summary>
        /// The library's own assembly, which is the input to every signing and the
        /// TRUST_E_NOSIGNATURE case.
        /// </summary>
        private static readonly string UnsignedDll = typeof(DigitalSignatureChecker).Assembly.Location;
        /// <summary>
        /// This is the only root written into the bundle; roots made later through CreateRoot stay
        /// untrusted.
        /// </summary>
        private static readonly X509Certificate2 TrustedRoot = CreateRoot("CN=Test Root");

        [DllImport("libc.so.6")]
        private static extern int setenv(string name, string value, int overwrite);

        /// <summary>
        /// Static field initializers run in text order before this body, so Folder and TrustedRoot
        /// already exist here.
        /// </summary>
        static DigitalSignatureCheckerTests()
        {
            // The stand-in reads the native environment, which Environment.SetEnvironmentVariable
            // does not change on Linux.
            var bundle = Path.Combine(Folder, "trusted.pem");
            File.WriteAllText(bundle, TrustedRoot.ExportCertificatePem());
            // Passing overwrite as 1 replaces any SSL_CERT_FILE inherited from the launching
            // environment.
            setenv("SSL_CERT_FILE", bundle, 1);
        }

        private static X509Certificate2 CreateRoot(string subject)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Marks the certificate as a CA with no path-length limit, and makes the extension
            // critical, so the root can issue Sign's leaves.
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            // Valid from one day ago to one day ahead, which contains the leaf window of one hour
            // ago to twelve hours ahead.
            return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        }

        /// <summary>
        /// Signs a copy of the unsigned DLL by a new leaf under root, once for each digest, each
        /// after the first nested in the one before.
        /// </summary>
        private static (string Path, X509Certificate2 Leaf) Sign(X509Certificate2 root, string subject, params string[] digests)
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest(subject, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Signing needs the root's private key, which CreateRoot's self-signed result carries;
            // the 8 random bytes become the serial number.
            var leaf = request.Create(root, DateTimeOffset.UtcNow.AddHours(-1), DateTimeOffset.UtcNow.AddHours(12), RandomNumberGenerator.GetBytes(8));
            var name = Path.Combine(Folder, Guid.NewGuid().ToString("N"));
            // The certificate file holds the leaf and then the root, so both are handed to the
            // signing tool.
            File.WriteAllText(name + ".pem", leaf.ExportCertificatePem() + "\n" + root.ExportCertificatePem());
            File.WriteAllText(name + ".key", key.ExportPkcs8PrivateKeyPem());

            var input = UnsignedDll;
            // For sha1 then sha256, pass 0 writes name.0.dll with a SHA-1 signature, and pass 1
            // adds -nest, writes name.1.dll, and returns it. With no digests, the unsigned path
            // comes back.
            for (var i = 0; i < digests.Length; i++)
            {
                var start = new ProcessStartInfo("osslsigncode") { ArgumentList = { "sign" }, RedirectStandardOutput = true };
                if (i > 0)
                    start.ArgumentList.Add("-nest");
                foreach (var argument in new[] { "-certs", name + ".pem", "-key", name + ".key", "-h", digests[i], "-in", input, "-out", $"{name}.{i}.dll" })
                    start.ArgumentList.Add(argument);
                using var process = Process.Start(start);
                // Draining the redirected output before WaitForExit keeps the child from blocking
                // on a full pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                // A failed signing stops the test here, before any check touches an unwritten
                // file.
                Assert.Equal(0, process.ExitCode);
                input = $"{name}.{i}.dll";
            }
            return (input, leaf);
        }

        private static List<Exception> Check(string path, bool expected, X509Certificate2 pinned = null)
        {
            // Collects every exception the checker passes to its callback, in order.
            var rejected = new List<Exception>();
            // Saved here and restored in the finally block, so a failing assertion cannot leave a
            // test key pinned for later tests.
            var productPin = CodeSignatureVerifier.PublicKeyPins[0];
            if (pinned != null)
                CodeSignatureVerifier.PublicKeyPins[0] = Convert.ToHexStringLower(SHA256.HashData(pinned.GetPublicKey()));
            try
            {
                Assert.Equal(expected, DigitalSignatureChecker.IsSignatureValid(path, rejected.Add));
            }
            finally
            {
                CodeSignatureVerifier.PublicKeyPins[0] = productPin;
            }
            return rejected;
        }

        private static void AssertRejected<T>(string path, string cause, X509Certificate2 pinned = null)
        {
            // Exactly one exception must be reported, and it must be of type T itself, not a
            // subclass; its message only has to contain cause.
            var rejected = Assert.Single(Check(path, false, pinned));
            Assert.IsType<T>(rejected);
            Assert.Contains(cause, rejected.Message);
        }

        [Fact]
        public void CompanySignatureWithPinnedKeyIsValid()
        {
            var signed = Sign(TrustedRoot, CompanySubject, "sha256");
            Assert.Empty(Check(signed.Path, true, signed.Leaf));
        }

        [Fact]
        public void SignatureWithoutPinnedKeyIsRejected()
        {
            // With no pin passed, PublicKeyPins[0] keeps its own value, which a freshly generated
            // key does not match.
            AssertRejected<SignatureVerificationException>(Sign(TrustedRoot, CompanySubject, "sha256").Path, "pinned public key");
        }

        [Theory]
        [InlineData("C=HU, L=Budapest, O=Other Kft., CN=Other Kft.", "AbbreveationInRequirementsInvalid")]
        [InlineData("C=HU, L=Budapest, O=Zenlavo Kft., O=Zenlavo Kft., CN=Zenlavo Kft.", "AbbreveationUsedMore")]
        [InlineData("C=HU, L=Budapest, O=\"Zenlavo Kft., Budapest\", CN=Zenlavo Kft.", "SubjectContainsInvalidCharacter")]
        public void SubjectOutsideTheAllowedSetsIsRejected(string subject, string cause)
        {
            // Pinning this leaf's key means the subject is the part expected to fail, named by
            // cause.
            var signed = Sign(TrustedRoot, subject, "sha256");
            AssertRejected<SignatureVerificationException>(signed.Path, cause, signed.Leaf);
        }

        [Fact]
        public void DigestOtherThanSha256IsRejected()
        {
            // Only the digest differs from the valid case.
            var signed = Sign(TrustedRoot, CompanySubject, "sha512");
            AssertRejected<SignatureVerificationException>(signed.Path, "algorithm is not allowed: sha512", signed.Leaf);
        }

        [Fact]
        public void FileThatWinVerifyTrustRejectsIsInvalid()
        {
            var signed = Sign(TrustedRoot, CompanySubject, "sha256");
            var changed = signed.Path + ".changed.dll";
            var bytes = File.ReadAllBytes(signed.Path);
            // Flipping one bit after signing makes the contents disagree with the signed digest.
            bytes[1000] ^= 1;
            File.WriteAllBytes(changed, bytes);
            // This root is absent from the bundle, so its chain fails with CERT_E_UNTRUSTEDROOT.
            var untrusted = Sign(CreateRoot("CN=Untrusted Root"), CompanySubject, "sha256");

            AssertRejected<WinTrustVerifyException>(changed, "WinVerifyTrust returned TRUST_E_BAD_DIGEST", signed.Leaf);
            AssertRejected<WinTrustVerifyException>(untrusted.Path, "WinVerifyTrust returned CERT_E_UNTRUSTEDROOT", untrusted.Leaf);
            // No pin is passed for these two cases, and missing.dll is never created in Folder.
            AssertRejected<WinTrustVerifyException>(UnsignedDll, "WinVerifyTrust returned TRUST_E_NOSIGNATURE");
            AssertRejected<WinTrustVerifyException>(Path.Combine(Folder, "missing.dll"), "WinVerifyTrust returned TRUST_E_SUBJECT_FORM_UNKNOWN");
        }

        [Fact]
        public void Sha1SignatureWithNestedSha256IsValid()
        {
            // The SHA-1 primary signature carries the SHA-256 one nested inside it, and Check
            // asserts a valid result.
            var signed = Sign(TrustedRoot, CompanySubject, "sha1", "sha256");
            Check(signed.Path, true, signed.Leaf);
        }
    }
}
