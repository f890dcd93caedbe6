/*
 * Stand-in for the Windows CryptoAPI (advapi32.dll) on machines without Windows.
 *
 * It implements only the calls SBCryptoProvWin32 and SBWinCrypt make: acquire/release a
 * context, import/export an RSA PRIVATEKEYBLOB, create a hash and set its value, sign it
 * (PKCS#1 v1.5), decrypt (PKCS#1 v1.5), destroy keys and hashes.
 * The RSA work is done by OpenSSL's libcrypto, with the CryptoAPI's little-endian byte order
 * for blobs, signatures and ciphertexts. Handles are indexes into fixed tables. On failure a
 * call returns 0 and sets errno, which .NET reports as Marshal.GetLastWin32Error().
 *
 * Built by build.sh into libadvapi32.dll.so beside the test binaries, where DllImport("advapi32.dll")
 * finds it on Linux.
 */
#include <errno.h>
#include <pthread.h>
#include <stdint.h>
#include <string.h>
#include <openssl/bn.h>
#include <openssl/core_names.h>
#include <openssl/evp.h>
#include <openssl/param_build.h>
#include <openssl/rsa.h>

#define NTE_BAD_KEY        0x80090003u
#define NTE_BAD_DATA       0x80090005u
#define NTE_BAD_ALGID      0x80090008u
#define NTE_BAD_KEY_STATE  0x8009000Bu
#define ERROR_INVALID_HANDLE 6
#define ERROR_MORE_DATA    234

#define PRIVATEKEYBLOB     7
#define CRYPT_EXPORTABLE   1
#define HP_HASHVAL         2
#define CALG_RSA_KEYX      0xA400
#define CALG_RSA_SIGN      0x2400
#define RSA2_MAGIC         0x32415352u

#define MAX_HANDLES 256

typedef struct { int used; uint32_t keys[3]; } prov_t;
typedef struct { int used; uint32_t prov, spec, alg; int exportable; EVP_PKEY *pkey; } key_t_;
typedef struct { int used; uint32_t prov, alg, len; unsigned char value[64]; } hash_t;

static prov_t provs[MAX_HANDLES];
static key_t_ keys[MAX_HANDLES];
static hash_t hashes[MAX_HANDLES];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

#define FAIL(code) do { err = (code); goto out; } while (0)
#define DONE(r) do { pthread_mutex_unlock(&lock); if (!(r)) errno = (int)err; return (r); } while (0)

static int alloc_slot(void *table, size_t size)
{
	for (int i = 0; i < MAX_HANDLES; i++)
		if (!*(int *)((char *)table + i * size))
			return i + 1;
	return 0;
}

static prov_t *get_prov(uint32_t h) { return (h && h <= MAX_HANDLES && provs[h - 1].used) ? &provs[h - 1] : NULL; }
static key_t_ *get_key(uint32_t h) { return (h && h <= MAX_HANDLES && keys[h - 1].used) ? &keys[h - 1] : NULL; }
static hash_t *get_hash(uint32_t h) { return (h && h <= MAX_HANDLES && hashes[h - 1].used) ? &hashes[h - 1] : NULL; }

static void free_key(uint32_t h)
{
	key_t_ *k = get_key(h);
	if (!k)
		return;
	prov_t *p = get_prov(k->prov);
	if (p && p->keys[k->spec] == h)
		p->keys[k->spec] = 0;
	EVP_PKEY_free(k->pkey);
	memset(k, 0, sizeof(*k));
}

static void reverse(unsigned char *b, size_t n)
{
	for (size_t i = 0; i < n / 2; i++) {
		unsigned char t = b[i];
		b[i] = b[n - 1 - i];
		b[n - 1 - i] = t;
	}
}

static const EVP_MD *md_of(uint32_t alg)
{
	switch (alg) {
	case 0x8003: return EVP_md5();
	case 0x8004: return EVP_sha1();
	case 0x800C: return EVP_sha256();
	case 0x800D: return EVP_sha384();
	case 0x800E: return EVP_sha512();
	default: return NULL;
	}
}

