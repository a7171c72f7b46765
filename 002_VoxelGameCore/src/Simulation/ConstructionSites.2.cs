/*
 * Runs construction sites, which are container machines whose type is a site, turning delivered
 * materials into a placed block. Each tick looks up the build recipe for each site's chosen
 * recipe, checks whether the contents cover it and whether the block fits, and lets the site step.
 * Completions are collected in _done and applied only after the loop, so blocks are set and
 * contents cleared outside the enumeration of Machines. Players choose a recipe with Choose and
 * feed the site with TryDeliverHeld. TryGetStatus and TryGetMaterials report progress and cost
 * from the same recipes.
 */
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// Sites that raise a block from the materials delivered to them.
    /// </summary>
    internal sealed class ConstructionSites : WorldSubsystem
    {
        private readonly GameSimulation _simulation;
        /// <summary>
        /// Reused by every Tick and cleared at its start, so it holds only the positions that
        /// finished in the current tick.
        /// </summary>
        private readonly System.Collections.Generic.List<BlockPos> _done =
            new System.Collections.Generic.List<BlockPos>();

        public ConstructionSites(GameSimulation simulation)
        {
            _simulation = simulation;
        }

        private GameWorld World => _simulation.World;
        private RecipeCatalog Recipes => _simulation.Content.Recipes;

        public override void Tick()
        {
            var containers = _simulation.ContainerBlocks;
            _done.Clear();

            foreach (var position in containers.Machines)
            {
                var site = containers.MachineAt(position, out var contents);
                if (!site.Type.IsSite)
                    continue;

                InteractionRules.TryGetBuild(
                    Recipes, site.Chosen, out var build);
                // A site with no resolvable build recipe never counts as having enough.
                bool enough = build != null &&
                    InteractionRules.SiteHasAll(build, contents);
                // Room is only checked once the materials are complete; until then hasRoom stays
                // true and cannot block the step.
                bool hasRoom = !enough || HasRoom(position, build);

                if (site.StepSite(build, enough, hasRoom))
                    _done.Add(position);
            }

            foreach (var position in _done)
                Complete(position);
        }

        public override bool TryGetStatus(
            BlockPos position, out BlockStatus status)
        {
            if (!_simulation.ContainerBlocks.TryGetMachine(
                    position, out var site) || !site.Type.IsSite)
            {
                status = BlockStatus.Nothing;
                return false;
            }

            _simulation.ContainerBlocks.TryGet(position, out var contents);
            int[] delivered;
            // When the chosen recipe has no build, delivered is empty rather than null.
            delivered = InteractionRules.TryGetBuild(
                            Recipes, site.Chosen, out var build)
                      ? InteractionRules.SiteDelivered(build, contents)
                      : System.Array.Empty<int>();

            status = BlockStatus.OfSite(
                site.State, site.Waiting, delivered);
            return true;
        }

        public void Choose(PlayerEntity player, BlockPos position,
            MachineProcess site, RecipeId recipe)
        {
            _simulation.ContainerBlocks.TryGet(position, out var contents);

            // Clearing the choice hands back everything already delivered before the recipe is
            // reset.
            if (recipe == RecipeId.None)
            {
                GiveBack(player, position, contents);
                site.Choose(Recipes, RecipeId.None);
                return;
            }
            // Choosing the current recipe again keeps the delivered contents as they are.
            if (recipe == site.Chosen)
                return;

            // The recipe can only be changed on an empty site. An unknown recipe or leftover
            // contents is refused, and the container announcer is marked.
            if (!InteractionRules.TryGetBuild(Recipes, recipe, out var build) ||
                !IsEmpty(contents))
            {
                player.ContainerAnnouncer.Mark();
                return;
            }
            // A build that doesn't fit here is refused up front.
            if (!HasRoom(position, build))
            {
                _simulation.Events.Add(new ChatMessageEvent(
                    LocalText.Of("chat.site_no_room"), player.Id));
                player.ContainerAnnouncer.Mark();
                return;
            }

            site.Choose(Recipes, recipe);
        }

        public bool TryDeliverHeld(PlayerEntity player, BlockPos position)
        {
            if (!_simulation.ContainerBlocks.TryGetMachine(
                    position, out var site) ||
                !site.Type.IsSite ||
                !InteractionRules.TryGetBuild(Recipes, site.Chosen, out var build))
            {
                return false;
            }

            _simulation.ContainerBlocks.TryGet(position, out var contents);

            // Only the selected, unworn stack, and only what is actually
            // wanted.
            var inventory = player.Inventory;
            var held = inventory.SelectedStack;
            // Worn stacks are refused, and at most what the site still wants moves. For example,
            // holding 10 when 4 are wanted moves 4; holding 2 moves 2.
            int count = held.IsEmpty || held.Wear != 0
                ? 0 : System.Math.Min(held.Count,
                    InteractionRules.SiteWants(build, contents, held.Item));
            if (count <= 0)
                return false;

            int slot = site.Type.SlotFor(
                Recipes, _simulation.Content.Items, contents, held.Item);
            var there = contents.GetSlot(slot);
            // The target slot must be empty or already hold the same item, or nothing moves.
            if (!there.IsEmpty && there.Item != held.Item)
                return false;

            return inventory.MoveStackTo(
                contents, inventory.SelectedSlot, slot, count);
        }

        /// <summary>
        /// What it costs to raise, as whole items. Read off the recipe,
        /// so it cannot disagree with it.
        /// </summary>
        public bool TryGetMaterials(BlockId block,
            System.Collections.Generic.List<ItemStack> materials)
        {
            materials.Clear();
            // Only the first construction-site recipe whose output places this block is read.
            foreach (var recipe in Recipes.Recipes)
            {
                if (!recipe.IsMadeBy(MakerId.ConstructionSite))
                    continue;
                if (_simulation.Content.Items.PlacedBlock(recipe.Output.Item)
                        != block)
                {
                    continue;
                }

                foreach (var input in recipe.Inputs)
                {
                    // A group input is listed as its first member.
                    var item = ItemGroups.IsGroup(input.Item)
                        ? ItemGroups.MembersOf(input.Item)[0] : input.Item;
                    // Bricks are listed at half the recipe count with integer division. An input
                    // of 6 bricks lists 3, and an input of 1 brick lists 0 and is skipped.
                    int count = item == ItemId.Brick
                        ? input.Count / 2
                        : input.Count;
                    if (count > 0)
                        materials.Add(new ItemStack(item, count, 0));
                }
                return true;
            }
            return false;
        }

        private void Complete(BlockPos position)
        {
            // The site or its recipe may be gone by the time completion runs, and then nothing
            // happens.
            if (!_simulation.ContainerBlocks.TryGetMachine(
                    position, out var site) ||
                !InteractionRules.TryGetBuild(Recipes, site.Chosen, out var build))
            {
                return;
            }

            _simulation.ContainerBlocks.TryGet(position, out var contents);

            var block = _simulation.Content.Items.PlacedBlock(build.Output.Item);

            // The materials are used up before the block is placed.
            contents.Clear();

            // If the block can't be set, the materials are gone.
            var before = World.GetState(position);
            // The built state is derived from the state currently at the position.
            var state = InteractionRules.BuiltState(block, before);
            if (!_simulation.SetBlockByNobody(position, block, state))
                return;

            var rules = _simulation.Rules;
            // A successful build also drops one scaffolding item, popped upward from the block's
            // centre.
            _simulation.SpawnItem(
                new ItemStack(ItemId.Scaffolding, 1, 0),
                CentreOf(position),
                new Vector3(0f, rules.MinedItemPopSpeed, 0f),
                rules.MinedItemPickupDelayTicks, 0);
            // Raised only after the block has been set and the scaffolding spawned.
            _simulation.RaiseBuilt(position, block);
        }

        /// <summary>
        /// Whether raising this recipe's block here is possible at all.
        ///
        /// Only the water wheel refuses by place; everything else fits.
        /// </summary>
        private bool HasRoom(BlockPos position, Recipe build)
        {
            var block = _simulation.Content.Items.PlacedBlock(build.Output.Item);
            // For any other block this returns true without looking at the world.
            if (block != BlockId.WaterWheel)
                return true;

            var state = InteractionRules.BuiltState(
                block, World.GetState(position));
            // The wheel is tested in the orientation it would be built with.
            return InteractionRules.WheelIsFree(World, position, state);
        }

        private void GiveBack(PlayerEntity player, BlockPos position,
            Inventory contents)
        {
            var rules = _simulation.Rules;
            for (int slot = 0; slot < contents.SlotCount; slot++)
            {
                var stack = contents.GetSlot(slot);
                if (stack.IsEmpty)
                    continue;

                // Add returns how many were taken in. Anything left over is spawned at the site;
                // for a stack of 20 with 15 taken, 5 are dropped.
                int into = player.Inventory.Add(stack);
                if (into < stack.Count)
                {
                    _simulation.SpawnItem(stack.WithCount(stack.Count - into),
                        CentreOf(position),
                        new Vector3(0f, rules.MinedItemPopSpeed, 0f),
                        rules.MinedItemPickupDelayTicks, 0);
                }
            }

            // Every slot is emptied, including what was dropped on the ground rather than taken.
            contents.Clear();
        }

        private static bool IsEmpty(Inventory contents)
        {
            // Stops at the first non-empty slot. A container with no slots counts as empty.
            for (int slot = 0; slot < contents.SlotCount; slot++)
            {
                if (!contents.GetSlot(slot).IsEmpty)
                    return false;
            }
            return true;
        }

        private static System.Numerics.Vector3 CentreOf(BlockPos position)
        {
            const float ItemLift = 0.125f;
            // The point is centred in x and z and lowered by ItemLift in y. Block (2,3,4) gives
            // (2.5, 3.375, 4.5).
            return new System.Numerics.Vector3(
                position.X + 0.5f,
                position.Y + 0.5f - ItemLift,
                position.Z + 0.5f);
        }
    }
}
