using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Core.World
{
    /// <summary>Where water begins inside a block, per cell of its top face: sixty-four levels a
    /// block.</summary>
    public sealed class WaterSurfaces
    {
        /// <summary>Levels a block holds.</summary>
        public const int PerBlock = 64;

        /// <summary>The highest level a cell can carry.</summary>
        public const int MostLevel = 32767;

        /// <summary>Cells in a tile's top map: no two columns of a chunk share one.</summary>
        public const int Columns = 256;

        /// <summary>The hardest a current moves.</summary>
        public const double MostSpeed = 4.0;

        public const int TellEverySteps = 6;

        /// <summary>What holds no water at all.</summary>
        private static readonly Surface[] None = new Surface[0];

        /// <summary>Each packed flow's horizontal parts and speed.</summary>
        private static readonly double[] FlowX = new double[Columns];
        private static readonly double[] FlowZ = new double[Columns];
        private static readonly double[] FlowSpeed = new double[Columns];

        static WaterSurfaces()
        {
            for (int flow = 0; flow < Columns; flow++)
            {
                // A zero speed step means no flow whatever the direction, so those entries stay
                // zero. Flow 0x2F is direction 2, an eighth of a turn, at speed 4.0, so x and z
                // are both about 2.83.
                int step = flow & 15;
                if (step == 0)
                    continue;
                double speed = step * MostSpeed / 15.0;
                double angle = (flow >> 4) * (Math.PI / 8);
                FlowX[flow] = speed * Math.Cos(angle);
                FlowZ[flow] = speed * Math.Sin(angle);
                FlowSpeed[flow] = speed;
            }
        }

        /// <summary>Whether a block stands open for water: air, water already, or a block that
        /// washes away.</summary>
        public static bool IsOpen(BlockCatalog blocks, BlockId block) => block switch
        {
            BlockId.Water => true,
            BlockId.WaterWheel => true,
            BlockId.Air => true,
            _ => blocks.WashesAway(block)
        };

        /// <summary>
        /// Each column array holds its levels lowest first, or is null when it holds none.
        /// </summary>
        private readonly Dictionary<ChunkPos, Surface[][]> _tiles = new Dictionary<ChunkPos, Surface[][]>();

        /// <summary>The tiles that hold a surface.</summary>
        public IEnumerable<ChunkPos> Tiles => _tiles.Keys;

        /// <summary>Where the tile holds a surface at all.</summary>
        public bool Holds(ChunkPos tile) => _tiles.ContainsKey(tile);

        /// <summary>What a cell's levels are.</summary>
        public IReadOnlyList<Surface> Of(int x, int z)
        {
            if (!_tiles.TryGetValue(VoxelMath.BlockToChunk(x, z), out var tile))
                return None;
            return tile[ColumnOf(x, z)] ?? None;
        }

        /// <summary>What a column's levels are.</summary>
        public IReadOnlyList<Surface> Of(ChunkPos tile, int column)
        {
            if (!_tiles.TryGetValue(tile, out var columns)) return None;
            return columns[column] ?? None;
        }

        /// <summary>A tile's top map, or null where it holds no surface.</summary>
        internal Surface[][] ColumnsOf(ChunkPos tile)
        {
            if (!_tiles.TryGetValue(tile, out var columns)) return null;
            return columns;
        }

        /// <summary>What a cell carries: its level, and where the flowing parts of it point.</summary>
        public readonly struct Surface : IEquatable<Surface>
        {
            public Surface(int level, byte flow)
            {
                Level = level;
                Flow = flow;
            }
            public int Level { get; }
            public byte Flow { get; }

            public bool Equals(Surface other) => Level == other.Level && Flow == other.Flow;
            public override bool Equals(object obj) => obj is Surface s && Equals(s);
            public override int GetHashCode() => (Level << 8) ^ Flow;
            public override string ToString() => $"{Level}/{PerBlock} flow {Flow}";
        }

        /// <summary>Takes a tile's surface news into its top map: whole levels replace the
        /// levels of the same stretch, the rest change a column's single level.</summary>
        public void Apply(WaterSurfaceEvent news, IStretches stretches)
        {
            // Complete news wipes the tile first, so the items that follow rebuild it from
            // nothing. Complete news with no items leaves the tile gone.
            if (news.Complete)
                _tiles.Remove(news.Tile);
            if (news.News.Count == 0)
                return;

            var origin = VoxelMath.ChunkOrigin(news.Tile);
            _tiles.TryGetValue(news.Tile, out var columns);

            foreach (var item in news.News)
            {
                // This is the inverse of ColumnOf: the low four bits are x within the tile, the
                // high four are z. Column 31 is x 15, z 1.
                int x = origin.X + (item.Column & 15);
                int z = origin.Z + (item.Column >> 4);
                var current = columns != null ? columns[item.Column] : null;
                if (item.Kind != SurfaceNewsKind.Whole)
                {
                    // Non-whole news only touches a column holding exactly one level; with none or
                    // several it is dropped. A Flow news keeps the level, a Level news keeps the
                    // flow, and any other kind changes both. The level is clamped to 0..MostLevel.
                    if (current != null && current.Length == 1)
                    {
                        var surface = current[0];
                        int level = item.Kind == SurfaceNewsKind.Flow ? surface.Level
                            : Math.Max(0, Math.Min(MostLevel, surface.Level + item.Delta));
                        current[0] = new Surface(level,
                            item.Kind == SurfaceNewsKind.Level ? surface.Flow : item.Flow);
                    }
                    continue;
                }

                // A whole level that stands over no stretch is ignored.
                if (!stretches.StretchOf(x, z, item.Level, out int floor))
                    continue;

                // A level equal to the floor carries no water, so it falls through and only drops
                // that stretch's level from the column.
                if (item.Level > floor)
                {
                    // No standing surface but one of the same stretch: it is changed in place.
                    if (current == null || (current.Length == 1
                            && stretches.StretchOf(x, z, current[0].Level, out int was) && was == floor))
                    {
                        // The array is changed in place, so a list handed out by Of for this
                        // column shows the new level.
                        if (current != null)
                            current[0] = new Surface(item.Level, item.Flow);
                        else
                        {
                            if (columns == null)
                                _tiles.Add(news.Tile, columns = new Surface[Columns][]);
                            columns[item.Column] = new[] { new Surface(item.Level, item.Flow) };
                        }
                        continue;
                    }
                }

                var surfaces = new List<Surface>(current != null ? current.Length + 1 : 1);
                // Levels of other stretches, and levels over no stretch at all, are kept; only the
                // one sharing this floor is replaced.
                if (current != null)
                    foreach (var surface in current)
                        if (!stretches.StretchOf(x, z, surface.Level, out int of) || of != floor)
                            surfaces.Add(surface);
                if (item.Level > floor)
                    surfaces.Add(new Surface(item.Level, item.Flow));
                // A tile entry is made only when there is something to store, so an emptied column
                // never creates one.
                if (columns == null)
                {
                    if (surfaces.Count == 0)
                        continue;
                    _tiles.Add(news.Tile, columns = new Surface[Columns][]);
                }
                // Sorted gives null for no levels, which clears the column.
                columns[item.Column] = Sorted(surfaces);
            }

            // A tile is never kept with every column empty.
            if (columns != null && IsEmpty(columns))
                _tiles.Remove(news.Tile);
        }

        /// <summary>Drops the column's levels that no longer stand over a stretch.</summary>
        public void Prune(int x, int z, IStretches stretches)
        {
            var tile = VoxelMath.BlockToChunk(x, z);
            if (!_tiles.TryGetValue(tile, out var columns))
                return;
            int at = ColumnOf(x, z);
            var standing = columns[at];
            if (standing == null)
                return;

            // Counting first leaves the column's array untouched when every level still stands.
            int held = 0;
            foreach (var surface in standing)
                if (stretches.StretchOf(x, z, surface.Level, out _))
                    held++;
            if (held == standing.Length)
                return;

            if (held == 0)
                columns[at] = null;
            else
            {
                var kept = new Surface[held];
                int n = 0;
                foreach (var surface in standing)
                    if (stretches.StretchOf(x, z, surface.Level, out _))
                        kept[n++] = surface;
                columns[at] = kept;
            }
            if (IsEmpty(columns))
                _tiles.Remove(tile);
        }

        /// <summary>Into a join's buffer, the tile's standing levels, each as a whole level, with
        /// the completion flag on the first event.</summary>
        public void AddSnapshot(ChunkPos tile, List<IGameEvent> destination)
        {
            if (!_tiles.TryGetValue(tile, out var columns))
                return;

            var news = new List<SurfaceNews>();
            bool complete = true;
            for (int column = 0; column < Columns; column++)
            {
                if (columns[column] == null) continue;
                foreach (var surface in columns[column])
                {
                    news.Add(SurfaceNews.Whole(column, surface.Level, surface.Flow));
                    // At most 255 news go in one event. Only the first event carries the
                    // completion flag, so a receiver wipes once and then adds the rest.
                    if (news.Count == 255)
                    {
                        destination.Add(new WaterSurfaceEvent(tile, news.ToArray(), complete));
                        news.Clear();
                        complete = false;
                    }
                }
            }
            // A tile with no levels still sends one empty complete event, which wipes it on the
            // receiving side. An exact multiple of 255 sends no trailing empty event.
            if (news.Count > 0 || complete)
                destination.Add(new WaterSurfaceEvent(tile, news.ToArray(), complete));
        }

        /// <summary>The levels in order, lowest first.</summary>
        private static Surface[] Sorted(List<Surface> surfaces)
        {
            if (surfaces.Count == 0) return null;
            surfaces.Sort((a, b) => a.Level.CompareTo(b.Level));
            return surfaces.ToArray();
        }

        private static bool IsEmpty(Surface[][] columns)
        { foreach (var c in columns) if (c != null) return false; return true; }

        // A column's index in a tile's top map. A square, so a run of low order bits of the
        // column number each: x zero to fifteen in the low four, z likewise above them.
        public static int ColumnOf(int x, int z) => ((z & 15) << 4) | (x & 15);

        /// <summary>Forgets a tile's surface.</summary>
        public void Forget(ChunkPos tile) => _tiles.Remove(tile);

        /// <summary>Forgets all the surfaces: a session ends.</summary>
        public void Clear() => _tiles.Clear();

        /// <summary>Packs a flow into a byte: sixteen directions in the high four bits, fifteen
        /// steps of speed up to the hardest in the low four.</summary>
        public static byte EncodeFlow(double x, double z)
        {
            double speed = Math.Sqrt(x * x + z * z);
            // Speed is split into fifteen steps of MostSpeed/15. A speed of 2.0 gives 7.5, which
            // rounds to step 8; anything past MostSpeed is capped at 15 below.
            int step = (int)Math.Round(speed * 15 / MostSpeed, MidpointRounding.AwayFromZero);
            // Step zero stands for no flow, so every byte whose low four bits are zero decodes as
            // still water.
            if (step <= 0 || double.IsNaN(speed))
                return 0;
            step = Math.Min(15, step);
            // Atan2 gives minus pi to pi, so the rounded sixteenth runs from minus eight to eight.
            // The double modulo folds that into 0 to 15: minus a quarter turn gives minus four and
            // packs as direction 12, and minus eight and eight both land on 8.
            int direction = ((int)Math.Round(Math.Atan2(z, x) / (2 * Math.PI) * 16, MidpointRounding.AwayFromZero) % 16 + 16) % 16;
            return (byte)(direction << 4 | step);
        }

        /// <summary>A packed flow's horizontal parts.</summary>
        public static void DecodeFlow(byte flow, out double x, out double z)
        {
            x = FlowX[flow];
            z = FlowZ[flow];
        }

        /// <summary>Whether a flow has moved far enough from the one told to be told again.</summary>
        public static bool FlowMoved(byte told, byte now) =>
            told != now && FlowMoved(told, FlowX[now], FlowZ[now]);

        /// <summary>Whether a flow has moved a quarter of the told speed, or a quarter at least,
        /// from the one told.</summary>
        public static bool FlowMoved(byte told, double x, double z)
        {
            double dx = x - FlowX[told];
            double dz = z - FlowZ[told];
            // The 1e-9 lets a move of exactly the threshold count despite rounding. Told at full
            // speed 4.0 the reach is 1.0; told no flow, it is 0.25.
            double reach = Math.Max(0.25 * FlowSpeed[told], 0.25) - 1e-9;
            return dx * dx + dz * dz >= reach * reach;
        }

        /// <summary>What a level is over, as the bottom of the stretch it is brimmed over.</summary>
        public interface IStretches { bool StretchOf(int x, int z, int level, out int floor); }

        /// <summary>Stretches read off the blocks a column holds.</summary>
        public sealed class BlockStretches : IStretches
        {
            private readonly Func<BlockPos, BlockId> _block;
            private readonly BlockCatalog _blocks;
            private readonly HeightRange _heights;

            public BlockStretches(Func<BlockPos, BlockId> block, BlockCatalog blocks, HeightRange heights)
            {
                _block = block ?? throw new ArgumentNullException(nameof(block));
                _blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
                _heights = heights;
            }

            /// <summary>Walking down the stretch below a level while the blocks are open; the
            /// floor is the level of the lowest open block.</summary>
            public bool StretchOf(int x, int z, int level, out int floor)
            {
                floor = 0;
                // level / PerBlock counts whole blocks up from MinY. A level inside a block needs
                // that block open; a level on a block's bottom edge looks at the block below
                // first. With MinY 0, level 130 sits in block 2, and if blocks 2, 1 and 0 are open
                // the floor is 0.
                int above = _heights.MinY + level / PerBlock;
                int y;
                if (level % PerBlock != 0)
                {
                    if (!Open(x, above, z)) return false;
                    y = above;
                }
                else
                {
                    if (Open(x, above - 1, z)) y = above - 1;
                    else if (Open(x, above, z)) { floor = level; return true; }
                    else return false;
                }
                while (Open(x, y - 1, z)) y--;
                floor = (y - _heights.MinY) * PerBlock;
                return true;
            }

            /// <summary>
            /// Below MinY nothing is open, which stops the downward walk. At or above MaxY
            /// everything is open, without reading a block.
            /// </summary>
            private bool Open(int x, int y, int z) =>
                y >= _heights.MinY && (y >= _heights.MaxY || IsOpen(_blocks, _block(new BlockPos(x, y, z))));
        }
    }

    /// <summary>Volume in liters.</summary>
    public static class WaterVolume
    {
        /// <summary>A unit in liters.</summary>
        public const int LitersPerUnit = 125;

        /// <summary>What a block holds, in liters.</summary>
        public const int LitersPerBlock = 1000;

        /// <summary>What a recipe step takes and gives, in liters.</summary>
        public const int RecipeStepLiters = 5;

        /// <summary>A volume written in units, as liters.</summary>
        public static int LitersOf(int units) => units * LitersPerUnit;
    }
}
