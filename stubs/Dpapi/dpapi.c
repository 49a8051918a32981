/*
 * Stand-in for DPAPI (CryptProtectData and CryptUnprotectData in crypt32.dll) and LocalFree
 * (kernel32.dll) on systems other than Windows. It is built to libcrypt32.dll.so and
 * libkernel32.dll.so beside the program, the names .NET probes for those libraries.
 *
 * Protection is real and per user: AES-256-GCM under a random key kept in
 * $XDG_DATA_HOME/dpapi-stand-in/user.key (or ~/.local/share/...), created at first use and
 * readable only by its owner. A blob is "DPS1", a 12-byte nonce, the cipher text and the
 * 16-byte tag; a changed blob, or one made under another key, fails to unprotect.
 */
#include <errno.h>
#include <fcntl.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <unistd.h>
#include <openssl/evp.h>
#include <openssl/rand.h>

typedef struct { int size; unsigned char *data; } DATA_BLOB;

enum { KEY_SIZE = 32, NONCE_SIZE = 12, TAG_SIZE = 16, MAGIC_SIZE = 4 };
static const unsigned char MAGIC[MAGIC_SIZE] = { 'D', 'P', 'S', '1' };

static int key_path(char *path, size_t size, int make_folder)
{
    const char *data_home = getenv("XDG_DATA_HOME");
    const char *home = getenv("HOME");
    char folder[4096];
    if (data_home && data_home[0] == '/')
        snprintf(folder, sizeof folder, "%s/dpapi-stand-in", data_home);
    else if (home)
        snprintf(folder, sizeof folder, "%s/.local/share/dpapi-stand-in", home);
    else
        return 0;
    if (make_folder) {
        char parent[4096];
        snprintf(parent, sizeof parent, "%s", folder);
        for (char *p = parent + 1; *p; p++)
            if (*p == '/') { *p = 0; mkdir(parent, 0700); *p = '/'; }
        mkdir(folder, 0700);
    }
    return snprintf(path, size, "%s/user.key", folder) < (int)size;
}

static int read_all(const char *path, unsigned char *key)
{
    int fd = open(path, O_RDONLY);
    if (fd < 0) return 0;
    ssize_t got = read(fd, key, KEY_SIZE);
    close(fd);
    return got == KEY_SIZE;
}

/* Reads the user's key, creating it at first use; the file is only ever made with mode 0600. */
static int load_key(unsigned char *key)
{
    char path[4200];
    if (!key_path(path, sizeof path, 1)) return 0;
    if (read_all(path, key)) return 1;
    if (RAND_bytes(key, KEY_SIZE) != 1) return 0;
    int fd = open(path, O_WRONLY | O_CREAT | O_EXCL, 0600);
    if (fd < 0) return errno == EEXIST && read_all(path, key);
    int ok = write(fd, key, KEY_SIZE) == KEY_SIZE;
    ok = fsync(fd) == 0 && ok;
    close(fd);
    return ok;
}

static int gcm(int encrypt, const unsigned char *key, const unsigned char *nonce,
               const unsigned char *in, int length, unsigned char *out, unsigned char *tag)
{
    EVP_CIPHER_CTX *ctx = EVP_CIPHER_CTX_new();
    int written = 0, ok = ctx != NULL
        && EVP_CipherInit_ex(ctx, EVP_aes_256_gcm(), NULL, key, nonce, encrypt) == 1
        && (encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_SET_TAG, TAG_SIZE, tag) == 1)
        && (length == 0 || EVP_CipherUpdate(ctx, out, &written, in, length) == 1)
        && EVP_CipherFinal_ex(ctx, out + written, &written) == 1
        && (!encrypt || EVP_CIPHER_CTX_ctrl(ctx, EVP_CTRL_GCM_GET_TAG, TAG_SIZE, tag) == 1);
    EVP_CIPHER_CTX_free(ctx);
    return ok;
}

static int fail(int error) { errno = error; return 0; }

int CryptProtectData(DATA_BLOB *in, const void *description, void *entropy, void *reserved,
                     void *prompt, int flags, DATA_BLOB *out)
{
    unsigned char key[KEY_SIZE];
    if (!in || !out || in->size < 0 || in->size > INT32_MAX - 64) return fail(EINVAL);
    if (!load_key(key)) return fail(EACCES);
    int total = MAGIC_SIZE + NONCE_SIZE + in->size + TAG_SIZE;
    unsigned char *blob = malloc(total);
    if (!blob) return fail(ENOMEM);
    memcpy(blob, MAGIC, MAGIC_SIZE);
    unsigned char *nonce = blob + MAGIC_SIZE, *body = nonce + NONCE_SIZE;
    if (RAND_bytes(nonce, NONCE_SIZE) != 1
        || !gcm(1, key, nonce, in->data, in->size, body, body + in->size)) {
        free(blob);
        return fail(EIO);
    }
    out->size = total;
    out->data = blob;
    return 1;
}

int CryptUnprotectData(DATA_BLOB *in, void *description, void *entropy, void *reserved,
                       void *prompt, int flags, DATA_BLOB *out)
{
    unsigned char key[KEY_SIZE];
    if (!in || !out || in->size < MAGIC_SIZE + NONCE_SIZE + TAG_SIZE
        || memcmp(in->data, MAGIC, MAGIC_SIZE) != 0) return fail(EINVAL);
    if (!load_key(key)) return fail(EACCES);
    int length = in->size - MAGIC_SIZE - NONCE_SIZE - TAG_SIZE;
    unsigned char *nonce = in->data + MAGIC_SIZE, *body = nonce + NONCE_SIZE;
    unsigned char *plain = malloc(length > 0 ? length : 1);
    if (!plain) return fail(ENOMEM);
    if (!gcm(0, key, nonce, body, length, plain, body + length)) {
        free(plain);
        return fail(EBADMSG);
    }
    out->size = length;
    out->data = plain;
    return 1;
}

void *LocalFree(void *memory)
{
    free(memory);
    return NULL;
}
