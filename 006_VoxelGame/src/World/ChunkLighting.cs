using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// Works out a chunk's light: sky light falls down each column and spreads sideways, block
    /// light spreads out of the blocks that give it. Each step away costs one level, plus the
    /// filter of the cell it enters; a filter of 15 stops it. The chunk's neighbours, as far as
    /// light reaches (15 cells), take part, so light crosses the chunk's edges.
    /// A light is packed into one byte: sky in the high four bits, block in the low four.
    /// </summary>
    public sealed class ChunkLighting
    {
        private const int Full = 15;
        private const int Margin = 15;
        private const int Across = 16 + 2 * Margin;

        // Scratch reused by every Compute, sized by the height of the last one.
        private byte[] _sky = new byte[0];
        private byte[] _block = new byte[0];
        private byte[] _filter = new byte[0];
        private readonly Queue<int> _queue = new Queue<int>();
        private byte[] _column = new byte[0];

        public static byte Pack(int sky, int block) => (byte)((sky << 4) | block);

        public static int Sky(byte light) => light >> 4;

        public static int Block(byte light) => light & 15;

        /// <summary>
        /// Works out the light of sections <paramref name="fromSection"/> to
        /// <paramref name="toSection"/> of <paramref name="data"/> into <paramref name="into"/>.
        /// <paramref name="neighbour"/> gives the chunk at an offset of -1, 0 or 1 on each axis,
        /// or null where it is absent; an absent chunk neither gives nor passes light.
        /// </summary>
        public void Compute(ChunkData data, Func<int, int, ChunkData> neighbour, BlockCatalog blocks,
            ChunkLight into, int fromSection, int toSection)
        {
            HeightRange heights = data.Heights;
            int bottom = heights.BottomOf(fromSection);
            int height = (toSection - fromSection + 1) * 16;
            int cells = Across * Across * height;
            if (_sky.Length != cells)
            {
                _sky = new byte[cells];
                _block = new byte[cells];
                _filter = new byte[cells];
            }
            if (_column.Length != heights.Height) _column = new byte[heights.Height];

            // The sky falling down each column, the light of each block and how much each cell
            // filters; a cell of an absent chunk filters everything.
            for (int wz = 0; wz < Across; wz++)
            for (int wx = 0; wx < Across; wx++)
            {
                int dx = wx < Margin ? -1 : wx >= Margin + 16 ? 1 : 0;
                int dz = wz < Margin ? -1 : wz >= Margin + 16 ? 1 : 0;
                ChunkData chunk = dx == 0 && dz == 0 ? data : neighbour(dx, dz);
                int x = wx - Margin - dx * 16, z = wz - Margin - dz * 16;
                if (chunk == null)
                {
                    for (int y = 0; y < height; y++)
                    {
                        int i = IndexOf(wx, y, wz);
                        _sky[i] = 0;
                        _block[i] = 0;
                        _filter[i] = Full;
                    }
                    continue;
                }
                ChunkBuildJob.SkyFall(blocks, chunk, x, z, _column, 0);
                for (int y = 0; y < height; y++)
                {
                    int i = IndexOf(wx, y, wz);
                    BlockId id = chunk.GetBlock(x, bottom + y, z);
                    _filter[i] = (byte)Math.Min(Full, blocks.LightFilterOf(id, chunk.GetState(x, bottom + y, z)));
                    _sky[i] = _column[bottom + y - heights.MinY];
                    _block[i] = (byte)Math.Min(Full, blocks.LightEmissionOf(id));
                }
            }

            Spread(_sky, height);
            Spread(_block, height);

            for (int y = 0; y < height; y++)
            for (int z = 0; z < 16; z++)
            for (int x = 0; x < 16; x++)
            {
                int i = IndexOf(x + Margin, y, z + Margin);
                into.Set(x, bottom + y, z, Pack(_sky[i], _block[i]));
            }
        }

        /// <summary>Spreads every light of a layer out to the cells around it, one level less a step.</summary>
        private void Spread(byte[] light, int height)
        {
            _queue.Clear();
            for (int i = 0; i < light.Length; i++)
                if (light[i] > 1) _queue.Enqueue(i);

            while (_queue.Count > 0)
            {
                int i = _queue.Dequeue();
                int level = light[i];
                int x = i % Across, z = i / Across % Across, y = i / (Across * Across);
                for (int side = 0; side < 6; side++)
                {
                    int nx = x, ny = y, nz = z;
                    switch (side)
                    {
                        case 0: nx--; break;
                        case 1: nx++; break;
                        case 2: nz--; break;
                        case 3: nz++; break;
                        case 4: ny--; break;
                        default: ny++; break;
                    }
                    if ((uint)nx >= Across || (uint)nz >= Across || (uint)ny >= (uint)height) continue;
                    int n = IndexOf(nx, ny, nz);
                    int filter = _filter[n];
                    if (filter >= Full) continue;
                    int reached = level - 1 - filter;
                    if (reached <= light[n]) continue;
                    light[n] = (byte)reached;
                    if (reached > 1) _queue.Enqueue(n);
                }
            }
        }

        private static int IndexOf(int x, int y, int z) => (y * Across + z) * Across + x;
    }
}
