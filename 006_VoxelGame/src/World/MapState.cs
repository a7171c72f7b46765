using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>What a column the player opened reads back: its surface and its height.</summary>
    public struct MapColumn
    {
        /// <summary>
        /// default(MapColumn) has Block Air, so it is the unexplored column that Get and Capture
        /// return.
        /// </summary>
        public BlockId Block;
        public short Height;

        /// <summary>A column with no surface block recorded has not been explored.</summary>
        public bool IsExplored => Block != BlockId.Air;

        /// <summary>Water over the surface, in blocks, capped.</summary>
        public byte Water;
    }

    /// <summary>A marker the player put on the map.</summary>
    public sealed class MapMarker
    {
        public int X;
        public int Z;
        public MapIcon Icon;
        public int Color;
        public string Name = string.Empty;
    }

    /// <summary>
    /// What the player has seen of one world, and the markers they made on it. Tiles saved earlier are read
    /// from disk only when first wanted (<see cref="MapStore.Open"/>), so only the tiles in use take up memory.
    /// </summary>
    public sealed class ExploredMap
    {
        /// <summary>Columns in a tile, to a side.</summary>
        public const int TileSize = 256;

        /// <summary>
        /// Matches the chunk size. Since 256 is a multiple of 16, a chunk always lies within one
        /// tile.
        /// </summary>
        const int ChunkSize = 16;
        const int SectionHeight = 16;

        /// <summary>The colours a marker can take, indexed by its <see cref="MapMarker.Color"/>.</summary>
        public static readonly uint[] MarkerColors =
        {
            0xE5E7EB, 0xF97316, 0x00E5FF, 0xEF4444,
            0xFACC15, 0x4ADE80, 0xA78BFA, 0xF472B6,
        };

        /// <summary>
        /// Null for the map that remembers nothing. It is never called then, because _onDisk stays
        /// empty.
        /// </summary>
        readonly Func<int, int, MapTile> _load;
        readonly Dictionary<long, MapTile> _tiles = new Dictionary<long, MapTile>();
        readonly HashSet<long> _onDisk = new HashSet<long>();
        readonly List<MapMarker> _markers = new List<MapMarker>();

        /// <summary>A map that remembers nothing, for a client with no disk to write on or a world to return to.</summary>
        public ExploredMap() { }

        /// <summary>A map that reads what was seen before, tile by tile, when the tiles are first wanted.</summary>
        public ExploredMap(IEnumerable<(int X, int Z)> onDisk, Func<int, int, MapTile> load)
        {
            _load = load ?? throw new ArgumentNullException(nameof(load));
            foreach ((int x, int z) in onDisk)
                _onDisk.Add(Key(x, z));
        }

        public IReadOnlyList<MapMarker> Markers => _markers;

        /// <summary>Where the player died, if they have a grave on this map.</summary>
        public bool HasDeath { get; private set; }

        public int DeathX { get; private set; }
        public int DeathZ { get; private set; }

        /// <summary>Whether the markers have changed since they were last written down.</summary>
        public bool MarkersUnsaved { get; private set; }

        /// <summary>Every tile seen, on disk and in memory alike, for a menu listing what a world has to show.</summary>
        public IEnumerable<(int X, int Z)> TileCoordinates
        {
            get
            {
                var keys = new HashSet<long>(_onDisk);
                keys.UnionWith(_tiles.Keys);
                // The shift is arithmetic and restores a negative x. The truncation gives back the
                // low 32 bits as z.
                foreach (long key in keys)
                    yield return ((int)(key >> 32), (int)key);
            }
        }

        /// <summary>The tiles in memory right now, for saving them.</summary>
        public IEnumerable<MapTile> LoadedTiles => _tiles.Values;

        /// <summary>The tile over a column, reading it from disk if it was not opened this session.</summary>
        public MapTile TileAt(int x, int z)
        {
            long key = Key(x, z);
            if (_tiles.TryGetValue(key, out MapTile tile))
                return tile;

            // A tile not in the list was never written, so there is nothing to read.
            if (!_onDisk.Remove(key))
                return null;

            // A tile that could not be read comes back blank and is kept, so its file is not read
            // again. The blank tile is not marked unsaved, so the old file stays until a chunk
            // write changes a column.
            tile = _load(x, z) ?? new MapTile(x, z);
            _tiles[key] = tile;
            return tile;
        }

        /// <summary>What was opened over a column, the unexplored when nothing was.</summary>
        public MapColumn Get(int x, int z)
        {
            // Floor division keeps negative blocks right: x = -1 lands on tile -1 at local 255.
            MapTile tile = TileAt(TileOf(x), TileOf(z));
            if (tile == null)
                return default;
            return tile.Get(x - tile.X * TileSize, z - tile.Z * TileSize);
        }

        /// <summary>
        /// Records a chunk's surface columns. Columns that did not change leave the tile untouched.
        /// </summary>
        public void SetChunk(ChunkPos chunk, MapColumn[] columns)
        {
            // Chunk X = -1 starts at block -16, which is tile -1, local 240.
            int x0 = chunk.X * ChunkSize;
            int z0 = chunk.Z * ChunkSize;
            int tx = TileOf(x0);
            int tz = TileOf(z0);

            MapTile tile = TileAt(tx, tz);
            if (tile == null)
            {
                // A tile neither in memory nor on disk starts here. It is marked unsaved only if a
                // column differs from a blank one.
                tile = new MapTile(tx, tz);
                _tiles[Key(tx, tz)] = tile;
            }
            tile.SetChunk(x0 - tx * TileSize, z0 - tz * TileSize, columns);
        }

        public void AddMarker(MapMarker marker)
        {
            _markers.Add(marker ?? throw new ArgumentNullException(nameof(marker)));
            MarkersChanged();
        }

        public void RemoveMarker(MapMarker marker)
        {
            // Removing a marker that is not on the map leaves the markers saved.
            if (_markers.Remove(marker))
                MarkersChanged();
        }

        /// <summary>The marker's name or colour changed, so it needs saving again.</summary>
        public void MarkerEdited() => MarkersChanged();

        public void SetDeath(int x, int z)
        {
            HasDeath = true;
            DeathX = x;
            DeathZ = z;
            MarkersChanged();
        }

        public void ClearDeath()
        {
            // Clearing a grave that is not there leaves the markers saved.
            if (!HasDeath) return;
            HasDeath = false;
            MarkersChanged();
        }

        public void MarkMarkersSaved() => MarkersUnsaved = false;

        void MarkersChanged() => MarkersUnsaved = true;

        /// <summary>
        /// The surface column over every (x, z) of a chunk: the topmost drawn, solid block below the highest
        /// section that is not all air, and the water above it. Written into the caller's array so it can be
        /// reused for every chunk.
        /// </summary>
        public static void Capture(ChunkData chunk, BlockCatalog blocks, MapColumn[] into)
        {
            HeightRange heights = chunk.Heights;

            // The highest section not entirely air. Sections above it are never read.
            int topSection = -1;
            for (int index = chunk.SectionCount - 1; index >= 0; index--)
            {
                if (!chunk.IsUniform(index) || chunk.UniformBlock(index) != BlockId.Air)
                {
                    topSection = index;
                    break;
                }
            }

            // The top block of that section. With no such section, startY is below MinY and every
            // column stays unexplored.
            int startY = topSection < 0 ? heights.MinY - 1 : heights.BottomOf(topSection) + SectionHeight - 1;

            for (int z = 0; z < ChunkSize; z++)
            {
                for (int x = 0; x < ChunkSize; x++)
                {
                    // Stays default if no surface is found, so a column of only water or passable
                    // blocks reads as unexplored and its water is dropped. into needs at least 256
                    // entries, indexed x + z * 16.
                    var column = default(MapColumn);
                    int water = 0;

                    // Water is counted for every water block passed above the surface, not only a
                    // contiguous run. It is capped at 255 to fit the byte.
                    for (int y = startY; y >= heights.MinY; y--)
                    {
                        BlockId block = chunk.GetBlock(x, y, z);
                        if (block == BlockId.Water)
                        {
                            if (water < 255) water++;
                            continue;
                        }
                        // The surface is the first block that is both drawn and collides. Other
                        // blocks are passed through.
                        if (block == BlockId.Air || !blocks.IsDrawn(block) || !blocks.Collides(block))
                            continue;

                        column.Block = block;
                        column.Height = (short)y;
                        column.Water = (byte)water;
                        break;
                    }

                    into[x + z * ChunkSize] = column;
                }
            }
        }

        /// <summary>Which tile a block coordinate lands on.</summary>
        public static int TileOf(int block) => VoxelMath.FloorDiv(block, TileSize);

        /// <summary>
        /// The (uint) cast stops a negative z from sign-extending over x. (-1, 2) gives
        /// 0xFFFFFFFF00000002, and (0, -1) gives 0x00000000FFFFFFFF.
        /// </summary>
        static long Key(int x, int z) => ((long)x << 32) | (uint)z;
    }
}
