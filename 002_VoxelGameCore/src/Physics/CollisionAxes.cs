/*
 * A flag set of axes; the powers of two combine, so X|Z is 5.
 */
using System;

namespace VoxelGame.Core.Physics;

[Flags]
public enum CollisionAxes
{
    None = 0,
    X = 1,
    Y = 2,
    Z = 4,
}
