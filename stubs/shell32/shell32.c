/* Stand-in for the Windows recycle bin calls of shell32.dll, for running symeria under Mono on
 * Linux (Mono finds "shell32.dll" as libshell32.dll.so next to the exe); not used on Windows.
 * The recycle bin is the desktop's trash ($XDG_DATA_HOME/Trash, else ~/.local/share/Trash, in the
 * freedesktop.org layout: files/ holds the items, info/<name>.trashinfo where each came from).
 * Entry points are those of src/Native.cs: SHQueryRecycleBin, SHEmptyRecycleBin and
 * SHFileOperation (FO_DELETE with FOF_ALLOWUNDO, as the program always asks: the item goes to the trash).
 * Strings arrive as UTF-16 (CharSet.Unicode). Results are Windows codes: 0 = S_OK / success.
 * Build: gcc -shared -fPIC -O2 -o libshell32.dll.so shell32.c */
#define _GNU_SOURCE
#include <errno.h>
#include <ftw.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/wait.h>
#include <time.h>
#include <unistd.h>
#include <dirent.h>

#define S_OK 0
#define E_FAIL ((int)0x80004005)
#define E_INVALIDARG ((int)0x80070057)
#define FO_DELETE 3

typedef struct { int32_t cbSize; int64_t i64Size; int64_t i64NumItems; } SHQUERYRBINFO;

typedef struct {
    void *hwnd;
    uint32_t wFunc;
    const uint16_t *pFrom;        /* list of paths, each NUL-terminated, ended by an empty one */
    const uint16_t *pTo;
    uint16_t fFlags;
    int32_t fAnyOperationsAborted; /* BOOL */
    void *hNameMappings;
    const uint16_t *lpszProgressTitle;
} SHFILEOPSTRUCTW;

/* UTF-16 (one NUL-terminated string) to UTF-8; returns the position after its NUL. */
static const uint16_t *utf8_of(const uint16_t *s, char *out, size_t cap)
{
    size_t n = 0;
    for (; *s; s++) {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000) { c = 0x10000 + ((c - 0xD800) << 10) + (s[1] - 0xDC00); s++; }
        if (n + 4 >= cap) break;
        if (c < 0x80) out[n++] = (char)c;
        else if (c < 0x800) { out[n++] = 0xC0 | c >> 6; out[n++] = 0x80 | (c & 63); }
        else if (c < 0x10000) { out[n++] = 0xE0 | c >> 12; out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
        else { out[n++] = 0xF0 | c >> 18; out[n++] = 0x80 | (c >> 12 & 63); out[n++] = 0x80 | (c >> 6 & 63); out[n++] = 0x80 | (c & 63); }
    }
    out[n] = 0;
    return s + 1;
}

static void trash_dir(char *out, size_t cap, const char *sub)
{
    const char *x = getenv("XDG_DATA_HOME"), *h = getenv("HOME");
    if (x && *x) snprintf(out, cap, "%s/Trash%s", x, sub);
    else snprintf(out, cap, "%s/.local/share/Trash%s", h ? h : "", sub);
}

static void mkdirs(const char *path)
{
    char p[PATH_MAX];
    snprintf(p, sizeof p, "%s", path);
    for (char *q = p + 1; *q; q++) if (*q == '/') { *q = 0; mkdir(p, 0700); *q = '/'; }
    mkdir(p, 0700);
}

static int64_t sum_bytes;
static int add_size(const char *p, const struct stat *st, int flag, struct FTW *f)
{
    (void)p; (void)f;
    if (flag == FTW_F || flag == FTW_SL) sum_bytes += st->st_size;
    return 0;
}

static int remove_one(const char *p, const struct stat *st, int flag, struct FTW *f)
{
    (void)st; (void)flag; (void)f;
    return remove(p) == 0 || errno == ENOENT ? 0 : -1;
}

/* Size and number of the items in the trash (pszRootPath is ignored: there is one trash). */
int SHQueryRecycleBin(const uint16_t *root, SHQUERYRBINFO *info)
{
    char files[PATH_MAX], p[PATH_MAX];
    (void)root;
    if (!info) return E_INVALIDARG;
    info->i64Size = 0; info->i64NumItems = 0;
    trash_dir(files, sizeof files, "/files");
    DIR *d = opendir(files);
    if (!d) return S_OK;
    struct dirent *e;
    sum_bytes = 0;
    while ((e = readdir(d))) {
        if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
        snprintf(p, sizeof p, "%s/%s", files, e->d_name);
        info->i64NumItems++;
        nftw(p, add_size, 16, FTW_PHYS);
    }
    closedir(d);
    info->i64Size = sum_bytes;
    return S_OK;
}

