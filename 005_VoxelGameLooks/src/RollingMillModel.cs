/*
 * Builds the rolling mill as a list of boxes, each given by two opposite corners, and binds some
 * of them to moving groups in Model. A part tagged with one of the group constants moves with the
 * MovingGroup that has the same id. The glowing bar is tied to the Works pin with
 * GroupShown.WhileOn. The rolls, pinions and drive shaft turn under Driven. Each turning pivot is
 * the centre of the boxes tagged with that group, so a moved box needs its pivot moved too.
 * Parts() runs once, inside the static initializer of Model.
 */
namespace VoxelGame.Looks
{
    using System.Collections.Generic;
    using UnityEngine;
    using PinBit = VoxelGame.Core.Simulation.MachineActivity;

    /// <summary>
    /// A rolling mill reducing a bar between two work rolls, driven through a
    /// pinion stand, with a feed run of rollers on one side and an output run on
    /// the other.
    /// </summary>
    public static class RollingMillModel
    {
        /// <summary>
        /// Each id links the parts tagged with it to the MovingGroup with the same id in Model, so
        /// a new id needs both tagged parts and a group entry.
        /// </summary>
        private const int Bar = 0;
        private const int LowerRoll = 1;
        private const int UpperRoll = 2;
        private const int LowerPinion = 3;
        private const int UpperPinion = 4;
        private const int DriveShaft = 5;

