using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;
using VoxelGame.Looks;

namespace VoxelGame.World
{
    /// <summary>
    /// Lights a target chunk and meshes its sections from the data around it. Self-contained so the
    /// same work runs just as well on a worker thread: it reads only plain chunk data, never a
    /// MonoBehaviour, and writes its results into buffers it owns.
    /// </summary>
    public sealed class ChunkBuildJob
    {
        public enum Work { Light, Mesh }

        /// <summary>Index of the chunk being built within the 3x3 area.</summary>
        public const int Centre = 4;

        private const int MaxLight = 15;

        private readonly BlockCatalog _blocks;
        TerrainGenerator _guessGenerator;
        private readonly ChunkMeshBuilder _builder;

        private readonly System.Func<int, int, ChunkData> _neighbour;
        private readonly NeighborBlockSampler _sampleBlock;
        private readonly NeighborLightSampler _sampleLight;
        private readonly NeighborStateSampler _sampleState;

        /// <summary>Where the section being meshed records what it saw across its borders.</summary>
        private ChunkBorderRecord _border;

        /// <summary>
        /// The 3x3 area, indexed by <see cref="IndexOf"/>. Owned by the job and refilled every run, so
        /// neither main thread nor worker allocates anything per chunk.
        /// </summary>
        private readonly ChunkData[] _area = new ChunkData[9];
        private readonly bool[] _present = new bool[9];

        /// <summary>The light already decided for a neighbour, where there is one.</summary>
        private readonly ChunkLight[] _light = new ChunkLight[9];
        private readonly bool[] _hasLight = new bool[9];
        private readonly bool[] _toGuess = new bool[9];
        private readonly ChunkPos[] _guessAt = new ChunkPos[9];
        readonly List<ChunkData> _guessed = new List<ChunkData>();
        private readonly ChunkLighting _lighting = new ChunkLighting();

        // What one run computed, one result per requested section.
        readonly List<int> _sections = new List<int>();
        private readonly List<SectionResult> _results = new List<SectionResult>();
        byte[] _standInSky = new byte[0];
        readonly bool[] _standInDone = new bool[18 * 18];

        public MapColumn[] MapColumns { get; } = new MapColumn[ChunkData.Size * ChunkData.Size];

        public Work Kind { get; private set; }
        public Chunk Target { get; private set; }
        public int Version { get; private set; }
        public ChunkPos Coordinate { get; private set; }

        public ChunkLight LightResult { get; private set; }
        public int ResultCount { get { return _sections.Count; } }
        public int ResultSection(int index) { return _sections[index]; }
        public MeshData ResultOpaque(int index) { return _results[index].Opaque; }
        public ChunkBorderRecord ResultBorder(int index) { return _results[index].Border; }
        public List<Vector3Int> ResultTurningParts(int index) { return _results[index].TurningParts; }

        /// <summary>
        /// The neighbours whose light the mesh run had to guess, one bit per neighbour in IndexOf order.
        /// A chunk meshed on such a guess is only an approximation and can be drawn again once that
        /// neighbour has a real light to read.
        /// </summary>
        public int LightGuessedTowards { get; private set; }

        // Anything thrown during the run, so it can be dealt with on the main thread.
        public System.Exception Error { get; private set; }

        public ChunkBuildJob(BlockCatalog blocks, IBlockUvProvider uvs)
        {
            _blocks = blocks ?? throw new System.ArgumentNullException("blocks");
            _builder = new ChunkMeshBuilder(blocks, uvs);
            HeightRange heights = new HeightRange(0, 16);
            for (int i = 0; i < _area.Length; i++)
            {
                _area[i] = new ChunkData(new ChunkPos(0, 0), heights);
                _light[i] = new ChunkLight(heights);
            }
            LightResult = new ChunkLight(heights);
            _neighbour = Neighbour;
            _sampleBlock = SampleBlock;
            _sampleLight = SampleLight;
            _sampleState = SampleState;
        }

        public void Prepare(Work kind, Chunk target, int version)
        {
            Kind = kind;
            Target = target;
            Coordinate = target.Data.Coordinate;
            Version = version;
            Error = null;
            System.Array.Clear(_present, 0, _present.Length);
            System.Array.Clear(_hasLight, 0, _hasLight.Length);
            System.Array.Clear(_toGuess, 0, _toGuess.Length);
            _guessed.Clear();
            _sections.Clear();
        }

        public void SetArea(int dx, int dz, ChunkData source)
        {
            int index = IndexOf(dx, dz);
            _present[index] = source != null;
            _toGuess[index] = false;
            if (source != null)
            {
                _area[index].CopyFrom(source);
            }
        }

