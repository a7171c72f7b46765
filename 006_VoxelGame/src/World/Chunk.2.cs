using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;
using Rendering = UnityEngine.Rendering;

namespace VoxelGame.World
{
    // Renders one chunk of blocks as one mesh per section, so an edit remeshes only
    // the sections it touches.
    public sealed class Chunk : MonoBehaviour
    {
        private int _toDrawCount;

        /// <summary>
        /// Section objects are named from this table by index, so a chunk may have at most 256
        /// sections.
        /// </summary>
        private static readonly string[] SectionNames = MakeSectionNames();

        private SectionView[] _sections = new SectionView[0];
        private ChunkBorderRecord[] _borders = new ChunkBorderRecord[0];

        // A section is marked when the facts a mesh leans on change for the blocks in it.
        private bool[] _toDraw = new bool[0];

        private Material _material;

        // Edge faces around this chunk, see ShowEdges.
        private GameObject _edgeObject;
        private Mesh _edgeMesh;
        private MeshRenderer _edgeRenderer;

        public int EdgeSides { get; private set; }
        private int _edgeBuiltAt = -1;

        public int EdgeFaceCount { get; private set; }

        public void ShowEdges(int sides, BlockCatalog blocks, Rect uv, MeshData scratch)
        {
            // The same sides are built again once the chunk itself has been drawn since.
            if (sides == EdgeSides && (sides == 0 || _edgeBuiltAt == BuildCount)) return;
            // Taken even if the build below yields no faces, so a repeat of the same request
            // returns early until the chunk is drawn again.
            EdgeSides = sides;

            if (sides == 0)
            {
                // The edge object and mesh are kept for the next nonzero request; only the
                // renderer is turned off.
                EdgeFaceCount = 0;
                if (_edgeRenderer != null) _edgeRenderer.enabled = false;
                return;
            }

            ChunkEdgeCurtain.Build(Data, Light, blocks, sides, uv, scratch);
            _edgeBuiltAt = BuildCount;
            EdgeFaceCount = scratch.FaceCount;

            if (_edgeObject == null)
            {
                // No child is made while there is nothing to show; the next request with faces
                // creates it.
                if (EdgeFaceCount == 0) return;
                // Its own child in the Hierarchy.
                _edgeObject = new GameObject("Edge", typeof(MeshFilter), typeof(MeshRenderer))
                {
                    // Chunks live in their own layer, so this child matches it.
                    layer = gameObject.layer
                };
                _edgeObject.transform.SetParent(transform, false);
                _edgeMesh = new Mesh { name = "Edge Mesh" };
                _edgeMesh.MarkDynamic();
                _edgeObject.GetComponent<MeshFilter>().sharedMesh = _edgeMesh;
                _edgeRenderer = _edgeObject.GetComponent<MeshRenderer>();
                _edgeRenderer.shadowCastingMode = Rendering.ShadowCastingMode.Off;
                _edgeRenderer.receiveShadows = false;
            }

            if (EdgeFaceCount > 0) scratch.ApplyTo(_edgeMesh);
            else _edgeMesh.Clear();
            // Set on every build, since Initialize may hand the chunk a different material.
            _edgeRenderer.sharedMaterial = _material;
            _edgeRenderer.enabled = EdgeFaceCount > 0;
        }

        private void OnDestroy()
        {
            // Child GameObjects go with this one, but Mesh objects are separate assets and must be
            // destroyed explicitly.
            foreach (var section in _sections) section?.DestroyMeshes();
            if (_edgeMesh != null) Destroy(_edgeMesh);
        }

        public ChunkBorderRecord BorderOf(int section) => _borders[section];

