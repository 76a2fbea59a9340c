/* Stand-in for the maker's native RandomWalks library (DllImport "RandomWalks"), with the
 * functions that RandomWalks.cs calls. Random-walker labelling of the triangles of the domain:
 * triangles are nodes, neighbours across shared edges are linked with weight
 * exp(-beta (1 - n_i . n_j)) (walks rarely cross sharp creases); seeds are the domain triangles
 * with a nonzero region. For each region the probability that a walk from a triangle first
 * reaches that region's seeds solves the graph Laplace equation (conjugate gradients); each
 * triangle takes the most probable region. Triangles outside the domain, and those with no path
 * to a seed, keep the region they came with. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <math.h>

/* Neighbours and normals as TriangleAdjacency builds them; its FreeMemory is renamed here. */
#define FreeMemory adjacencyFreeMemory
#include "TriangleAdjacency.c"
#undef FreeMemory

int *SolveTriangleMeshRegions(const int *triangles, int trianglesLength, const float *vertices, int verticesLength,
                              const int *regions, int regionsLength, const int *domain, int domainLength)
{
    const double beta = 10.0;
    int n = regionsLength, nn = 0, nl = 0;
    int *out = malloc(sizeof(int) * (n > 0 ? n : 1));
    if (!out) return NULL;
    memcpy(out, regions, sizeof(int) * n);
    int *nb = BuildTriangleNeighbors(triangles, trianglesLength, vertices, verticesLength, &nn);
    float *nm = BuildTriangleNormals(triangles, trianglesLength, vertices, verticesLength, &nl);
    int nt = nn / 3 < n ? nn / 3 : n;
    int *labels = malloc(sizeof(int) * (n + 1)), k = 0;
    int *unknown = malloc(sizeof(int) * (nt + 1)), nu = 0; /* node -> unknown index, or -1 */
    int *order = malloc(sizeof(int) * (nt + 1));
    double *w = malloc(sizeof(double) * 3 * (nt + 1));
    if (!nb || !nm || !labels || !unknown || !order || !w) goto done;
    #define IN(t) ((t) >= 0 && (t) < nt && (t) < domainLength && domain[t])
    /* Regions of the seeds, and the unseeded domain triangles that a seed reaches. */
    for (int t = 0; t < nt; t++)
    {
        unknown[t] = -1;
        if (!IN(t) || regions[t] == 0) continue;
        int j = 0;
        while (j < k && labels[j] != regions[t]) j++;
        if (j == k) labels[k++] = regions[t];
    }
    int head = 0, tail = 0;
    for (int t = 0; t < nt; t++) if (IN(t) && regions[t] != 0) order[tail++] = t;
    while (head < tail)
    {
        int t = order[head++];
        for (int e = 0; e < 3; e++)
        {
            int u = nb[3 * t + e];
            if (!IN(u) || regions[u] != 0 || unknown[u] >= 0) continue;
            unknown[u] = nu++;
            order[tail++] = u;
        }
    }
    for (int t = 0; t < nt; t++)
        for (int e = 0; e < 3; e++)
        {
            int u = nb[3 * t + e];
            double d = IN(u) ? nm[3 * t] * nm[3 * u] + nm[3 * t + 1] * nm[3 * u + 1] + nm[3 * t + 2] * nm[3 * u + 2] : 1;
            w[3 * t + e] = IN(t) && IN(u) ? exp(-beta * (1 - d)) + 1e-6 : 0;
        }
    if (nu == 0 || k == 0) goto done;
    int *node = malloc(sizeof(int) * nu);
    double *best = calloc(nu, sizeof(double)), *x = calloc(nu, sizeof(double)), *b = malloc(sizeof(double) * nu);
    double *r = malloc(sizeof(double) * nu), *z = malloc(sizeof(double) * nu), *p = malloc(sizeof(double) * nu);
    double *q = malloc(sizeof(double) * nu), *diag = malloc(sizeof(double) * nu);
    int *bestLabel = malloc(sizeof(int) * nu);
    if (node && best && x && b && r && z && p && q && diag && bestLabel)
    {
        for (int t = 0; t < nt; t++) if (unknown[t] >= 0) node[unknown[t]] = t;
        for (int i = 0; i < nu; i++)
        {
            int t = node[i];
            diag[i] = w[3 * t] + w[3 * t + 1] + w[3 * t + 2];
            best[i] = -1; bestLabel[i] = labels[0];
        }
        for (int l = 0; l < (k > 1 ? k : 0); l++)
        {
            /* (D - W_uu) x = W_us s_l, by Jacobi-preconditioned conjugate gradients. */
            double rz = 0, bnorm = 0;
            for (int i = 0; i < nu; i++)
            {
                int t = node[i];
                b[i] = 0;
                for (int e = 0; e < 3; e++)
                {
                    int u = nb[3 * t + e];
                    if (IN(u) && unknown[u] < 0 && regions[u] == labels[l]) b[i] += w[3 * t + e];
                }
                x[i] = 0; r[i] = b[i]; z[i] = r[i] / diag[i]; p[i] = z[i];
                rz += r[i] * z[i]; bnorm += b[i] * b[i];
            }
            for (int it = 0; it < 20000 && bnorm > 0; it++)
            {
                double pq = 0, rr = 0, rzNew = 0;
                for (int i = 0; i < nu; i++)
                {
                    int t = node[i];
                    double s = diag[i] * p[i];
                    for (int e = 0; e < 3; e++)
                    {
                        int u = nb[3 * t + e];
                        if (IN(u) && unknown[u] >= 0) s -= w[3 * t + e] * p[unknown[u]];
                    }
                    q[i] = s; pq += p[i] * s;
                }
                if (pq <= 0) break;
                double alpha = rz / pq;
                for (int i = 0; i < nu; i++)
                {
                    x[i] += alpha * p[i]; r[i] -= alpha * q[i];
                    z[i] = r[i] / diag[i]; rr += r[i] * r[i]; rzNew += r[i] * z[i];
                }
                if (rr <= 1e-20 * bnorm) break;
                for (int i = 0; i < nu; i++) p[i] = z[i] + rzNew / rz * p[i];
                rz = rzNew;
            }
            for (int i = 0; i < nu; i++)
                if (x[i] > best[i]) { best[i] = x[i]; bestLabel[i] = labels[l]; }
        }
        for (int i = 0; i < nu; i++) out[node[i]] = bestLabel[i];
    }
    free(node); free(best); free(x); free(b); free(r); free(z); free(p); free(q); free(diag); free(bestLabel);
done:
    free(nb); free(nm); free(labels); free(unknown); free(order); free(w);
    return out;
}

int FreeMemory(void *regionsPtr)
{
    free(regionsPtr);
    return 0;
}
