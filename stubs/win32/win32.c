/* Stand-in for the Win32 API (kernel32.dll, user32.dll, shell32.dll: Windows, not on this machine): the functions of the
 * TestStand Utility's Win32 class that the project calls, doing the real work on this machine's files with POSIX calls.
 * Strings arrive as UTF-16; the \\?\ prefix of long paths is dropped. Each function leaves the Win32 error code in errno
 * (0 on success), where Mono reads the last error. A file's creation time is its inode change time. Named mutexes are
 * lock files in the temporary folder, shared between processes. There is no Windows desktop: FindWindow answers 0 and
 * the message functions return 0. Built by build.sh; NationalInstruments.TestStand.Utility.dll.config maps the DLLs here. */
#define _GNU_SOURCE
#include <dirent.h>
#include <errno.h>
#include <fcntl.h>
#include <fnmatch.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/file.h>
#include <sys/stat.h>
#include <time.h>
#include <unistd.h>

typedef uint16_t WCHAR;
typedef struct { uint32_t low, high; } FILETIME;
typedef struct {
    uint32_t attributes;
    FILETIME creation, access, write;
    uint32_t sizeHigh, sizeLow, reserved0, reserved1;
    WCHAR fileName[260], alternateFileName[14];
} FIND_DATA;

enum { FILE_HANDLE = 1, FIND_HANDLE, MUTEX_HANDLE };
typedef struct {
    int type, fd, lockFd, owned;
    DIR *dir;
    char directory[4096], pattern[4096];
} HANDLE_DATA;

#define INVALID_HANDLE ((void *)-1)
#define ERROR_FILE_NOT_FOUND 2
#define ERROR_PATH_NOT_FOUND 3
#define ERROR_ACCESS_DENIED 5
#define ERROR_INVALID_HANDLE 6
#define ERROR_NO_MORE_FILES 18
#define ERROR_GEN_FAILURE 31
#define ERROR_FILE_EXISTS 80
#define ERROR_DIR_NOT_EMPTY 145
#define ERROR_ALREADY_EXISTS 183
#define ERROR_FILENAME_EXCED_RANGE 206
#define ERROR_NOT_OWNER 288

static int done(int result, int error) { errno = error; return result; }

static void *done_handle(void *handle, int error) { errno = error; return handle; }

/* Whether handle is an open handle of that type: 0, INVALID_HANDLE_VALUE and other types are not. */
static int is_open(HANDLE_DATA *handle, int type) { return handle != NULL && handle != INVALID_HANDLE && handle->type == type; }

/* The Win32 error for the errno that a POSIX call on path left. */
static int win32_error(int error, const char *path)
{
    char parent[4096];
    switch (error) {
    case ENOENT:
        snprintf(parent, sizeof parent, "%s", path);
        if (strrchr(parent, '/')) *strrchr(parent, '/') = '\0';
        return strchr(path, '/') && *parent && access(parent, F_OK) != 0 ? ERROR_PATH_NOT_FOUND : ERROR_FILE_NOT_FOUND;
    case ENOTDIR: return ERROR_PATH_NOT_FOUND;
    case EACCES: case EPERM: case EISDIR: case EROFS: return ERROR_ACCESS_DENIED;
    case EEXIST: return ERROR_FILE_EXISTS;
    case ENOTEMPTY: return ERROR_DIR_NOT_EMPTY;
    case ENAMETOOLONG: return ERROR_FILENAME_EXCED_RANGE;
    default: return ERROR_GEN_FAILURE;
    }
}

/* UTF-16 to UTF-8, without the \\?\ prefix of long paths. */
static char *path_of(const WCHAR *text, char *out, size_t size)
{
    size_t n = 0;
    if (text[0] == '\\' && text[1] == '\\' && text[2] == '?' && text[3] == '\\') text += 4;
    for (; *text && n + 4 < size; text++) {
        uint32_t c = *text;
        if (c >= 0xD800 && c < 0xDC00 && text[1] >= 0xDC00 && text[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++text - 0xDC00);
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 0x3F); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 0x3F); out[n++] = 0x80 | (c >> 6 & 0x3F); out[n++] = 0x80 | (c & 0x3F); }
    }
    out[n] = '\0';
    return out;
}

