using UnityEngine;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.Networking;
using VoxelGame.Player;
using VoxelGame.UI;
using VoxelGame.World;
using VoxelGame.Tests.Player;
using Xunit;
using Object = UnityEngine.Object;

namespace VoxelGame.Tests.Actions;

/// <summary>
/// One single-player session in a new sandbox world, played through the stand-in player with the player's
/// keys and mouse: a while in survival (<c>/gamemode</c>) to mine with a shovel, back in sandbox to pick,
/// place, break, choose slots, drop, open a chest, serve it, relight a torch, fill a tank, feed a build
/// site and scoop water, and last to walk, jump and fly. Between the steps the screen and the scene's
/// objects are read; each test reads its own job from the one run.
/// </summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class PlayerActionsTests(PlayerActionsTests.Session run) : IClassFixture<PlayerActionsTests.Session>
{
    [Fact]
    public void MovesJumpsSprintsFliesAndTogglesTheView()
    {
        Assert.True(run.Sprinted > run.Walked * 1.2f, $"walking at {run.Walked}, sprinting at {run.Sprinted}");
        Assert.True(run.JumpedTo > run.StoodAt + 0.5f, $"{run.StoodAt} → {run.JumpedTo}");
        Assert.True(run.Flying && run.RoseTo > run.JumpedTo && run.SankTo < run.RoseTo, $"{run.RoseTo} → {run.SankTo}");
        Assert.NotEqual(run.ViewBefore, run.ViewAfter);
        Assert.Contains("[Game] The player is in the world at", run.Log);
    }

    [Fact]
    public void MinesWithTheHeldToolBreaksAtOnceInSandboxAndSwingsAtNothing()
    {
        // Survival: one click leaves the block, holding the button with the shovel mines it, and walking there picks it up.
        Assert.NotEqual(BlockId.Air, run.AfterOneSurvivalClick);
        Assert.Equal(BlockId.Air, run.AfterSurvivalMining);
        Assert.Matches(@"Hotbar: \[1: Shovel x1\] \| 2: Dirt x\d+ ", run.AfterPickup);
        // Sandbox: one click breaks; a click at the sky swings.
        Assert.Equal(BlockId.Air, run.AfterSandboxClick);
        Assert.Equal(1, run.SwingsAtNothing);
    }

    [Fact]
    public void PlacesOpensAChestAndUsesBlocksWithThePlaceButton()
    {
        Assert.Equal(BlockId.Dirt, run.Placed);
        Assert.Equal(BlockId.Chest, run.OpenedKind);
        Assert.False(run.OpenAfterClosing);
        Assert.Matches(@"Container: [^\n]*Dirt x100", run.ChestReopened);
        Assert.Contains("Target: Torch at", run.AfterRelight);
        Assert.Equal(125, run.TankWater);
        Assert.Contains("Beam x98", run.AfterFeeding);
        Assert.Equal((15, 2), (run.Barrels, run.WaterBarrels));
    }

    [Fact]
    public void ServesPicksChoosesSlotsAndDrops()
    {
        // Wheel two notches down from the first slot, then the key 5; the server's inventory agrees.
        Assert.Equal([2, 4], run.SlotsChosen);
        Assert.Equal(4, run.ServerSlot);
        // Middle click: the sandbox takes a stack of the targeted block into an empty slot; a block already held is chosen.
        Assert.Contains("[2: Dirt x100]", run.AfterPick);
        Assert.Equal(2, run.SlotAfterPickingTheChest);
        Assert.Contains("[3: Sand x99]", run.AfterDropOne);
        Assert.Contains("| [3: -] |", run.AfterDropStack);
        Assert.Contains("| [2: -] |", run.AfterServe);
    }

    [Fact]
    public void EachModeAllowsItsOwnAndGamemodeSwitchesItLive()
    {
        Assert.Contains("connected, Survival", run.AfterSurvivalDoubleJump);
        Assert.DoesNotContain("flying", run.AfterSurvivalDoubleJump);
        Assert.False(run.PickerInSurvival);
        Assert.Contains("Player now plays in Sandbox.", run.Log);
        Assert.True(run.SandboxAbilities is { InstantBreak: true, MayFly: true, MayTakeAnyItem: true, MinedBlocksDrop: false });
        Assert.True(run.SurvivalAbilities is { InstantBreak: false, MayFly: false, MayTakeAnyItem: false, MinedBlocksDrop: true });
    }

    public sealed class Session : IDisposable
    {
        private readonly string _data = Directory.CreateTempSubdirectory("vg-actions-").FullName;
        private readonly StringWriter _screen = new();

        public string Log = "", AfterSurvivalDoubleJump = "", AfterPickup = "", AfterPick = "", AfterDropOne = "", AfterDropStack = "",
            AfterServe = "", ChestReopened = "", AfterRelight = "", AfterFeeding = "";
        public bool PickerInSurvival, OpenAfterClosing, Flying;
        public BlockId AfterOneSurvivalClick, AfterSurvivalMining, AfterSandboxClick, Placed, OpenedKind;
        public ModeAbilities SandboxAbilities, SurvivalAbilities;
        public int SwingsAtNothing, ServerSlot, SlotAfterPickingTheChest, TankWater, Barrels, WaterBarrels;
        public readonly List<int> SlotsChosen = [];
        public float Walked, Sprinted, StoodAt, JumpedTo, RoseTo, SankTo;
        public PlayerCamera.ViewMode ViewBefore, ViewAfter;

        private VoxelWorld _world = null!;
        private BlockInteractor _hands = null!;
        private PlayerInventory _inventory = null!;

        public Session()
        {
            var log = new StringWriter();
            Application.LogCallback heard = (message, _, _) => log.WriteLine(message);
            Application.logMessageReceived += heard;
            try
            {
                UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(Steps()), _screen);
            }
            finally
            {
                Application.logMessageReceived -= heard;
            }
            Log = log.ToString() + _screen;
        }

        public void Dispose() => Directory.Delete(_data, true);

        private int _mark;

        /// <summary>The step that writes the screen down; <see cref="Shown"/> then reads what it wrote.</summary>
        private string Look()
        {
            _mark = _screen.ToString().Length;
            return "screen";
        }

        private string Shown => _screen.ToString()[_mark..];

        private Vector3 At => _hands.transform.position;

        private int Count(ItemId item) => Enumerable.Range(0, _inventory.Inventory.SlotCount)
            .Select(_inventory.Inventory.GetSlot).Where(stack => stack.Item == item).Sum(stack => stack.Count);

        private Vector3 Eye => At + Vector3.up * _hands.GetComponent<PlayerMotor>().Settings.EyeHeight;

        private static Vector3 Forward => Object.FindAnyObjectByType<PlayerCamera>().transform.forward;

        /// <summary>The mouse move that turns the view onto <paramref name="point"/>.</summary>
        private string AimAt(Vector3 point)
        {
            Vector3 from = Forward, to = (point - Eye).normalized;
            float yaw = Mathf.DeltaAngle(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            float down = (Mathf.Asin(-to.y) - Mathf.Asin(-from.y)) * Mathf.Rad2Deg;
            // 0.12° a pixel, the reader's mouse sensitivity; moving up raises the view.
            return FormattableString.Invariant($"mouse move {yaw / 0.12f:0.###} {-down / 0.12f:0.###}");
        }

        /// <summary>Forward a frame at a time until the player stands at <paramref name="z"/> or past it.</summary>
        private IEnumerable<string> WalkTo(float z)
        {
            yield return "frames 10";
            for (int i = 0; i < 80 && At.z < z; i++) yield return z - At.z > 0.6f ? "hold W 5" : "hold W 1";
            yield return "frames 10";
        }

        private static IEnumerable<string> Chat(string line) => ["key T", "type Chat Field " + line, "key Enter", "frames 5"];

        private static IEnumerable<string> Take(params string[] items)
            => ["key E", .. items.SelectMany(item => new[] { "click shift Picker " + item, "frames 2" }), "key E", "frames 2"];

        private IEnumerable<string> Steps()
        {
            yield return "click Single player";
            yield return "click New world";
            yield return "type World Name Actions";
            yield return "type Seed 42";
            yield return "click Sandbox";
            yield return "click Create world";
            for (int i = 0; i < 60 && !_screen.ToString().Contains("25 of 25 drawn round the player"); i++)
            {
                yield return "frames 60";
                yield return "screen";
            }
            _world = Object.FindAnyObjectByType<VoxelWorld>();
            _hands = Object.FindAnyObjectByType<BlockInteractor>();
            _inventory = Object.FindAnyObjectByType<PlayerInventory>();
            SandboxAbilities = _inventory.Abilities;
            // A walk back, then a sprint back: the speeds they reach. Each time the player steps back to where it stood.
            var motor = _hands.GetComponent<PlayerMotor>();
            float stood = At.z;
            yield return "hold S 20";
            Walked = motor.HorizontalSpeed;
            foreach (var step in WalkTo(stood)) yield return step;
            yield return "hold shift+S 20";
            Sprinted = motor.HorizontalSpeed;
            foreach (var step in WalkTo(stood)) yield return step;

            // Survival, with a shovel from the sandbox's picker: no flight, no picker, and the block takes its time.
            foreach (var step in Take("Shovel")) yield return step;
            foreach (var step in Chat("/gamemode survival")) yield return step;
            SurvivalAbilities = _inventory.Abilities;
            yield return "key Space";
            yield return "frames 3";
            yield return "key Space";
            yield return "frames 5";
            yield return Look();
            AfterSurvivalDoubleJump = Shown;
            yield return "key E";
            PickerInSurvival = Object.FindAnyObjectByType<InventoryWindow>().IsPickerShown;
            yield return "key E";
            yield return "frames 20";
            // Looking nearer down, at the ground two or three blocks ahead.
            yield return "mouse move 0 -100";
            yield return "frames 2";
            var dug = _hands.Target.Block.ToVector3Int();
            var solid = _world.GetBlock(dug);
            yield return "mouse left";
            yield return "frames 5";
            AfterOneSurvivalClick = _world.GetBlock(dug) == solid ? solid : BlockId.Air;
            yield return "mouse left 24";
            yield return "frames 2";
            AfterSurvivalMining = _world.GetBlock(dug);
            // Walking to the hole's rim picks up what the block dropped.
            foreach (var step in WalkTo(dug.z - 0.9f)) yield return step;
            for (int i = 0; i < 5 && Count(ItemId.Dirt) == 0 && At.z < dug.z - 0.7f; i++)
            {
                yield return "hold W 1";
                yield return "frames 10";
            }
            yield return Look();
            AfterPickup = Shown;
            yield return "mouse move 0 100";

            // Back in sandbox: one of a stack of sand from the picker thrown, then the rest; then the dirt.
            foreach (var step in Chat("/gamemode sandbox")) yield return step;
            foreach (var step in Take("Sand")) yield return step;
            yield return "key 3";
            yield return "key Q";
            yield return "frames 5";
            yield return Look();
            AfterDropOne = Shown;
            yield return "key ctrl+Q";
            yield return "frames 5";
            yield return Look();
            AfterDropStack = Shown;
            yield return "key 2";
            yield return "key ctrl+Q";
            yield return "frames 5";

            // Turned to the side: pick, place where aimed, break at once, and swing at the sky.
            yield return "mouse move 750 0";
            yield return "frames 2";
            yield return "mouse middle";
            yield return "frames 5";
            yield return Look();
            AfterPick = Shown;
            foreach (var step in Take("Chest", "BurntTorch", "Coal", "Stone", "Barrel", "WaterBarrel", "Washer")) yield return step;
            yield return "key 2";
            yield return "frames 3";
            var placedAt = (_hands.Target.Block + _hands.Target.Normal).ToVector3Int();
            yield return "mouse right";
            yield return "frames 8";
            Placed = _world.GetBlock(placedAt);
            yield return "mouse left";
            yield return "frames 8";
            AfterSandboxClick = _world.GetBlock(placedAt);
            yield return "mouse move 0 300";
            int swings = 0;
            _hands.Swung += () => swings++;
            yield return "mouse left";
            yield return "frames 3";
            SwingsAtNothing = _hands.HasTarget ? -1 : swings;
            yield return "mouse move 0 -300";

            // Hotbar slots: the wheel, then a number key.
            yield return "key 1";
            yield return "frames 3";
            yield return "mouse wheel down 2";
            yield return "frames 3";
            SlotsChosen.Add(_inventory.Inventory.SelectedSlot);
            yield return "key 5";
            yield return "frames 10";
            SlotsChosen.Add(_inventory.Inventory.SelectedSlot);
            Object.FindAnyObjectByType<LocalGameHost>().Run(simulation => ServerSlot = simulation.Players.Single().Inventory.SelectedSlot);
            yield return "frames 5";

            // A chest: placed, opened, closed; the held dirt served into it; reopened showing it; picked into the hand.
            yield return "key 3";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            yield return "mouse right";
            yield return "frames 8";
            OpenedKind = _inventory.OpenContainer != null ? _inventory.OpenContainerKind : BlockId.Air;
            yield return "key E";
            yield return "frames 3";
            OpenAfterClosing = _inventory.OpenContainer != null;
            yield return "key 2";
            yield return "frames 3";
            yield return "mouse ctrl+right";
            yield return "frames 5";
            yield return Look();
            AfterServe = Shown;
            yield return "mouse right";
            yield return "frames 8";
            yield return Look();
            ChestReopened = Shown;
            yield return "key E";
            yield return "frames 3";
            yield return "mouse middle";
            yield return "frames 5";
            SlotAfterPickingTheChest = _inventory.Inventory.SelectedSlot;

            // A burnt torch beside it, relit with coal.
            yield return "mouse move 0 -40";
            yield return "key 4";
            yield return "frames 3";
            var torch = (_hands.Target.Block + _hands.Target.Normal).ToVector3Int();
            var looked = Forward;
            yield return "mouse right";
            yield return "frames 8";
            // The torch is thin: aimed at its middle rather than at the ground it stands on.
            yield return AimAt(torch + new Vector3(0.5f, 0.3f, 0.5f));
            yield return "frames 2";
            yield return "key 5";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            yield return Look();
            AfterRelight = Shown;

            // Behind: a washer, its tank filled from the water barrel, opened with the shovel in hand.
            yield return AimAt(Eye + looked);
            yield return "mouse move 0 40";
            yield return "mouse move 1500 0";
            yield return "key 9";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            yield return "key 8";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            yield return "key 1";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            TankWater = _inventory.OpenContainerWater;
            yield return "key E";
            yield return "frames 3";

            // Beside: a build site of scaffolding, the well chosen (the stone loads), the beams fed with the place button.
            yield return "mouse move -750 0";
            foreach (var step in Take("Scaffolding")) yield return step;
            yield return "key 2";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            yield return "key 1";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            yield return "click Item Well";
            yield return "frames 3";
            yield return "key Escape";
            yield return "frames 3";
            foreach (var step in Take("Beam")) yield return step;
            yield return "key 0";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            yield return Look();
            AfterFeeding = Shown;

            // At the feet: a hole dug, water poured in twice, and a barrel of it scooped.
            yield return "mouse move 0 -300";
            yield return "frames 2";
            yield return "mouse left";
            yield return "frames 8";
            yield return "key 8";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 15";
            yield return "mouse right";
            yield return "frames 15";
            yield return "key 7";
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 8";
            Barrels = Count(ItemId.Barrel);
            WaterBarrels = Count(ItemId.WaterBarrel);

            // Jump, fly (a double jump), rise and sink, and the other view.
            StoodAt = At.y;
            yield return "key Space";
            yield return "frames 6";
            JumpedTo = At.y;
            yield return "frames 60";
            yield return "key Space";
            yield return "frames 3";
            yield return "key Space";
            yield return "frames 3";
            yield return "hold Space 30";
            Flying = _hands.GetComponent<PlayerMotor>().IsFlying;
            RoseTo = At.y;
            yield return "hold C 30";
            SankTo = At.y;
            var camera = Object.FindAnyObjectByType<PlayerCamera>();
            ViewBefore = camera.View;
            yield return "key F5";
            ViewAfter = camera.View;
            yield return "quit";
        }


    }
}
