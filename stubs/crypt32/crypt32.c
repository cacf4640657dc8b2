/*
 * Stand-in for Windows DPAPI on Linux: CryptProtectData and CryptUnprotectData (crypt32.dll) and
 * LocalFree (kernel32.dll), with the DATA_BLOB layout and the arguments that Core's Dpapi marshals.
 * The build compiles this file twice, as crypt32.dll and as kernel32.dll, beside the program.
 *
 * The protected bytes are bound to the current user (uid) and to the entropy, and carry a check, so
 * other entropy, another user or changed bytes make CryptUnprotectData fail. It only scrambles the
 * bytes: it is a stand-in so that the stored API key works here, not encryption to rely on.
 */
#include <errno.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef struct {
    uint32_t cbData;
    uint8_t *pbData;
} DATA_BLOB;

static const uint8_t Magic[4] = { 'P', 'F', 'D', '1' };
enum { HeaderSize = 4 + 8 };

static uint64_t fnv(uint64_t h, const uint8_t *p, size_t n)
{
    for (size_t i = 0; i < n; i++) { h ^= p[i]; h *= 1099511628211ULL; }
    return h;
}

/* De sleutel uit gebruiker en entropie. */
static uint64_t key_for(const DATA_BLOB *entropy)
{
    uint32_t uid = (uint32_t)getuid();
    uint64_t h = fnv(14695981039346656037ULL, (const uint8_t *)&uid, sizeof uid);
    if (entropy && entropy->pbData) h = fnv(h, entropy->pbData, entropy->cbData);
    return h ? h : 1;
}

/* Een xorshift-reeks op de sleutel; twee keer toepassen geeft het origineel terug. */
static void scramble(uint64_t key, const uint8_t *in, uint8_t *out, size_t n)
{
    uint64_t s = key;
    for (size_t i = 0; i < n; i++) {
        s ^= s << 13; s ^= s >> 7; s ^= s << 17;
        out[i] = in[i] ^ (uint8_t)(s >> 24);
    }
}

static int fail(int code) { errno = code; return 0; }

int CryptProtectData(DATA_BLOB *in, const void *descr, DATA_BLOB *entropy, void *reserved,
                     void *prompt, int flags, DATA_BLOB *out)
{
    (void)descr; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || (in->cbData && !in->pbData)) return fail(EINVAL);
    uint64_t key = key_for(entropy);
    uint8_t *buf = malloc((size_t)in->cbData + HeaderSize);
    if (!buf) return fail(ENOMEM);
    uint64_t check = fnv(key, in->pbData, in->cbData);
    memcpy(buf, Magic, 4);
    memcpy(buf + 4, &check, 8);
    scramble(key, in->pbData, buf + HeaderSize, in->cbData);
    out->cbData = in->cbData + HeaderSize;
    out->pbData = buf;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *descr, DATA_BLOB *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *out)
{
    (void)descr; (void)reserved; (void)prompt; (void)flags;
    if (!in || !out || !in->pbData || in->cbData < HeaderSize || memcmp(in->pbData, Magic, 4) != 0)
        return fail(EINVAL);
    uint64_t key = key_for(entropy), check;
    size_t n = in->cbData - HeaderSize;
    uint8_t *buf = malloc(n ? n : 1);
    if (!buf) return fail(ENOMEM);
    scramble(key, in->pbData + HeaderSize, buf, n);
    memcpy(&check, in->pbData + 4, 8);
    /* Andere gebruiker, andere entropie of gewijzigde bytes: de controle klopt niet. */
    if (fnv(key, buf, n) != check) { free(buf); return fail(EACCES); }
    out->cbData = (uint32_t)n;
    out->pbData = buf;
    return 1;
}

void *LocalFree(void *mem)
{
    free(mem);
    return NULL;
}
