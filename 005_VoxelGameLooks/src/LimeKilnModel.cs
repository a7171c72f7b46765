/*
 * Describes a lime kiln as named boxes on a 128 by 128 footprint rising to y 256: a limestone base
 * with a front arch, six stepped shaft tiers, a top deck and a railing. Parts() starts from a
 * fixed list and appends the tiers, a band and the railing that it computes, while P() wraps each
 * box with an optional group id. Model is built once and gives the single Fire group a glow that
 * runs on Lit activity.
 */
namespace VoxelGame.Looks {
    using System.Collections.Generic;

    public static class LimeKilnModel {
        /// <summary>
        /// Tagged on the draw hole, the poke hole and the eye; all other parts keep the default -1.
        /// </summary>
        private const int Fire = 0;

        private static List<ModelPart> Parts() {
            List<ModelPart> parts = new()
            {
                P("plinth",          2,  0,  2,  126,  4, 126, PartMaterial.Granite),
                P("base back",       4,  4, 34,  124, 72, 124, PartMaterial.Limestone),
                P("base front west", 4,  4,  4,   10, 72,  34, PartMaterial.Limestone),
                P("base front east",54,  4,  4,  124, 72,  34, PartMaterial.Limestone),
                P("base over arch", 10, 64,  4,   54, 72,  34, PartMaterial.Limestone),
                P("arch lintel",    8, 60,  2,  56,  64,   6,  PartMaterial.Iron),
                P("band base",      3, 68,  3,  125, 72, 125, PartMaterial.Iron),
                P("arch floor",    10,  4,  4,   54,  6,  34, PartMaterial.Granite),
                P("draw hole",     24,  8, 33,   40, 22,  34, PartMaterial.Glow, Fire),
                P("grate",         20, 22, 30,   44, 24,  34, PartMaterial.Iron),
                P("cement heap low", 14, 6,  6,   50, 14,  30, PartMaterial.Cement),
                P("cement heap high",20,14, 10,   44, 22,  28, PartMaterial.Cement),

                P("out ring top",   20, 40,  0,   44, 44,   4, PartMaterial.Iron),
                P("out ring bottom",20, 20,  0,   44, 24,   4, PartMaterial.Iron),
                P("out ring west",  20, 24,  0,   24, 40,   4, PartMaterial.Iron),
                P("out ring east",  40, 24,  0,   44, 40,   4, PartMaterial.Iron),

                P("poke hole",      84, 30, 3.5f,  96, 40,  4, PartMaterial.Glow, Fire),
                P("crown south",    40, 244, 40,   88, 250, 46, PartMaterial.Brick),
                P("crown north",    40, 244, 82,   88, 250, 88, PartMaterial.Brick),
                P("crown west",     40, 244, 46,   46, 250, 82, PartMaterial.Brick),
                P("crown east",     82, 244, 46,   88, 250, 82, PartMaterial.Brick),
                P("eye",            46, 245, 46,   82, 247, 82, PartMaterial.Glow, Fire),
                P("hopper south",   20, 244, 20,   48, 252, 24, PartMaterial.Iron),
                P("hopper west",    20, 244, 24,   24, 252, 48, PartMaterial.Iron),
                P("hopper north",   24, 244, 44,   44, 252, 48, PartMaterial.Iron),
                P("hopper east",    44, 244, 20,   48, 252, 44, PartMaterial.Iron),
                P("charge limestone",24, 244, 24,  44, 251, 36, PartMaterial.Limestone),
                P("charge clay",    24, 244, 36,   34, 251, 44, PartMaterial.Clay),
                P("charge coal",    34, 244, 36,   44, 251, 44, PartMaterial.Coal),
                P("chute",          44, 246, 44,   58, 248, 58, PartMaterial.Iron),

                P("in ring south",  20, 252, 20,   44, 256, 24, PartMaterial.Iron),
                P("in ring north",  20, 252, 40,   44, 256, 44, PartMaterial.Iron),
                P("in ring west",   20, 252, 24,   24, 256, 40, PartMaterial.Iron),
                P("in ring east",   40, 252, 24,   44, 256, 40, PartMaterial.Iron),
            };
            // Each tier is 32 tall from y 72 and is inset 3 more on every side than the one below
            // it.
            for (int n = 0; n < 6; n++)
            {
                // The last tier is cut short so it meets the deck at 244: n 5 gives y 232 and t
                // 244 rather than 264.
                int y = 72 + n * 32, t = n == 5 ? 244 : y + 32;
                // Insets run 7 to 22, so n 0 covers x and z 7..121 and n 5 covers 22..106, always
                // centred on 64.
                int i = new[] { 7, 10, 13, 16, 19, 22 }[n];
                parts.Add(P($"shaft {n}", i, y, i, 128 - i, t, 128 - i, PartMaterial.Limestone));
            }
            // Sits at y 158..161 within tier 2 (y 136..168, inset 13), reaching one unit past that
            // tier on each side at 12..116.
            parts.Add(P("band mid", 12, 158, 12,   116, 161, 116, PartMaterial.Iron));

            // Posts are 4 by 4 and rise from the deck at 244 to 256; the coordinates go into each
            // name, so the four names differ.
            foreach ((int x, int z) in new[] { (100, 26), (100, 100), (26, 100), (100, 63) })
                parts.Add(P($"rail post {x} {z}", x, 244,    z,   x + 4, 256,    z + 4, PartMaterial.Oak));
            // Runs along z 26..104 at x 100..104, passing over all three posts at x 100.
            parts.Add(P("rail east",       100, 252, 26,    104, 255,    104, PartMaterial.Oak));
            // Runs along x 26..100 at z 100..104, from the post at (26,100) to where it meets the
            // east rail.
            parts.Add(P("rail north",       26, 252, 100,   100, 255,    104, PartMaterial.Oak));

            return parts;
        }

        /// <summary>
        /// Group defaults to -1, so a part passed without one joins no group.
        /// </summary>
        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
            => new(name, new UnityEngine.Vector3(x0, y0, z0),
                new UnityEngine.Vector3(x1, y1, z1), material, group);

        /// <summary>
        /// The draw hole, poke hole and eye glow only on Lit activity.
        /// </summary>
        public static readonly PartModel Model = new(
            "LimeKiln",
            Parts(),
            groups: new[]
            {
                new MovingGroup(Fire, PartMotion.Glow, UnityEngine.Vector3.zero, UnityEngine.Vector3.up, 0f, 0f,
                    VoxelGame.Core.Simulation.MachineActivity.Lit),
            });
    }
}
