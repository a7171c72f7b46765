using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;
using VoxelGame.Looks;

namespace VoxelGame.World
{
    /// <summary>
    /// One chunk's build. It is prepared on the main thread and run on a worker by <see cref="Run"/>.
    ///
    /// <para><b>Light</b> computes the chunk's light map into <see cref="LightResult"/>, over the
    /// run of sections that draw.</para>
    ///
    /// <para><b>Mesh</b> builds the requested sections. For each section it produces an opaque mesh,
    /// a border record and model cells. It also notes in <see cref="LightGuessedTowards"/> which
    /// neighbours' light had to be guessed.</para>
    ///
    /// <para>The chunk and its neighbours are handed in as COPIES. The copies are made on the main
    /// thread, so the worker never reads a chunk that another frame may change.</para>
    /// </summary>
    public sealed class ChunkBuildJob
    {
        public enum Work
        {
            Light,
            Mesh
        }

        /// <summary>Area index of the chunk being built.</summary>
        public const int Centre = 4;

        public Work Kind { get; private set; }
        public Chunk Target { get; private set; }
        public int Version { get; private set; }
        public ChunkPos Coordinate { get; private set; }

        private readonly BlockCatalog _blocks;
        /// <summary>
        /// Every guess in a run uses the generator from the latest GuessArea call. Prepare does not
        /// clear it.
        /// </summary>
        private TerrainGenerator _guessGenerator;

        // What the Mesh frame produced, per requested section.
        private sealed class SectionResult
        {
            public readonly MeshData Opaque = new MeshData();
            public readonly ChunkBorderRecord Border = new ChunkBorderRecord();
            public readonly ChunkMeshBuilder.ModelCells Models = new ChunkMeshBuilder.ModelCells();
        }
        private readonly ChunkMeshBuilder _builder;

        // The nine copies, in 3x3 chunk positions centred on the target.
        private readonly ChunkData[] _area = new ChunkData[9];
        /// <summary>
        /// Set both for copies handed in by SetArea and for positions marked by GuessArea. A
        /// guessed position's copy is only filled when Run starts.
        /// </summary>
        private readonly bool[] _present = new bool[9];

        // Each copy's light map, and which positions are to be guessed because absent.
        private readonly ChunkLight[] _light = new ChunkLight[9];
        private readonly bool[] _hasLight = new bool[9];
        private readonly bool[] _toGuess = new bool[9];
        private readonly ChunkPos[] _guessAt = new ChunkPos[9];
        /// <summary>
        /// Each chunk generated in the run is a separate object from the copy written into the
        /// area.
        /// </summary>
        private readonly List<ChunkData> _guessed = new List<ChunkData>();

        private readonly Func<int, int, ChunkData> _neighbour;
        private readonly ChunkLighting _lighting = new ChunkLighting();
        private readonly NeighborBlockSampler _sampleBlock;
        private readonly NeighborLightSampler _sampleLight;
        private readonly NeighborStateSampler _sampleState;

        private readonly List<int> _sections = new List<int>();
        /// <summary>
        /// Grows to the largest section count asked for and never shrinks, so only the first
        /// ResultCount entries belong to the last run.
        /// </summary>
        private readonly List<SectionResult> _results = new List<SectionResult>();
        private ChunkBorderRecord _border;

        // A neighbour without a light map is lit by the sky falling down its own columns.
        private byte[] _standInSky = new byte[0];
        private readonly bool[] _standInDone = new bool[9 * 36];
        /// <summary>
        /// Packed as sky 15, block 0.
        /// </summary>
        private static readonly byte OpenSky = ChunkLighting.Pack(15, 0);

        /// <summary>
        /// The centre chunk's section count. _opaque holds one slot per area index and section, at
        /// index * _opaqueSections + section.
        /// </summary>
        private int _opaqueSections;

        // Whether each section of each chunk in THIS area is opaque is decided once and remembered.
        private sbyte[] _opaque = new sbyte[0];   // 0: not asked yet, 1: opaque, -1: not

