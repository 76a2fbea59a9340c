/* Stand-in for the maker's native CommonAlgorithms library (DllImport "CommonAlgorithms"), with
 * the functions that CommonAlgorithms.cs calls. Volumes are int16 with the column index fastest,
 * then row, then slice; the caller passes voxelDimensions.y as columns and .x as rows. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>
#include "mc.h"

static float shortValue(const void *data, int64_t index) { return ((const int16_t *)data)[index]; }

/* Isosurface at level; vertices are (column, row, slice) voxel coordinates. */
int executeMarchingCubes(const int16_t *huDataIn, int columns, int rows, int slices, float level,
                         int *verticesOutArrayLength, float **verticesOut,
                         int *trianglesOutArrayLength, int **trianglesOut, float EPS)
{
    int64_t nv = 0, nt = 0;
    *verticesOutArrayLength = 0;
    *trianglesOutArrayLength = 0;
    if (!mc_run(huDataIn, shortValue, columns, rows, slices, level, EPS, verticesOut, &nv, trianglesOut, &nt))
        return 0;
    *verticesOutArrayLength = (int)(nv * 3);
    *trianglesOutArrayLength = (int)(nt * 3);
    return 1;
}

/* The caller resamples when a voxel edge is below 0.4 mm (FlowController's resampleDimension):
 * every such axis is resampled trilinearly to 0.4 mm, the others keep their spacing. The
 * matrix is column-major (16 floats); columns 0, 1, 2 step along rows, columns and slices. */
int resampleImage(const int16_t *huDataIn, int columns, int rows, int slices, const float *m,
                  int *columnsOut, int *rowsOut, int *slicesOut, int16_t **huDataOut, float **dicomToPatientArrayOut)
{
    const float target = 0.4f;
    int n[3] = {columns, rows, slices}, matCol[3] = {1, 0, 2}, no[3];
    double step[3];
    for (int a = 0; a < 3; a++)
    {
        const float *col = m + 4 * matCol[a];
        double s = sqrt((double)col[0] * col[0] + (double)col[1] * col[1] + (double)col[2] * col[2]);
        step[a] = s > 0 && s < target ? target / s : 1.0;
        no[a] = n[a] > 0 ? (int)floor((n[a] - 1) / step[a] + 1e-6) + 1 : 0;
    }
    int64_t total = (int64_t)no[0] * no[1] * no[2];
    int16_t *out = malloc(sizeof(int16_t) * (total > 0 ? total : 1));
    float *mo = malloc(sizeof(float) * 16);
    if (!out || !mo) { free(out); free(mo); return 0; }
    memcpy(mo, m, sizeof(float) * 16);
    for (int a = 0; a < 3; a++)
        for (int r = 0; r < 3; r++) mo[4 * matCol[a] + r] = (float)(m[4 * matCol[a] + r] * step[a]);
    int64_t plane = (int64_t)columns * rows;
    for (int k = 0; k < no[2]; k++)
    {
        double z = k * step[2];
        int z0 = (int)z; if (z0 > slices - 2) z0 = slices > 1 ? slices - 2 : 0;
        double fz = slices > 1 ? z - z0 : 0; int z1 = slices > 1 ? z0 + 1 : z0;
        for (int j = 0; j < no[1]; j++)
        {
            double y = j * step[1];
            int y0 = (int)y; if (y0 > rows - 2) y0 = rows > 1 ? rows - 2 : 0;
            double fy = rows > 1 ? y - y0 : 0; int y1 = rows > 1 ? y0 + 1 : y0;
            for (int i = 0; i < no[0]; i++)
            {
                double x = i * step[0];
                int x0 = (int)x; if (x0 > columns - 2) x0 = columns > 1 ? columns - 2 : 0;
                double fx = columns > 1 ? x - x0 : 0; int x1 = columns > 1 ? x0 + 1 : x0;
#define V(a, b, c) (double)huDataIn[(a) + (int64_t)columns * (b) + plane * (c)]
                double v = ((V(x0, y0, z0) * (1 - fx) + V(x1, y0, z0) * fx) * (1 - fy) +
                            (V(x0, y1, z0) * (1 - fx) + V(x1, y1, z0) * fx) * fy) * (1 - fz) +
                           ((V(x0, y0, z1) * (1 - fx) + V(x1, y0, z1) * fx) * (1 - fy) +
                            (V(x0, y1, z1) * (1 - fx) + V(x1, y1, z1) * fx) * fy) * fz;
#undef V
                out[i + (int64_t)no[0] * (j + (int64_t)no[1] * k)] = (int16_t)lround(v);
            }
        }
    }
    *columnsOut = no[0]; *rowsOut = no[1]; *slicesOut = no[2];
    *huDataOut = out;
    *dicomToPatientArrayOut = mo;
    return 1;
}

