using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
using VoxelGame.Core.World;
using Stopwatch = System.Diagnostics.Stopwatch;

namespace VoxelGame.World;

/// <summary>
/// Draws a region's water as a smooth-shaded surface. Each corner of a column takes the
/// mean height of the water joined around it, so the skin tilts between columns rather
/// than stepping. Open sides get walls down to the ground or to the neighbour's water.
/// Where water runs off over a drop, a fall is drawn with a rounded lip, and foam is
/// drawn where it lands.
/// </summary>
public sealed partial class WaterSurfaceMeshBuilder
{
	public const float MinDepth = 0.03f;
	public const float RunFoamFrom = 0.5f;
	public const float RunFoamPerSpeed = 0.12f;
	public const float RunFoamMost = 0.3f;
	public const float MostDrawnSpeed = 2.2f;
	public const float FallOverflow = 0.2f;
	public const float FallLean = 0.1f;
	public const float FallReachMost = 0.5f;
	public const float ToeMost = 0.25f;
	public const float FallSight = 2.4f;
	public const float SkirtMost = 0.8f;
	public const float ShoulderMost = 0.2f;
	private const float ShoulderLeast = 0.05f;
	public const float LandingFoamMost = 0.4f;
	public const float LandingReachMost = 1.1f;
	public const float FallMark = 2f;

	private const int ShoulderSteps = 4;
	private const int ToeSteps = 3;
	private const int SkirtSteps = 3;
	private const int CornerTurns = 4;

	private const int Open = 0;
	private const int Outer = 1;
	private const int Inner = -1;
	private const int Runs = 2;

	private readonly BlockCatalog _blocks;
	private readonly HeightRange _heights;
	private readonly Func<ChunkPos, ChunkData> _chunkOf;
	private readonly Func<BlockPos, byte> _light;
	private readonly Func<int, int, IReadOnlyList<WaterSurfaces.Surface>> _told;
	private readonly Func<int, int, RiverColumn> _river;

	private ChunkPos _region;
	private BlockPos _origin;
	private MeshData _target = null!;
	// Whilst the falls are being drawn, triangles go to `MeshData.FallTriangles`
	// instead of the main triangle list.
	private bool _inFalls;

	private readonly List<FallRow> _rowsA = new List<FallRow>();
	private readonly List<FallRow> _rowsB = new List<FallRow>();
	private readonly List<Surface>[] _columns = new List<Surface>[Across * Across];
	private readonly ChunkData[] _area = new ChunkData[9];
	private readonly List<Landing> _landings = new List<Landing>();
	private readonly List<Fall> _falls = new List<Fall>();
	private readonly HashSet<long> _fallEdges = new HashSet<long>();
	private readonly float[] _tops = new float[16];
	private readonly float[] _floors = new float[16];
	private readonly int[] _cells = new int[16];
	private readonly int[] _quarters = new int[16];
	private readonly Vector2[] _flows = new Vector2[16];
	private readonly bool[] _sheet = new bool[16];
	private readonly float[] _quarterHeights = new float[4];
	private readonly List<int>[] _landingsIn = new List<int>[Across * Across];

	/// The seconds per simulation tick: a river's flow is given per tick, so it is
	/// scaled by this to a speed per second.
	public float StepSeconds { get; set; } = 0.1f;

	/// <summary>
	/// The model that smooths the shown surface height over time, or null to draw the
	/// heights as they are.
	/// </summary>
	public WaterSurfaceBlend? Blend { get; set; }

	/// The time passed to the blend model and stored with every vertex.
	public float Now { get; set; }

	/// <summary>
	/// When set, `Build` times its four phases (column gathering, finding falls, surface
	/// draw, falls) into `LastPhases`. Measurement changes nothing about the mesh.
	/// </summary>
	public bool TimesPhases { get; set; }

	/// <summary>The four phase times of the last build with `TimesPhases` on.</summary>
	public BuildPhases LastPhases { get; private set; }

	public struct BuildPhases
	{
		/// <summary>Milliseconds spent gathering every column's water.</summary>
		public double Gather;
		public double FindFalls;
		public double Surfaces;
		public double Falls;
		public int SurfaceCount;
		public int FallCount;
		public int Vertices;
		public double Total => Gather + FindFalls + Surfaces + Falls;
	}

	/// The ring of columns gathered around a region's own: falls are found one ring in
	/// from its edge, and the corners and falls read the neighbours of those.
	internal const int Border = 3;

	/// A region and its border, per side.
	internal const int Across = 16 + 2 * Border;

	public WaterSurfaceMeshBuilder(
		BlockCatalog blocks,
		HeightRange heights,
		Func<ChunkPos, ChunkData> chunkOf,
		Func<BlockPos, byte> light,
		Func<int, int, IReadOnlyList<WaterSurfaces.Surface>> told,
		Func<int, int, RiverColumn>? river = null)
	{
		_blocks = blocks ?? throw new ArgumentNullException(nameof(blocks));
		_heights = heights;
		_chunkOf = chunkOf ?? throw new ArgumentNullException(nameof(chunkOf));
		_light = light ?? throw new ArgumentNullException(nameof(light));
		_told = told ?? throw new ArgumentNullException(nameof(told));
		_river = river;
		// These per-column lists are made once here and reused by every Build.
		for (var i = 0; i < _columns.Length; i++) _columns[i] = new List<Surface>(2);
		for (var i = 0; i < _landingsIn.Length; i++) _landingsIn[i] = new List<int>(4);
	}

