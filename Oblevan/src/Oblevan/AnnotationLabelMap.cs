/*
 * Holds a segmentation label volume in two parallel stores: a 3D array that edits write to, and a
 * flat array in z, then x, then y order that is passed to a native image. Edits record which label
 * values changed. BuildEditedMeshes then copies the 3D data into the flat array, triangulates each
 * changed label on a worker thread, and hands the results back through
 * ThreadSyncUtility.Synchronize. OnMeshBuilt turns them into Unity meshes and reports them through
 * MeshesBuilt. Label values map to names through a dictionary filled per product. That dictionary
 * has to be built before meshing, because mesh names are read from it.
 */
using Oblevan.DMesh;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Rendering;

namespace Oblevan
{
    public class AnnotationLabelMap
    {
        /// <summary>
        /// The flat copy of data3D. It is kept in step on each point edit, and resynchronised by
        /// Update1DData before meshing and label extraction.
        /// </summary>
        private short[] dataShort { get; set; }
        public bool hasChanged { get; set; }
        public short[,,] data3D { get; set; }
        public Dictionary<int, string> labelDictionary;
        /// <summary>
        /// Label values whose surfaces must be rebuilt, kept unique, sorted and at least 1 by
        /// AddEditedIndex.
        /// </summary>
        public List<int> editedIndexes;
        private Vector3 voxelSize;

        #region Native Variables

        /// <summary>
        /// Called at the end of OnMeshBuilt with the meshes and their label values. It must be
        /// assigned before any meshes are built.
        /// </summary>
        public Action<UnityEngine.Mesh[], int[], AnnotationLabelMap> MeshesBuilt;
        /// <summary>
        /// Native image handle created over dataShort in the constructors and used for
        /// triangulation.
        /// </summary>
        private nint labelMapPointer;
        public nint optionsPtr;

        #endregion
        public short[] DataShort
        {
            get { return dataShort; }
        }

        public AnnotationLabelMap(short[] labelmap, MedicalImage<short> image, short[,,] data3d)
        {
            this.data3D = data3d;
            this.dataShort = labelmap;
            this.hasChanged = false;
            this.voxelSize = image.voxelSize;
            this.editedIndexes = new List<int>();
            this.labelMapPointer = DImageLibrary.NewImage(dataShort, new Vector3Int(image.voxelDimensions.x, image.voxelDimensions.y, image.voxelDimensions.z));
        }



        /// <summary>
        /// Builds all-zero arrays and a native image over the flat one.
        /// </summary>
        public AnnotationLabelMap(MedicalImage<short> image, string annotationName)
        {
            short[] labelmap = new short[image.voxelDimensions.x * image.voxelDimensions.y * image.voxelDimensions.z];
            this.data3D = new short[image.voxelDimensions.x, image.voxelDimensions.y, image.voxelDimensions.z];
            this.dataShort = labelmap;
            this.hasChanged = false;
            this.voxelSize = image.voxelSize;
            this.editedIndexes = new List<int>();
            this.labelMapPointer = DImageLibrary.NewImage(dataShort, new Vector3Int(image.voxelDimensions.x, image.voxelDimensions.y, image.voxelDimensions.z));
        }

        /// <summary>
        /// Unpacks the flat label map into a 3D array in the same z, x, y order that Update1DData
        /// writes back, so the two stay consistent. The label map must hold at least X·Y·Z entries.
        /// </summary>
        public static AnnotationLabelMap FromAnnotationData(short[] labelmap, string casePath, MedicalImage<short> image)
        {
            var data3D = new short[image.voxelDimensions.x, image.voxelDimensions.y, image.voxelDimensions.z];
            int i = 0;
            for (int z = 0; z < image.voxelDimensions.z; z++)
            {
                for (int x = 0; x < image.voxelDimensions.x; x++)
                {
                    for (int y = 0; y < image.voxelDimensions.y; y++)
                    {
                        data3D[x, y, z] = labelmap[i++];
                    }
                }
            }

            return new AnnotationLabelMap(labelmap, image, data3D);
        }

        /// <summary>
        /// The edited label values are copied to an array before the thread starts, so later edits
        /// do not change this build. The flat data is refreshed first so that triangulation sees
        /// edits made only to data3D, such as those from ClearAnnotation.
        /// </summary>
        public void BuildEditedMeshes(MedicalImage<short> image)
        {
            MeshData[] meshDatas = new MeshData[editedIndexes.Count];
            var editedIndicesArr = editedIndexes.ToArray();
            Update1DData();
            new System.Threading.Thread(() =>
            {
                for (int i = 0; i < meshDatas.Length; i++)
                {

                    MeshData meshData = DImageLibrary.TriangulateLabelImage(this.labelMapPointer, image, editedIndicesArr[i]);
                    // A label no longer in the image (cleared or erased) has no surface, so no mesh.
                    if (meshData == null)
                        continue;

                    labelDictionary.TryGetValue(editedIndicesArr[i], out meshData.name);
                    meshDatas[i] = meshData;
                }

                // Null results are filtered out of both arrays with the same index test, so each
                // remaining mesh stays paired with its label value. For example, with labels
                // {2,5,7} and label 5 empty, the result is two meshes for labels {2,7}.
                ThreadSyncUtility.Synchronize(() =>
                {
                    OnMeshBuilt(meshDatas.Where(m => m != null).ToArray(), editedIndicesArr.Where((index, i) => meshDatas[i] != null).ToArray());

                });
            }).Start();

        }

