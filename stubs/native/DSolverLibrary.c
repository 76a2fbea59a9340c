/* Stand-in for the maker's native DSolverLibrary (DllImport "DSolverLibrary"), with the functions
 * that DMeshLibrary.cs and DImageLibrary.cs are called for. Real work: triangle and tetra meshes
 * held with their name, axes, points, landmarks and vertex fields; copy, affine transform, union;
 * the plane cut (each side clipped half a thickness from the plane, the cut closed by a fan from
 * each cut loop's centroid, exact for convex cross-sections; an axis crossing the plane is split
 * at it, each piece keeping its part; tetrahedra go by their centroid); the cut width, the angle
 * between axes; per-vertex distance to the nearest vertex of the other meshes ("normal
 * distance"); label-image triangulation by marching cubes. Plain stand-ins that keep the data
 * flowing: volume meshing (one tetrahedron per surface triangle and the surface centroid),
 * refinement and the axis redefinition (the maker's rules: nothing changes, the axis map stays
 * empty). */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <stdbool.h>
#include <float.h>
#include <math.h>
#include "mc.h"

typedef struct { char *name; float c[6]; bool valid; int part; } Axis;   /* part: 0 whole, 1/2 split halves, 3 other side */
typedef struct { char *name; float c[3]; bool valid; int part; } Point;  /* part: 0 own side, 3 other side */
typedef struct { char *name; float *data; } Field;
typedef struct
{
    int nodes;                      /* 3 triangles, 4 tetrahedra */
    int64_t nv, ne, nAxes, nPoints, nFields, nLandmarks;
    float *v; int *e; int *regions;
    char *name; int64_t bodyPart, laterality, modelState;
    Axis *axes; Point *points; Field *fields; int *landmarks;
} Mesh;
typedef struct { int64_t n; Axis *axes; } AxisMap;
typedef struct { int64_t size[3]; int16_t *data; } Image;

static char *dup(const char *s) { return s ? strcpy(malloc(strlen(s) + 1), s) : NULL; }
static void *copyOf(const void *p, size_t n) { void *q = malloc(n ? n : 1); if (p && n) memcpy(q, p, n); return q; }

static Mesh *newMesh(int nodes, const int *e, int64_t ne, const float *v, int64_t nv, const int *regions, int64_t nr)
{
    Mesh *m = calloc(1, sizeof(Mesh));
    m->nodes = nodes;
    m->ne = ne / nodes; m->nv = nv / 3;
    m->e = copyOf(e, sizeof(int) * m->ne * nodes);
    m->v = copyOf(v, sizeof(float) * m->nv * 3);
    m->regions = calloc(m->ne ? m->ne : 1, sizeof(int));
    if (regions) memcpy(m->regions, regions, sizeof(int) * (nr < m->ne ? nr : m->ne));
    return m;
}

static void clearMesh(Mesh *m)
{
    free(m->v); free(m->e); free(m->regions); free(m->name); free(m->landmarks);
    for (int64_t i = 0; i < m->nAxes; i++) free(m->axes[i].name);
    for (int64_t i = 0; i < m->nPoints; i++) free(m->points[i].name);
    for (int64_t i = 0; i < m->nFields; i++) { free(m->fields[i].name); free(m->fields[i].data); }
    free(m->axes); free(m->points); free(m->fields);
    int nodes = m->nodes;
    memset(m, 0, sizeof(Mesh));
    m->nodes = nodes;
}

static void addAxis(Mesh *m, const Axis *a)
{
    m->axes = realloc(m->axes, sizeof(Axis) * (m->nAxes + 1));
    m->axes[m->nAxes] = *a;
    m->axes[m->nAxes++].name = dup(a->name);
}

static void addPoint(Mesh *m, const Point *p)
{
    m->points = realloc(m->points, sizeof(Point) * (m->nPoints + 1));
    m->points[m->nPoints] = *p;
    m->points[m->nPoints++].name = dup(p->name);
}

static float *field(Mesh *m, const char *name, int create)
{
    for (int64_t i = 0; i < m->nFields; i++)
        if (!strcmp(m->fields[i].name, name)) return m->fields[i].data;
    if (!create) return NULL;
    m->fields = realloc(m->fields, sizeof(Field) * (m->nFields + 1));
    m->fields[m->nFields].name = dup(name);
    return m->fields[m->nFields++].data = calloc(m->nv ? m->nv : 1, sizeof(float));
}

