using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World;

public sealed partial class WaterSurfaceMeshBuilder
{
	/// Gathers a column's water: one surface for each run of water cells, lowest first. A level
	/// the server told inside a run is finer than the cells' eighths, so the run takes it, and
	/// its flow where it has one.
	private void Gather(int x, int z, List<Surface> surfaces)
	{
		surfaces.Clear();
		var chunk = ChunkAt(x, z);
		if (chunk is null) return;

		int lx = x & 15, lz = z & 15, start = int.MinValue;
		for (var y = _heights.MinY; y < _heights.MaxY; y++)
		{
			var section = _heights.SectionOf(y);
			// A section of one other block throughout holds no water: the walk steps over it.
			if (start == int.MinValue && chunk.IsUniform(section) && chunk.UniformBlock(section) != BlockId.Water)
			{
				y = _heights.BottomOf(section) + 15;
				continue;
			}
			var water = chunk.GetBlock(lx, y, lz) == BlockId.Water;
			if (water && start == int.MinValue) start = y;
			else if (!water && start != int.MinValue)
			{
				AddRun(x, z, chunk, start, y, surfaces);
				start = int.MinValue;
			}
		}
		if (start != int.MinValue) AddRun(x, z, chunk, start, _heights.MaxY, surfaces);

		var told = _told(x, z);
		if (told.Count == 0) return;
		for (var i = 0; i < surfaces.Count; i++)
		{
			var s = surfaces[i];
			foreach (var level in told)
			{
				var top = _heights.MinY + level.Level / (float)WaterSurfaces.PerBlock;
				if (top <= s.Floor || top > s.Cell + 1) continue;
				s.Top = top;
				if (level.Flow != 0)
				{
					WaterSurfaces.DecodeFlow(level.Flow, out var fx, out var fz);
					s.Flow = Vector2.ClampMagnitude(new Vector2((float)fx, (float)fz), MostDrawnSpeed);
				}
				surfaces[i] = s;
				break;
			}
		}
	}

	/// The block at a cell; air outside the heights or where its chunk is not at hand.
	private BlockId BlockAt(int x, int y, int z)
	{
		if (!_heights.Contains(y)) return BlockId.Air;
		var chunk = ChunkAt(x, z);
		return chunk is null ? BlockId.Air : chunk.GetBlock(x & 15, y, z & 15);
	}

	/// The height of the ground under a cell: the top of the first cell below it, or the cell
	/// itself, that water does not pass.
	private float FloorUnder(int x, int y, int z)
	{
		while (y > _heights.MinY && IsOpen(x, y - 1, z)) y--;
		return y;
	}

	/// The packed light of a cell.
	private byte LightByte(int x, int y, int z) => _light(new BlockPos(x, y, z));
}
