/*
 * Stand-in for the cfgmgr32 device-node and device-interface calls BlueBat makes (Windows supplies
 * them). Nodes and HID interfaces come from the device data file named by BLUEBAT_DEVICES (read
 * through devfile.h), reread whenever a list is asked for, one per line:
 *   node <instance id> | FriendlyName=… | DeviceDesc=… | ContainerCategory=a,b | ClassOfDevice=0x240404 | Battery=85 | Present=0
 *   hid <interface path ending in the class GUID> | … (the properties the hid stand-in reads)
 * Lines starting with anything else (comments, other stand-ins' lines) are skipped here.
 */
#define _GNU_SOURCE
#include <strings.h>
#include "devfile.h"

enum { CR_SUCCESS = 0, CR_NO_SUCH_DEVNODE = 0x0D, CR_BUFFER_SMALL = 0x1A, CR_NO_SUCH_VALUE = 0x25 };

static entry_t nodes[256], hids[64];
static int node_count, hid_count;

static int matches(const entry_t *n, const char *filter)
{
    size_t len = strlen(filter);
    return !strncasecmp(n->id, filter, len) && n->id[len] == '\\';
}

/* An interface path ends in its class GUID, as "{4d1e55b2-f16f-11cf-88cb-001111000030}". */
static int in_class(const entry_t *n, const char *guid) { return strcasestr(n->id, guid) != NULL; }

/* Writes the ids that keep accepts, each NUL-terminated, and a closing NUL; with no buffer it only
   counts the characters into *len. */
static unsigned put_list(const entry_t *e, int count, int (*keep)(const entry_t *, const char *),
                         const char *arg, wchar16 *buf, unsigned *len)
{
    unsigned at = 0;
    for (int i = 0; i < count; i++) {
        if (!keep(&e[i], arg)) continue;
        for (const char *c = e[i].id;; c++) {
            if (buf && at >= *len) return CR_BUFFER_SMALL;
            if (buf) buf[at] = (unsigned char)*c;
            at++;
            if (!*c) break;
        }
    }
    if (buf && at >= *len) return CR_BUFFER_SMALL;
    if (buf) buf[at] = 0; else *len = at + 1;
    return CR_SUCCESS;
}

unsigned CM_Get_Device_ID_List_SizeW(unsigned *len, const wchar16 *filter, unsigned flags)
{
    (void)flags;
    char f[256]; narrow(filter, f, sizeof f);
    node_count = load("node", nodes, 256);
    return put_list(nodes, node_count, matches, f, NULL, len);
}

unsigned CM_Get_Device_ID_ListW(const wchar16 *filter, wchar16 *buf, unsigned len, unsigned flags)
{
    (void)flags;
    char f[256]; narrow(filter, f, sizeof f);
    return put_list(nodes, node_count, matches, f, buf, &len);
}

typedef struct { uint32_t d1; uint16_t d2, d3; uint8_t d4[8]; } guid_t;

static void guid_text(const guid_t *g, char *out)
{
    sprintf(out, "{%08x-%04x-%04x-%02x%02x-%02x%02x%02x%02x%02x%02x}", g->d1, g->d2, g->d3,
            g->d4[0], g->d4[1], g->d4[2], g->d4[3], g->d4[4], g->d4[5], g->d4[6], g->d4[7]);
}

/* The HID interfaces are the hid lines of the data file; BlueBat asks for all devices (no id). */
unsigned CM_Get_Device_Interface_List_SizeW(unsigned *len, const guid_t *cls, const wchar16 *id, unsigned flags)
{
    (void)id; (void)flags;
    char g[40]; guid_text(cls, g);
    hid_count = load("hid", hids, 64);
    return put_list(hids, hid_count, in_class, g, NULL, len);
}

unsigned CM_Get_Device_Interface_ListW(const guid_t *cls, const wchar16 *id, wchar16 *buf, unsigned len, unsigned flags)
{
    (void)id; (void)flags;
    char g[40]; guid_text(cls, g);
    return put_list(hids, hid_count, in_class, g, buf, &len);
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
    const entry_t *n = &nodes[devinst - 1];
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
