/*
 * Raised by WinTrustWrapper.Verify for any failure, with Result holding whatever structures,
 * signer and error code were filled before the failure; deriving from
 * SignatureVerificationException lets callers catch both kinds together.
 */
using System;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model;

namespace Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Exceptions
{
    class WinTrustVerifyException : SignatureVerificationException
    {
        public WinTrustVerifyResult Result { get; }

        public WinTrustVerifyException(WinTrustVerifyResult result, string message, Exception innerException = null) : base(message, innerException)
        {
            Result = result;
        }
    }
}
