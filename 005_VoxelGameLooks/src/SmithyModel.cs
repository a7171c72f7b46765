using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The smithy the main shaft comes into.
    ///
    /// The workshop lies along the shaft (long axis along X, the shaft end at
    /// +X): posts and beams with straight ties, a brick forge with its fire,
    /// the anvil and workpiece, the tilt hammer (iron head on an oak helve
    /// lifted by the cams on the shaft), the parts crate, the in and out
    /// rings, and the bearing post and drive collar at the shaft end.
    /// </summary>
    public static class SmithyModel
    {
        /// <summary>
        /// Head, hoop and helve all carry Helve, so the whole lever swings as one. The workpiece
        /// shares Fire with the forge fire and glows with it.
        /// </summary>
        const int Fire = 0, Helve = 1, Cams = 2;
        public const float HammerLift = 13f;
        /// <summary>
        /// The cam ring turns once per shaft turn, so this is four blows to each turn of the cam
        /// ring.
        /// </summary>
        public const float BlowsPerTurn = 4f;

        static System.Collections.Generic.List<ModelPart> Parts()
        {
            var p = new System.Collections.Generic.List<ModelPart>();

            // The footing: a brick sill, the oak floor on it, and the low
            // brick back wall.
            p.Add(P("sill", 0f, 0f, 2f, 192f, 4f, 62f, PartMaterial.Brick));
            // The floor is inset 2 on each side of the sill: 2..190 against 0..192.
            p.Add(P("floor", 2f, 4f, 4f, 190f, 6f, 58f, PartMaterial.Oak));
            p.Add(P("back wall low", 0f, 0f, 58f, 192f, 20f, 62f, PartMaterial.Brick));

            // The back wall above it, open where the in and out rings sit,
            // and its cap.
            p.Add(P("back wall west", 0f, 20f, 58f, 24f, 52f, 62f, PartMaterial.Brick));
            // The gaps left at X 24..40 and 88..104, between Y 20 and 40, are the openings behind
            // the in and out rings. The two fillers over them close the wall from 40 up to 52.
            p.Add(P("back wall mid", 40f, 20f, 58f, 88f, 52f, 62f, PartMaterial.Brick));
            p.Add(P("back wall east", 104f, 20f, 58f, 192f, 52f, 62f, PartMaterial.Brick));
            p.Add(P("back wall over in", 24f, 40f, 58f, 40f, 52f, 62f, PartMaterial.Brick));
            p.Add(P("back wall over out", 88f, 40f, 58f, 104f, 52f, 62f, PartMaterial.Brick));
            p.Add(P("back cap", 0f, 52f, 56f, 192f, 56f, 64f, PartMaterial.Brick));

            // The frame: corner posts, and a beam along the front and the back.
            p.Add(P("post front west", 0f, 6f, 2f, 6f, 60f, 8f, PartMaterial.Oak));
            p.Add(P("post front east", 186f, 6f, 2f, 192f, 60f, 8f, PartMaterial.Oak));
            // The back posts start at Y=56, on top of the back cap rather than at the floor.
            p.Add(P("post back west", 0f, 56f, 56f, 6f, 60f, 62f, PartMaterial.Oak));
            p.Add(P("post back east", 186f, 56f, 56f, 192f, 60f, 62f, PartMaterial.Oak));
            p.Add(P("beam front", 0f, 58f, 2f, 192f, 64f, 8f, PartMaterial.OakDark));
            p.Add(P("beam back", 0f, 56f, 56f, 192f, 62f, 62f, PartMaterial.OakDark));
            // Straight ties between the two beams.
            p.Add(P("tie west", 0f, 58f, 8f, 6f, 62f, 56f, PartMaterial.OakDark));
            p.Add(P("tie mid", 60f, 58f, 8f, 66f, 62f, 56f, PartMaterial.OakDark));
            p.Add(P("tie east", 186f, 58f, 8f, 192f, 62f, 56f, PartMaterial.OakDark));

            // The forge: a brick hearth under a hood, the fire on its coal
            // bed, the stovepipe above the hood.
            p.Add(P("hearth", 6f, 6f, 18f, 58f, 28f, 58f, PartMaterial.Brick));
            // The fire's Y 29..32 overlaps the coal bed's top at 30, so it sits down in the coal.
            p.Add(P("coal bed", 12f, 28f, 22f, 52f, 30f, 52f, PartMaterial.Coal));
            p.Add(P("fire", 22f, 29f, 28f, 42f, 32f, 44f, PartMaterial.Glow, Fire));
            p.Add(P("hood", 8f, 42f, 16f, 58f, 48f, 58f, PartMaterial.Iron));
            p.Add(P("hood upper", 18f, 48f, 24f, 48f, 54f, 56f, PartMaterial.Iron));
            p.Add(P("stovepipe", 28f, 54f, 34f, 38f, 64f, 44f, PartMaterial.Iron));

            // A trough at the back with bars and charcoal, under the in ring.
            p.Add(P("trough floor", 24f, 26f, 50f, 40f, 28f, 62f, PartMaterial.Iron));
            // Bars and charcoal run out to Z=62, the back wall's outer face, under the in ring
            // opening.
            p.Add(P("bars", 25f, 28f, 51f, 39f, 31f, 62f, PartMaterial.Bar));
            p.Add(P("trough charcoal", 26f, 31f, 55f, 38f, 33f, 62f, PartMaterial.Coal));
            // The ring is a 20..44 frame on X and Y, set just outside the back wall at Z 62..64,
            // and it frames the wall's 24..40 opening.
            p.Add(P("in ring top", 20f, 40f, 62f, 44f, 44f, 64f, PartMaterial.Iron));
            p.Add(P("in ring bottom", 20f, 20f, 62f, 44f, 24f, 64f, PartMaterial.Iron));
            p.Add(P("in ring west", 20f, 24f, 62f, 24f, 40f, 64f, PartMaterial.Iron));
            p.Add(P("in ring east", 40f, 24f, 62f, 44f, 40f, 64f, PartMaterial.Iron));

            // The stump with the anvil on it, its horn and its foot.
            p.Add(P("stump", 72f, 6f, 20f, 100f, 22f, 44f, PartMaterial.Oak));
            p.Add(P("anvil", 74f, 22f, 26f, 98f, 30f, 38f, PartMaterial.Iron));
            p.Add(P("anvil horn", 64f, 25f, 29f, 74f, 29f, 35f, PartMaterial.Iron));
            p.Add(P("anvil foot", 78f, 22f, 24f, 94f, 24f, 40f, PartMaterial.Iron));
            // The iron stock on the anvil face, glowing with the fire.
            p.Add(P("workpiece", 80f, 30f, 30f, 92f, 32f, 34f, PartMaterial.Glow, Fire));

            // The tilt hammer that forges it: its head over the anvil, a hoop
            // where it meets the helve.
            p.Add(P("hammer head", 78f, 32f, 26f, 94f, 46f, 38f, PartMaterial.Iron, Helve));
            // The head's underside at Y=32 meets the workpiece's top, so at rest the hammer lies
            // on the stock.
            p.Add(P("hammer hoop", 92f, 38f, 27f, 98f, 46f, 37f, PartMaterial.Iron, Helve));
            // The helve runs from the hoop at X 94, through the pin at 138..144, out over the cam
            // ring at 164..174. The cams lift this tail and the head end drops. The head's far
            // edge is 63 units from the pin's centre, and the tail's end is 35.
            p.Add(P("helve", 94f, 38f, 28f, 176f, 46f, 36f, PartMaterial.OakDark, Helve));

            // The parts crate: floor, south wall, west and east end walls
            // over Z=49..58, with plates and a gear in it.
            p.Add(P("crate floor", 86f, 6f, 46f, 106f, 9f, 58f, PartMaterial.Oak));
            // The south wall spans the crate's full length, and the end walls start at Z=49 behind
            // it.
            p.Add(P("crate south", 86f, 9f, 46f, 106f, 30f, 49f, PartMaterial.Oak));
            p.Add(P("crate west", 86f, 9f, 49f, 89f, 30f, 58f, PartMaterial.Oak));
            p.Add(P("crate east", 103f, 9f, 49f, 106f, 30f, 58f, PartMaterial.Oak));
            p.Add(P("parts plates", 89f, 9f, 49f, 103f, 26f, 62f, PartMaterial.Bar));
            p.Add(P("parts gear", 91f, 26f, 51f, 101f, 32f, 59f, PartMaterial.Iron));

            // The out ring for the finished stock.
            p.Add(P("out ring top", 84f, 40f, 62f, 108f, 44f, 64f, PartMaterial.Iron));
            // Like the in ring, this frames the back wall's 88..104 opening.
            p.Add(P("out ring bottom", 84f, 20f, 62f, 108f, 24f, 64f, PartMaterial.Iron));
            p.Add(P("out ring west", 84f, 24f, 62f, 88f, 40f, 64f, PartMaterial.Iron));
            p.Add(P("out ring east", 104f, 24f, 62f, 108f, 40f, 64f, PartMaterial.Iron));

            // The helve's two posts and the pin it swings on, then the drive
            // shaft with its cam ring, the bearing post and the drive collar
            // at the shaft end.
            p.Add(P("post front", 136f, 6f, 16f, 146f, 58f, 24f, PartMaterial.Oak));
            p.Add(P("post back", 136f, 6f, 40f, 146f, 58f, 48f, PartMaterial.Oak));
            // The pin spans Z 14..50, through both posts at 16..24 and 40..48.
            p.Add(P("pin", 138f, 42f, 14f, 144f, 46f, 50f, PartMaterial.Iron));
            // The shaft ends at X=188, where the collar begins. It rests on the bearing post,
            // whose top at Y=28 is the shaft's underside.
            p.Add(P("drive shaft", 156f, 28f, 28f, 188f, 36f, 36f, PartMaterial.OakDark));
            p.Add(P("cam ring", 164f, 22f, 22f, 174f, 38f, 42f, PartMaterial.Iron, Cams));
            p.Add(P("bearing post", 180f, 6f, 26f, 186f, 28f, 38f, PartMaterial.Oak));
            p.Add(P("drive collar", 188f, 20f, 20f, 192f, 44f, 44f, PartMaterial.Iron));

            return p;
        }

        static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);
        }

        /// <summary>
        /// Each pivot is the centre of its box. For the pin that is (141, 44, 32). For the cam
        /// ring, X 164..174 gives 169, and Y and Z 22..42 give 32. Vector3.back swings the helve
        /// about Z, across the shaft, while the cams turn about X, along it. The fire group sets no
        /// activity, unlike the moving groups.
        /// </summary>
        public static readonly PartModel Model = new PartModel(
            "Smithy",
            Parts(),
            new[]
            {
                new MovingGroup(id: Fire, motion: PartMotion.Glow,
                    pivot: Vector3.zero, axis: Vector3.up, amount: 0f, strokesPerSecond: 0f),
                // The helve swings on its pin, four blows to a turn of the shaft.
                new MovingGroup(id: Helve, motion: PartMotion.Swing,
                    pivot: new Vector3(141f, 44f, 32f), axis: Vector3.back, amount: HammerLift,
                    strokesPerSecond: BlowsPerTurn, bit: MachineActivity.Works),
                // The cam ring turns about X with the shaft, once to its turn.
                new MovingGroup(id: Cams, motion: PartMotion.Turn,
                    pivot: new Vector3(169f, 32f, 32f), axis: Vector3.right,
                    amount: 0f, strokesPerSecond: 1f, bit: MachineActivity.Works),
            });
    }
}
