/*
 * Tests machines, shafts and post tubes placed by a sandbox player in a flat world, judged by the
 * events the client would receive. xUnit builds a new instance for each test, so each test starts
 * with a fresh simulation and player. Place takes an item into a hotbar slot, selects that slot,
 * places the item against a face and then ticks. Fire fills an engine with water and coal. The
 * assertions read only drained events: machine activity flags, turning networks and capsules.
 */
using System.Collections.Generic;
using System.Linq;
using VoxelGame.Core.Items;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using Xunit;

namespace VoxelGame.Tests.Core;

/// <summary>What the client's moving parts and capsules run on: machines, shafts and tubes set down by a sandbox player.</summary>
public class MachinePartsTests
{
    private readonly GameSimulation sim = new(TerrainSettings.Flat(16));
    private readonly PlayerEntity player;
    private readonly int y;
    /// <summary>
    /// The hotbar slot used last; Place moves it on before each placement.
    /// </summary>
    private int slot;

    public MachinePartsTests()
    {
        player = sim.AddPlayer(0, 0, "Ann", GameMode.Sandbox);
        // The standing height at (0, 0), the first cell above the flat ground, where the tests set
        // their machines.
        y = sim.World.GetStandingHeight(0, 0);
    }

    private void Place(ItemId item, BlockPos on, BlockPos face, float yaw = 0)
    {
        // Cycles the slot through 1 to 9: 0 gives 1, 9 gives 1 again.
        slot = slot % 9 + 1;
        sim.Submit(player.Id, new TakeItemCommand(item, slot, 1));
        sim.Submit(player.Id, new SelectSlotCommand(slot));
        sim.Submit(player.Id, new PlaceBlockCommand(on, face, yaw));
        // Ten ticks let the submitted commands be carried out before the next placement.
        for (int i = 0; i < 10; i++) sim.Tick();
    }

    private void Fire(BlockPos engine)
    {
        Assert.True(sim.TryGetContainer(engine, out var fuel));
        sim.TryGetMachine(engine, out var process);
        // 1000 water and ten coal in the machine type's fuel slot.
        process.AddWater(1000);
        fuel.SetSlot(process.Type.FuelSlot, new ItemStack(ItemId.Coal, 10));
    }

    [Fact]
    public void AFiredEngineTurnsItsShaftAndTellsBothItAndTheMachineItDrivesAsDriven()
    {
        // The engine's flywheel faces west, onto three shafts; the washer, turned round, takes them on its drive.
        var engine = new BlockPos(3, y, 3);
        var washer = new BlockPos(-3, y, 3);
        // Placed against the Up face of the ground cell, so the engine stands in the engine cell.
        Place(ItemId.SteamEngine, engine + BlockPos.Down, BlockPos.Up);
        Place(ItemId.IronShaft, new BlockPos(2, y, 3), BlockPos.West);
        Place(ItemId.IronShaft, new BlockPos(1, y, 3), BlockPos.West);
        Place(ItemId.IronShaft, new BlockPos(0, y, 3), BlockPos.West);
        // A yaw of 180 turns the washer round to face the shafts.
        Place(ItemId.Washer, washer + BlockPos.Down, BlockPos.Up, 180);
        Assert.Equal(BlockId.Washer, sim.World.GetBlock(washer));
        var events = new List<IGameEvent>();
        Assert.True(sim.TryGetContainer(washer, out _));
        Fire(engine);
        // Sixty ticks to fire the engine and turn the shaft; the events are read only after that.
        for (int t = 0; t < 60; t++) sim.Tick();
        sim.DrainEvents(events);

        // Collects every cell whose activity changes include the Driven flag.
        var driven = events.OfType<MachineActivityEvent>().SelectMany(e => e.Changes)
            .Where(c => (c.Activity & MachineActivity.Driven) != 0).Select(c => c.Position).ToList();
        Assert.Contains(washer, driven);
        Assert.Contains(engine, driven);
        Assert.Contains(events.OfType<MechanicalTurningEvent>().SelectMany(e => e.Networks), n => n.Turning > 0);
    }

    [Fact]
    public void ADispatchStationOnTheEnginesShaftSendsACapsuleDownItsTubeFromTheChestBehindIt()
    {
        // The station, turned, takes its drive on the east, its source on the north and sends south; what stands
        // before its ports is set down first, as their cells are kept open once it stands.
        var station = new BlockPos(-2, y, 2);
        var engine = new BlockPos(2, y, 2);
        Place(ItemId.Chest, station + BlockPos.North + BlockPos.Down, BlockPos.Up);
        Place(ItemId.PostTube, station + BlockPos.South + BlockPos.Down, BlockPos.Up);
        Place(ItemId.PostTube, station + BlockPos.South * 2 + BlockPos.Down, BlockPos.Up);
        Place(ItemId.Chest, station + BlockPos.South * 3 + BlockPos.Down, BlockPos.Up);
        Place(ItemId.DispatchStation, station + BlockPos.Down, BlockPos.Up, 90);
        Place(ItemId.IronShaft, station, BlockPos.East);
        Place(ItemId.IronShaft, station + BlockPos.East, BlockPos.East);
        Place(ItemId.SteamEngine, engine + BlockPos.Down, BlockPos.Up);
        Assert.True(sim.TryGetContainer(station + BlockPos.North, out var source));
        // Five stone in the chest on the station's source side for it to send.
        source.Add(ItemId.Stone, 5);
        sim.TryGetContainer(station, out _);
        Fire(engine);
        var events = new List<IGameEvent>();
        for (int t = 0; t < 40; t++) sim.Tick();
        sim.DrainEvents(events);

        // A capsule from this station must carry stone and be moving.
        Assert.Contains(events.OfType<CapsulesEvent>().SelectMany(e => e.Capsules), c => c.Station == station && c.Item == ItemId.Stone && c.Speed > 0);
    }
}
