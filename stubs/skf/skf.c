/* Stand-in for the USB keys, their vendors' SKF drivers (GM/T 0016) and seal
 * libraries: one library with every SKF_ function that SKFAPI loads,
 * SKF_ReadSeal (ReadStampAPI) and the KG_ seal functions (ReadStampExAPI).
 * A key is a folder: $SKF_KEYS (else "keys" beside this library) / the
 * library's own name (one per key type, e.g. FT3000GM) / the device name.
 * It holds serial, pin, retry, sign.key/sign.crt and enc.key/enc.crt (SM2,
 * made by stubs/makekey.sh), files/ and seals/N.info (name, owner, type,
 * width, height lines) with seals/N.pic. One application "APP" and one
 * container "CON". SM2, SM3 and SM4 come from OpenSSL's libcrypto.
 * SKF_WaitForDevEvent reports the device name's length as each key class
 * reads it: HaiKey (HK*) counts no NUL, LongMai (LMGM3000) two, the others one. */
#define _GNU_SOURCE
#include <dirent.h>
#include <dlfcn.h>
#include <iconv.h>
#include <libgen.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <openssl/asn1.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/param_build.h>
#include <openssl/pem.h>
#include <openssl/rand.h>
#include <openssl/x509.h>

typedef uint32_t ULONG;
#define SAR_OK 0x00000000
#define SAR_FAIL 0x0A000001
#define SAR_INVALIDPARAMERR 0x0A000006
#define SAR_BUFFER_TOO_SMALL 0x0A000020
#define SAR_PIN_INCORRECT 0x0A000024
#define SAR_PIN_LOCKED 0x0A000025
#define SAR_DEVICE_REMOVED 0x0A000023
#define MAX_RETRY 6

typedef struct { uint8_t major, minor; } VERSION;
typedef struct {
    VERSION Version; char Manufacturer[64]; char Issuer[64]; char Label[32]; char SerialNumber[32];
    VERSION HWVersion; VERSION FirmwareVersion;
    ULONG AlgSymCap, AlgAsymCap, AlgHashCap, DevAuthAlgId, TotalSpace, FreeSpace, MaxECCBufferSize, MaxBufferSize;
    uint8_t Reserved[64];
} DEVINFO;
typedef struct { char FileName[32]; ULONG FileSize, ReadRights, WriteRights; } FILEATTRIBUTE;
typedef struct { ULONG BitLen; uint8_t X[64], Y[64]; } ECCPUBLICKEYBLOB;
typedef struct { uint8_t r[64], s[64]; } ECCSIGNATUREBLOB;
typedef struct { uint8_t X[64], Y[64], Hash[32]; ULONG CipherLen; uint8_t Cipher[1]; } ECCCIPHERBLOB;
typedef struct { uint8_t IV[32]; ULONG IVLen, PaddingType, FeedBitLen; } BLOCKCIPHERPARAM;
typedef struct { uint16_t szStampName[64], szOwnerName[64]; ULONG dwStampType, dwPicWidth, dwPicHigth, dwPicSize; } KGSTAMPDATA;

/* a device, application or container handle: the key folder */
typedef struct { char path[1024]; char name[256]; } HANDLE_DEV;
/* a hash or session key handle, freed by SKF_CloseHandle */
typedef struct { EVP_MD_CTX *md; EVP_CIPHER_CTX *cipher; uint8_t key[16]; } HANDLE_KEY;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static char known[4096];      /* device names seen by WaitForDevEvent, '\n'-separated */
static int cancelled = 0;

static const char *type_name(void)
{
    static char name[256];
    Dl_info info;
    if (!name[0] && dladdr((void *)type_name, &info)) {
        char *base = basename(strdupa(info.dli_fname));
        snprintf(name, sizeof name, "%s", base);
        char *dot = strchr(name, '.');
        if (dot) *dot = 0;
    }
    return name;
}

static void keys_dir(char *out, size_t n)
{
    const char *root = getenv("SKF_KEYS");
    Dl_info info;
    if (root && *root) snprintf(out, n, "%s/%s", root, type_name());
    else if (dladdr((void *)keys_dir, &info)) snprintf(out, n, "%s/keys/%s", dirname(strdupa(info.dli_fname)), type_name());
}

/* the names of the key folders present, each followed by '\0'; returns the total length */
static size_t list_dir(const char *dir, char *out, size_t n, int dirs)
{
    size_t len = 0;
    struct dirent **list;
    int count = scandir(dir, &list, NULL, alphasort);
    for (int i = 0; i < count; i++) {
        int isdir = list[i]->d_type == DT_DIR;
        if (list[i]->d_name[0] != '.' && isdir == dirs && len + strlen(list[i]->d_name) + 2 < n) {
            strcpy(out + len, list[i]->d_name);
            len += strlen(list[i]->d_name) + 1;
        }
        free(list[i]);
    }
    if (count > 0) free(list);
    return len;
}

