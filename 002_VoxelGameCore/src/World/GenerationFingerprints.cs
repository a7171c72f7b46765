using System;
using System.Collections.Generic;
using System.Linq;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// Fingerprints of world generation for pinned seeds, so that any change to what the generator makes shows up.
    /// Pinned world: 12345.
    /// </summary>
    public static class GenerationFingerprints
    {
        /// <summary>Reach of the canonical ore sweep.</summary>
        public const int BigReach = 2000;

        /// <summary>Every fingerprint, labelled, for the guard rail.</summary>
        public static IReadOnlyList<(string Name, string Code)> All()
        {
            // Invariant culture keeps the strings the same on every machine. Under another culture
            // the noise value could print with a comma or a different minus sign.
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            return new List<(string, string)>
            {
                ("random", FirstRandomValue().ToString(invariant)),
                ("noise", NoiseSample().ToString("G17", invariant)),
                ("terrain", Terrain().ToString(invariant)),
                ("trees", TreesNearTheSpawn().ToString(invariant)),
                ("deposits", BigDeposits().ToString(invariant)),
                ("small deposits", SmallDeposits().ToString(invariant)),
                ("caves", Caves().ToString(invariant)),
                ("ores", Ores().ToString(invariant)),
                ("iron", Iron().ToString(invariant)),
                ("clay", Clay().ToString(invariant)),
                ("sea", Sea().ToString(invariant)),
                ("biomes", Biomes().ToString(invariant)),
                ("rocks", Rocks().ToString(invariant)),
                ("rivers", Rivers().ToString(invariant)),
                ("lowered lakes", LoweredLakes().ToString(invariant)),
                ("open mouths", OpenMouths().ToString(invariant)),
                ("dry dell", DryDell().ToString(invariant)),
            };
        }

        /// <summary>The first value of the seeded random stream. Must never change for seed 12345.</summary>
        public static ulong FirstRandomValue() => new DeterministicRandom(12345).NextULong();

        /// <summary>One sample of the noise that shapes everything else. Must never change for seed 12345.</summary>
        public static double NoiseSample() => new PerlinNoise(12345).Sample(12.34, -5.67);

        /// <summary>Surface heights over 512x512 blocks. Must never change for seed 12345.</summary>
        public static int Terrain()
        {
            var g = Default;
            // Each fingerprint folds values as code * 31 + value, starting at 17. The int
            // arithmetic wraps on overflow, and under checked arithmetic it would throw. The
            // folding order is part of the code, so reordering loops changes it even when the
            // world is unchanged.
            int code = 17;
            // 65 by 65 samples, every 8 blocks from -256 to 256 inclusive.
            for (int x = -256; x <= 256; x += 8)
                for (int z = -256; z <= 256; z += 8)
                    code = code * 31 + g.GetSurfaceHeight(x, z);
            return code;
        }

        /// <summary>Every trunk near the spawn, where it is and how tall it is. Must never change for seed 12345.</summary>
        public static int TreesNearTheSpawn()
        {
            var g = Default;
            int code = 17;
            foreach (BlockPos trunk in FindTrunks(g, -128, -128, 256))
            {
                // Counts the run of the same wood from the base upward. The base itself is that
                // wood, so height is at least 1.
                int height = 0;
                BlockId wood = g.GetBlock(trunk);
                while (g.GetBlock(trunk.X, trunk.Y + height, trunk.Z) == wood) height++;
                // Trunks arrive in FindTrunks order, with x outer and z inner.
                code = ((code * 31 + trunk.X) * 31 + trunk.Z) * 31 + trunk.Y * 16 + height;
                code = code * 31 + (byte)wood;
            }
            return code;
        }

        /// <summary>The big resources near the spawn, where they are and how far down they sit. Must never change for seed 12345.</summary>
        public static int BigDeposits()
        {
            int code = 17;
            // Deposits come as coal basins first, then iron beds, then copper districts.
            foreach (Deposit deposit in BigDepositsNear(Default, BigReach))
                code = (((((code * 31 + (byte)deposit.Kind.Shape) * 31 + deposit.X) * 31 + deposit.Z)
                    * 31 + deposit.Radius) * 31 + deposit.MinorRadius) * 31 + deposit.Top;
            return code;
        }

        /// <summary>The small deposits near the spawn and the ore they lay. Must never change for seed 12345.</summary>
        public static int SmallDeposits()
        {
            var settings = new TerrainSettings();
            var g = TerrainGenerator.Shared(settings);
            int code = 17;
            // The shape order is part of the code.
            foreach (DepositShape shape in new[] { DepositShape.SmallCoal, DepositShape.SmallIron, DepositShape.SmallCopper })
                foreach (Deposit deposit in g.DepositsNear(0, 0, 1000, shape))
                    code = (((((code * 31 + (byte)shape) * 31 + deposit.X) * 31 + deposit.Z)
                        * 31 + deposit.BodyTop) * 31 + deposit.OreCount) * 31 + deposit.Radius
                        + (deposit.IsShallow ? 1000 : 0) + (deposit.IsVein ? BigReach : 0);
            // Adds the ore laid in the 8 by 8 chunks around chunk (0, 0).
            return code * 31 + OreFingerprint(settings, 0, 0,
                new[] { BlockId.CoalSeam, BlockId.HematiteVein, BlockId.Gossan, BlockId.MalachiteVein, BlockId.MalachiteBloom });
        }

        /// <summary>The cave plan near the spawn, where each entrance is, and the cavities it cuts. Must never change for seed 12345.</summary>
        public static int Caves()
        {
            var settings = new TerrainSettings();
            var g = TerrainGenerator.Shared(settings);
            var systems = g.CavesNear(0, 0, BigReach);
            int code = 17;
            foreach (CaveSystem system in systems)
            {
                code = (code * 31 + system.X) * 31 + system.Z;
                foreach ((int x, int z) in system.Entrances)
                    code = (code * 31 + x) * 31 + z;
            }
            // Throws if no cave system lies within BigReach. The cavity scan is centred on the
            // first system's chunk.
            ChunkPos origin = VoxelMath.BlockToChunk(systems[0].X, systems[0].Z);
            // 4 by 4 chunks, from two below the centre chunk to one above it on each axis.
            for (int cz = origin.Z - 2; cz < origin.Z + 2; cz++)
                for (int cx = origin.X - 2; cx < origin.X + 2; cx++)
                {
                    var chunk = new ChunkData(new ChunkPos(cx, cz), settings.Heights);
                    g.Fill(chunk);
                    for (int lz = 0; lz < 16; lz++)
                        for (int lx = 0; lx < 16; lx++)
                        {
                            int surface = g.ColumnAt(cx * 16 + lx, cz * 16 + lz).Surface;
                            // 71 heights, from 70 below the surface up to the surface. Only air
                            // and water are folded, so solid rock leaves no trace.
                            for (int y = surface - 70; y <= surface; y++)
                            {
                                BlockId block = chunk.GetBlock(lx, y, lz);
                                if (block == BlockId.Air || block == BlockId.Water)
                                    code = (((code * 31 + cx * 16 + lx) * 31 + cz * 16 + lz) * 31 + y) * 31 + (byte)block;
                            }
                        }
                }
            return code;
        }

        /// <summary>The ore the big coal and copper deposits lay into the chunks around them. Must never change for seed 12345.</summary>
        public static int Ores()
        {
            var settings = new TerrainSettings();
            var deposits = BigDepositsNear(TerrainGenerator.Shared(settings), BigReach).ToList();
            // First throws if there is no coal basin, or in the next line no copper district,
            // within BigReach.
            Deposit coalBasin = deposits.First(d => d.Kind.Shape == DepositShape.CoalBasin);
            Deposit copperDistrict = deposits.First(d => d.Kind.Shape == DepositShape.CopperDistrict);
            ChunkPos coalChunk = VoxelMath.BlockToChunk(coalBasin.X, coalBasin.Z);
            ChunkPos copperChunk = VoxelMath.BlockToChunk(copperDistrict.X, copperDistrict.Z);

            // The coal fingerprint is multiplied before the copper one is added, so swapping them
            // changes the code.
            return OreFingerprint(settings, coalChunk.X, coalChunk.Z, BlockId.CoalSeam) * 31
                 + OreFingerprint(settings, copperChunk.X, copperChunk.Z, BlockId.MalachiteVein, BlockId.MalachiteBloom);
        }

        /// <summary>The ore laid by the iron bed itself: hematite and the gossan over it. Must never change for seed 12345.</summary>
        public static int Iron()
        {
            var settings = new TerrainSettings();
            // Throws if no iron bed lies within BigReach.
            Deposit bed = TerrainGenerator.Shared(settings)
                .DepositsNear(0, 0, BigReach, DepositShape.IronBed).First();
            ChunkPos chunk = VoxelMath.BlockToChunk(bed.X, bed.Z);
            return OreFingerprint(settings, chunk.X, chunk.Z, BlockId.HematiteVein, BlockId.Gossan);
        }

        /// <summary>The clay laid around the first floodplain column. Must never change for seed 12345.</summary>
        public static int Clay()
        {
            var settings = new TerrainSettings();
            (int x, int z) = DefaultFloodplain();
            ChunkPos chunk = VoxelMath.BlockToChunk(x, z);
            return OreFingerprint(settings, chunk.X, chunk.Z, BlockId.Clay);
        }

        /// <summary>The water around the first shallow ocean column. Must never change for seed 12345.</summary>
        public static int Sea()
        {
            var settings = new TerrainSettings();
            (int x, int z) = FindColumn(TerrainGenerator.Shared(settings), column =>
                column.Biome == Biome.Ocean && column.Surface > -12);
            ChunkPos chunk = VoxelMath.BlockToChunk(x, z);
            return OreFingerprint(settings, chunk.X, chunk.Z, BlockId.Water);
        }

        /// <summary>The climate over a wide area. Must never change for seed 12345.</summary>
        public static int Biomes()
        {
            var g = Default;
            int code = 17;
            // 4 by 4 columns, 2048 blocks apart, from -4096 to 2048.
            for (int x = -4096; x < 4096; x += 2048)
                for (int z = -4096; z < 4096; z += 2048)
                {
                    var column = g.ColumnAt(x, z);
                    code = code * 31 + (byte)column.Biome;
                    // Temperature in hundredths, so 0.456 gives 46. Math.Round sends exact halves
                    // to the even neighbour.
                    code = code * 31 + (int)System.Math.Round(column.Temperature * 100);
                }
            return code;
        }

        /// <summary>The rock below the ground, at several depths. Must never change for seed 12345.</summary>
        public static int Rocks()
        {
            var g = Default;
            int code = 17;
            // 16 by 16 probes, 32 blocks apart, from -256 to 224.
            foreach (int probeX in new[] { -256, -224, -192, -160, -128, -96, -64, -32, 0, 32, 64, 96, 128, 160, 192, 224 })
                foreach (int probeZ in new[] { -256, -224, -192, -160, -128, -96, -64, -32, 0, 32, 64, 96, 128, 160, 192, 224 })
                {
                    TerrainColumn column = g.ColumnAt(probeX, probeZ);
                    code = code * 31 + column.BasementTop;
                    foreach (int below in new[] { 5, 20, 50, 90 })
                        code = code * 31 + (byte)g.GetBlock(probeX, column.StoneTop - below, probeZ);
                }
            return code;
        }

        /// <summary>The surface and water near the spawn, with the water's level and state. Must never change for seed 12345.</summary>
        public static int Rivers() => WaterColumns(Default, -256, -256, 512);

        /// <summary>The surface and water over a lake area, with the water's level and state. Must never change for seed 12345.</summary>
        public static int LoweredLakes() => WaterColumns(Default, 1822, 1622, 256);

        /// <summary>The surface and water over two areas of another seed. Must never change for seed 1891702056.</summary>
        public static int OpenMouths()
        {
            var g = TerrainGenerator.Shared(new TerrainSettings { Seed = 1891702056 });
            int code = WaterColumns(g, -178, 1027, 256);
            return code * 31 + WaterColumns(g, 558, 464, 256);
        }

        /// <summary>The surface and water over one area of seed 1. Must never change for seed 1.</summary>
        public static int DryDell()
        {
            var g = TerrainGenerator.Shared(new TerrainSettings { Seed = 1 });
            return WaterColumns(g, -1526, -1860, 128);
        }

        /// <summary>
        /// Folds the surface and water of every 4th column in a size by size square from the min
        /// corner. A size of 256 gives 64 by 64 columns.
        /// </summary>
        static int WaterColumns(TerrainGenerator generator, int minX, int minZ, int size)
        {
            int code = 17;
            for (int x = minX; x < minX + size; x += 4)
                for (int z = minZ; z < minZ + size; z += 4)
                {
                    TerrainColumn column = generator.ColumnAt(x, z);
                    // Level and state share one term: level 40 with state 3 gives 10243. A dry
                    // column folds -1000.
                    int water = column.IsUnderWater
                        ? column.WaterLevel * 256 + generator.GetState(x, column.WaterLevel, z)
                        : -1000;
                    code = ((code * 31 + column.Surface) * 31 + water);
                }
            return code;
        }

        static TerrainGenerator Default => TerrainGenerator.Shared(new TerrainSettings());

        static IEnumerable<Deposit> BigDepositsNear(TerrainGenerator generator, int reach)
            => new[] { DepositShape.CoalBasin, DepositShape.IronBed, DepositShape.CopperDistrict }
                .SelectMany(shape => generator.DepositsNear(0, 0, reach, shape));

        /// <summary>The first floodplain column of the default world.</summary>
        public static (int x, int z) DefaultFloodplain()
            => FindColumn(Default, column => column.Biome == Biome.Floodplain);

        /// <summary>The first spot, walking outward from the origin, where a column satisfies the test.</summary>
        public static (int x, int z) FindColumn(TerrainGenerator generator, Func<TerrainColumn, bool> where)
        {
            // The origin is tested on its own, and the rings start at 16.
            if (where(generator.ColumnAt(0, 0))) return (0, 0);
            // Rings are 16 blocks apart, out to 4096. Each side is walked in 16-block steps, so a
            // ring of radius r tests r / 2 spots.
            for (int ring = 16; ring <= 4096; ring += 16)
                for (int step = -ring; step < ring; step += 16)
                    foreach ((int x, int z) in new[] { (step, -ring), (ring, step), (-step, ring), (-ring, -step) })
                        if (where(generator.ColumnAt(x, z)))
                            return (x, z);
            throw new System.InvalidOperationException("No such column within 4 096 blocks.");
        }

        /// <summary>Every trunk in the given square, standing on the surface. Pass <paramref name="wood"/> to look only for one kind.</summary>
        public static List<BlockPos> FindTrunks(TerrainGenerator generator, int minX, int minZ, int size, BlockId? wood = null)
        {
            var trunks = new List<BlockPos>();
            for (int x = minX; x < minX + size; x++)
                for (int z = minZ; z < minZ + size; z++)
                {
                    // Only the block right above the surface is tested, so a trunk counts only
                    // where it stands on the surface.
                    int y = generator.GetSurfaceHeight(x, z) + 1;
                    BlockId block = generator.GetBlock(x, y, z);
                    if (wood.HasValue ? block == wood.Value : Trees.IsWood(block)) trunks.Add(new BlockPos(x, y, z));
                }
            return trunks;
        }

        /// <summary>
        /// Folds every block of the given kinds, with its position, over the whole height of the
        /// chunks around the centre chunk.
        /// </summary>
        static int OreFingerprint(TerrainSettings settings, int centreX, int centreZ, params BlockId[] ores)
        {
            var g = TerrainGenerator.Shared(settings);
            int code = 17;
            // 8 by 8 chunks, from four below the centre chunk to three above it on each axis.
            for (int cz = centreZ - 4; cz < centreZ + 4; cz++)
                for (int cx = centreX - 4; cx < centreX + 4; cx++)
                {
                    var chunk = new ChunkData(new ChunkPos(cx, cz), settings.Heights);
                    g.Fill(chunk);
                    // Height is the outer loop, then z, then x, and this nesting is part of the
                    // code. Chunks are taken as 16 blocks wide.
                    for (int y = settings.MinY; y < settings.MaxY; y++)
                        for (int lz = 0; lz < 16; lz++)
                            for (int lx = 0; lx < 16; lx++)
                            {
                                BlockId block = chunk.GetBlock(lx, y, lz);
                                if (System.Array.IndexOf(ores, block) >= 0)
                                    code = (((code * 31 + cx * 16 + lx) * 31 + cz * 16 + lz) * 31 + y) * 31 + (byte)block;
                            }
                }
            return code;
        }
    }
}
