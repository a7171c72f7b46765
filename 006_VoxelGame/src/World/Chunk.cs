using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// The renderer's view of one 16x16 column of the world: one mesh per section holding any
    /// geometry. A block edit rebuilds only the sections it is marked in.
    /// </summary>
    public sealed class Chunk : MonoBehaviour
    {
        /// <summary>The data this mesh was generated from.</summary>
        public ChunkData Data { get; private set; }

        /// <summary>The column's light.</summary>
        public ChunkLight Light { get; private set; } = new ChunkLight(new HeightRange(0, 16));

        /// <summary>How many quads are drawn.</summary>
        public int FaceCount { get; private set; }

        /// <summary>How many whole-column rebuilds it has had.</summary>
        public int BuildCount { get; private set; }

        /// <summary>How many section meshes it has been given.</summary>
        public int SectionBuildCount { get; private set; }

        /// <summary>What the meshing of a section recorded about the blocks across its borders.</summary>
        public ChunkBorderRecord BorderOf(int section) => _borders[section];

        /// <summary>
        /// Empty until Initialize sizes them to the data's section count.
        /// </summary>
        private SectionView[] _sections = new SectionView[0];
        private ChunkBorderRecord[] _borders = new ChunkBorderRecord[0];
        private bool[] _toDraw = new bool[0];
        /// <summary>
        /// How many entries of _toDraw are true; only MarkSection and TakeSectionsToDraw change it.
        /// </summary>
        private int _toDrawCount;
        private Material _material;

        /// <summary>Whether its light has been worked out.</summary>
        public bool IsLit { get; private set; }

        /// <summary>How many times its light has been worked out.</summary>
        public int LightCount { get; private set; }

        public void MarkLit() { IsLit = true; LightCount++; }

        /// <summary>Bumped each time it takes on new data.</summary>
        public int Version { get; set; }

        public int StaleLights { get; set; }
        public int StaleMeshes { get; set; }

        /// <summary>When this column was last drawn.</summary>
        public float LastDrawnAt { get; set; }

        public int LightGuessedTowards { get; set; }

        /// <summary>When this column started waiting for its light, or -1 while it is not waiting.</summary>
        public float WaitingForLightSince { get; set; } = -1;

        /// <summary>Whether it is worth asking whether this one has any more to say.</summary>
        public bool HasSectionsToDraw => _toDrawCount > 0;

        /// <summary>
        /// Puts a section on the list to be rebuilt; one already on it, or out of range, is left as it is.
        /// </summary>
        public void MarkSection(int section)
        {
            // The uint cast turns a negative index into a huge one, so one comparison catches both
            // ends; a repeat mark leaves the count alone.
            if ((uint)section >= (uint)_toDraw.Length || _toDraw[section]) return;
            _toDraw[section] = true;
            _toDrawCount++;
        }

        /// <summary>Marks every section a stretch of heights runs through.</summary>
        public void MarkHeights(int fromY, int toY)
        {
            HeightRange range = Data.Heights;
            // Heights outside the column clamp to its bottom or top section; a fromY above toY
            // marks nothing.
            int first = range.SectionOf(Mathf.Clamp(fromY, range.MinY, range.MaxY - 1));
            int last = range.SectionOf(Mathf.Clamp(toY, range.MinY, range.MaxY - 1));
            for (int section = first; section <= last; section++) MarkSection(section);
        }

        /// <summary>Marks every section to be rebuilt.</summary>
        public void MarkAllSections()
        {
            for (int i = 0; i < _toDraw.Length; i++) MarkSection(i);
        }

        /// <summary>Hands over every marked section and clears the list.</summary>
        public void TakeSectionsToDraw(List<int> into)
        {
            for (int i = 0; i < _toDraw.Length; i++)
            {
                if (!_toDraw[i]) continue;
                _toDraw[i] = false;
                into.Add(i);
            }
            // Every flag was cleared in the loop, so zero is exact.
            _toDrawCount = 0;
        }

        /// <summary>Takes on new data and clears what it showed before, so a pooled chunk can be used again.</summary>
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
            LastDrawnAt = 0;
            WaitingForLightSince = -1;
            EdgeSides = 0;
            EdgeFaceCount = 0;
            // With EdgeSides at 0 and this at -1, the next ShowEdges with any sides builds afresh
            // rather than matching a BuildCount left over from earlier data.
            _edgeBuiltAt = -1;
            if (_edgeRenderer != null) _edgeRenderer.enabled = false;

            Data = data;
            Light.Clear(data.Heights);

            int count = data.SectionCount;
            // Arrays are reused when the count matches; only the section objects are kept, hidden
            // and emptied.
            if (_sections.Length != count)
            {
                // Its own sections, or a pooled chunk keeps ones sized for wherever it lived last.
                foreach (SectionView section in _sections) section?.Destroy();
                _sections = new SectionView[count];
                _borders = new ChunkBorderRecord[count];
                _toDraw = new bool[count];
            }
            for (int s = 0; s < count; s++)
            {
                _sections[s]?.Hide();
                if (_borders[s] == null) _borders[s] = new ChunkBorderRecord();
                // Each record starts at its own section's bottom height, the base of its bit rows.
                _borders[s].Clear(Data.Heights.BottomOf(s));
                _toDraw[s] = false;
            }
            _toDrawCount = 0;

            name = $"Chunk {data.Coordinate}";
            transform.localPosition = VoxelMath.ChunkOrigin(data.Coordinate).ToVector3Int();
            _material = material;
        }

        /// <summary>Counts a whole-column rebuild once for all its sections.</summary>
        public void MarkDrawn() => BuildCount++;

        /// <summary>
        /// Gives one section its mesh. The section's object is created only once it has something to show.
        /// </summary>
        public void ApplySection(int section, MeshData meshData)
        {
            SectionBuildCount++;
            SectionView view = _sections[section];
            int faces = meshData != null ? meshData.FaceCount : 0;
            // An empty section never gets an object.
            if (view == null && faces == 0) return;
            if (view == null) _sections[section] = view = new SectionView(this, section);
            // Adjusts by the difference before Apply overwrites view.Faces: 40 faces replaced by
            // 25 drops FaceCount by 15.
            FaceCount += faces - view.Faces;
            view.Apply(meshData, _material);
        }

        private static string[] MakeSectionNames()
        {
            // Built once to avoid a new string per section; a section index of 256 or more has no
            // name and throws.
            string[] names = new string[256];
            for (int i = 0; i < names.Length; i++) names[i] = "Section " + i;
            return names;
        }

        private static readonly string[] SectionNames = MakeSectionNames();

        /// <summary>
        /// One section's own game object and mesh, created when its first face shows up.
        /// </summary>
        private sealed class SectionView
        {
            private readonly GameObject _object;
            private readonly Mesh _mesh;
            private readonly MeshRenderer _renderer;

            public SectionView(Chunk chunk, int section)
            {
                _object = new GameObject(SectionNames[section], typeof(MeshFilter), typeof(MeshRenderer));
                _object.layer = chunk.gameObject.layer;
                _object.transform.SetParent(chunk.transform, false);
                _mesh = new Mesh { name = "Section Mesh" };
                _mesh.MarkDynamic();
                _object.GetComponent<MeshFilter>().sharedMesh = _mesh;
                _renderer = _object.GetComponent<MeshRenderer>();
                _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.TwoSided;
            }

            public int Faces { get; private set; }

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
                if (_mesh != null) UnityEngine.Object.Destroy(_mesh);
            }

            public void Destroy()
            {
                DestroyMeshes();
                if (_object != null) UnityEngine.Object.Destroy(_object);
            }
        }

        private void OnDestroy()
        {
            // Only meshes are destroyed here; the section objects are children and go with the
            // chunk's GameObject.
            foreach (SectionView section in _sections) section?.DestroyMeshes();
            if (_edgeMesh != null) Destroy(_edgeMesh);
        }

        public int EdgeSides { get; private set; }

        public int EdgeFaceCount { get; private set; }

        /// <summary>Builds or hides the edge faces on the given sides, rebuilding only when the sides or the column's mesh have changed.</summary>
        public void ShowEdges(int sides, BlockCatalog blocks, Rect uv, MeshData scratch)
        {
            // Only BuildCount counts as a mesh change here, so meshes applied by ApplySection
            // alone do not rebuild the edges.
            if (sides == EdgeSides && (sides == 0 || _edgeBuiltAt == BuildCount)) return;
            EdgeSides = sides;

            if (sides == 0)
            {
                EdgeFaceCount = 0;
                if (_edgeRenderer != null) _edgeRenderer.enabled = false;
                return;
            }

            // Fills the caller's scratch, which is copied into the edge mesh below.
            ChunkEdgeCurtain.Build(Data, Light, blocks, sides, uv, scratch);
            _edgeBuiltAt = BuildCount;
            EdgeFaceCount = scratch.FaceCount;

            if (_edgeObject == null)
            {
                // No object is made for edges with no faces.
                if (EdgeFaceCount == 0) return;
                _edgeObject = new GameObject("Edge", typeof(MeshFilter), typeof(MeshRenderer));
                _edgeObject.layer = gameObject.layer;
                _edgeObject.transform.SetParent(transform, false);
                _edgeMesh = new Mesh { name = "Edge Mesh" };
                _edgeMesh.MarkDynamic();
                _edgeObject.GetComponent<MeshFilter>().sharedMesh = _edgeMesh;
                _edgeRenderer = _edgeObject.GetComponent<MeshRenderer>();
                _edgeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                _edgeRenderer.receiveShadows = false;
            }

            if (EdgeFaceCount > 0) scratch.ApplyTo(_edgeMesh);
            else _edgeMesh.Clear();
            // Set on every build because Initialize may have brought a different material.
            _edgeRenderer.sharedMaterial = _material;
            _edgeRenderer.enabled = EdgeFaceCount > 0;
        }

        private GameObject _edgeObject;
        private Mesh _edgeMesh;
        private MeshRenderer _edgeRenderer;
        private int _edgeBuiltAt = -1;
    }
}
