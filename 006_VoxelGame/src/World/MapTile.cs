using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// What was explored over a 256 by 256 block square: one column each for the topmost solid block, its height
    /// and how much water is over it. Arrays rather than one struct per column, to be saved and drawn as they are.
    /// </summary>
    public sealed class MapTile
    {
        /// <summary>
        /// 65,536 columns.
        /// </summary>
        const int Count = ExploredMap.TileSize * ExploredMap.TileSize;
        const int ChunkSize = 16;

        public readonly BlockId[] Blocks = new BlockId[Count];
        public readonly short[] Heights = new short[Count];
        public readonly byte[] Water = new byte[Count];

        /// <summary>Goes up whenever a chunk write changes a column.</summary>
        public int Version { get; private set; }

        /// <summary>The state in the file is not the state in memory. Cleared once it is written down.</summary>
        public bool Unsaved { get; set; }

        public MapTile(int x, int z)
        {
            X = x;
            Z = z;
        }

        /// <summary>Tile coordinates: block coordinates divided by the tile size.</summary>
        public int X { get; }
        public int Z { get; }

        public MapColumn Get(int x, int z)
        {
            // x and z are local, 0..255. Columns run along x, row by row in z.
            int i = x + z * ExploredMap.TileSize;
            return new MapColumn { Block = Blocks[i], Height = Heights[i], Water = Water[i] };
        }

        /// <summary>Coordinates within the tile of the chunk's own origin.</summary>
        public void SetChunk(int x0, int z0, MapColumn[] columns)
        {
            bool changed = false;
            for (int z = 0; z < ChunkSize; z++)
            {
                for (int x = 0; x < ChunkSize; x++)
                {
                    MapColumn column = columns[x + z * ChunkSize];
                    // x0 and z0 must lie within 0..240 so the whole chunk fits the tile.
                    int i = (x0 + x) + (z0 + z) * ExploredMap.TileSize;
                    // An identical rewrite changes nothing, so recording the same chunk again
                    // neither bumps Version nor causes another save.
                    if (Blocks[i] == column.Block && Heights[i] == column.Height && Water[i] == column.Water) continue;

                    Blocks[i] = column.Block;
                    Heights[i] = column.Height;
                    Water[i] = column.Water;
                    changed = true;
                }
            }

            if (!changed) return;
            Version++;
            Unsaved = true;
        }
    }
}