/* The blob's parts in order, with their length in units of bitlen/16 bytes. */
static const char *const blob_parts[] = {
	OSSL_PKEY_PARAM_RSA_N, OSSL_PKEY_PARAM_RSA_FACTOR1, OSSL_PKEY_PARAM_RSA_FACTOR2,
	OSSL_PKEY_PARAM_RSA_EXPONENT1, OSSL_PKEY_PARAM_RSA_EXPONENT2,
	OSSL_PKEY_PARAM_RSA_COEFFICIENT1, OSSL_PKEY_PARAM_RSA_D
};
static const int blob_units[] = { 2, 1, 1, 1, 1, 1, 2 };

int CryptAcquireContextW(uint32_t *phProv, const uint16_t *container, const uint16_t *provider,
	uint32_t type, uint32_t flags)
{
	int r = 0;
	uint32_t err = 0;
	pthread_mutex_lock(&lock);
	int h = alloc_slot(provs, sizeof(prov_t));
	if (!h || !phProv)
		FAIL(NTE_BAD_DATA);
	memset(&provs[h - 1], 0, sizeof(prov_t));
	provs[h - 1].used = 1;
	*phProv = (uint32_t)h;
	r = 1;
out:
	DONE(r);
}

int CryptReleaseContext(uint32_t hProv, uint32_t flags)
{
	int r = 0;
	uint32_t err = 0;
	pthread_mutex_lock(&lock);
	prov_t *p = get_prov(hProv);
	if (!p)
		FAIL(ERROR_INVALID_HANDLE);
	for (int i = 0; i < 3; i++)
		free_key(p->keys[i]);
	for (int i = 0; i < MAX_HANDLES; i++)
		if (hashes[i].used && hashes[i].prov == hProv)
			memset(&hashes[i], 0, sizeof(hash_t));
	memset(p, 0, sizeof(*p));
	r = 1;
out:
	DONE(r);
}

int CryptImportKey(uint32_t hProv, const unsigned char *blob, uint32_t len, uint32_t hPubKey,
	uint32_t flags, uint32_t *phKey)
{
	int r = 0;
	uint32_t err = 0;
	OSSL_PARAM_BLD *bld = NULL;
	OSSL_PARAM *params = NULL;
	EVP_PKEY_CTX *ctx = NULL;
	EVP_PKEY *pkey = NULL;
	BIGNUM *bn[8] = { 0 };
	pthread_mutex_lock(&lock);
	prov_t *p = get_prov(hProv);
	if (!p || !phKey)
		FAIL(ERROR_INVALID_HANDLE);
	if (len < 20 || blob[0] != PRIVATEKEYBLOB || blob[1] != 2)
		FAIL(NTE_BAD_DATA);
	uint32_t alg, magic, bitlen, pubexp;
	memcpy(&alg, blob + 4, 4);
	memcpy(&magic, blob + 8, 4);
	memcpy(&bitlen, blob + 12, 4);
	memcpy(&pubexp, blob + 16, 4);
	if (alg != CALG_RSA_KEYX && alg != CALG_RSA_SIGN)
		FAIL(NTE_BAD_ALGID);
	uint32_t unit = bitlen / 16;
	if (magic != RSA2_MAGIC || bitlen % 16 || len < 20 + 9 * unit)
		FAIL(NTE_BAD_DATA);
	bld = OSSL_PARAM_BLD_new();
	const unsigned char *q = blob + 20;
	for (int i = 0; i < 7; i++) {
		bn[i] = BN_lebin2bn(q, (int)(blob_units[i] * unit), NULL);
		q += blob_units[i] * unit;
		OSSL_PARAM_BLD_push_BN(bld, blob_parts[i], bn[i]);
	}
	bn[7] = BN_new();
	BN_set_word(bn[7], pubexp);
	OSSL_PARAM_BLD_push_BN(bld, OSSL_PKEY_PARAM_RSA_E, bn[7]);
	params = OSSL_PARAM_BLD_to_param(bld);
	ctx = EVP_PKEY_CTX_new_from_name(NULL, "RSA", NULL);
	if (!params || !ctx || EVP_PKEY_fromdata_init(ctx) <= 0
		|| EVP_PKEY_fromdata(ctx, &pkey, EVP_PKEY_KEYPAIR, params) <= 0)
		FAIL(NTE_BAD_DATA);
	int h = alloc_slot(keys, sizeof(key_t_));
	if (!h)
		FAIL(NTE_BAD_KEY);
	key_t_ *k = &keys[h - 1];
	k->used = 1;
	k->prov = hProv;
	k->alg = alg;
	k->spec = alg == CALG_RSA_KEYX ? 1 : 2;
	k->exportable = (flags & CRYPT_EXPORTABLE) != 0;
	k->pkey = pkey;
	pkey = NULL;
	free_key(p->keys[k->spec]);
	p->keys[k->spec] = (uint32_t)h;
	*phKey = (uint32_t)h;
	r = 1;
out:
	for (int i = 0; i < 8; i++)
		BN_clear_free(bn[i]);
	EVP_PKEY_free(pkey);
	EVP_PKEY_CTX_free(ctx);
	OSSL_PARAM_free(params);
	OSSL_PARAM_BLD_free(bld);
	DONE(r);
}

