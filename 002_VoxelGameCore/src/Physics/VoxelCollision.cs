using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Physics;

/// <summary>
/// Swept AABB resolution against a voxel grid. One axis at a time, with each axis
/// clamped to the nearest blocking face — that turns "can this body fit here" into a
/// 1D interval question, which has no degenerate vertex-clipping cases.
/// </summary>
public static class VoxelCollision
{
    /// <summary>
    /// Faces closer together than this are treated as touching rather than
    /// overlapping, so float noise does not flag a body resting exactly on a block
    /// top as inside it.
    /// </summary>
    private const float Epsilon = 0.001f;

    /// <summary>
    /// Moves <paramref name="box"/> by <paramref name="motion"/> one axis at a time and
    /// stops each axis at the first block it reaches. Returns the displacement actually
    /// applied and updates <paramref name="box"/> in place.
    /// </summary>
    public static Vector3 Move(ref Aabb box, Vector3 motion, IShapeGrid grid, out CollisionAxes blockedAxes)
    {
        if (grid is null)
        {
            throw new ArgumentNullException(nameof(grid));
        }

        blockedAxes = CollisionAxes.None;

        Vector3 movement = Vector3.Zero;

        // Vertical first, then X, then Z.
        float axisMove = ClampAxis(box, axis: 1, motion.Y, grid);
        // The box moves after each axis, so X and Z are tested from the pose the vertical move
        // left.
        box = box.Translate(new Vector3(0f, axisMove, 0f));
        // Exact comparison: any clamp, however small, flags the axis.
        if (axisMove != motion.Y)
        {
            blockedAxes |= CollisionAxes.Y;
        }

        movement.Y = axisMove;

        axisMove = ClampAxis(box, axis: 0, motion.X, grid);
        box = box.Translate(new Vector3(axisMove, 0f, 0f));
        if (axisMove != motion.X)
        {
            blockedAxes |= CollisionAxes.X;
        }

        movement.X = axisMove;

        axisMove = ClampAxis(box, axis: 2, motion.Z, grid);
        box = box.Translate(new Vector3(0f, 0f, axisMove));
        if (axisMove != motion.Z)
        {
            blockedAxes |= CollisionAxes.Z;
        }

        movement.Z = axisMove;

        return movement;
    }

