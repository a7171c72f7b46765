/*
 * Checks that the water kernels attached by WaterKernelsHost step a flood to the very same state
 * as the managed loops. Flood builds each world from the same seed, pours water on the same nine
 * columns and ticks 120 times. The two models are then compared on volume, books, fingerprint and
 * every column's spans.
 */
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;
using VoxelGame.WaterKernels;
using Xunit;

namespace VoxelGame.Tests.Kernels;

public class WaterKernelsTests
{
    /// <summary>A world with a pile of water poured on the ground, stepped until it has spread.</summary>
    private static GameSimulation Flood(bool kernels)
    {
        var simulation = new GameSimulation(new TerrainSettings { Seed = 7 });
        // Attaching must succeed, or the kernel world would silently run the managed loops.
        if (kernels) Assert.True(WaterKernelsHost.AttachTo(simulation));
        for (int x = 0; x < 3; x++)
            for (int z = 0; z < 3; z++)
            {
                int ground = simulation.World.GetStandingHeight(x, z);
                // 8000 * 6 poured onto the standing cell of each column, x and z from 0 to 2.
                simulation.ColumnWater.Pour(new BlockPos(x, ground, z), 8000 * 6);
            }
        for (int tick = 0; tick < 120; tick++) simulation.Tick();
        return simulation;
    }

    [Fact]
    public void KernelsStepAFloodAsTheManagedLoopsDo()
    {
        var managed = Flood(kernels: false);
        var kernels = Flood(kernels: true);

        Assert.False(BurstColumnKernels.Compiled);
        var a = managed.ColumnWater.Model;
        var b = kernels.ColumnWater.Model;
        // Steps and links must be nonzero, so that the comparison covers water that actually
        // moved.
        Assert.True(a.Steps > 0);
        Assert.True(a.LinksStepped > 0);
        Assert.Equal(a.Volume(), b.Volume());
        Assert.Equal(a.Books(), b.Books());
        Assert.Equal(a.Fingerprint(), b.Fingerprint());
        var columns = a.Columns().ToDictionary(c => (c.X, c.Z));
        foreach (var column in b.Columns())
            Assert.Equal(columns[(column.X, column.Z)].Spans.Select(s => (s.Floor, s.V)), column.Spans.Select(s => (s.Floor, s.V)));
        // Equal counts mean the kernel world has no columns that the managed one lacks.
        Assert.Equal(columns.Count, b.Columns().Count());
    }
}
