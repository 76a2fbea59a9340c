/* Stand-in for the maker's native TriangleAdjacency library (DllImport "TriangleAdjacency"), with
 * the functions that TriangleAdjacencyRunner.cs calls: per triangle the three neighbours across
 * its edges (v0-v1, v1-v2, v2-v0; -1 on a boundary edge), its unit normal (v1-v0)x(v2-v0) and its
 * centroid, each as a flat malloc'd array that FreeMemory releases. */
#include <stdint.h>
#include <stdlib.h>
#include <math.h>

typedef struct { uint64_t key; int64_t slot; } halfEdge;

static int byKey(const void *a, const void *b)
{
    uint64_t x = ((const halfEdge *)a)->key, y = ((const halfEdge *)b)->key;
    if (x != y) return x < y ? -1 : 1;
    int64_t s = ((const halfEdge *)a)->slot, t = ((const halfEdge *)b)->slot;
    return s < t ? -1 : s > t;
}

int *BuildTriangleNeighbors(const int *triangles, int trianglesLength, const float *vertices, int verticesLength, int *neighborsArrayLength)
{
    (void)vertices; (void)verticesLength;
    int n = trianglesLength / 3 * 3;
    int *out = malloc(sizeof(int) * (n > 0 ? n : 1));
    halfEdge *h = malloc(sizeof(halfEdge) * (n > 0 ? n : 1));
    if (!out || !h) { free(out); free(h); *neighborsArrayLength = 0; return NULL; }
    for (int i = 0; i < n; i++)
    {
        uint64_t a = (uint32_t)triangles[i], b = (uint32_t)triangles[i % 3 == 2 ? i - 2 : i + 1];
        h[i].key = a < b ? a << 32 | b : b << 32 | a;
        h[i].slot = i;
        out[i] = -1;
    }
    qsort(h, n, sizeof(halfEdge), byKey);
    /* Edges shared by two triangles link them; on an edge with more, they pair up in order. */
    for (int i = 0; i + 1 < n; i++)
        if (h[i].key == h[i + 1].key)
        {
            out[h[i].slot] = (int)(h[i + 1].slot / 3);
            out[h[i + 1].slot] = (int)(h[i].slot / 3);
            i++;
        }
    free(h);
    *neighborsArrayLength = n;
    return out;
}

static float *perTriangle(const int *triangles, int trianglesLength, const float *v, int *length, int normals)
{
    int nt = trianglesLength / 3;
    float *out = malloc(sizeof(float) * 3 * (nt > 0 ? nt : 1));
    if (!out) { *length = 0; return NULL; }
    for (int t = 0; t < nt; t++)
    {
        const float *a = v + 3 * triangles[3 * t], *b = v + 3 * triangles[3 * t + 1], *c = v + 3 * triangles[3 * t + 2];
        float *o = out + 3 * t;
        if (normals)
        {
            float u[3] = {b[0] - a[0], b[1] - a[1], b[2] - a[2]}, w[3] = {c[0] - a[0], c[1] - a[1], c[2] - a[2]};
            o[0] = u[1] * w[2] - u[2] * w[1];
            o[1] = u[2] * w[0] - u[0] * w[2];
            o[2] = u[0] * w[1] - u[1] * w[0];
            float len = sqrtf(o[0] * o[0] + o[1] * o[1] + o[2] * o[2]);
            if (len > 0) { o[0] /= len; o[1] /= len; o[2] /= len; }
        }
        else
            for (int k = 0; k < 3; k++) o[k] = (a[k] + b[k] + c[k]) / 3.0f;
    }
    *length = 3 * nt;
    return out;
}

float *BuildTriangleNormals(const int *triangles, int trianglesLength, const float *vertices, int verticesLength, int *normalsArrayLength)
{
    (void)verticesLength;
    return perTriangle(triangles, trianglesLength, vertices, normalsArrayLength, 1);
}

float *BuildTriangleCentroids(const int *triangles, int trianglesLength, const float *vertices, int verticesLength, int *centroidsArrayLength)
{
    (void)verticesLength;
    return perTriangle(triangles, trianglesLength, vertices, centroidsArrayLength, 0);
}

int FreeMemory(void *neighborsPtr, void *normalsPtr, void *centroidsPtr)
{
    free(neighborsPtr); free(normalsPtr); free(centroidsPtr);
    return 0;
}
