/*
 * Edits Unity meshes in place, makes copying versions of two of those edits for export, and builds
 * simple arrow, pole and sphere meshes. The in-place edits merge vertices with equal positions,
 * mirror x and y, and reverse triangle winding; each edit then rebuilds the normals. The copying
 * versions leave their input untouched, and WritePatientMeshToDMesh uses them to write a mesh, its
 * per-triangle regions and a laterality value into a DMesh file. Arrow and pole meshes are built
 * by Combine from separate disc, pipe and cone parts, and the order of those parts fixes the
 * vertex layout that SetPoleMeshLength depends on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Oblevan
{
    public static class MeshUtility
    {
        /// <summary>
        /// Removes duplicated vertices from a given mesh.
        /// </summary>
        /// <param name="original">Unity mesh</param>
        public static void RemoveDuplicates(this Mesh original)
        {
            int count = original.vertexCount;

            //assuming triangle order
            Vector3[] verts = original.vertices;
            //one index per vertex
            int[] index = new int[original.triangles.Length];

            // Each corner must have its own vertex, for example two triangles with six vertices;
            // otherwise the mesh is left unchanged.
            if (verts.Length != index.Length)
            {
                Debug.LogWarning("This destroys meshes where there are already shared triangles. Aborting.");
                return;
            }

            // Maps each distinct position to its new vertex index. Indices are handed out as 0, 1,
            // 2 in the order positions are first seen, so the key with value k was the k-th key
            // added.
            Dictionary<Vector3, int> cache = new Dictionary<Vector3, int>();

            //collect all unique vertices
            for (int i = verts.Length, n = 0; n < i; n++)
            {
                // Example: positions A,B,C,B,C,D give index 0,1,2,1,2,3 and cache A→0, B→1, C→2,
                // D→3. Positions merge only when they are equal as dictionary keys, so nearly
                // equal positions stay separate.
                if (cache.ContainsKey(verts[n]))
                {
                    //if the vertex already exists, get it's corresponding index
                    //and use that as an index for that specific vertex
                    //that way collecting duplicates (which later on get's colapsed)
                    int index_correspondant = cache[verts[n]];
                    index[n] = index_correspondant;
                }
                else
                {
                    //dictionary_length is cache.Count, but the cache itself changes
                    int cache_length = cache.Count;
                    //if the key is not in the cache, add it and also add it as an index
                    cache.Add(verts[n], cache_length);
                    index[n] = cache_length;
                }
            }

            //swap triangle order
            for (int i = 0; i < index.Length; i += 3)
            {
                // Swaps the first two corners of every triangle, which reverses its winding;
                // 0,1,2,1,2,3 becomes 1,0,2,2,1,3. The index count must be a multiple of three, or
                // index[i + 1] runs past the end.
                int swap = index[i];
                index[i] = index[i + 1];
                index[i + 1] = swap;
            }

            // Clearing drops the old triangles and other per-vertex data sized for the old vertex
            // count, so that assigning the smaller vertex array leaves no indices pointing past
            // it.
            original.Clear();

            // Vertices go in before triangles, because assigning triangles checks each index
            // against the current vertex count. The keys line up with the indices only when they
            // come out in the order they were added, which is how a Dictionary with no removals
            // enumerates them.
            original.vertices = cache.Keys.ToArray();
            original.triangles = index;

            // Clear removed the normals, so they are rebuilt here; corners that now share a vertex
            // also share its normal.
            original.RecalculateNormals();
        }

        /// <summary>
        /// Flips the X and Y coordinates of vertices given a mesh. (X,Y,Z) -> (Y,X,Z)
        /// </summary>
        /// <param name="mesh">Unity mesh</param>
        public static void FlipHandednessXY(this Mesh mesh)
        {
            Vector3[] vertices = mesh.vertices;

            for (int i = 0; i < vertices.Length; i++)
            {
                // Swapping x and y mirrors each point in the plane x = y, for example (1,2,3)
                // becomes (2,1,3); the triangle indices stay as they were.
                vertices[i] = new Vector3(vertices[i].y, vertices[i].x, vertices[i].z);
            }

            mesh.vertices = vertices;

            // Normals are recomputed from the moved positions and the unchanged triangle order.
            mesh.RecalculateNormals();
        }

        /// <summary>
        /// Changes the order that the vertices are being connected. "Flipps" the outside and the inside.
        /// </summary>
        /// <param name="mesh">Unity mesh</param>
        public static void FlipElementOrder(this Mesh mesh)
        {
            int[] triangles = mesh.triangles;

            for (int i = 0; i < triangles.Length; i += 3)
            {
                // Keeps the first corner and swaps the second and third, so 0,1,2 becomes 0,2,1;
                // applying it twice restores the original. The length must be a multiple of three.
                int triangleIndex = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = triangleIndex;
            }

            // mesh.triangles returns a copy, so the reordered indices reach the mesh only through
            // this assignment.
            mesh.triangles = triangles;

            // Rebuilt normals follow the reversed winding, so they turn to the other side of each
            // face.
            mesh.RecalculateNormals();
        }


        //Functions without the inplace mutation. memory inneficient.
        public static Vector3[] FlipHandednessXY(Vector3[] vertices)
        {
            // Writes into a new array, so the caller's array, such as the mesh vertices read in
            // WritePatientMeshToDMesh, keeps its values; no normals are touched.
            Vector3[] flippedVertices = new Vector3[vertices.Length];

            for (int i = 0; i < vertices.Length; i++)
            {
                flippedVertices[i] = new Vector3(vertices[i].y, vertices[i].x, vertices[i].z);
            }

            return flippedVertices;
        }

        /// <summary>
        /// Same per-triangle reordering as the Mesh overload (0,1,2 → 0,2,1), written to a new
        /// array; a length that is not a multiple of three throws.
        /// </summary>
        public static int[] FlipElementOrder(int[] triangles)
        {
            int[] changedTriangles = new int[triangles.Length];

            for (int i = 0; i < triangles.Length; i += 3)
            {
                changedTriangles[i] = triangles[i];
                changedTriangles[i + 1] = triangles[i + 2];
                changedTriangles[i + 2] = triangles[i + 1];
            }

            return changedTriangles;
        }

        /// <summary>
        /// Reorders the caller's own array and updates nothing else, so an array read from
        /// mesh.triangles has to be assigned back before the mesh changes.
        /// </summary>
        public static void FlipElementOrderInPlace(this int[] triangles)
        {
            for (int i = 0; i < triangles.Length; i += 3)
            {
                int triangleIndex = triangles[i + 1];
                triangles[i + 1] = triangles[i + 2];
                triangles[i + 2] = triangleIndex;
            }
        }

        /// <summary>
        /// Create an array filled with -1
        /// </summary>
        public static int[] GetEmptyRegions(Mesh mesh)
        {
            // One slot per triangle: 24 indices give 8 regions, each set to -1. Every iteration
            // writes its own slot, and Parallel.For returns only after all iterations finish, so
            // the array is complete when returned.
            int[] regions = new int[mesh.triangles.Length / 3];

            Parallel.For(0, regions.Length, (i) =>
            {
                regions[i] = -1;
            });

            return regions;
        }

        public static int[] GetEmptyRegionsThreadSafe(Mesh mesh)
        {
            // Gives the same result as GetEmptyRegions, filled by a plain loop on the calling
            // thread.
            int[] regions = new int[mesh.triangles.Length / 3];

            for (int i = 0; i < regions.Length; i++)
            {
                regions[i] = -1;
            }

            return regions;
        }

        /// <summary>
        /// Create a 3d arrow shaped mesh to be rendered inside a mesh
        /// </summary>
        /// <param name="length">How long will the arrow have to be</param>
        /// <param name="width">How wide will the cylinder part be</param>
        /// <param name="arrowHeadLength">How long will the head of the arrow have to be</param>
        /// <param name="arrowHeadWidth">How wide will the biggest part of the arrow's head be</param>
        public static Mesh ArrowMesh(float length, float width, float arrowHeadLength, float arrowHeadWidth)
        {
            // Widths are diameters. Along +z the parts are a back disc at z = 0, a shaft up to
            // length − arrowHeadLength, a disc of head width at the base of the head, and a cone
            // whose tip is at z = length. With length 1 and head length 0.25, the shaft spans
            // 0–0.75 and the head spans 0.75–1. The parts add up to 9 + 16 + 9 + 9 = 43 vertices.
            return Combine(
                Circle(width, false, Vector3.zero),
                Pipe(width, length - arrowHeadLength, Vector3.zero),
                Circle(arrowHeadWidth, false, new Vector3(0, 0, length - arrowHeadLength)),
                Cone(arrowHeadWidth, arrowHeadLength, true, new Vector3(0, 0, length))
                );
        }

        public static Mesh PoleMesh(float length, float width)
        {
            // The resulting vertex layout is 0–8 for the base disc, 9–16 for the pipe ring at z =
            // 0, 17–24 for the pipe ring at z = length and 25–33 for the end disc, 34 in all.
            return Combine(
                Circle(width, false, Vector3.zero),
                Pipe(width, length, Vector3.zero),
                Circle(width, true, new Vector3(0, 0, length))
                );
        }

        public static void SetPoleMeshLength(Mesh mesh, float length)
        {
            // Only the vertex count is checked, so any 34-vertex mesh is edited as if it had
            // PoleMesh's layout.
            if (mesh.vertexCount != 34)
            {
                Debug.LogWarning("Mesh is not a valid pole mesh");
                return;
            }

            Vector3[] vertexPositions = mesh.vertices;

            // Moves the pipe's far ring (17–24) and the end disc (25–33) to z = length while the
            // base stays at z = 0; the z is set absolutely, which matches PoleMesh's zero offset.
            // The normals stay valid without recomputing, since radial side normals and ±z disc
            // normals do not change when the pole is stretched along z.
            vertexPositions[17].z = length;
            vertexPositions[18].z = length;
            vertexPositions[19].z = length;
            vertexPositions[20].z = length;
            vertexPositions[21].z = length;
            vertexPositions[22].z = length;
            vertexPositions[23].z = length;
            vertexPositions[24].z = length;
            vertexPositions[25].z = length;
            vertexPositions[26].z = length;
            vertexPositions[27].z = length;
            vertexPositions[28].z = length;
            vertexPositions[29].z = length;
            vertexPositions[30].z = length;
            vertexPositions[31].z = length;
            vertexPositions[32].z = length;
            vertexPositions[33].z = length;

            mesh.vertices = vertexPositions;
        }

        public static Mesh SphereMesh(float diameter)
        {
            return Sphere(diameter);
        }

        /// <summary>
        /// Circle mesh with an 8 sided convex polygon
        /// </summary>
        /// <param name="diameter">Diameter of the circle</param>
        private static Mesh Circle(float diameter, bool normalsForward, Vector3 offset)
        {
            float r = diameter / 2;
            // t = r/√2 = r·cos 45°, the x and y of a rim point at 45°; a diameter of 2 gives r = 1
            // and t ≈ 0.707. The disc is a center vertex plus 8 rim points, 45° apart.
            float t = (1 / Mathf.Sqrt(2)) * r;

            //starts from right tip then counterclockwise
            List<Vector3> vertexPositions = new List<Vector3> { new Vector3(0, 0, 0) + offset,
                                            new Vector3(r, 0, 0) + offset,
                                            new Vector3(t, t, 0) + offset,
                                            new Vector3(0, r, 0) + offset,
                                            new Vector3(-t, t, 0) + offset,
                                            new Vector3(-r, 0, 0)+ offset,
                                            new Vector3(-t, -t, 0)+ offset,
                                            new Vector3(0, -r, 0)+ offset,
                                            new Vector3(t, -t, 0)+ offset };

            float normalsZ = normalsForward ? 1 : -1;

            List<Vector3> normals = new List<Vector3>
            {
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
                new Vector3 { z = normalsZ },
            };

            // A fan of 8 triangles from center vertex 0 to each pair of neighbouring rim points;
            // 0,8,1 closes the ring.
            int[] _triangles = new int[]
            {
                0, 1, 2,
                0, 2, 3,
                0, 3, 4,
                0, 4, 5,
                0, 5, 6,
                0, 6, 7,
                0, 7, 8,
                0, 8, 1
            };

            // The same triangles with the second and third corners swapped, which gives the
            // opposite winding; it is picked together with the −z normals.
            int[] _trianglesReversed = new int[]
            {
                0, 2, 1,
                0, 3, 2,
                0, 4, 3,
                0, 5, 4,
                0, 6, 5,
                0, 7, 6,
                0, 8, 7,
                0, 1, 8
            };

            return new Mesh()
            {
                name = "circle",
                vertices = vertexPositions.ToArray(),
                normals = normals.ToArray(),
                triangles = normalsForward ? _triangles : _trianglesReversed
            };
        }

        /// <summary>
        /// Prism shaped with octagon base hollowed out for the side of the mesh
        /// </summary>
        /// <param name="diameter">Pipe width</param>
        /// <param name="length">Pipe Length</param>
        private static Mesh Pipe(float diameter, float length, Vector3 offset)
        {
            float l = length;

            float r = diameter / 2;
            float t = (1 / Mathf.Sqrt(2)) * r;

            // A ring of 8 points at z = 0 (0–7) and a ring at z = length (8–15), at the same
            // angles as Circle. There are no center vertices, so the pipe is open at both ends and
            // needs separate discs as caps.
            Vector3[] vertices = new Vector3[]
            {
            new Vector3(r,0,0) + offset, new Vector3(t,t,0) + offset, new Vector3(0,r,0) + offset, new Vector3(-t,t,0) + offset, new Vector3(-r,0,0) + offset,new Vector3(-t,-t,0) + offset, new Vector3(0,-r,0) + offset,new Vector3(t,-t,0) + offset,
            new Vector3(r,0,l) + offset, new Vector3(t,t,l) + offset, new Vector3(0,r,l) + offset, new Vector3(-t,t,l) + offset, new Vector3(-r,0,l) + offset,new Vector3(-t,-t,l) + offset, new Vector3(0,-r,l) + offset,new Vector3(t,-t,l) + offset,
            };

            // r and t are reused to build unit radial normals, pointing the same way as the rim
            // points but with length 1, so the side faces shade as round.
            r = 1;
            t = (1 / Mathf.Sqrt(2));

            Vector3[] normals = new Vector3[]
            {
            new Vector3(r,0,0), new Vector3(t,t,0), new Vector3(0,r,0), new Vector3(-t,t,0), new Vector3(-r,0,0),new Vector3(-t,-t,0), new Vector3(0,-r,0),new Vector3(t,-t,0),
            new Vector3(r,0,0), new Vector3(t,t,0), new Vector3(0,r,0), new Vector3(-t,t,0), new Vector3(-r,0,0),new Vector3(-t,-t,0), new Vector3(0,-r,0),new Vector3(t,-t,0),
            };

            // The side face between rim points k and k+1 is split into (k, k+1, k+8) and (k+9,
            // k+8, k+1). The second half of each face is listed in the next group, and 8,15,0
            // completes the face between points 7 and 0.
            int[] triangles = new int[]
            {
            0,1,8, 8,15,0,
            1,2,9, 9,8,1,
            2,3,10, 10,9,2,
            3,4,11,11,10,3,
            4,5,12,12,11,4,
            5,6,13,13,12,5,
            6,7,14,14,13,6,
            7,0,15,15,14,7
            };

            return new Mesh()
            {
                name = "pipe",
                vertices = vertices,
                normals = normals,
                triangles = triangles
            };
        }

        /// <summary>
        /// Generates a cone mesh with an 8 sided polygon
        /// </summary>
        /// <param name="diameter">Diameter of the cone base</param>
        /// <param name="length">Length of the cone</param>
        /// <param name="pointForward">If it should point forward (Z) the mesh</param>
        private static Mesh Cone(float diameter, float length, bool pointForward, Vector3 offset)
        {
            // A positive l puts the base behind the tip, so the cone points toward +z; a negative
            // l mirrors it.
            float l = pointForward ? length : -length;

            float r = diameter / 2;
            float t = (1 / Mathf.Sqrt(2)) * r;

            // The tip sits at offset as vertex 0 and the base ring at z = −l from it. There is no
            // base cap; ArrowMesh adds a separate Circle there.
            Vector3[] vertexPositions = new Vector3[]
            {
            new Vector3(0,0,0) + offset, new Vector3(r,0,-l) + offset, new Vector3(t,t,-l) + offset, new Vector3(0,r,-l) + offset, new Vector3(-t,t,-l) + offset, new Vector3(-r,0,-l) + offset,new Vector3(-t,-t,-l) + offset, new Vector3(0,-r,-l) + offset,new Vector3(t,-t,-l) + offset,
            };

            // rad is the half-angle at the tip. A side normal stands at right angles to the slant,
            // with radial part cos(rad) and axial part sin(rad). For r = l = 1, rad is 45° and
            // both parts are 0.707. With a negative l, the angle and the axial part turn negative,
            // so the normals lean toward −z.
            float rad = Mathf.Atan(r / l);
            float axisNormal = Mathf.Sin(rad);
            float axisOthers = Mathf.Cos(rad);
            r = 1 * axisOthers;
            t = (1 / Mathf.Sqrt(2)) * axisOthers;

            // The tip vertex is shared by all eight side triangles, so it gets the plain axis
            // direction.
            Vector3[] normals = new Vector3[]
            {
                  new Vector3(0,0,pointForward ? 1 : -1),
                  new Vector3(r,0, axisNormal),
                  new Vector3(t,t, axisNormal),
                  new Vector3(0,r, axisNormal),
                  new Vector3(-t,t, axisNormal),
                  new Vector3(-r,0, axisNormal),
                  new Vector3(-t,-t, axisNormal),
                  new Vector3(0,-r, axisNormal),
                  new Vector3(t,-t, axisNormal),
            };

            // A fan from the tip as in Circle; the reversed list is used when the cone points
            // backward.
            int[] _triangles = new int[]
            {
                0,1,2,
                0,2,3,
                0,3,4,
                0,4,5,
                0,5,6,
                0,6,7,
                0,7,8,
                0,8,1
            };

            int[] _trianglesReversed = new int[]
            {
                0, 2, 1,
                0, 3, 2,
                0, 4, 3,
                0, 5, 4,
                0, 6, 5,
                0, 7, 6,
                0, 8, 7,
                0, 1, 8
            };

            return new Mesh()
            {
                name = "circle",
                vertices = vertexPositions,
                normals = normals,
                triangles = pointForward ? _triangles : _trianglesReversed
            };
        }

        /// <summary>
        /// UV sphere with 24 longitude and 16 latitude slices
        /// </summary>
        private static Mesh Sphere(float diameter)
        {
            float r = diameter / 2;

            // 24 segments around the y axis and 16 rings between the two poles.
            int longs = 24;
            int lats = 16;

            //bottom pole + top pole + body (it's not a disc of grid like I thought it was)
            Vector3[] vertices = new Vector3[(longs + 1) * lats + 2];
            float pi = Mathf.PI;
            float pi2 = Mathf.PI * 2;

            // (24+1)·16+2 = 402 vertices: the top pole on +y at index 0, 16 rings of 25, and the
            // bottom pole at 401.
            vertices[0] = Vector3.up * r;

            for (int lat = 0; lat < lats; lat++)
            {
                // a2 is the angle from +y, (lat+1)/17 of π, so the rings run from π/17 to 16π/17
                // and the poles are left to their own vertices. sin2 is the ring radius factor and
                // cos2 the height.
                float a2 = pi * (lat + 1) / (lats + 1);
                float sin2 = Mathf.Sin(a2);
                float cos2 = Mathf.Cos(a2);

                for (int lon = 0; lon <= longs; lon++)
                {
                    // When lon == longs the angle is 0 again, so the 25th vertex repeats the first
                    // position and the ring closes on its own index; ring 0 uses indices 1–25, and
                    // 1 and 25 coincide.
                    float a1 = pi2 * (lon == longs ? 0 : lon) / longs;
                    float sin1 = Mathf.Sin(a1);
                    float cos1 = Mathf.Cos(a1);

                    vertices[lon + lat * (longs + 1) + 1] = new Vector3(sin2 * cos1, cos2, sin2 * sin1) * r;
                }
            }

            vertices[vertices.Length - 1] = Vector3.up * -r;

            Vector3[] normals = new Vector3[vertices.Length];
            for (int n = 0; n < vertices.Length; n++)
            {
                // The sphere is centered at the origin, so each normal is the direction of its
                // position.
                normals[n] = vertices[n].normalized;
            }

            // 402·6 = 2412 entries. The loops below fill 72 + 2160 + 72 = 2304 of them, and the
            // rest stay 0.
            int[] triangles = new int[vertices.Length * 2 * 3];

            int t = 0;
            //top pole to top ring
            for (int lon = 0; lon < longs; lon++)
            {
                // Each cap triangle is (lon+2, lon+1, 0); lon = 23 gives 25, 24, 0, using the seam
                // vertex.
                triangles[t++] = lon + 2;
                triangles[t++] = lon + 1;
                triangles[t++] = 0;
            }

            //slices
            for (int lat = 0; lat < lats - 1; lat++)
            {
                for (int lon = 0; lon < longs; lon++)
                {
                    // next is the same longitude on the ring below, 25 indices further on. Each
                    // quad is split into (current, current+1, next+1) and (current, next+1, next).
                    // The 16 rings give 15 bands.
                    int current = lon + lat * (longs + 1) + 1;
                    int next = current + longs + 1;

                    triangles[t++] = current;
                    triangles[t++] = current + 1;
                    triangles[t++] = next + 1;

                    triangles[t++] = current;
                    triangles[t++] = next + 1;
                    triangles[t++] = next;
                }
            }

            //bottom pole to bottom ring
            for (int lon = 0; lon < longs; lon++)
            {
                // Joins pole 401 to the last ring, 376–400, walked from its end: lon = 0 gives
                // 401, 399, 400 and lon = 23 gives 401, 376, 377.
                triangles[t++] = vertices.Length - 1;
                triangles[t++] = vertices.Length - (lon + 2) - 1;
                triangles[t++] = vertices.Length - (lon + 1) - 1;
            }

            return new Mesh()
            {
                name = "Sphere mesh",
                vertices = vertices,
                normals = normals,
                triangles = triangles
            };
        }

        /// <summary>
        /// Combines array of meshes into a single mesh.
        /// Used for vertices, normals and triangles.
        /// </summary>
        private static Mesh Combine(params Mesh[] parts)
        {
            // Starts from empty sequences. Concat only chains them, and the arrays are built by
            // ToArray below.
            IEnumerable<Vector3> vertices = new Vector3[0];
            IEnumerable<Vector3> normals = new Vector3[0];
            IEnumerable<int> triangles = new int[0];
            int offset = 0;

            foreach (Mesh p in parts)
            {
                vertices = vertices.Concat(p.vertices);
                normals = normals.Concat(p.normals);

                //Offset the values off triangle indices because the correspondent index tangent to the vertice index
                //is not going to start from 0
                int _offset = offset;
                // Select is lazy and only runs in ToArray after the loop. Copying offset into
                // _offset keeps each part's own shift; capturing offset itself would add the final
                // total to every index. For a 9-vertex Circle followed by a 16-vertex Pipe, the
                // circle's indices get +0, the pipe's +9 and the next part's +25.
                var tri = p.triangles.Select(index => index + _offset);
                triangles = triangles.Concat(tri);

                // Each part's normals must be as many as its vertices; otherwise the later normals
                // no longer line up with their vertices.
                offset += p.vertexCount;
            }

            return new Mesh()
            {
                name = "Combined mesh",
                vertices = vertices.ToArray(),
                normals = normals.ToArray(),
                triangles = triangles.ToArray()
            };
        }

        public static void WritePatientMeshToDMesh(Mesh patientMesh, int[] _regions, string path, int _laterality)
        {
            // The exported copies have x and y swapped and each triangle's second and third
            // indices swapped, made by the copying overloads, so patientMesh itself is unchanged.
            // Normals are not written.
            DMesh.DMeshField vertices = DMesh.DMeshField.Vector3ArrayField("vertices", FlipHandednessXY(patientMesh.vertices));
            DMesh.DMeshField elements = DMesh.DMeshField.ArrayField<int>("elements", FlipElementOrder(patientMesh.triangles));
            DMesh.DMeshField regions = DMesh.DMeshField.ArrayField<int>("regions", _regions);
            DMesh.DMeshField laterality = DMesh.DMeshField.ValueField<int>("laterality", _laterality);

            DMesh.DMeshObject mesh = new DMesh.DMeshObject("mesh", new DMesh.DMeshField[] { vertices, elements, regions, laterality });

            byte[] array = DMesh.DMeshConvert.ToByteArray(new DMesh.DMeshObject[] { mesh });

            // WriteAllBytes creates the file or overwrites an existing one at path.
            System.IO.File.WriteAllBytes(path, array);
        }
    }
}
