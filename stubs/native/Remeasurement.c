/* Stand-in for the maker's native Remeasurement library (DllImport "Remeasurement"), a plain
 * stand-in for the maker's measurement rules: the same rules as the analyzer stand-in
 * (stubs/Solver/Program.cs, Measure), so remeasured values match the analyzer's. Remeasure(path)
 * reads the DMesh file that OsteotomyView.UpdateMeasurements writes (objects "axis", "point" and
 * "analysisTemplate" with the template's JSON), measures every template entry whose axes and
 * points are there, and writes them as "measurement" objects to measurements.dmesh beside it.
 * Returns 0 on success, 1 when the input can't be read or the output can't be written. */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>

typedef struct { char name[256]; float c[6]; } Item;   /* an axis (start, end) or a point (c[0..2]) */
typedef struct { Item *axes, *points; int nAxes, nPoints; int64_t n; const char **names; float *values; } Input;
typedef struct { char *key, *value; } Member;

static const unsigned char ID[8] = { 146, '.', 'D', 'M', 'e', 's', 'h', 0x1A };

/* Fletcher-16 as DMesh.ComputeChecksum. */
static uint16_t checksum(const unsigned char *b, int64_t length)
{
    unsigned s1 = 0, s2 = 0;
    for (int64_t i = 0; i < length; i++) { s1 = (s1 + b[i]) % 255; s2 = (s1 + s2) % 255; }
    return (uint16_t)(s2 << 8 | s1);
}

static int64_t getLong(const unsigned char *b) { int64_t v; memcpy(&v, b, 8); return v; }

/* A label without its space padding. */
static void label(char *to, const unsigned char *b)
{
    memcpy(to, b, 16); to[16] = 0;
    for (int i = 15; i >= 0 && to[i] == ' '; i--) to[i] = 0;
}

static const Item *find(const Item *items, int n, const char *name)
{
    for (int i = 0; name && i < n; i++) if (!strcmp(items[i].name, name)) return &items[i];
    return NULL;
}

/* Unity's Vector3 arithmetic in float, as the analyzer computes it. */
static float dot(const float *a, const float *b) { return a[0] * b[0] + a[1] * b[1] + a[2] * b[2]; }
static void normalize(float *v)
{
    float m = sqrtf(dot(v, v));
    for (int k = 0; k < 3; k++) v[k] = m > 1e-5f ? v[k] / m : 0;
}
static void direction(const Item *axis, float *d)
{
    for (int k = 0; k < 3; k++) d[k] = axis->c[3 + k] - axis->c[k];
    normalize(d);
}
static float distance(const float *a, const float *b)
{
    float d[3] = { a[0] - b[0], a[1] - b[1], a[2] - b[2] };
    return sqrtf(dot(d, d));
}

/* MathUtility.AngleSigned: v1 and v2 projected on the plane with normal n, in degrees. */
static float angleSigned(float *v1, float *v2, const float *n)
{
    float d1 = dot(v1, n), d2 = dot(v2, n);
    for (int k = 0; k < 3; k++) { v1[k] -= d1 * n[k]; v2[k] -= d2 * n[k]; }
    normalize(v1); normalize(v2);
    float c[3] = { v1[1] * v2[2] - v1[2] * v2[1], v1[2] * v2[0] - v1[0] * v2[2], v1[0] * v2[1] - v1[1] * v2[0] };
    return (float)atan2(dot(n, c), dot(v1, v2)) * (180.0f / 3.14159274f);
}

static const char *member(const Member *m, int n, const char *key)
{
    for (int i = 0; i < n; i++) if (!strcmp(m[i].key, key)) return m[i].value;
    return NULL;
}

/* One template entry, measured as the analyzer stand-in's Measure does and kept with its label;
 * entries whose axes or points are missing are left out. */
