/*
 * Draws a line-mesh cube around one block cell, with a second line mesh on a child object that
 * shows breaking progress as a square on each face growing from the face centre. Create sets the
 * material before adding the component, because Awake copies that material onto the progress
 * child. Awake builds both meshes and starts hidden; Show moves the object to a cell and turns the
 * outline on, Hide turns both off, and SetProgress rebuilds the 24 progress vertices whenever the
 * value changes. The progress child is only drawn while the outline itself is visible and progress
 * is above zero.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelGame.Player
{
    /// <summary>
    ///     The wireframe cube drawn around the block under the crosshair — a block's
    ///     interaction, and a position being built.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    [DisallowMultipleComponent]
    public sealed class BlockHighlight : MonoBehaviour
    {
        /// <summary>
        /// One entry per cube face; FaceU and FaceV hold, at the same index, the two axes lying in
        /// that face's plane, so a square on the face can be spanned from its centre.
        /// </summary>
        private static readonly Vector3[] FaceNormals =
        {
            Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back
        };

        private static readonly Vector3[] FaceU =
        {
            Vector3.up, Vector3.up, Vector3.right, Vector3.right, Vector3.right, Vector3.right
        };

        private static readonly Vector3[] FaceV =
        {
            Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward, Vector3.up, Vector3.up
        };

        [SerializeField] [Min(0)]
        [Tooltip("How far the outline sits outside the block faces, to avoid z-fighting.")]
        private float _margin = 0.004f;

        private Mesh _mesh;
        private MeshRenderer _renderer;
        private Mesh _progressMesh;
        private MeshRenderer _progressRenderer;
        /// <summary>
        /// Four corners per face for six faces; reused on every update rather than reallocated.
        /// </summary>
        private readonly Vector3[] _progressVertices = new Vector3[24];
        private float _progress;

        /// <summary>Whether the outline is currently drawn.</summary>
        public bool IsVisible => _renderer != null && _renderer.enabled;

        /// <summary>The cell currently outlined, meaningful while <see cref="IsVisible" />.</summary>
        public Vector3Int Block { get; private set; }

        /// <summary>How far the breaking of <see cref="Block"/> has gone, 0 to 1.</summary>
        public float Progress => _progress;

        /// <summary>Shows the breaking of the outlined block, 0 to 1: a square on each face
        /// that grows from the face's centre as it goes. On while <see cref="IsVisible"/> only.</summary>
        public void SetProgress(float progress)
        {
            progress = Mathf.Clamp01(progress);
            // The initial value is 0, so clearing progress that was never set returns here without
            // touching the renderer.
            if (Mathf.Approximately(progress, _progress))
                return;
            _progress = progress;

            // Before Awake has built the child, only the value is kept.
            if (_progressRenderer == null)
                return;

            _progressRenderer.enabled = progress > 0f && _renderer.enabled;
            // Vertices are still rebuilt while the outline is hidden, so a later Show only has to
            // enable the renderer.
            if (progress <= 0f)
                return;

            const float half = 0.5f;
            // Half the square's side: at progress 1 it is 0.5 and the square covers the whole
            // face; at 0.5 it is 0.25, a square half a block wide.
            float half4 = progress * half;
            for (int face = 0; face < 6; face++)
            {
                // Face centre pushed out by the margin, e.g. the right face gives (1 + margin,
                // 0.5, 0.5).
                Vector3 center = Vector3.one * 0.5f + FaceNormals[face] * (0.5f + _margin);
                Vector3 u = FaceU[face] * half4;
                Vector3 v = FaceV[face] * half4;
                _progressVertices[face * 4] = center - u - v;
                _progressVertices[face * 4 + 1] = center + u - v;
                _progressVertices[face * 4 + 2] = center + u + v;
                _progressVertices[face * 4 + 3] = center - u + v;
            }

            _progressMesh.SetVertices(_progressVertices);
            _progressMesh.RecalculateBounds();
        }

        /// <summary>Creates a new, initially hidden outline object under <paramref name="parent" />.</summary>
        public static BlockHighlight Create(Transform parent, Material material, string objectName)
        {
            GameObject owner = new(objectName, typeof(MeshFilter), typeof(MeshRenderer));
            owner.transform.SetParent(parent, false);
            owner.GetComponent<MeshRenderer>().sharedMaterial = material;
            return owner.AddComponent<BlockHighlight>();
        }

        /// <summary>Draws the outline around the cell with origin <paramref name="block" />.</summary>
        public void Show(Vector3Int block)
        {
            Block = block;
            // The meshes span 0 to 1 locally, so placing the object at the integer origin covers
            // exactly that cell.
            transform.SetPositionAndRotation(block, Quaternion.identity);
            _renderer.enabled = true;
            if (_progressRenderer != null)
                _progressRenderer.enabled = _progress > 0f;
        }

        /// <summary>Hides the outline.</summary>
        public void Hide()
        {
            _renderer.enabled = false;
            if (_progressRenderer != null)
                _progressRenderer.enabled = false;
        }

        private void Awake()
        {
            _renderer = GetComponent<MeshRenderer>();
            _renderer.shadowCastingMode = ShadowCastingMode.Off;
            _renderer.receiveShadows = false;

            _mesh = CreateOutlineMesh(_margin);
            GetComponent<MeshFilter>().sharedMesh = _mesh;
            // Must follow the renderer lookup, because the child copies _renderer's shared
            // material.
            CreateProgressChild();
            Hide();
        }

        private void OnDestroy()
        {
            // Both meshes are created in code, so they are destroyed here along with the
            // component.
            if (_mesh != null)
                Destroy(_mesh);
            if (_progressMesh != null)
                Destroy(_progressMesh);
        }

        private void CreateProgressChild()
        {
            GameObject owner = new("Mining Progress", typeof(MeshFilter), typeof(MeshRenderer));
            owner.transform.SetParent(transform, false);
            // Same layer as the outline, so any camera culling by layer draws or skips both
            // together.
            owner.layer = gameObject.layer;

            _progressMesh = new Mesh { name = "Mining Progress" };
            _progressMesh.MarkDynamic();
            // All 24 vertices start at the origin until SetProgress fills them.
            _progressMesh.SetVertices(_progressVertices);
            int[] indices = new int[6 * 8];
            for (int face = 0; face < 6; face++)
            for (int i = 0; i < 4; i++)
            {
                // Each face gets four segments, corner i to corner i + 1 and the last back to the
                // first, so eight indices per face and 48 in all.
                indices[face * 8 + i * 2] = face * 4 + i;
                indices[face * 8 + i * 2 + 1] = face * 4 + (i + 1) % 4;
            }

            _progressMesh.SetIndices(indices, MeshTopology.Lines, 0);
            owner.GetComponent<MeshFilter>().sharedMesh = _progressMesh;
            _progressRenderer = owner.GetComponent<MeshRenderer>();
            _progressRenderer.sharedMaterial = _renderer.sharedMaterial;
            _progressRenderer.shadowCastingMode = ShadowCastingMode.Off;
            _progressRenderer.receiveShadows = false;
        }

        /// <summary>Lines along every block edge, pushed out by <paramref name="margin" />.</summary>
        private static Mesh CreateOutlineMesh(float margin)
        {
            float min = -margin;
            float max = 1f + margin;
            Vector3[] vertices = new Vector3[8];
            // Bit 0 of the corner index picks x, bit 1 y and bit 2 z; corner 5 (binary 101) is
            // (max, min, max).
            for (int corner = 0; corner < 8; corner++)
                vertices[corner] = new Vector3(
                    (corner & 1) != 0 ? max : min,
                    (corner & 2) != 0 ? max : min,
                    (corner & 4) != 0 ? max : min);

            // Each pair joins two corners that differ in one bit, which gives the cube's 12 edges.
            int[] indices =
            {
                0, 1, 2, 3, 4, 5, 6, 7, // Edges along x.
                0, 2, 1, 3, 4, 6, 5, 7, // Edges along y.
                0, 4, 1, 5, 2, 6, 3, 7  // Edges along z.
            };

            Mesh mesh = new() { name = "Block Outline" };
            mesh.SetVertices(vertices);
            mesh.SetIndices(indices, MeshTopology.Lines, 0);
            return mesh;
        }
    }
}
