/*
 * Bundles the state of one WinTrustWrapper.Verify call after the native structures were read back:
 * WinTrustData and SignatureSettings as WinVerifyTrust left them, the extracted signer and the
 * returned error. SignatureSettings is null for the Generic kind, and SignerInfo is null for
 * SignatureCount or when extraction did not complete.
 */
using Zenlavo.DigitalSignatureCheck.NativeInterop;

namespace Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model
{
    class WinTrustVerifyResult
    {
        public WinApi.WINTRUST_DATA WinTrustData { get; }
        public WinApi.WINTRUST_SIGNATURE_SETTINGS SignatureSettings { get; }
        public SignerInfo SignerInfo { get; }
        /// <summary>
        /// Null when the failure came before WinVerifyTrust returned.
        /// </summary>
        public CryptoError? Error { get; }

        public WinTrustVerifyResult(WinApi.WINTRUST_DATA winTrustData, WinApi.WINTRUST_SIGNATURE_SETTINGS signatureSettings, SignerInfo signerInfo, CryptoError? error)
        {
            WinTrustData = winTrustData;
            SignatureSettings = signatureSettings;
            SignerInfo = signerInfo;
            Error = error;
        }
    }
}
