using VoxelGame.Core.World;

namespace VoxelGame.World
{
    public sealed partial class WaterSurfaceBuildJob
    {
        private static readonly byte OpenSky = ChunkLighting.Pack(15, 0);

        /// <summary>
        /// The packed light of a cell, from the copied light: open sky above the heights and
        /// where no light was copied, none below the heights.
        /// </summary>
        private byte LightAt(BlockPos block)
        {
            if (block.Y >= _heights.MaxY) return OpenSky;
            if (block.Y < _heights.MinY) return 0;
            int dx = VoxelMath.FloorDiv(block.X - _origin.X, 16), dz = VoxelMath.FloorDiv(block.Z - _origin.Z, 16);
            if (dx < -1 || dx > 1 || dz < -1 || dz > 1) return OpenSky;
            int i = (dz + 1) * 3 + dx + 1;
            if (!_lit[i]) return OpenSky;
            return _light[i].GetOr(block.X - _origin.X - dx * 16, block.Y, block.Z - _origin.Z - dz * 16, OpenSky);
        }
    }
}