        public ChunkBuildJob(BlockCatalog blocks, IBlockUvProvider uvs)
        {
            _blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
            _builder = new ChunkMeshBuilder(blocks, uvs);
            _builder.Area = new AreaView(this);

            HeightRange heads = new HeightRange(0, 16);
            for (int i = 0; i < 9; i++)
            {
                _area[i] = new ChunkData(new ChunkPos(0, 0), heads);
                _light[i] = new ChunkLight(heads);
            }
            LightResult = new ChunkLight(heads);

            // The method groups become delegates once here, so each run passes the same instances
            // instead of allocating new ones.
            _neighbour = Neighbour;
            _sampleBlock = SampleBlock;
            _sampleLight = SampleLight;
            _sampleState = SampleState;
        }

        /// <summary>Clears the job and names what it is for.</summary>
        public void Prepare(Work kind, Chunk target, int version)
        {
            Kind = kind;
            Target = target;
            Coordinate = target.Data.Coordinate;
            Version = version;
            Error = null;
            // Only the flags are reset. Old copies stay in place but are not read where their flag
            // is false. The centre copy is read whatever its flag, so SetArea(0, 0, ...) must hand
            // it in before each Run.
            Array.Clear(_present, 0, _present.Length);
            Array.Clear(_hasLight, 0, _hasLight.Length);
            Array.Clear(_toGuess, 0, _toGuess.Length);
            _guessed.Clear();
            _sections.Clear();
        }

        /// <summary>
        /// Hands in a copy of the chunk at area position (<paramref name="dx"/>,
        /// <paramref name="dz"/>), or null where it is absent. A guess set earlier for the position
        /// is overruled: the copy is what the chunk really is.
        /// </summary>
        public void SetArea(int dx, int dz, ChunkData source)
        {
            int i = IndexOf(dx, dz);
            _present[i] = source != null;
            // A copy, or a null, cancels any guess set earlier for this position.
            _toGuess[i] = false;
            if (source != null)
                _area[i].CopyFrom(source);
        }

        /// <summary>
        /// Marks the position absent but to be filled by the terrain generator when the job runs.
        /// The mesh is then built as if that chunk were loaded.
        /// </summary>
        public void GuessArea(int dx,
                              int dz,
                              ChunkPos coordinate,
                              TerrainGenerator generator)
        {
            int i = IndexOf(dx, dz);
            _present[i] = true;
            _toGuess[i] = true;
            _guessAt[i] = coordinate;
            _guessGenerator = generator
                ?? throw new ArgumentNullException(nameof(generator));
        }

        /// <summary>The chunks generated as guesses in the last run.</summary>
        public IReadOnlyList<ChunkData> Guessed => _guessed;

        /// <summary>Runs every guess prepared by <see cref="GuessArea"/>, in its own copy.</summary>
        private void MakeGuesses()
        {
            for (int i = 0; i < 9; i++)
            {
                if (!_toGuess[i])
                    continue;
                // The guess takes the centre chunk's heights, so it has as many sections as the
                // centre.
                ChunkData made = new ChunkData(_guessAt[i], _area[Centre].Heights);
                // This runs on the worker thread, since MakeGuesses is only called from Run.
                _guessGenerator.Fill(made);
                _area[i].CopyFrom(made);
                _guessed.Add(made);
            }
        }

        /// <summary>
        /// Hands in a copy of the light map at an area position, or null where none is known.
        /// </summary>
        public void SetNeighbourLight(int dx, int dz, ChunkLight light)
        {
            int i = IndexOf(dx, dz);
            // A null only clears the flag. The old map stays but is not read.
            _hasLight[i] = light != null;
            if (light != null)
                _light[i].CopyFrom(light);
        }

        /// <summary>Names the sections the Mesh frame builds.</summary>
        public void SetSections(List<int> sections)
        {
            _sections.Clear();
            // Copied, so the caller may reuse its list once this returns.
            _sections.AddRange(sections);
        }