        public void Initialize(ChunkData data, Material material)
        {
            Version++;
            BuildCount = 0;
            SectionBuildCount = 0;
            FaceCount = 0;
            IsLit = false;
            LightCount = 0;
            LightGuessedTowards = 0;
            StaleLights = 0;
            StaleMeshes = 0;
            LastDrawnAt = 0f;
            WaitingForLightSince = -1;

            EdgeSides = 0;
            EdgeFaceCount = 0;
            // -1 never equals a BuildCount, which restarts at 0, so the first edge request after
            // reuse always builds.
            _edgeBuiltAt = -1;
            if (_edgeRenderer != null) _edgeRenderer.enabled = false;

            Data = data;
            Light.Clear(data.Heights);
            int sections = data.SectionCount;
            // Arrays are only reallocated when the section count changes; then the old sections
            // lose their objects, while a same-count reuse only hides them.
            if (_sections.Length != sections)
            {
                foreach (var section in _sections) section?.Destroy();
                _sections = new SectionView[sections];
                _borders = new ChunkBorderRecord[sections];
                _toDraw = new bool[sections];
            }
            for (int s = 0; s < sections; s++)
            {
                // Hidden rather than destroyed and rebuilt, a chunk that goes back into range reuses
                // its renderers.
                _sections[s]?.Hide();
                if (_borders[s] == null) _borders[s] = new ChunkBorderRecord();
                // Each record is rebased on its section's bottom height, since its bit rows are
                // counted from there.
                _borders[s].Clear(data.Heights.BottomOf(s));
                _toDraw[s] = false;
            }
            _toDrawCount = 0;
            name = $"Chunk {data.Coordinate}";
            transform.localPosition = VoxelMath.ChunkOrigin(data.Coordinate).ToVector3Int();
            _material = material;
        }

        public bool HasSectionsToDraw => _toDrawCount > 0;

        public void MarkSection(int section)
        {
            // The uint cast also rejects negatives. A section already marked is not counted again,
            // so the count equals the flags set.
            if ((uint)section >= (uint)_toDraw.Length || _toDraw[section]) return;
            _toDraw[section] = true;
            _toDrawCount++;
        }

        // One section is a contiguous height band, so a change's height range marks the bands it
        // crosses, clamped to the chunk's.
        public void MarkHeights(int fromY, int toY)
        {
            var heights = Data.Heights;
            // Heights outside the chunk clamp to its lowest or highest section, MaxY - 1 being the
            // top height used. With fromY above toY nothing is marked.
            int lowest = heights.SectionOf(Mathf.Clamp(fromY, heights.MinY, heights.MaxY - 1));
            int highest = heights.SectionOf(Mathf.Clamp(toY, heights.MinY, heights.MaxY - 1));
            for (int s = lowest; s <= highest; s++) MarkSection(s);
        }

        public void MarkAllSections()
        {
            for (int s = 0; s < _toDraw.Length; s++) MarkSection(s);
        }

        public void TakeSectionsToDraw(List<int> into)
        {
            // Appends in ascending section order without clearing the list, and leaves no section
            // marked.
            for (int s = 0; s < _toDraw.Length; s++)
            {
                if (!_toDraw[s]) continue;
                _toDraw[s] = false;
                into.Add(s);
            }
            _toDrawCount = 0;
        }

        public int FaceCount { get; private set; }

        public int BuildCount { get; private set; }

        public int SectionBuildCount { get; private set; }

        public ChunkData Data { get; private set; }

        public ChunkLight Light { get; private set; } = new ChunkLight(new HeightRange(0, 16));

        public bool IsLit { get; private set; }
        public int LightCount { get; private set; }

        public void MarkLit()
        {
            IsLit = true;
            LightCount++;
        }

        public void MarkDrawn()
        {
            BuildCount++;
        }

        public int StaleLights { get; set; }
        public int StaleMeshes { get; set; }

        public float LastDrawnAt { get; set; }

        // -1 while there is no wait for light under way.
        public float WaitingForLightSince { get; set; } = -1f;

        // Bumped on Initialize, for checking a finished job against a build
        // superseded since it was picked up.
        public int Version { get; set; }

        public int LightGuessedTowards { get; set; }

        // Called when a finished Build's work for one section comes back: files the
        // section's new mesh in or out.
        public void ApplySection(int section, MeshData meshData)
        {
            // Counts every section apply, empty ones included.
            SectionBuildCount++;

            var existing = _sections[section];
            int faces = meshData != null ? meshData.FaceCount : 0;
            // A section that has never had faces gets no GameObject at all.
            if (existing == null && faces == 0) return;

            if (existing == null)
                _sections[section] = existing = new SectionView(this, section);

            // Only the change is added, so the total tracks the sum over sections: a section going
            // from 120 faces to 80 lowers FaceCount by 40.
            FaceCount += faces - existing.Faces;
            existing.Apply(meshData, _material);
        }

        private static string[] MakeSectionNames()
        {
            var names = new string[256];
            for (int i = 0; i < names.Length; i++) names[i] = "Section " + i;
            return names;
        }

        // A MeshFilter and MeshRenderer are created for the section the first time it has faces,
        // never for every section in Initialize.
        private sealed class SectionView
        {
            private readonly GameObject _object;
            private readonly Mesh _mesh;
            private readonly MeshRenderer _renderer;

