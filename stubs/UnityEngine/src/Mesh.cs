// Stands in for the Unity engine: Mesh and the mesh components. A mesh holds its vertex data; nothing draws it.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public struct BoneWeight
    {
        public float weight0, weight1, weight2, weight3;
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
    }

    public struct BoneWeight1
    {
        public float weight;
        public int boneIndex;
    }

    public struct CombineInstance
    {
        public Mesh mesh;
        public int subMeshIndex;
        public Matrix4x4 transform;
    }

    public sealed class Mesh : Object
    {
        Vector3[] _vertices = Array.Empty<Vector3>();
        Vector3[] _normals = Array.Empty<Vector3>();
        Color32[] _colors = Array.Empty<Color32>();
        readonly Vector4[][] _uvs = new Vector4[8][];
        List<(int[] Indices, MeshTopology Topology)> _subMeshes = new() { (Array.Empty<int>(), MeshTopology.Triangles) };
        Bounds _bounds;

        public Mesh() { }
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => _vertices.Length;
        public Bounds bounds { get => _bounds; set => _bounds = value; }
        public Matrix4x4[] bindposes { get; set; } = Array.Empty<Matrix4x4>();
        public BoneWeight[] boneWeights { get; set; } = Array.Empty<BoneWeight>();
        /// <summary>
        /// Always true in this stub; in Unity it turns false once UploadMeshData(true) has freed
        /// the CPU copy, and UploadMeshData below does nothing here.
        /// </summary>
        public bool isReadable => true;

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
                if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        public Vector3[] vertices { get => (Vector3[])_vertices.Clone(); set => _vertices = (Vector3[])value.Clone(); }
        public Vector3[] normals { get => (Vector3[])_normals.Clone(); set => _normals = (Vector3[])value.Clone(); }
        public Color32[] colors32 { get => (Color32[])_colors.Clone(); set => _colors = (Color32[])value.Clone(); }
        public Color[] colors { get => _colors.Select(c => (Color)c).ToArray(); set => _colors = value.Select(c => (Color32)c).ToArray(); }
        public Vector2[] uv { get => GetUV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUVs(1, value); }
        public int[] triangles
        {
            get => _subMeshes.Where(s => s.Topology == MeshTopology.Triangles).SelectMany(s => s.Indices).ToArray();
            // No index is checked against the vertex count, unlike Unity, which refuses triangles
            // that point past the last vertex.
            set { subMeshCount = 1; _subMeshes[0] = ((int[])value.Clone(), MeshTopology.Triangles); RecalculateBounds(); }
        }

        Vector2[] GetUV2(int channel) => (_uvs[channel] ?? Array.Empty<Vector4>()).Select(v => (Vector2)v).ToArray();

        public void Clear() => Clear(true);
        /// <summary>
        /// keepVertexLayout is ignored, so both overloads reset every array the same way.
        /// </summary>
        public void Clear(bool keepVertexLayout)
        {
            _vertices = Array.Empty<Vector3>(); _normals = Array.Empty<Vector3>(); _colors = Array.Empty<Color32>();
            Array.Clear(_uvs);
            _subMeshes = new() { (Array.Empty<int>(), MeshTopology.Triangles) };
            _bounds = default;
        }

        public void SetVertices(List<Vector3> v) => _vertices = v.ToArray();
        public void SetVertices(Vector3[] v) => _vertices = (Vector3[])v.Clone();
        public void SetVertices(List<Vector3> v, int start, int length) => _vertices = v.GetRange(start, length).ToArray();
        public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(_vertices); }
        public void SetNormals(List<Vector3> n) => _normals = n.ToArray();
        public void SetNormals(Vector3[] n) => _normals = (Vector3[])n.Clone();
        public void GetNormals(List<Vector3> n) { n.Clear(); n.AddRange(_normals); }
        public void SetColors(List<Color32> c) => _colors = c.ToArray();
        public void SetColors(Color32[] c) => _colors = (Color32[])c.Clone();
        public void SetColors(List<Color> c) => _colors = c.Select(x => (Color32)x).ToArray();
        public void SetColors(Color[] c) => _colors = c.Select(x => (Color32)x).ToArray();
        public void GetColors(List<Color32> c) { c.Clear(); c.AddRange(_colors); }

        public void SetUVs(int channel, List<Vector2> uvs) => _uvs[channel] = uvs.Select(u => (Vector4)u).ToArray();
        public void SetUVs(int channel, Vector2[] uvs) => _uvs[channel] = uvs.Select(u => (Vector4)u).ToArray();
        public void SetUVs(int channel, List<Vector3> uvs) => _uvs[channel] = uvs.Select(u => (Vector4)u).ToArray();
        public void SetUVs(int channel, Vector3[] uvs) => _uvs[channel] = uvs.Select(u => (Vector4)u).ToArray();
        public void SetUVs(int channel, List<Vector4> uvs) => _uvs[channel] = uvs.ToArray();
        public void SetUVs(int channel, Vector4[] uvs) => _uvs[channel] = (Vector4[])uvs.Clone();
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(GetUV2(channel)); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); uvs.AddRange(_uvs[channel] ?? Array.Empty<Vector4>()); }

        public void SetTriangles(List<int> t, int submesh) => SetTriangles(t.ToArray(), submesh);
        public void SetTriangles(List<int> t, int submesh, bool calculateBounds) => SetTriangles(t.ToArray(), submesh, calculateBounds);
        public void SetTriangles(int[] t, int submesh) => SetTriangles(t, submesh, true);
        public void SetTriangles(int[] t, int submesh, bool calculateBounds) => SetIndices(t, MeshTopology.Triangles, submesh, calculateBounds);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh) => SetIndices(indices, topology, submesh, true);
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh) => SetIndices(indices.ToArray(), topology, submesh, true);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds)
        {
            // A submesh index past the end grows subMeshCount here, unlike Unity, which reports an
            // error and needs subMeshCount raised first.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _subMeshes[submesh] = ((int[])indices.Clone(), topology);
            if (calculateBounds) RecalculateBounds();
        }
        public int[] GetTriangles(int submesh) => (int[])_subMeshes[submesh].Indices.Clone();
        public int[] GetIndices(int submesh) => (int[])_subMeshes[submesh].Indices.Clone();
        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].Topology;

        public void RecalculateBounds()
        {
            if (_vertices.Length == 0) { _bounds = default; return; }
            Vector3 min = _vertices[0], max = _vertices[0];
            foreach (var v in _vertices) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
            _bounds = new Bounds((min + max) * 0.5f, max - min);
        }
        public void RecalculateNormals()
        {
            var n = new Vector3[_vertices.Length];
            foreach (var (ids, topo) in _subMeshes)
            {
                if (topo != MeshTopology.Triangles) continue;
                for (int i = 0; i + 2 < ids.Length; i += 3)
                {
                    var f = Vector3.Cross(_vertices[ids[i + 1]] - _vertices[ids[i]], _vertices[ids[i + 2]] - _vertices[ids[i]]);
                    n[ids[i]] += f; n[ids[i + 1]] += f; n[ids[i + 2]] += f;
                }
            }
            _normals = n.Select(v => v.normalized).ToArray();
        }
        public void MarkDynamic() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
        /// <summary>
        /// Optimize changes nothing here, unlike Unity, which reorders vertices and indices for
        /// rendering.
        /// </summary>
        public void Optimize() { }

        public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true);
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true);
        /// <summary>Copies every part's vertices (moved by its matrix when useMatrices) and indices into this mesh.</summary>
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            var verts = new List<Vector3>(); var norms = new List<Vector3>(); var cols = new List<Color32>();
            var uvs = new List<Vector4>[8];
            var subs = new List<(int[], MeshTopology)>();
            var merged = new List<int>();
            foreach (var part in combine)
            {
                var m = part.mesh;
                if (m is null) continue;
                int offset = verts.Count;
                var matrix = useMatrices ? part.transform : Matrix4x4.identity;
                verts.AddRange(m._vertices.Select(v => matrix.MultiplyPoint3x4(v)));
                if (m._normals.Length == m._vertices.Length) norms.AddRange(m._normals.Select(v => matrix.MultiplyVector(v).normalized));
                if (m._colors.Length == m._vertices.Length) cols.AddRange(m._colors);
                for (int c = 0; c < 8; c++)
                    if (m._uvs[c] is { } channel && channel.Length == m._vertices.Length) (uvs[c] ??= new()).AddRange(channel);
                var ids = m._subMeshes[Math.Min(part.subMeshIndex, m._subMeshes.Count - 1)];
                var shifted = ids.Indices.Select(i => i + offset).ToArray();
                if (mergeSubMeshes) merged.AddRange(shifted); else subs.Add((shifted, ids.Topology));
            }
            Clear();
            _vertices = verts.ToArray();
            if (norms.Count == verts.Count) _normals = norms.ToArray();
            if (cols.Count == verts.Count) _colors = cols.ToArray();
            for (int c = 0; c < 8; c++) if (uvs[c]?.Count == verts.Count) _uvs[c] = uvs[c].ToArray();
            _subMeshes = mergeSubMeshes ? new() { (merged.ToArray(), MeshTopology.Triangles) } : subs.Count > 0 ? subs : new() { (Array.Empty<int>(), MeshTopology.Triangles) };
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var copy = new Mesh();
            copy.CombineMeshes(new[] { new CombineInstance { mesh = this, transform = Matrix4x4.identity } }, false, false);
            copy.indexFormat = indexFormat;
            return copy;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh returns the shared mesh itself and creates one only when none is set,
        /// unlike Unity, which gives this filter its own copy of a shared mesh.
        /// </summary>
        public Mesh mesh { get => sharedMesh ??= new Mesh(); set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        Material[] _materials = Array.Empty<Material>();
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        /// <summary>
        /// Only the enabled flag and the active state count here, whereas Unity's isVisible means
        /// that some camera sees the renderer.
        /// </summary>
        public bool isVisible => m_Enabled && gameObject.activeInHierarchy;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; }
        public ReflectionProbeUsage reflectionProbeUsage { get; set; }
        public int sortingOrder { get; set; }
        /// <summary>
        /// Always a zero-size box at the transform's position, unlike Unity, which gives the
        /// world-space bounds of what is drawn.
        /// </summary>
        public Bounds bounds => new(transform.position, Vector3.zero);
        public Bounds localBounds { get; set; }
        public uint shaderUserValue { get; private set; }
        public void SetShaderUserValue(uint value) => shaderUserValue = value;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = value is null ? Array.Empty<Material>() : new[] { value };
        }
        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])value.Clone(); }
        /// <summary>As in the engine, reading material gives this renderer its own copy.</summary>
        public Material material
        {
            get
            {
                if (_materials.Length > 0 && _materials[0] is { } m && !_owned.Contains(m)) { _materials[0] = new Material(m); _owned.Add(_materials[0]); }
                return sharedMaterial;
            }
            set => sharedMaterial = value;
        }
        /// <summary>
        /// Reading materials returns a copy of the shared array without cloning any material,
        /// unlike Unity, which gives the renderer its own instances.
        /// </summary>
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        readonly HashSet<Material> _owned = new();
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;
        public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = outTangent = 0f; }
        public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
    }

    /// <summary>A Hermite curve through its keys, held flat past either end.</summary>
    public class AnimationCurve
    {
        public Keyframe[] keys { get; set; }
        public AnimationCurve(params Keyframe[] keys) => this.keys = keys.OrderBy(k => k.time).ToArray();
        public int length => keys.Length;
        public Keyframe this[int i] => keys[i];
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1)
        {
            float s = (v1 - v0) / (t1 - t0);
            return new AnimationCurve(new Keyframe(t0, v0, 0f, s), new Keyframe(t1, v1, s, 0f));
        }
        public static AnimationCurve EaseInOut(float t0, float v0, float t1, float v1) => new(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            if (t >= keys[^1].time) return keys[^1].value;
            int i = 0;
            while (keys[i + 1].time < t) i++;
            Keyframe a = keys[i], b = keys[i + 1];
            float dt = b.time - a.time, u = (t - a.time) / dt, u2 = u * u, u3 = u2 * u;
            return (2f * u3 - 3f * u2 + 1f) * a.value + (u3 - 2f * u2 + u) * dt * a.outTangent
                 + (-2f * u3 + 3f * u2) * b.value + (u3 - u2) * dt * b.inTangent;
        }
    }
}
