/*
 * Describes a bench scene as a fixed list of named boxes, each given by a low and a high corner
 * and a material, spanning x 0..128, y 0..60 and z 4..60. Parts() lays out the bench and the items
 * on it, a board of tools behind it, a trestle of beams, storage and panels, plus an input ring at
 * the west edge and an output ring at the east. Model wraps the list once and passes no moving
 * groups.
 */
namespace VoxelGame.Looks {
    using System.Collections.Generic;

    /// <summary>
    /// Holds no state besides Model, which is set during static initialization of the class.
    /// </summary>
    public static class JoinerBenchModel {
        /// <summary>
        /// Returns a new list each call. Each ring is four 4-unit bars around a square hole: the in
        /// ring's top y 40..44, bottom y 20..24, south z 20..24 and north z 40..44 leave an opening
        /// of y 24..40 by z 24..40 in the x 0..4 slab, and the out ring repeats this at x 124..128.
        /// The tools at z 54..56 sit flush against the front of the board, which starts at z 56.
        /// </summary>
        private static List<ModelPart> Parts() => new()
        {
            P("leg front west",  14,  0, 14,  20, 30, 20,  PartMaterial.Oak),
            P("leg back west",   14,  0, 42,  20, 30, 48,  PartMaterial.Oak),
            P("leg front east",  50,  0, 14,  56, 30, 20,  PartMaterial.Oak),
            P("leg back east",   50,  0, 42,  56, 30, 48,  PartMaterial.Oak),
            P("stretcher front", 14,  8, 15,  56, 12, 19,  PartMaterial.Oak),
            P("stretcher back",  14,  8, 43,  56, 12, 47,  PartMaterial.Oak),
            P("shelf",           16, 12, 18,  54, 14, 46,  PartMaterial.Oak),

            P("top",             10, 30, 12,  60, 36, 50,  PartMaterial.OakDark),
            P("vise jaw",        14, 24,  8,  26, 36, 12,  PartMaterial.OakDark),
            P("vise screw",      18, 28,  4,  22, 32,  8,  PartMaterial.Iron),
            P("vise handle",     14, 29,  4,  26, 31,  6,  PartMaterial.Iron),

            P("beam on bench",   12, 36, 24,  58, 42, 32,  PartMaterial.Beam),
            P("plane body",      32, 42, 25,  44, 46, 31,  PartMaterial.OakDark),
            P("plane iron",      37, 46, 26,  39, 48, 30,  PartMaterial.Iron),

            P("shavings on bench", 44, 36, 22,  54, 38, 34,  PartMaterial.Shavings),
            P("saw blade",        16, 36, 38,  40, 37, 46,  PartMaterial.Iron),
            P("saw handle",       40, 36, 40,  46, 38, 44,  PartMaterial.Oak),

            P("shavings ground",  10,  0,  8,   60,  2, 54,  PartMaterial.Shavings),
            P("board",            12, 34, 56,  58, 60, 58,  PartMaterial.Oak),
            P("board post west",  12,  0, 56,  16, 34, 60,  PartMaterial.Oak),
            P("board post east",  54,  0, 56,  58, 34, 60,  PartMaterial.Oak),
            P("tool square",      18, 42, 54,  26, 56, 56,  PartMaterial.Iron),
            P("tool chisel",      30, 44, 54,  32, 56, 56,  PartMaterial.Iron),
            P("tool brace",       36, 40, 54,  44, 56, 56,  PartMaterial.OakDark),
            P("tool mallet",      48, 46, 54,  54, 52, 56,  PartMaterial.OakDark),

            P("trestle leg front",  4, 0, 18,   8, 22, 22,  PartMaterial.Oak),
            P("trestle leg back",   4, 0, 42,   8, 22, 46,  PartMaterial.Oak),
            P("trestle bar",        2, 18, 18,  12, 22, 46, PartMaterial.Oak),
            P("beams low",          2, 22, 22,  12, 30, 42, PartMaterial.Beam),
            P("beams high",         4, 30, 24,  12, 36, 40, PartMaterial.Beam),
            P("in ring top",        0, 40, 20,   4, 44, 44, PartMaterial.Iron),
            P("in ring bottom",     0, 20, 20,   4, 24, 44, PartMaterial.Iron),
            P("in ring south",      0, 24, 20,   4, 40, 24, PartMaterial.Iron),
            P("in ring north",      0, 24, 40,   4, 40, 44, PartMaterial.Iron),

            P("pallet",          66, 0, 8,   124, 4, 46,  PartMaterial.Oak),
            P("barrel",          70, 4, 12,   90, 34, 32, PartMaterial.Oak),
            P("barrel hoop low", 69, 10, 11,  91, 12, 33, PartMaterial.Iron),
            P("barrel hoop high",69, 26, 11,  91, 28, 33, PartMaterial.Iron),
            P("barrel lid",      72, 34, 14,  88, 35, 30, PartMaterial.OakDark),
            P("chest",           96, 4, 14,  122, 22, 42, PartMaterial.Oak),
            P("chest lid",       95, 22, 13, 123, 26, 43, PartMaterial.OakDark),
            P("chest band",     108, 4, 13,  110, 26, 43, PartMaterial.Iron),
            P("chest step",     112, 18, 22, 124, 20, 42, PartMaterial.Oak),

            P("stand",           70, 0, 54,  120, 4, 60,  PartMaterial.Oak),
            P("panel a",         72, 4, 50,   92, 50, 52, PartMaterial.Panel),
            P("panel b",         94, 4, 50,   114, 46, 52, PartMaterial.Panel),
            P("stand rail",      70, 44, 54, 120, 48, 58, PartMaterial.Oak),

            P("out ring top",   124, 40, 20, 128, 44, 44, PartMaterial.Iron),
            P("out ring bottom",124, 20, 20, 128, 24, 44, PartMaterial.Iron),
            P("out ring south",124, 24, 20, 128, 40, 24, PartMaterial.Iron),
            P("out ring north",124, 24, 40, 128, 40, 44, PartMaterial.Iron),
        };

        /// <summary>
        /// Takes no group argument, unlike the P helpers in the other models, so every part is
        /// built through ModelPart's four-argument form.
        /// </summary>
        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material)
            => new(name, new UnityEngine.Vector3(x0, y0, z0),
                new UnityEngine.Vector3(x1, y1, z1), material);

        /// <summary>
        /// Built from the name and the part list only; no MovingGroup array is given.
        /// </summary>
        public static readonly PartModel Model = new("JoinerBench", Parts());
    }
}