/* UTF-8 to UTF-16 (characters outside the BMP become surrogate pairs). */
static void wide_of(const char *text, WCHAR *out, size_t size)
{
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)text;
    while (*s && n + 2 < size) {
        uint32_t c = *s++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        c &= more == 3 ? 0x07 : more == 2 ? 0x0F : more == 1 ? 0x1F : 0x7F;
        while (more-- > 0 && *s) c = c << 6 | (*s++ & 0x3F);
        if (c >= 0x10000) { out[n++] = 0xD800 + ((c - 0x10000) >> 10); out[n++] = 0xDC00 + ((c - 0x10000) & 0x3FF); }
        else out[n++] = (WCHAR)c;
    }
    out[n] = 0;
}

static FILETIME filetime_of(struct timespec t)
{
    uint64_t ticks = ((uint64_t)t.tv_sec + 11644473600ULL) * 10000000ULL + t.tv_nsec / 100;
    FILETIME f = { (uint32_t)ticks, (uint32_t)(ticks >> 32) };
    return f;
}

static uint32_t attributes_of(const struct stat *st)
{
    uint32_t attributes = S_ISDIR(st->st_mode) ? 0x10 : 0;
    if (!(st->st_mode & S_IWUSR)) attributes |= 0x1;
    return attributes ? attributes : 0x80;
}

void *CreateFileW(const WCHAR *name, uint32_t access, uint32_t share, void *security, uint32_t disposition, uint32_t flags, void *template)
{
    static const int create[] = { 0, O_CREAT | O_EXCL, O_CREAT | O_TRUNC, 0, O_CREAT, O_TRUNC };
    char path[4096];
    /* Writing is asked by GENERIC_WRITE, GENERIC_ALL or FILE_WRITE_DATA (in FILE_GENERIC_WRITE), reading likewise. */
    int writing = (access & 0x50000002) != 0, reading = (access & 0x90000001) != 0;
    int mode = writing ? (reading ? O_RDWR : O_WRONLY) : O_RDONLY;
    int fd = open(path_of(name, path, sizeof path), mode | (disposition <= 5 ? create[disposition] : 0), 0666);
    if (fd < 0) return done_handle(INVALID_HANDLE, win32_error(errno, path));
    HANDLE_DATA *handle = calloc(1, sizeof *handle);
    handle->type = FILE_HANDLE;
    handle->fd = fd;
    return done_handle(handle, 0);
}

int WriteFile(HANDLE_DATA *handle, const void *buffer, uint32_t count, uint32_t *written, void *overlapped)
{
    *written = 0;
    if (!is_open(handle, FILE_HANDLE)) return done(0, ERROR_INVALID_HANDLE);
    ssize_t n = write(handle->fd, buffer, count);
    *written = n < 0 ? 0 : (uint32_t)n;
    return n < 0 ? done(0, win32_error(errno, "")) : done(1, 0);
}

int GetFileSizeEx(HANDLE_DATA *handle, int64_t *size)
{
    struct stat st;
    if (!is_open(handle, FILE_HANDLE) || fstat(handle->fd, &st) != 0) return done(0, ERROR_INVALID_HANDLE);
    *size = st.st_size;
    return done(1, 0);
}

uint32_t GetFileSize(HANDLE_DATA *handle, uint32_t *high)
{
    int64_t size;
    if (!GetFileSizeEx(handle, &size)) return 0xFFFFFFFF;
    *high = (uint32_t)(size >> 32);
    errno = 0;
    return (uint32_t)size;
}

