/*
 * Builds a still model of a three-shelf drying rack and exposes it as Model. Parts lays out the
 * frame, an in-side basket and an out-side box, then adds roof boards and shelves in loops.
 * PartModel is built with only a name and the part list, so no part moves.
 */
using System.Collections.Generic;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks;

public static class DryingRackModel
{
    /// <summary>
    /// This array is public, and Parts uses it for the shelf heights. Model is initialised after it
    /// because C# runs static initialisers in the order they appear in the text, so Model must stay
    /// below this field or Parts will read null.
    /// </summary>
    public static readonly int[] Shelves = { 14, 30, 46 };

    private static List<ModelPart> Parts()
    {
        List<ModelPart> parts = new()
        {
            P("post front west", 12, 0, 8, 17, 58, 13, PartMaterial.Oak),
            P("post front east", 47, 0, 8, 52, 58, 13, PartMaterial.Oak),
            P("post back west", 12, 0, 51, 17, 58, 56, PartMaterial.Oak),
            P("post back east", 47, 0, 51, 52, 58, 56, PartMaterial.Oak),
            P("bearer front", 10, 56, 6, 54, 59, 13, PartMaterial.OakDark),
            P("bearer back", 10, 56, 51, 54, 59, 58, PartMaterial.OakDark),
            P("basket", 2, 22, 22, 12, 40, 42, PartMaterial.Wicker),
            P("basket leaves", 3, 38, 23, 11, 42, 41, PartMaterial.FreshLeaves),
            P("in ring top", 0, 40, 20, 4, 44, 44, PartMaterial.Iron),
            P("in ring bottom", 0, 20, 20, 4, 24, 44, PartMaterial.Iron),
            P("in ring south", 0, 24, 20, 4, 40, 24, PartMaterial.Iron),
            P("in ring north", 0, 24, 40, 4, 40, 44, PartMaterial.Iron),
            P("box floor", 52, 18, 22, 62, 20, 42, PartMaterial.Oak),
            P("box front", 52, 20, 20, 62, 32, 22, PartMaterial.Oak),
            P("box back", 52, 20, 42, 62, 32, 44, PartMaterial.Oak),
            P("box litter", 52, 20, 22, 62, 30, 42, PartMaterial.DryLitter),
            P("box leg", 55, 0, 30, 59, 18, 34, PartMaterial.Oak),
            P("out ring top", 60, 40, 20, 64, 44, 44, PartMaterial.Iron),
            P("out ring bottom", 60, 20, 20, 64, 24, 44, PartMaterial.Iron),
            P("out ring south", 60, 24, 20, 64, 40, 24, PartMaterial.Iron),
            P("out ring north", 60, 24, 40, 64, 40, 44, PartMaterial.Iron)
        };
        // Boards start at 10 and repeat every 9 while x is below 54, giving x = 10, 19, 28, 37 and
        // 46. Each board is 7 wide, so the last one ends at 53.
        for (int x = 10; x < 54; x += 9)
        {
            parts.Add(P("roof board " + x, x, 59, 4, x + 7, 62, 60, PartMaterial.OakDark));
        }

        // The crop is chosen by shelf index, so this array needs at least as many entries as
        // Shelves. Shelf 0 at height 14 gets DryLitter, and shelf 2 at height 46 gets FreshLeaves.
        PartMaterial[] crops = { PartMaterial.DryLitter, PartMaterial.WiltingLeaves, PartMaterial.FreshLeaves };
        for (int i = 0; i < Shelves.Length; i++)
        {
            int level = Shelves[i];
            parts.Add(P("shelf " + i + " rail front", 12, level - 3, 13, 52, level, 16, PartMaterial.OakDark));
            parts.Add(P("shelf " + i + " rail back", 12, level - 3, 48, 52, level, 51, PartMaterial.OakDark));
            // Slats start at 17 and repeat every 6 while x is below 47, giving 5 slats, with the
            // last one spanning 41 to 45. Each slat sits 1 unit above the rails' bottom edge,
            // which is at level minus 3.
            for (int x = 17; x < 47; x += 6)
            {
                parts.Add(P("shelf " + i + " slat " + x, x, level - 2, 16, x + 4, level, 48, PartMaterial.Oak));
            }

            // The crop box starts at the shelf level, where the rails and slats end, and rises 4
            // units.
            parts.Add(P("shelf " + i + " crop", 18, level, 18, 46, level + 4, 46, crops[i]));
        }

        return parts;
    }

    private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1, PartMaterial material)
    {
        return new ModelPart(name, new UnityEngine.Vector3(x0, y0, z0), new UnityEngine.Vector3(x1, y1, z1), material);
    }

    public static readonly PartModel Model = new("DryingRack", Parts());
}