int CryptExportKey(uint32_t hKey, uint32_t hExpKey, uint32_t type, uint32_t flags,
	unsigned char *data, uint32_t *len)
{
	int r = 0;
	uint32_t err = 0;
	BIGNUM *bn = NULL;
	pthread_mutex_lock(&lock);
	key_t_ *k = get_key(hKey);
	if (!k || !len)
		FAIL(ERROR_INVALID_HANDLE);
	if (type != PRIVATEKEYBLOB)
		FAIL(NTE_BAD_DATA);
	if (!k->exportable)
		FAIL(NTE_BAD_KEY_STATE);
	uint32_t bitlen = (uint32_t)EVP_PKEY_get_bits(k->pkey), unit = bitlen / 16;
	uint32_t need = 20 + 9 * unit;
	if (!data) {
		*len = need;
		r = 1;
		goto out;
	}
	if (*len < need) {
		*len = need;
		FAIL(ERROR_MORE_DATA);
	}
	uint32_t magic = RSA2_MAGIC;
	BN_ULONG e = 0;
	if (EVP_PKEY_get_bn_param(k->pkey, OSSL_PKEY_PARAM_RSA_E, &bn) <= 0)
		FAIL(NTE_BAD_KEY);
	e = BN_get_word(bn);
	data[0] = PRIVATEKEYBLOB;
	data[1] = 2;
	data[2] = data[3] = 0;
	memcpy(data + 4, &k->alg, 4);
	memcpy(data + 8, &magic, 4);
	memcpy(data + 12, &bitlen, 4);
	uint32_t e32 = (uint32_t)e;
	memcpy(data + 16, &e32, 4);
	unsigned char *q = data + 20;
	for (int i = 0; i < 7; i++) {
		BN_clear_free(bn);
		bn = NULL;
		if (EVP_PKEY_get_bn_param(k->pkey, blob_parts[i], &bn) <= 0
			|| BN_bn2lebinpad(bn, q, (int)(blob_units[i] * unit)) < 0)
			FAIL(NTE_BAD_KEY);
		q += blob_units[i] * unit;
	}
	*len = need;
	r = 1;
out:
	BN_clear_free(bn);
	DONE(r);
}

int CryptDestroyKey(uint32_t hKey)
{
	int r = 0;
	uint32_t err = 0;
	pthread_mutex_lock(&lock);
	if (!get_key(hKey))
		FAIL(ERROR_INVALID_HANDLE);
	free_key(hKey);
	r = 1;
out:
	DONE(r);
}

int CryptCreateHash(uint32_t hProv, uint32_t algid, uint32_t hKey, uint32_t flags, uint32_t *phHash)
{
	int r = 0;
	uint32_t err = 0;
	pthread_mutex_lock(&lock);
	if (!get_prov(hProv) || !phHash)
		FAIL(ERROR_INVALID_HANDLE);
	if (!md_of(algid) || hKey)
		FAIL(NTE_BAD_ALGID);
	int h = alloc_slot(hashes, sizeof(hash_t));
	if (!h)
		FAIL(NTE_BAD_DATA);
	memset(&hashes[h - 1], 0, sizeof(hash_t));
	hashes[h - 1].used = 1;
	hashes[h - 1].prov = hProv;
	hashes[h - 1].alg = algid;
	*phHash = (uint32_t)h;
	r = 1;
out:
	DONE(r);
}

