/* Stand-in for the Windows WebAuthn API (webauthn.dll), which Mono lacks: a platform
   authenticator with the functions and structures that Passkey uses. Mono finds it as
   libwebauthn.so beside the program. Credentials are kept, one line each, in the file that the
   environment variable WEBAUTHN_STORE names (else ~/.webauthn-store). Ids, authenticator data
   and signatures are computed from the input with FNV-1a; nothing here is cryptographically
   sound. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <uchar.h>

#define S_OK 0
#define E_FAIL ((int32_t)0x80004005)
#define NTE_EXISTS ((int32_t)0x8009000F)
#define NOT_ALLOWED ((int32_t)0x800704C7)
#define TRANSPORT_INTERNAL 0x10

typedef struct { uint32_t dwVersion; const char16_t *pwszId, *pwszName, *pwszIcon; } RpInfo;
typedef struct { uint32_t dwVersion, cbId; uint8_t *pbId; const char16_t *pwszName, *pwszIcon, *pwszDisplayName; } UserInfo;
typedef struct { uint32_t cCredentialParameters; void *pCredentialParameters; } CoseParams;
typedef struct { uint32_t dwVersion, cbClientDataJSON; uint8_t *pbClientDataJSON; const char16_t *pwszHashAlgId; } ClientData;
typedef struct { uint32_t dwVersion, cbId; uint8_t *pbId; const char16_t *pwszCredentialType; } Credential;
typedef struct { uint32_t count; void *items; } ListOf;
typedef struct {
    uint32_t dwVersion, dwTimeoutMilliseconds;
    ListOf CredentialList, Extensions;
    uint32_t dwAuthenticatorAttachment;
    int32_t bRequireResidentKey;
    uint32_t dwUserVerificationRequirement, dwAttestationConveyancePreference, dwFlags;
    void *pCancellationId, *pExcludeCredentialList;
} MakeOptions;
typedef struct {
    uint32_t dwVersion;
    const char16_t *pwszFormatType;
    uint32_t cbAuthenticatorData; uint8_t *pbAuthenticatorData;
    uint32_t cbAttestation; uint8_t *pbAttestation;
    uint32_t dwAttestationDecodeType; void *pvAttestationDecode;
    uint32_t cbAttestationObject; uint8_t *pbAttestationObject;
    uint32_t cbCredentialId; uint8_t *pbCredentialId;
    ListOf Extensions;
    uint32_t dwUsedTransport;
} Attestation;
typedef struct {
    uint32_t dwVersion;
    uint32_t cbAuthenticatorData; uint8_t *pbAuthenticatorData;
    uint32_t cbSignature; uint8_t *pbSignature;
    Credential Credential;
    uint32_t cbUserId; uint8_t *pbUserId;
} Assertion;

#define ID_SIZE 16
/* rp id digest, flags, sign count; for a registration also an empty AAGUID, id length and id. */
#define AUTH_SIZE (ID_SIZE + 1 + 4)
#define ATTESTED_SIZE (AUTH_SIZE + 16 + 2 + ID_SIZE)
#define MAX_RP 256
#define MAX_USER 64

/* The attestation and everything it points to, freed in one piece. */
typedef struct {
    Attestation a;
    uint8_t authData[ATTESTED_SIZE], object[24 + ATTESTED_SIZE], id[ID_SIZE];
} AttestationBlock;

typedef struct {
    Assertion a;
    uint8_t authData[AUTH_SIZE], signature[ID_SIZE], id[ID_SIZE], user[MAX_USER];
} AssertionBlock;

/* Two FNV-1a runs with different offsets over a and b give 16 bytes. */
static void digest(const uint8_t *a, size_t na, const uint8_t *b, size_t nb, uint8_t *out)
{
    for (int half = 0; half < 2; half++) {
        uint64_t h = half ? 0x84222325cbf29ce4ULL : 0xcbf29ce484222325ULL;
        for (size_t i = 0; i < na + nb; i++) {
            h ^= i < na ? a[i] : b[i - na];
            h *= 0x100000001b3ULL;
        }
        memcpy(out + 8 * half, &h, 8);
    }
}

/* The rp id as ASCII; a domain needs no more. */
static size_t narrow(const char16_t *s, char *out)
{
    size_t n = 0;
    for (; s && s[n] && n < MAX_RP - 1; n++)
        out[n] = s[n] < 0x80 ? (char)s[n] : '?';
    out[n] = 0;
    return n;
}

static void auth_data(const char *rp, uint8_t flags, uint8_t *out)
{
    digest((const uint8_t *)rp, strlen(rp), NULL, 0, out);
    out[ID_SIZE] = flags;
    memset(out + ID_SIZE + 1, 0, 4);
}

static const char *store(void)
{
    static char path[4096];
    const char *named = getenv("WEBAUTHN_STORE");
    if (named && *named)
        return named;
    snprintf(path, sizeof path, "%s/.webauthn-store", getenv("HOME") ? getenv("HOME") : ".");
    return path;
}

static void hex(const uint8_t *b, size_t n, FILE *f)
{
    for (size_t i = 0; i < n; i++)
        fprintf(f, "%02x", b[i]);
}

static size_t unhex(const char *s, uint8_t *out, size_t max)
{
    size_t n = 0;
    unsigned int byte;
    while (n < max && sscanf(s + 2 * n, "%2x", &byte) == 1)
        out[n++] = (uint8_t)byte;
    return n;
}

