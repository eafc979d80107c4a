/*
 * Stand-in for the card maker's PKCS#11 library (akisp11.dll), built as libakisp11.so for Mono.
 * A software card: the folder named by AKISP11_KART holds the card's certificate (sertifika.der),
 * its RSA private key (anahtar.pem) and its PIN (pin). No such folder: no card in the reader.
 * More pairs may follow as sertifika2.der and anahtar2.pem, and so on up to CIFT_SAYISI. A pair's
 * CKA_ID is the SHA-1 of its public key, or the hex bytes in its file id (id2, ...) where there is one.
 * Only the 13 functions that src/Quadanor/P11/p11.cs imports, with the layout it declares:
 * every CK_ULONG is 32-bit and CK_ATTRIBUTE / CK_MECHANISM are packed to 1 byte.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <openssl/evp.h>
#include <openssl/pem.h>
#include <openssl/rsa.h>
#include <openssl/x509.h>

#define DISA __attribute__((visibility("default")))

typedef uint32_t CK_ULONG;
typedef CK_ULONG CK_RV;

#pragma pack(push, 1)
typedef struct { CK_ULONG type; void *value; CK_ULONG len; } CK_ATTRIBUTE;
typedef struct { CK_ULONG mechanism; void *parameter; CK_ULONG parameterLen; } CK_MECHANISM;
#pragma pack(pop)

enum {
    CKR_OK = 0, CKR_SLOT_ID_INVALID = 0x3, CKR_GENERAL_ERROR = 0x5, CKR_ARGUMENTS_BAD = 0x7,
    CKR_ATTRIBUTE_TYPE_INVALID = 0x12, CKR_DEVICE_REMOVED = 0xE2, CKR_KEY_HANDLE_INVALID = 0x60,
    CKR_MECHANISM_INVALID = 0x70, CKR_OBJECT_HANDLE_INVALID = 0x82, CKR_OPERATION_ACTIVE = 0x90,
    CKR_OPERATION_NOT_INITIALIZED = 0x91, CKR_PIN_INCORRECT = 0xA0, CKR_SESSION_HANDLE_INVALID = 0xB3,
    CKR_SESSION_PARALLEL_NOT_SUPPORTED = 0xB4, CKR_USER_ALREADY_LOGGED_IN = 0x100,
    CKR_USER_NOT_LOGGED_IN = 0x101, CKR_USER_TYPE_INVALID = 0x103, CKR_BUFFER_TOO_SMALL = 0x150,
    CKR_CRYPTOKI_NOT_INITIALIZED = 0x190, CKR_CRYPTOKI_ALREADY_INITIALIZED = 0x191
};
enum { CKF_SERIAL_SESSION = 0x4, CKU_USER = 1, CKO_CERTIFICATE = 1, CKO_PRIVATE_KEY = 3 };
enum { CKA_CLASS = 0, CKA_LABEL = 3, CKA_VALUE = 0x11, CKA_ID = 0x102, CKM_RSA_PKCS = 1 };
enum { CIFT_SAYISI = 4, OTURUM_SAYISI = 16 };

/* One certificate and its key. Pair i has the object handles 2i+1 (certificate) and 2i+2 (key). */
typedef struct {
    unsigned char *sertifika; int sertifika_boy;
    unsigned char id[EVP_MAX_MD_SIZE]; unsigned int id_boy;
    char etiket[256];
    EVP_PKEY *anahtar;
} CIFT;

/* The card as read at C_OpenSession. */
static struct {
    CIFT cift[CIFT_SAYISI]; int cift_sayi;
    char pin[256];
} kart;

/* imza: the key handle of the signing operation in progress, 0 for none. */
static struct {
    int acik, girisli;
    CK_ULONG imza, bulunan[2 * CIFT_SAYISI], bulunan_sayi, sira;
} oturumlar[OTURUM_SAYISI + 1];

static int basladi;
static pthread_mutex_t kilit = PTHREAD_MUTEX_INITIALIZER;

static const char *klasor(void) { return getenv("AKISP11_KART"); }

