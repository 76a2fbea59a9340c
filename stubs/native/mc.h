/* Stand-in for the maker's native code: marching cubes shared by CommonAlgorithms and
 * DSolverLibrary (label-image triangulation). The 256-case table is built at run time from the
 * cube faces: on each face a segment runs from an edge entering an inside corner to the next
 * edge leaving one (inside corners of an ambiguous face stay apart, the same for both cubes
 * sharing it, so the surface is closed); each loop of segments is fanned into triangles.
 * Grid order: c fastest, then r, then s; vertices are written as (c, r, s) in voxel units and
 * each triangle's (b-a)x(c-a) points away from the inside (values >= level). */
#include <stdint.h>
#include <stdlib.h>

typedef float (*mc_value_fn)(const void *data, int64_t index);

/* Runs marching cubes; on return *verts holds 3 floats per vertex and *tris 3 ints per triangle
 * (both malloc'd). Returns 0 when out of memory. */
int mc_run(const void *data, mc_value_fn value, int nc, int nr, int ns, float level, float eps,
           float **verts, int64_t *nverts, int **tris, int64_t *ntris);