typedef struct { int64_t *v; int64_t n, cap; } lbuf;

static int push(lbuf *b, int64_t x)
{
    if (b->n == b->cap)
    {
        int64_t cap = b->cap ? b->cap * 2 : 4096;
        int64_t *p = realloc(b->v, sizeof(int64_t) * cap);
        if (!p) return 0;
        b->v = p; b->cap = cap;
    }
    b->v[b->n++] = x;
    return 1;
}

/* Removes noise: every face-connected foreground region (at or above threshold, or below it
 * when the background is higher) whose volume (voxels x voxelVolume) is under volumeThreshold
 * is set to the background, the image's lowest (or highest) value. */
int removeNoise(int16_t *huData, int64_t count, int16_t threshold, int backgroundIsLower,
                int columns, int rows, int slices, double volumeThreshold, double voxelVolume)
{
    if (count <= 0) return 1;
    uint8_t *seen = calloc(count, 1);
    if (!seen) return 0;
    int16_t background = huData[0];
    for (int64_t i = 0; i < count; i++)
        if (backgroundIsLower ? huData[i] < background : huData[i] > background) background = huData[i];
    int64_t plane = (int64_t)columns * rows;
    lbuf region = {0};
    int ok = 1;
    for (int64_t s = 0; s < count && ok; s++)
    {
        int fg = backgroundIsLower ? huData[s] >= threshold : huData[s] <= threshold;
        if (seen[s] || !fg) continue;
        region.n = 0;
        seen[s] = 1;
        ok = push(&region, s);
        for (int64_t q = 0; q < region.n && ok; q++)
        {
            int64_t p = region.v[q];
            int64_t c = p % columns, r = (p / columns) % rows, z = p / plane;
            int64_t nb[6] = {c > 0 ? p - 1 : -1, c + 1 < columns ? p + 1 : -1,
                             r > 0 ? p - columns : -1, r + 1 < rows ? p + columns : -1,
                             z > 0 ? p - plane : -1, z + 1 < slices ? p + plane : -1};
            for (int e = 0; e < 6 && ok; e++)
            {
                int64_t x = nb[e];
                if (x < 0 || seen[x]) continue;
                if (!(backgroundIsLower ? huData[x] >= threshold : huData[x] <= threshold)) continue;
                seen[x] = 1;
                ok = push(&region, x);
            }
        }
        if (ok && region.n * voxelVolume < volumeThreshold)
            for (int64_t q = 0; q < region.n; q++) huData[region.v[q]] = background;
    }
    free(region.v);
    free(seen);
    return ok;
}

/* Labels the block around the seed: sizes are (x, y, z) of the caller's Data3d with y fastest
 * in memory. The block is clipped to the image; from the seed voxel the label grows over
 * face-connected voxels whose HU is close to the seed's: the similarity
 * exp(-(|dHU| / gamma)^exponent) must stay at least one half. Other voxels keep their labels. */
