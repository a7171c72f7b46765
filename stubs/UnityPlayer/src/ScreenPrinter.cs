// Stands in for the Unity player's window: as nothing is drawn, `screen` writes down what a player
// would see: the active windows and panels of the canvas with their texts, buttons, fields, values
// and selections, then, in the game, the hotbar, the target, the player's position, the world
// around and the other players.
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Player;
using VoxelGame.UI;
using Object = UnityEngine.Object;

namespace UnityPlayer;

static class ScreenPrinter
{
    public static void Print(TextWriter o)
    {
        var scene = SceneManager.GetActiveScene();
        o.WriteLine($"--- screen ({scene.name}) ---");
        foreach (var root in scene.GetRootGameObjects())
            if (root.activeInHierarchy && root.GetComponent<Canvas>() != null)
                foreach (Transform child in root.transform)
                {
                    var lines = new List<string>();
                    Walk(child, lines);
                    if (lines.Count == 1 && child.childCount == 0) o.WriteLine(lines[0]);
                    else if (lines.Count > 0)
                    {
                        o.WriteLine(child.name + ":");
                        foreach (var line in lines) o.WriteLine("  " + line);
                    }
                }
        if (Object.FindAnyObjectByType<GameBootstrap>() is { } game && game.Player != null) Game(game, o);
        o.WriteLine("---");
    }

    static void Walk(Transform t, List<string> lines)
    {
        var go = t.gameObject;
        if (!go.activeInHierarchy || go.GetComponent<HotbarView>() != null) return;
        // A disabled canvas or a see-through group draws nothing.
        if (go.GetComponent<Canvas>() is { enabled: false } || go.GetComponent<CanvasGroup>() is { alpha: <= 0f }) return;
        if (go.GetComponent<InputField>() is { enabled: true } field)
        {
            lines.Add($"{go.name}: [{field.text}]{(field.isFocused ? " (typing)" : "")}");
            return;
        }
        if (go.GetComponent<Button>() is { enabled: true } button)
        {
            var label = Clean(go.GetComponentInChildren<Text>()?.text);
            lines.Add($"[{(label.Length > 0 ? label : go.name)}]{(button.IsInteractable() ? "" : " (off)")}{Selection(go)}");
            return;
        }
        if (go.GetComponent<Slider>() is { enabled: true } slider)
        {
            lines.Add($"{go.name}: {slider.value.ToString("0.##", CultureInfo.InvariantCulture)}");
            return;
        }
        if (go.GetComponent<Toggle>() is { enabled: true } toggle)
        {
            lines.Add($"[{(toggle.isOn ? "x" : " ")}] {Clean(go.GetComponentInChildren<Text>()?.text)}");
            return;
        }
        if (go.GetComponent<Text>() is { enabled: true } text && Clean(text.text) is { Length: > 0 } shown) lines.Add(shown);
        foreach (Transform child in t) Walk(child, lines);
    }

    /// <summary>The world list's selected row and the new world's picked mode.</summary>
    static string Selection(GameObject go)
    {
        var worlds = go.GetComponentInParent<WorldSelectMenu>();
        if (worlds == null) return "";
        if (worlds.SelectedWorld != null && go.name == $"World Row ({worlds.SelectedWorld})") return " <selected>";
        if (worlds.IsNewWorldOpen && go.name == worlds.NewWorldMode.ToString()) return " <picked>";
        return "";
    }

    static string Clean(string text)
        => Regex.Replace(text ?? "", "<[^>]+>", "").Trim().Replace("\r", "").Replace("\n", " / ");

    static void Game(GameBootstrap game, TextWriter o)
    {
        var player = game.Player;
        var at = player.transform.position;
        var connection = game.Connection;
        o.WriteLine(string.Format(CultureInfo.InvariantCulture, "Player: ({0:0.0}, {1:0.0}, {2:0.0}){3}{4}, {5}",
            at.x, at.y, at.z, player.IsGrounded ? " on the ground" : "", player.IsFlying ? " flying" : "",
            connection == null ? "not started" : connection.IsConnected ? $"connected, {connection.LocalPlayerMode}" : "not connected"));

        if (player.TryGetComponent(out BlockInteractor interactor))
            o.WriteLine(interactor.HasTarget
                ? $"Target: {SlotDisplay.BlockName(interactor.World?.Content, interactor.TargetBlock)} at {interactor.Target.Block.X}, {interactor.Target.Block.Y}, {interactor.Target.Block.Z}"
                : "Target: none");

        if (player.TryGetComponent(out PlayerInventory inventory) && inventory.Inventory != null)
        {
            var bag = inventory.Inventory;
            var slots = new List<string>();
            for (int i = 0; i < bag.HotbarSize; i++)
            {
                var stack = bag.GetSlot(i);
                var item = stack.IsEmpty ? "-" : $"{SlotDisplay.ItemName(inventory.Content, stack.Item)} x{stack.Count}";
                slots.Add(i == bag.SelectedSlot ? $"[{i + 1}: {item}]" : $"{i + 1}: {item}");
            }
            o.WriteLine("Hotbar: " + string.Join(" | ", slots));
            if (Object.FindAnyObjectByType<InventoryWindow>() is { IsOpen: true })
            {
                var held = Enumerable.Range(bag.HotbarSize, bag.SlotCount - bag.HotbarSize).Where(i => !bag.GetSlot(i).IsEmpty)
                    .Select(i => $"{i + 1}: {SlotDisplay.ItemName(inventory.Content, bag.GetSlot(i).Item)} x{bag.GetSlot(i).Count}");
                o.WriteLine("Backpack: " + (held.Any() ? string.Join(" | ", held) : "empty"));
            }
        }

        var world = game.World;
        if (world != null && world.IsInitialized)
        {
            var chunk = new Vector2Int(Mathf.FloorToInt(at.x / 16f), Mathf.FloorToInt(at.z / 16f));
            int drawn = world.DrawnChunksAround(chunk, 2, out int total);
            o.WriteLine($"World: {world.LoadedChunkCount} chunks loaded, {drawn} of {total} drawn round the player, {world.ChunksWaitingToBeDrawn} waiting, view distance {world.ViewDistance}");
        }

        foreach (var other in Object.FindObjectsByType<RemotePlayerAvatar>(FindObjectsSortMode.None))
        {
            var p = other.transform.position;
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "Other player: {0} at ({1:0.0}, {2:0.0}, {3:0.0})", other.PlayerName, p.x, p.y, p.z));
        }
    }
}
