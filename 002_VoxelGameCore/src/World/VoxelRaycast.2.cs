using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Physics;

namespace VoxelGame.Core.World;

/// <summary>The world block hit by a ray, and the block the ray entered from.</summary>
public readonly struct VoxelRaycastHit
{
    public VoxelRaycastHit(BlockPos block, BlockPos normal, float distance)
    {
        Block = block;
        Normal = normal;
        Distance = distance;
    }

    /// <summary>First occupied block encountered along the ray.</summary>
    public BlockPos Block { get; }

    /// <summary>Axis-aligned direction from <see cref="Block"/> to <see cref="AdjacentBlock"/>.</summary>
    public BlockPos Normal { get; }

    public float Distance { get; }

    /// <summary>Empty block through which the ray entered the hit block.</summary>
    public BlockPos AdjacentBlock => Block + Normal;
}

/// <summary>
/// Exact grid traversal for map-wide visibility and targeting. Shells hit inside a
/// visited cell are a shape refinement; cells beyond the hit are never inspected.
/// </summary>
public static class VoxelRaycast
{
    /// <summary>
    /// Walks the grid cells along the ray from nearest to farthest and reports the first
    /// occupied cell of <paramref name="rays"/> whose shape the ray meets within
    /// <paramref name="maxDistance"/>.
    /// </summary>
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance,
                                IShapeGrid rays, out VoxelRaycastHit hit)
    {
        if (rays == null) throw new ArgumentNullException(nameof(rays));

        hit = default;
        // A zero direction cannot be normalised and a negative range holds nothing, so both report
        // no hit.
        if (direction.LengthSquared() < 1e-12f || maxDistance < 0f) return false;
        direction = Vector3.Normalize(direction);

        BlockPos cell = VoxelMath.WorldToBlock(origin);
        // The cell the ray starts inside counts too. A cell without boxes is hit as a
        // whole cube.
        if (rays.Occupies(cell))
        {
            IReadOnlyList<Aabb> boxes = rays.BoxesOf(cell);
            if (boxes == null)
            {
                // The normal is zero because the ray starts inside, so AdjacentBlock is the hit
                // block itself.
                hit = new VoxelRaycastHit(cell, BlockPos.Zero, 0f);
                return true;
            }
            if (HitsParts(origin, direction, cell, boxes, 0f, maxDistance,
                          out float insideDistance, out BlockPos insideNormal))
            {
                hit = new VoxelRaycastHit(cell, insideNormal, insideDistance);
                return true;
            }
        }

        BlockPos step = new(Sign(direction.X), Sign(direction.Y), Sign(direction.Z));
        // Ray distance to the first plane crossing on each axis: origin.X = 2.25 with direction.X
        // = 0.5 gives (3 - 2.25) / 0.5 = 1.5. A zero component gives infinity, so that axis is
        // never chosen.
        Vector3 nextBoundary = new(
            DistanceToFirstBoundary(origin.X, direction.X),
            DistanceToFirstBoundary(origin.Y, direction.Y),
            DistanceToFirstBoundary(origin.Z, direction.Z));
        // Ray distance between successive crossings on one axis, 1 / |component|.
        Vector3 axisStep = new(
            InverseAbs(direction.X),
            InverseAbs(direction.Y),
            InverseAbs(direction.Z));

        // Ends when the next crossing passes maxDistance. The direction is non-zero, so at least
        // one crossing distance grows each step.
        while (true)
        {
            // On a tie the later axis is taken, and the other crossing follows next at the same
            // distance. A ray through an edge therefore visits one side cell before the diagonal.
            int axis = nextBoundary.X < nextBoundary.Y
                ? (nextBoundary.X < nextBoundary.Z ? 0 : 2)
                : (nextBoundary.Y < nextBoundary.Z ? 1 : 2);

            float distance = Component(nextBoundary, axis);
            // A cell entered exactly at maxDistance is still examined.
            if (distance > maxDistance) return false;

            cell = cell.With(axis, cell[axis] + step[axis]);
            nextBoundary = WithComponent(
                nextBoundary, axis, distance + Component(axisStep, axis));

            if (rays.Occupies(cell))
            {
                IReadOnlyList<Aabb> boxes = rays.BoxesOf(cell);
                if (boxes == null)
                {
                    // Points back along the crossed axis: a +X step gives (-1, 0, 0), so
                    // AdjacentBlock is the cell the ray came from.
                    BlockPos normal = BlockPos.Zero.With(axis, -step[axis]);
                    hit = new VoxelRaycastHit(cell, normal, distance);
                    return true;
                }
                // Passing the entry distance as from keeps a part from being reported before the
                // ray reached this cell.
                if (HitsParts(origin, direction, cell, boxes, distance, maxDistance,
                              out float entryDistance, out BlockPos normalBetween))
                {
                    hit = new VoxelRaycastHit(cell, normalBetween, entryDistance);
                    return true;
                }
                // The cell's own shape missed the ray: it keeps walking past.
            }
        }
    }

    /// <summary>
    /// Nearest entry of the ray into any of a cell's box parts, no earlier than
    /// <paramref name="from"/> and no later than <paramref name="maxDistance"/>. The
    /// normal points out of the face of the part the ray entered through, or is zero
    /// when the ray starts inside it.
    /// </summary>
    private static bool HitsParts(Vector3 origin, Vector3 direction, BlockPos cell,
                                   IReadOnlyList<Aabb> parts, float from, float maxDistance,
                                   out float distance, out BlockPos normal)
    {
        distance = float.MaxValue;
        normal = BlockPos.Zero;
        bool hitAny = false;
        // Boxes are cell-local; this shifts them to world space.
        Vector3 toWorld = new(cell.X, cell.Y, cell.Z);
        foreach (Aabb box in parts)
        {
            Vector3 min = box.Min + toWorld, max = box.Max + toWorld;
            float enter = float.MinValue, exit = float.MaxValue;
            int enterAxis = -1;
            bool missed = false;
            for (int axis = 0; axis < 3 && !missed; axis++)
            {
                float o = Component(origin, axis), v = Component(direction, axis);
                float lo = Component(min, axis), hi = Component(max, axis);
                // The ray runs parallel to this axis' slab, so it meets the box only if the origin
                // already lies within that slab.
                if (Math.Abs(v) < 1e-12f)
                {
                    missed = o < lo || o > hi;
                    continue;
                }
                float t1 = (lo - o) / v, t2 = (hi - o) / v;
                // Swapped for a negative component, so t1 is always the near plane.
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > enter)
                {
                    enter = t1;
                    enterAxis = axis;
                }
                exit = Math.Min(exit, t2);
                missed = enter > exit;
            }
            // exit < from means the box lies wholly behind the point where the ray entered the
            // cell.
            if (missed || exit < from || enter > maxDistance) continue;
            // A part entered before `from` counts as entered at `from`.
            float entryDistance = Math.Max(enter, from);
            // The comparison is strict, so among parts entered at the same distance the first
            // listed wins.
            if (entryDistance >= distance) continue;
            hitAny = true;
            distance = entryDistance;
            // The normal opposes the direction on the axis entered last. It is zero when the ray
            // starts inside the part (enter ≤ 0).
            normal = enter <= 0f || enterAxis < 0
                ? BlockPos.Zero
                : BlockPos.Zero.With(enterAxis, Component(direction, enterAxis) > 0f ? -1 : 1);
        }
        return hitAny;
    }

    private static int Sign(float value) => value > 0f ? 1 : value < 0f ? -1 : 0;

    private static float InverseAbs(float value) =>
        value == 0f ? float.PositiveInfinity : 1f / Math.Abs(value);

    private static float DistanceToFirstBoundary(float origin, float direction)
    {
        if (direction > 0f) return ((float)Math.Floor(origin) + 1f - origin) / direction;
        if (direction < 0f) return (origin - (float)Math.Floor(origin)) / -direction;
        return float.PositiveInfinity;
    }

    private static float Component(Vector3 vector, int axis) => axis switch
    {
        1 => vector.Y,
        0 => vector.X,
        _ => vector.Z
    };

    private static Vector3 WithComponent(Vector3 vector, int axis, float value)
    {
        switch (axis)
        {
            case 0: vector.X = value; break;
            case 1: vector.Y = value; break;
            default: vector.Z = value; break;
        }
        return vector;
    }
}
