/*
 * Builds the blast furnace as one static part model made of axis-aligned boxes. Each box is given
 * by two opposite corners, a material and a group number. Parts() fills the list through its local
 * add helper and through Ring, and both create each box with P. The PartModel constructor receives
 * that list together with six moving groups. A part tagged with one of the group constants moves
 * or glows with the group built from that constant, while parts left at -1 stay still. The group
 * constants are const, so Model can use them during static initialisation even though it is
 * declared above them.
 */
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The blast furnace's part model: the granite plinth and masonry shell, the stack tapering
    /// in above its bands, the brick crown with its glowing throat and railing, the casting floor
    /// in front with runner, pigs, slag and rack, and the bellows with their rocker and drive.
    /// </summary>
    public static class BlastFurnaceModel
    {
        /// <summary>
        /// The B board and leather differ from the A pair only in pivot z and in the 0.5f where A
        /// has 0f. Each pivot sits at the base centre of its box: board A spans x 10..44 and z
        /// 74..94, so its centre is (27, z 84), at the board's underside y 26. The leather pivots
        /// sit at y 15, the leather's underside. The rocker's pivot (21, 52.5, 96) is the centre of
        /// its 14..28 by 50..55 by 74..118 box.
        /// </summary>
        public static readonly PartModel Model = new PartModel(
            "BlastFurnace",
            Parts(),
            new[]
            {
                new MovingGroup(Fire, PartMotion.Glow, Vector3.zero, Vector3.up,
                    0f, 0f, MachineActivity.Lit, false, 0f,
                    GroupShown.Always, StrokeCurve.Lift, GroupLevel.None, -1),
                new MovingGroup(BoardA, PartMotion.Slide, new Vector3(27, 26, 84), Vector3.up,
                    BoardLift, 2f, MachineActivity.Driven, true, 0f,
                    GroupShown.Always, StrokeCurve.Lift, GroupLevel.None, -1),
                new MovingGroup(LeatherA, PartMotion.Stretch, new Vector3(27, 15, 84), Vector3.up,
                    BoardLift, 2f, MachineActivity.Driven, true, 0f,
                    GroupShown.Always, StrokeCurve.Lift, GroupLevel.None, -1),
                new MovingGroup(BoardB, PartMotion.Slide, new Vector3(27, 26, 108), Vector3.up,
                    BoardLift, 2f, MachineActivity.Driven, true, 0.5f,
                    GroupShown.Always, StrokeCurve.Lift, GroupLevel.None, -1),
                new MovingGroup(LeatherB, PartMotion.Stretch, new Vector3(27, 15, 108), Vector3.up,
                    BoardLift, 2f, MachineActivity.Driven, true, 0.5f,
                    GroupShown.Always, StrokeCurve.Lift, GroupLevel.None, -1),
                new MovingGroup(Rocker, PartMotion.Rock, new Vector3(21, 52.5f, 96), Vector3.right,
                    10f, 2f, MachineActivity.Driven, true, 0f,
                    GroupShown.Always, StrokeCurve.Lift, GroupLevel.None, -1),
            }
        );

        // The parts' groups.
        private const int Fire = 0;
        /// <summary>
        /// These values equal each group's position in the array above and are the numbers written
        /// onto parts.
        /// </summary>
        private const int BoardA = 1;
        private const int LeatherA = 2;
        private const int BoardB = 3;
        private const int LeatherB = 4;
        private const int Rocker = 5;

        // The bellows' board lift.
        public const float BoardLift = 6f;

        // The bellows' strokes per turn.
        public const float StrokesPerTurn = 2f;

        /// <summary>
        /// Horizontal coordinates run on a 0..192 grid, as the stack's 192 - inset shows. Parts are
        /// appended in the order written, and each Ring call adds four parts.
        /// </summary>
        private static System.Collections.Generic.List<ModelPart> Parts()
        {
            var parts = new System.Collections.Generic.List<ModelPart>();

            // Forwards to P and appends the result; the default group -1 leaves the part
            // unanimated.
            void add(
                string name,
                float x0,
                float y0,
                float z0,
                float x1,
                float y1,
                float z1,
                PartMaterial material,
                int group = -1
            ) =>
                parts.Add(P(name, x0, y0, z0, x1, y1, z1, material, group));

            add("plinth", 2, 0, 2, 190, 8, 190, PartMaterial.Granite);
            add("base core", 60, 8, 60, 188, 128, 188, PartMaterial.Masonry);

            // The three pillars and the lintels over them leave open bays on the front and west
            // between the plinth and y 112, backed by the core from 60 up.
            add("pillar south-west", 4, 8, 4, 40, 128, 40, PartMaterial.Masonry);
            add("pillar north-west", 4, 8, 152, 60, 128, 188, PartMaterial.Masonry);
            add("pillar south-east", 152, 8, 4, 188, 128, 60, PartMaterial.Masonry);
            add("base west lintel", 4, 112, 40, 60, 128, 152, PartMaterial.Masonry);
            add("base front lintel", 40, 112, 4, 152, 128, 60, PartMaterial.Masonry);
            add("inner corner lintel", 40, 112, 40, 60, 128, 60, PartMaterial.Masonry);
            add("lintel iron front", 36, 108, 2, 156, 113, 6, PartMaterial.Iron);
            add("lintel iron west", 2, 108, 36, 6, 113, 156, PartMaterial.Iron);
            add("band low", 3, 124, 3, 189, 128, 189, PartMaterial.Iron);

            // Each course steps in 6 on every side, so course 0 spans 10..182 and course 5 spans
            // 40..152.
            var stacks = new[] { 10, 16, 22, 28, 34, 40 };

            for (var j = 0; j < stacks.Length; j++)
            {
                // Courses are 32 high from y 128. The last starts at 288 and is cut to 304, where
                // the crown sits, so it is only 16 high.
                var y = 128 + 32 * j;

                add($"stack {j}", stacks[j], y, stacks[j], 192 - stacks[j],
                    j == stacks.Length - 1 ? 304 : y + 32, 192 - stacks[j], PartMaterial.Masonry);
            }

            // With an inset of 21, this band stands one unit proud of course 2, which spans y
            // 192..224 at inset 22.
            add("band high", 21, 220, 21, 171, 223, 171, PartMaterial.Iron);

            // The four crown walls enclose the 84..108 square that the throat and the inner ring
            // fill.
            add("crown south", 76, 304, 76, 116, 316, 84, PartMaterial.Brick);
            add("crown north", 76, 304, 108, 116, 316, 116, PartMaterial.Brick);
            add("crown west", 76, 304, 84, 84, 316, 108, PartMaterial.Brick);
            add("crown east", 108, 304, 84, 116, 316, 108, PartMaterial.Brick);
            add("throat", 84, 309, 84, 108, 311, 108, PartMaterial.Glow, Fire);
            // Both spans here are 24, so Ring takes its four-wall branch and stands a square frame
            // on the crown.
            Ring(parts, "in ring", new Vector3(84, 316, 84), new Vector3(108, 320, 108));

            // The eight posts mark the corners and mid-sides of the 42..150 square that the four
            // rails at y 314..317 join.
            foreach (var (x, z) in new[] { (42, 42), (146, 42), (42, 146), (146, 146), (94, 42), (94, 146), (42, 94), (146, 94) })
                add($"rail post {x} {z}", x, 304, z, x + 4, 318, z + 4, PartMaterial.Oak);

            add("rail south", 42, 314, 42, 150, 317, 46, PartMaterial.Oak);
            add("rail north", 42, 314, 146, 150, 317, 150, PartMaterial.Oak);
            add("rail west", 42, 314, 46, 46, 317, 146, PartMaterial.Oak);
            add("rail east", 146, 314, 46, 150, 317, 146, PartMaterial.Oak);

            // The tap hole sits just in front of the core face at z 60. The runner glows for z
            // 44..59 next to it and is plain pig iron from z 18..44.
            add("tap hole", 90, 10, 59, 102, 22, 60, PartMaterial.Glow, Fire);
            add("sand bed", 40, 8, 4, 152, 10, 60, PartMaterial.Sand);
            add("runner hot", 93, 10, 44, 99, 12, 59, PartMaterial.Glow, Fire);
            add("runner", 93, 10, 18, 99, 12, 44, PartMaterial.PigIron);

            for (var j = 0; j < 2; j++)
            {
                // This gives two rows of pigs, at z 26..31 and 40..45, on each side of the
                // runner's x 93..99.
                var k = 26 + 14 * j;

                add($"pig west {j}", 54, 10, k, 90, 11.5f, k + 5, PartMaterial.PigIron);
                add($"pig east {j}", 102, 10, k, 138, 11.5f, k + 5, PartMaterial.PigIron);
            }

            add("slag heap", 120, 10, 6, 140, 20, 20, PartMaterial.Slag);

            add("rack", 86, 10, 4, 106, 24, 18, PartMaterial.Iron);
            add("pigs stacked low", 87, 24, 5, 105, 28, 17, PartMaterial.PigIron);
            add("pigs stacked high", 89, 28, 7, 103, 32, 15, PartMaterial.PigIron);

            // The span in z is 4, so Ring takes its thin-in-Z branch and builds an upright frame
            // in the XY plane.
            Ring(parts, "out ring", new Vector3(84, 20, 0), new Vector3(108, 44, 4));

            // Each bellows is a fixed bottom board, a leather from y 15 to 26 inset by 2 in x and
            // 1 in z, and a top board from 26 to 29. Only the leather and the top board carry
            // groups.
            add("bellows bed", 8, 8, 66, 58, 12, 126, PartMaterial.Oak);
            add("bellows a bottom", 10, 12, 74, 44, 15, 94, PartMaterial.Oak);
            add("bellows a leather", 12, 15, 75, 42, 26, 93, PartMaterial.Leather, LeatherA);
            add("bellows a top", 10, 26, 74, 44, 29, 94, PartMaterial.Oak, BoardA);
            add("bellows b bottom", 10, 12, 98, 44, 15, 118, PartMaterial.Oak);
            add("bellows b leather", 12, 15, 99, 42, 26, 117, PartMaterial.Leather, LeatherB);
            add("bellows b top", 10, 26, 98, 44, 29, 118, PartMaterial.Oak, BoardB);

            // The nozzles run from the bellows' end at x 44 to the glowing tuyere at x 59..60,
            // just before the core face.
            add("nozzle a", 44, 18, 82, 60, 22, 86, PartMaterial.Iron);
            add("nozzle b", 44, 18, 106, 60, 22, 110, PartMaterial.Iron);
            add("tuyere", 59, 16, 80, 60, 24, 112, PartMaterial.Glow, Fire);

            // The machine.
            add("drive collar", 0, 20, 84, 4, 44, 108, PartMaterial.Iron);
            add("drive post", 0, 8, 90, 6, 20, 102, PartMaterial.Oak);
            add("drive stub", 4, 28, 92, 20, 36, 100, PartMaterial.Iron);
            // Each rod spans from its top board's upper face at y 29 to the rocker's underside at
            // y 50. It carries its board's group, so it lifts with the board rather than with the
            // rocker.
            add("rocker post", 18, 12, 92, 24, 50, 100, PartMaterial.Oak);
            add("rocker", 14, 50, 74, 28, 55, 118, PartMaterial.OakDark, Rocker);
            add("rod a", 20, 29, 82, 23, 50, 86, PartMaterial.Iron, BoardA);
            add("rod b", 20, 29, 106, 23, 50, 110, PartMaterial.Iron, BoardB);

            return parts;
        }

        /// <summary>
        /// Builds four iron bars, 4 units thick, inside the box lo..hi and picks the frame's plane
        /// by whichever span is under 5. X is tested first.
        /// </summary>
        private static void Ring(
            System.Collections.Generic.List<ModelPart> parts,
            string name,
            Vector3 lo,
            Vector3 hi
        )
        {
            var span = hi - lo;

            // The top and bottom bars run full depth, and the side walls fill only y lo+4..hi-4 so
            // they do not overlap them.
            if (span.x < 5)
            {
                // A thin ring across X - top, bottom and a wall down each side.
                parts.Add(P($"{name} top", lo.x, hi.y - 4, lo.z, hi.x, hi.y, hi.z, PartMaterial.Iron));
                parts.Add(P($"{name} bottom", lo.x, lo.y, lo.z, hi.x, lo.y + 4, hi.z, PartMaterial.Iron));
                parts.Add(P($"{name} a", lo.x, lo.y + 4, lo.z, hi.x, hi.y - 4, lo.z + 4, PartMaterial.Iron));
                parts.Add(P($"{name} b", lo.x, lo.y + 4, hi.z - 4, hi.x, hi.y - 4, hi.z, PartMaterial.Iron));
                return;
            }

            // For the out ring, lo (84,20,0) and hi (108,44,4) give a top at y 40..44, a bottom at
            // 20..24, and sides at x 84..88 and 104..108 between them.
            if (span.z < 5)
            {
                parts.Add(P($"{name} top", lo.x, hi.y - 4, lo.z, hi.x, hi.y, hi.z, PartMaterial.Iron));
                parts.Add(P($"{name} bottom", lo.x, lo.y, lo.z, hi.x, lo.y + 4, hi.z, PartMaterial.Iron));
                parts.Add(P($"{name} a", lo.x, lo.y + 4, lo.z, lo.x + 4, hi.y - 4, hi.z, PartMaterial.Iron));
                parts.Add(P($"{name} b", hi.x - 4, lo.y + 4, lo.z, hi.x, hi.y - 4, hi.z, PartMaterial.Iron));
                return;
            }

            // The walls run full height. Here c and d fit between a and b in z, so the corners are
            // not doubled: for the in ring, a is z 84..88, b is 104..108, and c and d cover
            // 88..104.
            parts.Add(P($"{name} a", lo.x, lo.y, lo.z, hi.x, hi.y, lo.z + 4, PartMaterial.Iron));
            parts.Add(P($"{name} b", lo.x, lo.y, hi.z - 4, hi.x, hi.y, hi.z, PartMaterial.Iron));
            parts.Add(P($"{name} c", lo.x, lo.y, lo.z + 4, lo.x + 4, hi.y, hi.z - 4, PartMaterial.Iron));
            parts.Add(P($"{name} d", hi.x - 4, lo.y, lo.z + 4, hi.x, hi.y, hi.z - 4, PartMaterial.Iron));
        }

        /// <summary>
        /// Corners are passed through unchanged, so callers give the low corner first.
        /// </summary>
        private static ModelPart P(
            string name,
            float x0,
            float y0,
            float z0,
            float x1,
            float y1,
            float z1,
            PartMaterial material,
            int group = -1
        ) =>
            new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group, null, 0f);
    }
}
