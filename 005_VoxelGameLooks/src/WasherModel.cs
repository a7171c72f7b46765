using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// An ore washer: a hooped vat on two sills, the pump beside it with its rod and spout,
    /// the hopper with its ring and chute, six sluice steps falling toward a plank tub with
    /// its tailings, and an outlet ring at the far end. Coordinates are metres.
    ///
    /// The pump rod strokes while the machine runs; the water over the lip and down the
    /// steps flows.
    /// </summary>
    public static class WasherModel
    {
        /// <summary>
        /// Group ids shared by the parts below and the MovingGroup entries of Model.
        /// </summary>
        const int PumpRod = 0;
        const int Stream = 1;

        /// <summary>
        /// These drive the sluice loop and the legs. Step i spans x from 64 + 16i to 80 + 16i with
        /// its top at 40 - 4i. The six steps therefore end at x 160, where the tub floor begins,
        /// and the last top is at 20.
        /// </summary>
        public const int HeadTop = 40;
        public const int SluiceFrom = 64;
        public const int StepLength = 16;
        public const int StepDrop = 4;
        public const int Steps = 6;
        public const float StreamSpeed = 24;

        static List<ModelPart> Parts()
        {
            var p = new List<ModelPart>();

            // --- the sills, the vat and its lip ---
            p.Add(P("sill front", 2, 0, 6, 190, 5, 12, PartMaterial.Oak));
            p.Add(P("sill back", 2, 0, 52, 190, 5, 58, PartMaterial.Oak));
            p.Add(P("vat floor", 26, 5, 10, 62, 9, 54, PartMaterial.Oak));
            p.Add(P("vat wall west", 26, 9, 10, 30, 46, 54, PartMaterial.Oak));
            p.Add(P("vat wall east", 58, 9, 10, 62, 46, 54, PartMaterial.Oak));
            p.Add(P("vat wall front", 30, 9, 10, 58, 46, 14, PartMaterial.Oak));
            p.Add(P("vat wall back", 30, 9, 50, 58, 46, 54, PartMaterial.Oak));
            p.Add(P("vat hoop low", 25, 14, 9, 63, 17, 55, PartMaterial.Iron));
            p.Add(P("vat hoop high", 25, 36, 9, 63, 39, 55, PartMaterial.Iron));
            p.Add(P("vat water", 30, 9, 14, 58, 41, 50, PartMaterial.Water));
            p.Add(P("vat lip", 58, 38, 26, 68, 42, 38, PartMaterial.Oak));
            p.Add(P("lip water", 58, 42, 28, 68, 43, 36, PartMaterial.Water, Stream));
            // The same box as the steam engine's drive collar: on the x = 0 face, centred at y = z
            // = 32.
            p.Add(P("drive collar", 0, 20, 20, 4, 44, 44, PartMaterial.Iron));
            p.Add(P("drive stub", 4, 28, 28, 8, 36, 36, PartMaterial.Iron));

            // --- the pump: housing, barrel, rod, spout and pipes ---
            p.Add(P("pump housing", 6, 5, 18, 24, 26, 46, PartMaterial.Oak));
            p.Add(P("pump barrel", 9, 26, 25, 21, 54, 37, PartMaterial.Iron));
            p.Add(P("pump band", 8, 44, 24, 22, 46, 38, PartMaterial.Copper));
            p.Add(P("pump rod", 13, 54, 29, 17, 61, 33, PartMaterial.Iron, PumpRod));
            p.Add(P("pump spout", 21, 46, 28, 34, 50, 34, PartMaterial.Copper));
            p.Add(P("water flange", 20, 20, 60, 44, 44, 64, PartMaterial.Copper));
            p.Add(P("suction pipe", 20, 28, 46, 28, 36, 60, PartMaterial.Copper));

            // --- the hopper: its walls and ore, its ring, the chute ---
            p.Add(P("hopper wall west", 84, 18, 48, 88, 60, 62, PartMaterial.Oak));
            p.Add(P("hopper wall east", 104, 18, 48, 108, 60, 62, PartMaterial.Oak));
            p.Add(P("hopper wall front", 88, 18, 48, 104, 60, 50, PartMaterial.Oak));
            p.Add(P("hopper back high", 88, 44, 60, 104, 60, 62, PartMaterial.Oak));
            p.Add(P("hopper ore", 88, 18, 50, 104, 58, 62, PartMaterial.Crushings));
            p.Add(P("in ring top", 84, 40, 62, 108, 44, 64, PartMaterial.Iron));
            p.Add(P("in ring bottom", 84, 20, 62, 108, 24, 64, PartMaterial.Iron));
            p.Add(P("in ring west", 84, 24, 62, 88, 40, 64, PartMaterial.Iron));
            p.Add(P("in ring east", 104, 24, 62, 108, 40, 64, PartMaterial.Iron));
            p.Add(P("chute", 88, 36, 40, 104, 44, 48, PartMaterial.Oak));

            // --- the tub's planks: floor, front and back and west walls, the standing board ---
            p.Add(P("tub floor", 160, 5, 12, 190, 8, 52, PartMaterial.Oak));
            p.Add(P("tub wall front", 160, 8, 12, 186, 24, 16, PartMaterial.Oak));
            p.Add(P("tub wall back", 160, 8, 48, 186, 24, 52, PartMaterial.Oak));
            p.Add(P("tub wall west", 160, 8, 16, 163, 16, 48, PartMaterial.Oak));
            p.Add(P("tub board low", 186, 5, 20, 190, 20, 44, PartMaterial.Oak));
            p.Add(P("tub board front", 186, 5, 12, 190, 46, 20, PartMaterial.Oak));
            p.Add(P("tub board back", 186, 5, 44, 190, 46, 52, PartMaterial.Oak));

            // --- the tailings and the outlet ring ---
            p.Add(P("tailings", 163, 8, 16, 186, 19, 48, PartMaterial.Tailings));
            p.Add(P("tailings heap", 174, 19, 22, 190, 30, 42, PartMaterial.Tailings));
            p.Add(P("out ring top", 188, 40, 20, 192, 44, 44, PartMaterial.Iron));
            p.Add(P("out ring bottom", 188, 20, 20, 192, 24, 44, PartMaterial.Iron));
            p.Add(P("out ring front", 188, 24, 20, 192, 40, 24, PartMaterial.Iron));
            p.Add(P("out ring back", 188, 24, 40, 192, 40, 44, PartMaterial.Iron));

            // --- the sluice: six steps, 16 long, 4 high ---
            for (int i = 0; i < Steps; i++)
            {
                float x0 = SluiceFrom + StepLength * i;
                float x1 = x0 + StepLength;
                float yTop = HeadTop - StepDrop * i;
                // The floor is 4 thick under yTop. The side boards rise 6 above it to hold the
                // water in.
                p.Add(P("step " + i + " floor", x0, yTop - 4, 18, x1, yTop, 46, PartMaterial.Oak));
                p.Add(P("step " + i + " side front", x0, yTop - 4, 16, x1, yTop + 6, 20, PartMaterial.Oak));
                p.Add(P("step " + i + " side back", x0, yTop - 4, 44, x1, yTop + 6, 48, PartMaterial.Oak));
                // The water stops 3 short of the step's end, where the riffle begins. The
                // concentrate overlaps its last 4 metres and stands 0.1 higher so it shows over
                // the water.
                p.Add(P("step " + i + " water", x0, yTop, 20, x1 - 3, yTop + 1.5f, 44, PartMaterial.Water, Stream));
                p.Add(P("step " + i + " concentrate", x1 - 7, yTop, 20, x1 - 3, yTop + 1.6f, 44, PartMaterial.Concentrate));
                p.Add(P("step " + i + " riffle", x1 - 3, yTop, 20, x1 - 1, yTop + 3, 44, PartMaterial.Iron));
            }

            // The legs follow the slope, their tops under the floor of the step above them.
            foreach (float x in new[] { 96f, SluiceFrom + 5 * StepLength + 4 })
            {
                // step may be fractional. For x = 96 it is 2, giving a leg top of 28, the
                // underside of step 2's floor. For x = 148 it is 5.25, giving 15, a metre under
                // step 5's floor at 16.
                float step = (x - SluiceFrom) / StepLength;
                float legTop = HeadTop - StepDrop * step - 4;
                p.Add(P("leg front " + x, x, 5, 17, x + 6, legTop, 23, PartMaterial.Oak));
                p.Add(P("leg back " + x, x, 5, 41, x + 6, legTop, 47, PartMaterial.Oak));
            }

            return p;
        }

        static ModelPart P(string name, float x0, float y0, float z0, float x1, float y1, float z1,
            PartMaterial material, int group = -1)
            => new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);

        public static readonly PartModel Model = new PartModel("Washer", Parts(), new[]
        {
            new MovingGroup(PumpRod, PartMotion.Slide, new Vector3(15, 54, 31), Vector3.up, 6, 1, MachineActivity.Driven, perShaftTurn: true),
            new MovingGroup(Stream, PartMotion.Flow, new Vector3(96, 40, 32), Vector3.right, StreamSpeed, 0, MachineActivity.Driven),
        });
    }
}
