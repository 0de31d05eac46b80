/*
 * Reports whether a file has at least one signature that passes every check in
 * CodeSignatureVerifier; rejected signatures go to the optional handler but do not make the result
 * false.
 */
using System;
using System.Linq;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Exceptions;
using Zenlavo.DigitalSignatureCheck.WinTrustWrapper.Model;

namespace Zenlavo.DigitalSignatureCheck
{
    public class DigitalSignatureChecker
    {
        public static bool IsSignatureValid(string fsPath, Action<Exception> invalidSignatureHandler = null)
        {
            return CodeSignatureVerifier.VerifyAndGetValidSignatures(fsPath, invalidSignatureHandler).Any();
        }
    }
}
