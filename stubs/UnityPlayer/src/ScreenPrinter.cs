// Stands in for the Unity player's window: as nothing is drawn, `screen` writes down what a player
// would see: the active windows and panels of the canvas with their texts, buttons, fields, values
// and selections, then, in the game, the hotbar, the target, the player's position, the world
// around and the other players.
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using VoxelGame.App;
using VoxelGame.Core.Items;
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
        // The recipe tree's graph: its hundreds of cards in a line with its legend and band labels; the
        // details beside it tell the chosen one.
        if (go.name == "Tree" && t.parent?.name == "Stage" && go.GetComponentInParent<RecipeTreeWindow>() is { Layout: { } layout } tree)
        {
            lines.Add($"Tree: {layout.Nodes.Count} boxes and {layout.Edges.Count} lines in {layout.Bands.Count} bands"
                + (tree.Selected != null ? ", chosen: " + Clean(tree.Selected.IsProcess ? tree.Selected.Recipe.Id.ToString() : tree.Selected.Item.ToString()) : ""));
            foreach (Transform part in t)
                if (part.name is "Legend Text" or "Legend Fuel" or "Band Label") Walk(part, lines);
            return;
        }
        if (go.GetComponent<InputField>() is { enabled: true } field)
        {
            lines.Add($"{go.name}: [{field.text}]{(field.isFocused ? " (typing)" : "")}");
            return;
        }
        if (go.GetComponent<Button>() is { enabled: true } button)
        {
            var label = Clean(go.GetComponentInChildren<Text>());
            lines.Add($"[{(label.Length > 0 ? label : go.name)}]{(button.IsInteractable() ? "" : " (off)")}{Selection(go)}");
            return;
        }
        if (go.GetComponent<Slider>() is { enabled: true } slider)
        {
            lines.Add($"{go.name}: {slider.value.ToString("0.##", CultureInfo.InvariantCulture)}{Selection(go)}");
            return;
        }
        if (go.GetComponent<Toggle>() is { enabled: true } toggle)
        {
            lines.Add($"[{(toggle.isOn ? "x" : " ")}] {Clean(go.GetComponentInChildren<Text>())}");
            return;
        }
        if (go.GetComponent<Text>() is { enabled: true } text && Clean(text) is { Length: > 0 } shown) lines.Add(shown);
        foreach (Transform child in t) Walk(child, lines);
    }

    /// <summary>The world list's selected row and the new world's picked mode.</summary>
    static string Selection(GameObject go)
    {
        // The gamepad's focus frame, drawn while the pad is in use.
        if (DeviceInUse.Gamepad && UnityEngine.EventSystems.EventSystem.current?.currentSelectedGameObject == go) return " <focus>";
        var worlds = go.GetComponentInParent<WorldSelectMenu>();
        if (worlds == null) return "";
        if (worlds.SelectedWorld != null && go.name == $"World Row ({worlds.SelectedWorld})") return " <selected>";
        if (worlds.IsNewWorldOpen && go.name == worlds.NewWorldMode.ToString()) return " <picked>";
        return "";
    }

    /// <summary>What the inventory's item squares show by their icons: the stack in hand, the picker's items,
    /// the craftable recipes and the craft queue, the open container's slots.</summary>
    static void Slots(InventoryWindow window, PlayerInventory inventory, TextWriter o)
    {
        var content = inventory.Content;
        string Stack(ItemStack s) => s.IsEmpty ? "-" : $"{SlotDisplay.ItemName(content, s.Item)} x{s.Count}";
        if (window.IsDragging && typeof(InventoryWindow).GetProperty("DraggedStack", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(window) is ItemStack dragged)
            o.WriteLine("Drag icon: " + Stack(dragged));
        if (window.IsPickerShown)
        {
            // The picker deals its items into its first squares, whatever each square was named for.
            var items = PickerCategories.Filter(content, window.PickerTab, window.PickerSearchText, item => SlotDisplay.ItemName(content, item));
            o.WriteLine($"Picker ({window.PickerTab}): " + string.Join(" | ", items.Take(12).Select((item, i) => SlotDisplay.ItemName(content, item)
                + (i < window.PickerSlots.Count && window.PickerSlots[i].name != "Picker " + item ? $" ({window.PickerSlots[i].name})" : "")))
                + (items.Count > 12 ? $" | +{items.Count - 12} more" : ""));
        }
        if (Object.FindAnyObjectByType<CraftingPanel>() is { isActiveAndEnabled: true } crafting)
        {
            o.WriteLine($"Recipes ({crafting.Category}): " + string.Join(" | ", crafting.ShownRecipes.Select((r, i) =>
                Stack(r.Output) + (crafting.RecipeSlots[i].IsUsable ? "" : " (missing)"))));
            if (crafting.Queue != null && crafting.Queue.ShownOrders > 0 && inventory.TryGetComponent(out PlayerCrafting maker))
                o.WriteLine("Craft queue: " + string.Join(" | ", maker.Orders.Select(order => (maker.Recipes.TryGet(order.Recipe, out Recipe r) ? SlotDisplay.ItemName(content, r.Output.Item) : "?") + $" x{order.Count}"))
                    + string.Format(CultureInfo.InvariantCulture, ", the first {0:0} % done", crafting.Queue.ShownProgress * 100f));
        }
        if (window.IsContainerShown && inventory.OpenContainer is { } container)
        {
            var views = window.ContainerSlots;
            o.WriteLine("Container: " + string.Join(" | ", Enumerable.Range(0, Math.Min(views.Count, container.SlotCount)).Where(i => views[i] != null)
                .Select(i => $"{views[i].name}: {Stack(container.GetSlot(i))}")));
            var recipes = window.ContainerRecipes;
            if (recipes.Count > 0)
                o.WriteLine("Machine recipes: " + string.Join(" | ", recipes.Select((r, i) => $"{r.Id}: "
                    + string.Join(" + ", r.Inputs.Select(Stack)) + " » " + string.Join(" + ", r.Outputs.Select(Stack))
                    + (window.IsContainerRecipeUsable(i) ? "" : " (missing)") + (window.IsContainerRecipeChosen(i) ? " <chosen>" : "")
                    + (window.IsContainerRecipeMarked(i) ? " <making>" : ""))));
            if (inventory.OpenContainerIsMachine)
                o.WriteLine(string.Format(CultureInfo.InvariantCulture, "Machine: progress {0:0} %, fuel {1:0} %{2}", window.ContainerProgress * 100f,
                    window.ContainerFuel * 100f, window.ContainerSiteCounts.Count > 0 ? ", site " + string.Join(" ", window.ContainerSiteCounts) : ""));
        }
    }

    /// <summary>A text as it shows: rich text drops the tags it knows and shows any other text as it is.</summary>
    static string Clean(Text text) => Clean(text?.text, text is not { supportRichText: false });

    static string Clean(string text, bool richText = true)
        => (richText ? Regex.Replace(text ?? "", @"</?(b|i|size|color|material|quad)\b[^>]*>", "") : text ?? "")
            .Trim().Replace("\r", "").Replace("\n", " / ");

    static void Game(GameBootstrap game, TextWriter o)
    {
        var player = game.Player;
        var at = player.transform.position;
        var connection = game.Connection;
        o.WriteLine(string.Format(CultureInfo.InvariantCulture, "Player: ({0:0.0}, {1:0.0}, {2:0.0}){3}{4}, {5}",
            at.x, at.y, at.z, player.IsGrounded ? " on the ground" : "", player.IsFlying ? " flying" : "",
            connection == null ? "not started" : connection.IsConnected ? $"connected, {connection.LocalPlayerMode}" : "not connected"));
        if (Time.timeScale == 0f) o.WriteLine("Game time: stopped");
        if (Object.FindAnyObjectByType<PlayerCamera>() is { } camera)
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "View: {0}, looking {1:0}° {2}",
                camera.View == PlayerCamera.ViewMode.FirstPerson ? "first person" : "third person", Mathf.Abs(camera.Pitch), camera.Pitch >= 0f ? "down" : "up"));

        if (Object.FindAnyObjectByType<MapWindow>() is { IsShown: true } map)
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "Map: {0} tiles shown, zoom {1}, centre ({2:0}, {3:0}), contours {4}{5}, {6} markers{7}",
                map.TilesShown, map.ZoomLevelText, map.Center.x, map.Center.y, map.Contours ? "on" : "off", map.IsWalking ? ", walking" : "",
                map.Map.Markers.Count, map.Map.HasDeath ? $", death at {map.Map.DeathX}, {map.Map.DeathZ}" : ""));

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
            if (Object.FindAnyObjectByType<InventoryWindow>() is { IsOpen: true } window)
            {
                var held = Enumerable.Range(bag.HotbarSize, bag.SlotCount - bag.HotbarSize).Where(i => !bag.GetSlot(i).IsEmpty)
                    .Select(i => $"{i + 1}: {SlotDisplay.ItemName(inventory.Content, bag.GetSlot(i).Item)} x{bag.GetSlot(i).Count}");
                o.WriteLine("Backpack: " + (held.Any() ? string.Join(" | ", held) : "empty"));
                if (window.IsCursorShown)
                    o.WriteLine("Gamepad cursor: " + (window.CursorSlot < window.Slots.Count ? window.Slots[window.CursorSlot].name : "slot " + window.CursorSlot));
                Slots(window, inventory, o);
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
            o.WriteLine(string.Format(CultureInfo.InvariantCulture, "Other player: {0} at ({1:0.0}, {2:0.0}, {3:0.0}){4}{5}", other.PlayerName, p.x, p.y, p.z,
                other.NameTag != null ? $", name tag \"{other.NameTag.ShownName}\"" : "",
                other.HeldItem != ItemId.None ? ", holding " + SlotDisplay.ItemName(VoxelGame.Core.Simulation.GameConnections.ContentOrDefault(connection), other.HeldItem) : ""));
        }
    }
}