int GetFileTime(HANDLE_DATA *handle, FILETIME *creation, FILETIME *access, FILETIME *write)
{
    struct stat st;
    if (!is_open(handle, FILE_HANDLE) || fstat(handle->fd, &st) != 0) return done(0, ERROR_INVALID_HANDLE);
    *creation = filetime_of(st.st_ctim);
    *access = filetime_of(st.st_atim);
    *write = filetime_of(st.st_mtim);
    return done(1, 0);
}

uint32_t GetFileAttributesW(const WCHAR *name)
{
    char path[4096];
    struct stat st;
    if (stat(path_of(name, path, sizeof path), &st) != 0) return done(-1, win32_error(errno, path)), 0xFFFFFFFF;
    return done(0, 0), attributes_of(&st);
}

/* The read-only attribute is the write permission; the other attributes have no POSIX counterpart. */
int SetFileAttributesW(const WCHAR *name, uint32_t attributes)
{
    char path[4096];
    struct stat st;
    if (stat(path_of(name, path, sizeof path), &st) != 0) return done(0, win32_error(errno, path));
    mode_t mode = (attributes & 0x1) ? st.st_mode & ~(S_IWUSR | S_IWGRP | S_IWOTH) : st.st_mode | S_IWUSR;
    return chmod(path, mode) != 0 ? done(0, win32_error(errno, path)) : done(1, 0);
}

static int copy_file(const char *from, const char *to, int failIfExists)
{
    char buffer[65536];
    struct stat st;
    ssize_t n = 0;
    int in = open(from, O_RDONLY);
    if (in < 0) return done(0, win32_error(errno, from));
    fstat(in, &st);
    int out = open(to, O_WRONLY | O_CREAT | O_TRUNC | (failIfExists ? O_EXCL : 0), st.st_mode & 0777);
    if (out < 0) { int error = win32_error(errno, to); close(in); return done(0, error); }
    while ((n = read(in, buffer, sizeof buffer)) > 0 && write(out, buffer, n) == n) {}
    close(in);
    close(out);
    return n != 0 ? done(0, ERROR_GEN_FAILURE) : done(1, 0);
}

int CopyFileW(const WCHAR *existing, const WCHAR *target, int failIfExists)
{
    char from[4096], to[4096];
    return copy_file(path_of(existing, from, sizeof from), path_of(target, to, sizeof to), failIfExists);
}

int MoveFileExW(const WCHAR *existing, const WCHAR *target, uint32_t flags)
{
    char from[4096], to[4096];
    path_of(existing, from, sizeof from);
    path_of(target, to, sizeof to);
    if (!(flags & 0x1) && access(to, F_OK) == 0) return done(0, ERROR_ALREADY_EXISTS);
    if (rename(from, to) == 0) return done(1, 0);
    if (errno != EXDEV || !(flags & 0x2)) return done(0, win32_error(errno, from));
    return copy_file(from, to, 0) && unlink(from) == 0 ? done(1, 0) : done(0, win32_error(errno, from));
}

int DeleteFileW(const WCHAR *name)
{
    char path[4096];
    return unlink(path_of(name, path, sizeof path)) != 0 ? done(0, win32_error(errno, path)) : done(1, 0);
}

int CreateDirectoryW(const WCHAR *name, void *security)
{
    char path[4096];
    if (mkdir(path_of(name, path, sizeof path), 0777) == 0) return done(1, 0);
    return done(0, errno == EEXIST ? ERROR_ALREADY_EXISTS : errno == ENOENT ? ERROR_PATH_NOT_FOUND : win32_error(errno, path));
}

int RemoveDirectoryW(const WCHAR *name)
{
    char path[4096];
    return rmdir(path_of(name, path, sizeof path)) != 0 ? done(0, win32_error(errno, path)) : done(1, 0);
}

