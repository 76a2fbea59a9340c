/*
 * Grows a region of triangles from a seed by breadth-first search over a neighbor table with three
 * entries per triangle, where a negative entry means no neighbor. Triangles already carrying a
 * nonzero label other than region act as barriers. A neighbor joins if its centroid lies within
 * maxDistance of the seed's centroid and its normal passes angle tests against both the seed and
 * the current triangle. The result lists the seed first, then triangles in the order they were
 * added.
 */
using System.Collections.Generic;
using UnityEngine;

public static class TriangleMeshFloodFill
{
    public static List<int> Run(int seed, int region, int[] triangleNeighbors, Vector3[] triangleNormals, Vector3[] triangleCentroids, int[] triangleLabels)
    {
        float normalThreshold = 180.0f, parallelThreshold = 180.0f, maxDistance = 3.0f;

        int neighborCount   = triangleNeighbors.Length / 3;

        // At 180 degrees the cosine is -1, so for unit normals neither angle test ever rejects a
        // triangle and only the distance limit applies. maxDistance 3 gives a squared limit of 9.
        float normThreshCos = Mathf.Cos(Mathf.Deg2Rad * normalThreshold);
        float paraThreshCos = Mathf.Cos(Mathf.Deg2Rad * parallelThreshold);
        float distThreshSqr = Mathf.Pow(maxDistance, 2.0f);

        var visited         = new List<bool>(neighborCount);

        for (int i = 0; i < neighborCount; i++)
            visited.Add(triangleLabels[i] != 0 && triangleLabels[i] != region ? true : false);

        var regionTriangles = new List<int>(32768);
        var queue           = new Queue<int>();
        queue.Enqueue(seed);
        regionTriangles.Add(seed);

        var seedNormal      = triangleNormals[seed];
        var seedCentroid    = triangleCentroids[seed];

        while(queue.Count > 0)
        {
            int current      = queue.Peek(); queue.Dequeue();
            // A triangle is marked when it is dequeued, so each one is expanded at most once.
            if (visited[current]) continue;
            visited[current]    = true;

            var currentNormal   = triangleNormals[current];

            for (int i = 0; i < 3; i++)
            {
                // Row-major lookup: triangle 5, side 2 reads entry 5*3+2 = 17.
                int neighbor    = triangleNeighbors[sub2indRMO(3, current, i)];
                if(neighbor < 0 || visited[neighbor])   continue;

                var otherCentroid   = triangleCentroids[neighbor];
                // Squared distances are compared to avoid a square root. A rejected triangle is
                // marked visited so it is not tested again from another side.
                if (Vector3.Dot(seedCentroid - otherCentroid, seedCentroid - otherCentroid) > distThreshSqr)
                {
                    visited[neighbor] = true;
                    continue;
                }

                var otherNormal     = triangleNormals[neighbor];

                if (Vector3.Dot(seedNormal, otherNormal) < normThreshCos)
                {
                    visited[neighbor] = true;
                    continue;
                }
                if (Vector3.Dot(currentNormal, otherNormal) < paraThreshCos)
                {
                    visited[neighbor] = true;
                    continue;
                }

                regionTriangles.Add(neighbor);
                queue.Enqueue(neighbor);
            }
        }

        return regionTriangles;
    }

    static int sub2indRMO(int numCols, int row, int col)
    {
        return row * numCols + col;
    }
}
