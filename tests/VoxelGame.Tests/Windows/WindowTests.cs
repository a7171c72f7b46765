/*
 * Two fixtures drive the game with scripted text commands and capture the text dumps it prints.
 * WorldSelectTests runs its script inside its only fact. InventoryWindowsTests runs once in its
 * Session constructor and shares the stored dumps with all its facts. Each Steps is an iterator,
 * so the bookkeeping between yields, such as noting the output length or storing a dump, runs only
 * when the next command is pulled. Shot marks where the output ends, asks for one screen, and
 * keeps just the text added after that mark under a name. The facts match those stored texts and,
 * in one case, the save directories and a reading taken inside the server simulation.
 */
using VoxelGame.Networking;
using VoxelGame.Tests.Player;
using Xunit;
using Object = UnityEngine.Object;

namespace VoxelGame.Tests.Windows;

/// <summary>The world list, played from the main menu as a new user would: two worlds made, one renamed and deleted.</summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class WorldSelectTests : IDisposable
{
    /// <summary>
    /// A fresh temporary save root for this run; Dispose deletes it, worlds included.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("vg-worlds-").FullName;
    private readonly StringWriter _screen = new();
    /// <summary>
    /// Maps each shot's name to the text of that one dump, with carriage returns removed so the
    /// patterns' \n match on any platform.
    /// </summary>
    private readonly Dictionary<string, string> _shown = [];

    public void Dispose() => Directory.Delete(_data, true);

    [Fact]
    public void WorldsAreListedMadeRenamedAndDeletedAndATakenNameIsRefused()
    {
        // A game quit by a run before starts again.
        UnityEngine.StandIn.QuitRequested = false;
        // The whole script plays inside this call, before any assert reads _shown.
        UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(Steps()), _screen);

        // Beta, made last, is listed first and selected, with Alpha below it; ".+" skips the play
        // times, which vary from run to run.
        Assert.Matches(@"\[Beta / Survival · last played .+ · seed 7\] <selected>\n  \[Alpha / Sandbox · last played .+ · seed 42\]", _shown["listed"]);
        Assert.Contains("A world called Alpha already exists.", _shown["taken"]);
        // The refused name stays in the field; the next type step changes it to Gamma.
        Assert.Contains("New Name: [Alpha]", _shown["taken"]);
        Assert.Matches(@"\[Gamma / Survival · .+\] <selected>", _shown["renamed"]);
        Assert.Contains("Delete Gamma for good?", _shown["asked"]);
        Assert.DoesNotContain("Gamma", _shown["deleted"]);
        // Only Alpha's directory remains under Saves: Beta was renamed to Gamma and then deleted.
        Assert.Equal(["Alpha"], Directory.GetDirectories(Path.Combine(_data, "Saves")).Select(Path.GetFileName));
    }

    private IEnumerable<string> Steps()
    {
        // Alpha is made before Beta, so Beta is the world played last when the list opens.
        foreach (var step in NewWorld("Alpha", "42", "Sandbox")) yield return step;
        foreach (var step in NewWorld("Beta", "7", "Survival")) yield return step;
        yield return "click Single player";
        foreach (var step in Shot("listed")) yield return step;
        // Rename works on the selected world, which is Beta.
        yield return "click Rename";
        yield return "type New Name Alpha";
        yield return "click Confirm Rename";
        foreach (var step in Shot("taken")) yield return step;
        yield return "type New Name Gamma";
        yield return "click Confirm Rename";
        foreach (var step in Shot("renamed")) yield return step;
        yield return "click Delete";
        foreach (var step in Shot("asked")) yield return step;
        yield return "click Confirm Delete";
        foreach (var step in Shot("deleted")) yield return step;
        yield return "quit";
    }

    /// <summary>Makes a world and goes back to the menu as soon as the pause menu lets it; the world saves on the way.</summary>
    private IEnumerable<string> NewWorld(string name, string seed, string mode)
    {
        yield return "click Single player";
        yield return "click New world";
        yield return $"type World Name {name}";
        yield return $"type Seed {seed}";
        yield return $"click {mode}";
        yield return "click Create world";
        yield return "frames 20";
        yield return "key Escape";
        yield return "click Main menu";
        for (int i = 0; i < 60; i++)
        {
            // Marking the length before the frames means only this round's dump is searched, so an
            // earlier main-menu dump in the output cannot end the wait.
            int from = _screen.GetStringBuilder().Length;
            yield return "frames 30";
            yield return "screen";
            if (_screen.ToString()[from..].Contains("--- screen (MainMenu)")) yield break;
        }
    }

    private IEnumerable<string> Shot(string name)
    {
        // Marks where the output ends before the dump, so the stored text is this screen alone.
        int from = _screen.GetStringBuilder().Length;
        yield return "screen";
        // Runs only when the caller asks for the next item after "screen", which the foreach in
        // Steps always does; a name already used is overwritten.
        _shown[name] = _screen.ToString()[from..].Replace("\r", "");
    }
}

