using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using VoxelGame.World;

namespace VoxelGame.UI
{
    /// <summary>
    /// The dialog of the map's markers: a name field, a grid of icons, a row of colours, and save / delete / cancel.
    /// Built in code like every window (WindowStyle); it gets the explored map through a function. Texts through
    /// Texts, pictures through MapPictures. Not a MonoBehaviour: opened, changed and closed by its window.
    /// </summary>
    public sealed class MapMarkerDialog
    {
        /// <summary>The longest name a marker may have.</summary>
        public const int MaxNameLength = 40;

        private readonly Func<ExploredMap> _map;
        private readonly MapPictures _pictures;

        private GameObject _root;
        private Text _title;
        private InputField _nameField;
        private GameObject _markerControls;
        private Button _deleteButton;
        private MapMarker _editing;
        private bool _editingDeath;
        private Vector2Int _newAt;
        private MapIcon _icon;
        private int _color;
        private readonly List<Image> _iconFrames = new List<Image>();
        private readonly List<Image> _colorFrames = new List<Image>();

        /// <summary>Builds the dialog under a window's panel; map returns the explored map, or null.</summary>
        public MapMarkerDialog(RectTransform panel, MapPictures pictures, Func<ExploredMap> map)
        {
            // Both are required; a missing one fails here rather than on first use.
            _pictures = pictures ?? throw new ArgumentNullException(nameof(pictures));
            _map = map ?? throw new ArgumentNullException(nameof(map));
            Build(panel);
        }

        /// <summary>Is it open.</summary>
        public bool IsOpen => _root != null && _root.activeSelf;

        /// <summary>Is the name field holding the keys — the window's own key handling must let go then.</summary>
        public bool IsTyping => _nameField != null && _nameField.isFocused;

        /// <summary>Opens an empty dialog to place a new marker at a spot.</summary>
        public void OpenNew(int x, int z)
        {
            _editing = null;
            _editingDeath = false;
            _newAt = new Vector2Int(x, z);
            // A new marker starts as a pin with colour 0, and it has no delete button.
            Show(Texts.Get("map.marker_new"), string.Empty, MapIcon.Pin, 0, true, false);
        }

        /// <summary>Opens the dialog to edit or delete a placed marker.</summary>
        public void Open(MapMarker marker)
        {
            _editing = marker;
            _editingDeath = false;
            Show(Texts.Get("map.marker_edit"), marker.Name, marker.Icon, marker.Color, true, true);
        }

        /// <summary>Opens the dialog to clear the last death's spot.</summary>
        public void OpenDeath()
        {
            _editing = null;
            _editingDeath = true;
            // The death's spot hides the name, icons and colours and offers only delete; Save
            // ignores it.
            Show(Texts.Get("map.death"), string.Empty, MapIcon.Pin, 0, false, true);
        }

        /// <summary>Fills the dialog in from outside (tests).</summary>
        public void Set(string name, MapIcon icon, int color)
        {
            // A null name becomes an empty field.
            _nameField.text = name ?? string.Empty;
            ChooseIcon(icon);
            ChooseColor(color);
        }

        /// <summary>Saves the filled-in dialog to the map: changes the opened marker or adds a new one, then closes; does nothing for the death's spot.</summary>
        public void Save()
        {
            var map = _map();
            // The map is asked for on every save. With no map, nothing is saved and the dialog
            // stays open.
            if (!IsOpen || _editingDeath || map == null) return;
            var name = (_nameField.text ?? string.Empty).Trim();
            // The cut applies the same rule to whatever reached the field. An empty name is
            // allowed, and a 45-character name keeps its first 40.
            if (name.Length > MaxNameLength) name = name.Substring(0, MaxNameLength);
            if (_editing != null)
            {
                // The marker is changed in place, and MarkerEdited then tells the map.
                _editing.Name = name;
                _editing.Icon = _icon;
                _editing.Color = _color;
                map.MarkerEdited();
            }
            else
            {
                map.AddMarker(new MapMarker { X = _newAt.x, Z = _newAt.y, Name = name, Icon = _icon, Color = _color });
            }
            Close();
        }

        /// <summary>Deletes the opened marker, or clears the death's spot — a new dialog's delete button is never shown.</summary>
        public void Delete()
        {
            var map = _map();
            if (!IsOpen || map == null) return;
            // The death's spot is checked first; a new marker's dialog deletes nothing and only
            // closes.
            if (_editingDeath) map.ClearDeath();
            else if (_editing != null) map.RemoveMarker(_editing);
            Close();
        }

        /// <summary>Closes without touching the map.</summary>
        public void Close()
        {
            // Closing an already closed dialog leaves everything untouched.
            if (!IsOpen) return;
            _root.SetActive(false);
            _editing = null;
            _editingDeath = false;
            // Clearing the selection keeps a hidden control, such as the name field, from holding
            // the keys.
            if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
        }

        private void Show(string title, string name, MapIcon icon, int color, bool markerControls, bool deletable)
        {
            _title.text = title;
            _nameField.text = name;
            _markerControls.SetActive(markerControls);
            _deleteButton.gameObject.SetActive(deletable);
            ChooseIcon(icon);
            ChooseColor(color);
            _root.SetActive(true);
            // The last sibling draws above the rest of the panel's children.
            _root.transform.SetAsLastSibling();
            // The name field gets the keys only when it is shown.
            if (markerControls) _nameField.ActivateInputField();
        }

