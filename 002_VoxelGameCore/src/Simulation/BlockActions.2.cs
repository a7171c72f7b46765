using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Mathematics;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>Breaking and building, as the server judges them (bible §11.2).</summary>
internal sealed class BlockActions : WorldSubsystem
{
    private readonly GameSimulation _simulation;

    // What the tap looks at while it judges a basin. Built once, not per drop.
    private readonly Func<BlockPos, BlockId> _getBlock;

    // The units of water a barrel pours.
    public const int BarrelUnits = 1;

    // What a built block returns in the hand, refilled each drop (§10.6).
    private readonly List<ItemStack> _materials = new();

    // The cells a pour raises and the level each reaches, refilled each time
    // water is poured or spilled.
    private readonly List<(BlockPos Cell, int Level)> _pour = new();

    // The sides whose torches hang on a block.
    private static readonly BlockPos[] TorchSides =
    {
        BlockPos.Up, BlockPos.North, BlockPos.East, BlockPos.South, BlockPos.West,
    };

    public BlockActions(GameSimulation simulation)
    {
        _simulation = simulation;
        // Reads the world through the simulation on each call, so it follows whatever world the
        // simulation holds.
        _getBlock = block => _simulation.World.GetBlock(block);
    }

    private GameWorld World => _simulation.World;

    private GameRules Rules => _simulation.Rules;

    /// <summary>What the player just laid the mining cursor on.</summary>
    public void StartMining(PlayerEntity player, BlockPos position)
    {
        // Any break in hand is given up first, even when the new block turns out not to be
        // breakable.
        player.EndMining();

        BlockId block = World.GetBlock(position);
        if (!MayBreak(player, block)) return;

        int needed = NeededTicks(player, position, block);
        bool instant = player.Abilities.InstantBreak || needed == 0;
        // If the break fails on reach, sight or pacing, the work is kept in full, so the first
        // AdvanceMining that passes those checks breaks the block.
        if (instant && TryBreak(player, position)) return;   // gone before the first tick

        // An instant break that could not happen yet starts with its work
        // already done; any other starts from nothing.
        player.BeginMining(position, block, instant ? needed : 0);
    }

    /// <summary>One strike's worth of time out on the block the cursor holds.</summary>
    public void AdvanceMining(PlayerEntity player)
    {
        if (player.MiningBlock is not { } position) return;

        // The block is compared with the id recorded when mining began, not only checked for air.
        if (World.GetBlock(position) != player.MiningBlockId)
        {
            player.EndMining();   // something else moved it: the work is gone (§11.2)
            return;
        }

        int needed = NeededTicks(player, position, player.MiningBlockId);
        // Ticks stop at the amount needed rather than climbing while a break waits. NeededTicks is
        // recomputed every strike, so changing the held tool moves the target mid-break.
        if (player.MiningTicks < needed) player.MiningTicks++;

        if (player.MiningTicks >= needed && TryBreak(player, position)) player.EndMining();
        // A break that cannot happen yet - beyond reach, sight, the pacing -
        // keeps the work: the cursor is still on the block, and still in hand.
    }

    /// <summary>Where the held break stands, for the cursor to draw.</summary>
    public MiningEvent MiningEventOf(PlayerEntity player) =>
        new(player.Id, player.MiningBlock, player.MiningBlock is { } held
            ? Math.Min(player.MiningTicks, NeededTicks(player, held, player.MiningBlockId))
            : 0,
            player.MiningBlock is { } here
                ? NeededTicks(player, here, player.MiningBlockId)
                : 0);

    /// <summary>The first break of the action, proved before anyone else is told.</summary>
    public bool TryBreak(PlayerEntity player, BlockPos position)
    {
        BlockId block = World.GetBlock(position);
        if (!MayBreak(player, block)
            || !IsWithinReach(player, position)
            || !IsPaced(player, player.LastBreak)
            || !IsInSight(player, position)) return false;

        // A trunk comes down whole, paying from the same stake: one action,
        // one tick's pace, however tall the tree was (§7.7).
        // The standing trunk decides, never the clicked block.
        bool tree = World.TryGetTree(position, out TreeShape tree_shape);

        Remove(player, position, block, wears: true);
        // One stamp covers the clicked block and the whole fell, because Fell goes through Remove
        // and never back through TryBreak's reach, sight and pacing checks.
        player.LastBreak = Now(player);

        if (tree) Fell(player, tree_shape);
        return true;
    }

