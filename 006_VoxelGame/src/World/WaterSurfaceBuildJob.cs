using System;
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.World;
using Surface = VoxelGame.Core.World.WaterSurfaces.Surface;
namespace VoxelGame.World
{
    /// <summary>
    /// The work of giving a chunk its water surface, done away from the main
    /// thread.
    ///
    /// Building a surface needs the chunks around it as well as its own, and a
    /// chunk can change again while it is being read, so the area is copied
    /// into records owned by this job and the work runs on those copies. Every
    /// buffer is allocated once and reused for every job.
    /// </summary>
    public sealed partial class WaterSurfaceBuildJob
    {
        // How many columns past the chunk's edge the drawn surfaces are copied.
        private const int Border = 3;

        // Columns across the copied area of drawn surfaces.
        private const int Across = 22;

        private readonly HeightRange _heights;
        private readonly WaterSurfaceMeshBuilder _builder;
        private BlockPos _origin;

        private readonly ChunkData[] _area = new ChunkData[9];
        private readonly bool[] _present = new bool[9];
        private readonly ChunkLight[] _light = new ChunkLight[9];
        private readonly bool[] _lit = new bool[9];
        /// <summary>
        /// One list per column of the copied area, row by row, covering -3 to 18 from the origin on
        /// each axis.
        /// </summary>
        private readonly List<Surface>[] _told = new List<Surface>[Across * Across];

        /// The finished surface; emptied when the build fails.
        public MeshData Result { get; } = new MeshData();

        public WaterSurfaceBuildJob(BlockCatalog blocks, HeightRange heights,
            Func<int, int, RiverColumn> river, float stepSeconds)
        {
            _heights = heights;
            for (int i = 0; i < 9; i++)
            {
                _area[i] = new ChunkData(new ChunkPos(0, 0), heights);
                _light[i] = new ChunkLight(heights);
            }
            for (int i = 0; i < _told.Length; i++)
                _told[i] = new List<Surface>(2);
            // The builder reads chunks and drawn surfaces only through these methods, so it sees
            // only what Prepare copied.
            _builder = new WaterSurfaceMeshBuilder(blocks, heights, ChunkOf, LightAt, ToldOf, river)
            {
                StepSeconds = stepSeconds,
            };
        }

        public ChunkPos Coordinate { get; private set; }
        public float Now { get; private set; }
        public WaterSurfaceBlend Blend { get; private set; }
        public WaterSurfaceMeshBuilder.BuildPhases Phases => _builder.LastPhases;
        public Exception Error { get; private set; }

        /// Copies the chunk and its surroundings, and what their surfaces were
        /// drawn as before, and arms the builder.
        public void Prepare(ChunkPos coordinate, VoxelWorld world, WaterSurfaces told,
            WaterSurfaceBlend blend, float now, bool timesPhases)
        {
            Coordinate = coordinate;
            Blend = blend;
            Now = now;
            // Cleared so an earlier job's failure is not reported for this one.
            Error = null;
            _builder.TimesPhases = timesPhases;

            _origin = VoxelMath.ChunkOrigin(coordinate);
            for (int cz = -1; cz <= 1; cz++)
            for (int cx = -1; cx <= 1; cx++)
            {
                // Row by row over the 3x3 area, with the asked-for chunk at 4; ChunkOf uses the
                // same layout.
                int i = (cz + 1) * 3 + cx + 1;
                var at = coordinate.Offset(cx, cz);
                var data = world.ChunkDataOf(at);
                _present[i] = data != null;
                // Reset before the skip so an absent chunk does not keep light marked by an
                // earlier job.
                _lit[i] = false;
                // An absent chunk keeps its old copy, but ChunkOf never hands it out while
                // _present is false.
                if (data == null) continue;
                _area[i].CopyFrom(data);
                // A chunk whose light is not available stays marked unlit.
                if (world.TryGetChunkLight(at, out var light) && light != null)
                {
                    _light[i].CopyFrom(light);
                    _lit[i] = true;
                }
            }

            for (int wz = -Border; wz < Across - Border; wz++)
            for (int wx = -Border; wx < Across - Border; wx++)
            {
                var column = _told[(wz + Border) * Across + wx + Border];
                // The lists are reused across jobs, so the previous job's surfaces are removed
                // first.
                column.Clear();
                var drawn = told.Of(_origin.X + wx, _origin.Z + wz);
                // Copied into the job's own list so later changes to what was told do not reach
                // the build.
                for (int i = 0; i < drawn.Count; i++) column.Add(drawn[i]);
            }
        }

        public void Run()
        {
            try
            {
                _builder.Blend = Blend;
                _builder.Now = Now;
                _builder.Build(Coordinate, Result);
            }
            catch (Exception caught)
            {
                Error = caught;
                // A failed build leaves no partial mesh, and Error keeps the cause.
                Result.Clear();
            }
        }

        private ChunkData ChunkOf(ChunkPos chunk)
        {
            int dx = chunk.X - Coordinate.X, dz = chunk.Z - Coordinate.Z;
            // Only the 3x3 area around Coordinate was copied; anything further out, or a chunk
            // that was absent, reads as null.
            if (dx < -1 || dx > 1 || dz < -1 || dz > 1) return null;
            int i = (dz + 1) * 3 + dx + 1;
            return _present[i] ? _area[i] : null;
        }

        private IReadOnlyList<Surface> ToldOf(int x, int z)
        {
            int wx = x - _origin.X, wz = z - _origin.Z;
            if (wx < -Border || wx >= Across - Border || wz < -Border || wz >= Across - Border)
                return None;
            return _told[(wz + Border) * Across + wx + Border];
        }

        /// Shared empty answer for columns outside the copied area.
        private static readonly Surface[] None = new Surface[0];
    }
}