        public void OnMeshBuilt(MeshData[] meshDatas, int[] editedIndicesArr)
        {
            int length = meshDatas.Length;
            UnityEngine.Mesh[] meshes = new UnityEngine.Mesh[length];
            for (int i = 0; i < length; i++)
            {
                // Each triangle gets region -1 when the native triangle mesh is created. The
                // vertices and elements are then read back from that native mesh, and the native
                // copy is freed once the Unity mesh is built.
                int[] regions = new int[meshDatas[i].triangles.Length / 3];
                Parallel.For(0, regions.Length, (j) =>
                {
                    regions[j] = -1;
                });
                nint meshPtr = DMeshLibrary.NewTriangleMesh(meshDatas[i].vertices, meshDatas[i].triangles, regions);

                var vertices = DMeshLibrary.GetVertices(meshPtr);
                var triangles = DMeshLibrary.GetElements(meshPtr);
                Color[] colors = new Color[vertices.Length];
                Parallel.For(0, vertices.Length, (j) =>
                {
                    // Every vertex gets the same semi-transparent colour.
                    colors[j] = new Color(0.89f, 0.855f, 0.788f, 0.5f); ;
                });
                // 32-bit indices let a mesh have more than 65,535 vertices.
                UnityEngine.Mesh newMesh = new UnityEngine.Mesh
                {
                    indexFormat = IndexFormat.UInt32,
                    name = meshDatas[i].name,
                    vertices = vertices,
                    triangles = triangles,
                    colors = colors
                };
                newMesh.RecalculateNormals();
                meshes[i] = newMesh;
                DMeshLibrary.DeleteTriangleMesh(ref meshPtr);
            }
            hasChanged = false;
            MeshesBuilt(meshes, editedIndicesArr, this);
        }

        /// <summary>
        /// Returns a binary mask the size of the volume: 1 where a voxel holds labelIndex, and 0
        /// elsewhere.
        /// </summary>
        public short[] GetLabelWithIndex(int labelIndex)
        {
            this.Update1DData();
            List<short> labelData = new List<short>();
            foreach (var marker in dataShort)
            {
                if (marker == labelIndex)
                {
                    labelData.Add(1);
                }
                else
                {
                    labelData.Add(0);
                }
            }
            return labelData.ToArray();
        }

        public void AddPoint(DicomPoint point)
        {
            // Nothing changes, and no label is marked edited, when the voxel already holds the
            // value.
            if (data3D[point.x, point.y, point.z] == point.value)
            {
                return;
            }
            // Flat index z·X·Y + x·Y + y matches the unpacking order. In a 4×3×2 volume, the point
            // (1,2,1) maps to 1·12 + 1·3 + 2 = 17.
            int oneDindex = point.z * data3D.GetLength(0) * data3D.GetLength(1) + point.x * data3D.GetLength(1) + point.y;
            // Both the old and the new label are marked edited, since painting a voxel changes
            // both surfaces. A voxel of label 3 painted with 5 adds 3 and 5.
            AddEditedIndex(data3D[point.x, point.y, point.z]);
            data3D[point.x, point.y, point.z] = (short)point.value;
            AddEditedIndex(data3D[point.x, point.y, point.z]);
            dataShort[oneDindex] = (short)point.value;
            hasChanged = true;
        }

        internal DicomPoint GetPoint(IntVector3 intVector)
        {
            return this.GetPoint(intVector.x, intVector.y, intVector.z);
        }

        internal DicomPoint GetPoint(long x, long y, long z)
        {
            // The long coordinates are cast to int for the returned point.
            return new DicomPoint((int)x, (int)y, (int)z, data3D[x, y, z]);
        }

        public void RemovePoint(DicomPoint point)
        {
            if (data3D[point.x, point.y, point.z] == point.value)
            {
                return;
            }

            AddEditedIndex(data3D[point.x, point.y, point.z]);
            data3D[point.x, point.y, point.z] = 0;
            int oneDindex = point.z * data3D.GetLength(0) * data3D.GetLength(1) + point.x * data3D.GetLength(1) + point.y;
            dataShort[oneDindex] = 0;
            hasChanged = true;
        }

