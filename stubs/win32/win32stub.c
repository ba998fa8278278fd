/*
 * DisplayOS Windows stand-in (not Windows): the user32, gdi32, dxva2, shcore, dwmapi, setupapi and
 * kernel32 calls DisplayOS makes, done on one simulated machine. The machine is read from a plain
 * description file (DISPLAYOS_MACHINE, default sample-machine.txt beside this library) and what
 * changes (modes, positions, VCP values, windows) is kept in a state file (DISPLAYOS_MACHINE_STATE,
 * default ~/.displayos-machine.state), so other processes and later runs see the same machine.
 * It also puts into Mono's registry what Windows keeps there: each monitor's EDID, the display
 * class's driver entries and, in the user's store, the Run key. Structures and return codes follow
 * Windows' own layouts.
 * Built by the DisplayOS build with gcc on non-Windows; Mono maps the DLL names to it (dllmap).
 */
#define _GNU_SOURCE
#include <ctype.h>
#include <dlfcn.h>
#include <errno.h>
#include <libgen.h>
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/socket.h>
#include <sys/stat.h>
#include <sys/sysinfo.h>
#include <time.h>
#include <unistd.h>

#define API __attribute__((visibility("default")))
typedef uint16_t WCHAR;
typedef int32_t BOOL;
typedef uint32_t DWORD;
typedef intptr_t HANDLE;

#define MAXA 8
#define MAXM 8
#define MAXW 32
#define MAXMODES 64
#define MAXVCP 16
#define MAXKEYS 64
#define HMON(i) ((HANDLE)(0x1000 + (i)))
#define HWND(i) ((HANDLE)(0x2000 + (i)))
#define HPHYS(i) ((HANDLE)(0x3000 + (i)))
#define HPROC(i) ((HANDLE)(0x4000 + (i)))
#define PID(i) (0x7FF00000u + (unsigned)(i))
#define TASKBAR 48

typedef struct { int w, h, hz; } Mode;
typedef struct { char name[128], id[256], driver[64], date[32]; } Adapter;
typedef struct { int code, cur, max; } Vcp;
typedef struct { Mode mode; int x, y, rot, primary; } Placement;
typedef struct {
    char name[128], path[256], gdi[64], caps[1024];
    int tech, adapter, dpi, nmodes, edidlen, nvcp, connected;
    unsigned target;
    Mode modes[MAXMODES];
    unsigned char edid[512];
    Vcp vcp[MAXVCP];
    Placement cur, reg;               /* what is on screen, and what the registry holds for the next apply */
} Monitor;
typedef struct { char title[256], cls[128], process[128], exe[512]; int l, t, r, b, nl, nt, nr, nb, state, fixed; } Window;
enum { NORMAL, MAXIMIZED, MINIMIZED, HIDDEN };

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Adapter ads[MAXA];
static Monitor mons[MAXM];
static Window wins[MAXW];
static int nads, nmons, nwins, loaded, hotkeys[MAXKEYS], nhotkeys;
static char state_path[1024];
static struct timespec state_mtime;

/* ------------------------------------------------------------------ text helpers */

static void wput(WCHAR *dst, size_t cap, const char *src)
{
    /* UTF-8 to UTF-16 for the Basic Multilingual Plane, always terminated. */
    size_t n = 0;
    const unsigned char *s = (const unsigned char *)src;
    while (*s && n + 1 < cap) {
        unsigned c = *s++;
        if (c >= 0xE0 && s[0] && s[1]) { c = ((c & 0x0F) << 12) | ((s[0] & 0x3F) << 6) | (s[1] & 0x3F); s += 2; }
        else if (c >= 0xC0 && s[0]) { c = ((c & 0x1F) << 6) | (s[0] & 0x3F); s += 1; }
        dst[n++] = (WCHAR)c;
    }
    dst[n] = 0;
}

static void wget(char *dst, size_t cap, const WCHAR *src)
{
    size_t n = 0;
    for (; src && *src && n + 4 < cap; src++) {
        unsigned c = *src;
        if (c < 0x80) dst[n++] = (char)c;
        else if (c < 0x800) { dst[n++] = (char)(0xC0 | (c >> 6)); dst[n++] = (char)(0x80 | (c & 0x3F)); }
        else { dst[n++] = (char)(0xE0 | (c >> 12)); dst[n++] = (char)(0x80 | ((c >> 6) & 0x3F)); dst[n++] = (char)(0x80 | (c & 0x3F)); }
    }
    dst[n] = 0;
}

static char *trim(char *s)
{
    while (isspace((unsigned char)*s)) s++;
    char *e = s + strlen(s);
    while (e > s && isspace((unsigned char)e[-1])) *--e = 0;
    return s;
}

static void copy(char *dst, size_t cap, const char *src) { snprintf(dst, cap, "%s", src); }

/* ------------------------------------------------------------------ the machine */

static int valid(int i) { return i >= 0 && i < nmons && mons[i].connected; }

static int mon_of_hmon(HANDLE h) { int i = (int)(h - 0x1000); return valid(i) ? i : -1; }

static int win_of(HANDLE h) { int i = (int)(h - 0x2000); return i >= 0 && i < nwins ? i : -1; }

static int mon_of_gdi(const char *gdi)
{
    for (int i = 0; i < nmons; i++)
        if (mons[i].connected && strcasecmp(mons[i].gdi, gdi) == 0) return i;
    return -1;
}

static int listed(const Monitor *m, int w, int h, int hz)
{
    /* Windows lists modes landscape; a rotated screen asks for them with the sides swapped. */
    int lw = w > h ? w : h, lh = w > h ? h : w;
    for (int i = 0; i < m->nmodes; i++)
        if (m->modes[i].w == lw && m->modes[i].h == lh && m->modes[i].hz == hz) return 1;
    return 0;
}

static void rect_of(const Monitor *m, int *l, int *t, int *r, int *b)
{
    *l = m->cur.x; *t = m->cur.y; *r = m->cur.x + m->cur.mode.w; *b = m->cur.y + m->cur.mode.h;
}

static void work_of(const Monitor *m, int *l, int *t, int *r, int *b)
{
    rect_of(m, l, t, r, b);
    if (m->cur.primary) *b -= TASKBAR;
}

static unsigned long long pixel_rate(const Mode *mo)
{
    /* The signal a reduced-blanking timing needs: 80 pixels of horizontal blank, 460 us vertical. */
    int w = mo->w > mo->h ? mo->w : mo->h, h = mo->w > mo->h ? mo->h : mo->w;
    if (mo->hz <= 0 || h <= 0) return 0;
    double line = (1.0 / mo->hz - 460e-6) / h;
    int v = line > 0 ? (int)(460e-6 / line) + 1 : 15;
    if (v < 15) v = 15;
    return (unsigned long long)mo->hz * (unsigned long long)(w + 80) * (unsigned long long)(h + v);
}

