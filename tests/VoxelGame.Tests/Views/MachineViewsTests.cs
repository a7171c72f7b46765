/*
 * Plays one scripted sandbox session and stores what the world's views hold at chosen moments in
 * public fields of the Session fixture; the facts then only compare those fields. The Session
 * constructor runs the whole script, so every field is filled before any fact runs. Steps is an
 * iterator, so the code between its yields runs only when the next step is pulled, after the
 * earlier commands have played, and it reads the live scene at that point. One fact does not use
 * the session and calls BuildModel.Fill directly with fixed arguments.
 */
using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;
using VoxelGame.Player;
using VoxelGame.World;
using VoxelGame.Tests.Player;
using Xunit;
using Object = UnityEngine.Object;

namespace VoxelGame.Tests.Views;

/// <summary>
/// One sandbox session played through the stand-in player: a steam engine set down with a shaft on its flywheel,
/// fed coal and water; scaffolding set down and a kiln chosen on it with stone in the backpack; then a hole dug under the feet,
/// water poured into it over the head and the hole roofed over. Between the steps the views' objects are read.
/// </summary>
[Collection(nameof(VoxelGame.Tests.Player.PlayerRunTests))]
public sealed class MachineViewsTests(MachineViewsTests.Session run) : IClassFixture<MachineViewsTests.Session>
{
    [Fact]
    public void TheEngineTurnsTheShaftOnItsFlywheelAndItsCrankGoesRound()
    {
        // Placing the engine must leave a shaft in the _shaft cell; if it does not, the readings
        // below refer to an empty cell.
        Assert.Equal(BlockId.Shaft, run.ShaftBlock);
        // Both counts fall back to zero when TryGetPart or TryGetBuild finds nothing, so this
        // fails unless both views built a mesh.
        Assert.True(run.ShaftVertices > 0 && run.EngineVertices > 0);
        // Turning is the out value of TryGetPart, read after the engine had 60 frames to run.
        Assert.True(run.Turning > 0);
        // The two readings are ten frames apart; when the object is missing, both are the default
        // quaternion, so a missing shaft fails here too.
        Assert.NotEqual(run.ShaftBefore, run.ShaftAfter);
        // The crank is group 1 of the engine's build, compared by local rotation so that only its
        // turn inside the engine counts.
        Assert.NotEqual(run.CrankBefore, run.CrankAfter);
    }

    [Fact]
    public void ScaffoldingWithTheKilnChosenShowsTheKilnsPlanWhileItIsBuilt()
    {
        Assert.Equal(BlockId.Kiln, run.SiteBlock);
        Assert.True(run.SitePlanShown);
    }

    [Fact]
    public void ABuildCutAtACellsTopIsClosedThereAndItsRealTopKeepsItsPort()
    {
        // The list is never cleared, so each Contains below passes if this call or any earlier
        // call added the cell.
        var fronts = new List<Vector3Int>();
        // The built half of a two-high well is closed on top, and the plan above it underneath.
        BuildModel.Fill(new Mesh(), BuildShape.Well, 0, 0f, 1f, 0, 1, 2, 8, false, fronts);
        Assert.Contains(new Vector3Int(0, 0, 0), fronts);
        // Same well cut again over 1..2, the upper half.
        BuildModel.Fill(new Mesh(), BuildShape.Well, 0, 1f, 2f, 0, 1, 2, 8, false, fronts);
        Assert.Contains(new Vector3Int(0, 1, 0), fronts);
        // The whole coke oven's top looks up into the sky over it, where its charging holes open.
        BuildModel.Fill(new Mesh(), BuildShape.CokeOven, 0, 0f, 2f, 0, 1, 2, 8, false, fronts, 3);
        Assert.Contains(new Vector3Int(0, 2, 0), fronts);
    }

    [Fact]
    public void UnderWaterTheFogClosesInAndUnderARoofTheEyesDarken()
    {
        Assert.True(run.Underwater);
        Assert.Equal(run.Sight, run.FogEnd);
        Assert.Equal(CameraClearFlags.SolidColor, run.Clear);
        Assert.True(run.DarknessInTheOpen < 0.2f && run.DarknessUnderTheRoof > 0.9f, $"{run.DarknessInTheOpen} → {run.DarknessUnderTheRoof}");
    }

    public sealed class Session : IDisposable
    {
        /// <summary>
        /// A new temporary directory per session is passed as --data, so each run starts from an
        /// empty save; Dispose deletes it recursively.
        /// </summary>
        private readonly string _data = Directory.CreateTempSubdirectory("vg-views2-").FullName;
        /// <summary>
        /// Collects everything the player prints; Steps scans it for the loading message.
        /// </summary>
        private readonly StringWriter _screen = new();

