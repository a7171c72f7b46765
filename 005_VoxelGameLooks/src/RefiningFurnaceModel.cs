namespace VoxelGame.Looks
{
    using System.Collections.Generic;
    using UnityEngine;
    using PinBit = VoxelGame.Core.Simulation.MachineActivity;

    /// <summary>
    /// A furnace fed with charge from a hopper and casting ingots on a bench
    /// beside it. The bellows rise and fall on their stroke, the work fire glows
    /// while the furnace works, and the first ingot cools from its glow.
    /// </summary>
    public static class RefiningFurnaceModel
    {
        /// <summary>
        /// A part given one of these ids moves with the MovingGroup of the same id in Model. Parts
        /// left at the default -1 match none of them.
        /// </summary>
        private const int Fire = 0;
        private const int Board = 1;
        private const int Leather = 2;

        /// <summary>The travel of the bellows board's stroke.</summary>
        public const float BoardLift = 4f;

        private static List<ModelPart> Parts()
        {
            var p = new List<ModelPart>();

            p.Add(P("plinth", 14, 0, 6, 62, 6, 50, PartMaterial.OakDark));
            p.Add(P("body", 16, 6, 8, 60, 40, 48, PartMaterial.CastIron));
            p.Add(P("band", 15, 18, 7, 61, 20, 49, PartMaterial.Iron));

            // Vault and flue.
            p.Add(P("vault low", 20, 40, 12, 56, 46, 44, PartMaterial.CastIron));
            p.Add(P("vault high", 24, 46, 16, 52, 50, 40, PartMaterial.CastIron));
            p.Add(P("flue", 34, 50, 22, 48, 64, 36, PartMaterial.CastIron));

            // Work door.
            p.Add(P("work door", 28, 10, 6, 48, 30, 8, PartMaterial.Iron));
            p.Add(P("work fire", 32, 14, 5, 44, 24, 6, PartMaterial.Glow, Fire));

            // Charging hopper.
            p.Add(P("in ring top", 20, 40, 62, 44, 44, 64, PartMaterial.Iron));
            p.Add(P("in ring bottom", 20, 20, 62, 44, 24, 64, PartMaterial.Iron));
            p.Add(P("in ring west", 20, 24, 62, 24, 40, 64, PartMaterial.Iron));
            p.Add(P("in ring east", 40, 24, 62, 44, 40, 64, PartMaterial.Iron));
            p.Add(P("hopper back over", 14, 44, 61, 50, 62, 63, PartMaterial.Iron));
            p.Add(P("hopper back west", 14, 16, 61, 20, 44, 63, PartMaterial.Iron));
            p.Add(P("hopper back east", 44, 16, 61, 50, 44, 63, PartMaterial.Iron));
            p.Add(P("hopper west", 14, 16, 48, 17, 62, 61, PartMaterial.Iron));
            p.Add(P("hopper east", 47, 16, 48, 50, 62, 61, PartMaterial.Iron));
            p.Add(P("hopper front", 17, 40, 48, 47, 62, 50, PartMaterial.Iron));
            p.Add(P("hopper floor", 17, 14, 48, 47, 17, 61, PartMaterial.Iron));

            // The charge fills the hopper's inside exactly: x 17..47 between the side walls, y
            // from the floor top at 17, and z 50..61 between front and back. The sticks lie on it
            // from y 59.
            p.Add(P("charge", 17, 17, 50, 47, 59, 61, PartMaterial.Ore));

            p.Add(P("sticks", 20, 59, 52, 44, 61, 55, PartMaterial.Log));
            p.Add(P("sticks two", 22, 59, 56, 46, 61, 59, PartMaterial.Log));

            // Hopper legs.
            p.Add(P("hopper leg west", 16, 0, 56, 20, 14, 60, PartMaterial.Iron));
            p.Add(P("hopper leg east", 44, 0, 56, 48, 14, 60, PartMaterial.Iron));

            // Bellows.
            p.Add(P("bellows bed", 2, 0, 14, 14, 4, 50, PartMaterial.Oak));
            p.Add(P("bellows bottom", 2, 4, 16, 14, 6, 48, PartMaterial.Oak));

            p.Add(P("bellows leather", 3, 6, 17, 13, 13, 47,
                    PartMaterial.Leather, Leather));

            p.Add(P("bellows top", 2, 13, 16, 14, 15, 48, PartMaterial.Oak, Board));

            p.Add(P("nozzle", 12, 8, 29, 18, 12, 35, PartMaterial.Iron));

            // The coupling and the stock between it and the machine.
            p.Add(P("drive collar", 0, 20, 20, 4, 44, 44, PartMaterial.Iron));
            p.Add(P("drive stub", 4, 28, 28, 10, 36, 36, PartMaterial.Iron));

            // The crank rod is in Board, so it rises and falls with the bellows top.
            p.Add(P("crank rod", 7, 15, 30, 10, 28, 34, PartMaterial.Iron, Board));

            p.Add(P("spout", 60, 32, 26, 72, 35, 38, PartMaterial.Copper));
            // This glows with the work fire's group, with Copper passed as its cold material.
            p.Add(P("spout copper", 60, 35, 29, 72, 36, 35, PartMaterial.Glow, Fire,
                    PartMaterial.Copper));

            // Stand.
            p.Add(P("leg front west", 68, 0, 12, 72, 24, 16, PartMaterial.Oak));
            p.Add(P("leg back west", 68, 0, 48, 72, 24, 52, PartMaterial.Oak));
            p.Add(P("leg front east", 118, 0, 12, 122, 24, 16, PartMaterial.Oak));
            p.Add(P("leg back east", 118, 0, 48, 122, 24, 52, PartMaterial.Oak));
            p.Add(P("bench top", 66, 24, 10, 124, 28, 54, PartMaterial.Oak));
            p.Add(P("pole", 66, 28, 47, 112, 31, 50, PartMaterial.Log));

            // A chute for the ingots.
            p.Add(P("chute floor", 112, 28, 22, 124, 31, 42, PartMaterial.Iron));
            p.Add(P("chute side front", 112, 31, 20, 124, 35, 22, PartMaterial.Iron));
            p.Add(P("chute side back", 112, 31, 42, 124, 35, 44, PartMaterial.Iron));
            p.Add(P("chute ingots low", 113, 31, 23, 123, 34, 41, PartMaterial.Copper));
            p.Add(P("chute ingots high", 115, 34, 25, 121, 37, 39, PartMaterial.Copper));

            p.Add(P("out ring top", 124, 40, 20, 128, 44, 44, PartMaterial.Iron));
            p.Add(P("out ring bottom", 124, 20, 20, 128, 24, 44, PartMaterial.Iron));
            p.Add(P("out ring front", 124, 24, 20, 128, 40, 24, PartMaterial.Iron));
            p.Add(P("out ring back", 124, 24, 40, 128, 40, 44, PartMaterial.Iron));

            // Mould range x[66+16i, 80+16i] y[28.0, 32.0] z[18, 44] for i in 0..2
            for (int i = 0; i < 3; i++)
            {
                // x0 is 66, 82 and 98. Each 14-wide mould leaves a 2 gap, and the last ends at
                // 112, where the chute begins.
                float x0 = 66 + 16 * i;
                p.Add(P($"mould {i}", x0, 28, 18, x0 + 14, 32, 44, PartMaterial.Iron));
                // Only the first ingot joins Fire, so it glows with the fire and gets Copper as
                // its cold material. The other two are plain Copper.
                p.Add(i == 0
                    ? P($"ingot {i}", x0 + 2, 32, 21, x0 + 12, 33.5f, 41, PartMaterial.Glow, Fire, PartMaterial.Copper)
                    : P($"ingot {i}", x0 + 2, 32, 21, x0 + 12, 33.5f, 41, PartMaterial.Copper));
            }

            return p;
        }

        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
                                   PartMaterial material, int group = -1,
                                   System.Nullable<PartMaterial> cold = null)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1),
                                 material, group, cold);
        }

        /// <summary>
        /// The fire glows under Works or Lit, while the board and leather move only under
        /// Driven. Both share BoardLift, rate 1 and the Lift curve, so their strokes stay matched.
        /// The board's pivot y 13 is its underside, and the leather's y 6 is the base of its 6..13
        /// span.
        /// </summary>
        public static readonly PartModel Model = new PartModel("RefiningFurnace", Parts(), new[]
        {
            new MovingGroup(Fire, PartMotion.Glow, Vector3.zero, Vector3.up, 0, 0,
                            PinBit.Works | PinBit.Lit,
                            false, 0, GroupShown.Always, StrokeCurve.Lift),
            new MovingGroup(Board, PartMotion.Slide, new Vector3(8, 13, 32), Vector3.up,
                            BoardLift, 1, PinBit.Driven,
                            true, 0, GroupShown.Always, StrokeCurve.Lift),
            new MovingGroup(Leather, PartMotion.Stretch, new Vector3(8, 6, 32), Vector3.up,
                            BoardLift, 1, PinBit.Driven,
                            true, 0, GroupShown.Always, StrokeCurve.Lift),
        });
    }
}
