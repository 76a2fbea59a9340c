// Stand-in for the Unity engine (the host program, which is not rebuilt): the input. There is no screen,
// mouse or keyboard: the console (PlayerConsole.cs) presses and releases keys and mouse buttons, moves the
// pointer and turns the wheel between frames, and each frame takes what was done since the last one, as
// Unity's input does (Down and Up for one frame, held in between). From that state the player raises the
// mouse events of colliders (OnMouseDown … through Physics.Raycast from the cameras on the screen), and
// the event system the pointer events of the UI object under the pointer. Layout is not computed: a UI
// object's screen rectangle is its rect (sizeDelta about the pivot) at its world position, whose x and y
// are screen pixels (an overlay canvas).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public static class Input
    {
        static HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        static HashSet<KeyCode> toPress = new HashSet<KeyCode>(), toRelease = new HashSet<KeyCode>(), tapped = new HashSet<KeyCode>();
        static Vector3 lastPosition, moved;
        static float scroll, toScroll;

        public static Vector3 mousePosition { get; internal set; }
        /// <summary>Keys and mouse buttons, as in Unity.</summary>
        public static bool anyKeyDown => down.Count > 0;
        public static int touchCount => 0;
        public static Touch GetTouch(int index) => throw new ArgumentException("Index out of bounds.");

        /// <summary>Unity's default axes: the pointer's move since the last frame times 0.1, the wheel 0.1 a notch.</summary>
        public static float GetAxis(string axisName)
        {
            switch (axisName)
            {
                case "Mouse X": return moved.x * 0.1f;
                case "Mouse Y": return moved.y * 0.1f;
                case "Mouse ScrollWheel": return scroll;
                default: throw new ArgumentException("Input Axis " + axisName + " is not setup.");
            }
        }

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool GetMouseButton(int button) => held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => down.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        /// <summary>Down at the next frame, held until released.</summary>
        internal static void Press(KeyCode key) { toPress.Add(key); toRelease.Remove(key); }
        internal static void Release(KeyCode key) => toRelease.Add(key);
        /// <summary>Down at the next frame, up at the frame after.</summary>
        internal static void Tap(KeyCode key) { Press(key); tapped.Add(key); }
        internal static void Scroll(float notches) => toScroll += notches * 0.1f;

        internal static void NextFrame()
        {
            up = new HashSet<KeyCode>(toRelease.Where(held.Contains));
            down = new HashSet<KeyCode>(toPress.Where(k => !held.Contains(k)));
            held.ExceptWith(up);
            held.UnionWith(down);
            toPress = new HashSet<KeyCode>();
            toRelease = tapped;
            tapped = new HashSet<KeyCode>();
            moved = mousePosition - lastPosition;
            lastPosition = mousePosition;
            scroll = toScroll;
            toScroll = 0;
        }
    }

    /// <summary>
    /// Unity's mouse events of colliders, sent as messages to the scripts of the collider's object: the
    /// ray through the pointer from the cameras on the screen (the deepest first) that contain it.
    /// </summary>
    internal static class MouseEvents
    {
        static GameObject over, pressed;

        internal static void Send()
        {
            GameObject hit = Hit();
            if (Input.GetMouseButtonDown(0))
            {
                if (hit) { pressed = hit; Message(hit, "OnMouseDown"); }
            }
            else if (Input.GetMouseButtonUp(0))
            {
                if (pressed)
                {
                    if (hit == pressed) Message(hit, "OnMouseUpAsButton");
                    Message(pressed, "OnMouseUp");
                }
                pressed = null;
            }
            else if (pressed) Message(pressed, "OnMouseDrag");

            if (hit == over)
            {
                if (hit) Message(hit, "OnMouseOver");
            }
            else
            {
                if (over) Message(over, "OnMouseExit");
                if (hit) { Message(hit, "OnMouseEnter"); Message(hit, "OnMouseOver"); }
            }
            over = hit;
        }

        static GameObject Hit()
        {
            Vector3 point = Input.mousePosition;
            foreach (Camera camera in Player.Components(false).OfType<Camera>()
                .Where(c => c.isActiveAndEnabled && c.targetTexture == null && c.pixelRect.Contains(point)).OrderByDescending(c => c.depth).ToList())
                if (Physics.Raycast(camera.ScreenPointToRay(point), out RaycastHit hit)) return hit.collider.gameObject;
            return null;
        }

        static void Message(GameObject go, string method)
        {
            if (!go.activeInHierarchy) return;
            foreach (MonoBehaviour b in go.GetComponents<MonoBehaviour>()) Player.Call(b, method);
        }
    }

    /// <summary>
    /// What the event system's input module does with the mouse: the topmost UI graphic that takes
    /// raycasts under the pointer gets the pointer events (enter and exit along its parents, down and
    /// click to the first parent that handles them), as Unity's do.
    /// </summary>
    internal static class PointerEvents
    {
        static GameObject entered;
        static readonly GameObject[] pressed = new GameObject[3];
        static (int frame, Vector3 point) cached = (-1, default);
        static GameObject cachedHit;

        /// <summary>The topmost graphic of an overlay canvas that takes raycasts and covers the pointer, or null.</summary>
        internal static GameObject UnderPointer()
        {
            Vector3 point = Input.mousePosition;
            if (cached != (Time.frameCount, point))
            {
                cached = (Time.frameCount, point);
                cachedHit = Player.Components(false).OfType<Graphic>()
                    .LastOrDefault(g => g.isActiveAndEnabled && g.raycastTarget && Overlay(g.transform) && Covers(g.rectTransform, point))?.gameObject;
            }
            return cachedHit;
        }

        static bool Overlay(Transform t)
        {
            while (t != null && t.GetComponent<Canvas>() == null) t = t.parent;
            return t != null && t.GetComponent<Canvas>().renderMode == RenderMode.ScreenSpaceOverlay;
        }

        static bool Covers(RectTransform rect, Vector2 point)
        {
            var corners = new Vector3[4];
            rect.GetWorldCorners(corners);
            return point.x >= corners[0].x && point.x <= corners[2].x && point.y >= corners[0].y && point.y <= corners[2].y;
        }

        /// <summary>Called by the event system once a frame.</summary>
        internal static void Process()
        {
            GameObject hit = UnderPointer();
            var data = new PointerEventData { position = Input.mousePosition };
            if (hit != entered)
            {
                List<GameObject> from = Chain(entered), to = Chain(hit);
                foreach (GameObject go in from.Except(to)) Execute(go, EventTriggerType.PointerExit, data);
                entered = hit;
                foreach (GameObject go in to.Except(from)) Execute(go, EventTriggerType.PointerEnter, data);
            }
            for (int button = 0; button < 3; button++)
            {
                data.button = (PointerEventData.InputButton)button;
                if (Input.GetMouseButtonDown(button))
                {
                    GameObject target = Handler(hit, EventTriggerType.PointerDown, data);
                    if (target) Execute(target, EventTriggerType.PointerDown, data);
                    pressed[button] = Handler(hit, EventTriggerType.PointerClick, data);
                }
                if (Input.GetMouseButtonUp(button))
                {
                    if (pressed[button] && pressed[button] == Handler(hit, EventTriggerType.PointerClick, data))
                        Execute(pressed[button], EventTriggerType.PointerClick, data);
                    pressed[button] = null;
                }
            }
        }

        static List<GameObject> Chain(GameObject go)
        {
            var chain = new List<GameObject>();
            for (Transform t = go ? go.transform : null; t != null; t = t.parent) chain.Add(t.gameObject);
            return chain;
        }

        /// <summary>The object itself or its first parent that handles the event.</summary>
        static GameObject Handler(GameObject go, EventTriggerType type, PointerEventData data) =>
            Chain(go).FirstOrDefault(g => Execute(g, type, data, false));

        /// <summary>Raises the event on the object's handlers (or only tells whether it has one).</summary>
        static bool Execute(GameObject go, EventTriggerType type, PointerEventData data, bool raise = true)
        {
            bool handled = false;
            foreach (Component c in go.GetComponents<Component>().Where(c => !(c is Behaviour b) || b.isActiveAndEnabled))
            {
                Action call = null;
                if (c is EventTrigger trigger)
                    call = () => { foreach (EventTrigger.Entry e in trigger.triggers.Where(e => e.eventID == type).ToList()) e.callback.Invoke(data); };
                else if (type == EventTriggerType.PointerEnter && c is IPointerEnterHandler enter) call = () => enter.OnPointerEnter(data);
                else if (type == EventTriggerType.PointerExit && c is IPointerExitHandler exit) call = () => exit.OnPointerExit(data);
                else if (type == EventTriggerType.PointerDown && c is IPointerDownHandler press) call = () => press.OnPointerDown(data);
                else if (type == EventTriggerType.PointerClick && c is Selectable widget)
                    call = () => { if (data.button == PointerEventData.InputButton.Left && widget.IsActive() && widget.IsInteractable()) widget.Click(); };
                if (call == null) continue;
                handled = true;
                if (!raise) break;
                try { call(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            return handled;
        }
    }
}
