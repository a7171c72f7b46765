using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The ore stamp mill: a hopper of ore behind the head, a cam shaft
    /// along the top, three iron-shod wooden stems that the cams lift and
    /// drop into a wooden mortar, and a launder that carries the crushed
    /// ore out.
    /// </summary>
    public static class StampMillModel
    {
        /// <summary>
        /// Cams is group 0, and the stems take 1, 2 and 3 in StemX order. Parts and Groups both
        /// walk StemX from FirstStem, so a stem's parts and its moving group always get the same
        /// number.
        /// </summary>
        const int Cams = 0, FirstStem = 1;
        public const float StemLift = 10f;

        /// <summary>Where each stamp stem's west edge sits along the head.</summary>
        public static readonly float[] StemX = { 12f, 25f, 38f };

        /// <summary>
        /// Stem phases come out as 0, 1/3 and 2/3, with a divisor fixed at three rather than
        /// StemX.Length. Each stem slides from its base, Y=22, at X StemX+3, the middle of its
        /// 6-unit width. It makes two lifts for each single turn of the cams.
        /// </summary>
        static MovingGroup[] Groups()
        {
            var groups = new System.Collections.Generic.List<MovingGroup>();
            // The cam pivot (0, 96, 32) lies on the shaft's axis, since Y 92..100 and Z 28..36
            // centre at 96 and 32.
            groups.Add(new MovingGroup(id: Cams, motion: PartMotion.Turn,
                pivot: new Vector3(0f, 96f, 32f), axis: Vector3.right,
                amount: 0f, strokesPerSecond: 1f, bit: MachineActivity.Works));
            // Staggered by a third of a stroke each, so the stems never come
            // down all at once.
            for (int i = 0; i < StemX.Length; i++)
                groups.Add(new MovingGroup(id: FirstStem + i, motion: PartMotion.Slide,
                    pivot: new Vector3(StemX[i] + 3f, 22f, 22f), axis: Vector3.up,
                    amount: StemLift, strokesPerSecond: 2f, bit: MachineActivity.Works,
                    offset: i / 3f));
            return groups.ToArray();
        }

        static System.Collections.Generic.List<ModelPart> Parts()
        {
            var p = new System.Collections.Generic.List<ModelPart>();

            // The frame: a granite sill, four corner posts and a cap beam at
            // the front and the back.
            p.Add(P("sill", 2f, 0f, 2f, 62f, 6f, 62f, PartMaterial.Granite));
            p.Add(P("post front west", 2f, 6f, 6f, 8f, 126f, 12f, PartMaterial.Oak));
            p.Add(P("post front east", 56f, 6f, 6f, 62f, 126f, 12f, PartMaterial.Oak));
            p.Add(P("post back west", 2f, 6f, 38f, 8f, 126f, 44f, PartMaterial.Oak));
            p.Add(P("post back east", 56f, 6f, 38f, 62f, 126f, 44f, PartMaterial.Oak));
            p.Add(P("cap front", 2f, 120f, 6f, 62f, 126f, 12f, PartMaterial.OakDark));
            p.Add(P("cap back", 2f, 120f, 38f, 62f, 126f, 44f, PartMaterial.OakDark));

            // The guide frames the stems pass through down the head: a lower
            // pair near the bottom of the drop, an upper pair under the cap.
            p.Add(P("lower guide front", 8f, 56f, 12f, 56f, 62f, 17f, PartMaterial.Oak));
            p.Add(P("lower guide back", 8f, 56f, 27f, 56f, 62f, 32f, PartMaterial.Oak));
            p.Add(P("upper guide front", 8f, 112f, 12f, 56f, 118f, 17f, PartMaterial.Oak));
            p.Add(P("upper guide back", 8f, 112f, 27f, 56f, 118f, 32f, PartMaterial.Oak));
            p.Add(P("guide tie west", 8f, 56f, 17f, StemLift, 62f, 27f, PartMaterial.Oak));
            p.Add(P("guide tie east", 54f, 56f, 17f, 56f, 62f, 27f, PartMaterial.Oak));

            // The mortar: a wooden trough under the stems, banded with iron.
            p.Add(P("mortar floor", 8f, 6f, 12f, 48f, StemLift, 36f, PartMaterial.Oak));
            p.Add(P("mortar front", 8f, StemLift, 12f, 48f, 26f, 16f, PartMaterial.Oak));
            p.Add(P("mortar back", 8f, StemLift, 32f, 48f, 26f, 36f, PartMaterial.Oak));
            p.Add(P("mortar west", 8f, StemLift, 16f, 12f, 26f, 32f, PartMaterial.Oak));
            p.Add(P("mortar band", 7f, 20f, 11f, 49f, 23f, 37f, PartMaterial.Iron));
            // The ore in the mortar.
            p.Add(P("mortar ore", 12f, StemLift, 16f, 48f, 20f, 32f, PartMaterial.Ore));

            // The launder: an iron screen on the mortar's east side, and a
            // trough carrying the crushings out to the out ring.
            p.Add(P("screen", 48f, 14f, 16f, 50f, 26f, 32f, PartMaterial.Iron));
            p.Add(P("launder floor", 50f, 17f, 20f, 60f, 20f, 44f, PartMaterial.Oak));
            p.Add(P("launder front", 50f, 20f, 18f, 60f, 28f, 20f, PartMaterial.Oak));
            p.Add(P("launder back", 50f, 20f, 44f, 60f, 28f, 46f, PartMaterial.Oak));
            p.Add(P("launder crushings", 50f, 20f, 21f, 60f, 23f, 43f, PartMaterial.Crushings));
            // One wooden leg under the launder.
            p.Add(P("launder leg", 52f, 6f, 28f, 56f, 17f, 34f, PartMaterial.Oak));
            p.Add(P("out ring top", 60f, 40f, 20f, 64f, 44f, 44f, PartMaterial.Iron));
            p.Add(P("out ring bottom", 60f, 20f, 20f, 64f, 24f, 44f, PartMaterial.Iron));
            p.Add(P("out ring front", 60f, 24f, 20f, 64f, 40f, 24f, PartMaterial.Iron));
            p.Add(P("out ring back", 60f, 24f, 40f, 64f, 40f, 44f, PartMaterial.Iron));

            // The hopper behind the mortar: wooden walls and floor, full of
            // ore, with a chute running from it toward the stems.
            p.Add(P("hopper west", 20f, 14f, 46f, 24f, 50f, 62f, PartMaterial.Oak));
            p.Add(P("hopper east", 40f, 14f, 46f, 44f, 50f, 62f, PartMaterial.Oak));
            p.Add(P("hopper front", 24f, 26f, 46f, 40f, 50f, 48f, PartMaterial.Oak));
            // Only the top, Y 44..50, of the back is walled. Below it the back stays open to the
            // in ring, and the ore runs out to Z=62, the ring's inner face.
            p.Add(P("hopper back high", 24f, 44f, 60f, 40f, 50f, 62f, PartMaterial.Oak));
            p.Add(P("hopper floor", 24f, 14f, 48f, 40f, 18f, 62f, PartMaterial.Oak));
            p.Add(P("hopper ore", 24f, 18f, 48f, 40f, 46f, 62f, PartMaterial.Ore));
            // The chute runs Z 34..48, from the hopper front over the mortar's back wall at
            // 32..36, toward the stems at 18..26.
            p.Add(P("chute", 24f, 24f, 34f, 40f, 27f, 48f, PartMaterial.Oak));
            // One leg under the hopper.
            p.Add(P("hopper leg", 30f, 6f, 52f, 34f, 14f, 58f, PartMaterial.Oak));
            // The in ring the hopper is fed from.
            p.Add(P("in ring top", 20f, 40f, 62f, 44f, 44f, 64f, PartMaterial.Iron));
            p.Add(P("in ring bottom", 20f, 20f, 62f, 44f, 24f, 64f, PartMaterial.Iron));
            p.Add(P("in ring west", 20f, 24f, 62f, 24f, 40f, 64f, PartMaterial.Iron));
            p.Add(P("in ring east", 40f, 24f, 62f, 44f, 40f, 64f, PartMaterial.Iron));

            // The cam shaft along the top of the head, banded with iron.
            p.Add(P("cam shaft", 4f, 92f, 28f, 60f, 100f, 36f, PartMaterial.OakDark, Cams));
            p.Add(P("shaft band west", StemLift, 91f, 27f, 12f, 101f, 37f, PartMaterial.Iron, Cams));
            p.Add(P("shaft band east", 50f, 91f, 27f, 52f, 101f, 37f, PartMaterial.Iron, Cams));
            // Drive collar on the shaft's west end.
            p.Add(P("drive collar", 0f, 84f, 20f, 4f, 108f, 44f, PartMaterial.Iron));

            // The stems, their shoes and tappets, and their cams.
            int g = FirstStem;
            foreach (var x in StemX)
            {
                // Stem tops at Y=118 sit flush with the top of the upper guides. Stems are 6 wide
                // and 13 apart, so the 10-wide shoes and tappets leave 3 units between neighbours.
                p.Add(P("stem " + x, x, 22f, 18f, x + 6f, 118f, 26f, PartMaterial.OakDark, g));
                // The shoe, Y 18..28, wraps the stem's foot at 22. Its underside at 18 sits in the
                // ore, which tops out at 20, and a full lift of StemLift, 10, raises it to 28.
                p.Add(P("shoe " + x, x - 2f, 18f, 16f, x + 8f, 28f, 28f, PartMaterial.Iron, g));
                // The tappet's underside at Y=100 rests on the cam's top.
                p.Add(P("tappet " + x, x - 2f, 100f, 16f, x + 8f, 106f, 28f, PartMaterial.Iron, g));
                // Cams join the Cams group and turn with the shaft, while the stems they lift
                // slide in their own groups.
                p.Add(P("cam " + x, x - 1f, 94f, 22f, x + 7f, 100f, 28f, PartMaterial.Iron, Cams));
                g++;
            }

            return p;
        }

        static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);
        }

        /// <summary>
        /// Model is declared after StemX, and static initializers run in text order. So StemX is
        /// already set when Parts and Groups read it, and it would be null if Model came first.
        /// </summary>
        public static readonly PartModel Model = new PartModel("StampMill", Parts(), Groups());
    }
}