/* Deletes everything in the trash: the items and their .trashinfo files. */
int SHEmptyRecycleBin(void *hwnd, const uint16_t *root, uint32_t flags)
{
    static const char *subs[] = { "/files", "/info" };
    char dir[PATH_MAX], p[PATH_MAX];
    int failed = 0;
    (void)hwnd; (void)root; (void)flags;
    for (int i = 0; i < 2; i++) {
        trash_dir(dir, sizeof dir, subs[i]);
        DIR *d = opendir(dir);
        if (!d) continue;
        struct dirent *e;
        while ((e = readdir(d))) {
            if (!strcmp(e->d_name, ".") || !strcmp(e->d_name, "..")) continue;
            snprintf(p, sizeof p, "%s/%s", dir, e->d_name);
            if (nftw(p, remove_one, 16, FTW_DEPTH | FTW_PHYS) != 0) failed = 1;
        }
        closedir(d);
    }
    return failed ? E_FAIL : S_OK;
}

static int run(const char *a0, const char *a1, const char *a2, const char *a3)
{
    pid_t pid = fork();
    if (pid == 0) { execlp(a0, a0, a1, a2, a3, (char *)NULL); _exit(127); }
    int st;
    if (pid < 0 || waitpid(pid, &st, 0) < 0) return -1;
    return WIFEXITED(st) ? WEXITSTATUS(st) : -1;
}

static void put_escaped(FILE *f, const char *s)
{
    for (; *s; s++) {
        unsigned char c = (unsigned char)*s;
        if ((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || strchr("/-_.~", c)) fputc(c, f);
        else fprintf(f, "%%%02X", c);
    }
}

/* Moves one path into the trash, with its .trashinfo. Returns a Win32 error code (0 = done). */
static int to_trash(const char *path)
{
    char abs[PATH_MAX], files[PATH_MAX], info[PATH_MAX], dest[PATH_MAX], ti[PATH_MAX], name[NAME_MAX + 1];
    struct stat st;
    if (lstat(path, &st) != 0) return 2;                        /* ERROR_FILE_NOT_FOUND */
    if (path[0] == '/') snprintf(abs, sizeof abs, "%s", path);
    else { char cwd[PATH_MAX]; if (!getcwd(cwd, sizeof cwd)) return 3; snprintf(abs, sizeof abs, "%s/%s", cwd, path); }
    size_t n = strlen(abs);
    while (n > 1 && abs[n - 1] == '/') abs[--n] = 0;
    const char *base = strrchr(abs, '/') + 1;
    trash_dir(files, sizeof files, "/files");
    trash_dir(info, sizeof info, "/info");
    mkdirs(files); mkdirs(info);
    /* A free name: "a.txt", then "a.txt.2", "a.txt.3" ... claimed by creating its .trashinfo. */
    FILE *f = NULL;
    for (int i = 1; i < 100000 && !f; i++) {
        if (i == 1) snprintf(name, sizeof name, "%.200s", base);
        else snprintf(name, sizeof name, "%.200s.%d", base, i);
        snprintf(ti, sizeof ti, "%s/%s.trashinfo", info, name);
        snprintf(dest, sizeof dest, "%s/%s", files, name);
        if (lstat(dest, &st) == 0) continue;
        FILE *g = fopen(ti, "wx");
        if (g) f = g; else if (errno != EEXIST) return 5;       /* ERROR_ACCESS_DENIED */
    }
    if (!f) return 0x50;                                        /* ERROR_FILE_EXISTS */
    char when[32];
    time_t now = time(NULL);
    strftime(when, sizeof when, "%Y-%m-%dT%H:%M:%S", localtime(&now));
    fputs("[Trash Info]\nPath=", f);
    put_escaped(f, abs);
    fprintf(f, "\nDeletionDate=%s\n", when);
    fclose(f);
    int r = rename(abs, dest);
    if (r != 0 && errno == EXDEV) r = run("mv", "--", abs, dest) == 0 ? 0 : -1;   /* another file system: copy, then delete */
    if (r != 0) { int e = errno; unlink(ti); return e == ENOENT ? 2 : e == EACCES || e == EPERM || e == EBUSY ? 5 : 0x1F; }
    return 0;
}

int SHFileOperation(SHFILEOPSTRUCTW *op)
{
    char path[PATH_MAX];
    if (!op || !op->pFrom) return E_INVALIDARG;
    op->fAnyOperationsAborted = 0;
    if (op->wFunc != FO_DELETE) return 0x78;                    /* ERROR_CALL_NOT_IMPLEMENTED */
    int result = 0;
    for (const uint16_t *s = op->pFrom; *s; ) {
        s = utf8_of(s, path, sizeof path);
        int r = to_trash(path);
        if (r != 0 && result == 0) result = r;
    }
    return result;
}

