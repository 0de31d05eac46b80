/*
 * Declares WinVerifyTrust and managed mirrors of the structures it is given or that are read from
 * its state. The request classes link by pointer: WINTRUST_DATA.pFile points at a
 * WINTRUST_FILE_INFO, and pSignatureSettings points at a WINTRUST_SIGNATURE_SETTINGS, whose
 * pCryptoPolicy points at a CERT_STRONG_SIGN_PARA. The provider structs chain from
 * CRYPT_PROVIDER_DATA through pasSigners to signers, their certificates and CERT_CONTEXT. Every
 * offset assumes default sequential packing with 8-byte pointers.
 */
using System;
using System.Runtime.InteropServices;

namespace Zenlavo.DigitalSignatureCheck.NativeInterop
{
    /// <summary>
    /// WinVerifyTrust and the structures it reads and writes, laid out as wintrust.h and
    /// wincrypt.h declare them on 64-bit Windows.
    /// </summary>
    static class WinApi
    {
        public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// WINTRUST_ACTION_GENERIC_VERIFY_V2
        /// </summary>
        public static readonly Guid ActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The native return is a LONG, and taking it as uint lets codes such as 0x800B0100 compare
        /// directly with CryptoError members. pWVTData is a raw pointer, so the caller must keep
        /// the WINTRUST_DATA memory alive across the VERIFY and CLOSE calls.
        /// </summary>
        [DllImport("wintrust.dll")]
        public static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        public enum UIChoice : uint
        {
            WTD_UI_NONE = 2,
        }

        public enum UIContext : uint
        {
            WTD_UICONTEXT_EXECUTE = 0,
        }

        public enum UnionChoice : uint
        {
            WTD_CHOICE_FILE = 1,
        }

        public enum RevocationChecks : uint
        {
            WTD_REVOKE_WHOLECHAIN = 1,
        }

        [Flags]
        public enum ProviderFlags : uint
        {
            WTD_REVOCATION_CHECK_CHAIN = 0x40,
            WTD_DISABLE_MD2_MD4 = 0x2000,
        }

        public enum StateAction : uint
        {
            /// <summary>
            /// VERIFY leaves provider state in hWVTStateData, and a later call with CLOSE on the
            /// same data releases it.
            /// </summary>
            WTD_STATEACTION_VERIFY = 1,
            WTD_STATEACTION_CLOSE = 2,
        }

        public enum SignatureSettingsFlags : uint
        {
            /// <summary>
            /// VERIFY_SPECIFIC checks only the signature at dwIndex. GET_SECONDARY_SIG_COUNT sets
            /// cSecondarySigs to the number of signatures beyond the primary, so a file with one
            /// nested signature reports 1 and uses indexes 0 and 1.
            /// </summary>
            WSS_VERIFY_SPECIFIC = 0x1,
            WSS_GET_SECONDARY_SIG_COUNT = 0x2,
        }

        public enum InfoChoice : uint
        {
            CERT_STRONG_SIGN_OID_INFO_CHOICE = 2,
        }

        [StructLayout(LayoutKind.Sequential)]
        public class WINTRUST_DATA
        {
            /// <summary>
            /// cbStruct must equal the marshalled size, which is 88 bytes. A uint that precedes a
            /// pointer is padded to 8 bytes: UnionChoice sits at 32 and pFile at 40, dwProvFlags
            /// and UIContext share 72 to 79, and pSignatureSettings sits at 80.
            /// </summary>
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public UIChoice UIChoice;
            public RevocationChecks RevocationChecks;
            public UnionChoice UnionChoice;
            public IntPtr pFile;
            public StateAction StateAction;
            public IntPtr hWVTStateData;
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pwszURLReference;
            public ProviderFlags dwProvFlags;
            public UIContext UIContext;
            public IntPtr pSignatureSettings;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            /// <summary>
            /// Marshal.StructureToPtr copies string fields into separately allocated native
            /// strings, which Marshal.DestroyStructure frees.
            /// </summary>
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class WINTRUST_SIGNATURE_SETTINGS
        {
            public uint cbStruct;
            public uint dwIndex;
            public SignatureSettingsFlags dwFlags;
            public uint cSecondarySigs;
            public uint dwVerifiedSigIndex;
            public IntPtr pCryptoPolicy;
        }

