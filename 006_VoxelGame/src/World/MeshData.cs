/*
 * Gathers per-vertex lists and two triangle lists for one mesh, then ApplyTo clears a Mesh and
 * writes them in; Clear empties every list so the same buffer can be filled again. Optional
 * channels are set only when their count matches the vertex count, and water data takes UV1 ahead
 * of wetness.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace VoxelGame.World
{
	/// <summary>
	/// A reusable vertex buffer that one Mesh can be rebuilt from.
	/// </summary>
	public sealed class MeshData
	{
		public readonly List<Vector3> Vertices = new();
		public readonly List<Vector3> Normals = new();
		public readonly List<Vector2> Uvs = new();
		public readonly List<Color32> Colors = new();
		public readonly List<Vector4> Water = new();
		public readonly List<Vector2> Foam = new();
		public readonly List<Vector2> Wetness = new();
		public readonly List<Vector2> Blend = new();

		/// <summary>The faces held, at four vertices each.</summary>
		public int FaceCount => Vertices.Count / 4;
		public readonly List<int> Triangles = new();
		public readonly List<int> FallTriangles = new();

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
			if (mesh == null) throw new ArgumentNullException(nameof(mesh));
			mesh.Clear();
			// UInt16 indices reach at most 65535, so a buffer of 70000 vertices switches the mesh
			// to UInt32.
			mesh.indexFormat = Vertices.Count > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16;
			mesh.SetVertices(Vertices);
			mesh.SetNormals(Normals);
			mesh.SetUVs(0, Uvs);
			// Colors of any other count are skipped, leaving the mesh without vertex colors.
			if (Colors.Count == Vertices.Count)
				mesh.SetColors(Colors);
			if (Water.Count == Vertices.Count && Water.Count > 0)
			{
				// The water data takes UV1, with foam and blend beside it;
				// otherwise the wetness takes UV1.
				mesh.SetUVs(1, Water);
				if (Foam.Count == Vertices.Count) mesh.SetUVs(2, Foam);
				if (Blend.Count == Vertices.Count) mesh.SetUVs(3, Blend);
			}
			else if (Wetness.Count == Vertices.Count && Wetness.Count > 0)
			{
				mesh.SetUVs(1, Wetness);
			}
			// Fall triangles, when present, become a second submesh; otherwise the mesh has one.
			mesh.subMeshCount = FallTriangles.Count > 0 ? 2 : 1;
			mesh.SetTriangles(Triangles, 0);
			if (FallTriangles.Count > 0) mesh.SetTriangles(FallTriangles, 1);
			mesh.RecalculateBounds();
		}
	}
}
