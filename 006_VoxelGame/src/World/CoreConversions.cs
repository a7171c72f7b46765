using UnityEngine;
using VoxelGame.Core.World;

namespace VoxelGame.World
{
    /// <summary>
    /// Conversions between the Core value types (<see cref="BlockPos"/>, <see cref="ChunkPos"/>,
    /// <see cref="System.Numerics.Vector3"/>) and Unity's <see cref="Vector3Int"/>/<see cref="Vector2Int"/>/<see cref="Vector3"/>,
    /// so the rendering code can use Core types without component-wise constructions at every call site. Core stays free
    /// of Unity; these adapters are the seam between the two.
    /// </summary>
    public static class CoreConversions
    {
        /// <summary>
        /// Both sides hold three ints, so this is lossless and the exact inverse of ToBlockPos.
        /// </summary>
        public static Vector3Int ToVector3Int(this BlockPos block)
        {
            return new Vector3Int(block.X, block.Y, block.Z);
        }

        /// <summary>
        /// The inverse of ToVector3Int.
        /// </summary>
        public static BlockPos ToBlockPos(this Vector3Int vector)
        {
            return new BlockPos(vector.x, vector.y, vector.z);
        }

        /// <summary>
        /// The vector's y becomes the second ChunkPos coordinate. There is no z to take.
        /// </summary>
        public static ChunkPos ToChunkPos(this Vector2Int vector)
        {
            return new ChunkPos(vector.x, vector.y);
        }

        /// <summary>
        /// Unity's <see cref="Vector3"/> as a core <see cref="System.Numerics.Vector3"/> (three floats both, so the
        /// conversion is lossless).
        /// </summary>
        public static System.Numerics.Vector3 ToNumerics(this Vector3 vector)
        {
            return new System.Numerics.Vector3(vector.x, vector.y, vector.z);
        }

        /// <summary>A core <see cref="System.Numerics.Vector3"/> as Unity's: the other way of <see cref="ToNumerics"/>.</summary>
        public static Vector3 ToUnity(this System.Numerics.Vector3 vector)
        {
            return new Vector3(vector.X, vector.Y, vector.Z);
        }
    }
}