static size_t devices(char *out, size_t n)
{
    char dir[1024];
    keys_dir(dir, sizeof dir);
    return list_dir(dir, out, n, 1);
}

static int read_file(const HANDLE_DEV *dev, const char *name, uint8_t **data, size_t *len)
{
    char path[1400];
    snprintf(path, sizeof path, "%s/%s", dev->path, name);
    FILE *f = fopen(path, "rb");
    if (!f) return 0;
    fseek(f, 0, SEEK_END);
    *len = ftell(f);
    fseek(f, 0, SEEK_SET);
    *data = malloc(*len + 1);
    *len = fread(*data, 1, *len, f);
    (*data)[*len] = 0;
    fclose(f);
    return 1;
}

static void read_text(const HANDLE_DEV *dev, const char *name, char *out, size_t n)
{
    uint8_t *data; size_t len;
    out[0] = 0;
    if (!read_file(dev, name, &data, &len)) return;
    snprintf(out, n, "%s", (char *)data);
    out[strcspn(out, "\r\n")] = 0;
    free(data);
}

static void write_text(const HANDLE_DEV *dev, const char *name, const char *text)
{
    char path[1400];
    snprintf(path, sizeof path, "%s/%s", dev->path, name);
    FILE *f = fopen(path, "w");
    if (f) { fputs(text, f); fclose(f); }
}

static ULONG put_list(const char *list, size_t len, uint8_t *out, ULONG *size)
{
    if (len) { memcpy(out, list, len); out[len] = 0; len++; }
    *size = len;
    return SAR_OK;
}

static EVP_PKEY *load_key(const HANDLE_DEV *dev, int sign)
{
    char path[1400];
    snprintf(path, sizeof path, "%s/%s", dev->path, sign ? "sign.key" : "enc.key");
    FILE *f = fopen(path, "r");
    if (!f) return NULL;
    EVP_PKEY *key = PEM_read_PrivateKey(f, NULL, NULL, NULL);
    fclose(f);
    return key;
}

static void key_to_blob(EVP_PKEY *key, ECCPUBLICKEYBLOB *blob)
{
    uint8_t pub[65]; size_t len = 0;
    memset(blob, 0, sizeof *blob);
    EVP_PKEY_get_octet_string_param(key, OSSL_PKEY_PARAM_PUB_KEY, pub, sizeof pub, &len);
    blob->BitLen = 256;
    memcpy(blob->X + 32, pub + 1, 32);
    memcpy(blob->Y + 32, pub + 33, 32);
}

static EVP_PKEY *blob_to_key(const ECCPUBLICKEYBLOB *blob)
{
    uint8_t pub[65] = { 4 };
    memcpy(pub + 1, blob->X + 32, 32);
    memcpy(pub + 33, blob->Y + 32, 32);
    OSSL_PARAM params[] = {
        OSSL_PARAM_utf8_string(OSSL_PKEY_PARAM_GROUP_NAME, "SM2", 0),
        OSSL_PARAM_octet_string(OSSL_PKEY_PARAM_PUB_KEY, pub, sizeof pub),
        OSSL_PARAM_END };
    EVP_PKEY *key = NULL;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new_from_name(NULL, "SM2", NULL);
    if (EVP_PKEY_fromdata_init(ctx) <= 0 || EVP_PKEY_fromdata(ctx, &key, EVP_PKEY_PUBLIC_KEY, params) <= 0) key = NULL;
    EVP_PKEY_CTX_free(ctx);
    return key;
}

static HANDLE_DEV *open_dev(const char *name)
{
    char dir[1024];
    keys_dir(dir, sizeof dir);
    HANDLE_DEV *dev = calloc(1, sizeof *dev);
    snprintf(dev->path, sizeof dev->path, "%s/%s", dir, name);
    snprintf(dev->name, sizeof dev->name, "%s", name);
    if (access(dev->path, F_OK) != 0) { free(dev); return NULL; }
    return dev;
}

static HANDLE_DEV *copy_dev(const HANDLE_DEV *dev)
{
    HANDLE_DEV *copy = malloc(sizeof *copy);
    *copy = *dev;
    return copy;
}

/* ---- devices ---- */

/* the key folders present as '\n'-separated lines */
static void device_lines(char *lines, size_t n)
{
    size_t len = devices(lines, n);
    lines[len] = 0;
    for (size_t i = 0; i + 1 < len; i++) if (!lines[i]) lines[i] = '\n';
}

ULONG SKF_EnumDev(int bPresent, uint8_t *szNameList, ULONG *pulSize)
{
    char list[4096];
    size_t len = devices(list, sizeof list);
    return put_list(list, len, szNameList, pulSize);
}

