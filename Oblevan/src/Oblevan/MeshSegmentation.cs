/*
 * Labels each triangle of this object's mesh with a region index: seeds picked by raycast or by
 * stored coordinates grow into regions by flood fill, results from an external segmentation can be
 * taken in, and vertex colours show the outcome. Initialize must run first; it starts a background
 * thread that builds per-triangle neighbours, normals and centroids, and seeding needs the arrays
 * that OnTriangleAdjacencyBuilt stores. The regions array (region per triangle, 0 meaning
 * unassigned) and the domain array (true where a triangle is still free) are the state that
 * seeding, clearing and SetSegmentedRegions all update. The last meshRegions entry is a catch-all
 * region addressed by its own Index rather than its position.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using UnityEngine;

namespace Oblevan
{
    public class MeshSegmentation : MonoBehaviour
    {
        public event System.Action TriangleAdjacencyBuilt;
        public event System.Action<int, Vector3, MeshRegion> MeshRegionSeedSet;

        int[] triangleNeighbors;
        Vector3[] triangleNormals;
        Vector3[] triangleCentroids;

        /// <summary>
        /// One entry per triangle holding its region index, 0 for unassigned; domain runs parallel
        /// and is false for triangles claimed by a finished segmentation.
        /// </summary>
        int[] regions;
        bool[] domain;

        MeshRegion[] meshRegions;

        int numTriangles;
        int numVertices;
        int numRegions;
        int otherRegionIndex;

        public void Initialize(MeshRegion[] meshRegions)
        {

            MeshFilter meshFilter;
            meshFilter = gameObject.GetComponent<MeshFilter>();
            // triangles.Length counts indices, three per triangle, hence the divisions by 3 below:
            // a mesh with 300 indices gives 100 entries in regions and domain.
            numTriangles = meshFilter.sharedMesh.triangles.Length;
            numVertices = meshFilter.sharedMesh.vertices.Length;
            numRegions = meshRegions.Length;
            // The last region's Index is kept so per-triangle values equal to it are routed to
            // meshRegions.Last() instead of indexing the array by that value.
            otherRegionIndex = meshRegions.Last().Index;
            meshFilter.sharedMesh.colors32 = new Color32[numVertices];
            regions = new int[numTriangles / 3];
            this.meshRegions = meshRegions;
            domain = new bool[numTriangles / 3];
            for (int i = 0, length = domain.Length; i < length; i++)
            {
                domain[i] = true;
            }

            //Building triangle adjacency list
            Vector3[] vertices = meshFilter.sharedMesh.vertices;
            int[] triangles = meshFilter.sharedMesh.triangles;
            Thread thread = new Thread(() =>
            {
                TriangleAdjacencyRunner.BuildTriangleAdjacency(triangles, vertices, OnTriangleAdjacencyBuilt);
            });
            thread.Start();
        }

        public void SetMeshRegionSeed(RaycastHit hit, MeshRegion region)
        {
            int seed;

            seed = hit.triangleIndex;
            RunFloodFill(seed, hit.point, region);
        }

        public void SetMeshRegionSeeds(List<SeedPoint> seedPoints)
        {
            foreach (SeedPoint sp in seedPoints)
            {
                float distance = float.MaxValue;
                int seed = 0;
                // Linear nearest-centroid search; the strict comparison keeps the lowest triangle
                // index on ties, and with no centroids the seed stays at triangle 0.
                for (int i = 0, len = triangleCentroids.Length; i < len; i++)
                {
                    if ((triangleCentroids[i] - sp.coords).magnitude < distance)
                    {
                        distance = (triangleCentroids[i] - sp.coords).magnitude;
                        seed = i;
                    }
                }

                // Other region indices are used directly as array positions, which relies on
                // meshRegions[k].Index equalling k for all but the last region.
                MeshRegion region = sp.regionIndex == otherRegionIndex ? meshRegions.Last() : meshRegions[sp.regionIndex];
                RunFloodFill(seed, sp.coords, region);
            }
        }

        private void RunFloodFill(int seed, Vector3 coords, MeshRegion region)
        {
            // The flood fill receives the current regions array; every triangle it returns is then
            // stamped with this region's index before the seed lists and colours are updated.
            List<int> floodFill = TriangleMeshFloodFill.Run(seed, region.Index, triangleNeighbors, triangleNormals, triangleCentroids, regions);

            for (int i = 0, ffLength = floodFill.Count; i < ffLength; i++)
            {
                regions[floodFill[i]] = region.Index;
            }

            // Both branches do the same bookkeeping and differ only in how the target region is
            // found: by position for the catch-all, by Index otherwise.
            if (region.Index == otherRegionIndex)
            {
                meshRegions.Last().Seed.AddRange(floodFill);
                meshRegions.Last().SeedCoordinates.Add(coords);
                meshRegions.Last().SetSeed();
            }
            else
            {
                meshRegions[region.Index].Seed.AddRange(floodFill);
                meshRegions[region.Index].SeedCoordinates.Add(coords);
                meshRegions[region.Index].SetSeed();
            }

            MeshRegionSeedSet?.Invoke(seed, coords, region);
            ColorMesh();
        }

        public void OnClearMeshRegion(MeshRegion region)
        {
            // Clearing is two-stage: a segmented region first loses only its grown area, which
            // returns to the domain, and its seed triangles are re-stamped so the seed survives; a
            // call while the region is not segmented clears the seed itself.
            if (region.IsSegmented)
            {
                for (int i = 0, len = region.Area.Count; i < len; i++)
                {
                    regions[region.Area[i]] = 0;
                    domain[region.Area[i]] = true;
                }
                region.ClearSegmentation();

                for (int i = 0, len = region.Seed.Count; i < len; i++)
                {
                    regions[region.Seed[i]] = region.Index;
                }
            }
            else
            {
                for (int i = 0, len = region.Seed.Count; i < len; i++)
                {
                    regions[region.Seed[i]] = 0;
                }
                region.ClearSeed();
            }
            ColorMesh();
        }

        private void ClearAllMeshRegions()
        {
            for (int i = 1; i < meshRegions.Length; i++)
            {
                meshRegions[i].Reset();
            }
            // Fresh arrays replace the old ones, so an array earlier returned by GetRegions or
            // GetDomain, or passed to SetSegmentedRegions, no longer reflects this object.
            regions = new int[numTriangles / 3];
            domain = new bool[numTriangles / 3];
            for (int i = 0; i < domain.Length; i++)
            {
                domain[i] = true;
            }
        }

        private void ClearAllSeeds()
        {
            for (int i = 1; i < meshRegions.Length; i++)
            {
                for (int j = 0, len = meshRegions[i].Seed.Count; j < len; j++)
                {
                    regions[meshRegions[i].Seed[j]] = 0;
                }
                meshRegions[i].ClearSeed();
            }
        }

        public void ClearAllMeshRegionsAndSeeds()
        {
            // ClearAllSeeds runs second and writes its zeros into the newly allocated regions
            // array; the mesh is then recoloured once.
            ClearAllMeshRegions();
            ClearAllSeeds();
            ColorMesh();
        }

        public void ColorMesh()
        {
            Mesh mesh;
            Color32[] colors;
            int[] triangles;
            Color32 regionColor;

            mesh = gameObject.GetComponent<MeshFilter>().sharedMesh;
            // Starts from a default (all-zero) colour array, so vertices in no region stay
            // transparent black, and a vertex shared by triangles of several regions keeps the
            // colour written last. For triangle 7 the coloured vertices are triangles[21],
            // triangles[22] and triangles[23].
            colors = new Color32[mesh.vertices.Length];
            triangles = mesh.triangles;

            for (int i = 1, len = meshRegions.Length; i < len; i++)
            {
                regionColor = meshRegions[i].Color;
                if (meshRegions[i].Area != null)
                {
                    for (int j = 0, areaLen = meshRegions[i].Area.Count; j < areaLen; j++)
                    {
                        colors[triangles[meshRegions[i].Area[j] * 3]] = regionColor;
                        colors[triangles[meshRegions[i].Area[j] * 3 + 1]] = regionColor;
                        colors[triangles[meshRegions[i].Area[j] * 3 + 2]] = regionColor;
                    }
                }

                if (meshRegions[i].Seed != null)
                {
                    for (int j = 0, len2 = meshRegions[i].Seed.Count; j < len2; j++)
                    {
                        colors[triangles[meshRegions[i].Seed[j] * 3]] = regionColor;
                        colors[triangles[meshRegions[i].Seed[j] * 3 + 1]] = regionColor;
                        colors[triangles[meshRegions[i].Seed[j] * 3 + 2]] = regionColor;
                    }
                }
            }
            mesh.colors32 = colors;
        }

        public MeshRegion GetMeshRegion(int index)
        {
            foreach (MeshRegion region in meshRegions)
            {
                if (region.Index == index)
                {
                    return region;
                }
            }
            return null;
        }

        public int[] GetRegions()
        {
            // Returns the live array, not a copy; later seeding or clearing changes what the
            // caller sees until ClearAllMeshRegions replaces it.
            return regions;
        }

        public int GetRegionsCount()
        {
            return numRegions;
        }

        public bool[] GetDomain()
        {
            return domain;
        }

        /// <summary>
        /// Packs four floats per seed coordinate, skipping meshRegions[0]: region index first, then
        /// y, x, z in that order. Two seeds in region 2 at (1,2,3) and (4,5,6) give
        /// 2,2,1,3,2,5,4,6.
        /// </summary>
        public float[] GetSeedCoords()
        {
            int seedsNumber = 0;
            for (int i = 1; i < meshRegions.Length; i++)
            {
                seedsNumber += meshRegions[i].SeedCoordinates.Count;
            }

            float[] seedCoords = new float[seedsNumber * 4];

            for (int i = 1, j = 0; i < meshRegions.Length; i++)
            {
                foreach (Vector3 v in meshRegions[i].SeedCoordinates)
                {
                    seedCoords[j++] = meshRegions[i].Index;
                    seedCoords[j++] = v.y;
                    seedCoords[j++] = v.x;
                    seedCoords[j++] = v.z;
                }
            }

            return seedCoords;
        }

        private void OnTriangleAdjacencyBuilt(int[] neighbors, float[] normals, float[] centroids)
        {
            triangleNeighbors = neighbors;

            int normalsNumber;
            int centroidsNumber;

            // The worker hands back flat arrays with three floats per triangle, unpacked here into
            // Vector3s; normals of length 6 become two vectors.
            normalsNumber = normals.Length / 3;
            centroidsNumber = centroids.Length / 3;
            triangleNormals = new Vector3[normalsNumber];
            triangleCentroids = new Vector3[centroidsNumber];

            for (int i = 0; i < normalsNumber; i++)
            {
                triangleNormals[i].x = normals[i * 3];
                triangleNormals[i].y = normals[i * 3 + 1];
                triangleNormals[i].z = normals[i * 3 + 2];
            }

            for (int i = 0; i < centroidsNumber; i++)
            {
                triangleCentroids[i].x = centroids[i * 3];
                triangleCentroids[i].y = centroids[i * 3 + 1];
                triangleCentroids[i].z = centroids[i * 3 + 2];
            }

            TriangleAdjacencyBuilt?.Invoke();
        }

        /// <summary>
        /// Adopts the caller's array as the regions state rather than copying it, appends each
        /// labelled triangle to its region's Area without clearing earlier entries, and marks it
        /// out of the domain; zero entries leave domain as it was.
        /// </summary>
        public void SetSegmentedRegions(int[] regions, bool recolorMesh = true)
        {
            for (int i = 0, length = regions.Length; i < length; i++)
            {
                if (regions[i] != 0)
                {
                    if (regions[i] == otherRegionIndex)
                    {
                        meshRegions.Last().Area.Add(i);
                    }
                    else
                    {
                        meshRegions[regions[i]].Area.Add(i);
                    }

                    domain[i] = false;
                }
            }

            this.regions = regions;
            if (recolorMesh)
            {
                ColorMesh();
            }
        }
    }
}
