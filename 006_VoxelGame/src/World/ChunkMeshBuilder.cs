using System;
using System.Collections.Generic;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;
using VoxelGame.Looks;
using UnityEngine;

namespace VoxelGame.World
{
    /// <summary>
    /// Turns a chunk's block IDs into a triangle mesh.
    /// <para>
    /// A full-cube block contributes one quad per side, except sides that
    /// are hidden by a neighbouring block. A block whose shape is made of
    /// boxes (or a pipe) contributes the faces of each box instead, and a
    /// side on the cell's wall is skipped whenever the neighbour hides it
    /// or its shape covers that side.
    /// </para>
    /// Every face is two flat triangles, textured through one UV provider.
    /// </summary>
    public sealed class ChunkMeshBuilder
    {
        /// <summary>
        /// How far (in blocks) the inward-facing copy of a see-through
        /// pane's side is pulled in from the outward face, so the two never
        /// share the same coordinates.
        /// </summary>
        public const float InsideInset = 0.004f;

        /// <summary>Per-corner ambient shading for smooth lighting, indexed
        /// by how many of the three cells around a corner stop light.</summary>
        private static readonly byte[] OcclusionShade =
        {
            255, // no solid neighbours — open face
            204, // one solid neighbour — slight shadow
            166, // two solid neighbours — deeper shadow
            128  // all three solid — deep shadow
        };

        /// <summary>Light at a corner with no stored light: full skylight,
        /// no blocklight.</summary>
        private static readonly byte OpenSky = ChunkLighting.Pack(15, 0);

        /// <summary>The heights of the single-section chunk a lone block is
        /// built in (see <see cref="CreateBlockMesh"/>).</summary>
        private static readonly HeightRange LoneBlockHeights = new HeightRange(0, 16);

        /// <summary>The builder's own mesh, written by builds that are not
        /// given one.</summary>
        private readonly MeshData _ownOpaque = new MeshData();

        /// <summary>Scratch for <see cref="PipeParts"/>: only one piece list
        /// is alive at a time, so one cleared buffer serves every pipe in
        /// every build.</summary>
        private readonly List<Aabb> _pipeParts = new List<Aabb>(13);

        private readonly BlockCatalog _blocks;
        private readonly IBlockUvProvider _uvProvider;

        /// <summary>
        /// The mesh the walk in progress writes; <see cref="Build"/> points
        /// it at a caller's mesh for the length of a build and puts
        /// <see cref="_ownOpaque"/> back when it finishes.
        /// </summary>
        private MeshData _target;

        /// <summary>The chunk being built.</summary>
        private ChunkData _chunk;
        private HeightRange _heights;
        private NeighborBlockSampler _blockSampler;

        /// <summary>
        /// The block states of cells outside the chunk through a build
        /// (see <see cref="StateAt"/>); null where none was given.
        /// </summary>
        private NeighborStateSampler _stateSampler;

        /// <summary>
        /// The stored light the mesh being built is shaded with, or null
        /// where a build was given no light (see <see cref="LightAt"/>).
        /// </summary>
        private ChunkLight _light;
        private NeighborLightSampler _lightSampler;

        /// <summary>The world coordinate of the chunk's local (0, 0, 0): the
        /// position the UV provider is given for its blocks
        /// (see <see cref="WorldOf"/>).</summary>
        private BlockPos _origin;

        /// <summary>The cells whose blocks a model draws, collected through
        /// <see cref="BuildSection"/>; null through any other build.</summary>
        private ModelCells _models;

        /// <summary>
        /// The cells of one section drawn by models rather than by the chunk mesh: moving parts
        /// (<see cref="MovingPartLook"/>) and builds (blocks with a build shape).
        /// </summary>
        public sealed class ModelCells
        {
            public readonly List<Vector3Int> MovingParts = new List<Vector3Int>();
            public readonly List<Vector3Int> Builds = new List<Vector3Int>();

            public void Clear()
            {
                MovingParts.Clear();
                Builds.Clear();
            }
        }

        /// <summary>The blocks around the chunk being built, in world positions.</summary>
        public IBlockView Area { get; set; }

        /// <summary>How soaked the block whose faces are being added is,
        /// 0..1 (see <see cref="Soaked"/>).</summary>
        private float _soaked;

        public ChunkMeshBuilder(BlockCatalog blocks, IBlockUvProvider uvProvider)
        {
            _blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
            _uvProvider = uvProvider ?? throw new ArgumentNullException(nameof(uvProvider));

            _target = _ownOpaque;
        }

        /// <summary>
        /// The height, in blocks above its cell, of the water a state
        /// describes: its water units in eighths, scaled so that a full
        /// cell of water is 7/8 tall.
        /// </summary>
        public static float WaterSurface(byte state)
        {
            // For example, 8 units give 8/8 × 0.875 = 0.875, and 4 units give 0.4375.
            return BlockShapes.WaterUnits(state) / 8f * 0.875f;
        }

        /// <summary>
        /// Builds the mesh of the whole chunk into the builder's own mesh
        /// and returns it.
        /// </summary>
        public MeshData Build(ChunkData chunk, NeighborBlockSampler neighborSampler,
            bool drawSurfaces = true, ChunkLight light = null,
            NeighborLightSampler lightSampler = null,
            NeighborStateSampler stateSampler = null)
        {
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));