        /// <summary>The section number at <c>index</c> of the list.</summary>
        public int ResultSection(int index)
        {
            return _sections[index];
        }

        /// <summary>The built opaque mesh for section <c>index</c> of the list.</summary>
        public MeshData ResultOpaque(int index)
        {
            return _results[index].Opaque;
        }

        /// <summary>The border record for section <c>index</c> of the list.</summary>
        public ChunkBorderRecord ResultBorder(int index)
        {
            return _results[index].Border;
        }

        /// <summary>The model cells of section <c>index</c> of the list.</summary>
        public ChunkMeshBuilder.ModelCells ResultModels(int index)
        {
            return _results[index].Models;
        }

        /// <summary>The number of sections the last run produced.</summary>
        public int ResultCount => _sections.Count;

        /// <summary>Where the Light frame wrote its map.</summary>
        public ChunkLight LightResult { get; private set; }

        /// <summary>
        /// Which area positions' light was GUESSED by the last Mesh frame rather than read: each
        /// set bit is the <see cref="IndexOf"/> of one position.
        /// </summary>
        public int LightGuessedTowards { get; private set; }

        /// <summary>
        /// An exception the last <see cref="Run"/> threw. It is kept here rather than lost on the
        /// worker thread.
        /// </summary>
        public Exception Error { get; private set; }

        /// <summary>Runs the job. Called on a worker thread.</summary>
        public void Run()
        {
            try
            {
                ChunkData data = _area[Centre];
                // Guesses are filled before the opacity answers are reset and before any section
                // is tested, because Draws reads the guessed copies.
                MakeGuesses();
                ForgetOpaqueSections();
                if (Kind == Work.Light)
                {
                    // Cleared first, so a chunk with no drawing section leaves an empty map.
                    LightResult.Clear(data.Heights);
                    // Only the run of sections that draw is computed, with one more section on
                    // each side.
                    int from, to;
                    // For example, with 8 sections and sections 3 to 5 drawing, sections 2 to 6
                    // are computed. A run starting at 0 stays at 0.
                    if (FindDrawnRun(out from, out to))
                        _lighting.Compute(
                            data,
                            _neighbour,
                            _blocks,
                            LightResult,
                            Math.Max(0, from - 1),
                            Math.Min(data.SectionCount - 1, to + 1));
                    // A Light run leaves the section results, MapColumns and LightGuessedTowards
                    // as the previous Mesh run left them.
                    return;
                }

                // SampleLight only sets bits, so the mask is cleared before the sections are
                // built.
                LightGuessedTowards = 0;
                // Without a light map of its own, the centre's map is emptied so nothing from an
                // earlier job is read.
                if (!_hasLight[Centre])
                    _light[Centre].Clear(data.Heights);

                // The stand-in sky columns: 18 by 18 around the chunk, the one-cell rim included.
                int height = data.Heights.Height;
                const int cube = 324;
                // For a height of 256 the buffer is 324 * 256 = 82944 bytes, one per column and
                // height. It is reallocated only when the height changes.
                if (_standInSky.Length != cube * height)
                    _standInSky = new byte[cube * height];
                // The sky bytes are not cleared. These flags alone keep a column from being read
                // before SkyFall writes it in this run.
                Array.Clear(_standInDone, 0, _standInDone.Length);

                // One result per requested section, kept and reused across runs.
                while (_results.Count < _sections.Count)
                    _results.Add(new SectionResult());

                for (int s = 0; s < _sections.Count; s++)
                {
                    int section = _sections[s];
                    SectionResult result = _results[s];
                    // Every requested section has its border cleared, whether it draws or not.
                    result.Border.Clear(data.Heights.BottomOf(section));
                    // A section with nothing that may show is left with empty results.
                    if (!Draws(section))
                    {
                        result.Opaque.Clear();
                        result.Models.Clear();
                        continue;
                    }
                    // SampleBlock and SampleState record into whichever border this field holds
                    // while the section is built.
                    _border = result.Border;
                    _builder.BuildSection(
                        data,
                        section,
                        result.Opaque,
                        _sampleBlock,
                        _light[Centre],
                        _sampleLight,
                        _sampleState,
                        result.Models);
                }
                // Cleared so that samples taken after the loop record into no section's border.
                _border = null;
                ExploredMap.Capture(data, _blocks, MapColumns);
            }
            catch (Exception error)
            {
                // Results written before the throw stay as they were; Prepare resets Error.
                Error = error;
            }
        }

