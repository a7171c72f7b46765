/*
 * Keeps one description per block id in a 256-slot table and answers every per-block question by
 * indexing that table with the id cast to a byte. The instance constructor checks the given
 * descriptions and files each under its id. While doing so it measures how far any structure's
 * open cells reach, so those bounds are worked out once rather than on each query. An id with no
 * description, Air among them, reads as null, and each accessor then falls back to its own
 * default: false for most flags, true for replaceable, 0 for numbers, a cube for shape. The static
 * constructor builds the shared Default catalog from a fixed table, with times given in seconds
 * and turned into ticks.
 */
using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;

namespace VoxelGame.Core.World
{
    /// <summary>
    /// The data behind every <see cref="BlockId"/>.
    /// </summary>
    public sealed class BlockCatalog
    {
        /// <summary>
        /// One slot for each possible byte value, 256 in all, so any id cast to byte lands inside
        /// the array. A null slot means no description, which is how Air and any unlisted id are
        /// read by every accessor below.
        /// </summary>
        private readonly BlockType[] _lookup = new BlockType[byte.MaxValue + 1];
        /// <summary>
        /// The same descriptions as the lookup table, kept in the order the constructor was given
        /// them rather than by id, for callers that walk all known blocks.
        /// </summary>
        private readonly List<BlockType> _types = new List<BlockType>();

        /// <summary>
        /// Fills both collections in one pass and throws on the first bad entry, so a catalog is
        /// either built whole or not at all. The open-reach properties start at 0 and only grow, so
        /// a set with no structures leaves all of them at 0 and HasOpenCells false.
        /// </summary>
        public BlockCatalog(IEnumerable<BlockType> types)
        {
            // A null sequence is refused up front; without this check the foreach below would fail
            // with a less telling exception.
            if (types == null) throw new ArgumentNullException(nameof(types));

            // Entries are handled strictly in order, so for a repeated id it is the second entry
            // that gets reported.
            foreach (BlockType type in types)
            {
                // A null entry would fail on its Id read anyway; checking first gives a message
                // that names the argument.
                if (type == null) throw new ArgumentException("The catalog contains a null entry.", nameof(types));
                // Air must stay without an entry, because every accessor's fallback for a null
                // slot, such as replaceable being true and light filter being 0, is what Air is
                // meant to answer.
                if (type.Id == BlockId.Air) throw new ArgumentException($"Air is implicit and must not have an entry.", nameof(types));
                // The lookup slot doubles as the duplicate check: any earlier entry with the same
                // id has already filled it. Two entries for Stone, for example, stop the build at
                // the second one.
                if (_lookup[(byte)type.Id] != null) throw new ArgumentException($"Block {type.Id} is described more than once.", nameof(types));

                // After this step the slot is non-null, which is what makes the duplicate check
                // above work for later entries.
                _lookup[(byte)type.Id] = type;
                // Added only after all three checks pass, so the ordered list never holds an entry
                // that is missing from the lookup table.
                _types.Add(type);

                // The reach of any structure's open cells, worked out once.
                if (type.Build != null)
                {
                    // Open is called with 0 and each offset it yields is taken relative to the
                    // block's own cell. Types without a structure are skipped, so they add nothing
                    // to the reach values.
                    foreach (BlockPos offset in type.Build.Open(0))
                    {
                        // The sideways reach is the larger of the absolute X and Z offsets, so the
                        // bound is a square around the block. An offset of (2, -1, -3), for
                        // instance, gives a side reach of 3.
                        OpenReachSide = Math.Max(OpenReachSide, Math.Max(Math.Abs(offset.X), Math.Abs(offset.Z)));
                        // Downward offsets have negative Y, so the sign is flipped. Because the
                        // property starts at 0, it never drops below 0; the same (2, -1, -3)
                        // offset gives a reach below of 1.
                        OpenReachBelow = Math.Max(OpenReachBelow, -offset.Y);
                        // Upward reach uses Y as it is. An offset with negative Y still leaves
                        // this value at 0 or whatever an earlier offset set.
                        OpenReachAbove = Math.Max(OpenReachAbove, offset.Y);
                        // This is set only when at least one offset is actually yielded, so a
                        // structure whose Open returns nothing does not count as having open
                        // cells.
                        HasOpenCells = true;
                    }
                }
            }
        }

