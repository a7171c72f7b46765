/*
 * Describes how each hand-held item is drawn and turns that description into a mesh. ItemLook
 * holds an item's voxel shape function, the box it is sampled in, the voxel resolution, grip
 * point, hold style, swatch colour and streak axis. ItemLooks builds one read-only table of these
 * when the type initialises and indexes it by ItemId for TryGet. ItemModelBuilder passes a look's
 * shape fields to ToolModels.Build to get a named Mesh. Looks are made only through
 * ItemLook.Voxels, which checks the shape and resolution before the private constructor rejects
 * the empty item.
 */
using System;
using UnityEngine;
using VoxelGame.Core.Items;

namespace VoxelGame.World
{
    /// <summary>
    /// One item's full look: what it paints, how big, where the hand takes it, and the
    /// colour its round inventory button shows.
    /// </summary>
    public sealed class ItemLook
    {
        /// <summary>
        /// Private so every look passes the checks in Voxels; the constructor itself only rejects
        /// ItemId.Empty.
        /// </summary>
        private ItemLook(ItemId item, Func<Vector3, ToolModels.Paint> shape,
            Vector3 shapeMin, Vector3 shapeMax, int resolution, Vector3 grip,
            ItemHold hold, Color32 swatchColor, ToolModels.StreakAxis streaks)
        {
            if (item == ItemId.Empty)
                throw new ArgumentException("An empty slot has no look.", "item");
            Item = item;
            Shape = shape;
            ShapeMin = shapeMin;
            ShapeMax = shapeMax;
            Resolution = resolution;
            Grip = grip;
            Hold = hold;
            // Unity's implicit conversion turns the 0–255 Color32 channels into the 0–1 floats of
            // the stored Color.
            SwatchColor = swatchColor;
            Streaks = streaks;
        }

        /// <summary>A look from a voxel shape function over the box <paramref name="min"/>…<paramref name="max"/>.</summary>
        public static ItemLook Voxels(ItemId item, Func<Vector3, ToolModels.Paint> shape,
            Vector3 min, Vector3 max, Vector3 grip, ItemHold hold, Color32 swatchColor,
            int resolution = 64, ToolModels.StreakAxis streaks = ToolModels.StreakAxis.X)
        {
            if (shape == null) throw new ArgumentNullException("shape");
            // There is no upper bound here; every entry in ItemLooks uses 64, either passed
            // explicitly or through the default that Tool relies on.
            if (resolution < 1) throw new ArgumentOutOfRangeException("resolution", resolution, "At least one voxel a block.");
            return new ItemLook(item, shape, min, max, resolution, grip, hold, swatchColor, streaks);
        }

        public ToolModels.StreakAxis Streaks { get; private set; }
        public ItemId Item { get; private set; }
        public Func<Vector3, ToolModels.Paint> Shape { get; private set; }
        public Vector3 ShapeMin { get; private set; }
        public Vector3 ShapeMax { get; private set; }
        /// <summary>
        /// The range check in Voxels keeps this at 1 or more.
        /// </summary>
        public int Resolution { get; private set; }
        public Vector3 Grip { get; private set; }
        public ItemHold Hold { get; private set; }
        public Color SwatchColor { get; private set; }

        /// <summary>
        /// The scale the held model draws at. Bars, ingots, bundles and bricks paint on a much
        /// smaller bench than a tool's handle, so they are scaled so each one's longest side
        /// spans a full block in the hand — uniformly, centred on <see cref="Grip"/>. Tools
        /// keep their own sizing (1).
        /// </summary>
        public float DisplayScale
        {
            get
            {
                // Tools return 1 before the box is read. For a copper ingot the box is 0.56 × 0.15
                // × 0.28, so span is 0.56 and the scale is 1 / 0.56 ≈ 1.79. The barrel's tallest
                // side of 0.74 gives about 1.35. A span of 1 or more would give a scale at or
                // below 1, which is clamped up to 1, so lying items are only ever enlarged.
                if (Hold == ItemHold.Tool) return 1f;
                Vector3 size = ShapeMax - ShapeMin;
                float span = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
                // Writing !(span > 0f) also catches NaN and a zero or inverted box, where span is
                // zero or negative, and falls back to 1 instead of dividing by zero or going
                // negative.
                return !(span > 0f) ? 1f : Mathf.Max(1f, 1f / span);
            }
        }