/* ------------------------------------------------------------------ Mono's registry */

/* Writes a key's values.xml under a hive's folder; with no xml it only makes the key, keeping its values. */
static void reg_write(const char *hive, const char *key, const char *xml)
{
    char path[2048];
    snprintf(path, sizeof path, "%s/%s", hive, key);
    /* Mono keeps each key as a lower-case folder under its hive. */
    for (char *p = path + strlen(hive) + 1; *p; p++) {
        if (*p == '\\') *p = '/';
        *p = (char)tolower((unsigned char)*p);
    }
    for (char *p = path + 1; *p; p++)
        if (*p == '/') { *p = 0; mkdir(path, 0755); *p = '/'; }
    mkdir(path, 0755);
    if (!xml) return;
    strncat(path, "/values.xml", sizeof path - strlen(path) - 1);
    FILE *f = fopen(path, "w");
    if (!f) return;
    fputs(xml, f);
    fclose(f);
}

static void xml_text(char *dst, size_t cap, const char *s)
{
    size_t n = 0;
    for (; *s && n + 7 < cap; s++) {
        const char *e = *s == '&' ? "&amp;" : *s == '<' ? "&lt;" : *s == '>' ? "&gt;" : *s == '"' ? "&quot;" : NULL;
        if (e) { strcpy(dst + n, e); n += strlen(e); } else dst[n++] = *s;
    }
    dst[n] = 0;
}

static void base64(char *dst, const unsigned char *src, int len)
{
    static const char t[] = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
    int n = 0;
    for (int i = 0; i < len; i += 3) {
        unsigned v = src[i] << 16 | (i + 1 < len ? src[i + 1] << 8 : 0) | (i + 2 < len ? src[i + 2] : 0);
        dst[n++] = t[v >> 18 & 63]; dst[n++] = t[v >> 12 & 63];
        dst[n++] = i + 1 < len ? t[v >> 6 & 63] : '=';
        dst[n++] = i + 2 < len ? t[v & 63] : '=';
    }
    dst[n] = 0;
}

static void fill_registry(void)
{
    char key[1024], xml[4096], a[512], b[512], c[512], b64[1024], lm[1024];
    const char *root = getenv("MONO_REGISTRY_PATH");
    if (!root || !*root) root = "/etc/mono/registry";
    snprintf(lm, sizeof lm, "%s/LocalMachine", root);
    for (int i = 0; i < nmons; i++) {
        /* \\?\DISPLAY#SAM0D30#5&1a2b&0&UID4352#{guid} -> Enum\DISPLAY\SAM0D30\5&1a2b&0&UID4352 */
        char p[256], *parts[4] = {0};
        copy(p, sizeof p, mons[i].path);
        char *s = strstr(p, "DISPLAY#");
        if (!s || mons[i].edidlen == 0) continue;
        parts[0] = strtok(s, "#"); parts[1] = strtok(NULL, "#"); parts[2] = strtok(NULL, "#");
        if (!parts[2]) continue;
        snprintf(key, sizeof key, "SYSTEM\\CurrentControlSet\\Enum\\DISPLAY\\%s\\%s\\Device Parameters", parts[1], parts[2]);
        base64(b64, mons[i].edid, mons[i].edidlen);
        snprintf(xml, sizeof xml, "<values>\n<value name=\"EDID\"\ntype=\"bytearray\">%s</value>\n</values>\n", b64);
        reg_write(lm, key, xml);
    }
    for (int i = 0; i < nads; i++) {
        snprintf(key, sizeof key, "SYSTEM\\CurrentControlSet\\Control\\Class\\{4d36e968-e325-11ce-bfc1-08002be10318}\\%04d", i);
        xml_text(a, sizeof a, ads[i].name); xml_text(b, sizeof b, ads[i].driver); xml_text(c, sizeof c, ads[i].date);
        snprintf(xml, sizeof xml,
                 "<values>\n<value name=\"DriverDesc\"\ntype=\"string\">%s</value>\n<value name=\"DriverVersion\"\ntype=\"string\">%s</value>\n"
                 "<value name=\"DriverDate\"\ntype=\"string\">%s</value>\n</values>\n", a, b, c);
        reg_write(lm, key, xml);
    }
    /* Every Windows has the per-user Run key; Mono's CurrentUser store starts without it. */
    const char *home = getenv("HOME");
    if (home && *home) {
        snprintf(key, sizeof key, "%s/.mono/registry/CurrentUser", home);
        reg_write(key, "Software\\Microsoft\\Windows\\CurrentVersion\\Run", NULL);
    }
}

/* ------------------------------------------------------------------ description and state files */