        /// <summary>
        /// Exposes the ordered list without copying it. It holds exactly the entries passed to the
        /// constructor, in their original order, and never Air.
        /// </summary>
        public IReadOnlyList<BlockType> Types => _types;

        /// <summary>The shared catalog.</summary>
        public static BlockCatalog Default { get; }

        /// <summary>Whether any block opens a through-way onto its neighbours.</summary>
        public bool HasOpenCells { get; }

        /// <summary>How far out to the side a structure's open cells reach, at most.</summary>
        public int OpenReachSide { get; }

        /// <summary>How far below the block the deepest open cell goes, at most.</summary>
        public int OpenReachBelow { get; }

        /// <summary>How far above the block the highest open cell goes, at most.</summary>
        public int OpenReachAbove { get; }

        /// <summary>
        /// Returns false and a null type for Air and for any id with no entry, so callers can tell
        /// "no description" apart from the defaults that the other accessors return.
        /// </summary>
        public bool TryGet(BlockId id, out BlockType type)
        {
            // This is the same byte-cast lookup that every accessor uses, so TryGet and the
            // accessors always agree on which ids exist.
            type = _lookup[(byte)id];
            // The out value is written on both paths; on false it is null.
            return type != null;
        }

        /// <summary>Whether a ray stops at this block.</summary>
        public bool StopsRays(BlockId id) => _lookup[(byte)id]?.StopsRays ?? false;

        /// <summary>Whether this is a block the player can see - the mesh leaves out Air.</summary>
        public bool IsDrawn(BlockId id) => _lookup[(byte)id]?.IsDrawn ?? false;

        /// <summary>
        /// Whether this block passes light and lets a neighbouring face through to be seen.
        /// </summary>
        public bool IsTranslucent(BlockId id) => _lookup[(byte)id]?.IsTranslucent ?? false;

        /// <summary>Whether another block can take this block's place - Air always can.</summary>
        public bool IsReplaceable(BlockId id) => _lookup[(byte)id]?.IsReplaceable ?? true;

        /// <summary>
        /// Whether this block hides a face that meets it.
        /// </summary>
        public bool IsOpaque(BlockId id) => _lookup[(byte)id]?.IsOpaque ?? false;

        /// <summary>How much light a block gives off - 0 is none.</summary>
        public int LightEmissionOf(BlockId id) => _lookup[(byte)id]?.LightEmission ?? 0;

        /// <summary>How many ticks the block takes to soak - 0 leaves it alone.</summary>
        public int SoakTicksOf(BlockId id) => _lookup[(byte)id]?.SoakTicks ?? 0;

        /// <summary>How many ticks the block takes to soak through - 0 leaves it alone.</summary>
        public int SaturatedSoakTicksOf(BlockId id) => _lookup[(byte)id]?.SaturatedSoakTicks ?? 0;

        /// <summary>Whether a liquid next to it washes it away.</summary>
        public bool WashesAway(BlockId id) => _lookup[(byte)id]?.WashesAway ?? false;

        /// <summary>Whether the block lies along an axis.</summary>
        public bool LiesAlongAxis(BlockId id) => _lookup[(byte)id]?.LiesAlongAxis ?? false;

