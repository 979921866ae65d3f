/* Stand-in for the Win32 functions the programs import from kernel32 and user32, used because
 * those Windows system libraries do not exist on Linux. Built by kernel32.targets into each
 * program's output folder under the library names .NET probes for.
 * - GetPrivateProfileString / WritePrivateProfileString: real INI file reading and writing
 *   (sections and keys case-insensitive, '\' in paths read as a directory separator).
 * - GetConsoleWindow: no console window here, returns NULL. ShowWindow: returns 0.
 * - GetSystemPowerStatus: reports mains power and no battery. */
#include <ctype.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <strings.h>

typedef struct { char **items; int count; } Lines;

static char *fix_path(const char *path)
{
    char *p = strdup(path);
    for (char *c = p; *c; c++) if (*c == '\\') *c = '/';
    return p;
}

static void read_lines(const char *path, Lines *lines)
{
    lines->items = NULL; lines->count = 0;
    FILE *f = fopen(path, "rb");
    if (!f) return;
    char *line = NULL; size_t cap = 0; ssize_t n;
    while ((n = getline(&line, &cap, f)) >= 0) {
        while (n > 0 && (line[n - 1] == '\n' || line[n - 1] == '\r')) line[--n] = 0;
        lines->items = realloc(lines->items, sizeof(char *) * (lines->count + 1));
        lines->items[lines->count++] = strdup(line);
    }
    free(line);
    fclose(f);
}

static void free_lines(Lines *lines)
{
    for (int i = 0; i < lines->count; i++) free(lines->items[i]);
    free(lines->items);
}

/* Returns start and length of s with surrounding blanks removed. */
static const char *trim(const char *s, size_t len, size_t *out_len)
{
    while (len > 0 && isspace((unsigned char)*s)) { s++; len--; }
    while (len > 0 && isspace((unsigned char)s[len - 1])) len--;
    *out_len = len;
    return s;
}

static int is_section(const char *line, const char *section)
{
    size_t len; const char *t = trim(line, strlen(line), &len);
    if (len < 2 || t[0] != '[') return -1;                 /* not a section header */
    const char *end = memchr(t, ']', len);
    if (!end) return -1;
    size_t nlen; const char *name = trim(t + 1, end - t - 1, &nlen);
    return section && nlen == strlen(section) && strncasecmp(name, section, nlen) == 0;
}

/* If line is "key=value" for the given key, returns the text after '='; else NULL. */
static const char *key_value(const char *line, const char *key)
{
    const char *eq = strchr(line, '=');
    if (!eq) return NULL;
    size_t klen; const char *k = trim(line, eq - line, &klen);
    if (klen == 0 || k[0] == ';') return NULL;
    return (klen == strlen(key) && strncasecmp(k, key, klen) == 0) ? eq + 1 : NULL;
}

static int copy_out(const char *s, size_t len, char *buf, uint32_t size)
{
    if (!buf || size == 0) return 0;
    if (len > size - 1) len = size - 1;
    memcpy(buf, s, len);
    buf[len] = 0;
    return (int)len;
}

uint32_t GetPrivateProfileString(const char *section, const char *key, const char *def,
                                 char *buf, uint32_t size, const char *file)
{
    if (!def) def = "";
    size_t dlen; const char *d = trim(def, strlen(def), &dlen);
    if (!section || !key || !file) return copy_out(d, dlen, buf, size);
    char *path = fix_path(file);
    Lines lines; read_lines(path, &lines); free(path);
    int in = 0, result = -1;
    for (int i = 0; i < lines.count && result < 0; i++) {
        int s = is_section(lines.items[i], section);
        if (s >= 0) { in = s; continue; }
        const char *v = in ? key_value(lines.items[i], key) : NULL;
        if (!v) continue;
        size_t vlen; const char *t = trim(v, strlen(v), &vlen);
        if (vlen >= 2 && (t[0] == '"' || t[0] == '\'') && t[vlen - 1] == t[0]) { t++; vlen -= 2; }
        result = copy_out(t, vlen, buf, size);
    }
    free_lines(&lines);
    return result >= 0 ? (uint32_t)result : (uint32_t)copy_out(d, dlen, buf, size);
}

/* A NULL key removes the whole section; a NULL value removes the key. */
long WritePrivateProfileString(const char *section, const char *key, const char *value, const char *file)
{
    if (!section || !file) return 0;
    char *path = fix_path(file);
    Lines lines; read_lines(path, &lines);
    int start = -1, end = -1, found = -1;       /* section header, end of section (exclusive) */
    for (int i = 0; i < lines.count; i++) {
        int s = is_section(lines.items[i], section);
        if (s == 1 && start < 0) { start = i; continue; }
        if (s >= 0 && start >= 0 && end < 0) end = i;
        if (start >= 0 && end < 0 && key && found < 0 && key_value(lines.items[i], key)) found = i;
    }
    if (start >= 0 && end < 0) end = lines.count;

    char *newline = NULL;
    if (key && value) {
        newline = malloc(strlen(key) + strlen(value) + 2);
        sprintf(newline, "%s=%s", key, value);
    }
    FILE *f = NULL;
    if ((key && value) || start >= 0) f = fopen(path, "wb");
    free(path);
    if (!f && ((key && value) || start >= 0)) { free(newline); free_lines(&lines); return 0; }
    if (!f) { free_lines(&lines); return 1; }                  /* nothing to delete */

    /* insertion point for a new key: after the last non-blank line of the section */
    int insert_after = -1;
    if (start >= 0 && newline && found < 0) {
        insert_after = end - 1;
        while (insert_after > start && lines.items[insert_after][0] == 0) insert_after--;
    }
    for (int i = 0; i < lines.count; i++) {
        if (!key && start >= 0 && i >= start && i < end) continue;     /* section removed */
        if (i == found) { if (newline) fprintf(f, "%s\r\n", newline); continue; }
        fprintf(f, "%s\r\n", lines.items[i]);
        if (i == insert_after) fprintf(f, "%s\r\n", newline);
    }
    if (start < 0 && newline) {
        if (lines.count > 0 && lines.items[lines.count - 1][0] != 0) fprintf(f, "\r\n");
        fprintf(f, "[%s]\r\n%s\r\n", section, newline);
    }
    int ok = fclose(f) == 0;
    free(newline);
    free_lines(&lines);
    return ok;
}

void *GetConsoleWindow(void) { return NULL; }

int ShowWindow(void *hwnd, int cmd) { (void)hwnd; (void)cmd; return 0; }

typedef struct {
    uint8_t ACLineStatus;
    uint8_t BatteryFlag;
    uint8_t BatteryLifePercent;
    uint8_t Reserved1;
    int32_t BatteryLifeTime;
    int32_t BatteryFullLifeTime;
} SYSTEM_POWER_STATUS;

int GetSystemPowerStatus(SYSTEM_POWER_STATUS *sps)
{
    if (!sps) return 0;
    sps->ACLineStatus = 1;           /* online */
    sps->BatteryFlag = 128;          /* no system battery */
    sps->BatteryLifePercent = 255;   /* unknown */
    sps->Reserved1 = 0;
    sps->BatteryLifeTime = -1;
    sps->BatteryFullLifeTime = -1;
    return 1;
}