/* Copies everything but the geometry from source to target. */
static void copyData(const Mesh *s, Mesh *t)
{
    t->name = dup(s->name);
    t->bodyPart = s->bodyPart; t->laterality = s->laterality; t->modelState = s->modelState;
    t->landmarks = copyOf(s->landmarks, sizeof(int) * s->nLandmarks); t->nLandmarks = s->nLandmarks;
    for (int64_t i = 0; i < s->nAxes; i++) addAxis(t, &s->axes[i]);
    for (int64_t i = 0; i < s->nPoints; i++) addPoint(t, &s->points[i]);
}

void *D_newOptionsFromString(const char *str) { return dup(str ? str : ""); }

void *D_newTriangleMesh(const int *e, int64_t ne, const float *v, int64_t nv, const int *r, int64_t nr) { return newMesh(3, e, ne, v, nv, r, nr); }
void *D_newTetraMesh(const int *e, int64_t ne, const float *v, int64_t nv, const int *r, int64_t nr) { return newMesh(4, e, ne, v, nv, r, nr); }
void D_deleteTriangleMesh(Mesh *m) { if (m) { clearMesh(m); free(m); } }
void D_deleteTetraMesh(Mesh *m) { D_deleteTriangleMesh(m); }

bool D_copyTriangleMesh(const Mesh *s, Mesh *t)
{
    if (!s || !t || s == t) return false;
    clearMesh(t);
    t->nv = s->nv; t->ne = s->ne; t->nodes = s->nodes;
    t->v = copyOf(s->v, sizeof(float) * 3 * s->nv);
    t->e = copyOf(s->e, sizeof(int) * s->nodes * s->ne);
    t->regions = copyOf(s->regions, sizeof(int) * s->ne);
    copyData(s, t);
    for (int64_t i = 0; i < s->nFields; i++)
        memcpy(field(t, s->fields[i].name, 1), s->fields[i].data, sizeof(float) * s->nv);
    return true;
}

bool D_setMeshName(Mesh *m, const char *name) { free(m->name); m->name = dup(name); return true; }
bool D_setMeshBodyPart(Mesh *m, int64_t v) { m->bodyPart = v; return true; }
bool D_setMeshLaterality(Mesh *m, int64_t v) { m->laterality = v; return true; }
bool D_setMeshModelState(Mesh *m, int64_t v) { m->modelState = v; return true; }

int64_t D_numberOfMeshElements(const Mesh *m) { return m->ne; }
int64_t D_numberOfMeshVertices(const Mesh *m) { return m->nv; }
int64_t D_numberOfMeshAxes(const Mesh *m) { return m->nAxes; }
int64_t D_numberOfMeshPoints(const Mesh *m) { return m->nPoints; }

bool D_addMeshLandmark(Mesh *m, int landmark)
{
    m->landmarks = realloc(m->landmarks, sizeof(int) * (m->nLandmarks + 1));
    m->landmarks[m->nLandmarks++] = landmark;
    return true;
}

bool D_addMeshPoint(Mesh *m, const float *c, const char *name, int64_t valid, int64_t visible, int64_t modelState,
                    int64_t fitType, const char *parent, const float *params, int64_t n)
{
    Point p = {(char *)(name ? name : ""), {c[0], c[1], c[2]}, valid != 0, 0};
    addPoint(m, &p);
    return true;
}

bool D_addMeshAxis(Mesh *m, const float *c, const char *name, int64_t valid, int64_t visible, int64_t modelState,
                   int64_t fitType, int64_t unionType, const char *parent, const float *params, int64_t n)
{
    Axis a = {(char *)(name ? name : ""), {c[0], c[1], c[2], c[3], c[4], c[5]}, valid != 0, 0};
    addAxis(m, &a);
    return true;
}

void *D_getMeshPoint(Mesh *m, int64_t i) { return i >= 0 && i < m->nPoints ? &m->points[i] : NULL; }
void *D_getMeshAxis(Mesh *m, int64_t i) { return m && i >= 0 && i < m->nAxes ? &m->axes[i] : NULL; }

static bool writeName(const char *s, char *out)
{
    if (!out) return false;
    strncpy(out, s ? s : "", 1023);
    out[1023] = 0;
    return true;
}