        /// <summary>
        /// Ask for a chunk that does not exist yet to be generated during the run, so the target is judged
        /// against the ground it will have rather than against open air.
        /// </summary>
        public void GuessArea(int dx, int dz, ChunkPos coordinate, TerrainGenerator generator)
        {
            int index = IndexOf(dx, dz);
            _present[index] = true;
            _toGuess[index] = true;
            _guessAt[index] = coordinate;
            _guessGenerator = generator ?? throw new System.ArgumentNullException("generator");
        }

        /// <summary>The chunks this run made up, which the caller may store for use next time.</summary>
        public IReadOnlyList<ChunkData> Guessed { get { return _guessed; } }

        void MakeGuesses()
        {
            for (int i = 0; i < 9; i++)
            {
                if (!_toGuess[i]) continue;

                ChunkData chunk = new ChunkData(_guessAt[i], _area[Centre].Heights);
                _guessGenerator.Fill(chunk);
                _area[i].CopyFrom(chunk);
                _guessed.Add(chunk);
            }
        }

        public void SetNeighbourLight(int dx, int dz, ChunkLight light)
        {
            int index = IndexOf(dx, dz);
            _hasLight[index] = light != null;
            if (light != null)
            {
                _light[index].CopyFrom(light);
            }
        }

        public void SetSections(List<int> sections)
        {
            _sections.Clear();
            _sections.AddRange(sections);
        }

        public void Run()
        {
            try
            {
                Execute();
            }
            catch (System.Exception error)
            {
                Error = error;
                return;
            }
        }

        /// <summary>
        /// Guesses must be filled before anything reads the area, and the opaque cache must be
        /// reset because every run brings new area contents.
        /// </summary>
        void Execute()
        {
            ChunkData target = _area[Centre];
            MakeGuesses();
            ForgetOpaqueSections();

            if (Kind == Work.Light)
            {
                // Cleared even when nothing draws, so a run with no drawn section leaves an empty
                // light rather than the previous chunk's.
                LightResult.Clear(target.Heights);
                // Light the run of drawn sections and one more section on either side of it.
                int from;
                int to;
                if (FindDrawnRun(out from, out to))
                {
                    // For example, with 8 sections and sections 2 to 5 drawn, sections 1 to 6 are
                    // lit; if 0 to 7 are drawn, the clamps keep it to 0 to 7.
                    _lighting.Compute(
                        target, _neighbour, _blocks, LightResult,
                        System.Math.Max(0, from - 1), System.Math.Min(target.SectionCount - 1, to + 1));
                }
                // A light run never meshes or captures the map.
                return;
            }

            // Reset before the sections are meshed, since SampleLight only ever sets bits.
            LightGuessedTowards = 0;

            // The stand-in sky is kept per block column of the target and the ring around it.
            int edge = ChunkData.Size + 2;
            // One entry per column of the target plus a one-block ring; with a Size of 16 that is
            // 18 * 18 = 324 columns, each one world height tall.
            int gated = edge * edge;
            if (_standInSky.Length != gated * target.Heights.Height)
            {
                _standInSky = new byte[gated * target.Heights.Height];
            }
            System.Array.Clear(_standInDone, 0, _standInDone.Length);

            while (_results.Count < _sections.Count) _results.Add(new SectionResult());
            for (int i = 0; i < _sections.Count; i++)
            {
                int section = _sections[i];
                SectionResult result = _results[i];
                // Every requested section gets a cleared border, including those skipped below.
                result.Border.Clear(target.Heights.BottomOf(section));

                if (!Draws(section))
                {
                    // Nothing in it is drawn.
                    result.Opaque.Clear();
                    result.TurningParts.Clear();
                    continue;
                }

                // Points SampleBlock and SampleState at this section's record; set back to null
                // afterwards so later samples record nothing.
                _border = result.Border;
                _builder.BuildSection(target, section, result.Opaque, _sampleBlock, _light[Centre], _sampleLight, _sampleState, result.TurningParts);
            }
            _border = null;

            ExploredMap.Capture(target, _blocks, MapColumns);
        }

        /// <summary>
        /// Whether a section is worth meshing at all. A section of nothing but undrawn blocks answers that
        /// at once, and one that is buried - opaque with every neighbour opaque too - never would have
        /// drawn anything either.
        /// </summary>
        bool Draws(int section)
        {
            ChunkData target = _area[Centre];
            if (target.IsUniform(section) && !_blocks.IsDrawn(target.UniformBlock(section))) return false;
            if (!IsOpaqueSection(Centre, section)) return true;
            // The top of the world, or a section above or below that lets light through, leaves it exposed.
            if (section + 1 >= target.SectionCount || !IsOpaqueSection(Centre, section + 1)) return true;
            // Section 0 is not exposed by the bottom of the world, only by a see-through section
            // above it or beside it.
            if (section > 0 && !IsOpaqueSection(Centre, section - 1)) return true;
            // Slots 1, 3, 5 and 7 are the four side neighbours; corners are not considered. A
            // missing side neighbour leaves the section exposed, while a guessed one counts as
            // present.
            for (int i = 1; i < 9; i += 2)
            {
                if (!_present[i] || !IsOpaqueSection(i, section)) return true;
            }
            return false;
        }

