using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Core.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// A text that knows its key in the language files, and shows its words in the current language: when it is enabled, when its key is set, and whenever the language changes.
    /// </summary>
    [RequireComponent(typeof(Text))]
    [DisallowMultipleComponent]
    public sealed class LocalizedLabel : MonoBehaviour
    {
        [SerializeField]
        [Tooltip("The language files' key of the text, e.g. menu.play.")]
        private string _key;

        [SerializeField]
        [Tooltip("Shows the text in capitals, as the scenes' button labels and headings are.")]
        private bool _upperCase;

        private Text _text;

        /// <summary>The key in the language files.</summary>
        public string Key => _key;

        /// <summary>
        /// Marks a text with its key, or refreshes it, so that its words follow the language setting.
        /// </summary>
        public static LocalizedLabel Attach(Text text, string key, bool upperCase = false)
        {
            // Reuses the label already there, so attaching twice only changes its key and casing.
            var localized = text.GetComponent<LocalizedLabel>();

            if (localized == null)
            {
                localized = text.gameObject.AddComponent<LocalizedLabel>();
            }

            localized.Set(key, upperCase);
            return localized;
        }

        /// <summary>Changes what the text says, and shows it now.</summary>
        public void Set(string key, bool upperCase)
        {
            _key = key;
            _upperCase = upperCase;
            Apply();
        }

        /// <summary>The text a key shows in the current language, cased as the widget shows it.</summary>
        public static string TextOf(string key, bool upperCase)
        {
            var text = Texts.Get(key);
            // Invariant casing keeps the capitals the same whatever culture the machine runs
            // under.
            return upperCase ? text.ToUpperInvariant() : text;
        }

        private void OnEnable()
        {
            // Subscribed only while enabled, so a disabled label misses changes; the Apply here
            // catches it up when it is enabled again.
            Texts.Changed += Apply;
            Apply();
        }

        private void OnDisable()
        {
            Texts.Changed -= Apply;
        }

        /// <summary>Shows the text in the current language.</summary>
        private void Apply()
        {
            // An empty key leaves whatever the text already said.
            if (string.IsNullOrEmpty(_key))
            {
                return;
            }

            // Looked up lazily, since Set can run on an inactive object before OnEnable has.
            if (_text == null)
            {
                _text = GetComponent<Text>();
            }

            if (_text != null)
            {
                _text.text = TextOf(_key, _upperCase);
            }
        }
    }
}