static int kart_takili(void)
{
    struct stat st;
    return klasor() && stat(klasor(), &st) == 0 && S_ISDIR(st.st_mode);
}

static FILE *ac(const char *ad)
{
    char yol[4096];
    snprintf(yol, sizeof yol, "%s/%s", klasor(), ad);
    return fopen(yol, "rb");
}

/* The file of pair i: sertifika.der for the first pair, sertifika2.der for the second, ... */
static FILE *cift_ac(const char *ad, const char *uzanti, int i)
{
    char dosya[64];
    if (i) snprintf(dosya, sizeof dosya, "%s%d%s", ad, i + 1, uzanti);
    else snprintf(dosya, sizeof dosya, "%s%s", ad, uzanti);
    return ac(dosya);
}

static void kart_bosalt(void)
{
    for (int i = 0; i < CIFT_SAYISI; i++) { free(kart.cift[i].sertifika); EVP_PKEY_free(kart.cift[i].anahtar); }
    memset(&kart, 0, sizeof kart);
}

static int kart_oku(void)
{
    kart_bosalt();
    FILE *f;
    for (int i = 0; i < CIFT_SAYISI; i++) {
        CIFT *c = &kart.cift[i];
        f = cift_ac("sertifika", ".der", i);
        X509 *x = f ? d2i_X509_fp(f, NULL) : NULL;
        if (f) fclose(f);
        if (!x) break;
        c->sertifika_boy = i2d_X509(x, &c->sertifika);
        X509_pubkey_digest(x, EVP_sha1(), c->id, &c->id_boy);
        X509_NAME_get_text_by_NID(X509_get_subject_name(x), NID_commonName, c->etiket, sizeof c->etiket);
        X509_free(x);
        if ((f = cift_ac("anahtar", ".pem", i))) { c->anahtar = PEM_read_PrivateKey(f, NULL, NULL, NULL); fclose(f); }
        if ((f = cift_ac("id", "", i))) {
            unsigned int b;
            for (c->id_boy = 0; c->id_boy < sizeof c->id && fscanf(f, "%2x", &b) == 1; c->id_boy++) c->id[c->id_boy] = b;
            fclose(f);
        }
        if (c->sertifika_boy <= 0 || !c->anahtar) return 0;
        kart.cift_sayi = i + 1;
    }
    if ((f = ac("pin"))) {
        if (!fgets(kart.pin, sizeof kart.pin, f)) kart.pin[0] = 0;
        kart.pin[strcspn(kart.pin, "\r\n")] = 0;
        fclose(f);
    }
    return kart.cift_sayi > 0;
}

#define OTURUM(h) \
    if (!basladi) { pthread_mutex_unlock(&kilit); return CKR_CRYPTOKI_NOT_INITIALIZED; } \
    if ((h) == 0 || (h) > OTURUM_SAYISI || !oturumlar[h].acik) { pthread_mutex_unlock(&kilit); return CKR_SESSION_HANDLE_INVALID; }
#define DON(rv) do { CK_RV _rv = (rv); pthread_mutex_unlock(&kilit); return _rv; } while (0)

/* The object's value for one attribute; 0 when the object has no such attribute. */
static int deger(CK_ULONG nesne, CK_ULONG tur, const void **v, CK_ULONG *boy)
{
    static CK_ULONG sinif[2] = { CKO_PRIVATE_KEY, CKO_CERTIFICATE };
    int sertifika = nesne % 2;
    CIFT *c = &kart.cift[(nesne - 1) / 2];
    switch (tur) {
    case CKA_CLASS: *v = &sinif[sertifika]; *boy = 4; return 1;
    case CKA_ID: *v = c->id; *boy = c->id_boy; return 1;
    case CKA_VALUE: if (!sertifika) return 0; *v = c->sertifika; *boy = c->sertifika_boy; return 1;
    case CKA_LABEL: if (!sertifika) return 0; *v = c->etiket; *boy = strlen(c->etiket); return 1;
    }
    return 0;
}

/* Certificates are public; keys are seen after C_Login. */
static int gorunur(CK_ULONG h, CK_ULONG nesne)
{
    return nesne >= 1 && nesne <= 2 * (CK_ULONG)kart.cift_sayi && (nesne % 2 || oturumlar[h].girisli);
}