int CryptSetHashParam(uint32_t hHash, uint32_t param, const unsigned char *data, uint32_t flags)
{
	int r = 0;
	uint32_t err = 0;
	pthread_mutex_lock(&lock);
	hash_t *hs = get_hash(hHash);
	if (!hs || !data)
		FAIL(ERROR_INVALID_HANDLE);
	if (param != HP_HASHVAL)
		FAIL(NTE_BAD_DATA);
	hs->len = (uint32_t)EVP_MD_get_size(md_of(hs->alg));
	memcpy(hs->value, data, hs->len);
	r = 1;
out:
	DONE(r);
}

int CryptDestroyHash(uint32_t hHash)
{
	int r = 0;
	uint32_t err = 0;
	pthread_mutex_lock(&lock);
	hash_t *hs = get_hash(hHash);
	if (!hs)
		FAIL(ERROR_INVALID_HANDLE);
	memset(hs, 0, sizeof(*hs));
	r = 1;
out:
	DONE(r);
}

int CryptSignHashW(uint32_t hHash, uint32_t spec, const uint16_t *desc, uint32_t flags,
	unsigned char *sig, uint32_t *len)
{
	int r = 0;
	uint32_t err = 0;
	EVP_PKEY_CTX *ctx = NULL;
	pthread_mutex_lock(&lock);
	hash_t *hs = get_hash(hHash);
	if (!hs || !len)
		FAIL(ERROR_INVALID_HANDLE);
	prov_t *p = get_prov(hs->prov);
	key_t_ *k = (p && spec >= 1 && spec <= 2) ? get_key(p->keys[spec]) : NULL;
	if (!k)
		FAIL(NTE_BAD_KEY);
	if (!hs->len)
		FAIL(NTE_BAD_DATA);
	size_t n = (size_t)EVP_PKEY_get_size(k->pkey);
	if (!sig) {
		*len = (uint32_t)n;
		r = 1;
		goto out;
	}
	if (*len < n) {
		*len = (uint32_t)n;
		FAIL(ERROR_MORE_DATA);
	}
	ctx = EVP_PKEY_CTX_new(k->pkey, NULL);
	if (!ctx || EVP_PKEY_sign_init(ctx) <= 0
		|| EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) <= 0
		|| EVP_PKEY_CTX_set_signature_md(ctx, md_of(hs->alg)) <= 0
		|| EVP_PKEY_sign(ctx, sig, &n, hs->value, hs->len) <= 0)
		FAIL(NTE_BAD_DATA);
	reverse(sig, n);
	*len = (uint32_t)n;
	r = 1;
out:
	EVP_PKEY_CTX_free(ctx);
	DONE(r);
}

int CryptDecrypt(uint32_t hKey, uint32_t hHash, int final, uint32_t flags, unsigned char *data,
	uint32_t *len)
{
	int r = 0;
	uint32_t err = 0;
	EVP_PKEY_CTX *ctx = NULL;
	unsigned char buf[2048];
	pthread_mutex_lock(&lock);
	key_t_ *k = get_key(hKey);
	if (!k || !data || !len)
		FAIL(ERROR_INVALID_HANDLE);
	size_t n = (size_t)EVP_PKEY_get_size(k->pkey), outlen = sizeof(buf);
	if (*len != n || n > sizeof(buf))
		FAIL(NTE_BAD_DATA);
	reverse(data, n);
	ctx = EVP_PKEY_CTX_new(k->pkey, NULL);
	if (!ctx || EVP_PKEY_decrypt_init(ctx) <= 0
		|| EVP_PKEY_CTX_set_rsa_padding(ctx, RSA_PKCS1_PADDING) <= 0
		|| EVP_PKEY_decrypt(ctx, buf, &outlen, data, n) <= 0)
		FAIL(NTE_BAD_DATA);
	memcpy(data, buf, outlen);
	*len = (uint32_t)outlen;
	r = 1;
out:
	OPENSSL_cleanse(buf, sizeof(buf));
	EVP_PKEY_CTX_free(ctx);
	DONE(r);
}
