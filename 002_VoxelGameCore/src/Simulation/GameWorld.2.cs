using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation {
	public sealed class GameWorld : IBlockView {

		public const int GeneratedChunkCacheSize = 256;


		private readonly Dictionary<ChunkPos, ChunkData> _chunks = new Dictionary<ChunkPos, ChunkData>();
		private readonly HashSet<ChunkPos> _dirtyChunks = new HashSet<ChunkPos>();

		// Chunks that nobody edited are re-derived by the generator on demand, instead of being
		// kept forever. The cache is bounded, and the oldest entry is evicted first.
		private readonly Dictionary<ChunkPos, ChunkData> _generated = new Dictionary<ChunkPos, ChunkData>();
		private readonly Queue<ChunkPos> _generatedOrder = new Queue<ChunkPos>();

		// Trees that were planted; they are looked up before the generator's own trees.
		public PlantedTrees PlantedTrees { get; } = new PlantedTrees();

		public GameWorld(TerrainSettings terrain, BlockCatalog blocks) {
			if (terrain == null) {
				throw new ArgumentNullException("terrain");
			}

			Terrain = terrain.Clone();
			Heights = Terrain.Heights;
			Blocks = blocks ?? throw new ArgumentNullException("blocks");
			Generator = TerrainGenerator.Shared(Terrain);
			Queries = new BlockQueries(this);
		}

		public BlockQueries Queries { get; }


		public event Action<BlockPos, BlockId, byte> BlockChanged;

		// Raised for every copied chunk, edited or not.
		internal event Action<ChunkPos> ChunkCopied;

		public TerrainSettings Terrain { get; }
		public BlockCatalog Blocks { get; }

		// The range global block heights are measured against.
		public HeightRange Heights { get; }
		public TerrainGenerator Generator { get; }

		public int ChunkCount {
			get { return _chunks.Count; }
		}

		public int CachedChunkCount {
			get { return _generated.Count; }
		}

		public long ChunkMemoryBytes {
			get {
				long total = 0;
				foreach (ChunkData chunk in _chunks.Values) {
					total += chunk.MemoryBytes;
				}
				foreach (ChunkData chunk in _generated.Values) {
					total += chunk.MemoryBytes;
				}
				return total;
			}
		}


		public int DirtyChunkCount {
			get { return _dirtyChunks.Count; }
		}

		public List<ChunkData> TakeDirtyChunks() {
			var result = new List<ChunkData>(_dirtyChunks.Count);
			foreach (ChunkPos coordinate in _dirtyChunks) {
				// This lookup always succeeds: a coordinate only becomes dirty while its chunk is
				// in _chunks, and nothing removes from _chunks. The list holds the live chunks.
				result.Add(_chunks[coordinate]);
			}
			_dirtyChunks.Clear();
			return result;
		}

		// A flag, not an edit: only edited chunks can be marked.
		public void MarkChunkDirty(ChunkPos coordinate) {
			if (_chunks.ContainsKey(coordinate)) {
				_dirtyChunks.Add(coordinate);
			}
		}

		public void RestoreChunk(ChunkData chunk) {
			if (chunk == null) {
				throw new ArgumentNullException("chunk");
			}
			// Section bottoms and height checks come from the world's Heights, so a chunk spanning
			// another range would be read at the wrong heights.
			if (chunk.Heights != Heights) {
				throw new ArgumentException(
					string.Format("The chunk {0} spans {1}, the world {2}.", chunk.Coordinate, chunk.Heights, Heights),
					"chunk");
			}
			_chunks[chunk.Coordinate] = chunk;
			// Reads look in _chunks first. Dropping the cached chunk keeps ChunkMemoryBytes from
			// counting the coordinate twice.
			_generated.Remove(chunk.Coordinate);
		}


		// The edited chunks are scanned once, whatever the number of ids sought.
		public List<BlockPos>[] FindBlocks(params BlockId[] blocks) {
			if (blocks == null) {
				throw new ArgumentNullException("blocks");
			}

			var found = new List<BlockPos>[blocks.Length];
			// One more than the id's first position in the result, or 0 when the id is not sought.
			var wanted = new int[GeneratedChunkCacheSize];
			for (int i = 0; i < blocks.Length; i++) {
				found[i] = new List<BlockPos>();
				// Only the first occurrence of a repeated id is recorded here.
				if (wanted[(byte) blocks[i]] == 0) {
					wanted[(byte) blocks[i]] = i + 1;
				}
			}

			foreach (ChunkData chunk in _chunks.Values) {
				// Chunks are 16 blocks wide, so chunk X -2 starts at block x -32.
				int baseX = chunk.Coordinate.X * 16;
				int baseZ = chunk.Coordinate.Z * 16;

				for (int section = 0; section < chunk.SectionCount; section++) {
					int bottom = Heights.BottomOf(section);
					BlockId[] blockIds = chunk.SectionBlocks(section);
					if (blockIds == null) {
						// A uniform section: one lookup, not 4096.
						int index = wanted[(byte) chunk.UniformBlock(section)];
						if (index != 0) {
							AddSection(found[index - 1], baseX, bottom, baseZ);
						}
						continue;
					}

					// i only counts up, so the loop nesting must match the section's layout: i = x
					// + 16*z + 256*y, which makes i = 17 the block at x 1, z 1, y 0.
					int i = 0;
					for (int y = 0; y < 16; y++) {
						for (int z = 0; z < 16; z++) {
							for (int x = 0; x < 16; x++) {
								int index = wanted[(byte) blockIds[i]];
								if (index != 0) {
									found[index - 1].Add(new BlockPos(baseX + x, bottom + y, baseZ + z));
								}
								i++;
							}
						}
					}
				}
			}

			// An id sought more than once gets the same positions in each of its lists.
			for (int i = 0; i < blocks.Length; i++) {
				// The first occurrence is never copied into, so by now its list holds only scanned
				// positions.
				int earlier = wanted[(byte) blocks[i]] - 1;
				if (earlier != i) {
					found[i].AddRange(found[earlier]);
				}
			}

			return found;
		}

		private static void AddSection(List<BlockPos> list, int baseX, int bottom, int baseZ) {
			for (int y = bottom; y < bottom + 16; y++) {
				for (int z = 0; z < 16; z++) {
					for (int x = 0; x < 16; x++) {
						list.Add(new BlockPos(baseX + x, y, baseZ + z));
					}
				}
			}
		}

		public BlockId GetBlock(BlockPos block) {
			// Outside the world's heights everything reads as air, and no chunk is generated.
			if (!Heights.Contains(block.Y)) {
				return BlockId.Air;
			}
			var chunkPos = VoxelMath.BlockToChunk(block);

			if (!_chunks.TryGetValue(chunkPos, out ChunkData edited)) {
				// Reading an unedited chunk can generate it and evict the oldest cached one.
				edited = GeneratedChunk(chunkPos);
			}
			BlockPos local = VoxelMath.BlockToLocal(block);
			return edited.GetBlock(local.X, local.Y, local.Z);
		}

		internal bool IsEdited(ChunkPos coordinate) {
			return _chunks.ContainsKey(coordinate);
		}

		// The chunk itself, live: no copy is taken. Generated chunks borrow the cache,
		// so the caller must not keep, retain or modify the result.
		internal ChunkData ChunkForReading(ChunkPos coordinate) {
			if (!_chunks.TryGetValue(coordinate, out ChunkData edited)) {
				return GeneratedChunk(coordinate);
			}
			return edited;
		}

		private ChunkData GeneratedChunk(ChunkPos coordinate) {
			if (_generated.TryGetValue(coordinate, out ChunkData cached)) {
				return cached;
			}

			cached = new ChunkData(coordinate, Heights);
			Generator.Fill(cached);
			_generated.Add(coordinate, cached);
			_generatedOrder.Enqueue(coordinate);

			// The queue may still hold chunks that were edited or restored since; removing
			// those from the cache does nothing.
			while (_generated.Count > GeneratedChunkCacheSize) {
				// Every cached coordinate is still in the queue, and none is queued twice, so the
				// loop ends before the queue runs dry. A stale entry removes nothing, and the next
				// one is tried.
				_generated.Remove(_generatedOrder.Dequeue());
			}
			return cached;
		}

		// A planted tree is looked up first, then the generator's; the tree counts only
		// when its wood is the block's.
		public bool TryGetTree(BlockPos block, out TreeShape tree) {
			tree = default(TreeShape);
			BlockId wood = GetBlock(block);
			if (Trees.IsWood(wood)) {
				if (PlantedTrees.TryFind(block, out tree) || Generator.TryGetTree(block, out tree)) {
					// A planted tree of other wood gives false, and the generator's tree is then
					// not asked.
					return tree.Wood == wood;
				}
			}
			return false;
		}

		public byte GetState(BlockPos block) {
			if (!Heights.Contains(block.Y)) {
				return 0;
			}
			var chunkPos = VoxelMath.BlockToChunk(block);

			if (!_chunks.TryGetValue(chunkPos, out ChunkData edited)) {
				edited = GeneratedChunk(chunkPos);
			}
			BlockPos local = VoxelMath.BlockToLocal(block);
			return edited.GetState(local.X, local.Y, local.Z);
		}

		// A block can be placed in any chunk within the world's heights, edited or not.
		public bool SetBlock(BlockPos block, BlockId blockId, byte state = 0) {
			if (!Heights.Contains(block.Y)) {
				return false;
			}

			var chunkPos = VoxelMath.BlockToChunk(block);
			ChunkData chunk = GetOrCreateChunk(chunkPos);

			BlockPos local = VoxelMath.BlockToLocal(block);
			// When nothing changes, the chunk has still become an edited one, but it is neither
			// marked dirty nor announced.
			if (chunk.GetBlock(local.X, local.Y, local.Z) == blockId
				&& chunk.GetState(local.X, local.Y, local.Z) == state) {
				return true;
			}
			chunk.SetBlock(local.X, local.Y, local.Z, blockId, state);

			_dirtyChunks.Add(chunkPos);
			BlockChanged?.Invoke(block, blockId, state);
			return true;
		}

		public ChunkData CopyChunk(ChunkPos coordinate) {
			ChunkCopied?.Invoke(coordinate);
			if (_chunks.TryGetValue(coordinate, out ChunkData edited) || _generated.TryGetValue(coordinate, out edited)) {
				return edited.Clone();
			}
			// This chunk is neither edited nor cached, so it is generated for the copy alone and
			// is not added to the cache.
			var chunk = new ChunkData(coordinate, Heights);
			Generator.Fill(chunk);
			return chunk;
		}

		// The y to stand at: the block above the highest colliding one, or the world's
		// top when none collides.
		public int GetStandingHeight(int blockX, int blockZ) {
			// The scan starts at MaxY - 1: with MinY 0 and MaxY 256, y runs from 255 down to 0,
			// and a colliding block at 63 gives 64.
			for (int y = Heights.MaxY - 1; y >= Heights.MinY; y--) {
				if (Queries.Collides(new BlockPos(blockX, y, blockZ))) {
					return y + 1;
				}
			}
			return Heights.MaxY;
		}

		private ChunkData GetOrCreateChunk(ChunkPos coordinate) {
			if (!_chunks.TryGetValue(coordinate, out ChunkData chunk)) {
				if (_generated.TryGetValue(coordinate, out chunk)) {
					// The cached terrain becomes the edited chunk, and its queue entry stays
					// behind as a stale one.
					_generated.Remove(coordinate);
				} else {
					// The terrain, not void, is the base a player edits on.
					chunk = new ChunkData(coordinate, Heights);
					Generator.Fill(chunk);
				}
				_chunks.Add(coordinate, chunk);
			}
			return chunk;
		}
	}
}