static void parse_description(FILE *f)
{
    char line[2048];
    enum { NONE, ADAPTER, MONITOR, WINDOW } in = NONE;
    while (fgets(line, sizeof line, f)) {
        /* An item starts at the margin; its keys are indented. */
        int item = !isspace((unsigned char)line[0]);
        char *s = trim(line);
        if (!*s || *s == '#') continue;
        char *val = s;
        while (*val && !isspace((unsigned char)*val)) val++;
        if (*val) *val++ = 0;
        val = trim(val);
        if (item) {
            in = NONE;
            if (!strcmp(s, "adapter") && nads < MAXA) { in = ADAPTER; copy(ads[nads++].name, 128, val); }
            else if (!strcmp(s, "monitor") && nmons < MAXM) {
                in = MONITOR;
                Monitor *m = &mons[nmons++];
                copy(m->name, sizeof m->name, val);
                m->connected = 1; m->dpi = 96;
            } else if (!strcmp(s, "window") && nwins < MAXW) { in = WINDOW; copy(wins[nwins++].title, 256, val); }
            continue;
        }
        if (in == ADAPTER) {
            Adapter *a = &ads[nads - 1];
            if (!strcmp(s, "id")) copy(a->id, sizeof a->id, val);
            else if (!strcmp(s, "driver")) copy(a->driver, sizeof a->driver, val);
            else if (!strcmp(s, "date")) copy(a->date, sizeof a->date, val);
        } else if (in == MONITOR) {
            Monitor *m = &mons[nmons - 1];
            if (!strcmp(s, "path")) copy(m->path, sizeof m->path, val);
            else if (!strcmp(s, "gdi")) copy(m->gdi, sizeof m->gdi, val);
            else if (!strcmp(s, "tech")) m->tech = atoi(val);
            else if (!strcmp(s, "adapter")) m->adapter = atoi(val);
            else if (!strcmp(s, "target")) m->target = (unsigned)strtoul(val, NULL, 0);
            else if (!strcmp(s, "dpi")) m->dpi = atoi(val);
            else if (!strcmp(s, "position")) sscanf(val, "%d %d", &m->cur.x, &m->cur.y);
            else if (!strcmp(s, "rotation")) m->cur.rot = atoi(val);
            else if (!strcmp(s, "primary")) m->cur.primary = atoi(val);
            else if (!strcmp(s, "mode")) sscanf(val, "%d %d %d", &m->cur.mode.w, &m->cur.mode.h, &m->cur.mode.hz);
            else if (!strcmp(s, "caps")) copy(m->caps, sizeof m->caps, val);
            else if (!strcmp(s, "modes")) {
                for (char *t = strtok(val, " \t"); t && m->nmodes < MAXMODES; t = strtok(NULL, " \t")) {
                    Mode *mo = &m->modes[m->nmodes];
                    if (sscanf(t, "%dx%d@%d", &mo->w, &mo->h, &mo->hz) == 3) m->nmodes++;
                }
            } else if (!strcmp(s, "edid")) {
                for (int i = 0; val[2 * i] && val[2 * i + 1] && i < 512; i++) {
                    char hex[3] = {val[2 * i], val[2 * i + 1], 0};
                    m->edid[m->edidlen++] = (unsigned char)strtoul(hex, NULL, 16);
                }
            } else if (!strcmp(s, "vcp") && m->nvcp < MAXVCP) {
                char *e;
                Vcp *v = &m->vcp[m->nvcp++];
                v->code = (int)strtol(val, &e, 16);
                v->cur = (int)strtol(e, &e, 0);
                v->max = (int)strtol(e, &e, 0);
            }
        } else if (in == WINDOW) {
            Window *w = &wins[nwins - 1];
            if (!strcmp(s, "class")) copy(w->cls, sizeof w->cls, val);
            else if (!strcmp(s, "process")) copy(w->process, sizeof w->process, val);
            else if (!strcmp(s, "exe")) copy(w->exe, sizeof w->exe, val);
            else if (!strcmp(s, "fixed")) w->fixed = atoi(val);
            else if (!strcmp(s, "rect")) {
                sscanf(val, "%d %d %d %d", &w->l, &w->t, &w->r, &w->b);
                w->nl = w->l; w->nt = w->t; w->nr = w->r; w->nb = w->b;
            } else if (!strcmp(s, "state"))
                w->state = !strcmp(val, "maximized") ? MAXIMIZED : !strcmp(val, "minimized") ? MINIMIZED : !strcmp(val, "hidden") ? HIDDEN : NORMAL;
        }
    }
    for (int i = 0; i < nmons; i++) mons[i].reg = mons[i].cur;
}

static void save_state(void)
{
    char tmp[1100];
    snprintf(tmp, sizeof tmp, "%s.%d.tmp", state_path, (int)getpid());
    FILE *f = fopen(tmp, "w");
    if (!f) return;
    fprintf(f, "# DisplayOS Windows stand-in: what changed on the simulated machine.\n");
    for (int i = 0; i < nmons; i++) {
        const Placement *c = &mons[i].cur, *r = &mons[i].reg;
        fprintf(f, "monitor %d %d %d %d %d %d %d %d %d %d %d %d %d %d %d %d\n", i, mons[i].connected,
                c->mode.w, c->mode.h, c->mode.hz, c->x, c->y, c->rot, c->primary,
                r->mode.w, r->mode.h, r->mode.hz, r->x, r->y, r->rot, r->primary);
        for (int v = 0; v < mons[i].nvcp; v++) fprintf(f, "vcp %d %x %d\n", i, mons[i].vcp[v].code, mons[i].vcp[v].cur);
    }
    for (int i = 0; i < nwins; i++)
        fprintf(f, "window %d %d %d %d %d %d %d %d %d %d\n", i, wins[i].l, wins[i].t, wins[i].r, wins[i].b, wins[i].state,
                wins[i].nl, wins[i].nt, wins[i].nr, wins[i].nb);
    fclose(f);
    rename(tmp, state_path);
    struct stat st;
    if (!stat(state_path, &st)) state_mtime = st.st_mtim;
}

static void load_state(void)
{
    FILE *f = fopen(state_path, "r");
    if (!f) return;
    char line[512];
    while (fgets(line, sizeof line, f)) {
        int i, a[16];
        if (sscanf(line, "monitor %d %d %d %d %d %d %d %d %d %d %d %d %d %d %d %d", &i, &a[0], &a[1], &a[2], &a[3], &a[4], &a[5],
                   &a[6], &a[7], &a[8], &a[9], &a[10], &a[11], &a[12], &a[13], &a[14]) == 16 && i >= 0 && i < nmons) {
            Monitor *m = &mons[i];
            m->connected = a[0];
            m->cur = (Placement){{a[1], a[2], a[3]}, a[4], a[5], a[6], a[7]};
            m->reg = (Placement){{a[8], a[9], a[10]}, a[11], a[12], a[13], a[14]};
        } else if (sscanf(line, "vcp %d %x %d", &i, &a[0], &a[1]) == 3 && i >= 0 && i < nmons) {
            for (int v = 0; v < mons[i].nvcp; v++)
                if (mons[i].vcp[v].code == a[0]) mons[i].vcp[v].cur = a[1];
        } else if (sscanf(line, "window %d %d %d %d %d %d %d %d %d %d", &i, &a[0], &a[1], &a[2], &a[3], &a[4], &a[5], &a[6], &a[7],
                          &a[8]) == 10 && i >= 0 && i < nwins) {
            Window *w = &wins[i];
            w->l = a[0]; w->t = a[1]; w->r = a[2]; w->b = a[3]; w->state = a[4];
            w->nl = a[5]; w->nt = a[6]; w->nr = a[7]; w->nb = a[8];
        }
    }
    fclose(f);
}

/* Called under the lock by every entry point: loads the machine once, then picks up changes
   another process made to the state file. */
static void sync_machine(void)
{
    struct stat st;
    if (!loaded) {
        loaded = 1;
        char desc[1024];
        const char *env = getenv("DISPLAYOS_MACHINE");
        if (env && *env) copy(desc, sizeof desc, env);
        else {
            Dl_info info;
            char here[1024] = ".";
            if (dladdr((void *)sync_machine, &info) && info.dli_fname) {
                char self[1024];
                copy(self, sizeof self, info.dli_fname);
                copy(here, sizeof here, dirname(self));
            }
            snprintf(desc, sizeof desc, "%s/sample-machine.txt", here);
        }
        FILE *f = fopen(desc, "r");
        if (f) { parse_description(f); fclose(f); }
        else fprintf(stderr, "DisplayOS Windows stand-in: no machine description at %s\n", desc);
        env = getenv("DISPLAYOS_MACHINE_STATE");
        if (env && *env) copy(state_path, sizeof state_path, env);
        else snprintf(state_path, sizeof state_path, "%s/.displayos-machine.state", getenv("HOME") ? getenv("HOME") : "/tmp");
        load_state();
        if (!stat(state_path, &st)) state_mtime = st.st_mtim;
        fill_registry();
        return;
    }
    if (!stat(state_path, &st) && (st.st_mtim.tv_sec != state_mtime.tv_sec || st.st_mtim.tv_nsec != state_mtime.tv_nsec)) {
        state_mtime = st.st_mtim;
        load_state();
    }
}

