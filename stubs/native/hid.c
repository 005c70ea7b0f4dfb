/*
 * Stand-in for hid.dll and kernel32's CreateFileW as BlueBat's HID code calls them (Windows supplies
 * them). The collections are the hid lines of the device data file (see devfile.h), keyed by the
 * interface path that the cfgmgr32 stand-in lists, the ids taken from its VID_/PID_ parts:
 *   hid <path> | Product=… | UsagePage=0xFF02 | Usage=2 | Input=20 | Output=20 | Feature=0 | Battery=NN | Charging=1 | Asleep=1
 * CreateFileW opens a pseudo-terminal for each handle and has Mono open its slave side (corlib's
 * MonoIO.Open, through Mono's embedding API), so the handle is one Mono's FileStream accepts; the
 * slave is raw and its reads end after 100 ms with nothing, which is how a read times out. A thread
 * on the master side plays the device, with the values the line had when the handle was opened:
 * - an Aula receiver (any vendor but Razer) answers output report 0x13 with a good checksum with
 *   report 0x13, the request's first four bytes, the command's top bit set, and its checksum in the
 *   last byte; command 0x4A carries the level in byte 5 and 0x10 in byte 6 when charging, command
 *   0x05 the vendor and product ids; an asleep keyboard leaves the battery payload all zeros.
 * - a Razer dongle (vendor 0x1532) answers HidD_GetInputReport for status report 0x05: byte 1 is 1
 *   while the headset is on (not Asleep), byte 2 the level, bit 0 of byte 3 charging.
 * Neither declares feature reports.
 */
#define _GNU_SOURCE
#include <strings.h>
#include <fcntl.h>
#include <pthread.h>
#include <termios.h>
#include <unistd.h>
#include "devfile.h"

/* Mono's embedding API, exported by the mono executable that loads this library. */
void *mono_get_corlib(void), *mono_domain_get(void), *mono_object_unbox(void *obj);
void *mono_class_from_name(void *image, const char *space, const char *name);
void *mono_method_desc_new(const char *desc, int with_namespace);
void *mono_method_desc_search_in_class(void *desc, void *klass);
void *mono_string_new(void *domain, const char *text);
void *mono_runtime_invoke(void *method, void *obj, void **args, void **exc);

enum { RAZER = 0x1532, AULA_REPORT = 0x13, AULA_BATTERY = 0x4A, AULA_INFO = 0x05, RAZER_STATUS = 0x05 };

typedef struct { intptr_t handle; int master; unsigned vid, pid; entry_t e; } sim_t;
static sim_t sims[64];
static int next_sim;
static entry_t lines[64];

static unsigned num(const entry_t *e, const char *name)
{
    char v[32];
    return prop(e, name, v, sizeof v) ? (unsigned)strtoul(v, NULL, 0) : 0;
}

static unsigned id_part(const char *path, const char *key)
{
    const char *p = strcasestr(path, key);
    return p ? (unsigned)strtoul(p + strlen(key), NULL, 16) : 0;
}

static sim_t *find(intptr_t h)
{
    for (int i = 0; i < 64; i++) if (sims[i].handle == h && h) return &sims[i];
    return NULL;
}

/* A handle of Mono's own for the file at path (FileMode.Open, ReadWrite, share ReadWrite), or -1. */
static intptr_t mono_open(const char *path)
{
    static void *open;
    if (!open) open = mono_method_desc_search_in_class(mono_method_desc_new("System.IO.MonoIO:Open(string,"
        "System.IO.FileMode,System.IO.FileAccess,System.IO.FileShare,System.IO.FileOptions,System.IO.MonoIOError&)", 1),
        mono_class_from_name(mono_get_corlib(), "System.IO", "MonoIO"));
    int mode = 3, access = 3, share = 3, options = 0, error = 0;
    void *args[] = { mono_string_new(mono_domain_get(), path), &mode, &access, &share, &options, &error };
    return *(intptr_t *)mono_object_unbox(mono_runtime_invoke(open, NULL, args, NULL));
}

static uint8_t sum(const uint8_t *r)
{
    unsigned s = 0;
    for (int i = 0; i < 19; i++) s += r[i];
    return (uint8_t)s;
}

/* The Aula receiver's answer to one output report into rep; 0 when it does not answer. */
static int aula_reply(const sim_t *s, const uint8_t *req, uint8_t *rep)
{
    unsigned in = num(&s->e, "Input"), out = num(&s->e, "Output");
    if (s->vid == RAZER || in < 20 || in > 64 || out < 20 || req[0] != AULA_REPORT || req[19] != sum(req)) return 0;
    memset(rep, 0, in);
    memcpy(rep, req, 4);
    rep[1] |= 0x80;
    if (req[1] == AULA_BATTERY && !num(&s->e, "Asleep")) {
        rep[5] = (uint8_t)num(&s->e, "Battery");
        rep[6] = num(&s->e, "Charging") ? 0x10 : 0;
    } else if (req[1] == AULA_INFO) {
        rep[4] = s->vid & 0xFF; rep[5] = s->vid >> 8; rep[6] = s->pid & 0xFF; rep[7] = s->pid >> 8;
    }
    rep[19] = sum(rep);
    return (int)in;
}

