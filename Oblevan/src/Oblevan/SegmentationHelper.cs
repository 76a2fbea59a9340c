using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Oblevan
{
    /// <summary>
    /// Index 0 of meshes and nameAbbreviations is the "None" entry. Awake and the name lists skip
    /// it, so index i of a returned list is mesh i + 1. ColorMesh and SetMeshTransparency index
    /// meshes directly.
    /// </summary>
    public class SegmentationHelper : MonoBehaviour
    {
        /// <summary>Set in the editor</summary>
        [SerializeField]
        private MeshFilter[] meshes;
        /// <summary>Set in the editor</summary>
        [SerializeField]
        private List<string> nameAbbreviations;

        private Color materialDefaultColor;

        public void Awake()
        {
            // Read from meshes[1] before its material is replaced by the copy below. At least two
            // meshes must be assigned.
            materialDefaultColor = meshes[1].GetComponent<MeshRenderer>().material.GetColor("_Color");
            // Skip first mesh since it is the "None" mesh
            foreach (MeshFilter mesh in meshes.Skip(1))
            {
                // Initialiaze color array (and mesh transparency)
                Color32[] transparentVertexColors = new Color32[mesh.mesh.vertices.Length];
                for (int i = 0; i < transparentVertexColors.Length; i++)
                {
                    transparentVertexColors[i] = new Color32(0, 0, 0, 0);
                }

                // One color per vertex is required. Alpha 0 leaves every region without color
                // until ColorMesh is called.
                mesh.mesh.colors32 = transparentVertexColors;

                // Instantiate material copy so that each mesh can have its own settings
                Material instanceMaterial = Instantiate(mesh.GetComponent<MeshRenderer>().material);
                instanceMaterial.SetFloat("_ClipAlpha", 1); // Set to fully transparent
                mesh.GetComponent<MeshRenderer>().material = instanceMaterial;
            }
        }

        /// <summary>
        /// Sets the vertex color for a certain mesh
        /// </summary>
        public void ColorMesh(int region, Color32 color)
        {
            // region indexes meshes directly, so 0 addresses the "None" mesh.
            Color32[] colors = new Color32[meshes[region].mesh.vertices.Length];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = color;
            }

            meshes[region].mesh.colors32 = colors;
        }

        /// <summary>
        /// Sets the clip mode of the material
        /// </summary>
        public void SetMeshTransparency(bool value, MeshRegion region)
        {
            Material instanceMaterial = meshes[region.Index].GetComponent<MeshRenderer>().material;
            // 2 selects transparency and 1 selects clipping in the shader.
            instanceMaterial.SetInt("_UseTransparency", value ? 2 : 1);

            if (value) // Transparency
            {
                // With the collider off, raycasts pass through a transparent region.
                meshes[region.Index].GetComponent<MeshCollider>().enabled = false;
                if (region.IsSeedSet)
                {
                    // The first vertex stands for the whole mesh, since ColorMesh gives all
                    // vertices one color.
                    instanceMaterial.SetColor("_ClipColor", meshes[region.Index].mesh.colors[0]);
                }
                else
                {
                    instanceMaterial.SetColor("_ClipColor", materialDefaultColor);
                }
            }
            else // Clipping
            {
                meshes[region.Index].GetComponent<MeshCollider>().enabled = true;
            }
        }

        public List<string> GetMeshNames()
        {
            List<string> meshNames = new List<string>(meshes.Length - 1);
            // Skipping first mesh element since it is the "None" mesh
            foreach (MeshFilter mesh in meshes.Skip(1))
            {
                meshNames.Add(mesh.name);
            }

            return meshNames;
        }

        public List<string> GetMeshNameAbbreviations()
        {
            return nameAbbreviations.Skip(1).ToList();
        }

        public Camera GetCamera()
        {
            // First Camera on this object or its children, or null if there is none.
            return GetComponentInChildren<Camera>();
        }
    }
}