    // One block out of the world, the dropping due and the tool used: the first
    // break and every block of the tree behind it.
    private void Remove(PlayerEntity player, BlockPos position, BlockId block, bool wears)
    {
        // Captured before the block goes: what it is worth dropping, and with
        // what it is broken - which is what the drop must be judged against.
        ItemStack held = player.Inventory.SelectedStack;
        // DropOf reads the torch clock kept at this position, so it must run while the block still
        // stands.
        ItemStack drop = DropOf(position, block);

        _simulation.SetBlockBy(player, position, BlockId.Air);
        // Wear comes before the drop checks, so the tool wears even when nothing drops. The drop
        // is still judged against the stack as it was before wearing.
        if (wears) WearDown(player, block, held);

        if (!player.Abilities.MinedBlocksDrop || !InteractionRules.Drops(_simulation.Content, block, held))
            return;

        // Built material returns what it is made of (§10.6).
        if (_simulation.Sites.TryGetMaterials(block, _materials))
        {
            // The item appears at the block's centre lowered by an eighth. For example, a block at
            // (4, 10, 7) gives (4.5, 10.375, 7.5).
            var at = new Vector3(position.X + 0.5f, position.Y + 0.5f - (1f / 8f), position.Z + 0.5f);
            foreach (ItemStack returned in _materials)
                _simulation.SpawnItem(returned, at, new Vector3(0f, Rules.MinedItemPopSpeed, 0f),
                    Rules.MinedItemPickupDelayTicks);
            // Returned materials replace both the ordinary drop and the sapling roll.
            return;
        }

        if (drop.IsEmpty) return;

        // A block with no registered type always drops.
        int percent = World.Blocks.TryGet(block, out BlockType def) ? def.DropPercent : 100;
        // The roll is made only when DropPercent is under 100, and the drop survives when the roll
        // is below the percent as a fraction. For example, 25 keeps the drop on rolls under 0.25.
        // The salt keeps this roll apart from the sapling roll, which uses salt 0 at the same
        // position and tick.
        if (percent < 100 && Chance(position, 0x0060_55A2) >= percent / 100.0)
            return;

        var target = new Vector3(position.X + 0.5f, position.Y + 0.5f - (1f / 8f), position.Z + 0.5f);
        _simulation.SpawnItem(drop, target, new Vector3(0f, Rules.MinedItemPopSpeed, 0f),
            Rules.MinedItemPickupDelayTicks);

        // Foliage may drop its sapling too, chance enough (§7.7).
        if (Trees.IsFoliage(block) && DropsSapling(position))
        {
            ItemStack sprout = new(World.Blocks.DropOf(Trees.SaplingOf(Trees.KindOf(block))), 1);
            _simulation.SpawnItem(sprout, target, new Vector3(0f, Rules.MinedItemPopSpeed, 0f),
                Rules.MinedItemPickupDelayTicks);
        }
    }

    /// <summary>
    /// What the block comes back as; a burning torch keeps count of the fuel
    /// it has burnt (bible §15.2).
    /// </summary>
    private ItemStack DropOf(BlockPos position, BlockId block)
    {
        ItemId item = World.Blocks.DropOf(block);
        if (item == ItemId.Air) return ItemStack.Empty;

        if (InteractionRules.IsBurningTorch(block) && InteractionRules.IsTorchItem(item))
        {
            int burnTicks = InteractionRules.BurnTicksOf(block, Rules);
            // For example, 600 burn ticks with 450 left count as 150 burnt. More left than the
            // total counts as 0.
            int burnt = _simulation.TryGetTorchTicksLeft(position, out int left)
                ? Math.Max(0, burnTicks - left)
                : 0;   // no clock kept: counted as unburnt

            return InteractionRules.TorchItem(item, burnt, Rules);
        }

        return new ItemStack(item);
    }

