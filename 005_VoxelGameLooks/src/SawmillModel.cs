/*
 * Builds the sawmill as corner-defined boxes and binds the blade, the drive pulley and the drive
 * shaft to turning groups in Model. The blade disc is not written out by hand but built from
 * horizontal slices sized from BladeX, BladeY and BladeR. The same BladeX and BladeY give the
 * blade group's pivot, so the slices and the turning stay centred together. The blade and the
 * drive pulley turn at BladeGearing, while the shaft turns at 1, all under Driven.
 */
namespace VoxelGame.Looks
{
    using System.Collections.Generic;
    using UnityEngine;
    using PinBit = VoxelGame.Core.Simulation.MachineActivity;

    /// <summary>
    /// A sawmill: a log on a bench fed to a belt-driven circular blade, with the
    /// cut planks carried off over an outfeed of rollers.
    /// </summary>
    public static class SawmillModel
    {
        /// <summary>
        /// Each part tagged with one of these ids turns with the MovingGroup of the same id in
        /// Model.
        /// </summary>
        private const int Blade = 0;
        private const int DrivePulley = 1;
        private const int DriveShaft = 2;

        // The blade's hub position, its radius and how fast it turns against the drive.
        public const float BladeX = 34f;
        public const float BladeY = 30f;
        public const float BladeR = 22f;
        public const float BladeGearing = 6f;