/* the key folders present when the library loads are not reported as events */
__attribute__((constructor)) static void load(void)
{
    device_lines(known, sizeof known);
}

/* the NULs that follow the device name in the length WaitForDevEvent reports */
static ULONG name_nuls(void)
{
    return strncmp(type_name(), "HK", 2) == 0 ? 0 : strcmp(type_name(), "LMGM3000") == 0 ? 2 : 1;
}

static int contains(const char *names, const char *name)
{
    size_t n = strlen(name);
    for (const char *p = names; *p; p += strcspn(p, "\n") + (p[strcspn(p, "\n")] ? 1 : 0))
        if (strncmp(p, name, n) == 0 && (p[n] == '\n' || p[n] == 0)) return 1;
    return 0;
}

/* known with the name added, or without it */
static void set_known(const char *name, int add)
{
    char copy[4096], *save;
    strcpy(copy, known);
    known[0] = 0;
    for (char *p = strtok_r(copy, "\n", &save); p; p = strtok_r(NULL, "\n", &save))
        if (strcmp(p, name)) sprintf(known + strlen(known), "%s%s", known[0] ? "\n" : "", p);
    if (add) sprintf(known + strlen(known), "%s%s", known[0] ? "\n" : "", name);
}

/* blocks until a key folder appears (event 1) or goes (event 2) */
ULONG SKF_WaitForDevEvent(char *szDevName, ULONG *pulDevNameLen, ULONG *pulEvent)
{
    char now[4096], copy[4096], *save;
    for (;;) {
        device_lines(now, sizeof now);
        pthread_mutex_lock(&lock);
        if (cancelled) { cancelled = 0; pthread_mutex_unlock(&lock); return SAR_FAIL; }
        ULONG event = 0;
        strcpy(copy, now);
        for (char *p = strtok_r(copy, "\n", &save); p && !event; p = strtok_r(NULL, "\n", &save))
            if (!contains(known, p)) { strcpy(szDevName, p); event = 1; }
        strcpy(copy, known);
        for (char *p = strtok_r(copy, "\n", &save); p && !event; p = strtok_r(NULL, "\n", &save))
            if (!contains(now, p)) { strcpy(szDevName, p); event = 2; }
        if (event) {
            size_t len = strlen(szDevName);
            szDevName[len + 1] = 0;
            *pulDevNameLen = len + name_nuls();
            *pulEvent = event;
            set_known(szDevName, event == 1);
            pthread_mutex_unlock(&lock);
            return SAR_OK;
        }
        pthread_mutex_unlock(&lock);
        usleep(200000);
    }
}

ULONG SKF_CancelWaitForDevEvent(void)
{
    pthread_mutex_lock(&lock);
    cancelled = 1;
    pthread_mutex_unlock(&lock);
    return SAR_OK;
}

ULONG SKF_ConnectDev(const char *szName, void **phDev)
{
    *phDev = open_dev(szName);
    return *phDev ? SAR_OK : SAR_DEVICE_REMOVED;
}

ULONG SKF_DisConnectDev(HANDLE_DEV *hDev) { free(hDev); return SAR_OK; }

ULONG SKF_GetDevInfo(HANDLE_DEV *hDev, DEVINFO *pDevInfo)
{
    memset(pDevInfo, 0, sizeof *pDevInfo);
    pDevInfo->Version.major = pDevInfo->HWVersion.major = pDevInfo->FirmwareVersion.major = 1;
    snprintf(pDevInfo->Manufacturer, 64, "%s", type_name());
    snprintf(pDevInfo->Label, 32, "%s", hDev->name);
    read_text(hDev, "serial", pDevInfo->SerialNumber, 32);
    pDevInfo->AlgSymCap = 0x00000401;
    pDevInfo->AlgAsymCap = 0x00020100;
    pDevInfo->AlgHashCap = 0x00000001;
    pDevInfo->MaxECCBufferSize = pDevInfo->MaxBufferSize = 4096;
    return pDevInfo->SerialNumber[0] ? SAR_OK : SAR_FAIL;
}

ULONG SKF_GenRandom(HANDLE_DEV *hDev, uint8_t *pbRandom, ULONG ulRandomLen)
{
    return RAND_bytes(pbRandom, ulRandomLen) == 1 ? SAR_OK : SAR_FAIL;
}

/* ---- application, container, PIN ---- */

ULONG SKF_EnumApplication(HANDLE_DEV *hDev, uint8_t *szAppName, ULONG *pulSize) { return put_list("APP", 4, szAppName, pulSize); }

ULONG SKF_OpenApplication(HANDLE_DEV *hDev, const char *szAppName, void **phApplication)
{
    if (strcmp(szAppName, "APP") != 0) return SAR_FAIL;
    *phApplication = copy_dev(hDev);
    return SAR_OK;
}

ULONG SKF_CloseApplication(HANDLE_DEV *hApplication) { free(hApplication); return SAR_OK; }

