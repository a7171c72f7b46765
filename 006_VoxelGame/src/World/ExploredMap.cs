using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>One column as the map draws it.</summary>
    public struct MapColumn
    {
        public BlockId Block;

        /// <summary>
        /// The Y of the block the draw stopped at.
        /// </summary>
        public short Height;

        /// <summary>How many water blocks lie above it, capped at 255.</summary>
        public byte Water;

        /// <summary>A column nothing was recorded for stays air, which reads as unexplored.</summary>
        public bool IsExplored => Block != BlockId.Air;
    }

    /// <summary>
    /// One marker on the explored map.
    /// </summary>
    public sealed class MapMarker
    {
        public int X;
        public int Z;
        public string Name = string.Empty;

        /// <summary>The icon drawn for the marker.</summary>
        public MapIcon Icon;

        /// <summary>0xRRGGBB, from <see cref="ExploredMap.MarkerColors"/>.</summary>
        public int Color;
    }

    /// <summary>
    /// The explored map: square tiles of recorded columns keyed by tile
    /// coordinates, loaded from disk when first asked for, together with the
    /// markers and the last place of death.
    /// </summary>
    public sealed class ExploredMap
    {
        /// <summary>Blocks to a side of a tile.</summary>
        public const int TileSize = 256;

        /// <summary>The colours a marker can take, as 0xRRGGBB.</summary>
        public static readonly uint[] MarkerColors =
        {
            0xE5E7EB, 0xF97316, 0x00E5FF, 0xEF4444,
            0xFACC15, 0x4ADE80, 0xA78BFA, 0xF472B6,
        };

        /// <summary>
        /// The parameterless constructor leaves this null. That is safe only because _onDisk then
        /// stays empty and TileAt never calls it.
        /// </summary>
        private readonly Func<int, int, MapTile> _load;
        private readonly Dictionary<long, MapTile> _tiles = new Dictionary<long, MapTile>();

        /// <summary>Tiles on disk that have not been asked for yet; moved into _tiles when asked for.</summary>
        private readonly HashSet<long> _onDisk = new HashSet<long>();

        private readonly List<MapMarker> _markers = new List<MapMarker>();

        public ExploredMap()
        {
        }

        public ExploredMap(IEnumerable<(int X, int Z)> onDisk, Func<int, int, MapTile> load)
        {
            _load = load ?? throw new ArgumentNullException(nameof(load));
            foreach ((int tileX, int tileZ) in onDisk)
            {
                _onDisk.Add(Key(tileX, tileZ));
            }
        }

        public IReadOnlyList<MapMarker> Markers => _markers;

        public bool HasDeath { get; private set; }
        public int DeathX { get; private set; }
        public int DeathZ { get; private set; }

        public bool MarkersUnsaved { get; private set; }

        /// <summary>The coordinates of every tile, whether still on disk or loaded.</summary>
        public IEnumerable<(int X, int Z)> TileCoordinates
        {
            get
            {
                var coordinates = new HashSet<long>(_onDisk);
                coordinates.UnionWith(_tiles.Keys);
                foreach (long key in coordinates)
                {
                    // The high half holds X. Casting the low half back to int restores a negative
                    // Z: x = -1, z = -2 decode to (-1, -2).
                    yield return ((int)(key >> 32), (int)key);
                }
            }
        }

        /// <summary>The tiles loaded or created this session.</summary>
        public IEnumerable<MapTile> LoadedTiles => _tiles.Values;

        /// <summary>The tile at this index, loaded from disk on first touch; null if it is neither loaded nor on disk.</summary>
        public MapTile TileAt(int x, int z)
        {
            long key = Key(x, z);
            if (_tiles.TryGetValue(key, out MapTile tile))
            {
                return tile;
            }

            // Removing the key marks the tile as taken off disk, so each tile is loaded at most
            // once. This keeps _onDisk and _tiles disjoint.
            if (!_onDisk.Remove(key))
            {
                return null;
            }

            // A load that returns null gives an empty tile, whose columns all read as unexplored.
            tile = _load(x, z) ?? new MapTile(x, z);
            _tiles[key] = tile;
            return tile;
        }

        public MapColumn Get(int x, int z)
        {
            MapTile tile = TileAt(TileOf(x), TileOf(z));
            // Block -1 lies in tile -1 at local 255, since -1 - (-1 × 256) = 255.
            return tile == null ? default : tile.Get(x - tile.X * TileSize, z - tile.Z * TileSize);
        }

        /// <summary>Records a chunk's worth of columns, creating its tile if there is none yet.</summary>
        public void SetChunk(ChunkPos chunk, MapColumn[] columns)
        {
            // A chunk is 16 blocks a side and 256 is a multiple of 16, so a whole chunk lies
            // inside one tile.
            int gridX = chunk.X * 16;
            int gridZ = chunk.Z * 16;
            int tileX = TileOf(gridX);
            int tileZ = TileOf(gridZ);

            MapTile tile = TileAt(tileX, tileZ);
            if (tile == null)
            {
                tile = new MapTile(tileX, tileZ);
                _tiles[Key(tileX, tileZ)] = tile;
            }

            tile.SetChunk(gridX - tileX * TileSize, gridZ - tileZ * TileSize, columns);
        }

        public void AddMarker(MapMarker marker)
        {
            _markers.Add(marker ?? throw new ArgumentNullException(nameof(marker)));
            MarkersChanged();
        }

        public void RemoveMarker(MapMarker marker)
        {
            if (_markers.Remove(marker))
            {
                MarkersChanged();
            }
        }

        /// <summary>Reports that a marker's fields were edited, so the markers get saved.</summary>
        public void MarkerEdited()
        {
            MarkersChanged();
        }

        public void SetDeath(int x, int z)
        {
            HasDeath = true;
            DeathX = x;
            DeathZ = z;
            MarkersChanged();
        }

        public void ClearDeath()
        {
            // Nothing is marked unsaved when there was no death to clear.
            if (!HasDeath)
            {
                return;
            }

            HasDeath = false;
            MarkersChanged();
        }

        public void MarkMarkersSaved()
        {
            MarkersUnsaved = false;
        }

        private void MarkersChanged()
        {
            MarkersUnsaved = true;
        }

        /// <summary>
        /// Reads a loaded chunk the way the map draws it: the top block that is
        /// drawn and collides, with the water above it counted.
        /// </summary>
        public static void Capture(ChunkData chunk, BlockCatalog blocks, MapColumn[] into)
        {
            HeightRange heights = chunk.Heights;

            // The topmost section that is not uniform air: every column starts
            // at its top, since nothing above it can be found.
            int top = -1;
            for (int section = chunk.SectionCount - 1; section >= 0; section--)
            {
                if (!chunk.IsUniform(section) || chunk.UniformBlock(section) != BlockId.Air)
                {
                    top = section;
                    break;
                }
            }

            // With every section air, the start lies below MinY, so the scan never runs and each
            // column stays air, which reads as unexplored.
            int firstY = top < 0 ? heights.MinY - 1 : heights.BottomOf(top) + 16 - 1;

            for (var z = 0; z < 16; z++)
            {
                for (var x = 0; x < 16; x++)
                {
                    // A column with only water or air keeps the default air block and reads as
                    // unexplored, whatever water it passed.
                    var column = new MapColumn();
                    int water = 0;

                    for (int y = firstY; y >= heights.MinY; y--)
                    {
                        BlockId block = chunk.GetBlock(x, y, z);
                        // Water does not stop the scan. It is counted, and the block under it is
                        // what gets drawn.
                        if (block == BlockId.Water)
                        {
                            if (water < 255)
                            {
                                water++;
                            }

                            continue;
                        }

                        if (block == BlockId.Air || !blocks.IsDrawn(block) || !blocks.Collides(block))
                        {
                            continue;
                        }

                        column.Block = block;
                        column.Height = (short)y;
                        // Water was capped at 255 above, so this cast cannot overflow.
                        column.Water = (byte)water;
                        break;
                    }

                    into[x + (z * 16)] = column;
                }
            }
        }

        /// <summary>Floors, so negative blocks fall in negative tiles.</summary>
        public static int TileOf(int block)
        {
            return VoxelMath.FloorDiv(block, TileSize);
        }

        private static long Key(int x, int z)
        {
            // Casting to uint first keeps a negative Z from sign-extending over the X bits.
            return ((long)x << 32) | (uint)z;
        }
    }

    /// <summary>
    /// One tile of the explored map, its columns kept in parallel arrays.
    /// </summary>
    public sealed class MapTile
    {
        private const int Count = ExploredMap.TileSize * ExploredMap.TileSize;

        public readonly BlockId[] Blocks = new BlockId[Count];
        public readonly short[] Heights = new short[Count];
        public readonly byte[] Water = new byte[Count];

        public MapTile(int x, int z)
        {
            X = x;
            Z = z;
        }

        /// <summary>In TileSize units: 0 covers block 0 through 255.</summary>
        public int X { get; }

        public int Z { get; }

        /// <summary>Counts the writes that changed anything, so the map redraws only when this moves.</summary>
        public int Version { get; private set; }

        public bool Unsaved { get; set; }

        public MapColumn Get(int x, int z)
        {
            // Columns are stored in rows of TileSize along X, one row per Z.
            int index = x + (z * ExploredMap.TileSize);
            return new MapColumn { Block = Blocks[index], Height = Heights[index], Water = Water[index] };
        }

        /// <summary>Copies a chunk's columns in, and marks the tile changed if any of them differ.</summary>
        public void SetChunk(int x0, int z0, MapColumn[] columns)
        {
            bool changed = false;
            for (var dz = 0; dz < 16; dz++)
            {
                for (var dx = 0; dx < 16; dx++)
                {
                    MapColumn column = columns[dx + (dz * 16)];
                    // x0 and z0 are multiples of 16 from 0 to 240, so the chunk's 16 × 16 block
                    // stays inside the tile.
                    int index = (x0 + dx) + (((z0 + dz) * ExploredMap.TileSize));

                    if (Blocks[index] != column.Block || Heights[index] != column.Height || Water[index] != column.Water)
                    {
                        Blocks[index] = column.Block;
                        Heights[index] = column.Height;
                        Water[index] = column.Water;
                        changed = true;
                    }
                }
            }

            // Version and Unsaved move only on a real change, so re-recording the same chunk costs
            // no redraw or save.
            if (!changed)
            {
                return;
            }

            Version++;
            Unsaved = true;
        }
    }
}