	/// <summary>
	/// Fills the mesh with the water of one region. The columns of the region and its
	/// border are gathered first, then every fall and its landing is found on that table,
	/// then each column's surface is drawn, and last every fall that starts in the region.
	/// </summary>
	public void Build(ChunkPos region, MeshData target)
	{
		_target = target ?? throw new ArgumentNullException(nameof(target));
		target.Clear();
		_region = region;
		LastPhases = default;

		// The three by three chunks around the region, with the centre at index 4. Since Border is
		// 3, which is less than 16, every gathered column lies in one of them.
		for (var dz = -1; dz <= 1; dz++)
		for (var dx = -1; dx <= 1; dx++)
			_area[(dz + 1) * 3 + dx + 1] = _chunkOf(region.Offset(dx, dz));

		// Without the centre chunk the mesh stays cleared and no phase is timed.
		if (_area[4] is null) return;

		var phases = default(BuildPhases);
		var mark = TimesPhases ? Stopwatch.GetTimestamp() : 0L;
		var origin = VoxelMath.ChunkOrigin(region);
		_origin = origin;
		for (var lz = -Border; lz < 16 + Border; lz++)
		for (var lx = -Border; lx < 16 + Border; lx++)
			Gather(origin.X + lx, origin.Z + lz, _columns[Index(lx, lz)]);

		if (TimesPhases) phases.Gather = Lap(ref mark);

		_landings.Clear();
		_falls.Clear();
		_fallEdges.Clear();

		// Falls are looked for one ring in from the gathered edge, because each test reads the
		// column beside it. Those found in the border are kept, so a landing just outside can foam
		// the region and a fall's ends can see the falls next to it.
		for (var lz = -Border + 1; lz < 16 + Border - 1; lz++)
		for (var lx = -Border + 1; lx < 16 + Border - 1; lx++)
		{
			foreach (var surface in _columns[Index(lx, lz)])
				if (!surface.Capped)
					FindFalls(origin.X + lx, origin.Z + lz, lx, lz, surface);
		}

		IndexLandings();

		if (TimesPhases) phases.FindFalls = Lap(ref mark);

		for (var lz = 0; lz < 16; lz++)
		for (var lx = 0; lx < 16; lx++)
		{
			foreach (var surface in _columns[Index(lx, lz)])
			{
				Draw(origin.X + lx, origin.Z + lz, lx, lz, surface);
				if (!surface.Capped) phases.SurfaceCount++;
			}
		}

		if (TimesPhases) phases.Surfaces = Lap(ref mark);

		// Every fall that starts in the region draws onto a sub-mesh of its own.
		_inFalls = true;
		foreach (var fall in _falls)
		{
			// Only falls starting inside this region are drawn; those in the border belong to the
			// region holding them.
			if (fall.Lx < 0 || fall.Lx >= 16 || fall.Lz < 0 || fall.Lz >= 16) continue;
			DrawFall(fall);
			phases.FallCount++;
		}
		_inFalls = false;

		if (TimesPhases)
		{
			phases.Falls = Lap(ref mark);
			phases.Vertices = target.Vertices.Count;
			LastPhases = phases;
		}

		_target = null!;
	}

	/// The time since the last phase started, against its start kept for the next.
	private static double Lap(ref long mark)
	{
		var now = Stopwatch.GetTimestamp();
		// The timestamp difference times 1000 over the frequency gives milliseconds.
		var seconds = (now - mark) * 1000.0 / Stopwatch.Frequency;
		mark = now;
		return seconds;
	}

	/// <summary>
	/// Local columns run from -Border to 16 + Border - 1 on each axis. With Across at 22, Index(-3,
	/// -3) is 0 and Index(18, 18) is 483, the last slot.
	/// </summary>
	private static int Index(int x, int z) => (z + Border) * Across + x + Border;

	/// The chunk holding a block's column: one of the nine prefetched for the build,
	/// or else asked for.
	private ChunkData ChunkAt(int x, int z)
	{
		var pos = VoxelMath.BlockToChunk(x, z);
		var dx = pos.X - _region.X;
		var dz = pos.Z - _region.Z;
		if (dx >= -1 && dx <= 1 && dz >= -1 && dz <= 1)
			return _area[(dz + 1) * 3 + dx + 1];
		return _chunkOf(pos);
	}

	private bool IsOpen(int x, int y, int z) => WaterSurfaces.IsOpen(_blocks, BlockAt(x, y, z));

	/// Adds a run of water from `start` up to `end` (exclusive) as one surface: its top
	/// from the units in its highest cell, capped when that cell is full and the one
	/// above is not open.
	private void AddRun(int x, int z, ChunkData chunk, int start, int end,
		List<Surface> surfaces)
	{
		var top = end - 1;
		var units = BlockShapes.WaterUnits(chunk.GetState(x & 15, top, z & 15));
		var cell = top;
		// Eight units fill a cell: cell 4 holding 6 units gives a top of 4.75.
		float surface = cell + units / 8f;
		surfaces.Add(new Surface
		{
			Top = surface,
			Floor = FloorUnder(x, start, z),
			Cell = cell,
			Flow = MadeFlow(x, z, top, surface - start),
			Capped = units >= 8 && !IsOpen(x, end, z),
		});
	}

	/// The flow a river column gives the surface: its volume a second over the channel's
	/// breadth and this depth, capped at `MostDrawnSpeed`. Zero without rivers, or where
	/// the river's water isn't at this cell.
	private UnityEngine.Vector2 MadeFlow(int x, int z, int top, float depth)
	{
		if (_river is null) return Vector2.zero;
		var column = _river(x, z);
		if (column.Flow <= 0 || column.Water != top ||
			column.WayX is 0f && column.WayZ is 0f) return Vector2.zero;
		// Each divisor is floored so that a zero step, a narrow channel or shallow water can't
		// blow the speed up. For example, Flow 200000 with StepSeconds 0.1, HalfWidth 1 and depth
		// 0.5 gives 0.2 / 0.1 / 2 / 0.5 = 2, just under the 2.2 cap.
		var speed = column.Flow / 1e6f / Mathf.Max(0.001f, StepSeconds) /
			Mathf.Max(1f, 2f * column.HalfWidth) / Mathf.Max(ToeMost, depth);
		return new Vector2(column.WayX, column.WayZ) * Mathf.Min(speed, MostDrawnSpeed);
	}

	private static bool Joined(Surface a, Surface b) => a.Top > b.Floor && b.Top > a.Floor;