    /// <summary>The one roll a block gets, whatever broke it (bible §7.7).</summary>
    private bool DropsSapling(BlockPos position) =>
        Chance(position, 0) < Rules.SaplingChance;

    /// <summary>
    /// Deterministic: the same seed, position, tick and salt always give the same value. The
    /// coordinates go through uint first, so negative ones wrap rather than sign-extend, and only
    /// the low 32 bits of the seed take part. The tick is mixed in, so the same block broken on
    /// another tick rolls again.
    /// </summary>
    private double Chance(BlockPos position, ulong salt) =>
        DeterministicRandom.ToUnitDouble(DeterministicRandom.Mix(
            unchecked((uint)World.Terrain.Seed * 0x9E37_79B9_7F4A_7C15UL)
            ^ unchecked((uint)position.X * 0xC2B2_AE3D_27D4_EB4FUL)
            ^ unchecked((uint)position.Y * 0x27D4_EB2F_1656_67C5UL)
            ^ unchecked((uint)position.Z * 0x1656_67B1_9E37_79F9UL)
            ^ unchecked((ulong)_simulation.CurrentTick * 0xD6E8_FEB8_6659_FD93UL)
            ^ salt));

    /// <summary>
    /// Whatever stood on a block that just changed is checked where it stands now:
    /// a sapling on top falls unless it stands on dirt, and torches held by a
    /// side of it fall when it no longer is opaque.
    /// </summary>
    public override void OnBlockChanged(BlockPos position, BlockId block, byte state) =>
        DropWhatItHeld(position, block);

    /// <summary>The check itself, for the handful of ways a block is removed that do
    /// not go through a player's hand.</summary>
    public void DropWhatItHeld(BlockPos position, BlockId block)
    {
        // A sapling only grows where it is dirt to stand in: dig the dirt away
        // and what was growing falls with it (bible §7.7).
        BlockPos up = position + BlockPos.Up;
        BlockId standing = World.GetBlock(up);
        // The sapling above falls whenever the block below becomes anything but dirt.
        if (block != BlockId.Dirt && Trees.IsSapling(standing))
            Fall(up, standing);

        // An opaque block still holds its torches. Only a block that stops being opaque drops
        // them.
        if (World.Blocks.IsOpaque(block)) return;

        foreach (BlockPos side in TorchSides)
        {
            BlockPos torch = position + side;
            BlockId held = World.GetBlock(torch);
            if (World.Blocks.ShapeOf(held) != BlockShape.Torch) continue;
            // The torch must hang towards this block: the side is turned around to point from the
            // torch back to it. There is no Down in TorchSides, so torches below are never
            // checked.
            if (!InteractionRules.TorchHoldsOn(World.GetState(torch), new BlockPos(-side.X, -side.Y, -side.Z))) continue;

            Fall(torch, held);
        }
    }

    /// <summary>What water washes away comes off as its drop, a burning torch
    /// put out (bible §7.7).</summary>
    public void WashAway(BlockPos at)
    {
        BlockId washed = World.GetBlock(at);
        if (World.Blocks.WashesAway(washed)) Fall(at, washed, washed: true);
    }

    // What stands where what it stood on is gone comes off as its own drop;
    // a burning torch taken by water drops as a burnt one.
    private void Fall(BlockPos at, BlockId block, bool washed = false)
    {
        // A washed burning torch drops what a burnt torch drops.
        ItemStack drop = washed && InteractionRules.IsBurningTorch(block)
            ? DropOf(at, BlockId.BurntTorch)
            : DropOf(at, block);
        // Nobody is credited with the change.
        _simulation.SetBlockByNobody(at, BlockId.Air, 0);

        if (drop.IsEmpty) return;
        var target = new Vector3(at.X + 0.5f, at.Y + 0.5f - (1f / 8f), at.Z + 0.5f);
        _simulation.SpawnItem(drop, target, new Vector3(0f, Rules.MinedItemPopSpeed, 0f),
            Rules.MinedItemPickupDelayTicks);
    }