        /// <summary>
        /// Written by Steps while the constructor runs, then only read by the facts.
        /// </summary>
        public BlockId ShaftBlock, SiteBlock;
        public int ShaftVertices, EngineVertices, Turning;
        public Quaternion ShaftBefore, ShaftAfter, CrankBefore, CrankAfter;
        public bool SitePlanShown, Underwater;
        public float Sight, FogEnd, DarknessInTheOpen, DarknessUnderTheRoof;
        public CameraClearFlags Clear;

        public Session()
        {
            // Every script ends with "quit", so the flag is cleared before this run starts.
            UnityEngine.StandIn.QuitRequested = false;
            UnityPlayer.Player.Run(["--data", _data, "--resources", Script.RepositoryRoot()], new Script(Steps()), _screen);
        }

        public void Dispose() => Directory.Delete(_data, true);

        /// <summary>
        /// Opens the inventory, shift-clicks each picker item with two frames after each, then
        /// closes it. Take("Coal") gives "key E", "click shift Picker Coal", "frames 2", "key E",
        /// "frames 2".
        /// </summary>
        private static IEnumerable<string> Take(params string[] items)
            => ["key E", .. items.SelectMany(item => new[] { "click shift Picker " + item, "frames 2" }), "key E", "frames 2"];

        /// <summary>
        /// Runs when Steps reaches the call, so it sees the inventory left by the steps already
        /// played.
        /// </summary>
        private static string Hold(ItemId item)
        {
            var inventory = Object.FindAnyObjectByType<PlayerInventory>().Inventory;
            // Searches only slots 0..9; First throws InvalidOperationException if none holds the
            // item.
            int slot = Enumerable.Range(0, 10).First(s => inventory.GetSlot(s).Item == item);
            // Slot 0 maps to key 1 and slot 9 to key 0, because (9 + 1) % 10 is 0.
            return "key " + (slot + 1) % 10;
        }

        private BlockPos _engine, _shaft;

        private static Vector3 Eye => Object.FindAnyObjectByType<BlockInteractor>().transform.position
            + Vector3.up * Object.FindAnyObjectByType<PlayerMotor>().Settings.EyeHeight;

        private static Vector3 Forward => Object.FindAnyObjectByType<PlayerCamera>().transform.forward;

        /// <summary>The mouse move that turns the view onto <paramref name="point"/>.</summary>
        private static string AimAt(Vector3 point)
        {
            // Yaw is the signed difference between the two headings, computed with Atan2 on x and
            // z; DeltaAngle keeps it within -180..180 so the view turns the short way.
            Vector3 from = Forward, to = (point - Eye).normalized;
            float yaw = Mathf.DeltaAngle(Mathf.Atan2(from.x, from.z) * Mathf.Rad2Deg, Mathf.Atan2(to.x, to.z) * Mathf.Rad2Deg);
            // Pitch compares the arcsines of the two vectors' downward parts; both vectors are
            // unit length, so Asin is defined.
            float down = (Mathf.Asin(-to.y) - Mathf.Asin(-from.y)) * Mathf.Rad2Deg;
            // Both angles are divided by 0.12 and the vertical one is negated. Facing +z level
            // toward a level point due +x gives yaw 90 and down 0, so "mouse move 750 0".
            return FormattableString.Invariant($"mouse move {yaw / 0.12f:0.###} {-down / 0.12f:0.###}");
        }

