// Stand-in for the Unity engine (the host program, which is not rebuilt): mesh filters and renderers, the
// colliders, layers and raycasts. Rays are really cast: against the triangles of mesh colliders and the
// boxes of box colliders, in world space, so clicks on the 3D model pick triangles.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class MeshFilter : Component
    {
        [SerializeField] Mesh m_Mesh;
        [NonSerialized] Mesh m_Instance;

        public Mesh sharedMesh { get => m_Mesh; set => m_Mesh = value; }

        /// <summary>The filter's own copy of the shared mesh, made at the first use, as in Unity.</summary>
        public Mesh mesh
        {
            get
            {
                if (m_Mesh != null && m_Mesh != m_Instance)
                {
                    m_Instance = Object.Instantiate(m_Mesh);
                    m_Instance.name = m_Mesh.name + " Instance";
                    m_Mesh = m_Instance;
                }
                return m_Mesh;
            }
            set { m_Mesh = value; m_Instance = value; }
        }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        [SerializeField] Material m_Material;
        [NonSerialized] Material m_Instance;

        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material sharedMaterial { get => m_Material; set => m_Material = value; }

        /// <summary>The renderer's own copy of the shared material, made at the first use, as in Unity.</summary>
        public Material material
        {
            get
            {
                if (m_Material != null && m_Material != m_Instance)
                    m_Material = m_Instance = new Material(m_Material) { name = m_Material.name + " (Instance)" };
                return m_Material;
            }
            set { m_Material = value; m_Instance = value; }
        }
    }

    public class MeshRenderer : Renderer { }

    [Flags]
    public enum MeshColliderCookingOptions { None = 0, CookForFasterSimulation = 2, EnableMeshCleaning = 4, WeldColocatedVertices = 8 }

    public abstract class Collider : Component
    {
        [SerializeField] bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        /// <summary>The nearest hit of the ray within maxDistance, in world space.</summary>
        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Matrix4x4 toWorld = transform.localToWorldMatrix, toLocal = toWorld.inverse;
            Vector3 origin = toLocal.MultiplyPoint(ray.origin), direction = toLocal.MultiplyVector(ray.direction);
            if (!LocalRaycast(origin, direction, out float t, out int triangle, out Vector3 normal)) return false;
            Vector3 point = toWorld.MultiplyPoint(origin + direction * t);
            float distance = Vector3.Distance(ray.origin, point);
            if (distance > maxDistance) return false;
            hitInfo = new RaycastHit { point = point, normal = toLocal.transpose.MultiplyVector(normal).normalized, distance = distance, triangleIndex = triangle, collider = this };
            return true;
        }

        /// <summary>The ray parameter of the nearest hit in the collider's own space, the triangle hit (or -1) and the surface normal there.</summary>
        internal abstract bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out int triangle, out Vector3 normal);
    }

    public class MeshCollider : Collider
    {
        [SerializeField] Mesh m_SharedMesh;
        public Mesh sharedMesh { get => m_SharedMesh; set => m_SharedMesh = value; }
        public MeshColliderCookingOptions cookingOptions { get; set; } = MeshColliderCookingOptions.CookForFasterSimulation | MeshColliderCookingOptions.EnableMeshCleaning | MeshColliderCookingOptions.WeldColocatedVertices;

        /// <summary>
        /// Möller–Trumbore against every triangle, hit from its front only, as Unity's mesh colliders are
        /// (Physics.queriesHitBackfaces is false): a front face winds clockwise seen from the front.
        /// </summary>
        internal override bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out int triangle, out Vector3 normal)
        {
            t = float.MaxValue;
            triangle = -1;
            normal = Vector3.zero;
            if (m_SharedMesh == null) return false;
            Vector3[] v = m_SharedMesh.vertices;
            int[] tris = m_SharedMesh.triangles;
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 a = v[tris[i]], e1 = v[tris[i + 1]] - a, e2 = v[tris[i + 2]] - a;
                Vector3 p = Vector3.Cross(direction, e2);
                float det = Vector3.Dot(e1, p);
                if (det < 1e-12f) continue;
                Vector3 s = origin - a;
                float u = Vector3.Dot(s, p) / det;
                if (u < 0 || u > 1) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float w = Vector3.Dot(direction, q) / det;
                if (w < 0 || u + w > 1) continue;
                float d = Vector3.Dot(e2, q) / det;
                if (d >= 0 && d < t) { t = d; triangle = i / 3; normal = Vector3.Cross(e1, e2); }
            }
            return triangle >= 0;
        }
    }

    public class BoxCollider : Collider
    {
        [SerializeField] Vector3 m_Center, m_Size = Vector3.one;
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Size; set => m_Size = value; }

        /// <summary>The slab test against the box.</summary>
        internal override bool LocalRaycast(Vector3 origin, Vector3 direction, out float t, out int triangle, out Vector3 normal)
        {
            triangle = -1;
            normal = Vector3.zero;
            float near = 0, far = float.MaxValue;
            for (int k = 0; k < 3; k++)
            {
                float min = m_Center[k] - m_Size[k] / 2, max = m_Center[k] + m_Size[k] / 2;
                if (Math.Abs(direction[k]) < 1e-12f)
                {
                    if (origin[k] < min || origin[k] > max) { t = 0; return false; }
                    continue;
                }
                float t0 = (min - origin[k]) / direction[k], t1 = (max - origin[k]) / direction[k];
                if (Math.Min(t0, t1) > near) { near = Math.Min(t0, t1); normal = Vector3.zero; normal[k] = -Math.Sign(direction[k]); }
                far = Math.Min(far, Math.Max(t0, t1));
            }
            t = near;
            return near <= far;
        }
    }

    public class BoxCollider2D : Component
    {
        public Vector2 size = Vector2.one, offset;
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int triangleIndex { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider != null ? collider.transform : null;
    }

    /// <summary>The built-in layers, and the project's own named on first use from 8 on.</summary>
    public struct LayerMask
    {
        static readonly List<string> names = new List<string> { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI", "", "" };
        public int value;
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new LayerMask { value = value };

        public static int NameToLayer(string layerName)
        {
            lock (names)
            {
                if (string.IsNullOrEmpty(layerName)) return -1;
                if (!names.Contains(layerName)) names.Add(layerName);
                return names.IndexOf(layerName);
            }
        }

        public static int GetMask(params string[] layerNames) => layerNames.Aggregate(0, (mask, n) => mask | 1 << NameToLayer(n));
    }

    public static class Physics
    {
        /// <summary>All layers but "Ignore Raycast".</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo) => Raycast(ray, out hitInfo, float.PositiveInfinity, ~(1 << 2));

        /// <summary>The nearest hit among the enabled colliders of active objects in the layers of the mask.</summary>
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            hitInfo = default;
            bool found = false;
            foreach (Collider collider in Player.Components(false).OfType<Collider>())
            {
                if (!collider.enabled || (layerMask & 1 << collider.gameObject.layer) == 0) continue;
                if (collider.Raycast(ray, out RaycastHit hit, maxDistance) && (!found || hit.distance < hitInfo.distance))
                {
                    hitInfo = hit;
                    found = true;
                }
            }
            return found;
        }
    }
}
