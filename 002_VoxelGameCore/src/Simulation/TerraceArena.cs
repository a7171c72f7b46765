using System;
using VoxelGame.Core.Mathematics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// A walled test basin: a reservoir held back by a dam, with terraces on the other side of it.
/// Used to test water flow.
/// </summary>
public static class TerraceArena
{
    /// <summary>Extent of the arena along X.</summary>
    public const int Long = 192;

    /// <summary>Extent of the arena along Z.</summary>
    public const int Wide = 192;

    /// <summary>Water blocks poured behind the dam.</summary>
    public const int ReservoirBlocks = (Dam - 1) * (Wide - 2) * WaterDepth;

    /// <summary>Depth of the basin below the floor height.</summary>
    private const int UnderBed = 6;

    /// <summary>Column of the dam.</summary>
    private const int Dam = 48;

    /// <summary>Height of the dam above the floor.</summary>
    private const int DamHeight = 14;

    /// <summary>Depth of the reservoir.</summary>
    private const int WaterDepth = 12;

    /// <summary>
    /// The terrace layout along X, beyond the dam at column 48. Each step is 24 columns wide, and
    /// there are at most 5 steps. A sill comes every 48 columns, with a gap 12 columns wide at Z 24
    /// or Z 156.
    /// </summary>
    private const int StepWidth = 24;
    private const int Steps = 5;
    private const int SpanWidth = 48;
    private const int Span = 12;
    private const int Lane0Low = 24;
    private const int Lane1High = 156;

    /// <summary>Terrain world configuration for the arena.</summary>
    public static TerrainSettings World(int seed = 12345) =>
        TerrainSettings.Flat(FlatSurface, seed, 0, 64);

    /// <summary>Surface height of the flat terrain.</summary>
    public const int FlatSurface = 20;

    /// <summary>Builds the arena at <paramref name="corner"/> and returns its floor height.</summary>
    /// <remarks>
    /// If <paramref name="soaks"/>, every other terrace step is dirt instead of stone.
    /// </remarks>
    public static int Build(GameWorld world, BlockPos corner, bool soaks)
    {
        // Example for ReservoirBlocks: 47 columns times 190 rows times a depth of 12 gives 107,160
        // water blocks.
        if (world is null) throw new ArgumentNullException(nameof(world));

        // The terrain surface is sampled every 4 blocks.
        var highest = int.MinValue;
        for (var dz = 0; dz < Long; dz += 4)
            for (var dx = 0; dx < Wide; dx += 4)
                highest = Math.Max(highest, world.Generator.GetSurfaceHeight(corner.X + dx, corner.Z + dz));
        // The floor lies just above the highest sampled terrain, within the world's height limits.
        var botton = Math.Max(world.Heights.MinY + 8,
                              Math.Min(world.Heights.MaxY - 40, highest + 1));

        // Clear the whole arena.
        Fill(world, corner, 0, 191, botton - 6, botton + FlatSurface + 6, 0, 191, BlockId.Air);

        // Stone plate below the basin.
        Fill(world, corner, 0, Long - 1, botton - 7, botton - 7, 0, Wide - 1, BlockId.Stone);

        // Outer walls.
        Fill(world, corner, 0, Long - 1, botton - UnderBed, botton + DamHeight, 0, 0, BlockId.Stone);
        // The walls run from 6 below the floor to 14 above it and sit on the stone plate 7 below.
        Fill(world, corner, 0, Long - 1, botton - UnderBed, botton + DamHeight, Wide - 1, Wide - 1, BlockId.Stone);
        Fill(world, corner, 0, 0, botton - UnderBed, botton + DamHeight, 0, Wide - 1, BlockId.Stone);
        Fill(world, corner, Long - 1, Long - 1, botton - UnderBed, botton + DamHeight, 0, Wide - 1, BlockId.Stone);

        // The terraces: each column of the floor gets the height of its step, one block lower per step
        // beyond the dam. If <paramref name="soaks"/>, every other step is dirt.
        for (var x = 1; x < Long - 1; x++)
        {
            // Columns up to 72 give step 0, because negative quotients truncate toward zero and
            // are clamped to 0. Columns 73 to 96 give step 1, and columns from 169 on stay at step
            // 5.
            var step = Math.Max(0, Math.Min(Steps, (x - Dam - 1) / StepWidth));
            var under = soaks && step % 2 == 1 ? BlockId.Dirt : BlockId.Stone;
            // The top of the column is one below the floor, lowered by one block per step. At step
            // 5 the column is a single block at the basin bottom.
            Fill(world, corner, x, x, botton - UnderBed, botton - 1 - step, 1, Wide - 2, under);

            // True at columns 72, 120 and 168.
            if (x > Dam + 1 && (x - Dam - 1) % SpanWidth == StepWidth - 1)
            {
                // A one block high sill across the basin.
                Fill(world, corner, x, x, botton - step, botton - step, 1, Wide - 2, BlockId.Stone);
                // Its gap alternates between the two lanes, so that the water has to flow back and forth.
                var lane = (x - Dam - 1) / SpanWidth % 2 == 0 ? Lane0Low : Lane1High;
                // At columns 72 and 168 the gap is at Z 24 to 35. At column 120 it is at Z 156 to
                // 167.
                Fill(world, corner, x, x, botton - step, botton - step, lane, lane + Span - 1, BlockId.Air);
            }
        }

        // The dam.
        Fill(world, corner, Dam, Dam, botton, botton + DamHeight - 1, 1, Wide - 2, BlockId.Stone);

        // The reservoir behind the dam.
        Fill(world, corner, 1, Dam - 1, botton, botton + WaterDepth - 1, 1, Wide - 2,
             BlockId.Water, BlockShapes.FullWater);
        // Water is filled last, after the walls and the dam close the basin. The dam is 14 high
        // and the water 12 deep.
        return botton;
    }

    /// <summary>Opens a gap in the dam, so that the reservoir floods the terraces.</summary>
    public static void Breach(GameWorld world, BlockPos corner, int floor) =>
        Fill(world, corner, Dam, Dam, floor, floor + DamHeight - 1, 88, 103, BlockId.Air);

    /// <summary>
    /// Sums the water units on the terrace side of the dam.
    /// </summary>
    public static long UnitsBelowTheDam(GameWorld world, BlockPos corner, int floor)
    {
        // Covers columns 49 to 190 and the height of the walls, so the dam and the walls are not
        // counted. Partial water blocks count by their units, not as whole blocks.
        var total = 0L;
        for (var y = floor - UnderBed; y <= floor + DamHeight; y++)
            for (var z = 1; z < Wide - 1; z++)
                for (var x = Dam + 1; x < Long - 1; x++)
                {
                    var position = new BlockPos(corner.X + x, y, corner.Z + z);
                    if (world.GetBlock(position) == BlockId.Water)
                        total += BlockShapes.WaterUnits(world.GetState(position));
                }
        return total;
    }

    private static void Fill(GameWorld world, BlockPos corner, int x0, int x1, int y0, int y1, int z0, int z1,
                             BlockId block, byte state = 0)
    {
        // Bounds are inclusive at both ends and nothing is filled when an upper bound is below its
        // lower bound. X and Z are offsets from the corner, while Y is absolute.
        for (var y = y0; y <= y1; y++)
            for (var z = z0; z <= z1; z++)
                for (var x = x0; x <= x1; x++)
                    world.SetBlock(new BlockPos(corner.X + x, y, corner.Z + z), block, state);
    }
}
