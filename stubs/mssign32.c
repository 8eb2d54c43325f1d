/*
 * Stand-in for Windows' Mssign32.dll and Crypt32.dll on Linux: only the members that
 * Authenticode.cs reaches there. Signing and timestamping are handed to Debian's osslsigncode,
 * with the key that .NET keeps for the certificate in its CurrentUser\My store.
 * Built with gcc (-lcrypto) as libMssign32.dll.so, libCrypt32.DLL.so and libCrypt32.dll.so.
 * The structs mirror the C# ones in Authenticode.cs field by field.
 */
#include <openssl/evp.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/wait.h>
#include <unistd.h>

#define NTE_BAD_ALGID ((int32_t)0x80090008)
#define CRYPT_E_NO_KEY_PROPERTY ((int32_t)0x8009200B)
#define TRUST_E_SUBJECT_FORM_UNKNOWN ((int32_t)0x800B0003)
#define ERROR_INTERNET_CANNOT_CONNECT ((int32_t)0x80072EFD)

typedef uint16_t wchar16;

typedef struct { uint32_t encoding; uint8_t *encoded; uint32_t length; void *info; void *store; } CertContext;
typedef struct { uint32_t size; const wchar16 *file_name; void *file; } FileInfo;             /* CryptProviderInfo */
typedef struct { uint32_t size; uint32_t *index; uint32_t choice; FileInfo *file; } SubjectInfo;
typedef struct { uint32_t size; CertContext *cert; uint32_t policy; void *store; } CertStoreInfo; /* CertificateBlobInfo */
typedef struct { uint32_t size; uint32_t choice; CertStoreInfo *store_info; void *window; } SignerCert; /* SignerParams */
typedef struct { uint32_t size; int32_t commercial; int32_t individual; const wchar16 *name; const wchar16 *info; } AuthcodeAttr; /* TimeStampInfo */
typedef struct { uint32_t size; uint32_t hash; uint32_t attr_choice; AuthcodeAttr *attr; void *authenticated; void *unauthenticated; } SignatureInfo; /* SignOptions */

CertContext *CertCreateCertificateContext(uint32_t encoding, const uint8_t *bytes, uint32_t length) {
  CertContext *context = calloc(1, sizeof(CertContext));
  context->encoding = encoding;
  context->encoded = malloc(length);
  memcpy(context->encoded, bytes, length);
  context->length = length;
  return context;
}

int32_t CertFreeCertificateContext(CertContext *context) {
  if (context) free(context->encoded);
  free(context);
  return 1;
}

/* The handle .NET passes on Linux is its own, not a Windows context: no key is acquired. */
int32_t CryptAcquireCertificatePrivateKey(void *context, uint32_t flags, void *parameters, void **key,
                                          uint32_t *key_spec, int32_t *caller_free) {
  *key = NULL;
  *key_spec = 0;
  *caller_free = 0;
  return 0;
}

/* UTF-16 as StringToHGlobalUni writes it, to a new UTF-8 string. */
static char *utf8(const wchar16 *text) {
  size_t n = 0;
  while (text[n]) n++;
  char *out = malloc(n * 3 + 1), *p = out;
  for (size_t i = 0; i < n; i++) {
    uint32_t c = text[i];
    if (c >= 0xD800 && c < 0xDC00 && text[i + 1] >= 0xDC00 && text[i + 1] < 0xE000)
      c = 0x10000 + ((c - 0xD800) << 10) + (text[++i] - 0xDC00);
    if (c < 0x80) *p++ = c;
    else if (c < 0x800) { *p++ = 0xC0 | c >> 6; *p++ = 0x80 | (c & 0x3F); }
    else if (c < 0x10000) { *p++ = 0xE0 | c >> 12; *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
    else { *p++ = 0xF0 | c >> 18; *p++ = 0x80 | (c >> 12 & 0x3F); *p++ = 0x80 | (c >> 6 & 0x3F); *p++ = 0x80 | (c & 0x3F); }
  }
  *p = 0;
  return out;
}

/* Runs osslsigncode with argv (its argc entries end in "-in") on file, without a shell, and puts
   its output in place of the file only when it succeeds. */
static int run_in_place(const char **argv, int argc, const char *file) {
  char temp[4096];
  snprintf(temp, sizeof temp, "%s.signing", file);
  unlink(temp);
  argv[argc] = file;
  argv[argc + 1] = "-out";
  argv[argc + 2] = temp;
  argv[argc + 3] = NULL;
  pid_t pid = fork();
  if (pid == 0) {
    int null = open("/dev/null", O_WRONLY);
    dup2(null, 1);
    dup2(null, 2);
    execvp("osslsigncode", (char *const *)argv);
    _exit(127);
  }
  int status = 0;
  int ok = pid > 0 && waitpid(pid, &status, 0) == pid && WIFEXITED(status) && WEXITSTATUS(status) == 0 &&
           rename(temp, file) == 0;
  if (!ok) unlink(temp);
  return ok;
}

int32_t SignerSignEx(uint32_t flags, SubjectInfo *subject, SignerCert *signer, SignatureInfo *signature,
                     void *provider, const wchar16 *timestamp_url, void *request, void *sip, void **signer_context) {
  *signer_context = NULL;
  const char *hash;
  switch (signature->hash) {
    case 32772: hash = "sha1"; break;
    case 32780: hash = "sha256"; break;
    case 32781: hash = "sha384"; break;
    case 32782: hash = "sha512"; break;
    default: return NTE_BAD_ALGID;
  }
  /* .NET keeps the certificate with its key as <SHA-1 of the DER, upper-case hex>.pfx. */
  CertContext *cert = signer->store_info->cert;
  unsigned char digest[EVP_MAX_MD_SIZE];
  unsigned int digest_length = 0;
  EVP_Digest(cert->encoded, cert->length, digest, &digest_length, EVP_sha1(), NULL);
  const char *home = getenv("HOME");
  char pfx[4096];
  int n = snprintf(pfx, sizeof pfx, "%s/.dotnet/corefx/cryptography/x509stores/my/", home ? home : "");
  for (unsigned int i = 0; i < digest_length; i++) n += snprintf(pfx + n, sizeof pfx - n, "%02X", digest[i]);
  snprintf(pfx + n, sizeof pfx - n, ".pfx");
  if (access(pfx, R_OK) != 0) return CRYPT_E_NO_KEY_PROPERTY;

  const char *argv[20] = {"osslsigncode", "sign", "-pkcs12", pfx, "-h", hash};
  int argc = 6;
  char *name = NULL, *info = NULL;
  if (signature->attr_choice == 1 && signature->attr) {
    if (signature->attr->name) { argv[argc++] = "-n"; argv[argc++] = name = utf8(signature->attr->name); }
    if (signature->attr->info) { argv[argc++] = "-i"; argv[argc++] = info = utf8(signature->attr->info); }
    if (signature->attr->commercial) argv[argc++] = "-comm";
  }
  char *file = utf8(subject->file->file_name);
  argv[argc++] = "-in";
  int ok = run_in_place(argv, argc, file);
  free(name);
  free(info);
  free(file);
  return ok ? 0 : TRUST_E_SUBJECT_FORM_UNKNOWN;
}

int32_t SignerTimeStamp(SubjectInfo *subject, const wchar16 *timestamp_url, void *request, void *sip) {
  char *url = utf8(timestamp_url), *file = utf8(subject->file->file_name);
  const char *argv[10] = {"osslsigncode", "add", "-t", url, "-in"};
  int ok = run_in_place(argv, 5, file);
  free(url);
  free(file);
  return ok ? 0 : ERROR_INTERNET_CANNOT_CONNECT;
}
