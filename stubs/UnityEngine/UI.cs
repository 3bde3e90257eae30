// Stand-in for Unity's UI package (UnityEngine.UI) and Canvas: the controls hold their state and raise their events
// the way the engine does; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// Controls keep their values, clamp them and raise their UnityEvents as in the engine, and the
    /// WithoutNotify setters skip the event. Toggles coordinate through their ToggleGroup, and
    /// Selectable checks the CanvasGroups above it before acting. Layout, drawing and tweening are
    /// reduced to stored fields or calls that do nothing.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public float scaleFactor { get; set; } = 1f;
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public Canvas rootCanvas => GetComponentsInParent<Canvas>(true).LastOrDefault() ?? this;
        public bool isRootCanvas => rootCanvas == this;
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    public class CanvasRenderer : Component { }

    public static class RectTransformUtility
    {
        /// <summary>
        /// Ignores the camera, treats the screen point as a world point and always returns true;
        /// Unity maps the point through the camera onto the rect's plane and returns false when it
        /// misses.
        /// </summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => RectangleContainsScreenPoint(rect, screenPoint, null);
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
            => rect.rect.Contains((Vector2)rect.InverseTransformPoint(screenPoint));
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        public void SetAllDirty() { }
        public void SetVerticesDirty() { }
        public void SetLayoutDirty() { }
        /// <summary>
        /// Applied at once by setting color, with duration and ignoreTimeScale ignored; Unity
        /// instead tweens the CanvasRenderer's colour over the duration and leaves Graphic.color as
        /// it is.
        /// </summary>
        public void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) => color = new Color(color.r, color.g, color.b, alpha);
        public void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = targetColor;
    }

    public class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class Text : MaskableGraphic
    {
        public virtual string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public bool supportRichText { get; set; } = true;
        /// <summary>
        /// A rough estimate rather than a font measurement as in Unity: fontSize 14 with the two
        /// lines ab and cde gives height 14 × 2 × 1.2 = 33.6 and width 14 × 0.6 × 3 = 25.2.
        /// </summary>
        public float preferredHeight => fontSize * Math.Max(1, text.Split('\n').Length) * 1.2f;
        public float preferredWidth => fontSize * 0.6f * text.Split('\n').Max(l => l.Length);
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        /// <summary>
        /// Reads and writes sprite itself here; in Unity the override is held apart, and setting it
        /// leaves sprite unchanged.
        /// </summary>
        public Sprite overrideSprite { get => sprite; set => sprite = value; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; }
        public float fillAmount { get; set; } = 1f;
        public bool preserveAspect { get; set; }
        public void SetNativeSize() { }
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    [Serializable]
    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.gray, selectedColor = Color.white, disabledColor = Color.gray, colorMultiplier = 1f, fadeDuration = 0.1f };
    }

    [Serializable]
    public struct SpriteState
    {
        public Sprite highlightedSprite { get; set; }
        public Sprite pressedSprite { get; set; }
        public Sprite selectedSprite { get; set; }
        public Sprite disabledSprite { get; set; }
    }

    [Serializable]
    public struct Navigation
    {
        public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerDownHandler, IPointerUpHandler, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        private bool _interactable = true;
        public static List<Selectable> allSelectablesArray => FindObjectsByType<Selectable>(FindObjectsSortMode.None).ToList();
        public bool interactable { get => _interactable; set => _interactable = value; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public SpriteState spriteState { get; set; }
        public Navigation navigation { get; set; } = Navigation.defaultNavigation;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool IsHighlighted { get; private set; }
        public bool IsPressed { get; private set; }

        /// <summary>Interactable unless a CanvasGroup above it says otherwise, as in the engine.</summary>
        public virtual bool IsInteractable()
            => _interactable && GetComponentsInParent<CanvasGroup>(true).TakeWhile(_ => true).All(g => g.interactable);

        public virtual void Select()
        {
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(gameObject);
        }

        /// <summary>
        /// Any mouse button presses here and the navigation mode is not checked before selecting,
        /// whereas Unity reacts only to the left button.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData) { IsPressed = true; if (IsInteractable()) Select(); }
        public virtual void OnPointerUp(PointerEventData eventData) { IsPressed = false; }
        public virtual void OnPointerEnter(PointerEventData eventData) { IsHighlighted = true; }
        public virtual void OnPointerExit(PointerEventData eventData) { IsHighlighted = false; }
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        private void Press()
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            Press();
        }

        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class ToggleGroup : UIBehaviour
    {
        private readonly List<Toggle> _toggles = new List<Toggle>();
        public bool allowSwitchOff { get; set; }
        internal void Register(Toggle t) { if (!_toggles.Contains(t)) _toggles.Add(t); }
        internal void Unregister(Toggle t) => _toggles.Remove(t);
        internal void NotifyToggleOn(Toggle toggle, bool sendCallback = true)
        {
            foreach (var t in _toggles.Where(t => t != toggle).ToList())
                if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
        }
        public bool AnyTogglesOn() => _toggles.Any(t => t.isOn);
        public IEnumerable<Toggle> ActiveToggles() => _toggles.Where(t => t.isOn);
        public void SetAllTogglesOff(bool sendCallback = true)
        {
            foreach (var t in _toggles.ToList()) if (sendCallback) t.isOn = false; else t.SetIsOnWithoutNotify(false);
        }
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        private bool _isOn;
        private ToggleGroup _group;
        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public ToggleGroup group
        {
            get => _group;
            set { _group?.Unregister(this); _group = value; _group?.Register(this); if (_isOn) _group?.NotifyToggleOn(this); }
        }

        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        private void Set(bool value, bool sendCallback)
        {
            if (_isOn == value) return;
            if (!value && _group != null && !_group.allowSwitchOff && _group.ActiveToggles().All(t => t == this) && IsActive()) return;
            _isOn = value;
            if (value) _group?.NotifyToggleOn(this, sendCallback);
            if (sendCallback) onValueChanged.Invoke(value);
        }

        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || !IsInteractable()) return;
            isOn = !isOn;
        }

        public virtual void OnSubmit(BaseEventData eventData) { if (IsActive() && IsInteractable()) isOn = !isOn; }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        [Serializable] public class SliderEvent : UnityEvent<float> { }
        private float _min, _max = 1f, _value;
        private bool _whole;
        public SliderEvent onValueChanged { get; set; } = new SliderEvent();
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public float minValue { get => _min; set { _min = value; Set(_value, true); } }
        public float maxValue { get => _max; set { _max = value; Set(_value, true); } }
        public bool wholeNumbers { get => _whole; set { _whole = value; Set(_value, true); } }
        public float value { get => _value; set => Set(value, true); }
        public float normalizedValue
        {
            get => Mathf.Approximately(_min, _max) ? 0f : Mathf.InverseLerp(_min, _max, _value);
            set => this.value = Mathf.Lerp(_min, _max, value);
        }
        public void SetValueWithoutNotify(float input) => Set(input, false);

        private void Set(float input, bool sendCallback)
        {
            var v = Mathf.Clamp(input, Math.Min(_min, _max), Math.Max(_min, _max));
            if (_whole) v = Mathf.Round(v);
            if (_value == v) return;
            _value = v;
            if (sendCallback) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        [Serializable] public class ScrollEvent : UnityEvent<float> { }
        private float _value;
        public ScrollEvent onValueChanged { get; set; } = new ScrollEvent();
        public float size { get; set; } = 0.2f;
        public int numberOfSteps { get; set; }
        /// <summary>
        /// numberOfSteps is not applied here: with 5 steps Unity rounds 0.3 to 0.25, while this
        /// stub keeps 0.3.
        /// </summary>
        public float value { get => _value; set { var v = Mathf.Clamp01(value); if (_value == v) return; _value = v; onValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float input) => _value = Mathf.Clamp01(input);
    }

    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }
        private Vector2 _normalized = new Vector2(0f, 1f);
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }
        public ScrollRectEvent onValueChanged { get; set; } = new ScrollRectEvent();
        public float verticalNormalizedPosition { get => _normalized.y; set => normalizedPosition = new Vector2(_normalized.x, value); }
        public float horizontalNormalizedPosition { get => _normalized.x; set => normalizedPosition = new Vector2(value, _normalized.y); }
        /// <summary>
        /// Setting it only stores the clamped pair and raises onValueChanged; no content is moved,
        /// as it would be in Unity.
        /// </summary>
        public Vector2 normalizedPosition
        {
            get => _normalized;
            set
            {
                var v = new Vector2(Mathf.Clamp01(value.x), Mathf.Clamp01(value.y));
                if (v == _normalized) return;
                _normalized = v;
                onValueChanged.Invoke(v);
            }
        }
        public void StopMovement() => velocity = Vector2.zero;
        /// <summary>
        /// Moves the vertical position by 0.05 × sensitivity per unit of scroll, so a scrollDelta.y
        /// of 2 raises it by 0.1; it ignores the horizontal delta and content size, while Unity
        /// moves the content in pixels.
        /// </summary>
        public virtual void OnScroll(PointerEventData data) => verticalNormalizedPosition += data.scrollDelta.y * 0.05f * scrollSensitivity;
    }

    public class InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class EndEditEvent : UnityEvent<string> { }
        private string _text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public EndEditEvent onEndEdit { get; set; } = new EndEditEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public Graphic placeholder { get; set; }
        public Text textComponent { get; set; }
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        /// <summary>
        /// contentType and lineType do not filter the text here, whereas Unity's setter strips
        /// characters that its validation or a single line would reject.
        /// </summary>
        public string text { get => _text; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);
        private void Set(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (_text == value) return;
            _text = value;
            if (textComponent != null) textComponent.text = value;
            if (notify) onValueChanged.Invoke(value);
        }
        public void ActivateInputField() { isFocused = true; Select(); }
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(_text); }
        public virtual void OnSubmit(BaseEventData eventData) { onSubmit.Invoke(_text); DeactivateInputField(); }
        public override void OnSelect(BaseEventData eventData) { isFocused = true; }
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
    }

    public class Dropdown : Selectable, IPointerClickHandler
    {
        [Serializable]
        public class OptionData
        {
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(Sprite image) { this.image = image; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
            public string text { get; set; }
            public Sprite image { get; set; }
        }
        [Serializable] public class DropdownEvent : UnityEvent<int> { }
        private int _value;
        public List<OptionData> options { get; set; } = new List<OptionData>();
        public DropdownEvent onValueChanged { get; set; } = new DropdownEvent();
        public Text captionText { get; set; }
        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        private void Set(int v, bool notify)
        {
            v = options.Count == 0 ? 0 : Mathf.Clamp(v, 0, options.Count - 1);
            if (_value == v) return;
            _value = v;
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(v);
        }
        public void ClearOptions() { options.Clear(); _value = 0; RefreshShownValue(); }
        public void AddOptions(List<string> o) { options.AddRange(o.Select(s => new OptionData(s))); RefreshShownValue(); }
        public void AddOptions(List<OptionData> o) { options.AddRange(o); RefreshShownValue(); }
        public void RefreshShownValue() { if (captionText != null) captionText.text = options.Count > 0 ? options[_value].text : ""; }
        /// <summary>
        /// Opens no option list, unlike Unity's dropdown, which shows its list on click.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { }
    }

    public class Mask : UIBehaviour { public bool showMaskGraphic { get; set; } = true; }
    public class RectMask2D : UIBehaviour { }
    public class Shadow : UIBehaviour { public Color effectColor { get; set; } public Vector2 effectDistance { get; set; } }
    public class Outline : Shadow { }
    public class GraphicRaycaster : BaseRaycaster { }
    /// <summary>
    /// This CanvasScaler changes nothing, whereas in Unity it drives the Canvas scale factor from
    /// these settings.
    /// </summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float scaleFactor { get; set; } = 1f;
        public float matchWidthOrHeight { get; set; }
    }

    public interface ILayoutElement { }
    public interface ILayoutController { }

    public class LayoutElement : UIBehaviour, ILayoutElement
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1;
        public float minHeight { get; set; } = -1;
        public float preferredWidth { get; set; } = -1;
        public float preferredHeight { get; set; } = -1;
        public float flexibleWidth { get; set; } = -1;
        public float flexibleHeight { get; set; } = -1;
    }

    public abstract class LayoutGroup : UIBehaviour, ILayoutElement, ILayoutController
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; }
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
        public bool childScaleWidth { get; set; }
        public bool childScaleHeight { get; set; }
        public bool reverseArrangement { get; set; }
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class GridLayoutGroup : LayoutGroup
    {
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new Vector2(100, 100);
        public Vector2 spacing { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    public class ContentSizeFitter : UIBehaviour, ILayoutController
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both rebuild calls are empty and no layout group positions children in this stub, unlike
        /// Unity.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    public static class LayoutUtility
    {
        /// <summary>
        /// Returns the current rect size rather than the preferred size Unity gathers from layout
        /// elements.
        /// </summary>
        public static float GetPreferredHeight(RectTransform rect) => rect.rect.height;
        public static float GetPreferredWidth(RectTransform rect) => rect.rect.width;
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    [Serializable]
    public class RectOffset
    {
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class Font : Object
    {
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font { name = fontname };
    }
}
