using System;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.World;

/// <summary>
/// What a block is physically and mechanically, independent of what the client draws for it.
/// </summary>
/// <remarks>
/// All behaviour lives on this shared type rather than on per-block subclasses, because blocks are
/// distinguished only by data. Centralising it keeps breaking, drops and collision consistent for every
/// block, and a new block classifies itself once by passing arguments instead of by writing callbacks.
/// </remarks>
public sealed class BlockType
{
    /// <param name="id">The block this describes.</param>
    /// <param name="isBreakable">Whether the block can be mined.</param>
    /// <param name="isOpaque">
    /// Whether lighting and meshing treat the cell as occupied. When omitted it is derived as drawn,
    /// colliding, ray-stopping, a whole cube and not translucent.
    /// </param>
    /// <param name="joinsItself">
    /// Whether the block looks at its neighbours and joins them, rather than being one fixed shape.
    /// </param>
    /// <param name="drop">What breaking the block yields.</param>
    /// <param name="miningTicks">How long mining the block takes, in ticks.</param>
    /// <param name="tool">The kind of tool that makes the block harvestable, or none.</param>
    /// <param name="harvestTier">How good a tool must be to yield the drop; needs a tool.</param>
    /// <param name="containerSlots">
    /// How many storage slots the block has. With a machine it must be zero or the machine's slot count.
    /// </param>
    /// <param name="machine">What the block does, if it does anything.</param>
    /// <param name="givesWater">Whether the block gives water.</param>
    /// <param name="shape">The block's solid outline inside its cell.</param>
    /// <param name="lightEmission">How brightly the block itself shines, in level steps (0..15).</param>
    /// <param name="lightFilter">How much light the cell costs to pass, in level steps (0..15).</param>
    /// <param name="collides">Whether the block's cell is solid to anything moving through it.</param>
    /// <param name="stopsRays">Whether a ray through the cell stops there.</param>
    /// <param name="isDrawn">Whether the block has a face to render.</param>
    /// <param name="isReplaceable">Whether placing a block here overwrites it.</param>
    /// <param name="isTranslucent">Whether the block is drawn but lets light and sight through; such a block is not opaque.</param>
    /// <param name="dropPercent">The chance, 1 to 100, that a mined block yields its drop.</param>
    /// <param name="soakTicks">
    /// How many ticks of standing water a column needs before this block colonizes it; zero when it never does.
    /// </param>
    /// <param name="washesAway">Whether a stream may carry this block off.</param>
    /// <param name="conduction">How this block passes power on.</param>
    /// <param name="powerSupplyWatts">The power this block supplies, in watts.</param>
    /// <param name="saturatedSoakTicks">
    /// The soak threshold under saturated water. Defaults to <paramref name="soakTicks"/>, and is zero
    /// whenever <paramref name="soakTicks"/> is.
    /// </param>
    /// <exception cref="ArgumentOutOfRangeException">A count is negative, or a percentage or light level is out of range.</exception>
    /// <exception cref="ArgumentException">
    /// The arguments contradict each other: translucent but opaque or not drawn, a whole cube that rays hit but
    /// nothing bumps into, opaque but not a whole cube or not drawn, container slots that differ from the
    /// machine's, or a harvest tier without a tool.
    /// </exception>
    public BlockType(
        BlockId id,
        bool isBreakable = true,
        bool? isOpaque = null,
        bool joinsItself = false,
        ItemId drop = ItemId.None,
        int miningTicks = 0,
        ToolKind tool = ToolKind.None,
        int harvestTier = 0,
        int containerSlots = 0,
        MachineType? machine = null,
        bool givesWater = false,
        BlockShape shape = BlockShape.Cube,
        int lightEmission = 0,
        int lightFilter = 0,
        bool collides = true,
        bool stopsRays = true,
        bool isDrawn = true,
        bool isReplaceable = false,
        bool isTranslucent = false,
        int dropPercent = 100,
        int soakTicks = 0,
        bool washesAway = false,
        PowerConduction conduction = PowerConduction.None,
        int powerSupplyWatts = 0,
        int saturatedSoakTicks = 0)
    {
        // Checks are interleaved with assignments. Since any throw abandons the object, only their
        // order matters, and it decides which exception a caller sees when several arguments are
        // bad.
        if (saturatedSoakTicks < 0) throw new ArgumentOutOfRangeException(nameof(saturatedSoakTicks));
        if (powerSupplyWatts < 0) throw new ArgumentOutOfRangeException(nameof(powerSupplyWatts));
        WashesAway = washesAway;
        Conduction = conduction;
        PowerSupplyWatts = powerSupplyWatts;
        // The range is inclusive: 100 means a certain drop, and 0 is rejected.
        if (dropPercent < 1 || dropPercent > 100) throw new ArgumentOutOfRangeException(nameof(dropPercent));
        DropPercent = dropPercent;
        if (soakTicks < 0) throw new ArgumentOutOfRangeException(nameof(soakTicks));
        // With soakTicks 40 and saturatedSoakTicks 0, both thresholds become 40. With soakTicks 0
        // and saturatedSoakTicks 25, both stay zero.
        SoakTicks = soakTicks;
        // A block that cannot colonize has no threshold; one that can but was given none saturates on the
        // same count as it soaks.
        SaturatedSoakTicks = soakTicks == 0 ? 0 : saturatedSoakTicks > 0 ? saturatedSoakTicks : soakTicks;
        if (isTranslucent)
        {
            // Only an explicit true is rejected here, because derived opacity already excludes
            // translucent blocks.
            if (isOpaque == true || !isDrawn)
                throw new ArgumentException(
                    $"Block {id} is translucent, so it is drawn and not opaque.",
                    nameof(isTranslucent));
        }
        IsTranslucent = isTranslucent;
        // A block that nothing bumps into but rays stop at must declare a non-cube shape.
        // Non-colliding blocks that let rays pass may stay cubes.
        if (!collides && stopsRays && shape == BlockShape.Cube)
            throw new ArgumentException(
                $"Block {id} is a whole cube that rays hit but nothing bumps into; give it a shape.",
                nameof(collides));

        Collides = collides;
        StopsRays = stopsRays;
        IsDrawn = isDrawn;
        IsReplaceable = isReplaceable;
        // Both bounds are inclusive, so 15 is accepted and 16 throws.
        if (lightEmission is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(lightEmission));
        if (lightFilter is < 0 or > 15) throw new ArgumentOutOfRangeException(nameof(lightFilter));
        LightEmission = lightEmission;
        LightFilter = lightFilter;
        Shape = shape;
        // Only an explicit true can fail here, because derived opacity already requires a whole
        // cube.
        if (shape != BlockShape.Cube && isOpaque == true)
            throw new ArgumentException(
                $"Block {id} is not a whole cube, so it cannot hide every face beside it.",
                nameof(isOpaque));

        GivesWater = givesWater;
        // With a machine, zero container slots is accepted and means the machine's own count is
        // used.
        if (machine is not null && containerSlots != 0 && containerSlots != machine.SlotCount)
            throw new ArgumentException(
                $"Machine {id} has its type's {machine.SlotCount} container slots.",
                nameof(containerSlots));

        Machine = machine;
        if (miningTicks < 0) throw new ArgumentOutOfRangeException(nameof(miningTicks));
        if (containerSlots < 0) throw new ArgumentOutOfRangeException(nameof(containerSlots));
        // A machine's slot count always wins. For a 9-slot machine, passing 0 or 9 both store 9.
        ContainerSlots = machine?.SlotCount ?? containerSlots;
        if (harvestTier < 0) throw new ArgumentOutOfRangeException(nameof(harvestTier));
        // A tool with tier 0 is allowed; only a tier with no tool is contradictory.
        if (harvestTier > 0 && tool == ToolKind.None)
            throw new ArgumentException($"Block {id} needs a tier of no tool.", nameof(harvestTier));

        MiningTicks = miningTicks;
        Tool = tool;
        HarvestTier = harvestTier;

        Id = id;
        NameKey = Localization.TextKeys.Block(id);
        IsBreakable = isBreakable;
        // Derived opacity needs all five conditions, so failing any one of them, such as being
        // translucent, makes the block non-opaque. A derived value therefore never trips the
        // opacity checks.
        IsOpaque = isOpaque
            ?? (isDrawn && collides && stopsRays && shape == BlockShape.Cube && !isTranslucent);
        JoinsItself = joinsItself;
        Drop = drop;
        // This reads the resolved value, so it fires only for an explicit isOpaque of true on an
        // undrawn block, since derived opacity already requires isDrawn.
        if (IsOpaque && !IsDrawn)
            throw new ArgumentException($"Block {id} is opaque but not drawn.", nameof(isOpaque));
    }