        [StructLayout(LayoutKind.Sequential)]
        public class CERT_STRONG_SIGN_PARA
        {
            public uint cbStruct;
            public InfoChoice dwInfoChoice;
            /// <summary>
            /// Choice 2 selects the ANSI OID string in the native union, which puts the pointer at
            /// offset 8 of a 16-byte struct.
            /// </summary>
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszOID;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_PROVIDER_DATA
        {
            public uint cbStruct;
            public IntPtr pWintrustData;
            /// <summary>
            /// Win32 BOOL fields are 4-byte ints, and any nonzero value means true.
            /// </summary>
            public int fOpenedFile;
            public IntPtr hWndParent;
            public IntPtr pgActionID;
            public IntPtr hProv;
            public uint dwError;
            public uint dwRegSecurityFlags;
            public uint dwRegPolicySettings;
            public IntPtr psPfns;
            public uint cdwTrustStepErrors;
            public IntPtr padwTrustStepErrors;
            public uint chStores;
            public IntPtr pahStores;
            public uint dwEncoding;
            public IntPtr hMsg;
            public uint csSigners;
            public IntPtr pasSigners;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_PROVIDER_SGNR
        {
            public uint cbStruct;
            /// <summary>
            /// FILETIME is two 32-bit halves aligned to 4, so it fills offsets 4 to 11, csCertChain
            /// sits at 12 and pasCertChain at 16 with no padding.
            /// </summary>
            public System.Runtime.InteropServices.ComTypes.FILETIME sftVerifyAsOf;
            public uint csCertChain;
            public IntPtr pasCertChain;
            public uint dwSignerType;
            public IntPtr psSigner;
            public uint dwError;
            public uint csCounterSigners;
            public IntPtr pasCounterSigners;
            public IntPtr pChainContext;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_PROVIDER_CERT
        {
            public uint cbStruct;
            public IntPtr pCert;
            public int fCommercial;
            public int fTrustedRoot;
            public int fSelfSigned;
            public int fTestCert;
            public uint dwRevokedReason;
            public uint dwConfidence;
            public uint dwError;
            public IntPtr pTrustListContext;
            public int fTrustListSignerCert;
            public IntPtr pCtlContext;
            public uint dwCtlError;
            public int fIsCyclic;
            public IntPtr pChainElement;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_BLOB
        {
            public uint cbData;
            public IntPtr pbData;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CRYPT_ALGORITHM_IDENTIFIER
        {
            [MarshalAs(UnmanagedType.LPStr)]
            public string pszObjId;
            public CRYPT_BLOB Parameters;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CMSG_SIGNER_INFO
        {
            public uint dwVersion;
            /// <summary>
            /// Each CRYPT_BLOB takes 16 bytes (length, padding, pointer), so Issuer starts at 8,
            /// SerialNumber at 24, HashAlgorithm at 40 and HashEncryptionAlgorithm at 64.
            /// </summary>
            public CRYPT_BLOB Issuer;
            public CRYPT_BLOB SerialNumber;
            public CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm;
            public CRYPT_ALGORITHM_IDENTIFIER HashEncryptionAlgorithm;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct CERT_CONTEXT
        {
            public uint dwCertEncodingType;
            /// <summary>
            /// Holds cbCertEncoded bytes of encoded certificate, and hCertStore closes the 40-byte
            /// struct at offset 32.
            /// </summary>
            public IntPtr pbCertEncoded;
            public uint cbCertEncoded;
            public IntPtr pCertInfo;
            public IntPtr hCertStore;
        }
    }
}