    // The rest of a tree: the trunk bottom up, then the foliage only where the
    // tree's own shape has it, so two neighbouring trees' crowns are never
    // mistaken for one (§7.7). Only the trunk wears the tool.
    private void Fell(PlayerEntity player, TreeShape tree)
    {
        for (int height = 0; height < tree.TrunkHeight; height++)
        {
            BlockPos block = tree.TrunkBlock(height);
            // Cells that no longer hold the tree's wood are skipped, including the clicked block
            // already removed.
            if (World.GetBlock(block) == tree.Wood)
                Remove(player, block, tree.Wood, wears: true);
        }

        // The crown is searched in a 5 by 5 square around the trunk column on every crown layer,
        // bounds included.
        for (int layer = tree.CrownBottom; layer <= tree.CrownTop; layer++)
            for (int dz = -2; dz <= 2; dz++)
                for (int dx = -2; dx <= 2; dx++)
                {
                    var block = new BlockPos(tree.X + dx, layer, tree.Z + dz);
                    if (tree.BlockAtOffset(dx, layer, dz) == tree.Foliage
                        && World.GetBlock(block) == tree.Foliage)
                        Remove(player, block, tree.Foliage, wears: false);
                }
    }

    private void WearDown(PlayerEntity player, BlockId block, ItemStack held)
    {
        // A tool wears out: the slot is refilled, or goes empty (bible §6.5).
        // A player whose tools do not wear keeps the tool as it is.
        if (!player.Abilities.ToolsWear || InteractionRules.HelpingTool(_simulation.Content, block, held) == null)
            return;

        // WornOnce may leave the slot empty.
        player.Inventory.SetSlot(player.Inventory.SelectedSlot,
            InteractionRules.WornOnce(_simulation.Content.Items, held));
    }

    // How many ticks of strikes the block needs: a tree by its felling time
    // (bible §7.7), anything else by its hardness (§6.5)
    private int NeededTicks(PlayerEntity player, BlockPos position, BlockId block)
    {
        ItemStack held = player.Inventory.SelectedStack;

        // A log standing in a tree is timed by the trunk still standing, read through _getBlock,
        // not by the single block.
        if (Trees.IsWood(block) && World.TryGetTree(position, out TreeShape tree))
            // What stands decides, for the log that was clicked and the air
            // where it was.
            return InteractionRules.FellingTicks(_simulation.Content, held,
                tree.StandingTrunk(_getBlock));

        return InteractionRules.MiningTicks(_simulation.Content, block, held);
    }