#define BEGIN pthread_mutex_lock(&lock); sync_machine()
#define END(v) do { pthread_mutex_unlock(&lock); return v; } while (0)

/* For tests and tries: forgets every change and reads the machine description again. */
API void DisplayOSStub_Reset(void)
{
    BEGIN;
    nads = nmons = nwins = 0;
    memset(mons, 0, sizeof mons);
    memset(wins, 0, sizeof wins);
    memset(ads, 0, sizeof ads);
    unlink(state_path);
    loaded = 0;
    sync_machine();
    pthread_mutex_unlock(&lock);
}

/* For tests and tries: plugs or unplugs a monitor of the simulated machine, by GDI name. */
API BOOL DisplayOSStub_SetConnected(const char *gdi, BOOL on)
{
    BEGIN;
    for (int i = 0; i < nmons; i++)
        if (!strcasecmp(mons[i].gdi, gdi)) { mons[i].connected = on; save_state(); END(1); }
    END(0);
}

/* ------------------------------------------------------------------ user32: hotkeys */

API BOOL RegisterHotKey(HANDLE hwnd, int id, unsigned mods, unsigned vk)
{
    (void)hwnd; (void)mods; (void)vk;
    BEGIN;
    for (int i = 0; i < nhotkeys; i++)
        if (hotkeys[i] == id) END(0);
    if (nhotkeys < MAXKEYS) hotkeys[nhotkeys++] = id;
    END(1);
}

API BOOL UnregisterHotKey(HANDLE hwnd, int id)
{
    (void)hwnd;
    BEGIN;
    for (int i = 0; i < nhotkeys; i++)
        if (hotkeys[i] == id) { hotkeys[i] = hotkeys[--nhotkeys]; END(1); }
    END(0);
}

/* ------------------------------------------------------------------ user32: display configuration */

typedef struct { DWORD LowPart; int32_t HighPart; } LUID;
typedef struct { DWORD Numerator, Denominator; } RATIONAL;
typedef struct { LUID adapterId; DWORD id, modeInfoIdx, statusFlags; } PATH_SOURCE;
typedef struct {
    LUID adapterId; DWORD id, modeInfoIdx, outputTechnology, rotation, scaling;
    RATIONAL refreshRate; DWORD scanLineOrdering; BOOL targetAvailable; DWORD statusFlags;
} PATH_TARGET;
typedef struct { PATH_SOURCE sourceInfo; PATH_TARGET targetInfo; DWORD flags; } PATH_INFO;
typedef struct {
    DWORD infoType, id; LUID adapterId;
    union {
        struct { uint64_t pixelRate; RATIONAL hSync, vSync; DWORD activeCx, activeCy, totalCx, totalCy, videoStandard, scanLineOrdering; } target;
        struct { DWORD width, height, pixelFormat; int32_t x, y; } source;
    };
} MODE_INFO;
typedef struct { DWORD type, size; LUID adapterId; DWORD id; } INFO_HEADER;
typedef struct { INFO_HEADER header; DWORD flags, outputTechnology; uint16_t edidManufactureId, edidProductCodeId; DWORD connectorInstance; WCHAR friendly[64], path[128]; } TARGET_NAME;
typedef struct { INFO_HEADER header; WCHAR gdi[32]; } SOURCE_NAME;
typedef struct { INFO_HEADER header; WCHAR path[128]; } ADAPTER_NAME;

static int active_count(void)
{
    int n = 0;
    for (int i = 0; i < nmons; i++) n += mons[i].connected;
    return n;
}

API int32_t GetDisplayConfigBufferSizes(DWORD flags, DWORD *paths, DWORD *modes)
{
    (void)flags;
    BEGIN;
    *paths = (DWORD)active_count();
    *modes = 2 * *paths;
    END(0);
}

API int32_t QueryDisplayConfig(DWORD flags, DWORD *npaths, PATH_INFO *paths, DWORD *nmodes, MODE_INFO *modes, intptr_t topology)
{
    (void)flags; (void)topology;
    BEGIN;
    DWORD n = (DWORD)active_count();
    if (*npaths < n || *nmodes < 2 * n) END(122); /* ERROR_INSUFFICIENT_BUFFER */
    DWORD k = 0;
    for (int i = 0; i < nmons; i++) {
        if (!mons[i].connected) continue;
        const Monitor *m = &mons[i];
        LUID luid = {(DWORD)(m->adapter + 1), 0};
        memset(&paths[k], 0, sizeof paths[k]);
        paths[k].sourceInfo = (PATH_SOURCE){luid, (DWORD)i, 2 * k, 1};
        paths[k].targetInfo = (PATH_TARGET){luid, m->target, 2 * k + 1, (DWORD)m->tech, (DWORD)(m->cur.rot / 90 + 1), 1,
                                            {(DWORD)m->cur.mode.hz * 1000, 1000}, 1, 1, 1};
        paths[k].flags = 1; /* DISPLAYCONFIG_PATH_ACTIVE */
        MODE_INFO *src = &modes[2 * k], *tgt = &modes[2 * k + 1];
        memset(src, 0, sizeof *src);
        memset(tgt, 0, sizeof *tgt);
        src->infoType = 1; src->id = (DWORD)i; src->adapterId = luid;
        src->source.width = (DWORD)m->cur.mode.w; src->source.height = (DWORD)m->cur.mode.h; src->source.pixelFormat = 4;
        src->source.x = m->cur.x; src->source.y = m->cur.y;
        tgt->infoType = 2; tgt->id = m->target; tgt->adapterId = luid;
        tgt->target.pixelRate = pixel_rate(&m->cur.mode);
        tgt->target.vSync = (RATIONAL){(DWORD)m->cur.mode.hz * 1000, 1000};
        tgt->target.activeCx = (DWORD)m->cur.mode.w; tgt->target.activeCy = (DWORD)m->cur.mode.h;
        k++;
    }
    *npaths = k;
    *nmodes = 2 * k;
    END(0);
}

