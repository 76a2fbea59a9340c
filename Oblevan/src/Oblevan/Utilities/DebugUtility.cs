using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine;

namespace Oblevan.Utilities
{
	public static class DebugUtility
	{
		// bone names of the ankle segmentation, indexed by region
		private static readonly string[] ankleBoneNames =
		{
			null,
			"tibia",
			"fibula",
			"talus",
			"calcaneus",
			"navicular",
			"cuboid",
			"medial_cuneiform",
			"intermediate_cuneiform",
			"lateral_cuneiform",
			"metatarsal_1",
			"metatarsal_2",
			"metatarsal_3",
			"metatarsal_4",
			"metatarsal_5",
		};

		// bone names of the wrist segmentation, indexed by region
		private static readonly string[] wristBoneNames =
		{
			null,
			"radius",
			"ulna",
			"scaphoid",
			"lunate",
			"triquetrum",
			"pisiform",
			"hamate",
			"capitate",
			"trapezoid",
			"trapezium",
			"metacarpal_1",
			"metacarpal_2",
			"metacarpal_3",
			"metacarpal_4",
			"metacarpal_5",
		};

		/// <summary>
		/// Saves segmented meshes to an STL respectively
		/// </summary>
		/// <param name="fullMesh"></param>
		/// <param name="regions"></param>
		/// <param name="numRegions"></param>
		/// <param name="folderPath"></param>
		public static void SaveSegmentedMeshesToSTL(Mesh fullMesh, int[] regions, int numRegions, string folderPath)
		{
			// Expects regions to hold one region index per triangle, each in the range 0 to
			// numRegions - 1.
			int maxRegions = numRegions;
			var vertices = fullMesh.vertices;
			var triangles = fullMesh.triangles;

			List<Vector3>[] regionVertices = new List<Vector3>[maxRegions];
			for (int i = 0; i < maxRegions; i++)
			{
				regionVertices[i] = new List<Vector3>();
			}

			for (int i = 0; i < regions.Length; i++)
			{
				// Triangles are stored as index triples; triangle 2 uses entries 6, 7 and 8.
				int triangleIndex = i * 3;
				int v0 = triangles[triangleIndex];
				int v1 = triangles[triangleIndex + 1];
				int v2 = triangles[triangleIndex + 2];

				// Vertices are copied per triangle, so shared vertices repeat and the output is an
				// unindexed triangle list.
				regionVertices[regions[i]].Add(vertices[v0]);
				regionVertices[regions[i]].Add(vertices[v1]);
				regionVertices[regions[i]].Add(vertices[v2]);
			}

			// save each named region, region 0 is saved separately as the leftovers
			for (int i = 1; i < maxRegions; i++)
			{
				// The name table follows the product; numRegions must not exceed the chosen
				// table's length, which is 16 for the wrist and 15 for the ankle.
				if (ProductManager.productName == ProductName.OrthoWrist)
				{
					// folderPath is concatenated directly, so it needs a trailing separator.
					STLStream.Write(regionVertices[i].ToArray(), folderPath + wristBoneNames[i] + ".stl");
				}
				else
				{
					STLStream.Write(regionVertices[i].ToArray(), folderPath + ankleBoneNames[i] + ".stl");
				}
			}

			// save leftovers that are not in the list
			STLStream.Write(regionVertices[0].ToArray(), folderPath + "left_over.stl");
			// save the full mesh too
			STLStream.Write(fullMesh, folderPath + "full.stl");
		}

		/// <summary>
		/// Compress a directory and save it as a ZIP archive
		/// </summary>
		/// <param name="folderPath">Directory to compress</param>
		/// <param name="destinationPath">Path of the ZIP archive to create</param>
		public static void CompressFolder(string folderPath, string destinationPath)
		{
			ZipFile.CreateFromDirectory(folderPath, destinationPath);
		}

		/// <summary>
		/// Save a directory to another directory (designed for FileIO)
		/// </summary>
		/// <param name="destinationPath">Full path of the folder to save to</param>
		public static void SaveFolder(string folderPath, string destinationPath)
		{
			foreach (string file in Directory.GetFiles(folderPath))
			{
				try
				{
					// File.Copy without overwrite throws if the target already exists; failures
					// are logged and the remaining files are still copied.
					File.Copy(file, Path.Combine(destinationPath, Path.GetFileName(file)));
				}
				catch (System.Exception e)
				{
					Debug.Log("Unable to copy a file: " + e.ToString());
				}
			}
		}
	}
}