    /// <summary>
    /// Places a block if the server agrees and the holder can (bible §11.2, §6.5).
    /// Returns whether it happened.
    /// </summary>
    public bool TryPlace(PlayerEntity player, PlaceBlockCommand command)
    {
        ItemStack held = player.Inventory.SelectedStack;

        // A tap is turned, whatever the hand carries.
        if (World.GetBlock(command.Target) == BlockId.Tap) return TryToggleTap(player, command.Target);

        // A construction site next: the held materials go into it, else it opens (§10.6).
        if (World.GetBlock(command.Target) == BlockId.ConstructionSite) return TryUseSite(player, command.Target);
        if (InteractionRules.RelightsTorch(World.GetBlock(command.Target), held.Item))
            return TryRelight(player, command.Target);

        // Water into a tank is a fill, not a block placed against it.
        if (InteractionRules.FillsTank(World.Blocks, World.GetBlock(command.Target), held.Item))
            return TryFillTank(player, command.Target);

        BlockId block = InteractionRules.PlacedBlockOf(_simulation.Content.Items, held.Item);
        BlockPos cell = command.Cell;   // off the aimed face: where the new block stands (bible §11.2)

        // Items that place nothing come back as Air and are refused here.
        if (block == BlockId.Air
            || !InteractionRules.IsFaceOffset(command.Face)
            || !World.Queries.StopsRays(command.Target)
            || !InteractionRules.IsBuiltAgainst(World.Blocks, World.GetBlock(command.Target)))
            return false;

        // The cell must take the block, be within reach, and not hold a player
        // if the block is solid.
        if (!InteractionRules.MayPlaceInto(World.Blocks, block, World.GetBlock(cell))
            || !IsWithinReach(player, cell)
            || World.Blocks.Collides(block) && OverlapsAnyPlayer(cell))
            return false;

        // The state the block is placed with, from the face and the player's yaw.
        if (!InteractionRules.TryPlacedState(World.Blocks, block, World.GetBlock(command.Target),
                command.Face, command.YawDegrees, out byte placed_state)) return false;

        // A wheel stands only where it is free to turn, and nothing but water
        // goes inside a wheel (bible §7.7).
        if (block == BlockId.WaterWheel && !InteractionRules.WheelIsFree(World, cell, placed_state)
            || block != BlockId.Water && InteractionRules.IsInAWheel(World, cell)) return false;
        if (!IsPaced(player, player.LastPlace) || !IsInSight(player, command.Target)) return false;

        bool placed;
        if (block == BlockId.Water && World.GetBlock(cell) == BlockId.Water)
        {
            // A bucket into water already there is a pour, not a block set on
            // top of it: the units the bucket carries add up (bible §7.6).
            placed = TryPour(player, cell);
        }
        else
        {
            // What the cell already holds is emptied whole before it is filled,
            // and its units are spilled around it once the new block stands.
            int displaced = DisplacedUnits(cell, block);
            placed = _simulation.SetBlockBy(player, cell, block, placed_state);
            // Spilled only if the block actually stood. A refused set loses no water.
            if (placed && displaced > 0) Spill(cell, displaced);
        }
        if (!placed) return false;

        player.LastPlace = Now(player);
        // A burning torch is placed with the held stack's wear as its burnt time, so a half-burnt
        // torch stays half burnt.
        if (InteractionRules.IsBurningTorch(block))
            _simulation.Torches.SetBurnt(cell, held.Wear);

        // A water barrel becomes an empty barrel unless barrels stay full. Any other item is used
        // up one at a time.
        if (held.Item == ItemId.WaterBarrel)
        {
            // The barrel is emptied, not used up (bible §7.1).
            if (!player.Abilities.BarrelsStayFull)
                player.Inventory.SetSlot(player.Inventory.SelectedSlot, new ItemStack(ItemId.Barrel));
        }
        else
        {
            player.Inventory.RemoveFromSlot(player.Inventory.SelectedSlot);
        }
        return true;
    }

    // A pour: what the barrel carries climbs the column from where it was set
    // down; pouring into a sea is taken whole (bible §7.6).
    private bool TryPour(PlayerEntity player, BlockPos cell)
    {
        _pour.Clear();
        Plan(cell, BarrelUnits, out bool into_sea);
        // A pour into an infinite sea succeeds with nothing written, and the barrel is still
        // emptied.
        if (_pour.Count == 0 && !into_sea) return false;

        foreach ((BlockPos at, int level) in _pour)
            _simulation.SetBlockBy(player, at, BlockId.Water,
                BlockShapes.WaterState(level, falling: false));

        return true;
    }

    // What a block sets where water stands is emptied whole and returned to
    // the accounting, whoever placed it. An infinite sea gives nothing back.
    private int DisplacedUnits(BlockPos cell, BlockId block)
    {
        if (block == BlockId.Water || World.GetBlock(cell) != BlockId.Water) return 0;

        byte state = World.GetState(cell);
        return Rules.SeasAreInfinite && BlockShapes.IsSea(state)
            ? 0
            : BlockShapes.WaterUnits(state);
    }

    // What it was placed over comes back (bible §7.6): up the column first,
    // then across the sides; what fits nowhere is lost.
    private void Spill(BlockPos cell, int units)
    {
        _pour.Clear();
        // The spill starts above the cell, which now holds the new block. _pour is cleared once,
        // so the column and side plans all collect into it.
        int left = Plan(cell + BlockPos.Up, units, out bool into_sea);

        // Whatever cannot go up spreads into the cells beside it.
        foreach (BlockPos side in BlockPos.Horizontal)
        {
            // Once a sea takes the spill, or nothing is left, the remaining sides are skipped.
            // What is still left after the last side is dropped.
            if (into_sea || left <= 0) break;

            // With column false, only the side cell itself is filled, never the cells above it.
            left = Plan(cell + side, left, out into_sea, column: false);
        }

        foreach ((BlockPos at, int level) in _pour)
            _simulation.SetBlockByNobody(at, BlockId.Water,
                BlockShapes.WaterState(level, falling: false));
    }

