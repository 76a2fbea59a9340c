// Stand-in for the Unity engine (the host program, which is not rebuilt): the player. It holds the scene's
// objects, calls the scripts' Awake/OnEnable/Start/Update/LateUpdate/OnDisable/OnDestroy by reflection in
// Unity's order, runs coroutines, loads the scenes that the program's start registers by name, and between
// frames reads the typed commands of its console (PlayerConsole.cs), which stand in for screen and mouse.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static partial class Player
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        static readonly List<GameObject> assets = new List<GameObject>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static readonly Dictionary<Type, Component> sources = new Dictionary<Type, Component>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<(MonoBehaviour owner, string method, float time)> invokes = new List<(MonoBehaviour, string, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static readonly System.Diagnostics.Stopwatch pace = System.Diagnostics.Stopwatch.StartNew();
        /// <summary>While a scene is built, lifecycle calls wait until its serialized references are filled.</summary>
        static bool loading;
        static string pendingScene;
        internal static string activeScene = string.Empty;
        internal static bool quitRequested;
        static bool quit;

        // ----- the program's start -----

        /// <summary>Registers a scene: the code that creates its objects, as the scene file would hold them.</summary>
        public static void RegisterScene(string name, Action build) => scenes[name] = build;

        /// <summary>
        /// Runs the player: a frame, then one console command read from input and the frames it asks for,
        /// until the input ends or the program quits.
        /// </summary>
        public static void Run(TextReader input, TextWriter output)
        {
            var console = new PlayerConsole(output);
            Frame();
            string line;
            while (!quit && (line = input.ReadLine()) != null)
                for (int i = console.Execute(line); i > 0 && !quit; i--)
                    Frame();
        }

        /// <summary>A new root GameObject of the scene carrying a T, made as Unity's menu makes it.</summary>
        public static T Root<T>(string name) where T : Component => (T)Child(null, name, typeof(T));
        /// <summary>A new GameObject under parent carrying a T, made as Unity's menu makes it.</summary>
        public static T Child<T>(Component parent, string name) where T : Component => (T)Child(parent.gameObject, name, typeof(T));
        public static T Child<T>(GameObject parent, string name) where T : Component => (T)Child(parent, name, typeof(T));

        /// <summary>A prefab asset carrying a T: outside the scene, used only as the original of Instantiate.</summary>
        public static T Prefab<T>(string name) where T : Component
        {
            var go = new GameObject(name, false) { isAsset = true };
            assets.Add(go);
            return (T)Carry(go, typeof(T));
        }

        /// <summary>
        /// The scene's objects of the prefab's type that the start leaves to the player are instances of
        /// the prefab (as a scene's prefab instances are), each named after the field that holds it.
        /// </summary>
        public static void InstancesOf(Component prefab) => sources[prefab.GetType()] = prefab;

        internal static Component Instance(GameObject parent, string name, Type type)
        {
            if (!sources.TryGetValue(type, out Component prefab)) return null;
            Component instance = (Component)Instantiate(prefab, parent.transform, false);
            instance.name = name;
            return instance;
        }

        internal static Component Child(GameObject parent, string name, Type type)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent.transform, false);
            return Carry(go, type);
        }

        static Component Carry(GameObject go, Type type)
        {
            Component component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);
            component.Dress();
            return component;
        }

        /// <summary>Sets a serialized field (private ones too), as the scene file would.</summary>
        public static void Set(Object target, string field, object value) => Serialization.Field(target.GetType(), field).SetValue(target, value);

        // ----- frames -----

        public static void Frame()
        {
            if (pendingScene != null) LoadPendingScene();
            PaceFrame();
            Input.NextFrame();
            MouseEvents.Send();
            foreach (MonoBehaviour b in Behaviours())
                if (!b.started && b.onEnabled && b.gameObject.activeInHierarchy) { b.started = true; Call(b, "Start"); }
            foreach (MonoBehaviour b in Behaviours())
                if (b.started && b.onEnabled && b.gameObject.activeInHierarchy) Call(b, "Update");
            RunCoroutines(false);
            RunInvokes();
            foreach (MonoBehaviour b in Behaviours())
                if (b.started && b.onEnabled && b.gameObject.activeInHierarchy) Call(b, "LateUpdate");
            RunCoroutines(true);
            foreach (Object obj in destroyQueue.ToList()) DestroyNow(obj);
            destroyQueue.Clear();
            if (quitRequested) { quitRequested = false; quit = Application.WantsToQuit(); }
            // On quit the scene's objects are destroyed (OnDisable, OnDestroy), as Unity does.
            if (quit) foreach (GameObject root in roots.ToList()) DestroyNow(root);
        }

        /// <summary>Frames follow Application.targetFrameRate (60 when unset) in real time and in Time.</summary>
        static void PaceFrame()
        {
            float frameTime = 1f / (Application.targetFrameRate > 0 ? Application.targetFrameRate : 60);
            int wait = (int)(frameTime * 1000 - pace.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
            pace.Restart();
            // Time.deltaTime is always the target frame time here, however long the frame really
            // took, unlike Unity, which measures the time between frames; Time.time therefore
            // grows by exactly that amount each frame.
            Time.deltaTime = frameTime;
            Time.time += frameTime;
            Time.frameCount++;
        }

        static List<MonoBehaviour> Behaviours() => Components(false).OfType<MonoBehaviour>().ToList();

        /// <summary>The components of the scene's objects, depth first; inactive ones only when asked.</summary>
        internal static IEnumerable<Component> Components(bool includeInactive) =>
            roots.ToList().Where(r => includeInactive || r.activeSelf)
                .SelectMany(r => r.transform.Descendants(includeInactive)).SelectMany(t => t.gameObject.components.ToList());

        internal static IEnumerable<Component> AssetComponents() =>
            assets.SelectMany(r => r.transform.Descendants(true)).SelectMany(t => t.gameObject.components);

        // ----- lifecycle -----

        internal static void Call(MonoBehaviour behaviour, string method)
        {
            MethodInfo m = Method(behaviour.GetType(), method);
            if (m == null) return;
            try
            {
                if (m.Invoke(behaviour, null) is IEnumerator routine) StartCoroutine(behaviour, routine);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        static MethodInfo Method(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out MethodInfo found)) return found;
            MethodInfo m = null;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return methods[(type, name)] = m;
        }

        static void Wake(Component component)
        {
            if (!(component is MonoBehaviour b) || b.destroyed) return;
            if (!b.awoken) { b.awoken = true; Call(b, "Awake"); }
            if (b.m_Enabled && !b.onEnabled && b.gameObject.activeInHierarchy) { b.onEnabled = true; Call(b, "OnEnable"); }
        }

        /// <summary>The object has just become active in the hierarchy: Awake and OnEnable, then its children.</summary>
        static void Activate(GameObject go)
        {
            foreach (Component c in go.components.ToList())
            {
                if (!go.activeInHierarchy) return;
                Wake(c);
            }
            foreach (Transform child in go.transform.children.ToList())
                if (child.gameObject.activeSelf && go.activeInHierarchy) Activate(child.gameObject);
        }

        /// <summary>The object has just become inactive: OnDisable, and its coroutines stop.</summary>
        static void Deactivate(GameObject go)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>().ToList())
            {
                StopCoroutines(b);
                if (b.onEnabled) { b.onEnabled = false; Call(b, "OnDisable"); }
            }
            foreach (Transform child in go.transform.children.ToList())
                if (child.gameObject.activeSelf) Deactivate(child.gameObject);
        }

        internal static void ActiveChanged(GameObject go, bool wasActive)
        {
            if (loading) return;
            bool now = go.activeInHierarchy;
            if (!wasActive && now) Activate(go);
            else if (wasActive && !now) Deactivate(go);
        }

        internal static void Added(Component component)
        {
            if (!loading && component.gameObject.activeInHierarchy) Wake(component);
        }

        internal static void EnabledChanged(Behaviour behaviour)
        {
            if (loading || !(behaviour is MonoBehaviour b) || !b.awoken || !b.gameObject.activeInHierarchy) return;
            if (b.m_Enabled && !b.onEnabled) { b.onEnabled = true; Call(b, "OnEnable"); }
            else if (!b.m_Enabled && b.onEnabled) { b.onEnabled = false; Call(b, "OnDisable"); }
        }

        internal static void Reparent(Transform t, Transform parent, bool worldPositionStays)
        {
            if (t.m_Parent == parent) return;
            bool was = t.gameObject.activeInHierarchy;
            Vector3 position = t.position, scale = t.lossyScale;
            Quaternion rotation = t.rotation;
            if (t.m_Parent != null) t.m_Parent.children.Remove(t);
            else { roots.Remove(t.gameObject); assets.Remove(t.gameObject); }
            t.m_Parent = parent;
            if (parent != null) parent.children.Add(t);
            else if (!t.gameObject.isAsset) roots.Add(t.gameObject);
            if (worldPositionStays)
            {
                t.position = position;
                t.rotation = rotation;
                Vector3 p = parent != null ? parent.lossyScale : Vector3.one;
                t.localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
            }
            ActiveChanged(t.gameObject, was);
        }

        // ----- instantiate, destroy, find -----

        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            if (!(original is Component) && !(original is GameObject))
            {
                Object copy = Serialization.Copy(original, new Dictionary<Object, Object>());
                copy.name += "(Clone)";
                return copy;
            }
            GameObject source = original is Component c ? c.gameObject : (GameObject)original;
            var map = new Dictionary<Object, Object>();
            GameObject clone = Serialization.CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            bool was = loading;
            loading = true;
            roots.Add(clone);
            clone.transform.SetParent(parent, worldPositionStays);
            loading = was;
            if (!loading && clone.activeInHierarchy) Activate(clone);
            return map[original];
        }

        internal static void Destroy(Object obj)
        {
            if (obj) destroyQueue.Add(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                if (go.activeInHierarchy) Deactivate(go);
                foreach (Transform child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (Component component in go.components.ToList()) DestroyComponent(component);
                Transform parent = go.transform.m_Parent;
                if (parent != null) parent.children.Remove(go.transform);
                roots.Remove(go);
                assets.Remove(go);
            }
            else if (obj is Component component)
                DestroyComponent(component);
            obj.destroyed = true;
        }

        static void DestroyComponent(Component component)
        {
            if (component is MonoBehaviour b)
            {
                StopCoroutines(b);
                if (b.onEnabled) { b.onEnabled = false; Call(b, "OnDisable"); }
                if (b.awoken) Call(b, "OnDestroy");
            }
            if (!(component is Transform)) component.gameObject.components.Remove(component);
            component.destroyed = true;
        }

        /// <summary>By name anywhere, or by a path of names from a root; inactive objects only when asked.</summary>
        internal static GameObject Find(string path, bool includeInactive)
        {
            string[] parts = path.Trim('/').Split('/');
            IEnumerable<Transform> candidates = roots.ToList().Where(r => includeInactive || r.activeSelf).Select(r => r.transform);
            if (parts.Length == 1)
                candidates = candidates.SelectMany(r => r.Descendants(includeInactive));
            Transform found = candidates.FirstOrDefault(t => t.name == parts[0]);
            for (int i = 1; i < parts.Length && found != null; i++)
                found = found.children.FirstOrDefault(t => t.name == parts[i] && (includeInactive || t.gameObject.activeSelf));
            return found?.gameObject;
        }

        internal static string PathOf(Transform t) => t.m_Parent != null ? PathOf(t.m_Parent) + "/" + t.name : t.name;

        // ----- coroutines and Invoke -----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the the game object '{owner.name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        /// <summary>Runs the coroutine to its next yield and notes what it waits for.</summary>
        static void Step(Coroutine c)
        {
            bool more;
            try { more = c.routine.MoveNext(); }
            catch (Exception e) { Debug.LogException(e); more = false; }
            if (!more) { c.done = true; coroutines.Remove(c); return; }
            object wait = c.routine.Current;
            if (wait is IEnumerator nested) wait = StartCoroutine(c.owner, nested);
            c.wait = wait;
            c.resumeFrame = Time.frameCount + 1;
            if (wait is WaitForSeconds seconds) c.resumeTime = Time.time + seconds.seconds;
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (Coroutine c in coroutines.ToList())
            {
                if (c.done || !c.owner) continue;
                bool ready;
                switch (c.wait)
                {
                    case WaitForEndOfFrame _: ready = endOfFrame; break;
                    case WaitForSeconds _: ready = !endOfFrame && Time.time >= c.resumeTime; break;
                    case Coroutine inner: ready = !endOfFrame && inner.done; break;
                    default: ready = !endOfFrame && Time.frameCount >= c.resumeFrame; break;
                }
                if (ready) Step(c);
            }
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.done = true;
            coroutines.Remove(c);
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine c in coroutines.Where(c => c.owner == owner).ToList()) StopCoroutine(c);
        }

        internal static void Invoke(MonoBehaviour owner, string method, float time) => invokes.Add((owner, method, Time.time + time));

        static void RunInvokes()
        {
            foreach (var invoke in invokes.Where(i => i.time <= Time.time).ToList())
            {
                invokes.Remove(invoke);
                if (invoke.owner) Call(invoke.owner, invoke.method);
            }
        }

        // ----- scenes -----

        internal static void LoadScene(string name)
        {
            if (!scenes.ContainsKey(name))
            {
                Debug.LogError($"Scene '{name}' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.\nTo add a scene to the build settings use the menu File->Build Settings...");
                return;
            }
            pendingScene = name;
        }

        /// <summary>Destroys the old scene's objects, builds the new one, fills what it left empty, then wakes it.</summary>
        static void LoadPendingScene()
        {
            string name = pendingScene;
            pendingScene = null;
            foreach (GameObject root in roots.ToList()) DestroyNow(root);
            foreach (GameObject asset in assets.ToList()) DestroyNow(asset);
            sources.Clear();
            coroutines.Clear();
            invokes.Clear();
            destroyQueue.Clear();
            loading = true;
            try
            {
                scenes[name]();
                activeScene = name;
                foreach (Component component in Components(true).Concat(AssetComponents()).ToList())
                    Serialization.Fill(component, 0);
            }
            finally
            {
                loading = false;
            }
            foreach (GameObject root in roots.ToList())
                if (root.activeSelf) Activate(root);
        }
    }

    public static partial class Application
    {
        /// <summary>Handlers may refuse the quit, as in Unity.</summary>
        public static event Func<bool> wantsToQuit;
        public static void Quit() => Player.quitRequested = true;
        /// <summary>
        /// Always false in this stub, unlike Unity, where it is true while the game runs inside the
        /// editor.
        /// </summary>
        public static bool isEditor => false;

        internal static bool WantsToQuit() =>
            wantsToQuit == null || wantsToQuit.GetInvocationList().Cast<Func<bool>>().Select(f => f()).ToList().All(ok => ok);

        /// <summary>Handed on to the desktop's opener.</summary>
        public static void OpenURL(string url)
        {
            try { System.Diagnostics.Process.Start("xdg-open", "\"" + url + "\""); }
            catch (Exception e) { Debug.LogWarning("Could not open " + url + ": " + e.Message); }
        }
    }

    /// <summary>
    /// Only two of Unity's four full-screen modes are declared, with Unity's values.
    /// </summary>
    public enum FullScreenMode { FullScreenWindow = 1, Windowed = 3 }

    public static class Screen
    {
        /// <summary>
        /// The screen starts at a fixed 1024 by 768 here, unlike Unity, where width and height
        /// report the actual window or display size.
        /// </summary>
        public static int width { get; private set; } = 1024;
        public static int height { get; private set; } = 768;
        public static bool fullScreen { get; private set; }
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        /// <summary>
        /// The new size and mode take effect at once in this stub, unlike Unity, where the switch
        /// happens only once the current frame has finished. Screen.fullScreenMode is unaffected
        /// here.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen)
        {
            Screen.width = width;
            Screen.height = height;
            fullScreen = fullscreen;
        }
    }

    /// <summary>
    /// FindObjectsOfTypeAll searches only the components of scene objects and prefab assets, so
    /// asking it for GameObjects or non-component assets gives an empty array, unlike Unity, which
    /// returns every loaded object of the type.
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// Frees nothing in this stub and returns a fresh operation, unlike Unity, which unloads
        /// assets that nothing references.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() => new AsyncOperation();
        /// <summary>Scene objects (inactive ones too) and prefab assets.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            Player.Components(true).Concat(Player.AssetComponents()).OfType<T>().ToArray();
    }

    /// <summary>
    /// Only a few of Unity's key codes are declared, with Unity's numbers, so Enum.TryParse accepts
    /// just these names.
    /// </summary>
    public enum KeyCode
    {
        None = 0, Return = 13, Alpha1 = 49, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        R = 114, Y = 121, Z = 122, KeypadEnter = 271, RightShift = 303, LeftShift = 304, RightControl = 305,
        LeftControl = 306, RightAlt = 307, LeftAlt = 308, Mouse0 = 323, Mouse1 = 324, Mouse2 = 325
    }

    /// <summary>
    /// Touch carries only a position and its delta here, unlike Unity's struct, which also has a
    /// finger id, phase, tap count and more.
    /// </summary>
    public struct Touch
    {
        public Vector2 position { get; set; }
        public Vector2 deltaPosition { get; set; }
    }

    public enum CursorMode { Auto }

    /// <summary>There is no screen: the cursor keeps its settings.</summary>
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        /// <summary>
        /// The cursor image is never changed in this stub, unlike Unity, which shows the given
        /// texture with its hotspot.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Loads between frames; a name the start did not register logs Unity's error.</summary>
        public static void LoadScene(string sceneName) => Player.LoadScene(sceneName);
    }
}