        private void ChooseIcon(MapIcon icon)
        {
            _icon = icon;
            // Frame i lights up when i equals the icon's number, so MapIcon's values must run 0,
            // 1, 2 … in declaration order.
            for (var i = 0; i < _iconFrames.Count; i++) _iconFrames[i].color = i == (int)icon ? WindowStyle.Accent : WindowStyle.StrongStroke;
        }

        private void ChooseColor(int color)
        {
            // An out-of-range colour is clamped: -1 gives 0, and too large a value gives the last
            // colour.
            _color = Mathf.Clamp(color, 0, ExploredMap.MarkerColors.Length - 1);
            for (var i = 0; i < _colorFrames.Count; i++) _colorFrames[i].color = i == _color ? WindowStyle.Accent : WindowStyle.StrongStroke;
        }

        private void Build(RectTransform panel)
        {
            _root = WindowStyle.FramedBox("Marker Dialog", panel, WindowStyle.Surface, WindowStyle.StrongStroke, 1.5f, 6, out _).gameObject;
            // The dialog catches clicks so they do not fall through to the map behind it.
            _root.GetComponent<Image>().raycastTarget = true;
            var dialog = _root.GetComponent<RectTransform>();
            dialog.anchorMin = dialog.anchorMax = dialog.pivot = new Vector2(0.5f, 0.5f);
            dialog.sizeDelta = new Vector2(460f, 300f);
            WindowStyle.TopLeft(WindowStyle.Box("Accent", dialog, WindowStyle.Accent, 0).rectTransform, 0f, 0f, 460f, 4f);
            _title = WindowStyle.Label(dialog, "Title", string.Empty, WindowStyle.Text, 20, FontStyle.Bold, TextAnchor.MiddleLeft);
            WindowStyle.TopLeft(_title.rectTransform, 20f, -14f, 420f, 30f);
            _markerControls = new GameObject("Marker Controls", typeof(RectTransform));
            var controls = (RectTransform)_markerControls.transform;
            controls.SetParent(dialog, false);
            WindowStyle.TopLeft(controls, 0f, -52f, 460f, 190f);

            _nameField = WindowStyle.Field(controls, "Name Field", Texts.Get("map.marker_name"), 16);
            WindowStyle.TopLeft((RectTransform)_nameField.transform, 20f, 0f, 420f, 40f);
            // The field stops typing at the same 40 characters that Save enforces.
            _nameField.characterLimit = MaxNameLength;

            var x = 20f;
            foreach (MapIcon icon in Enum.GetValues(typeof(MapIcon)))
            {
                // Each button's closure captures its own copy of the icon.
                var chosen = icon;
                var picture = WindowStyle.SmallButton(controls, "Icon " + icon, string.Empty, 14, () => ChooseIcon(chosen), out _, out _, 4);
                WindowStyle.TopLeft((RectTransform)picture.transform, x, -56f, 44f, 44f);
                _iconFrames.Add(picture.GetComponent<Image>());
                var glyph = WindowStyle.Box("Glyph", picture.transform, UiPalette.BoneWhite, 0);
                glyph.sprite = _pictures.Get(icon.ToString());
                WindowStyle.TopLeft(glyph.rectTransform, 8f, -8f, 28f, 28f);
                // Each step is a 44 px button plus an 8 px gap.
                x += 52f;
            }
            x = 20f;
            for (var i = 0; i < ExploredMap.MarkerColors.Length; i++)
            {
                // A for loop's variable is shared across iterations, so without this copy every
                // swatch would choose the colour count.
                var chosen = i;
                var swatch = WindowStyle.SmallButton(controls, "Color " + i, string.Empty, 14, () => ChooseColor(chosen), out _, out _, 4);
                WindowStyle.TopLeft((RectTransform)swatch.transform, x, -110f, 44f, 44f);
                _colorFrames.Add(swatch.GetComponent<Image>());
                WindowStyle.TopLeft(WindowStyle.Box("Swatch", swatch.transform, MapPictures.ColorOf(i), 3).rectTransform, 9f, -9f, 26f, 26f);
                x += 52f;
            }

            ActionButton("Save Button", "map.marker_save", 20f, -248f, 128f, 36f, Save, dialog);
            _deleteButton = ActionButton("Delete Button", "map.marker_delete", 160f, -248f, 128f, 36f, Delete, dialog);
            ActionButton("Cancel Button", "map.marker_cancel", 312f, -248f, 128f, 36f, Close, dialog);
            // The dialog stays hidden until one of the Open methods shows it.
            _root.SetActive(false);
        }

        private static Button ActionButton(string name, string key, float x, float y, float width, float height, UnityEngine.Events.UnityAction onClick, RectTransform parent)
        {
            var button = WindowStyle.SmallButton(parent, name, Texts.Get(key), 15, onClick, out var label, out _, 4);
            // The label then follows later language changes, not only the text it was built with.
            LocalizedLabel.Attach(label, key);
            WindowStyle.TopLeft((RectTransform)button.transform, x, y, width, height);
            return button;
        }
    }
}