        /// <summary>
        /// Calls the stored delegate with no bounds check, so a point outside ShapeMin…ShapeMax
        /// gets whatever the shape function returns there.
        /// </summary>
        public ToolModels.Paint PaintAt(Vector3 point) { return Shape(point); }
    }

    /// <summary>
    /// Every hand-held item — the converted tools and the whole material chain — as one
    /// uniform table. The inventory, the first-person hold model and every dropped voxel's
    /// mini-model read this instead of switching per item.
    /// </summary>
    public static class ItemLooks
    {
        // One set of grip poses for every tool: the box is the handle's bounding box and the
        // grip the palm's spot along its length, so each head rises into the reticle.
        private static readonly Vector3 ToolGrip = new Vector3(-0.48f, 0.09375f, 0f);
        /// <summary>
        /// These boxes are shared by the stone, copper, iron and steel version of each tool, so
        /// every tier of one tool has the same size and pose and the tiers differ only in shape
        /// function and swatch colour.
        /// </summary>
        private static readonly Vector3 PickaxeMin = new Vector3(-0.63f, 0f, -0.49f);
        private static readonly Vector3 PickaxeMax = new Vector3(0.57f, 0.19f, 0.49f);
        private static readonly Vector3 AxeMin = new Vector3(-0.63f, 0f, -0.21f);
        private static readonly Vector3 AxeMax = new Vector3(0.66f, 0.19f, 0.45f);
        private static readonly Vector3 ShovelMin = new Vector3(-0.63f, 0f, -0.18f);
        private static readonly Vector3 ShovelMax = new Vector3(0.65f, 0.19f, 0.18f);

