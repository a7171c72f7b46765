namespace VoxelGame.Looks;

using System;
using UnityEngine;

/// <summary>
/// Builds the mesh of an item's handmade model from its look.
/// </summary>
public static class ItemModelBuilder
{
    /// <summary>The model's own mesh, for an item that has a look of its own.</summary>
    public static Mesh Build(ItemLook look)
    {
        if (look == null)
        {
            throw new ArgumentNullException(nameof(look));
        }

        // Only the shape, box, resolution and grain reach the mesh. Grip, hold, swatch colour and
        // display scale are left to the caller.
        return ToolModels.Build(
            $"Item Model {look.Item}",
            look.Shape,
            look.ShapeMin,
            look.ShapeMax,
            look.Resolution,
            look.Streaks);
    }
}