            public int Faces { get; private set; }

            public SectionView(Chunk chunk, int section)
            {
                _object = new GameObject(
                    SectionNames[section], typeof(MeshFilter), typeof(MeshRenderer))
                {
                    // Chunks live in their own layer, so this child matches it.
                    layer = chunk.gameObject.layer
                };
                _object.transform.SetParent(chunk.transform, false);
                _mesh = new Mesh { name = "Section Mesh" };
                _mesh.MarkDynamic();
                _object.GetComponent<MeshFilter>().sharedMesh = _mesh;
                _renderer = _object.GetComponent<MeshRenderer>();
                _renderer.shadowCastingMode = Rendering.ShadowCastingMode.TwoSided;
            }

            // The renderer stays off while faces is 0, no empty meshes are sent
            // to be drawn.
            public void Apply(MeshData opaque, Material material)
            {
                Faces = opaque != null ? opaque.FaceCount : 0;
                if (Faces > 0) opaque.ApplyTo(_mesh);
                else _mesh.Clear();
                _renderer.sharedMaterial = material;
                _renderer.enabled = Faces > 0;
            }

            public void Hide()
            {
                Faces = 0;
                _mesh.Clear();
                _renderer.enabled = false;
            }

            public void DestroyMeshes()
            {
                // Unity's null check is also true for a mesh that was already destroyed.
                if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            }

            // Destroys this section's GameObject and Mesh.
            public void Destroy()
            {
                DestroyMeshes();
                if (_object != null) UnityEngine.Object.Destroy(_object);
            }
        }
    }

    // The edges of one chunk's section as seen from each of its four sides: for each
    // border cell whether its face was hidden, and the state of the neighbour's block.
    public sealed class ChunkBorderRecord
    {
        /// <summary>
        /// Each side holds 16 rows by 16 cells, 256 bits in four 64-bit words.
        /// </summary>
        private const int Sides = 4;
        private const int BitsPerSide = 256;
        private const int WordsPerSide = 4;

        // Bit index: side * BitsPerSide + (y - Bottom) * 16 + otherAxis, otherAxis being the chunk-local
        // X for N/S or the Z for E/W.
        private readonly ulong[] _asked = new ulong[Sides * WordsPerSide];
        private readonly ulong[] _hidden = new ulong[Sides * WordsPerSide];

        private readonly ulong[] _stateAsked = new ulong[Sides * WordsPerSide];
        /// <summary>
        /// One byte per cell. Clear leaves these bytes as they are; a byte is only read where its
        /// asked bit is set, so an old value is never compared.
        /// </summary>
        private readonly byte[] _states = new byte[Sides * BitsPerSide];

        public int Bottom { get; private set; }

        public void Clear(int bottom)
        {
            Bottom = bottom;
            Clear();
        }

        public void Clear()
        {
            System.Array.Clear(_asked, 0, _asked.Length);
            System.Array.Clear(_hidden, 0, _hidden.Length);
            System.Array.Clear(_stateAsked, 0, _stateAsked.Length);
        }

        public void CopyFrom(ChunkBorderRecord source)
        {
            if (source == null) throw new ArgumentNullException(nameof(source));

            Bottom = source.Bottom;
            System.Array.Copy(source._asked, _asked, _asked.Length);
            System.Array.Copy(source._hidden, _hidden, _hidden.Length);
            System.Array.Copy(source._stateAsked, _stateAsked, _stateAsked.Length);
            System.Array.Copy(source._states, _states, _states.Length);
        }

        public void Record(Vector3Int local, bool hidden)
        {
            if (!TryGetBit(local, out int bit)) return;
            // Example: side 1, y = Bottom + 3, z = 5 gives bit 256 + 48 + 5 = 309, which is word
            // 4, bit 53.
            ulong mask = 1UL << (bit & 63);
            _asked[bit >> 6] |= mask;
            // A later record for the same cell replaces the earlier answer.
            if (hidden) _hidden[bit >> 6] |= mask;
            else _hidden[bit >> 6] &= ~mask;
        }

        public void RecordState(Vector3Int local, byte state)
        {
            if (!TryGetBit(local, out int bit)) return;
            _stateAsked[bit >> 6] |= 1UL << (bit & 63);
            _states[bit] = state;
        }

        // False for a pair it was never asked about.
        public bool IsStale(Vector2Int towardsNeighbour, ChunkData neighbour,
            ChunkData own, BlockCatalog blocks)
        {
            if (neighbour == null) throw new ArgumentNullException(nameof(neighbour));
            if (own == null) throw new ArgumentNullException(nameof(own));
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));

