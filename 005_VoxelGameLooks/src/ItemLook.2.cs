namespace VoxelGame.Looks;

using System;
using VoxelGame.Core.Items;
using UnityEngine;

/// <summary>
/// The handmade model of one carryable thing: what it is made of, where it sits,
/// and how it is held. An empty slot has no look.
/// </summary>
public sealed class ItemLook
{
    /// <summary>
    /// Private, so every look is made through Voxels, which checks the shape and resolution before
    /// this checks the item.
    /// </summary>
    private ItemLook(
        ItemId item,
        Func<Vector3, ToolModels.Paint> shape,
        Vector3 shapeMin,
        Vector3 shapeMax,
        int resolution,
        Vector3 grip,
        ItemHold hold,
        Color32 swatchColor,
        ToolModels.StreakAxis streaks)
    {
        // This check runs after the ones in Voxels, so a null shape given with ItemId.None is
        // reported as the shape's fault.
        if (item == ItemId.None)
        {
            throw new System.ArgumentException("An empty slot has no look.", nameof(item));
        }

        Item = item;
        Shape = shape;
        ShapeMin = shapeMin;
        ShapeMax = shapeMax;
        Resolution = resolution;
        Grip = grip;
        Hold = hold;
        // Color32 becomes Color here, with each byte channel divided by 255, so 255 becomes 1.
        SwatchColor = swatchColor;
        Streaks = streaks;
    }

    /// <summary>
    /// A look that is made of small cubes.
    ///
    /// <c>min</c> and <c>max</c> are the corners of the box the shape fills, in blocks.
    /// </summary>
    public static ItemLook Voxels(
        ItemId item,
        Func<Vector3, ToolModels.Paint> shape,
        Vector3 min,
        Vector3 max,
        Vector3 grip,
        ItemHold hold,
        Color32 swatchColor,
        int resolution = 64,
        ToolModels.StreakAxis streaks = ToolModels.StreakAxis.X)
    {
        if (shape == null)
        {
            throw new System.ArgumentNullException(nameof(shape));
        }

        // With the default of 64, a coal lump 0.38 blocks wide spans about 24 voxels.
        if (resolution < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(resolution), resolution, "At least one voxel a block.");
        }

        return new ItemLook(item, shape, min, max, resolution, grip, hold, swatchColor, streaks);
    }

    /// <summary>The axis the grain runs along.</summary>
    public ToolModels.StreakAxis Streaks { get; }

    /// <summary>The item a look belongs to.</summary>
    public ItemId Item { get; }

    /// <summary>
    /// What the model is made of, point by point.
    /// </summary>
    public Func<Vector3, ToolModels.Paint> Shape { get; }

    /// <summary>
    /// One corner of the box the shape fills, in blocks.
    /// </summary>
    public Vector3 ShapeMin { get; }

    /// <summary>The other corner of the box the shape fills, in blocks.</summary>
    public Vector3 ShapeMax { get; }

    /// <summary>Voxels a block.</summary>
    public int Resolution { get; }

    /// <summary>
    /// Where it is held, in the hand's own space.
    /// </summary>
    public Vector3 Grip { get; }

    /// <summary>How it is held.</summary>
    public ItemHold Hold { get; }

    /// <summary>A flat colour that stands for the item.</summary>
    public Color SwatchColor { get; }

    /// <summary>
    /// How much bigger the model is drawn than its own size.
    ///
    /// A tool is drawn at its own size. Anything else is scaled up so that its
    /// longest edge reads as at least one block, and is never shrunk.
    /// </summary>
    public float DisplayScale
    {
        get
        {
            // A tool returns before its box is measured, so its box never affects the scale.
            if (this.Hold == ItemHold.Tool)
            {
                return 1f;
            }

            var size = this.ShapeMax - this.ShapeMin;
            var largest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
            // Coal is 0.38 by 0.24 by 0.34, so largest is 0.38 and the scale is about 2.63. The
            // barrel's largest edge is 0.74, giving about 1.35. The log is 1.52 long, so it gets
            // max(1, 0.66) = 1. When no edge is positive, dividing would fail or give a negative
            // scale, so the scale stays at 1.
            return largest > 0
                ? Mathf.Max(1f, 1f / largest)
                : 1f;
        }
    }

    /// <summary>
    /// What the model is made of at a point.
    /// </summary>
    public ToolModels.Paint PaintAt(Vector3 point)
        => this.Shape(point);
}