int segmentImageBlock(const int16_t *image, const int16_t *labels, const int64_t *sizes, const float *dicomToPatient,
                      const int64_t *blockStart, const int64_t *blockSizes, const int16_t *seedLabels, int64_t seedLabelsLength,
                      const int64_t *seedIndices, int64_t seedIndicesLength, float exponent, float gamma,
                      int16_t **labelsOut, int64_t **blockStartOut, int64_t **blockSizesOut)
{
    (void)dicomToPatient;
    int64_t st[3], sz[3];
    for (int a = 0; a < 3; a++)
    {
        int64_t lo = blockStart[a] < 0 ? 0 : blockStart[a];
        int64_t hi = blockStart[a] + blockSizes[a];
        if (hi > sizes[a]) hi = sizes[a];
        st[a] = lo; sz[a] = hi > lo ? hi - lo : 0;
    }
    int64_t n = sz[0] * sz[1] * sz[2];
    int16_t *out = malloc(sizeof(int16_t) * (n > 0 ? n : 1));
    uint8_t *seen = calloc(n > 0 ? n : 1, 1);
    int64_t *queue = malloc(sizeof(int64_t) * (n > 0 ? n : 1));
    *blockStartOut = malloc(sizeof(int64_t) * 3);
    *blockSizesOut = malloc(sizeof(int64_t) * 3);
    if (!out || !seen || !queue || !*blockStartOut || !*blockSizesOut) return 0;
    /* image index of (x, y, z): y + Y * (x + X * z); the block uses the same order. */
#define IMG(x, y, z) ((y) + sizes[1] * ((x) + sizes[0] * (z)))
#define BLK(x, y, z) ((y) + sz[1] * ((x) + sz[0] * (z)))
    for (int64_t z = 0; z < sz[2]; z++)
        for (int64_t x = 0; x < sz[0]; x++)
            for (int64_t y = 0; y < sz[1]; y++)
                out[BLK(x, y, z)] = labels[IMG(x + st[0], y + st[1], z + st[2])];
    double limit = gamma * pow(log(2.0), 1.0 / exponent);
    for (int64_t s = 0; s + 2 < seedIndicesLength && s / 3 < seedLabelsLength; s += 3)
    {
        int64_t p[3] = {seedIndices[s] - st[0], seedIndices[s + 1] - st[1], seedIndices[s + 2] - st[2]};
        if (p[0] < 0 || p[1] < 0 || p[2] < 0 || p[0] >= sz[0] || p[1] >= sz[1] || p[2] >= sz[2]) continue;
        double seedHU = image[IMG(seedIndices[s], seedIndices[s + 1], seedIndices[s + 2])];
        int64_t head = 0, tail = 0;
        memset(seen, 0, n);
        queue[tail++] = BLK(p[0], p[1], p[2]);
        seen[queue[0]] = 1;
        while (head < tail)
        {
            int64_t b = queue[head++];
            int64_t y = b % sz[1], x = (b / sz[1]) % sz[0], z = b / (sz[0] * sz[1]);
            out[b] = seedLabels[s / 3];
            int64_t d[6][3] = {{-1, 0, 0}, {1, 0, 0}, {0, -1, 0}, {0, 1, 0}, {0, 0, -1}, {0, 0, 1}};
            for (int e = 0; e < 6; e++)
            {
                int64_t nx = x + d[e][0], ny = y + d[e][1], nz = z + d[e][2];
                if (nx < 0 || ny < 0 || nz < 0 || nx >= sz[0] || ny >= sz[1] || nz >= sz[2]) continue;
                int64_t nbk = BLK(nx, ny, nz);
                if (seen[nbk]) continue;
                seen[nbk] = 1;
                if (fabs(image[IMG(nx + st[0], ny + st[1], nz + st[2])] - seedHU) <= limit) queue[tail++] = nbk;
            }
        }
    }
#undef IMG
#undef BLK
    free(seen); free(queue);
    for (int a = 0; a < 3; a++) { (*blockStartOut)[a] = st[a]; (*blockSizesOut)[a] = sz[a]; }
    *labelsOut = out;
    return 1;
}

int freeArrayMemory(void *memory)
{
    free(memory);
    return 1;
}