	/// Draws a surface's top from its four corner heights. Near a landing it is split
	/// into four quads so the foam follows it. Its open sides are drawn after that.
	private void Draw(int x, int z, int lx, int lz, Surface s)
	{
		if (s.Capped) return;

		var light = SurfaceLightOf(x, s.Cell, z);
		var inside = light;
		inside.a = 0;

		var h00 = Corner(lx, lz, 0, 0, s, out var flow00, out var bank00, out var mean00, out var n00);
		var h10 = Corner(lx, lz, 1, 0, s, out var flow10, out var bank10, out var mean10, out var n10);
		var h01 = Corner(lx, lz, 0, 1, s, out var flow01, out var bank01, out var mean01, out var n01);
		var h11 = Corner(lx, lz, 1, 1, s, out var flow11, out var bank11, out var mean11, out var n11);

		var p00 = new Vector3(x, h00, z);
		var p01 = new Vector3(x, h01, z + 1);
		var p11 = new Vector3(x + 1, h11, z + 1);
		var p10 = new Vector3(x + 1, h10, z);

		// Where three or four corners touch an opaque block, no corner is marked as bank.
		if (bank00 + bank01 + bank10 + bank11 >= 3f)
			bank00 = bank01 = bank10 = bank11 = 0f;

		var depth = s.Top - s.Floor;
		var o00 = OffsetAt(x, z, h00, depth);
		var o01 = OffsetAt(x, z + 1, h01, depth);
		var o11 = OffsetAt(x + 1, z + 1, h11, depth);
		var o10 = OffsetAt(x + 1, z, h10, depth);

		var f00 = Point(flow00, bank00, p00);
		var f01 = Point(flow01, bank01, p01);
		var f11 = Point(flow11, bank11, p11);
		var f10 = Point(flow10, bank10, p10);

		// The midpoint test catches a landing that reaches the middle of the cell without touching
		// any corner.
		if (_landings.Count > 0 &&
			(FoamAt(p00) > 0f || FoamAt(p01) > 0f || FoamAt(p11) > 0f || FoamAt(p10) > 0f ||
			 FoamAt((p00 + p11) * 0.5f) > 0f))
		{
			var west = (p00 + p01) * 0.5f;
			var north = (p01 + p11) * 0.5f;
			var east = (p11 + p10) * 0.5f;
			var south = (p10 + p00) * 0.5f;
			// With ToeMost at 0.25, this and the other C values are the mean of the four corners.
			var centre = (p00 + p01 + p11 + p10) * ToeMost;

			var flowW = (flow00 + flow01) * 0.5f;
			var flowN = (flow01 + flow11) * 0.5f;
			var flowE = (flow11 + flow10) * 0.5f;
			var flowS = (flow10 + flow00) * 0.5f;
			var flowC = (flow00 + flow01 + flow11 + flow10) * ToeMost;

			var bankW = (bank00 + bank01) * 0.5f;
			var bankN = (bank01 + bank11) * 0.5f;
			var bankE = (bank11 + bank10) * 0.5f;
			var bankS = (bank10 + bank00) * 0.5f;
			var bankC = (bank00 + bank01 + bank11 + bank10) * ToeMost;

			var oW = (o00 + o01) * 0.5f;
			var oN = (o01 + o11) * 0.5f;
			var oE = (o11 + o10) * 0.5f;
			var oS = (o10 + o00) * 0.5f;
			var oC = (o00 + o01 + o11 + o10) * ToeMost;

			var nW = (n00 + n01).normalized;
			var nN = (n01 + n11).normalized;
			var nE = (n11 + n10).normalized;
			var nS = (n10 + n00).normalized;
			var nC = (n00 + n01 + n11 + n10).normalized;

			TopQuad(p00, west, centre, south, n00, nW, nC, nS,
				f00, Point(flowW, bankW, west), Point(flowC, bankC, centre), Point(flowS, bankS, south),
				flow00, flowW, flowC, flowS, o00, oW, oC, oS, light, inside);
			TopQuad(west, p01, north, centre, nW, n01, nN, nC,
				Point(flowW, bankW, west), f01, Point(flowN, bankN, north), Point(flowC, bankC, centre),
				flowW, flow01, flowN, flowC, oW, o01, oN, oC, light, inside);
			TopQuad(centre, north, p11, east, nC, nN, n11, nE,
				Point(flowC, bankC, centre), Point(flowN, bankN, north), f11, Point(flowE, bankE, east),
				flowC, flowN, flow11, flowE, oC, oN, o11, oE, light, inside);
			TopQuad(south, centre, east, p10, nS, nC, nE, n10,
				Point(flowS, bankS, south), Point(flowC, bankC, centre), Point(flowE, bankE, east), f10,
				flowS, flowC, flowE, flow10, oS, oC, oE, o10, light, inside);
		}
		else
		{
			TopQuad(p00, p01, p11, p10, n00, n01, n11, n10, f00, f01, f11, f10,
				flow00, flow01, flow11, flow10, o00, o01, o11, o10, light, inside);
		}

		DrawSides(x, z, lx, lz, s, h00, h10, h01, h11, mean00, mean10, mean01, mean11,
			o00, o10, o01, o11, light, inside);
	}

	/// How far the blend model shows the surface above or below `height` at a point.
	private float OffsetAt(int x, int z, float height, float depth)
	{
		if (Blend == null) return 0f;
		var shown = Blend.ShownAt(x, z, height, depth, Now);
		Blend.Note(x, z, shown, height);
		return shown - height;
	}

