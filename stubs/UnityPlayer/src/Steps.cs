// Stands in for the Unity player's window and the hands on its keyboard and mouse: reads steps,
// one a line, and plays them through the input devices, the buttons and the fields:
//   frames N            run N frames
//   key K               press K for a frame, then let go (Escape, E, Digit1 or 1, F3, Enter, ...);
//                       ctrl+Q presses Q with ctrl held
//   hold K N            hold K down for N frames; shift+W holds shift with W
//   mouse move DX DY [N]   move the mouse by DX, DY each frame for N frames (1)
//   mouse left|right|middle [N]   hold a mouse button down for N frames (1); ctrl+right holds
//                       ctrl with it
//   mouse wheel up|down [N]   turn the mouse wheel N notches (1), one a frame
//   click LABEL         click the active button whose text or name is LABEL, else the active
//                       object named LABEL that takes clicks (a slot); click shift|right LABEL
//                       clicks with shift held or with the right button
//                       (a LABEL may be PARENT/NAME where two objects share a name)
//   point LABEL         move the pointer onto the active object named LABEL (a slot, Map/Stage); the
//                       mouse wheel turns what lies under it
//   grab [right] LABEL  press on the object named LABEL and start dragging what it holds
//   drop LABEL|outside  let the dragged thing go over the object named LABEL, or outside every window
//   type FIELD TEXT     type TEXT into the active field named FIELD (its name or hint)
//   slide NAME VALUE    set the active slider named NAME to VALUE, as dragging its knob would
//   pad CONTROL [N]     hold a gamepad button (buttonSouth, start, leftShoulder, ...) or push a
//                       stick or the d-pad (dpad/up, leftStick/left, ...) for N frames (1)
//   tap NAME [left|right]   click the middle of the active object named NAME (Map/Stage: the Stage in the Map)
//   drag NAME DX DY     drag the mouse from the middle of the object named NAME by DX, DY
//   screen              write down what is on the screen
//   quit                close the game as the window's close button would
// Blank lines and lines starting with # are skipped.
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UnityPlayer;

sealed class Steps
{
    readonly Action _frame;
    readonly TextWriter _output;
    readonly Keyboard _keyboard;
    readonly Mouse _mouse;
    MonoBehaviour _pointed, _dragged;
    PointerEventData _drag;

    public Steps(Action frame, TextWriter output, Keyboard keyboard, Mouse mouse)
    {
        _frame = frame;
        _output = output;
        _keyboard = keyboard;
        _mouse = mouse;
    }

    void Frames(int n) { for (int i = 0; i < n && !StandIn.QuitRequested; i++) _frame(); }