        private static List<ModelPart> Parts()
        {
            var p = new List<ModelPart>();

            // The bed spans x 2..190 and z 2..126, and its top face at y 8 is where the housings,
            // legs and stand begin.
            p.Add(P("bed", 2, 0, 2, 190, 8, 126, PartMaterial.Granite));

            // Housing frames.
            p.Add(P("housing front west", 76, 8, 6, 84, 96, 14, PartMaterial.Iron));
            p.Add(P("housing front east", 108, 8, 6, 116, 96, 14, PartMaterial.Iron));
            p.Add(P("housing front sole", 84, 8, 6, 108, 18, 14, PartMaterial.Iron));
            p.Add(P("housing front head", 84, 80, 6, 108, 96, 14, PartMaterial.Iron));
            p.Add(P("housing back west", 76, 8, 50, 84, 96, 58, PartMaterial.Iron));
            p.Add(P("housing back east", 108, 8, 50, 116, 96, 58, PartMaterial.Iron));
            p.Add(P("housing back sole", 84, 8, 50, 108, 18, 58, PartMaterial.Iron));
            p.Add(P("housing back head", 84, 80, 50, 108, 96, 58, PartMaterial.Iron));

            // The chocks split at y 37. The lower pair spans 18..37 and the upper pair 37..56,
            // enclosing the roll boxes at 20..36 and 38..54.
            p.Add(P("chock lower front", 84, 18, 7, 108, 37, 13, PartMaterial.Oak));
            p.Add(P("chock upper front", 84, 37, 7, 108, 56, 13, PartMaterial.Oak));
            p.Add(P("chock lower back", 84, 18, 51, 108, 37, 57, PartMaterial.Oak));
            p.Add(P("chock upper back", 84, 37, 51, 108, 56, 57, PartMaterial.Oak));

            // The necks carry the roll groups, so they turn with the rolls. Their y spans 22..34
            // and 40..52 centre on the roll pivots 28 and 46.
            p.Add(P("neck lower front", 90, 22, 6, 102, 34, 7, PartMaterial.Steel, LowerRoll));
            p.Add(P("neck upper front", 90, 40, 6, 102, 52, 7, PartMaterial.Steel, UpperRoll));

            p.Add(P("wedge front", 86, 56, 7, 106, 80, 13, PartMaterial.Iron));
            p.Add(P("wedge back", 86, 56, 51, 106, 80, 57, PartMaterial.Iron));

            p.Add(P("cap front", 74, 96, 4, 118, 102, 16, PartMaterial.Iron));
            p.Add(P("cap back", 74, 96, 48, 118, 102, 60, PartMaterial.Iron));

            p.Add(P("screw front", 92, 102, 6, 100, 112, 14, PartMaterial.Steel));
            p.Add(P("screw back", 92, 102, 50, 100, 112, 58, PartMaterial.Steel));
            p.Add(P("screw wheel front", 86, 112, 4, 106, 115, 16, PartMaterial.Iron));
            p.Add(P("screw wheel back", 86, 112, 48, 106, 115, 60, PartMaterial.Iron));

            p.Add(P("tie bar", 78, 90, 14, 114, 94, 50, PartMaterial.Iron));
            // Box centres give the pivots used in Model. The lower roll spans x 84..108, y 20..36
            // and z 14..50, so its centre is (96, 28, 32). The upper roll gives (96, 46, 32).
            p.Add(P("roll lower", 84, 20, 14, 108, 36, 50, PartMaterial.Steel, LowerRoll));
            p.Add(P("roll upper", 84, 38, 14, 108, 54, 50, PartMaterial.Steel, UpperRoll));

            // Workpiece in the gap between the rolls.
            p.Add(P("bar in the gap", 76, 36, 24, 116, 38, 40, PartMaterial.Glow, Bar));

            // Feed side.
            p.Add(P("feed leg front", 10, 8, 14, 16, 32, 20, PartMaterial.Iron));
            p.Add(P("feed leg back", 10, 8, 44, 16, 32, 50, PartMaterial.Iron));
            p.Add(P("feed leg front e", 64, 8, 14, 70, 32, 20, PartMaterial.Iron));
            p.Add(P("feed leg back e", 64, 8, 44, 70, 32, 50, PartMaterial.Iron));
            p.Add(P("feed frame front", 4, 30, 14, 76, 34, 18, PartMaterial.Iron));
            p.Add(P("feed frame back", 4, 30, 46, 76, 34, 50, PartMaterial.Iron));
            p.Add(P("feed bar a", 4, 36, 24, 74, 38, 30, PartMaterial.Bar));
            p.Add(P("feed bar b", 4, 36, 34, 60, 38, 40, PartMaterial.Bar));

            // Output side.
            p.Add(P("out leg front", 122, 8, 14, 128, 32, 20, PartMaterial.Iron));
            p.Add(P("out leg back", 122, 8, 44, 128, 32, 50, PartMaterial.Iron));
            p.Add(P("out leg front e", 176, 8, 14, 182, 32, 20, PartMaterial.Iron));
            p.Add(P("out leg back e", 176, 8, 44, 182, 32, 50, PartMaterial.Iron));
            p.Add(P("out frame front", 116, 30, 14, 188, 34, 18, PartMaterial.Iron));
            p.Add(P("out frame back", 116, 30, 46, 188, 34, 50, PartMaterial.Iron));

            p.Add(P("plate", 118, 36, 20, 188, 37.5f, 44, PartMaterial.Plate));

            // The hold-down girder over the rolled plate: a web and a flange.
            p.Add(P("girder web", 140, 37.5f, 30, 182, 43, 32, PartMaterial.Plate));
            p.Add(P("girder flange", 140, 43, 26, 182, 44.5f, 36, PartMaterial.Plate));

            // Pinion stand, spindles and drive.
            p.Add(P("pinion stand", 76, 8, 72, 116, 72, 112, PartMaterial.Iron));
            // The pinion centres, (96, 75, 84) for x 82..110, y 72..78, z 78..90 and (96, 78, 100)
            // for the upper one, are their pivots in Model.
            p.Add(P("pinion lower", 82, 72, 78, 110, 78, 90, PartMaterial.Steel, LowerPinion));
            p.Add(P("pinion upper", 82, 72, 94, 110, 84, 106, PartMaterial.Steel, UpperPinion));
            // Spindles and couplings carry the roll groups, not the pinion groups. They run along
            // z from the back housing at 58 toward the pinion stand at 72 and turn about the roll
            // pivots.
            p.Add(P("spindle lower", 92, 24, 58, 100, 32, 72, PartMaterial.Steel, LowerRoll));
            p.Add(P("spindle upper", 92, 42, 58, 100, 50, 72, PartMaterial.Steel, UpperRoll));
            p.Add(P("coupling lower", 90, 22, 60, 102, 34, 64, PartMaterial.Iron, LowerRoll));
            p.Add(P("coupling upper", 90, 40, 60, 102, 52, 64, PartMaterial.Iron, UpperRoll));
            // The shaft box centres on y 32 and z 118, which is its pivot. Its long axis is z,
            // matching the forward axis it turns about.
            p.Add(P("drive shaft", 92, 28, 112, 100, 36, 124, PartMaterial.Steel, DriveShaft));

            p.Add(P("drive post", 88, 8, 116, 104, 26, 122, PartMaterial.Iron));
            p.Add(P("drive collar", 84, 20, 124, 108, 44, 128, PartMaterial.Iron));

            p.Add(P("stock bars low", 14, 8, 80, 58, 12, 112, PartMaterial.Bar));
            p.Add(P("stock bars high", 18, 12, 84, 54, 16, 108, PartMaterial.Bar));

            p.Add(P("stock bearer a", 16, 8, 76, 20, 10, 116, PartMaterial.Oak));
            p.Add(P("stock plates", 134, 8, 80, 178, 20, 112, PartMaterial.Plate));
            p.Add(P("stock bearer b", 136, 8, 76, 140, 10, 116, PartMaterial.Oak));

            // x takes the values 8, 20, 32, 44, 56 and 68, giving six feed rollers. The last one
            // ends at 74, inside the feed frame's 4..76. The out loop gives six rollers from 120
            // to 180, and the last ends at 186, inside 116..188.
            for (int x = 8; x < 76; x += 12) p.Add(P($"feed roller {x}", x, 32, 18, x + 6, 36, 46, PartMaterial.Steel));
            for (int x = 120; x < 188; x += 12) p.Add(P($"out roller {x}", x, 32, 18, x + 6, 36, 46, PartMaterial.Steel));

            RingX(p, "in ring", 0, 4);
            RingX(p, "out ring", 188, 192);

            return p;
        }