        private IEnumerable<string> Steps()
        {
            yield return "click Single player";
            yield return "click New world";
            yield return "type World Name Machines";
            yield return "type Seed 42";
            yield return "click Sandbox";
            yield return "click Create world";
            // Up to 60 rounds of 60 frames plus a screen dump; it checks the whole output, so the
            // loop ends on the first dump that shows all 25 drawn.
            for (int i = 0; i < 60 && !_screen.ToString().Contains("25 of 25 drawn round the player"); i++)
            {
                yield return "frames 60";
                yield return "screen";
            }
            foreach (var step in Take("SteamEngine", "IronShaft", "Coal", "Scaffolding", "Stone", "WaterBarrel")) yield return step;
            // A stone, a shaft against its east face, and the engine east of it with its flywheel on the shaft.
            var world = Object.FindAnyObjectByType<VoxelWorld>();
            var hands = Object.FindAnyObjectByType<BlockInteractor>();
            // The stone goes down first so the shaft has a face to stand against.
            yield return AimAt(new Vector3(-29.5f, 14.9f, 8.5f));
            yield return Hold(ItemId.Stone);
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 10";
            yield return AimAt(new Vector3(-28.95f, 15.5f, 8.5f));
            yield return Hold(ItemId.IronShaft);
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 10";
            // The cell where the shaft should be; ShaftBlock checks it after the engine is placed.
            _shaft = new BlockPos(-29, 15, 8);
            yield return AimAt(new Vector3(-26.5f, 14.9f, 8.5f));
            yield return Hold(ItemId.SteamEngine);
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 20";
            _engine = new BlockPos(-27, 15, 8);
            // Read after the engine is placed, so it shows whether placing the engine left the
            // shaft in place.
            ShaftBlock = world.GetBlock(_shaft.ToVector3Int());
            yield return AimAt(new Vector3(_engine.X + 0.5f, _engine.Y + 0.5f, _engine.Z + 0.5f));
            yield return Hold(ItemId.Coal);
            yield return "frames 3";
            yield return "mouse ctrl+right";
            yield return "frames 10";
            yield return Hold(ItemId.WaterBarrel);
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 60";
            var parts = world.GetComponent<MechanicalPartsView>();
            var builds = world.GetComponent<BuildsView>();
            // The return value is ignored; shaft stays null when no part exists, so every later
            // use goes through ?.
            parts.TryGetPart(_shaft, out var shaft, out Turning);
            ShaftVertices = shaft?.GetComponent<MeshFilter>().sharedMesh?.vertexCount ?? 0;
            EngineVertices = builds.TryGetBuild(_engine, out var engine) ? engine.GetComponent<MeshFilter>().sharedMesh.vertexCount : 0;
            builds.TryGetGroup(_engine, 1, out var crank);
            // The Before readings come before the ten-frame wait and the After readings after it;
            // the facts need them to differ.
            ShaftBefore = shaft?.rotation ?? default;
            CrankBefore = crank?.localRotation ?? default;
            yield return "frames 10";
            ShaftAfter = shaft?.rotation ?? default;
            CrankAfter = crank?.localRotation ?? default;

            // A site: scaffolding set down beside, opened, and the kiln chosen on it.
            var stand = hands.transform.position;
            // Horizontal unit vector from the engine's centre toward the player. The aim point is
            // three units further out and slightly low, so the scaffolding lands away from the
            // engine.
            var away = new Vector3(stand.x - _engine.X - 0.5f, 0, stand.z - _engine.Z - 0.5f).normalized;
            yield return AimAt(stand + away * 3f + Vector3.down * 0.2f);
            yield return Hold(ItemId.Scaffolding);
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 10";
            // Read from the interactor's target right after placing, before the second right-click
            // opens the site.
            var site = hands.Target.Block;
            yield return "mouse right";
            yield return "frames 10";
            yield return "click Build Kiln/Item Kiln";
            yield return "frames 5";
            yield return "key E";
            yield return "frames 40";
            // The && means SitePlanShown is true only when the site exists and TryGetSite returned
            // a plan.
            SitePlanShown = world.GetComponent<ConstructionSitesView>().TryGetSite(site, out SiteBlock, out _, out var plan, out _) && plan != null;
            // Taken in the open, before any digging, as the baseline for the roof check.
            DarknessInTheOpen = Object.FindAnyObjectByType<CaveFog>().Darkness;
            // Down: dug under the feet, then water poured in over the head.
            yield return "mouse move 0 -750";
            // Three digs, 20 frames apart, with the view turned down.
            for (int i = 0; i < 3; i++)
            {
                yield return "mouse left";
                yield return "frames 20";
            }
            yield return Hold(ItemId.WaterBarrel);
            // Seventeen pours, 12 frames apart, to fill the hole over the player's head.
            for (int i = 0; i < 17; i++)
            {
                yield return "mouse right";
                yield return "frames 12";
            }
            // Looking round, level.
            yield return "mouse move 0 750";
            yield return "frames 40";
            // Read with the view level again, after 40 frames of settling.
            var water = Object.FindAnyObjectByType<UnderwaterView>();
            Underwater = water.IsUnderwater;
            Sight = water.Sight;
            FogEnd = RenderSettings.fogEndDistance;
            Clear = water.GetComponent<Camera>().clearFlags;
            // Up at the top of the hole's side, for a stone over the head.
            yield return "mouse move 0 458";
            yield return Hold(ItemId.Stone);
            yield return "frames 3";
            yield return "mouse right";
            yield return "frames 60";
            // Read 60 frames after the stone closes the hole over the player.
            DarknessUnderTheRoof = Object.FindAnyObjectByType<CaveFog>().Darkness;
            // Ends the run, so Player.Run can return and the constructor can finish.
            yield return "quit";
        }


    }
}