    /// <summary>The block this describes.</summary>
    public BlockId Id { get; }

    /// <summary>Whether a stream may carry this block off.</summary>
    public bool WashesAway { get; }

    /// <summary>How this block passes power on.</summary>
    public PowerConduction Conduction { get; }

    /// <summary>The power this block supplies, in watts.</summary>
    public int PowerSupplyWatts { get; }

    /// <summary>The ticks of standing water a column must accumulate before this block colonizes it, or zero for a block that cannot.</summary>
    public int SoakTicks { get; }

    /// <summary>The soak threshold under saturated water; zero when <see cref="SoakTicks"/> is.</summary>
    public int SaturatedSoakTicks { get; }

    /// <summary>How brightly this block shines on its own, in level steps (0..15).</summary>
    public int LightEmission { get; }

    /// <summary>Whether this block's cell is solid to anything moving through it. See <see cref="StopsRays"/>.</summary>
    public bool Collides { get; }

    /// <summary>Whether a ray through this cell stops here.</summary>
    public bool StopsRays { get; }

    /// <summary>Whether this block has a face to render.</summary>
    public bool IsDrawn { get; }

    /// <summary>Whether placing a block here overwrites this block.</summary>
    public bool IsReplaceable { get; }

    /// <summary>Whether this block is drawn yet lets light and sight through.</summary>
    public bool IsTranslucent { get; }

