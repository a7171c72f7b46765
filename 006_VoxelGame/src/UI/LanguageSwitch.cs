/*
 * Builds a language picker at runtime under this object's RectTransform. Awake creates a corner
 * holding a toggle button, a label and a hidden list with one option row per registered language,
 * then subscribes Refresh to Texts.Changed. The main button opens and closes the list, and an
 * option row calls Choose. Update shows or hides the whole corner to match _shownWith. Refresh
 * rewrites the caption, hides the label while the list is open and highlights the current
 * language's row.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using VoxelGame.Core.Localization;

namespace VoxelGame.UI
{
    /// <summary>
    /// The language corner of the main menu, lower left: one button showing the
    /// active language, which opens a dropdown of the registered languages.
    /// Picking one selects it in the Texts registry and refreshes the switch,
    /// which also follows the registry's Changed event.
    /// </summary>
    [RequireComponent(typeof(RectTransform))]
    [DisallowMultipleComponent]
    public sealed class LanguageSwitch : MonoBehaviour
    {
        const float Margin = 24f;
        const float Width = 220f;
        const float ButtonHeight = 44f;
        const float OptionHeight = 40f;

        [Tooltip("The switch shows only while this is active (the main menu's Main Panel); none = always.")]
        [SerializeField] GameObject _shownWith;

        /// <summary>
        /// Each option button paired with its Language, filled once by Build in Texts.Languages
        /// order and read by OptionFor and Refresh.
        /// </summary>
        readonly List<(Button button, Language language)> _options =
            new List<(Button button, Language language)>();
        GameObject _root;
        Button _button;
        Text _buttonText;
        Text _label;
        GameObject _list;

        public GameObject ShownWith { get => _shownWith; set => _shownWith = value; }
        public Button Button => _button;
        public string ButtonText => _buttonText.text;
        /// <summary>
        /// This is false before Build creates the list. It uses activeSelf, so it ignores whether
        /// the corner itself is hidden.
        /// </summary>
        public bool IsListOpen => _list != null && _list.activeSelf;

        /// <summary>The option row for a language code (null if not registered).</summary>
        public Button OptionFor(string code)
        {
            // With duplicate codes, the first matching row wins.
            foreach (var (button, language) in _options)
                if (language.Code == code) return button;
            return null;
        }

        public void ToggleList()
        {
            _list.SetActive(!_list.activeSelf);
            Refresh();
        }

        public void Choose(string code)
        {
            Texts.Select(code, true);
            _list.SetActive(false);
            Refresh();
        }

        void Awake()
        {
            Build();
            // Paired with the unsubscribe in OnDestroy so the static event stops calling a
            // destroyed switch.
            Texts.Changed += Refresh;
            Refresh();
        }

        void OnDestroy() => Texts.Changed -= Refresh;

        void Update()
        {
            // A null _shownWith keeps the switch always visible, and activeInHierarchy also hides
            // it when an ancestor is hidden.
            bool shown = _shownWith == null || _shownWith.activeInHierarchy;
            // Acting only on a change keeps this work to one run per transition instead of every
            // frame.
            if (_root.activeSelf == shown) return;
            _root.SetActive(shown);
            // The corner always reappears with its list collapsed.
            _list.SetActive(false);
            Refresh();
        }

        void Refresh()
        {
            _buttonText.text = Texts.Current.Name.ToUpperInvariant();
            // The label spans 48–70, the same space as the first option row at 50–90, so it must
            // hide while the list is open.
            _label.gameObject.SetActive(!IsListOpen);
            foreach (var (button, language) in _options)
                button.GetComponent<Image>().color = ReferenceEquals(language, Texts.Current)
                    ? UiPalette.CopperOrange
                    : UiPalette.ButtonFrame;
        }

        void Build()
        {
            var parent = (RectTransform)transform;
            _root = new GameObject("Language Corner", typeof(RectTransform));
            var corner = (RectTransform)_root.transform;
            corner.SetParent(parent, false);
            // Zero anchors and pivot pin the corner to the parent's bottom-left, and the margin
            // moves it 24 units in from both edges.
            corner.anchorMin = corner.anchorMax = corner.pivot = Vector2.zero;
            corner.anchoredPosition = new Vector2(Margin, Margin);
            corner.sizeDelta = new Vector2(Width, ButtonHeight);

            _button = UiButtons.Create(corner, "Language Button", null, UiIcon.None, false, 20, out _buttonText);
            Place((RectTransform)_button.transform, 0f, Width, ButtonHeight);
            _button.onClick.AddListener(ToggleList);

            _label = GameFont.CreateText(corner, "Language Label", UiPalette.MutedText, 16);
            _label.fontStyle = FontStyle.Bold;
            LocalizedLabel.Attach(_label, "menu.language", true);
            Place(_label.rectTransform, 48f, Width, 22f);

            _list = new GameObject("Language List", typeof(RectTransform));
            var listRect = (RectTransform)_list.transform;
            listRect.SetParent(corner, false);
            Place(listRect, 0f, Width, 0f);

            var languages = Texts.Languages;
            for (int i = 0; i < languages.Count; i++)
            {
                var language = languages[i];
                var option = UiButtons.Create(listRect, "Language " + language.Code, null, UiIcon.None, false, 18, out var optionText);
                optionText.text = language.Name.ToUpperInvariant();
                // Rows stack upward in 44-unit steps with 40-unit height, leaving a 4-unit gap:
                // i=0 spans 50–90 and i=1 spans 94–134.
                Place((RectTransform)option.transform, 50f + i * ButtonHeight, Width, OptionHeight);
                // The loop's own copy of the code, so each listener chooses its own language.
                string code = language.Code;
                option.onClick.AddListener(() => Choose(code));
                _options.Add((option, language));
            }
            // Languages are read only here, so any registered after Awake get no row.
            _list.SetActive(false);
        }

        /// <summary>Anchor a child to the corner's bottom-left, at the left edge
        /// and the given height above the bottom.</summary>
        static void Place(RectTransform rect, float bottom, float width, float height)
        {
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.zero;
            rect.anchoredPosition = new Vector2(0f, bottom);
            rect.sizeDelta = new Vector2(width, height);
        }
    }
}