API int32_t DisplayConfigGetDeviceInfo(INFO_HEADER *h)
{
    BEGIN;
    int found = -1;
    for (int i = 0; i < nmons && found < 0; i++) {
        if (!mons[i].connected || h->adapterId.LowPart != (DWORD)(mons[i].adapter + 1)) continue;
        if ((h->type == 1 && h->id == (DWORD)i) || (h->type == 2 && h->id == mons[i].target) || h->type == 4) found = i;
    }
    if (found < 0) END(87); /* ERROR_INVALID_PARAMETER */
    const Monitor *m = &mons[found];
    if (h->type == 1) wput(((SOURCE_NAME *)h)->gdi, 32, m->gdi);
    else if (h->type == 2) {
        TARGET_NAME *t = (TARGET_NAME *)h;
        t->flags = 1; t->outputTechnology = (DWORD)m->tech;
        t->edidManufactureId = m->edidlen >= 12 ? (uint16_t)(m->edid[8] | m->edid[9] << 8) : 0;
        t->edidProductCodeId = m->edidlen >= 12 ? (uint16_t)(m->edid[10] | m->edid[11] << 8) : 0;
        t->connectorInstance = 0;
        wput(t->friendly, 64, m->name);
        wput(t->path, 128, m->path);
    } else if (h->type == 4) {
        /* \\?\PCI#VEN_10DE&DEV_2504...#{guid}: the adapter's device id with '#' for '\'. */
        char p[300];
        snprintf(p, sizeof p, "\\\\?\\%s#{5b45201d-f2f2-4f3b-85bb-30ff1f953599}", ads[m->adapter].id);
        for (char *c = p + 4; *c; c++) if (*c == '\\') *c = '#';
        wput(((ADAPTER_NAME *)h)->path, 128, p);
    } else END(50); /* ERROR_NOT_SUPPORTED */
    END(0);
}

API int32_t SetDisplayConfig(DWORD npaths, void *paths, DWORD nmodes, void *modes, DWORD flags)
{
    (void)npaths; (void)paths; (void)nmodes; (void)modes; (void)flags;
    return 0; /* every screen already has its own image on this machine */
}

API BOOL SetProcessDpiAwarenessContext(intptr_t value) { (void)value; return 1; }

/* ------------------------------------------------------------------ user32: modes */

typedef struct {
    WCHAR dmDeviceName[32];
    uint16_t dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
    DWORD dmFields;
    int32_t dmPositionX, dmPositionY;
    DWORD dmDisplayOrientation, dmDisplayFixedOutput;
    int16_t dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
    WCHAR dmFormName[32];
    uint16_t dmLogPixels;
    DWORD dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
    DWORD rest[8];
} DEVMODEW;

#define DM_POSITION 0x20u
#define DM_DISPLAYORIENTATION 0x80u
#define DM_BITSPERPEL 0x40000u
#define DM_PELSWIDTH 0x80000u
#define DM_PELSHEIGHT 0x100000u
#define DM_DISPLAYFREQUENCY 0x400000u

static void fill_devmode(DEVMODEW *dm, const Monitor *m, const Placement *p)
{
    dm->dmFields = DM_POSITION | DM_DISPLAYORIENTATION | DM_BITSPERPEL | DM_PELSWIDTH | DM_PELSHEIGHT | DM_DISPLAYFREQUENCY;
    dm->dmPositionX = p->x; dm->dmPositionY = p->y;
    dm->dmDisplayOrientation = (DWORD)(p->rot / 90);
    dm->dmBitsPerPel = 32;
    dm->dmPelsWidth = (DWORD)p->mode.w; dm->dmPelsHeight = (DWORD)p->mode.h;
    dm->dmDisplayFrequency = (DWORD)p->mode.hz;
    wput(dm->dmDeviceName, 32, m->gdi);
}

API BOOL EnumDisplaySettingsExW(const WCHAR *device, int32_t mode, DEVMODEW *dm, DWORD flags)
{
    (void)flags;
    char gdi[128];
    wget(gdi, sizeof gdi, device);
    BEGIN;
    int i = mon_of_gdi(gdi);
    if (i < 0) END(0);
    const Monitor *m = &mons[i];
    if (mode == -1) fill_devmode(dm, m, &m->cur);      /* ENUM_CURRENT_SETTINGS */
    else if (mode == -2) fill_devmode(dm, m, &m->reg); /* ENUM_REGISTRY_SETTINGS */
    else if (mode >= 0 && mode < m->nmodes) {
        Placement p = {m->modes[mode], 0, 0, 0, 0};
        fill_devmode(dm, m, &p);
        dm->dmFields &= ~(DM_POSITION | DM_DISPLAYORIENTATION);
    } else END(0);
    END(1);
}

static void apply_registry(int i)
{
    mons[i].cur = mons[i].reg;
    if (mons[i].cur.primary)
        for (int k = 0; k < nmons; k++) if (k != i) mons[k].cur.primary = mons[k].reg.primary = 0;
}

API int32_t ChangeDisplaySettingsExW(const WCHAR *device, DEVMODEW *dm, HANDLE hwnd, DWORD flags, void *lparam)
{
    (void)hwnd; (void)lparam;
    char gdi[128];
    BEGIN;
    if (!device) {
        /* No device: what the registry holds becomes the screen, for every monitor. */
        for (int i = 0; i < nmons; i++) if (mons[i].connected) apply_registry(i);
        save_state();
        END(0);
    }
    wget(gdi, sizeof gdi, device);
    int i = mon_of_gdi(gdi);
    if (i < 0) END(-5); /* DISP_CHANGE_BADPARAM */
    Monitor *m = &mons[i];
    if (!dm) { apply_registry(i); save_state(); END(0); }
    Placement p = m->cur;
    if (dm->dmFields & DM_PELSWIDTH) p.mode.w = (int)dm->dmPelsWidth;
    if (dm->dmFields & DM_PELSHEIGHT) p.mode.h = (int)dm->dmPelsHeight;
    if (dm->dmFields & DM_DISPLAYFREQUENCY) p.mode.hz = (int)dm->dmDisplayFrequency;
    if (dm->dmFields & DM_POSITION) { p.x = dm->dmPositionX; p.y = dm->dmPositionY; }
    if (dm->dmFields & DM_DISPLAYORIENTATION) p.rot = (int)(dm->dmDisplayOrientation % 4) * 90;
    if (!listed(m, p.mode.w, p.mode.h, p.mode.hz)) END(-2); /* DISP_CHANGE_BADMODE */
    if (flags & 0x2u) END(0);                              /* CDS_TEST */
    if (flags & 0x10u) p.primary = 1;                      /* CDS_SET_PRIMARY */
    if (flags & 0x1u) {                                    /* CDS_UPDATEREGISTRY */
        m->reg = p;
        if (p.primary) for (int k = 0; k < nmons; k++) if (k != i) mons[k].reg.primary = 0;
        if (!(flags & 0x10000000u)) apply_registry(i);     /* without CDS_NORESET it applies now */
    } else {
        m->cur = p;
        if (p.primary) for (int k = 0; k < nmons; k++) if (k != i) mons[k].cur.primary = 0;
    }
    save_state();
    END(0);
}