ULONG SKF_EnumContainer(HANDLE_DEV *hApplication, uint8_t *szContainerName, ULONG *pulSize) { return put_list("CON", 4, szContainerName, pulSize); }

ULONG SKF_OpenContainer(HANDLE_DEV *hApplication, const char *szContainerName, void **phContainer)
{
    if (strcmp(szContainerName, "CON") != 0) return SAR_FAIL;
    *phContainer = copy_dev(hApplication);
    return SAR_OK;
}

ULONG SKF_CloseContainer(HANDLE_DEV *hContainer) { free(hContainer); return SAR_OK; }

ULONG SKF_GetContainerType(HANDLE_DEV *hContainer, ULONG *pulContainerType) { *pulContainerType = 1; return SAR_OK; }

/* counts the retries down on a wrong PIN and refuses every PIN at 0 */
static ULONG check_pin(HANDLE_DEV *hApplication, const char *szPIN, ULONG *pulRetryCount)
{
    char pin[256], retry[32];
    pthread_mutex_lock(&lock);
    read_text(hApplication, "pin", pin, sizeof pin);
    read_text(hApplication, "retry", retry, sizeof retry);
    int left = retry[0] ? atoi(retry) : MAX_RETRY;
    ULONG rv = SAR_OK;
    if (left <= 0) { left = 0; rv = SAR_PIN_LOCKED; }
    else if (strcmp(pin, szPIN) != 0) { left--; rv = left ? SAR_PIN_INCORRECT : SAR_PIN_LOCKED; }
    else left = MAX_RETRY;
    snprintf(retry, sizeof retry, "%d", left);
    write_text(hApplication, "retry", retry);
    pthread_mutex_unlock(&lock);
    *pulRetryCount = left;
    return rv;
}

ULONG SKF_VerifyPIN(HANDLE_DEV *hApplication, ULONG ulPINType, const char *szPIN, ULONG *pulRetryCount)
{
    return check_pin(hApplication, szPIN, pulRetryCount);
}

ULONG SKF_ChangePIN(HANDLE_DEV *hApplication, ULONG ulPINType, const char *szOldPin, const char *szNewPin, ULONG *pulRetryCount)
{
    ULONG rv = check_pin(hApplication, szOldPin, pulRetryCount);
    if (rv == SAR_OK) write_text(hApplication, "pin", szNewPin);
    return rv;
}

/* ---- certificates, keys, signatures ---- */

ULONG SKF_ExportCertificate(HANDLE_DEV *hContainer, int bSignFlag, uint8_t *pbCert, ULONG *pulCertLen)
{
    uint8_t *data; size_t len;
    if (!read_file(hContainer, bSignFlag ? "sign.crt" : "enc.crt", &data, &len)) return SAR_FAIL;
    memcpy(pbCert, data, len);
    *pulCertLen = len;
    free(data);
    return SAR_OK;
}

ULONG SKF_ExportPublicKey(HANDLE_DEV *hContainer, int bSignFlag, ECCPUBLICKEYBLOB *pbBlob, ULONG *pulBlobLen)
{
    EVP_PKEY *key = load_key(hContainer, bSignFlag);
    if (!key) return SAR_FAIL;
    key_to_blob(key, pbBlob);
    *pulBlobLen = sizeof *pbBlob;
    EVP_PKEY_free(key);
    return SAR_OK;
}

/* SM3; with a public key, the data is preceded by Z = SM3(ENTL || ID || a || b || xG || yG || xA || yA) */
ULONG SKF_DigestInit(HANDLE_DEV *hDev, ULONG ulAlgID, const ECCPUBLICKEYBLOB *pPubKey, const uint8_t *pucID, ULONG ulIDLen, void **phHash)
{
    static const uint8_t curve[128] = {
        0xFF,0xFF,0xFF,0xFE,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0x00,0x00,0x00,0x00,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFF,0xFC,
        0x28,0xE9,0xFA,0x9E,0x9D,0x9F,0x5E,0x34,0x4D,0x5A,0x9E,0x4B,0xCF,0x65,0x09,0xA7,0xF3,0x97,0x89,0xF5,0x15,0xAB,0x8F,0x92,0xDD,0xBC,0xBD,0x41,0x4D,0x94,0x0E,0x93,
        0x32,0xC4,0xAE,0x2C,0x1F,0x19,0x81,0x19,0x5F,0x99,0x04,0x46,0x6A,0x39,0xC9,0x94,0x8F,0xE3,0x0B,0xBF,0xF2,0x66,0x0B,0xE1,0x71,0x5A,0x45,0x89,0x33,0x4C,0x74,0xC7,
        0xBC,0x37,0x36,0xA2,0xF4,0xF6,0x77,0x9C,0x59,0xBD,0xCE,0xE3,0x6B,0x69,0x21,0x53,0xD0,0xA9,0x87,0x7C,0xC6,0x2A,0x47,0x40,0x02,0xDF,0x32,0xE5,0x21,0x39,0xF0,0xA0 };
    if (ulAlgID != 0x00000001) return SAR_INVALIDPARAMERR;
    HANDLE_KEY *h = calloc(1, sizeof *h);
    h->md = EVP_MD_CTX_new();
    EVP_DigestInit_ex(h->md, EVP_sm3(), NULL);
    if (pPubKey && ulIDLen) {
        uint8_t z[32], entl[2] = { (uint8_t)(ulIDLen * 8 >> 8), (uint8_t)(ulIDLen * 8) };
        EVP_DigestUpdate(h->md, entl, 2);
        EVP_DigestUpdate(h->md, pucID, ulIDLen);
        EVP_DigestUpdate(h->md, curve, sizeof curve);
        EVP_DigestUpdate(h->md, pPubKey->X + 32, 32);
        EVP_DigestUpdate(h->md, pPubKey->Y + 32, 32);
        EVP_DigestFinal_ex(h->md, z, NULL);
        EVP_DigestInit_ex(h->md, EVP_sm3(), NULL);
        EVP_DigestUpdate(h->md, z, 32);
    }
    *phHash = h;
    return SAR_OK;
}