    // Decides which cells a pour raises and to what level, without touching the
    // world; returns the units that found no room.
    private int Plan(BlockPos start, int units, out bool intoSea, bool column = true)
    {
        intoSea = false;
        int left = units;
        var at = start;
        while (left > 0 && World.Heights.Contains(at.Y))
        {
            BlockId block = World.GetBlock(at);
            int already;
            if (block == BlockId.Air)
                already = 0;
            else if (block != BlockId.Water)
                break;
            else
            {
                byte state_here = World.GetState(at);
                if (Rules.SeasAreInfinite && BlockShapes.IsSea(state_here))
                {
                    intoSea = true;
                    // A sea takes everything that is left, and any cells already planned below it
                    // stay in _pour.
                    return 0;
                }
                already = BlockShapes.WaterUnits(state_here);
            }

            // A cell holds at most 8 units. For example, pouring 4 into a cell with 5 raises it to
            // 8, and the last unit goes to the cell above.
            int take = Math.Min(left, 8 - already);
            if (take > 0) _pour.Add((at, already + take));
            left -= take;
            if (!column) break;   // across the surface, not up it
            at += BlockPos.Up;
        }
        return left;
    }

    // A scoop takes one unit into a barrel: from a well while it has any, else
    // from water (bible §7.1). An infinite sea gives freely unless it has just
    // been found enclosed, and then gives like any other water (§7.7).
    public bool TryScoop(PlayerEntity player, BlockPos cell)
    {
        ItemStack held = player.Inventory.SelectedStack;
        BlockId block = World.GetBlock(cell);
        bool well = block == BlockId.Well;
        int well_units = well ? BlockShapes.WellUnits(World.GetState(cell)) : 0;

        if (!InteractionRules.Scoops(held.Item) || !IsWithinReach(player, cell)
            || (well ? well_units < 1 : block != BlockId.Water)) return false;

        var barrel = new ItemStack(ItemId.WaterBarrel);
        // With more than one scoop in the slot, the barrel has to fit elsewhere in the inventory.
        // A lone scoop is replaced in its own slot.
        if (held.Count > 1 && !player.Inventory.CanAdd(barrel)) return false;
        if (!IsPaced(player, player.LastPlace)
            || !InteractionRules.IsInSight(Eye(player), cell, World.Queries.WaterRays)) return false;

        if (well)
        {
            if (!_simulation.SetBlockBy(player, cell, BlockId.Well,
                    BlockShapes.WellState(well_units - 1))) return false;
        }
        else if (!(Rules.SeasAreInfinite && BlockShapes.IsSea(World.GetState(cell))
                   && !_simulation.Water.EncloseSeaAt(cell)) && !TakeUnit(player, cell))
        {
            return false;
        }

        player.LastPlace = Now(player);

        if (held.Count == 1) player.Inventory.SetSlot(player.Inventory.SelectedSlot, barrel);
        else
        {
            player.Inventory.RemoveFromSlot(player.Inventory.SelectedSlot);
            player.Inventory.Add(barrel);
        }
        return true;
    }

    // One unit out of the cell: the last unit leaves air behind, any other
    // leaves the water one level lower.
    private bool TakeUnit(PlayerEntity player, BlockPos cell)
    {
        if (!_simulation.Water.CanGiveUnit(cell)) return false;

        // For example, 3 units leave 2, and a single unit leaves air.
        int left = BlockShapes.WaterUnits(World.GetState(cell)) - 1;
        return left > 0
            ? _simulation.SetBlockBy(player, cell, BlockId.Water, BlockShapes.WaterState(left, falling: false))
            : _simulation.SetBlockBy(player, cell, BlockId.Air);
    }

    // What the barrel carries goes into the machine's tank (bible §7.1).
    private bool TryFillTank(PlayerEntity player, BlockPos machine)
    {
        if (!IsWithinReach(player, machine) || !IsPaced(player, player.LastPlace)
            || !IsInSight(player, machine)
            || !_simulation.ContainerBlocks.TryGetMachine(machine, out MachineProcess tank)
            || !tank.AddWater(125)) return false;

        player.LastPlace = Now(player);

        if (!player.Abilities.BarrelsStayFull)
            player.Inventory.SetSlot(player.Inventory.SelectedSlot, new ItemStack(ItemId.Barrel));

        return true;
    }

