using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    /// <summary>
    /// A small blast furnace with a pair of bellows beside it. A rocker
    /// driven from the main shaft pumps the two bellows boards in turn,
    /// and the fire glows in the throat and at the tap.
    /// </summary>
    public static class ShaftFurnaceModel
    {
        /// <summary>
        /// Group ids index the moving groups in Model, and a part left at the default group of -1
        /// never moves. The throat, tap hole and drip share Fire so they glow as one. Each rod
        /// shares its board's group so it rides with that board.
        /// </summary>
        const int Fire = 0, FrontBoard = 1, FrontLeather = 2,
            BackBoard = 3, BackLeather = 4, Rocker = 5;

        /// <summary>
        /// How far a bellows board rises over one stroke.
        /// </summary>
        public const float BoardLift = 6f;

        /// <summary>
        /// Bellows strokes per turn of the main shaft.
        /// </summary>
        public const float StrokesPerTurn = 2f;

        /// <summary>
        /// Each part is a box from its first corner to its second. The furnace stands in X 0..64,
        /// and the bellows and drive fill X 62..128.
        /// </summary>
        static System.Collections.Generic.List<ModelPart> Parts()
        {
            var p = new System.Collections.Generic.List<ModelPart>();
            p.Add(P("plinth", 4f, 0f, 4f, 60f, 12f, 60f, PartMaterial.Granite));
            p.Add(P("body", 8f, 12f, 8f, 56f, 70f, 56f, PartMaterial.Firebrick));
            // A shoulder where the body narrows into the stack, so the
            // stack stands on a ledge instead of stepping straight off a wall.
            p.Add(P("shoulder", 10f, 70f, 10f, 54f, 74f, 54f, PartMaterial.Firebrick));
            p.Add(P("stack", 12f, 74f, 12f, 52f, 124f, 52f, PartMaterial.Firebrick));
            p.Add(P("hoop low", 7f, 28f, 7f, 57f, 31f, 57f, PartMaterial.Iron));
            // The hoop girdling the body higher up.
            p.Add(P("hoop mid", 7f, 56f, 7f, 57f, 59f, 57f, PartMaterial.Iron));
            // The hoop banding the stack.
            p.Add(P("hoop high", 11f, 100f, 11f, 53f, 103f, 53f, PartMaterial.Iron));
            // The throat: the open top where the charge falls in, and where
            // the fire shows when it is hot. A four-sided ring, clear up the
            // middle.
            p.Add(P("throat", 24f, 123f, 24f, 40f, 125f, 40f, PartMaterial.Glow, Fire));
            // The front and back bars span the full 20..44, while the side bars fill only 24..40
            // between them. That keeps the corners from doubling and leaves a 24..40 opening, the
            // throat's size.
            p.Add(P("ring front", 20f, 124f, 20f, 44f, 128f, 24f, PartMaterial.Iron));
            p.Add(P("ring back", 20f, 124f, 40f, 44f, 128f, 44f, PartMaterial.Iron));
            p.Add(P("ring west", 20f, 124f, 24f, 24f, 128f, 40f, PartMaterial.Iron));
            p.Add(P("ring east", 40f, 124f, 24f, 44f, 128f, 40f, PartMaterial.Iron));
            // Stays from the ring out to the stack's front and back edges.
            p.Add(P("ring stay front", 30f, 124f, 12f, 34f, 126f, 20f, PartMaterial.Iron));
            // The front stay runs Z 12..20, from the stack face to the ring, and this one mirrors
            // it at 44..52.
            p.Add(P("ring stay back", 30f, 124f, 44f, 34f, 126f, 52f, PartMaterial.Iron));
            // The tap: a square hole low on the body where the iron is let go,
            // with a clay plate lipping its underside so the stream starts
            // clear of the wall.
            p.Add(P("tap hole", 7f, 24f, 26f, 8f, 36f, 38f, PartMaterial.Glow, Fire));
            // The lip's top at Y=24 is the bottom of the tap hole, and the drip lies one unit
            // thick on that top.
            p.Add(P("tap lip", 4f, 12f, 22f, 8f, 24f, 42f, PartMaterial.Clay));
            p.Add(P("tap drip", 4f, 24f, 29f, 8f, 25f, 35f, PartMaterial.Glow, Fire));
            // Its square iron frame.
            p.Add(P("tap ring top", 0f, 40f, 20f, 4f, 44f, 44f, PartMaterial.Iron));
            // The frame is 20..44 on both Y and Z, which leaves a 24..40 opening round the 26..38
            // hole.
            p.Add(P("tap ring bottom", 0f, 20f, 20f, 4f, 24f, 44f, PartMaterial.Iron));
            p.Add(P("tap ring front", 0f, 24f, 20f, 4f, 40f, 24f, PartMaterial.Iron));
            p.Add(P("tap ring back", 0f, 24f, 40f, 4f, 40f, 44f, PartMaterial.Iron));
            // The bellows frame: two sills and an oak bed, with boards over
            // a leather pump body that swells and folds with the stroke.
            p.Add(P("sill front", 62f, 0f, 6f, 126f, 5f, 12f, PartMaterial.Oak));
            p.Add(P("sill back", 62f, 0f, 52f, 126f, 5f, 58f, PartMaterial.Oak));
            p.Add(P("bed", 72f, 5f, 10f, 122f, 9f, 54f, PartMaterial.Oak));
            // Each bellows is a stack: bottom board Y 9..12, leather 12..22, top board 22..25. The
            // leather is inset 2 on X and 1 on Z inside the boards.
            p.Add(P("bellows front bottom", 74f, 9f, 12f, 120f, 12f, 30f, PartMaterial.Oak));
            p.Add(P("bellows front leather", 76f, 12f, 13f, 118f, 22f, 29f, PartMaterial.Leather, FrontLeather));
            p.Add(P("bellows front top", 74f, 22f, 12f, 120f, 25f, 30f, PartMaterial.Oak, FrontBoard));
            p.Add(P("bellows back bottom", 74f, 9f, 34f, 120f, 12f, 52f, PartMaterial.Oak));
            p.Add(P("bellows back leather", 76f, 12f, 35f, 118f, 22f, 51f, PartMaterial.Leather, BackLeather));
            p.Add(P("bellows back top", 74f, 22f, 34f, 120f, 25f, 52f, PartMaterial.Oak, BackBoard));
            // The nozzles through the wall, into the tuyere.
            p.Add(P("nozzle front", 62f, 14f, 18f, 76f, 18f, 24f, PartMaterial.Iron));
            p.Add(P("nozzle back", 62f, 14f, 40f, 76f, 18f, 46f, PartMaterial.Iron));
            // The tuyere block inside, where the blast turns into the fire.
            p.Add(P("tuyere", 54f, 10f, 14f, 64f, 22f, 50f, PartMaterial.Clay));
            // The drive: a collar on the main shaft, a stub from it, and the
            // crank post.
            p.Add(P("drive collar", 124f, 20f, 20f, 128f, 44f, 44f, PartMaterial.Iron));
            p.Add(P("drive stub", 108f, 28f, 28f, 124f, 36f, 36f, PartMaterial.Iron));
            p.Add(P("crank post", 102f, 9f, 26f, 110f, 40f, 38f, PartMaterial.Oak));
            // The rocker over the bellows, with a rod down to each top board.
            p.Add(P("rocker", 84f, 40f, 28f, 112f, 45f, 36f, PartMaterial.OakDark, Rocker));
            // A rod's foot at Y=25 rests on its top board.
            p.Add(P("rod front", 88f, 25f, 20f, 92f, 40f, 24f, PartMaterial.Iron, FrontBoard));
            p.Add(P("rod back", 88f, 25f, 40f, 92f, 40f, 44f, PartMaterial.Iron, BackBoard));
            return p;
        }

        static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);
        }

        /// <summary>
        /// Board pivots sit mid-board: X 97 is halfway along 74..120, and Z 21 and 43 are the
        /// middles of 12..30 and 34..52. Board and leather share travel and turns, so as both rise
        /// by BoardLift, 6, the leather pivoted at its base Y=12 keeps its top under the board, at
        /// Y=28 when full. With two strokes to a turn, the back's half-stroke lag is a quarter turn
        /// of the shaft. The rocker's pin is at X 106, over the crank post's 102..110, not at the
        /// middle of the rocker's 84..112.
        /// </summary>
        public static readonly PartModel Model = new PartModel(
            "ShaftFurnace",
            Parts(),
            new[]
            {
                new MovingGroup(id: Fire, motion: PartMotion.Glow,
                    pivot: Vector3.zero, axis: Vector3.up, amount: 0f, strokesPerSecond: 0f),
                // Each top board slides with its rod and its leather stretches
                // with it; the back side runs half a stroke behind the front.
                new MovingGroup(id: FrontBoard, motion: PartMotion.Slide,
                    pivot: new Vector3(97f, 22f, 21f), axis: Vector3.up,
                    amount: BoardLift, strokesPerSecond: StrokesPerTurn,
                    bit: MachineActivity.Works),
                new MovingGroup(id: FrontLeather, motion: PartMotion.Stretch,
                    pivot: new Vector3(97f, 12f, 21f), axis: Vector3.up,
                    amount: BoardLift, strokesPerSecond: StrokesPerTurn,
                    bit: MachineActivity.Works),
                new MovingGroup(id: BackBoard, motion: PartMotion.Slide,
                    pivot: new Vector3(97f, 22f, 43f), axis: Vector3.up,
                    amount: BoardLift, strokesPerSecond: StrokesPerTurn,
                    bit: MachineActivity.Works, offset: 0.5f),
                new MovingGroup(id: BackLeather, motion: PartMotion.Stretch,
                    pivot: new Vector3(97f, 12f, 43f), axis: Vector3.up,
                    amount: BoardLift, strokesPerSecond: StrokesPerTurn,
                    bit: MachineActivity.Works, offset: 0.5f),
                // The rocker rocks about its pin with the strokes.
                new MovingGroup(id: Rocker, motion: PartMotion.Rock,
                    pivot: new Vector3(106f, 42.5f, 32f), axis: Vector3.right,
                    amount: 12f, strokesPerSecond: StrokesPerTurn,
                    bit: MachineActivity.Works),
            });
    }
}