ULONG SKF_DigestUpdate(HANDLE_KEY *hHash, const uint8_t *pbData, ULONG ulDataLen)
{
    return EVP_DigestUpdate(hHash->md, pbData, ulDataLen) == 1 ? SAR_OK : SAR_FAIL;
}

ULONG SKF_DigestFinal(HANDLE_KEY *hHash, uint8_t *pHashData, ULONG *pulHashLen)
{
    unsigned int len = 0;
    int ok = EVP_DigestFinal_ex(hHash->md, pHashData, &len);
    *pulHashLen = len;
    return ok == 1 ? SAR_OK : SAR_FAIL;
}

ULONG SKF_Digest(HANDLE_KEY *hHash, const uint8_t *pbData, ULONG ulDataLen, uint8_t *pbHashData, ULONG *pulHashLen)
{
    SKF_DigestUpdate(hHash, pbData, ulDataLen);
    return SKF_DigestFinal(hHash, pbHashData, pulHashLen);
}

ULONG SKF_ECCSignData(HANDLE_DEV *hContainer, const uint8_t *pbData, ULONG ulDataLen, ECCSIGNATUREBLOB *pSignature)
{
    EVP_PKEY *key = load_key(hContainer, 1);
    if (!key) return SAR_FAIL;
    uint8_t der[128]; size_t len = sizeof der;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    int ok = EVP_PKEY_sign_init(ctx) > 0 && EVP_PKEY_sign(ctx, der, &len, pbData, ulDataLen) > 0;
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(key);
    const uint8_t *p = der;
    ECDSA_SIG *sig = ok ? d2i_ECDSA_SIG(NULL, &p, len) : NULL;
    if (!sig) return SAR_FAIL;
    memset(pSignature, 0, sizeof *pSignature);
    BN_bn2binpad(ECDSA_SIG_get0_r(sig), pSignature->r + 32, 32);
    BN_bn2binpad(ECDSA_SIG_get0_s(sig), pSignature->s + 32, 32);
    ECDSA_SIG_free(sig);
    return SAR_OK;
}

ULONG SKF_ECCVerify(HANDLE_DEV *hDev, const ECCPUBLICKEYBLOB *pECCPubKeyBlob, const uint8_t *pbData, ULONG ulDataLen, const ECCSIGNATUREBLOB *pSignature)
{
    EVP_PKEY *key = blob_to_key(pECCPubKeyBlob);
    if (!key) return SAR_FAIL;
    ECDSA_SIG *sig = ECDSA_SIG_new();
    ECDSA_SIG_set0(sig, BN_bin2bn(pSignature->r + 32, 32, NULL), BN_bin2bn(pSignature->s + 32, 32, NULL));
    uint8_t *der = NULL;
    int len = i2d_ECDSA_SIG(sig, &der);
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    int ok = EVP_PKEY_verify_init(ctx) > 0 && EVP_PKEY_verify(ctx, der, len, pbData, ulDataLen) == 1;
    EVP_PKEY_CTX_free(ctx);
    OPENSSL_free(der);
    ECDSA_SIG_free(sig);
    EVP_PKEY_free(key);
    return ok ? SAR_OK : SAR_FAIL;
}

/* ---- session keys: a fresh SM4 key wrapped with SM2 (C1 | C3 | C2 in ECCCIPHERBLOB) ---- */