    /// <summary>True if <paramref name="box"/> is embedded in any block.</summary>
    public static bool Overlaps(Aabb box, IShapeGrid grid)
    {
        if (grid is null)
        {
            throw new ArgumentNullException(nameof(grid));
        }

        // Box Y from 1.0 to 2.0 gives the cell range 1..1 (floor 1.001 and floor 1.999). A block
        // at Y 0 under the feet is not scanned, so resting on it is not an overlap.
        int minX = FloorInner(box.Min.X);
        int maxX = FloorInnerMax(box.Max.X);
        int minY = FloorInner(box.Min.Y);
        int maxY = FloorInnerMax(box.Max.Y);
        int minZ = FloorInner(box.Min.Z);
        int maxZ = FloorInnerMax(box.Max.Z);

        for (int x = minX; x <= maxX; x++)
        {
            for (int y = minY; y <= maxY; y++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    BlockPos cell = new(x, y, z);
                    if (!grid.Occupies(cell))
                    {
                        continue;
                    }

                    IReadOnlyList<Aabb>? parts = grid.BoxesOf(cell);
                    // A null list means a full cube. The cell range already excludes cells that
                    // only touch, so occupancy alone means overlap.
                    if (parts is null)
                    {
                        return true;
                    }

                    Vector3 offset = new(x, y, z);
                    foreach (Aabb part in parts)
                    {
                        // Parts are cell-local and are moved to world space by the cell's
                        // coordinates.
                        if (part.Translate(offset).Intersects(box, Epsilon))
                        {
                            return true;
                        }
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// How far <paramref name="box"/> can travel along <paramref name="axis"/> before
    /// striking a block. <paramref name="distance"/> shares the sign of the movement,
    /// and the result never overshoots past that same magnitude.
    ///
    /// Scans every whole 1 m layer the moving face crosses and keeps the nearest
    /// blocking face, starting with the layer the face already touches.
    /// </summary>
    private static float ClampAxis(Aabb box, int axis, float distance, IShapeGrid grid)
    {
        if (distance == 0f)
        {
            return 0f;
        }

        // Axes are numbered 0 = X, 1 = Y, 2 = Z. The other two axes select which
        // columns of cells are in play.
        int axisA = axis == 0 ? 1 : 0;
        int axisB = axis == 2 ? 1 : 2;

        int minA = FloorInner(Get(box.Min, axisA));
        int maxA = FloorInnerMax(Get(box.Max, axisA));
        int minB = FloorInner(Get(box.Min, axisB));
        int maxB = FloorInnerMax(Get(box.Max, axisB));

        float allowed = distance;

        if (distance > 0f)
        {
            // Moving toward +axis: walk the layers between the current face and the
            // face at its destination. The first layer starts just below the face, so
            // a face lying exactly on a layer boundary is handled.
            float face = Get(box.Max, axis);
            // Example: face 2.3 and distance 1.5 scan layers 2 and 3. A full block at 2 is skipped
            // because the face is already past its min. A block at 3 limits the move to 0.7.
            int first = (int)MathF.Floor(face - Epsilon);
            int last = (int)MathF.Floor(face + distance);

            for (int layer = first; layer <= last; layer++)
            {
                // Later layers only lie farther out, so once a layer starts beyond the current
                // limit none can tighten it.
                if (layer - face > allowed)
                {
                    break; // no closer than one already in hand
                }

                for (int a = minA; a <= maxA; a++)
                {
                    for (int b = minB; b <= maxB; b++)
                    {
                        BlockPos cell = Compose(axis, layer, axisA, a, axisB, b);
                        if (!grid.Occupies(cell))
                        {
                            continue;
                        }

                        IReadOnlyList<Aabb>? parts = grid.BoxesOf(cell);
                        if (parts is null)
                        {
                            // Full block: its min face sits on the layer boundary.
                            if (layer >= face - Epsilon)
                            {
                                // Max with 0 keeps the result non-negative, so a face within
                                // Epsilon past the boundary stops the box and never pulls it back.
                                allowed = MathF.Min(allowed, MathF.Max(0f, layer - face));
                            }

                            continue;
                        }

                        // Partial cell: each part is its own wall.
                        Vector3 cellOffset = new(cell.X, cell.Y, cell.Z);
                        foreach (Aabb part in parts)
                        {
                            Aabb placed = part.Translate(cellOffset);
                            float near = Get(placed.Min, axis);
                            // A part whose near face is behind the moving face is ignored. The
                            // cross test is needed because a part may cover only some of its cell.
                            if (near < face - Epsilon || !CrossOverlaps(placed, box, axisA, axisB))
                            {
                                continue;
                            }

                            allowed = MathF.Min(allowed, MathF.Max(0f, near - face));
                        }
                    }
                }
            }
        }
        else
        {
            // Moving toward -axis: the face trails the min edge instead.
            float face = Get(box.Min, axis);
            // Example: face 2.0 moving -0.1 scans layers 2 and 1. The block at 1 has its top at 2,
            // so allowed becomes 0 and Y is reported blocked.
            int first = (int)MathF.Floor(face + Epsilon);
            int last = (int)MathF.Floor(face + distance);

            for (int layer = first; layer >= last; layer--)
            {
                // This layer's top already lies short of the current limit, and lower layers lie
                // farther still.
                if ((layer + 1) - face < allowed)
                {
                    break;
                }

                for (int a = minA; a <= maxA; a++)
                {
                    for (int b = minB; b <= maxB; b++)
                    {
                        BlockPos cell = Compose(axis, layer, axisA, a, axisB, b);
                        if (!grid.Occupies(cell))
                        {
                            continue;
                        }

                        IReadOnlyList<Aabb>? parts = grid.BoxesOf(cell);
                        if (parts is null)
                        {
                            // Full block: its max face sits at layer + 1.
                            if (layer + 1 <= face + Epsilon)
                            {
                                // Min with 0 mirrors the positive case: the box is never pushed
                                // forward.
                                allowed = MathF.Max(allowed, MathF.Min(0f, (layer + 1) - face));
                            }

                            continue;
                        }

                        Vector3 cellOffset = new(cell.X, cell.Y, cell.Z);
                        foreach (Aabb part in parts)
                        {
                            Aabb placed = part.Translate(cellOffset);
                            float near = Get(placed.Max, axis);
                            if (near > face + Epsilon || !CrossOverlaps(placed, box, axisA, axisB))
                            {
                                continue;
                            }

                            allowed = MathF.Max(allowed, MathF.Min(0f, near - face));
                        }
                    }
                }
            }
        }

        // The result lies between 0 and distance, with the same sign as distance.
        return allowed;
    }

    /// <summary>True when <paramref name="part"/> overlaps <paramref name="box"/> on both cross axes.</summary>
    private static bool CrossOverlaps(Aabb part, Aabb box, int axisA, int axisB)
    {
        // The Epsilon margins mean a part that only touches the box on a cross axis does not block
        // it.
        return Get(part.Max, axisA) > Get(box.Min, axisA) + Epsilon
            && Get(part.Min, axisA) < Get(box.Max, axisA) - Epsilon
            && Get(part.Max, axisB) > Get(box.Min, axisB) + Epsilon
            && Get(part.Min, axisB) < Get(box.Max, axisB) - Epsilon;
    }

    private static BlockPos Compose(int axis, int layer, int axisA, int a, int axisB, int b)
    {
        // Example: axis 1, layer 4, with a on X = 2 and b on Z = 7, gives (2, 4, 7).
        int x = axis == 0 ? layer : (axisA == 0 ? a : b);
        int y = axis == 1 ? layer : (axisA == 1 ? a : b);
        int z = axis == 2 ? layer : (axisA == 2 ? a : b);
        return new BlockPos(x, y, z);
    }

    /// <summary>
    /// Any axis value other than 0 or 1 reads Z.
    /// </summary>
    private static float Get(Vector3 vector, int axis) => axis switch
    {
        0 => vector.X,
        1 => vector.Y,
        _ => vector.Z,
    };

    // Conservative [min, max] cell ranges for the interior-overlap tests. A block that
    // only shares a face with the box is not flagged.
    private static int FloorInner(float min) => (int)MathF.Floor(min + Epsilon);
    /// <summary>
    /// A box Max.X of 3.0 ends the range at cell 2, leaving out the cell it only touches.
    /// </summary>
    private static int FloorInnerMax(float max) => (int)MathF.Floor(max - Epsilon);
}
