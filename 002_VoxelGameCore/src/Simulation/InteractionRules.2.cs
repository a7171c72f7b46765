using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>Pure, testable predicates and calculations for player block interaction.</summary>
    public static class InteractionRules
    {
        /// <summary>
        /// Tolerance passed to Intersects when testing the player's collider against a cell.
        /// </summary>
        private const float OverlapTolerance = 0.01f;

        /// <summary>The step a torch's burnt time is rounded to.</summary>
        public const int TorchWearStepTicks = 3000;

        /// <summary>
        /// How far a sight line's ends inset from flush with a block's face, so a touching grazing ray
        /// still registers inside the block rather than as a miss.
        /// </summary>
        private const float SightInset = 0.001f;

        /// <summary>Whether a block cell is close enough to a player's eyes to interact with.</summary>
        public static bool IsWithinReach(Vector3 eye, BlockPos block, float reach)
        {
            Aabb cell = Aabb.OfBlock(block);
            // Distance is measured to the nearest point of the cell, not its centre. An eye inside
            // the cell is at distance zero.
            Vector3 nearest = Vector3.Clamp(eye, cell.Min, cell.Max);
            return Vector3.DistanceSquared(eye, nearest) <= reach * reach;
        }

        /// <summary>Whether a block cell's interior overlaps the player's collider at a feet position.</summary>
        public static bool BlockOverlapsPlayer(BlockPos cell, Vector3 feet, PlayerMovementSettings settings)
        {
            return PlayerMovement.GetBounds(feet, settings).Intersects(Aabb.OfBlock(cell), OverlapTolerance);
        }

        /// <summary>What a block breaks under: its claimed tool, else whatever the ability breaks.</summary>
        public static bool MayBreak(BlockCatalog blocks, ModeAbilities abilities, BlockId block)
        {
            // A non-breakable block falls to the ability only when the catalogue knows it, so
            // unknown ids never break.
            return blocks.IsBreakable(block) || (abilities.BreaksAnyBlock && blocks.TryGet(block, out _));
        }

        /// <summary>The held stack's high tool when it is the block's claimed tool, else none.</summary>
        public static ToolType HelpingTool(GameContent content, BlockId block, ItemStack held)
        {
            ToolType tool = content.Items.ToolOf(held.Item);
            // A block claiming no tool never has a helping tool, even for a tool whose kind is
            // None.
            return tool != null && content.Blocks.TryGet(block, out BlockType type)
                && type.Tool != ToolKind.None && type.Tool == tool.Kind
                ? tool : null;
        }

        /// <summary>Ticks to break a block with the held stack: slower for wrong tools, faster for the claimed tool.</summary>
        public static int MiningTicks(GameContent content, BlockId block, ItemStack held)
        {
            int wrong = content.Blocks.MiningTicksOf(block);
            ToolType used = HelpingTool(content, block, held);
            // Ceiling of wrong * 100 / SpeedPercent, at least 1. For example, 30 ticks at 400
            // percent gives (3000 + 399) / 400 = 8 rather than 7.5. A block with zero mining ticks
            // stays instant, whatever is held.
            return used == null || wrong == 0 ? wrong
                : Math.Max(1, (wrong * 100 + used.SpeedPercent - 1) / used.SpeedPercent);
        }

        /// <summary>Ticks to fell a standing tree by one blow: one trunk's mining time, times the trunk.</summary>
        public static int FellingTicks(GameContent content, ItemStack held, int standingTrunk)
        {
            // A trunk of zero or fewer counts as one. A 5-block trunk at 8 ticks each takes 40.
            return MiningTicks(content, BlockId.Wood, held) * Math.Max(1, standingTrunk);
        }

        /// <summary>Whether breaking a block with the held stack yields its drops: the hand's tier, else the tool's.</summary>
        public static bool Drops(GameContent content, BlockId block, ItemStack held)
        {
            // Unknown blocks and blocks with no harvest tier always drop, with any held stack.
            if (!content.Blocks.TryGet(block, out BlockType type) || type.HarvestTier == 0) return true;
            ToolType tool = HelpingTool(content, block, held);
            return tool != null && tool.Tier >= type.HarvestTier;
        }

        /// <summary>The lowest-tier tool whose kind matches and whose tier reaches the block's harvest tier, in the item list's order.</summary>
        public static ItemId HarvestingTool(GameContent content, BlockId block)
        {
            if (!content.Blocks.TryGet(block, out BlockType type) || type.HarvestTier == 0 || type.Tool == ToolKind.None)
                return ItemId.None;
            ItemId best = ItemId.None;
            int bestTier = int.MaxValue;
            foreach (ItemType item in content.Items.Types)
            {
                ToolType tool = item.Tool;
                // The strict comparison keeps the first item in list order among equal tiers. None
                // is returned when no tool qualifies.
                if (tool != null && tool.Kind == type.Tool && tool.Tier >= type.HarvestTier && tool.Tier < bestTier)
                {
                    best = item.Id;
                    bestTier = tool.Tier;
                }
            }
            return best;
        }

        /// <summary>The stack worn by one block: a tool breaking at its durability, anything else untouched.</summary>
        public static ItemStack WornOnce(ItemCatalog items, ItemStack stack)
        {
            ToolType tool = items.ToolOf(stack.Item);
            // Non-tools and empty stacks are never worn.
            if (tool == null || stack.IsEmpty) return stack;
            int worn = stack.Wear + 1;
            // The tool breaks when its wear reaches its durability. With durability 3 it survives
            // two uses and is empty after the third. Count is kept.
            return worn < tool.Durability ? new ItemStack(stack.Item, stack.Count, worn) : ItemStack.Empty;
        }

        /// <summary>Moves a stack between two inventories, where machines keep each slot to its business; the open container's face permits furnace and requested build moves.</summary>
        public static bool TryMove(GameContent content, MoveItemCommand move, Inventory player, Inventory open, BlockId openBlock, RecipeId openChosen = RecipeId.None)
        {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (move == null) throw new ArgumentNullException(nameof(move));
            // Any side but the player's means the open container.
            Inventory from = move.FromSide == ContainerSide.Player ? player : open;
            Inventory to = move.ToSide == ContainerSide.Player ? player : open;
            // With no container open, any move touching the open side fails.
            if (from == null || to == null) return false;
            MachineType openMachine = open == null ? null : content.Blocks.MachineTypeOf(openBlock);
            // A construction site skips the machine slot rules and takes only deliveries toward
            // the chosen build.
            if (openMachine?.IsSite == true) return TryDeliver(content, move, player, open, openChosen);
            return MayMove(content.Items, openMachine, move.FromSide, move.FromSlot, move.ToSide, move.ToSlot, from, to)
                && from.MoveStackTo(to, move.FromSlot, move.ToSlot, move.Count);
        }

        /// <summary>Puts a stack from the player's inventory into its chosen build's frame, at most the recipe's count short of completion.</summary>
        private static bool TryDeliver(GameContent content, MoveItemCommand move, Inventory player, Inventory site, RecipeId chosen)
        {
            // Slot bounds are checked here because MayMove is skipped for sites.
            if (move.FromSide != ContainerSide.Player || move.ToSide != ContainerSide.Open
                || move.FromSlot < 0 || move.FromSlot >= player.SlotCount
                || move.ToSlot < 0 || move.ToSlot >= site.SlotCount
                || !TryGetBuild(content.Recipes, chosen, out Recipe build)) return false;
            ItemStack held = player.GetSlot(move.FromSlot);
            ItemStack laid = site.GetSlot(move.ToSlot);
            // Only unworn stacks count as material. A slot takes only the same item it already
            // holds.
            if (held.IsEmpty || held.Wear != 0 || (!laid.IsEmpty && laid.Item != held.Item)) return false;
            // Capped by the request, the held count and what the build still lacks. Wanting 10
            // with 6 laid, holding 8 and asking 20 delivers 4.
            int deliverable = Math.Min(Math.Min(move.Count, held.Count), SiteWants(build, site, held.Item));
            return deliverable > 0 && player.MoveStackTo(site, move.FromSlot, move.ToSlot, deliverable);
        }

        /// <summary>The catalogue's build file for a chosen one at a frame, when it is one.</summary>
        public static bool TryGetBuild(RecipeCatalog recipes, RecipeId chosen, out Recipe build)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            // RecipeId.None never resolves. Only recipes made by a construction site count.
            if (chosen != RecipeId.None && recipes.TryGet(chosen, out build) && build.IsMadeBy(MakerId.ConstructionSite))
                return true;
            build = null;
            return false;
        }

        /// <summary>What a frame's slots hold, counted by material: one level per input, each exact stacks mixed without care.</summary>
        public static int[] SiteDelivered(Recipe build, Inventory contents)
        {
            if (build == null) throw new ArgumentNullException(nameof(build));
            if (contents == null) throw new ArgumentNullException(nameof(contents));
            int[] delivered = new int[build.Inputs.Count];
            for (int slot = 0; slot < contents.SlotCount; slot++)
            {
                ItemStack stack = contents.GetSlot(slot);
                int material = MaterialOf(build, stack.Item);
                // An input takes stacks from every slot, whatever their split. An item matching
                // several inputs is credited only to the first.
                if (!stack.IsEmpty && material >= 0) delivered[material] += stack.Count;
            }
            return delivered;
        }

        /// <summary>What still lacks at the frame of an item's material when it is one: nothing for anything else.</summary>
        public static int SiteWants(Recipe build, Inventory contents, ItemId item)
        {
            int material = MaterialOf(build, item);
            // Never negative, even when a material is over-delivered.
            return material < 0 ? 0 : Math.Max(0, build.Inputs[material].Count - SiteDelivered(build, contents)[material]);
        }

        /// <summary>Whether a frame holds everything its build needs.</summary>
        public static bool SiteHasAll(Recipe build, Inventory contents)
        {
            int[] delivered = SiteDelivered(build, contents);
            for (int i = 0; i < delivered.Length; i++)
                if (delivered[i] < build.Inputs[i].Count) return false;
            return true;
        }

        /// <summary>Whether the item is any build's material: what a holder shows on a frame's face.</summary>
        public static bool IsSiteMaterial(RecipeCatalog recipes, ItemId item)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            foreach (Recipe recipe in recipes.Recipes)
                if (recipe.IsMadeBy(MakerId.ConstructionSite) && MaterialOf(recipe, item) >= 0) return true;
            return false;
        }

        /// <summary>Which input an item's stack delivers, by group match; -1 when it feeds none.</summary>
        private static int MaterialOf(Recipe build, ItemId item)
        {
            for (int i = 0; i < build.Inputs.Count; i++)
                if (ItemGroups.Matches(build.Inputs[i].Item, item)) return i;
            return -1;
        }

        /// <summary>State of a trench-site block once built: only the wheel has one, quarter turns, then axis.</summary>
        public static byte BuiltState(BlockId block, byte siteState)
        {
            // Same parity mapping as WheelStateFor. A site is placed with a stair state from yaw,
            // so a wheel built on a site gets the state it would have if placed directly. Keep the
            // two in step.
            return block == BlockId.WaterWheel ? (byte)(siteState % 2 == 0 ? 2 : 0) : (byte)0;
        }

        /// <summary>The six cells beside a position, for a pieced block's water search.</summary>
        private static readonly BlockPos[] TankSides = { BlockPos.Up, BlockPos.Down, BlockPos.North, BlockPos.South, BlockPos.East, BlockPos.West };

        /// <summary>Any water beside the position, with its block at hand: the only thing filling a tank.</summary>
        public static bool TryFindWaterBeside(BlockCatalog blocks, Func<BlockPos, BlockId> getBlock, BlockPos position, out BlockPos source)
        {
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));
            if (getBlock == null) throw new ArgumentNullException(nameof(getBlock));
            // Sides are tried in this order; the first water found is reported.
            foreach (BlockPos side in TankSides)
            {
                source = position + side;
                if (blocks.GivesWater(getBlock(source))) return true;
            }
            // On failure the source is default and means nothing.
            source = default;
            return false;
        }

        /// <summary>Whether the held stack fills the targeted block's tank: a water barrel against a pieced block.</summary>
        public static bool FillsTank(BlockCatalog blocks, BlockId target, ItemId held)
        {
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));
            // A block with no machine never has a tank.
            return held == ItemId.WaterBarrel && (blocks.MachineTypeOf(target)?.HasTank ?? false);
        }

        private static bool MayMove(ItemCatalog items, MachineType openMachine, ContainerSide fromSide, int fromSlot, ContainerSide toSide, int toSlot, Inventory from, Inventory to)
        {
            // Without a machine, every slot takes anything.
            if (openMachine == null) return true;
            // Nothing is ever put into an output slot.
            if (toSide == ContainerSide.Open && openMachine.IsOutput(toSlot)) return false;
            bool leavesOpen = fromSide == ContainerSide.Open && (openMachine.IsOutput(fromSlot) || openMachine.IsFuel(fromSlot));
            bool entersOpen = toSide == ContainerSide.Open && openMachine.IsFuel(toSlot);
            if (!leavesOpen && !entersOpen) return true;
            // Slot bounds are checked here because the two slots are read next.
            if (items == null || from == null || to == null || fromSlot < 0 || fromSlot >= from.SlotCount
                || toSlot < 0 || toSlot >= to.SlotCount) return false;
            ItemStack moving = from.GetSlot(fromSlot);
            ItemStack destination = to.GetSlot(toSlot);
            if (entersOpen && !openMachine.TakesFuel(items, moving.Item)) return false;
            // An empty or stacking destination takes the stack as is. A pure move into a fuel slot
            // was already checked above, so it passes.
            if (destination.IsEmpty || destination.StacksWith(moving) || !leavesOpen) return true;
            // Leaving the open container with an occupied, non-stacking destination is a swap, and
            // the displaced item lands in the slot just left. That is allowed only out of a fuel
            // slot, and only when the displaced item is fuel, so an output slot never receives
            // anything.
            return openMachine.IsFuel(fromSlot) && openMachine.TakesFuel(items, destination.Item);
        }

        /// <summary>Whether a face offset is one of the six unit axes the protocol allows.</summary>
        public static bool IsFaceOffset(BlockPos offset)
        {
            // Length 1 admits exactly one unit step on one axis, never zero or a diagonal.
            return offset.ManhattanLength == 1;
        }

        /// <summary>Whether the set block can rest in its target, and the state it is placed in.</summary>
        public static bool TryPlacedState(BlockCatalog blocks, BlockId block, BlockId target, BlockPos face, float yawDegrees, out byte state)
        {
            state = 0;
            if (block == BlockId.Water) { state = BlockShapes.WaterState(1, false); return true; }
            // A site takes a stair state from yaw; BuiltState later reads its parity.
            if (block == BlockId.ConstructionSite) { state = BlockShapes.StairStateFor(yawDegrees); return true; }
            switch (blocks.ShapeOf(block))
            {
                case BlockShape.Stairs: state = BlockShapes.StairStateFor(yawDegrees); return true;
                case BlockShape.Torch:
                    byte? wall = BlockShapes.TorchStateFor(face);
                    // A torch needs a wall state for the face and an opaque block behind it.
                    if (wall == null || !blocks.IsOpaque(target)) return false;
                    state = wall.Value; return true;
                case BlockShape.Shaft:
                    state = block == BlockId.WaterWheel ? WheelStateFor(yawDegrees) : BlockShapes.ShaftStateFor(face);
                    return true;
                // A sapling goes only on top of dirt.
                case BlockShape.Sapling: return face == BlockPos.Up && target == BlockId.Dirt;
                case BlockShape.Tap: state = TapStateFor(face, yawDegrees); return true;
                // Other shapes are placed in state 0.
                default: return true;
            }
        }

        /// <summary>A tap's state by the face it is set against: its own axis on a wall, its stair pose on the floor.</summary>
        public static byte TapStateFor(BlockPos face, float yawDegrees)
        {
            if (face == BlockPos.Down) return BlockShapes.TapState(4, false);
            if (face == BlockPos.Up) return BlockShapes.TapState(BlockShapes.StairStateFor(yawDegrees), false);
            for (int i = 0; i < 4; i++)
                if (BlockShapes.TapFacings[i] == face) return BlockShapes.TapState(i, false);
            // A face matching none of the tap facings falls back to facing 0.
            return BlockShapes.TapState(0, false);
        }

        /// <summary>Four quarter-turned poses of the wheel by the facing, then its up-axis twin: parity is the axis.</summary>
        public static byte WheelStateFor(float yawDegrees)
            => (byte)(BlockShapes.StairStateFor(yawDegrees) % 2 == 0 ? 2 : 0);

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

        /// <summary>Whether a wheel's ring is all air or water against its axis, its blades turning freely.</summary>
        public static bool WheelIsFree(IBlockView view, BlockPos axle, byte state)
        {
            List<BlockPos> cells = new List<BlockPos>(8);
            WheelCells(axle, state, cells);
            foreach (BlockPos cell in cells)
            {
                BlockId block = view.GetBlock(cell);
                // A ring cell outside the view's heights counts as blocked, as does any block but
                // air or water.
                if (view.Heights.Contains(cell.Y) && (block == BlockId.Air || block == BlockId.Water)) continue;
                return false;
            }
            return true;
        }

        /// <summary>Whether any wheel's blades pass through the cell, turning any shaft there with it.</summary>
        public static bool IsInAWheel(IBlockView view, BlockPos cell)
        {
            for (int vertical = -1; vertical <= 1; vertical++)
                for (int along = -1; along <= 1; along++)
                    for (int across = -1; across <= 1; across++)
                    {
                        if (across == 0 && vertical == 0 && along == 0) continue;
                        BlockPos position = new BlockPos(cell.X + across, cell.Y + vertical, cell.Z + along);
                        if (view.GetBlock(position) != BlockId.WaterWheel) continue;
                        BlockPos axis = BlockShapes.ShaftAxis(view.GetState(position));
                        // A wheel at this offset reaches the cell when the offset has no part
                        // along its axis, so the cell lies in its plane. Only the axis's X and Z
                        // are tested.
                        if (across * axis.X + along * axis.Z == 0) return true;
                    }
            return false;
        }

        /// <summary>Whether a torch's wall recess lies on the given support face, so the wall holds it.</summary>
        public static bool TorchHoldsOn(byte torchState, BlockPos supportOffset)
        {
            return BlockShapes.TorchWall(torchState) == supportOffset;
        }

        /// <summary>Wear rounded to the nearest step; zero for no wear.</summary>
        public static int RoundTorchWear(int ticks)
        {
            // Rounds half up to a multiple of the step. The long keeps the addition from
            // overflowing. With a 3000-tick step, 1499 gives 0, 1500 gives 3000 and 4600 gives
            // 6000. Zero and negative ticks give 0.
            return ticks > 0 ? (int)((ticks + TorchWearStepTicks / 2L) / TorchWearStepTicks * TorchWearStepTicks) : 0;
        }

        /// <summary>Whether the block is any burning torch.</summary>
        public static bool IsBurningTorch(BlockId block)
        {
            return block == BlockId.Torch || block == BlockId.TarTorch;
        }

        /// <summary>How long a torch of one kind burns.</summary>
        public static int BurnTicksOf(BlockId block, GameRules rules)
        {
            return block == BlockId.TarTorch ? rules.TarTorchBurnTicks : rules.TorchBurnTicks;
        }

        /// <summary>Whether the item is any torch at hand to light.</summary>
        public static bool IsTorchItem(ItemId item)
        {
            return item == ItemId.Torch || item == ItemId.TarTorch;
        }

        /// <summary>How long a torch item of one kind burns.</summary>
        public static int BurnTicksOf(ItemId item, GameRules rules)
        {
            return item == ItemId.TarTorch ? rules.TarTorchBurnTicks : rules.TorchBurnTicks;
        }

        /// <summary>The item left when a torch is taken up: the burnt item once spent, else the torch with its wear.</summary>
        public static ItemStack TorchItem(ItemId torch, int burntTicks, GameRules rules, int count = 1)
        {
            int rounded = RoundTorchWear(burntTicks);
            // Wear is rounded before the comparison. A torch within half a step of its burn time
            // comes back burnt, with the count kept and wear 0.
            return rounded < BurnTicksOf(torch, rules) ? new ItemStack(torch, count, rounded) : new ItemStack(ItemId.BurntTorch, count, 0);
        }

        /// <summary>A brand torch's take-up, its wear rounded to the step.</summary>
        public static ItemStack TorchItem(int burntTicks, GameRules rules, int count = 1)
        {
            return TorchItem(ItemId.Torch, burntTicks, rules, count);
        }

        /// <summary>A torch stack whose wear sits off the step rounded to it, so a torch type showing
        /// its wear on the item reports exactly what that item shows; other stacks pass through.</summary>
        public static ItemStack WithTorchWearRounded(ItemStack stack, GameRules rules)
        {
            // Stacks already on the step, including unworn ones, pass unchanged. Others go through
            // TorchItem and may come back burnt.
            return !IsTorchItem(stack.Item) || stack.Wear % TorchWearStepTicks == 0
                ? stack : TorchItem(stack.Item, stack.Wear, rules, stack.Count);
        }

        /// <summary>Whether a placement against this block is allowed: on a built surface, a shaft, or a pipe.</summary>
        public static bool IsBuiltAgainst(BlockCatalog blocks, BlockId target)
        {
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));
            BlockShape shape = blocks.ShapeOf(target);
            return blocks.Collides(target) || shape == BlockShape.Shaft || shape == BlockShape.Pipe;
        }

        /// <summary>Whether a placed block is allowed into its target cell's existing block.</summary>
        public static bool MayPlaceInto(BlockCatalog blocks, BlockId placed, BlockId existing)
        {
            if (blocks == null) throw new ArgumentNullException(nameof(blocks));
            if (placed == BlockId.Water && existing == BlockId.Water) return true;
            // Apart from water into water, the existing block must be replaceable. A block known
            // to the catalogue may only be replaced by a colliding block.
            return blocks.IsReplaceable(existing)
                && (!blocks.TryGet(existing, out _) || blocks.Collides(placed));
        }

        /// <summary>Whether a held material is one the burnt torch is relit by: tar or any coal.</summary>
        public static bool RelightsTorch(BlockId target, ItemId held)
        {
            // The group id itself never relights. Only tar, or a concrete item of the coal group,
            // does.
            if (target != BlockId.BurntTorch || held == ItemId.AnyCoal) return false;
            return held == ItemId.Tar || ItemGroups.Matches(ItemId.AnyCoal, held);
        }

        /// <summary>The torch a held material relights, its burn set on use as a brand torch gets.</summary>
        public static BlockId RelitTorchOf(ItemId held)
        {
            // Expects RelightsTorch to have passed. Any item but tar gives a plain torch.
            return held == ItemId.Tar ? BlockId.TarTorch : BlockId.Torch;
        }

        /// <summary>The block a placeable item sets in the world: a water barrel places water itself.</summary>
        public static BlockId PlacedBlockOf(ItemCatalog items, ItemId held)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            // The water barrel places water, whatever the catalogue says.
            return held == ItemId.WaterBarrel ? BlockId.Water : items.PlacedBlock(held);
        }

        /// <summary>Whether an item scoops water when used on it: the wooden barrel does.</summary>
        public static bool Scoops(ItemId held)
        {
            return held == ItemId.Barrel;
        }

        /// <summary>Offsets within a face, along each of its two axes, at which sight lines are aimed.</summary>
        private static readonly float[] SightSamples = { 0.5f, 0.1f, 0.9f };

        /// <summary>Whether a ray from the eye reaches the block's cell through any of its faces turned toward the eye.</summary>
        public static bool IsInSight(Vector3 eye, BlockPos block, IShapeGrid rays)
        {
            if (rays == null) throw new ArgumentNullException(nameof(rays));
            // An eye inside the cell always sees it.
            if (VoxelMath.WorldToBlock(eye) == block) return true;
            for (int axis = 0; axis < 3; axis++)
            {
                float viewed = Component(eye, axis), edge = block[axis];
                // When the eye lies within the cell's span on this axis, neither face on the axis
                // is turned toward it. So at most three faces are sampled, with nine rays each.
                if (viewed >= edge && viewed <= edge + 1f) continue;
                // The ray ends just inside the near face, 0.001 past it. For a block at 4 seen
                // from x = 1 the face is 4.001, and seen from x = 7 it is 4.999.
                float face = viewed < edge ? edge + SightInset : edge + 1f - SightInset;
                int other1 = (axis + 1) % 3, other2 = (axis + 2) % 3;
                foreach (float first in SightSamples)
                    foreach (float second in SightSamples)
                    {
                        Vector3 point = WithComponent(WithComponent(WithComponent(Vector3.Zero, axis, face), other1, block[other1] + first), other2, block[other2] + second);
                        // Samples run centre first, so the usual case returns on the first ray.
                        if (Reaches(eye, point, block, rays)) return true;
                    }
            }
            return false;
        }

        /// <summary>Whether a ray from the eye toward the point reaches the cell, its box or, failing that, any of it.</summary>
        private static bool Reaches(Vector3 eye, Vector3 point, BlockPos block, IShapeGrid rays)
        {
            Vector3 delta = point - eye;
            // A hit counts only when it is this block. With no hit over the whole length, the
            // block must occupy the grid and have boxes.
            return VoxelRaycast.Raycast(eye, delta, delta.Length(), rays, out VoxelRaycastHit hit)
                ? hit.Block == block : rays.Occupies(block) && rays.BoxesOf(block) != null;
        }

        /// <summary>One component of a vector, its axis as 0, 1 or 2 for x, y and z.</summary>
        private static float Component(Vector3 vector, int axis)
            => axis == 1 ? vector.Y : axis == 0 ? vector.X : vector.Z;

        /// <summary>The vector with one component set, its axis as 0, 1 or 2 for x, y and z.</summary>
        private static Vector3 WithComponent(Vector3 vector, int axis, float value)
        {
            if (axis == 0) vector.X = value;
            else if (axis == 1) vector.Y = value;
            else vector.Z = value;
            return vector;
        }

        /// <summary>Whether an interaction passes the server's reach validation: block reach plus its tolerance.</summary>
        public static bool IsWithinServerReach(Vector3 eye, BlockPos block, GameRules rules)
        {
            if (rules == null) throw new ArgumentNullException(nameof(rules));
            // The server's bound is looser than plain reach by the tolerance.
            return IsWithinReach(eye, block, rules.Reach + rules.ReachTolerance);
        }
    }
}
