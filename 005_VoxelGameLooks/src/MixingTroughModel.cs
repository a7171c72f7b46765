using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The mixing trough: a hooped wooden tub where crossed iron blades turn in the
    /// mortar, driven from the lay shaft through the gear houses and the top shaft to
    /// the crown wheel under the beam. Beside it stand the hopper of lime and sand,
    /// the water butt with its tap and pipe, and the mortar box with its trowel.
    /// </summary>
    public static class MixingTroughModel
    {
        /// <summary>
        /// These numbers are shared by each moving part's last argument and the MovingGroup entries
        /// below.
        /// </summary>
        private const int Mixer = 0;
        private const int LayShaft = 1;
        private const int TopShaft = 2;

        private static List<ModelPart> Parts()
        {
            var parts = new List<ModelPart>();

            // The tub: four walls bound by a hoop top and bottom, on plank feet.
            parts.Add(P("tub floor", 14, 4, 10, 54, 8, 54, PartMaterial.Oak));
            parts.Add(P("tub west", 14, 8, 10, 18, 44, 54, PartMaterial.Oak));
            parts.Add(P("tub east", 50, 8, 10, 54, 44, 54, PartMaterial.Oak));
            parts.Add(P("tub front", 18, 8, 10, 50, 44, 14, PartMaterial.Oak));
            parts.Add(P("tub back", 18, 8, 50, 50, 44, 54, PartMaterial.Oak));
            parts.Add(P("tub hoop low", 13, 12, 9, 55, 15, 55, PartMaterial.Iron));
            // Each hoop stands 1 proud of the walls on every side, 13..55 around 14..54.
            parts.Add(P("tub hoop high", 13, 36, 9, 55, 39, 55, PartMaterial.Iron));
            parts.Add(P("tub feet", 16, 0, 12, 52, 4, 52, PartMaterial.OakDark));

            // The mortar in the tub.
            parts.Add(P("mortar in tub", 18, 8, 14, 50, 36, 50, PartMaterial.Mortar));

            // The mixing blades, crossed on the upright shaft, turning with it.
            parts.Add(P("blade a", 20, 35, 30, 48, 39, 34, PartMaterial.Iron, Mixer));
            // The blades span y35..39, so they break the mortar surface at y36.
            parts.Add(P("blade b", 32, 35, 16, 36, 39, 48, PartMaterial.Iron, Mixer));
            // The shaft is centred at x34, z32, the middle of the tub (14..54 by 10..54), and so
            // are both blades and the crown wheel. The Mixer pivot at (34, 0, 32) must stay on
            // that line, or the blades will swing off-centre.
            parts.Add(P("upright shaft", 32, 36, 30, 36, 54, 34, PartMaterial.OakDark, Mixer));

            // The drive: the lay shaft rises between the lower and upper gear houses,
            // the top shaft runs across to the crown wheel, and the beam rests on its
            // posts.
            parts.Add(P("drive collar", 0, 20, 20, 4, 44, 44, PartMaterial.Iron));
            parts.Add(P("lower gear house", 4, 20, 22, 12, 44, 42, PartMaterial.Iron));
            // The shaft is centred at x8, z32, on the LayShaft pivot.
            parts.Add(P("lay shaft", 6, 44, 30, 10, 54, 34, PartMaterial.OakDark, LayShaft));
            parts.Add(P("upper gear house", 4, 54, 26, 12, 62, 38, PartMaterial.Iron));
            // The shaft is centred at y58, z32, on the TopShaft pivot, which turns it about the x
            // axis.
            parts.Add(P("top shaft", 12, 56, 30, 28, 60, 34, PartMaterial.OakDark, TopShaft));
            parts.Add(P("crown wheel", 26, 52, 26, 42, 56, 38, PartMaterial.Iron, Mixer));
            parts.Add(P("beam", 4, 62, 26, 62, 64, 38, PartMaterial.OakDark));
            parts.Add(P("beam post", 56, 0, 28, 62, 62, 36, PartMaterial.Oak));
            parts.Add(P("lower house post", 4, 0, 26, 12, 20, 38, PartMaterial.Oak));

            // The hopper of lime and sand behind the tub, its lip over the tub wall
            // and its back high.
            parts.Add(P("hopper west", 20, 16, 54, 24, 50, 62, PartMaterial.Oak));
            parts.Add(P("hopper east", 40, 16, 54, 44, 50, 62, PartMaterial.Oak));
            parts.Add(P("hopper back high", 24, 44, 60, 40, 50, 62, PartMaterial.Oak));
            parts.Add(P("hopper floor", 24, 16, 54, 40, 20, 62, PartMaterial.Oak));
            parts.Add(P("hopper lime", 24, 20, 54, 32, 46, 62, PartMaterial.Lime));
            // Lime and sand split the hopper at x32, 8 wide each.
            parts.Add(P("hopper sand", 32, 20, 54, 40, 46, 62, PartMaterial.Sand));
            // The lip rests on the back wall's top at y44 and reaches z46, 4 past the wall's inner
            // face at z50, so it hangs over the tub.
            parts.Add(P("hopper lip", 24, 44, 46, 40, 46, 54, PartMaterial.Oak));
            parts.Add(P("hopper leg", 30, 0, 56, 34, 16, 60, PartMaterial.Oak));

            // The in ring.
            parts.Add(P("in ring top", 20, 40, 62, 44, 44, 64, PartMaterial.Iron));
            parts.Add(P("in ring bottom", 20, 20, 62, 44, 24, 64, PartMaterial.Iron));
            parts.Add(P("in ring west", 20, 24, 62, 24, 40, 64, PartMaterial.Iron));
            parts.Add(P("in ring east", 40, 24, 62, 44, 40, 64, PartMaterial.Iron));

            // The water butt at the trough's east side, hooped in iron, with the
            // copper tap and the water running from it.
            parts.Add(P("butt", 74, 4, 40, 106, 56, 60, PartMaterial.Oak));
            parts.Add(P("butt hoop low", 73, 12, 39, 107, 15, 61, PartMaterial.Iron));
            parts.Add(P("butt hoop high", 73, 44, 39, 107, 47, 61, PartMaterial.Iron));
            // The water is inset 3 on every side and lies 1 thick on the butt's top at y56.
            parts.Add(P("butt water", 77, 56, 43, 103, 57, 57, PartMaterial.Water));
            parts.Add(P("tap", 52, 48, 46, 74, 51, 50, PartMaterial.Copper));
            // The stream falls from under the tap at y48 to y36, the mortar surface, just inside
            // the tub's east wall.
            parts.Add(P("tap stream", 52, 36, 47, 55, 48, 49, PartMaterial.Water));

            // The water flange and pipe at the back, and the spout carrying mortar out.
            parts.Add(P("water flange", 80, 20, 62, 104, 44, 64, PartMaterial.Copper));
            parts.Add(P("water pipe", 88, 28, 60, 96, 36, 62, PartMaterial.Copper));
            parts.Add(P("spout", 54, 22, 16, 66, 25, 26, PartMaterial.Oak));
            parts.Add(P("spout mortar", 54, 25, 17, 66, 26, 25, PartMaterial.Mortar));

            // The mortar box beside the trough, filled near the rim, with the trowel
            // laid on the mortar and legs at its foot.
            parts.Add(P("box floor", 64, 16, 8, 124, 19, 36, PartMaterial.Oak));
            parts.Add(P("box front", 64, 19, 8, 124, 32, 11, PartMaterial.Oak));
            parts.Add(P("box back", 64, 19, 33, 112, 32, 36, PartMaterial.Oak));
            parts.Add(P("box west", 64, 19, 11, 67, 32, 33, PartMaterial.Oak));
            parts.Add(P("box end floor", 112, 16, 36, 124, 19, 46, PartMaterial.Oak));
            parts.Add(P("box end back", 112, 19, 43, 124, 32, 46, PartMaterial.Oak));
            parts.Add(P("box mortar", 67, 19, 11, 124, 29, 43, PartMaterial.Mortar));
            // The trowel lies on the mortar top at y29, 3 below the box rim at y32.
            parts.Add(P("trowel", 84, 29, 18, 98, 30, 26, PartMaterial.Iron));
            parts.Add(P("box leg west", 66, 0, 18, 70, 16, 26, PartMaterial.Oak));
            parts.Add(P("box leg east", 116, 0, 18, 120, 16, 26, PartMaterial.Oak));

            // The out ring.
            parts.Add(P("out ring top", 124, 40, 20, 128, 44, 44, PartMaterial.Iron));
            parts.Add(P("out ring bottom", 124, 20, 20, 128, 24, 44, PartMaterial.Iron));
            parts.Add(P("out ring front", 124, 24, 20, 128, 40, 24, PartMaterial.Iron));
            parts.Add(P("out ring back", 124, 24, 40, 128, 40, 44, PartMaterial.Iron));
            return parts;
        }

        private static ModelPart P(string name, float x0, float y0, float z0,
            float x1, float y1, float z1, PartMaterial material, int group = -1) =>
            new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);

        /// <summary>
        /// Each MovingGroup's first argument must match the group given to its parts. Parts left at
        /// the default -1 belong to none of these groups and stay still.
        /// </summary>
        public static readonly PartModel Model = new PartModel("MixingTrough", Parts(),
            // The blades, the upright shaft and the crown wheel turn about the tub's axis.
            new MovingGroup(Mixer, PartMotion.Turn, new Vector3(34, 0, 32), Vector3.up,
                curve: StrokeCurve.Lift),
            // The lay shaft turns upright in the gear houses.
            new MovingGroup(LayShaft, PartMotion.Turn, new Vector3(8, 0, 32), Vector3.up,
                curve: StrokeCurve.Lift),
            new MovingGroup(TopShaft, PartMotion.Turn, new Vector3(0, 58, 32), Vector3.right,
                curve: StrokeCurve.Lift));
    }
}
