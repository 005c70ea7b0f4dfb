/*
 * The device data file reader that the native stand-ins share (each includes it). BLUEBAT_DEVICES
 * names the file; each line is "<kind> <id> | name=value | ...", read afresh on every load. Lines of
 * other kinds (comments, other stand-ins' lines) are skipped, and so is an entry with Present=0.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <stdint.h>

typedef uint16_t wchar16;
typedef struct { char id[256]; char props[1024]; } entry_t;

static void trim(char *s)
{
    char *b = s; while (*b == ' ' || *b == '\t') b++;
    memmove(s, b, strlen(b) + 1);
    size_t n = strlen(s); while (n && (s[n - 1] == ' ' || s[n - 1] == '\t' || s[n - 1] == '\r' || s[n - 1] == '\n')) s[--n] = 0;
}

/* Fills out with the present entries of one kind ("node", "hid"); returns how many. */
static int load(const char *kind, entry_t *out, int max)
{
    int count = 0;
    size_t klen = strlen(kind);
    const char *path = getenv("BLUEBAT_DEVICES");
    FILE *f = path ? fopen(path, "r") : NULL;
    if (!f) return 0;
    char line[1400];
    while (fgets(line, sizeof line, f) && count < max) {
        if (strncmp(line, kind, klen) || line[klen] != ' ') continue;
        char *bar = strchr(line, '|');
        entry_t *e = &out[count];
        e->props[0] = 0;
        if (bar) { *bar = 0; snprintf(e->props, sizeof e->props, "|%s", bar + 1); }
        snprintf(e->id, sizeof e->id, "%s", line + klen + 1);
        trim(e->id);
        if (!strstr(e->props, "Present=0")) count++;
    }
    fclose(f);
    return count;
}

/* The value of "name=" in an entry's properties, trimmed, or 0 when absent. */
static int prop(const entry_t *e, const char *name, char *out, size_t max)
{
    char key[64]; snprintf(key, sizeof key, "|%s=", name);
    char spaced[64]; snprintf(spaced, sizeof spaced, "| %s=", name);
    const char *p = strstr(e->props, key), *v;
    if (p) v = p + strlen(key); else if ((p = strstr(e->props, spaced))) v = p + strlen(spaced); else return 0;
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