bool D_getPointCoordinates(const Point *p, float *c) { if (!p) return false; memcpy(c, p->c, sizeof(p->c)); return true; }
bool D_getPointName(const Point *p, char *out) { return p && writeName(p->name, out); }
bool D_getPointValidity(const Point *p) { return p && p->valid; }
bool D_getAxisCoordinates(const Axis *a, float *c) { if (!a) return false; memcpy(c, a->c, sizeof(a->c)); return true; }
bool D_getAxisName(const Axis *a, char *out) { return a && writeName(a->name, out); }
bool D_getAxisValidity(const Axis *a) { return a && a->valid; }

bool D_getMeshVertices(const Mesh *m, int64_t *size, float *data)
{
    memcpy(data, m->v, sizeof(float) * 3 * m->nv);
    *size = 3 * m->nv;
    return true;
}

bool D_getMeshElements(const Mesh *m, int64_t *size, int *data)
{
    memcpy(data, m->e, sizeof(int) * m->nodes * m->ne);
    *size = m->nodes * m->ne;
    return true;
}

bool D_getMeshElementRegions(const Mesh *m, int64_t *size, int *data)
{
    memcpy(data, m->regions, sizeof(int) * m->ne);
    *size = m->ne;
    return true;
}

bool D_getVertexField(Mesh *m, const char *name, float *data)
{
    float *f = field(m, name, 0);
    if (!f) return false;
    memcpy(data, f, sizeof(float) * m->nv);
    return true;
}

void *D_newAxisMap(void) { return calloc(1, sizeof(AxisMap)); }
void D_deleteAxisMap(AxisMap *am)
{
    if (!am) return;
    for (int64_t i = 0; i < am->n; i++) free(am->axes[i].name);
    free(am->axes); free(am);
}
int64_t D_numberOfAxisMapElements(const AxisMap *am) { return am ? am->n : 0; }
void *D_getAxisFromMapByIndex(AxisMap *am, int64_t i) { return am && i >= 0 && i < am->n ? &am->axes[i] : NULL; }

/* The maker's axis redefinition rules: stand-in, the axes stay as the meshes carry them. */
void D_RedefineTriangleMeshData(Mesh **meshes, AxisMap *axes, void *options, int64_t *mask, int64_t size)
{
    (void)meshes; (void)axes; (void)options; (void)mask; (void)size;
}

/* Column-major 4x4, applied to vertices, axes and points. */
static void apply(const float *t, float *p)
{
    float x = p[0], y = p[1], z = p[2];
    p[0] = t[0] * x + t[4] * y + t[8] * z + t[12];
    p[1] = t[1] * x + t[5] * y + t[9] * z + t[13];
    p[2] = t[2] * x + t[6] * y + t[10] * z + t[14];
}

void D_transformMeshWithAffine(Mesh *m, const float *t)
{
    for (int64_t i = 0; i < m->nv; i++) apply(t, m->v + 3 * i);
    for (int64_t i = 0; i < m->nAxes; i++) { apply(t, m->axes[i].c); apply(t, m->axes[i].c + 3); }
    for (int64_t i = 0; i < m->nPoints; i++) apply(t, m->points[i].c);
}

/* Union of the two pieces of a cut: both geometries; an axis split by the cut is joined again from
 * its moved halves, other axes and points come from the piece whose side they lie on. */