/* Fills data with the next entry of the search that matches its pattern. */
static int find_next(HANDLE_DATA *handle, FIND_DATA *data)
{
    struct dirent *entry;
    while ((entry = readdir(handle->dir)) != NULL) {
        char path[8192];
        struct stat st;
        if (fnmatch(handle->pattern, entry->d_name, 0) != 0) continue;
        snprintf(path, sizeof path, "%s/%s", handle->directory, entry->d_name);
        if (lstat(path, &st) != 0) continue;
        memset(data, 0, sizeof *data);
        data->attributes = attributes_of(&st);
        data->creation = filetime_of(st.st_ctim);
        data->access = filetime_of(st.st_atim);
        data->write = filetime_of(st.st_mtim);
        data->sizeHigh = (uint32_t)((uint64_t)st.st_size >> 32);
        data->sizeLow = (uint32_t)st.st_size;
        wide_of(entry->d_name, data->fileName, 260);
        return done(1, 0);
    }
    return done(0, ERROR_NO_MORE_FILES);
}

void *FindFirstFileW(const WCHAR *name, FIND_DATA *data)
{
    HANDLE_DATA *handle = calloc(1, sizeof *handle);
    char path[4096], *slash;
    path_of(name, path, sizeof path);
    slash = strrchr(path, '/');
    handle->type = FIND_HANDLE;
    snprintf(handle->directory, sizeof handle->directory, "%s", slash ? (slash == path ? "/" : path) : ".");
    if (slash && slash != path) handle->directory[slash - path] = '\0';
    snprintf(handle->pattern, sizeof handle->pattern, "%s", strcmp(slash ? slash + 1 : path, "*.*") == 0 ? "*" : slash ? slash + 1 : path);
    if ((handle->dir = opendir(handle->directory)) == NULL) {
        int error = errno == ENOENT ? ERROR_PATH_NOT_FOUND : win32_error(errno, handle->directory);
        free(handle);
        return done_handle(INVALID_HANDLE, error);
    }
    if (find_next(handle, data)) return done_handle(handle, 0);
    closedir(handle->dir);
    free(handle);
    return done_handle(INVALID_HANDLE, ERROR_FILE_NOT_FOUND);
}

int FindNextFileW(HANDLE_DATA *handle, FIND_DATA *data)
{
    return is_open(handle, FIND_HANDLE) ? find_next(handle, data) : done(0, ERROR_INVALID_HANDLE);
}

int FindClose(HANDLE_DATA *handle)
{
    if (!is_open(handle, FIND_HANDLE)) return done(0, ERROR_INVALID_HANDLE);
    closedir(handle->dir);
    free(handle);
    return done(1, 0);
}

/* Long and short names are the same here: an existing path comes back as it was given. */
int GetLongPathNameW(const WCHAR *shortPath, WCHAR *longPath, int length)
{
    char path[4096];
    int n = 0;
    if (access(path_of(shortPath, path, sizeof path), F_OK) != 0) return done(0, win32_error(errno, path));
    while (shortPath[n]) n++;
    if (n + 1 > length) return done(n + 1, 0);
    memcpy(longPath, shortPath, (n + 1) * sizeof(WCHAR));
    return done(n, 0);
}

/* A named mutex is two lock files: every open handle holds a shared lock on "<name>.handles" (so a creator that
 * cannot lock it exclusively knows the name exists), and the owner holds an exclusive lock on "<name>.owner" and keeps
 * a byte in it while it owns the mutex. A byte found there by the next owner means that the last owner ended without
 * releasing it: the mutex was abandoned. */
static uint32_t take_ownership(HANDLE_DATA *handle)
{
    struct stat st;
    int abandoned = fstat(handle->lockFd, &st) == 0 && st.st_size > 0;
    if (!abandoned) pwrite(handle->lockFd, "1", 1, 0);
    handle->owned = 1;
    return abandoned ? 0x80 : 0;
}

