using System.Collections.Generic;
using UnityEngine;
using VoxelGame.Core.Simulation;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The plunger pump: a ribbed cast-iron barrel on its foot, the strainer on the
    /// suction pipe, the copper delivery pipe with its air vessel, and the crank that
    /// drives the plunger rod and crosshead up and down in their guides.
    /// </summary>
    public static class PumpModel
    {
        private const int Crank = 0;
        private const int Crosshead = 1;

        /// <summary>The crosshead's stroke.</summary>
        public const float Stroke = 8f;

        private static List<ModelPart> Parts()
        {
            var parts = new List<ModelPart>();

            // Base and foot.
            parts.Add(P("base", 6, 0, 6, 58, 6, 58, PartMaterial.Granite));
            parts.Add(P("foot", 14, 6, 14, 50, 12, 50, PartMaterial.CastIron));

            // The barrel with its flanges low and high, two stiffening ribs and the head.
            parts.Add(P("barrel", 20, 12, 20, 44, 56, 44, PartMaterial.CastIron));
            parts.Add(P("flange low", 17, 12, 17, 47, 16, 47, PartMaterial.CastIron));
            parts.Add(P("flange high", 17, 52, 17, 47, 56, 47, PartMaterial.CastIron));
            parts.Add(P("rib front", 30, 16, 17, 34, 52, 20, PartMaterial.CastIron));
            parts.Add(P("rib west", 17, 16, 30, 20, 52, 34, PartMaterial.CastIron));
            parts.Add(P("head", 18, 56, 18, 46, 62, 46, PartMaterial.CastIron));

            // The gland above the head where the rod passes out.
            parts.Add(P("gland", 27, 62, 27, 37, 68, 37, PartMaterial.Brass));

            // Suction: off the back of the barrel at its foot, into the strainer.
            parts.Add(P("suction pipe", 28, 16, 44, 36, 24, 56, PartMaterial.CastIron));
            parts.Add(P("strainer", 20, 10, 56, 44, 34, 64, PartMaterial.Strainer));
            parts.Add(P("strainer rib low", 20, 18, 55, 44, 20, 64, PartMaterial.CastIron));
            parts.Add(P("strainer rib high", 20, 26, 55, 44, 28, 64, PartMaterial.CastIron));

            // Delivery: copper off the barrel, with the air vessel and the water flange.
            parts.Add(P("delivery pipe", 44, 28, 28, 60, 36, 36, PartMaterial.Copper));
            parts.Add(P("air vessel", 48, 36, 26, 58, 56, 38, PartMaterial.Copper));
            parts.Add(P("air vessel cap", 47, 56, 25, 59, 58, 39, PartMaterial.Brass));
            // The delivery pipe runs from the barrel's east face at x44 to this flange at x60.
            parts.Add(P("water flange", 60, 20, 20, 64, 44, 44, PartMaterial.Copper));

            // Guides for the crosshead, with the guide bar and the brass bush on top.
            parts.Add(P("guide front", 29, 62, 18, 35, 118, 22, PartMaterial.Iron));
            // The crosshead spans z18..46, so its ends sit in the front (18..22) and back (42..46)
            // guides.
            parts.Add(P("guide back", 29, 62, 42, 35, 118, 46, PartMaterial.Iron));
            parts.Add(P("guide bar", 27, 118, 16, 37, 122, 48, PartMaterial.Iron));
            parts.Add(P("bush", 28, 118, 28, 36, 124, 36, PartMaterial.Brass));

            // The plunger rod through the gland, the crosshead riding the guides and
            // the rod top above it, all sliding together.
            parts.Add(P("plunger rod", 30, 66, 30, 34, 92, 34, PartMaterial.Iron, Crosshead));
            parts.Add(P("crosshead", 28, 92, 18, 36, 98, 46, PartMaterial.Iron, Crosshead));
            parts.Add(P("crosshead arm", 18, 92, 30, 28, 98, 34, PartMaterial.Iron, Crosshead));
            parts.Add(P("rod top", 30, 98, 30, 34, 118, 34, PartMaterial.Iron, Crosshead));

            // Crank: a drive shaft with collar, its crank disc and pin, the connecting
            // rod to the crosshead arm, and the crank stand.
            parts.Add(P("drive collar", 0, 84, 20, 4, 108, 44, PartMaterial.Iron));
            parts.Add(P("drive shaft", 4, 90, 26, 12, 102, 38, PartMaterial.Iron, Crank));
            parts.Add(P("crank disc", 12, 84, 22, 16, 108, 42, PartMaterial.CastIron, Crank));
            // The pin's centre is at y104, 8 above the crank axis at y96.
            parts.Add(P("crank pin", 16, 102, 30, 20, 106, 34, PartMaterial.Brass, Crank));
            // The connecting rod is in the Crosshead group, so it slides straight with the
            // crosshead and does not turn with the crank.
            parts.Add(P("connecting rod", 17, 96, 30, 20, 104, 34, PartMaterial.Iron, Crosshead));
            parts.Add(P("crank stand", 6, 62, 26, 14, 84, 38, PartMaterial.CastIron));

            return parts;
        }

        private static ModelPart P(string name, float x0, float y0, float z0,
            float x1, float y1, float z1, PartMaterial material, int group = -1) =>
            new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material, group);

        /// <summary>
        /// The pivots match the parts. The drive shaft and crank disc are centred at y96, z32, and
        /// the crosshead at (32, 95, 32). Stroke is the slide length handed to the Crosshead group.
        /// </summary>
        public static readonly PartModel Model = new PartModel("Pump", Parts(),
            // The drive shaft, crank disc and pin turn; the crosshead and everything
            // on it slide through the stroke.
            new MovingGroup(Crank, PartMotion.Turn, new Vector3(0, 96, 32), Vector3.right),
            new MovingGroup(Crosshead, PartMotion.Slide, new Vector3(32, 95, 32), Vector3.up,
                Stroke, curve: StrokeCurve.Crank));
    }
}
