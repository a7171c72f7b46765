/*
 * Builds the fixed table of item looks once, when the class is first used, and serves lookups by
 * item id from it. Each entry comes from ItemLook.Voxels, either directly (the lying items, each
 * with its own box, grip and swatch) or through Tool, which adds the shared tool grip and the Tool
 * hold. Static initializers run in the order they are written, so the grip and box fields must
 * stay above All, and All must stay above Lookup. Any error raised while building an entry
 * (ItemId.None, a null shape, a repeated id) surfaces as a failure of the whole type, and no look
 * can be fetched after that.
 */
namespace VoxelGame.Looks;

using System;
using System.Collections.Generic;
using System.Linq;
using VoxelGame.Core.Items;
using UnityEngine;
using static ToolModels;

/// <summary>
/// The handful of things that can be carried and have a shape of their own.
/// </summary>
public static class ItemLooks
{
    // Every tool is held at this one place.
    private static readonly Vector3 ToolGrip = new(-0.48f, 0.09375f, 0f);

    // The boxes the tool shapes fill, in blocks.
    private static readonly Vector3 PickaxeMin = new(-0.63f, 0, -0.49f);
    /// <summary>
    /// Each tool box is shared by the stone, copper, iron and steel versions of that tool, so
    /// changing one pair of corners resizes all four meshes. The pickaxe is 0.57 - (-0.63) = 1.2
    /// blocks long in x and 0.98 wide in z. Because a tool's DisplayScale is always 1, it is drawn
    /// at that full length. A lying item is scaled up instead: Coal's longest edge is 0.38, so it
    /// is drawn at 1 / 0.38 ≈ 2.63.
    /// </summary>
    private static readonly Vector3 PickaxeMax = new(0.57f, 0.19f, 0.49f);
    /// <summary>
    /// Unlike the pickaxe box, the axe box is not centred in z: it runs from -0.21 to 0.45. The
    /// bounds passed to ToolModels.Build are therefore off-centre on that side, while the grip
    /// stays at z = 0.
    /// </summary>
    private static readonly Vector3 AxeMin = new(-0.63f, 0, -0.21f);
    private static readonly Vector3 AxeMax = new(0.66f, 0.19f, 0.45f);
    /// <summary>
    /// The shovel is 1.28 blocks long but only 0.36 wide in z, the narrowest of the three tool
    /// boxes. All three tool boxes share the same x start of -0.63 and the same height of 0.19.
    /// </summary>
    private static readonly Vector3 ShovelMin = new(-0.63f, 0, -0.18f);
    private static readonly Vector3 ShovelMax = new(0.65f, 0.19f, 0.18f);

