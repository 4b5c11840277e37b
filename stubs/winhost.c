/* The stand-in for Windows, for running NekoUsbEject under Mono on Linux. It is not Windows: it
   exports the calls that Win and Program import from kernel32, cfgmgr32, rstrtmgr and user32 and
   does their work on stand-in drives. Drive X: is an entry named "X:\" (a link to a folder) in the
   current folder. Ejecting it is vetoed while another process has a file, its current folder or
   its exe in that folder (read from /proc); otherwise the entry is removed. Strings cross as
   UTF-16. stubs/build compiles it into stubs/lib/. */
#define _GNU_SOURCE
#include <dirent.h>
#include <limits.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/stat.h>
#include <sys/statvfs.h>
#include <unistd.h>

typedef uint16_t wchar;
#define INSTANCE "USBSTOR\\DISK\\"

static void narrow(const wchar *w, char *out, size_t n) {
    size_t o = 0;
    for (; *w && o + 5 < n; w++) {
        uint32_t c = *w;
        if (c >= 0xD800 && c < 0xDC00 && w[1] >= 0xDC00 && w[1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (*++w - 0xDC00);
        int more = c >= 0x10000 ? 3 : c >= 0x800 ? 2 : c >= 0x80 ? 1 : 0;
        out[o++] = more ? (0xF0 << (3 - more)) | c >> 6 * more : c;
        while (more--) out[o++] = 0x80 | (c >> 6 * more & 63);
    }
    out[o] = 0;
}

static void widen(const char *s, wchar *out, size_t n) {
    const unsigned char *p = (const unsigned char *)s;
    size_t o = 0;
    while (*p) {
        uint32_t c = *p++;
        int more = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (more) c &= 0x3F >> more;
        while (more-- && (*p & 0xC0) == 0x80) c = c << 6 | (*p++ & 63);
        if (o + (c >= 0x10000) + 1 >= n) break;       /* room for it and the final 0 */
        if (c >= 0x10000) { c -= 0x10000; out[o++] = 0xD800 | c >> 10; c = 0xDC00 | (c & 0x3FF); }
        out[o++] = c;
    }
    out[o] = 0;
}

/* ASCII prefix test, ignoring case. */
static int starts(const wchar *w, const char *a) {
    for (; *a; a++, w++) if (*w > 127 || (*w | 32) != (*a | 32)) return 0;
    return 1;
}

static int upper(wchar c) { c &= ~32; return c >= 'A' && c <= 'Z' ? c - 'A' : -1; }

/* The entry "X:\" of drive i; whether it leads to something. */
static int entry(int i, char *e) {
    struct stat st;
    if (i < 0 || i >= 26) return 0;
    e[0] = 'A' + i; e[1] = ':'; e[2] = '\\'; e[3] = 0;
    return stat(e, &st) == 0;
}

/* The drive of "X:\...", "\\.\X:" or a disk interface path; -1 when none. */
static int drive_of(const wchar *p) {
    char e[4];
    int i = -1;
    if (starts(p, "\\\\?\\usbstor#disk#")) i = upper(p[17]);
    else if (starts(p, "\\\\.\\")) p += 4;
    if (i < 0 && p[0] && p[1] == ':') i = upper(p[0]);
    return entry(i, e) ? i : -1;
}

uint32_t GetLogicalDrives(void) {
    char e[4];
    uint32_t m = 0;
    for (int i = 0; i < 26; i++) if (entry(i, e)) m |= 1u << i;
    return m;
}

/* The label is the linked folder's name, the serial its inode. */
int GetVolumeInformationW(const wchar *root, wchar *label, uint32_t size, uint32_t *serial,
                          uint32_t *maxLen, uint32_t *flags, wchar *fs, uint32_t fsSize) {
    char e[4], t[PATH_MAX];
    struct stat st;
    if (!entry(drive_of(root), e) || !realpath(e, t) || stat(t, &st)) return 0;
    widen(strrchr(t, '/') + 1, label, size);
    *serial = (uint32_t)st.st_ino; *maxLen = 255; *flags = 0;
    return 1;
}

int GetDiskFreeSpaceExW(const wchar *root, uint64_t *avail, uint64_t *total, uint64_t *free) {
    char e[4];
    struct statvfs v;
    if (!entry(drive_of(root), e) || statvfs(e, &v)) return 0;
    *avail = (uint64_t)v.f_bavail * v.f_frsize;
    *total = (uint64_t)v.f_blocks * v.f_frsize;
    *free = (uint64_t)v.f_bfree * v.f_frsize;
    return 1;
}

/* A device handle is 0x100 plus the drive's index. */
intptr_t CreateFileW(const wchar *name, uint32_t access, uint32_t share, void *sec, uint32_t disp,
                     uint32_t flags, void *template) {
    int i = drive_of(name);
    return i < 0 ? -1 : 0x100 + i;
}

int CloseHandle(intptr_t h) { return 1; }

int DeviceIoControl(intptr_t h, uint32_t code, void *in, uint32_t inSize, void *out, uint32_t outSize,
                    uint32_t *returned, void *overlapped) {
    char e[4];
    uint32_t *o = out;
    if (!entry((int)(h - 0x100), e)) return 0;
    if (code == 0x2D1400 && outSize >= 32) {          /* STORAGE_DEVICE_DESCRIPTOR, BusType USB */
        memset(o, 0, 32); o[0] = o[1] = 32; o[7] = 7; *returned = 32;
        return 1;
    }
    if (code == 0x2D1080 && outSize >= 12) {          /* STORAGE_DEVICE_NUMBER: disk, its index */
        o[0] = 7; o[1] = (uint32_t)(h - 0x100); o[2] = 0; *returned = 12;
        return 1;
    }
    return 0;
}

int SetProcessWorkingSetSize(intptr_t process, intptr_t min, intptr_t max) { return 1; }

int RegisterHotKey(void *window, int id, uint32_t modifiers, uint32_t key) { return 1; }

/* The disk interfaces, one per drive, each ended by 0, then one more 0; their length. */
static uint32_t interfaces(wchar *out, uint32_t n) {
    char e[4], s[80];
    uint32_t o = 0;
    for (int i = 0; i < 26; i++) {
        if (!entry(i, e)) continue;
        snprintf(s, sizeof s, "\\\\?\\usbstor#disk#%c#{53f56307-b6bf-11d0-94f2-00a0c91efb8b}", 'A' + i);
        if (out) widen(s, out + o, n - o);
        o += strlen(s) + 1;
    }
    if (out) out[o] = 0;
    return o + 1;
}

uint32_t CM_Get_Device_Interface_List_SizeW(uint32_t *len, void *guid, const wchar *device, uint32_t flags) {
    *len = interfaces(NULL, 0);
    return 0;
}

uint32_t CM_Get_Device_Interface_ListW(void *guid, const wchar *device, wchar *buf, uint32_t len, uint32_t flags) {
    if (interfaces(NULL, 0) > len) return 0x1A;       /* CR_BUFFER_SMALL */
    interfaces(buf, len);
    return 0;
}

/* The instance id "USBSTOR\DISK\X", a DEVPROP_TYPE_STRING. */
uint32_t CM_Get_Device_Interface_PropertyW(const wchar *iface, void *key, uint32_t *type, uint8_t *buf,
                                           uint32_t *size, uint32_t flags) {
    char s[32];
    int i = drive_of(iface);
    if (i < 0) return 0x37;                           /* CR_NO_SUCH_DEVICE_INTERFACE */
    snprintf(s, sizeof s, INSTANCE "%c", 'A' + i);
    uint32_t need = (strlen(s) + 1) * 2;
    *type = 0x12;
    if (!buf || *size < need) { *size = need; return 0x1A; }
    widen(s, (wchar *)buf, *size / 2);
    *size = need;
    return 0;
}

/* The disk's devnode is 0x100 plus the drive's index; its parent, the USB device, 0x200 plus it. */
uint32_t CM_Locate_DevNodeW(uint32_t *node, const wchar *id, uint32_t flags) {
    char e[4];
    int i = starts(id, INSTANCE) ? upper(id[strlen(INSTANCE)]) : -1;
    if (!entry(i, e)) return 0x0D;                    /* CR_NO_SUCH_DEVNODE */
    *node = 0x100 + i;
    return 0;
}

uint32_t CM_Get_Parent(uint32_t *parent, uint32_t node, uint32_t flags) {
    char e[4];
    if (node < 0x100 || !entry(node - 0x100, e)) return 0x0D;
    *parent = node + 0x100;
    return 0;
}

static int under(const char *path, const void *dir) {
    size_t n = strlen(dir);
    return strncmp(path, dir, n) == 0 && (path[n] == '/' || path[n] == 0);
}

static int in_list(const char *path, const void *list) {
    for (char *const *f = list; *f; f++) if (strcmp(path, *f) == 0) return 1;
    return 0;
}

/* Whether process pid has its current folder, its exe or an open file where hit says. */
static int uses(const char *pid, int (*hit)(const char *, const void *), const void *arg) {
    char p[300], t[PATH_MAX];
    int found = 0;
    snprintf(p, sizeof p, "/proc/%s/fd", pid);
    DIR *d = opendir(p);
    struct dirent *f = NULL;
    for (int k = 0; !found && (k < 2 || (d && (f = readdir(d)))); k++) {
        snprintf(p, sizeof p, "/proc/%s/%s", pid, k == 0 ? "cwd" : k == 1 ? "exe" : "fd/");
        if (f) strncat(p, f->d_name, sizeof p - strlen(p) - 1);
        ssize_t n = readlink(p, t, sizeof t - 1);
        found = n > 0 && (t[n] = 0, hit(t, arg));
    }
    if (d) closedir(d);
    return found;
}

/* The processes other than this one that use what hit says: their number; the first room in pids. */
static uint32_t users(int (*hit)(const char *, const void *), const void *arg, int *pids, uint32_t room) {
    uint32_t k = 0;
    DIR *d = opendir("/proc");
    struct dirent *e;
    while (d && (e = readdir(d))) {
        int pid = atoi(e->d_name);
        if (pid <= 0 || pid == getpid() || !uses(e->d_name, hit, arg)) continue;
        if (k < room) pids[k] = pid;
        k++;
    }
    if (d) closedir(d);
    return k;
}

static void name(int pid, wchar *out, size_t n) {
    char p[64], s[64] = "";
    snprintf(p, sizeof p, "/proc/%d/comm", pid);
    FILE *c = fopen(p, "r");
    if (c) { if (!fgets(s, sizeof s, c)) s[0] = 0; fclose(c); }
    s[strcspn(s, "\n")] = 0;
    widen(s, out, n);
}

uint32_t CM_Request_Device_EjectW(uint32_t node, int *type, wchar *veto, uint32_t len, uint32_t flags) {
    char e[4], t[PATH_MAX];
    int pid;
    if (node < 0x200 || !entry(node - 0x200, e) || !realpath(e, t)) return 0x0D;
    if (users(under, t, &pid, 1)) {
        *type = 3;                                    /* PNP_VetoWindowsApp */
        name(pid, veto, len);
        return 0x17;                                  /* CR_REMOVE_VETOED */
    }
    return unlink(e) ? 0x13 : 0;                      /* CR_FAILURE */
}

/* Restart Manager: a session keeps its files, a list ended by NULL. */
#define SESSIONS 64
static struct { int used, n; char **files; } rm[SESSIONS];

typedef struct {
    uint32_t pid, start_low, start_high;
    wchar app[256], service[64];
    uint32_t type, status, session, restartable;
} RM_PROCESS_INFO;

uint32_t RmStartSession(uint32_t *h, uint32_t flags, wchar *key) {
    for (int i = 0; i < SESSIONS; i++)
        if (__sync_bool_compare_and_swap(&rm[i].used, 0, 1)) {
            rm[i].n = 0; rm[i].files = calloc(1, sizeof(char *));
            key[0] = 'a' + i; key[1] = 0;
            *h = i;
            return 0;
        }
    return 353;                                       /* ERROR_MAX_SESSIONS_REACHED */
}

uint32_t RmRegisterResources(uint32_t h, uint32_t nFiles, const wchar **files, uint32_t nApps, void *apps,
                             uint32_t nServices, const wchar **services) {
    char s[PATH_MAX], t[PATH_MAX];
    if (h >= SESSIONS || !rm[h].used) return 6;       /* ERROR_INVALID_HANDLE */
    rm[h].files = realloc(rm[h].files, (rm[h].n + nFiles + 1) * sizeof(char *));
    for (uint32_t i = 0; i < nFiles; i++) {
        narrow(files[i], s, sizeof s);
        rm[h].files[rm[h].n++] = strdup(realpath(s, t) ? t : s);
    }
    rm[h].files[rm[h].n] = NULL;
    return 0;
}

uint32_t RmGetList(uint32_t h, uint32_t *needed, uint32_t *count, RM_PROCESS_INFO *info, uint32_t *reasons) {
    uint32_t room = info ? *count : 0;
    if (h >= SESSIONS || !rm[h].used) return 6;
    int *pids = malloc((room + 1) * sizeof(int));
    *needed = users(in_list, rm[h].files, pids, room);
    *reasons = 0;
    for (uint32_t k = 0; k < *needed && k < room; k++) {
        memset(&info[k], 0, sizeof info[k]);
        info[k].pid = pids[k];
        name(pids[k], info[k].app, 256);
    }
    free(pids);
    if (*needed > room) return 234;                   /* ERROR_MORE_DATA */
    *count = *needed;
    return 0;
}

uint32_t RmEndSession(uint32_t h) {
    if (h >= SESSIONS || !rm[h].used) return 6;
    for (int i = 0; i < rm[h].n; i++) free(rm[h].files[i]);
    free(rm[h].files);
    rm[h].used = 0;
    return 0;
}
