/*
 * Maps each block id to one shared BlockType description and answers per-block questions about
 * drawing, light, collision, mining, drops and machines. The constructor fills a 256-slot array
 * indexed by the id's byte value, and also fills a list that keeps catalogue order. Every query
 * after that is a single array read, followed by a fallback value when the slot is empty. The
 * fallback is how air and any undescribed id are handled, so id 0 reads as non-opaque,
 * non-colliding, replaceable and Cube-shaped. Both collections are filled only during
 * construction.
 */
namespace VoxelGame.Core.World;

using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;

/// <summary>
/// Everything the game knows about each block kind, in one place.
/// </summary>
public sealed class BlockCatalog
{
    /// <summary>
    /// One shared empty list, so every non-colliding or undescribed id gets the same instance from
    /// CollisionBoxesOf instead of a new allocation.
    /// </summary>
    private static readonly IReadOnlyList<Aabb> NoBoxes = Array.Empty<Aabb>();
    /// <summary>
    /// Indexed by the id cast to byte, so 256 slots cover every possible index. A null slot means
    /// the id has no entry, and each query turns that into its own fallback.
    /// </summary>
    private readonly BlockType[] _lookup = new BlockType[256];
    /// <summary>
    /// Holds the same entries as the lookup array, in the order they were given, for callers that
    /// need to walk every kind through Types.
    /// </summary>
    private readonly List<BlockType> _types = new List<BlockType>();

    /// <summary>Builds a catalogue over the given descriptions.</summary>
    public BlockCatalog(IEnumerable<BlockType> types)
    {
        // A null sequence is rejected before iteration, so the foreach below never sees it.
        if (types == null)
        {
            throw new ArgumentNullException(nameof(types));
        }

        // Entries are checked and stored one at a time, so a bad entry part way through stops
        // construction after earlier ones were stored; because the constructor then throws, no
        // caller receives that partial catalogue.
        foreach (var type in types)
        {
            // A null entry would otherwise fail at the type.Id read below with a less useful
            // exception.
            if (type == null)
            {
                throw new ArgumentException("The catalog contains a null entry.", nameof(types));
            }

            // Slot 0 is kept empty so its queries fall through to the fallback values. For
            // example, IsReplaceable gives true and Collides gives false for it.
            if ((byte)type.Id == 0)
            {
                throw new ArgumentException("Air is implicit and must not have an entry.", nameof(types));
            }

            // An occupied slot means this byte index was already used. The second entry is refused
            // instead of silently replacing the first.
            if (_lookup[(byte)type.Id] != null)
            {
                throw new ArgumentException($"Block {type.Id} is described more than once.", nameof(types));
            }

            // The array and the list are written together, so the list never holds a kind the
            // array cannot find.
            _lookup[(byte)type.Id] = type;
            _types.Add(type);
        }
    }