bool D_triangleMeshUnion(const Mesh *a, const Mesh *b, Mesh *r)
{
    if (!a || !b || !r || a->nodes != 3 || b->nodes != 3) return false;
    clearMesh(r);
    r->nodes = 3; r->nv = a->nv + b->nv; r->ne = a->ne + b->ne;
    r->v = malloc(sizeof(float) * 3 * (r->nv ? r->nv : 1));
    r->e = malloc(sizeof(int) * 3 * (r->ne ? r->ne : 1));
    r->regions = malloc(sizeof(int) * (r->ne ? r->ne : 1));
    memcpy(r->v, a->v, sizeof(float) * 3 * a->nv);
    memcpy(r->v + 3 * a->nv, b->v, sizeof(float) * 3 * b->nv);
    memcpy(r->e, a->e, sizeof(int) * 3 * a->ne);
    for (int64_t i = 0; i < 3 * b->ne; i++) r->e[3 * a->ne + i] = b->e[i] + (int)a->nv;
    memcpy(r->regions, a->regions, sizeof(int) * a->ne);
    memcpy(r->regions + a->ne, b->regions, sizeof(int) * b->ne);
    r->name = dup(a->name);
    r->bodyPart = a->bodyPart; r->laterality = a->laterality; r->modelState = a->modelState;
    r->landmarks = copyOf(a->landmarks, sizeof(int) * a->nLandmarks); r->nLandmarks = a->nLandmarks;
    for (int64_t i = 0; i < a->nAxes; i++)
    {
        Axis x = a->axes[i];
        for (int64_t j = 0; j < b->nAxes; j++)
        {
            const Axis *y = &b->axes[j];
            if (strcmp(y->name, x.name)) continue;
            if (x.part == 3) x = *y;
            else if (x.part == 1 && y->part == 2) memcpy(x.c + 3, y->c + 3, sizeof(float) * 3);
            else if (x.part == 2 && y->part == 1) memcpy(x.c, y->c, sizeof(float) * 3);
            break;
        }
        x.part = 0;
        addAxis(r, &x);
    }
    for (int64_t j = 0; j < b->nAxes; j++)
    {
        int found = 0;
        for (int64_t i = 0; i < a->nAxes && !found; i++) found = !strcmp(a->axes[i].name, b->axes[j].name);
        if (!found) { Axis y = b->axes[j]; y.part = 0; addAxis(r, &y); }
    }
    for (int64_t i = 0; i < a->nPoints; i++)
    {
        Point p = a->points[i];
        for (int64_t j = 0; j < b->nPoints && p.part == 3; j++)
            if (!strcmp(b->points[j].name, p.name)) p = b->points[j];
        p.part = 0;
        addPoint(r, &p);
    }
    for (int64_t i = 0; i < a->nFields; i++)
    {
        const float *fb = field((Mesh *)b, a->fields[i].name, 0);
        float *f = field(r, a->fields[i].name, 1);
        memcpy(f, a->fields[i].data, sizeof(float) * a->nv);
        if (fb) memcpy(f + a->nv, fb, sizeof(float) * b->nv);
    }
    return true;
}

/* Volume meshing stand-in: one tetrahedron per surface triangle and the surface's centroid. */
int64_t D_volumeMeshing(const Mesh *s, Mesh *vol)
{
    if (!s || !vol || s->nv == 0 || s->ne == 0) return 1;
    clearMesh(vol);
    vol->nodes = 4; vol->nv = s->nv + 1; vol->ne = s->ne;
    vol->v = malloc(sizeof(float) * 3 * vol->nv);
    memcpy(vol->v, s->v, sizeof(float) * 3 * s->nv);
    double c[3] = {0, 0, 0};
    for (int64_t i = 0; i < s->nv; i++) for (int k = 0; k < 3; k++) c[k] += s->v[3 * i + k];
    for (int k = 0; k < 3; k++) vol->v[3 * s->nv + k] = (float)(c[k] / s->nv);
    vol->e = malloc(sizeof(int) * 4 * vol->ne);
    vol->regions = calloc(vol->ne, sizeof(int));
    for (int64_t t = 0; t < s->ne; t++)
    {
        memcpy(vol->e + 4 * t, s->e + 3 * t, sizeof(int) * 3);
        vol->e[4 * t + 3] = (int)s->nv;
    }
    return 0;
}

/* Refinement stand-in: the surface stays as it is. */
bool D_refineModel(Mesh *volume, Mesh *surface) { (void)volume; return surface != NULL; }

/* ---- plane cut ---- */

typedef struct { uint64_t *keys; int *vals; int64_t cap; } Map;

static int64_t slotOf(Map *m, uint64_t key)
{
    uint64_t h = key * 0x9E3779B97F4A7C15ull;
    int64_t i = (int64_t)(h >> 17) & (m->cap - 1);
    while (m->vals[i] >= 0 && m->keys[i] != key) i = (i + 1) & (m->cap - 1);
    m->keys[i] = key;
    return i;
}

static void mapInit(Map *m, int64_t n)
{
    m->cap = 16;
    while (m->cap < 2 * n + 16) m->cap *= 2;
    m->keys = malloc(sizeof(uint64_t) * m->cap);
    m->vals = malloc(sizeof(int) * m->cap);
    memset(m->vals, -1, sizeof(int) * m->cap);
}