void *CreateMutex(void *security, int initialOwner, const WCHAR *name)
{
    char mutexName[1024], path[4096];
    const char *folder = getenv("TMPDIR") ? getenv("TMPDIR") : "/tmp";
    HANDLE_DATA *handle = calloc(1, sizeof *handle);
    int exists = 0;
    handle->type = MUTEX_HANDLE;
    if (name == NULL) {
        snprintf(path, sizeof path, "%s/win32-mutex-XXXXXX", folder);
        handle->fd = mkstemp(path);
        handle->lockFd = open(path, O_RDWR);
        unlink(path);
    } else {
        for (char *c = path_of(name, mutexName, sizeof mutexName); *c; c++) if (*c == '/' || *c == '\\') *c = '_';
        snprintf(path, sizeof path, "%s/win32-mutex-%s.handles", folder, mutexName);
        handle->fd = open(path, O_RDWR | O_CREAT, 0666);
        exists = handle->fd >= 0 && flock(handle->fd, LOCK_EX | LOCK_NB) != 0;
        flock(handle->fd, LOCK_SH);
        snprintf(path, sizeof path, "%s/win32-mutex-%s.owner", folder, mutexName);
        handle->lockFd = open(path, O_RDWR | O_CREAT, 0666);
    }
    if (handle->fd < 0 || handle->lockFd < 0) {
        int error = win32_error(errno, path);
        free(handle);
        return done_handle(NULL, error);
    }
    if (!exists) ftruncate(handle->lockFd, 0);
    if (initialOwner && !exists && flock(handle->lockFd, LOCK_EX) == 0) take_ownership(handle);
    return done_handle(handle, exists ? ERROR_ALREADY_EXISTS : 0);
}

uint32_t WaitForSingleObject(HANDLE_DATA *handle, uint32_t milliseconds)
{
    struct timespec start, now, pause = { 0, 1000000 };
    if (!is_open(handle, MUTEX_HANDLE)) return done(-1, ERROR_INVALID_HANDLE), 0xFFFFFFFF;
    clock_gettime(CLOCK_MONOTONIC, &start);
    while (!handle->owned && flock(handle->lockFd, LOCK_EX | (milliseconds == 0xFFFFFFFF ? 0 : LOCK_NB)) != 0) {
        clock_gettime(CLOCK_MONOTONIC, &now);
        if ((now.tv_sec - start.tv_sec) * 1000 + (now.tv_nsec - start.tv_nsec) / 1000000 >= milliseconds) return done(0, 0), 0x102;
        nanosleep(&pause, NULL);
    }
    uint32_t result = handle->owned ? (handle->owned++, 0) : take_ownership(handle);
    return done(0, 0), result;
}

int ReleaseMutex(HANDLE_DATA *handle)
{
    if (!is_open(handle, MUTEX_HANDLE)) return done(0, ERROR_INVALID_HANDLE);
    if (handle->owned == 0) return done(0, ERROR_NOT_OWNER);
    if (--handle->owned == 0) {
        ftruncate(handle->lockFd, 0);
        flock(handle->lockFd, LOCK_UN);
    }
    return done(1, 0);
}

int CloseHandle(HANDLE_DATA *handle)
{
    if (handle == NULL || handle == INVALID_HANDLE || handle->type == FIND_HANDLE) return done(0, ERROR_INVALID_HANDLE);
    close(handle->fd);
    if (handle->type == MUTEX_HANDLE) close(handle->lockFd);
    free(handle);
    return done(1, 0);
}

void *GlobalAlloc(uint32_t flags, size_t bytes) { return done_handle(calloc(1, bytes ? bytes : 1), 0); }

void *GlobalFree(void *memory) { free(memory); return done_handle(NULL, 0); }

intptr_t SendMessage(void *window, uint32_t message, intptr_t wParam, intptr_t lParam) { return done(0, 0); }

intptr_t SendMessageW(void *window, uint32_t message, intptr_t wParam, void *lParam) { return done(0, 0); }

void *FindWindow(void *mustBeZero, const WCHAR *title) { return done_handle(NULL, 0); }
