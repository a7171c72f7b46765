/*
 * Builds a fixed furnace model and exposes it as Model. The model is a list of named boxes, each
 * given by two corner points and a material. Parts fills the list in order, and P turns each set
 * of corners into a ModelPart. Only the fire part joins a moving group, and that group follows
 * MachineActivity.Lit.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks;

public static class CementationFurnaceModel
{
    /// <summary>
    /// Group index of the fire part. The MovingGroup in Model writes this index as the literal 0,
    /// so the two values must stay equal.
    /// </summary>
    private const int Fire = 0;

    private static List<ModelPart> Parts()
    {
        List<ModelPart> parts = new List<ModelPart>();
        parts.Add(P("plinth", 2, 0, 2, 126, 4, 126, PartMaterial.Granite));
        parts.Add(P("base back", 4, 4, 28, 124, 72, 124, PartMaterial.BrickLightSoot));
        parts.Add(P("base front west", 4, 4, 4, 14, 72, 28, PartMaterial.BrickLightSoot));
        parts.Add(P("base front east", 50, 4, 4, 124, 72, 28, PartMaterial.BrickLightSoot));
        parts.Add(P("base over door", 14, 54, 4, 50, 72, 28, PartMaterial.BrickLightSoot));
        // The brick faces end at z 4, so the lintel at z 2 stands out 2 units in front of them.
        parts.Add(P("door lintel", 12, 52, 2, 52, 56, 6, PartMaterial.Iron));
        parts.Add(P("band base", 3, 66, 3, 125, 70, 125, PartMaterial.Iron));
        parts.Add(P("recess floor", 14, 4, 4, 50, 8, 28, PartMaterial.Firebrick));
        parts.Add(P("chest end", 16, 8, 24, 48, 48, 28, PartMaterial.Sandstone));
        parts.Add(P("chest charcoal", 18, 20, 22, 46, 26, 24, PartMaterial.Coal));
        parts.Add(P("bars", 20, 26, 12, 44, 30, 24, PartMaterial.Bar));
        parts.Add(P("bars upper", 22, 32, 16, 42, 35, 24, PartMaterial.Bar));
        parts.Add(P("ledge charcoal", 16, 8, 6, 30, 16, 20, PartMaterial.Coal));
        // These four boxes frame the square from 20 to 44 on x and y with sides 4 thick, which
        // leaves an opening from 24 to 40.
        parts.Add(P("door ring top", 20, 40, 0, 44, 44, 4, PartMaterial.Iron));
        parts.Add(P("door ring bottom", 20, 20, 0, 44, 24, 4, PartMaterial.Iron));
        parts.Add(P("door ring west", 20, 24, 0, 24, 40, 4, PartMaterial.Iron));
        parts.Add(P("door ring east", 40, 24, 0, 44, 40, 4, PartMaterial.Iron));
        parts.Add(P("fire frame", 76, 8, 3, 112, 32, 4, PartMaterial.Iron));
        // A thin face at z 2.5 to 3 sits just in front of the iron frame (z 3 to 4), so it shows
        // from the front.
        parts.Add(P("fire", 80, 10, 2.5f, 108, 28, 3, PartMaterial.Glow, Fire));
        // Each entry is the inset of one cone course from both the x and z sides. Course i runs
        // from height 72 + 16i to 16 units higher. For example, i = 0 gives a box from 8 to 120 at
        // heights 72 to 88, and i = 6 gives 44 to 84 at heights 168 to 184, which is where the
        // chimney starts.
        int[] bands = new int[] { 8, 14, 20, 26, 32, 38, 44 };
        for (int i = 0; i < bands.Length; i++)
        {
            int level = 72 + 16 * i;
            int x = bands[i];
            parts.Add(P("cone " + i, x, level, x, 128 - x, level + 16, 128 - x, PartMaterial.BrickLightSoot));
        }
        // Cone course 2 spans 20 to 108 at heights 104 to 120, so this band stands 1 unit out from
        // it on every side.
        parts.Add(P("band cone", 19, 106, 19, 109, 109, 109, PartMaterial.Iron));
        parts.Add(P("chimney", 50, 184, 50, 78, 190, 78, PartMaterial.BrickLightSoot));
        parts.Add(P("chimney cap", 48, 190, 48, 80, 192, 80, PartMaterial.BrickLightSoot));
        return parts;
    }

    /// <summary>
    /// With the default group of -1, a part stays outside the moving group declared in Model.
    /// </summary>
    private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1, PartMaterial material, int group = -1)
    {
        return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);
    }

    /// <summary>
    /// Parts runs once, when the static field is initialised, so the part list is built a single
    /// time for the class.
    /// </summary>
    public static readonly PartModel Model = new PartModel("CementationFurnace", Parts(),
        new[] { new MovingGroup(0, PartMotion.Glow, Vector3.zero, Vector3.up, 0.0f, 0.0f, MachineActivity.Lit) });
}
