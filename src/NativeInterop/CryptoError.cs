namespace Zenlavo.DigitalSignatureCheck.NativeInterop
{
    /// <summary>
    /// WinVerifyTrust and signer error codes, named so that messages print them.
    /// </summary>
    enum CryptoError : uint
    {
        ERROR_SUCCESS = 0,
        TRUST_E_SUBJECT_FORM_UNKNOWN = 0x800B0003,
        TRUST_E_NOSIGNATURE = 0x800B0100,
        CERT_E_EXPIRED = 0x800B0101,
        CERT_E_UNTRUSTEDROOT = 0x800B0109,
        CERT_E_CHAINING = 0x800B010A,
        TRUST_E_BAD_DIGEST = 0x80096010,
    }
}
