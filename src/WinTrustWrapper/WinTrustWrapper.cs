/*
 * Runs one WinVerifyTrust verification of a file and turns the outcome into a
 * WinTrustVerifyResult. Verify builds WINTRUST_DATA and its nested structures in a
 * NativeObjectPool and calls WinVerifyTrust with the verify state action. It reads the native
 * structures back and extracts the signer from the returned state handle through GetSignerInfo. It
 * then calls WinVerifyTrust again with the close action before the pool frees its memory. Generic
 * verifies the primary signature without signature settings, EnforcePolicy verifies the signature
 * at a given index, and SignatureCount only asks how many secondary signatures exist.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Zenlavo.DigitalSignatureCheck.NativeInterop;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Exceptions;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model;
using static Zenlavo.DigitalSignatureCheck.NativeInterop.WinApi;

namespace Zenlavo.DigitalSignatureCheck.WinTrustWrapper
{
    static class WinTrustWrapper
    {
        /// <summary>
        /// True for 6.1 with a non-empty service pack string, or for any later version. It decides
        /// whether WTD_DISABLE_MD2_MD4 is added to the provider flags.
        /// </summary>
        private static bool IsAtLeastWin7Sp1()
        {
            var osVersion = Environment.OSVersion.Version;
            if (osVersion.Major > 6 || (osVersion.Major == 6 && osVersion.Minor > 1) || (osVersion.Major == 6 && osVersion.Minor == 1 && !String.IsNullOrEmpty(Environment.OSVersion.ServicePack)))
                return true;

            return false;
        }

        public static WinTrustVerifyResult Verify(string filePath, WinTrustDataKind kind, uint signatureIndex = 0)
        {
            // The using block outlives the finally below, so the close call still has valid native
            // memory.
            using (var pool = new NativeObjectPool())
            {

                CryptoError? error = null;
                WINTRUST_DATA winTrustData = null;
                WINTRUST_SIGNATURE_SETTINGS signatureSettings = null;
                SignerInfo signerInfo = null;

                // Captures the locals rather than their current values, so the result shows
                // whatever was filled in when it is called, including on the failure path.
                WinTrustVerifyResult GetResult()
                {
                    return new WinTrustVerifyResult(
                        winTrustData: winTrustData,
                        signatureSettings: signatureSettings,
                        signerInfo: signerInfo,
                        error: error);
                }

                try
                {
                    // Nested structures are copied into the pool by pool.Get while this
                    // initializer runs, so their pointers exist before winTrustData itself is
                    // marshaled. Signature settings are built only for the non-Generic kinds and
                    // are also assigned to signatureSettings, so ReadBackToManaged later updates
                    // that same object. EnforcePolicy asks for the signature at signatureIndex,
                    // SignatureCount asks only for the secondary count, and both attach a
                    // strong-signature policy given by OID.
                    winTrustData = new WINTRUST_DATA
                    {
                        pPolicyCallbackData = IntPtr.Zero,
                        pSIPClientData = IntPtr.Zero,
                        UIChoice = UIChoice.WTD_UI_NONE,
                        UIContext = UIContext.WTD_UICONTEXT_EXECUTE,
                        UnionChoice = UnionChoice.WTD_CHOICE_FILE,
                        RevocationChecks = RevocationChecks.WTD_REVOKE_WHOLECHAIN,
                        dwProvFlags = ProviderFlags.WTD_REVOCATION_CHECK_CHAIN |
                                        (IsAtLeastWin7Sp1() ? ProviderFlags.WTD_DISABLE_MD2_MD4 : 0),
                        pwszURLReference = null,
                        StateAction = StateAction.WTD_STATEACTION_VERIFY,
                        hWVTStateData = IntPtr.Zero,
                        pFile = pool.Get(new WINTRUST_FILE_INFO()
                        {
                            pcwszFilePath = filePath
                        }),
                        pSignatureSettings = kind != WinTrustDataKind.Generic ? pool.Get(signatureSettings = new WINTRUST_SIGNATURE_SETTINGS
                        {
                            dwIndex = signatureIndex,
                            dwFlags = kind == WinTrustDataKind.EnforcePolicy
                                ? SignatureSettingsFlags.WSS_VERIFY_SPECIFIC
                                : SignatureSettingsFlags.WSS_GET_SECONDARY_SIG_COUNT,
                            cSecondarySigs = 0,
                            dwVerifiedSigIndex = 0,
                            pCryptoPolicy = pool.Get(new CERT_STRONG_SIGN_PARA()
                            {
                                dwInfoChoice = InfoChoice.CERT_STRONG_SIGN_OID_INFO_CHOICE,
                                pszOID = "1.3.6.1.4.1.311.72.1.1"
                            })
                        }) : IntPtr.Zero
                    };

                    // pool.Get(winTrustData) copies the fully built structure into native memory
                    // just before the call. The return code is cast to CryptoError.
                    error = (CryptoError)WinVerifyTrust(
                        INVALID_HANDLE_VALUE,
                        ActionGenericVerifyV2,
                        pool.Get(winTrustData));
                    // Copies what WinVerifyTrust wrote back into the managed objects, notably
                    // hWVTStateData on winTrustData and cSecondarySigs on signatureSettings, which
                    // the code below and the caller read.
                    pool.ReadBackToManaged();

                    // For SignatureCount a non-success code is not thrown; it is only returned in
                    // the result's Error.
                    if (kind != WinTrustDataKind.SignatureCount)
                    {
                        // signer cert info
                        signerInfo = GetSignerInfo(winTrustData.hWVTStateData);

                        // The signer is read before this check, so a failed verification still
                        // shows its signer details in the exception message.
                        if (error != CryptoError.ERROR_SUCCESS)
                            throw new CryptoErrorException(
                                error: error.Value,
                                message: $"WinVerifyTrust returned {error}");
                        // A non-zero per-signer dwError also rejects the signature, even when
                        // WinVerifyTrust returned success.
                        if (signerInfo.Error != CryptoError.ERROR_SUCCESS)
                            throw new CryptoErrorException(
                                error: signerInfo.Error,
                                message: $"GetSignerInfo returned {signerInfo.Error}");
                    }

                    return GetResult();
                }
                catch (Exception ex)
                {
                    // Every failure, including the checks above and those in GetSignerInfo, is
                    // rewrapped with the partial result and the call parameters.
                    throw new WinTrustVerifyException(
                        result: GetResult(),
                        message: $"Exception during WinVerifyTrust(kind={kind}, signatureIndex={signatureIndex}) call.\r\n" +
                            $"WinVerifyTrust returned {error}\r\n" +
                            $"GetSignerInfo returned {signerInfo?.ToString() ?? "<null>"}",
                        innerException: ex);
                }
                finally
                {
                    // cleanup
                    if (winTrustData != null)
                    {
                        // Reuses the same pool block: pool.Get re-marshals the object, which now
                        // holds the read-back hWVTStateData and the close action, so
                        // WinVerifyTrust can release the state from the verify call. If building
                        // winTrustData failed, it is still null and no close call is made.
                        winTrustData.StateAction = WinApi.StateAction.WTD_STATEACTION_CLOSE;
                        WinApi.WinVerifyTrust(WinApi.INVALID_HANDLE_VALUE, WinApi.ActionGenericVerifyV2, pool.Get(winTrustData));
                    }
                }
            }
        }

        /// <summary>
        /// Reads the signer from the CRYPT_PROVIDER_DATA behind the state handle; zero signers or
        /// more than one signer throws.
        /// </summary>
        private static SignerInfo GetSignerInfo(IntPtr providerDataPtr)
        {
            if (providerDataPtr == IntPtr.Zero)
                throw new SignatureVerificationException("Provider data is null");

            var cryptProviderData = (CRYPT_PROVIDER_DATA)Marshal.PtrToStructure(
                providerDataPtr,
                typeof(CRYPT_PROVIDER_DATA));

            if (cryptProviderData.csSigners != 1)
                throw new SignatureVerificationException($"Expected 1 signer but got {cryptProviderData.csSigners}");

            var cryptProviderSigner = NativeHelper.ArrayToManaged<CRYPT_PROVIDER_SGNR>(
                cryptProviderData.pasSigners,
                cryptProviderData.csSigners)[0];

            if (cryptProviderSigner.psSigner == IntPtr.Zero)
                throw new SignatureVerificationException($"cryptProviderSigner.psSigner is null");

            var signerInfo = (CMSG_SIGNER_INFO)Marshal.PtrToStructure(
                cryptProviderSigner.psSigner,
                typeof(CMSG_SIGNER_INFO));

            // FriendlyName turns the hash and encryption OIDs into names such as sha256 and RSA,
            // the form CodeSignatureVerifier compares after lowercasing.
            var hashAlgorithm = new Oid(signerInfo.HashAlgorithm.pszObjId).FriendlyName;
            var hashEncAlgorithm = new Oid(signerInfo.HashEncryptionAlgorithm.pszObjId).FriendlyName;

            var certChain = NativeHelper.ArrayToManaged<CRYPT_PROVIDER_CERT>(
                cryptProviderSigner.pasCertChain,
                cryptProviderSigner.csCertChain)
                .Select(nativeCert =>
                {
                    var certContext = (CERT_CONTEXT)Marshal.PtrToStructure(
                        nativeCert.pCert,
                        typeof(CERT_CONTEXT));

                    // The encoded certificate bytes are copied into managed memory, so the
                    // X509Certificate2 objects stay usable after the close action frees the
                    // provider data.
                    var rawData = new byte[certContext.cbCertEncoded];
                    Marshal.Copy(
                        certContext.pbCertEncoded,
                        rawData,
                        0,
                        rawData.Length);

                    return new X509Certificate2(rawData);
                })
                .ToArray();

            // The signer's dwError is only stored here; Verify is the one that rejects on it.
            return new SignerInfo(
                error: (CryptoError)cryptProviderSigner.dwError,
                hashAlgorithm: hashAlgorithm,
                hashEncAlgorithm: hashEncAlgorithm,
                certChain: certChain);
        }
    }
}
