using System;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.World;

/// <summary>
/// What a kind of block is. Shared and never changes.
/// </summary>
public sealed class BlockType
{
    /// <summary>
    /// The light filter every block of a build is given.
    /// </summary>
    public const int BuildLightFilter = 4;

    /// <summary>
    /// Checks the arguments and throws ArgumentException or ArgumentOutOfRangeException at the
    /// first that breaks a rule. The build is worked out first because it overrides opacity and the
    /// light filter, and later checks read both.
    /// </summary>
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
        int dropLeast = 1,
        int dropMost = 1,
        ItemId secondDrop = ItemId.None,
        int secondDropPercent = 100,
        int soakTicks = 0,
        bool washesAway = false,
        PowerConduction conduction = PowerConduction.None,
        int powerSupplyWatts = 0,
        int saturatedSoakTicks = 0,
        bool liesAlongAxis = false,
        BuildShape? build = null)
    {
        // Both may be given only when they are the very same object. Two equal-looking shapes
        // built separately still throw.
        if (build != null && machine?.Shape != null && !ReferenceEquals(build, machine.Shape))
        {
            throw new ArgumentException($"Block {id} names a shape of its own and its machine's another.", nameof(build));
        }

        // A build given here wins. With none, a machine lends its shape, and a block with neither
        // has no build.
        Build = build ?? machine?.Shape;

        // A build's block never hides the faces beside it, and lets light through as a build does.
        if (Build != null)
        {
            // Only an explicit true is refused. Null or false is then set to false.
            if (isOpaque == true)
            {
                throw new ArgumentException($"Block {id} is a build's, which is never opaque.", nameof(isOpaque));
            }

            isOpaque = false;
            // This replaces any lightFilter passed in, so a build's block always filters 4, and
            // the range check below sees 4.
            lightFilter = BuildLightFilter;
        }

        if (liesAlongAxis && shape != BlockShape.Cube)
        {
            throw new ArgumentException(
                $"Block {id} lies along an axis as a cube does; a shape keeps its own state.",
                nameof(liesAlongAxis));
        }

        LiesAlongAxis = liesAlongAxis;
        WashesAway = washesAway;

        if (saturatedSoakTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(saturatedSoakTicks));
        }

        if (powerSupplyWatts < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(powerSupplyWatts));
        }

        Conduction = conduction;
        PowerSupplyWatts = powerSupplyWatts;

        if (dropLeast < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(dropLeast));
        }

        if (dropMost < dropLeast)
        {
            throw new ArgumentOutOfRangeException(nameof(dropMost));
        }

        // A count above one, or a second drop, needs a first drop to go with it. DropLeast stays
        // one with no drop, since that is every block's default.
        if ((dropMost > 1 || secondDrop != ItemId.None) && drop == ItemId.None)
        {
            throw new ArgumentException($"Block {id} leaves more than nothing beside no drop.", nameof(drop));
        }

        // The percent has to be from 1 to 100 even when there is no second drop. The default of
        // 100 passes.
        if (secondDropPercent < 1 || secondDropPercent > 100)
        {
            throw new ArgumentOutOfRangeException(nameof(secondDropPercent));
        }

        DropLeast = dropLeast;
        DropMost = dropMost;
        SecondDrop = secondDrop;
        SecondDropPercent = secondDropPercent;

        if (soakTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(soakTicks));
        }

        SoakTicks = soakTicks;
        // With soak 40 and saturated 0 this gives 40. With soak 40 and saturated 90 it gives 90.
        // With soak 0 it gives 0 whatever saturated is, so a block that doesn't soak never soaks
        // once saturated either.
        SaturatedSoakTicks = soakTicks == 0 ? 0 : saturatedSoakTicks > 0 ? saturatedSoakTicks : soakTicks;

        // This reads isOpaque after a build has forced it to false, so a build's block may still
        // be translucent.
        if (isTranslucent && (isOpaque == true || !isDrawn))
        {
            throw new ArgumentException(
                $"Block {id} is translucent, so it is drawn and not opaque.",
                nameof(isTranslucent));
        }

        IsTranslucent = isTranslucent;

        // Only a whole cube is held to this. Another shape may stop rays without colliding.
        if (!collides && stopsRays && shape == BlockShape.Cube)
        {
            throw new ArgumentException(
                $"Block {id} is a whole cube that rays hit but nothing bumps into; give it a shape.",
                nameof(collides));
        }

        Collides = collides;
        StopsRays = stopsRays;
        IsDrawn = isDrawn;
        IsReplaceable = isReplaceable;

        if (lightEmission < 0 || lightEmission > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(lightEmission));
        }

        if (lightFilter < 0 || lightFilter > 15)
        {
            throw new ArgumentOutOfRangeException(nameof(lightFilter));
        }

        LightEmission = lightEmission;
        LightFilter = lightFilter;
        Shape = shape;

        // This checks the explicit value only. The default worked out below already needs a cube.
        if (shape != BlockShape.Cube && isOpaque == true)
        {
            throw new ArgumentException(
                $"Block {id} is not a whole cube, so it cannot hide every face beside it.",
                nameof(isOpaque));
        }

        GivesWater = givesWater;

        // Zero means the machine's count is taken. Any other value has to match it.
        if (machine != null && containerSlots != 0 && containerSlots != machine.SlotCount)
        {
            throw new ArgumentException(
                $"Machine {id} has its type's {machine.SlotCount} container slots.",
                nameof(containerSlots));
        }

        Machine = machine;

        if (miningTicks < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(miningTicks));
        }

        if (containerSlots < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(containerSlots));
        }

        // With a machine, the machine's count is always kept, including where zero was passed.
        ContainerSlots = machine != null ? machine.SlotCount : containerSlots;

        if (harvestTier < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(harvestTier));
        }

        // A tier is how hard a tool has to be to get along with it, and a tier of nothing needs nothing.
        if (harvestTier > 0 && tool == ToolKind.None)
        {
            throw new ArgumentException($"Block {id} needs a tier of no tool.", nameof(harvestTier));
        }

        MiningTicks = miningTicks;
        Tool = tool;
        HarvestTier = harvestTier;

        Id = id;
        NameKey = Localization.TextKeys.Block(id);
        IsBreakable = isBreakable;
        // Unless given, a block is opaque only when it is drawn, collides, stops rays, is a whole
        // cube and isn't translucent. A build's block has false here, so it is never opaque.
        IsOpaque = isOpaque ?? (isDrawn && collides && stopsRays && shape == BlockShape.Cube && !isTranslucent);
        JoinsItself = joinsItself;
        Drop = drop;

        // Opaque means it hides the faces of the blocks around it, so it has to be drawn itself.
        if (IsOpaque && !isDrawn)
        {
            throw new ArgumentException($"Block {id} is opaque but not drawn.", nameof(isOpaque));
        }
    }

    /// <summary>
    /// What the block is.
    /// </summary>
    public BlockId Id { get; }

    /// <summary>
    /// Whether the block lies along an axis; only a whole cube can.
    /// </summary>
    public bool LiesAlongAxis { get; }

    /// <summary>
    /// Whether the block washes away.
    /// </summary>
    public bool WashesAway { get; }

    /// <summary>
    /// How the block conducts power.
    /// </summary>
    public PowerConduction Conduction { get; }

    /// <summary>
    /// The power the block supplies, in watts.
    /// </summary>
    public int PowerSupplyWatts { get; }

    /// <summary>
    /// How long the block takes to soak, in ticks; zero for a block that doesn't.
    /// </summary>
    public int SoakTicks { get; }

    /// <summary>
    /// How long the block takes to soak once saturated, in ticks. The plain soak time unless given,
    /// and zero for a block that doesn't soak.
    /// </summary>
    public int SaturatedSoakTicks { get; }

    /// <summary>
    /// The light the block gives off, from 0 to 15.
    /// </summary>
    public int LightEmission { get; }

    /// <summary>
    /// Whether things bump into the block.
    /// </summary>
    public bool Collides { get; }

    /// <summary>
    /// Whether rays stop at the block.
    /// </summary>
    public bool StopsRays { get; }

    /// <summary>
    /// Whether the block is drawn.
    /// </summary>
    public bool IsDrawn { get; }

    /// <summary>
    /// Whether placing a block where this one is replaces it.
    /// </summary>
    public bool IsReplaceable { get; }

    /// <summary>
    /// Whether the block is translucent: drawn, but not opaque.
    /// </summary>
    public bool IsTranslucent { get; }

    /// <summary>
    /// How much light the block takes away, from 0 to 15; a build's block takes <see cref="BuildLightFilter"/>.
    /// </summary>
    public int LightFilter { get; }

    /// <summary>
    /// The text key for this kind of block's name.
    /// </summary>
    public string NameKey { get; }

    /// <summary>
    /// Whether the block hides the faces of the blocks around it, the way rock hides rock.
    /// </summary>
    public bool IsOpaque { get; }

    /// <summary>
    /// Whether two blocks of this kind beside each other join.
    /// </summary>
    public bool JoinsItself { get; }

    /// <summary>
    /// Whether a person can mine the block away.
    /// </summary>
    public bool IsBreakable { get; }

    /// <summary>
    /// The item given for mining a block of this kind. None is given nothing, as with air.
    /// </summary>
    public ItemId Drop { get; }

    /// <summary>
    /// The fewest of <see cref="Drop"/> given; at least one.
    /// </summary>
    public int DropLeast { get; }

    /// <summary>
    /// The most of <see cref="Drop"/> given.
    /// </summary>
    public int DropMost { get; }

    /// <summary>
    /// A second item given beside <see cref="Drop"/>, or none.
    /// </summary>
    public ItemId SecondDrop { get; }

    /// <summary>
    /// The chance of <see cref="SecondDrop"/> being given, in percent from 1 to 100.
    /// </summary>
    public int SecondDropPercent { get; }

    /// <summary>
    /// How long the block takes to mine away by hand, in ticks.
    /// </summary>
    public int MiningTicks { get; }

    /// <summary>
    /// The tool that mines the block away faster than by hand. None takes it as it comes.
    /// </summary>
    public ToolKind Tool { get; }

    /// <summary>
    /// How hard a tool has to be to make a person any faster at mining the block away.
    /// Zero for no tier at all.
    /// </summary>
    public int HarvestTier { get; }

    /// <summary>
    /// How many slots a block of this kind keeps items in; none for a kind which doesn't keep any.
    /// A machine's block has its machine type's.
    /// </summary>
    public int ContainerSlots { get; }

    /// <summary>
    /// The machine a block of this kind is, or null.
    /// </summary>
    public MachineType? Machine { get; }

    /// <summary>
    /// Whether a block of this kind is a source of water, which flows from it.
    /// </summary>
    public bool GivesWater { get; }

    /// <summary>
    /// The block's shape; a whole cube unless given.
    /// </summary>
    public BlockShape Shape { get; }

    /// <summary>
    /// The build the block heads: its own, or else its machine's, or null.
    /// </summary>
    public BuildShape? Build { get; }
}