ULONG SKF_ECCExportSessionKey(HANDLE_DEV *hContainer, ULONG ulAlgId, const ECCPUBLICKEYBLOB *pPubKey, ECCCIPHERBLOB *pData, void **phSessionKey)
{
    if (ulAlgId != 0x00000401) return SAR_INVALIDPARAMERR;
    EVP_PKEY *key = blob_to_key(pPubKey);
    if (!key) return SAR_FAIL;
    HANDLE_KEY *h = calloc(1, sizeof *h);
    RAND_bytes(h->key, 16);
    uint8_t der[256]; size_t len = sizeof der;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    int ok = EVP_PKEY_encrypt_init(ctx) > 0 && EVP_PKEY_encrypt(ctx, der, &len, h->key, 16) > 0;
    EVP_PKEY_CTX_free(ctx);
    EVP_PKEY_free(key);
    const uint8_t *p = der;
    ASN1_SEQUENCE_ANY *seq = ok ? d2i_ASN1_SEQUENCE_ANY(NULL, &p, len) : NULL;
    if (!seq || sk_ASN1_TYPE_num(seq) != 4) { free(h); sk_ASN1_TYPE_pop_free(seq, ASN1_TYPE_free); return SAR_FAIL; }
    memset(pData, 0, sizeof *pData);
    BIGNUM *x = ASN1_INTEGER_to_BN(sk_ASN1_TYPE_value(seq, 0)->value.integer, NULL);
    BIGNUM *y = ASN1_INTEGER_to_BN(sk_ASN1_TYPE_value(seq, 1)->value.integer, NULL);
    BN_bn2binpad(x, pData->X + 32, 32);
    BN_bn2binpad(y, pData->Y + 32, 32);
    ASN1_OCTET_STRING *hash = sk_ASN1_TYPE_value(seq, 2)->value.octet_string, *c2 = sk_ASN1_TYPE_value(seq, 3)->value.octet_string;
    memcpy(pData->Hash, hash->data, 32);
    pData->CipherLen = c2->length;
    memcpy(pData->Cipher, c2->data, c2->length);
    BN_free(x);
    BN_free(y);
    sk_ASN1_TYPE_pop_free(seq, ASN1_TYPE_free);
    *phSessionKey = h;
    return SAR_OK;
}

static ASN1_TYPE *asn1_value(int type, void *value)
{
    ASN1_TYPE *t = ASN1_TYPE_new();
    ASN1_TYPE_set(t, type, value);
    return t;
}

ULONG SKF_ImportSessionKey(HANDLE_DEV *hContainer, ULONG ulAlgId, const ECCCIPHERBLOB *pbWrapedData, ULONG ulWrapedLen, void **phKey)
{
    if (ulAlgId != 0x00000401 || ulWrapedLen < sizeof(ECCCIPHERBLOB) + 15 || pbWrapedData->CipherLen != 16) return SAR_INVALIDPARAMERR;
    EVP_PKEY *key = load_key(hContainer, 0);
    if (!key) return SAR_FAIL;
    ASN1_SEQUENCE_ANY *seq = sk_ASN1_TYPE_new_null();
    BIGNUM *x = BN_bin2bn(pbWrapedData->X + 32, 32, NULL), *y = BN_bin2bn(pbWrapedData->Y + 32, 32, NULL);
    ASN1_OCTET_STRING *hash = ASN1_OCTET_STRING_new(), *c2 = ASN1_OCTET_STRING_new();
    ASN1_OCTET_STRING_set(hash, pbWrapedData->Hash, 32);
    ASN1_OCTET_STRING_set(c2, pbWrapedData->Cipher, 16);
    sk_ASN1_TYPE_push(seq, asn1_value(V_ASN1_INTEGER, BN_to_ASN1_INTEGER(x, NULL)));
    sk_ASN1_TYPE_push(seq, asn1_value(V_ASN1_INTEGER, BN_to_ASN1_INTEGER(y, NULL)));
    sk_ASN1_TYPE_push(seq, asn1_value(V_ASN1_OCTET_STRING, hash));
    sk_ASN1_TYPE_push(seq, asn1_value(V_ASN1_OCTET_STRING, c2));
    uint8_t *der = NULL;
    int len = i2d_ASN1_SEQUENCE_ANY(seq, &der);
    HANDLE_KEY *h = calloc(1, sizeof *h);
    size_t keylen = sizeof h->key;
    EVP_PKEY_CTX *ctx = EVP_PKEY_CTX_new(key, NULL);
    int ok = EVP_PKEY_decrypt_init(ctx) > 0 && EVP_PKEY_decrypt(ctx, h->key, &keylen, der, len) > 0 && keylen == 16;
    EVP_PKEY_CTX_free(ctx);
    OPENSSL_free(der);
    BN_free(x);
    BN_free(y);
    sk_ASN1_TYPE_pop_free(seq, ASN1_TYPE_free);
    EVP_PKEY_free(key);
    if (!ok) { free(h); return SAR_FAIL; }
    *phKey = h;
    return SAR_OK;
}

