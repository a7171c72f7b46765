// Stands in for the Unity player's window and the hands on its keyboard and mouse: reads steps,
// one a line, and plays them through the input devices, the buttons and the fields:
//   frames N            run N frames
//   key K               press K for a frame, then let go (Escape, E, Digit1 or 1, F3, Enter, ...)
//   hold K N            hold K down for N frames
//   mouse move DX DY [N]   move the mouse by DX, DY each frame for N frames (1)
//   mouse left|right|middle [N]   hold a mouse button down for N frames (1)
//   click LABEL         click the active button whose text or name is LABEL
//   type FIELD TEXT     type TEXT into the active field named FIELD (its name or hint)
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
            case "key": Hold(KeyOf(rest), 1); break;
            case "hold": Hold(KeyOf(parts[0]), Number(parts, 1, 1)); break;
            case "mouse": Mouse(parts); break;
            case "click": Click(rest); break;
            case "type": Type(rest); break;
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
        var button = parts.Length > 0 ? parts[0] switch { "left" => _mouse.leftButton, "right" => _mouse.rightButton, "middle" => _mouse.middleButton, _ => null } : null;
        if (button == null) { _output.WriteLine("Say mouse move DX DY [N], or mouse left|right|middle [N]."); return; }
        _mouse.press.SetPressed(button == _mouse.leftButton);
        Hold(button, Number(parts, 1, 1));
        _mouse.press.SetPressed(false);
    }

    static string Clean(string text) => Regex.Replace(text ?? "", "<[^>]+>", "").Trim();

    static bool Names(Component c, string label, string text)
    {
        var shown = Clean(text);
        var firstLine = shown.Split('\n')[0].Trim();
        return string.Equals(c.name, label, StringComparison.OrdinalIgnoreCase)
            || string.Equals(shown, label, StringComparison.OrdinalIgnoreCase)
            || string.Equals(firstLine, label, StringComparison.OrdinalIgnoreCase);
    }

    void Click(string label)
    {
        var button = Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
            .FirstOrDefault(b => b.isActiveAndEnabled && b.IsInteractable() && Names(b, label, b.GetComponentInChildren<Text>()?.text));
        if (button == null) { _output.WriteLine($"No button '{label}' on the screen."); return; }
        button.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });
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
}
