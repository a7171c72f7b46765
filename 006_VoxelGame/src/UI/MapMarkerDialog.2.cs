using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The little window the map shows over itself to name a marker: what it shows, its colour, and a name the player can leave blank; or, for the death, a way to clear it.
    /// <para>
    /// It is built in code inside the map panel, and it does not change what it shows while it is open.
    /// </para>
    /// </summary>
    public sealed class MapMarkerDialog
    {
        /// <summary>How long a name may be: enough for a place the player knows, short enough that the bit of the map it names stays readable under it.</summary>
        public const int MaxNameLength = 40;

        /// <summary>
        /// Called anew on every Save and Delete, so the dialog works on whatever map is current at
        /// that moment.
        /// </summary>
        private readonly System.Func<ExploredMap> _map;
        private readonly MapPictures _pictures;

        /// <summary>The window itself.</summary>
        private GameObject _root;

        /// <summary>"New place" or "Place": which act this is.</summary>
        private Text _title;

        /// <summary>Where the name is typed.</summary>
        private InputField _nameField;

        /// <summary>The name, the symbols and the colours — the part a death has no use for.</summary>
        private GameObject _markerControls;

        /// <summary>Forgotten, for a place; cleared, for a death.</summary>
        private Button _deleteButton;

        /// <summary>The marker being edited, or null when a new one is being made.</summary>
        private MapMarker _editing;

        /// <summary>Whether the death is the thing being chosen here.</summary>
        private bool _editingDeath;

        /// <summary>The square a new place is put down on.</summary>
        private Vector2Int _newAt;

        /// <summary>The symbol that is chosen, as a <see cref="MapIcon"/>.</summary>
        private MapIcon _icon;

        /// <summary>The colour that is chosen, as an index into <see cref="ExploredMap.MarkerColors"/>.</summary>
        private int _color;

        /// <summary>The frame round each symbol, for showing which one is chosen without rebuilding the buttons.</summary>
        private readonly List<Image> _iconFrames = new List<Image>();

        /// <summary>The frame round each colour, likewise.</summary>
        private readonly List<Image> _colorFrames = new List<Image>();

        /// <summary>
        /// Builds its look inside <paramref name="panel"/>, which is the map's panel, and takes the map it edits with <paramref name="map"/>.
        /// </summary>
        public MapMarkerDialog(RectTransform panel, MapPictures pictures, System.Func<ExploredMap> map)
        {
            _pictures = pictures ?? throw new System.ArgumentNullException(nameof(pictures));
            _map = map ?? throw new System.ArgumentNullException(nameof(map));
            Build(panel);
        }

        /// <summary>Whether the window is up.</summary>
        public bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>Whether the name is being typed just now.</summary>
        public bool IsTyping => _nameField != null && _nameField.isFocused;

        /// <summary>Puts up the window to name a new place put down at it.</summary>
        public void OpenNew(int x, int z)
        {
            _editing = null;
            _editingDeath = false;
            _newAt = new Vector2Int(x, z);
            // A new place starts with no name, the pin and the first colour, and it has no delete
            // button.
            Show(Texts.Get("map.marker_new"), string.Empty, MapIcon.Pin, 0, true, false);
        }

        /// <summary>Puts up the window with a placed marker's name, symbol and colour.</summary>
        public void Open(MapMarker marker)
        {
            _editing = marker;
            _editingDeath = false;
            Show(Texts.Get("map.marker_edit"), marker.Name, marker.Icon, marker.Color, true, true);
        }

        /// <summary>Puts up the window for the death.</summary>
        public void OpenDeath()
        {
            _editing = null;
            _editingDeath = true;
            Show(Texts.Get("map.death"), string.Empty, MapIcon.Pin, 0, false, true);
        }

        /// <summary>Sets what the controls show, without anything being saved.</summary>
        public void Set(string name, MapIcon icon, int color)
        {
            // A null name shows as an empty one.
            _nameField.text = name ?? string.Empty;
            ChooseIcon(icon);
            ChooseColor(color);
        }

        /// <summary>Saves what is on the window: the name, chosen colour, symbol.</summary>
        public void Save()
        {
            var map = _map();

            // Save does nothing for the death, which has no name or colour, or when there is no
            // map.
            if (!IsOpen || _editingDeath || map == null)
            {
                return;
            }

            // Names are stored trimmed and never longer than MaxNameLength; a blank name is kept
            // as blank.
            var name = (_nameField.text ?? string.Empty).Trim();

            if (name.Length > MaxNameLength)
            {
                name = name.Substring(0, MaxNameLength);
            }

            if (_editing != null)
            {
                // The marker is changed in place, and then the map is told.
                _editing.Name = name;
                _editing.Icon = _icon;
                _editing.Color = _color;
                map.MarkerEdited();
            }
            else
            {
                map.AddMarker(new MapMarker
                {
                    X = _newAt.x,
                    Z = _newAt.y,
                    Name = name,
                    Icon = _icon,
                    Color = _color,
                });
            }

            Close();
        }

        /// <summary>Forgets the marker being edited, or clears the death — the two things that can go.</summary>
        public void Delete()
        {
            var map = _map();

            if (!IsOpen || map == null)
            {
                return;
            }

            // Only the death or a placed marker can go; a new place that was never saved just
            // closes.
            if (_editingDeath)
            {
                map.ClearDeath();
            }
            else if (_editing != null)
            {
                map.RemoveMarker(_editing);
            }

            Close();
        }

        /// <summary>Puts the window away, keeping nothing of what it was showing.</summary>
        public void Close()
        {
            // A window that is already closed is left as it is, with the selection untouched.
            if (!IsOpen)
            {
                return;
            }

            _root.SetActive(false);
            _editing = null;
            _editingDeath = false;

            // The name field must not keep the focus once it is shut, or the next letter the player types goes somewhere they cannot see.
            if (EventSystem.current != null)
            {
                EventSystem.current.SetSelectedGameObject(null);
            }
        }

        /// <summary>Shows the window as a new or edited place, or as the death.</summary>
        private void Show(string title, string name, MapIcon icon, int color, bool markerControls, bool deletable)
        {
            _title.text = title;
            _nameField.text = name;
            _markerControls.SetActive(markerControls);
            _deleteButton.gameObject.SetActive(deletable);
            ChooseIcon(icon);
            ChooseColor(color);
            _root.SetActive(true);
            // Put last so it draws over whatever else the map panel has added since it was built.
            _root.transform.SetAsLastSibling();

            // Where there is a name to type, the field takes the keyboard.
            if (markerControls)
            {
                // Skipped for the death, so keys typed there do not go to a hidden field.
                _nameField.ActivateInputField();
            }
        }

        /// <summary>Shows where the chosen symbol is.</summary>
        private void ChooseIcon(MapIcon icon)
        {
            _icon = icon;

            for (var i = 0; i < _iconFrames.Count; i++)
            {
                // Frame i belongs to the i-th value Build listed, so this match relies on
                // MapIcon's values running 0, 1, 2, … without gaps.
                _iconFrames[i].color = i == (int)icon ? WindowStyle.Accent : WindowStyle.StrongStroke;
            }
        }

        /// <summary>Shows where the chosen colour is.</summary>
        private void ChooseColor(int color)
        {
            // An out-of-range colour, such as one from a saved marker, shows as the nearest one
            // (-1 as 0, too large as the last), and Save writes that clamped value back.
            _color = Mathf.Clamp(color, 0, ExploredMap.MarkerColors.Length - 1);

            for (var i = 0; i < _colorFrames.Count; i++)
            {
                _colorFrames[i].color = i == _color ? WindowStyle.Accent : WindowStyle.StrongStroke;
            }
        }

        /// <summary>
        /// Makes the window and everything in it, hidden until it is opened.
        /// </summary>
        private void Build(RectTransform panel)
        {
            var windowImage = WindowStyle.FramedBox("Marker Dialog", panel, WindowStyle.Surface, WindowStyle.StrongStroke,
                                                    strokeThickness: 1.5f, radius: 6, out _);
            windowImage.raycastTarget = true;
            _root = windowImage.gameObject;

            // Sized in pixels and put in the middle of the map.
            var rect = windowImage.rectTransform;
            rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(460f, 300f);

            WindowStyle.TopLeft(WindowStyle.Box("Accent", rect, WindowStyle.Accent).rectTransform, 0f, 0f, 460f, 4f);

            _title = WindowStyle.Label(rect, "Title", string.Empty, WindowStyle.Text, 20, FontStyle.Bold, TextAnchor.MiddleLeft);
            WindowStyle.TopLeft(_title.rectTransform, 20f, -14f, 420f, 30f);

            _markerControls = new GameObject("Marker Controls", typeof(RectTransform));
            var markerControls = (RectTransform)_markerControls.transform;
            markerControls.SetParent(rect, false);
            // Everything under this one object is hidden together for the death.
            WindowStyle.TopLeft(markerControls, 0f, -52f, 460f, 190f);

            _nameField = WindowStyle.Field(markerControls, "Name Field", Texts.Get("map.marker_name"), 16);
            WindowStyle.TopLeft(_nameField.transform as RectTransform, 20f, 0f, 420f, 40f);
            // The field stops typing at the same length that Save cuts to.
            _nameField.characterLimit = MaxNameLength;

            // The symbols and the colours: square buttons whose frame shows which one is chosen.
            var x = 20f;

            foreach (MapIcon icon in System.Enum.GetValues(typeof(MapIcon)))
            {
                var chosen = icon;
                var button = WindowStyle.SmallButton(markerControls, "Icon " + icon, string.Empty, 14,
                                                     () => ChooseIcon(chosen), out _, out _, radius: 4);
                WindowStyle.TopLeft(button.transform as RectTransform, x, -56f, 44f, 44f);
                _iconFrames.Add(button.GetComponent<Image>());

                // The symbol's picture goes on the button.
                var glyph = WindowStyle.Box("Glyph", button.transform, UiPalette.BoneWhite);
                glyph.sprite = _pictures.Get(icon.ToString());
                WindowStyle.TopLeft(glyph.rectTransform, 8f, -8f, 28f, 28f);
                // The buttons are 44 pixels wide with an 8-pixel gap. The 440 pixels inside the
                // margins hold eight per row, and the row never wraps.
                x += 52f;
            }

            x = 20f;

            for (var i = 0; i < ExploredMap.MarkerColors.Length; i++)
            {
                // A for loop's variable is shared by the whole loop. Without this copy, every
                // button would choose MarkerColors.Length once the loop ends.
                var chosen = i;
                var button = WindowStyle.SmallButton(markerControls, "Color " + i, string.Empty, 14,
                                                     () => ChooseColor(chosen), out _, out _, radius: 4);
                WindowStyle.TopLeft(button.transform as RectTransform, x, -110f, 44f, 44f);
                _colorFrames.Add(button.GetComponent<Image>());

                var swatch = WindowStyle.Box("Swatch", button.transform, MapPictures.ColorOf(i), 3);
                WindowStyle.TopLeft(swatch.rectTransform, 9f, -9f, 26f, 26f);
                x += 52f;
            }

            // The buttons run along the bottom: 36 pixels tall at -248, they end 16 pixels above
            // the foot of the 300-pixel window.
            ActionButton("Save Button", "map.marker_save", 20f, -248f, 128f, 36f, Save, rect);
            _deleteButton = ActionButton("Delete Button", "map.marker_delete", 160f, -248f, 128f, 36f, Delete, rect);
            ActionButton("Cancel Button", "map.marker_cancel", 312f, -248f, 128f, 36f, Close, rect);

            _root.SetActive(false);
        }

        /// <summary>A small button with a label that follows the language, where it stands.</summary>
        private static Button ActionButton(string name, string key, float x, float y, float width, float height,
                                           UnityAction onClick, RectTransform parent)
        {
            var button = WindowStyle.SmallButton(parent, name, Texts.Get(key), 15, onClick,
                                                 out var text, out _, radius: 4);
            // Attached so the button's words change with the language; the text passed above is
            // only what it first shows.
            LocalizedLabel.Attach(text, key);
            WindowStyle.TopLeft(button.transform as RectTransform, x, y, width, height);
            return button;
        }
    }
}
