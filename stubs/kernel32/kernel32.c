/*
 * Stand-in for kernel32.dll: NOT Windows, only what lets TotalDelete run under Mono off Windows.
 * The build makes it libkernel32.so beside the exe, and the exe's config maps kernel32.dll to it.
 * It exports the calls of Native and NativeTarget, under the W names that Mono probes for Unicode
 * imports. Strings are UTF-16. A failure leaves the Win32 code in errno, which Mono's SetLastError
 * reads.
 *
 * Files: a plain path is the real file system (backslashes read as slashes, a trailing \* lists the
 * folder). Read-only is the owner's write bit. A symbolic link reports as a Windows symlink. The
 * named stream "s" of file F is the sibling file "F:s:$DATA", which moves and goes with F.
 *
 * The machine: the setting STANDIN_MACHINE names a text file of disks and volumes, one a line
 * (sizes may end in K, M or G):
 *   disk <number> <size> <sector> <boot,system,readonly or -> <serial> <name...>
 *   volume <letter or -> <disk> <offset> <length> <file system> <label>
 * Disk N is the sparse image diskN.img beside that file, made on first use. \\.\PhysicalDriveN
 * opens it; a volume's \\?\Volume{...} (its GUID made from its disk and offset) and \\.\X: open its
 * byte range. X:\... is the folder X beside the file; every other path lies on volume C.
 *
 * Handles: Mono closes a SafeFileHandle through its own file table, never through this library,
 * so handles stay open until the process ends. Their values start at 0x40000000, far above any
 * descriptor of Mono's own; a device opens its image only at its first read or write.
 */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <ftw.h>
#include <libgen.h>
#include <limits.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <sys/stat.h>
#include <unistd.h>

typedef uint16_t wchar16;
typedef int BOOL;

/* Win32 codes that the program looks for. */
enum { E_FUNCTION = 1, E_FILE = 2, E_PATH = 3, E_ACCESS = 5, E_HANDLE = 6, E_MEMORY = 8, E_NO_MORE = 18,
       E_SECTOR = 27, E_EOF = 38, E_NOT_SUPPORTED = 50, E_EXISTS = 80, E_PARAMETER = 87, E_FULL = 112,
       E_NOT_EMPTY = 145, E_ALREADY = 183, E_MORE_DATA = 234, E_DIRECTORY = 267 };
#define FAIL(code) do { errno = (code); return 0; } while (0)

typedef struct { unsigned number; long long size; int sector; char image[PATH_MAX]; } Disk;
typedef struct { char letter; unsigned disk; long long offset, length; char fs[64], label[64], guid[64]; } Volume;

static Disk disks[16];
static Volume volumes[64];
static int disk_count, volume_count;
static char machine_dir[PATH_MAX];
static char loaded[PATH_MAX] = "\x01"; /* no setting read yet */
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;

static long long size_of(const char *text)
{
    char *end;
    long long n = strtoll(text, &end, 10);
    switch (*end) { case 'G': case 'g': n *= 1024; /* fall through */
                    case 'M': case 'm': n *= 1024; /* fall through */
                    case 'K': case 'k': n *= 1024; }
    return n;
}

/* Reads the machine file again whenever the setting names another, and makes the images and
 * drive folders that are missing. */
static void load(void)
{
    const char *file = getenv("STANDIN_MACHINE");
    char path[PATH_MAX], line[512];
    FILE *f;
    pthread_mutex_lock(&lock);
    if (!file) file = "";
    if (!strcmp(file, loaded)) { pthread_mutex_unlock(&lock); return; }
    snprintf(loaded, sizeof loaded, "%s", file);
    disk_count = volume_count = 0;
    if (!realpath(file, path) || !(f = fopen(path, "r"))) { pthread_mutex_unlock(&lock); return; }
    strcpy(machine_dir, dirname(path));
    while (fgets(line, sizeof line, f)) {
        char word[16], a[64], b[64], c[64], d[64], e[64];
        int rest = 0;
        line[strcspn(line, "\r\n")] = 0;
        if (sscanf(line, "%15s", word) != 1) continue;
        if (!strcmp(word, "disk") && disk_count < 16 && sscanf(line, "%*s %63s %63s %63s", a, b, c) == 3) {
            Disk *k = &disks[disk_count++];
            k->number = (unsigned)atoi(a);
            k->size = size_of(b);
            k->sector = atoi(c);
            snprintf(k->image, sizeof k->image, "%s/disk%u.img", machine_dir, k->number);
            int fd = open(k->image, O_RDWR | O_CREAT, 0644);
            struct stat st;
            if (fd >= 0 && fstat(fd, &st) == 0 && st.st_size != k->size && ftruncate(fd, k->size)) perror(k->image);
            if (fd >= 0) close(fd);
        } else if (!strcmp(word, "volume") && volume_count < 64 &&
                   sscanf(line, "%*s %63s %63s %63s %63s %31s %n", a, b, c, d, e, &rest) == 5) {
            Volume *v = &volumes[volume_count++];
            v->letter = a[0] == '-' ? 0 : (char)(a[0] & ~0x20);
            v->disk = (unsigned)atoi(b);
            v->offset = size_of(c);
            v->length = size_of(d);
            snprintf(v->fs, sizeof v->fs, "%s", e);
            snprintf(v->label, sizeof v->label, "%s", rest ? line + rest : "");
            snprintf(v->guid, sizeof v->guid, "\\\\?\\Volume{5354414e-%04x-4000-8000-%012llx}\\", v->disk, v->offset);
            if (v->letter) {
                snprintf(path, sizeof path, "%s/%c", machine_dir, v->letter);
                mkdir(path, 0777);
            }
        }
    }
    fclose(f);
    pthread_mutex_unlock(&lock);
}

