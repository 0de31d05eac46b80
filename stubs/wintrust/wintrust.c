/*
 * Stand-in for Windows' wintrust.dll on Linux: WinVerifyTrust for the PE file that
 * WINTRUST_FILE_INFO names, built on OpenSSL's libcrypto. VERIFY checks one Authenticode
 * signature (the primary one, or a nested secondary one by index): the file's digest, the
 * signer's signature, and the signer's chain to a root in OpenSSL's default store (SSL_CERT_FILE
 * names another bundle) at the current time. It fills CRYPT_PROVIDER_DATA as far as
 * WinTrustWrapper reads it; CLOSE frees it.
 * Left out: revocation checks, the strong-sign policy in pCryptoPolicy, timestamps, catalogs and
 * subjects other than a file path, UI, and the action GUID (every call is GENERIC_VERIFY_V2).
 */
#include <iconv.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <openssl/evp.h>
#include <openssl/objects.h>
#include <openssl/pkcs7.h>
#include <openssl/x509.h>

#define TRUST_E_SUBJECT_FORM_UNKNOWN 0x800B0003u
#define TRUST_E_NOSIGNATURE 0x800B0100u
#define TRUST_E_BAD_DIGEST 0x80096010u
#define CERT_E_EXPIRED 0x800B0101u
#define CERT_E_UNTRUSTEDROOT 0x800B0109u
#define CERT_E_CHAINING 0x800B010Au
#define WTD_STATEACTION_CLOSE 2
#define WSS_VERIFY_SPECIFIC 1
#define WSS_GET_SECONDARY_SIG_COUNT 2
#define SPC_NESTED_SIGNATURE_OID "1.3.6.1.4.1.311.2.4.1"
#define MAX_SIGNATURES 64

/* The structures as wintrust.h and wincrypt.h lay them out on 64-bit Windows. */
typedef struct { uint32_t cbStruct; const uint16_t *pcwszFilePath; void *hFile, *pgKnownSubject; } WINTRUST_FILE_INFO;
typedef struct { uint32_t cbStruct, dwIndex, dwFlags, cSecondarySigs, dwVerifiedSigIndex; void *pCryptoPolicy; } WINTRUST_SIGNATURE_SETTINGS;
typedef struct
{
    uint32_t cbStruct; void *pPolicyCallbackData, *pSIPClientData;
    uint32_t dwUIChoice, fdwRevocationChecks, dwUnionChoice; WINTRUST_FILE_INFO *pFile;
    uint32_t dwStateAction; void *hWVTStateData; uint16_t *pwszURLReference;
    uint32_t dwProvFlags, dwUIContext; WINTRUST_SIGNATURE_SETTINGS *pSignatureSettings;
} WINTRUST_DATA;
typedef struct { uint32_t dwCertEncodingType; unsigned char *pbCertEncoded; uint32_t cbCertEncoded; void *pCertInfo, *hCertStore; } CERT_CONTEXT;
typedef struct
{
    uint32_t cbStruct; CERT_CONTEXT *pCert; int32_t fCommercial, fTrustedRoot, fSelfSigned, fTestCert;
    uint32_t dwRevokedReason, dwConfidence, dwError; void *pTrustListContext; int32_t fTrustListSignerCert;
    void *pCtlContext; uint32_t dwCtlError; int32_t fIsCyclic; void *pChainElement;
} CRYPT_PROVIDER_CERT;
typedef struct { uint32_t cbData; unsigned char *pbData; } CRYPT_BLOB;
typedef struct { char *pszObjId; CRYPT_BLOB Parameters; } CRYPT_ALGORITHM_IDENTIFIER;
/* Only as far as HashEncryptionAlgorithm. */
typedef struct { uint32_t dwVersion; CRYPT_BLOB Issuer, SerialNumber; CRYPT_ALGORITHM_IDENTIFIER HashAlgorithm, HashEncryptionAlgorithm; } CMSG_SIGNER_INFO;
typedef struct
{
    uint32_t cbStruct, sftVerifyAsOfLow, sftVerifyAsOfHigh, csCertChain; CRYPT_PROVIDER_CERT *pasCertChain;
    uint32_t dwSignerType; CMSG_SIGNER_INFO *psSigner; uint32_t dwError, csCounterSigners;
    void *pasCounterSigners, *pChainContext;
} CRYPT_PROVIDER_SGNR;
/* Only as far as pasSigners. */
typedef struct
{
    uint32_t cbStruct; WINTRUST_DATA *pWintrustData; int32_t fOpenedFile; void *hWndParent, *pgActionID, *hProv;
    uint32_t dwError, dwRegSecurityFlags, dwRegPolicySettings; void *psPfns;
    uint32_t cdwTrustStepErrors; void *padwTrustStepErrors; uint32_t chStores; void *pahStores;
    uint32_t dwEncoding; void *hMsg; uint32_t csSigners; CRYPT_PROVIDER_SGNR *pasSigners;
} CRYPT_PROVIDER_DATA;