/* The device side of one handle: collects output reports and writes the answers, until the handle
   is closed (the master's read then fails). */
static void *serve(void *arg)
{
    sim_t s = *(sim_t *)arg;
    free(arg);
    unsigned len = num(&s.e, "Output");
    if (!len || len > 64) len = 1;
    uint8_t req[64], rep[64];
    unsigned got = 0;
    ssize_t n;
    while ((n = read(s.master, req + got, len - got)) > 0) {
        if ((got += (unsigned)n) < len) continue;
        got = 0;
        int r = aula_reply(&s, req, rep);
        if (r && write(s.master, rep, (size_t)r) != r) break;
    }
    close(s.master);
    return NULL;
}

intptr_t CreateFileW(const wchar16 *name, unsigned access, unsigned share, void *security,
                     unsigned creation, unsigned flags, void *template_file)
{
    (void)access; (void)share; (void)security; (void)creation; (void)flags; (void)template_file;
    char path[256]; narrow(name, path, sizeof path);
    int count = load("hid", lines, 64), i = 0;
    while (i < count && strcasecmp(lines[i].id, path)) i++;
    if (i == count) return -1;

    int m = posix_openpt(O_RDWR | O_NOCTTY);
    struct termios t;
    if (m < 0 || grantpt(m) || unlockpt(m) || tcgetattr(m, &t)) { if (m >= 0) close(m); return -1; }
    cfmakeraw(&t);
    t.c_cc[VMIN] = 0; t.c_cc[VTIME] = 1;
    intptr_t h = tcsetattr(m, TCSANOW, &t) ? -1 : mono_open(ptsname(m));
    if (h == -1) { close(m); return -1; }

    sim_t *s = find(h);
    if (!s) { s = &sims[next_sim]; next_sim = (next_sim + 1) % 64; }
    *s = (sim_t){ h, m, id_part(path, "vid_"), id_part(path, "pid_"), lines[i] };
    sim_t *copy = malloc(sizeof *copy);
    *copy = *s;
    pthread_t thread;
    pthread_create(&thread, NULL, serve, copy);
    pthread_detach(thread);
    return h;
}

void HidD_GetHidGuid(uint8_t guid[16])
{
    static const uint8_t hid[16] = { 0xb2, 0x55, 0x1e, 0x4d, 0x6f, 0xf1, 0xcf, 0x11,
                                     0x88, 0xcb, 0x00, 0x11, 0x11, 0x00, 0x00, 0x30 };
    memcpy(guid, hid, 16);
}

typedef struct { int32_t size; uint16_t vid, pid, version; } attributes_t;

uint8_t HidD_GetAttributes(intptr_t h, attributes_t *a)
{
    sim_t *s = find(h);
    if (!s) return 0;
    a->vid = (uint16_t)s->vid; a->pid = (uint16_t)s->pid; a->version = (uint16_t)num(&s->e, "Version");
    return 1;
}

/* The preparsed data is the collection's HIDP_CAPS itself (32 ushorts). */
uint8_t HidD_GetPreparsedData(intptr_t h, uint16_t **data)
{
    sim_t *s = find(h);
    if (!s) return 0;
    *data = calloc(32, sizeof(uint16_t));
    const char *names[] = { "Usage", "UsagePage", "Input", "Output", "Feature" };
    for (int i = 0; i < 5; i++) (*data)[i] = (uint16_t)num(&s->e, names[i]);
    return 1;
}

uint8_t HidD_FreePreparsedData(uint16_t *data) { free(data); return 1; }

int HidP_GetCaps(const uint16_t *data, uint16_t *caps)
{
    memcpy(caps, data, 32 * sizeof(uint16_t));
    return 0x00110000;
}

uint8_t HidD_GetProductString(intptr_t h, uint8_t *buf, unsigned len)
{
    sim_t *s = find(h);
    char v[128];
    if (!s || !prop(&s->e, "Product", v, sizeof v) || (strlen(v) + 1) * 2 > len) return 0;
    for (size_t i = 0; i <= strlen(v); i++) { buf[2 * i] = (uint8_t)v[i]; buf[2 * i + 1] = 0; }
    return 1;
}

uint8_t HidD_GetInputReport(intptr_t h, uint8_t *buf, unsigned len)
{
    sim_t *s = find(h);
    if (!s || s->vid != RAZER || buf[0] != RAZER_STATUS || len < 4) return 0;
    memset(buf + 1, 0, len - 1);
    buf[1] = !num(&s->e, "Asleep");
    buf[2] = (uint8_t)num(&s->e, "Battery");
    buf[3] = num(&s->e, "Charging") ? 1 : 0;
    return 1;
}

uint8_t HidD_GetFeature(intptr_t h, uint8_t *buf, unsigned len)
{
    (void)h; (void)buf; (void)len;
    return 0;
}

/* Mono's file handle is the descriptor, so queued input is dropped from the slave's queue. */
uint8_t HidD_FlushQueue(intptr_t h) { return find(h) && !tcflush((int)h, TCIFLUSH); }