/* ---- SM4-ECB ---- */

static ULONG cipher_init(HANDLE_KEY *hKey, BLOCKCIPHERPARAM param, int enc)
{
    if (!hKey) return SAR_INVALIDPARAMERR;
    if (!hKey->cipher) hKey->cipher = EVP_CIPHER_CTX_new();
    if (EVP_CipherInit_ex(hKey->cipher, EVP_sm4_ecb(), NULL, hKey->key, NULL, enc) != 1) return SAR_FAIL;
    EVP_CIPHER_CTX_set_padding(hKey->cipher, param.PaddingType == 1);
    return SAR_OK;
}

static ULONG cipher_update(HANDLE_KEY *hKey, const uint8_t *in, ULONG inlen, uint8_t *out, ULONG *outlen)
{
    int len = 0;
    int ok = EVP_CipherUpdate(hKey->cipher, out, &len, in, inlen);
    *outlen = len;
    return ok == 1 ? SAR_OK : SAR_FAIL;
}

static ULONG cipher_final(HANDLE_KEY *hKey, uint8_t *out, ULONG *outlen)
{
    int len = 0;
    int ok = EVP_CipherFinal_ex(hKey->cipher, out, &len);
    *outlen = len;
    return ok == 1 ? SAR_OK : SAR_FAIL;
}

ULONG SKF_EncryptInit(HANDLE_KEY *hKey, BLOCKCIPHERPARAM EncryptParam) { return cipher_init(hKey, EncryptParam, 1); }
ULONG SKF_EncryptUpdate(HANDLE_KEY *hKey, const uint8_t *pbData, ULONG ulDataLen, uint8_t *pbEncryptedData, ULONG *pulEncryptedLen) { return cipher_update(hKey, pbData, ulDataLen, pbEncryptedData, pulEncryptedLen); }
ULONG SKF_EncryptFinal(HANDLE_KEY *hKey, uint8_t *pbEncryptedData, ULONG *pulEncryptedDataLen) { return cipher_final(hKey, pbEncryptedData, pulEncryptedDataLen); }
ULONG SKF_DecryptInit(HANDLE_KEY *hKey, BLOCKCIPHERPARAM DecryptParam) { return cipher_init(hKey, DecryptParam, 0); }
ULONG SKF_DecryptUpdate(HANDLE_KEY *hKey, const uint8_t *pbEncryptedData, ULONG ulEncryptedLen, uint8_t *pbData, ULONG *pulDataLen) { return cipher_update(hKey, pbEncryptedData, ulEncryptedLen, pbData, pulDataLen); }
ULONG SKF_DecryptFinal(HANDLE_KEY *hKey, uint8_t *pbDecryptedData, ULONG *pulDecryptedDataLen) { return cipher_final(hKey, pbDecryptedData, pulDecryptedDataLen); }

ULONG SKF_CloseHandle(HANDLE_KEY *hHandle)
{
    if (!hHandle) return SAR_INVALIDPARAMERR;
    EVP_CIPHER_CTX_free(hHandle->cipher);
    EVP_MD_CTX_free(hHandle->md);
    free(hHandle);
    return SAR_OK;
}

/* ---- files ---- */

ULONG SKF_EnumFiles(HANDLE_DEV *hApplication, uint8_t *szFileList, ULONG *pulSize)
{
    char dir[1100], list[4096];
    snprintf(dir, sizeof dir, "%s/files", hApplication->path);
    return put_list(list, list_dir(dir, list, sizeof list, 0), szFileList, pulSize);
}

ULONG SKF_GetFileInfo(HANDLE_DEV *hApplication, const char *szFileName, FILEATTRIBUTE *pFileInfo)
{
    char name[300]; uint8_t *data; size_t len;
    snprintf(name, sizeof name, "files/%s", szFileName);
    if (!read_file(hApplication, name, &data, &len)) return SAR_FAIL;
    memset(pFileInfo, 0, sizeof *pFileInfo);
    snprintf(pFileInfo->FileName, 32, "%s", szFileName);
    pFileInfo->FileSize = len;
    pFileInfo->ReadRights = pFileInfo->WriteRights = 0xFF;
    free(data);
    return SAR_OK;
}

ULONG SKF_ReadFile(HANDLE_DEV *hApplication, const char *szFileName, ULONG ulOffset, ULONG ulSize, uint8_t *pbOutData, ULONG *pulOutLen)
{
    char name[300]; uint8_t *data; size_t len;
    snprintf(name, sizeof name, "files/%s", szFileName);
    if (!read_file(hApplication, name, &data, &len)) return SAR_FAIL;
    *pulOutLen = ulOffset < len ? (len - ulOffset < ulSize ? len - ulOffset : ulSize) : 0;
    memcpy(pbOutData, data + ulOffset, *pulOutLen);
    free(data);
    return SAR_OK;
}

