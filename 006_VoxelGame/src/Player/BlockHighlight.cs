/*
 * Draws a wireframe cube around a targeted block, plus a square on each face that grows with
 * progress, both as line meshes built at runtime. Awake builds the cube mesh, spawns a child
 * object that holds the progress mesh with the same material, then hides both. Show moves the
 * object to the block's minimum corner, and Hide turns both renderers off. SetProgress rewrites
 * the child's 24 vertices in place, and the child is drawn only while progress is above zero and
 * the outline is showing. OnDestroy frees both meshes.
 */
using UnityEngine;

namespace VoxelGame.Player
{
    /// <summary>
    /// Draws a thin wireframe outline around the block the player is targeting.
    /// </summary>
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    [DisallowMultipleComponent]
    public sealed class BlockHighlight : MonoBehaviour
    {
        [SerializeField, Tooltip("How far the outline sits outside the block faces, to avoid z-fighting.")]
        [Min(0f)] private float _margin = 0.004f;

        private Mesh _mesh;
        private MeshRenderer _renderer;
        private Mesh _progressMesh;
        private MeshRenderer _progressRenderer;
        private float _progress;
        /// <summary>
        /// Four corners for each of the six faces, shared with the progress mesh and rewritten by
        /// SetProgress; all zero until the first positive progress.
        /// </summary>
        private readonly Vector3[] _progressVertices = new Vector3[24];

        /// <summary>True while an outline is showing.</summary>
        public bool IsVisible => _renderer != null && _renderer.enabled;

        /// <summary>The block currently being highlighted.</summary>
        public Vector3Int Block { get; private set; }

        /// <summary>The progress shown on the current target.</summary>
        public float Progress => _progress;

        /// <summary>Shows an inward square on each face that grows with the progress.</summary>
        public void SetProgress(float progress)
        {
            progress = Mathf.Clamp01(progress);
            // Near-equal values return before storing, so repeating the same progress costs
            // nothing; a first call with 0 also returns here because the field starts at 0.
            if (Mathf.Approximately(progress, _progress)) return;
            _progress = progress;
            if (_progressRenderer == null) return;

            // Kept off while the outline is hidden, so a progress update cannot show squares
            // around a block with no outline.
            _progressRenderer.enabled = progress > 0f && _renderer.enabled;
            if (progress <= 0f) return;

            // A full face is one unit wide, so progress 0.5 gives halfSide 0.25: a square half a
            // block wide, centred on each face.
            float halfSide = progress * 0.5f;
            for (int f = 0; f < 6; f++)
            {
                // The face centre is pushed out by the outline's margin; for face 0 (right) with
                // the default margin this is (1.004, 0.5, 0.5).
                Vector3 center = Vector3.one * 0.5f + FaceNormals[f] * (0.5f + _margin);
                Vector3 u = FaceU[f] * halfSide;
                Vector3 v = FaceV[f] * halfSide;
                // Corners go around the square in order, which the index loop in
                // CreateProgressChild relies on to draw its edges.
                _progressVertices[f * 4] = center - u - v;
                _progressVertices[f * 4 + 1] = center + u - v;
                _progressVertices[f * 4 + 2] = center + u + v;
                _progressVertices[f * 4 + 3] = center - u + v;
            }
            _progressMesh.SetVertices(_progressVertices);
            // Bounds follow the new vertices, so culling uses the current square size.
            _progressMesh.RecalculateBounds();
        }

        /// <summary>Creates the outline object as a child of the given parent.</summary>
        public static BlockHighlight Create(Transform parent, Material material, string objectName)
        {
            var go = new GameObject(objectName, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(parent, false);
            // The material is set before AddComponent because adding the component runs Awake at
            // once, and Awake copies this material onto the progress child.
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            return go.AddComponent<BlockHighlight>();
        }

        /// <summary>Moves the outline around the given block in world space.</summary>
        public void Show(Vector3Int block)
        {
            Block = block;
            // The mesh spans the unit cube from the block's minimum corner.
            transform.SetPositionAndRotation(block, Quaternion.identity);
            _renderer.enabled = true;
            if (_progressRenderer != null) _progressRenderer.enabled = _progress > 0f;
        }

        /// <summary>Stops drawing.</summary>
        public void Hide()
        {
            _renderer.enabled = false;
            if (_progressRenderer != null) _progressRenderer.enabled = false;
        }

        private void Awake()
        {
            _renderer = GetComponent<MeshRenderer>();
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;

            _mesh = CreateOutlineMesh(_margin);
            GetComponent<MeshFilter>().sharedMesh = _mesh;
            CreateProgressChild();
            // Starts hidden until Show is called.
            Hide();
        }

        private void OnDestroy()
        {
            // Both meshes are created at runtime, so they are destroyed along with the component.
            if (_mesh != null) Destroy(_mesh);
            if (_progressMesh != null) Destroy(_progressMesh);
        }

        private void CreateProgressChild()
        {
            var child = new GameObject("Mining Progress", typeof(MeshFilter), typeof(MeshRenderer));
            child.transform.SetParent(transform, false);
            child.layer = gameObject.layer;

            _progressMesh = new Mesh { name = "Mining Progress" };
            // Marked dynamic because SetProgress rewrites its vertices repeatedly.
            _progressMesh.MarkDynamic();
            _progressMesh.SetVertices(_progressVertices);

            int[] indices = new int[6 * 8];
            for (int f = 0; f < 6; f++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // Each face gets four segments from corner c to c+1, wrapping from 3 back to 0
                    // to close the square: 8 indices per face, 48 in all.
                    indices[f * 8 + c * 2] = f * 4 + c;
                    indices[f * 8 + c * 2 + 1] = f * 4 + (c + 1) % 4;
                }
            }
            _progressMesh.SetIndices(indices, MeshTopology.Lines, 0);

            child.GetComponent<MeshFilter>().sharedMesh = _progressMesh;
            _progressRenderer = child.GetComponent<MeshRenderer>();
            // Reads the material assigned in Create, so the child matches the outline.
            _progressRenderer.sharedMaterial = _renderer.sharedMaterial;
            _progressRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _progressRenderer.receiveShadows = false;
        }

        private static Mesh CreateOutlineMesh(float margin)
        {
            // The margin enlarges the cube on every side; the default 0.004 puts the corners at
            // -0.004 and 1.004.
            float min = -margin;
            float max = 1f + margin;

            var vertices = new Vector3[8];
            for (int i = 0; i < 8; i++)
            {
                // Bit 0 of i picks x, bit 1 picks y and bit 2 picks z, so i = 5 gives (max, min,
                // max); each index row below pairs vertices that differ in one bit, giving the
                // four x, y and z edges in turn.
                vertices[i] = new Vector3(
                    (i & 1) != 0 ? max : min,
                    (i & 2) != 0 ? max : min,
                    (i & 4) != 0 ? max : min);
            }

            // 12 edges, as line pairs.
            var indices = new[]
            {
                0, 1, 2, 3, 4, 5, 6, 7,
                0, 2, 1, 3, 4, 6, 5, 7,
                0, 4, 1, 5, 2, 6, 3, 7
            };

            var mesh = new Mesh { name = "Block Outline" };
            mesh.SetVertices(vertices);
            mesh.SetIndices(indices, MeshTopology.Lines, 0);
            return mesh;
        }

        /// <summary>
        /// Indexed by face as right, left, up, down, forward, back; FaceU and FaceV give two axes
        /// lying in the plane of the same face.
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
    }
}