        /// <summary>The columns the last Mesh frame captured for the explored map.</summary>
        public MapColumn[] MapColumns { get; } = new MapColumn[16 * 16];

        /// <summary>
        /// Whether the section may show anything. A uniform section of a block that is not drawn
        /// never does. An opaque section shows nothing when the sections above and below it are
        /// opaque, and so are the same sections of all four edge neighbours.
        /// </summary>
        private bool Draws(int section)
        {
            ChunkData data = _area[Centre];
            bool uniform = data.IsUniform(section);
            if (uniform && !_blocks.IsDrawn(data.UniformBlock(section)))
                return false;
            if (!IsOpaqueSection(Centre, section))
                return true;
            // The top section, or one under a section that is not opaque, shows its upper faces.
            if (section + 1 >= data.SectionCount
                || !IsOpaqueSection(Centre, section + 1))
                return true;
            // The lowest section has nothing below it to test.
            if (section > 0
                && !IsOpaqueSection(Centre, section - 1))
                return true;
            // The four edge neighbours, asked about the same section.
            for (int i = 1; i < 9; i += 2)
                // An absent chunk hides nothing.
                if (!_present[i] || !IsOpaqueSection(i, section))
                    return true;
            // Only reached when the section, both vertical neighbours and all four edge neighbours
            // are opaque.
            return false;
        }

        /// <summary>Whether a section of the chunk at an area index is fully opaque, remembered per run.</summary>
        private bool IsOpaqueSection(int index, int section)
        {
            // The slots are laid out by the centre's section count, so every copy in the area must
            // have as many sections as the centre.
            int slot = index * _opaqueSections + section;
            if (_opaque[slot] != 0)
                return _opaque[slot] > 0;
            ChunkData data = _area[index];
            bool opaque;
            if (data.IsUniform(section))
            {
                opaque = _blocks.IsOpaque(data.UniformBlock(section));
            }
            else
            {
                // Starts as opaque; the loops stop at the first block that is not.
                opaque = true;
                int top = data.Heights.BottomOf(section);
                for (int y = top; y < top + 16 && opaque; y++)
                    for (int x = 0; x < 16 && opaque; x++)
                        for (int z = 0; z < 16 && opaque; z++)
                            opaque = _blocks.IsOpaque(data.GetBlock(x, y, z));
            }
            // Stored as 1 or -1, since 0 marks a slot not asked yet.
            _opaque[slot] = (sbyte)(opaque ? 1 : -1);
            return opaque;
        }

        /// <summary>
        /// Resets the remembered answers: one per area position and section. The chunks do not
        /// change during a run.
        /// </summary>
        private void ForgetOpaqueSections()
        {
            _opaqueSections = _area[Centre].SectionCount;
            // Reallocated only when the centre's section count changes. Otherwise it is zeroed,
            // which turns every slot back to not asked.
            if (_opaque.Length != 9 * _opaqueSections)
                _opaque = new sbyte[9 * _opaqueSections];
            else
                Array.Clear(_opaque, 0, _opaque.Length);
        }

        /// <summary>
        /// The run of sections from the lowest that draws to the highest that draws. It is false
        /// when no section draws.
        /// </summary>
        private bool FindDrawnRun(out int from, out int to)
        {
            from = -1;
            to = -1;
            // Sections that do not draw but lie between the lowest and highest drawing ones are
            // still inside the run.
            for (int section = 0; section < _area[Centre].SectionCount; section++)
            {
                if (!Draws(section))
                    continue;
                if (from < 0)
                    from = section;
                to = section;
            }
            return from >= 0;
        }