        /// <summary>
        /// Static field initialisers run in textual order, so ToolGrip and the tool boxes above
        /// must stay declared before this table; declared below it, Tool would read them as zero
        /// vectors. Each ItemId may appear only once, because the static constructor's
        /// Dictionary.Add throws on a duplicate key, and that failure would break the whole
        /// ItemLooks type. Barrel and water barrel use StreakAxis.Y; every other entry, tools
        /// included through the default, uses X.
        /// </summary>
        public static System.Collections.Generic.IReadOnlyList<ItemLook> All { get; } =
            System.Array.AsReadOnly(new[]
            {
                ItemLook.Voxels(ItemId.WoodLog, ToolModels.Beam, new Vector3(-0.76f, 0f, -0.22f), new Vector3(0.76f, 0.43f, 0.22f), new Vector3(0f, 0.2f, 0f), ItemHold.Lying, ToolModels.Wood, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.Brick, ToolModels.BrickShape, new Vector3(-0.48f, 0f, -0.25f), new Vector3(0.48f, 0.45f, 0.25f), new Vector3(0f, 0.2f, 0f), ItemHold.Lying, ToolModels.BrickRed, 64, ToolModels.StreakAxis.X),
                Tool(ItemId.StonePickaxe, ToolModels.Pickaxe, PickaxeMin, PickaxeMax, ToolModels.StoneGrey),
                Tool(ItemId.StoneAxe, ToolModels.Axe, AxeMin, AxeMax, ToolModels.StoneGrey),
                Tool(ItemId.StoneShovel, ToolModels.Shovel, ShovelMin, ShovelMax, ToolModels.StoneGrey),
                Tool(ItemId.CopperPickaxe, ToolModels.CopperPickaxe, PickaxeMin, PickaxeMax, ToolModels.Copper),
                Tool(ItemId.CopperAxe, ToolModels.CopperAxe, AxeMin, AxeMax, ToolModels.Copper),
                Tool(ItemId.CopperShovel, ToolModels.CopperShovel, ShovelMin, ShovelMax, ToolModels.Copper),
                Tool(ItemId.IronPickaxe, ToolModels.IronPickaxe, PickaxeMin, PickaxeMax, ToolModels.IronGrey),
                Tool(ItemId.IronAxe, ToolModels.IronAxe, AxeMin, AxeMax, ToolModels.IronGrey),
                Tool(ItemId.IronShovel, ToolModels.IronShovel, ShovelMin, ShovelMax, ToolModels.IronGrey),

                ItemLook.Voxels(ItemId.Coal, ToolModels.CoalLump, new Vector3(-0.19f, 0f, -0.17f), new Vector3(0.19f, 0.24f, 0.17f), new Vector3(0f, 0.11f, 0f), ItemHold.Lying, ToolModels.CoalBlack, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.Malachite, ToolModels.MalachiteLump, new Vector3(-0.2f, 0f, -0.18f), new Vector3(0.2f, 0.26f, 0.18f), new Vector3(0f, 0.12f, 0f), ItemHold.Lying, ToolModels.MalachiteGreen, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.CopperIngot, ToolModels.CopperIngot, new Vector3(-0.28f, 0f, -0.14f), new Vector3(0.28f, 0.15f, 0.14f), new Vector3(0f, 0.07f, 0f), ItemHold.Lying, ToolModels.Copper, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.CrushedMalachite, ToolModels.CrushedMalachite, new Vector3(-0.23f, 0f, -0.23f), new Vector3(0.23f, 0.15f, 0.23f), new Vector3(0f, 0.06f, 0f), ItemHold.Lying, ToolModels.MalachiteGreen, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.MalachiteConcentrate, ToolModels.MalachiteConcentrate, new Vector3(-0.22f, 0f, -0.22f), new Vector3(0.22f, 0.15f, 0.22f), new Vector3(0f, 0.06f, 0f), ItemHold.Lying, ToolModels.MalachiteGreen, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.Charcoal, ToolModels.CharcoalPiece, new Vector3(-0.22f, 0f, -0.1f), new Vector3(0.22f, 0.14f, 0.1f), new Vector3(0f, 0.065f, 0f), ItemHold.Lying, ToolModels.CharcoalBlack, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.RawCopper, ToolModels.RawCopperLump, new Vector3(-0.19f, 0f, -0.17f), new Vector3(0.19f, 0.24f, 0.17f), new Vector3(0f, 0.11f, 0f), ItemHold.Lying, ToolModels.RawCopperBrown, 64, ToolModels.StreakAxis.X),

                ItemLook.Voxels(ItemId.Hematite, ToolModels.HematiteLump, new Vector3(-0.2f, 0f, -0.18f), new Vector3(0.2f, 0.26f, 0.18f), new Vector3(0f, 0.12f, 0f), ItemHold.Lying, ToolModels.Rust, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.WroughtIron, ToolModels.WroughtIronBar, new Vector3(-0.28f, 0f, -0.14f), new Vector3(0.28f, 0.15f, 0.14f), new Vector3(0f, 0.07f, 0f), ItemHold.Lying, ToolModels.IronGrey, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.CrushedHematite, ToolModels.CrushedHematite, new Vector3(-0.23f, 0f, -0.23f), new Vector3(0.23f, 0.15f, 0.23f), new Vector3(0f, 0.06f, 0f), ItemHold.Lying, ToolModels.Rust, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.HematiteConcentrate, ToolModels.HematiteConcentrate, new Vector3(-0.22f, 0f, -0.22f), new Vector3(0.22f, 0.15f, 0.22f), new Vector3(0f, 0.06f, 0f), ItemHold.Lying, ToolModels.Rust, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.PigIron, ToolModels.PigIronPig, new Vector3(-0.28f, 0f, -0.14f), new Vector3(0.28f, 0.15f, 0.14f), new Vector3(0f, 0.07f, 0f), ItemHold.Lying, ToolModels.IronGrey, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.Coke, ToolModels.CokeLump, new Vector3(-0.2f, 0f, -0.18f), new Vector3(0.2f, 0.26f, 0.18f), new Vector3(0f, 0.12f, 0f), ItemHold.Lying, ToolModels.CokeGrey, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.DryLeaves, ToolModels.DryLeavesHeap, new Vector3(-0.23f, 0f, -0.23f), new Vector3(0.23f, 0.12f, 0.23f), new Vector3(0f, 0.05f, 0f), ItemHold.Lying, ToolModels.DryLeafOchre, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.SteelBar, ToolModels.SteelBar, new Vector3(-0.28f, 0f, -0.14f), new Vector3(0.28f, 0.15f, 0.14f), new Vector3(0f, 0.07f, 0f), ItemHold.Lying, ToolModels.SteelBlue, 64, ToolModels.StreakAxis.X),
                ItemLook.Voxels(ItemId.Barrel, ToolModels.Barrel, new Vector3(-0.31f, 0f, -0.31f), new Vector3(0.31f, 0.74f, 0.31f), new Vector3(0f, 0.37f, 0f), ItemHold.Lying, ToolModels.Wood, 64, ToolModels.StreakAxis.Y),
                ItemLook.Voxels(ItemId.BarrelOfWater, ToolModels.WaterBarrel, new Vector3(-0.31f, 0f, -0.31f), new Vector3(0.31f, 0.74f, 0.31f), new Vector3(0f, 0.37f, 0f), ItemHold.Lying, ToolModels.WaterBlue, 64, ToolModels.StreakAxis.Y),
                ItemLook.Voxels(ItemId.DryPeat, ToolModels.DryPeatSod, new Vector3(-0.2f, 0f, -0.13f), new Vector3(0.2f, 0.16f, 0.13f), new Vector3(0f, 0.07f, 0f), ItemHold.Lying, ToolModels.PeatBrown, 64, ToolModels.StreakAxis.X),
                Tool(ItemId.SteelPickaxe, ToolModels.SteelPickaxe, PickaxeMin, PickaxeMax, ToolModels.SteelBlue),
                Tool(ItemId.SteelAxe, ToolModels.SteelAxe, AxeMin, AxeMax, ToolModels.SteelBlue),
                Tool(ItemId.SteelShovel, ToolModels.SteelShovel, ShovelMin, ShovelMax, ToolModels.SteelBlue),
            });