/* ------------------------------------------------------------------ user32: devices and monitors */

typedef struct { DWORD cb; WCHAR DeviceName[32], DeviceString[128]; DWORD StateFlags; WCHAR DeviceID[128], DeviceKey[128]; } DISPLAY_DEVICEW;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { DWORD cbSize; RECT rcMonitor, rcWork; DWORD dwFlags; WCHAR szDevice[32]; } MONITORINFOEXW;
typedef struct { int32_t x, y; } POINT;
typedef BOOL (*MonitorEnumProc)(HANDLE, HANDLE, RECT *, intptr_t);

API BOOL EnumDisplayDevicesW(const WCHAR *device, DWORD index, DISPLAY_DEVICEW *dd, DWORD flags)
{
    (void)flags;
    if (device) return 0; /* the monitors under an adapter are not asked for */
    BEGIN;
    DWORD k = 0;
    for (int i = 0; i < nmons; i++) {
        if (!mons[i].connected || k++ != index) continue;
        const Adapter *a = &ads[mons[i].adapter];
        char key[160];
        snprintf(key, sizeof key, "\\Registry\\Machine\\System\\CurrentControlSet\\Control\\Video\\{%08X-0000-0000-0000-000000000000}\\0000", mons[i].adapter + 1);
        wput(dd->DeviceName, 32, mons[i].gdi);
        wput(dd->DeviceString, 128, a->name);
        dd->StateFlags = 1u | (mons[i].cur.primary ? 4u : 0u); /* ATTACHED_TO_DESKTOP, PRIMARY_DEVICE */
        wput(dd->DeviceID, 128, a->id);
        wput(dd->DeviceKey, 128, key);
        END(1);
    }
    END(0);
}

API BOOL EnumDisplayMonitors(HANDLE hdc, RECT *clip, MonitorEnumProc proc, intptr_t data)
{
    (void)hdc; (void)clip;
    HANDLE handles[MAXM];
    RECT rects[MAXM];
    int n = 0;
    BEGIN;
    for (int i = 0; i < nmons; i++) {
        if (!mons[i].connected) continue;
        handles[n] = HMON(i);
        rect_of(&mons[i], &rects[n].left, &rects[n].top, &rects[n].right, &rects[n].bottom);
        n++;
    }
    pthread_mutex_unlock(&lock);
    /* The callback may call back in here, so it runs without the lock. */
    for (int k = 0; k < n; k++)
        if (!proc(handles[k], 0, &rects[k], data)) break;
    return 1;
}

API BOOL GetMonitorInfoW(HANDLE hmon, MONITORINFOEXW *mi)
{
    BEGIN;
    int i = mon_of_hmon(hmon);
    if (i < 0) END(0);
    rect_of(&mons[i], &mi->rcMonitor.left, &mi->rcMonitor.top, &mi->rcMonitor.right, &mi->rcMonitor.bottom);
    work_of(&mons[i], &mi->rcWork.left, &mi->rcWork.top, &mi->rcWork.right, &mi->rcWork.bottom);
    mi->dwFlags = mons[i].cur.primary ? 1u : 0u;
    if (mi->cbSize >= sizeof *mi) wput(mi->szDevice, 32, mons[i].gdi);
    END(1);
}

static HANDLE monitor_at(int x, int y, DWORD flags)
{
    int best = -1;
    long bestd = 0;
    for (int i = 0; i < nmons; i++) {
        if (!mons[i].connected) continue;
        int l, t, r, b;
        rect_of(&mons[i], &l, &t, &r, &b);
        long dx = x < l ? l - x : x >= r ? x - r + 1 : 0, dy = y < t ? t - y : y >= b ? y - b + 1 : 0;
        long d = dx * dx + dy * dy;
        if (best < 0 || d < bestd) { best = i; bestd = d; }
    }
    if (best < 0 || (bestd > 0 && flags == 0)) return 0; /* MONITOR_DEFAULTTONULL */
    return HMON(best);
}

API HANDLE MonitorFromPoint(POINT pt, DWORD flags)
{
    BEGIN;
    HANDLE h = monitor_at(pt.x, pt.y, flags);
    END(h);
}

API HANDLE MonitorFromWindow(HANDLE hwnd, DWORD flags)
{
    BEGIN;
    int w = win_of(hwnd);
    HANDLE h = w < 0 ? 0 : monitor_at((wins[w].l + wins[w].r) / 2, (wins[w].t + wins[w].b) / 2, flags);
    END(h);
}

API int32_t GetDpiForMonitor(HANDLE hmon, int type, DWORD *x, DWORD *y)
{
    (void)type;
    BEGIN;
    int i = mon_of_hmon(hmon);
    if (i < 0) END((int32_t)0x80070057); /* E_INVALIDARG */
    *x = *y = (DWORD)mons[i].dpi;
    END(0);
}

/* ------------------------------------------------------------------ user32 and dwmapi: windows */

typedef BOOL (*EnumWindowsProc)(HANDLE, intptr_t);
typedef struct { DWORD length, flags, showCmd; POINT ptMin, ptMax; RECT rcNormal; } WINDOWPLACEMENT;

API BOOL EnumWindows(EnumWindowsProc proc, intptr_t data)
{
    BEGIN;
    int n = nwins;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++)
        if (!proc(HWND(i), data)) break;
    return 1;
}

API BOOL IsWindowVisible(HANDLE h) { BEGIN; int w = win_of(h); END(w >= 0 && wins[w].state != HIDDEN); }
API HANDLE GetWindow(HANDLE h, DWORD cmd) { (void)h; (void)cmd; return 0; } /* no window here has an owner */
API BOOL IsIconic(HANDLE h) { BEGIN; int w = win_of(h); END(w >= 0 && wins[w].state == MINIMIZED); }
API BOOL IsZoomed(HANDLE h) { BEGIN; int w = win_of(h); END(w >= 0 && wins[w].state == MAXIMIZED); }

API intptr_t GetWindowLongPtrW(HANDLE h, int index)
{
    BEGIN;
    int w = win_of(h);
    if (w < 0) END(0);
    const Window *x = &wins[w];
    if (index == -20) END(0x100 | 0x40000);                        /* WS_EX_WINDOWEDGE | WS_EX_APPWINDOW */
    if (index != -16) END(0);
    intptr_t style = 0x00C00000 | 0x00080000 | 0x00020000;         /* WS_CAPTION | WS_SYSMENU | WS_MINIMIZEBOX */
    if (!x->fixed) style |= 0x00040000 | 0x00010000;               /* WS_THICKFRAME | WS_MAXIMIZEBOX */
    if (x->state != HIDDEN) style |= 0x10000000;                   /* WS_VISIBLE */
    if (x->state == MAXIMIZED) style |= 0x01000000;
    if (x->state == MINIMIZED) style |= 0x20000000;
    END(style);
}