        /// <summary>How much light the block's cell takes away - 15 stops it outright.</summary>
        public int LightFilterOf(BlockId id)
        {
            // Read once and checked for null before use, so an id with no entry such as Air gives
            // 0 and passes all light.
            BlockType type = _lookup[(byte)id];
            // Opaque overrides the stored filter: an opaque block reads 15 whatever its
            // LightFilter value, while a non-opaque one reads its own value. Leaves, built with
            // isOpaque false and lightFilter 1, read 1, and Water reads 2; the overload taking a
            // state drops Water to 0 when the state counts as thin.
            return type == null ? 0 : (type.IsOpaque ? 15 : type.LightFilter);
        }

        /// <summary>
        /// How much light one cell of the block takes away, in the given state - thin water
        /// takes none.
        /// </summary>
        public int LightFilterOf(BlockId id, byte state) =>
            id == BlockId.Water && BlockShapes.IsThinWater(state) ? 0 : LightFilterOf(id);

        /// <summary>
        /// Whether the block stops all light and fills its whole cell.
        /// </summary>
        public bool IsLightStoppingCube(BlockId id) =>
            LightFilterOf(id) >= 15 && ShapeOf(id) == BlockShape.Cube;

        /// <summary>
        /// Whether the block stops all light, is drawn, and does not fill its whole cell.
        /// </summary>
        public bool HoldsOpenSidesLight(BlockId id) =>
            LightFilterOf(id) >= 15 && ShapeOf(id) != BlockShape.Cube && IsDrawn(id);

        /// <summary>
        /// Whether the neighbour hides the block's face - an opaque block, or a block of the
        /// same kind that joins itself.
        /// </summary>
        public bool HidesFace(BlockId block, BlockId neighbour)
        {
            // The neighbour is looked up, not the block itself, because whether a face shows
            // depends on what it faces. An empty neighbour slot such as Air never hides a face.
            BlockType type = _lookup[(byte)neighbour];
            // An opaque neighbour hides any face, while a non-opaque one hides only a face of its
            // own kind and only if it joins itself. Water beside Water, built with joinsItself
            // true, hides the shared face, but Water beside Air does not.
            return type != null && (type.IsOpaque || (neighbour == block && type.JoinsItself));
        }

        /// <summary>Whether the block can be broken.</summary>
        public bool IsBreakable(BlockId id) => _lookup[(byte)id]?.IsBreakable ?? false;

        /// <summary>What a block leaves when it is broken - <see cref="ItemId.None"/> if nothing.</summary>
        public ItemId DropOf(BlockId id) => _lookup[(byte)id]?.Drop ?? ItemId.None;

        /// <summary>
        /// Which maker the block runs - <see cref="MakerId.None"/> for a block that runs none
        /// </summary>
        public MakerId MachineOf(BlockId id) => _lookup[(byte)id]?.Machine?.Maker ?? MakerId.None;

        /// <summary>The block's whole way of being a machine - null for one that is none</summary>
        public MachineType MachineTypeOf(BlockId id) => _lookup[(byte)id]?.Machine;

        /// <summary>What laid-out form a structure block is - null for a block that has none</summary>
        public BuildShape BuildShapeOf(BlockId id) => _lookup[(byte)id]?.Build;

        /// <summary>Whether the block gives water</summary>
        public bool GivesWater(BlockId id) => _lookup[(byte)id]?.GivesWater ?? false;

        /// <summary>How many slots the block gives its inventory - 0 if it is no container</summary>
        public int ContainerSlotsOf(BlockId id) => _lookup[(byte)id]?.ContainerSlots ?? 0;

        /// <summary>Which shape the block has - a cube if none other</summary>
        public BlockShape ShapeOf(BlockId id) => _lookup[(byte)id]?.Shape ?? BlockShape.Cube;

        /// <summary>The boxes - inside its own cell - a block of this shape and state fills</summary>
        public IReadOnlyList<Aabb> BoxesOf(BlockId id, byte state)
        {
            // Looked up directly instead of through ShapeOf, because ShapeOf reports a cube for a
            // missing entry and this method needs to know that the entry itself is missing.
            BlockType type = _lookup[(byte)id];
            // Gives null both for a cube and for an id with no entry, so null here means "no box
            // list" and not an empty one. Every other shape is passed on to BlockShapes together
            // with the state, which decides the boxes for that state.
            return type == null || type.Shape == BlockShape.Cube ? null : BlockShapes.BoxesOf(type.Shape, state);
        }

