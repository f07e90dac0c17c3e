/* Stand-in for the CryptoAPI part of coredll, the Windows CE system library, which exists only on
 * the device. It exports just the functions that Common.Crypto declares: MD5 hashes, RC2 keys of
 * 128 bits taken from the digest, RC2 in CBC mode with PKCS#5 padding, and random bytes, all
 * handed to OpenSSL's libcrypto. Built into libcoredll.so beside SecurePocketStore.exe. */
#include <stdlib.h>
#include <string.h>
#include <stdio.h>
#include <openssl/evp.h>
#include <openssl/rand.h>
#include <openssl/provider.h>

#define CALG_MD5 0x8003
#define CALG_RC2 0x6602
#define KP_IV 1
#define ERROR_INVALID_PARAMETER 87
#define ERROR_MORE_DATA 234
#define NTE_BAD_DATA 0x80090005u
#define NTE_BAD_ALGID 0x80090008u
#define NTE_FAIL 0x80090020u

typedef struct { unsigned char key[16]; unsigned char iv[8]; } rc2_key;

static __thread unsigned int last_error;

static int fail(unsigned int code)
{
   last_error = code;
   return 0;
}

unsigned int GetLastError(void)
{
   return last_error;
}

int CryptAcquireContext(void **phProv, const char *container, const char *provider,
                        unsigned int provType, unsigned int flags)
{
   static int loaded;
   if (!loaded)
   {
      /* RC2 lives in OpenSSL's legacy provider; MD5 in the default one. */
      if (!OSSL_PROVIDER_load(NULL, "legacy") || !OSSL_PROVIDER_load(NULL, "default"))
         return fail(NTE_FAIL);
      loaded = 1;
   }
   *phProv = (void *)&loaded;
   return 1;
}

int CryptReleaseContext(void *hProv, unsigned int flags)
{
   return 1;
}

int CryptCreateHash(void *hProv, unsigned int algid, void *hKey, unsigned int flags, void **phHash)
{
   EVP_MD_CTX *hash;
   if (algid != CALG_MD5)
      return fail(NTE_BAD_ALGID);
   hash = EVP_MD_CTX_new();
   if (hash == NULL || !EVP_DigestInit_ex(hash, EVP_md5(), NULL))
   {
      EVP_MD_CTX_free(hash);
      return fail(NTE_FAIL);
   }
   *phHash = hash;
   return 1;
}

int CryptHashData(void *hHash, const unsigned char *data, unsigned int len, unsigned int flags)
{
   return EVP_DigestUpdate((EVP_MD_CTX *)hHash, data, len) ? 1 : fail(NTE_FAIL);
}

int CryptDestroyHash(void *hHash)
{
   EVP_MD_CTX_free((EVP_MD_CTX *)hHash);
   return 1;
}

int CryptDeriveKey(void *hProv, unsigned int algid, void *hBaseData, unsigned int flags, void **phKey)
{
   rc2_key *key;
   unsigned int len = 0;
   if (algid != CALG_RC2)
      return fail(NTE_BAD_ALGID);
   key = calloc(1, sizeof(rc2_key));
   if (key == NULL || !EVP_DigestFinal_ex((EVP_MD_CTX *)hBaseData, key->key, &len) || len != 16)
   {
      free(key);
      return fail(NTE_FAIL);
   }
   *phKey = key;
   return 1;
}

int CryptDestroyKey(void *hKey)
{
   OPENSSL_cleanse(hKey, sizeof(rc2_key));
   free(hKey);
   return 1;
}

int CryptSetKeyParam(void *hKey, unsigned int param, const unsigned char *data, unsigned int flags)
{
   if (param != KP_IV || data == NULL)
      return fail(ERROR_INVALID_PARAMETER);
   memcpy(((rc2_key *)hKey)->iv, data, 8);
   return 1;
}

int CryptGenRandom(void *hProv, unsigned int len, unsigned char *buffer)
{
   return RAND_bytes(buffer, (int)len) == 1 ? 1 : fail(NTE_FAIL);
}

/* Runs the whole buffer through RC2-CBC in one pass and writes the result back in place. */
static int crypt(rc2_key *key, int encrypt, unsigned char *data, unsigned int *len)
{
   int outLen = 0, finalLen = 0, ok;
   unsigned int size = *len + 8;
   unsigned char *out = malloc(size);
   EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
   ok = out != NULL && ctx != NULL
      && EVP_CipherInit_ex(ctx, EVP_rc2_cbc(), NULL, key->key, key->iv, encrypt)
      && EVP_CipherUpdate(ctx, out, &outLen, data, (int)*len)
      && EVP_CipherFinal_ex(ctx, out + outLen, &finalLen);
   if (ok)
   {
      memcpy(data, out, outLen + finalLen);
      *len = outLen + finalLen;
   }
   EVP_CIPHER_CTX_free(ctx);
   if (out != NULL)
      OPENSSL_cleanse(out, size);
   free(out);
   return ok ? 1 : fail(NTE_BAD_DATA);
}

int CryptEncrypt(void *hKey, void *hHash, int final, unsigned int flags, unsigned char *data,
                 unsigned int *dataLen, unsigned int bufLen)
{
   unsigned int padded = (*dataLen / 8 + 1) * 8;
   if (data == NULL)
   {
      *dataLen = padded;
      return 1;
   }
   if (bufLen < padded)
   {
      *dataLen = padded;
      return fail(ERROR_MORE_DATA);
   }
   return crypt((rc2_key *)hKey, 1, data, dataLen);
}

int CryptDecrypt(void *hKey, void *hHash, int final, unsigned int flags, unsigned char *data,
                 unsigned int *dataLen)
{
   if (*dataLen == 0 || *dataLen % 8 != 0)
      return fail(NTE_BAD_DATA);
   return crypt((rc2_key *)hKey, 0, data, dataLen);
}

unsigned int FormatMessage(unsigned int flags, const char *source, unsigned int messageId,
                           unsigned int languageId, char *buffer, unsigned int size, char **arguments)
{
   const char *text;
   switch (messageId)
   {
      case ERROR_INVALID_PARAMETER: text = "The parameter is incorrect."; break;
      case ERROR_MORE_DATA: text = "More data is available."; break;
      case NTE_BAD_DATA: text = "Bad Data."; break;
      case NTE_BAD_ALGID: text = "Invalid algorithm specified."; break;
      default: text = "Internal error."; break;
   }
   return (unsigned int)snprintf(buffer, size, "%s", text);
}
