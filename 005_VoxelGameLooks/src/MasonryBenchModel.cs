using System.Collections.Generic;
using UnityEngine;

namespace VoxelGame.Looks
{
    /// <summary>
    /// The masonry bench: timber legs under a granite top-stone, the block being
    /// shaped on the top with the mason's kit beside it, chippings on the ground and
    /// the tool rack against the back rail. The crate of rough stones, the pallet of
    /// finished blocks and the chippings bin stand beside it, each with its iron ring.
    /// </summary>
    public static class MasonryBenchModel
    {
        private static List<ModelPart> Parts()
        {
            var parts = new List<ModelPart>();

            // Legs at the four corners, the stretcher between them.
            parts.Add(P("leg front west", 14, 0, 12, 22, 30, 20, PartMaterial.Oak));
            parts.Add(P("leg back west", 14, 0, 40, 22, 30, 48, PartMaterial.Oak));
            parts.Add(P("leg front east", 46, 0, 12, 54, 30, 20, PartMaterial.Oak));
            parts.Add(P("leg back east", 46, 0, 40, 54, 30, 48, PartMaterial.Oak));
            parts.Add(P("stretcher", 14, 8, 28, 54, 14, 32, PartMaterial.Oak));

            // The granite top-stone over the legs.
            parts.Add(P("top", 10, 30, 8, 58, 36, 52, PartMaterial.Granite));

            // The block being worked stands on the top, half rough, half dressed.
            parts.Add(P("block rough", 20, 36, 20, 32, 50, 38, PartMaterial.RoughStone));
            // The dressed half starts at x32, where the rough half ends, so the 24-wide block
            // reads as one stone in two halves. Both stand on the top-stone's upper face at y36.
            parts.Add(P("block dressed", 32, 36, 20, 44, 50, 38, PartMaterial.DressedStone));

            // The mason's kit, on the top: mallet and two chisels.
            parts.Add(P("mallet head", 46, 36, 14, 54, 42, 22, PartMaterial.OakDark));
            parts.Add(P("mallet handle", 49, 37, 22, 51, 39, 36, PartMaterial.Oak));
            parts.Add(P("chisel a", 22, 36, 42, 38, 37, 44, PartMaterial.Iron));
            parts.Add(P("chisel b", 26, 36, 46, 40, 37, 48, PartMaterial.Iron));

            // Stone chips from the hammering lie on the ground around the bench.
            parts.Add(P("chippings ground", 10, 0, 6, 58, 2, 56, PartMaterial.Chippings));

            // Tool rack against the back rail.
            parts.Add(P("rack post west", 14, 0, 56, 18, 58, 60, PartMaterial.Oak));
            parts.Add(P("rack post east", 50, 0, 56, 54, 58, 60, PartMaterial.Oak));
            parts.Add(P("rack rail", 14, 50, 54, 54, 54, 56, PartMaterial.Oak));
            parts.Add(P("rack square", 22, 34, 53, 30, 50, 54, PartMaterial.Iron));
            parts.Add(P("rack pick", 36, 28, 53, 40, 50, 54, PartMaterial.OakDark));
            parts.Add(P("rack pick head", 32, 46, 52, 44, 50, 54, PartMaterial.Iron));

            // In: the crate of rough stones on the west side, on its leg.
            parts.Add(P("crate floor", 0, 16, 18, 12, 18, 46, PartMaterial.Oak));
            parts.Add(P("crate front", 0, 18, 16, 12, 34, 18, PartMaterial.Oak));
            parts.Add(P("crate back", 0, 18, 46, 12, 34, 48, PartMaterial.Oak));
            parts.Add(P("crate stones", 2, 18, 18, 12, 32, 46, PartMaterial.RoughStone));
            // The leg stops at y16, under the crate floor.
            parts.Add(P("crate leg", 4, 0, 28, 8, 16, 36, PartMaterial.Oak));

            // Out: the finished blocks on the pallet at the east end.
            parts.Add(P("pallet", 66, 0, 10, 122, 6, 40, PartMaterial.Oak));
            parts.Add(P("blocks low", 68, 6, 12, 120, 22, 38, PartMaterial.DressedStone));
            // The stack steps up: the low blocks reach y22, and above them the high blocks and the
            // stair pieces rise to 30 and 38.
            parts.Add(P("blocks high", 72, 22, 14, 100, 38, 36, PartMaterial.DressedStone));
            parts.Add(P("stair low", 102, 22, 14, 120, 30, 36, PartMaterial.DressedStone));
            parts.Add(P("stair high", 102, 30, 14, 110, 38, 36, PartMaterial.DressedStone));

            // A dressed block on the out shelf.
            parts.Add(P("out shelf", 112, 18, 20, 124, 20, 44, PartMaterial.Oak));
            // The block is set 1 in from the shelf's edges.
            parts.Add(P("out shelf block", 113, 20, 22, 123, 32, 42, PartMaterial.DressedStone));

            // Chippings: the open bin along the north side.
            parts.Add(P("bin west", 76, 0, 44, 80, 34, 62, PartMaterial.Oak));
            parts.Add(P("bin east", 112, 0, 44, 116, 34, 62, PartMaterial.Oak));
            parts.Add(P("bin front", 80, 0, 44, 112, 34, 46, PartMaterial.Oak));
            // The chippings reach y30, 4 below the bin walls.
            parts.Add(P("bin chippings", 80, 0, 46, 112, 30, 62, PartMaterial.Chippings));

            // The in, out and chippings rings.
            parts.Add(P("in ring top", 0, 40, 20, 4, 44, 44, PartMaterial.Iron));
            // Each ring is a 24-square frame of 4-thick bars with a 16-square opening at 24..40.
            // The rings lie on the west face (x0), the east face (x128) and the north face (z64).
            parts.Add(P("in ring bottom", 0, 20, 20, 4, 24, 44, PartMaterial.Iron));
            parts.Add(P("in ring south", 0, 24, 20, 4, 40, 24, PartMaterial.Iron));
            parts.Add(P("in ring north", 0, 24, 40, 4, 40, 44, PartMaterial.Iron));
            parts.Add(P("out ring top", 124, 40, 20, 128, 44, 44, PartMaterial.Iron));
            parts.Add(P("out ring bottom", 124, 20, 20, 128, 24, 44, PartMaterial.Iron));
            parts.Add(P("out ring south", 124, 24, 20, 128, 40, 24, PartMaterial.Iron));
            parts.Add(P("out ring north", 124, 24, 40, 128, 40, 44, PartMaterial.Iron));
            parts.Add(P("chips ring top", 84, 40, 60, 108, 44, 64, PartMaterial.Iron));
            parts.Add(P("chips ring bottom", 84, 20, 60, 108, 24, 64, PartMaterial.Iron));
            parts.Add(P("chips ring west", 84, 24, 60, 88, 40, 64, PartMaterial.Iron));
            parts.Add(P("chips ring east", 104, 24, 60, 108, 40, 64, PartMaterial.Iron));
            return parts;
        }

        /// <summary>
        /// Each part is the box between (x0,y0,z0) and (x1,y1,z1), lower corner first. A leg at
        /// 14..22 by 0..30 by 12..20 is 8 wide, 30 tall and 8 deep.
        /// </summary>
        private static ModelPart P(string name, float x0, float y0, float z0,
            float x1, float y1, float z1, PartMaterial material) =>
            new ModelPart(name, new Vector3(x0, y0, z0), new Vector3(x1, y1, z1), material);

        /// <summary>
        /// A null list of moving groups leaves every part still. Parts() runs once, when the static
        /// field is first set.
        /// </summary>
        public static readonly PartModel Model = new PartModel("MasonryBench", Parts(), null);
    }
}