        /// <summary>The boxes a body collides with - none, where the block stands clear</summary>
        public IReadOnlyList<Aabb> CollisionBoxesOf(BlockId id, byte state)
        {
            // An id with no entry answers as Air does, with the shared empty list.
            BlockType type = _lookup[(byte)id];
            // A non-colliding block and an id with no entry both get the shared empty list, while
            // a colliding cube gets null from BoxesOf. Callers therefore must treat null
            // differently from empty: a Torch, built with collides false, yields empty, while a
            // colliding cube yields null.
            return type != null && type.Collides ? BoxesOf(id, state) : NoBoxes;
        }

        /// <summary>Whether the block stops a moving body</summary>
        public bool Collides(BlockId id) => _lookup[(byte)id]?.Collides ?? false;

        /// <summary>
        /// 0 for Air and for entries set to 0 ticks, such as BuildPart.
        /// </summary>
        public int MiningTicksOf(BlockId id) => _lookup[(byte)id]?.MiningTicks ?? 0;

        /// <summary>
        /// Turns seconds into ticks at 50 a second. Math.Round sends an exact midpoint to the even
        /// neighbour, so Ticks(0.5) is 25 and Ticks(1.5) is 75, while Ticks(0.25), which is 12.5,
        /// becomes 12 rather than 13.
        /// </summary>
        private static int Ticks(double seconds) => (int)Math.Round(seconds * 50);

        /// <summary>
        /// Static field initializers run before the static constructor's body, so this list already
        /// exists when Default is built below. Because it is one shared instance, every
        /// non-colliding answer is the same empty list.
        /// </summary>
        private static readonly IReadOnlyList<Aabb> NoBoxes = Array.Empty<Aabb>();