            // Covers the chunk's full height range, MinY up to MaxY exclusive.
            Build(chunk, chunk.Heights.MinY, chunk.Heights.MaxY, _ownOpaque,
                neighborSampler, drawSurfaces, light, lightSampler,
                VoxelMath.ChunkOrigin(chunk.Coordinate), stateSampler);
            // The returned mesh is the builder's own, so the next build overwrites it.
            return _ownOpaque;
        }

        /// <summary>
        /// Builds the mesh of blocks lying loose, away from any world: no
        /// neighbours and no stored light, with <paramref name="origin"/> as
        /// the world position of the chunk's local (0, 0, 0). The mesh is the
        /// builder's own, so the next build overwrites it.
        /// </summary>
        public MeshData BuildLoose(ChunkData chunk, BlockPos origin)
        {
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));
            Build(chunk, chunk.Heights.MinY, chunk.Heights.MaxY, _ownOpaque, null, true, null, null, origin);
            return _ownOpaque;
        }

        /// <summary>
        /// Builds the mesh of one 16-block section of a chunk into
        /// <paramref name="opaque"/>, lit by <paramref name="light"/> and
        /// <paramref name="lightSampler"/>. Blocks outside the chunk are read
        /// through <paramref name="neighborSampler"/>, their states through
        /// <paramref name="stateSampler"/>. The cells whose blocks a model
        /// draws are collected into <paramref name="models"/> when it is given.
        /// </summary>
        public void BuildSection(ChunkData chunk, int section, MeshData opaque,
            NeighborBlockSampler neighborSampler, ChunkLight light,
            NeighborLightSampler lightSampler, NeighborStateSampler stateSampler,
            ModelCells models = null)
        {
            if (chunk == null) throw new ArgumentNullException(nameof(chunk));

            int fromY = chunk.Heights.BottomOf(section);
            // The caller's lists are emptied first, so afterwards they hold only this section's
            // cells.
            models?.Clear();
            _models = models;
            try
            {
                // The null check sits inside the try so that _models is still cleared when it
                // throws.
                Build(chunk, fromY, fromY + 16, opaque ?? throw new ArgumentNullException(nameof(opaque)),
                    neighborSampler, true, light, lightSampler,
                    VoxelMath.ChunkOrigin(chunk.Coordinate), stateSampler);
            }
            finally
            {
                _models = null;
            }
        }

        private void Build(ChunkData chunk, int fromY, int toY, MeshData opaque,
            NeighborBlockSampler neighborSampler, bool drawSurfaces, ChunkLight light,
            NeighborLightSampler lightSampler, BlockPos origin,
            NeighborStateSampler stateSampler = null)
        {
            // Light is read with the chunk's own y values (see LightAt), so a light laid out over
            // other heights would be indexed wrongly.
            if (light != null && light.Heights != chunk.Heights)
                throw new ArgumentException($"A chunk's light spans its heights.", nameof(light));

            _origin = origin;
            _chunk = chunk;
            _heights = chunk.Heights;
            _blockSampler = neighborSampler;
            _stateSampler = stateSampler;
            _light = light;
            _lightSampler = lightSampler;
            _target = opaque;
            // Every build starts from an empty mesh; nothing from an earlier build is kept.
            _target.Clear();

            for (int y = fromY; y < toY; y++)
            {
                int section = _heights.SectionOf(y);
                if (chunk.IsUniform(section) && !_blocks.IsDrawn(chunk.UniformBlock(section)))
                {
                    // Jumps to the top row of a uniform section whose block is not drawn, so the
                    // loop's increment lands on the next section's bottom. For example, with
                    // sections starting at 0, 16, 32, a hit at y = 16 sets y to 31 and the walk
                    // resumes at 32. In a section build this ends the walk at once.
                    y = _heights.BottomOf(section) + 16 - 1;
                    continue;
                }

                for (int z = 0; z < 16; z++)
                {
                    for (int x = 0; x < 16; x++)
                    {
                        BlockId block = chunk.GetBlock(x, y, z);
                        if (!_blocks.IsDrawn(block)) continue;

                        // A block a moving part look draws is recorded; an
                        // open model adds nothing to the chunk mesh.
                        if (_models != null && MovingPartLooks.TryGet(block, out MovingPartLook turning))
                        {
                            // The cell is recorded before the water and shape checks. A closed
                            // model still goes on to add its faces to the chunk mesh.
                            _models.MovingParts.Add(new Vector3Int(x, y, z));
                            if (turning.IsOpenModel) continue;
                        }

                        // A build is drawn by its part model, not by the chunk mesh.
                        if (_models != null && _blocks.BuildShapeOf(block) != null)
                        {
                            _models.Builds.Add(new Vector3Int(x, y, z));
                            continue;
                        }

                        // Water cells add no faces here.
                        if (block == BlockId.Water) continue;

                        Vector3Int position = new Vector3Int(x, y, z);
                        // Read by AddFace and AddPartFace through the field, so it must be set
                        // before any face of this block is added.
                        _soaked = Soaked(block, chunk.GetState(x, y, z));
                        IReadOnlyList<Aabb> parts = _blocks.ShapeOf(block) == BlockShape.Pipe
                            ? PipeParts(position)
                            : _blocks.BoxesOf(block, chunk.GetState(x, y, z));
                        // A null box list means a plain full cube, drawn by the per-side loop
                        // below.
                        if (parts != null)
                        {
                            AddParts(position, block, parts, chunk, neighborSampler);
                            continue;
                        }

                        // The block's top counts as open when nothing that
                        // closes it stands above.
                        bool skyLight = drawSurfaces && !IsOpaqueAt(chunk, position + Vector3Int.up, neighborSampler);

                        bool pane = IsPane(block);
                        foreach (BlockFace face in BlockFaces.All)
                        {
                            if (IsSideHidden(block, chunk, position, BlockFaces.GetNormal(face), neighborSampler))
                                continue;

                            // Join bits only matter for panes; every other block passes 0 to the
                            // UV provider.
                            int joins = pane ? JoinsOf(block, face, chunk, position, neighborSampler) : 0;
                            AddFace(position, face, block, skyLight, joins, false);
                            // A pane gets a second, inward-facing copy of each visible side, so
                            // the face can be seen from inside the block too.
                            if (pane) AddFace(position, face, block, skyLight, joins, true);
                        }
                    }
                }
            }

            // Drops the chunk, samplers and light so no reference outlives the build, and points
            // writes back at the builder's own mesh.
            _chunk = null;
            _blockSampler = null;
            _stateSampler = null;
            _light = null;
            _lightSampler = null;
            _target = _ownOpaque;
        }

        /// <summary>
        /// Depth of the water standing over a point at height
        /// <paramref name="y"/>: zero where there is no water surface
        /// (NaN), otherwise the gap up to the surface, at least a thousandth.
        /// </summary>
        private static float WaterDepth(float surface, float y)
        {
            // The thousandth floor keeps a point at or above the surface from reading as dry. With
            // the surface at 3.875, a point at y = 3 gets 0.875 and a point at y = 4 gets 0.001.
            return float.IsNaN(surface) ? 0f : Mathf.Max(0.001f, surface - y);
        }

        /// <summary>
        /// How soaked a block is, as a 0..1 factor: zero for a block that
        /// does not soak or whose state is sealed.
        /// </summary>
        private float Soaked(BlockId block, byte state)
        {
            if (_blocks.SoakTicksOf(block) <= 0 || BlockShapes.IsSealed(state)) return 0f;
            // Three or more soak units count as fully soaked; 1 unit gives 0.333.
            return Mathf.Clamp01(BlockShapes.SoakedUnits(state) / 3f);
        }

        /// <summary>
        /// The height of the water surface in front of a face, or NaN where
        /// the cell in front holds no water. Stacked water is climbed (up to
        /// eight cells) to the cell its surface stands in.
        /// </summary>
        private float SurfaceOver(Vector3Int front)
        {
            if (BlockAt(_chunk, front, _blockSampler) != BlockId.Water) return float.NaN;

            Vector3Int cell = front;
            // The climb stops after eight cells. If water still stands above the last cell
            // reached, the check below treats the surface as the top of that cell.
            for (int step = 0; step < 8 && IsStandingWater(cell + Vector3Int.up); step++)
                cell += Vector3Int.up;

            BlockId above = BlockAt(_chunk, cell + Vector3Int.up, _blockSampler);
            if (IsStandingWater(cell + Vector3Int.up) || _blocks.IsOpaque(above))
            {
                // Water or an opaque block above fills the cell to its top.
                return cell.y + 1f;
            }

            // A cell with no known state reads as state 0.
            byte state = StateAt(cell, 0);
            return cell.y + WaterSurface(state);
        }

        /// <summary>
        /// Whether a cell holds water.
        /// </summary>
        private bool IsStandingWater(Vector3Int cell)
        {
            return BlockAt(_chunk, cell, _blockSampler) == BlockId.Water;
        }

        /// <summary>
        /// The set of boxes a pipe is built from in the given cell: a hub,
        /// and for each side it joins (see <see cref="PipeGrid.Joins"/>) one
        /// arm. A pipe that joins nothing draws as a straight east-west run.
        /// </summary>
        private IReadOnlyList<Aabb> PipeParts(Vector3Int position)
        {
            _pipeParts.Clear();
            // The hub is a cube from 6/16 to 10/16 on every axis, centred in the cell.
            _pipeParts.Add(new Aabb(new System.Numerics.Vector3(0.375f, 0.375f, 0.375f), new System.Numerics.Vector3(0.625f, 0.625f, 0.625f)));

            int arms = 0;
            foreach (BlockPos side in BlockPos.AllSides)
            {
                Vector3Int neighbor = new Vector3Int(position.x + side.X, position.y + side.Y, position.z + side.Z);
                // Nothing joins from outside the chunk's heights.
                if (neighbor.y < _heights.MinY || neighbor.y >= _heights.MaxY) continue;
                if (!PipeGrid.Joins(_blocks, BlockAt(_chunk, neighbor, _blockSampler), StateAt(neighbor, 0), side)) continue;

                AddPipeArm(side);
                arms++;
            }

            // With no joins, a pipe still gets two arms, so it never draws as a bare hub.
            if (arms == 0)
            {
                AddPipeArm(BlockPos.East);
                AddPipeArm(BlockPos.West);
            }

            return _pipeParts;
        }

        /// <summary>
        /// Adds one connected side of the pipe mesh: an arm from the hub
        /// and a wider collar at the cell's edge.
        /// </summary>
        private void AddPipeArm(BlockPos side)
        {
            // The arm runs from the hub's face (10/16) to 15/16. The collar is 1/16 wider on each
            // side and reaches the cell wall, so only the collar's end face lies on the wall and
            // can be hidden by a neighbour.
            _pipeParts.Add(PipeBox(side, 0.375f, 0.625f, 0.625f, 0.9375f));
            _pipeParts.Add(PipeBox(side, 5.5f / 16f, 10.5f / 16f, 15f / 16f, 1.0f));
        }

        /// <summary>
        /// One arm or collar box: <paramref name="low"/>..<paramref name="high"/> across
        /// the other two axes and <paramref name="from"/>..<paramref name="to"/> along
        /// the side's axis, mirrored for a negative side.
        /// </summary>
        private static Aabb PipeBox(BlockPos side, float low, float high, float from, float to)
        {
            System.Numerics.Vector3 min = new System.Numerics.Vector3(low, low, low);
            System.Numerics.Vector3 max = new System.Numerics.Vector3(high, high, high);

            // A negative side mirrors the span across the cell. For west, the arm's 0.625..0.9375
            // becomes x = 0.0625..0.375.
            if (side.X > 0) { min.X = from; max.X = to; }
            else if (side.X < 0) { min.X = 1f - to; max.X = 1f - from; }
            else if (side.Y > 0) { min.Y = from; max.Y = to; }
            else if (side.Y < 0) { min.Y = 1f - to; max.Y = 1f - from; }
            else if (side.Z > 0) { min.Z = from; max.Z = to; }
            else { min.Z = 1f - to; max.Z = 1f - from; }

            return new Aabb(min, max);
        }

        /// <summary>
        /// The block state of a cell: from the chunk where it holds the
        /// cell, otherwise from the state sampler, or
        /// <paramref name="fallback"/> where there is none.
        /// </summary>
        private byte StateAt(Vector3Int local, byte fallback)
        {
            if (_chunk.Contains(local.x, local.y, local.z)) return _chunk.GetState(local.x, local.y, local.z);
            return _stateSampler == null ? fallback : _stateSampler(local);
        }

        /// <summary>
        /// The packed light of a cell: open sky where the build has no
        /// light or the cell is above the chunk, none below it.
        /// </summary>
        private byte LightAt(Vector3Int local)
        {
            if (_light == null || local.y >= _heights.MaxY) return OpenSky;
            if (local.y < _heights.MinY) return 0;

            // The uint casts reject negative x and z in the same comparison as values of 16 or
            // more. HasAt guards heights the stored light does not hold.
            if ((uint)local.x < 16 && (uint)local.z < 16 && _light.HasAt(local.y))
                return _light.Get(local.x, local.y, local.z);

            if (_lightSampler != null) return _lightSampler(local);

            // Outside the chunk with no sampler: the nearest column's light.
            return _light.GetOr(
                Mathf.Clamp(local.x, 0, 15),
                local.y,
                Mathf.Clamp(local.z, 0, 15),
                OpenSky);
        }

        /// <summary>
        /// Whether a cell stops light for smooth lighting: always below the
        /// chunk, never above it.
        /// </summary>
        private bool StopsLight(Vector3Int local)
        {
            if (local.y < _heights.MinY) return true;
            if (local.y >= _heights.MaxY) return false;
            return _blocks.IsLightStoppingCube(BlockAt(_chunk, local, _blockSampler));
        }

        /// <summary>
        /// The light of one corner of a face: the average skylight and
        /// blocklight of the cell in front and of the open ones among the
        /// three cells around the corner, with the occlusion shade on the
        /// blue channel.
        /// </summary>
        private Color32 CornerLight(Vector3Int front, Vector3Int towardsA, Vector3Int towardsB)
        {
            bool blockedA = StopsLight(front + towardsA);
            bool blockedB = StopsLight(front + towardsB);
            // When both side cells stop light, the diagonal counts as blocked even if it is open,
            // because light cannot reach it round them.
            bool corner = (blockedA && blockedB) || StopsLight(front + towardsA + towardsB);
            byte light = LightAt(front);

            // The front cell always counts, so count is at least 1 and the division below is safe.
            int sky = ChunkLighting.Sky(light), block = ChunkLighting.Block(light), count = 1;
            Add(blockedA, front + towardsA, ref sky, ref block, ref count);
            Add(blockedB, front + towardsB, ref sky, ref block, ref count);
            Add(corner, front + towardsA + towardsB, ref sky, ref block, ref count);

            int blocked = (blockedA ? 1 : 0) + (blockedB ? 1 : 0) + (corner ? 1 : 0);
            // Light values run 0..15, and × 17 spreads them to 0..255. For example, sky values 15,
            // 15 and 12 over three open cells give 42 × 17 / 3 = 238. The blue channel carries the
            // shade for 0..3 blocked cells.
            return new Color32(
                (byte)(sky * 17 / count),
                (byte)(block * 17 / count),
                OcclusionShade[blocked],
                byte.MaxValue);
        }

        private void Add(bool closed, Vector3Int local, ref int sky, ref int block, ref int count)
        {
            // Blocked cells add nothing to the average and are not counted.
            if (closed) return;

            byte light = LightAt(local);
            sky += ChunkLighting.Sky(light);
            block += ChunkLighting.Block(light);
            count++;
        }

        /// <summary>
        /// The colour of a face with one light across it: skylight and
        /// blocklight spread to 0..255, no occlusion.
        /// </summary>
        internal static Color32 FlatLight(byte light)
        {
            return new Color32(
                (byte)(ChunkLighting.Sky(light) * 17),
                (byte)(ChunkLighting.Block(light) * 17),
                byte.MaxValue, byte.MaxValue);
        }

        /// <summary>The brighter of two lights in each channel separately
        /// (see <see cref="AddPartFace"/>).</summary>
        private static byte Brighter(byte a, byte b)
        {
            // Each channel is chosen separately, so the result can take its skylight from one cell
            // and its blocklight from the other.
            return ChunkLighting.Pack(
                Math.Max(ChunkLighting.Sky(a), ChunkLighting.Sky(b)),
                Math.Max(ChunkLighting.Block(a), ChunkLighting.Block(b)));
        }

        /// <summary>
        /// Builds a single block's mesh, centred on its own origin,
        /// for item drops and similar floating displays.
        /// </summary>
        public Mesh CreateBlockMesh(BlockId block)
        {
            // The block is placed at y = 1 so the cell beneath it is inside the chunk. A cell
            // below the chunk would always hide the block's bottom face.
            ChunkData prop = new ChunkData(new ChunkPos(0, 0), LoneBlockHeights);
            prop.SetBlock(0, 1, 0, block);
            // With no samplers, cells outside the chunk hide nothing. With no light, every cell
            // reads as open sky. The origin of (0, -1, 0) makes the block's cell (0, 0, 0) for the
            // UV provider.
            Build(prop, 0, 16, _ownOpaque, null, false, null, null, new BlockPos(0, -1, 0));

            // This is the builder's own mesh, which the next build clears. It must be applied
            // before another build runs.
            MeshData data = _ownOpaque;

            // Shift the block from its cell to centre it on the origin.
            Vector3 shift = new Vector3(-0.5f, -1, -0.5f);
            for (int i = 0; i < data.Vertices.Count; i++)
                data.Vertices[i] += shift;

            Mesh mesh = new Mesh { name = $"{block} Block" };
            data.ApplyTo(mesh);
            return mesh;
        }

        /// <summary>
        /// Whether a face of <paramref name="block"/> is hidden by the block
        /// in the cell at <paramref name="local"/>: always below the chunk,
        /// never above it.
        /// </summary>
        private bool IsFaceHidden(BlockId block, ChunkData chunk, Vector3Int local, NeighborBlockSampler neighborSampler)
        {
            if (local.y < chunk.Heights.MinY) return true;
            if (local.y >= chunk.Heights.MaxY) return false;

            if (chunk.Contains(local.x, local.y, local.z))
                return _blocks.HidesFace(block, chunk.GetBlock(local.x, local.y, local.z));

            // With no sampler, a cell beside the chunk never hides a face.
            return neighborSampler != null && _blocks.HidesFace(block, neighborSampler(local));
        }

        /// <summary>
        /// Adds the faces of a shaped block's boxes. A face on the cell's
        /// wall is skipped where that side is hidden; for fences and walls
        /// the sliver faces are skipped and the texture maps across each
        /// piece as it does across a whole block.
        /// </summary>
        private void AddParts(Vector3Int position, BlockId block, IReadOnlyList<Aabb> parts, ChunkData chunk, NeighborBlockSampler neighborSampler)
        {
            BlockShape shape = _blocks.ShapeOf(block);
            // Fences and walls would drop their sliver faces and map the tile whole onto each
            // piece; this version has neither shape.
            bool thin = false;
            foreach (Aabb part in parts)
            {
                Vector3 min = new Vector3(part.Min.X, part.Min.Y, part.Min.Z);
                Vector3 max = new Vector3(part.Max.X, part.Max.Y, part.Max.Z);
                foreach (BlockFace face in BlockFaces.All)
                {
                    Vector3Int normal = BlockFaces.GetNormal(face);
                    // Only a face lying on the cell's wall can be hidden by a neighbour; faces
                    // inside the cell are always drawn.
                    if (OnCellSide(min, max, normal) && IsSideHidden(block, chunk, position, normal, neighborSampler))
                        continue;
                    if (thin && IsSliver(min, max, normal))
                        continue;

                    AddPartFace(position, face, block, min, max, thin);
                }
            }
        }

        /// <summary>
        /// Whether the face of a box facing <paramref name="normal"/> is a
        /// sliver: thinner than 1/16 of a block across either of its sides.
        /// </summary>
        private static bool IsSliver(Vector3 min, Vector3 max, Vector3Int normal)
        {
            Vector3 size = max - min;
            if (normal.x != 0) return size.y < 1f / 16f || size.z < 1f / 16f;
            if (normal.y != 0) return size.x < 1f / 16f || size.z < 1f / 16f;
            return size.x < 1f / 16f || size.y < 1f / 16f;
        }

        /// <summary>
        /// Whether the face of a box facing <paramref name="normal"/> lies
        /// on the cell's own wall on that side.
        /// </summary>
        private static bool OnCellSide(Vector3 min, Vector3 max, Vector3Int normal)
        {
            // The checks use >= and <=, so a box reaching or passing the wall counts as lying on
            // it.
            if (normal.x > 0) return max.x >= 1f;
            if (normal.x < 0) return min.x <= 0f;
            if (normal.y > 0) return max.y >= 1f;
            if (normal.y < 0) return min.y <= 0f;
            if (normal.z > 0) return max.z >= 1f;
            return min.z <= 0f;
        }

        /// <summary>
        /// Whether the side of a block facing <paramref name="normal"/> is
        /// covered up: by the neighbouring block hiding it, or, inside the
        /// chunk, by a drawn shaped neighbour whose shape covers its side
        /// facing back (<see cref="BlockShapes.CoversSide"/>). Below the
        /// chunk a side is always hidden, above it never.
        /// </summary>
        private bool IsSideHidden(BlockId block, ChunkData chunk, Vector3Int position, Vector3Int normal, NeighborBlockSampler neighborSampler)
        {
            Vector3Int neighbor = position + normal;
            if (neighbor.y < chunk.Heights.MinY) return true;
            if (neighbor.y >= chunk.Heights.MaxY) return false;

            if (!chunk.Contains(neighbor.x, neighbor.y, neighbor.z))
                return neighborSampler != null && _blocks.HidesFace(block, neighborSampler(neighbor));

            BlockId adjacent = chunk.GetBlock(neighbor.x, neighbor.y, neighbor.z);
            if (_blocks.HidesFace(block, adjacent)) return true;

            BlockShape covering = _blocks.ShapeOf(adjacent);
            // The covering side is named from the neighbour: it faces -normal.
            return covering != BlockShape.Cube && _blocks.IsDrawn(adjacent)
                && BlockShapes.CoversSide(covering, chunk.GetState(neighbor.x, neighbor.y, neighbor.z),
                    new BlockPos(-normal.x, -normal.y, -normal.z));
        }

        /// <summary>
        /// Adds one face of a box of a shaped block. The texture is cut to
        /// the part of the tile the box covers, or, with
        /// <paramref name="wholeTile"/>, stretched whole across the face.
        /// The face is lit evenly by the brighter of its own cell and the
        /// cell it faces.
        /// </summary>
        private void AddPartFace(Vector3Int position, BlockFace face, BlockId block,
            Vector3 min, Vector3 max, bool wholeTile)
        {
            // Every face adds exactly four entries to each of Wetness, Vertices, Normals, Colors
            // and Uvs. The triangles index from start, so these lists must stay the same length.
            int start = _target.Vertices.Count;
            Vector3[] corners = BlockFaces.GetCorners(face);
            Vector3 normal = BlockFaces.GetNormal(face);
            // Box faces always get openTop false and no join bits.
            Rect uv = _uvProvider.GetUvRect(block, face, false, 0, WorldOf(position));

            // The two axes the face's corners vary along: the texture's
            // u and v.
            int alongXY = AxisWhereDiffers(corners[0], corners[3]);
            int alongXZ = AxisWhereDiffers(corners[0], corners[1]);

            // The whole face takes one colour, with no occlusion.
            Color32 flat = FlatLight(Brighter(LightAt(position), LightAt(position + BlockFaces.GetNormal(face))));
            float surface = SurfaceOver(position + BlockFaces.GetNormal(face));
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 corner = corners[i];

                // The box's corner matching the cube's, pushed onto the
                // box's side the face looks out of.
                Vector3 point = new Vector3(
                    corner.x > 0.5f ? max.x : min.x,
                    corner.y > 0.5f ? max.y : min.y,
                    corner.z > 0.5f ? max.z : min.z);
                // Unit-cube corners snap to the box's extents, and the face's own axis is pinned
                // to the box side it looks out of. With a box spanning x = 0.375..0.625, an east
                // face sits at x = 0.625.
                if (normal.x != 0f)
                    point.x = normal.x > 0f ? max.x : min.x;
                if (normal.y != 0f)
                    point.y = normal.y > 0f ? max.y : min.y;
                if (normal.z != 0f)
                    point.z = normal.z > 0f ? max.z : min.z;

                _target.Wetness.Add(new Vector2(WaterDepth(surface, position.y + point.y), _soaked));
                _target.Vertices.Add(position + point);
                _target.Normals.Add(normal);
                _target.Colors.Add(flat);

                // A whole-tile face maps the tile onto the box's own
                // extents instead of the cell's.
                float u0 = corners[0][alongXY], u1 = corners[3][alongXY];
                float v0 = corners[0][alongXZ], v1 = corners[1][alongXZ];
                if (wholeTile)
                {
                    u0 = u0 > 0.5f ? max[alongXY] : min[alongXY]; u1 = u1 > 0.5f ? max[alongXY] : min[alongXY];
                    v0 = v0 > 0.5f ? max[alongXZ] : min[alongXZ]; v1 = v1 > 0.5f ? max[alongXZ] : min[alongXZ];
                }

                float atU = Mathf.InverseLerp(u0, u1, point[alongXY]);
                float atV = Mathf.InverseLerp(v0, v1, point[alongXZ]);
                _target.Uvs.Add(new Vector2(Mathf.Lerp(uv.xMin, uv.xMax, atU), Mathf.Lerp(uv.yMin, uv.yMax, atV)));
            }

            // Same winding as an outward cube face in AddFace.
            _target.Triangles.Add(start); _target.Triangles.Add(start + 1); _target.Triangles.Add(start + 2);
            _target.Triangles.Add(start); _target.Triangles.Add(start + 2); _target.Triangles.Add(start + 3);
        }

        /// <summary>
        /// Carry a chunk-local coordinate to the world's
        /// (see <see cref="_origin"/>).
        /// </summary>
        private BlockPos WorldOf(Vector3Int local)
        {
            return new BlockPos(_origin.X + local.x, _origin.Y + local.y, _origin.Z + local.z);
        }

        /// <summary>
        /// The axis along which two corners of a face differ.
        /// </summary>
        private static int AxisWhereDiffers(Vector3 a, Vector3 b)
        {
            // Two corners of a face differ by 1 along one axis; if it is neither x nor y, it is z.
            if (Mathf.Abs(a.x - b.x) > 0.5f) return 0;
            return Mathf.Abs(a.y - b.y) > 0.5f ? 1 : 2;
        }

        /// <summary>
        /// Whether a block is a see-through block that joins with itself,
        /// drawn with both outward and inward faces.
        /// </summary>
        private bool IsPane(BlockId block)
        {
            // Only a see-through block that joins itself gets inward faces and join bits.
            return _blocks.TryGet(block, out var type) && type.JoinsItself && !type.IsOpaque;
        }

        /// <summary>
        /// The neighbours of a pane's face showing the same face, as bits:
        /// the four cells along the face's edges, and the four diagonal
        /// cells where both edge cells between them join too.
        /// </summary>
        private int JoinsOf(BlockId block, BlockFace face, ChunkData chunk, Vector3Int position, NeighborBlockSampler neighborSampler)
        {
            Vector3Int normal = BlockFaces.GetNormal(face);
            Vector3Int edgeA = BlockFaces.GetEdgeStep(face, 0);
            Vector3Int edgeB = BlockFaces.GetEdgeStep(face, 1);
            Vector3Int edgeC = BlockFaces.GetEdgeStep(face, 2);
            Vector3Int edgeD = BlockFaces.GetEdgeStep(face, 3);

            int joins = 0;
            // Bits 1, 2, 4 and 8 are the four edge neighbours, in BlockFaces.GetEdgeStep order.
            if (ShowsSameFace(block, chunk, position + edgeA, normal, neighborSampler)) joins |= 1;
            if (ShowsSameFace(block, chunk, position + edgeB, normal, neighborSampler)) joins |= 2;
            if (ShowsSameFace(block, chunk, position + edgeC, normal, neighborSampler)) joins |= 4;
            if (ShowsSameFace(block, chunk, position + edgeD, normal, neighborSampler)) joins |= 8;

            // A diagonal is only tested when both edge neighbours beside it join. For example,
            // edges A and C plus their diagonal give 1 | 4 | 16 = 21.
            if (Has(joins, 1 | 4) && ShowsSameFace(block, chunk, position + edgeA + edgeC, normal, neighborSampler)) joins |= 16;
            if (Has(joins, 2 | 4) && ShowsSameFace(block, chunk, position + edgeB + edgeC, normal, neighborSampler)) joins |= 32;
            if (Has(joins, 1 | 8) && ShowsSameFace(block, chunk, position + edgeA + edgeD, normal, neighborSampler)) joins |= 64;
            if (Has(joins, 2 | 8) && ShowsSameFace(block, chunk, position + edgeB + edgeD, normal, neighborSampler)) joins |= 128;

            return joins;
        }

        /// <summary>
        /// Whether every bit of <paramref name="bits"/> is set in
        /// <paramref name="joins"/>.
        /// </summary>
        private static bool Has(int joins, int bits) => (joins & bits) == bits;

        /// <summary>
        /// Whether the cell at <paramref name="local"/> holds
        /// <paramref name="block"/> and its face towards
        /// <paramref name="normal"/> is not hidden.
        /// </summary>
        private bool ShowsSameFace(BlockId block, ChunkData chunk, Vector3Int local, Vector3Int normal, NeighborBlockSampler neighborSampler)
        {
            // The neighbour must hold the same block and also show its face in the same direction,
            // not just be present.
            return BlockAt(chunk, local, neighborSampler) == block && !IsFaceHidden(block, chunk, local + normal, neighborSampler);
        }

        /// <summary>
        /// The block in a cell: from the chunk where it holds the cell,
        /// otherwise from the neighbour sampler; air outside the chunk's
        /// heights or with no sampler.
        /// </summary>
        private static BlockId BlockAt(ChunkData chunk, Vector3Int local, NeighborBlockSampler neighborSampler)
        {
            // Outside the chunk's heights every cell reads as air, even when a sampler is given.
            if (!chunk.Heights.Contains(local.y)) return BlockId.Air;
            if (chunk.Contains(local.x, local.y, local.z)) return chunk.GetBlock(local.x, local.y, local.z);
            return neighborSampler == null ? BlockId.Air : neighborSampler(local);
        }

        /// <summary>
        /// Whether a cell closes the top of the block below it: an opaque or
        /// translucent block, or, inside the chunk, a drawn shaped block
        /// covering its bottom side. Below the chunk always, above it never.
        /// </summary>
        private bool IsOpaqueAt(ChunkData chunk, Vector3Int local, NeighborBlockSampler neighborSampler)
        {
            if (local.y < chunk.Heights.MinY) return true;
            if (local.y >= chunk.Heights.MaxY) return false;

            if (chunk.Contains(local.x, local.y, local.z))
            {
                BlockId inside = chunk.GetBlock(local.x, local.y, local.z);
                // Translucent blocks also count as closing the top. A shaped block counts only if
                // drawn and covering its bottom side.
                return _blocks.IsOpaque(inside) || _blocks.IsTranslucent(inside)
                    || (_blocks.IsDrawn(inside) && _blocks.ShapeOf(inside) != BlockShape.Cube
                        && BlockShapes.CoversSide(_blocks.ShapeOf(inside), chunk.GetState(local.x, local.y, local.z), BlockPos.Down));
            }

            if (neighborSampler == null) return false;

            BlockId outside = neighborSampler(local);
            // Beside the chunk there is no state to read, so shapes are not considered there.
            return _blocks.IsOpaque(outside) || _blocks.IsTranslucent(outside);
        }

        /// <summary>
        /// Adds one full face of a cube block. An inside face is a copy
        /// pulled in by <see cref="InsideInset"/>, facing back into the
        /// block with its winding reversed.
        /// </summary>
        private void AddFace(Vector3Int position, BlockFace face, BlockId block, bool openTop, int joins, bool inside)
        {
            int start = _target.Vertices.Count;
            Vector3[] corners = BlockFaces.GetCorners(face);
            Vector3 normal = BlockFaces.GetNormal(face);
            Rect uv = _uvProvider.GetUvRect(block, face, openTop, joins, WorldOf(position));

            // The inward copy is pulled back by InsideInset and its normal flipped, so it never
            // shares coordinates with the outward face.
            Vector3 origin = inside ? (Vector3)position - normal * InsideInset : position;
            if (inside)
                normal = -normal;

            // The water in front of this face, and this block's own soak.
            Vector3Int towards = position + BlockFaces.GetNormal(face);
            float surface = SurfaceOver(towards);
            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 corner = corners[i];
                // Wetness holds the water depth at this corner's height in x and the block's own
                // soak in y.
                _target.Wetness.Add(new Vector2(WaterDepth(surface, position.y + corner.y), _soaked));
                _target.Vertices.Add(origin + corner);
                _target.Normals.Add(normal);
            }
            AddFaceLight(position, face, corners, inside);

            // The quad maps the whole tile.
            _target.Uvs.Add(new Vector2(uv.xMin, uv.yMin));
            _target.Uvs.Add(new Vector2(uv.xMin, uv.yMax));
            _target.Uvs.Add(new Vector2(uv.xMax, uv.yMax));
            _target.Uvs.Add(new Vector2(uv.xMax, uv.yMin));

            // Two triangles covering the quad, reversed for an inside face.
            _target.Triangles.Add(start + 0);
            // Indices 0-2-1 and 0-3-2 reverse the winding, so the inside copy faces into the
            // block.
            _target.Triangles.Add(start + (inside ? 2 : 1));
            _target.Triangles.Add(start + (inside ? 1 : 2));
            _target.Triangles.Add(start + 0);
            _target.Triangles.Add(start + (inside ? 3 : 2));
            _target.Triangles.Add(start + (inside ? 2 : 3));
        }

        /// <summary>
        /// The light of a cube face's corners: smooth lighting with ambient
        /// occlusion from the cell the face looks into, or, for an inside
        /// face, the block's own cell's light, flat, with zero alpha.
        /// </summary>
        private void AddFaceLight(Vector3Int position, BlockFace face, Vector3[] corners, bool inside)
        {
            Vector3Int normal = BlockFaces.GetNormal(face);
            if (inside)
            {
                Color32 interior = FlatLight(LightAt(position));
                // Inside faces carry alpha 0; outside faces always carry 255.
                interior.a = 0;
                for (int i = 0; i < corners.Length; i++)
                    _target.Colors.Add(interior);
                return;
            }

            Vector3Int towards = position + normal;

            for (int i = 0; i < corners.Length; i++)
            {
                Vector3 corner = corners[i];
                Vector3Int towardsA, towardsB;

                // Picks the face's two in-plane axes, each pointed towards the corner. For a
                // top-face corner at (1, 1, 0), this gives +x and -z.
                if (normal.x != 0)
                {
                    towardsA = new Vector3Int(0, corner.y > 0.5f ? 1 : -1, 0);
                    towardsB = new Vector3Int(0, 0, corner.z > 0.5f ? 1 : -1);
                }
                else if (normal.y != 0)
                {
                    towardsA = new Vector3Int(corner.x > 0.5f ? 1 : -1, 0, 0);
                    towardsB = new Vector3Int(0, 0, corner.z > 0.5f ? 1 : -1);
                }
                else
                {
                    towardsA = new Vector3Int(corner.x > 0.5f ? 1 : -1, 0, 0);
                    towardsB = new Vector3Int(0, corner.y > 0.5f ? 1 : -1, 0);
                }

                // Occlusion is sampled around the cell in front of the face, not the block's own
                // cell.
                _target.Colors.Add(CornerLight(towards, towardsA, towardsB));
            }
        }
    }
}