        private static List<ModelPart> Parts()
        {
            var p = new List<ModelPart>();

            p.Add(P("leg front west", 4, 0, 8, 10, 36, 14, PartMaterial.Oak));
            p.Add(P("leg back west", 4, 0, 50, 10, 36, 56, PartMaterial.Oak));
            p.Add(P("leg front east", 56, 0, 8, 62, 36, 14, PartMaterial.Oak));
            p.Add(P("leg back east", 56, 0, 50, 62, 36, 56, PartMaterial.Oak));
            p.Add(P("rail front", 4, 10, 8, 62, 14, 12, PartMaterial.Oak));
            p.Add(P("rail back", 4, 10, 52, 62, 14, 56, PartMaterial.Oak));
            p.Add(P("top front", 2, 36, 6, 64, 40, 30, PartMaterial.OakDark));
            p.Add(P("top back", 2, 36, BladeX, 64, 40, 58, PartMaterial.OakDark));
            p.Add(P("top slot west", 2, 36, 30, 12, 40, 34, PartMaterial.OakDark));
            p.Add(P("top slot east", 56, 36, 30, 64, 40, 34, PartMaterial.OakDark));
            p.Add(P("fence", 2, 40, 46, 64, 46, 50, PartMaterial.Oak));
            p.Add(P("log", 4, 40, BladeR, BladeY, 52, 42, PartMaterial.Log));

            p.Add(P("log bark top", 4, 52, 24, BladeY, 53, 40, PartMaterial.Bark));

            p.Add(P("sawdust", 12, 0, 18, 52, 2, 46, PartMaterial.Sawdust));

            // The arbor and its two bearings, and the arbor's pulley with its belt above and below.
            p.Add(P("arbor", 31, 28, 14, 37, 34, 50, PartMaterial.Steel, Blade));
            p.Add(P("arbor bearing front", 28, 20, 12, 40, 28, 18, PartMaterial.Iron));
            p.Add(P("arbor bearing back", 28, 20, 46, 40, 28, 52, PartMaterial.Iron));

            // The pulley carries the Blade group, so it turns with the blade about the blade's
            // pivot rather than about its own box centre.
            p.Add(P("arbor pulley", 28, 24, 40, 40, 38, 44, PartMaterial.Iron, Blade));
            // The belts carry no group and stay still. They span x 14..34, from the drive pulley's
            // centre to the blade hub at BladeX.
            p.Add(P("belt upper", 14, 37, 41, 34, 38, 43, PartMaterial.Leather));
            p.Add(P("belt lower", 14, 24, 41, 34, 25, 43, PartMaterial.Leather));

            // The box x 10..18, y 24..38, z 40..44 centres on (14, 31, 42), which is this group's
            // pivot in Model.
            p.Add(P("drive pulley", 10, 24, 40, 18, 38, 44, PartMaterial.Iron, DrivePulley));

            // The collar closes the drive's exposed end on the open side.
            p.Add(P("drive collar", 0, 20, 20, 4, 44, 44, PartMaterial.Iron));
            // The shaft box centres on y 32 and z 32, matching its pivot. Its pivot x of 0 does
            // not matter for turning about the x axis.
            p.Add(P("drive shaft", 4, 28, 28, 14, 36, 36, PartMaterial.Steel, DriveShaft));

            p.Add(P("bevel house", 10, 20, 26, 20, 36, 46, PartMaterial.Iron));

            // Log rack behind the bench.
            p.Add(P("rack rail west", 16, 40, 52, 20, 44, 62, PartMaterial.Oak));
            p.Add(P("rack rail east", 44, 40, 52, 48, 44, 62, PartMaterial.Oak));
            p.Add(P("rack post west", 16, 0, 58, 20, 40, 62, PartMaterial.Oak));
            p.Add(P("rack post east", 44, 0, 58, 48, 40, 62, PartMaterial.Oak));
            p.Add(P("rack log", 18, 44, 52, 46, 54, 62, PartMaterial.Log));
            p.Add(P("rack log end", 18, 44, 51, 46, 54, 52, PartMaterial.Bark));

            p.Add(P("in ring top", 20, 40, 62, 44, 44, 64, PartMaterial.Iron));
            p.Add(P("in ring bottom", 20, 20, 62, 44, 24, 64, PartMaterial.Iron));
            p.Add(P("in ring west", 20, 24, 62, 24, 40, 64, PartMaterial.Iron));
            p.Add(P("in ring east", 40, 24, 62, 44, 40, 64, PartMaterial.Iron));
            p.Add(P("out leg front", 70, 0, 14, 74, 32, 18, PartMaterial.Oak));
            p.Add(P("out leg back", 70, 0, 46, 74, 32, 50, PartMaterial.Oak));
            p.Add(P("out leg front e", 116, 0, 14, 120, 32, 18, PartMaterial.Oak));
            p.Add(P("out leg back e", 116, 0, 46, 120, 32, 50, PartMaterial.Oak));
            p.Add(P("out rail front", 64, 32, 14, 124, 36, 18, PartMaterial.Oak));
            p.Add(P("out rail back", 64, 32, 46, 124, 36, 50, PartMaterial.Oak));

            p.Add(P("beam a", 66, 36, 20, 112, 42, 26, PartMaterial.Oak));
            p.Add(P("beam b", 70, 36, 30, 116, 42, 36, PartMaterial.Oak));

            // A two-board plank stack at the end of the outfeed.
            p.Add(P("stack low", 112, 36, 20, 124, 42, 44, PartMaterial.Oak));
            p.Add(P("stack high", 112, 42, 24, 124, 48, 40, PartMaterial.Oak));

            p.Add(P("out ring top", 124, 40, 20, 128, 44, 44, PartMaterial.Iron));
            p.Add(P("out ring bottom", 124, 20, 20, 128, 24, 44, PartMaterial.Iron));
            p.Add(P("out ring front", 124, 24, 20, 128, 40, 24, PartMaterial.Iron));
            p.Add(P("out ring back", 124, 24, 40, 128, 40, 44, PartMaterial.Iron));

            // x takes the values 68, 78 up to 118, giving six rollers. The last ends at 122,
            // inside the out rails' 64..124.
            for (int x = 68; x < 124; x += 10) p.Add(P($"roller {x}", x, 34, 18, x + 4, 37, 46, PartMaterial.Steel));

            // Saw blade: a disc built from 2 unit slices, each as wide as the
            // circle of radius BladeR is at the slice's middle.
            for (float y = 8; y < 52; y += 2)
            {
                // Each slice is measured at its middle, y + 1. For the slice at y 28, dy is 1, so
                // half is the square root of 484 − 1, about 21.98, and the slice spans x
                // 12.02..55.98.
                float dy = Mathf.Abs(y + 1f - BladeY);
                // Max keeps the root defined if a slice lies beyond the radius. Over y 8..50, dy
                // peaks at 21, giving half of about 6.56, so the skip below acts only if the range
                // or the radius changes.
                float half = Mathf.Sqrt(Mathf.Max(0f, BladeR * BladeR - dy * dy));
                if (half < 1f)
                    continue;
                // Slices are 2 units thick in y and span z 31..33, centred on the pivot's z of 32.
                p.Add(P($"blade {y}", BladeX - half, y, 31, BladeX + half, y + 2, 33, PartMaterial.Steel, Blade));
            }

            return p;
        }

        private static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
                                   PartMaterial material, int group = -1)
        {
            return new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1),
                                 material, group);
        }

        /// <summary>
        /// The blade and the drive pulley share the forward axis and BladeGearing, so they turn
        /// together. The shaft uses the x axis at rate 1.
        /// </summary>
        public static readonly PartModel Model = new PartModel("Sawmill", Parts(), new[]
        {
            new MovingGroup(Blade, PartMotion.Turn, new Vector3(BladeX, BladeY, 32), Vector3.forward,
                            0, BladeGearing, PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),
            new MovingGroup(DrivePulley, PartMotion.Turn, new Vector3(14, 31, 42), Vector3.forward,
                            0, BladeGearing, PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),

            // The shaft turns about its own long axis, x.
            new MovingGroup(DriveShaft, PartMotion.Turn, new Vector3(0, 32, 32), Vector3.right,
                            0, 1, PinBit.Driven, true, 0, GroupShown.Always, StrokeCurve.Lift),
        });
    }
}
