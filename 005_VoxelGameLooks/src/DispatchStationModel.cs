/*
 * Builds a model of a capsule dispatch station and exposes it as Model. Parts adds the base, a
 * chamber, a hopper with its in-ring, an outlet neck, a blower and a gauge. P turns each set of
 * corners into a ModelPart. Two groups move: Capsule holds the capsule and its cap and uses
 * GroupShown.WhileOff, and Needle holds the gauge needle and swings with a Crank curve. Both
 * groups follow MachineActivity.Works.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    public static class DispatchStationModel
    {
        private const int Capsule = 0;
        private const int Needle = 1;
        /// <summary>
        /// This value is also used as the coordinate 50 in several boxes: the east support, the
        /// east chamber band, the hatch, its hinge, the gauge and the gauge face. Changing it moves
        /// those faces as well as the needle.
        /// </summary>
        public const float NeedleSwing = 50.0f;

        private static List<ModelPart> Parts()
        {
            List<ModelPart> parts = new List<ModelPart>();
            parts.Add(P("base", 6, 0, 6, 58, 6, 58, PartMaterial.CastIron));
            parts.Add(P("support west", 16, 6, 20, 22, 22, 42, PartMaterial.CastIron));
            parts.Add(P("support east", 44, 6, 20, NeedleSwing, 22, 42, PartMaterial.CastIron));
            parts.Add(P("chamber floor", 14, 22, 18, 52, 26, 42, PartMaterial.Iron));
            parts.Add(P("chamber front", 14, 26, 18, 52, 40, 21, PartMaterial.Iron));
            parts.Add(P("chamber back", 14, 26, 39, 52, 40, 42, PartMaterial.Iron));
            parts.Add(P("chamber end west", 14, 26, 21, 17, 40, 39, PartMaterial.Iron));
            parts.Add(P("chamber end east", 49, 26, 21, 52, 40, 39, PartMaterial.Iron));
            // The brass bands are 1 unit wider on every side than the iron chamber, which spans 14
            // to 52 on x and 18 to 42 on z.
            parts.Add(P("chamber band west", 13, 21.5f, 17, 16, 41, 43, PartMaterial.Brass));
            parts.Add(P("chamber band east", NeedleSwing, 21.5f, 17, 53, 41, 43, PartMaterial.Brass));
            parts.Add(P("hatch", 16, 40, 42, NeedleSwing, 54, 44, PartMaterial.Iron));
            parts.Add(P("hatch hinge", 16, 39, 41, NeedleSwing, 41, 43, PartMaterial.Brass));
            // The capsule fits inside the chamber walls, which leave a space from 17 to 49 on x
            // and 21 to 39 on z. Its cap reaches 2 units further east.
            parts.Add(P("capsule", 20, 26, 24, 44, 34, 36, PartMaterial.Brass, Capsule));
            parts.Add(P("capsule cap", 44, 27, 25, 46, 33, 35, PartMaterial.Copper, Capsule));
            parts.Add(P("capsule spare", 22, 6, 24, 42, 12, 36, PartMaterial.Brass));
            parts.Add(P("hopper floor", 4, 20, 20, 14, 23, 44, PartMaterial.Iron));
            parts.Add(P("hopper front", 2, 23, 18, 14, 40, 20, PartMaterial.Iron));
            parts.Add(P("hopper back", 2, 23, 44, 14, 40, 46, PartMaterial.Iron));
            parts.Add(P("in ring top", 0, 40, 20, 4, 44, 44, PartMaterial.Iron));
            parts.Add(P("in ring bottom", 0, 20, 20, 4, 24, 44, PartMaterial.Iron));
            parts.Add(P("in ring a", 0, 24, 20, 4, 40, 24, PartMaterial.Iron));
            parts.Add(P("in ring b", 0, 24, 40, 4, 40, 44, PartMaterial.Iron));
            parts.Add(P("neck", 52, 26, 26, 60, 38, 38, PartMaterial.Brass));
            parts.Add(P("tube collar", 60, 20, 20, 64, 44, 44, PartMaterial.Brass));
            parts.Add(P("blower housing", 22, 6, 44, 46, 34, 58, PartMaterial.CastIron));
            parts.Add(P("blower rim", 21, 18, 43, 47, 22, 59, PartMaterial.Brass));
            parts.Add(P("air pipe up", 30, 34, 48, 36, 44, 54, PartMaterial.Copper));
            parts.Add(P("air pipe over", 30, 44, 40, 36, 48, 54, PartMaterial.Copper));
            parts.Add(P("gauge", 40, 34, NeedleSwing, 48, 42, 52, PartMaterial.Brass));
            // The glass face goes from z 49.5 to 50, and the needle in front of it goes from 49 to
            // 49.5.
            parts.Add(P("gauge face", 41, 35, 49.5f, 47, 41, NeedleSwing, PartMaterial.Glass));
            parts.Add(P("gauge needle", 43, 37, 49, 45, 40, 49.5f, PartMaterial.Iron, Needle));
            parts.Add(P("drive stub", 30, 26, 58, 38, 34, 60, PartMaterial.Iron));
            parts.Add(P("drive collar", 20, 20, 60, 44, 44, 64, PartMaterial.Iron));
            return parts;
        }

        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1, PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);
        }

        /// <summary>
        /// The capsule group gets zero for both its numeric arguments, so it is set apart only by
        /// its GroupShown value.
        /// </summary>
        public static readonly PartModel Model = new PartModel("DispatchStation", Parts(), new[]
        {
            new MovingGroup(Capsule, PartMotion.Slide, new Vector3(32, 30, 30), Vector3.up, 0.0f, 0.0f, MachineActivity.Works, false, 0.0f,
                GroupShown.WhileOff),
            new MovingGroup(Needle, PartMotion.Swing, new Vector3(44, 37.5f, 49.25f), Vector3.back, NeedleSwing, 0.5f, MachineActivity.Works, false, 0.0f,
                GroupShown.Always, StrokeCurve.Crank)
        });
    }
}