        /// <summary>Area position → its <see cref="_area"/> index.</summary>
        public static int IndexOf(int dx, int dz)
        {
            // dx and dz must each be -1, 0 or 1. (0, 0) gives 4, the Centre, and (1, 1) gives 8.
            // The edge neighbours have the odd indexes 1, 3, 5 and 7; the corners are 0, 2, 6 and
            // 8.
            return (dz + 1) * 3 + (dx + 1);
        }

        /// <summary>The copy at an area position, or null where that chunk is absent.</summary>
        private ChunkData Neighbour(int dx, int dz)
        {
            int index = IndexOf(dx, dz);
            // A guessed position counts as present, so its generated copy is returned.
            return _present[index] ? _area[index] : null;
        }

        /// <summary>The area index of a position local to the centre chunk, and its x and z within that chunk.</summary>
        private static int Locate(Vector3Int local, out int x, out int z)
        {
            // Valid from -16 to 31 on each axis, one chunk beyond the centre. For example, local x
            // -1 gives dx -1 and x 15, and local x 16 gives dx 1 and x 0.
            int dx = local.x < 0 ? -1 : local.x >= 16 ? 1 : 0;
            int dz = local.z < 0 ? -1 : local.z >= 16 ? 1 : 0;
            x = local.x - (dx * 16);
            z = local.z - (dz * 16);
            return IndexOf(dx, dz);
        }

        private BlockId SampleBlock(Vector3Int local)
        {
            int index = Locate(local, out int x, out int z);
            ChunkData center = _area[Centre];
            // The heights are the centre chunk's. Outside them, and in an absent chunk, the sample
            // is air.
            bool vertical = center.Heights.Contains(local.y);
            BlockId block = _present[index] && vertical
                ? _area[index].GetBlock(x, local.y, z)
                : BlockId.Air;
            // Records whether the nearest cell of the centre chunk has its face hidden by the sampled block.
            if (vertical)
            {
                // Clamping to 0..15 picks the centre cell next to the sample. For a sample inside
                // the centre chunk it is that cell itself.
                BlockId facing = center.GetBlock(
                    Mathf.Clamp(local.x, 0, 15), local.y,
                    Mathf.Clamp(local.z, 0, 15));
                _border?.Record(local, _blocks.HidesFace(facing, block));
            }
            return block;
        }

        private byte SampleState(Vector3Int local)
        {
            int index = Locate(local, out int x, out int z);
            // An absent chunk or a height outside the centre's range reads state 0. The state is
            // recorded either way.
            byte state = _present[index] && _area[Centre].Heights.Contains(local.y)
                ? _area[index].GetState(x, local.y, z)
                : (byte)0;
            _border?.RecordState(local, state);
            return state;
        }

        private byte SampleLight(Vector3Int local)
        {
            int index = Locate(local, out int x, out int z);
            // A light map that was handed in is read where it covers the height.
            if (_hasLight[index])
            {
                ChunkLight light = _light[index];
                if (light.HasAt(local.y))
                    return light.Get(x, local.y, z);
            }
            else
            {
                // This is also set for the centre index when its own map is missing.
                LightGuessedTowards |= 1 << index;
                // An absent chunk takes the centre chunk's nearest light, or open sky.
                if (!_present[index])
                {
                    Vector3Int clamped = new Vector3Int(
                        Mathf.Clamp(local.x, 0, 15),
                        local.y,
                        Mathf.Clamp(local.z, 0, 15));
                    return _light[Centre].GetOr(clamped.x, clamped.y, clamped.z, OpenSky);
                }
            }
            if (!_present[index])
                return OpenSky;
            // A chunk with no map of its own is lit by the sky falling down its column. Each column
            // is computed once per run and remembered.
            ChunkData data = _area[index];
            int height = data.Heights.Height;
            // The column in the 18 by 18 grid, for local x and z from -1 to 16. (-1, -1) gives 0
            // and (16, 16) gives 17 + 17 * 18 = 323. Samples further out would index past the
            // flags.
            int column = local.x + 1 + ((local.z + 1) * 18);
            if (!_standInDone[column])
            {
                SkyFall(_blocks, data, x, z, _standInSky, column * height);
                _standInDone[column] = true;
            }
            // The buffer is laid out by the centre's height, so this offset needs the neighbour's
            // heights to match, and local.y must lie within them. Only sky light is stood in;
            // block light is 0.
            return ChunkLighting.Pack(_standInSky[(column * height) + local.y - data.Heights.MinY], 0);
        }