        /// <summary>Whether a whole section of one chunk stops light from going through it.</summary>
        bool IsOpaqueSection(int index, int section)
        {
            // Layout is slot * section count + section; e.g. with 16 sections, slot 5 section 3 is
            // 83. Every chunk is indexed with the centre's section count.
            int slot = index * _opaqueSections + section;
            // Both answers are cached, so a section is scanned at most once per run.
            if (_opaque[slot] != 0) return _opaque[slot] > 0;

            ChunkData data = _area[index];
            bool opaque;
            if (data.IsUniform(section))
            {
                opaque = _blocks.IsOpaque(data.UniformBlock(section));
            }
            else
            {
                opaque = true;
                int start = data.Heights.BottomOf(section);
                // The scan stops at the first block that lets light through.
                for (int y = start; y < start + ChunkData.Size && opaque; y++)
                {
                    for (int z = 0; z < ChunkData.Size && opaque; z++)
                    {
                        for (int x = 0; x < ChunkData.Size && opaque; x++)
                        {
                            opaque = _blocks.IsOpaque(data.GetBlock(x, y, z));
                        }
                    }
                }
            }
            _opaque[slot] = opaque ? (sbyte)1 : (sbyte)-1;
            return opaque;
        }

        void ForgetOpaqueSections()
        {
            _opaqueSections = _area[Centre].SectionCount;
            if (_opaque.Length != _area.Length * _opaqueSections)
            {
                _opaque = new sbyte[_area.Length * _opaqueSections];
                return;
            }
            System.Array.Clear(_opaque, 0, _opaque.Length);
        }

        /// <summary>The vertical span of the drawn sections, or <paramref name="from"/> left below zero when nothing draws.</summary>
        bool FindDrawnRun(out int from, out int to)
        {
            from = -1;
            to = -1;
            for (int section = 0; section < _area[Centre].SectionCount; section++)
            {
                if (!Draws(section)) continue;
                if (from < 0) from = section;
                to = section;
            }
            return from >= 0;
        }

        /// <summary>Index into the 3x3 area for a neighbour offset; the target itself is at its centre.</summary>
        public static int IndexOf(int dx, int dz)
        {
            // dx and dz must be in -1..1: (-1,-1) gives 0, (0,0) gives 4, (1,1) gives 8.
            return (dz + 1) * 3 + (dx + 1);
        }

        /// <summary>
        /// Passed to the lighting; missing slots read as null, guessed ones as their generated
        /// data.
        /// </summary>
        ChunkData Neighbour(int dx, int dz)
        {
            int index = IndexOf(dx, dz);
            return _present[index] ? _area[index] : null;
        }

        /// <summary>
        /// Locate a block in local space and split it into the offset of the containing chunk (-1, 0 or 1
        /// on each axis) and the block's position within it.
        /// </summary>
        private static int Locate(Vector3Int local, out int x, out int z)
        {
            // Only reaches one chunk away. With a Size of 16, x = -1 gives offset -1 and 15, and x
            // = 16 gives offset 1 and 0.
            int size = ChunkData.Size;
            int offsetX = local.x < 0 ? -1 : local.x >= size ? 1 : 0;
            int offsetZ = local.z < 0 ? -1 : local.z >= size ? 1 : 0;
            x = local.x - offsetX * size;
            z = local.z - offsetZ * size;
            return IndexOf(offsetX, offsetZ);
        }

        /// <summary>
        /// Read a block from anywhere within one chunk of the target, in local space. Blocks outside any
        /// loaded chunk, or above or below the world, read as the empty block.
        /// </summary>
        private BlockId SampleBlock(Vector3Int local)
        {
            int index = Locate(local, out int x, out int z);
            ChunkData target = _area[Centre];
            // Height is judged by the target's range for every chunk.
            bool inReach = target.Heights.Contains(local.y);
            BlockId block = _present[index] && inReach
                ? _area[index].GetBlock(x, local.y, z)
                : default(BlockId);

            if (inReach)
            {
                // Record, for the border, whether the target's nearest block hides its face against this one.
                BlockId against = target.GetBlock(Mathf.Clamp(local.x, 0, ChunkData.Size - 1), local.y, Mathf.Clamp(local.z, 0, ChunkData.Size - 1));
                _border?.Record(local, _blocks.HidesFace(against, block));
            }
            return block;
        }

