using UnityEngine;
using UnityEngine.UI;

namespace VoxelGame.UI
{
    /// <summary>
    /// Holds a piece of text by its language files' key and keeps it up to date with the active language
    /// (Texts.Changed), optionally in capitals. One per text; attaching again to a text that has one gives that one
    /// the new key.
    /// </summary>
    [RequireComponent(typeof(Text))]
    [DisallowMultipleComponent]
    public sealed class LocalizedLabel : MonoBehaviour
    {
        [SerializeField, Tooltip("The language files' key of the text, e.g. menu.play.")]
        private string _key;

        [SerializeField, Tooltip("Shows the text in capitals, as the scenes' button labels and headings are.")]
        private bool _upperCase;

        private Text _text;

        /// <summary>The key it translates.</summary>
        public string Key => _key;

        /// <summary>Puts the component on the text and gives it the key; returns the component (tests).</summary>
        public static LocalizedLabel Attach(Text text, string key, bool upperCase = false)
        {
            var existing = text.GetComponent<LocalizedLabel>();
            // Only one LocalizedLabel may be on an object, so an existing one is reused and given
            // the new key.
            var label = existing != null ? existing : text.gameObject.AddComponent<LocalizedLabel>();
            label.Set(key, upperCase);
            return label;
        }

        /// <summary>Gives (another) key and shows the translation right away.</summary>
        public void Set(string key, bool upperCase)
        {
            _key = key;
            _upperCase = upperCase;
            Apply();
        }

        /// <summary>The text the key shows right now, as the labels show it (the tests read this too).</summary>
        public static string TextOf(string key, bool upperCase)
        {
            var text = Texts.Get(key);
            // The invariant culture keeps the capitals the same on every machine's locale.
            return upperCase ? text.ToUpperInvariant() : text;
        }

        private void OnEnable()
        {
            // Only enabled labels follow language changes. Applying on enable catches up with any
            // change made while disabled.
            Texts.Changed += Apply;
            Apply();
        }

        private void OnDisable()
        {
            Texts.Changed -= Apply;
        }

        private void Apply()
        {
            // With no key, the text is left as it is.
            if (string.IsNullOrEmpty(_key)) return;
            // The Text is looked up lazily, because Set can call Apply before OnEnable has run.
            if (_text == null) _text = GetComponent<Text>();
            if (_text != null) _text.text = TextOf(_key, _upperCase);
        }
    }
}