API int32_t GetWindowLongW(HANDLE h, int index) { return (int32_t)GetWindowLongPtrW(h, index); }

static int text_out(WCHAR *buf, int cap, const char *s)
{
    if (cap <= 0) return 0;
    wput(buf, (size_t)cap, s);
    int n = 0;
    while (buf[n]) n++;
    return n;
}

API int GetWindowTextW(HANDLE h, WCHAR *buf, int cap) { BEGIN; int w = win_of(h); END(w < 0 ? 0 : text_out(buf, cap, wins[w].title)); }
API int GetClassNameW(HANDLE h, WCHAR *buf, int cap) { BEGIN; int w = win_of(h); END(w < 0 ? 0 : text_out(buf, cap, wins[w].cls)); }

API DWORD GetWindowThreadProcessId(HANDLE h, DWORD *pid)
{
    BEGIN;
    int w = win_of(h);
    if (pid) *pid = w < 0 ? 0 : PID(w);
    END(w < 0 ? 0 : PID(w) + 1);
}

API BOOL GetWindowRect(HANDLE h, RECT *r)
{
    BEGIN;
    int w = win_of(h);
    if (w < 0) END(0);
    *r = (RECT){wins[w].l, wins[w].t, wins[w].r, wins[w].b};
    END(1);
}

API BOOL GetWindowPlacement(HANDLE h, WINDOWPLACEMENT *p)
{
    BEGIN;
    int w = win_of(h);
    if (w < 0) END(0);
    p->flags = 0;
    p->showCmd = wins[w].state == MAXIMIZED ? 3 : wins[w].state == MINIMIZED ? 2 : wins[w].state == HIDDEN ? 0 : 1;
    p->rcNormal = (RECT){wins[w].nl, wins[w].nt, wins[w].nr, wins[w].nb};
    END(1);
}

static void fill_work(int w)
{
    /* A maximised window covers the work area of the monitor under its centre. */
    int i = mon_of_hmon(monitor_at((wins[w].l + wins[w].r) / 2, (wins[w].t + wins[w].b) / 2, 2));
    if (i >= 0) work_of(&mons[i], &wins[w].l, &wins[w].t, &wins[w].r, &wins[w].b);
}

API BOOL SetWindowPos(HANDLE h, HANDLE after, int x, int y, int cx, int cy, DWORD flags)
{
    (void)after;
    BEGIN;
    int w = win_of(h);
    if (w < 0) END(0);
    Window *o = &wins[w];
    if (!(flags & 0x2u)) { int dw = o->r - o->l, dh = o->b - o->t; o->l = x; o->t = y; o->r = x + dw; o->b = y + dh; } /* SWP_NOMOVE */
    if (!(flags & 0x1u)) { o->r = o->l + cx; o->b = o->t + cy; }                                                     /* SWP_NOSIZE */
    if (o->state == NORMAL) { o->nl = o->l; o->nt = o->t; o->nr = o->r; o->nb = o->b; }
    save_state();
    END(1);
}

API BOOL ShowWindow(HANDLE h, int cmd)
{
    BEGIN;
    int w = win_of(h);
    if (w < 0) END(0);
    Window *o = &wins[w];
    BOOL was = o->state != HIDDEN;
    if (cmd == 0) o->state = HIDDEN;
    else if (cmd == 3) { if (o->state == NORMAL) { o->nl = o->l; o->nt = o->t; o->nr = o->r; o->nb = o->b; } o->state = MAXIMIZED; fill_work(w); }
    else if (cmd == 2 || cmd == 6 || cmd == 7) o->state = MINIMIZED;
    else if (cmd == 1 || cmd == 9) {
        if (o->state != NORMAL) { o->l = o->nl; o->t = o->nt; o->r = o->nr; o->b = o->nb; }
        o->state = NORMAL;
    } else if (o->state == HIDDEN) o->state = NORMAL;
    save_state();
    END(was);
}

API int32_t DwmGetWindowAttribute(HANDLE h, DWORD attr, void *out, DWORD size)
{
    BEGIN;
    int w = win_of(h);
    if (w < 0) END((int32_t)0x80070006); /* E_HANDLE */
    if (attr == 14 && size >= 4) { *(int32_t *)out = 0; END(0); } /* DWMWA_CLOAKED */
    if (attr == 9 && size >= sizeof(RECT)) {                      /* DWMWA_EXTENDED_FRAME_BOUNDS */
        /* A normal Windows 10/11 window has 7 invisible pixels of border left, right and below. */
        int b = wins[w].state == NORMAL ? 7 : 0;
        *(RECT *)out = (RECT){wins[w].l + b, wins[w].t, wins[w].r - b, wins[w].b - b};
        END(0);
    }
    END((int32_t)0x80070057);
}

API int32_t DwmSetWindowAttribute(HANDLE h, DWORD attr, const void *value, DWORD size) { (void)h; (void)attr; (void)value; (void)size; return 0; }

/* ------------------------------------------------------------------ kernel32 */

API HANDLE OpenProcess(DWORD access, BOOL inherit, DWORD pid)
{
    (void)access; (void)inherit;
    BEGIN;
    for (int i = 0; i < nwins; i++)
        if (PID(i) == pid) END(HPROC(i));
    END(0);
}

API BOOL QueryFullProcessImageNameW(HANDLE h, DWORD flags, WCHAR *buf, int32_t *size)
{
    (void)flags;
    BEGIN;
    int i = (int)(h - 0x4000);
    if (i < 0 || i >= nwins || *size <= (int32_t)strlen(wins[i].exe)) END(0);
    *size = text_out(buf, *size, wins[i].exe);
    END(1);
}

API BOOL CloseHandle(HANDLE h) { return h != 0; }

API BOOL GetNamedPipeServerProcessId(intptr_t pipe, DWORD *pid)
{
    /* Mono's named pipes are Unix sockets: the peer's credentials name the server process. */
    struct ucred cred;
    socklen_t len = sizeof cred;
    if (getsockopt((int)pipe, SOL_SOCKET, SO_PEERCRED, &cred, &len) != 0) return 0;
    *pid = (DWORD)cred.pid;
    return 1;
}

typedef struct { DWORD dwLength, dwMemoryLoad; uint64_t total, avail, totalPage, availPage, totalVirtual, availVirtual, availExtended; } MEMORYSTATUSEX;

