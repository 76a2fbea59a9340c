// Stand-in for the Unity engine (the host program, which is not rebuilt): events, the UI event system and
// the UI widgets (UnityEngine.UI, TextMesh Pro, and the RangeSlider of the UI Extensions asset). Widgets
// hold their state and raise their events as Unity's do; rendering and layout are not rebuilt, so colour
// fades and layout rebuilds accept their calls and draw nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    /// <summary>Listeners added at run time; they are not serialized, so Instantiate does not copy them.</summary>
    [Serializable]
    public abstract class UnityEventBase
    {
        [NonSerialized] readonly List<Delegate> calls = new List<Delegate>();
        public void RemoveAllListeners() => calls.Clear();
        protected void Add(Delegate call) => calls.Add(call);
        protected IEnumerable<T> Calls<T>() => calls.ToList().Cast<T>();
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => Add(call);
        public void Invoke() { foreach (UnityAction call in Calls<UnityAction>()) call(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in Calls<UnityAction<T0>>()) call(arg0); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => Add(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> call in Calls<UnityAction<T0, T1>>()) call(arg0, arg1); }
    }
}

namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        protected virtual void OnRectTransformDimensionsChange() { }
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only the reference is stored; no deselect or select events are sent, where Unity sends
        /// them to the old and the new selection.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        /// <summary>Over a UI graphic that takes raycasts (Input.cs).</summary>
        public bool IsPointerOverGameObject() => PointerEvents.UnderPointer() != null;
        /// <summary>
        /// Nothing clears current when this system is disabled or destroyed, so it stays current;
        /// in Unity a disabled EventSystem stops being current.
        /// </summary>
        protected override void OnEnable() => current = this;
        /// <summary>The input module's work: the pointer events of the frame.</summary>
        void Update()
        {
            if (current == this) PointerEvents.Process();
        }
    }

    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left = 0, Right = 1, Middle = 2 }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerDown = 2, PointerClick = 4 }

    /// <summary>Entries of callbacks by event, raised by the event system's pointer events (Input.cs).</summary>
    public class EventTrigger : MonoBehaviour
    {
        [Serializable] public class TriggerEvent : UnityEvent<BaseEventData> { }
        [Serializable]
        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerClick;
            public TriggerEvent callback = new TriggerEvent();
        }
        public List<Entry> triggers = new List<Entry>();
    }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode;
        /// <summary>Layout is not computed: nothing to update.</summary>
        public static void ForceUpdateCanvases() { }
    }

    /// <summary>
    /// Projects between the world and its pixel rectangle (perspective or orthographic); it renders nothing,
    /// so its target texture stays blank.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public bool orthographic;
        public float orthographicSize = 5f;
        public float depth;
        public RenderTexture targetTexture;
        [SerializeField] Rect m_PixelRect;

        /// <summary>The whole screen (or target texture) until set.</summary>
        public Rect pixelRect
        {
            get => m_PixelRect.width > 0 ? m_PixelRect : targetTexture != null ? new Rect(0, 0, targetTexture.width, targetTexture.height) : new Rect(0, 0, Screen.width, Screen.height);
            set => m_PixelRect = value;
        }
        public float aspect => pixelRect.width / pixelRect.height;

        /// <summary>Pixels per world unit at depth 1 (perspective) or at any depth (orthographic).</summary>
        float Scale => orthographic ? pixelRect.height / 2f / orthographicSize : pixelRect.height / 2f / Mathf.Tan(fieldOfView * Mathf.Deg2Rad / 2f);

        /// <summary>Pixels from the bottom left, z the depth.</summary>
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float f = orthographic ? Scale : Scale / p.z;
            return new Vector3(pixelRect.center.x + p.x * f, pixelRect.center.y + p.y * f, p.z);
        }

        /// <summary>The point at depth z below the screen point.</summary>
        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            float f = orthographic ? Scale : Scale / position.z;
            var p = new Vector3((position.x - pixelRect.center.x) / f, (position.y - pixelRect.center.y) / f, position.z);
            return transform.position + transform.rotation * p;
        }

        public Ray ScreenPointToRay(Vector3 position)
        {
            if (orthographic) return new Ray(ScreenToWorldPoint(new Vector3(position.x, position.y, 0)), transform.rotation * Vector3.forward);
            // Both kinds of ray start at depth 0, at the camera's plane (orthographic) or position
            // (perspective), where Unity starts the ray on the near clip plane; the direction is
            // the same.
            return new Ray(transform.position, ScreenToWorldPoint(new Vector3(position.x, position.y, 1)) - transform.position);
        }

        public Ray ViewportPointToRay(Vector3 position) =>
            ScreenPointToRay(new Vector3(pixelRect.x + position.x * pixelRect.width, pixelRect.y + position.y * pixelRect.height, 0));
    }

    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera cam, Vector3 worldPoint) => cam != null ? cam.WorldToScreenPoint(worldPoint) : worldPoint;

        /// <summary>The screen point in the rectangle's own space (an overlay canvas: screen and world agree).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray((Vector3)screenPoint - Vector3.forward, Vector3.forward);
            var plane = new Plane(rect.rotation * Vector3.back, rect.position);
            if (!plane.Raycast(ray, out float enter)) { localPoint = Vector2.zero; return false; }
            localPoint = rect.InverseTransformPoint(ray.GetPoint(enter));
            return true;
        }
    }

    public class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
        public Sprite sprite;
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>A curve of straight segments between its keys, constant beyond them.</summary>
    [Serializable]
    public class AnimationCurve
    {
        [SerializeField] Keyframe[] m_Keys;
        public AnimationCurve() : this(new Keyframe[0]) { }
        public AnimationCurve(params Keyframe[] keys) { m_Keys = keys.OrderBy(k => k.time).ToArray(); }

        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            int i = Array.FindIndex(m_Keys, k => k.time > time);
            if (i == 0) return m_Keys[0].value;
            if (i < 0) return m_Keys[m_Keys.Length - 1].value;
            Keyframe a = m_Keys[i - 1], b = m_Keys[i];
            return Mathf.Lerp(a.value, b.value, (time - a.time) / (b.time - a.time));
        }
    }

    [Serializable]
    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }
}