static void measure(Input *in, const Member *m, int n)
{
    const char *type = member(m, n, "type"), *name = member(m, n, "label");
    float a[3], b[3], d[3], value;
    if (!type || !name) return;
    if (!strcmp(type, "Angle"))
    {
        const Item *first = find(in->axes, in->nAxes, member(m, n, "firstAxis")), *second = find(in->axes, in->nAxes, member(m, n, "secondAxis"));
        const Item *axis = find(in->axes, in->nAxes, member(m, n, "measurementAxis"));
        if (!first || !second || !axis || !find(in->axes, in->nAxes, member(m, n, "upAxis")) || !find(in->axes, in->nAxes, member(m, n, "forwardAxis")))
            return;
        direction(first, a); direction(second, b); direction(axis, d);
        value = fabsf(angleSigned(a, b, d));
    }
    else if (!strcmp(type, "DirectedDistance"))
    {
        const Item *first = find(in->points, in->nPoints, member(m, n, "firstPoint")), *second = find(in->points, in->nPoints, member(m, n, "secondPoint"));
        const Item *axis = find(in->axes, in->nAxes, member(m, n, "measurementAxis"));
        if (!first || !second || !axis) return;
        direction(axis, d); normalize(d);
        for (int k = 0; k < 3; k++) a[k] = second->c[k] - first->c[k];
        value = dot(a, d);
    }
    else if (!strcmp(type, "RelativeDistance"))
    {
        const Item *first = find(in->points, in->nPoints, member(m, n, "firstPoint")), *second = find(in->points, in->nPoints, member(m, n, "secondPoint"));
        const Item *third = find(in->points, in->nPoints, member(m, n, "thirdPoint"));
        if (!first || !second || !third) return;
        value = distance(third->c, first->c) / distance(third->c, second->c);
    }
    else
        return;
    in->names = realloc(in->names, sizeof(char *) * (in->n + 1));
    in->values = realloc(in->values, sizeof(float) * (in->n + 1));
    in->names[in->n] = name;
    in->values[in->n] = value;
    in->n++;
}

/* A JSON string at s (after its quote), unescaped in place; returns the text after it. Characters
 * beyond ASCII become '?', as the program's ASCII string fields hold them. */
static char *jsonString(char *s, char **value)
{
    char *to = *value = s;
    for (; *s && *s != '"'; s++)
    {
        if (*s != '\\') { *to++ = *s; continue; }
        switch (*++s)
        {
            case 'b': *to++ = '\b'; break;
            case 'f': *to++ = '\f'; break;
            case 'n': *to++ = '\n'; break;
            case 'r': *to++ = '\r'; break;
            case 't': *to++ = '\t'; break;
            case 'u': { char hex[5] = { 0 }; strncpy(hex, s + 1, 4); long c = strtol(hex, NULL, 16); *to++ = c < 0x80 ? (char)c : '?'; s += strlen(hex); break; }
            case 0: s--; break;
            default: *to++ = *s;
        }
    }
    if (*s) s++;
    *to = 0;
    return s;
}

static char *skipSpace(char *s) { while (*s == ' ' || *s == '\t' || *s == '\n' || *s == '\r' || *s == ',' || *s == ':') s++; return s; }

/* A minimal JSON reader: walks one value; every object's string members are collected and the object
 * is measured when it closes, so the template's entries are measured in order. */
static char *jsonValue(Input *in, char *s)
{
    s = skipSpace(s);
    if (*s == '"') { char *v; return jsonString(s + 1, &v); }
    if (*s == '[')
    {
        for (s = skipSpace(s + 1); *s && *s != ']'; s = skipSpace(s)) s = jsonValue(in, s);
        return *s ? s + 1 : s;
    }
    if (*s == '{')
    {
        Member m[32]; int n = 0;
        for (s = skipSpace(s + 1); *s == '"'; s = skipSpace(s))
        {
            char *key;
            s = skipSpace(jsonString(s + 1, &key));
            if (*s == '"' && n < 32) { m[n].key = key; s = jsonString(s + 1, &m[n++].value); }
            else s = jsonValue(in, s);
        }
        measure(in, m, n);
        return *s ? s + 1 : s;
    }
    if (*s) s++;   /* number, true, false, null (or a stray character) */
    while (*s && !strchr(",]} \t\r\n", *s)) s++;
    return s;
}

