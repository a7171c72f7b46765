using System;
using System.Collections.Generic;
using VoxelGame.Core.Mathematics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// Hollows caves out of a limestone bed: passages, chambers, sinkholes, shafts,
    /// fissures and the springs they carry.
    /// </summary>
    /// <remarks>
    /// Every system and fissure is formed from nothing but the world seed and its own cell
    /// coordinates, so a cave is reproducible from the seed alone and never shifts when
    /// chunks load in another order. Systems are cached, because every column of every
    /// chunk asks for them.
    /// </remarks>
    internal sealed class CaveGenerator
    {
        /// <summary>
        /// The edge of one cave cell, which holds at most one system.
        /// </summary>
        public const int CellSize = 512;

        /// <summary>
        /// How many columns a cell tries for a place to site a system.
        /// </summary>
        /// <remarks>
        /// A column under water, or without a shallow limestone bed, cannot hold a system,
        /// so several are tried.
        /// </remarks>
        public const int Candidates = 12;

        /// <summary>
        /// The thinnest limestone bed a system is cut from.
        /// </summary>
        public const int MinBedThickness = 5;

        /// <summary>
        /// How far below the stone's top a column looks for the bed a system is cut from.
        /// </summary>
        public const int ShallowDepth = 24;

        /// <summary>
        /// The odds one cell holds a cave system at all.
        /// </summary>
        private const double SystemChance = 0.5;

        /// <summary>
        /// The odds one fissure cell holds a fissure at all.
        /// </summary>
        private const double FissureChance = 0.125;

        /// <summary>
        /// The edge of one cell a fissure is tried in.
        /// </summary>
        private const int FissureCell = 64;

        /// <summary>
        /// How many systems are remembered before the cache is cleared.
        /// </summary>
        private const int CacheLimit = 4096;

        /// <summary>
        /// The salt that keeps cave cells apart from the cells other features scatter by.
        /// </summary>
        private const ulong Salt = 14591198897557733377UL;

        /// <summary>
        /// The salt keeping fissures apart from cave systems.
        /// </summary>
        private const ulong FissureSalt = 17389818592861618178UL;

        private readonly TerrainGenerator _terrain;
        private readonly Geology _geology;
        private readonly int _seed;
        private readonly int _seaLevel;
        private readonly int _minY;
        private readonly Dictionary<long, CaveSystem> _systems = new Dictionary<long, CaveSystem>();

        public CaveGenerator(TerrainGenerator terrain, Geology geology, TerrainSettings settings)
        {
            _terrain = terrain;
            _geology = geology;
            _seed = settings.Seed;
            // Without a sea the level is int.MinValue, so y <= _seaLevel never holds and no cut
            // floods. _seaLevel + 1 in DryLand and Lower stays in range.
            _seaLevel = settings.HasSea ? settings.SeaLevel : int.MinValue;
            _minY = settings.MinY;
        }

        /// <summary>
        /// Whether this world has caves at all.
        /// </summary>
        public bool HasCaves => _geology != null;

        /// <summary>
        /// What goes in a column's cell once its surface is known.
        /// </summary>
        /// <remarks>
        /// The cell of a system's spring becomes a spring. A cut cell at or below sea level
        /// becomes water; above it, a cut cell that the water beside it reaches is left as it
        /// was, and any other becomes air.
        /// </remarks>
        public BlockId Apply(int x, int y, int z, TerrainColumn column, BlockId generated)
        {
            // Only solid ground strictly above the world's floor and not above the surface is
            // touched; air, water and bedrock pass through unchanged.
            if (!HasCaves || !IsSolid(generated) || y <= _minY || y > column.Surface)
                return generated;

            // The spring cell is tested first, so it wins over any cut at the same cell.
            CaveSystem system = SystemAt(x, z);
            if (system != null && system.Spring.HasValue &&
                system.Spring.Value.Item1 == x &&
                system.Spring.Value.Item2 == y &&
                system.Spring.Value.Item3 == z)
                return BlockId.Spring;

            bool cut = system != null && system.Cuts(x, y, z, column, generated);
            // Fissures are tried only in columns outside the system's passages and chambers. Fill
            // widens its scan under the same condition, and the two must agree.
            if (!cut && (system == null || !system.Covers(x, z)))
                cut = FissureCuts(x, y, z, column, generated);
            if (!cut) return generated;

            if (y <= _seaLevel) return BlockId.Water;
            // Leaving the cell solid keeps an opening from appearing beside water that stands
            // above sea level.
            return TouchesWater(x, y, z, column) ? generated : BlockId.Air;
        }

        /// <summary>
        /// Whether a solid cell at or below sea level is cut by a cave system, and so is
        /// filled with water.
        /// </summary>
        public bool IsFloodedSystem(int x, int y, int z, TerrainColumn column, BlockId generated)
        {
            if (!HasCaves || y > _seaLevel || !IsSolid(generated) || y <= _minY || y > column.Surface)
                return false;

            CaveSystem system = SystemAt(x, z);
            if (system == null) return false;
            if (system.Spring.HasValue && system.Spring.Value.Item1 == x && system.Spring.Value.Item2 == y && system.Spring.Value.Item3 == z)
                return false;
            return system.Cuts(x, y, z, column, generated);
        }

        /// <summary>
        /// Cuts the caves out of a chunk's generated ground, filling flooded cells with water
        /// and placing the spring of the system the chunk meets.
        /// </summary>
        public void Fill(ChunkData chunk, TerrainColumn[] columns)
        {
            if (!HasCaves) return;

            BlockPos origin = VoxelMath.ChunkOrigin(chunk.Coordinate);
            // With chunks aligned to 16 columns, a chunk lies in one cave cell and one fissure
            // cell, since 512 and 64 are multiples of 16. Each system and fissure stays inside its
            // own cell, so the ones at the origin are the only ones that reach the chunk.
            CaveSystem nearby = SystemAt(origin.X, origin.Z);
            if (nearby != null && !nearby.MeetsChunk(origin.X, origin.Z)) nearby = null;
            Fissure fissure = FissureAt(origin.X, origin.Z);
            if (nearby == null && !fissure.Exists) return;

            for (int localZ = 0; localZ < 16; localZ++)
            for (int localX = 0; localX < 16; localX++)
            {
                int x = origin.X + localX;
                int z = origin.Z + localZ;
                TerrainColumn column = columns[localX + localZ * 16];

                int low = int.MaxValue;
                int high = int.MinValue;
                if (nearby != null) nearby.Range(x, z, column, out low, out high);
                if (fissure.Exists && (nearby == null || !nearby.Covers(x, z)) && fissure.Near(x, z))
                {
                    low = Math.Min(low, fissure.Bottom);
                    // The fissure band runs from Bottom to Bottom + Height - 1, the same rows
                    // FissureCuts accepts.
                    high = Math.Max(high, fissure.Bottom + fissure.Height - 1);
                }
                // The world's floor row is never scanned, nor any row above the surface or at
                // chunk.Heights.MaxY.
                low = Math.Max(low, _minY + 1);
                high = Math.Min(high, Math.Min(column.Surface, chunk.Heights.MaxY - 1));

                for (int y = low; y <= high; y++)
                {
                    BlockId block = chunk.GetBlock(localX, y, localZ);
                    // The range only narrows the scan; Apply still decides every cell.
                    BlockId hollowed = Apply(x, y, z, column, block);
                    if (hollowed == block) continue;
                    if (hollowed == BlockId.Water) chunk.SetBlock(localX, y, localZ, BlockId.Water, BlockShapes.FullWater);
                    else chunk.SetBlock(localX, y, localZ, hollowed);
                }
            }

            // The spring is found once for the whole system rather than once per column, so
            // it is placed the same on either side of a chunk boundary.
            if (nearby != null && nearby.Spring.HasValue)
            {
                (int sx, int sy, int sz, int strength) = nearby.Spring.Value;
                int lx = sx - origin.X;
                int lz = sz - origin.Z;
                // The spring lies one row below its bed's floor, beneath the rows the column scan
                // covers, so it is set here with its strength in the state. A cell already cut, or
                // one outside this chunk, is left alone.
                if (lx >= 0 && lx < 16 && lz >= 0 && lz < 16 &&
                    chunk.Heights.Contains(sy) && sy <= columns[lx + lz * 16].Surface &&
                    IsSolid(chunk.GetBlock(lx, sy, lz)))
                    chunk.SetBlock(lx, sy, lz, BlockId.Spring, BlockShapes.SpringState(strength));
            }
        }

        /// <summary>
        /// Every system in the cells a square of columns reaches.
        /// </summary>
        public List<CaveSystem> Near(int x, int z, int reach)
        {
            List<CaveSystem> systems = new List<CaveSystem>();
            if (!HasCaves) return systems;

            // FloorDiv keeps negative coordinates in the right cell: x = -1 falls in cell -1, not
            // cell 0.
            int cellMinX = VoxelMath.FloorDiv(x - reach, CellSize);
            int cellMaxX = VoxelMath.FloorDiv(x + reach, CellSize);
            int cellMinZ = VoxelMath.FloorDiv(z - reach, CellSize);
            int cellMaxZ = VoxelMath.FloorDiv(z + reach, CellSize);
            for (int cellZ = cellMinZ; cellZ <= cellMaxZ; cellZ++)
            for (int cellX = cellMinX; cellX <= cellMaxX; cellX++)
            {
                CaveSystem system = SystemOf(cellX, cellZ);
                if (system != null)
                    systems.Add(system);
            }
            return systems;
        }

        /// <summary>
        /// The system of the cell a column lies in, whether or not it reaches the column.
        /// </summary>
        public CaveSystem SystemAt(int x, int z)
        {
            return SystemOf(VoxelMath.FloorDiv(x, CellSize), VoxelMath.FloorDiv(z, CellSize));
        }

        /// <summary>
        /// Whether the water of this column or a neighbouring one reaches this cell.
        /// </summary>
        private bool TouchesWater(int x, int y, int z, TerrainColumn column)
        {
            if (column.IsUnderWater && y == column.Surface)
                return true;

            for (int face = 0; face < 4; face++)
            {
                int neighbourX = face == 0 ? x + 1 : face == 1 ? x - 1 : x;
                int neighbourZ = face == 2 ? z + 1 : face == 3 ? z - 1 : z;
                TerrainColumn beside = _terrain.ColumnAt(neighbourX, neighbourZ);
                if (beside.IsUnderWater && y > beside.Surface && y <= beside.WaterLevel)
                    return true;
            }
            return false;
        }

        private static bool IsSolid(BlockId block)
        {
            return block != BlockId.Air && block != BlockId.Water && block != BlockId.Bedrock;
        }

        private CaveSystem SystemOf(int cellX, int cellZ)
        {
            // cellZ is cast to uint so a negative value does not sign-extend over cellX; (-1, -1)
            // and (0, -1) give different keys.
            long key = ((long)cellX << 32) ^ (uint)cellZ;
            lock (_systems)
            {
                if (_systems.TryGetValue(key, out CaveSystem cached))
                    return cached;
            }

            // Placing runs outside the lock, so two threads may place the same cell. Both build it
            // from the seed alike, and a null result for an empty cell is cached too.
            CaveSystem system = Place(cellX, cellZ);
            lock (_systems)
            {
                // Clearing drops every system at once; each is placed again from the seed on
                // demand.
                if (_systems.Count >= CacheLimit) _systems.Clear();
                _systems[key] = system;
            }
            return system;
        }

        private CaveSystem Place(int cellX, int cellZ)
        {
            // The seed and cell coordinates alone decide the bits, so every query for a cell
            // rebuilds the same system.
            ulong bits = DeterministicRandom.Mix(
                unchecked((uint)_seed) * 0x9E3779B97F4A7C15UL ^
                unchecked((uint)cellX) * 0xC2B2AE3D27D4EB4FUL ^
                unchecked((uint)cellZ) * 0x165667B19E3779F9UL ^ Salt);

            // Half the cells hold no system, and candidates are tried only for the other half.
            if (DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits ^ 0x5DEECE66DUL)) >= SystemChance)
                return null;

            // The inset keeps a system inside its own cell. Centres fall from 186 to 325, passages
            // end within 170 and the box adds 12, so the box spans at most 4 to 507 of 0 to 511.
            int inset = 186;
            int span = CellSize - 2 * inset;
            for (int attempt = 0; attempt < Candidates; attempt++)
            {
                ulong draw = DeterministicRandom.Mix(bits + (ulong)(attempt + 1) * 15485907386658061715UL);
                int x = cellX * CellSize + inset + (int)(draw % (ulong)span);
                // The z draw uses the bits shifted by 24, so it does not repeat the x draw.
                int z = cellZ * CellSize + inset + (int)((draw >> 24) % (ulong)span);

                TerrainColumn column = _terrain.ColumnAt(x, z);
                if (!DryLand(column) || column.BasementTop == int.MinValue)
                    continue;
                if (!ShallowLimestone(column, out int bottom, out int top))
                    continue;

                // A sinkhole or shaft opens only where the land around is dry and the bed floor
                // lies more than three cells under the surface.
                CaveSystem system = new CaveSystem(x, z, bottom, top,
                    DeterministicRandom.Mix(draw ^ 841551901686038529UL),
                    (cx, cz) => OpenLand(cx, cz) && BedUnderGround(cx, cz, bottom));
                // A system with no sinkhole is dropped and the next candidate is tried.
                if (!system.IsOpen)
                    continue;

                system.Spring = FindSpring(system, DeterministicRandom.Mix(draw ^ 6562336628126253059UL));
                return system;
            }
            return null;
        }

        /// <summary>
        /// The cell a spring rises from: the lowest bed floor where a passage runs between
        /// dry ground standing above the floor and ground at or below it.
        /// </summary>
        private (int, int, int, int)? FindSpring(CaveSystem system, ulong bits)
        {
            (int, int, int)? best = null;
            bool have = false, overOpening = false, overShelf = false;
            int previousX = 0, previousZ = 0, previousFloor = 0;

            foreach ((double px, double pz) in system.PassagePoints(2))
            {
                int x = (int)Math.Floor(px);
                int z = (int)Math.Floor(pz);
                TerrainColumn column = _terrain.ColumnAt(x, z);
                // A column with no basement breaks the run, so no pair is formed across it.
                if (column.BasementTop == int.MinValue) { have = false; continue; }

                int floor = column.BasementTop + 1 + system.BedBottom;
                // An opening stands at least two above the bed floor on dry land; a shelf is at or
                // below the floor. The spring is always taken on the opening side of a pair that
                // passes from one to the other.
                bool opening = column.Surface >= floor + 2 && !column.IsUnderWater;
                bool shelf = column.Surface <= floor;

                if (have)
                {
                    if (overOpening && shelf) best = Lower(best, previousX, previousFloor, previousZ);
                    else if (overShelf && opening) best = Lower(best, x, floor, z);
                }
                have = true;
                overOpening = opening;
                overShelf = shelf;
                previousX = x;
                previousZ = z;
                previousFloor = floor;
            }
            if (best == null) return null;
            // The spring sits one row below the floor the passage runs on, with a strength of 1 or
            // 2.
            return (best.Value.Item1, best.Value.Item2 - 1, best.Value.Item3, 1 + (int)(bits % 2UL));
        }

        private (int, int, int)? Lower((int, int, int)? best, int x, int floor, int z)
        {
            // A floor at most one above sea level, or one whose spring cell would sit at the
            // world's floor, is never taken.
            if (floor <= _seaLevel + 1 || floor - 1 <= _minY)
                return best;
            // The lowest floor wins, and a tie keeps the one found first.
            if (best != null && floor >= best.Value.Item2)
                return best;
            return (x, floor, z);
        }

        /// <summary>
        /// How strong the water rising at a cell is, if a spring is fixed there.
        /// </summary>
        /// <remarks>
        /// Read from the cell's own system, so it agrees with the strength the spring was
        /// generated with.
        /// </remarks>
        public int SpringStrengthAt(int x, int y, int z)
        {
            if (!HasCaves) return 0;
            CaveSystem system = SystemAt(x, z);
            if (system == null || !system.Spring.HasValue) return 0;
            (int sx, int sy, int sz, int strength) = system.Spring.Value;
            return sx == x && sy == y && sz == z ? strength : 0;
        }

        /// <summary>
        /// Whether a column stands on dry land a sinkhole could open onto.
        /// </summary>
        private bool DryLand(TerrainColumn column)
        {
            // The surface must stand at least two above sea level.
            return !column.IsUnderWater && column.Surface > _seaLevel + 1;
        }

        /// <summary>
        /// Whether a cave system's bed floor under a column lies more than three cells below
        /// its surface.
        /// </summary>
        private bool BedUnderGround(int x, int z, int bottom)
        {
            TerrainColumn column = _terrain.ColumnAt(x, z);
            if (column.BasementTop == int.MinValue) return false;
            int bedTop = column.BasementTop + 1 + bottom;
            // Here bedTop is the bed's floor in this column; with a surface of 70 it must be 66 or
            // lower.
            return bedTop < column.Surface - 3;
        }

        /// <summary>
        /// Whether the columns on a grid every three cells out to six around a column all
        /// stand on dry land.
        /// </summary>
        private bool OpenLand(int x, int z)
        {
            // This checks a 5 by 5 grid at offsets -6, -3, 0, 3 and 6, which is 25 columns.
            for (int dz = -6; dz <= 6; dz += 3)
            for (int dx = -6; dx <= 6; dx += 3)
            {
                if (!DryLand(_terrain.ColumnAt(x + dx, z + dz)))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// The bottom and top unit of the first limestone bed within
        /// <see cref="ShallowDepth"/> of a column's stone top that is thick enough to hold a
        /// system and stands clear of the world's floor.
        /// </summary>
        private bool ShallowLimestone(TerrainColumn column, out int bottom, out int top)
        {
            bottom = top = 0;
            // This is the stone top in units above the basement, the units BedAt is read in.
            int stone = column.StoneTop - column.BasementTop - 1;
            for (int s = stone; s >= Math.Max(0, stone - ShallowDepth); s--)
            {
                if (_geology.BedAt(s, out int b, out int t) != BlockId.Limestone)
                    continue;
                // The bed must be thick enough, not below the basement, and have its floor more
                // than four rows above the world's floor.
                if (t - b + 1 >= MinBedThickness && b >= 0 && b + column.BasementTop + 1 > _minY + 4)
                {
                    bottom = b;
                    top = t;
                    return true;
                }
                // This skips the rest of the limestone bed just tested; the loop's decrement then
                // moves below it.
                s = b;
            }
            return false;
        }

        /// <summary>
        /// Whether a rock cell lies inside a fissure.
        /// </summary>
        /// <remarks>
        /// A fissure is a band a few cells high along a short straight line, set below the
        /// stone's top of the column at its centre.
        /// </remarks>
        private bool FissureCuts(int x, int y, int z, TerrainColumn column, BlockId generated)
        {
            // Only rock is cut, and never the rows from StoneTop - 2 upwards.
            if (!Geology.IsRock(generated) || y >= column.StoneTop - 2)
                return false;

            Fissure fissure = FissureAt(x, z);
            return fissure.Exists && y >= fissure.Bottom && y < fissure.Bottom + fissure.Height && fissure.Near(x, z);
        }

        /// <summary>
        /// The fissure of the cell a column lies in, or none.
        /// </summary>
        private Fissure FissureAt(int x, int z)
        {
            int cellX = VoxelMath.FloorDiv(x, FissureCell);
            int cellZ = VoxelMath.FloorDiv(z, FissureCell);
            ulong bits = DeterministicRandom.Mix(
                unchecked((uint)_seed) * 0x9E3779B97F4A7C15UL ^
                unchecked((uint)cellX) * 0xC2B2AE3D27D4EB4FUL ^
                unchecked((uint)cellZ) * 0x165667B19E3779F9UL ^ FissureSalt);

            if (DeterministicRandom.ToUnitDouble(bits) >= FissureChance)
                return default;

            // Centres lie 16 to 47 into the 64-wide cell, and the line reaches at most 8 from them
            // plus a 0.6 band. A fissure therefore stays inside its own cell, and FissureAt gives
            // every column of that cell the same one.
            double centreX = cellX * FissureCell + 16 + (int)((bits >> 8) % 32);
            double centreZ = cellZ * FissureCell + 16 + (int)((bits >> 20) % 32);
            // Half a turn covers every direction, since the line runs both ways from the centre.
            double direction = DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits + 1)) * Math.PI;
            double reach = 3 + DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits + 2)) * 5;
            int height = 3 + (int)(DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits + 3)) * 5);
            // The bottom is set 12 to 60 below the stone top of the centre column, so the band is
            // level along its whole length.
            int length = 12 + (int)(DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(bits + 4)) * 49);
            TerrainColumn column = _terrain.ColumnAt((int)centreX, (int)centreZ);
            return new Fissure(
                centreX - DeterministicMath.Cos(direction) * reach, centreZ - DeterministicMath.Sin(direction) * reach,
                centreX + DeterministicMath.Cos(direction) * reach, centreZ + DeterministicMath.Sin(direction) * reach,
                column.StoneTop - length, height);
        }

        /// <summary>
        /// A short straight crack in the stone, with its bottom and height.
        /// </summary>
        private readonly struct Fissure
        {
            public Fissure(double ax, double az, double bx, double bz, int bottom, int height)
            {
                Exists = true;
                Ax = ax;
                Az = az;
                Bx = bx;
                Bz = bz;
                Bottom = bottom;
                Height = height;
            }

            public bool Exists { get; }
            public double Ax { get; }
            public double Az { get; }
            public double Bx { get; }
            public double Bz { get; }
            public int Bottom { get; }
            public int Height { get; }

            /// <summary>
            /// Whether a column's centre is within the band's width of its line.
            /// </summary>
            public bool Near(int x, int z)
            {
                double px = x + 0.5;
                double pz = z + 0.5;
                double dx = Bx - Ax;
                double dz = Bz - Az;
                double t = Math.Max(0, Math.Min(1, ((px - Ax) * dx + (pz - Az) * dz) / (dx * dx + dz * dz)));
                double ox = Ax + dx * t - px;
                double oz = Az + dz * t - pz;
                // 0.36 is 0.6 squared, so a column counts when its centre lies within 0.6 of the
                // line.
                return ox * ox + oz * oz <= 0.36;
            }
        }
    }
}
