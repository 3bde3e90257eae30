// Stand-in for the TextMesh Pro package (TMPro): text components, input field and dropdown that hold their state
// and raise their events like the package; nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026,
        BottomRight = 1028, Midline = 4610, Justified = 520, CenterGeoAligned = 8706
    }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate, ScrollRect, Page, Linked }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }
    public enum TextWrappingModes { NoWrap, Normal, PreserveWhitespace, PreserveWhitespaceNoWrap }

    public class TMP_FontAsset : ScriptableObject { }
    public class TMP_SpriteAsset : ScriptableObject { }
    public class TMP_StyleSheet : ScriptableObject { }

    public struct TMP_LinkInfo
    {
        public string linkId;
        public string linkText;
        public string GetLinkID() => linkId;
        public string GetLinkText() => linkText;
    }

    public class TMP_TextInfo
    {
        public int characterCount;
        public int lineCount;
        public int linkCount;
        public TMP_LinkInfo[] linkInfo = Array.Empty<TMP_LinkInfo>();
    }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";
        public virtual string text
        {
            get => _text;
            set => _text = value ?? "";
        }
        public bool richText { get; set; } = true;
        public float fontSize { get; set; } = 36f;
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public bool enableAutoSizing { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset font { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public bool enableWordWrapping { get; set; } = true;
        public float characterSpacing { get; set; }
        public float lineSpacing { get; set; }
        public int maxVisibleCharacters { get; set; } = 99999;
        public int maxVisibleLines { get; set; } = 99999;
        public Vector4 margin { get; set; }
        public float alpha { get => color.a; set => color = new Color(color.r, color.g, color.b, value); }
        public Color faceColor { get => color; set => color = value; }
        public TMP_SpriteAsset spriteAsset { get; set; }
        /// <summary>
        /// This is a fixed value in this stub, which lays out no text, while the package reports
        /// whether the text overflows its rect. firstOverflowCharacterIndex is likewise always -1
        /// here.
        /// </summary>
        public bool isTextOverflowing => false;
        public int firstOverflowCharacterIndex => -1;

        /// <summary>The text with rich-text tags removed, as shown.</summary>
        public string GetParsedText() => richText ? System.Text.RegularExpressions.Regex.Replace(text, "<[^<>]*>", "") : text;

        /// <summary>
        /// This is rebuilt from the text on every read instead of by a mesh update, unlike the
        /// package. lineCount counts only explicit line breaks, never wrapped lines, and links come
        /// from a regex over link tags.
        /// </summary>
        public TMP_TextInfo textInfo
        {
            get
            {
                var links = System.Text.RegularExpressions.Regex.Matches(text ?? "", "<link=\"?([^\">]*)\"?>(.*?)</link>")
                    .Select(m => new TMP_LinkInfo { linkId = m.Groups[1].Value, linkText = m.Groups[2].Value }).ToArray();
                var parsed = GetParsedText();
                return new TMP_TextInfo { characterCount = parsed.Length, lineCount = parsed.Split('\n').Length, linkCount = links.Length, linkInfo = links };
            }
        }

        /// <summary>
        /// These are rough estimates, not the glyph measurements of the package. Each line is 1.2
        /// font sizes tall and each character half a font size wide, so 36-point text of two lines
        /// whose longest line has ten characters gives 180 wide by 86.4 high.
        /// </summary>
        public float preferredHeight => fontSize * 1.2f * Math.Max(1, GetParsedText().Split('\n').Length);
        public float preferredWidth => fontSize * 0.5f * (GetParsedText().Split('\n').Max(l => (int?)l.Length) ?? 0);
        public Vector2 GetPreferredValues() => new Vector2(preferredWidth, preferredHeight);
        public Vector2 GetPreferredValues(string t) => new Vector2(fontSize * 0.5f * (t?.Length ?? 0), fontSize * 1.2f);
        /// <summary>
        /// The width and height are ignored here, while the package fits the text into them.
        /// </summary>
        public Vector2 GetPreferredValues(float width, float height) => GetPreferredValues();
        public void SetText(string sourceText) => text = sourceText;
        public void SetText(string sourceText, bool syncTextInputBox) => text = sourceText;
        /// <summary>
        /// Empty here, while the package regenerates the text's mesh and layout data.
        /// </summary>
        public void ForceMeshUpdate() { }
        public void ForceMeshUpdate(bool ignoreActiveState, bool forceTextReparsing = false) { }
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }

    public static class TMP_TextUtilities
    {
        /// <summary>No pointer positions without a renderer: the first link when the text has one.</summary>
        public static int FindIntersectingLink(TMP_Text text, Vector3 position, Camera camera) => text.textInfo.linkCount > 0 ? 0 : -1;
    }

    public class TMP_InputField : Selectable, ISubmitHandler
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class TextSelectionEvent : UnityEvent<string, int, int> { }

        private string _text = "";
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public SubmitEvent onSubmit { get; set; } = new SubmitEvent();
        public SelectionEvent onSelect { get; set; } = new SelectionEvent();
        public SelectionEvent onDeselect { get; set; } = new SelectionEvent();
        public TextSelectionEvent onTextSelection { get; set; } = new TextSelectionEvent();
        public ContentType contentType { get; set; }
        public LineType lineType { get; set; }
        public int characterLimit { get; set; }
        public bool readOnly { get; set; }
        public bool richText { get; set; } = true;
        public Graphic placeholder { get; set; }
        public TMP_Text textComponent { get; set; }
        public RectTransform textViewport { get; set; }
        public int caretPosition { get; set; }
        public int stringPosition { get; set; }
        public int selectionAnchorPosition { get; set; }
        public int selectionFocusPosition { get; set; }
        public bool isFocused { get; private set; }
        public float pointSize { get; set; } = 14f;

        public string text { get => _text; set => Set(value, true); }
        public void SetTextWithoutNotify(string input) => Set(input, false);

        private void Set(string value, bool notify)
        {
            value ??= "";
            if (characterLimit > 0 && value.Length > characterLimit) value = value.Substring(0, characterLimit);
            if (_text == value) return;
            _text = value;
            if (textComponent != null) textComponent.text = value;
            caretPosition = stringPosition = value.Length;
            if (notify) onValueChanged.Invoke(value);
        }

        public void ActivateInputField()
        {
            if (isFocused) return;
            isFocused = true;
            Select();
            onSelect.Invoke(_text);
        }

        public void DeactivateInputField() => DeactivateInputField(false);
        /// <summary>
        /// The clearSelection argument is ignored in this stub.
        /// </summary>
        public void DeactivateInputField(bool clearSelection)
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(_text);
            onDeselect.Invoke(_text);
        }

        public void MoveTextEnd(bool shift) => caretPosition = stringPosition = _text.Length;
        public void MoveTextStart(bool shift) => caretPosition = stringPosition = 0;

        public virtual void OnSubmit(BaseEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            onSubmit.Invoke(_text);
            DeactivateInputField();
        }

        public override void OnSelect(BaseEventData eventData) { base.OnSelect(eventData); ActivateInputField(); }
        public override void OnDeselect(BaseEventData eventData) { DeactivateInputField(); base.OnDeselect(eventData); }
    }

    public class TMP_Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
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
        public TMP_Text captionText { get; set; }
        public Image captionImage { get; set; }
        public RectTransform template { get; set; }
        public bool IsExpanded { get; private set; }

        /// <summary>An index outside the options is clamped, as the package does.</summary>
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
        public void AddOptions(List<Sprite> o) { options.AddRange(o.Select(s => new OptionData(s))); RefreshShownValue(); }
        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = options.Count > 0 ? options[Mathf.Clamp(_value, 0, options.Count - 1)].text : "";
        }
        /// <summary>
        /// Show only sets IsExpanded here, while the package builds and opens the list of options
        /// from its template.
        /// </summary>
        public void Show() => IsExpanded = true;
        public void Hide() => IsExpanded = false;
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) Show(); }
        public virtual void OnSubmit(BaseEventData eventData) { if (IsInteractable()) Show(); }
    }
}
