using System;

namespace VoxelGame.Core.Physics;

/// <summary>Which axes of a move were cut short by a block.</summary>
[Flags]
public enum CollisionAxes
{
    /// <summary>
    /// Values combine. One move can report several blocked axes at once.
    /// </summary>
    None = 0,
    X = 1 << 0,
    Y = 1 << 1,
    Z = 1 << 2,
}