uint32_t WebAuthNGetApiVersionNumber(void)
{
    return 4;
}

int32_t WebAuthNAuthenticatorMakeCredential(void *hWnd, RpInfo *rp, UserInfo *user, CoseParams *cose,
    ClientData *clientData, MakeOptions *options, Attestation **result)
{
    (void)hWnd; (void)cose; (void)clientData;
    char rpId[MAX_RP];
    size_t rpLength = narrow(rp->pwszId, rpId);
    if (user->cbId == 0 || user->cbId > MAX_USER)
        return E_FAIL;

    AttestationBlock *block = calloc(1, sizeof *block);
    if (!block)
        return E_FAIL;
    digest((const uint8_t *)rpId, rpLength + 1, user->pbId, user->cbId, block->id);
    Credential *excluded = options->CredentialList.items;
    for (uint32_t i = 0; i < options->CredentialList.count; i++) {
        if (excluded[i].cbId == ID_SIZE && memcmp(excluded[i].pbId, block->id, ID_SIZE) == 0) {
            free(block);
            return NTE_EXISTS;
        }
    }

    FILE *f = fopen(store(), "a");
    if (!f) {
        free(block);
        return E_FAIL;
    }
    fprintf(f, "%s ", rpId);
    hex(block->id, ID_SIZE, f);
    fputc(' ', f);
    hex(user->pbId, user->cbId, f);
    fputc('\n', f);
    fclose(f);

    /* User present, verified, attested credential data included. */
    auth_data(rpId, 0x45, block->authData);
    block->authData[AUTH_SIZE + 16] = 0;
    block->authData[AUTH_SIZE + 17] = ID_SIZE;
    memcpy(block->authData + AUTH_SIZE + 18, block->id, ID_SIZE);

    /* CBOR {"fmt": "none", "attStmt": {}, "authData": bytes} */
    static const uint8_t head[] = { 0xA3, 0x63, 'f', 'm', 't', 0x64, 'n', 'o', 'n', 'e',
        0x67, 'a', 't', 't', 'S', 't', 'm', 't', 0xA0, 0x68, 'a', 'u', 't', 'h', 'D', 'a', 't', 'a', 0x58 };
    memcpy(block->object, head, sizeof head);
    block->object[sizeof head] = ATTESTED_SIZE;
    memcpy(block->object + sizeof head + 1, block->authData, ATTESTED_SIZE);

    Attestation *a = &block->a;
    a->dwVersion = 3;
    a->pwszFormatType = u"none";
    a->cbAuthenticatorData = ATTESTED_SIZE;
    a->pbAuthenticatorData = block->authData;
    a->cbAttestationObject = sizeof head + 1 + ATTESTED_SIZE;
    a->pbAttestationObject = block->object;
    a->cbCredentialId = ID_SIZE;
    a->pbCredentialId = block->id;
    a->dwUsedTransport = TRANSPORT_INTERNAL;
    *result = a;
    return S_OK;
}

int32_t WebAuthNAuthenticatorGetAssertion(void *hWnd, const char16_t *rpIdWide, ClientData *clientData,
    void *options, Assertion **result)
{
    (void)hWnd; (void)options;
    char rpId[MAX_RP], line[MAX_RP + 2 * (ID_SIZE + MAX_USER) + 8];
    narrow(rpIdWide, rpId);
    AssertionBlock *block = calloc(1, sizeof *block);
    if (!block)
        return E_FAIL;

    /* The newest credential kept for this rp id answers. */
    FILE *f = fopen(store(), "r");
    size_t userLength = 0;
    int found = 0;
    while (f && fgets(line, sizeof line, f)) {
        char *id = strchr(line, ' ');
        char *userHex = id ? strchr(id + 1, ' ') : NULL;
        if (!userHex)
            continue;
        *id++ = 0;
        if (strcmp(line, rpId) == 0 && unhex(id, block->id, ID_SIZE) == ID_SIZE) {
            userLength = unhex(userHex + 1, block->user, MAX_USER);
            found = 1;
        }
    }
    if (f)
        fclose(f);
    if (!found) {
        free(block);
        return NOT_ALLOWED;
    }

    auth_data(rpId, 0x05, block->authData);
    digest(block->id, ID_SIZE, clientData->pbClientDataJSON, clientData->cbClientDataJSON, block->signature);

    Assertion *a = &block->a;
    a->dwVersion = 1;
    a->cbAuthenticatorData = AUTH_SIZE;
    a->pbAuthenticatorData = block->authData;
    a->cbSignature = ID_SIZE;
    a->pbSignature = block->signature;
    a->Credential.dwVersion = 1;
    a->Credential.cbId = ID_SIZE;
    a->Credential.pbId = block->id;
    a->Credential.pwszCredentialType = u"public-key";
    a->cbUserId = (uint32_t)userLength;
    a->pbUserId = block->user;
    *result = a;
    return S_OK;
}

const char16_t *WebAuthNGetErrorName(int32_t hr)
{
    switch (hr) {
    case S_OK: return u"Success";
    case NTE_EXISTS: return u"InvalidStateError";
    case NOT_ALLOWED: return u"NotAllowedError";
    default: return u"UnknownError";
    }
}

void WebAuthNFreeCredentialAttestation(Attestation *attestation)
{
    free(attestation);
}

void WebAuthNFreeAssertion(Assertion *assertion)
{
    free(assertion);
}
