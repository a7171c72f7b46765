using System.Numerics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Physics;

/// <summary>
/// Axis-aligned box, half-open: a face lying exactly on <see cref="Max"/> belongs to
/// the neighbouring block. That convention is what lets a player standing flush on a
/// block rest on top of it (Y test is strict) rather than intersect it.
/// </summary>
public readonly struct Aabb
{
    /// <summary>
    /// Callers must keep Min &lt;= Max on every axis. Nothing here reorders the corners.
    /// </summary>
    public Aabb(Vector3 min, Vector3 max)
    {
        Min = min;
        Max = max;
    }

    public Vector3 Min { get; }
    public Vector3 Max { get; }

    /// <summary>A box standing on <paramref name="feet"/>, horizontally centred on it.</summary>
    public static Aabb FromFeet(Vector3 feet, float width, float height)
    {
        // Feet (0,0,0), width 0.6 and height 1.8 span X and Z from -0.3 to 0.3 and Y from 0 to
        // 1.8.
        float half = width * 0.5f;
        return new Aabb(
            new Vector3(feet.X - half, feet.Y, feet.Z - half),
            new Vector3(feet.X + half, feet.Y + height, feet.Z + half));
    }

    /// <summary>The unit box occupying one voxel cell.</summary>
    public static Aabb OfBlock(BlockPos block)
    {
        Vector3 min = new(block.X, block.Y, block.Z);
        // Block (2,5,-1) gives [2,5,-1] .. [3,6,0].
        return new Aabb(min, min + Vector3.One);
    }

    public Aabb Translate(Vector3 offset) => new(Min + offset, Max + offset);

    /// <summary>
    /// True when the interiors overlap. Strict on every axis, so merely touching does
    /// not count — which is why a box resting exactly on a face is not "stuck".
    /// </summary>
    public bool Intersects(Aabb other, float tolerance = 0f)
    {
        // A positive tolerance makes the overlap exceed it on every axis, so contact inside float
        // noise does not count.
        return Min.X < other.Max.X - tolerance && Max.X > other.Min.X + tolerance
            && Min.Y < other.Max.Y - tolerance && Max.Y > other.Min.Y + tolerance
            && Min.Z < other.Max.Z - tolerance && Max.Z > other.Min.Z + tolerance;
    }

    public override string ToString() => $"[{Min} .. {Max}]";
}
