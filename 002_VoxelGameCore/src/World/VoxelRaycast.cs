/*
 * Finds the first occupied cell a ray meets within a maximum distance by stepping from cell to
 * cell through a voxel grid. Each step crosses whichever axis boundary comes nearest along the
 * ray. A plain occupied cell counts as hit where the ray enters it. A cell with part boxes is hit
 * only where the ray meets one of those boxes, tested with a slab intersection in HitsParts.
 * Distances are measured along the normalized direction, so they are in block units, and the
 * normal is the unit axis of the face entered.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Physics;

namespace VoxelGame.Core.World;

public readonly struct VoxelRaycastHit
{
    public VoxelRaycastHit(BlockPos block, BlockPos normal, float distance)
    {
        Block = block;
        Normal = normal;
        Distance = distance;
    }

    public BlockPos Block { get; }

    /// <summary>Unit axis toward the approached side.</summary>
    public BlockPos Normal { get; }

    public float Distance { get; }

    public BlockPos AdjacentBlock => Block + Normal;
}

public static class VoxelRaycast
{
    public static bool Raycast(
        Vector3 origin,
        Vector3 direction,
        float maxDistance,
        IShapeGrid rays,
        out VoxelRaycastHit hit)
    {
        if (rays == null) throw new ArgumentNullException(nameof(rays));

        hit = default;
        // A zero-length direction cannot be normalized, and a negative limit leaves nothing to
        // search, so both return false with a default hit.
        if (direction.LengthSquared() < 1e-12f || maxDistance < 0) return false;

        direction = Vector3.Normalize(direction);
        var block = VoxelMath.WorldToBlock(origin);
        if (rays.Occupies(block))
        {
            // Inside a plain cell the hit is immediate; inside a cell with parts, the parts
            // are tested before marching on.
            var startParts = rays.BoxesOf(block);
            if (startParts == null)
            {
                // The ray started inside this cell rather than entering through a face, so the hit
                // has no normal and distance 0.
                hit = new VoxelRaycastHit(block, BlockPos.Zero, 0);
                return true;
            }

            if (HitsParts(origin, direction, block, startParts, 0, maxDistance, out float startDistance, out var startNormal))
            {
                hit = new VoxelRaycastHit(block, startNormal, startDistance);
                return true;
            }
        }

        var step = new BlockPos(Sign(direction.X), Sign(direction.Y), Sign(direction.Z));
        // tMax is the distance to the next boundary on each axis, and tDelta is the distance to
        // cross one whole cell. For example, with origin.X = 2.25 and direction.X = 0.5, tMax.X =
        // 0.75 / 0.5 = 1.5 and tDelta.X = 2.
        var tMax = new Vector3(
            DistanceToFirstBoundary(origin.X, direction.X),
            DistanceToFirstBoundary(origin.Y, direction.Y),
            DistanceToFirstBoundary(origin.Z, direction.Z));
        var tDelta = new Vector3(
            InverseAbs(direction.X),
            InverseAbs(direction.Y),
            InverseAbs(direction.Z));

        int axis;
        float distance;
        float partDistance;
        BlockPos partNormal;
        while (true)
        {
            // The nearest boundary is chosen; on a tie the higher axis wins. Axes with a zero
            // component hold infinity and are never picked.
            axis = tMax.X < tMax.Y
                ? (tMax.X < tMax.Z ? 0 : 2)
                : (tMax.Y < tMax.Z ? 1 : 2);
            distance = Component(tMax, axis);
            // This is the distance at which the ray enters the next cell, so a cell entered past
            // the limit cannot be hit.
            if (distance > maxDistance) return false;

            block = block.With(axis, block[axis] + step[axis]);
            tMax = WithComponent(tMax, axis, distance + Component(tDelta, axis));
            // A plain cell is hit where the ray enters it; a cell with parts only where the
            // ray meets one of them.
            if (rays.Occupies(block))
            {
                var parts = rays.BoxesOf(block);
                if (parts == null)
                {
                    // The normal points against the step: stepping +X gives (-1, 0, 0), the face
                    // the ray came in through.
                    var stepNormal = BlockPos.Zero.With(axis, -step[axis]);
                    hit = new VoxelRaycastHit(block, stepNormal, distance);
                    return true;
                }

                // Passing the entry distance as the lower bound ignores box crossings before this
                // cell. When no box is hit, the loop marches on.
                if (HitsParts(origin, direction, block, parts, distance, maxDistance,
                        out partDistance, out partNormal))
                    break;
            }
        }

        // This line is reached only through the break above, so both part outputs hold the hit.
        hit = new VoxelRaycastHit(block, partNormal, partDistance);
        return true;
    }

    /// <summary>
    /// The nearest entry into any of one cell's parts at or after <paramref name="from"/>.
    /// <c>false</c> means the ray left the cell through the gap, and the march moves on.
    /// </summary>
    private static bool HitsParts(
        Vector3 origin,
        Vector3 direction,
        BlockPos cell,
        IReadOnlyList<Aabb> parts,
        float from,
        float maxDistance,
        out float distance,
        out BlockPos normal)
    {
        distance = float.MaxValue;
        normal = BlockPos.Zero;
        var found = false;
        var local = new Vector3(cell.X, cell.Y, cell.Z);
        foreach (var part in parts)
        {
            var lo = part.Min + local;
            var hi = part.Max + local;
            var enter = float.MinValue;
            var exit = float.MaxValue;
            int enterAxis = -1;
            var missed = false;
            for (int axis = 0; axis < 3 && !missed; axis++)
            {
                var start = Component(origin, axis);
                var delta = Component(direction, axis);
                var lower = Component(lo, axis);
                var upper = Component(hi, axis);
                // A ray parallel to this axis either stays inside the slab the whole way or never
                // enters it.
                if (Math.Abs(delta) < 1e-12f)
                {
                    missed = start < lower || start > upper;
                    continue;
                }

                var t0 = (lower - start) / delta;
                var t1 = (upper - start) / delta;
                if (t0 > t1) (t0, t1) = (t1, t0);
                // The box entry is the latest of the slab entries, and the axis where that happens
                // names the face that was hit.
                if (t0 > enter)
                {
                    enter = t0;
                    enterAxis = axis;
                }

                exit = Math.Min(exit, t1);
                missed = enter > exit;
            }

            if (missed || exit < from || enter > maxDistance) continue;

            // If the ray is already inside the box at the lower bound, the crossing is that bound
            // itself.
            float crossing = Math.Max(enter, from);
            if (crossing >= distance) continue;

            found = true;
            distance = crossing;
            // The normal points back against the ray on the entry axis; a ray starting
            // inside the part gets none.
            normal = enter > 0 && enterAxis >= 0
                ? BlockPos.Zero.With(enterAxis, Component(direction, enterAxis) > 0 ? -1 : 1)
                : BlockPos.Zero;
        }

        return found;
    }

    private static int Sign(float value)
    {
        return value > 0 ? 1 : (value < 0 ? -1 : 0);
    }

    private static float InverseAbs(float value)
    {
        // A zero component yields infinity, so that axis is never stepped.
        return value == 0 ? float.PositiveInfinity : 1f / Math.Abs(value);
    }

    private static float DistanceToFirstBoundary(float origin, float direction)
    {
        // For origin 2.25, a positive direction of 0.5 gives 0.75 / 0.5 = 1.5, and a direction of
        // -0.5 gives 0.25 / 0.5 = 0.5.
        if (direction > 0) return ((float)Math.Floor(origin) + 1 - origin) / direction;
        if (direction < 0) return (origin - (float)Math.Floor(origin)) / -direction;
        return float.PositiveInfinity;
    }

    private static float Component(Vector3 vector, int axis)
    {
        switch (axis)
        {
            case 0: return vector.X;
            case 1: return vector.Y;
            // Any axis other than 0 or 1 reads Z.
            default: return vector.Z;
        }
    }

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