/// <summary>
/// The windows of a sandbox world, played through the stand-in player as a new user would, in one session: the
/// sandbox picker, the inventory, a chest, a kiln and a building site, the crafting panel once the player plays
/// survival, and the recipe tree. Each test reads its window's part of the one run.
/// </summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class InventoryWindowsTests(InventoryWindowsTests.Session run) : IClassFixture<InventoryWindowsTests.Session>
{
    [Fact]
    public void ThePickerShowsItsTabsAndSearchAndGivesTheItemTaken()
    {
        Assert.Matches(@"Picker \(All\): Dirt \| Stone \| .+ \| \+\d+ more", run.Shown["picker"]);
        // Searching inside Machines lists two matches. The names in brackets are the squares'
        // object names, which is why "click shift Picker Dirt" then takes the kiln.
        Assert.Contains("Picker (Machines): Kiln (Picker Dirt) | Lime kiln (Picker Stone)\n", run.Shown["searched"]);
        // Slot 1 is bracketed as the held slot; the items fill slots 1..6 in the order they were
        // taken.
        Assert.Contains("Hotbar: [1: Kiln x100] | 2: Chest x100 | 3: Scaffolding x100 | 4: Stone x100 | 5: Wood x100 | 6: Sand x100 |", run.Shown["taken"]);
    }

    [Fact]
    public void TheInventoryMovesSplitsQuickMovesAndThrowsAndTheServerHoldsTheResult()
    {
        // A right grab takes half of the 100 stone in hotbar slot 4: 50 are dragged.
        Assert.Contains("Drag icon: Stone x50", run.Shown["dragging"]);
        Assert.Contains("4: Stone x50 |", run.Shown["split"]);
        Assert.Contains("Backpack: 11: Stone x50", run.Shown["split"]);
        // Q throws one from the pointed slot (50 to 49); ctrl+Q then throws the rest, which leaves
        // the backpack empty.
        Assert.Contains("Backpack: 11: Stone x49", run.Shown["thrown one"]);
        Assert.Contains("Backpack: empty", run.Shown["thrown all"]);
        // Shift-click moves hotbar slot 4's 50 stone into backpack slot 11.
        Assert.Contains("4: - |", run.Shown["quick moved"]);
        Assert.Contains("Backpack: 11: Stone x50", run.Shown["quick moved"]);
        // Read inside the simulation from slots 3 and 10 counted from zero, which are shown as 4
        // and 11.
        Assert.Equal("- | Stone x50", run.OnTheServer);
    }

    [Fact]
    public void ChestsKilnsAndBuildingSitesShowTheirSlotsRecipesAndProgress()
    {
        // A right grab of the backpack's 50 puts 25 in the chest; Store Alike adds the other 25,
        // so slot 1 holds 50 and the backpack is empty.
        Assert.Contains("Container: Container Slot 1: Stone x50 | Container Slot 2: -", run.Shown["chest"]);
        Assert.Contains("Backpack: empty", run.Shown["chest"]);
        Assert.Contains("Container: Input Slot 1: Sand x2 | Output Slot 1: - | Output Slot 2: - | Fuel Slot: Wood x49", run.Shown["kiln"]);
        Assert.Contains("Glass: Sand x2 » Glass x1 <chosen> <making>", run.Shown["kiln"]);
        // Progress must be 1..99 % and fuel 10..99 %, so the kiln is part way through a burn.
        Assert.Matches(@"Machine: progress [1-9]\d? %, fuel [1-9]\d %", run.Shown["kiln"]);
        Assert.Contains("Output Slot 1: Glass x1", run.Shown["kiln done"]);
        Assert.Contains("Kiln: Any stone x8 » Kiln x1", run.Shown["site"]);
        // The site takes only the 8 stone its recipe needs.
        Assert.Contains("Site Slot 1: Stone x8", run.Shown["site fed"]);
        Assert.Contains("site 8 / 8", run.Shown["site fed"]);
    }

    [Fact]
    public void TheCraftingPanelQueuesCancelsAndMakesItsRecipe()
    {
        // In survival the panel's Materials tab shows the beam recipe; two clicks queued two
        // orders.
        Assert.Contains("Recipes (Materials): Beam x2\n", run.Shown["queued"]);
        Assert.Contains("Craft queue: Beam x2", run.Shown["queued"]);
        Assert.Contains("Craft queue: Beam x1", run.Shown["cancelled"]);
        Assert.Contains("5: Wood x49 |", run.Shown["crafted"]);
        Assert.Contains("7: Beam x2 |", run.Shown["crafted"]);
    }

    [Fact]
    public void TheRecipeTreeShowsItsGraphAndTheChosenItemsDetailsAndSearches()
    {
        // The box count is fixed, so any change to the recipe data changes this assertion.
        Assert.Contains("Tree: 196 boxes", run.Shown["tree"]);
        Assert.Contains("chosen: Brick", run.Shown["tree"]);
        Assert.Contains("MADE BY\n  Kiln · 2 s", run.Shown["tree"]);
        Assert.Contains("BASICS\n  Stone, sand and wood", run.Shown["tree"]);
        // The details of the chosen card must not contain the text "recipes.".
        Assert.DoesNotContain("recipes.", run.Shown["tree"]);
        Assert.Contains("Search Field: [glass] (typing)", run.Shown["search"]);
        Assert.Contains("[Glass]", run.Shown["search"]);
        Assert.Contains("chosen: Glass", run.Shown["found"]);
    }

    public sealed class Session : IDisposable
    {
        private readonly string _data = Directory.CreateTempSubdirectory("vg-windows-").FullName;
        private readonly StringWriter _screen = new();
        /// <summary>
        /// Filled by Shot while the constructor runs, then read by the facts.
        /// </summary>
        public readonly Dictionary<string, string> Shown = [];
        /// <summary>
        /// Stays empty if the simulation call times out or does not find the local player.
        /// </summary>
        public string OnTheServer = "";

        public Session()
        {
            UnityEngine.StandIn.QuitRequested = false;
            UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(Steps()), _screen);
        }

        public void Dispose() => Directory.Delete(_data, true);

        private IEnumerable<string> Shot(string name)
        {
            int from = _screen.GetStringBuilder().Length;
            yield return "screen";
            Shown[name] = _screen.ToString()[from..].Replace("\r", "");
        }

        private IEnumerable<string> Steps()
        {
            yield return "click Single player";
            yield return "click New world";
            yield return "type World Name Windows";
            yield return "type Seed 7";
            yield return "click Sandbox";
            yield return "click Create world";
            // Polls for up to 60 rounds. It stops once a round's own output says the player is on
            // the ground and shows no loading screen.
            for (int i = 0; i < 60; i++)
            {
                int from = _screen.GetStringBuilder().Length;
                yield return "frames 30";
                yield return "screen";
                string shown = _screen.ToString()[from..];
                if (shown.Contains("on the ground") && !shown.Contains("Loading Screen:")) break;
            }
            yield return "mouse move 0 -100";

            // The sandbox picker: a tab, a search, and what the first square shows taken whole.
            yield return "key E";
            foreach (var step in Shot("picker")) yield return step;
            yield return "click Picker Tabs/Tab Machines";
            yield return "type Picker Search kiln";
            foreach (var step in Shot("searched")) yield return step;
            yield return "click shift Picker Dirt";
            yield return "frames 5";
            yield return "type Picker Search";
            yield return "key Enter";
            yield return "click Picker Tabs/Tab All";
            // Each shift-click takes the item into the next free hotbar slot, 2 through 6.
            foreach (var item in new[] { "Chest", "Scaffolding", "Stone", "Wood", "Sand" })
            {
                yield return $"click shift Picker {item}";
                yield return "frames 5";
            }
            foreach (var step in Shot("taken")) yield return step;

            // The inventory: half a stack dragged to the backpack, one thrown and the rest, a quick move.
            yield return "grab right Hotbar Slot 4";
            foreach (var step in Shot("dragging")) yield return step;
            yield return "drop Backpack Slot 1";
            yield return "frames 5";
            foreach (var step in Shot("split")) yield return step;
            // Q and ctrl+Q act on the pointed slot.
            yield return "point Backpack Slot 1";
            yield return "key Q";
            yield return "frames 5";
            foreach (var step in Shot("thrown one")) yield return step;
            yield return "key ctrl+Q";
            yield return "frames 5";
            foreach (var step in Shot("thrown all")) yield return step;
            yield return "click shift Hotbar Slot 4";
            yield return "frames 5";
            foreach (var step in Shot("quick moved")) yield return step;
            var host = Object.FindAnyObjectByType<LocalGameHost>();
            // The lambda runs in the host's simulation; Wait blocks this step for up to five
            // seconds and ignores a timeout.
            host.Run(simulation =>
            {
                if (simulation.TryGetPlayer(host.LocalPlayerId, out var player))
                    OnTheServer = $"{Stack(player.Inventory.GetSlot(3))} | {Stack(player.Inventory.GetSlot(10))}";
            }).Wait(TimeSpan.FromSeconds(5));

            // A chest: half the backpack's stone dragged in, the rest stored alike.
            yield return "key Escape";
            // Key 2 holds the chest. The first right-click places it and the second opens it.
            yield return "key 2";
            yield return "mouse right";
            yield return "frames 5";
            yield return "mouse right";
            yield return "frames 5";
            yield return "grab right Backpack Slot 1";
            yield return "drop Container Slot 1";
            yield return "frames 5";
            yield return "click Store Alike";
            yield return "frames 5";
            foreach (var step in Shot("chest")) yield return step;

            // A kiln: glass chosen (its sand loaded), wood dragged in to burn, the glass made.
            yield return "key Escape";
            yield return "key 1";
            // Turns the view so the kiln goes to a cell other than the chest's.
            yield return "mouse move 300 0";
            yield return "frames 5";
            yield return "mouse right";
            yield return "frames 5";
            yield return "mouse right";
            yield return "frames 5";
            yield return "click Container Panel/Recipe Glass";
            yield return "frames 5";
            yield return "grab right Hotbar Slot 5";
            yield return "drop Fuel Slot";
            yield return "frames 5";
            foreach (var step in Shot("kiln")) yield return step;
            // Gives the burn time to finish so that glass reaches output slot 1.
            yield return "frames 130";
            foreach (var step in Shot("kiln done")) yield return step;

            // A building site: a kiln chosen among its builds, its stone brought.
            yield return "key Escape";
            yield return "key 3";
            yield return "mouse move 300 0";
            yield return "frames 5";
            yield return "mouse right";
            yield return "frames 5";
            yield return "mouse right";
            yield return "frames 5";
            foreach (var step in Shot("site")) yield return step;
            yield return "click Build Kiln/Item Kiln";
            yield return "frames 5";
            yield return "click shift Picker Stone";
            yield return "frames 5";
            // A plain grab takes the whole stack; the site keeps only the 8 it needs.
            yield return "grab Hotbar Slot 4";
            yield return "drop Site Slot 1";
            yield return "frames 5";
            foreach (var step in Shot("site fed")) yield return step;

            // Crafting takes its time in survival: two beams asked, one cancelled, one made.
            yield return "key Escape";
            yield return "key T";
            // Chat switches the game to survival, where crafting is queued and takes time.
            yield return "type Chat Field /gamemode survival";
            yield return "key Enter";
            yield return "frames 5";
            yield return "key E";
            // Each click queues one order, so two clicks give "Beam x2".
            yield return "click Recipe 1";
            yield return "click Recipe 1";
            yield return "frames 5";
            foreach (var step in Shot("queued")) yield return step;
            // Clicking the first order cancels it, which leaves one in the queue.
            yield return "click Order 1";
            yield return "frames 5";
            foreach (var step in Shot("cancelled")) yield return step;
            // Time for the one remaining order: hotbar slot 5 drops from 50 wood to 49 and slot 7
            // gains two beams.
            yield return "frames 90";
            foreach (var step in Shot("crafted")) yield return step;

            // The recipe tree: a card chosen, then a search.
            yield return "key Escape";
            yield return "key R";
            yield return "frames 2";
            yield return "tap Item Brick";
            yield return "frames 2";
            foreach (var step in Shot("tree")) yield return step;
            // Ctrl+F focuses the tree's search field before typing; Enter then chooses the match.
            yield return "key ctrl+F";
            yield return "type Search Field glass";
            yield return "frames 2";
            foreach (var step in Shot("search")) yield return step;
            yield return "key Enter";
            yield return "frames 2";
            foreach (var step in Shot("found")) yield return step;
            yield return "quit";
        }

        /// <summary>
        /// Writes "-" for an empty stack and "Item xCount" otherwise, the same form the screen
        /// dumps use.
        /// </summary>
        private static string Stack(VoxelGame.Core.Items.ItemStack stack) => stack.IsEmpty ? "-" : $"{stack.Item} x{stack.Count}";
    }
}
