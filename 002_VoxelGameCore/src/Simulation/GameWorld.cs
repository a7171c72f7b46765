/*
 * Holds the voxel world as three chunk stores: edited chunks, a bounded cache of freshly generated
 * chunks, and "made" chunks handed in from elsewhere. Reads look in the edited store first and
 * otherwise fall back to a cached or newly generated chunk. Writes move a chunk into the edited
 * store, mark it dirty and raise BlockChanged. Callers collect the dirty chunks with
 * TakeDirtyChunks and can drop made chunks that lie far from a set of positions. A coordinate is
 * kept in at most one store: promoting or restoring a chunk removes it from the other two.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    public sealed class GameWorld : IBlockView
    {
        public const int GeneratedChunkCacheSize = 256;

        /// <summary>
        /// Chunks that were edited or restored; they are never evicted, and they win over both
        /// caches on every read.
        /// </summary>
        private readonly Dictionary<ChunkPos, ChunkData> _chunks = new Dictionary<ChunkPos, ChunkData>();
        private readonly HashSet<ChunkPos> _dirtyChunks = new HashSet<ChunkPos>();
        /// <summary>
        /// Generated but untouched chunks, evicted first-in-first-out through _generatedOrder once
        /// there are more than GeneratedChunkCacheSize of them.
        /// </summary>
        private readonly Dictionary<ChunkPos, ChunkData> _generated = new Dictionary<ChunkPos, ChunkData>();
        private readonly Queue<ChunkPos> _generatedOrder = new Queue<ChunkPos>();
        /// <summary>
        /// Chunks supplied through KeepMade; these stay until LetGoOfMadeChunksFarFrom or a
        /// promotion removes them.
        /// </summary>
        private readonly Dictionary<ChunkPos, ChunkData> _made = new Dictionary<ChunkPos, ChunkData>();
        /// <summary>
        /// Reused scratch list, because _made cannot be changed while its keys are being
        /// enumerated.
        /// </summary>
        private readonly List<ChunkPos> _madeToLetGo = new List<ChunkPos>();
        public const int MadeChunkReach = 17;
        public PlantedTrees PlantedTrees { get; } = new PlantedTrees();

        public GameWorld(TerrainSettings terrain, BlockCatalog blocks)
        {
            if (terrain == null)
            {
                throw new ArgumentNullException(nameof(terrain));
            }

            // The settings are cloned, so later changes to the caller's object do not reach this
            // world; Heights is read from the clone.
            Terrain = terrain.Clone();
            Heights = Terrain.Heights;
            Blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
            Generator = TerrainGenerator.Shared(Terrain);
            Queries = new BlockQueries(this);
        }

        public BlockQueries Queries { get; }

        public event Action<BlockPos, BlockId, byte> BlockChanged;
        internal event Action<ChunkPos> ChunkCopied;

        public TerrainSettings Terrain { get; }
        public BlockCatalog Blocks { get; }
        public HeightRange Heights { get; }
        public TerrainGenerator Generator { get; }
        public int ChunkCount => _chunks.Count;
        public int CachedChunkCount => _generated.Count;
        public int MadeChunkCount => _made.Count;

        /// <summary>
        /// Does nothing for a coordinate that is already edited or cached, so a supplied chunk
        /// never replaces one that is already held.
        /// </summary>
        internal void KeepMade(ChunkData chunk)
        {
            ChunkPos coordinate = chunk.Coordinate;
            if (!_chunks.ContainsKey(coordinate) && !_generated.ContainsKey(coordinate))
            {
                _made[coordinate] = chunk;
            }
        }

        /// <summary>
        /// A made chunk survives if it is within MadeChunkReach of at least one entry in near,
        /// compared against 17 × 17 = 289. If near is empty, every made chunk is dropped.
        /// </summary>
        public void LetGoOfMadeChunksFarFrom(IReadOnlyList<ChunkPos> near)
        {
            _madeToLetGo.Clear();
            foreach (ChunkPos coordinate in _made.Keys)
            {
                bool keep = false;
                for (int i = 0; i < near.Count && !keep; i++)
                {
                    keep = coordinate.SqrDistanceTo(near[i]) <= MadeChunkReach * MadeChunkReach;
                }
                if (!keep)
                {
                    _madeToLetGo.Add(coordinate);
                }
            }
            foreach (ChunkPos coordinate in _madeToLetGo)
            {
                _made.Remove(coordinate);
            }
        }

        /// <summary>
        /// Adds up the sizes of all three stores, so a chunk that is only cached still counts.
        /// </summary>
        public long ChunkMemoryBytes
        {
            get
            {
                long bytes = 0;
                foreach (ChunkData chunk in _chunks.Values)
                {
                    bytes += chunk.MemoryBytes;
                }
                foreach (ChunkData chunk in _generated.Values)
                {
                    bytes += chunk.MemoryBytes;
                }
                foreach (ChunkData chunk in _made.Values)
                {
                    bytes += chunk.MemoryBytes;
                }
                return bytes;
            }
        }

        public int DirtyChunkCount => _dirtyChunks.Count;

        /// <summary>
        /// Returns the live edited chunk objects, not copies, and clears the dirty set. A second
        /// call with no edits in between returns an empty list.
        /// </summary>
        public List<ChunkData> TakeDirtyChunks()
        {
            List<ChunkData> chunks = new List<ChunkData>(_dirtyChunks.Count);
            foreach (ChunkPos coordinate in _dirtyChunks)
            {
                chunks.Add(_chunks[coordinate]);
            }
            _dirtyChunks.Clear();
            return chunks;
        }

        /// <summary>
        /// Coordinates that have no edited chunk are ignored, so every dirty entry can be looked up
        /// in _chunks.
        /// </summary>
        public void MarkChunkDirty(ChunkPos coordinate)
        {
            if (_chunks.ContainsKey(coordinate))
            {
                _dirtyChunks.Add(coordinate);
            }
        }

        /// <summary>
        /// Installs the chunk as edited and removes any cached version, so it is not marked dirty.
        /// It is rejected when its height range compares unequal to the world's.
        /// </summary>
        public void RestoreChunk(ChunkData chunk)
        {
            if (chunk == null)
            {
                throw new ArgumentNullException(nameof(chunk));
            }
            if (chunk.Heights != Heights)
            {
                throw new ArgumentException($"The chunk {chunk.Coordinate} spans {chunk.Heights}, the world {Heights}.", nameof(chunk));
            }

            _chunks[chunk.Coordinate] = chunk;
            _generated.Remove(chunk.Coordinate);
            _made.Remove(chunk.Coordinate);
        }

        /// <summary>
        /// Only scans edited chunks. Results are in the same order as the blocks argument. indexOf
        /// maps a block byte to its first position in blocks plus one, so 0 means "not searched".
        /// </summary>
        public List<BlockPos>[] FindBlocks(params BlockId[] blocks)
        {
            if (blocks == null)
            {
                throw new ArgumentNullException(nameof(blocks));
            }

            List<BlockPos>[] results = new List<BlockPos>[blocks.Length];
            int[] indexOf = new int[GeneratedChunkCacheSize];
            for (int i = 0; i < blocks.Length; i++)
            {
                results[i] = new List<BlockPos>();
                // Only the first occurrence of a repeated id gets the slot. For example, with
                // [Stone, Dirt, Stone], Stone maps to 1 and Dirt to 2.
                if (indexOf[(byte)blocks[i]] == 0)
                {
                    indexOf[(byte)blocks[i]] = i + 1;
                }
            }

            foreach (ChunkData chunk in _chunks.Values)
            {
                int baseX = chunk.Coordinate.X * 16;
                int baseZ = chunk.Coordinate.Z * 16;
                for (int section = 0; section < chunk.SectionCount; section++)
                {
                    int bottom = Heights.BottomOf(section);
                    BlockId[] data = chunk.SectionBlocks(section);
                    // A section without a block array holds one block throughout, so all 4096
                    // positions are added at once when that block is searched.
                    if (data == null)
                    {
                        int index = indexOf[(byte)chunk.UniformBlock(section)];
                        if (index != 0)
                        {
                            AddSection(results[index - 1], baseX, bottom, baseZ);
                        }
                        continue;
                    }

                    for (int i = 0; i < 4096; i++)
                    {
                        int index = indexOf[(byte)data[i]];
                        if (index != 0)
                        {
                            // The index layout is x in the low 4 bits, z in the next 4 and y above
                            // them. For example, i = 300 gives x = 12, z = 2 and y = bottom + 1.
                            results[index - 1].Add(new BlockPos(baseX + (i & 15), bottom + (i >> 8),
                                baseZ + ((i >> 4) & 15)));
                        }
                    }
                }
            }

            // Repeated ids copy their results from their first occurrence. In the example,
            // results[2] receives everything found for results[0].
            for (int i = 0; i < blocks.Length; i++)
            {
                int source = indexOf[(byte)blocks[i]] - 1;
                if (source != i)
                {
                    results[i].AddRange(results[source]);
                }
            }
            return results;
        }

        private static void AddSection(List<BlockPos> list, int baseX, int bottom, int baseZ)
        {
            for (int y = bottom; y < bottom + 16; y++)
            {
                for (int z = 0; z < 16; z++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        list.Add(new BlockPos(baseX + x, y, baseZ + z));
                    }
                }
            }
        }

        public BlockId GetBlock(BlockPos block)
        {
            // Heights outside the world range read as air and never create or generate a chunk.
            if (!Heights.Contains(block.Y))
            {
                return BlockId.Air;
            }

            ChunkPos coordinate = VoxelMath.BlockToChunk(block);
            if (!_chunks.TryGetValue(coordinate, out ChunkData? chunk))
            {
                chunk = GeneratedChunk(coordinate);
            }
            BlockPos local = VoxelMath.BlockToLocal(block);
            return chunk.GetBlock(local.X, local.Y, local.Z);
        }

        internal bool IsEdited(ChunkPos coordinate) => _chunks.ContainsKey(coordinate);

        internal ChunkData ChunkForReading(ChunkPos coordinate)
        {
            return _chunks.TryGetValue(coordinate, out ChunkData? chunk) ? chunk : GeneratedChunk(coordinate);
        }

        /// <summary>
        /// The chunk returned here can be evicted by later generation, and a later read may then
        /// build it again. Callers should not keep a reference and expect it to stay cached.
        /// </summary>
        private ChunkData GeneratedChunk(ChunkPos coordinate)
        {
            if (_generated.TryGetValue(coordinate, out ChunkData? chunk) || _made.TryGetValue(coordinate, out chunk))
            {
                return chunk;
            }

            chunk = new ChunkData(coordinate, Heights);
            Generator.Fill(chunk);
            _generated.Add(coordinate, chunk);
            _generatedOrder.Enqueue(coordinate);
            // A loop rather than one removal, so the cache shrinks back to the limit whatever its
            // size.
            while (_generated.Count > GeneratedChunkCacheSize)
            {
                _generated.Remove(_generatedOrder.Dequeue());
            }
            return chunk;
        }

        /// <summary>
        /// Succeeds only when the block is wood and the tree found, from planted trees first and
        /// otherwise from the generator, is of that same wood.
        /// </summary>
        public bool TryGetTree(BlockPos block, out TreeShape tree)
        {
            tree = default;
            BlockId wood = GetBlock(block);
            if (!Trees.IsWood(wood))
            {
                return false;
            }
            return (PlantedTrees.TryFind(block, out tree) || Generator.TryGetTree(block, out tree)) && tree.Wood == wood;
        }

        public byte GetState(BlockPos block)
        {
            if (!Heights.Contains(block.Y))
            {
                return 0;
            }

            ChunkPos coordinate = VoxelMath.BlockToChunk(block);
            if (!_chunks.TryGetValue(coordinate, out ChunkData? chunk))
            {
                chunk = GeneratedChunk(coordinate);
            }
            BlockPos local = VoxelMath.BlockToLocal(block);
            return chunk.GetState(local.X, local.Y, local.Z);
        }

        public bool SetBlock(BlockPos block, BlockId blockId, byte state = 0)
        {
            if (!Heights.Contains(block.Y))
            {
                return false;
            }

            ChunkPos coordinate = VoxelMath.BlockToChunk(block);
            ChunkData chunk = GetOrCreateChunk(coordinate);
            BlockPos local = VoxelMath.BlockToLocal(block);
            // Writing the value that is already there returns true without marking the chunk dirty
            // or raising BlockChanged.
            if (chunk.GetBlock(local.X, local.Y, local.Z) == blockId && chunk.GetState(local.X, local.Y, local.Z) == state)
            {
                return true;
            }
            chunk.SetBlock(local.X, local.Y, local.Z, blockId, state);
            _dirtyChunks.Add(coordinate);
            BlockChanged?.Invoke(block, blockId, state);
            return true;
        }

        public ChunkData CopyChunk(ChunkPos coordinate)
        {
            // The event is raised before the lookup, whatever store ends up serving the copy.
            ChunkCopied?.Invoke(coordinate);
            if (_chunks.TryGetValue(coordinate, out ChunkData? chunk) || _generated.TryGetValue(coordinate, out chunk) || _made.TryGetValue(coordinate, out chunk))
            {
                return chunk.Clone();
            }

            chunk = new ChunkData(coordinate, Heights);
            Generator.Fill(chunk);
            return chunk;
        }

        /// <summary>
        /// Scans down from the top and returns one above the highest colliding block. For example,
        /// a top collider at y = 63 gives 64. A column with nothing solid gives MaxY.
        /// </summary>
        public int GetStandingHeight(int blockX, int blockZ)
        {
            for (int y = Heights.MaxY - 1; y >= Heights.MinY; y--)
            {
                if (Queries.Collides(new BlockPos(blockX, y, blockZ)))
                {
                    return y + 1;
                }
            }
            return Heights.MaxY;
        }

        /// <summary>
        /// Promotes a cached or made chunk into the edited store instead of regenerating it, so
        /// nothing already read is lost.
        /// </summary>
        private ChunkData GetOrCreateChunk(ChunkPos coordinate)
        {
            if (!_chunks.TryGetValue(coordinate, out ChunkData? chunk))
            {
                if (_generated.TryGetValue(coordinate, out chunk))
                {
                    _generated.Remove(coordinate);
                }
                else if (_made.TryGetValue(coordinate, out chunk))
                {
                    _made.Remove(coordinate);
                }
                else
                {
                    chunk = new ChunkData(coordinate, Heights);
                    Generator.Fill(chunk);
                }
                _chunks.Add(coordinate, chunk);
            }
            return chunk;
        }
    }
}