typedef struct { float *v; int64_t nv, cv; int *e; int64_t ne, ce; int *r; } Build;

static int addVertex(Build *b, const float *p)
{
    if (b->nv == b->cv) { b->cv = b->cv ? 2 * b->cv : 1024; b->v = realloc(b->v, sizeof(float) * 3 * b->cv); }
    memcpy(b->v + 3 * b->nv, p, sizeof(float) * 3);
    return (int)b->nv++;
}

static void addTriangle(Build *b, int x, int y, int z, int region)
{
    if (b->ne == b->ce)
    {
        b->ce = b->ce ? 2 * b->ce : 1024;
        b->e = realloc(b->e, sizeof(int) * 3 * b->ce);
        b->r = realloc(b->r, sizeof(int) * b->ce);
    }
    b->e[3 * b->ne] = x; b->e[3 * b->ne + 1] = y; b->e[3 * b->ne + 2] = z;
    b->r[b->ne++] = region;
}

/* Keeps the part of s where sign * n.(x - p) >= t/2, closes the cut and marks its vertices in
 * the "cut" vertex field. */
static void clipMesh(const Mesh *s, const float *p, const float *n, float halfT, float sign, Mesh *out)
{
    int64_t nv = s->nv;
    float *f = malloc(sizeof(float) * (nv ? nv : 1));
    int *id = malloc(sizeof(int) * (nv ? nv : 1));
    for (int64_t i = 0; i < nv; i++)
    {
        const float *x = s->v + 3 * i;
        f[i] = sign * (n[0] * (x[0] - p[0]) + n[1] * (x[1] - p[1]) + n[2] * (x[2] - p[2])) - halfT;
        id[i] = -1;
    }
    Build b = {0};
    Map cut, next;
    mapInit(&cut, s->ne * 2);
    mapInit(&next, s->ne * 2);
    for (int64_t t = 0; t < s->ne; t++)
    {
        const int *tri = s->e + 3 * t;
        int poly[4], np = 0, segA = -1, segB = -1;
        for (int k = 0; k < 3; k++)
        {
            int a = tri[k], c = tri[(k + 1) % 3];
            if (f[a] >= 0)
            {
                if (id[a] < 0) id[a] = addVertex(&b, s->v + 3 * a);
                poly[np++] = id[a];
            }
            if ((f[a] >= 0) != (f[c] >= 0))
            {
                uint64_t lo = a < c ? a : c, hi = a < c ? c : a;
                int64_t sl = slotOf(&cut, lo << 32 | hi);
                if (cut.vals[sl] < 0)
                {
                    float u = f[a] / (f[a] - f[c]), q[3];
                    for (int d = 0; d < 3; d++) q[d] = s->v[3 * a + d] + u * (s->v[3 * c + d] - s->v[3 * a + d]);
                    cut.vals[sl] = addVertex(&b, q);
                }
                poly[np++] = cut.vals[sl];
                if (f[a] >= 0) segA = cut.vals[sl]; else segB = cut.vals[sl];
            }
        }
        for (int k = 1; k + 1 < np; k++) addTriangle(&b, poly[0], poly[k], poly[k + 1], s->regions[t]);
        if (segA >= 0 && segB >= 0) next.vals[slotOf(&next, (uint64_t)segA)] = segB; /* boundary edge segA -> segB */
    }
    /* Close each loop of the cut with a fan from its centroid, against the boundary's direction. */
    int64_t nCut = b.nv;
    char *done = calloc(nCut ? nCut : 1, 1);
    for (int64_t i = 0; i < next.cap; i++)
    {
        if (next.vals[i] < 0 || done[next.keys[i]]) continue;
        int start = (int)next.keys[i], len = 0;
        double c[3] = {0, 0, 0};
        for (int x = start; x >= 0 && !done[x];)
        {
            done[x] = 1; len++;
            for (int d = 0; d < 3; d++) c[d] += b.v[3 * x + d];
            int64_t sl = slotOf(&next, (uint64_t)x);
            x = next.vals[sl];
        }
        float cc[3] = {(float)(c[0] / len), (float)(c[1] / len), (float)(c[2] / len)};
        int centre = addVertex(&b, cc);
        for (int x = start, steps = 0; steps < len; steps++)
        {
            int y = next.vals[slotOf(&next, (uint64_t)x)];
            if (y < 0) break;
            addTriangle(&b, centre, y, x, 0);
            if (y == start) break;
            x = y;
        }
    }
    free(done);
    clearMesh(out);
    out->nodes = 3; out->nv = b.nv; out->ne = b.ne;
    out->v = b.v ? b.v : malloc(sizeof(float)); out->e = b.e ? b.e : malloc(sizeof(int)); out->regions = b.r ? b.r : malloc(sizeof(int));
    copyData(s, out);
    float *mark = field(out, "cut", 1);
    for (int64_t i = 0; i < out->nv; i++)
    {
        const float *x = out->v + 3 * i;
        mark[i] = fabsf(sign * (n[0] * (x[0] - p[0]) + n[1] * (x[1] - p[1]) + n[2] * (x[2] - p[2])) - halfT) < 1e-3f;
    }
    /* Axes crossing the plane keep their part on this side; others are marked by side. */
    for (int64_t i = 0; i < out->nAxes; i++)
    {
        Axis *a = &out->axes[i];
        float fs = sign * (n[0] * (a->c[0] - p[0]) + n[1] * (a->c[1] - p[1]) + n[2] * (a->c[2] - p[2]));
        float fe = sign * (n[0] * (a->c[3] - p[0]) + n[1] * (a->c[4] - p[1]) + n[2] * (a->c[5] - p[2]));
        if ((fs >= 0) != (fe >= 0))
        {
            float u = fs / (fs - fe), q[3];
            for (int d = 0; d < 3; d++) q[d] = a->c[d] + u * (a->c[3 + d] - a->c[d]);
            memcpy(fs >= 0 ? a->c + 3 : a->c, q, sizeof(q));
            a->part = fs >= 0 ? 1 : 2;
        }
        else a->part = fs >= 0 ? 0 : 3;
    }
    for (int64_t i = 0; i < out->nPoints; i++)
    {
        Point *q = &out->points[i];
        q->part = sign * (n[0] * (q->c[0] - p[0]) + n[1] * (q->c[1] - p[1]) + n[2] * (q->c[2] - p[2])) >= 0 ? 0 : 3;
    }
    free(f); free(id); free(cut.keys); free(cut.vals); free(next.keys); free(next.vals);
}