/* What VERIFY allocates and CLOSE frees; it starts with the CRYPT_PROVIDER_DATA that the handle is. */
typedef struct
{
    CRYPT_PROVIDER_DATA data;
    CRYPT_PROVIDER_SGNR signer;
    CMSG_SIGNER_INFO signerInfo;
    char hashOid[128], encOid[128];
    CRYPT_PROVIDER_CERT *certs;
    CERT_CONTEXT *contexts;
} STATE;

/* The PE file and where its Authenticode digest skips: CheckSum, the certificate-table entry, the table. */
typedef struct { unsigned char *data; size_t len, checksum, securityDir, certTable, certTableSize; } PE_FILE;

static uint32_t u32(const unsigned char *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static unsigned char *read_file(const uint16_t *widePath, size_t *len)
{
    char path[4096], *in = (char *)widePath, *out = path;
    size_t inLeft = 0, outLeft = sizeof(path) - 1;
    if (!widePath)
        return NULL;
    while (widePath[inLeft / 2])
        inLeft += 2;
    iconv_t cd = iconv_open("UTF-8", "UTF-16LE");
    size_t converted = iconv(cd, &in, &inLeft, &out, &outLeft);
    iconv_close(cd);
    *out = 0;
    FILE *f = converted == (size_t)-1 ? NULL : fopen(path, "rb");
    if (!f)
        return NULL;
    unsigned char *data = NULL;
    long size = fseek(f, 0, SEEK_END) == 0 ? ftell(f) : -1;
    if (size >= 0 && fseek(f, 0, SEEK_SET) == 0 && (data = malloc(size + 1)) && fread(data, 1, size, f) != (size_t)size)
    {
        free(data);
        data = NULL;
    }
    fclose(f);
    *len = size;
    return data;
}

static uint32_t chain_error(int x509Error)
{
    switch (x509Error)
    {
    case X509_V_OK:
        return 0;
    case X509_V_ERR_CERT_HAS_EXPIRED:
    case X509_V_ERR_CERT_NOT_YET_VALID:
        return CERT_E_EXPIRED;
    case X509_V_ERR_DEPTH_ZERO_SELF_SIGNED_CERT:
    case X509_V_ERR_SELF_SIGNED_CERT_IN_CHAIN:
        return CERT_E_UNTRUSTEDROOT;
    default:
        return CERT_E_CHAINING;
    }
}

/* Fills the signer from its SignerInfo and the chain, leaf first. */
static void set_signer(STATE *st, PKCS7_SIGNER_INFO *si, STACK_OF(X509) *chain, uint32_t error)
{
    int count = sk_X509_num(chain);
    OBJ_obj2txt(st->hashOid, sizeof(st->hashOid), si->digest_alg->algorithm, 1);
    OBJ_obj2txt(st->encOid, sizeof(st->encOid), si->digest_enc_alg->algorithm, 1);
    st->signerInfo.HashAlgorithm.pszObjId = st->hashOid;
    st->signerInfo.HashEncryptionAlgorithm.pszObjId = st->encOid;
    st->certs = calloc(count, sizeof(CRYPT_PROVIDER_CERT));
    st->contexts = calloc(count, sizeof(CERT_CONTEXT));
    for (int i = 0; i < count; i++)
    {
        st->contexts[i].cbCertEncoded = i2d_X509(sk_X509_value(chain, i), &st->contexts[i].pbCertEncoded);
        st->certs[i].cbStruct = sizeof(CRYPT_PROVIDER_CERT);
        st->certs[i].pCert = &st->contexts[i];
    }
    st->signer.cbStruct = sizeof(CRYPT_PROVIDER_SGNR);
    st->signer.csCertChain = count;
    st->signer.pasCertChain = st->certs;
    st->signer.psSigner = &st->signerInfo;
    st->signer.dwError = error;
    st->data.csSigners = 1;
    st->data.pasSigners = &st->signer;
}

/* The Authenticode digest of the file, with the algorithm that the signature names, equals the one it holds. */
static int digest_matches(const PE_FILE *pe, const X509_SIG *digestInfo)
{
    const X509_ALGOR *alg;
    const ASN1_OCTET_STRING *expected;
    const ASN1_OBJECT *algOid;
    unsigned char digest[EVP_MAX_MD_SIZE];
    unsigned int digestLen = 0;
    X509_SIG_get0(digestInfo, &alg, &expected);
    X509_ALGOR_get0(&algOid, NULL, NULL, alg);
    const EVP_MD *md = EVP_get_digestbyobj(algOid);
    EVP_MD_CTX *ctx = EVP_MD_CTX_new();
    int ok = md && EVP_DigestInit_ex(ctx, md, NULL) &&
        EVP_DigestUpdate(ctx, pe->data, pe->checksum) &&
        EVP_DigestUpdate(ctx, pe->data + pe->checksum + 4, pe->securityDir - pe->checksum - 4) &&
        EVP_DigestUpdate(ctx, pe->data + pe->securityDir + 8, pe->certTable - pe->securityDir - 8) &&
        EVP_DigestUpdate(ctx, pe->data + pe->certTable + pe->certTableSize, pe->len - pe->certTable - pe->certTableSize) &&
        EVP_DigestFinal_ex(ctx, digest, &digestLen);
    EVP_MD_CTX_free(ctx);
    return ok && (int)digestLen == ASN1_STRING_length(expected) && memcmp(digest, ASN1_STRING_get0_data(expected), digestLen) == 0;
}

static uint32_t check_signature(const PE_FILE *pe, PKCS7 *p7, STATE *st)
{
    PKCS7_SIGNER_INFO *si = sk_PKCS7_SIGNER_INFO_value(PKCS7_get_signer_info(p7), 0);
    ASN1_TYPE *content = PKCS7_type_is_signed(p7) ? p7->d.sign->contents->d.other : NULL;
    if (!si || !content || content->type != V_ASN1_SEQUENCE)
        return TRUST_E_NOSIGNATURE;

    /* SpcIndirectDataContent ::= SEQUENCE { data, messageDigest DigestInfo }: the signature covers its contents. */
    const unsigned char *body = content->value.sequence->data, *next;
    long bodyLen, itemLen;
    int tag, cls;
    if (ASN1_get_object(&body, &bodyLen, &tag, &cls, content->value.sequence->length) & 0x80)
        return TRUST_E_BAD_DIGEST;
    next = body;
    if (ASN1_get_object(&next, &itemLen, &tag, &cls, bodyLen) & 0x80)
        return TRUST_E_BAD_DIGEST;
    next += itemLen;
    X509_SIG *digestInfo = d2i_X509_SIG(NULL, &next, body + bodyLen - next);

    STACK_OF(X509) *certs = p7->d.sign->cert;
    X509 *signerCert = X509_find_by_issuer_and_serial(certs, si->issuer_and_serial->issuer, si->issuer_and_serial->serial);
    uint32_t error = CERT_E_CHAINING;
    if (signerCert)
    {
        X509_STORE *store = X509_STORE_new();
        X509_STORE_CTX *ctx = X509_STORE_CTX_new();
        X509_STORE_set_default_paths(store);
        X509_STORE_CTX_init(ctx, store, signerCert, certs);
        int verified = X509_verify_cert(ctx);
        error = verified == 1 ? 0 : chain_error(X509_STORE_CTX_get_error(ctx));
        STACK_OF(X509) *chain = X509_STORE_CTX_get1_chain(ctx);
        if (!chain)
        {
            chain = sk_X509_new_null();
            sk_X509_push(chain, X509_dup(signerCert));
        }
        set_signer(st, si, chain, error);
        sk_X509_pop_free(chain, X509_free);
        X509_STORE_CTX_free(ctx);
        X509_STORE_free(store);
    }

    BIO *signedContent = BIO_new_mem_buf(body, bodyLen);
    int valid = digestInfo && digest_matches(pe, digestInfo) &&
        PKCS7_verify(p7, NULL, NULL, signedContent, NULL, PKCS7_NOVERIFY | PKCS7_BINARY) == 1;
    BIO_free(signedContent);
    X509_SIG_free(digestInfo);
    return valid ? error : TRUST_E_BAD_DIGEST;
}

static uint32_t verify(PE_FILE *pe, WINTRUST_SIGNATURE_SETTINGS *settings, STATE *st)
{
    const unsigned char *d = pe->data;
    if (!d || pe->len < 0x40 || d[0] != 'M' || d[1] != 'Z')
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    size_t header = u32(d + 0x3c), optionalHeader = header + 24;
    if (optionalHeader + 2 > pe->len || memcmp(d + header, "PE\0\0", 4) != 0)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    unsigned magic = d[optionalHeader] | d[optionalHeader + 1] << 8;
    size_t directories = optionalHeader + (magic == 0x20b ? 112 : 96);
    pe->checksum = optionalHeader + 64;
    pe->securityDir = directories + 4 * 8;
    if ((magic != 0x10b && magic != 0x20b) || pe->securityDir + 8 > pe->len)
        return TRUST_E_SUBJECT_FORM_UNKNOWN;
    pe->certTable = u32(d + pe->securityDir);
    pe->certTableSize = u32(d + pe->securityDir + 4);
    if (u32(d + directories - 4) < 5 || pe->certTableSize < 8 || pe->certTable < pe->securityDir + 8 ||
        pe->certTable + pe->certTableSize > pe->len)
        return TRUST_E_NOSIGNATURE;

    /* WIN_CERTIFICATE { dwLength, wRevision, wCertificateType, bCertificate: the PKCS#7 SignedData }. */
    size_t certLen = u32(d + pe->certTable);
    const unsigned char *p = d + pe->certTable + 8;
    PKCS7 *signatures[MAX_SIGNATURES] = { NULL };
    if (certLen < 8 || certLen > pe->certTableSize || !(signatures[0] = d2i_PKCS7(NULL, &p, certLen - 8)))
        return TRUST_E_NOSIGNATURE;

    /* The secondary signatures are nested in the primary signer's unauthenticated attributes. */
    uint32_t count = 1, index = 0, rc;
    PKCS7_SIGNER_INFO *si = sk_PKCS7_SIGNER_INFO_value(PKCS7_get_signer_info(signatures[0]), 0);
    STACK_OF(X509_ATTRIBUTE) *attributes = si ? si->unauth_attr : NULL;
    for (int i = 0; i < sk_X509_ATTRIBUTE_num(attributes); i++)
    {
        X509_ATTRIBUTE *attribute = sk_X509_ATTRIBUTE_value(attributes, i);
        char oid[64];
        OBJ_obj2txt(oid, sizeof(oid), X509_ATTRIBUTE_get0_object(attribute), 1);
        for (int j = 0; strcmp(oid, SPC_NESTED_SIGNATURE_OID) == 0 && j < X509_ATTRIBUTE_count(attribute) && count < MAX_SIGNATURES; j++)
        {
            ASN1_TYPE *value = X509_ATTRIBUTE_get0_type(attribute, j);
            p = value->type == V_ASN1_SEQUENCE ? value->value.sequence->data : NULL;
            if (p && (signatures[count] = d2i_PKCS7(NULL, &p, value->value.sequence->length)))
                count++;
        }
    }

    if (settings && (settings->dwFlags & WSS_GET_SECONDARY_SIG_COUNT))
        settings->cSecondarySigs = count - 1;
    else if (settings && (settings->dwFlags & WSS_VERIFY_SPECIFIC))
        index = settings->dwIndex;
    if (index >= count)
        rc = TRUST_E_NOSIGNATURE;
    else
    {
        if (settings)
            settings->dwVerifiedSigIndex = index;
        rc = check_signature(pe, signatures[index], st);
    }
    for (uint32_t i = 0; i < count; i++)
        PKCS7_free(signatures[i]);
    return rc;
}

uint32_t WinVerifyTrust(void *hwnd, void *pgActionID, WINTRUST_DATA *data)
{
    STATE *st = data->hWVTStateData;
    if (data->dwStateAction == WTD_STATEACTION_CLOSE)
    {
        if (st)
        {
            for (uint32_t i = 0; i < st->signer.csCertChain; i++)
                OPENSSL_free(st->contexts[i].pbCertEncoded);
            free(st->certs);
            free(st->contexts);
            free(st);
        }
        data->hWVTStateData = NULL;
        return 0;
    }

    st = calloc(1, sizeof(STATE));
    st->data.cbStruct = sizeof(CRYPT_PROVIDER_DATA);
    st->data.pWintrustData = data;
    data->hWVTStateData = st;
    PE_FILE pe = { NULL };
    pe.data = read_file(data->pFile ? data->pFile->pcwszFilePath : NULL, &pe.len);
    uint32_t rc = verify(&pe, data->pSignatureSettings, st);
    free(pe.data);
    return rc;
}
