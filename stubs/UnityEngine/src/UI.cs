// Stands in for Unity's UI (UnityEngine.UI): graphics, texts, images, buttons, toggles, sliders,
// input fields, scroll views and layout settings. Each holds its data and runs its listeners;
// nothing is laid out or drawn.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>
    /// Holds each UI control's settings and raises its UnityEvents when a setter, click, submit or
    /// Enter changes its value, with nothing laid out or drawn. The control's own fields are read
    /// back as they were set. Interactability is checked by walking up the transform parents'
    /// CanvasGroups.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        [SerializeField] Color m_Color = Color.white;
        [SerializeField] bool m_RaycastTarget = true;
        public virtual Color color { get => m_Color; set => m_Color = value; }
        public virtual bool raycastTarget { get => m_RaycastTarget; set => m_RaycastTarget = value; }
        public virtual Material material { get; set; }
        public RectTransform rectTransform => transform as RectTransform;
        public Canvas canvas => GetComponentInParent<Canvas>();
        /// <summary>
        /// These three bodies are empty here. In Unity they queue the graphic for a rebuild.
        /// </summary>
        public virtual void SetAllDirty() { }
        public virtual void SetVerticesDirty() { }
        public virtual void SetMaterialDirty() { }
        /// <summary>
        /// In Unity these two tween the CanvasRenderer over duration and leave color alone. This
        /// stub writes the target into color at once and ignores duration, ignoreTimeScale and
        /// useAlpha.
        /// </summary>
        public virtual void CrossFadeColor(Color targetColor, float duration, bool ignoreTimeScale, bool useAlpha) => color = targetColor;
        public virtual void CrossFadeAlpha(float alpha, float duration, bool ignoreTimeScale) { var c = color; c.a = alpha; color = c; }
    }

    public abstract class MaskableGraphic : Graphic
    {
        public bool maskable { get; set; } = true;
    }

    public class Text : MaskableGraphic
    {
        [SerializeField] string m_Text = "";
        public virtual string text { get => m_Text; set => m_Text = value ?? ""; }
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
        public VerticalWrapMode verticalOverflow { get; set; }
        public bool supportRichText { get; set; } = true;
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; } = 10;
        public int resizeTextMaxSize { get; set; } = 40;
        public float lineSpacing { get; set; } = 1f;
        public bool alignByGeometry { get; set; }
        /// <summary>An estimate: half the font size per character of the longest line.</summary>
        public virtual float preferredWidth => m_Text.Split('\n').Max(l => l.Length) * fontSize * 0.5f;
        /// <summary>
        /// Also an estimate, not Unity's measured height: lines × fontSize × lineSpacing × 1.15, so
        /// two lines at 14 give 32.2.
        /// </summary>
        public virtual float preferredHeight => m_Text.Split('\n').Length * fontSize * lineSpacing * 1.15f;
    }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
        public bool preserveAspect { get; set; }
        public float fillAmount { get; set; } = 1f;
        public FillMethod fillMethod { get; set; }
        public bool fillCenter { get; set; } = true;
    }

    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    public struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new()
        {
            normalColor = Color.white, highlightedColor = new Color(0.96f, 0.96f, 0.96f), pressedColor = new Color(0.78f, 0.78f, 0.78f),
            selectedColor = new Color(0.96f, 0.96f, 0.96f), disabledColor = new Color(0.78f, 0.78f, 0.78f, 0.5f), colorMultiplier = 1f, fadeDuration = 0.1f
        };
    }

    public struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode { get; set; }
        public bool wrapAround { get; set; }
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }
        public Selectable selectOnLeft { get; set; }
        public Selectable selectOnRight { get; set; }
        public static Navigation defaultNavigation => new() { mode = Mode.Automatic };
    }

    public class Selectable : UIBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        [SerializeField] bool m_Interactable = true;
        [SerializeField] Navigation m_Navigation = Navigation.defaultNavigation;
        [SerializeField] ColorBlock m_Colors = ColorBlock.defaultColorBlock;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }
        public Navigation navigation { get => m_Navigation; set => m_Navigation = value; }
        public ColorBlock colors { get => m_Colors; set => m_Colors = value; }
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }
        public Image image { get => targetGraphic as Image; set => targetGraphic = value; }
        public bool IsInteractable()
        {
            if (!m_Interactable) return false;
            for (var t = transform; t is not null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g.enabled && !g.interactable) return false;
                    if (g.ignoreParentGroups) return true;
                }
            return true;
        }
        public virtual void Select() { if (EventSystem.current is { } es) es.SetSelectedGameObject(gameObject); }
        /// <summary>
        /// These return the explicit neighbour whatever the mode. Unity searches for the nearest
        /// selectable unless mode is Explicit.
        /// </summary>
        public Selectable FindSelectableOnUp() => navigation.selectOnUp;
        public Selectable FindSelectableOnDown() => navigation.selectOnDown;
        public Selectable FindSelectableOnLeft() => navigation.selectOnLeft;
        public Selectable FindSelectableOnRight() => navigation.selectOnRight;
        public virtual void OnPointerEnter(PointerEventData eventData) { }
        public virtual void OnPointerExit(PointerEventData eventData) { }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        [NonSerialized] ButtonClickedEvent m_OnClick = new();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }
        void Press() { if (isActiveAndEnabled && IsInteractable()) m_OnClick.Invoke(); }
        /// <summary>
        /// A null eventData counts as a left click here. Unity reads eventData.button and fails on
        /// null.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData is null || eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ToggleEvent : UnityEvent<bool> { }
        [SerializeField] bool m_IsOn;
        [NonSerialized] ToggleEvent m_OnValueChanged = new();
        public ToggleEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Graphic graphic { get; set; }
        /// <summary>
        /// group is only stored. Unity's Toggle tells its group so the others switch off and
        /// allowSwitchOff holds; this stub does neither.
        /// </summary>
        public ToggleGroup group { get; set; }
        public bool isOn { get => m_IsOn; set { if (m_IsOn == value) return; SetIsOnWithoutNotify(value); m_OnValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) => m_IsOn = value;
        /// <summary>
        /// eventData is ignored here, so any button toggles. Unity acts on the left button only.
        /// </summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (isActiveAndEnabled && IsInteractable()) isOn = !isOn; }
        public virtual void OnSubmit(BaseEventData eventData) => OnPointerClick(null);
    }

    public class ToggleGroup : UIBehaviour
    {
        public bool allowSwitchOff { get; set; }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class SliderEvent : UnityEvent<float> { }
        [SerializeField] float m_Value, m_MinValue, m_MaxValue = 1f;
        [SerializeField] bool m_WholeNumbers;
        [NonSerialized] SliderEvent m_OnValueChanged = new();
        public SliderEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Direction direction { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        /// <summary>
        /// When reclamping moves m_Value, these setters never notify. Unity's fire onValueChanged.
        /// </summary>
        public float minValue { get => m_MinValue; set { m_MinValue = value; SetValueWithoutNotify(m_Value); } }
        public float maxValue { get => m_MaxValue; set { m_MaxValue = value; SetValueWithoutNotify(m_Value); } }
        public bool wholeNumbers { get => m_WholeNumbers; set { m_WholeNumbers = value; SetValueWithoutNotify(m_Value); } }
        float Clamp(float v) { v = Mathf.Clamp(v, m_MinValue, m_MaxValue); return m_WholeNumbers ? Mathf.Round(v) : v; }
        public virtual float value
        {
            get => m_Value;
            set { float v = Clamp(value); if (v == m_Value) return; m_Value = v; m_OnValueChanged.Invoke(v); }
        }
        public float normalizedValue
        {
            get => Mathf.Approximately(m_MinValue, m_MaxValue) ? 0f : Mathf.InverseLerp(m_MinValue, m_MaxValue, m_Value);
            set => this.value = Mathf.Lerp(m_MinValue, m_MaxValue, value);
        }
        public virtual void SetValueWithoutNotify(float input) => m_Value = Clamp(input);
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public class ScrollEvent : UnityEvent<float> { }
        [SerializeField] float m_Value, m_Size = 0.2f;
        [NonSerialized] ScrollEvent m_OnValueChanged = new();
        public ScrollEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public Direction direction { get; set; }
        public RectTransform handleRect { get; set; }
        public float size { get => m_Size; set => m_Size = Mathf.Clamp01(value); }
        /// <summary>
        /// numberOfSteps is only stored. Unity's value snaps to that many steps when it is above 1.
        /// </summary>
        public int numberOfSteps { get; set; }
        public float value { get => m_Value; set { float v = Mathf.Clamp01(value); if (v == m_Value) return; m_Value = v; m_OnValueChanged.Invoke(v); } }
        public void SetValueWithoutNotify(float input) => m_Value = Mathf.Clamp01(input);
    }

    /// <summary>Holds its text; the host types into it (ActivateInputField, text, DeactivateInputField).</summary>
    public class InputField : Selectable, ISubmitHandler, IDeselectHandler
    {
        public enum LineType { SingleLine, MultiLineSubmit, MultiLineNewline }
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }
        public class EndEditEvent : UnityEvent<string> { }

        [SerializeField] string m_Text = "";
        [SerializeField] int m_CharacterLimit;
        [NonSerialized] OnChangeEvent m_OnValueChanged = new();
        [NonSerialized] SubmitEvent m_OnEndEdit = new();
        [NonSerialized] SubmitEvent m_OnSubmit = new();
        [NonSerialized] bool m_Focused;

        public OnChangeEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public SubmitEvent onEndEdit { get => m_OnEndEdit; set => m_OnEndEdit = value; }
        public SubmitEvent onSubmit { get => m_OnSubmit; set => m_OnSubmit = value; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public LineType lineType { get; set; }
        /// <summary>
        /// contentType is only stored. Unity checks characters against it when text is set.
        /// </summary>
        public ContentType contentType { get; set; }
        public bool readOnly { get; set; }
        public bool multiLine => lineType != LineType.SingleLine;
        public Color caretColor { get; set; } = new Color(0.2f, 0.2f, 0.2f);
        public bool customCaretColor { get; set; }
        public Color selectionColor { get; set; } = new Color(0.66f, 0.8f, 1f, 0.75f);
        public bool shouldActivateOnSelect { get; set; } = true;
        public int caretPosition { get; set; }
        public bool isFocused => m_Focused;
        public int characterLimit { get => m_CharacterLimit; set { m_CharacterLimit = Math.Max(0, value); SetTextWithoutNotify(m_Text); } }

        public string text
        {
            get => m_Text;
            set
            {
                string before = m_Text;
                SetTextWithoutNotify(value);
                if (m_Text != before) m_OnValueChanged.Invoke(m_Text);
            }
        }
        public void SetTextWithoutNotify(string input)
        {
            input ??= "";
            if (lineType == LineType.SingleLine) input = input.Replace("\n", "").Replace("\r", "");
            if (m_CharacterLimit > 0 && input.Length > m_CharacterLimit) input = input.Substring(0, m_CharacterLimit);
            m_Text = input;
            caretPosition = Math.Min(caretPosition, m_Text.Length);
            if (textComponent) textComponent.text = m_Text;
            if (placeholder) placeholder.enabled = m_Text.Length == 0;
        }
        public void ActivateInputField() { if (isActiveAndEnabled && IsInteractable()) { m_Focused = true; caretPosition = m_Text.Length; } }
        /// <summary>Ends editing: a focused field fires onEndEdit with its text.</summary>
        public void DeactivateInputField()
        {
            if (!m_Focused) return;
            m_Focused = false;
            m_OnEndEdit.Invoke(m_Text);
        }
        public virtual void OnSubmit(BaseEventData eventData)
        {
            m_OnSubmit.Invoke(m_Text);
            DeactivateInputField();
        }
        public override void Select() { base.Select(); if (shouldActivateOnSelect) ActivateInputField(); }
        /// <summary>A field that loses the selection stops editing.</summary>
        public virtual void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        /// <summary>A hidden field stops taking keys.</summary>
        protected virtual void OnDisable() => DeactivateInputField();
        /// <summary>Enter ends the editing of a field that takes no new lines: onSubmit, then onEndEdit.</summary>
        protected virtual void Update()
        {
            if (m_Focused && lineType != LineType.MultiLineNewline && InputSystem.Keyboard.current is { } keys
                && (keys.enterKey.wasPressedThisFrame || keys.numpadEnterKey.wasPressedThisFrame))
                OnSubmit(null);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public class ScrollRect : UIBehaviour, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        public class ScrollRectEvent : UnityEvent<Vector2> { }
        [NonSerialized] ScrollRectEvent m_OnValueChanged = new();
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Scrollbar horizontalScrollbar { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility horizontalScrollbarVisibility { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }
        public Vector2 velocity { get; set; }
        public void StopMovement() => velocity = Vector2.zero;

        RectTransform View => viewport ? viewport : transform as RectTransform;
        float Room(int axis) => content ? Mathf.Max(0f, content.rect.size[axis] - View.rect.size[axis]) : 0f;

        /// <summary>0 at the bottom, 1 at the top, from the content's offset in the viewport.</summary>
        public float verticalNormalizedPosition
        {
            get { float room = Room(1); return room <= 0f ? 1f : 1f - Mathf.Clamp01(content.anchoredPosition.y / room); }
            set
            {
                if (!content) return;
                var p = content.anchoredPosition; p.y = (1f - Mathf.Clamp01(value)) * Room(1); content.anchoredPosition = p;
                if (verticalScrollbar) verticalScrollbar.SetValueWithoutNotify(value);
                m_OnValueChanged.Invoke(normalizedPosition);
            }
        }
        public float horizontalNormalizedPosition
        {
            get { float room = Room(0); return room <= 0f ? 0f : Mathf.Clamp01(-content.anchoredPosition.x / room); }
            set
            {
                if (!content) return;
                var p = content.anchoredPosition; p.x = -Mathf.Clamp01(value) * Room(0); content.anchoredPosition = p;
                m_OnValueChanged.Invoke(normalizedPosition);
            }
        }
        public Vector2 normalizedPosition
        {
            get => new(horizontalNormalizedPosition, verticalNormalizedPosition);
            set { horizontalNormalizedPosition = value.x; verticalNormalizedPosition = value.y; }
        }
        /// <summary>
        /// There is no elastic pull-back or inertia here. With vertical off the wheel is ignored,
        /// where Unity scrolls a horizontal-only view with it.
        /// </summary>
        public virtual void OnScroll(PointerEventData data)
        {
            if (!content || !vertical) return;
            var p = content.anchoredPosition;
            p.y -= data.scrollDelta.y * scrollSensitivity;
            if (movementType == MovementType.Clamped) p.y = Mathf.Clamp(p.y, 0f, Room(1));
            content.anchoredPosition = p;
            m_OnValueChanged.Invoke(normalizedPosition);
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public abstract class LayoutGroup : UIBehaviour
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
        public enum Corner { UpperLeft, UpperRight, LowerLeft, LowerRight }
        public enum Axis { Horizontal, Vertical }
        public enum Constraint { Flexible, FixedColumnCount, FixedRowCount }
        public Vector2 cellSize { get; set; } = new(100f, 100f);
        public Vector2 spacing { get; set; }
        public Corner startCorner { get; set; }
        public Axis startAxis { get; set; }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    [RequireComponent(typeof(RectTransform))]
    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    [RequireComponent(typeof(RectTransform))]
    public class AspectRatioFitter : UIBehaviour
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get; set; } = 1f;
    }

    [RequireComponent(typeof(RectTransform))]
    public class LayoutElement : UIBehaviour
    {
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
        public int layoutPriority { get; set; } = 1;
    }

    [RequireComponent(typeof(RectTransform))]
    public class RectMask2D : UIBehaviour
    {
        public Vector4 padding { get; set; }
        public Vector2Int softness { get; set; }
    }

    public class Mask : UIBehaviour
    {
        public bool showMaskGraphic { get; set; } = true;
    }

    public abstract class BaseMeshEffect : UIBehaviour { }

    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0f, 0f, 0f, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1f, -1f);
        public bool useGraphicAlpha { get; set; } = true;
    }

    public class Outline : Shadow { }

    public class GraphicRaycaster : BaseRaycaster
    {
        public bool ignoreReversedGraphics { get; set; } = true;
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand, Shrink }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; }
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>
        /// Both are empty here. Unity rebuilds the layout under the rect, at once or at the next
        /// canvas update.
        /// </summary>
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}