static void splitTetra(const Mesh *s, const float *p, const float *n, float halfT, float sign, Mesh *out)
{
    clearMesh(out);
    out->nodes = 4; out->nv = s->nv;
    out->v = copyOf(s->v, sizeof(float) * 3 * s->nv);
    out->e = malloc(sizeof(int) * 4 * (s->ne ? s->ne : 1));
    out->regions = malloc(sizeof(int) * (s->ne ? s->ne : 1));
    for (int64_t t = 0; t < s->ne; t++)
    {
        double f = 0;
        for (int k = 0; k < 4; k++)
        {
            const float *x = s->v + 3 * s->e[4 * t + k];
            f += sign * (n[0] * (x[0] - p[0]) + n[1] * (x[1] - p[1]) + n[2] * (x[2] - p[2])) / 4;
        }
        if (f < halfT) continue;
        memcpy(out->e + 4 * out->ne, s->e + 4 * t, sizeof(int) * 4);
        out->regions[out->ne++] = s->regions[t];
    }
}

bool D_meshPlaneCut(const float *p, const float *normal, float thickness, const Mesh *surface, const Mesh *volume,
                    Mesh *surfaceBelow, Mesh *surfaceAbove, Mesh *volumeBelow, Mesh *volumeAbove)
{
    if (!surface || !surfaceBelow || !surfaceAbove) return false;
    float len = sqrtf(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
    if (len == 0) return false;
    float n[3] = {normal[0] / len, normal[1] / len, normal[2] / len};
    clipMesh(surface, p, n, thickness / 2, -1, surfaceBelow);
    clipMesh(surface, p, n, thickness / 2, 1, surfaceAbove);
    if (volume && volumeBelow && volumeAbove)
    {
        splitTetra(volume, p, n, thickness / 2, -1, volumeBelow);
        splitTetra(volume, p, n, thickness / 2, 1, volumeAbove);
    }
    return true;
}

/* Widest opening of the cut: how far the cut face of the piece above lies from the plane of the
 * cut face of the piece below, along the normal. */
bool D_meshPlaneCutWidth(Mesh *below, Mesh *above, const float *normal, float *result)
{
    float *mb = field(below, "cut", 0), *ma = field(above, "cut", 0);
    float len = sqrtf(normal[0] * normal[0] + normal[1] * normal[1] + normal[2] * normal[2]);
    if (!mb || !ma || len == 0) return false;
    double base = 0, widest = -DBL_MAX; int64_t nb = 0;
    for (int64_t i = 0; i < below->nv; i++)
        if (mb[i] > 0) { const float *x = below->v + 3 * i; base += (normal[0] * x[0] + normal[1] * x[1] + normal[2] * x[2]) / len; nb++; }
    for (int64_t i = 0; i < above->nv; i++)
        if (ma[i] > 0)
        {
            const float *x = above->v + 3 * i;
            double d = (normal[0] * x[0] + normal[1] * x[1] + normal[2] * x[2]) / len;
            if (d > widest) widest = d;
        }
    if (nb == 0 || widest == -DBL_MAX) return false;
    *result = (float)(widest - base / nb);
    return true;
}

bool D_totalAngleBetweenAxes(const Axis *a, const Axis *b, float *result)
{
    if (!a || !b) return false;
    double u[3], v[3], uu = 0, vv = 0, uv = 0;
    for (int d = 0; d < 3; d++)
    {
        u[d] = a->c[3 + d] - a->c[d]; v[d] = b->c[3 + d] - b->c[d];
        uu += u[d] * u[d]; vv += v[d] * v[d]; uv += u[d] * v[d];
    }
    if (uu == 0 || vv == 0) return false;
    double c = uv / sqrt(uu * vv);
    *result = (float)(acos(c > 1 ? 1 : c < -1 ? -1 : c) * 180.0 / M_PI);
    return true;
}

/* ---- distances ---- */

typedef struct { float lo[3], cell; int dim[3]; int *start, *items; } Grid;

static void gridBuild(Grid *g, const Mesh *m)
{
    for (int d = 0; d < 3; d++) g->lo[d] = FLT_MAX;
    float hi[3] = {-FLT_MAX, -FLT_MAX, -FLT_MAX};
    for (int64_t i = 0; i < m->nv; i++)
        for (int d = 0; d < 3; d++)
        {
            if (m->v[3 * i + d] < g->lo[d]) g->lo[d] = m->v[3 * i + d];
            if (m->v[3 * i + d] > hi[d]) hi[d] = m->v[3 * i + d];
        }
    double ext = 0;
    for (int d = 0; d < 3; d++) if (hi[d] - g->lo[d] > ext) ext = hi[d] - g->lo[d];
    g->cell = (float)(ext / 64 > 1e-6 ? ext / 64 : 1);
    int64_t total = 1;
    for (int d = 0; d < 3; d++) { g->dim[d] = (int)((hi[d] - g->lo[d]) / g->cell) + 1; total *= g->dim[d]; }
    g->start = calloc(total + 1, sizeof(int));
    g->items = malloc(sizeof(int) * (m->nv ? m->nv : 1));
    int *cellOf = malloc(sizeof(int) * (m->nv ? m->nv : 1));
    for (int64_t i = 0; i < m->nv; i++)
    {
        int64_t c = 0;
        for (int d = 2; d >= 0; d--)
        {
            int k = (int)((m->v[3 * i + d] - g->lo[d]) / g->cell);
            c = c * g->dim[d] + (k < g->dim[d] ? k : g->dim[d] - 1);
        }
        cellOf[i] = (int)c;
        g->start[c + 1]++;
    }
    for (int64_t c = 0; c < total; c++) g->start[c + 1] += g->start[c];
    int *fill = copyOf(g->start, sizeof(int) * total);
    for (int64_t i = 0; i < m->nv; i++) g->items[fill[cellOf[i]]++] = (int)i;
    free(fill); free(cellOf);
}

/* Squared distance from x to the nearest vertex of m, searching the grid in growing shells. */
static double nearest(const Grid *g, const Mesh *m, const float *x)
{
    int c[3];
    for (int d = 0; d < 3; d++) c[d] = (int)floorf((x[d] - g->lo[d]) / g->cell);
    double best = DBL_MAX;
    int maxShell = 0, firstShell = 0;
    for (int d = 0; d < 3; d++)
    {
        int a = abs(c[d]), b = abs(c[d] - (g->dim[d] - 1));
        if (a > maxShell) maxShell = a;
        if (b > maxShell) maxShell = b;
        /* shells nearer than the grid's box hold no cells */
        int outside = c[d] < 0 ? -c[d] : c[d] - (g->dim[d] - 1);
        if (outside > firstShell) firstShell = outside;
    }
    for (int s = firstShell; s <= maxShell; s++)
    {
        double reach = (s - 1) * (double)g->cell;
        if (s > 0 && reach > 0 && best < reach * reach) break;
        /* only the shell's cells inside the grid: between its two faces in k, just those faces */
        for (int i = c[0] - s < 0 ? 0 : c[0] - s; i <= c[0] + s && i < g->dim[0]; i++)
            for (int j = c[1] - s < 0 ? 0 : c[1] - s; j <= c[1] + s && j < g->dim[1]; j++)
                for (int k = c[2] - s; k <= c[2] + s; k += abs(i - c[0]) == s || abs(j - c[1]) == s || s == 0 ? 1 : 2 * s)
                {
                    if (abs(i - c[0]) != s && abs(j - c[1]) != s && abs(k - c[2]) != s) continue;
                    if (i < 0 || j < 0 || k < 0 || i >= g->dim[0] || j >= g->dim[1] || k >= g->dim[2]) continue;
                    int64_t cell = i + (int64_t)g->dim[0] * (j + (int64_t)g->dim[1] * k);
                    for (int q = g->start[cell]; q < g->start[cell + 1]; q++)
                    {
                        const float *y = m->v + 3 * g->items[q];
                        double dd = (x[0] - y[0]) * (double)(x[0] - y[0]) + (x[1] - y[1]) * (double)(x[1] - y[1]) + (x[2] - y[2]) * (double)(x[2] - y[2]);
                        if (dd < best) best = dd;
                    }
                }
    }
    return best;
}

/* "normal distance": for each vertex, the distance to the nearest vertex of the other meshes. */
void D_RecomputeTriangleMeshDistances(Mesh **meshes, void *options, int64_t *mask, int64_t size)
{
    (void)options;
    Grid *g = calloc(size ? size : 1, sizeof(Grid));
    for (int64_t i = 0; i < size; i++) if (meshes[i]->nv) gridBuild(&g[i], meshes[i]);
    for (int64_t i = 0; i < size; i++)
    {
        if (!mask[i]) continue;
        float *f = field(meshes[i], "normal distance", 1);
        for (int64_t v = 0; v < meshes[i]->nv; v++)
        {
            double best = DBL_MAX;
            for (int64_t j = 0; j < size; j++)
                if (j != i && meshes[j]->nv)
                {
                    double d = nearest(&g[j], meshes[j], meshes[i]->v + 3 * v);
                    if (d < best) best = d;
                }
            f[v] = best == DBL_MAX ? FLT_MAX : (float)sqrt(best);
        }
    }
    for (int64_t i = 0; i < size; i++) { free(g[i].start); free(g[i].items); }
    free(g);
}

/* ---- images ---- */

void *D_newImageInt16(const int16_t *data, const int64_t *sizes, int64_t n)
{
    Image *im = calloc(1, sizeof(Image));
    int64_t total = 1;
    for (int d = 0; d < 3; d++) { im->size[d] = d < n ? sizes[d] : 1; total *= im->size[d]; }
    im->data = copyOf(data, sizeof(int16_t) * total);
    return im;
}

typedef struct { const int16_t *data; int16_t label; } LabelView;
static float labelValue(const void *p, int64_t i) { const LabelView *l = p; return l->data[i] == l->label ? 1.0f : 0.0f; }

/* Surface of one label; sizes are (x, y, z) with y fastest in memory, vertices come out as
 * (y, x, z) voxel coordinates, as DImageLibrary maps them back. */
void *D_triangulateLabelImage(const Image *im, int64_t labelIndex)
{
    LabelView view = {im->data, (int16_t)labelIndex};
    float *v; int *t; int64_t nv, nt;
    if (!mc_run(&view, labelValue, (int)im->size[1], (int)im->size[0], (int)im->size[2], 0.5f, 1e-4f, &v, &nv, &t, &nt))
        return NULL;
    if (nt == 0) { free(v); free(t); return NULL; }
    Mesh *m = newMesh(3, t, 3 * nt, v, 3 * nv, NULL, 0);
    free(v); free(t);
    return m;
}