	/// A quad of the surface seen from above, and the same just below it seen from under.
	private void TopQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
		Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd,
		Vector2 pa, Vector2 pb, Vector2 pc, Vector2 pd,
		Vector2 fa, Vector2 fb, Vector2 fc, Vector2 fd,
		float oa, float ob, float oc, float od, Color32 light, Color32 inside)
	{
		Quad(a, b, c, d, na, nb, nc, nd, light, pa, pb, pc, pd,
			WaterOf(fa), WaterOf(fb), WaterOf(fc), WaterOf(fd), oa, ob, oc, od);
		// The underside sits 0.004 lower with reversed normals, so Quad winds it to face down. Its
		// colour has zero alpha.
		var below = Vector3.down * 0.004f;
		Quad(a + below, b + below, c + below, d + below, -na, -nb, -nc, -nd, inside, pa, pb, pc, pd,
			WaterOf(fa), WaterOf(fb), WaterOf(fc), WaterOf(fd), oa, ob, oc, od);
	}

	private float Corner(int lx, int lz, int cx, int cz, Surface s,
		out Vector2 flow, out float bank, out float mean) =>
		Corner(lx, lz, cx, cz, s, out flow, out bank, out mean, out _);

	/// The height of a surface's corner: the mean top of the water joined to it across the
	/// four columns around the corner, with a quarter that holds none of it taken at the
	/// floor of an open cell beside it. Also the mean flow, whether a bank touches the
	/// corner, and the normal of the heights around it.
	private float Corner(int lx, int lz, int cx, int cz, Surface s,
		out Vector2 flow, out float bank, out float mean, out Vector3 normal)
	{
		var count = 0;
		var own = -1;
		bank = 0f;
		var origin = VoxelMath.ChunkOrigin(_region);

		for (var quarter = 0; quarter < 4; quarter++)
		{
			// Bit 0 of quarter picks the column on the +X side of the corner at (lx + cx, lz +
			// cz), and bit 1 the one on the +Z side.
			var qx = lx + cx - 1 + (quarter & 1);
			var qz = lz + cz - 1 + (quarter >> 1);
			foreach (var other in _columns[Index(qx, qz)])
			{
				// At most 16 pieces of water are weighed, and any beyond that are ignored.
				if (other.Capped || count == _tops.Length) continue;
				// own is found by matching floor and top in the surface's own column. If the cap
				// dropped it, the corner falls back to the flat top.
				if (qx == lx && qz == lz && other.Floor == s.Floor && other.Top == s.Top) own = count;
				_tops[count] = other.Top;
				_floors[count] = other.Floor;
				_cells[count] = other.Cell;
				_flows[count] = other.Flow;
				_quarters[count] = quarter;
				_sheet[count] = false;
				count++;
			}

			if (_blocks.IsOpaque(BlockAt(origin.X + qx, s.Cell, origin.Z + qz))) bank = 1f;
		}

		if (own < 0)
		{
			flow = s.Flow;
			mean = s.Top;
			normal = Vector3.up;
			return s.Top;
		}

		_sheet[own] = true;
		var joined = 1;
		var grew = true;
		while (grew)
		{
			grew = false;
			for (var u = 0; u < count; u++)
			{
				if (_sheet[u]) continue;
				for (var v = 0; v < count; v++)
				{
					// Quarters whose indices differ by 1 or 2 share an edge. A difference of 3 is
					// the diagonal, which joins only through a neighbour.
					var apart = _quarters[u] ^ _quarters[v];
					if (_sheet[v] && (apart == 1 || apart == 2) &&
						_tops[u] > _floors[v] && _tops[v] > _floors[u])
					{
						_sheet[u] = true;
						joined++;
						grew = true;
						break;
					}
				}
			}
		}

		var sum = 0f;
		flow = Vector2.zero;
		for (var i = 0; i < count; i++)
		{
			if (!_sheet[i]) continue;
			sum += _tops[i];
			flow += _flows[i];
		}

		var filled = 0;
		for (var quarter = 0; quarter < 4; quarter++)
		{
			var found = false;
			_quarterHeights[quarter] = float.NaN;
			for (var i = 0; i < count; i++)
			{
				if (!_sheet[i] || _quarters[i] != quarter) continue;
				_quarterHeights[quarter] = found ? Mathf.Max(_quarterHeights[quarter], _tops[i]) : _tops[i];
				found = true;
			}

			if (found) continue;

			// A quarter with no joined water counts at the highest joined cell that is open there
			// and stands on something not open. This pulls the corner down to a dry step. For
			// example, tops of 5.5 and 5.5 beside a step at cell 5 give (5.5 + 5.5 + 5) / 3 =
			// 5.33.
			var qx = origin.X + lx + cx - 1 + (quarter & 1);
			var qz = origin.Z + lz + cz - 1 + (quarter >> 1);
			var floor = int.MinValue;
			for (var i = 0; i < count; i++)
			{
				if (!_sheet[i] || _cells[i] <= floor) continue;
				var block = BlockAt(qx, _cells[i], qz);
				if (block != (BlockId)39 && WaterSurfaces.IsOpen(_blocks, block) && !IsOpen(qx, _cells[i] - 1, qz))
					floor = _cells[i];
			}

			if (floor == int.MinValue) continue;
			sum += floor;
			filled++;
			_quarterHeights[quarter] = floor;
		}

		// Flow is averaged over joined water only; a filled quarter adds height but no flow.
		flow /= joined;
		mean = sum / (joined + filled);
		// Quarters still empty take the mean so they don't tilt the normal.
		for (var quarter = 0; quarter < 4; quarter++)
			if (float.IsNaN(_quarterHeights[quarter]))
				_quarterHeights[quarter] = mean;

		// Quarters 1 and 3 lie on the +X side and quarters 2 and 3 on the +Z side; each slope is
		// half the difference between the two pairs.
		var slopeX = 0.5f * (_quarterHeights[1] + _quarterHeights[3] - _quarterHeights[0] - _quarterHeights[2]);
		var slopeZ = 0.5f * (_quarterHeights[2] + _quarterHeights[3] - _quarterHeights[0] - _quarterHeights[1]);
		normal = new Vector3(-slopeX, 1f, -slopeZ).normalized;
		// The height never drops below the surface's own floor plus MinDepth.
		return Mathf.Max(mean, s.Floor + MinDepth);
	}

	/// Closes every side of a surface that isn't a fall's: down to the joined neighbour's
	/// corner heights, or, with no water joined beside it, down to the first open cell
	/// over the ground there.
	private void DrawSides(int x, int z, int lx, int lz, Surface s,
		float h00, float h10, float h01, float h11,
		float m00, float m10, float m01, float m11,
		float o00, float o10, float o01, float o11,
		Color32 light, Color32 inside)
	{
		for (var side = 0; side < 4; side++)
		{
			var facing = BlockShapes.Facings[side];
			var nx = x + facing.X;
			var nz = z + facing.Z;
			// A side that falls is covered by its fall's sheet, so it gets no wall.
			if (_fallEdges.Contains(EdgeKey(x, z, s.Cell, side))) continue;

			int ax, az, bx, bz;
			float ha, hb, ma, mb, oa, ob;
			if (facing.X > 0)
			{
				ax = x + 1; az = z; bx = x + 1; bz = z + 1;
				ha = h10; hb = h11; ma = m10; mb = m11; oa = o10; ob = o11;
			}
			else if (facing.X < 0)
			{
				ax = x; az = z + 1; bx = x; bz = z;
				ha = h01; hb = h00; ma = m01; mb = m00; oa = o01; ob = o00;
			}
			else if (facing.Z > 0)
			{
				ax = x + 1; az = z + 1; bx = x; bz = z + 1;
				ha = h11; hb = h01; ma = m11; mb = m01; oa = o11; ob = o01;
			}
			else
			{
				ax = x; az = z; bx = x + 1; bz = z;
				ha = h00; hb = h10; ma = m00; mb = m10; oa = o00; ob = o10;
			}

			var pa = new Vector3(ax, 0f, az);
			var pb = new Vector3(bx, 0f, bz);
			var normal = new Vector3(facing.X, 0f, facing.Z);

			var joined = false;
			foreach (var other in _columns[Index(lx + facing.X, lz + facing.Z)])
			{
				if (!Joined(s, other)) continue;
				joined = true;
				// Joined to a capped neighbour, the side gets no wall.
				if (other.Capped) break;
				var na = Mathf.Max(ma, other.Floor + MinDepth);
				var nb = Mathf.Max(mb, other.Floor + MinDepth);
				CloseGap(pa, pb, ha, hb, na, nb, oa, ob,
					OffsetAt(ax, az, na, other.Top - other.Floor),
					OffsetAt(bx, bz, nb, other.Top - other.Floor),
					normal, light, inside);
				break;
			}

			if (joined) continue;

			var high = Mathf.Max(ha, hb);
			var ground = Mathf.FloorToInt(s.Floor);
			while (ground < high && _blocks.IsOpaque(BlockAt(nx, ground, nz))) ground++;
			var foot = Mathf.Max(s.Floor, ground);
			// Walls less than 0.01 high are skipped.
			if (foot >= high - 0.01f) continue;
			CloseGap(pa, pb, ha, hb, foot, foot, oa, ob, 0f, 0f, normal, light, inside);
		}
	}

	/// A wall between two edge points, from the heights `na`/`nb` up to `ha`/`hb`, drawn
	/// from both sides; where one end has no height it narrows to where the two cross.
	private void CloseGap(Vector3 pa, Vector3 pb, float ha, float hb, float na, float nb,
		float oa, float ob, float ona, float onb, Vector3 normal, Color32 light, Color32 inside)
	{
		var upA = ha - na;
		var upB = hb - nb;
		if (upA <= 0.001f && upB <= 0.001f) return;

		var lowA = pa + Vector3.up * na;
		var highA = pa + Vector3.up * ha;
		var highB = pb + Vector3.up * hb;
		var lowB = pb + Vector3.up * nb;
		var offLowA = ona;
		var offHighA = oa;
		var offHighB = ob;
		var offLowB = onb;

		// With one end at no height, the wall becomes a triangle ending where its top edge reaches
		// zero height. For example, upA 0.4 and upB -0.2 give t = 0.4 / 0.6 = 0.67.
		if (upA <= 0.001f || upB <= 0.001f)
		{
			var t = upA / (upA - upB);
			var cross = Vector3.Lerp(highA, highB, t);
			var offCross = Mathf.Lerp(oa, ob, t);
			if (upA > 0.001f)
			{
				highB = lowB = cross;
				offHighB = offLowB = offCross;
			}
			else
			{
				lowA = highA = cross;
				offLowA = offHighA = offCross;
			}
		}

		// A triangle here is a quad with two equal corners; Quad then uses its second triangle to
		// find the facing.
		Quad(lowA, highA, highB, lowB, normal, light,
			Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
			default, default, default, default, offLowA, offHighA, offHighB, offLowB);
		var back = -normal * 0.004f;
		Quad(lowA + back, highA + back, highB + back, lowB + back, -normal, inside,
			Vector2.zero, Vector2.zero, Vector2.zero, Vector2.zero,
			default, default, default, default, offLowA, offHighA, offHighB, offLowB);
	}

	private static Color32 ColorOf(byte light) =>
		new Color32((byte)(ChunkLighting.Sky(light) * 17), (byte)(ChunkLighting.Block(light) * 17), 255, 255);

	private Color32 LightOf(int x, int y, int z) => ColorOf(LightByte(x, y, z));

	/// The brighter of the light in a surface's cell and in the one above it.
	private Color32 SurfaceLightOf(int x, int cell, int z)
	{
		var below = LightByte(x, cell, z);
		var above = LightByte(x, cell + 1, z);
		return ColorOf(ChunkLighting.Pack(
			Mathf.Max(ChunkLighting.Sky(below), ChunkLighting.Sky(above)),
			Mathf.Max(ChunkLighting.Block(below), ChunkLighting.Block(above))));
	}

	/// A vertex's foam and bank: foam from fast flow or a nearby landing, whichever is more.
	private Vector2 Point(Vector2 flow, float bank, Vector3 at) =>
		new Vector2(Mathf.Max(Mathf.Clamp((flow.magnitude - 0.5f) * RunFoamPerSpeed, 0f, RunFoamMost), FoamAt(at)), bank);

	private float FoamAt(Vector3 point)
	{
		if (_landings.Count == 0) return 0f;
		var lx = Mathf.FloorToInt(point.x) - _origin.X;
		var lz = Mathf.FloorToInt(point.z) - _origin.Z;
		var foam = 0f;
		// Points outside the gathered table have no index entry, so every landing is checked for
		// them.
		if (lx < -Border || lx >= 16 + Border || lz < -Border || lz >= 16 + Border)
		{
			for (var i = 0; i < _landings.Count; i++)
				foam = Mathf.Max(foam, FoamOf(_landings[i], point));
			return foam;
		}

		var near = _landingsIn[Index(lx, lz)];
		for (var i = 0; i < near.Count; i++)
			foam = Mathf.Max(foam, FoamOf(_landings[near[i]], point));
		return foam;
	}

	private static float FoamOf(Landing landing, Vector3 point)
	{
		// Only points within 0.6 of the landing's height get foam.
		if (Mathf.Abs(landing.A.y - point.y) > 0.6f) return 0f;
		var at = new Vector2(point.x, point.z);
		var start = new Vector2(landing.A.x, landing.A.z);
		var along = new Vector2(landing.B.x, landing.B.z) - start;
		// t clamps the projection to the segment from A to B, so distance is measured from the
		// segment's nearest point. The 1e-6 floor keeps a single-point landing from dividing by
		// zero.
		var t = Mathf.Clamp01(Vector2.Dot(at - start, along) / Mathf.Max(1e-6f, along.sqrMagnitude));
		// Foam falls linearly from Strength at the segment to zero at Reach and goes negative
		// beyond it; callers take the max with zero. For example, Strength 0.38 and Reach 0.6 at
		// distance 0.3 give 0.19.
		return landing.Strength * (1f - (at - start - along * t).magnitude / landing.Reach);
	}

	/// Lists, for every gathered column, the landings whose foam may reach it.
	private void IndexLandings()
	{
		foreach (var list in _landingsIn) list.Clear();
		var last = 16 + Border - 1;
		for (var i = 0; i < _landings.Count; i++)
		{
			var landing = _landings[i];
			// The landing's bounding box is grown by Reach and clamped to the table. A box wholly
			// outside the table gives an empty loop.
			var fromX = Mathf.Max(-Border, Mathf.FloorToInt(Mathf.Min(landing.A.x, landing.B.x) - landing.Reach) - _origin.X);
			var toX = Mathf.Min(last, Mathf.FloorToInt(Mathf.Max(landing.A.x, landing.B.x) + landing.Reach) - _origin.X);
			var fromZ = Mathf.Max(-Border, Mathf.FloorToInt(Mathf.Min(landing.A.z, landing.B.z) - landing.Reach) - _origin.Z);
			var toZ = Mathf.Min(last, Mathf.FloorToInt(Mathf.Max(landing.A.z, landing.B.z) + landing.Reach) - _origin.Z);
			for (var lz = fromZ; lz <= toZ; lz++)
			for (var lx = fromX; lx <= toX; lx++)
				_landingsIn[Index(lx, lz)].Add(i);
		}
	}

	private static long EdgeKey(int x, int z, int cell, int side) =>
		((((long)(x & 0xFFFFFF) << 24) | (long)(z & 0xFFFFFF)) << 12 | (long)(cell & 1023)) * 4L + side;

	private static int SideOf(int dx, int dz)
	{
		for (var side = 0; side < 4; side++)
			if (BlockShapes.Facings[side].X == dx && BlockShapes.Facings[side].Z == dz)
				return side;
		return -1;
	}

	/// Notes every side of a surface that falls, and where its water lands.
	private void FindFalls(int x, int z, int lx, int lz, Surface s)
	{
		for (var side = 0; side < 4; side++)
		{
			if (!Falls(x, z, lx, lz, s, side, out var land, out var landDepth)) continue;

			_fallEdges.Add(EdgeKey(x, z, s.Cell, side));
			_falls.Add(new Fall
			{
				X = x, Z = z, Lx = lx, Lz = lz, Side = side, S = s, Land = land, LandDepth = landDepth,
			});

			var facing = BlockShapes.Facings[side];
			Corners(side, out var ax, out var az, out var bx, out var bz);
			// Moves the landing out to where the fall's toe ends.
			var foot = new Vector3(facing.X, 0f, facing.Z) *
				FootOf(Mathf.Max(0f, s.Top - land), ShoulderOf(s.Top - s.Floor));
			// push grows with outward flow, with depth clamped to MinDepth through 1.5, and with
			// drop. For example, outward flow 1, depth 0.5 and drop 2 give push 1, so Reach is 0.6
			// and Strength 0.38. Still water gives 0.15 and 0.14.
			var push = Mathf.Sqrt(
				Mathf.Max(0f, Vector2.Dot(s.Flow, new Vector2(facing.X, facing.Z))) *
				Mathf.Clamp(s.Top - s.Floor, MinDepth, 1.5f) *
				Mathf.Max(0f, s.Top - land));
			_landings.Add(new Landing(
				new Vector3(x + ax, land, z + az) + foot,
				new Vector3(x + bx, land, z + bz) + foot,
				Mathf.Min(LandingReachMost, 0.15f + 0.45f * push),
				Mathf.Min(LandingFoamMost, 0.14f + 0.24f * push)));
		}
	}

	/// Whether a surface runs off over a side: the cell beside it is open, no water there
	/// is joined to it, and what it lands on is below its floor.
	private bool Falls(int x, int z, int lx, int lz, Surface s, int side, out float land, out float landDepth)
	{
		var facing = BlockShapes.Facings[side];
		var nx = x + facing.X;
		var nz = z + facing.Z;
		land = landDepth = 0f;
		if (!IsOpen(nx, s.Cell, nz)) return false;

		var beside = _columns[Index(lx + facing.X, lz + facing.Z)];
		foreach (var other in beside)
			if (Joined(s, other))
				return false;

		// The landing is the ground under the neighbour at this cell's level, or the top of water
		// resting on that ground.
		var floor = FloorUnder(nx, s.Cell, nz);
		land = floor;
		foreach (var other in beside)
			if (other.Floor == floor && other.Top > land)
				land = other.Top;

		landDepth = land - floor;
		// Only a drop below this surface's floor is a fall; smaller steps get walls instead.
		return land < s.Floor;
	}

	/// The two corners of a column's side, in the order its wall is drawn.
	private static void Corners(int side, out int ax, out int az, out int bx, out int bz)
	{
		var facing = BlockShapes.Facings[side];
		if (facing.X != 0)
		{
			// The corners come out as +X (1,0)→(1,1), -X (0,1)→(0,0), +Z (1,1)→(0,1) and -Z
			// (0,0)→(1,0). This is the same order DrawSides uses.
			ax = bx = facing.X > 0 ? 1 : 0;
			az = facing.X <= 0 ? 1 : 0;
			bz = 1 - az;
			return;
		}

		az = bz = facing.Z > 0 ? 1 : 0;
		ax = facing.Z > 0 ? 1 : 0;
		bx = 1 - ax;
	}

	/// <summary>
	/// Half the depth, kept between 0.05 and 0.2.
	/// </summary>
	private static float ShoulderOf(float depth) => Mathf.Clamp(0.5f * depth, ShoulderLeast, 0.2f);

	private static float OffAt(float below, float shoulder) =>
		Mathf.Min(ToeMost, 0.2f + FallLean * Mathf.Max(0f, below - shoulder));

	/// <summary>
	/// A third of the drop, at most 0.25.
	/// </summary>
	private static float ToeOf(float drop) => Mathf.Min(ToeMost, drop / 3f);

	/// <summary>
	/// How far out the sheet ends: the lean at the toe's top plus the toe.
	/// </summary>
	private static float FootOf(float drop, float shoulder) => OffAt(drop - ToeOf(drop), shoulder) + ToeOf(drop);

	/// The profile of a fall from its lip to where it lands: a rounded shoulder, a leaning
	/// straight drop, a toe that turns out flat, and a fading skirt over deep enough water.
	private static void FallRows(float lip, float land, float shoulder, int straight, float skirt, List<FallRow> rows)
	{
		rows.Clear();
		var drop = Mathf.Max(0f, lip - land);
		// DrawFall pairs the rows of two profiles by index, so both must be built with the same
		// straight and skirt.
		var toe = ToeOf(drop);
		var sheer = drop - toe;

		for (var step = 0; step <= 4; step++)
		{
			var angle = Mathf.PI / 2f * step / 4f;
			rows.Add(new FallRow
			{
				Y = lip - Mathf.Min(shoulder * (1f - Mathf.Cos(angle)), sheer),
				Off = 0.2f * Mathf.Sin(angle),
				Out = Mathf.Sin(angle),
				Up = Mathf.Cos(angle),
				Keep = 1f,
				Dense = 1f,
			});
		}

		var lean = new Vector2(1f, FallLean).normalized;
		for (var step = 1; step <= straight; step++)
		{
			var t = (float)step / straight;
			// These rows run from the shoulder's end to the toe's top. Keep fades from 1 to 0, so
			// the blend offset is full at the shoulder's end and gone by the toe.
			var below = Mathf.Lerp(Mathf.Min(shoulder, sheer), sheer, t);
			rows.Add(new FallRow
			{
				Y = lip - below,
				Off = OffAt(below, shoulder),
				Out = lean.x,
				Up = lean.y,
				Keep = 1f - t,
				Dense = 1f,
			});
		}

		var off = OffAt(sheer, shoulder);
		for (var step = 1; step <= 3; step++)
		{
			var angle = Mathf.PI / 2f * step / 3f;
			// Turns the normal from the lean toward straight up over a quarter circle.
			var turned = new Vector2(lean.x * Mathf.Cos(angle), lean.y * Mathf.Cos(angle) + Mathf.Sin(angle)).normalized;
			rows.Add(new FallRow
			{
				Y = lip - (sheer + toe * Mathf.Sin(angle)),
				Off = off + toe * (1f - Mathf.Cos(angle)),
				Out = turned.x,
				Up = turned.y,
				Keep = 0f,
				Dense = 1f,
			});
		}

		if (skirt <= 0f) return;

		var foot = off + toe;
		for (var step = 1; step <= 3; step++)
		{
			var t = step / 3f;
			// Skirt rows lie flat on the landing and spread out by skirt. Density falls as (1 -
			// t)², giving 0.44, 0.11 and 0.
			rows.Add(new FallRow
			{
				Y = land,
				Off = foot + skirt * t,
				Out = 0f,
				Up = 1f,
				Keep = 0f,
				Dense = (1f - t) * (1f - t),
			});
		}
	}

	/// Draws one fall as a sheet between its side's two corners, and turns it round a
	/// corner where its end stands free.
	private void DrawFall(Fall fall)
	{
		var s = fall.S;
		var facing = BlockShapes.Facings[fall.Side];
		Corners(fall.Side, out var ax, out var az, out var bx, out var bz);
		var depth = s.Top - s.Floor;

		// Lips never sit below the landing, so the drop is never negative.
		var lipA = Mathf.Max(Corner(fall.Lx, fall.Lz, ax, az, s, out _, out _, out _), fall.Land);
		var lipB = Mathf.Max(Corner(fall.Lx, fall.Lz, bx, bz, s, out _, out _, out _), fall.Land);
		var blendA = OffsetAt(fall.X + ax, fall.Z + az, lipA, depth);
		var blendB = OffsetAt(fall.X + bx, fall.Z + bz, lipB, depth);

		var edgeA = new Vector3(fall.X + ax, 0f, fall.Z + az);
		var edgeB = new Vector3(fall.X + bx, 0f, fall.Z + bz);
		var outwards = new Vector3(facing.X, 0f, facing.Z);
		var along = edgeB - edgeA;
		var endA = EndOf(fall, -along);
		var endB = EndOf(fall, along);

		var shoulder = ShoulderOf(depth);
		// One straight row per unit of drop, at least one, taken from the higher lip so both
		// profiles have equal rows. For example, lip 5.9, shoulder 0.2 and land 2 give 4.
		var straight = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(lipA, lipB) - shoulder - fall.Land));
		// A skirt appears only over water at least MinDepth deep: 0.3 plus half the depth, at most
		// 0.8.
		var skirt = fall.LandDepth >= MinDepth ? Mathf.Clamp(RunFoamMost + 0.5f * depth, RunFoamMost, SkirtMost) : 0f;
		FallRows(lipA, fall.Land, shoulder, straight, skirt, _rowsA);
		FallRows(lipB, fall.Land, shoulder, straight, skirt, _rowsB);

		var x = fall.X + facing.X;
		var z = fall.Z + facing.Z;
		var sight = Mathf.Max(Mathf.Max(0f, depth), fall.LandDepth);

		for (var row = 1; row < _rowsA.Count; row++)
		{
			var a0 = _rowsA[row - 1];
			var a1 = _rowsA[row];
			var b0 = _rowsB[row - 1];
			var b1 = _rowsB[row];
			// At an end facing a fall beyond, the sheet is pulled in along the edge by its offset.
			var pA0 = FallPoint(edgeA, outwards, a0) + along * (endA < 0 ? a0.Off : 0f);
			var pA1 = FallPoint(edgeA, outwards, a1) + along * (endA < 0 ? a1.Off : 0f);
			var pB0 = FallPoint(edgeB, outwards, b0) - along * (endB < 0 ? b0.Off : 0f);
			var pB1 = FallPoint(edgeB, outwards, b1) - along * (endB < 0 ? b1.Off : 0f);
			var n0 = outwards * a0.Out + Vector3.up * a0.Up;
			var n1 = outwards * a1.Out + Vector3.up * a1.Up;
			FallQuad(pA0, pB0, pB1, pA1, n0, n0, n1, n1, x, z, row, lipA, lipB, fall.Land, sight,
				a0, b0, b1, a1, blendA, blendB);
		}

		var sx = Mathf.RoundToInt(along.x);
		var sz = Mathf.RoundToInt(along.z);
		// A corner that the same column falls round is turned once, as a full quarter, from the B
		// end; the A end turns only when it stands free. An end marked 2 is neither pulled in nor
		// turned.
		if (endB == 1 || endB == 0 && OpenBeside(fall, sx, sz, lipB))
			TurnRoundCorner(edgeB, outwards, along, _rowsB, lipB, fall.Land, sight, blendB, x + sx, z + sz, endB == 0);
		if (endA == 0 && OpenBeside(fall, -sx, -sz, lipA))
			TurnRoundCorner(edgeA, outwards, -along, _rowsA, lipA, fall.Land, sight, blendA, x - sx, z - sz, true);
	}

	/// Whether the cell diagonally past a fall's end is open and holds no water in the
	/// way of the sheet turning round into it.
	private bool OpenBeside(Fall fall, int ex, int ez, float lip)
	{
		var facing = BlockShapes.Facings[fall.Side];
		var lx = fall.Lx + facing.X + ex;
		var lz = fall.Lz + facing.Z + ez;
		// Tests the cell at mid-height between lip and landing, then any water there between just
		// above the landing and the lip.
		if (!IsOpen(fall.X + facing.X + ex, Mathf.FloorToInt(0.5f * (lip + fall.Land)), fall.Z + facing.Z + ez))
			return false;

		foreach (var other in _columns[Index(lx, lz)])
			if (other.Top > fall.Land + ShoulderLeast && other.Floor < lip)
				return false;

		return true;
	}

	private static Vector3 FallPoint(Vector3 edge, Vector3 outwards, FallRow row) =>
		edge + outwards * row.Off + Vector3.up * row.Y;

	/// Sweeps a fall's end profile a quarter turn round its corner; an open corner spreads
	/// to a full quarter only as the sheet drops.
	private void TurnRoundCorner(Vector3 corner, Vector3 from, Vector3 to, List<FallRow> rows,
		float lip, float land, float sight, float blend, int x, int z, bool open)
	{
		var drop = Mathf.Max(0.001f, lip - land);
		for (var row = 1; row < rows.Count; row++)
		{
			var upper = rows[row - 1];
			var lower = rows[row];
			// On an open corner the turn covers half its quarter at the lip and widens to a full
			// quarter at the landing.
			var spreadUpper = open ? 0.5f + 0.5f * Mathf.Clamp01((lip - upper.Y) / drop) : 1f;
			var spreadLower = open ? 0.5f + 0.5f * Mathf.Clamp01((lip - lower.Y) / drop) : 1f;
			for (var turn = 1; turn <= 4; turn++)
			{
				var start = Mathf.PI / 2f * (turn - 1) / 4f;
				var end = Mathf.PI / 2f * turn / 4f;
				var a = RoundPoint(corner, from, to, start, upper, spreadUpper);
				var b = RoundPoint(corner, from, to, end, upper, spreadUpper);
				var c = RoundPoint(corner, from, to, end, lower, spreadLower);
				var d = RoundPoint(corner, from, to, start, lower, spreadLower);
				FallQuad(a, b, c, d,
					RoundNormal(from, to, start, upper, spreadUpper),
					RoundNormal(from, to, end, upper, spreadUpper),
					RoundNormal(from, to, end, lower, spreadLower),
					RoundNormal(from, to, start, lower, spreadLower),
					x, z, row, lip, lip, land, sight, upper, upper, lower, lower, blend, blend);
			}
		}
	}

	private static Vector3 RoundPoint(Vector3 corner, Vector3 from, Vector3 to, float p, FallRow row, float side) =>
		corner + (from * Mathf.Cos(p) + to * (Mathf.Sin(p) * side)) * row.Off + Vector3.up * row.Y;

	private static Vector3 RoundNormal(Vector3 from, Vector3 to, float p, FallRow row, float side) =>
		(from * (Mathf.Cos(p) * side) + to * Mathf.Sin(p)).normalized * row.Out + Vector3.up * row.Up;

	/// A quad of a fall's sheet, drawn from both sides, each vertex marked as fall water
	/// with its drop from the lip, its height over the landing, and its density.
	private void FallQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
		Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd,
		int x, int z, int row, float lipA, float lipB, float land, float sight,
		FallRow ra, FallRow rb, FallRow rc, FallRow rd, float blendA, float blendB)
	{
		// Light comes from the cell at the row pair's mid-height, but never from below the cell
		// just over the landing.
		var cell = Mathf.Max(Mathf.FloorToInt((ra.Y + rd.Y) * 0.5f), Mathf.FloorToInt(land - 0.0001f) + 1);
		var light = SurfaceLightOf(x, cell - 1, z);
		var inside = light;
		inside.a = 0;

		// z = 2 marks fall water, and w is the drop from the lip.
		var wa = new Vector4(0f, 0f, 2f, lipA - ra.Y);
		var wb = new Vector4(0f, 0f, 2f, lipB - rb.Y);
		var wc = new Vector4(0f, 0f, 2f, lipB - rc.Y);
		var wd = new Vector4(0f, 0f, 2f, lipA - rd.Y);
		// Here the foam channel carries the sight depth and the height above the landing.
		var fa = new Vector2(sight, ra.Y - land);
		var fb = new Vector2(sight, rb.Y - land);
		var fc = new Vector2(sight, rc.Y - land);
		var fd = new Vector2(sight, rd.Y - land);
		// Blend offsets fade with Keep.
		var oa = blendA * ra.Keep;
		var ob = blendB * rb.Keep;
		var oc = blendB * rc.Keep;
		var od = blendA * rd.Keep;

		var first = _target.Uvs.Count;
		Quad(a, b, c, d, na, nb, nc, nd, light, fa, fb, fc, fd, wa, wb, wc, wd, oa, ob, oc, od);
		Quad(a, b, c, d, -na, -nb, -nc, -nd, inside, fa, fb, fc, fd, wa, wb, wc, wd, oa, ob, oc, od);
		// Each Quad added four uvs; these are overwritten with 1 minus the density, the same on
		// both faces.
		for (var face = 0; face < 2; face++)
		{
			_target.Uvs[first + face * 4] = new Vector2(1f - ra.Dense, 0f);
			_target.Uvs[first + face * 4 + 1] = new Vector2(1f - rb.Dense, 0f);
			_target.Uvs[first + face * 4 + 2] = new Vector2(1f - rc.Dense, 0f);
			_target.Uvs[first + face * 4 + 3] = new Vector2(1f - rd.Dense, 0f);
		}
	}

	/// How a fall's end toward `toward` meets what's there: 1 where the same column also
	/// falls round the corner, 2 where the column beside falls the same way, -1 where a
	/// fall beyond faces back into it, 0 where it stands free.
	private int EndOf(Fall fall, Vector3 toward)
	{
		var dx = Mathf.RoundToInt(toward.x);
		var dz = Mathf.RoundToInt(toward.z);
		if (_fallEdges.Contains(EdgeKey(fall.X, fall.Z, fall.S.Cell, SideOf(dx, dz)))) return 1;

		foreach (var other in _columns[Index(fall.Lx + dx, fall.Lz + dz)])
			if (other.Top > fall.Land && _fallEdges.Contains(EdgeKey(fall.X + dx, fall.Z + dz, other.Cell, fall.Side)))
				return 2;

		var facing = BlockShapes.Facings[fall.Side];
		var back = SideOf(-dx, -dz);
		foreach (var other in _columns[Index(fall.Lx + facing.X + dx, fall.Lz + facing.Z + dz)])
			if (other.Top > fall.Land &&
				_fallEdges.Contains(EdgeKey(fall.X + facing.X + dx, fall.Z + facing.Z + dz, other.Cell, back)))
				return -1;

		return 0;
	}

	private static Vector4 WaterOf(Vector2 flow) => new Vector4(flow.x, flow.y, 0f, 0f);

	private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Color32 light,
		Vector2 fa, Vector2 fb, Vector2 fc, Vector2 fd,
		Vector4 wa, Vector4 wb, Vector4 wc, Vector4 wd,
		float oa = 0f, float ob = 0f, float oc = 0f, float od = 0f) =>
		Quad(a, b, c, d, normal, normal, normal, normal, light, fa, fb, fc, fd, wa, wb, wc, wd, oa, ob, oc, od);

	/// Appends a quad, wound so its face points along its normals.
	private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
		Vector3 na, Vector3 nb, Vector3 nc, Vector3 nd, Color32 light,
		Vector2 fa, Vector2 fb, Vector2 fc, Vector2 fd,
		Vector4 wa, Vector4 wb, Vector4 wc, Vector4 wd,
		float oa, float ob, float oc, float od)
	{
		var first = _target.Vertices.Count;
		// Each vertex stores its blend offset together with Now.
		_target.Blend.Add(new Vector2(oa, Now));
		_target.Blend.Add(new Vector2(ob, Now));
		_target.Blend.Add(new Vector2(oc, Now));
		_target.Blend.Add(new Vector2(od, Now));
		_target.Vertices.Add(a);
		_target.Vertices.Add(b);
		_target.Vertices.Add(c);
		_target.Vertices.Add(d);
		_target.Normals.Add(na);
		_target.Normals.Add(nb);
		_target.Normals.Add(nc);
		_target.Normals.Add(nd);
		_target.Water.Add(wa);
		_target.Water.Add(wb);
		_target.Water.Add(wc);
		_target.Water.Add(wd);
		_target.Foam.Add(fa);
		_target.Foam.Add(fb);
		_target.Foam.Add(fc);
		_target.Foam.Add(fd);
		for (var i = 0; i < 4; i++)
		{
			_target.Uvs.Add(Vector2.zero);
			_target.Colors.Add(light);
		}

		// The facing comes from the first triangle, or from the second when the first is
		// collapsed, as at a wall's pointed end.
		var face = Vector3.Cross(b - a, c - a);
		if (face.sqrMagnitude < 1e-12f) face = Vector3.Cross(c - a, d - a);
		// The winding is flipped when the face points against the summed normals.
		var flip = Vector3.Dot(face, na + nb + nc + nd) < 0f;

		var triangles = _inFalls ? _target.FallTriangles : _target.Triangles;
		triangles.Add(first);
		triangles.Add(first + (flip ? 2 : 1));
		triangles.Add(first + (flip ? 1 : 2));
		triangles.Add(first);
		triangles.Add(first + (flip ? 3 : 2));
		triangles.Add(first + (flip ? 2 : 3));
	}

	/// <summary>
	/// Where a fall meets what it lands on, as a segment from A to B, with how far and how strongly
	/// its foam spreads.
	/// </summary>
	private readonly struct Landing
	{
		public readonly Vector3 A;
		public readonly Vector3 B;
		public readonly float Reach;
		public readonly float Strength;

		public Landing(Vector3 a, Vector3 b, float reach, float strength)
		{
			A = a;
			B = b;
			Reach = reach;
			Strength = strength;
		}
	}

	private struct Fall
	{
		public int X;
		public int Z;
		public int Lx;
		public int Lz;
		public int Side;
		public Surface S;
		public float Land;
		public float LandDepth;
	}

	/// <summary>
	/// One row of a fall's profile: its height, how far out it stands from the edge, its normal's
	/// outward and upward parts, how much blend offset it keeps, and its density.
	/// </summary>
	private struct FallRow
	{
		public float Y;
		public float Off;
		public float Out;
		public float Up;
		public float Keep;
		public float Dense;
	}

	private struct Surface
	{
		public float Top;
		public float Floor;
		public int Cell;
		public Vector2 Flow;
		public bool Capped;
	}
}