        /// <summary>
        /// Filled once by the static constructor and only read afterwards through TryGet.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ItemId, ItemLook> Lookup =
            new System.Collections.Generic.Dictionary<ItemId, ItemLook>();

        /// <summary>
        /// Every tool gets ToolGrip and ItemHold.Tool, so its DisplayScale stays 1, plus the
        /// default resolution of 64 and streak axis X.
        /// </summary>
        private static ItemLook Tool(ItemId item, Func<Vector3, ToolModels.Paint> shape,
            Vector3 min, Vector3 max, Color32 swatchColor)
        {
            return ItemLook.Voxels(item, shape, min, max, ToolGrip, ItemHold.Tool, swatchColor);
        }

        /// <summary>
        /// Runs after all static field initialisers, so All is already built when it is indexed
        /// here.
        /// </summary>
        static ItemLooks()
        {
            foreach (ItemLook look in All) Lookup.Add(look.Item, look);
        }

        /// <summary>
        /// Returns false with a null look for any item missing from All, including ItemId.Empty,
        /// which no ItemLook can hold.
        /// </summary>
        public static bool TryGet(ItemId item, out ItemLook look) { return Lookup.TryGetValue(item, out look); }
    }

    public static class ItemModelBuilder
    {
        /// <summary>
        /// No caching happens here; each call forwards the look's shape, box, resolution and streak
        /// axis, and names the mesh from the item.
        /// </summary>
        public static Mesh Build(ItemLook look)
        {
            if (look == null) throw new ArgumentNullException("look");
            return ToolModels.Build("Item Model " + look.Item, look.Shape,
                look.ShapeMin, look.ShapeMax, look.Resolution, look.Streaks);
        }
    }
}