        /// <summary>
        /// Runs once, before the first use of any static member of the class. If the table fails
        /// the instance constructor's checks, for example with a repeated id, the exception
        /// surfaces as a TypeInitializationException and the class cannot be used afterwards.
        /// </summary>
        static BlockCatalog()
        {
            // Times are in ticks, and a second is 50 of them: the table is kept in seconds,
            // which is how anyone asks about it, and written out here once.
            BlockType[] types =
            {
                new BlockType(BlockId.Dirt,       drop: ItemId.Dirt,        miningTicks: Ticks(0.5),  tool: ToolKind.Shovel,  harvestTier: 0, soakTicks: Ticks(15),  saturatedSoakTicks: Ticks(600)),
                new BlockType(BlockId.Stone,      drop: ItemId.Stone,       miningTicks: Ticks(1.5),  tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.Sand,       drop: ItemId.Sand,        miningTicks: Ticks(0.5),  tool: ToolKind.Shovel,  harvestTier: 0, soakTicks: Ticks(5),   saturatedSoakTicks: Ticks(120)),
                new BlockType(BlockId.Bedrock,    isBreakable: false),
                new BlockType(BlockId.Wood,       drop: ItemId.Wood,        miningTicks: Ticks(1),    tool: ToolKind.Axe,     harvestTier: 0),
                new BlockType(BlockId.Leaves,     isOpaque: false, drop: ItemId.Leaves,      miningTicks: Ticks(0.25), tool: ToolKind.Axe,     harvestTier: 0, lightFilter: 1),
                new BlockType(BlockId.CoalSeam,       drop: ItemId.Coal,        miningTicks: Ticks(2),    tool: ToolKind.Pickaxe, harvestTier: 0, dropLeast: 2, dropMost: 3),
                new BlockType(BlockId.MalachiteVein,  drop: ItemId.Malachite,   miningTicks: Ticks(2.5),  tool: ToolKind.Pickaxe, harvestTier: 1, dropLeast: 3, dropMost: 5),
                new BlockType(BlockId.HematiteVein,   drop: ItemId.Hematite,    miningTicks: Ticks(3),    tool: ToolKind.Pickaxe, harvestTier: 2, dropLeast: 3, dropMost: 5),
                new BlockType(BlockId.Clay,       drop: ItemId.Clay,        miningTicks: Ticks(0.6),  tool: ToolKind.Shovel,  harvestTier: 0),
                new BlockType(BlockId.Sapling,    drop: ItemId.Sapling,     miningTicks: Ticks(0.05), tool: ToolKind.Axe,     harvestTier: 0, shape: BlockShape.Sapling, collides: false, washesAway: true),
                new BlockType(BlockId.Gravel,     drop: ItemId.Gravel,      miningTicks: Ticks(0.6),  tool: ToolKind.Shovel,  harvestTier: 0, soakTicks: Ticks(5), saturatedSoakTicks: Ticks(120)),
                new BlockType(BlockId.Snow,       drop: ItemId.Snow,        miningTicks: Ticks(0.4),  tool: ToolKind.Shovel,  harvestTier: 0),
                new BlockType(BlockId.SnowLayer,   miningTicks: Ticks(0.1), tool: ToolKind.Shovel, harvestTier: 0, shape: BlockShape.Layer, isReplaceable: true, washesAway: true),
                new BlockType(BlockId.SpruceWood,    drop: ItemId.SpruceWood,       miningTicks: Ticks(1),    tool: ToolKind.Axe,     harvestTier: 0),
                new BlockType(BlockId.SpruceNeedles, isOpaque: false, drop: ItemId.SpruceNeedles, miningTicks: Ticks(0.25), tool: ToolKind.Axe, harvestTier: 0, lightFilter: 1),
                new BlockType(BlockId.SpruceSapling, drop: ItemId.SpruceSapling,    miningTicks: Ticks(0.05), tool: ToolKind.Axe,     harvestTier: 0, shape: BlockShape.Sapling, collides: false, washesAway: true),
                new BlockType(BlockId.Sandstone,  drop: ItemId.Sandstone,   miningTicks: Ticks(1.2),  tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.Shale,      drop: ItemId.Shale,       miningTicks: Ticks(1),    tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.Gossan,drop: ItemId.Gravel,      miningTicks: Ticks(0.6),  tool: ToolKind.Shovel,  harvestTier: 0, secondDrop: ItemId.Hematite, secondDropPercent: 25),
                new BlockType(BlockId.MalachiteBloom,    drop: ItemId.Stone,       miningTicks: Ticks(1.5),  tool: ToolKind.Pickaxe, harvestTier: 0, secondDrop: ItemId.Malachite, secondDropPercent: 25),
                new BlockType(BlockId.Peat,       drop: ItemId.Peat,        miningTicks: Ticks(0.5),  tool: ToolKind.Shovel,  harvestTier: 0, soakTicks: Ticks(15), saturatedSoakTicks: Ticks(600)),
                new BlockType(BlockId.Glass,      isOpaque: false, isTranslucent: true,      drop: ItemId.Glass,      miningTicks: Ticks(0.35), tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.TimberPanel,drop: ItemId.TimberPanel,  miningTicks: Ticks(0.75), tool: ToolKind.Axe,     harvestTier: 0),
                new BlockType(BlockId.BrickWall,  drop: ItemId.BrickWall,    miningTicks: Ticks(2),    tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.Chest,      drop: ItemId.Chest,        miningTicks: Ticks(1),    tool: ToolKind.Axe,     harvestTier: 0, containerSlots: 20),
                new BlockType(BlockId.StoneStairs,drop: ItemId.StoneStairs,  miningTicks: Ticks(1.5),  tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Stairs, lightFilter: 15),
                new BlockType(BlockId.Torch,      drop: ItemId.Torch,        miningTicks: Ticks(0.05), tool: ToolKind.Axe,     harvestTier: 0, shape: BlockShape.Torch, lightEmission: 14, collides: false, washesAway: true),
                new BlockType(BlockId.BurntTorch, drop: ItemId.BurntTorch,   miningTicks: Ticks(0.05), tool: ToolKind.Axe,     harvestTier: 0, shape: BlockShape.Torch, collides: false, washesAway: true),
                new BlockType(BlockId.TarTorch,   drop: ItemId.TarTorch,     miningTicks: Ticks(0.05), tool: ToolKind.Axe,     harvestTier: 0, shape: BlockShape.Torch, lightEmission: 14, collides: false, washesAway: true),
                new BlockType(BlockId.SandstoneBlock, drop: ItemId.SandstoneBlock, miningTicks: Ticks(1.2), tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.SandstoneStairs,drop: ItemId.SandstoneStairs,miningTicks: Ticks(1.2), tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Stairs, lightFilter: 15),
                new BlockType(BlockId.ShaleBlock, drop: ItemId.ShaleBlock,    miningTicks: Ticks(1),    tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.ShaleStairs,drop: ItemId.ShaleStairs,  miningTicks: Ticks(1),    tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Stairs, lightFilter: 15),
                new BlockType(BlockId.Kiln,       drop: ItemId.Kiln,         miningTicks: Ticks(1.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.Kiln, 1, 2, burnsFuel: true, shape: BuildShape.Kiln)),
                new BlockType(BlockId.DryingRack, drop: ItemId.DryingRack,   miningTicks: Ticks(0.75),tool: ToolKind.Axe,     harvestTier: 0, machine: MachineType.Making(MakerId.DryingRack, 1, 1, burnsFuel: false, shape: BuildShape.DryingRack)),
                new BlockType(BlockId.MasonryBench,drop: ItemId.MasonryBench, miningTicks: Ticks(1.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.MasonryBench, 1, 2, burnsFuel: false, shape: BuildShape.MasonryBench)),
                new BlockType(BlockId.StoneBlock, drop: ItemId.StoneBlock,   miningTicks: Ticks(1.5),  tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.LimestoneBlock, drop: ItemId.LimestoneBlock, miningTicks: Ticks(1.25), tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.LimestoneStairs, drop: ItemId.LimestoneStairs, miningTicks: Ticks(1.25), tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Stairs, lightFilter: 15),
                new BlockType(BlockId.StoneChippings, drop: ItemId.StoneChippings, miningTicks: Ticks(0.5), tool: ToolKind.Shovel, harvestTier: 0),
                new BlockType(BlockId.JoinerBench, drop: ItemId.JoinerBench,  miningTicks: Ticks(1), tool: ToolKind.Axe,     harvestTier: 0, machine: MachineType.Making(MakerId.JoinerBench, 1, 1, burnsFuel: false, shape: BuildShape.JoinerBench)),
                new BlockType(BlockId.Tailings,   drop: ItemId.Tailings,    miningTicks: Ticks(0.5),  tool: ToolKind.Shovel,  harvestTier: 0),
                new BlockType(BlockId.Slag,       drop: ItemId.Slag,        miningTicks: Ticks(1.5),  tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.Crusher,    drop: ItemId.Crusher,     miningTicks: Ticks(1.5),  tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.Crusher, 1, 1, burnsFuel: false, shape: BuildShape.Crusher)),
                new BlockType(BlockId.Washer,     drop: ItemId.Washer,      miningTicks: Ticks(1),    tool: ToolKind.Axe,     harvestTier: 0, machine: MachineType.Making(MakerId.Washer, 1, 2, 1000, burnsFuel: false, power: PowerKind.Mechanical, powerWatts: 1000, powerUse: PowerUse.Pumps, shape: BuildShape.Washer)),
                new BlockType(BlockId.ShaftFurnace, drop: ItemId.ShaftFurnace, miningTicks: Ticks(2), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.ShaftFurnace, 3, 2, burnsFuel: true, power: PowerKind.Mechanical, powerWatts: 2000, powerUse: PowerUse.Speeds, shape: BuildShape.ShaftFurnace)),
                new BlockType(BlockId.RefiningFurnace, drop: ItemId.RefiningFurnace, miningTicks: Ticks(2), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.RefiningFurnace, 2, 1, burnsFuel: true, power: PowerKind.Mechanical, powerWatts: 1000, powerUse: PowerUse.Speeds, shape: BuildShape.RefiningFurnace)),
                new BlockType(BlockId.Limestone,  drop: ItemId.Limestone,   miningTicks: Ticks(1.25), tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.BlastFurnace, drop: ItemId.BlastFurnace, miningTicks: Ticks(2.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.BlastFurnace, 3, 2, burnsFuel: true, power: PowerKind.Mechanical, powerWatts: 3000, powerUse: PowerUse.Speeds, shape: BuildShape.BlastFurnace)),
                new BlockType(BlockId.FineryForge, drop: ItemId.FineryForge, miningTicks: Ticks(2),   tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.FineryForge, 2, 1, burnsFuel: true, power: PowerKind.Mechanical, powerWatts: 2000, powerUse: PowerUse.Speeds, shape: BuildShape.FineryForge)),
                new BlockType(BlockId.CokeOven, drop: ItemId.CokeOven, miningTicks: Ticks(2), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.CokeOven, 1, 1, burnsFuel: false, shape: BuildShape.CokeOven)),
                new BlockType(BlockId.IronGirder, drop: ItemId.IronGirder, miningTicks: Ticks(2), tool: ToolKind.Pickaxe, harvestTier: 0, liesAlongAxis: true),
                new BlockType(BlockId.PuddlingFurnace, drop: ItemId.PuddlingFurnace, miningTicks: Ticks(2.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.PuddlingFurnace, 2, 2, burnsFuel: false, shape: BuildShape.PuddlingFurnace)),
                new BlockType(BlockId.RollingMill, drop: ItemId.RollingMill, miningTicks: Ticks(2), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.RollingMill, 1, 1, burnsFuel: false, power: PowerKind.Mechanical, powerWatts: 6000, powerUse: PowerUse.Drives, shape: BuildShape.RollingMill)),
                new BlockType(BlockId.CementationFurnace, drop: ItemId.CementationFurnace, miningTicks: Ticks(2.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.CementationFurnace, 2, 1, burnsFuel: true, shape: BuildShape.CementationFurnace)),
                new BlockType(BlockId.Smithy, drop: ItemId.Smithy, miningTicks: Ticks(2.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.Smithy, 2, 1, burnsFuel: true, power: PowerKind.Mechanical, powerWatts: 4000, powerUse: PowerUse.Speeds, shape: BuildShape.Smithy)),
                new BlockType(BlockId.MixingTrough, drop: ItemId.MixingTrough, miningTicks: Ticks(1), tool: ToolKind.Axe, harvestTier: 0, machine: MachineType.Making(MakerId.MixingTrough, 4, 1, 1000, burnsFuel: false, power: PowerKind.Mechanical, powerWatts: 1000, powerUse: PowerUse.Speeds, shape: BuildShape.MixingTrough)),
                new BlockType(BlockId.LimeKiln, drop: ItemId.LimeKiln, miningTicks: Ticks(2.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Making(MakerId.LimeKiln, 2, 1, burnsFuel: true, fuels: MachineType.CoalFuels, shape: BuildShape.LimeKiln)),
                new BlockType(BlockId.ConcreteBlock, drop: ItemId.ConcreteBlock, miningTicks: Ticks(2.5), tool: ToolKind.Pickaxe, harvestTier: 0),
                new BlockType(BlockId.Shaft, drop: ItemId.IronShaft, miningTicks: Ticks(0.5), tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Shaft, collides: false, conduction: PowerConduction.Axis),
                new BlockType(BlockId.AngleGear,  isOpaque: false, drop: ItemId.AngleGear,   miningTicks: Ticks(1),    tool: ToolKind.Axe,     harvestTier: 0, conduction: PowerConduction.AllSides),
                new BlockType(BlockId.StampMill, drop: ItemId.StampMill, miningTicks: Ticks(1.5), tool: ToolKind.Axe, harvestTier: 0, machine: MachineType.Making(MakerId.StampMill, 1, 1, burnsFuel: false, power: PowerKind.Mechanical, powerWatts: 4000, powerUse: PowerUse.Drives, shape: BuildShape.StampMill)),
                new BlockType(BlockId.Sawmill, drop: ItemId.Sawmill, miningTicks: Ticks(1.5), tool: ToolKind.Axe, harvestTier: 0, machine: MachineType.Making(MakerId.Sawmill, 1, 1, burnsFuel: false, power: PowerKind.Mechanical, powerWatts: 5000, powerUse: PowerUse.Drives, shape: BuildShape.Sawmill)),
                new BlockType(BlockId.WaterWheel, drop: ItemId.WaterWheel, miningTicks: Ticks(1.5), tool: ToolKind.Axe, harvestTier: 0, conduction: PowerConduction.Ports, build: BuildShape.WaterWheel),
                new BlockType(BlockId.SteamEngine, drop: ItemId.SteamEngine, miningTicks: Ticks(2.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.PowerSource(PowerKind.Mechanical, 20000, 1000, MachineType.StrongFuels, 3, BuildShape.SteamEngine)),
                new BlockType(BlockId.Well, drop: ItemId.Well, miningTicks: Ticks(1.5), tool: ToolKind.Pickaxe, harvestTier: 0, givesWater: true, build: BuildShape.Well),
                new BlockType(BlockId.CopperPipe, drop: ItemId.CopperPipe, miningTicks: Ticks(0.5), tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Pipe, collides: false),
                new BlockType(BlockId.Pump, drop: ItemId.Pump, miningTicks: Ticks(1.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.PipePump(PowerKind.Mechanical, 1000, BuildShape.Pump)),
                new BlockType(BlockId.Tap, drop: ItemId.Tap, miningTicks: Ticks(0.3), tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Tap, collides: false),
                new BlockType(BlockId.Water,      isOpaque: false, stopsRays: false, isTranslucent: true, givesWater: true, lightFilter: 2, collides: false, isBreakable: false, isReplaceable: true, joinsItself: true),
                new BlockType(BlockId.PostTube, drop: ItemId.PostTube, miningTicks: Ticks(0.5), tool: ToolKind.Pickaxe, harvestTier: 0, shape: BlockShape.Pipe, collides: false),
                new BlockType(BlockId.DispatchStation, drop: ItemId.DispatchStation, miningTicks: Ticks(1.5), tool: ToolKind.Pickaxe, harvestTier: 0, machine: MachineType.Dispatch(PowerKind.Mechanical, 1000, BuildShape.DispatchStation)),
                new BlockType(BlockId.ConstructionSite, isOpaque: false, drop: ItemId.Scaffolding, miningTicks: Ticks(0.75), tool: ToolKind.Axe, harvestTier: 0, containerSlots: 8, machine: MachineType.Site()),
                new BlockType(BlockId.BuildPart,  isBreakable: false, isOpaque: false, drop: ItemId.None,       miningTicks: 0,            tool: ToolKind.None,    harvestTier: 0, lightFilter: 4, isDrawn: false),
            };

            // All the constructor's checks and the open-reach measurement run here over the fixed
            // table. The resulting catalog is the one every caller of Default shares, and it
            // cannot be reassigned, since the property has only a getter.
            Default = new BlockCatalog(types);
        }
    }
}