DISA CK_RV C_Initialize(void *args)
{
    (void)args;
    pthread_mutex_lock(&kilit);
    if (basladi) DON(CKR_CRYPTOKI_ALREADY_INITIALIZED);
    basladi = 1;
    DON(CKR_OK);
}

DISA CK_RV C_Finalize(void *reserved)
{
    (void)reserved;
    pthread_mutex_lock(&kilit);
    if (!basladi) DON(CKR_CRYPTOKI_NOT_INITIALIZED);
    basladi = 0;
    memset(oturumlar, 0, sizeof oturumlar);
    kart_bosalt();
    DON(CKR_OK);
}

DISA CK_RV C_GetSlotList(unsigned char tokenPresent, CK_ULONG *slotList, CK_ULONG *count)
{
    (void)tokenPresent;
    pthread_mutex_lock(&kilit);
    if (!basladi) DON(CKR_CRYPTOKI_NOT_INITIALIZED);
    if (!count) DON(CKR_ARGUMENTS_BAD);
    CK_ULONG n = kart_takili() ? 1 : 0;
    if (slotList && *count < n) { *count = n; DON(CKR_BUFFER_TOO_SMALL); }
    if (slotList && n) slotList[0] = 0;
    *count = n;
    DON(CKR_OK);
}

DISA CK_RV C_OpenSession(CK_ULONG slot, CK_ULONG flags, void *app, void *notify, CK_ULONG *session)
{
    (void)app; (void)notify;
    pthread_mutex_lock(&kilit);
    if (!basladi) DON(CKR_CRYPTOKI_NOT_INITIALIZED);
    if (slot != 0 || !kart_takili()) DON(CKR_SLOT_ID_INVALID);
    if (!(flags & CKF_SERIAL_SESSION)) DON(CKR_SESSION_PARALLEL_NOT_SUPPORTED);
    if (!kart_oku()) DON(CKR_DEVICE_REMOVED);
    for (CK_ULONG h = 1; h <= OTURUM_SAYISI; h++)
        if (!oturumlar[h].acik) {
            memset(&oturumlar[h], 0, sizeof oturumlar[h]);
            oturumlar[h].acik = 1;
            *session = h;
            DON(CKR_OK);
        }
    DON(CKR_GENERAL_ERROR);
}

DISA CK_RV C_CloseSession(CK_ULONG session)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    oturumlar[session].acik = 0;
    DON(CKR_OK);
}

DISA CK_RV C_Login(CK_ULONG session, CK_ULONG userType, unsigned char *pin, CK_ULONG pinLen)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    if (userType != CKU_USER) DON(CKR_USER_TYPE_INVALID);
    if (oturumlar[session].girisli) DON(CKR_USER_ALREADY_LOGGED_IN);
    if (!kart.pin[0] || !pin || pinLen != strlen(kart.pin) || memcmp(pin, kart.pin, pinLen) != 0) DON(CKR_PIN_INCORRECT);
    oturumlar[session].girisli = 1;
    DON(CKR_OK);
}

DISA CK_RV C_Logout(CK_ULONG session)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    if (!oturumlar[session].girisli) DON(CKR_USER_NOT_LOGGED_IN);
    oturumlar[session].girisli = 0;
    DON(CKR_OK);
}

DISA CK_RV C_FindObjectsInit(CK_ULONG session, CK_ATTRIBUTE *sablon, CK_ULONG count)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    if (count && !sablon) DON(CKR_ARGUMENTS_BAD);
    oturumlar[session].bulunan_sayi = oturumlar[session].sira = 0;
    for (CK_ULONG nesne = 1; nesne <= 2 * (CK_ULONG)kart.cift_sayi; nesne++) {
        if (!gorunur(session, nesne)) continue;
        int uyar = 1;
        for (CK_ULONG i = 0; i < count && uyar; i++) {
            const void *v; CK_ULONG boy;
            uyar = deger(nesne, sablon[i].type, &v, &boy) && boy == sablon[i].len && memcmp(v, sablon[i].value, boy) == 0;
        }
        if (uyar) oturumlar[session].bulunan[oturumlar[session].bulunan_sayi++] = nesne;
    }
    DON(CKR_OK);
}

