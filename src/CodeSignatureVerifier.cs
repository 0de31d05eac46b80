/*
 * Checks each signature on a file that WinVerifyTrust verifies, and keeps the ones whose signer
 * also passes extra local rules. VerifyAndGetValidSignatures works out how many signatures to
 * check and verifies each index through WinTrustWrapper.Verify. On Windows 8 or later it first
 * makes a count-only call. It then runs three checks on the returned SignerInfo: the leaf subject
 * against fixed accepted name sets in ValidateSubject, a SHA-256 public-key pin over the chain,
 * and the names of the hash and encryption algorithms. Any failed check throws through
 * FailVerification, so the first failure ends that signature's checks. The exception goes to the
 * caller's handler and the loop moves on to the next index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Exceptions;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model;

namespace Zenlavo.DigitalSignatureCheck
{
    internal static class CodeSignatureVerifier
    {
        /// <summary>
        /// Lowercase hex SHA-256 digests of the bytes that X509Certificate.GetPublicKey returns. A
        /// signature is kept only if some certificate in its chain hashes to one of these.
        /// </summary>
        public static readonly string[] PublicKeyPins = {
                "573563a85e6eb659a1d9c0a3bce84a9537d3b5212e3a9ceeb4ccbd70e3ae7be5"
        };

        /// <summary>
        /// Outcome codes of ValidateSubject. The caller only tells NoError apart from the rest, and
        /// puts the code's name into the failure message.
        /// </summary>
        private enum UpdateVerificationResult
        {
            UnknownError = 0,
            NoError,
            SubjectHasNoEqual,
            SubjectKeyIsNull,
            AbbreveationIsInvalid,
            AbbreveationUsedMore,
            AbbreveationInRequirementsInvalid,
            UnverifiedEmbeddedSignature,
            SubjectContainsInvalidCharacter,
            InvalidSignatureAlgorithm,
        }

        /// <summary>
        /// Windows 8 reports version 6.2, so any 6.x with minor 2 or more, or any major above 6,
        /// counts. For example, 6.1 gives false and 10.0 gives true.
        /// </summary>
        private static bool IsAtLeastWin8()
        {
            var win8OrHigher = false;
            var osVersion = Environment.OSVersion.Version;

            if (osVersion.Major > 6 || (osVersion.Major == 6 && osVersion.Minor >= 2))
                win8OrHigher = true;

            return win8OrHigher;
        }

        /// <summary>
        /// Parses a distinguished-name string into lowercase key/value pairs and accepts it only if
        /// one accepted set of keys matches. Worked example: "CN=A, O=A, C=X" is lowercased and
        /// split on commas into "cn=a", " o=a" and " c=x". The single space after each comma is
        /// then dropped from the key, giving the keys cn, o and c.
        /// </summary>
        private static UpdateVerificationResult ValidateSubject(string subject)
        {
            subject = subject.ToLower();
            // Control characters, double quotes and backslashes are rejected before parsing.
            // Quoted or escaped values, which could carry a comma or an equals sign inside a
            // value, therefore never reach the plain splits below.
            if (subject.Any(x => x < 32 || x == '"' || x == '\\'))
                return UpdateVerificationResult.SubjectContainsInvalidCharacter;

            var subjectDict = new Dictionary<string, string>();
            var subjectEntries = subject.Split(',');

            foreach (var entry in subjectEntries)
            {
                var keyValuePair = entry.Split('=');

                // An entry without '=' fails here, and so does a value that contains one: "cn=a=b"
                // splits into three parts.
                if (keyValuePair.Length != 2)
                    return UpdateVerificationResult.SubjectHasNoEqual;

                if (keyValuePair[0].Length == 0)
                    return UpdateVerificationResult.SubjectKeyIsNull;

                // Only one leading space is removed, so a key such as "  o" still holds a space
                // and is rejected on the next line.
                string abbreveation = keyValuePair[0][0] == ' ' ? keyValuePair[0].Substring(1) : keyValuePair[0];
                if (abbreveation.Length == 0 || abbreveation.Contains(' '))
                    return UpdateVerificationResult.AbbreveationIsInvalid;

                // A repeated key fails rather than overwriting the first one, so each key maps to
                // exactly one value.
                if (subjectDict.ContainsKey(abbreveation))
                    return UpdateVerificationResult.AbbreveationUsedMore;

                subjectDict[abbreveation] = keyValuePair[1];
            }

            // Each inner array is one accepted identity. The subject passes if, for at least one
            // of them, every listed key is present with one of its allowed lowercase values. Keys
            // that are not listed, such as ou, are ignored. The first two sets also require a
            // locality; the third does not.
            var requirementInSubjectIsValid = new[] {
                new[] {
                    new { Abbr = "o", AllowedValues = new[] { "zenlavo kft.", "zenlavo kft" } },
                    new { Abbr = "cn", AllowedValues = new[] { "zenlavo kft.", "zenlavo kft" } },
                    new { Abbr = "c", AllowedValues = new[] { "hu" } },
                    new { Abbr = "l", AllowedValues = new[] { "budapest" } }
                },
                new[] {
                    new { Abbr = "o", AllowedValues = new[] { "zenlavo zrt.", "zenlavo zrt" } },
                    new { Abbr = "cn", AllowedValues = new[] { "zenlavo zrt.", "zenlavo zrt" } },
                    new { Abbr = "c", AllowedValues = new[] { "hu" } },
                    new { Abbr = "l", AllowedValues = new[] { "budapest" } }
                },
                new[] {
                    new { Abbr = "o", AllowedValues = new[] { "zenlavo ag" } },
                    new { Abbr = "cn", AllowedValues = new[] { "zenlavo ag" } },
                    new { Abbr = "c", AllowedValues = new[] { "ch" } }
                }
            }.Any(requirements =>
                    requirements.All(req => subjectDict.ContainsKey(req.Abbr) &&
                    req.AllowedValues.Contains(subjectDict[req.Abbr])));

            if (!requirementInSubjectIsValid)
                return UpdateVerificationResult.AbbreveationInRequirementsInvalid;

            return UpdateVerificationResult.NoError;
        }

        /// <summary>
        /// Uses the same 6.2 threshold as IsAtLeastWin8. SHA-1 is therefore accepted only on
        /// systems older than Windows 8, where only the primary signature is checked.
        /// </summary>
        private static bool IsSha1Allowed()
        {
            var sha1IsAllowed = true;
            var osVersion = Environment.OSVersion.Version;

            if (osVersion.Major > 6 || (osVersion.Major == 6 && osVersion.Minor >= 2))
                sha1IsAllowed = false;

            return sha1IsAllowed;
        }

        /// <summary>
        /// Holds the signer being checked, so every failure message can include its Summary through
        /// SignerInfo.ToString.
        /// </summary>
        private struct SignatureContext
        {
            public SignerInfo si;
        }

        /// <summary>
        /// Always throws, so code after a call runs only when the check passed.
        /// VerifyAndGetValidSignatures catches this exception per signature.
        /// </summary>
        private static void FailVerification(string message, ref SignatureContext context)
        {
            throw new SignatureVerificationException(
                $"{message}. Signature: {context.si}");
        }

        /// <summary>
        /// Compares the lowercased name against lowercase entries, so for example "SHA256" matches
        /// "sha256".
        /// </summary>
        private static void EnsureAlgorithmAllowed(string value, string[] allowedAlgos, ref SignatureContext context)
        {
            if (!allowedAlgos.Contains(value.ToLower()))
            {
                FailVerification($"The following algorithm is not allowed: {value}. Allowed algorithms: {string.Join(", ", allowedAlgos)}", ref context);
            }
        }

        /// <summary>
        /// Verifies the primary signature and, from Windows 8, every secondary one, then checks each
        /// signer's subject, pinned keys and algorithms. Returns the signers that pass; each rejected
        /// signature goes to invalidSignatureHandler.
        /// </summary>
        public static List<SignerInfo> VerifyAndGetValidSignatures(string fsPath, Action<Exception> invalidSignatureHandler)
        {
            // Before Windows 8 only the primary signature is verified, with no signature settings.
            // From Windows 8 each index is verified on its own.
            var kind = WinTrustDataKind.Generic;
            uint signatureCount = 1;
            if (IsAtLeastWin8())
            {
                kind = WinTrustDataKind.EnforcePolicy;
                // This count-only call sits outside the try below, so a failure here leaves the
                // method as an exception. Example: a file with a primary and one secondary
                // signature gives cSecondarySigs 1, so indices 0 and 1 are checked.
                signatureCount += WinTrustWrapper.WinTrustWrapper.Verify(fsPath, WinTrustDataKind.SignatureCount).SignatureSettings.cSecondarySigs;
            }

            var validSignatures = new List<SignerInfo>();
            for (uint index = 0; index < signatureCount; index++)
            {
                try
                {
                    // A failed WinVerifyTrust call or signer lookup arrives as
                    // WinTrustVerifyException. That type is a SignatureVerificationException, so
                    // it is handled like a failed local check.
                    var context = new SignatureContext { si = WinTrustWrapper.WinTrustWrapper.Verify(fsPath, kind, index).SignerInfo };

                    var subjectResult = ValidateSubject(context.si.LeafCertificate.Subject);
                    if (subjectResult != UpdateVerificationResult.NoError)
                        FailVerification($"The signer's subject is not allowed: {subjectResult}", ref context);

                    // The pin may match any certificate in the chain, not only the leaf.
                    if (!context.si.CertChain.Any(cert => PublicKeyPins.Contains(Convert.ToHexStringLower(SHA256.HashData(cert.GetPublicKey())))))
                        FailVerification("No certificate in the chain has a pinned public key", ref context);

                    // HashAlgorithm and HashEncAlgorithm are the Oid friendly names that
                    // GetSignerInfo produces.
                    EnsureAlgorithmAllowed(context.si.HashAlgorithm, IsSha1Allowed() ? new[] { "sha256", "sha1" } : new[] { "sha256" }, ref context);
                    EnsureAlgorithmAllowed(context.si.HashEncAlgorithm, new[] { "rsa" }, ref context);

                    validSignatures.Add(context.si);
                }
                catch (SignatureVerificationException ex)
                {
                    // With a null handler a rejected signature is dropped silently. Only
                    // signatures that passed every check are returned.
                    invalidSignatureHandler?.Invoke(ex);
                }
            }

            return validSignatures;
        }
    }
}
