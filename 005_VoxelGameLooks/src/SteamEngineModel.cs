/*
 * Builds a steam engine as a list of named boxes, each given by two corners, and ties some of them
 * by group number to the motions listed in Model. Parts() adds every box, almost all through P,
 * which tags each box with a group; a loop of two-metre slices then generates the fly-wheel rim.
 * Model is a static readonly field, so Parts() runs once, when the class is first used. Each
 * MovingGroup entry pivots on a point taken from the centre or edge of the boxes it moves.
 */
using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// A stationary steam engine: a bed carrying the fly-wheel and crank, the cylinder on its
    /// columns with guide bars, piston rod, crosshead and connecting rod, a fly-ball governor,
    /// and a brick setting carrying the boiler, its fittings and the stack. Coordinates are
    /// metres, the engine running off in +X over a footprint of (0,0)-(192,64).
    ///
    /// While running the fire glows and the crank, crosshead, rod and governor move; the
    /// governor's balls and sleeve follow its speed.
    /// </summary>
    public static class SteamEngineModel
    {
        /// <summary>
        /// Group numbers: a box carrying one of these is matched to the MovingGroup entry with the
        /// same number in Model; BallFront and BallBack each cover an arm and a ball.
        /// </summary>
        const int Fire = 0;
        const int Crank = 1;
        const int Crosshead = 2;
        const int Rod = 3;
        const int Governor = 4;
        const int BallFront = 5;
        const int BallBack = 6;
        const int Sleeve = 7;

        /// <summary>
        /// These public sizes repeat numbers written as literals below. 32 is the crankshaft's
        /// centre height and depth, 784 and 484 in the rim loop are 28 and 22 squared, and 16,
        /// 23.6, 25 and 6 are the amounts given to the crosshead, rod, balls and sleeve in Model.
        /// Changing a constant alone changes none of those literals.
        /// </summary>
        public const float WheelY = 32;
        public const float WheelZ = 32;
        public const float WheelOuter = 28;
        public const float WheelInner = 22;
        public const float Stroke = 16;
        public const float RodRock = 23.6f;
        public const float BallRise = 25;
        public const float SleeveLift = 6;

        static List<ModelPart> Parts()
        {
            var p = new List<ModelPart>();

            // --- the bed, its foundation and the drive side ---
            p.Add(P("bed", 2, 0, 4, 128, 4, 60, PartMaterial.Granite));
            // A 24-metre square at y and z 20 to 44 on the west face, the same extent as the water
            // flange on the east face at x 188 to 192.
            p.Add(P("drive collar", 0, 20, 20, 4, 44, 44, PartMaterial.Iron));
            p.Add(P("crankshaft", 4, 28, 28, 98, 36, 36, PartMaterial.Steel, Crank));
            p.Add(P("pedestal west", 8, 4, 24, 18, 28, 40, PartMaterial.CastIron));
            p.Add(P("pedestal mid", 40, 4, 24, 50, 26, 40, PartMaterial.CastIron));
            p.Add(P("gear box", 38, 36, 24, 52, 46, 40, PartMaterial.CastIron));
            p.Add(P("governor column", 43, 46, 30, 47, 104, 34, PartMaterial.Steel, Governor));
            // Each arm ends at the column's side, z 30 for the front and 34 for the back, which is
            // where the ball groups pivot in Model.
            p.Add(P("governor arm front", 43, 90, 22, 47, 92, 30, PartMaterial.Steel, BallFront));
            p.Add(P("governor arm back", 43, 90, 34, 47, 92, 42, PartMaterial.Steel, BallBack));
            p.Add(P("governor ball front", 40, 84, 14, 50, 94, 24, PartMaterial.Brass, BallFront));
            p.Add(P("governor ball back", 40, 84, 40, 50, 94, 50, PartMaterial.Brass, BallBack));
            p.Add(P("governor sleeve", 41, 70, 28, 49, 76, 36, PartMaterial.Brass, Sleeve));
            p.Add(P("governor cap", 41, 104, 28, 49, 108, 36, PartMaterial.Brass, Governor));

            // --- the fly-wheel hub; the rim and spokes follow at the end ---
            p.Add(P("flywheel hub", 22, 26, 26, 34, 38, 38, PartMaterial.CastIron, Crank));

            // --- the valve side: columns, entablature, cylinder, valve chest ---
            p.Add(P("column front west", 70, 4, 8, 78, 86, 16, PartMaterial.CastIron));
            p.Add(P("column back west", 70, 4, 48, 78, 86, 56, PartMaterial.CastIron));
            p.Add(P("column front east", 114, 4, 8, 122, 86, 16, PartMaterial.CastIron));
            p.Add(P("column back east", 114, 4, 48, 122, 86, 56, PartMaterial.CastIron));
            p.Add(P("entablature", 68, 86, 6, 124, 92, 58, PartMaterial.CastIron));
            p.Add(P("cylinder", 78, 92, 14, 114, 122, 50, PartMaterial.CastIron));
            p.Add(P("cylinder lagging", 80, 96, 13, 112, 118, 14, PartMaterial.Brass));
            p.Add(P("cylinder cover", 76, 122, 12, 116, 126, 52, PartMaterial.CastIron));
            p.Add(P("valve chest", 114, 96, 20, 124, 120, 44, PartMaterial.CastIron));

            // --- the gear: guide bars, piston rod, crosshead, connecting rod ---
            p.Add(P("guide west", 84, 40, 28, 86, 86, 36, PartMaterial.Steel));
            p.Add(P("guide east", 106, 40, 28, 108, 86, 36, PartMaterial.Steel));
            // Runs from the crosshead's top at y 64 to the cylinder's underside at y 92 and shares
            // the Crosshead group with it.
            p.Add(P("piston rod", 94, 64, 30, 98, 92, 34, PartMaterial.Steel, Crosshead));
            p.Add(P("crosshead", 86, 56, 28, 106, 64, 36, PartMaterial.Steel, Crosshead));
            p.Add(P("connecting rod", 94, 38, 30, 98, 56, 34, PartMaterial.Steel, Rod));
            p.Add(P("crank web", 90, 24, 26, 100, 44, 38, PartMaterial.CastIron, Crank));
            p.Add(P("main bearing", 62, 4, 22, 72, 28, 42, PartMaterial.CastIron));

            // --- the setting: brick carrying the boiler, the fire under it ---
            p.Add(P("setting back", 132, 4, 24, 188, 48, 60, PartMaterial.BrickLightSoot));
            p.Add(P("setting front west", 132, 4, 4, 146, 48, 24, PartMaterial.BrickLightSoot));
            p.Add(P("setting front east", 174, 4, 4, 188, 48, 24, PartMaterial.BrickLightSoot));
            p.Add(P("setting over fire", 146, 44, 4, 174, 48, 24, PartMaterial.BrickLightSoot));
            p.Add(P("fire sill", 146, 4, 4, 174, 8, 24, PartMaterial.Granite));
            // Built directly rather than through P because it passes CastIron as a sixth argument,
            // which P has no parameter for; it is the only part in group Fire.
            p.Add(new ModelPart("grate glow", new Vector3(150, 12, 23), new Vector3(170, 36, 24), PartMaterial.Glow, Fire, PartMaterial.CastIron));
            p.Add(P("coal heap", 150, 8, 8, 170, 14, 22, PartMaterial.Coal));

            // --- the boiler: its ring, its drum, its fittings ---
            p.Add(P("in ring top", 148, 40, 0, 172, 44, 4, PartMaterial.Iron));
            p.Add(P("in ring bottom", 148, 20, 0, 172, 24, 4, PartMaterial.Iron));
            p.Add(P("in ring west", 148, 24, 0, 152, 40, 4, PartMaterial.Iron));
            p.Add(P("in ring east", 168, 24, 0, 172, 40, 4, PartMaterial.Iron));
            p.Add(P("drum", 138, 48, 10, 182, 124, 54, PartMaterial.BoilerPlate));
            p.Add(P("drum band low", 137, 60, 9, 183, 62, 55, PartMaterial.Iron));
            p.Add(P("drum band mid", 137, 90, 9, 183, 92, 55, PartMaterial.Iron));
            p.Add(P("drum band high", 137, 116, 9, 183, 118, 55, PartMaterial.Iron));
            p.Add(P("dome", 146, 124, 18, 174, 128, 46, PartMaterial.BoilerPlate));
            p.Add(P("steam pipe", 122, 108, 28, 138, 114, 36, PartMaterial.Copper));
            p.Add(P("safety valve", 166, 128, 46, 172, 138, 52, PartMaterial.Brass));
            p.Add(P("water gauge", 176, 70, 8, 180, 100, 10, PartMaterial.Brass));
            p.Add(P("feed pipe", 182, 28, 28, 188, 36, 36, PartMaterial.Copper));
            p.Add(P("water flange", 188, 20, 20, 192, 44, 44, PartMaterial.Copper));

            // --- the stack ---
            p.Add(P("stack", 150, 128, 22, 170, 312, 42, PartMaterial.Iron));
            p.Add(P("stack band a", 149, 180, 21, 171, 183, 43, PartMaterial.Iron));
            p.Add(P("stack band b", 149, 250, 21, 171, 253, 43, PartMaterial.Iron));
            p.Add(P("stack cap", 146, 312, 18, 174, 320, 46, PartMaterial.Iron));

            // --- the fly-wheel rim and spokes ---
            // The rim is a ring of two-metre slices, each cut to z = 32 +- sqrt(28^2 - dy^2) and
            // left open inside sqrt(22^2 - dy^2), so the wheel is annular.
            for (float y = 4; y < 60; y += 2)
            {
                // The distance from the slice's middle height, y + 1, to the axle height 32; for y
                // = 30 it is 1, for y = 4 it is 27.
                float dy = Mathf.Abs(y + 1 - 32);
                // Half-width of the outer circle at this height, clamped at zero so the root never
                // sees a negative; for dy = 1 it is sqrt(783), about 27.98.
                float rim = Mathf.Sqrt(Mathf.Max(0f, 784 - dy * dy));
                // Half-width of the hole; at dy 22 or more the slice lies above or below the hole
                // and gets 0, which also keeps the root's argument from going negative.
                float inner = dy < 22 ? Mathf.Sqrt(484 - dy * dy) : 0;
                // Slices less than a metre wide are dropped.
                if (rim < 1) continue;
                // With no hole at this height the slice is one solid box across the rim; dy takes
                // the odd values 27, 25 and 23 at both ends, so three slices at the top and three
                // at the bottom are solid.
                if (inner < 1)
                    p.Add(P("rim " + y, 24, y, 32 - rim, 32, y + 2, 32 + rim, PartMaterial.CastIron, Crank));
                else
                {
                    // Inside the hole's height the slice splits into two boxes, one each side of
                    // the opening; for y = 30 they span z about 4.02 to 10.02 and 53.98 to 59.98.
                    p.Add(P("rim " + y + " front", 24, y, 32 - rim, 32, y + 2, 32 - inner, PartMaterial.CastIron, Crank));
                    p.Add(P("rim " + y + " back", 24, y, 32 + inner, 32, y + 2, 32 + rim, PartMaterial.CastIron, Crank));
                }
            }
            // Two spokes crossing at the hub, turning with it.
            p.Add(P("spoke vertical", 26, 10, 30, 30, 54, 34, PartMaterial.CastIron, Crank));
            p.Add(P("spoke across", 26, 30, 10, 30, 34, 54, PartMaterial.CastIron, Crank));

            return p;
        }

        /// <summary>
        /// Group defaults to -1, a number no MovingGroup entry in Model uses.
        /// </summary>
        static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
            => new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);

        public static readonly PartModel Model = new PartModel("SteamEngine", Parts(), new[]
        {
            new MovingGroup(Fire, PartMotion.Glow, Vector3.zero, Vector3.up, 0, 0, MachineActivity.Lit),
            new MovingGroup(Crank, PartMotion.Turn, new Vector3(50, 32, 32), Vector3.right, 0, 1, MachineActivity.Driven, perShaftTurn: true),
            new MovingGroup(Crosshead, PartMotion.Slide, new Vector3(96, 60, 32), Vector3.down, 16, 1, MachineActivity.Driven, true, 0, GroupShown.Always, StrokeCurve.Crank, GroupLevel.None, -1),
            new MovingGroup(Rod, PartMotion.Rock, new Vector3(96, 60, 32), Vector3.left, 23.6f, 1, MachineActivity.Driven, true, 0, GroupShown.Always, StrokeCurve.Crank, GroupLevel.None, Crosshead),
            new MovingGroup(Governor, PartMotion.Turn, new Vector3(45, 0, 32), Vector3.up, 0, 2, MachineActivity.Driven, perShaftTurn: true),
            new MovingGroup(BallFront, PartMotion.Swing, new Vector3(45, 91, 30), Vector3.right, 25, 0, MachineActivity.None, false, 0, GroupShown.Always, StrokeCurve.Lift, GroupLevel.Speed, Governor),
            new MovingGroup(BallBack, PartMotion.Swing, new Vector3(45, 91, 34), Vector3.left, 25, 0, MachineActivity.None, false, 0, GroupShown.Always, StrokeCurve.Lift, GroupLevel.Speed, Governor),
            new MovingGroup(Sleeve, PartMotion.Slide, new Vector3(45, 73, 32), Vector3.up, 6, 0, MachineActivity.None, false, 0, GroupShown.Always, StrokeCurve.Lift, GroupLevel.Speed, Governor),
        });
    }
}