static Disk *disk_number(unsigned n)
{
    for (int i = 0; i < disk_count; i++) if (disks[i].number == n) return &disks[i];
    return NULL;
}

static Volume *volume_letter(char letter)
{
    for (int i = 0; i < volume_count; i++) if (volumes[i].letter && volumes[i].letter == (letter & ~0x20)) return &volumes[i];
    return NULL;
}

/* A GUID name with or without its trailing backslash. */
static Volume *volume_guid(const char *name)
{
    for (int i = 0; i < volume_count; i++) if (!strncasecmp(volumes[i].guid, name, strlen(volumes[i].guid) - 1)) return &volumes[i];
    return NULL;
}

/* UTF-16 in, UTF-8 out; surrogate pairs join into one character. */
static void narrow(const wchar16 *w, char *out, size_t size)
{
    size_t n = 0;
    for (; w && *w && n + 4 < size; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = (char)(0xC0 | c >> 6); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else if (c < 0x10000) { out[n++] = (char)(0xE0 | c >> 12); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
        else { out[n++] = (char)(0xF0 | c >> 18); out[n++] = (char)(0x80 | (c >> 12 & 0x3F)); out[n++] = (char)(0x80 | (c >> 6 & 0x3F)); out[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    out[n] = 0;
}

/* UTF-8 in, UTF-16 out with its terminating zero; returns the characters written before it. */
static int widen(const char *s, wchar16 *out, int size)
{
    int n = 0;
    const unsigned char *p = (const unsigned char *)s;
    while (*p) {
        uint32_t c = *p;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra == 3) c = (c & 7) << 18 | (p[1] & 0x3F) << 12 | (p[2] & 0x3F) << 6 | (p[3] & 0x3F);
        else if (extra == 2) c = (c & 15) << 12 | (p[1] & 0x3F) << 6 | (p[2] & 0x3F);
        else if (extra == 1) c = (c & 31) << 6 | (p[1] & 0x3F);
        if (n + (c >= 0x10000 ? 2 : 1) >= size) break;
        p += extra + 1;
        if (c >= 0x10000) { out[n++] = (wchar16)(0xD800 + ((c - 0x10000) >> 10)); out[n++] = (wchar16)(0xDC00 + ((c - 0x10000) & 0x3FF)); }
        else out[n++] = (wchar16)c;
    }
    if (size > 0) out[n] = 0;
    return n;
}

enum { TO_FILE, TO_DISK, TO_VOLUME };
typedef struct { int kind; Disk *disk; Volume *volume; char path[PATH_MAX]; } Where;

/* Sorts a Windows name into a device or a path of the real file system. */
static BOOL where(const wchar16 *name, Where *w)
{
    char s[PATH_MAX];
    load();
    narrow(name, s, sizeof s);
    const char *rest = s;
    memset(w, 0, sizeof *w);
    if (!strncmp(s, "\\\\?\\", 4) || !strncmp(s, "\\\\.\\", 4)) {
        rest = s + 4;
        if (!strncasecmp(rest, "PhysicalDrive", 13)) {
            w->kind = TO_DISK;
            if (!(w->disk = disk_number((unsigned)atoi(rest + 13)))) FAIL(E_FILE);
            return 1;
        }
        if (!strncasecmp(rest, "Volume{", 7)) {
            w->kind = TO_VOLUME;
            if (!(w->volume = volume_guid(s))) FAIL(E_FILE);
            return 1;
        }
        if (rest[0] && rest[1] == ':' && !rest[2]) {
            w->kind = TO_VOLUME;
            if (!(w->volume = volume_letter(rest[0]))) FAIL(E_FILE);
            return 1;
        }
    }
    if (rest[0] && rest[1] == ':' && (!rest[2] || rest[2] == '\\' || rest[2] == '/')) {
        if (!volume_letter(rest[0])) FAIL(E_PATH);
        snprintf(w->path, sizeof w->path, "%s/%c/%s", machine_dir, rest[0] & ~0x20, rest[2] ? rest + 3 : "");
    } else
        snprintf(w->path, sizeof w->path, "%s", rest);
    for (char *p = w->path; *p; p++) if (*p == '\\') *p = '/';
    return 1;
}

/* The volume that a root, a GUID name or any other path lies on. */
static Volume *volume_of(const wchar16 *name)
{
    char s[PATH_MAX];
    load();
    narrow(name, s, sizeof s);
    const char *rest = strncmp(s, "\\\\?\\", 4) ? s : s + 4;
    if (!strncasecmp(rest, "Volume{", 7)) return volume_guid(s);
    if (rest[0] && rest[1] == ':') return volume_letter(rest[0]);
    return volume_letter('C');
}

/* Maps errno after a failed call on a path; ENOENT is 3 when the folder above is missing too. */
static int win(int e, const char *path)
{
    struct stat st;
    char parent[PATH_MAX];
    switch (e) {
    case ENOENT: snprintf(parent, sizeof parent, "%s", path); return stat(dirname(parent), &st) ? E_PATH : E_FILE;
    case ENOTDIR: return E_PATH;
    case EACCES: case EPERM: case EISDIR: case EBUSY: return E_ACCESS;
    case EEXIST: return E_ALREADY;
    case ENOTEMPTY: return E_NOT_EMPTY;
    case ENOSPC: return E_FULL;
    default: return E_FUNCTION;
    }
}

/* Windows attributes of an item; a link is a reparse point and a folder if it points at one. */
static uint32_t attributes(const char *path, const struct stat *st)
{
    struct stat target;
    int link = S_ISLNK(st->st_mode);
    int folder = link ? stat(path, &target) == 0 && S_ISDIR(target.st_mode) : S_ISDIR(st->st_mode);
    return (folder ? 0x10 : 0x20) | (link ? 0x400 : 0) | (!link && !(st->st_mode & S_IWUSR) ? 1 : 0);
}

/* 100-ns ticks since 1601: the Unix epoch is 11644473600 s later. */
static int64_t filetime(struct timespec t) { return ((int64_t)t.tv_sec + 11644473600LL) * 10000000 + t.tv_nsec / 100; }

/* ---- handles ---- */

enum { H_FILE, H_DEVICE, H_LIST };
typedef struct {
    int kind, fd;
    Disk *disk;
    Volume *volume;
    long long base, length, position;
    char path[PATH_MAX];
    char **names;
    long long *sizes;
    int count, next;
} Handle;

#define HANDLE_BASE 0x40000000
static Handle **handles;
static int handle_count;

static intptr_t keep(Handle *h)
{
    pthread_mutex_lock(&lock);
    handles = realloc(handles, sizeof *handles * (handle_count + 1));
    handles[handle_count] = h;
    intptr_t value = HANDLE_BASE + handle_count++;
    pthread_mutex_unlock(&lock);
    return value;
}

static Handle *find(intptr_t value, int kind)
{
    Handle *h = NULL;
    pthread_mutex_lock(&lock);
    if (value >= HANDLE_BASE && value < HANDLE_BASE + handle_count) h = handles[value - HANDLE_BASE];
    pthread_mutex_unlock(&lock);
    return h && h->kind == kind ? h : NULL;
}

/* A device reaches its disk image through one descriptor, opened at its first use. */
static int device_fd(Handle *h)
{
    if (h->fd < 0) h->fd = open(h->disk->image, O_RDWR);
    return h->fd;
}

intptr_t CreateFileW(const wchar16 *name, uint32_t access, uint32_t share, void *security, uint32_t creation, uint32_t flags, intptr_t model)
{
    Where w;
    struct stat st;
    if (!where(name, &w)) return -1;
    Handle *h = calloc(1, sizeof *h);
    h->fd = -1;
    if (w.kind != TO_FILE) {
        h->kind = H_DEVICE;
        h->volume = w.volume;
        h->disk = w.volume ? disk_number(w.volume->disk) : w.disk;
        if (!h->disk) { free(h); errno = E_FILE; return -1; }
        h->base = w.volume ? w.volume->offset : 0;
        h->length = w.volume ? w.volume->length : w.disk->size;
        return keep(h);
    }
    int exists = stat(w.path, &st) == 0, mode = 0, code = 0;
    int writes = (access & 0x50000002) != 0; /* GENERIC_WRITE, GENERIC_ALL, FILE_WRITE_DATA */
    switch (creation) {
    case 1: if (exists) code = E_EXISTS; mode = O_CREAT | O_EXCL; break;
    case 2: mode = O_CREAT | O_TRUNC; break;
    case 3: if (!exists) code = win(ENOENT, w.path); break;
    case 4: mode = O_CREAT; break;
    case 5: if (!exists) code = win(ENOENT, w.path); mode = O_TRUNC; break;
    default: code = E_PARAMETER;
    }
    /* A folder opens only with the backup flag, and a read-only file not for writing. */
    if (!code && exists && S_ISDIR(st.st_mode) && !(flags & 0x02000000)) code = E_ACCESS;
    if (!code && exists && !S_ISDIR(st.st_mode) && writes && !(st.st_mode & S_IWUSR)) code = E_ACCESS;
    if (!code) {
        h->fd = exists && S_ISDIR(st.st_mode) ? open(w.path, O_RDONLY | O_DIRECTORY) : open(w.path, mode | (writes ? O_RDWR : O_RDONLY), 0666);
        if (h->fd < 0) code = win(errno, w.path);
    }
    if (code) { free(h); errno = code; return -1; }
    snprintf(h->path, sizeof h->path, "%s", w.path);
    return keep(h);
}

BOOL ReadFile(intptr_t value, void *buffer, int count, int *actual, void *overlapped)
{
    Handle *h = find(value, H_FILE), *d = find(value, H_DEVICE);
    ssize_t n;
    *actual = 0;
    if (h) n = read(h->fd, buffer, count);
    else if (d) {
        long long left = d->length - d->position;
        if (device_fd(d) < 0) FAIL(E_ACCESS);
        n = pread(d->fd, buffer, count < left ? count : (left > 0 ? left : 0), d->base + d->position);
        if (n > 0) d->position += n;
    } else FAIL(E_HANDLE);
    if (n < 0) FAIL(E_FUNCTION);
    *actual = (int)n;
    return 1;
}

BOOL WriteFile(intptr_t value, const void *buffer, int count, int *actual, void *overlapped)
{
    Handle *h = find(value, H_FILE), *d = find(value, H_DEVICE);
    ssize_t n;
    *actual = 0;
    if (h) n = write(h->fd, buffer, count);
    else if (d) {
        /* A device ends at its length: a write past it fails whole. */
        if (d->position + count > d->length) FAIL(E_SECTOR);
        if (device_fd(d) < 0) FAIL(E_ACCESS);
        n = pwrite(d->fd, buffer, count, d->base + d->position);
        if (n > 0) d->position += n;
    } else FAIL(E_HANDLE);
    if (n < 0) FAIL(errno == ENOSPC ? E_FULL : E_FUNCTION);
    if (n < count) FAIL(E_FULL);
    *actual = (int)n;
    return 1;
}

BOOL SetFilePointerEx(intptr_t value, int64_t distance, int64_t *result, uint32_t origin)
{
    Handle *h = find(value, H_FILE), *d = find(value, H_DEVICE);
    if (h) {
        off_t at = lseek(h->fd, distance, origin == 0 ? SEEK_SET : origin == 1 ? SEEK_CUR : SEEK_END);
        if (at < 0) FAIL(E_PARAMETER);
        if (result) *result = at;
        return 1;
    }
    if (!d) FAIL(E_HANDLE);
    long long at = (origin == 0 ? 0 : origin == 1 ? d->position : d->length) + distance;
    if (at < 0) FAIL(131); /* negative seek */
    d->position = at;
    if (result) *result = at;
    return 1;
}

BOOL GetFileSizeEx(intptr_t value, int64_t *size)
{
    Handle *h = find(value, H_FILE), *d = find(value, H_DEVICE);
    struct stat st;
    if (d) { *size = d->length; return 1; }
    if (!h || fstat(h->fd, &st)) FAIL(E_HANDLE);
    *size = st.st_size;
    return 1;
}

BOOL FlushFileBuffers(intptr_t value)
{
    Handle *h = find(value, H_FILE), *d = find(value, H_DEVICE);
    if (d) return d->fd < 0 || fsync(d->fd) == 0 ? 1 : (errno = E_FUNCTION, 0);
    if (!h) FAIL(E_HANDLE);
    if (fsync(h->fd)) FAIL(E_FUNCTION);
    return 1;
}

BOOL DeviceIoControl(intptr_t value, uint32_t code, const void *input, int input_length, void *output, int output_length, int *returned, void *overlapped)
{
    Handle *d = find(value, H_DEVICE);
    unsigned char *out = output;
    *returned = 0;
    if (!d) FAIL(find(value, H_FILE) ? E_FUNCTION : E_HANDLE);
    switch (code) {
    case 475228: /* IOCTL_DISK_GET_LENGTH_INFO */
        if (output_length < 8) FAIL(E_MORE_DATA);
        memcpy(out, &d->length, 8);
        *returned = 8;
        return 1;
    case 5636096: { /* IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS: count, then disk, offset, length */
        if (!d->volume) FAIL(E_FUNCTION);
        if (output_length < 32) FAIL(E_MORE_DATA);
        uint32_t one = 1;
        memset(out, 0, 32);
        memcpy(out, &one, 4);
        memcpy(out + 8, &d->disk->number, 4);
        memcpy(out + 16, &d->base, 8);
        memcpy(out + 24, &d->length, 8);
        *returned = 32;
        return 1;
    }
    case 2953344: { /* IOCTL_STORAGE_GET_DEVICE_NUMBER: type 7 is a disk */
        if (output_length < 12) FAIL(E_MORE_DATA);
        uint32_t number[3] = { 7, d->disk->number, d->volume ? (uint32_t)(d->volume - volumes) + 1 : 0 };
        memcpy(out, number, 12);
        *returned = 12;
        return 1;
    }
    case 589848: case 589856: case 589955: case 459072: /* lock, dismount, extended I/O, update properties */
        return 1;
    case 2987012: { /* IOCTL_STORAGE_MANAGE_DATA_SET_ATTRIBUTES: TRIM punches the ranges out of the image */
        const unsigned char *in = input;
        uint32_t action, at, size;
        if (!in || input_length < 28) FAIL(E_PARAMETER);
        memcpy(&action, in + 4, 4);
        memcpy(&at, in + 20, 4);
        memcpy(&size, in + 24, 4);
        if (action != 1 || (long long)at + size > input_length || size % 16) FAIL(E_PARAMETER);
        for (uint32_t i = at; i < at + size; i += 16) {
            int64_t first, length;
            memcpy(&first, in + i, 8);
            memcpy(&length, in + i + 8, 8);
            if (first < 0 || length < 0 || first + length > d->length) FAIL(E_PARAMETER);
            if (device_fd(d) < 0) FAIL(E_ACCESS);
            if (length && fallocate(d->fd, FALLOC_FL_PUNCH_HOLE | FALLOC_FL_KEEP_SIZE, d->base + first, length)) FAIL(E_NOT_SUPPORTED);
        }
        return 1;
    }
    case 2987584: /* IOCTL_STORAGE_REINITIALIZE_MEDIA: the whole disk reads zeros afterwards */
        if (d->volume) FAIL(E_FUNCTION);
        if (device_fd(d) < 0 || ftruncate(d->fd, 0) || ftruncate(d->fd, d->length)) FAIL(E_ACCESS);
        return 1;
    default: /* FSCTL_GET_NTFS_VOLUME_DATA among them: the MFT size stays unknown */
        FAIL(E_FUNCTION);
    }
}

void *VirtualAlloc(void *address, size_t size, uint32_t type, uint32_t protection)
{
    void *p = NULL;
    if (posix_memalign(&p, 4096, size ? size : 1)) { errno = E_MEMORY; return NULL; }
    return memset(p, 0, size);
}

BOOL VirtualFree(void *address, size_t size, uint32_t type)
{
    free(address);
    return 1;
}

typedef struct { uint32_t low, high; } FileTime;
typedef struct {
    uint32_t attributes;
    FileTime created, accessed, written;
    uint32_t serial, size_high, size_low, links, index_high, index_low;
} FileInfo;

static FileTime split(int64_t t) { FileTime f = { (uint32_t)t, (uint32_t)(t >> 32) }; return f; }

BOOL GetFileInformationByHandle(intptr_t value, FileInfo *info)
{
    Handle *h = find(value, H_FILE);
    struct stat st;
    if (!h || fstat(h->fd, &st)) FAIL(E_HANDLE);
    info->attributes = attributes(h->path, &st);
    info->created = split(filetime(st.st_ctim));
    info->accessed = split(filetime(st.st_atim));
    info->written = split(filetime(st.st_mtim));
    info->serial = (uint32_t)st.st_dev;
    info->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
    info->size_low = (uint32_t)st.st_size;
    info->links = (uint32_t)st.st_nlink;
    info->index_high = (uint32_t)((uint64_t)st.st_ino >> 32);
    info->index_low = (uint32_t)st.st_ino;
    return 1;
}

BOOL SetFileTime(intptr_t value, const int64_t *created, const int64_t *accessed, const int64_t *written)
{
    Handle *h = find(value, H_FILE);
    struct timespec t[2];
    if (!h) FAIL(E_HANDLE);
    for (int i = 0; i < 2; i++) {
        int64_t v = (i ? *written : *accessed) - 116444736000000000LL;
        t[i].tv_sec = v / 10000000;
        t[i].tv_nsec = (v % 10000000) * 100;
        if (t[i].tv_nsec < 0) { t[i].tv_sec--; t[i].tv_nsec += 1000000000; }
    }
    if (futimens(h->fd, t)) FAIL(E_ACCESS);
    return 1;
}

uint32_t GetFileAttributesW(const wchar16 *name)
{
    Where w;
    struct stat st;
    if (!where(name, &w)) return UINT32_MAX;
    if (w.kind != TO_FILE) { errno = E_ACCESS; return UINT32_MAX; }
    if (lstat(w.path, &st)) { errno = win(errno, w.path); return UINT32_MAX; }
    return attributes(w.path, &st);
}

BOOL SetFileAttributesW(const wchar16 *name, uint32_t value)
{
    Where w;
    struct stat st;
    if (!where(name, &w)) return 0;
    if (lstat(w.path, &st)) FAIL(win(errno, w.path));
    if (S_ISLNK(st.st_mode)) return 1;
    mode_t mode = value & 1 ? st.st_mode & ~(mode_t)0222 : st.st_mode | S_IWUSR;
    if (chmod(w.path, mode & 07777)) FAIL(win(errno, w.path));
    return 1;
}

/* Calls act(sibling, name) for each stream sibling "F:name:$DATA" of F. */
static void streams(const char *path, void (*act)(const char *, const char *, void *), void *state)
{
    char folder[PATH_MAX], base[PATH_MAX], sibling[PATH_MAX * 2];
    snprintf(folder, sizeof folder, "%s", path);
    snprintf(base, sizeof base, "%s", path);
    strcpy(folder, dirname(folder));
    const char *file = basename(base);
    size_t n = strlen(file), length;
    DIR *dir = opendir(folder);
    struct dirent *e;
    while (dir && (e = readdir(dir))) {
        length = strlen(e->d_name);
        if (length > n + 7 && !strncmp(e->d_name, file, n) && e->d_name[n] == ':' && !strcmp(e->d_name + length - 6, ":$DATA")) {
            snprintf(sibling, sizeof sibling, "%s/%s", folder, e->d_name);
            act(sibling, e->d_name + n, state);
        }
    }
    if (dir) closedir(dir);
}

static void move_stream(const char *sibling, const char *name, void *to)
{
    char target[PATH_MAX * 2];
    snprintf(target, sizeof target, "%s%s", (const char *)to, name);
    rename(sibling, target);
}

static void delete_stream(const char *sibling, const char *name, void *state) { unlink(sibling); }

BOOL MoveFileW(const wchar16 *from, const wchar16 *to)
{
    Where a, b;
    struct stat st;
    if (!where(from, &a) || !where(to, &b)) return 0;
    if (lstat(a.path, &st)) FAIL(win(errno, a.path));
    if (lstat(b.path, &st) == 0) FAIL(E_ALREADY);
    if (rename(a.path, b.path)) FAIL(errno == EXDEV ? 17 : win(errno, b.path));
    streams(a.path, move_stream, b.path); /* the old name still tells which siblings were its streams */
    return 1;
}

BOOL DeleteFileW(const wchar16 *name)
{
    Where w;
    struct stat st;
    if (!where(name, &w)) return 0;
    if (lstat(w.path, &st)) FAIL(win(errno, w.path));
    if (attributes(w.path, &st) & 0x11) FAIL(E_ACCESS); /* a folder, a link to one, or read-only */
    if (unlink(w.path)) FAIL(win(errno, w.path));
    streams(w.path, delete_stream, NULL);
    return 1;
}

BOOL RemoveDirectoryW(const wchar16 *name)
{
    Where w;
    struct stat st;
    if (!where(name, &w)) return 0;
    if (lstat(w.path, &st)) FAIL(win(errno, w.path));
    if (!(attributes(w.path, &st) & 0x10)) FAIL(E_DIRECTORY);
    if (S_ISLNK(st.st_mode) ? unlink(w.path) : rmdir(w.path)) FAIL(win(errno, w.path));
    return 1;
}

BOOL CreateDirectoryW(const wchar16 *name, void *security)
{
    Where w;
    if (!where(name, &w)) return 0;
    if (mkdir(w.path, 0777)) FAIL(win(errno, w.path));
    return 1;
}

/* ---- listings: folders, streams, volumes ---- */

typedef struct {
    uint32_t attributes;
    FileTime created, accessed, written;
    uint32_t size_high, size_low, reserved0, reserved1;
    wchar16 name[260], alternate[14];
} FindData;

typedef struct { int64_t size; wchar16 name[296]; } StreamData;

static void add(Handle *h, const char *name, long long size)
{
    h->names = realloc(h->names, sizeof *h->names * (h->count + 1));
    h->sizes = realloc(h->sizes, sizeof *h->sizes * (h->count + 1));
    h->names[h->count] = strdup(name);
    h->sizes[h->count++] = size;
}

/* Fills the next listed item that is still there; false when the list is done. */
static BOOL next_file(Handle *h, FindData *data)
{
    char path[PATH_MAX * 2];
    struct stat st;
    while (h->next < h->count) {
        const char *name = h->names[h->next++];
        snprintf(path, sizeof path, "%s/%s", h->path, name);
        if (lstat(path, &st)) continue;
        memset(data, 0, sizeof *data);
        data->attributes = attributes(path, &st);
        data->created = split(filetime(st.st_ctim));
        data->accessed = split(filetime(st.st_atim));
        data->written = split(filetime(st.st_mtim));
        if (S_ISLNK(st.st_mode)) data->reserved0 = 0xA000000C; /* IO_REPARSE_TAG_SYMLINK */
        else if (!S_ISDIR(st.st_mode)) {
            data->size_high = (uint32_t)((uint64_t)st.st_size >> 32);
            data->size_low = (uint32_t)st.st_size;
        }
        widen(name, data->name, 260);
        return 1;
    }
    FAIL(E_NO_MORE);
}

intptr_t FindFirstFileW(const wchar16 *pattern, FindData *data)
{
    Where w;
    struct stat st;
    if (!where(pattern, &w)) return -1;
    Handle *h = calloc(1, sizeof *h);
    h->kind = H_LIST;
    size_t n = strlen(w.path);
    if (n >= 2 && !strcmp(w.path + n - 2, "/*")) {
        w.path[n - 2] = 0;
        DIR *dir = opendir(w.path);
        struct dirent *e;
        if (!dir) {
            int code = errno == ENOENT ? E_PATH : win(errno, w.path);
            free(h);
            errno = code;
            return -1;
        }
        while ((e = readdir(dir))) {
            size_t length = strlen(e->d_name);
            /* Stream siblings belong to their file, and "." and ".." are left out. */
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..") ||
                (length > 6 && !strcmp(e->d_name + length - 6, ":$DATA") && strchr(e->d_name, ':') < e->d_name + length - 6)) continue;
            add(h, e->d_name, 0);
        }
        closedir(dir);
        snprintf(h->path, sizeof h->path, "%s", w.path);
    } else {
        char folder[PATH_MAX], base[PATH_MAX];
        if (lstat(w.path, &st)) { int code = win(errno, w.path); free(h); errno = code; return -1; }
        snprintf(folder, sizeof folder, "%s", w.path);
        snprintf(base, sizeof base, "%s", w.path);
        snprintf(h->path, sizeof h->path, "%s", dirname(folder));
        add(h, basename(base), 0);
    }
    if (!next_file(h, data)) { free(h); errno = E_FILE; return -1; }
    return keep(h);
}

BOOL FindNextFileW(intptr_t value, FindData *data)
{
    Handle *h = find(value, H_LIST);
    if (!h) FAIL(E_HANDLE);
    return next_file(h, data);
}

BOOL FindClose(intptr_t value)
{
    Handle *h = find(value, H_LIST);
    if (!h) FAIL(E_HANDLE);
    for (int i = 0; i < h->count; i++) free(h->names[i]);
    free(h->names);
    free(h->sizes);
    h->names = NULL;
    h->sizes = NULL;
    h->count = h->next = 0;
    return 1;
}

BOOL FindVolumeClose(intptr_t value) { return FindClose(value); }

static void add_stream(const char *sibling, const char *name, void *state)
{
    struct stat st;
    if (stat(sibling, &st) == 0) add(state, name, st.st_size);
}

static BOOL next_stream(Handle *h, StreamData *data)
{
    if (h->next >= h->count) FAIL(E_EOF);
    memset(data, 0, sizeof *data);
    data->size = h->sizes[h->next];
    widen(h->names[h->next++], data->name, 296);
    return 1;
}

/* The unnamed stream ::$DATA of a file first, then its named streams. */
intptr_t FindFirstStreamW(const wchar16 *name, int level, StreamData *data, int flags)
{
    Where w;
    struct stat st;
    if (!where(name, &w)) return -1;
    if (lstat(w.path, &st)) { errno = win(errno, w.path); return -1; }
    Handle *h = calloc(1, sizeof *h);
    h->kind = H_LIST;
    if (S_ISREG(st.st_mode)) add(h, "::$DATA", st.st_size);
    streams(w.path, add_stream, h);
    if (!next_stream(h, data)) { free(h); errno = E_EOF; return -1; }
    return keep(h);
}

BOOL FindNextStreamW(intptr_t value, StreamData *data)
{
    Handle *h = find(value, H_LIST);
    if (!h) FAIL(E_HANDLE);
    return next_stream(h, data);
}

static BOOL copy_out(const char *text, wchar16 *out, int size)
{
    if ((int)strlen(text) >= size) FAIL(E_MORE_DATA);
    widen(text, out, size);
    return 1;
}

intptr_t FindFirstVolumeW(wchar16 *name, int size)
{
    load();
    if (!volume_count) { errno = E_NO_MORE; return -1; }
    if (!copy_out(volumes[0].guid, name, size)) return -1;
    Handle *h = calloc(1, sizeof *h);
    h->kind = H_LIST;
    h->next = 1;
    return keep(h);
}

BOOL FindNextVolumeW(intptr_t value, wchar16 *name, int size)
{
    Handle *h = find(value, H_LIST);
    if (!h) FAIL(E_HANDLE);
    if (h->next >= volume_count) FAIL(E_NO_MORE);
    return copy_out(volumes[h->next++].guid, name, size);
}

uint32_t GetDriveTypeW(const wchar16 *root) { return volume_of(root) ? 3 : 1; } /* fixed, or no such root */

/* "X:\" and an empty name, each closed by a zero, then the zero that ends the list. */
BOOL GetVolumePathNamesForVolumeNameW(const wchar16 *name, wchar16 *names, int size, int *needed)
{
    Volume *v = volume_of(name);
    char root[4] = { 0 };
    if (!v) FAIL(E_FILE);
    if (v->letter) snprintf(root, sizeof root, "%c:\\", v->letter);
    int length = v->letter ? 5 : 1;
    *needed = length;
    if (size < length) FAIL(E_MORE_DATA);
    memset(names, 0, sizeof *names * length);
    widen(root, names, size);
    return 1;
}

BOOL GetVolumeNameForVolumeMountPointW(const wchar16 *mount, wchar16 *name, int size)
{
    Volume *v = volume_of(mount);
    if (!v) FAIL(E_PARAMETER);
    return copy_out(v->guid, name, size);
}

BOOL GetVolumePathNameW(const wchar16 *file, wchar16 *root, int size)
{
    char text[64];
    Volume *v = volume_of(file);
    if (!v) FAIL(E_PATH);
    if (v->letter) snprintf(text, sizeof text, "%c:\\", v->letter);
    else snprintf(text, sizeof text, "%s", v->guid);
    return copy_out(text, root, size);
}

BOOL GetVolumeInformationW(const wchar16 *root, wchar16 *label, int label_size, uint32_t *serial, uint32_t *component,
                           uint32_t *flags, wchar16 *fs, int fs_size)
{
    Volume *v = volume_of(root);
    if (!v) FAIL(E_PATH);
    if (serial) *serial = (uint32_t)(v->offset >> 9) ^ v->disk << 24;
    if (component) *component = 255;
    if (flags) *flags = 0;
    return (!label || copy_out(v->label, label, label_size)) && (!fs || copy_out(v->fs, fs, fs_size));
}

static long long used;
static int count_used(const char *path, const struct stat *st, int type, struct FTW *walk)
{
    if (type == FTW_F) used += st->st_size;
    return 0;
}

/* A drive's free bytes are its length less the bytes of the files in its folder. */
BOOL GetDiskFreeSpaceExW(const wchar16 *root, int64_t *available, int64_t *total, int64_t *free_bytes)
{
    char folder[PATH_MAX];
    Volume *v = volume_of(root);
    if (!v) FAIL(E_PATH);
    pthread_mutex_lock(&lock);
    used = 0;
    snprintf(folder, sizeof folder, "%s/%c", machine_dir, v->letter);
    if (v->letter) nftw(folder, count_used, 16, FTW_PHYS);
    long long left = v->length > used ? v->length - used : 0;
    pthread_mutex_unlock(&lock);
    if (available) *available = left;
    if (total) *total = v->length;
    if (free_bytes) *free_bytes = left;
    return 1;
}
