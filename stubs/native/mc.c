/* Stand-in for the maker's native code: marching cubes (see mc.h). */
#include <string.h>
#include <math.h>
#include "mc.h"

static int caseTris[256][31];
static int tablesBuilt;
static const int faces[6][4] = {
    {0, 2, 3, 1}, {4, 5, 7, 6}, {0, 1, 5, 4}, {2, 6, 7, 3}, {0, 4, 6, 2}, {1, 3, 7, 5}};

static int edgeOf(int a, int b)
{
    int lo = a < b ? a : b, d = a ^ b, axis = d == 1 ? 0 : d == 2 ? 1 : 2;
    return lo * 3 + axis; /* 24 slots, 12 used */
}

static void buildTables(void)
{
    for (int c = 0; c < 256; c++)
    {
        int next[24], n = 0;
        for (int e = 0; e < 24; e++) next[e] = -1;
        for (int f = 0; f < 6; f++)
        {
            int start = -1;
            for (int k = 0; k < 8; k++)
            {
                int a = faces[f][k % 4], b = faces[f][(k + 1) % 4];
                int ina = (c >> a) & 1, inb = (c >> b) & 1;
                if (!ina && inb) start = edgeOf(a, b);
                else if (ina && !inb && start >= 0)
                {
                    if (next[start] < 0) next[start] = edgeOf(a, b);
                    start = -1;
                }
            }
        }
        int used[24] = {0};
        for (int e = 0; e < 24; e++)
        {
            if (next[e] < 0 || used[e]) continue;
            int loop[12], len = 0;
            for (int x = e; !used[x]; x = next[x]) { used[x] = 1; loop[len++] = x; }
            for (int i = 1; i + 1 < len; i++)
            {
                caseTris[c][n++] = loop[0];
                caseTris[c][n++] = loop[i];
                caseTris[c][n++] = loop[i + 1];
            }
        }
        caseTris[c][n] = -1;
    }
    tablesBuilt = 1;
}

typedef struct { float *v; int64_t n, cap; } fbuf;
typedef struct { int *v; int64_t n, cap; } ibuf;

static int grow(void **v, int64_t *cap, int64_t n, int64_t add, size_t size)
{
    if (n + add <= *cap) return 1;
    int64_t c = *cap ? *cap * 2 : 3 * 4096;
    while (c < n + add) c *= 2;
    void *p = realloc(*v, c * size);
    if (!p) return 0;
    *v = p; *cap = c; return 1;
}

int mc_run(const void *data, mc_value_fn value, int nc, int nr, int ns, float level, float eps,
           float **verts, int64_t *nverts, int **tris, int64_t *ntris)
{
    if (!tablesBuilt) buildTables();
    fbuf vb = {0}; ibuf tb = {0};
    int64_t plane = (int64_t)nc * nr;
    /* Vertex ids of the grid edges: x/y edges of layers k and k+1, z edges between them. */
    int *layer[2], *zEdge;
    layer[0] = malloc(sizeof(int) * 2 * (plane > 0 ? plane : 1));
    layer[1] = malloc(sizeof(int) * 2 * (plane > 0 ? plane : 1));
    zEdge = malloc(sizeof(int) * (plane > 0 ? plane : 1));
    int ok = layer[0] && layer[1] && zEdge;
    if (ok && ns > 0)
    {
        memset(layer[0], -1, sizeof(int) * 2 * plane);
        memset(layer[1], -1, sizeof(int) * 2 * plane);
    }
    for (int k = 0; ok && k + 1 < ns; k++)
    {
        memset(zEdge, -1, sizeof(int) * plane);
        for (int j = 0; ok && j + 1 < nr; j++)
        {
            for (int i = 0; i + 1 < nc; i++)
            {
                float val[8];
                int c = 0;
                for (int q = 0; q < 8; q++)
                {
                    int64_t idx = (i + (q & 1)) + (int64_t)nc * ((j + ((q >> 1) & 1)) + (int64_t)nr * (k + ((q >> 2) & 1)));
                    val[q] = value(data, idx);
                    if (val[q] >= level) c |= 1 << q;
                }
                if (c == 0 || c == 255) continue;
                const int *t = caseTris[c];
                if (!grow((void **)&tb.v, &tb.cap, tb.n, 30, sizeof(int))) { ok = 0; break; }
                for (; *t >= 0; t++)
                {
                    int lo = *t / 3, axis = *t % 3;
                    int ci = i + (lo & 1), cj = j + ((lo >> 1) & 1), ck = (lo >> 2) & 1;
                    int *slot = axis == 2 ? &zEdge[ci + (int64_t)nc * cj]
                                          : &layer[ck][2 * (ci + (int64_t)nc * cj) + axis];
                    if (*slot < 0)
                    {
                        int hi = lo | (1 << axis);
                        float a = val[lo], b = val[hi], f;
                        if (fabsf(level - a) < eps) f = 0.0f;
                        else if (fabsf(level - b) < eps) f = 1.0f;
                        else if (fabsf(a - b) < eps) f = 0.0f;
                        else f = (level - a) / (b - a);
                        if (!grow((void **)&vb.v, &vb.cap, vb.n, 3, sizeof(float))) { ok = 0; break; }
                        vb.v[vb.n++] = ci + (axis == 0 ? f : 0.0f);
                        vb.v[vb.n++] = cj + (axis == 1 ? f : 0.0f);
                        vb.v[vb.n++] = k + ck + (axis == 2 ? f : 0.0f);
                        *slot = (int)(vb.n / 3 - 1);
                    }
                    tb.v[tb.n++] = *slot;
                }
            }
        }
        int *tmp = layer[0]; layer[0] = layer[1]; layer[1] = tmp;
        memset(layer[1], -1, sizeof(int) * 2 * plane);
    }
    free(layer[0]); free(layer[1]); free(zEdge);
    if (!ok) { free(vb.v); free(tb.v); return 0; }
    *verts = vb.v ? vb.v : malloc(sizeof(float));
    *tris = tb.v ? tb.v : malloc(sizeof(int));
    *nverts = vb.n / 3;
    *ntris = tb.n / 3;
    return 1;
}
