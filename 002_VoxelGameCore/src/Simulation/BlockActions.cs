/*
 * Carries out a player's block actions in the simulation: mining over ticks and breaking, felling
 * whole trees, dropping items, placing blocks and construction sites, and moving water with
 * barrels, plus tap, spring, torch and tank uses. Breaks and placements pass reach, pacing and
 * line-of-sight gates, then stamp the player's last-action time. While a tree is being removed,
 * _falling and _apartTick are set so that Drop hands items to the fall queue instead of popping
 * them at once. Water placement plans writes into the shared _pour buffer through Plan before
 * TryPour or Spill applies them.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Mathematics;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// World subsystem that also reacts to every block change by dropping blocks that depended on the
/// changed one.
/// </summary>
internal sealed class BlockActions : WorldSubsystem
{
    private readonly GameSimulation _simulation;
    private readonly Func<BlockPos, BlockId> _getBlock;
    /// <summary>
    /// Set only while Fell removes a tree's cells and cleared in its finally block; Drop checks it
    /// to defer drops.
    /// </summary>
    private TreeFall? _falling;
    /// <summary>
    /// Tick at which the current falling tree comes apart: the tick of the fell plus the fall's
    /// ApartTicks. Deferred drops wait until then.
    /// </summary>
    private long _apartTick;

    public const int BarrelUnits = 1;

    public BlockActions(GameSimulation simulation)
    {
        _simulation = simulation;
        // Reads through _simulation.World on each call, and is passed to StandingTrunk when
        // felling time is worked out.
        _getBlock = position => _simulation.World.GetBlock(position);
    }

    private GameWorld World => _simulation.World;
    private GameRules Rules => _simulation.Rules;

    // 採掘。

    public void StartMining(PlayerEntity player, BlockPos position)
    {
        // Any earlier mining progress is dropped first, even if the new target turns out to be
        // unbreakable.
        player.EndMining();
        var block = World.GetBlock(position);
        // Construction parts are checked as the device they belong to.
        if (!MayBreak(player, BuildBlockOf(position, block))) return;

        var needed = NeededTicks(player, position, block);
        bool breakNow = player.Abilities.InstantBreak || needed == 0;

        // If the immediate break fails a reach, pacing or sight gate, control falls through so
        // mining is still tracked.
        if (breakNow && TryBreak(player, position)) return;

        // Starting progress is the full needed count on an instant break, so the next
        // AdvanceMining retries the break at once. For example, with InstantBreak and 20 needed
        // ticks, a paced-out break starts at 20 rather than 0.
        player.BeginMining(position, block, breakNow ? needed : 0);
    }

    public void AdvanceMining(PlayerEntity player)
    {
        if (player.MiningBlock is not { } position) return;
        // Mining stops if the block at the target is no longer the one mining began on.
        if (World.GetBlock(position) != player.MiningBlockId) { player.EndMining(); return; }

        // Needed ticks are worked out again on each call because the held tool may have changed.
        var needed = NeededTicks(player, position, player.MiningBlockId);
        if (player.MiningTicks < needed) player.MiningTicks++;
        // Progress stops counting at the needed value; the break is retried on every call after
        // that and mining ends only once it succeeds.
        if (player.MiningTicks >= needed && TryBreak(player, position)) player.EndMining();
    }

    public bool TrySwing(PlayerEntity player)
    {
        // Swings keep their own LastSwing stamp, separate from breaking and placing.
        if (!IsPaced(player, player.LastSwing)) return false;
        player.LastSwing = Now(player);
        _simulation.Events.Add(new PlayerSwungEvent(player.Id));
        return true;
    }

    public MiningEvent MiningEventOf(PlayerEntity player)
    {
        if (player.MiningBlock is not { } position) return new MiningEvent(player.Id, null, 0, 0);
        int needed = NeededTicks(player, position, player.MiningBlockId);
        // Progress is clamped because the needed count can drop below MiningTicks when the tool
        // changes.
        return new MiningEvent(player.Id, player.MiningBlock, Math.Min(player.MiningTicks, needed), needed);
    }

    /// <summary>ブロックを一つ壊す。採掘と一撃で壊す道具の採掘が通る一本道。</summary>
    public bool TryBreak(PlayerEntity player, BlockPos position)
    {
        var block = BuildBlockOf(position, World.GetBlock(position));
        if (!MayBreak(player, block)) return false;
        if (!IsWithinReach(player, position) || !IsPaced(player, player.LastBreak) || !IsInSight(player, position)) return false;

        // Breaking any cell of a tree fells the whole tree; other blocks are removed alone and
        // wear the tool.
        if (World.TryGetTree(position, out var tree)) Fell(player, position, tree);
        else Remove(player, position, block, wears: true);

        player.LastBreak = Now(player);
        return true;
    }

    /// <summary>ブロックを掘り出した、または倒木の中の一本を倒し出した物をそこに置く。
    /// 木が倒れている最中の物は、その木が着いたときにまとめて落とす。</summary>
    private void Drop(BlockPos position, ItemStack stack)
    {
        if (_falling.HasValue) _simulation.Falls.Wait(_apartTick, stack, _falling.Value.Resting(position));
        else DroppedItems.PopFrom(_simulation, position, stack);
    }

    private void Remove(PlayerEntity player, BlockPos position, BlockId block, bool wears)
    {
        // The held stack is read before WearDown, so the drop check below sees the tool as it was
        // before this use.
        var held = player.Inventory.SelectedStack;
        // The drop is worked out while the cell still holds the block, before it is set to air.
        var dropped = DropOf(position, block);

        _simulation.SetBlockBy(player, position, BlockId.Air, 0);
        if (wears) WearDown(player, block, held);

        // Tool wear still applies when nothing drops.
        if (!player.Abilities.MinedBlocksDrop || !InteractionRules.Drops(_simulation.Content, block, held)) return;
        // Blocks built from materials give back those materials, filled into the reused _materials
        // buffer, instead of their normal drop.
        if (_simulation.Sites.TryGetMaterials(block, _materials))
        {
            foreach (var part in _materials) Drop(position, part);
            return;
        }
        if (dropped.IsEmpty) return;

        if (World.Blocks.TryGet(block, out var type))
        {
            // The count is spread evenly over the range: with DropLeast 2 and DropMost 4, a chance
            // in [0,1) times 3 truncates to 0, 1 or 2, giving 2 to 4.
            if (type.DropMost > type.DropLeast)
                dropped = dropped.WithCount(type.DropLeast + (int)(Chance(position, 1080335ul) * (type.DropMost - type.DropLeast + 1)));
            else if (type.DropLeast > 1)
                dropped = dropped.WithCount(type.DropLeast);
        }
        Drop(position, dropped);

        // The null check covers block types that TryGet did not find. A different salt keeps this
        // roll apart from the count roll; a SecondDropPercent of 25 drops when the roll is below
        // 0.25.
        if (type != null && type.SecondDrop != ItemId.None && Chance(position, 6313378ul) < type.SecondDropPercent / 100.0)
            Drop(position, new ItemStack(type.SecondDrop, 1));

        if (Trees.IsFoliage(block) && DropsSapling(position))
            Drop(position, new ItemStack(World.Blocks.DropOf(Trees.SaplingOf(Trees.KindOf(block))), 1));
    }

    private ItemStack DropOf(BlockPos position, BlockId block)
    {
        // Returns an empty stack when the block has no drop item.
        var dropped = World.Blocks.DropOf(block);
        if (dropped == ItemId.None) return ItemStack.Empty;

        if (InteractionRules.IsBurningTorch(block) && InteractionRules.IsTorchItem(dropped))
        {
            var capacity = InteractionRules.BurnTicksOf(block, Rules);
            // The value passed is the capacity minus the ticks left, never below 0, and 0 when no
            // torch record exists. For example, a capacity of 1000 with 300 ticks left gives 700.
            var remaining = _simulation.TryGetTorchTicksLeft(position, out var ticksLeft) ? Math.Max(0, capacity - ticksLeft) : 0;
            return InteractionRules.TorchItem(dropped, remaining, Rules);
        }

        return new ItemStack(dropped, 1);
    }

    /// <summary>
    /// Up and the four horizontal sides; the cell below is never checked for a torch.
    /// </summary>
    private static readonly BlockPos[] TorchSides = { BlockPos.Up, BlockPos.North, BlockPos.East, BlockPos.South, BlockPos.West };

    private bool DropsSapling(BlockPos position) => Chance(position, 0ul) < Rules.SaplingChance;

    /// <summary>
    /// Gives the same value for the same seed, position, tick and salt, so every roll is
    /// repeatable. The seed and coordinates are cast to uint before mixing, and the tick product
    /// wraps in signed arithmetic.
    /// </summary>
    private double Chance(BlockPos position, ulong salt)
        => DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(
            (uint)World.Terrain.Seed * 0x9E3779B97F4A7C15ul
            ^ (uint)position.X * 0xC2B2AE3D27D4EB4Ful
            ^ (uint)position.Y * 0x27D4EB2F165667C5ul
            ^ (uint)position.Z * 0x165667B19E3779F9ul
            ^ (ulong)(_simulation.CurrentTick * -2960836687051489901L)
            ^ salt));

    /// <summary>
    /// Every block change runs the dependent-drop check.
    /// </summary>
    public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
        => DropWhatItHeld(position, block);

    /// <summary>このブロックが立っているからこそ立てる物を落とす。</summary>
    public void DropWhatItHeld(BlockPos position, BlockId block)
    {
        var above = position + BlockPos.Up;
        var grown = World.GetBlock(above);
        // A sapling above falls unless the new block is dirt.
        if (block != BlockId.Dirt && Trees.IsSapling(grown)) Fall(above, grown);

        if (World.Blocks.IsOpaque(block)) return;   // 置いた物が遮る場合は、もとからある松明は立てたままにする。
        foreach (var side in TorchSides)
        {
            var holder = position + side;
            var torch = World.GetBlock(holder);
            // A torch in the neighbouring cell falls only if its state says it hangs on the
            // changed cell; the side is negated to give the direction from the torch back to that
            // cell.
            if (World.Blocks.ShapeOf(torch) == BlockShape.Torch && InteractionRules.TorchHoldsOn(World.GetState(holder), new BlockPos(-side.X, -side.Y, -side.Z)))
                Fall(holder, torch);
        }
    }

    /// <summary>流れる水が来たので出る物。</summary>
    public void WashAway(BlockPos at)
    {
        var held = World.GetBlock(at);
        if (World.Blocks.WashesAway(held)) Fall(at, held, washed: true);
    }

    private void Fall(BlockPos at, BlockId block, bool washed = false)
    {
        // A burning torch washed away by water drops as a burnt torch.
        var dropped = washed && InteractionRules.IsBurningTorch(block)
            ? DropOf(at, BlockId.BurntTorch)
            : DropOf(at, block);
        // The cell is cleared without a player attributed, and it is cleared even when nothing
        // drops.
        _simulation.SetBlockByNobody(at, BlockId.Air, 0);
        if (dropped.IsEmpty) return;
        DroppedItems.PopFrom(_simulation, at, dropped);
    }

    /// <summary>
    /// Cells of the tree being felled, in removal order; _felledCells holds the same cells for fast
    /// lookups in StopsAFall.
    /// </summary>
    private readonly List<BlockPos> _felled = new();
    private readonly HashSet<BlockPos> _felledCells = new();

    private void Fell(PlayerEntity player, BlockPos struck, TreeShape tree)
    {
        _felled.Clear();
        // The struck cell is always first, and is added even if it is neither trunk wood nor
        // foliage.
        _felled.Add(struck);
        for (int height = 0; height < tree.TrunkHeight; height++)
        {
            var trunk = tree.TrunkBlock(height);
            // Trunk cells count only if they still hold the tree's wood.
            if (trunk != struck && World.GetBlock(trunk) == tree.Wood) _felled.Add(trunk);
        }

        // Crown cells are scanned in a 5 by 5 square around the trunk on every crown level, and
        // taken only where the shape and the world both hold foliage.
        for (int y = tree.CrownBottom; y <= tree.CrownTop; y++)
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    var cell = new BlockPos(tree.X + dx, y, tree.Z + dz);
                    if (tree.BlockAtOffset(dx, y, dz) == tree.Foliage && World.GetBlock(cell) == tree.Foliage) _felled.Add(cell);
                }

        _felledCells.Clear();
        foreach (var cell in _felled) _felledCells.Add(cell);
        // The fall path is worked out from the player's position and yaw before any cell is
        // removed, with StopsAFall deciding which cells block it.
        var fall = TreeFall.Work(tree, _felled, player.State.Position, player.YawDegrees, StopsAFall);
        _simulation.Events.Add(new TreeFellEvent(fall));
        _falling = fall;
        _apartTick = _simulation.CurrentTick + fall.ApartTicks;
        try
        {
            // Each trunk cell wears the tool once, so a five-block trunk wears it five times;
            // foliage never wears it.
            foreach (var cell in _felled)
                Remove(player, cell, tree.IsTrunk(cell) ? tree.Wood : tree.Foliage, wears: tree.IsTrunk(cell));
        }
        finally { _falling = null; }
    }

    private bool StopsAFall(BlockPos cell)
    {
        // The tree's own cells and cells outside the world's height range never stop a fall;
        // foliage never does either.
        if (_felledCells.Contains(cell) || !World.Heights.Contains(cell.Y)) return false;
        var block = World.GetBlock(cell);
        return World.Blocks.Collides(block) && !Trees.IsFoliage(block);
    }

    private void WearDown(PlayerEntity player, BlockId block, ItemStack held)
    {
        // Wear applies only when the ability is on and the held item counts as a helping tool for
        // the block.
        if (!player.Abilities.ToolsWear || InteractionRules.HelpingTool(_simulation.Content, block, held) == null) return;
        player.Inventory.SetSlot(player.Inventory.SelectedSlot, InteractionRules.WornOnce(_simulation.Content.Items, held));
    }

    private int NeededTicks(PlayerEntity player, BlockPos position, BlockId block)
    {
        var held = player.Inventory.SelectedStack;
        // Wood that belongs to a tree takes felling time, which depends on the part of the trunk
        // still standing.
        if (Trees.IsWood(block) && World.TryGetTree(position, out var tree))
            return InteractionRules.FellingTicks(_simulation.Content, held, tree.StandingTrunk(_getBlock));
        return InteractionRules.MiningTicks(_simulation.Content, BuildBlockOf(position, block), held);
    }

    /// <summary>ブロック装置に向いたときは置物でも装置として答える。</summary>
    private BlockId BuildBlockOf(BlockPos position, BlockId block) => block == BlockId.BuildPart ? BuildCells.BlockOf(World, position) : block;

    // 設置。

    public bool TryPlace(PlayerEntity player, PlaceBlockCommand command)
    {
        var held = player.Inventory.SelectedStack;
        // These special targets are checked before the held item matters; a tap toggles whatever
        // the player holds.
        if (World.GetBlock(command.Target) == BlockId.Tap) return TryToggleTap(player, command.Target);
        if (InteractionRules.StepsSpring(World.GetBlock(command.Target), World.GetState(command.Target), player.Abilities)) return TryStepSpring(player, command.Target);
        if (World.GetBlock(command.Target) == BlockId.ConstructionSite) return TryUseSite(player, command.Target);
        if (InteractionRules.RelightsTorch(World.GetBlock(command.Target), held.Item)) return TryRelight(player, command.Target);
        if (InteractionRules.FillsTank(World, command.Target, held.Item, out var machine)) return TryFillTank(player, command.Target, machine);

        var placed = InteractionRules.PlacedBlockOf(_simulation.Content.Items, held.Item);
        var cell = InteractionRules.PlacementCell(World, command.Target, command.Face, out var newFacing, out var legIndex);

        // Gates run in order: a placeable item and a valid face, a solid target that can be built
        // against, a replaceable destination cell, reach, and no overlap of a colliding block with
        // any player.
        if (placed == BlockId.Air || !InteractionRules.IsFaceOffset(command.Face)) return false;
        if (!World.Queries.StopsRays(command.Target) || !InteractionRules.IsBuiltAgainst(World.Blocks, World.GetBlock(command.Target))) return false;
        if (!InteractionRules.MayPlaceInto(World.Blocks, placed, World.GetBlock(cell))) return false;
        if (!IsWithinReach(player, cell) || (World.Blocks.Collides(placed) && OverlapsAnyPlayer(cell))) return false;
        // Cells that must be kept open accept only water.
        if (placed != BlockId.Water && BuildCells.IsKeptOpen(World, cell)) return false;

        // A block with a build shape goes down as a construction site, with the real block kept as
        // intent. If the site has no recipe, the whole block is built at once instead.
        bool setting = World.Blocks.BuildShapeOf(placed) != null;
        var intent = setting ? placed : BlockId.Air;
        bool wholeRecipe = setting && !_simulation.Sites.HasSiteRecipe(intent);
        if (setting) placed = BlockId.ConstructionSite;

        // Placement fails when no valid state exists for the facing, leg index and yaw.
        if (!InteractionRules.TryPlacedState(World.Blocks, placed, newFacing, legIndex, command.YawDegrees, out var legState)) return false;

        if (wholeRecipe)
        {
            if (!IsPaced(player, player.LastPlace) || !IsInSight(player, command.Target)) return false;
            if (!_simulation.Sites.TryPlaceWhole(player, cell, intent, InteractionRules.BuiltState(World.Blocks, intent, legState))) return false;
            player.LastPlace = Now(player);
            if (!player.Abilities.PlacedBlocksStay) player.Inventory.RemoveFromSlot(player.Inventory.SelectedSlot, 1);
            return true;
        }

        // The whole-recipe path returned earlier after its own pacing and sight check, so the rest
        // applies only to ordinary placement.
        if (!IsPaced(player, player.LastPlace) || !IsInSight(player, command.Target)) return false;

        bool changed;
        // Water poured into water is added to the cell and column above it. Any other block placed
        // into water displaces the units it held, and they spill only if the block was actually
        // set.
        if (placed == BlockId.Water && World.GetBlock(cell) == BlockId.Water) changed = TryPour(player, cell);
        else
        {
            var displaced = DisplacedUnits(cell, placed);
            changed = _simulation.SetBlockBy(player, cell, placed, legState);
            if (changed && displaced > 0) Spill(cell, displaced);
        }
        if (!changed) return false;

        if (setting) _simulation.Sites.Prepare(cell, intent);
        player.LastPlace = Now(player);
        // A newly placed burning torch carries over the held item's wear as its burnt amount.
        if (InteractionRules.IsBurningTorch(placed)) _simulation.Torches.SetBurnt(cell, held.Wear);

        if (held.Item == ItemId.WaterBarrel)
        {
            // A water barrel turns back into an empty barrel instead of being used up.
            if (!player.Abilities.BarrelsStayFull) player.Inventory.SetSlot(player.Inventory.SelectedSlot, new ItemStack(ItemId.Barrel, 1));
        }
        else if (!player.Abilities.PlacedBlocksStay) player.Inventory.RemoveFromSlot(player.Inventory.SelectedSlot, 1);
        return true;
    }

    /// <summary>
    /// Planned water writes as cell and new total units. Plan appends to it, and TryPour and Spill
    /// clear it first, then apply it.
    /// </summary>
    private readonly List<(BlockPos Cell, int Units)> _pour = new();

    private bool TryPour(PlayerEntity player, BlockPos cell)
    {
        _pour.Clear();
        Plan(cell, 1, out var intoSea);
        // Fails only when no cell had room and no sea was reached. Pouring into an infinite sea
        // succeeds without changing any cell.
        if (_pour.Count == 0 && !intoSea) return false;

        foreach (var (position, units) in _pour)
            _simulation.SetBlockBy(player, position, BlockId.Water, BlockShapes.WaterState(units, falling: false));
        return true;
    }

    private int DisplacedUnits(BlockPos cell, BlockId block)
    {
        if (block == BlockId.Water || World.GetBlock(cell) != BlockId.Water) return 0;
        var existing = World.GetState(cell);
        // An infinite sea cell gives up no units when built into.
        if (!Rules.SeasAreInfinite || !BlockShapes.IsSea(existing)) return BlockShapes.WaterUnits(existing);
        return 0;
    }

    private void Spill(BlockPos cell, int units)
    {
        _pour.Clear();
        // Displaced water first rises up the column above, then fills one cell at each horizontal
        // side in turn until it runs out or reaches a sea. Units still left after that are
        // dropped.
        int remaining = Plan(cell + BlockPos.Up, units, out var intoSea);
        foreach (var side in BlockPos.Horizontal)
        {
            if (intoSea || remaining <= 0) break;
            remaining = Plan(cell + side, remaining, out intoSea, column: false);
        }

        foreach (var (position, amount) in _pour)
            _simulation.SetBlockByNobody(position, BlockId.Water, BlockShapes.WaterState(amount, falling: false));
    }

    /// <summary>水は複数のセルへまたがる。根元から確かめ、置けるぶんを尋ねてから変更列を一度に作る。</summary>
    private int Plan(BlockPos start, int units, out bool intoSea, bool column = true)
    {
        intoSea = false;
        int remaining = units;
        var current = start;
        while (remaining > 0 && World.Heights.Contains(current.Y))
        {
            var block = World.GetBlock(current);
            int existing;
            if (block == BlockId.Air) existing = 0;
            else if (block == BlockId.Water)
            {
                var state = World.GetState(current);
                // Reaching an infinite sea absorbs everything still to place.
                if (Rules.SeasAreInfinite && BlockShapes.IsSea(state)) { intoSea = true; return 0; }
                existing = BlockShapes.WaterUnits(state);
            }
            else break;

            // A cell holds at most 8 units. For example, 6 units into a cell with 5 adds 3 there,
            // making 8, and the 3 left go into the air cell above.
            int room = Math.Min(remaining, 8 - existing);
            if (room > 0) _pour.Add((current, existing + room));
            remaining -= room;

            // Side spills fill only the first cell and never climb.
            if (!column) break;
            current += BlockPos.Up;
        }
        return remaining;
    }

    public bool TryScoop(PlayerEntity player, BlockPos cell)
    {
        var held = player.Inventory.SelectedStack;
        var seen = cell;
        // Reach and sight use the cell the player aimed at, while the water is read from the main
        // cell of a built structure.
        cell = BuildCells.MainOf(World, seen);

        var block = World.GetBlock(cell);
        bool well = block == BlockId.Well;
        var wellState = World.GetState(cell);
        int wellWater = well ? BlockShapes.WellUnits(wellState) : 0;

        // Fails unless the held item scoops, the aimed cell is in reach, and there is water: at
        // least one well unit, or a water block.
        if (!InteractionRules.Scoops(held.Item) || !IsWithinReach(player, seen) || (well ? wellWater < 1 : block != BlockId.Water)) return false;

        // 一つだけ持っているときは受け皿ごと満たす。たくさん重ねているときは汲んだ水を収める場所が
        // なければ何も減らさずに断る。
        var filled = new ItemStack(ItemId.WaterBarrel, 1);
        if (held.Count > 1 && !player.Inventory.CanAdd(filled)) return false;

        // Sight is tested with the water rays.
        if (!IsPaced(player, player.LastPlace) || !InteractionRules.IsInSight(Eye(player), seen, World.Queries.WaterRays)) return false;

        if (well)
        {
            if (!_simulation.SetBlockBy(player, cell, BlockId.Well, BlockShapes.WellState(wellState, wellWater - 1))) return false;
        }
        else if (!(Rules.SeasAreInfinite && BlockShapes.IsSea(World.GetState(cell)) && !_simulation.Water.EncloseSeaAt(cell)) && !TakeUnit(player, cell))
            return false;

        player.LastPlace = Now(player);
        // A single scooping item becomes the filled barrel. From a larger stack one is removed and
        // the barrel is added, which the CanAdd check above allowed.
        if (held.Count == 1) player.Inventory.SetSlot(player.Inventory.SelectedSlot, filled);
        else
        {
            player.Inventory.RemoveFromSlot(player.Inventory.SelectedSlot, 1);
            player.Inventory.Add(filled);
        }
        return true;
    }

    private bool TakeUnit(PlayerEntity player, BlockPos cell)
    {
        // The unit is taken only if the water system allows it; the last unit leaves air behind.
        if (!_simulation.Water.CanGiveUnit(cell)) return false;

        int units = BlockShapes.WaterUnits(World.GetState(cell)) - 1;
        return units > 0
            ? _simulation.SetBlockBy(player, cell, BlockId.Water, BlockShapes.WaterState(units, falling: false))
            : _simulation.SetBlockBy(player, cell, BlockId.Air, 0);
    }

    private bool TryFillTank(PlayerEntity player, BlockPos aimed, BlockPos machine)
    {
        if (!IsWithinReach(player, aimed) || !IsPaced(player, player.LastPlace) || !IsInSight(player, aimed)) return false;
        // A barrel adds 125 liters to the machine; the barrel is emptied only if the machine
        // accepts them.
        if (!_simulation.ContainerBlocks.TryGetMachine(machine, out var process) || !process.AddWater(WaterVolume.LitersPerUnit)) return false;

        player.LastPlace = Now(player);
        // The barrel is emptied only after the machine has taken the water.
        if (!player.Abilities.BarrelsStayFull) player.Inventory.SetSlot(player.Inventory.SelectedSlot, new ItemStack(ItemId.Barrel, 1));
        return true;
    }

    private bool TryToggleTap(PlayerEntity player, BlockPos tap)
    {
        var state = World.GetState(tap);
        if (!IsWithinReach(player, tap) || !IsPaced(player, player.LastPlace) || !IsInSight(player, tap)) return false;
        // The tap keeps its facing and flips between open and closed.
        if (!_simulation.SetBlockBy(player, tap, BlockId.Tap, BlockShapes.TapState(BlockShapes.TapFacingIndex(state), opened: !BlockShapes.TapIsOpen(state)))) return false;

        player.LastPlace = Now(player);
        return true;
    }

    private bool TryStepSpring(PlayerEntity player, BlockPos spring)
    {
        var state = World.GetState(spring);
        if (!IsWithinReach(player, spring) || !IsPaced(player, player.LastPlace) || !IsInSight(player, spring)) return false;
        if (!_simulation.SetBlockBy(player, spring, BlockId.Spring, BlockShapes.SteppedSpringState(state))) return false;

        player.LastPlace = Now(player);
        return true;
    }

    private bool TryRelight(PlayerEntity player, BlockPos torch)
    {
        var relit = InteractionRules.RelitTorchOf(player.Inventory.SelectedStack.Item);
        if (!IsWithinReach(player, torch) || !IsPaced(player, player.LastPlace) || !IsInSight(player, torch)) return false;
        // The torch keeps its state and only its block changes; one held item is used up.
        if (!_simulation.SetBlockBy(player, torch, relit, World.GetState(torch))) return false;

        player.LastPlace = Now(player);
        player.Inventory.RemoveFromSlot(player.Inventory.SelectedSlot, 1);
        return true;
    }

    private bool MayBreak(PlayerEntity player, BlockId block)
        => InteractionRules.MayBreak(World.Blocks, player.Abilities, block);

    private bool TryUseSite(PlayerEntity player, BlockPos site)
    {
        // Sites are checked with reach and sight together. Pacing uses the placement stamp.
        if (!CanReach(player, site) || !IsPaced(player, player.LastPlace)) return false;
        if (_simulation.Sites.TryDeliverHeld(player, site)) { player.LastPlace = Now(player); return true; }
        // When nothing is delivered, the site's container opens and the call still returns false,
        // leaving the pacing stamp unchanged.
        _simulation.ContainerBlocks.Open(player, site);
        return false;
    }

    /// <summary>
    /// Either enough ticks or enough applied inputs since the last stamp will do. With an interval
    /// of 4 and a last stamp at tick 100 and input 50, tick 102 with input 54 passes on inputs.
    /// </summary>
    private bool IsPaced(PlayerEntity player, ActionStamp last)
        => _simulation.CurrentTick - last.Tick >= Rules.BlockActionIntervalTicks
           || player.AppliedInputs - last.AppliedInputs >= Rules.BlockActionIntervalTicks;

    private ActionStamp Now(PlayerEntity player) => new(_simulation.CurrentTick, player.AppliedInputs);

    public bool CanReach(PlayerEntity player, BlockPos block) => IsWithinReach(player, block) && IsInSight(player, block);

    public bool IsInReach(PlayerEntity player, BlockPos block) => IsWithinReach(player, block);

    private bool IsWithinReach(PlayerEntity player, BlockPos block)
        => InteractionRules.IsWithinServerReach(Eye(player), block, Rules);

    private bool IsInSight(PlayerEntity player, BlockPos block)
        => InteractionRules.IsInSight(Eye(player), block, World.Queries.Rays);

    private Vector3 Eye(PlayerEntity player) => PlayerMovement.GetEyePosition(player.State.Position, _simulation.Movement);

    private bool OverlapsAnyPlayer(BlockPos cell)
    {
        // The acting player is included in the overlap check.
        foreach (var other in _simulation.Players)
            if (InteractionRules.BlockOverlapsPlayer(cell, other.State.Position, _simulation.Movement)) return true;
        return false;
    }

    /// <summary>
    /// Reused buffer filled by Sites.TryGetMaterials during Remove.
    /// </summary>
    private readonly List<ItemStack> _materials = new();
}
