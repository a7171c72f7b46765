using System;

namespace VoxelGame.Core.Physics;

// Which axes a sweep was stopped on, each one separately.
[Flags]
public enum CollisionAxes
{
    None = 0,
    /// <summary>
    /// One bit per axis, so a sweep stopped on both X and Y reports 3.
    /// </summary>
    X = 1 << 0,
    Y = 1 << 1,
    Z = 1 << 2
}
