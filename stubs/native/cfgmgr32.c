/*
 * Stand-in for the cfgmgr32 device-node calls BlueBat makes (Windows supplies them). Nodes come from
 * the device data file named by BLUEBAT_DEVICES, reread whenever a list of ids is asked for, one
 * node per line:
 *   node <instance id> | FriendlyName=… | DeviceDesc=… | ContainerCategory=a,b | ClassOfDevice=0x240404 | Battery=85 | Present=0
 * Lines starting with anything else (comments, other stand-ins' lines) are skipped here.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>
#include <stdint.h>

typedef uint16_t wchar16;
enum { CR_SUCCESS = 0, CR_NO_SUCH_DEVNODE = 0x0D, CR_BUFFER_SMALL = 0x1A, CR_NO_SUCH_VALUE = 0x25 };

typedef struct { char id[256]; char props[1024]; } node_t;
static node_t nodes[256];
static int node_count;

static void trim(char *s)
{
    char *b = s; while (*b == ' ' || *b == '\t') b++;
    memmove(s, b, strlen(b) + 1);
    size_t n = strlen(s); while (n && (s[n - 1] == ' ' || s[n - 1] == '\t' || s[n - 1] == '\r' || s[n - 1] == '\n')) s[--n] = 0;
}

static void load(void)
{
    node_count = 0;
    const char *path = getenv("BLUEBAT_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return;
    char line[1400];
    while (fgets(line, sizeof line, f) && node_count < 256) {
        if (strncmp(line, "node ", 5)) continue;
        char *bar = strchr(line, '|');
        node_t *n = &nodes[node_count];
        n->props[0] = 0;
        if (bar) { *bar = 0; snprintf(n->props, sizeof n->props, "|%s", bar + 1); }
        snprintf(n->id, sizeof n->id, "%s", line + 5);
        trim(n->id);
        if (!strstr(n->props, "Present=0")) node_count++;
    }
    fclose(f);
}

/* The value of "name=" in a node's properties, trimmed, or 0 when absent. */
static int prop(const node_t *n, const char *name, char *out, size_t max)
{
    char key[64]; snprintf(key, sizeof key, "|%s=", name);
    char spaced[64]; snprintf(spaced, sizeof spaced, "| %s=", name);
    const char *p = strstr(n->props, key), *v;
    if (p) v = p + strlen(key); else if ((p = strstr(n->props, spaced))) v = p + strlen(spaced); else return 0;
    size_t len = strcspn(v, "|");
    if (len >= max) len = max - 1;
    memcpy(out, v, len); out[len] = 0; trim(out);
    return 1;
}

static void narrow(const wchar16 *w, char *out, size_t max)
{
    size_t i = 0; for (; w && w[i] && i < max - 1; i++) out[i] = (char)w[i];
    out[i] = 0;
}

static int matches(const node_t *n, const char *filter)
{
    size_t len = strlen(filter);
    return !strncasecmp(n->id, filter, len) && n->id[len] == '\\';
}

unsigned CM_Get_Device_ID_List_SizeW(unsigned *len, const wchar16 *filter, unsigned flags)
{
    (void)flags;
    char f[256]; narrow(filter, f, sizeof f);
    load();
    *len = 1;
    for (int i = 0; i < node_count; i++) if (matches(&nodes[i], f)) *len += strlen(nodes[i].id) + 1;
    return CR_SUCCESS;
}

unsigned CM_Get_Device_ID_ListW(const wchar16 *filter, wchar16 *buf, unsigned len, unsigned flags)
{
    (void)flags;
    char f[256]; narrow(filter, f, sizeof f);
    unsigned at = 0;
    for (int i = 0; i < node_count; i++) {
        if (!matches(&nodes[i], f)) continue;
        size_t l = strlen(nodes[i].id);
        if (at + l + 2 > len) return CR_BUFFER_SMALL;
        for (size_t c = 0; c <= l; c++) buf[at++] = (unsigned char)nodes[i].id[c];
    }
    if (at + 1 > len) return CR_BUFFER_SMALL;
    buf[at] = 0;
    return CR_SUCCESS;
}

unsigned CM_Locate_DevNodeW(unsigned *devinst, const wchar16 *id, unsigned flags)
{
    (void)flags;
    char s[256]; narrow(id, s, sizeof s);
    for (int i = 0; i < node_count; i++)
        if (!strcasecmp(nodes[i].id, s)) { *devinst = i + 1; return CR_SUCCESS; }
    return CR_NO_SUCH_DEVNODE;
}

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; uint32_t pid; } devpropkey_t;

unsigned CM_Get_DevNode_PropertyW(unsigned devinst, const devpropkey_t *key, unsigned *type,
                                  uint8_t *buf, unsigned *size, unsigned flags)
{
    (void)flags;
    if (devinst < 1 || (int)devinst > node_count) return CR_NO_SUCH_DEVNODE;
    const node_t *n = &nodes[devinst - 1];
    const char *name = NULL;
    if (key->d1 == 0xa45c254e && key->pid == 2) name = "DeviceDesc";
    else if (key->d1 == 0xa45c254e && key->pid == 14) name = "FriendlyName";
    else if (key->d1 == 0x78c34fc8 && key->pid == 90) name = "ContainerCategory";
    else if (key->d1 == 0x2bd67d8b && key->pid == 10) name = "ClassOfDevice";
    else if (key->d1 == 0x104ea319 && key->pid == 2) name = "Battery";
    char v[512];
    if (!name || !prop(n, name, v, sizeof v)) return CR_NO_SUCH_VALUE;

    uint8_t out[1100]; unsigned need = 0;
    if (!strcmp(name, "ClassOfDevice")) {
        uint32_t cod = (uint32_t)strtoul(v, NULL, 0); memcpy(out, &cod, 4); need = 4; *type = 0x7;
    } else if (!strcmp(name, "Battery")) {
        out[0] = (uint8_t)strtoul(v, NULL, 0); need = 1; *type = 0x3;
    } else {
        int list = !strcmp(name, "ContainerCategory");
        size_t l = strlen(v);
        for (size_t c = 0; c < l; c++) { uint16_t ch = (list && v[c] == ',') ? 0 : (unsigned char)v[c]; memcpy(out + need, &ch, 2); need += 2; }
        uint16_t zero = 0; memcpy(out + need, &zero, 2); need += 2;
        if (list) { memcpy(out + need, &zero, 2); need += 2; }
        *type = list ? 0x2012 : 0x12;
    }
    if (!buf || *size < need) { *size = need; return CR_BUFFER_SMALL; }
    memcpy(buf, out, need); *size = need;
    return CR_SUCCESS;
}