    /// <summary>
    /// Everything that has a look of its own, in a stable order.
    /// </summary>
    public static IReadOnlyList<ItemLook> All { get; } =
    [
        ItemLook.Voxels(
            ItemId.Beam,
            Beam,
            min: new Vector3(-0.76f, 0, -0.22f),
            max: new Vector3(0.76f, 0.43f, 0.22f),
            grip: new Vector3(0, 0.2f, 0f),
            hold: ItemHold.Lying,
            swatchColor: Wood,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.Brick,
            BrickShape,
            min: new Vector3(-0.48f, 0, -0.25f),
            max: new Vector3(0.48f, 0.45f, 0.25f),
            grip: new Vector3(0, 0.2f, 0f),
            hold: ItemHold.Lying,
            swatchColor: BrickRed,
            streaks: StreakAxis.X),
        Tool(ItemId.Pickaxe, Pickaxe, PickaxeMin, PickaxeMax, StoneGrey),
        Tool(ItemId.Axe, Axe, AxeMin, AxeMax, StoneGrey),
        Tool(ItemId.Shovel, Shovel, ShovelMin, ShovelMax, StoneGrey),
        Tool(ItemId.CopperPickaxe, CopperPickaxe, PickaxeMin, PickaxeMax, Copper),
        Tool(ItemId.CopperAxe, CopperAxe, AxeMin, AxeMax, Copper),
        Tool(ItemId.CopperShovel, CopperShovel, ShovelMin, ShovelMax, Copper),
        Tool(ItemId.IronPickaxe, IronPickaxe, PickaxeMin, PickaxeMax, IronGrey),
        Tool(ItemId.IronAxe, IronAxe, AxeMin, AxeMax, IronGrey),
        Tool(ItemId.IronShovel, IronShovel, ShovelMin, ShovelMax, IronGrey),

        ItemLook.Voxels(
            ItemId.Coal,
            CoalLump,
            min: new Vector3(-0.19f, 0, -0.17f),
            max: new Vector3(0.19f, 0.24f, 0.17f),
            grip: new Vector3(0, 0.11f, 0f),
            hold: ItemHold.Lying,
            swatchColor: CoalBlack,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.Malachite,
            MalachiteLump,
            min: new Vector3(-0.20f, 0, -0.18f),
            max: new Vector3(0.20f, 0.26f, 0.18f),
            grip: new Vector3(0, 0.12f, 0f),
            hold: ItemHold.Lying,
            swatchColor: MalachiteGreen,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.CopperIngot,
            CopperIngot,
            min: new Vector3(-0.28f, 0, -0.14f),
            max: new Vector3(0.28f, 0.15f, 0.14f),
            grip: new Vector3(0, 0.07f, 0f),
            hold: ItemHold.Lying,
            swatchColor: Copper,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.CrushedMalachite,
            CrushedMalachite,
            min: new Vector3(-0.23f, 0, -0.23f),
            max: new Vector3(0.23f, 0.15f, 0.23f),
            grip: new Vector3(0, 0.06f, 0f),
            hold: ItemHold.Lying,
            swatchColor: MalachiteGreen,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.MalachiteConcentrate,
            MalachiteConcentrate,
            min: new Vector3(-0.22f, 0, -0.22f),
            max: new Vector3(0.22f, 0.15f, 0.22f),
            grip: new Vector3(0, 0.06f, 0f),
            hold: ItemHold.Lying,
            swatchColor: MalachiteGreen,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.Charcoal,
            CharcoalPiece,
            min: new Vector3(-0.22f, 0, -0.10f),
            max: new Vector3(0.22f, 0.14f, 0.10f),
            grip: new Vector3(0, 0.065f, 0f),
            hold: ItemHold.Lying,
            swatchColor: CharcoalBlack,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.RawCopper,
            RawCopperLump,
            min: new Vector3(-0.19f, 0, -0.17f),
            max: new Vector3(0.19f, 0.24f, 0.17f),
            grip: new Vector3(0, 0.11f, 0f),
            hold: ItemHold.Lying,
            swatchColor: RawCopperBrown,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.Hematite,
            HematiteLump,
            min: new Vector3(-0.20f, 0, -0.18f),
            max: new Vector3(0.20f, 0.26f, 0.18f),
            grip: new Vector3(0, 0.12f, 0f),
            hold: ItemHold.Lying,
            swatchColor: Rust,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.WroughtIron,
            WroughtIronBar,
            min: new Vector3(-0.28f, 0, -0.14f),
            max: new Vector3(0.28f, 0.15f, 0.14f),
            grip: new Vector3(0, 0.07f, 0f),
            hold: ItemHold.Lying,
            swatchColor: IronGrey,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.CrushedHematite,
            CrushedHematite,
            min: new Vector3(-0.23f, 0, -0.23f),
            max: new Vector3(0.23f, 0.15f, 0.23f),
            grip: new Vector3(0, 0.06f, 0f),
            hold: ItemHold.Lying,
            swatchColor: Rust,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.HematiteConcentrate,
            HematiteConcentrate,
            min: new Vector3(-0.22f, 0, -0.22f),
            max: new Vector3(0.22f, 0.15f, 0.22f),
            grip: new Vector3(0, 0.06f, 0f),
            hold: ItemHold.Lying,
            swatchColor: Rust,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.PigIron,
            PigIronPig,
            min: new Vector3(-0.28f, 0, -0.14f),
            max: new Vector3(0.28f, 0.15f, 0.14f),
            grip: new Vector3(0, 0.07f, 0f),
            hold: ItemHold.Lying,
            swatchColor: IronGrey,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.Coke,
            CokeLump,
            min: new Vector3(-0.20f, 0, -0.18f),
            max: new Vector3(0.20f, 0.26f, 0.18f),
            grip: new Vector3(0, 0.12f, 0f),
            hold: ItemHold.Lying,
            swatchColor: CokeGrey,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.DryLeaves,
            DryLeavesHeap,
            min: new Vector3(-0.23f, 0, -0.23f),
            max: new Vector3(0.23f, 0.12f, 0.23f),
            grip: new Vector3(0, 0.05f, 0f),
            hold: ItemHold.Lying,
            swatchColor: DryLeafOchre,
            streaks: StreakAxis.X),

        ItemLook.Voxels(
            ItemId.Steel,
            SteelBar,
            min: new Vector3(-0.28f, 0, -0.14f),
            max: new Vector3(0.28f, 0.15f, 0.14f),
            grip: new Vector3(0, 0.07f, 0f),
            hold: ItemHold.Lying,
            swatchColor: SteelBlue,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.Barrel,
            // The staves run upright, so the grain runs up the side.
            Barrel,
            min: new Vector3(-0.31f, 0, -0.31f),
            max: new Vector3(0.31f, 0.74f, 0.31f),
            grip: new Vector3(0, 0.37f, 0f),
            hold: ItemHold.Lying,
            swatchColor: Wood,
            streaks: StreakAxis.Y),
        ItemLook.Voxels(
            ItemId.WaterBarrel,
            WaterBarrel,
            min: new Vector3(-0.31f, 0, -0.31f),
            max: new Vector3(0.31f, 0.74f, 0.31f),
            grip: new Vector3(0, 0.37f, 0f),
            hold: ItemHold.Lying,
            swatchColor: WaterBlue,
            streaks: StreakAxis.Y),
        ItemLook.Voxels(
            ItemId.DryPeat,
            DryPeatSod,
            min: new Vector3(-0.20f, 0, -0.13f),
            max: new Vector3(0.20f, 0.16f, 0.13f),
            grip: new Vector3(0, 0.07f, 0f),
            hold: ItemHold.Lying,
            swatchColor: PeatBrown,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.Tar,
            TarPot,
            min: new Vector3(-0.20f, 0, -0.20f),
            max: new Vector3(0.20f, 0.45000002f, 0.20f),
            grip: new Vector3(0f, 0.15f, 0f),
            hold: ItemHold.Lying,
            swatchColor: TarBlack,
            streaks: StreakAxis.Y),
        ItemLook.Voxels(
            ItemId.IronFittings,
            IronFittings,
            min: new Vector3(-0.29f, 0, -0.13f),
            max: new Vector3(0.24f, 0.20f, 0.20f),
            grip: new Vector3(0, 0.02f, 0f),
            hold: ItemHold.Lying,
            swatchColor: IronGrey,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.IronPlate,
            IronPlate,
            min: new Vector3(-0.26f, 0, -0.21f),
            max: new Vector3(0.26f, 0.055f, 0.21f),
            grip: new Vector3(0, 0.025f, 0f),
            hold: ItemHold.Lying,
            swatchColor: IronGrey,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.IronShaft,
            IronShaft,
            min: new Vector3(-0.28f, 0, -0.08f),
            max: new Vector3(0.28f, 0.155f, 0.15f),
            grip: new Vector3(0, 0.075f, 0f),
            hold: ItemHold.Lying,
            swatchColor: IronGrey,
            streaks: StreakAxis.X),
        ItemLook.Voxels(
            ItemId.IronGear,
            IronGear,
            min: new Vector3(-0.23f, 0, -0.23f),
            max: new Vector3(0.23f, 0.08f, 0.23f),
            grip: new Vector3(0, 0.04f, 0f),
            hold: ItemHold.Lying,
            swatchColor: IronGrey,
            streaks: StreakAxis.X),

        Tool(ItemId.SteelPickaxe, SteelPickaxe, PickaxeMin, PickaxeMax, SteelBlue),
        Tool(ItemId.SteelAxe, SteelAxe, AxeMin, AxeMax, SteelBlue),
        Tool(ItemId.SteelShovel, SteelShovel, ShovelMin, ShovelMax, SteelBlue)
    ];

