/*
 * Builds on-screen axis displays using a material and color held by a single scene component.
 * Awake stores that component in a static field that every static builder reads, so Awake must run
 * before any builder is called. Each builder makes a pole mesh as long as the axis and wraps it in
 * a world or local display slot.
 */
using UnityEngine;

namespace Oblevan
{
    public class AxisUtility : MonoBehaviour
    {
        private static AxisUtility instance;

        public readonly Color defaultColor = Color.red;
        [SerializeField]
        private Material defaultMaterial;

        public void Awake()
        {
            instance = this;
        }

        /// <summary>
        /// Lengthens the axis by extendLength, half at each end, before the mesh is built. Example:
        /// extendLength 10 moves start back by 5 and end forward by 5 along direction.
        /// </summary>
        public static WorldAxisDisplaySlot BuildWorldAxisDisplay(Axis axis, Transform parent, Color? color = null, float extendLength = 0)
        {
            axis.start -= axis.direction * extendLength * 0.5f;
            axis.end += axis.direction * extendLength * 0.5f;
            Mesh generatedMesh = MeshUtility.PoleMesh(axis.length, 1);
            // A null color falls back to defaultColor, which is red.
            return new WorldAxisDisplaySlot(axis, parent, instance.defaultMaterial, axis.name, generatedMesh) { color = color ?? instance.defaultColor };
        }

        public static LocalAxisDisplaySlot BuildLocalAxisDisplay(Axis axis, Transform parent, Color? color = null, Vector3? up = null)
        {
            Mesh generatedMesh = MeshUtility.PoleMesh(axis.length, 1);
            return new LocalAxisDisplaySlot(axis, parent, instance.defaultMaterial, axis.name, generatedMesh, up) { color = color ?? instance.defaultColor };
        }

        // Default axis display build option, as of now it defaults to the world axis display setup.
        public static AxisDisplaySlot BuildAxisDisplay(Axis axis, Transform parent, Color? color = null, string layer = null)
        {
            // Unlike BuildWorldAxisDisplay, this builder does not extend the axis before making
            // the mesh.
            Mesh generatedMesh = MeshUtility.PoleMesh(axis.length, 1);
            return new WorldAxisDisplaySlot(axis, parent, instance.defaultMaterial, axis.name, generatedMesh) { color = color ?? instance.defaultColor };
        }
    }
}