    // A strike on a tap opens or shuts it, keeping its facing (bible §7.7).
    private bool TryToggleTap(PlayerEntity player, BlockPos tap)
    {
        // Read before the set: the facing is kept and only the open flag flips.
        byte state = World.GetState(tap);
        if (!IsWithinReach(player, tap) || !IsPaced(player, player.LastPlace) || !IsInSight(player, tap)
            || !_simulation.SetBlockBy(player, tap, BlockId.Tap,
                BlockShapes.TapState(BlockShapes.TapFacingIndex(state), !BlockShapes.TapIsOpen(state)))) return false;

        player.LastPlace = Now(player);
        return true;
    }

    // A struck extinguished torch relights from what the hand holds and keeps
    // its state (bible §15.2).
    private bool TryRelight(PlayerEntity player, BlockPos torch)
    {
        BlockId lit = InteractionRules.RelitTorchOf(player.Inventory.SelectedStack.Item);
        if (!IsWithinReach(player, torch) || !IsPaced(player, player.LastPlace) || !IsInSight(player, torch)
            || !_simulation.SetBlockBy(player, torch, lit, World.GetState(torch))) return false;

        player.LastPlace = Now(player);
        // Relighting uses up one of the held stack.
        player.Inventory.RemoveFromSlot(player.Inventory.SelectedSlot);
        return true;
    }

    private bool MayBreak(PlayerEntity player, BlockId block) =>
        InteractionRules.MayBreak(World.Blocks, player.Abilities, block);

    // A construction site in reach and sight takes the held material if it
    // wants it; otherwise it opens for the player (§10.6).
    private bool TryUseSite(PlayerEntity player, BlockPos site)
    {
        // The site needs reach and sight both, through CanReach.
        if (!CanReach(player, site) || !IsPaced(player, player.LastPlace)) return false;
        if (_simulation.Sites.TryDeliverHeld(player, site))
        {
            player.LastPlace = Now(player);
            return true;
        }
        // Opening the site returns false, so nothing is stamped and the place pacing is untouched.
        _simulation.ContainerBlocks.Open(player, site);
        return false;
    }

    // The pace: one block action per action interval (bible §6.5)
    private bool IsPaced(PlayerEntity player, ActionStamp last) =>
        _simulation.CurrentTick - last.Tick >= Rules.BlockActionIntervalTicks
        || player.AppliedInputs - last.AppliedInputs >= Rules.BlockActionIntervalTicks;

    // One action stamped twice over: the server's clock, and the count of the
    // player's own applied inputs.
    private ActionStamp Now(PlayerEntity player) => new(_simulation.CurrentTick, player.AppliedInputs);

    /// <summary>The server's own judgement on an action (bible §5.2): the block must
    /// be both within reach and in sight.</summary>
    public bool CanReach(PlayerEntity player, BlockPos block) =>
        IsWithinReach(player, block) && IsInSight(player, block);

    /// <summary>The reach and only the reach, without the sight check.</summary>
    public bool IsInReach(PlayerEntity player, BlockPos block) =>
        IsWithinReach(player, block);

    private bool IsWithinReach(PlayerEntity player, BlockPos block) =>
        InteractionRules.IsWithinServerReach(Eye(player), block, Rules);

    private bool IsInSight(PlayerEntity player, BlockPos block) =>
        InteractionRules.IsInSight(Eye(player), block, World.Queries.Rays);

    private Vector3 Eye(PlayerEntity player) =>
        PlayerMovement.GetEyePosition(player.State.Position, _simulation.Movement);

    private bool OverlapsAnyPlayer(BlockPos cell)
    {
        foreach (PlayerEntity player in _simulation.Players)
        {
            if (InteractionRules.BlockOverlapsPlayer(cell, player.State.Position, _simulation.Movement)) return true;
        }
        return false;
    }
}
