/*
 * Builds a model of an ore stamp worked by a lever and exposes it as Model, written out as one
 * array of boxes. Most parts stay still. The lever, its strap and its handle make up the Lever
 * group, which swings. The shoe, stem and bands make up the Stamp group, which slides. Both groups
 * run under MachineActivity.Works at the same StrokesPerSecond rate, so the lever and the stamp
 * keep in step.
 */
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    public static class CrusherModel
    {
        /// <summary>
        /// Lever and Stamp are the group indices used both in the part list and in the two
        /// MovingGroups, and they pair each part with its motion.
        /// </summary>
        private const int Lever = 0;
        private const int Stamp = 1;
        /// <summary>
        /// Both moving groups take this as their rate, so changing it speeds up or slows down the
        /// lever and the stamp together.
        /// </summary>
        public const float StrokesPerSecond = 1.0f;

        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1, PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);
        }

        public static readonly PartModel Model = new PartModel("Crusher", new[]
        {
            P("sill front", 2, 0, 4, 126, 7, 12, PartMaterial.Oak),
            P("sill back", 2, 0, 52, 126, 7, 60, PartMaterial.Oak),
            P("mortar floor", 6, 0, 10, 58, 10, 54, PartMaterial.Granite),
            P("mortar wall west", 6, 10, 10, 14, 30, 54, PartMaterial.Granite),
            P("mortar wall east", 50, 10, 10, 58, 30, 54, PartMaterial.Granite),
            P("mortar wall front", 14, 10, 10, 50, 30, 18, PartMaterial.Granite),
            P("mortar wall back", 14, 10, 46, 50, 30, 54, PartMaterial.Granite),
            P("ore in the mortar", 14, 10, 18, 50, 21, 46, PartMaterial.Ore),
            P("grate", 22, 12, 53, 42, 24, 55, PartMaterial.Iron),
            P("box floor", 18, 7, 54, 46, 10, 62, PartMaterial.Oak),
            P("box wall west", 16, 7, 54, 20, 46, 62, PartMaterial.Oak),
            P("box wall east", 44, 7, 54, 48, 46, 62, PartMaterial.Oak),
            P("box wall back low", 20, 7, 58, 44, 20, 62, PartMaterial.Oak),
            P("crushings", 20, 10, 55, 44, 38, 62, PartMaterial.Crushings),
            P("out ring top", 20, 40, 62, 44, 44, 64, PartMaterial.Iron),
            P("out ring bottom", 20, 20, 62, 44, 24, 64, PartMaterial.Iron),
            P("out ring west", 20, 24, 62, 24, 40, 64, PartMaterial.Iron),
            P("out ring east", 40, 24, 62, 44, 40, 64, PartMaterial.Iron),
            P("guide post west", 6, 30, 27, 14, 112, 37, PartMaterial.Oak),
            P("guide post east", 50, 30, 27, 58, 112, 37, PartMaterial.Oak),
            P("lower guide front", 14, 60, 22, 50, 66, 27, PartMaterial.Oak),
            P("lower guide back", 14, 60, 37, 50, 66, 42, PartMaterial.Oak),
            P("upper guide front", 14, 96, 22, 50, 102, 27, PartMaterial.Oak),
            P("upper guide back", 14, 96, 37, 50, 102, 42, PartMaterial.Oak),
            P("stamp shoe", 22, 21, 22, 42, 33, 42, PartMaterial.Iron, Stamp),
            P("stamp stem", 27, 33, 27, 37, 118, 37, PartMaterial.OakDark, Stamp),
            P("stamp band low", 26, 40, 26, 38, 43, 38, PartMaterial.Iron, Stamp),
            P("stamp band high", 26, 86, 26, 38, 89, 38, PartMaterial.Iron, Stamp),
            P("trestle post front", 80, 7, 12, 90, 112, 22, PartMaterial.Oak),
            P("trestle post back", 80, 7, 42, 90, 112, 52, PartMaterial.Oak),
            P("trestle tie", 80, 44, 22, 90, 52, 42, PartMaterial.Oak),
            P("pin", 82, 104, 8, 88, 110, 56, PartMaterial.Iron),
            P("lever", 24, 112, 27, 124, 121, 37, PartMaterial.OakDark, Lever),
            P("lever strap", 25, 110, 26, 39, 123, 38, PartMaterial.Iron, Lever),
            P("handle", 113, 113, 6, 121, 120, 58, PartMaterial.OakDark, Lever),
            P("hopper wall west", 16, 72, 44, 20, 110, 62, PartMaterial.Oak),
            P("hopper wall east", 44, 72, 44, 48, 110, 62, PartMaterial.Oak),
            P("hopper wall front", 20, 72, 44, 44, 110, 48, PartMaterial.Oak),
            P("hopper bottom", 20, 72, 48, 44, 76, 62, PartMaterial.Oak),
            P("hopper back low", 20, 76, 58, 44, 84, 62, PartMaterial.Oak),
            P("hopper ore", 20, 76, 48, 44, 108, 62, PartMaterial.Ore),
            P("hopper ore top", 18, 106, 46, 46, 111, 60, PartMaterial.Ore),
            P("in ring top", 20, 104, 62, 44, 108, 64, PartMaterial.Iron),
            P("in ring bottom", 20, 84, 62, 44, 88, 64, PartMaterial.Iron),
            P("in ring west", 20, 88, 62, 24, 104, 64, PartMaterial.Iron),
            P("in ring east", 40, 88, 62, 44, 104, 64, PartMaterial.Iron),
            P("hopper leg west", 16, 46, 48, 22, 72, 54, PartMaterial.Oak),
            P("hopper leg east", 42, 46, 48, 48, 72, 54, PartMaterial.Oak),
            P("chute upper", 24, 60, 42, 40, 72, 50, PartMaterial.Oak),
            P("chute lower", 24, 44, 40, 40, 60, 46, PartMaterial.Oak)
        }, new[]
        {
            new MovingGroup(Lever, PartMotion.Swing, new Vector3(85, 107, 32), Vector3.forward, -10.7f, StrokesPerSecond, MachineActivity.Works),
            new MovingGroup(Stamp, PartMotion.Slide, new Vector3(32, 21, 32), Vector3.up, 10.0f, StrokesPerSecond, MachineActivity.Works)
        });
    }
}
