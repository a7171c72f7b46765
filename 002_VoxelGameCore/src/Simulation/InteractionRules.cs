using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    public static class InteractionRules
    {
        /// <summary>
        /// The margin passed to Intersects when testing a block cell against the player's bounds.
        /// </summary>
        private const float OverlapTolerance = 0.01f;
        /// <summary>The step that torch wear is rounded to.</summary>
        public const int TorchWearStepTicks = 3000;

        /// <summary>
        /// The order of this array decides which source is reported when several faces give water:
        /// up, down, north, south, east, then west.
        /// </summary>
        private static readonly BlockPos[] TankSides =
        {
            BlockPos.Up, BlockPos.Down, BlockPos.North, BlockPos.South, BlockPos.East, BlockPos.West
        };

        /// <summary>The state of a newly placed well.</summary>
        public static readonly byte NewWellState = BlockShapes.WellState(0, 0);

        /// <summary>
        /// Moves a slot stack between two holders — the player's inventory or the open container — under
        /// the slot rules of the open machine. A construction site only takes deliveries.
        /// </summary>
        public static bool TryMove(GameContent content, MoveItemCommand move, Inventory player, Inventory open, BlockId openBlock, RecipeId openChosen = RecipeId.None)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (move == null) throw new ArgumentNullException(nameof(move));

            // Any side other than the player means the open container. With none open, that side
            // is null and the move fails.
            Inventory from = move.FromSide == ContainerSide.Player ? player : open;
            Inventory to = move.ToSide == ContainerSide.Player ? player : open;
            if (from == null || to == null)
                return false;

            // With no container open, both sides must have been the player, and the open block is
            // not looked at.
            MachineType machine = open == null ? null : content.Blocks.MachineTypeOf(openBlock);
            // A site ignores the slot rules and takes only deliveries toward its chosen recipe.
            if (machine != null && machine.IsSite)
                return TryDeliver(content, move, player, open, openChosen);
            // The slot rules are checked before anything moves, so a refused move changes neither
            // inventory.
            return MayMove(content, machine, move.FromSide, move.FromSlot, move.ToSide, move.ToSlot, from, to)
                && from.MoveStackTo(to, move.FromSlot, move.ToSlot, move.Count);
        }

        /// <summary>
        /// One dragged stack from the player into a construction site's stockpile, limited to what the
        /// chosen build recipe still asks for.
        /// </summary>
        private static bool TryDeliver(GameContent content, MoveItemCommand move, Inventory player, Inventory site, RecipeId chosen)
        {
            // Deliveries go only from the player into the site. Nothing is taken back out this
            // way.
            if (move.FromSide != ContainerSide.Player || move.ToSide != ContainerSide.Open)
                return false;
            if (move.FromSlot < 0 || move.FromSlot >= player.SlotCount || move.ToSlot < 0 || move.ToSlot >= site.SlotCount)
                return false;
            if (!TryGetBuild(content.Recipes, chosen, out Recipe build))
                return false;

            ItemStack stack = player.GetSlot(move.FromSlot);
            ItemStack held = site.GetSlot(move.ToSlot);
            // Worn stacks are refused. The target slot must be empty or hold the same item.
            if (stack.IsEmpty || stack.Wear != 0 || (!held.IsEmpty && held.Item != stack.Item))
                return false;
            // Moves the least of the requested count, the stack's count and what the recipe still
            // lacks. If the recipe wants 10 planks, the site holds 7 and the player drags 5, then
            // 3 are moved.
            int count = Math.Min(Math.Min(move.Count, stack.Count), SiteWants(build, site, stack.Item));
            return count > 0 && player.MoveStackTo(site, move.FromSlot, move.ToSlot, count);
        }

        /// <summary>
        /// Whether the open machine's slot rules allow the move: nothing goes into an output slot, fuel
        /// slots take only fuel, input slots only what the machine takes there, and a stack swapped back
        /// must be allowed in the slot it lands in.
        /// </summary>
        private static bool MayMove(GameContent content, MachineType openMachine, ContainerSide fromSide, int fromSlot, ContainerSide toSide, int toSlot, Inventory from, Inventory to)
        {
            if (openMachine == null)
                return true;
            if (toSide == ContainerSide.Open && openMachine.IsOutput(toSlot))
                return false;

            bool fromLocked = fromSide == ContainerSide.Open && (openMachine.IsOutput(fromSlot) || openMachine.IsFuel(fromSlot));
            bool fromInput = fromSide == ContainerSide.Open && fromSlot >= 0 && fromSlot < openMachine.Inputs;
            bool toFuel = toSide == ContainerSide.Open && openMachine.IsFuel(toSlot);
            bool toInput = toSide == ContainerSide.Open && toSlot >= 0 && toSlot < openMachine.Inputs;
            // A move that touches no output, fuel or input slot of the machine needs no item
            // checks.
            if (!fromLocked && !fromInput && !toFuel && !toInput)
                return true;
            if (from == null || to == null || fromSlot < 0 || fromSlot >= from.SlotCount || toSlot < 0 || toSlot >= to.SlotCount)
                return false;

            ItemStack moving = from.GetSlot(fromSlot);
            ItemStack swapped = to.GetSlot(toSlot);
            if (toFuel && !openMachine.TakesFuel(content.Items, moving.Item))
                return false;
            // An empty source is allowed here, because only the swapped-back stack lands anywhere.
            if (toInput && !moving.IsEmpty && !openMachine.InputTakes(content.Recipes, toSlot, moving.Item))
                return false;
            // A swap sends the target's stack back to the source slot. No check is needed when the
            // target is empty or the two stacks merge.
            if (swapped.IsEmpty || swapped.StacksWith(moving))
                return true;
            // The displaced stack goes back into the slot the move came from.
            if (fromLocked)
                return openMachine.IsFuel(fromSlot) && openMachine.TakesFuel(content.Items, swapped.Item);
            // A displaced stack landing in an input slot must be an item that input takes. Outside
            // the inputs it may land freely.
            return !fromInput || openMachine.InputTakes(content.Recipes, fromSlot, swapped.Item);
        }

        /// <summary>
        /// Puts the player's selected stack into a machine and removes what went in from the hand.
        /// </summary>
        public static int PutHeld(GameContent content, Inventory player, Inventory contents, MachineType machine)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (player == null)
                return 0;
            // Reads the slot index before the stack goes in, so the removal applies to the slot
            // that supplied it.
            int slot = player.SelectedSlot;
            int added = PutStack(content, player.SelectedStack, contents, machine);
            if (added > 0)
                player.RemoveFromSlot(slot, added);
            return added;
        }

        /// <summary>Puts a stack into a machine through any port.</summary>
        public static int PutStack(GameContent content, ItemStack stack, Inventory contents, MachineType machine)
        {
            return PutStack(content, stack, contents, machine, BuildPort.Any);
        }

        /// <summary>Puts a stack into a machine through <paramref name="port"/>; returns how many went in.</summary>
        /// <remarks>
        /// A port other than <see cref="BuildPort.Any"/> only fills the slot kinds it serves.
        /// </remarks>
        public static int PutStack(GameContent content, ItemStack stack, Inventory contents, MachineType machine, BuildPort port)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            // Construction sites never take stacks here. They are fed only through deliveries.
            if (contents == null || stack.IsEmpty || (machine != null && machine.IsSite) || !port.TakesIn)
                return 0;
            if (machine == null)
                return contents.Add(stack); // a holder — the chest accepts everything

            int slot = machine.SlotFor(content.Recipes, content.Items, contents, stack.Item);
            // The machine picks the slot. An output slot, a slot outside the inventory, or fuel
            // the machine will not burn refuses the whole stack.
            if (slot < 0 || slot >= contents.SlotCount || machine.IsOutput(slot)
                || (machine.IsFuel(slot) && !machine.TakesFuel(content.Items, stack.Item)))
                return 0;
            // A port of kind Any passes whatever slot the machine chose. Other ports must list
            // fuel or input slots to fill them.
            if (port.Kind != PortKind.Any
                && (port.Slots & (machine.IsFuel(slot) ? PortSlots.Fuel : PortSlots.Inputs)) == 0)
                return 0;

            ItemStack existing = contents.GetSlot(slot);
            // Only an empty slot or one holding a stack this one merges with is filled.
            if (!existing.IsEmpty && !existing.StacksWith(stack))
                return 0;
            // How many fit on top of what the slot holds. With a maximum of 64, a slot holding 60
            // and a stack of 10 takes 4.
            int added = Math.Min(stack.Count, contents.MaxStackOf(stack.Item) - existing.Count);
            if (added <= 0)
                return 0;
            contents.SetSlot(slot, stack.WithCount(existing.Count + added));
            return added;
        }

        /// <summary>
        /// Whether a machine hands out what lies in <paramref name="slot"/>: only its outputs. A plain
        /// holder gives everything, a construction site nothing.
        /// </summary>
        public static bool Gives(MachineType machine, int slot)
        {
            return machine == null || (!machine.IsSite && machine.IsOutput(slot));
        }

        /// <summary>Takes the first stack the machine gives out.</summary>
        public static ItemStack TakeFirst(Inventory contents, MachineType machine)
        {
            return TakeFirst(contents, machine, BuildPort.Any);
        }

        /// <summary>Takes the first stack the machine gives out through <paramref name="port"/>.</summary>
        public static ItemStack TakeFirst(Inventory contents, MachineType machine, BuildPort port)
        {
            int slot = FirstGiven(contents, machine, port);
            if (slot < 0)
                return ItemStack.Empty;
            ItemStack stack = contents.GetSlot(slot);
            // Takes the whole slot, not part of it.
            contents.SetSlot(slot, ItemStack.Empty);
            return stack;
        }

        /// <summary>The slot <see cref="TakeFirst(Inventory, MachineType)"/> would take, without taking it.</summary>
        public static int FirstGiven(Inventory contents, MachineType machine)
        {
            return FirstGiven(contents, machine, BuildPort.Any);
        }

        /// <summary>The first non-empty slot given out through <paramref name="port"/>, or -1.</summary>
        public static int FirstGiven(Inventory contents, MachineType machine, BuildPort port)
        {
            if (contents == null || !port.GivesOut)
                return -1;
            for (int i = 0; i < contents.SlotCount; i++)
            {
                if (!contents.GetSlot(i).IsEmpty && Gives(machine, i))
                    return i;
            }
            return -1;
        }

        /// <summary>Every product the machine holds, into the player's inventory. Returns the total moved.</summary>
        public static int TakeProducts(Inventory contents, MachineType machine, Inventory player)
        {
            if (player == null || contents == null || machine == null || machine.IsSite)
                return 0;
            int moved = 0;
            for (int i = 0; i < contents.SlotCount; i++)
            {
                ItemStack stack = contents.GetSlot(i);
                if (stack.IsEmpty || !Gives(machine, i))
                    continue;
                // Takes only what fitted into the player's inventory. The rest stays in the
                // machine.
                int added = player.Add(stack);
                if (added > 0)
                {
                    contents.RemoveFromSlot(i, added);
                    moved += added;
                }
            }
            return moved;
        }

        /// <summary>Moves the player's non-hotbar stacks into the chest, but only items the chest already holds.</summary>
        public static int StoreAlike(Inventory player, Inventory chest)
        {
            if (player == null || chest == null)
                return 0;
            int moved = 0;
            // Hotbar slots are never stored.
            for (int i = player.HotbarSize; i < player.SlotCount; i++)
            {
                ItemStack stack = player.GetSlot(i);
                // Only items the chest already holds at least one of.
                if (!stack.IsEmpty && chest.CountOf(stack.Item) != 0)
                {
                    int added = chest.Add(stack);
                    if (added > 0)
                    {
                        player.RemoveFromSlot(i, added);
                        moved += added;
                    }
                }
            }
            return moved;
        }

        /// <summary>
        /// The chosen recipe, if it is one a construction site builds.
        /// </summary>
        public static bool TryGetBuild(RecipeCatalog recipes, RecipeId chosen, out Recipe build)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            // A chosen recipe of None never looks anything up.
            if (chosen != RecipeId.None && recipes.TryGet(chosen, out build) && build.IsMadeBy(MakerId.ConstructionSite))
                return true;
            build = null;
            return false;
        }

        /// <summary>What a construction site's stockpile holds toward the recipe — one count per input,
        /// in the recipe's order.</summary>
        public static int[] SiteDelivered(Recipe build, Inventory contents)
        {
            if (build == null) throw new ArgumentNullException(nameof(build));
            if (contents == null) throw new ArgumentNullException(nameof(contents));
            int[] delivered = new int[build.Inputs.Count];
            for (int slot = 0; slot < contents.SlotCount; slot++)
            {
                ItemStack stack = contents.GetSlot(slot);
                int material = MaterialOf(build, stack.Item);
                // An item that matches several inputs is counted toward the first of them only.
                if (!stack.IsEmpty && material >= 0)
                    delivered[material] += stack.Count;
            }
            return delivered;
        }

        /// <summary>How many of an item a construction site's stockpile still asks for; 0 when the item
        /// is not an input of the recipe or enough has been delivered.</summary>
        public static int SiteWants(Recipe build, Inventory contents, ItemId item)
        {
            int material = MaterialOf(build, item);
            // Clamped at 0 because a stockpile may hold more than the recipe asks for.
            return material >= 0 ? Math.Max(0, build.Inputs[material].Count - SiteDelivered(build, contents)[material]) : 0;
        }

        /// <summary>Whether every input of the recipe has been delivered in full.</summary>
        public static bool SiteHasAll(Recipe build, Inventory contents)
        {
            int[] delivered = SiteDelivered(build, contents);
            for (int i = 0; i < delivered.Length; i++)
            {
                if (delivered[i] < build.Inputs[i].Count)
                    return false;
            }
            return true;
        }

        /// <summary>Whether any construction-site recipe asks for the item.</summary>
        public static bool IsSiteMaterial(RecipeCatalog recipes, ItemId item)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            foreach (Recipe recipe in recipes.Recipes)
            {
                if (recipe.IsMadeBy(MakerId.ConstructionSite) && MaterialOf(recipe, item) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Index of the first recipe input whose item or group matches, or -1 when none does.
        /// </summary>
        private static int MaterialOf(Recipe build, ItemId item)
        {
            for (int i = 0; i < build.Inputs.Count; i++)
            {
                if (ItemGroups.Matches(build.Inputs[i].Item, item))
                    return i;
            }
            return -1;
        }

        /// <summary>The state a finished build gets: the site's turn carries over to a well or a shaped block.</summary>
        public static byte BuiltState(BlockCatalog blocks, BlockId block, byte siteState)
        {
            // A well keeps the site's turn with its second value at 0. A block with a build shape
            // gets the turn alone. Every other block gets state 0.
            return block == BlockId.Well ? BlockShapes.WellState((byte)BuildCells.TurnOf(siteState), 0)
                : blocks.BuildShapeOf(block) != null ? (byte)BuildCells.TurnOf(siteState)
                : (byte)0;
        }

        /// <summary>
        /// Finds a water source on one of the six faces of a block.
        /// </summary>
        public static bool TryFindWaterBeside(BlockCatalog blocks, Func<BlockPos, BlockId> getBlock, BlockPos position, out BlockPos source)
        {
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));
            if (getBlock == null) throw new ArgumentNullException(nameof(getBlock));
            foreach (BlockPos side in TankSides)
            {
                source = position + side;
                if (blocks.GivesWater(getBlock(source)))
                    return true;
            }
            source = default;
            return false;
        }

        /// <summary>
        /// The view overload: a multi-cell build only looks for water through its water and intake ports.
        /// </summary>
        public static bool TryFindWaterBeside(IBlockView view, BlockPos position, out BlockPos source)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            // A resolved multi-cell build looks only through its water and intake ports. Water
            // beside any other cell does not count.
            if (BuildCells.TryResolve(view, position, out BlockPos main, out BuildShape shape, out int turn))
            {
                foreach (BuildPort port in shape.Ports(turn))
                {
                    // The port's cell is relative to the build's main cell. The face steps out to
                    // the neighbouring block.
                    source = main + port.Cell + port.Face;
                    if ((port.Kind == PortKind.Water || port.Kind == PortKind.Intake) && view.Blocks.GivesWater(view.GetBlock(source)))
                        return true;
                }
                source = default;
                return false;
            }
            return TryFindWaterBeside(view.Blocks, view.GetBlock, position, out source);
        }

        /// <summary>Whether using a water barrel on the block fills a machine's tank.</summary>
        public static bool FillsTank(BlockCatalog blocks, BlockId target, ItemId held)
        {
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));
            return held == ItemId.WaterBarrel && (blocks.MachineTypeOf(target)?.HasTank ?? false);
        }

        /// <summary>The view overload: resolves the aimed cell to the build's main cell first.</summary>
        public static bool FillsTank(IBlockView view, BlockPos target, ItemId held, out BlockPos machine)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            // The aimed cell may be any part of a build. The tank belongs to the main cell.
            machine = BuildCells.MainOf(view, target);
            return FillsTank(view.Blocks, view.GetBlock(machine), held);
        }

        /// <summary>The tool in hand, if its kind is the one the block answers to; otherwise null.</summary>
        public static ToolType HelpingTool(GameContent content, BlockId block, ItemStack held)
        {
            ToolType tool = content.Items.ToolOf(held.Item);
            // A block that answers to no tool kind never has a helping tool, even a tool whose
            // kind is None.
            if (tool == null || !content.Blocks.TryGet(block, out BlockType type) || type.Tool == ToolKind.None || type.Tool != tool.Kind)
                return null;
            return tool;
        }

        /// <summary>How long it takes to mine the block. Multi-cell builds scale with their cell count
        /// above three cells; a fitting tool speeds it up, never below one tick.</summary>
        /// <returns>Ticks; 0 for blocks that break instantly.</returns>
        public static int MiningTicks(GameContent content, BlockId block, ItemStack held)
        {
            int ticks = content.Blocks.MiningTicksOf(block);
            BuildShape shape = content.Blocks.BuildShapeOf(block);
            if (shape != null)
                ticks = ticks * Math.Max(shape.CellCount, 3) / 3;
            ToolType tool = HelpingTool(content, block, held);
            // Divides by the tool's speed percentage, rounding up: 10 ticks at 300 percent gives
            // (1000 + 299) / 300 = 4 rather than 3. A 100 percent tool leaves the time unchanged,
            // and 0 ticks stays 0, so instant blocks stay instant.
            return tool == null || ticks == 0 ? ticks : Math.Max(1, (ticks * 100 + tool.SpeedPercent - 1) / tool.SpeedPercent);
        }

        /// <summary>
        /// Felling a standing trunk: the mining time of one wood block for every trunk block standing.
        /// </summary>
        public static int FellingTicks(GameContent content, ItemStack held, int standingTrunk)
        {
            // A standing trunk of 0 or fewer blocks still costs one wood block's time.
            return MiningTicks(content, BlockId.Wood, held) * Math.Max(1, standingTrunk);
        }

        /// <summary>
        /// Whether breaking the block drops it: blocks with a harvest tier need a fitting tool of at least that tier.
        /// </summary>
        public static bool Drops(GameContent content, BlockId block, ItemStack held)
        {
            // Blocks missing from the catalogue, and blocks with harvest tier 0, always drop.
            if (!content.Blocks.TryGet(block, out BlockType type) || type.HarvestTier == 0)
                return true;
            ToolType tool = HelpingTool(content, block, held);
            return tool != null && tool.Tier >= type.HarvestTier;
        }

        /// <summary>The lowest-tier tool item that harvests the block, or <see cref="ItemId.None"/> when the
        /// block needs none.</summary>
        public static ItemId HarvestingTool(GameContent content, BlockId block)
        {
            if (!content.Blocks.TryGet(block, out BlockType type) || type.HarvestTier == 0 || type.Tool == ToolKind.None)
                return ItemId.None;

            ItemId best = ItemId.None;
            int bestTier = int.MaxValue;
            foreach (ItemType candidate in content.Items.Types)
            {
                ToolType tool = candidate.Tool;
                // A strict less-than keeps the first item in catalogue order when two tools share
                // the lowest fitting tier.
                if (tool != null && tool.Kind == type.Tool && tool.Tier >= type.HarvestTier && tool.Tier < bestTier)
                {
                    best = candidate.Id;
                    bestTier = tool.Tier;
                }
            }
            return best;
        }

        /// <summary>One point of wear on a tool; a tool worn to its durability breaks.</summary>
        public static ItemStack WornOnce(ItemCatalog items, ItemStack stack)
        {
            ToolType tool = items.ToolOf(stack.Item);
            // Stacks that are not tools come back unchanged.
            if (tool == null || stack.IsEmpty)
                return stack;
            int wear = stack.Wear + 1;
            // With durability 100, wear 98 goes to 99 and the tool is kept. Wear 99 reaches 100
            // and the whole stack becomes empty.
            return wear < tool.Durability
                ? new ItemStack(stack.Item, stack.Count, wear)
                : ItemStack.Empty;
        }

        /// <summary>Whether the offset is one of the six face offsets.</summary>
        public static bool IsFaceOffset(BlockPos offset) => offset.ManhattanLength == 1;

        /// <summary>
        /// Where a placement lands: a block that is taken when aimed at is replaced in place, standing on
        /// the block below it; otherwise the block goes on the aimed face.
        /// </summary>
        public static BlockPos PlacementCell(IBlockView view, BlockPos target, BlockPos face, out BlockId against, out BlockPos againstFace)
        {
            if (view == null) throw new ArgumentNullException(nameof(view));
            BlockId aimed = view.GetBlock(target);
            // A replaced block stands on whatever is below it, so support is judged as the top
            // face of that block.
            if (IsTakenWhenAimedAt(view.Blocks, aimed))
            {
                against = view.GetBlock(target + BlockPos.Down);
                againstFace = BlockPos.Up;
                return target;
            }
            against = aimed;
            againstFace = face;
            return target + face;
        }

        /// <summary>
        /// The state a placed block gets from the face it is placed against and the player's yaw, or
        /// false when the block cannot be placed there.
        /// </summary>
        public static bool TryPlacedState(BlockCatalog blocks, BlockId block, BlockId target, BlockPos face, float yawDegrees, out byte state)
        {
            state = 0;
            // Wells, water and construction sites get fixed or yaw-only states before the axis and
            // shape rules below.
            if (block == BlockId.Well)
            {
                state = NewWellState;
                return true;
            }
            if (block == BlockId.Water)
            {
                // Placed water starts at level 1, not falling.
                state = BlockShapes.WaterState(1, falling: false);
                return true;
            }
            if (block == BlockId.ConstructionSite)
            {
                // A site takes the stair's yaw quarter as its turn, which a finished build later
                // inherits.
                byte quarter = BlockShapes.StairStateFor(yawDegrees);
                state = quarter;
                return true;
            }
            // Blocks that lie along an axis take the girder state whatever their shape.
            if (blocks.LiesAlongAxis(block))
            {
                state = BlockShapes.GirderStateFor(face, yawDegrees);
                return true;
            }
            switch (blocks.ShapeOf(block))
            {
                case BlockShape.Stairs:
                    state = BlockShapes.StairStateFor(yawDegrees);
                    return true;
                case BlockShape.Torch:
                    byte? torchState = BlockShapes.TorchStateFor(face);
                    // A torch needs a face it can stand against and an opaque block behind it.
                    if (!torchState.HasValue || !blocks.IsOpaque(target))
                        return false; // standing against nothing solid: no block
                    state = torchState.Value;
                    return true;
                case BlockShape.Shaft:
                    state = BlockShapes.ShaftStateFor(face);
                    return true;
                case BlockShape.Sapling:
                    // A sapling roots only on top of dirt.
                    return face == BlockPos.Up && target == BlockId.Dirt;
                case BlockShape.Tap:
                    state = TapStateFor(face, yawDegrees);
                    return true;
                default:
                    return true;
            }
        }

        /// <summary>A tap's state from what it is pressed against: the spigot follows the aimed
        /// face, and a floor mount turns by yaw like the stair.</summary>
        public static byte TapStateFor(BlockPos face, float yawDegrees)
        {
            // Pressing against a downward face gives facing 4. This value is used nowhere else
            // here.
            if (face == BlockPos.Down)
                return BlockShapes.TapState(4, opened: false);
            if (face == BlockPos.Up)
                return BlockShapes.TapState(BlockShapes.StairStateFor(yawDegrees), opened: false);
            // The four side faces map to indices 0 to 3 in the order of TapFacings. Any other face
            // falls back to 0.
            for (int axis = 0; axis < 4; axis++)
            {
                if (BlockShapes.TapFacings[axis] == face)
                    return BlockShapes.TapState(axis, opened: false);
            }
            return BlockShapes.TapState(0, opened: false);
        }

        /// <summary>Every cell a build's body fills — parts and open cells — as world coordinates.
        /// Empty for a simple block.</summary>
        public static void OutlineOf(BlockCatalog blocks, BlockPos position, BlockId block, byte state, List<BlockPos> cells)
        {
            cells.Clear();
            BuildShape shape = blocks.BuildShapeOf(block);
            if (shape == null)
                return;
            int turn = BuildCells.TurnOf(state);
            foreach (BlockPos part in shape.Parts(turn))
                cells.Add(position + part);
            foreach (BlockPos open in shape.Open(turn))
                cells.Add(position + open);
        }

        /// <summary>
        /// Every cell of the build's body that is in the way: outside the height band, held by something
        /// that is neither air, replaceable, nor water in an open cell, or kept open.
        /// </summary>
        public static void CellsInTheWay(IBlockView view, BlockPos position, BlockId block, byte state, List<BlockPos> blocked)
        {
            // Fills the caller's list with the whole outline, which the loop then narrows to the
            // blocking cells.
            OutlineOf(view.Blocks, position, block, state, blocked);
            BuildShape shape = view.Blocks.BuildShapeOf(block);
            int turn = BuildCells.TurnOf(state);
            int kept = 0;
            // Compacts the list in place. The write index never passes the read index, so each
            // cell is read before it can be overwritten.
            for (int i = 0; i < blocked.Count; i++)
            {
                BlockPos cell = blocked[i];
                bool inBand = view.Heights.Contains(cell.Y);
                // Cells outside the band read as air but stay blocked through the band check
                // below.
                BlockId held = inBand ? view.GetBlock(cell) : BlockId.Air;
                bool open = shape != null && shape.HasOpen(turn, cell - position);
                bool water = held == BlockId.Water && open;
                bool taken = !open && IsTakenWhenAimedAt(view.Blocks, held);
                // A cell is kept as blocked unless it is inside the height band, not kept open,
                // and holds air, water in an open cell, or a block taken when aimed at outside the
                // open cells.
                if (!(inBand && (held == BlockId.Air || water || taken) && !BuildCells.IsKeptOpen(view, cell)))
                    blocked[kept++] = cell;
            }
            blocked.RemoveRange(kept, blocked.Count - kept);
        }

        /// <summary>The eight cells orbiting a wheel's end against its axis, in the wheel's own plane.</summary>
        public static void WheelCells(BlockPos axle, byte state, List<BlockPos> cells)
        {
            cells.Clear();
            // The ring lies across the axis: its horizontal offsets go along North for an X axis,
            // otherwise along East.
            BlockPos across = BlockShapes.ShaftAxis(state).X != 0 ? BlockPos.North : BlockPos.East;
            // The 3 by 3 square minus its centre, top row first, gives eight cells. The list is
            // cleared first, so it can be reused.
            for (int vertical = 1; vertical >= -1; vertical--)
                for (int along = -1; along <= 1; along++)
                    if (vertical != 0 || along != 0)
                        cells.Add(new BlockPos(axle.X + across.X * along, axle.Y + vertical, axle.Z + across.Z * along));
        }

        /// <summary>
        /// Whether the torch in <paramref name="torchState"/> rests against the block at
        /// <paramref name="supportOffset"/>.
        /// </summary>
        public static bool TorchHoldsOn(byte torchState, BlockPos supportOffset)
        {
            return BlockShapes.TorchWall(torchState) == supportOffset;
        }

        /// <summary>
        /// Rounds torch wear to the nearest whole <see cref="TorchWearStepTicks"/>.
        /// </summary>
        public static int RoundTorchWear(int ticks)
        {
            // Adds half a step before the integer division, so a half step rounds up. With steps
            // of 3000, 4499 gives 3000 and 4500 gives 6000. The half step is added as a long so
            // the sum cannot overflow int. Zero or negative wear gives 0.
            return ticks > 0 ? (int)((ticks + TorchWearStepTicks / 2L) / TorchWearStepTicks * TorchWearStepTicks) : 0;
        }

        /// <summary>The lit torch blocks.</summary>
        public static bool IsBurningTorch(BlockId block) => block == BlockId.Torch || block == BlockId.TarTorch;

        /// <summary>A lit torch's full burn, by the torch it is.</summary>
        public static int BurnTicksOf(BlockId block, GameRules rules)
            => block == BlockId.TarTorch ? rules.TarTorchBurnTicks : rules.TorchBurnTicks;

        /// <summary>
        /// Both lit torch items, plain and tar.
        /// </summary>
        public static bool IsTorchItem(ItemId item) => item == ItemId.Torch || item == ItemId.TarTorch;

        /// <summary>The same by a torch item.</summary>
        public static int BurnTicksOf(ItemId item, GameRules rules)
            => item == ItemId.TarTorch ? rules.TarTorchBurnTicks : rules.TorchBurnTicks;

        // The wear is rounded first; a torch burnt to its full burn becomes a burnt torch.
        public static ItemStack TorchItem(ItemId torch, int burntTicks, GameRules rules, int count = 1)
        {
            int ticks = RoundTorchWear(burntTicks);
            // A torch whose rounded wear reaches its full burn becomes a burnt torch with no wear.
            // With a 60000-tick burn, 58500 rounds to 60000 and gives a burnt torch.
            return ticks < BurnTicksOf(torch, rules) ? new ItemStack(torch, count, ticks) : new ItemStack(ItemId.BurntTorch, count, 0);
        }

        /// <summary>
        /// A plain torch when no torch item is given.
        /// </summary>
        public static ItemStack TorchItem(int burntTicks, GameRules rules, int count = 1) => TorchItem(ItemId.Torch, burntTicks, rules, count);

        /// <summary>
        /// Whether a block may be built against this aimed block: anything that collides, and shafts and pipes.
        /// </summary>
        public static bool IsBuiltAgainst(BlockCatalog blocks, BlockId target)
        {
            if (blocks == null)
                throw new ArgumentNullException(nameof(blocks));
            BlockShape shape = blocks.ShapeOf(target);
            return blocks.Collides(target) || shape == BlockShape.Shaft || shape == BlockShape.Pipe;
        }

        /// <summary>
        /// Whether a placed block may replace the block already occupying its cell. Water may always go
        /// into water; otherwise only a replaceable block is replaced.
        /// </summary>
        public static bool MayPlaceInto(BlockCatalog blocks, BlockId placed, BlockId existing)
        {
            if (blocks == null)
                throw new ArgumentNullException(nameof(blocks));
            // Water into water is allowed before the replaceable check, so placing water never
            // fails on existing water.
            if (placed == BlockId.Water && existing == BlockId.Water)
                return true;
            if (!blocks.IsReplaceable(existing))
                return false;
            // A replaceable block that is not in the catalogue is always replaced. Otherwise the
            // placed block must collide, or the existing block must stop rays.
            return !blocks.TryGet(existing, out _) || blocks.Collides(placed) || blocks.StopsRays(existing);
        }

        /// <summary>
        /// Whether aiming at the block replaces it instead of building on its face.
        /// </summary>
        public static bool IsTakenWhenAimedAt(BlockCatalog blocks, BlockId block)
        {
            return blocks.StopsRays(block) && blocks.IsReplaceable(block);
        }

        /// <summary>Whether the held item relights a burnt torch: tar does, and any coal except the generic coal group.</summary>
        public static bool RelightsTorch(BlockId target, ItemId held)
        {
            // The generic coal group itself does not relight a burnt torch. Items in that group
            // do, and so does tar.
            return target == BlockId.BurntTorch
                && held switch
                {
                    ItemId.AnyCoal => false,
                    ItemId.Tar => true,
                    _ => ItemGroups.Matches(ItemId.AnyCoal, held)
                };
        }

        /// <summary>
        /// Only tar gives a tar torch. Every other item gives a plain torch.
        /// </summary>
        public static BlockId RelitTorchOf(ItemId held) => held == ItemId.Tar ? BlockId.TarTorch : BlockId.Torch;

        /// <summary>
        /// The block a held item places: a water barrel places water, everything else the catalog's block.
        /// </summary>
        public static BlockId PlacedBlockOf(ItemCatalog items, ItemId held)
        {
            if (items == null)
                throw new ArgumentNullException(nameof(items));
            return held == ItemId.WaterBarrel ? BlockId.Water : items.PlacedBlock(held);
        }

        /// <summary>
        /// Whether the held item scoops water: only an empty barrel.
        /// </summary>
        public static bool Scoops(ItemId held) => held == ItemId.Barrel;

        /// <summary>
        /// Points sampled across a face: a ray aimed only at corners may graze past the block.
        /// </summary>
        private static readonly float[] SightSamples = { 0.5f, 0.1f, 0.9f };

        /// <summary>
        /// Keeps the sample points off the exact face plane.
        /// </summary>
        private const float SightInset = 0.001f;

        /// <summary>Whether a ray from the eye reaches the block on one of the faces that look toward
        /// the eye. An eye inside the block sees it.</summary>
        public static bool IsInSight(System.Numerics.Vector3 eye, BlockPos block, IShapeGrid rays)
        {
            if (rays == null)
                throw new ArgumentNullException(nameof(rays));
            // An eye inside the block skips the ray tests.
            if (VoxelMath.WorldToBlock(eye) == block)
                return true;
            for (int axis = 0; axis < 3; axis++)
            {
                float v = Component(eye, axis);
                // When the eye lies within the block's span on this axis, neither face on this
                // axis looks toward it. A coordinate exactly on the boundary counts as within.
                if (v >= block[axis] && v <= block[axis] + 1f)
                    continue; // the eye isn't outside along this axis
                // Pins the point just inside the face nearest the eye, so the ray ends inside the
                // block rather than on its boundary.
                float pinned = v < block[axis] ? block[axis] + SightInset : block[axis] + 1 - SightInset;
                int a1 = (axis + 1) % 3, a2 = (axis + 2) % 3;
                foreach (float u in SightSamples)
                    foreach (float w in SightSamples)
                    {
                        // Samples a 3 by 3 grid on the face, centre first. That is up to 9 rays
                        // per face and 27 for three faces.
                        var point = WithComponent(WithComponent(WithComponent(default, axis, pinned), a1, block[a1] + u), a2, block[a2] + w);
                        if (Reaches(eye, point, block, rays))
                            return true;
                    }
            }
            return false;
        }

        private static bool Reaches(System.Numerics.Vector3 eye, System.Numerics.Vector3 point, BlockPos block, IShapeGrid rays)
        {
            var d = point - eye;
            // The ray runs exactly to the sample point. A hit counts only when it is on this
            // block. A ray that hits nothing counts only if the block occupies the grid with
            // collision boxes.
            return VoxelRaycast.Raycast(eye, d, d.Length(), rays, out VoxelRaycastHit hit)
                ? hit.Block == block
                : rays.Occupies(block) && rays.BoxesOf(block) != null;
        }

        private static float Component(System.Numerics.Vector3 vector, int axis) => axis switch { 0 => vector.X, 1 => vector.Y, _ => vector.Z };

        private static System.Numerics.Vector3 WithComponent(System.Numerics.Vector3 vector, int axis, float value)
        {
            if (axis == 0) vector.X = value; else if (axis == 1) vector.Y = value; else vector.Z = value;
            return vector;
        }

        /// <summary>Whether the block's box lies within <paramref name="reach"/> of the eye.</summary>
        public static bool IsWithinReach(System.Numerics.Vector3 eye, BlockPos block, float reach)
        {
            Aabb box = Aabb.OfBlock(block);
            // Clamping the eye to the box gives the box's nearest point, so an eye inside the
            // block is at distance 0. Comparing squared distances avoids a square root.
            System.Numerics.Vector3 closest = System.Numerics.Vector3.Clamp(eye, box.Min, box.Max);
            return System.Numerics.Vector3.DistanceSquared(eye, closest) <= reach * reach;
        }

        /// <summary>
        /// Whether a block is within the server's reach: the rules' reach plus its tolerance.
        /// </summary>
        public static bool IsWithinServerReach(System.Numerics.Vector3 eye, BlockPos block, GameRules rules)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            // The server allows the rules' reach plus the tolerance.
            return IsWithinReach(eye, block, rules.Reach + rules.ReachTolerance);
        }

        /// <summary>
        /// Whether a block in the cell would overlap the player's bounds by more than the tolerance.
        /// </summary>
        public static bool BlockOverlapsPlayer(BlockPos cell, System.Numerics.Vector3 feet, PlayerMovementSettings settings)
            => PlayerMovement.GetBounds(feet, settings).Intersects(Aabb.OfBlock(cell), OverlapTolerance);

        /// <summary>
        /// Whether the block may be broken: breakable blocks always, any known block with the
        /// ability to break anything.
        /// </summary>
        public static bool MayBreak(BlockCatalog blocks, ModeAbilities abilities, BlockId block)
        {
            // The break-anything ability still needs the block to be in the catalogue.
            return blocks.IsBreakable(block) || (abilities.BreaksAnyBlock && blocks.TryGet(block, out _));
        }

        /// <summary>
        /// Whether the player steps a spring: only with the ability, and not on a fine spring.
        /// </summary>
        public static bool StepsSpring(BlockId block, byte state, ModeAbilities abilities)
            => block == BlockId.Spring && abilities.StepsSprings && !BlockShapes.IsFineSpring(state);

        /// <summary>Whether using the block acts on it: a tap, or a spring the player may step.</summary>
        public static bool UsesBlock(BlockId block, byte state, ModeAbilities abilities)
            => block == BlockId.Tap || StepsSpring(block, state, abilities);

        /// <summary>A spring's output in liters per second for the given water step.</summary>
        public static int SpringLitersPerSecond(byte state, int waterStepTicks)
            => BlockShapes.SpringThousandths(state) * 1000 / 1000
               * 50 / Math.Max(1, waterStepTicks);
    }
}