    /// <summary>How much light it costs to pass through this block, in level steps (0..15).</summary>
    public int LightFilter { get; }

    /// <summary>The localization key for this block. UI resolves it.</summary>
    public string NameKey { get; }

    /// <summary>Whether this block occupies its cell opaquely, for lighting and meshing.</summary>
    public bool IsOpaque { get; }

    /// <summary>Whether this block looks at its neighbours rather than drawing one fixed shape.</summary>
    public bool JoinsItself { get; }

    /// <summary>Whether this block can be mined.</summary>
    public bool IsBreakable { get; }

    /// <summary>What breaking this block yields.</summary>
    public ItemId Drop { get; }

    /// <summary>The chance, 1 to 100, that breaking this block yields its drop.</summary>
    public int DropPercent { get; }

    /// <summary>How long mining this block takes, in ticks.</summary>
    public int MiningTicks { get; }

    /// <summary>The kind of tool that makes this block harvestable, or none.</summary>
    public ToolKind Tool { get; }

    /// <summary>How good a tool must be to yield this block's drop.</summary>
    public int HarvestTier { get; }

    /// <summary>How many storage slots a block of this type has, or none at all.</summary>
    public int ContainerSlots { get; }

    /// <summary>What this block does, if it does anything.</summary>
    public MachineType? Machine { get; }

    /// <summary>Whether this block gives water.</summary>
    public bool GivesWater { get; }

    /// <summary>The block's solid outline inside its cell.</summary>
    public BlockShape Shape { get; }
}
