using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelGame.World
{
    /// <summary>
    /// Reusable mesh buffers for one chunk, filled by <see cref="VoxelMesher"/> and copied into a <see cref="Mesh"/>.
    /// <see cref="Water"/>, <see cref="Foam"/> and <see cref="Blend"/> ride along per vertex (shader channels UV1, UV2
    /// and UV3) when water is present; otherwise <see cref="Wetness"/> goes to UV1. The lists are cleared and reused
    /// between uploads.
    /// </summary>
    public sealed class MeshData
    {
        /// <summary>The surface vertices, four per face.</summary>
        public readonly List<Vector3> Vertices = new List<Vector3>();
        /// <summary>
        /// One entry per vertex, in the same order as Vertices, like the other per-vertex lists.
        /// </summary>
        public readonly List<Vector3> Normals = new List<Vector3>();
        public readonly List<Vector2> Uvs = new List<Vector2>();
        public readonly List<Color32> Colors = new List<Color32>();
        /// <summary>Per vertex water data (UV1), used when present for every vertex.</summary>
        public readonly List<Vector4> Water = new List<Vector4>();
        /// <summary>Per vertex foam data (UV2), applied together with <see cref="Water"/>.</summary>
        public readonly List<Vector2> Foam = new List<Vector2>();
        /// <summary>Per vertex wetness data (UV1), used when there is no <see cref="Water"/>.</summary>
        public readonly List<Vector2> Wetness = new List<Vector2>();
        /// <summary>Per vertex blend data (UV3), applied together with <see cref="Water"/>.</summary>
        public readonly List<Vector2> Blend = new List<Vector2>();
        /// <summary>The surface faces: the first submesh.</summary>
        public readonly List<int> Triangles = new List<int>();
        /// <summary>The falling faces: a second submesh, present only when there are any.</summary>
        public readonly List<int> FallTriangles = new List<int>();

        /// <summary>The quad count (all surface faces, falling included).</summary>
        public int FaceCount => Vertices.Count / 4;

        /// <summary>
        /// List.Clear keeps each list's capacity, so refilling for the next upload does not
        /// reallocate.
        /// </summary>
        public void Clear()
        {
            Vertices.Clear();
            Normals.Clear();
            Uvs.Clear();
            Colors.Clear();
            Water.Clear();
            Foam.Clear();
            Wetness.Clear();
            Blend.Clear();
            Triangles.Clear();
            FallTriangles.Clear();
        }

        public void ApplyTo(Mesh mesh)
        {
            if (mesh == null) { throw new ArgumentNullException(nameof(mesh)); }

            // The old contents go first, so old triangles never refer to vertices beyond a smaller
            // new vertex list.
            mesh.Clear();
            // Sixteen-bit indices reach only vertex 65535, so a larger mesh switches to 32-bit
            // indices. The format is set before the triangles are assigned.
            mesh.indexFormat = Vertices.Count > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16;
            mesh.SetVertices(Vertices);
            mesh.SetNormals(Normals);
            mesh.SetUVs(0, Uvs);

            // Colours are applied only when there is exactly one per vertex. Any other count
            // leaves the mesh without vertex colours.
            if (Colors.Count == Vertices.Count)
            {
                mesh.SetColors(Colors);
            }

            // Water and wetness share UV1, so only one of them is used. Water wins when it has one
            // entry per vertex. Foam and blend are applied only alongside water.
            if (Water.Count == Vertices.Count && Water.Count > 0)
            {
                mesh.SetUVs(1, Water);
                if (Foam.Count == Vertices.Count) { mesh.SetUVs(2, Foam); }
                if (Blend.Count == Vertices.Count) { mesh.SetUVs(3, Blend); }
            }
            else if (Wetness.Count == Vertices.Count && Wetness.Count > 0)
            {
                mesh.SetUVs(1, Wetness);
            }

            // The submesh count must be set before submesh 1 is assigned. Without falling faces
            // the mesh keeps a single submesh.
            mesh.subMeshCount = FallTriangles.Count > 0 ? 2 : 1;
            mesh.SetTriangles(Triangles, 0);
            if (FallTriangles.Count > 0) { mesh.SetTriangles(FallTriangles, 1); }
            mesh.RecalculateBounds();
        }
    }
}
