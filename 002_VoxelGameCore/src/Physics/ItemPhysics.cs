using System;
using System.Numerics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Physics;

/// <summary>
/// Reduced simulation for a dropped item: gravity plus collision, nothing else. It
/// runs the same <see cref="VoxelCollision"/> the players use.
/// </summary>
/// <remarks>
/// Integration is semi-implicit Euler: the velocity is updated before the move.
/// </remarks>
public static class ItemPhysics
{
    /// <summary>Edge length of the item's collision box, in blocks.</summary>
    public const float Size = 0.25f;

    public const float Gravity = -20f;
    public const float MaxFallSpeed = 30f;

    /// <summary>Factor applied to horizontal speed each step while resting.</summary>
    private const float GroundFriction = 0.6f;

    /// <summary>Factor applied to horizontal speed each step while airborne.</summary>
    private const float AirDrag = 0.98f;

    /// <summary>Below this horizontal speed a resting item stops outright.</summary>
    private const float RestSpeed = 0.05f;

    /// <summary>The collision box of an item whose feet are at <paramref name="position"/>.</summary>
    public static Aabb GetBounds(Vector3 position) => Aabb.FromFeet(position, Size, Size);

    /// <summary>
    /// Advances one item by <paramref name="deltaTime"/> seconds, resolving collision
    /// against <paramref name="collision"/>. Mutates the item's position and velocity
    /// in place.
    /// </summary>
    public static void Step(ref Vector3 position, ref Vector3 velocity, float deltaTime, IShapeGrid collision)
    {
        if (collision is null)
        {
            throw new ArgumentNullException(nameof(collision));
        }

        Aabb box = GetBounds(position);
        if (VoxelCollision.Overlaps(box, collision))
        {
            // An item jammed in a block is lifted to the top of its cell and stopped
            // instead of being integrated through the block.
            position.Y = MathF.Floor(position.Y) + 1f;
            velocity = Vector3.Zero;
            return;
        }

        // Gravity goes in before the move. With a deltaTime of 0.05 that adds -1 per step, and
        // downward speed is capped at 30.
        velocity.Y = Math.Max(velocity.Y + (Gravity * deltaTime), -MaxFallSpeed);

        Vector3 motion = velocity * deltaTime;
        Vector3 moved = VoxelCollision.Move(ref box, motion, collision, out CollisionAxes blocked);
        position = position + moved;

        // Only a blocked downward move counts as landing. Hitting a ceiling zeroes Y below but
        // leaves the item airborne. The sign is read before that zeroing.
        bool onGround = (blocked & CollisionAxes.Y) != 0 && velocity.Y < 0f;
        if ((blocked & CollisionAxes.Y) != 0)
        {
            velocity.Y = 0f;
        }

        if ((blocked & CollisionAxes.X) != 0)
        {
            velocity.X = 0f;
        }

        if ((blocked & CollisionAxes.Z) != 0)
        {
            velocity.Z = 0f;
        }

        // The factors are applied per step, not per second, so the effective drag depends on the
        // step rate. At 0.6, a speed of 1 falls under RestSpeed after 6 steps (0.6^6 ≈ 0.047).
        float drag = onGround ? GroundFriction : AirDrag;
        velocity.X *= drag;
        velocity.Z *= drag;

        // The cut-off stops the geometric decay from leaving tiny never-zero speeds on a resting
        // item.
        if (onGround && Math.Abs(velocity.X) < RestSpeed && Math.Abs(velocity.Z) < RestSpeed)
        {
            velocity.X = 0f;
            velocity.Z = 0f;
        }
    }
}
