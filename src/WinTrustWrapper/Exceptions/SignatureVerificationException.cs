/*
 * Base exception for a rejected signature; CodeSignatureVerifier catches this type per signature
 * index and hands it to the caller's handler.
 */
using System;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model;

namespace Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Exceptions
{
    class SignatureVerificationException : Exception
    {
        public SignatureVerificationException(string message, Exception innerException = null) : base(message, innerException)
        {
        }
    }
}