        /// <summary>
        /// Returns null when the dictionary has no entry for the index.
        /// </summary>
        public string GetLabelNameWithIndex(int index)
        {
            var labelname = "";
            labelDictionary.TryGetValue(index, out labelname);
            return labelname;
        }

        /// <summary>
        /// Only data3D is cleared here. The flat array picks up the change at the next
        /// Update1DData, which runs in BuildEditedMeshes and GetLabelWithIndex.
        /// </summary>
        public void ClearAnnotation(int index)
        {
            AddEditedIndex(index);
            for (int x = 0; x < data3D.GetLength(0); x++)
            {
                for (int y = 0; y < data3D.GetLength(1); y++)
                {
                    for (int z = 0; z < data3D.GetLength(2); z++)
                    {
                        if (data3D[x, y, z] == index)
                        {
                            data3D[x, y, z] = 0;
                        }
                    }
                }
            }
        }

        public void ClearData()
        {
            Array.Clear(dataShort, 0, dataShort.Length);
            Array.Clear(data3D, 0, data3D.Length);
        }

        public void AddEditedIndex(int index)
        {
            // Value 0 and negative values are never recorded, so they are never rebuilt as meshes.
            if (editedIndexes.Contains(index) || index < 1)
            {
                return;
            }
            editedIndexes.Add(index);
            editedIndexes.Sort();
        }

        private void Update1DData()
        {
            int i = 0;
            for (int z = 0; z < data3D.GetLength(2); z++)
            {
                for (int x = 0; x < data3D.GetLength(0); x++)
                {
                    for (int y = 0; y < data3D.GetLength(1); y++)
                    {
                        dataShort[i++] = data3D[x, y, z];
                    }
                }
            }
        }

        private static Gradient GetColor(string name)
        {
            return new Gradient();
        }

        /// <summary>
        /// Counts matching voxels in the flat array and multiplies by the volume of one voxel. For
        /// example, 2,000 voxels of 0.5 × 0.5 × 1 give 500, which FormatMl divides by 1,000 to show
        /// as 0.5 with the millilitre shorthand.
        /// </summary>
        public string GetVolume(int labelIndex)
        {
            int voxels = 0;
            for (int i = 0; i < dataShort.Length; i++)
            {
                if (dataShort[i] == labelIndex)
                {
                    voxels++;
                }
            }
            float millimeterLength = voxels * (voxelSize.x * voxelSize.y * voxelSize.z);
            return FormatMl(millimeterLength);
        }

        private string FormatMl(float value)
        {
            value /= 1000;
            return Format(value, false) + " " + UnitHelper.GetShorthand(Unit.Milliliter);
        }

        private string Format(float value, bool noDecimals = false)
        {
            if (noDecimals)
            {
                return string.Format("{0:0}", value);
            }
            else
            {
                // Up to two decimals, with trailing zeros dropped, so 0.5 prints as "0.5" and
                // 1.256 as "1.26".
                return string.Format("{0:0.##}", value);
            }
        }

        /// <summary>
        /// Keys are list positions, so key 0 is "softTissue". For the ankle the keys run 0–30, and
        /// for the wrist 0–15. Any other product leaves the dictionary empty.
        /// </summary>
        internal void BuildLabelDictionary(ProductName productName)
        {
            Dictionary<int, string> info = new Dictionary<int, string>();
            List<string> labels = new List<string>();
            if (productName == ProductName.OrthoAnkle)
            {
                string[] ankleLabels = { "softTissue", "Tibia", "Fibula", "Talus", "Calcaneus", "Navicular", "Cuboid", "MedialCuneiform", "IntermediateCuneiform", "LateralCuneiform",
                        "Metatarsal1", "Metatarsal2", "Metatarsal3", "Metatarsal4", "Metatarsal5",
                        "ProximalPhalanx1", "ProximalPhalanx2", "ProximalPhalanx3", "ProximalPhalanx4", "ProximalPhalanx5", "Sesamoid1", "Sesamoid2",
                        "DistalPhalanx1", "MiddlePhalanx2", "MiddlePhalanx3", "MiddlePhalanx4", "MiddlePhalanx5", "DistalPhalanx2", "DistalPhalanx3", "DistalPhalanx4", "DistalPhalanx5" };
                labels.AddRange(ankleLabels);
            }
            else if (productName == ProductName.OrthoWrist)
            {
                string[] wristLabels = { "softTissue", "Radius", "Ulna", "Scaphoid", "Lunate", "Triquetrum", "Pisiform", "Hamate",
            "Capitate", "Trapezoid", "Trapezium", "Metacarpal1", "Metacarpal2", "Metacarpal3", "Metacarpal4", "Metacarpal5"};
                labels.AddRange(wristLabels);
            }
            for (int i = 0; i < labels.Count; i++)
            {
                info.Add(i, labels[i]);
            }
            labelDictionary = info;
        }
    }
}