    /// <summary>Every block in the game.</summary>
    public static BlockCatalog Default { get; } = new BlockCatalog(new[]
    {
        new BlockType(BlockId.Dirt, true, drop: ItemId.Dirt, miningTicks: TicksFor(0.5), preferredTool: ToolKind.Shovel, soakTicks: TicksFor(15), saturatedSoakTicks: TicksFor(600)),
        new BlockType(BlockId.Stone, true, drop: ItemId.Stone, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.Sand, true, drop: ItemId.Sand, miningTicks: TicksFor(0.5), preferredTool: ToolKind.Shovel, soakTicks: TicksFor(5), saturatedSoakTicks: TicksFor(120)),
        new BlockType(BlockId.Bedrock, isBreakable: false, drop: ItemId.None, miningTicks: 0, preferredTool: ToolKind.None),
        new BlockType(BlockId.Wood, true, drop: ItemId.Wood, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Axe),
        new BlockType(BlockId.Leaves, true, isOpaque: false, drop: ItemId.Leaves, miningTicks: TicksFor(0.25), preferredTool: ToolKind.Axe, lightFilter: 1),
        new BlockType(BlockId.Glass, true, isOpaque: false, isTranslucent: true, drop: ItemId.Glass, miningTicks: TicksFor(0.35), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.Planks, true, drop: ItemId.TimberPanel, miningTicks: TicksFor(0.75), preferredTool: ToolKind.Axe),
        new BlockType(BlockId.Bricks, true, drop: ItemId.BrickWall, miningTicks: TicksFor(2.0), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.Chest, true, drop: ItemId.Chest, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Axe, containerSlots: 20),
        new BlockType(BlockId.Kiln, true, drop: ItemId.Kiln, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.Kiln, inputSlots: 1, outputSlots: 2, needsFuel: true, fuelSlots: 1, powerUse: PowerUse.Drives)),
        new BlockType(BlockId.Coal, true, drop: ItemId.Coal, miningTicks: TicksFor(2.0), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.Malachite, true, drop: ItemId.Malachite, miningTicks: TicksFor(2.5), preferredTool: ToolKind.Pickaxe, minimumTool: 1),
        new BlockType(BlockId.Hematite, true, drop: ItemId.Hematite, miningTicks: TicksFor(3.0), preferredTool: ToolKind.Pickaxe, minimumTool: 2),
        new BlockType(BlockId.Tailings, true, drop: ItemId.Tailings, miningTicks: TicksFor(0.5), preferredTool: ToolKind.Shovel),
        new BlockType(BlockId.Slag, true, drop: ItemId.Slag, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.Crusher, true, drop: ItemId.Crusher, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.Crusher, inputSlots: 1, outputSlots: 1, powerUse: PowerUse.Drives)),
        new BlockType(BlockId.Washer, true, drop: ItemId.Washer, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Axe, machine: MachineType.Making(MakerId.Washer, inputSlots: 1, outputSlots: 2, waterUse: 1000, powerKind: PowerKind.Mechanical, demand: 1000, powerUse: PowerUse.Pumps)),
        new BlockType(BlockId.Well, true, drop: ItemId.Well, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe, givesWater: true),
        new BlockType(BlockId.ShaftFurnace, true, drop: ItemId.ShaftFurnace, miningTicks: TicksFor(2.0), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.ShaftFurnace, inputSlots: 3, outputSlots: 2, waterUse: 0, needsFuel: true, powerKind: PowerKind.Mechanical, demand: 2000, powerUse: PowerUse.Speeds)),
        new BlockType(BlockId.RefiningFurnace, true, drop: ItemId.RefiningFurnace, miningTicks: TicksFor(2.0), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.RefiningFurnace, inputSlots: 2, outputSlots: 1, waterUse: 0, needsFuel: true, powerKind: PowerKind.Mechanical, demand: 1000, powerUse: PowerUse.Speeds)),
        new BlockType(BlockId.Limestone, true, drop: ItemId.Limestone, miningTicks: TicksFor(1.25), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.BlastFurnace, true, drop: ItemId.BlastFurnace, miningTicks: TicksFor(2.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.BlastFurnace, inputSlots: 3, outputSlots: 2, waterUse: 0, needsFuel: true, powerKind: PowerKind.Mechanical, demand: 3000, powerUse: PowerUse.Speeds)),
        new BlockType(BlockId.FineryForge, true, drop: ItemId.FineryForge, miningTicks: TicksFor(2.0), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.FineryForge, inputSlots: 2, outputSlots: 1, waterUse: 0, needsFuel: true, powerKind: PowerKind.Mechanical, demand: 2000, powerUse: PowerUse.Speeds)),
        new BlockType(BlockId.StoneStairs, true, shape: BlockShape.Stairs, drop: ItemId.StoneStairs, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe, lightFilter: 15),
        new BlockType(BlockId.CokeOven, true, drop: ItemId.CokeOven, miningTicks: TicksFor(2.0), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.CokeOven, inputSlots: 1, outputSlots: 1, powerUse: PowerUse.Drives)),
        new BlockType(BlockId.DryingRack, true, drop: ItemId.DryingRack, miningTicks: TicksFor(0.75), preferredTool: ToolKind.Axe, machine: MachineType.Making(MakerId.DryingRack, inputSlots: 1, outputSlots: 1, powerUse: PowerUse.Drives)),
        new BlockType(BlockId.Torch, shape: BlockShape.Torch, lightEmission: 14, collides: false, isBreakable: true, drop: ItemId.Torch, miningTicks: TicksFor(0.05), preferredTool: ToolKind.Axe, washesAway: true),
        new BlockType(BlockId.IronShaft, true, shape: BlockShape.Shaft, drop: ItemId.IronShaft, miningTicks: TicksFor(0.5), preferredTool: ToolKind.Pickaxe, collides: false, powerConduction: PowerConduction.Axis),
        new BlockType(BlockId.AngleGear, true, isOpaque: false, drop: ItemId.AngleGear, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Axe, powerConduction: PowerConduction.AllSides),
        new BlockType(BlockId.StampMill, true, drop: ItemId.StampMill, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Axe, machine: MachineType.Making(MakerId.StampMill, inputSlots: 1, outputSlots: 1, powerKind: PowerKind.Mechanical, demand: 4000, powerUse: PowerUse.Drives)),
        new BlockType(BlockId.Sawmill, true, drop: ItemId.Sawmill, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Axe, machine: MachineType.Making(MakerId.Sawmill, inputSlots: 1, outputSlots: 1, powerKind: PowerKind.Mechanical, demand: 5000, powerUse: PowerUse.Drives)),
        new BlockType(BlockId.WaterWheel, true, shape: BlockShape.Shaft, drop: ItemId.WaterWheel, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Axe, collides: false, powerConduction: PowerConduction.Axis),
        new BlockType(BlockId.SteamEngine, true, drop: ItemId.SteamEngine, miningTicks: TicksFor(2.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.PowerSource(PowerKind.Mechanical, capacity: 10000, generating: 1000, fuels: new[] { ItemId.Coal, ItemId.Charcoal, ItemId.Coke }, fuelTicks: 6)),
        new BlockType(BlockId.CopperPipe, true, shape: BlockShape.Pipe, drop: ItemId.CopperPipe, miningTicks: TicksFor(0.5), preferredTool: ToolKind.Pickaxe, collides: false),
        new BlockType(BlockId.Pump, true, drop: ItemId.Pump, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.PipePump(PowerKind.Mechanical, demand: 1000)),
        new BlockType(BlockId.Tap, true, shape: BlockShape.Tap, drop: ItemId.Tap, miningTicks: TicksFor(0.3), preferredTool: ToolKind.Pickaxe, collides: false),
        new BlockType(BlockId.ConstructionSite, true, isOpaque: false, drop: ItemId.Scaffolding, miningTicks: TicksFor(0.75), preferredTool: ToolKind.Axe, containerSlots: 8, machine: MachineType.Site()),
        new BlockType(BlockId.BurntTorch, shape: BlockShape.Torch, collides: false, isBreakable: true, drop: ItemId.BurntTorch, miningTicks: TicksFor(0.05), preferredTool: ToolKind.Axe, washesAway: true),
        new BlockType(BlockId.TarTorch, shape: BlockShape.Torch, lightEmission: 14, collides: false, isBreakable: true, drop: ItemId.TarTorch, miningTicks: TicksFor(0.05), preferredTool: ToolKind.Axe, washesAway: true),
        new BlockType(BlockId.Clay, true, drop: ItemId.Clay, miningTicks: TicksFor(0.6), preferredTool: ToolKind.Shovel),
        new BlockType(BlockId.Sapling, true, shape: BlockShape.Sapling, drop: ItemId.Sapling, miningTicks: TicksFor(0.05), preferredTool: ToolKind.Axe, collides: false, washesAway: true),
        new BlockType(BlockId.CementationFurnace, true, drop: ItemId.CementationFurnace, miningTicks: TicksFor(2.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.CementationFurnace, inputSlots: 2, outputSlots: 1, waterUse: 0, needsFuel: true, powerKind: PowerKind.None, demand: 0, powerUse: PowerUse.Drives)),
        new BlockType(BlockId.MasonryBench, true, drop: ItemId.MasonryBench, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.MasonryBench, inputSlots: 1, outputSlots: 2)),
        new BlockType(BlockId.StoneBlock, true, drop: ItemId.StoneBlock, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.LimestoneBlock, true, drop: ItemId.LimestoneBlock, miningTicks: TicksFor(1.25), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.LimestoneStairs, true, shape: BlockShape.Stairs, drop: ItemId.LimestoneStairs, miningTicks: TicksFor(1.25), preferredTool: ToolKind.Pickaxe, lightFilter: 15),
        new BlockType(BlockId.StoneChippings, true, drop: ItemId.StoneChippings, miningTicks: TicksFor(0.5), preferredTool: ToolKind.Shovel),
        new BlockType(BlockId.Water, isOpaque: false, isTranslucent: true, shape: BlockShape.Cube, collides: false, isBreakable: false, drop: ItemId.None, miningTicks: 0, preferredTool: ToolKind.None, givesWater: true, stopsRays: false, isReplaceable: true, isFluid: true, lightFilter: 2),
        new BlockType(BlockId.Gravel, true, drop: ItemId.Gravel, miningTicks: TicksFor(0.6), preferredTool: ToolKind.Shovel, soakTicks: TicksFor(5), saturatedSoakTicks: TicksFor(120)),
        new BlockType(BlockId.Snow, true, drop: ItemId.Snow, miningTicks: TicksFor(0.4), preferredTool: ToolKind.Shovel),
        new BlockType(BlockId.Mud, true, shape: BlockShape.Layer, drop: ItemId.None, miningTicks: TicksFor(0.1), preferredTool: ToolKind.Shovel, isReplaceable: true, washesAway: true),
        new BlockType(BlockId.Clearance, false, drop: ItemId.None, miningTicks: 0, preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.SpruceWood, true, drop: ItemId.SpruceWood, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Axe),
        new BlockType(BlockId.SpruceNeedles, true, isOpaque: false, drop: ItemId.SpruceNeedles, miningTicks: TicksFor(0.25), preferredTool: ToolKind.Axe, lightFilter: 1),
        new BlockType(BlockId.SpruceSapling, true, shape: BlockShape.Sapling, drop: ItemId.SpruceSapling, miningTicks: TicksFor(0.05), preferredTool: ToolKind.Axe, collides: false, washesAway: true),
        new BlockType(BlockId.Sandstone, true, drop: ItemId.Sandstone, miningTicks: TicksFor(1.2), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.Shale, true, drop: ItemId.Shale, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.SandstoneBlock, true, drop: ItemId.SandstoneBlock, miningTicks: TicksFor(1.2), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.SandstoneStairs, true, shape: BlockShape.Stairs, drop: ItemId.SandstoneStairs, miningTicks: TicksFor(1.2), preferredTool: ToolKind.Pickaxe, lightFilter: 15),
        new BlockType(BlockId.ShaleBlock, true, drop: ItemId.ShaleBlock, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Pickaxe),
        new BlockType(BlockId.ShaleStairs, true, shape: BlockShape.Stairs, drop: ItemId.ShaleStairs, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Pickaxe, lightFilter: 15),
        new BlockType(BlockId.BogIron, true, drop: ItemId.Hematite, miningTicks: TicksFor(0.6), preferredTool: ToolKind.Shovel, dropChance: 25),
        new BlockType(BlockId.MalachiteVein, true, drop: ItemId.Malachite, miningTicks: TicksFor(1.5), preferredTool: ToolKind.Pickaxe, dropChance: 25),
        new BlockType(BlockId.Peat, true, drop: ItemId.Peat, miningTicks: TicksFor(0.5), preferredTool: ToolKind.Shovel, soakTicks: TicksFor(15), saturatedSoakTicks: TicksFor(600)),
        new BlockType(BlockId.Smithy, true, drop: ItemId.Smithy, miningTicks: TicksFor(2.5), preferredTool: ToolKind.Pickaxe, machine: MachineType.Making(MakerId.Smithy, inputSlots: 2, outputSlots: 1, waterUse: 0, needsFuel: true, powerKind: PowerKind.Mechanical, demand: 4000, powerUse: PowerUse.Speeds)),
        new BlockType(BlockId.JoinerBench, true, drop: ItemId.JoinerBench, miningTicks: TicksFor(1.0), preferredTool: ToolKind.Axe, machine: MachineType.Making(MakerId.JoinerBench, inputSlots: 1, outputSlots: 1)),
    });

    /// <summary>All described block kinds, in catalogue order.</summary>
    public IReadOnlyList<BlockType> Types => _types;

    /// <summary>
    /// Looks the id up directly. When the slot is empty it returns false and the out value is null.
    /// </summary>
    public bool TryGet(BlockId id, out BlockType type)
    {
        type = _lookup[(byte)id];
        return type != null;
    }

    /// <summary>
    /// Unknown ids, including air, default to not stopping rays; Water sets stopsRays: false
    /// explicitly, so a ray passes through it as well.
    /// </summary>
    public bool StopsRays(BlockId id) => _lookup[(byte)id]?.StopsRays ?? false;

    /// <summary>
    /// Unknown ids are never drawn, which keeps air out of any meshing that asks this.
    /// </summary>
    public bool IsDrawn(BlockId id) => _lookup[(byte)id]?.IsDrawn ?? false;

    /// <summary>
    /// Only kinds that set isTranslucent, here Glass and Water, report true. Unknown ids give
    /// false.
    /// </summary>
    public bool IsTranslucent(BlockId id) => _lookup[(byte)id]?.IsTranslucent ?? false;

    /// <summary>
    /// The fallback is true, unlike most queries here, so air and undescribed ids can always be
    /// built over. Water and Mud set it explicitly.
    /// </summary>
    public bool IsReplaceable(BlockId id) => _lookup[(byte)id]?.IsReplaceable ?? true;

    /// <summary>
    /// Unknown ids report not opaque, so nothing treats air as hiding a neighbour's face.
    /// </summary>
    public bool IsOpaque(BlockId id) => _lookup[(byte)id]?.IsOpaque ?? false;

    /// <summary>
    /// Unknown ids emit no light. Torch and TarTorch set 14, while BurntTorch sets none.
    /// </summary>
    public int LightEmissionOf(BlockId id) => _lookup[(byte)id]?.LightEmission ?? 0;

    /// <summary>
    /// Gives how long a soaking block takes; the fallback 0 applies to ids with no entry. For Dirt,
    /// TicksFor(15) gives 750.
    /// </summary>
    public int SoakTicksOf(BlockId id) => _lookup[(byte)id]?.SoakTicks ?? 0;

    /// <summary>
    /// Same lookup as SoakTicksOf for the saturated value. For Dirt, TicksFor(600) gives 30000.
    /// </summary>
    public int SaturatedSoakTicksOf(BlockId id) => _lookup[(byte)id]?.SaturatedSoakTicks ?? 0;

    /// <summary>
    /// Torches, saplings and Mud set washesAway; unknown ids never wash away.
    /// </summary>
    public bool WashesAway(BlockId id) => _lookup[(byte)id]?.WashesAway ?? false;

    /// <summary>
    /// Gives how much light a block removes, on a scale where 15 is the most and stops light
    /// completely.
    /// </summary>
    public int LightFilterOf(BlockId id)
    {
        var type = _lookup[(byte)id];
        // An undescribed id, such as air, lets light through untouched.
        if (type == null)
        {
            return 0;
        }

        // Any opaque kind blocks fully whatever its own LightFilter says. Otherwise the stored
        // value is used, so Leaves give 1 and Water gives 2.
        return type.IsOpaque ? 15 : type.LightFilter;
    }

    /// <summary>
    /// A variant of the lookup above that also takes the block's state byte, so that thin water can
    /// be special-cased.
    /// </summary>
    public int LightFilterOf(BlockId id, byte state)
    {
        // Water whose state BlockShapes.IsThinWater accepts lets light through fully instead of
        // taking its usual 2.
        if (id == BlockId.Water && BlockShapes.IsThinWater(state))
        {
            return 0;
        }

        // Every other case, including deep water, falls back to the lookup that ignores state.
        return LightFilterOf(id);
    }

    /// <summary>
    /// True only when a kind blocks fully and is Cube-shaped. An undescribed id reports Cube but
    /// has filter 0, so it gives false.
    /// </summary>
    public bool IsLightStoppingCube(BlockId id) => LightFilterOf(id) >= 15 && ShapeOf(id) == BlockShape.Cube;

    /// <summary>
    /// Covers fully blocking kinds that are not cubes, such as the stairs with lightFilter 15.
    /// IsDrawn excludes ids with no entry.
    /// </summary>
    public bool HoldsOpenSidesLight(BlockId id) => LightFilterOf(id) >= 15 && ShapeOf(id) != BlockShape.Cube && IsDrawn(id);

    /// <summary>
    /// Decides whether the face of block that touches neighbour can be skipped.
    /// </summary>
    public bool HidesFace(BlockId block, BlockId neighbour)
    {
        var type = _lookup[(byte)neighbour];
        // An opaque neighbour always hides the face. A non-opaque neighbour hides it only when it
        // is the same kind and that kind sets JoinsItself. Air or an undescribed neighbour never
        // hides it, so the face is kept.
        return type != null && (type.IsOpaque || (neighbour == block && type.JoinsItself));
    }

    /// <summary>
    /// Unknown ids cannot be broken. Bedrock and Water set isBreakable to false explicitly.
    /// </summary>
    public bool IsBreakable(BlockId id) => _lookup[(byte)id]?.IsBreakable ?? false;

    /// <summary>
    /// Unknown ids drop ItemId.None. BogIron and MalachiteVein show that the drop item need not
    /// match the block's own name.
    /// </summary>
    public ItemId DropOf(BlockId id) => _lookup[(byte)id]?.Drop ?? ItemId.None;

    /// <summary>
    /// Gives the default MakerId both when the id has no entry and when the kind has no machine, so
    /// the two cases cannot be told apart here.
    /// </summary>
    public MakerId MachineOf(BlockId id) => _lookup[(byte)id]?.Machine?.Maker ?? default;

    /// <summary>
    /// Gives null for ids with no entry and for kinds built without a machine description.
    /// </summary>
    public MachineType MachineTypeOf(BlockId id) => _lookup[(byte)id]?.Machine;

    /// <summary>
    /// Only Well and Water set givesWater; unknown ids give false.
    /// </summary>
    public bool GivesWater(BlockId id) => _lookup[(byte)id]?.GivesWater ?? false;

    /// <summary>
    /// Gives 0 for unknown ids and for kinds that are not containers. Chest has 20 slots and
    /// ConstructionSite has 8.
    /// </summary>
    public int ContainerSlotsOf(BlockId id) => _lookup[(byte)id]?.ContainerSlots ?? 0;

    /// <summary>
    /// Unknown ids report Cube, which LightFilterOf's 0 keeps from counting as a light-stopping
    /// cube.
    /// </summary>
    public BlockShape ShapeOf(BlockId id) => _lookup[(byte)id]?.Shape ?? BlockShape.Cube;

    /// <summary>
    /// Gives the shape's box list from BlockShapes for kinds that are not cubes, worked out from
    /// the state byte.
    /// </summary>
    public IReadOnlyList<Aabb> BoxesOf(BlockId id, byte state)
    {
        var type = _lookup[(byte)id];
        // Cube-shaped kinds and ids with no entry skip BlockShapes and fall through to null.
        if (type != null && type.Shape != BlockShape.Cube)
        {
            return BlockShapes.BoxesOf(type.Shape, state);
        }

        return null;
    }

    /// <summary>
    /// A kind that does not collide, and an id with no entry, gives the shared empty list.
    /// Everything else gets BoxesOf's answer, which may be null.
    /// </summary>
    public IReadOnlyList<Aabb> CollisionBoxesOf(BlockId id, byte state)
    {
        // Only colliding kinds with an entry reach BoxesOf. For example, CopperPipe sets collides:
        // false and gets the empty list even though its Pipe shape has boxes.
        var type = _lookup[(byte)id];
        if (type == null || !type.Collides)
        {
            return NoBoxes;
        }

        // A colliding Cube kind such as Stone gets null here, so callers must tell null apart from
        // the empty list.
        return BoxesOf(id, state);
    }

    /// <summary>
    /// Unknown ids never collide. Torches, shafts, pipes, taps, saplings and Water set collides:
    /// false.
    /// </summary>
    public bool Collides(BlockId id) => _lookup[(byte)id]?.Collides ?? false;

    /// <summary>
    /// Gives a count of ticks, not seconds. Unknown ids and Bedrock give 0.
    /// </summary>
    public int MiningTicksOf(BlockId id) => _lookup[(byte)id]?.MiningTicks ?? 0;

    /// <summary>
    /// Turns seconds into ticks at 50 per second, so 1.5 s becomes 75. Math.Round's default rounds
    /// midpoints to even, so 0.25 s gives 12.5, which becomes 12, not 13.
    /// </summary>
    private static int TicksFor(double seconds) => (int)Math.Round(seconds * 50d);
}
