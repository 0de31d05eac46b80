/*
 * Carries the CryptoError code from a failed WinVerifyTrust call or from a signer's dwError;
 * WinTrustWrapper.Verify wraps it in a WinTrustVerifyException before it leaves that method.
 */
using System;
using Zenlavo.DigitalSignatureCheck.NativeInterop;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model;

namespace Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Exceptions
{
    class CryptoErrorException : Exception
    {
        public CryptoError Error { get; }

        public CryptoErrorException(CryptoError error, string message) : base(message)
        {
            Error = error;
        }
    }
}
