namespace Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model
{
    /// <summary>
    /// What WinTrustWrapper.Verify asks of WinVerifyTrust; see its summary.
    /// </summary>
    enum WinTrustDataKind
    {
        Generic,
        EnforcePolicy,
        SignatureCount,
    }
}