        /// <summary>
        /// Adds four iron bars framing the square y, z 20..44 in the slab x0..x1. This leaves a
        /// 24..40 opening, and the two calls place one ring at each end of the mill.
        /// </summary>
        private static void RingX(List<ModelPart> p, string name, float x0, float x1)
        {
            p.Add(P($"{name} top", x0, 40, 20, x1, 44, 44, PartMaterial.Iron));
            p.Add(P($"{name} bottom", x0, 20, 20, x1, 24, 44, PartMaterial.Iron));
            p.Add(P($"{name} front", x0, 24, 20, x1, 40, 24, PartMaterial.Iron));
            p.Add(P($"{name} back", x0, 24, 40, x1, 40, 44, PartMaterial.Iron));
        }

        /// <summary>
        /// The default group -1 matches no group in Model, so an untagged part is bound to no
        /// motion.
        /// </summary>
        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
                                   PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1),
                                 material, group);
        }

        /// <summary>
        /// Roll and pinion pairs get opposite axes, back and forward, so the two members of each
        /// pair turn against each other. Every turning group carries 0 and 1 in the same slots and
        /// uses Driven.
        /// </summary>
        public static readonly PartModel Model = new PartModel("RollingMill", Parts(), new[]
        {
            new MovingGroup(Bar, PartMotion.Glow, Vector3.zero, Vector3.up, 0, 0,
                            PinBit.Works, false, 0, GroupShown.WhileOn, StrokeCurve.Lift),
            new MovingGroup(LowerRoll, PartMotion.Turn, new Vector3(96, 28, 32), Vector3.back, 0, 1,
                            PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),
            new MovingGroup(UpperRoll, PartMotion.Turn, new Vector3(96, 46, 32), Vector3.forward, 0, 1,
                            PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),
            new MovingGroup(LowerPinion, PartMotion.Turn, new Vector3(96, 75, 84), Vector3.back, 0, 1,
                            PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),
            new MovingGroup(UpperPinion, PartMotion.Turn, new Vector3(96, 78, 100), Vector3.forward, 0, 1,
                            PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),
            new MovingGroup(DriveShaft, PartMotion.Turn, new Vector3(96, 32, 118), Vector3.forward, 0, 1,
                            PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),
        });
    }
}