/* The UTF-16 path that the program passes (LPWStr), as UTF-8. */
static char *utf8(const uint16_t *w)
{
    size_t n = 0;
    while (w[n]) n++;
    char *s = malloc(n * 3 + 1), *p = s;
    for (size_t i = 0; i < n; i++)
    {
        uint32_t c = w[i];
        if (c >= 0xD800 && c < 0xDC00 && w[i + 1] >= 0xDC00 && w[i + 1] < 0xE000) c = 0x10000 + ((c - 0xD800) << 10) + (w[++i] - 0xDC00);
        if (c < 0x80) *p++ = (char)c;
        else if (c < 0x800) { *p++ = (char)(0xC0 | c >> 6); *p++ = (char)(0x80 | (c & 63)); }
        else if (c < 0x10000) { *p++ = (char)(0xE0 | c >> 12); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
        else { *p++ = (char)(0xF0 | c >> 18); *p++ = (char)(0x80 | (c >> 12 & 63)); *p++ = (char)(0x80 | (c >> 6 & 63)); *p++ = (char)(0x80 | (c & 63)); }
    }
    *p = 0;
    return s;
}

static unsigned char *readFile(const char *path, int64_t *length)
{
    FILE *f = fopen(path, "rb");
    if (!f) return NULL;
    fseek(f, 0, SEEK_END);
    *length = ftell(f);
    fseek(f, 0, SEEK_SET);
    unsigned char *b = malloc(*length + 1);
    if (fread(b, 1, *length, f) != (size_t)*length) { free(b); b = NULL; }
    fclose(f);
    return b;
}

int Remeasure(const uint16_t *dmeshFilePath)
{
    char *path = utf8(dmeshFilePath);
    int64_t length = 0;
    unsigned char *b = readFile(path, &length);
    /* The reader's rules: the id, a version from 0 to 2, and the header's checksum. */
    int64_t count = b && length >= 24 ? getLong(b + 16) : -1, headerEnd = 24 + count * 24;
    if (count < 0 || memcmp(b, ID, 8) || getLong(b + 8) < 0 || getLong(b + 8) > 2 || headerEnd + 2 > length
        || (b[headerEnd] | b[headerEnd + 1] << 8) != checksum(b, headerEnd))
    {
        free(b); free(path);
        return 1;
    }

    Input in = { calloc(count + 1, sizeof(Item)), calloc(count + 1, sizeof(Item)), 0, 0, 0, NULL, NULL };
    char **templates = calloc(count + 1, sizeof(char *));
    int nTemplates = 0;
    for (int64_t i = 0; i < count; i++)
    {
        char object[17], field[17];
        label(object, b + 24 + i * 24);
        int64_t at = getLong(b + 24 + i * 24 + 16);
        if (at < 0 || at + 8 > length) continue;
        Item item = { { 0 }, { 0 } };
        char *content = NULL;
        int64_t fields = getLong(b + at);
        for (at += 8; fields-- > 0 && at + 32 <= length; )
        {
            label(field, b + at);
            int64_t size = getLong(b + at + 16) * getLong(b + at + 24);
            const unsigned char *data = b + at + 32;
            if (size < 0 || at + 32 + size > length) break;
            if (!strcmp(field, "name")) { size_t n = size < 255 ? (size_t)size : 255; memcpy(item.name, data, n); item.name[n] = 0; }
            else if ((!strcmp(field, "vertices") && size >= 24) || (!strcmp(field, "point") && size >= 12)) memcpy(item.c, data, size >= 24 ? 24 : 12);
            else if (!strcmp(field, "content")) { content = malloc(size + 1); memcpy(content, data, size); content[size] = 0; }
            at += 32 + size;
        }
        if (!strcmp(object, "axis")) in.axes[in.nAxes++] = item;
        else if (!strcmp(object, "point")) in.points[in.nPoints++] = item;
        if (!strcmp(object, "analysisTemplate") && content) templates[nTemplates++] = content;
        else free(content);
    }
    free(b);

    for (int t = 0; t < nTemplates; t++) jsonValue(&in, templates[t]);

    /* measurements.dmesh beside the input: the header (id, version, count, one label and offset an
     * object, checksum), then each object's field count, "name" (one byte a character) and "value"
     * (one float). */
    char *out = malloc(strlen(path) + 32), *slash = strrchr(path, '/');
    sprintf(out, "%.*smeasurements.dmesh", slash ? (int)(slash - path + 1) : 0, path);
    int64_t headerLength = 24 + 24 * in.n + 2, offset = headerLength, version = 2, fields = 2, one = 1, four = 4;
    unsigned char *header = calloc(headerLength, 1);
    memcpy(header, ID, 8); memcpy(header + 8, &version, 8); memcpy(header + 16, &in.n, 8);
    for (int64_t i = 0; i < in.n; i++)
    {
        memcpy(header + 24 + i * 24, "measurement     ", 16);
        memcpy(header + 24 + i * 24 + 16, &offset, 8);
        offset += 8 + 32 + (int64_t)strlen(in.names[i]) + 32 + 4;
    }
    uint16_t sum = checksum(header, headerLength - 2);
    memcpy(header + headerLength - 2, &sum, 2);
    FILE *f = fopen(out, "wb");
    int result = f && fwrite(header, 1, headerLength, f) == (size_t)headerLength ? 0 : 1;
    for (int64_t i = 0; f && i < in.n; i++)
    {
        int64_t size = (int64_t)strlen(in.names[i]);
        fwrite(&fields, 8, 1, f);
        fwrite("name            ", 1, 16, f); fwrite(&size, 8, 1, f); fwrite(&one, 8, 1, f); fwrite(in.names[i], 1, size, f);
        fwrite("value           ", 1, 16, f); fwrite(&one, 8, 1, f); fwrite(&four, 8, 1, f); fwrite(&in.values[i], 4, 1, f);
    }
    if (f && fclose(f)) result = 1;
    for (int t = 0; t < nTemplates; t++) free(templates[t]);
    free(templates); free(in.axes); free(in.points); free(in.names); free(in.values); free(header); free(out); free(path);
    return result;
}