namespace UnityEngine.UI
{
    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;

        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = new Color32(255, 255, 255, 255),
            highlightedColor = new Color32(245, 245, 245, 255),
            pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255),
            disabledColor = new Color32(200, 200, 200, 128),
            colorMultiplier = 1f,
            fadeDuration = 0.1f,
        };
    }

    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public RectTransform rectTransform => (RectTransform)transform;
        /// <summary>Rendering is not rebuilt: the fade is not drawn.</summary>
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) { }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic { }

    public class RawImage : MaskableGraphic
    {
        public Texture texture;
        public Material material;
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Automatic = 3 }
        public Mode mode;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = string.Empty;
        public virtual string text { get => m_Text; set => m_Text = value ?? string.Empty; }
        public int fontSize = 14;
        internal override string Describe() => "text \"" + m_Text + "\"";
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        protected enum SelectionState { Normal, Highlighted, Pressed, Selected, Disabled }

        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        [SerializeField] Transition m_Transition = Transition.ColorTint;
        [SerializeField] Graphic m_TargetGraphic;
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Navigation m_Navigation = new Navigation { mode = Navigation.Mode.Automatic };
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }

        public ColorBlock colors { get => m_Colors; set { m_Colors = value; Transit(); } }
        public Transition transition { get => m_Transition; set => m_Transition = value; }
        public Graphic targetGraphic { get => m_TargetGraphic; set => m_TargetGraphic = value; }
        public Image image { get => m_TargetGraphic as Image; set => m_TargetGraphic = value; }
        public bool interactable
        {
            get => m_Interactable;
            set { if (m_Interactable == value) return; m_Interactable = value; Transit(); }
        }
        public virtual bool IsInteractable() => m_Interactable;

        public virtual void Select()
        {
            if (EventSystem.current) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        protected override void OnEnable() => Transit();

        void Transit()
        {
            // Only Normal or Disabled is ever passed to DoStateTransition, where Unity's
            // Selectable also passes Highlighted, Pressed and Selected as the pointer and the
            // selection change.
            if (isActiveAndEnabled) DoStateTransition(m_Interactable ? SelectionState.Normal : SelectionState.Disabled, true);
        }

        /// <summary>Rendering is not rebuilt: the colour of the state is not drawn.</summary>
        protected virtual void DoStateTransition(SelectionState state, bool instant) { }

        /// <summary>
        /// Why a click does not reach this widget, or null: inactive, not interactable, or covered by an
        /// overlay (an active, stretched image that catches the ray, as a disabling cover does) drawn above it:
        /// a child of the widget, or a later sibling of the widget or of one of its parents (a cover over a group).
        /// </summary>
        internal string Blocked()
        {
            if (!IsActive()) return "is not active";
            if (!IsInteractable()) return "is not interactable";
            Transform cover = null;
            for (Transform t = transform, below = null; cover == null && t != null; below = t, t = t.parent)
                cover = t.children.Skip(below == null ? 0 : below.GetSiblingIndex() + 1).FirstOrDefault(c => c.gameObject.activeSelf
                    && ((RectTransform)c).stretched && c.GetComponent<Image>() is Image i && i.enabled && i.raycastTarget);
            return cover != null ? "is covered by " + cover.name : null;
        }

        internal virtual void Click() { }
        protected string State() => Blocked() is string reason ? " (" + reason.Substring(3) + ")" : string.Empty;

        internal override void Dress()
        {
            if (!m_TargetGraphic) m_TargetGraphic = GetComponent<Graphic>() ?? gameObject.AddComponent<Image>();
        }

        protected void Label<T>(string name) where T : Component
        {
            if (transform.childCount == 0) Player.Child<T>(this, name);
        }
    }

    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        [SerializeField] ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        internal override void Click() => m_OnClick.Invoke();
        internal override string Describe() => "button" + State();
        internal override void Dress() { base.Dress(); Label<TMPro.TextMeshProUGUI>("Text"); }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        [SerializeField] ToggleGroup m_Group;
        public ToggleEvent onValueChanged = new ToggleEvent();

        public bool isOn { get => m_IsOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                // A toggle that is already on and joins a group is not reported to that group
                // here, so the group's other toggles stay on; Unity's Toggle calls NotifyToggleOn
                // in that case and turns them off.
                if (m_Group) m_Group.toggles.Remove(this);
                m_Group = value;
                if (m_Group && IsActive()) m_Group.Register(this);
            }
        }

        /// <summary>A group that does not allow switching off keeps one toggle on; turning one on turns the others off.</summary>
        void Set(bool value, bool sendCallback)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (m_Group && m_Group.isActiveAndEnabled && IsActive() && (m_IsOn || !m_Group.AnyTogglesOn() && !m_Group.allowSwitchOff))
            {
                m_IsOn = true;
                m_Group.NotifyToggleOn(this, sendCallback);
            }
            if (sendCallback) onValueChanged.Invoke(m_IsOn);
        }

        protected override void OnEnable()
        {
            base.OnEnable();
            if (m_Group) m_Group.Register(this);
        }

        protected override void OnDisable()
        {
            if (m_Group) m_Group.toggles.Remove(this);
        }

        internal override void Click() => isOn = !isOn;
        internal override string Describe() => "toggle " + (m_IsOn ? "on" : "off") + State();
        internal override void Dress() { base.Dress(); Label<TMPro.TextMeshProUGUI>("Label"); }
    }

    /// <summary>
    /// When the group starts with no toggle on and switching off is not allowed, nothing turns one
    /// on here, where Unity's ToggleGroup turns on its first toggle.
    /// </summary>
    public class ToggleGroup : UIBehaviour
    {
        [SerializeField] bool m_AllowSwitchOff;
        [NonSerialized] internal readonly List<Toggle> toggles = new List<Toggle>();
        public bool allowSwitchOff { get => m_AllowSwitchOff; set => m_AllowSwitchOff = value; }

        public void RegisterToggle(Toggle toggle) => Register(toggle);

        internal void Register(Toggle toggle)
        {
            if (!toggles.Contains(toggle)) toggles.Add(toggle);
        }

        /// <summary>
        /// A toggle that is not registered with the group is accepted here, where Unity throws an
        /// ArgumentException for it.
        /// </summary>
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback)
        {
            foreach (Toggle other in toggles.ToList())
                if (other != toggle)
                {
                    if (sendCallback) other.isOn = false;
                    else other.SetIsOnWithoutNotify(false);
                }
        }

        public bool AnyTogglesOn() => toggles.Any(t => t.isOn);
    }

    public class Slider : Selectable
    {
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_Value;
        [SerializeField] bool m_WholeNumbers;
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform handleRect;

        public float minValue { get => m_MinValue; set { m_MinValue = value; Set(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; Set(m_Value); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; Set(m_Value); } }
        public virtual float value { get => m_WholeNumbers ? Mathf.Round(m_Value) : m_Value; set => Set(value); }

        void Set(float input)
        {
            float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
            if (m_WholeNumbers) v = Mathf.Round(v);
            if (m_Value == v) return;
            m_Value = v;
            onValueChanged.Invoke(v);
        }

        internal override string Describe() => $"slider {value} [{m_MinValue}..{m_MaxValue}]" + State();
        internal override void Dress() { base.Dress(); if (!handleRect) handleRect = Player.Child<Image>(this, "Handle").rectTransform; }
    }

    /// <summary>What InputField and TMP_InputField share: the text, its events and the focus.</summary>
    public abstract class InputFieldBase : Selectable
    {
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [SerializeField] string m_Text = string.Empty;
        [SerializeField] Graphic m_Placeholder;
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();

        public Graphic placeholder { get => m_Placeholder; set => m_Placeholder = value; }
        public bool isFocused { get; private set; }

        public string text
        {
            get => m_Text;
            set
            {
                value = value ?? string.Empty;
                if (m_Text == value) return;
                m_Text = value;
                onValueChanged.Invoke(value);
            }
        }

        /// <summary>
        /// Focus is set at once here, where Unity's input field takes the focus on its next update.
        /// </summary>
        public void ActivateInputField() => isFocused = IsActive() && IsInteractable();
        public void DeactivateInputField() => isFocused = false;

        /// <summary>The console's typing: focus, the new text, then the end of the edit.</summary>
        internal void Type(string value)
        {
            Select();
            ActivateInputField();
            text = value;
            DeactivateInputField();
            onEndEdit.Invoke(m_Text);
        }

        internal override string Describe() => "input \"" + m_Text + "\"" + State();
    }

    public class InputField : InputFieldBase
    {
        internal override void Dress() { base.Dress(); if (!placeholder) placeholder = Player.Child<Text>(this, "Placeholder"); }
    }

    public class LayoutElement : UIBehaviour
    {
        public float preferredWidth = -1f, preferredHeight = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childControlHeight = true, childForceExpandHeight = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public static class LayoutRebuilder
    {
        /// <summary>Layout is not computed: nothing to rebuild.</summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
    }
}

namespace UnityEngine.UI.Extensions
{
    /// <summary>A slider with a low and a high handle inside its range.</summary>
    public class RangeSlider : Selectable
    {
        [Serializable] public class RangeSliderEvent : UnityEvent<float, float> { }
        [SerializeField] float m_MinValue, m_MaxValue = 1f, m_LowValue, m_HighValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        public RangeSliderEvent OnValueChanged = new RangeSliderEvent();

        public bool WholeNumbers { get => m_WholeNumbers; set => m_WholeNumbers = value; }
        public float LowValue { get => m_LowValue; set => Set(Mathf.Clamp(value, m_MinValue, m_HighValue), m_HighValue); }
        public float HighValue { get => m_HighValue; set => Set(m_LowValue, Mathf.Clamp(value, m_LowValue, m_MaxValue)); }

        void Set(float low, float high)
        {
            if (m_WholeNumbers) { low = Mathf.Round(low); high = Mathf.Round(high); }
            if (low == m_LowValue && high == m_HighValue) return;
            m_LowValue = low;
            m_HighValue = high;
            OnValueChanged.Invoke(low, high);
        }

        internal override string Describe() => $"range {m_LowValue}..{m_HighValue} [{m_MinValue}..{m_MaxValue}]" + State();
    }
}

namespace TMPro
{
    using UnityEngine;

    public abstract class TMP_Text : MaskableGraphic
    {
        [SerializeField] string m_text = string.Empty;
        public virtual string text { get => m_text; set => m_text = value ?? string.Empty; }
        public float fontSize = 36f;
        public TMP_FontAsset font;
        public bool richText = true, enableCulling;
        public FontStyles fontStyle;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        internal override string Describe() => "text \"" + m_text + "\"";
    }

    public class TMP_FontAsset : Object { }
    public enum TextAlignmentOptions { TopLeft = 257, Left = 513, Center = 514 }
    [Flags] public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public class TMP_InputField : InputFieldBase
    {
        internal override void Dress() { base.Dress(); if (!placeholder) placeholder = Player.Child<TextMeshProUGUI>(this, "Placeholder"); }
    }
}