    /// <summary>
    /// Lookup is built from All, so it must be declared after All, or All would still be null when
    /// this initializer runs. ToDictionary throws on a repeated key, so each ItemId may appear in
    /// All only once; a second entry for the same id breaks type initialization rather than
    /// silently replacing the first. The dictionary holds the same ItemLook objects as All, so
    /// TryGet and All hand out identical instances. An id with no entry, ItemId.None included,
    /// makes TryGet return false with look set to null.
    /// </summary>
    private static readonly Dictionary<ItemId, ItemLook> Lookup =
        All.ToDictionary(
            look => look.Item,
            look => look);

    /// <summary>
    /// The look of an item, if it has one of its own.
    /// </summary>
    public static bool TryGet(ItemId item, out ItemLook look)
        => Lookup.TryGetValue(item, out look);

    /// <summary>
    /// Every tool goes through this helper, so all of them share ToolGrip and ItemHold.Tool and
    /// take the Voxels defaults of 64 voxels a block with the grain along X. The Tool hold is what
    /// makes DisplayScale return 1, which keeps tools at their own size however long their box is.
    /// By contrast, a lying item such as the Beam, 1.52 long, gets max(1, 1 / 1.52) = 1, and the
    /// Barrel, 0.74 tall, gets 1 / 0.74 ≈ 1.35. A tool that needs a different grip, resolution or
    /// grain axis has to call ItemLook.Voxels directly instead of this helper.
    /// </summary>
    private static ItemLook Tool(
        ItemId item,
        System.Func<Vector3, Paint> shape,
        Vector3 min,
        Vector3 max,
        Color32 swatchColor)
        => ItemLook.Voxels(item, shape, min, max, ToolGrip, ItemHold.Tool, swatchColor);
}