        /// <summary>
        /// The sky light falling down one column of a chunk, from its top to the bottom of its
        /// heights. It is written into a buffer at the given offset, one byte per height.
        /// </summary>
        public static void SkyFall(BlockCatalog blocks,
                                   ChunkData data,
                                   int x,
                                   int z,
                                   byte[] into,
                                   int offset)
        {
            HeightRange heights = data.Heights;
            // Light enters the top of the column at full strength 15.
            int carried = 15;
            const int solid = 15;
            const int full = 15;
            for (int y = heights.MaxY - 1; y >= heights.MinY; y--)
            {
                if (carried == 0)
                {
                    // Once no light is carried, every height from y down to MinY is zeroed at
                    // once; at y = MinY + 9 that is 10 bytes.
                    Array.Clear(into, offset, y - heights.MinY + 1);
                    return;
                }
                int section = heights.SectionOf(y);
                // A uniform section that filters no light passes full light all the way down, so
                // the rest of it is filled in one go.
                if (carried == full
                    && data.IsUniform(section)
                    && blocks.LightFilterOf(data.UniformBlock(section), data.UniformState(section))
                       == 0)
                {
                    int floor = heights.BottomOf(section);
                    for (int fill = floor; fill <= y; fill++)
                        into[offset + fill - heights.MinY] = (byte)carried;
                    // The loop's y-- then moves on to the top of the section below.
                    y = floor;
                    continue;
                }
                int filter = blocks.LightFilterOf(data.GetBlock(x, y, z), data.GetState(x, y, z));
                // A filter of 15 or more stops the light at once. A lower filter is subtracted, so
                // 15 through a filter of 2 leaves 13, and the result never drops below 0. The
                // value written is the light after this cell's own filter.
                carried = filter >= solid ? 0 : Mathf.Max(0, carried - filter);
                into[offset + y - heights.MinY] = (byte)carried;
            }
        }

        /// <summary>A block view over the nine copies, in world positions.</summary>
        private sealed class AreaView : IBlockView
        {
            private readonly ChunkBuildJob _job;

            public AreaView(ChunkBuildJob job)
            {
                _job = job;
            }

            public BlockCatalog Blocks => _job._blocks;

            public HeightRange Heights => _job._area[Centre].Heights;

            public BlockId GetBlock(BlockPos block)
            {
                if (!TryLocate(block, out int index, out int x, out int z))
                    return BlockId.Air;
                return _job._area[index].GetBlock(x, block.Y, z);
            }

            public byte GetState(BlockPos block)
            {
                if (!TryLocate(block, out int index, out int x, out int z))
                    return 0;
                return _job._area[index].GetState(x, block.Y, z);
            }

            private bool TryLocate(BlockPos block, out int index, out int x, out int z)
            {
                BlockPos origin = VoxelMath.ChunkOrigin(_job.Coordinate);
                Vector3Int local = new Vector3Int(block.X - origin.X, block.Y, block.Z - origin.Z);
                index = Locate(local, out x, out z);
                // Outside the 48 by 48 area, in an absent chunk, or outside the centre's heights,
                // the view reads air and state 0. Guessed positions count as present.
                return local.x >= -16 && local.x < 32
                    && local.z >= -16 && local.z < 32
                    && _job._present[index]
                    && Heights.Contains(block.Y);
            }
        }
    }
}