API BOOL GlobalMemoryStatusEx(MEMORYSTATUSEX *m)
{
    struct sysinfo si;
    if (sysinfo(&si) != 0) return 0;
    m->total = (uint64_t)si.totalram * si.mem_unit;
    m->avail = (uint64_t)si.freeram * si.mem_unit;
    m->dwMemoryLoad = m->total ? (DWORD)(100 - m->avail * 100 / m->total) : 0;
    return 1;
}

/* No vendor library (NVAPI, ADL, IGCL) exists on the simulated machine. */
API HANDLE LoadLibraryW(const WCHAR *name) { (void)name; return 0; }
API BOOL FreeLibrary(HANDLE h) { (void)h; return 0; }

/* ------------------------------------------------------------------ dxva2: DDC/CI */

typedef struct { HANDLE handle; WCHAR description[128]; } PHYSICAL_MONITOR;

static int mon_of_phys(HANDLE h) { int i = (int)(h - 0x3000); return valid(i) ? i : -1; }

static Vcp *vcp_of(int i, unsigned char code)
{
    for (int v = 0; v < mons[i].nvcp; v++)
        if (mons[i].vcp[v].code == code) return &mons[i].vcp[v];
    return NULL;
}

API BOOL GetNumberOfPhysicalMonitorsFromHMONITOR(HANDLE hmon, DWORD *count)
{
    BEGIN;
    int i = mon_of_hmon(hmon);
    if (i < 0) END(0);
    *count = 1;
    END(1);
}

API BOOL GetPhysicalMonitorsFromHMONITOR(HANDLE hmon, DWORD count, PHYSICAL_MONITOR *out)
{
    BEGIN;
    int i = mon_of_hmon(hmon);
    if (i < 0 || count < 1) END(0);
    out[0].handle = HPHYS(i);
    wput(out[0].description, 128, mons[i].name);
    END(1);
}

API BOOL DestroyPhysicalMonitors(DWORD count, PHYSICAL_MONITOR *arr) { (void)count; (void)arr; return 1; }

API BOOL GetVCPFeatureAndVCPFeatureReply(HANDLE h, unsigned char code, DWORD *type, DWORD *cur, DWORD *max)
{
    BEGIN;
    int i = mon_of_phys(h);
    Vcp *v = i < 0 ? NULL : vcp_of(i, code);
    if (!v) END(0); /* the monitor does not declare this code */
    if (type) *type = 0;
    *cur = (DWORD)v->cur;
    *max = (DWORD)v->max;
    END(1);
}

API BOOL SetVCPFeature(HANDLE h, unsigned char code, DWORD value)
{
    BEGIN;
    int i = mon_of_phys(h);
    Vcp *v = i < 0 ? NULL : vcp_of(i, code);
    if (!v) END(0);
    v->cur = (int)value;
    save_state();
    END(1);
}

API BOOL GetCapabilitiesStringLength(HANDLE h, DWORD *len)
{
    BEGIN;
    int i = mon_of_phys(h);
    if (i < 0 || !mons[i].caps[0]) END(0);
    *len = (DWORD)strlen(mons[i].caps) + 1;
    END(1);
}

API BOOL CapabilitiesRequestAndCapabilitiesReply(HANDLE h, char *buf, DWORD len)
{
    BEGIN;
    int i = mon_of_phys(h);
    if (i < 0 || !mons[i].caps[0] || len < strlen(mons[i].caps) + 1) END(0);
    strcpy(buf, mons[i].caps);
    END(1);
}

/* ------------------------------------------------------------------ gdi32: vertical blank */

typedef struct { WCHAR DeviceName[32]; DWORD hAdapter; LUID AdapterLuid; DWORD VidPnSourceId; } OPEN_FROM_GDI;
typedef struct { DWORD hAdapter, hDevice, VidPnSourceId; } WAIT_VBLANK;

API int32_t D3DKMTOpenAdapterFromGdiDisplayName(OPEN_FROM_GDI *p)
{
    char gdi[128];
    wget(gdi, sizeof gdi, p->DeviceName);
    BEGIN;
    int i = mon_of_gdi(gdi);
    if (i < 0) END((int32_t)0xC000000D); /* STATUS_INVALID_PARAMETER */
    p->hAdapter = (DWORD)(i + 1);
    p->AdapterLuid = (LUID){(DWORD)(mons[i].adapter + 1), 0};
    p->VidPnSourceId = (DWORD)i;
    END(0);
}

API int32_t D3DKMTWaitForVerticalBlankEvent(const WAIT_VBLANK *p)
{
    BEGIN;
    int i = (int)p->hAdapter - 1;
    if (!valid(i) || mons[i].cur.mode.hz <= 0) END((int32_t)0xC01E0006); /* the screen went away */
    long long period = 1000000000LL / mons[i].cur.mode.hz;
    pthread_mutex_unlock(&lock);
    /* Blanks fall on whole periods of the monotonic clock, so every waiter wakes at the same one. */
    struct timespec now, until;
    clock_gettime(CLOCK_MONOTONIC, &now);
    long long t = (now.tv_sec * 1000000000LL + now.tv_nsec) / period * period + period;
    until.tv_sec = (time_t)(t / 1000000000LL);
    until.tv_nsec = (long)(t % 1000000000LL);
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &until, NULL) == EINTR) {}
    return 0;
}

API int32_t D3DKMTCloseAdapter(const DWORD *p) { (void)p; return 0; }

/* ------------------------------------------------------------------ setupapi: display driver restart */

API HANDLE SetupDiGetClassDevs(const void *guid, const void *enumerator, HANDLE hwnd, DWORD flags)
{
    (void)guid; (void)enumerator; (void)hwnd; (void)flags;
    return 0x5000;
}

API BOOL SetupDiEnumDeviceInfo(HANDLE set, DWORD index, void *data)
{
    (void)set; (void)data;
    BEGIN;
    END(index < (DWORD)nads);
}

API BOOL SetupDiSetClassInstallParams(HANDLE set, void *data, void *params, DWORD size) { (void)set; (void)data; (void)params; (void)size; return 1; }
API BOOL SetupDiSetClassInstallParamsW(HANDLE set, void *data, void *params, DWORD size) { return SetupDiSetClassInstallParams(set, data, params, size); }
API BOOL SetupDiCallClassInstaller(DWORD function, HANDLE set, void *data) { (void)function; (void)set; (void)data; return 1; }

API BOOL SetupDiGetDeviceInstallParamsW(HANDLE set, void *data, DWORD *params)
{
    (void)set; (void)data;
    params[1] = 0; /* Flags: the restart needs no reboot */
    return 1;
}

API BOOL SetupDiDestroyDeviceInfoList(HANDLE set) { (void)set; return 1; }
