/*
 * Describes a kiln as named boxes within x 0..64, y 0..128 and z 0..64: a lower brick block, an
 * upper block with a bricked-up opening in its back, a shoulder and chimney, and a stoking shelf
 * and a drawing shelf on the west and east sides. Parts() builds the list, P() wraps each box and
 * can tag it with a group id, and Model ties the one Fire group to a glow that runs on Lit
 * activity. Model is built once, during static initialization of the class.
 */
namespace VoxelGame.Looks {
    using System.Collections.Generic;

    public static class KilnModel {
        /// <summary>
        /// Id shared by the grate, the two peep holes and the single MovingGroup; parts passed
        /// without it keep the default -1.
        /// </summary>
        private const int Fire = 0;

        /// <summary>
        /// Returns a new list each call. The peep holes lie at z 5.5..6, half a unit in front of
        /// the front wall face at z 6, so they show on its surface; the grate, at x 19..20,
        /// likewise sits just west of the core face at x 20. The back opening spans x 20..44, y
        /// 72..108 between the under and over wicket pieces, with the set bricks at z 44..46
        /// recessed inside it and a third ring at z 60..64 framing an x 24..40, y 88..104 hole.
        /// </summary>
        private static List<ModelPart> Parts() => new()
        {
            P("plinth",           2,  0,  2,   62,  4, 62,  PartMaterial.Granite),
            P("lower front",      6,  4,  6,   58, 48, 20,  PartMaterial.BrickLightSoot),
            P("lower back",       6,  4, 44,   58, 48, 58,  PartMaterial.BrickLightSoot),
            P("lower core",      20,  4, 20,   44, 48, 44,  PartMaterial.BrickLightSoot),
            P("lintel west",      6, 40, 20,   20, 48, 44,  PartMaterial.BrickLightSoot),
            P("lintel east",     44, 40, 20,   58, 48, 44,  PartMaterial.BrickLightSoot),
            P("band low",         5, 46,  5,   59, 48, 59,  PartMaterial.Iron),
            P("stoke sill",       0,  4, 18,   20,  8, 46,  PartMaterial.Granite),
            P("stoke coal",       6,  8, 22,   18, 14, 42,  PartMaterial.Coal),
            P("grate",           19, 10, 22,   20, 34, 42,  PartMaterial.Glow, Fire),

            P("in ring west top",    0, 40, 20,  4, 44, 44, PartMaterial.Iron),
            P("in ring west bottom", 0, 20, 20,  4, 24, 44, PartMaterial.Iron),
            P("in ring west south",  0, 24, 20,  4, 40, 24, PartMaterial.Iron),
            P("in ring west north",  0, 24, 40,  4, 40, 44, PartMaterial.Iron),

            P("draw shelf",      44,  4, 18,   64,  8, 46, PartMaterial.Granite),
            P("fired bricks low",46,  8, 22,   58, 16, 34, PartMaterial.FiredBrick),
            P("fired bricks high",47,16,23,    57, 22, 33, PartMaterial.FiredBrick),
            P("glass pane",      48, 8, 36,    56, 22, 38, PartMaterial.Glass),
            P("draw back",       43,  8, 20,   44, 40, 44, PartMaterial.Firebrick),

            P("out ring top",    60, 40, 20,   64, 44, 44, PartMaterial.Iron),
            P("out ring bottom", 60, 20, 20,   64, 24, 44, PartMaterial.Iron),
            P("out ring south",  60, 24, 20,   64, 40, 24, PartMaterial.Iron),
            P("out ring north",  60, 24, 40,   64, 40, 44, PartMaterial.Iron),

            P("peep low",        28, 24, 5.5f,  36, 30, 6f, PartMaterial.Glow, Fire),
            P("peep high",       28, 60, 5.5f,  36, 66, 6f, PartMaterial.Glow, Fire),

            P("upper front",      6, 48,  6,   58, 112, 44, PartMaterial.BrickLightSoot),
            P("upper back west",  6, 48, 44,   20, 112, 58, PartMaterial.BrickLightSoot),
            P("upper back east", 44, 48, 44,   58, 112, 58, PartMaterial.BrickLightSoot),
            P("under wicket",    20, 48, 44,   44,  72, 58, PartMaterial.BrickLightSoot),
            P("over wicket",     20, 108,44,   44, 112, 58, PartMaterial.BrickLightSoot),
            P("band high",        5, 100, 5,   59, 102, 59, PartMaterial.Iron),
            P("set bricks",      22,  72, 44,  42, 106, 46, PartMaterial.RawBrick),
            P("wicket frame low",18,  70, 56,  46,  72, 58, PartMaterial.Iron),
            P("wicket frame high",18, 108,56,  46, 110, 58, PartMaterial.Iron),
            P("in ring top",     20, 104, 60,  44, 108, 64, PartMaterial.Iron),
            P("in ring bottom",  20,  84, 60,  44,  88, 64, PartMaterial.Iron),
            P("in ring west",    20,  88, 60,  24, 104, 64, PartMaterial.Iron),
            P("in ring east",    40,  88, 60,  44, 104, 64, PartMaterial.Iron),
            P("wicket sill",     20,  72, 46,  44,  74, 60, PartMaterial.Firebrick),

            P("shoulder",        12, 112, 12,  52, 118, 52, PartMaterial.BrickLightSoot),
            P("chimney",         22, 118, 22,  42, 126, 42, PartMaterial.BrickLightSoot),
            P("chimney cap",     20, 126, 20,  44, 128, 44, PartMaterial.BrickLightSoot),
        };

        /// <summary>
        /// Group defaults to -1, which no MovingGroup in Model uses, so such parts take no glow.
        /// </summary>
        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
            => new(name, new UnityEngine.Vector3(x0, y0, z0),
                new UnityEngine.Vector3(x1, y1, z1), material, group);

        /// <summary>
        /// The grate and peep holes glow only on Lit activity.
        /// </summary>
        public static readonly PartModel Model = new(
            "Kiln",
            Parts(),
            groups: new[]
            {
                new MovingGroup(Fire, PartMotion.Glow, UnityEngine.Vector3.zero, UnityEngine.Vector3.up, 0f, 0f,
                    VoxelGame.Core.Simulation.MachineActivity.Lit),
            });
    }
}
