using System;
using UnityEngine;
using VoxelGame.Core.Items;

namespace VoxelGame.Looks
{
    /// <summary>
    /// How a carried item looks: the shape it is carved from, how many voxels to a block, where it sits in
    /// a hand and how it is held.
    /// </summary>
    public sealed class ItemLook
    {
        /// <summary>A look carved from a shape, voxel by voxel.</summary>
        public static ItemLook Voxels(ItemId item, Func<Vector3, ToolModels.Paint> shape,
            Vector3 min, Vector3 max, Vector3 grip, ItemHold hold,
            Color32 swatchColor, int resolution = 64,
            ToolModels.StreakAxis streaks = ToolModels.StreakAxis.X)
        {
            if (shape == null) throw new ArgumentNullException(nameof(shape));
            // Resolution splits a block into voxels, so it must be at least one.
            if (resolution < 1) throw new ArgumentOutOfRangeException(nameof(resolution), resolution,
                "At least one voxel a block.");

            // The constructor also rejects ItemId.None.
            return new ItemLook(item, shape, min, max, resolution, grip, hold, swatchColor, streaks);
        }

        private ItemLook(ItemId item, Func<Vector3, ToolModels.Paint> shape,
            Vector3 shapeMin, Vector3 shapeMax, int resolution, Vector3 grip, ItemHold hold, Color32 swatchColor,
            ToolModels.StreakAxis streaks)
        {
            // Checked here so that every look, from any factory, names a real item.
            if (item == ItemId.None) throw new ArgumentException("An empty slot has no look.", nameof(item));

            Item = item;
            Shape = shape;
            ShapeMin = shapeMin;
            ShapeMax = shapeMax;
            Resolution = resolution;
            Grip = grip;
            Hold = hold;
            // Stored as a Color, each channel divided by 255: 255 becomes 1 and 128 about 0.502.
            SwatchColor = swatchColor;
            Streaks = streaks;
        }

        /// <summary>Which way the strokes run, for shapes like a sword whose features lie along one axis.</summary>
        public ToolModels.StreakAxis Streaks { get; }

        /// <summary>What is carried.</summary>
        public ItemId Item { get; }

        /// <summary>The shape the point is tested against.</summary>
        public Func<Vector3, ToolModels.Paint> Shape { get; }

        /// <summary>The shape's near corner.</summary>
        public Vector3 ShapeMin { get; }

        /// <summary>The shape's far corner.</summary>
        public Vector3 ShapeMax { get; }

        /// <summary>The shape's resolution: voxels to a block.</summary>
        public int Resolution { get; }

        /// <summary>Where the hand holds it.</summary>
        public Vector3 Grip { get; }

        /// <summary>How the hand holds it.</summary>
        public ItemHold Hold { get; }

        /// <summary>The flat colour that stands for the item.</summary>
        public Color SwatchColor { get; }

        /// <summary>
        /// How much the item is scaled when held: a tool keeps its size, anything else grows until its
        /// largest side is a block, but never shrinks.
        /// </summary>
        public float DisplayScale
        {
            get
            {
                // A tool is drawn at its own size.
                if (Hold == ItemHold.Tool) return 1f;

                var dimension = ShapeMax - ShapeMin;
                var largest = Mathf.Max(dimension.x, Mathf.Max(dimension.y, dimension.z));
                // A largest side of 0.25 gives 4, and a side of 2 gives 1 rather than 0.5. An
                // empty or inverted box, with no positive side, gives 1 instead of dividing by
                // zero or flipping.
                return largest <= 0f ? 1f : Mathf.Max(1f, 1f / largest);
            }
        }

        /// <summary>What is at a point, for drawing.</summary>
        public ToolModels.Paint PaintAt(Vector3 point) => Shape(point);
    }
}