/* ---- seals ---- */

typedef struct { char name[128], owner[128]; ULONG type, width, height; uint8_t *pic; size_t size; } SEAL;

static int read_seal(HANDLE_DEV *hDev, int index, SEAL *seal)
{
    char file[64]; uint8_t *info; size_t len;
    snprintf(file, sizeof file, "seals/%d.info", index);
    if (!read_file(hDev, file, &info, &len)) return 0;
    char *save, *line[5] = { 0 };
    for (int i = 0; i < 5; i++) line[i] = strtok_r(i ? NULL : (char *)info, "\r\n", &save);
    snprintf(seal->name, sizeof seal->name, "%s", line[0] ? line[0] : "");
    snprintf(seal->owner, sizeof seal->owner, "%s", line[1] ? line[1] : "");
    seal->type = line[2] ? atoi(line[2]) : 0;
    seal->width = line[3] ? atoi(line[3]) : 0;
    seal->height = line[4] ? atoi(line[4]) : 0;
    free(info);
    snprintf(file, sizeof file, "seals/%d.pic", index);
    if (!read_file(hDev, file, &seal->pic, &seal->size)) { seal->pic = NULL; seal->size = 0; }
    return 1;
}

static void xml_text(FILE *out, const char *tag, const char *text)
{
    fprintf(out, "<%s>", tag);
    for (; *text; text++)
        if (*text == '<') fputs("&lt;", out);
        else if (*text == '>') fputs("&gt;", out);
        else if (*text == '&') fputs("&amp;", out);
        else fputc(*text, out);
    fprintf(out, "</%s>", tag);
}

/* the key's seals as a SealList document */
ULONG SKF_ReadSeal(HANDLE_DEV *hDev, uint8_t *pbOutData, ULONG *pulOutLen)
{
    char *xml = NULL; size_t len = 0;
    FILE *out = open_memstream(&xml, &len);
    SEAL seal;
    fputs("<?xml version=\"1.0\" encoding=\"utf-8\"?><SealList>", out);
    for (int i = 0; read_seal(hDev, i, &seal); i++) {
        char number[32];
        fputs("<Seal>", out);
        xml_text(out, "Name", seal.name);
        xml_text(out, "OwnerName", seal.owner);
        snprintf(number, sizeof number, "%u", seal.type); xml_text(out, "Type", number);
        snprintf(number, sizeof number, "%u", seal.width); xml_text(out, "Width", number);
        snprintf(number, sizeof number, "%u", seal.height); xml_text(out, "Heigth", number);
        char *b64 = malloc(seal.size * 4 / 3 + 8);
        EVP_EncodeBlock((uint8_t *)b64, seal.pic, seal.size);
        xml_text(out, "Data", b64);
        fputs("</Seal>", out);
        free(b64);
        free(seal.pic);
    }
    fputs("</SealList>", out);
    fclose(out);
    ULONG rv = SAR_OK;
    if (len > *pulOutLen) rv = SAR_BUFFER_TOO_SMALL;
    else memcpy(pbOutData, xml, len);
    *pulOutLen = len;
    free(xml);
    return rv;
}

int KG_InitialSession(void **hse) { *hse = (void *)1; return 1; }
void KG_CloseSession(void *hse) { }

int KG_GetSealCount(HANDLE_DEV *hDev)
{
    SEAL seal;
    int count = 0;
    while (read_seal(hDev, count, &seal)) { free(seal.pic); count++; }
    return count;
}

static void utf16(const char *text, uint16_t *out, size_t n)
{
    iconv_t cd = iconv_open("UTF-16LE", "UTF-8");
    char *in = (char *)text, *to = (char *)out;
    size_t inlen = strlen(text), outlen = (n - 1) * 2;
    memset(out, 0, n * 2);
    iconv(cd, &in, &inlen, &to, &outlen);
    iconv_close(cd);
}

/* Type 0: the seal record (KGSTAMPDATA), type 1: its picture; with no buffer only the length */
int KG_GetSealInfo(HANDLE_DEV *hDev, int Index, int Type, uint8_t *seal, ULONG *len)
{
    SEAL s;
    if (!read_seal(hDev, Index, &s)) return 0;
    if (Type == 0) {
        if (seal) {
            KGSTAMPDATA *data = (KGSTAMPDATA *)seal;
            utf16(s.name, data->szStampName, 64);
            utf16(s.owner, data->szOwnerName, 64);
            data->dwStampType = s.type;
            data->dwPicWidth = s.width;
            data->dwPicHigth = s.height;
            data->dwPicSize = s.size;
        }
        *len = sizeof(KGSTAMPDATA);
    } else {
        if (seal) memcpy(seal, s.pic, s.size);
        *len = s.size;
    }
    free(s.pic);
    return 1;
}