    /// <summary>Plays one step; false on quit.</summary>
    public bool Play(string line)
    {
        line = line.Trim();
        if (line.Length == 0 || line.StartsWith('#')) return true;
        _output.WriteLine("> " + line);
        var words = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? words[1].Trim() : "";
        var parts = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0].ToLowerInvariant())
        {
            case "frames": Frames(Number(parts, 0, 1)); break;
            case "key": Press(rest.Split('+').Select(KeyOf).ToArray()); break;
            case "hold": Press(parts[0].Split('+').Select(KeyOf).ToArray(), Number(parts, 1, 1)); break;
            case "mouse": Mouse(parts); break;
            case "click": Click(rest); break;
            case "type": Type(rest); break;
            case "point": Point(rest); break;
            case "grab": Grab(rest); break;
            case "drop": Drop(rest); break;
            case "slide": Slide(parts); break;
            case "pad": Pad(parts); break;
            case "tap": Tap(parts); break;
            case "drag": Drag(parts); break;
            case "screen": ScreenPrinter.Print(_output); break;
            case "quit": return false;
            default: _output.WriteLine($"Unknown step '{words[0]}'."); break;
        }
        return !StandIn.QuitRequested;
    }

    static int Number(string[] parts, int index, int fallback)
        => parts.Length > index && int.TryParse(parts[index], out int n) && n > 0 ? n : fallback;

    static readonly Dictionary<string, Key> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["esc"] = Key.Escape, ["return"] = Key.Enter, ["ctrl"] = Key.LeftCtrl, ["shift"] = Key.LeftShift, ["alt"] = Key.LeftAlt,
    };

    static Key KeyOf(string name)
    {
        if (Aliases.TryGetValue(name, out var alias)) return alias;
        if (name.Length == 1 && char.IsDigit(name[0])) name = "Digit" + name;
        return Enum.TryParse(name, true, out Key key) && key != Key.None ? key : throw new ArgumentException($"Unknown key '{name}'.");
    }

    void Hold(Key key, int frames) => Hold(_keyboard[key], frames);

    /// <summary>The last key pressed for a frame (or N) with the ones before it held.</summary>
    void Press(Key[] keys, int frames = 1)
    {
        foreach (var key in keys[..^1]) _keyboard[key].SetPressed(true);
        Hold(keys[^1], frames);
        foreach (var key in keys[..^1]) _keyboard[key].SetPressed(false);
    }

    void Hold(ButtonControl control, int frames)
    {
        control.SetPressed(true);
        Frames(frames);
        control.SetPressed(false);
        Frames(1);
    }

    void Mouse(string[] parts)
    {
        if (parts.Length >= 3 && parts[0] == "move")
        {
            _mouse.delta.SetValue(new Vector2(float.Parse(parts[1]), float.Parse(parts[2])));
            Frames(Number(parts, 3, 1));
            _mouse.delta.SetValue(Vector2.zero);
            return;
        }
        if (parts.Length >= 2 && parts[0] == "wheel" && parts[1] is "up" or "down")
        {
            for (int i = Number(parts, 2, 1); i > 0; i--)
            {
                _mouse.scroll.SetValue(new Vector2(0f, parts[1] == "up" ? 120f : -120f));
                Frames(1);
                _mouse.scroll.SetValue(Vector2.zero);
                Frames(1);
            }
            return;
        }
        // ctrl+right: the keys before the button are held with it.
        var keys = parts.Length > 0 ? parts[0].Split('+') : [""];
        var button = keys[^1] switch { "left" => _mouse.leftButton, "right" => _mouse.rightButton, "middle" => _mouse.middleButton, _ => null };
        if (button == null) { _output.WriteLine("Say mouse move DX DY [N], mouse wheel up|down [N], or mouse [ctrl+]left|right|middle [N]."); return; }
        foreach (var key in keys[..^1]) _keyboard[KeyOf(key)].SetPressed(true);
        _mouse.press.SetPressed(button == _mouse.leftButton);
        Hold(button, Number(parts, 1, 1));
        _mouse.press.SetPressed(false);
        foreach (var key in keys[..^1]) _keyboard[KeyOf(key)].SetPressed(false);
    }

    static string Clean(string text) => Regex.Replace(text ?? "", "<[^>]+>", "").Trim();

    static bool Names(Component c, string label, string text)
    {
        var shown = Clean(text);
        var firstLine = shown.Split('\n')[0].Trim();
        return IsNamed(c, label)
            || string.Equals(shown, label, StringComparison.OrdinalIgnoreCase)
            || string.Equals(firstLine, label, StringComparison.OrdinalIgnoreCase);
    }

    void Click(string label)
    {
        var button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.isActiveAndEnabled && b.IsInteractable() && Names(b, label, b.GetComponentInChildren<Text>()?.text));
        if (button != null)
        {
            Press(button.gameObject);
            button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
            Frames(1);
            return;
        }
        bool shift = Modifier(ref label, "shift"), right = Modifier(ref label, "right");
        var target = Named<IPointerClickHandler>(label);
        if (target == null) { _output.WriteLine($"No button '{label}' on the screen."); return; }
        _keyboard[Key.LeftShift].SetPressed(shift);
        Press(target.gameObject);
        ((IPointerClickHandler)target).OnPointerClick(Pointer(target, right));
        _keyboard[Key.LeftShift].SetPressed(false);
        Frames(1);
    }

    static bool Modifier(ref string label, string word)
    {
        if (!label.StartsWith(word + " ", StringComparison.OrdinalIgnoreCase)) return false;
        label = label[(word.Length + 1)..].Trim();
        return true;
    }

    /// <summary>The active object named LABEL with a handler of the kind asked for.</summary>
    static MonoBehaviour Named<T>(string label) => Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
        .FirstOrDefault(b => b is T && b.isActiveAndEnabled && IsNamed(b, label));

    /// <summary>Its name, or PARENT/NAME where two objects share a name (the picker's and the crafting panel's tabs).</summary>
    static bool IsNamed(Component c, string label)
        => string.Equals(c.name, label, StringComparison.OrdinalIgnoreCase)
            || c.transform.parent != null && string.Equals(c.transform.parent.name + "/" + c.name, label, StringComparison.OrdinalIgnoreCase);

    PointerEventData Pointer(MonoBehaviour target, bool right = false) => new(EventSystem.current)
    {
        button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left,
        position = target.transform.position, pointerEnter = target.gameObject,
    };

    /// <summary>A press selects what it presses if that is selectable, else nothing, as the input module does:
    /// a field pressed away from stops editing.</summary>
    static void Press(GameObject pressed)
    {
        if (EventSystem.current is { } events)
            events.SetSelectedGameObject(pressed.TryGetComponent(out Selectable control) && control.IsInteractable() ? pressed : null);
    }

    void Point(string label)
    {
        var target = Named<IPointerEnterHandler>(label);
        var over = target != null ? target.transform as RectTransform : Named(label, out _);
        if (over == null) { _output.WriteLine($"Nothing called '{label}' on the screen."); return; }
        if (_pointed != null && _pointed != target) (_pointed as IPointerExitHandler)?.OnPointerExit(Pointer(_pointed));
        _pointed = target;
        (target as IPointerEnterHandler)?.OnPointerEnter(Pointer(target));
        _mouse.position.SetValue(Middle(over));
        Frames(1);
    }

    void Grab(string label)
    {
        bool right = Modifier(ref label, "right");
        var source = Named<IBeginDragHandler>(label);
        if (source == null) { _output.WriteLine($"Nothing to drag called '{label}' on the screen."); return; }
        _dragged = source;
        Press(source.gameObject);
        _drag = Pointer(source, right);
        _drag.dragging = true;
        _drag.pointerDrag = source.gameObject;
        ((IBeginDragHandler)source).OnBeginDrag(_drag);
        (source as IDragHandler)?.OnDrag(_drag);
        Frames(1);
    }

    void Drop(string label)
    {
        if (_dragged == null) { _output.WriteLine("Nothing is being dragged."); return; }
        if (label.Equals("outside", StringComparison.OrdinalIgnoreCase)) _drag.position = new Vector2(-100000f, -100000f);
        else if (Named<IDropHandler>(label) is { } target)
        {
            _drag.position = target.transform.position;
            ((IDropHandler)target).OnDrop(_drag);
        }
        else _output.WriteLine($"Nothing to drop on called '{label}' on the screen.");
        _drag.dragging = false;
        if (_dragged != null) (_dragged as IEndDragHandler)?.OnEndDrag(_drag);
        _dragged = null;
        Frames(1);
    }

    void Type(string rest)
    {
        var fields = Object.FindObjectsByType<InputField>(FindObjectsSortMode.None).Where(f => f.isActiveAndEnabled).ToList();
        // The field's name may hold spaces ("World Name"): the longest name the line starts with wins.
        var field = fields.Select(f => (f, name: f.name)).Concat(fields.Select(f => (f, name: Clean((f.placeholder as Text)?.text))))
            .Where(p => p.name.Length > 0 && (rest.Equals(p.name, StringComparison.OrdinalIgnoreCase)
                || rest.StartsWith(p.name + " ", StringComparison.OrdinalIgnoreCase)))
            .OrderByDescending(p => p.name.Length).FirstOrDefault();
        if (field.f == null) { _output.WriteLine($"No field for '{rest}' on the screen."); return; }
        field.f.Select();
        field.f.text = rest.Length > field.name.Length ? rest.Substring(field.name.Length + 1) : "";
        Frames(1);
    }

    void Slide(string[] parts)
    {
        var slider = Object.FindObjectsByType<Slider>(FindObjectsSortMode.None)
            .FirstOrDefault(s => s.isActiveAndEnabled && string.Equals(s.name, string.Join(' ', parts[..^1]), StringComparison.OrdinalIgnoreCase));
        if (slider == null) { _output.WriteLine($"No slider '{string.Join(' ', parts[..^1])}' on the screen."); return; }
        slider.value = float.Parse(parts[^1], System.Globalization.CultureInfo.InvariantCulture);
        Frames(1);
    }

    /// <summary>The first pad step plugs a gamepad in.</summary>
    void Pad(string[] parts)
    {
        var pad = Gamepad.current ?? InputSystem.AddDevice<Gamepad>();
        var names = parts[0].Split('/');
        int frames = Number(parts, 1, 1);
        switch (pad.TryGetChildControl(names[0]))
        {
            case StickControl stick when names.Length == 2:
                stick.SetValue(names[1].ToLowerInvariant() switch
                {
                    "up" => Vector2.up, "down" => Vector2.down, "left" => Vector2.left, "right" => Vector2.right,
                    _ => throw new ArgumentException($"Unknown direction '{names[1]}'."),
                });
                Frames(frames);
                stick.SetValue(Vector2.zero);
                Frames(1);
                break;
            case ButtonControl button: Hold(button, frames); break;
            default: _output.WriteLine($"No gamepad control '{parts[0]}'."); break;
        }
    }

    /// <summary>The active object named NAME ("Map/Stage": a Stage inside the Map), and the middle of it on the screen.</summary>
    static RectTransform Named(string name, out Vector2 middle)
    {
        var path = name.Split('/');
        bool Inside(Transform t, int part) => part < 0 || t != null && (string.Equals(t.name, path[part], StringComparison.OrdinalIgnoreCase)
            ? Inside(t.parent, part - 1) : Inside(t.parent, part));
        var rect = Object.FindObjectsByType<RectTransform>(FindObjectsSortMode.None)
            .FirstOrDefault(r => r.gameObject.activeInHierarchy && string.Equals(r.name, path[^1], StringComparison.OrdinalIgnoreCase)
                && Inside(r.parent, path.Length - 2));
        middle = rect == null ? default : Middle(rect);
        return rect;
    }

    static Vector2 Middle(RectTransform rect) => RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));

    void Tap(string[] parts)
    {
        bool right = parts.Length > 1 && parts[^1].Equals("right", StringComparison.OrdinalIgnoreCase);
        string name = string.Join(' ', right || parts[^1].Equals("left", StringComparison.OrdinalIgnoreCase) ? parts[..^1] : parts);
        var target = Named(name, out var middle);
        var handler = target == null ? null : target.GetComponentInParent<IPointerClickHandler>();
        if (handler == null) { _output.WriteLine($"Nothing to click at '{name}' on the screen."); return; }
        Press(((Component)handler).gameObject);
        handler.OnPointerClick(new PointerEventData(EventSystem.current)
        {
            button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left,
            position = middle, pressPosition = middle,
        });
        Frames(1);
    }

    void Drag(string[] parts)
    {
        string name = string.Join(' ', parts[..^2]);
        var target = Named(name, out var middle);
        var delta = new Vector2(float.Parse(parts[^2], System.Globalization.CultureInfo.InvariantCulture), float.Parse(parts[^1], System.Globalization.CultureInfo.InvariantCulture));
        if (target?.GetComponentInParent<IDragHandler>() is not { } handler) { _output.WriteLine($"Nothing to drag at '{name}' on the screen."); return; }
        var data = new PointerEventData(EventSystem.current) { position = middle, pressPosition = middle };
        (handler as IBeginDragHandler)?.OnBeginDrag(data);
        data.delta = delta;
        data.position = middle + delta;
        handler.OnDrag(data);
        (handler as IEndDragHandler)?.OnEndDrag(data);
        Frames(1);
    }
}