DISA CK_RV C_FindObjects(CK_ULONG session, CK_ULONG *objects, CK_ULONG maxCount, CK_ULONG *count)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    if (!objects || !count) DON(CKR_ARGUMENTS_BAD);
    *count = 0;
    while (*count < maxCount && oturumlar[session].sira < oturumlar[session].bulunan_sayi)
        objects[(*count)++] = oturumlar[session].bulunan[oturumlar[session].sira++];
    DON(CKR_OK);
}

DISA CK_RV C_FindObjectsFinal(CK_ULONG session)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    oturumlar[session].bulunan_sayi = oturumlar[session].sira = 0;
    DON(CKR_OK);
}

DISA CK_RV C_GetAttributeValue(CK_ULONG session, CK_ULONG object, CK_ATTRIBUTE *sablon, CK_ULONG count)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    if (!gorunur(session, object)) DON(CKR_OBJECT_HANDLE_INVALID);
    CK_RV rv = CKR_OK;
    for (CK_ULONG i = 0; i < count; i++) {
        const void *v; CK_ULONG boy;
        if (!deger(object, sablon[i].type, &v, &boy)) { sablon[i].len = (CK_ULONG)-1; rv = CKR_ATTRIBUTE_TYPE_INVALID; }
        else if (!sablon[i].value) sablon[i].len = boy;
        else if (sablon[i].len < boy) { sablon[i].len = (CK_ULONG)-1; rv = CKR_BUFFER_TOO_SMALL; }
        else { memcpy(sablon[i].value, v, boy); sablon[i].len = boy; }
    }
    DON(rv);
}

DISA CK_RV C_SignInit(CK_ULONG session, CK_MECHANISM *mech, CK_ULONG key)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    if (!mech) DON(CKR_ARGUMENTS_BAD);
    if (oturumlar[session].imza) DON(CKR_OPERATION_ACTIVE);
    if (mech->mechanism != CKM_RSA_PKCS) DON(CKR_MECHANISM_INVALID);
    if (!oturumlar[session].girisli) DON(CKR_USER_NOT_LOGGED_IN);
    if (key % 2 || !gorunur(session, key)) DON(CKR_KEY_HANDLE_INVALID);
    oturumlar[session].imza = key;
    DON(CKR_OK);
}

/* RSA PKCS#1 v1.5 over the bytes given (the caller passes a ready DigestInfo). A null buffer asks
 * for the length and leaves the operation active, as does a buffer that is too small. */
DISA CK_RV C_Sign(CK_ULONG session, unsigned char *data, CK_ULONG dataLen, unsigned char *signature, CK_ULONG *sigLen)
{
    pthread_mutex_lock(&kilit);
    OTURUM(session);
    if (!oturumlar[session].imza) DON(CKR_OPERATION_NOT_INITIALIZED);
    if (!sigLen || (!data && dataLen)) DON(CKR_ARGUMENTS_BAD);
    EVP_PKEY *anahtar = kart.cift[oturumlar[session].imza / 2 - 1].anahtar;
    CK_ULONG boy = (CK_ULONG)EVP_PKEY_get_size(anahtar);
    if (!signature) { *sigLen = boy; DON(CKR_OK); }
    if (*sigLen < boy) { *sigLen = boy; DON(CKR_BUFFER_TOO_SMALL); }
    oturumlar[session].imza = 0;
    EVP_PKEY_CTX *c = EVP_PKEY_CTX_new(anahtar, NULL);
    size_t n = boy;
    int tamam = c && EVP_PKEY_sign_init(c) > 0 && EVP_PKEY_CTX_set_rsa_padding(c, RSA_PKCS1_PADDING) > 0
             && EVP_PKEY_sign(c, signature, &n, data, dataLen) > 0;
    EVP_PKEY_CTX_free(c);
    if (!tamam) DON(CKR_GENERAL_ERROR);
    *sigLen = (CK_ULONG)n;
    DON(CKR_OK);
}
