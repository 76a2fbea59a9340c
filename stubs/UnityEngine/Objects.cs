// Stand-in for the Unity engine (the host program, which is not rebuilt): game objects, their components
// and the transform hierarchy. Every transform is a RectTransform (a Transform with a rectangle), so UI
// code may cast any transform to it. Layout is not computed: a rectangle is its sizeDelta.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Object
    {
        public static T Instantiate<T>(T original) where T : Object => (T)Player.Instantiate(original, null, true);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Player.Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Player.Instantiate(original, parent, worldPositionStays);
        /// <summary>Takes effect at the end of the frame, as in Unity.</summary>
        public static void Destroy(Object obj) => Player.Destroy(obj);
        public static T FindObjectOfType<T>() where T : Object => Player.Components(false).OfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => Player.Components(false).OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_IsActive = true;
        public int layer;
        /// <summary>Part of a prefab asset: outside the scene, never active, no lifecycle calls.</summary>
        internal bool isAsset;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, true) { }
        public GameObject(string name, params Type[] components) : this(name, true)
        {
            foreach (Type type in components)
                if (GetComponent(type) == null) AddComponent(type);
        }
        internal GameObject(string name, bool sceneRoot)
        {
            this.name = name;
            // Every object is given a RectTransform here as its first component, which transform
            // then reads back. Unity gives a plain Transform to any object not made for UI. In
            // this stub, a cast of any transform to RectTransform never fails.
            components.Add(new RectTransform { m_GameObject = this });
            if (sceneRoot) Player.roots.Add(this);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_IsActive;
        public bool activeInHierarchy =>
            m_IsActive && !destroyed && (transform.parent != null ? transform.parent.gameObject.activeInHierarchy : !isAsset);

        public void SetActive(bool value)
        {
            if (value == m_IsActive) return;
            bool was = activeInHierarchy;
            m_IsActive = value;
            Player.ActiveChanged(this, was);
        }

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (Type t in required.types)
                    if (GetComponent(t) == null) AddComponent(t);
            var component = (Component)Activator.CreateInstance(type, true);
            component.m_GameObject = this;
            components.Add(component);
            // As Unity does, a mesh collider added beside a mesh filter takes the filter's mesh.
            if (component is MeshCollider collider) collider.sharedMesh = GetComponent<MeshFilter>()?.sharedMesh;
            Player.Added(component);
            return component;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        /// <summary>This object and its descendants, depth first; inactive descendants only when asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            transform.Descendants(includeInactive).SelectMany(t => t.gameObject.components.OfType<T>()).ToArray();

        /// <summary>An active object by name, or by a path of names from a root ("Canvas/Login").</summary>
        public static GameObject Find(string name) => Player.Find(name, false);
    }

    public class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject.transform;
        public override string name { get => m_GameObject.name; set => m_GameObject.name = value; }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>What the console shows for this component (widgets only).</summary>
        internal virtual string Describe() => null;
        /// <summary>Gives a widget the parts that Unity's GameObject/UI menu gives it.</summary>
        internal virtual void Dress() { }
    }

    public class Behaviour : Component
    {
        [SerializeField] internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; Player.EnabledChanged(this); }
        }
        public bool isActiveAndEnabled => m_Enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal bool awoken, onEnabled, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) => Player.StopCoroutine(routine);
        public void StopAllCoroutines() => Player.StopCoroutines(this);
        public void Invoke(string methodName, float time) => Player.Invoke(this, methodName, time);
    }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> children = new List<Transform>();
        [SerializeField] Vector3 m_LocalPosition;
        [SerializeField] Quaternion m_LocalRotation = Quaternion.identity;
        [SerializeField] Vector3 m_LocalScale = Vector3.one;

        public bool hasChanged { get; set; } = true;
        public Transform parent { get => m_Parent; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public int GetSiblingIndex() => m_Parent != null ? m_Parent.children.IndexOf(this) : Player.roots.IndexOf(gameObject);
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays) => Player.Reparent(this, parent, worldPositionStays);

        /// <summary>A child by name, or a path of names below this transform; inactive children too.</summary>
        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.children.FirstOrDefault(c => c.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        internal IEnumerable<Transform> Descendants(bool includeInactive)
        {
            yield return this;
            foreach (Transform child in children.ToList())
                if (includeInactive || child.gameObject.activeSelf)
                    foreach (Transform t in child.Descendants(includeInactive))
                        yield return t;
        }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; hasChanged = true; } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = value; hasChanged = true; } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; hasChanged = true; } }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }

        public Matrix4x4 localToWorldMatrix =>
            (m_Parent != null ? m_Parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
        public Vector3 position
        {
            get => m_Parent != null ? m_Parent.localToWorldMatrix.MultiplyPoint(m_LocalPosition) : m_LocalPosition;
            set => localPosition = m_Parent != null ? m_Parent.localToWorldMatrix.inverse.MultiplyPoint(value) : value;
        }
        public Quaternion rotation
        {
            get => m_Parent != null ? m_Parent.rotation * m_LocalRotation : m_LocalRotation;
            set => localRotation = m_Parent != null ? Quaternion.Inverse(m_Parent.rotation) * value : value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => m_Parent != null ? Vector3.Scale(m_Parent.lossyScale, m_LocalScale) : m_LocalScale;

        public void LookAt(Vector3 worldPosition, Vector3 worldUp) => rotation = Quaternion.LookRotation(worldPosition - position, worldUp);

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint(p);
        public Vector3 InverseTransformPoint(Vector3 p) => localToWorldMatrix.inverse.MultiplyPoint(p);
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self) => Rotate(Quaternion.Euler(eulers), relativeTo);
        public void Rotate(Vector3 axis, float angle, Space relativeTo = Space.Self) => Rotate(Quaternion.AngleAxis(angle, axis), relativeTo);
        void Rotate(Quaternion q, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        /// <summary>Turns the position about the world point and the orientation by the angle about the world axis.</summary>
        public void RotateAround(Vector3 point, Vector3 axis, float angle)
        {
            Quaternion q = Quaternion.AngleAxis(angle, axis);
            position = point + q * (position - point);
            rotation = q * rotation;
        }
    }

    public sealed class RectTransform : Transform
    {
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100, 100);
        [SerializeField] public Vector2 anchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] public Vector2 anchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] public Vector2 pivot = new Vector2(0.5f, 0.5f);

        public Vector2 sizeDelta
        {
            get => m_SizeDelta;
            set
            {
                if (m_SizeDelta == value) return;
                m_SizeDelta = value;
                foreach (EventSystems.UIBehaviour behaviour in gameObject.GetComponents<EventSystems.UIBehaviour>())
                    Player.Call(behaviour, "OnRectTransformDimensionsChange");
            }
        }
        /// <summary>
        /// Anchors play no part here. In Unity, sizeDelta is the size beyond the span between the
        /// anchors, so a stretched rectangle with sizeDelta (0, 0) takes its parent's size. In this
        /// stub, that same rectangle comes out as zero by zero. With the default pivot (0.5, 0.5)
        /// and sizeDelta (100, 100), the rect is x -50, y -50, width 100, height 100.
        /// </summary>
        public Rect rect => new Rect(-pivot.x * m_SizeDelta.x, -pivot.y * m_SizeDelta.y, m_SizeDelta.x, m_SizeDelta.y);

        /// <summary>Bottom left, top left, top right, bottom right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            Matrix4x4 m = localToWorldMatrix;
            corners[0] = m.MultiplyPoint(new Vector3(r.xMin, r.yMin, 0));
            corners[1] = m.MultiplyPoint(new Vector3(r.xMin, r.yMax, 0));
            corners[2] = m.MultiplyPoint(new Vector3(r.xMax, r.yMax, 0));
            corners[3] = m.MultiplyPoint(new Vector3(r.xMax, r.yMin, 0));
        }

        /// <summary>Stretched over its parent (anchors at the parent's corners), as an overlay is.</summary>
        internal bool stretched => anchorMin == Vector2.zero && anchorMax == Vector2.one;
    }

    public enum Space { World, Self }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal object wait;
        internal int resumeFrame;
        internal float resumeTime;
        internal bool done;
    }

    public class YieldInstruction { }

    /// <summary>Done at once.</summary>
    public class AsyncOperation : YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }
}