        /// <summary>Read a block's state from anywhere within one chunk of the target, recording it for the border.</summary>
        private byte SampleState(Vector3Int local)
        {
            int index = Locate(local, out int x, out int z);
            // A missing chunk, or a height outside the world, reads as state 0, which is still
            // recorded.
            byte state = _present[index] && _area[Centre].Heights.Contains(local.y)
                ? _area[index].GetState(x, local.y, z)
                : (byte)0;
            _border?.RecordState(local, state);
            return state;
        }

        /// <summary>
        /// The light of a cube one step from the target, in local space: the neighbour's own if it has
        /// one there; for a missing neighbour, the target's light at the nearest column, or open sky; for
        /// a loaded neighbour without light, the sky falling down its column.
        ///
        /// Any neighbour without light marks <see cref="LightGuessedTowards"/>.
        /// </summary>
        byte SampleLight(Vector3Int local)
        {
            int index = Locate(local, out int x, out int z);
            if (_hasLight[index])
            {
                ChunkLight light = _light[index];
                // A neighbour light without this height falls through to the sky worked out from
                // its blocks, and marks no guess.
                if (light.HasAt(local.y)) return light.Get(x, local.y, z);
            }
            else
            {
                // One bit per slot; e.g. the east neighbour, (1, 0), is slot 5 and sets bit 32.
                LightGuessedTowards |= 1 << index;
                if (!_present[index])
                {
                    // No chunk there: read the target's own light at the nearest column.
                    Vector3Int guess = new Vector3Int(Mathf.Clamp(local.x, 0, ChunkData.Size - 1), local.y, Mathf.Clamp(local.z, 0, ChunkData.Size - 1));
                    // Where the target has no light at that height, this reads as open sky.
                    return _light[Centre].GetOr(guess.x, guess.y, guess.z, OpenSky);
                }
            }
            if (!_present[index]) return OpenSky;

            // Work the sky down this column once per run and answer every later read from that.
            ChunkData data = _area[index];
            int height = data.Heights.Height;
            // Indexed by the local column, so the ring around the target shares one table; e.g.
            // with a Size of 16, (-1, 16) gives 0 + 17 * 18 = 306.
            int column = local.x + 1 + (local.z + 1) * (ChunkData.Size + 2);
            if (!_standInDone[column])
            {
                SkyFall(_blocks, data, x, z, _standInSky, column * height);
                _standInDone[column] = true;
            }
            return ChunkLighting.Pack(_standInSky[column * height + local.y - data.Heights.MinY], 0);
        }

        /// <summary>
        /// Writes the sky light reaching each block of one column of a chunk, from the top down, into
        /// <paramref name="into"/> starting at <paramref name="offset"/>.
        /// </summary>
        public static void SkyFall(BlockCatalog blocks, ChunkData data, int x, int z, byte[] into, int offset)
        {
            HeightRange heights = data.Heights;
            int light = MaxLight;
            // Starts at full light above the top block.
            for (int y = heights.MaxY - 1; y >= heights.MinY; y--)
            {
                if (light == 0)
                {
                    // Once light is gone, every block from here down to MinY is dark; the length
                    // counts both ends.
                    System.Array.Clear(into, offset, y - heights.MinY + 1);
                    return;
                }
                int section = heights.SectionOf(y);
                // Only while still at full light, since a partly filtered beam would have to be
                // copied block by block.
                if (light == MaxLight && data.IsUniform(section) && blocks.LightFilterOf(data.UniformBlock(section), data.UniformState(section)) == 0)
                {
                    // Nothing in the section filters light, so every block of it down to here stays at full light.
                    int bottom = heights.BottomOf(section);
                    for (int fill = bottom; fill <= y; fill++) into[offset + fill - heights.MinY] = (byte)light;
                    // The loop's y-- then moves on to the top of the section below.
                    y = bottom;
                    continue;
                }
                int filter = blocks.LightFilterOf(data.GetBlock(x, y, z), data.GetState(x, y, z));
                // A filter of 15 or more stops light at once. E.g. 15 through a filter of 2 gives
                // 13, then a filter of 14 gives 0.
                light = filter >= MaxLight ? 0 : Mathf.Max(0, light - filter);
                into[offset + y - heights.MinY] = (byte)light;
            }
        }

        private static readonly byte OpenSky = ChunkLighting.Pack(15, 0);

        // Per chunk and section: 1 when opaque, -1 when not, 0 while not yet known.
        sbyte[] _opaque = new sbyte[0];
        /// <summary>
        /// Section count the opaque cache was laid out for.
        /// </summary>
        int _opaqueSections = 0;

        sealed class SectionResult
        {
            // Reused from one run to the next, like the mesh they carry.
            public readonly MeshData Opaque = new MeshData();
            public readonly ChunkBorderRecord Border = new ChunkBorderRecord();
            public readonly List<Vector3Int> TurningParts = new List<Vector3Int>();
        }
    }
}
