using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// Places deposits one per kind per grid cell, derived from the seed. Results are cached per
    /// kind.
    /// </summary>
    internal sealed class DepositGenerator
    {
        /// <summary>
        /// This also serves as the shift for a large deposit's z draw, so changing it moves every
        /// large deposit.
        /// </summary>
        public const int Candidates = 24;
        /// <summary>
        /// When the cache is full it is emptied whole. Placement is deterministic, so a dropped
        /// cell is rebuilt the same way.
        /// </summary>
        private const int CacheLimit = 4096;

        /// <summary>
        /// Share of small deposits that sit just under their rock's top rather
        /// than buried, where they are only found by digging.
        /// </summary>
        public const double ShallowShare = 0.5;

        /// <summary>A buried small deposit sits at least this far below its rock's top.</summary>
        private const int DeepBelowRock = 12;
        /// <summary>
        /// This also serves as the least sediment depth a coal basin needs.
        /// </summary>
        private const int DeepestBelowSea = 60;
        private readonly TerrainGenerator _terrain;
        private readonly Geology _geology;
        private readonly int _seed;
        private readonly int _seaLevel;
        private readonly double _density;
        private readonly Dictionary<long, Deposit>[] _cells = new Dictionary<long, Deposit>[Kinds.Length];

        public DepositGenerator(TerrainGenerator terrain, TerrainSettings settings, Geology geology)
        {
            _terrain = terrain;
            _geology = geology;
            _seed = settings.Seed;
            _seaLevel = settings.HasSea ? settings.SeaLevel : 0;
            // Without geology the density is 0, so Apply, Fill and Near return at once.
            _density = geology != null ? settings.OreDensity : 0;
            for (int i = 0; i < Kinds.Length; i++) _cells[i] = new Dictionary<long, Deposit>();
        }

        public bool HasDeposits => _density > 0;

        /// <summary>The deposit of this kind covering a column, or null.</summary>
        public Deposit DepositAt(int kind, int x, int z)
            => DepositOf(kind, VoxelMath.FloorDiv(x, Kinds[kind].Spacing), VoxelMath.FloorDiv(z, Kinds[kind].Spacing));

        /// <summary>
        /// The block to put at a cell, given what generation put there. The first
        /// deposit that changes it wins.
        /// </summary>
        public BlockId Apply(int x, int y, int z, TerrainColumn column, BlockId generated)
        {
            if (!HasDeposits) return generated;
            // Kinds order sets precedence: large before small, then coal, iron, copper.
            for (int kind = 0; kind < Kinds.Length; kind++)
            {
                var deposit = DepositAt(kind, x, z);
                if (deposit == null) continue;
                var block = deposit.Replace(x, y, z, column, generated);
                if (block != generated) return block;
            }
            return generated;
        }

        /// <summary>
        /// Fills a generated chunk. Fields change a known band of heights at a
        /// known column, so a column no body reaches is never touched and the
        /// scan does not walk the full chunk height.
        /// </summary>
        public void Fill(ChunkData chunk, TerrainColumn[] columns)
        {
            if (!HasDeposits) return;
            var origin = VoxelMath.ChunkOrigin(chunk.Coordinate);
            var reached = new Deposit[Kinds.Length];
            bool any = false;
            // Each Spacing is a multiple of 16, so a chunk whose origin lies on a 16 boundary sits
            // within one cell per kind.
            for (int kind = 0; kind < Kinds.Length; kind++)
            {
                var deposit = DepositAt(kind, origin.X, origin.Z);
                if (deposit != null && Meets(deposit, origin))
                {
                    reached[kind] = deposit; any = true;
                }
            }
            if (!any) return;

            var heights = chunk.Heights;
            for (int lz = 0; lz < 16; lz++)
            for (int lx = 0; lx < 16; lx++)
            {
                int x = origin.X + lx, z = origin.Z + lz;
                var column = columns[lx + lz * 16];

                int low = int.MaxValue, high = int.MinValue;
                foreach (var deposit in reached)
                {
                    if (deposit == null) continue;
                    deposit.Range(x, z, column, out int a, out int b);
                    low = Math.Min(low, a);
                    high = Math.Max(high, b);
                }
                // The band is kept off the chunk's lowest and highest layers and never goes above
                // the surface.
                low = Math.Max(low, heights.MinY + 1);
                high = Math.Min(high, Math.Min(column.Surface, heights.MaxY - 1));
                for (int y = low; y <= high; y++)
                {
                    var block = chunk.GetBlock(lx, y, lz);
                    // This uses the same first-wins order as Apply.
                    foreach (var deposit in reached)
                    {
                        if (deposit == null) continue;
                        var set = deposit.Replace(x, y, z, column, block);
                        if (set != block) { chunk.SetBlock(lx, y, lz, set); break; }
                    }
                }
            }
        }

        /// <summary>
        /// Deposits whose cells lie within a reach of a column, for a probe to ask
        /// which body its reading points at.
        /// </summary>
        public List<Deposit> Near(int x, int z, int reach, DepositShape? shape = null)
        {
            var result = new List<Deposit>();
            if (!HasDeposits) return result;
            for (int kind = 0; kind < Kinds.Length; kind++)
            {
                // Every placed deposit in the cells overlapping the square is returned. Whether
                // its cells are actually in reach is left to the caller.
                if (shape != null && Kinds[kind].Shape != shape.Value) continue;
                int spacing = Kinds[kind].Spacing;
                int cellX0 = VoxelMath.FloorDiv(x - reach, spacing), cellX1 = VoxelMath.FloorDiv(x + reach, spacing);
                int cellZ0 = VoxelMath.FloorDiv(z - reach, spacing), cellZ1 = VoxelMath.FloorDiv(z + reach, spacing);
                for (int cellZ = cellZ0; cellZ <= cellZ1; cellZ++)
                for (int cellX = cellX0; cellX <= cellX1; cellX++)
                {
                    var deposit = DepositOf(kind, cellX, cellZ);
                    if (deposit != null) result.Add(deposit);
                }
            }
            return result;
        }

        private static bool Meets(Deposit deposit, BlockPos origin)
        {
            // A bounding box with an 8-block margin. The chunk covers origin to origin + 15.
            int reach = deposit.Radius + 8;
            return origin.X + 16 > deposit.X - reach && origin.X < deposit.X + reach
                && origin.Z + 16 > deposit.Z - reach && origin.Z < deposit.Z + reach;
        }

        /// <summary>
        /// Order matters: it sets precedence and serves as the index for _cells and for DepositAt's
        /// kind. Distinct salts give each kind its own draws in the same cell.
        /// </summary>
        internal static readonly OreDeposit[] Kinds =
        {
            // Large deposits: a coal basin, an iron bed and a copper district.
            new OreDeposit(DepositShape.CoalBasin, BlockId.CoalSeam, BlockId.CoalSeam, "coal", 1536, 300, 600, 13880580383587696641UL, 0, 0),
            new OreDeposit(DepositShape.IronBed, BlockId.HematiteVein, BlockId.Gossan, "iron", 1536, 200, 400, 1877929370199261186UL, 0, 0),
            new OreDeposit(DepositShape.CopperDistrict, BlockId.MalachiteVein, BlockId.MalachiteBloom, "copper", 2560, 100, 300, 13887943263203098627UL, 0, 0),

            // The small tier: at most one body per cell.
            new OreDeposit(DepositShape.SmallCoal, BlockId.CoalSeam, BlockId.CoalSeam, "coal_small", 16 * 13, 0, 32, 6632130993442521092UL, 20, 60),
            new OreDeposit(DepositShape.SmallIron, BlockId.HematiteVein, BlockId.Gossan, "iron_small", 16 * 13, 0, 32, 5904252255745343493UL, 15, 40),
            new OreDeposit(DepositShape.SmallCopper, BlockId.MalachiteVein, BlockId.MalachiteBloom, "copper_small", 16 * 18, 0, 32, 6632603920881418246UL, 10, 25),
        };

        private Deposit DepositOf(int kind, int cellX, int cellZ)
        {
            // The (uint) keeps a negative cellZ from sign-extending over cellX.
            long key = ((long)cellX << 32) | (uint)cellZ;
            var cache = _cells[kind];
            // Lookup and insert are locked separately, so two threads may both place one cell.
            // Both get the same result, and null (an empty cell) is cached too.
            lock (cache) if (cache.TryGetValue(key, out var cached)) return cached;

            var placed = Place(kind, cellX, cellZ);
            lock (cache)
            {
                if (cache.Count >= CacheLimit) cache.Clear();
                cache[key] = placed;
            }
            return placed;
        }

        private Deposit Place(int kind, int cellX, int cellZ)
        {
            var type = Kinds[kind];
            ulong salt = DeterministicRandom.Mix((ulong)(uint)_seed * 11400714819323198485UL
                ^ (uint)cellX * 14029467366897019727UL
                ^ (uint)cellZ * 1609587929392839161UL ^ type.Salt);
            // With density 1 or more, every cell is kept.
            if (_density < 1 && DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(salt ^ 25214903917UL)) >= _density) return null;
            if (type.IsSmall) return PlaceSmall(type, salt, cellX, cellZ);

            // Keep the whole footprint inside its cell.
            int reach = type.MaxSize / 2 + 16;
            // For coal, reach 316 leaves a margin of 904. For copper, reach 166 leaves 2228. The
            // margin must stay positive.
            int margin = type.Spacing - 2 * reach;
            for (int i = 0; i < Candidates; i++)
            {
                ulong bits = DeterministicRandom.Mix(salt + (ulong)(i + 1) * 15485907386658061715UL);
                int x = cellX * type.Spacing + reach + (int)(bits % (ulong)margin);
                int z = cellZ * type.Spacing + reach + (int)((bits >> Candidates) % (ulong)margin);
                // A cheap rough height check runs before the full column is built.
                if (type.Shape == DepositShape.CopperDistrict && _terrain.RoughSurface(x, z) - _seaLevel < 35) continue;

                var column = _terrain.ColumnAt(x, z);
                if (Suits(type.Shape, column))
                {
                    return new Deposit(type, x, z, column.StoneTop, DeterministicRandom.Mix(bits ^ 11936045730261627120UL));
                }
            }
            return null;
        }

        /// <summary>
        /// A small deposit is a candidate cell rather than a field, so nothing
        /// else has to know where it is: it is re-derived from the world seed.
        /// Up to <see cref="Candidates"/> sites are tried in turn.
        /// </summary>
        private Deposit PlaceSmall(OreDeposit type, ulong cell, int cellX, int cellZ)
        {
            bool shallow = DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(cell ^ 6489968541522264065UL)) < ShallowShare;

            // Two blocks beyond a body's reach, so it stays inside its cell.
            int edge = Deposit.SmallReach + 2;
            int margin = type.Spacing - 2 * edge;
            for (int attempt = 0; attempt < Candidates; attempt++)
            {
                ulong bits = DeterministicRandom.Mix(cell + (ulong)(attempt + 1) * 15485907386658061715UL);
                int x = cellX * type.Spacing + edge + (int)(bits % (ulong)margin);
                int z = cellZ * type.Spacing + edge + (int)((bits >> 24) % (ulong)margin);

                // Skip sites below sea level.
                if (_terrain.RoughSurface(x, z) - _seaLevel < 1) continue;
                var column = _terrain.ColumnAt(x, z);
                if (!SmallSite(type.Shape, column, shallow, bits, out int bodyTop, out int lowest, out bool vein)) continue;
                return new Deposit(type, x, z, column.StoneTop, DeterministicRandom.Mix(bits ^ 11936045730261627120UL),
                    bodyTop, lowest, shallow, vein);
            }
            return null;
        }

        /// <summary>
        /// Where this body sits: the top of its host bed, and how far the bed runs
        /// below it.
        /// </summary>
        private bool SmallSite(DepositShape shape, TerrainColumn column, bool shallow, ulong bits,
            out int bodyTop, out int lowest, out bool vein)
        {
            bodyTop = lowest = 0;
            vein = false;
            // Water, a missing basement, low ground and non-land biomes all rule a site out.
            if (column.IsUnderWater || column.BasementTop == int.MinValue || column.Surface - _seaLevel < 1 || !IsLandBiome(column.Biome)) return false;

            if (shallow)
            {
                // Coal only outcrops where the bed is tilted, so a body of it goes on
                // a slope.
                if (shape == DepositShape.SmallCoal && column.Slope < 1) return false;

                // Search down from the rock's top for a host bed.
                for (int y = column.StoneTop; y >= column.StoneTop - Deposit.ShallowDepth; y--)
                {
                    if (!HostAt(shape, column, y, out int low, out int high, out vein)) continue;
                    // Capped so the body never starts above the rock top. lowest is the bed's
                    // bottom relative to bodyTop, never above 0.
                    bodyTop = Math.Min(high, column.StoneTop);
                    lowest = low - bodyTop;
                    return true;
                }
                return false;
            }

            int rockTop = column.StoneTop;

            // Between a floor near the bottom of the world and DeepBelowRock under
            // the rock's top.
            int bound = rockTop - DeepBelowRock;
            int deepest = Math.Max(_seaLevel - DeepestBelowSea, _terrain.Heights.MinY + 16);
            // If the floor is not at least 8 below bound, it drops to 30 below. For example, bound
            // 40 with floor 45 becomes floor 10.
            if (deepest > bound - 8) deepest = bound - 30;

            // A start height drawn evenly from the floor to bound.
            int centre = deepest + (int)(DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits ^ 16062369545993584647UL)) * (bound - deepest + 1));

            // Down toward the deepest band, then up from the centre.
            for (int direction = 0; direction < 2; direction++)
            {
                // The whole run below centre is searched before anything above it.
                int y = direction == 0 ? centre : centre + 1;
                while (direction == 0 ? y >= deepest : y <= bound)
                {
                    if (HostAt(shape, column, y, out int low, out int high, out vein))
                    {
                        // A bed reaching higher still leaves the body at least DeepBelowRock under
                        // the rock top.
                        bodyTop = Math.Min(high, bound);
                        lowest = low - bodyTop;
                        return true;
                    }
                    y += direction == 0 ? -1 : 1;
                }
            }
            return false;
        }

        private bool HostAt(DepositShape shape, TerrainColumn column, int y, out int bottom, out int top, out bool vein)
        {
            BlockId rock;
            if (y <= column.BasementTop)
            {
                // Below the basement there are no beds, so the granite is given one
                // reaching 16 blocks down.
                rock = BlockId.Stone;
                top = column.BasementTop;
                // The 16-block depth also limits how far a granite body may run down.
                bottom = y - 16;
            }
            else
            {
                int depth = column.BasementTop + 1;
                // BedAt works in heights above the basement, and the result is shifted back to
                // world heights.
                rock = _geology.BedAt(y - depth, out int low, out int high);
                bottom = low + depth;
                top = high + depth;
            }

            // Bodies in granite are veins.
            vein = rock == BlockId.Stone;
            return Deposit.Hosts(shape, rock);
        }

        private bool Suits(DepositShape shape, TerrainColumn column)
        {
            // A missing basement is marked by int.MinValue.
            if (column.IsUnderWater || column.BasementTop == int.MinValue) return false;
            int above = column.Surface - _seaLevel;
            int toBasement = column.StoneTop - column.BasementTop;
            return shape switch
            {
                // Low, gentle lowland ground over deep sediment.
                DepositShape.CoalBasin => above >= 2 && above <= 45 && column.Slope <= 2
                    && toBasement >= DeepestBelowSea && IsLowlandBiome(column.Biome),
                DepositShape.IronBed => above >= 5 && above <= 120
                    && toBasement >= 30 && IsLandBiome(column.Biome),
                _ => above >= 45 && toBasement <= 10,
            };
        }

        private static bool IsLowlandBiome(Biome biome) => biome == Biome.Meadow || biome == Biome.MixedForest || biome == Biome.DeciduousForest
            || biome == Biome.ConiferousForest || biome == Biome.Floodplain || biome == Biome.Wetland;

        private static bool IsLandBiome(Biome biome)
            => biome != Biome.Ocean && biome != Biome.Beach && biome != Biome.Cliff && biome != Biome.River && biome != Biome.Lake && biome != Biome.Snow;
    }
}