            // Throws for a direction that is not one unit step along X or Z.
            int side = SideOf(towardsNeighbour);
            for (int word = 0; word < WordsPerSide; word++)
            {
                ulong asked = _asked[side * WordsPerSide + word];
                // Words with no asked cell are skipped whole.
                if (asked == 0) continue;
                ulong hidden = _hidden[side * WordsPerSide + word];
                for (int bit = 0; bit < 64; bit++)
                {
                    ulong mask = 1UL << bit;
                    if ((asked & mask) == 0) continue;

                    int flat = word * 64 + bit;
                    // Reverses TryGetBit within one side: flat 202 gives y = Bottom + 12 and cell
                    // 10.
                    int y = Bottom + flat / 16;
                    int other = flat % 16;
                    // The side's own face, against the neighbour's own block.
                    var ownBlock = OwnBorderBlock(own, side, other, y);
                    var facing = BlockFacing(neighbour, side, other, y);
                    // Stale as soon as the catalog's answer for the pair differs from the one
                    // recorded; the first mismatch ends the scan.
                    if (blocks.HidesFace(ownBlock, facing) != ((hidden & mask) != 0)) return true;
                }
            }

            for (int word = 0; word < WordsPerSide; word++)
            {
                ulong asked = _stateAsked[side * WordsPerSide + word];
                for (int bit = 0; asked != 0 && bit < 64; bit++)
                {
                    if ((asked & (1UL << bit)) == 0) continue;
                    int flat = word * 64 + bit;
                    // Read at the neighbour's own facing column, its solid edge, never this
                    // chunk's air cell on the shared plane.
                    if (StateFacing(neighbour, side, flat % 16, Bottom + flat / 16) !=
                        _states[side * BitsPerSide + flat]) return true;
                }
            }

            return false;
        }

        private static byte StateFacing(ChunkData neighbour, int side, int along, int y) =>
            side switch
            {
                0 => neighbour.GetState(15, y, along),
                1 => neighbour.GetState(0, y, along),
                2 => neighbour.GetState(along, y, 15),
                _ => neighbour.GetState(along, y, 0)
            };

        /// <summary>
        /// The numbering must match TryGetBit: left is x = -1, right x = 16, down z = -1, up z =
        /// 16.
        /// </summary>
        private static int SideOf(Vector2Int direction)
        {
            if (direction == Vector2Int.left) return 0;
            if (direction == Vector2Int.right) return 1;
            if (direction == Vector2Int.down) return 2;
            if (direction == Vector2Int.up) return 3;
            throw new ArgumentOutOfRangeException(nameof(direction), direction, "Expected one step along X or Z.");
        }

        private bool TryGetBit(Vector3Int local, out int bit)
        {
            bit = -1;
            int heightIndex = local.y - Bottom;
            // One record covers the 16 heights from Bottom; cells above or below are ignored.
            if (heightIndex < 0 || heightIndex >= 16) return false;

            bool spanX = local.x >= 0 && local.x < 16;
            bool spanZ = local.z >= 0 && local.z < 16;
            int side, other;
            // Only cells one step past an edge count; corner cells outside on both X and Z are
            // ignored.
            if (local.x == -1 && spanZ) { side = 0; other = local.z; }
            else if (local.x == 16 && spanZ) { side = 1; other = local.z; }
            else if (local.z == -1 && spanX) { side = 2; other = local.x; }
            else if (local.z == 16 && spanX) { side = 3; other = local.x; }
            else return false;

            bit = side * BitsPerSide + heightIndex * 16 + other;
            return true;
        }

        /// <summary>
        /// The cell just inside this chunk on the given side, such as x = 0 for side 0.
        /// </summary>
        private static BlockId OwnBorderBlock(ChunkData own, int side, int along, int y) =>
            side switch
            {
                0 => own.GetBlock(0, y, along),
                1 => own.GetBlock(15, y, along),
                2 => own.GetBlock(along, y, 0),
                _ => own.GetBlock(along, y, 15)
            };

        // The neighbour's block facing this side, in the neighbour's own local coordinates.
        private static BlockId BlockFacing(ChunkData neighbour, int side, int along, int y) =>
            side switch
            {
                0 => neighbour.GetBlock(15, y, along),
                1 => neighbour.GetBlock(0, y, along),
                2 => neighbour.GetBlock(along, y, 15),
                _ => neighbour.GetBlock(along, y, 0)
            };
    }
}
