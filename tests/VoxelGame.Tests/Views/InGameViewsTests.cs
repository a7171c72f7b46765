using UnityEngine;
using UnityEngine.UI;
using VoxelGame.Audio;
using VoxelGame.Player;
using VoxelGame.UI;
using VoxelGame.World;
using VoxelGame.Tests.Player;
using Xunit;
using Object = UnityEngine.Object;

namespace VoxelGame.Tests.Views;

/// <summary>
/// One single-player session played through the stand-in player as a new user would: a new world, the tree beside
/// the spawn felled by hand, what it dropped picked up, and the clock set to midnight in the chat. Between the steps
/// the scene's objects are read (nothing draws: the HUD's texts, the meshes and the voices are what is there to see).
/// Each test reads its own job from the one run.
/// </summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class InGameViewsTests(InGameViewsTests.Session run) : IClassFixture<InGameViewsTests.Session>
{
    [Fact]
    public void TheHudShowsTheHotbarTheHeldItemHealthTheTargetAndItsHighlight()
    {
        Assert.Contains("Target Info:\n  Dirt\nHealth Bar:\n  100 / 100", run.AtStart.Replace("\r", ""));
        Assert.True(run.HighlightShown);
        // Picked up: the first slot's view counts what the inventory holds, and the label names the held item.
        Assert.Matches(@"Hotbar: \[1: (Wood|Dirt) x\d+\]", run.AfterPickup);
        Assert.Equal(run.HeldName, run.SelectedLabel);
        Assert.Contains($"[1: {run.HeldName} x{run.FirstSlotCount}]", run.AfterPickup);
        Assert.Equal(run.FirstSlotCount > 1 ? run.FirstSlotCount.ToString() : "", run.FirstSlotCountText);
    }

    [Fact]
    public void TheWorldShowsItsChunksWaterTheFallingTreeTheDroppedItemsAndTheNight()
    {
        Assert.True(run.DrawnSections > 20);
        Assert.True(run.WaterSheets > 0);
        Assert.True(run.FallingTreeVertices > 0);
        Assert.True(run.ParticleSystems > 0);
        Assert.Contains(run.DroppedNames, name => name.EndsWith("(Wood)"));
        Assert.True(run.DroppedVertices > 0);
        Assert.True(run.DaylightAtStart > 0.5f && run.DaylightAtMidnight < 0.2f, $"{run.DaylightAtStart} → {run.DaylightAtMidnight}");
        Assert.True(run.StarsAtMidnight && !run.SunAtMidnight);
    }

    [Fact]
    public void GameSoundsAnswerTheEventsWithTheSoundOfTheirMaterial()
    {
        Assert.Contains((SoundKind.Hit, SoundMaterial.Wood), run.Heard);
        Assert.Contains((SoundKind.Break, SoundMaterial.Wood), run.Heard);
        Assert.Contains(run.Heard, h => h.Kind == SoundKind.TreeFall);
        Assert.Contains(run.Heard, h => h.Kind == SoundKind.Pickup);
        Assert.Contains(run.Heard, h => h.Kind == SoundKind.Step);
        // The last sound heard has no recording: a voice took it where it was heard, with no clip, at the volume setting.
        Assert.True(run.VoicePlaced);
        Assert.Equal(SoundVolume.Default, run.ListenerVolume, 3);
    }

    public sealed class Session : IDisposable
    {
        private readonly string _data = Directory.CreateTempSubdirectory("vg-views-").FullName;
        private readonly StringWriter _screen = new();

        public string AtStart = "", AfterPickup = "", HeldName = "", SelectedLabel = "", FirstSlotCountText = "";
        public int FirstSlotCount, DrawnSections, WaterSheets, FallingTreeVertices, ParticleSystems, DroppedVertices;
        public bool HighlightShown, StarsAtMidnight, SunAtMidnight, VoicePlaced;
        public float DaylightAtStart, DaylightAtMidnight, ListenerVolume;
        public readonly List<string> DroppedNames = [];
        public readonly List<(SoundKind Kind, SoundMaterial Material)> Heard = [];
        private Vector3 _lastHeardAt;

        public Session()
        {
            // The player before this one in the process closed the game.
            UnityEngine.StandIn.QuitRequested = false;
            UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(Steps()), _screen);
        }

        public void Dispose() => Directory.Delete(_data, true);

        private string Screen(int from) => _screen.ToString()[from..];

        private IEnumerable<string> Steps()
        {
            yield return "click Single player";
            yield return "click New world";
            yield return "type World Name Views";
            yield return "type Seed 42";
            yield return "click Create world";
            for (int i = 0; i < 60 && !_screen.ToString().Contains("25 of 25 drawn round the player"); i++)
            {
                yield return "frames 60";
                yield return "screen";
            }
            int start = _screen.ToString().Length;
            yield return "screen";
            AtStart = Screen(start);
            HighlightShown = Object.FindAnyObjectByType<BlockHighlight>() is { IsVisible: true } highlight
                && Object.FindAnyObjectByType<BlockInteractor>().Target.Block.ToVector3Int() == highlight.Block;
            var world = Object.FindAnyObjectByType<VoxelWorld>();
            DrawnSections = world.GetComponentsInChildren<MeshFilter>().Count(f => f.name.StartsWith("Section") && f.sharedMesh?.vertexCount > 0
                && f.GetComponent<MeshRenderer>().sharedMaterial != null);
            DaylightAtStart = Object.FindAnyObjectByType<DayNightCycle>().Daylight;
            var sounds = Object.FindAnyObjectByType<GameSounds>();
            sounds.Played += (kind, material, at) =>
            {
                Heard.Add((kind, material));
                _lastHeardAt = at;
            };

            // The trunk behind the spawn, on the right: turned to and mined by hand until the tree falls.
            yield return "mouse move 122 0 10";
            yield return "mouse left 600";
            yield return "frames 20";
            var trees = world.GetComponent<FallingTreesView>().transform;
            FallingTreeVertices = trees.GetComponentsInChildren<MeshFilter>(true).Where(f => f.name == "Falling Tree").Sum(f => f.sharedMesh?.vertexCount ?? 0);
            ParticleSystems = trees.GetComponentsInChildren<ParticleSystem>(true).Length;
            // The river beside the spawn: standing water the server never told a change of.
            WaterSheets = world.GetComponentsInChildren<MeshFilter>().Count(f => f.name.StartsWith("Water [") && f.sharedMesh?.vertexCount > 0);
            var dropped = Object.FindAnyObjectByType<DroppedItemsView>().transform;
            foreach (Transform item in dropped) DroppedNames.Add(item.name);
            DroppedVertices = dropped.GetComponentsInChildren<MeshFilter>().Sum(f => f.sharedMesh?.vertexCount ?? 0);
            VoicePlaced = sounds.GetComponentsInChildren<AudioSource>().Any(v => v.transform.position == _lastHeardAt && v.clip == null);
            ListenerVolume = AudioListener.volume;

            // Walk over what lies there to pick it up.
            yield return "hold W 60";
            yield return "frames 30";
            start = _screen.ToString().Length;
            yield return "screen";
            AfterPickup = Screen(start);
            var hotbar = Object.FindAnyObjectByType<HotbarView>();
            SelectedLabel = hotbar.transform.Find("Selected Item").GetComponent<Text>().text;
            FirstSlotCountText = hotbar.transform.Find("Hotbar Slot 1/Count").GetComponent<Text>().text;
            var inventory = Object.FindAnyObjectByType<PlayerInventory>();
            var first = inventory.Inventory.GetSlot(0);
            HeldName = first.IsEmpty ? "" : SlotDisplay.ItemName(inventory.Content, first.Item);
            FirstSlotCount = first.Count;

            yield return "key T";
            yield return "type Chat Field /setgametime midnight";
            yield return "key Enter";
            yield return "frames 30";
            DaylightAtMidnight = Object.FindAnyObjectByType<DayNightCycle>().Daylight;
            var sky = Object.FindAnyObjectByType<SkyView>();
            StarsAtMidnight = sky.StarsShown;
            SunAtMidnight = sky.SunShown;
            yield return "quit";
        }


    }
}
