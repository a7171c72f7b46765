using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// Runs the construction sites: steps each site's build as its materials are
    /// delivered, places the finished block (a multi-cell build whole, with its
    /// parts) when there is room, and keeps track of what stands so that a build
    /// whose cells are broken is taken down.
    /// </summary>
    internal sealed class ConstructionSites : WorldSubsystem
    {
        private readonly GameSimulation _simulation;
        /// <summary>
        /// Sites that finish this tick, gathered while the sites are walked and completed only
        /// afterwards.
        /// </summary>
        private readonly List<BlockPos> _done = new List<BlockPos>();
        private readonly ToldSet<SiteBuild> _builds = new ToldSet<SiteBuild>(true);

        // What is standing, keyed by its main cell, and which main cell each of its
        // cells belongs to.
        // Not recipes: which thing this is comes from what is standing there.
        private readonly Dictionary<BlockPos, Standing> _standing = new Dictionary<BlockPos, Standing>();
        /// <summary>
        /// Every value here is a key of _standing; Register and Unregister change both maps
        /// together, so OnBlockChanged can index _standing directly.
        /// </summary>
        private readonly Dictionary<BlockPos, BlockPos> _cellToMain = new Dictionary<BlockPos, BlockPos>();
        private readonly List<BlockPos> _cells = new List<BlockPos>();

        /// <summary>What one build needs to remember: which block it is, how it is shaped,
        /// and which way it is turned.</summary>
        private readonly struct Standing
        {
            public readonly BlockId Block;
            public readonly BuildShape Shape;
            /// <summary>
            /// The turn is kept so that Unregister and TakeDown walk the same part cells Register
            /// marked, whatever the main cell's state becomes later.
            /// </summary>
            public readonly int Turn;

            public Standing(BlockId block, BuildShape shape, int turn)
            {
                Block = block;
                Shape = shape;
                Turn = turn;
            }
        }

        public ConstructionSites(GameSimulation simulation)
        {
            _simulation = simulation;
        }

        private GameWorld World => _simulation.World;
        private RecipeCatalog Recipes => _simulation.Content.Recipes;

        public override void Tick()
        {
            BlockContainers blocks = _simulation.ContainerBlocks;
            // The list is reused from tick to tick, so it is emptied before the sites are walked.
            _done.Clear();
            foreach (BlockPos position in blocks.Sites)
            {
                MachineProcess site = blocks.MachineAt(position, out Inventory contents);
                InteractionRules.TryGetBuild(Recipes, site.Chosen, out Recipe build);
                // Room is only asked about once everything is delivered. Before that, and with no
                // build chosen, hasRoom is true, so RoomNow never sees a null build.
                bool delivered = build != null && InteractionRules.SiteHasAll(build, contents);
                bool hasRoom = !delivered || RoomNow(position, site, build);
                if (site.StepSite(build, delivered, hasRoom))
                    _done.Add(position);
            }

            // Complete sets blocks in the world, so it runs after the walk over blocks.Sites
            // rather than during it.
            foreach (BlockPos position in _done)
                Complete(position);

            AnnounceBuilds();
        }

        public override void AddJoinSnapshot(List<IGameEvent> destination)
        {
            // A joining player gets the set last told to everyone; with no site building, nothing
            // is sent.
            if (_builds.Told.Count > 0)
                destination.Add(new SitesBuildingEvent(new List<SiteBuild>(_builds.Told).ToArray()));
        }

        /// <summary>
        /// Each site's block type and how far along it is, sent only when either changes, so one that
        /// is being worked is on the way rather than waiting for a look at it.
        /// </summary>
        private void AnnounceBuilds()
        {
            BlockContainers blocks = _simulation.ContainerBlocks;
            _builds.Begin();
            foreach (BlockPos position in blocks.Sites)
            {
                MachineProcess site = blocks.MachineAt(position, out Inventory _);
                if (InteractionRules.TryGetBuild(Recipes, site.Chosen, out Recipe build))
                {
                    // Stage runs 0 to 8: with 30 of 120 ticks done it is 30*8/120 = 2. The 8L
                    // keeps the product in long so it cannot overflow int. A site with no room
                    // shows 0, a build of no ticks is not divided by, and progress past the end is
                    // capped at 8.
                    int stage = site.Waiting == MachineWait.NoRoom || build.Ticks <= 0 ? 0
                        : System.Math.Min(8, (int)(site.ProgressTicks * 8L / build.Ticks));
                    _builds.Add(new SiteBuild(position, _simulation.Content.Items.PlacedBlock(build.Output.Item), stage));
                }
            }
            if (_builds.Changed())
                _simulation.Events.Add(new SitesBuildingEvent(_builds.NowArray()));
        }

        public override bool TryGetStatus(BlockPos position, out BlockStatus status)
        {
            if (!_simulation.ContainerBlocks.TryGetMachine(position, out MachineProcess site) || !site.Type.IsSite)
            {
                status = BlockStatus.Nothing;
                return false;
            }

            _simulation.ContainerBlocks.TryGet(position, out Inventory contents);
            // A site with nothing chosen reports an empty list of delivered amounts.
            int[] delivered = InteractionRules.TryGetBuild(Recipes, site.Chosen, out Recipe build)
                ? InteractionRules.SiteDelivered(build, contents)
                : Array.Empty<int>();
            status = BlockStatus.OfSite(site.State, site.Waiting, delivered);
            return true;
        }

        public void Choose(PlayerEntity player, BlockPos position, MachineProcess site, RecipeId recipe)
        {
            _simulation.ContainerBlocks.TryGet(position, out Inventory contents);

            // Choosing nothing gives back what was delivered and clears the choice.
            if (recipe == RecipeId.None)
            {
                GiveBack(player, position, contents);
                site.Choose(Recipes, RecipeId.None);
                return;
            }

            // Choosing what is already chosen changes nothing and marks nothing.
            if (recipe == site.Chosen)
                return;

            // Only a recipe that makes one of these, and only while nothing is delivered.
            if (!InteractionRules.TryGetBuild(Recipes, recipe, out Recipe choice) || !IsEmpty(contents))
            {
                // Refused when the recipe is not a build, or when materials are already delivered,
                // since those would then sit under a different recipe.
                player.ContainerAnnouncer.Mark();
                return;
            }

            site.Choose(Recipes, recipe);
        }

        /// <summary>
        /// What the player has selected goes towards the site, what the recipe will take
        /// of it and how much of that there is space for. Only that much leaves the
        /// hand, so the rest of the stack is still there to be counted again.
        /// </summary>
        public bool TryDeliverHeld(PlayerEntity player, BlockPos position)
        {
            if (!_simulation.ContainerBlocks.TryGetMachine(position, out MachineProcess site) || !site.Type.IsSite
                || !InteractionRules.TryGetBuild(Recipes, site.Chosen, out Recipe build))
                return false;

            _simulation.ContainerBlocks.TryGet(position, out Inventory contents);
            Inventory inventory = player.Inventory;
            ItemStack held = inventory.SelectedStack;
            // Worn stacks are never delivered. The amount is the smaller of what is held and what
            // the build still wants: holding 10 where 4 are wanted moves 4 and leaves 6 selected.
            int amount = held.IsEmpty || held.Wear != 0 ? 0
                : System.Math.Min(held.Count, InteractionRules.SiteWants(build, contents, held.Item));
            if (amount <= 0)
                return false;

            int slot = site.Type.SlotFor(Recipes, _simulation.Content.Items, contents, held.Item);
            ItemStack there = contents.GetSlot(slot);
            // The slot the type picks may hold another item; delivery is refused rather than
            // putting two items in one slot.
            if (!there.IsEmpty && there.Item != held.Item)
                return false;
            return inventory.MoveStackTo(contents, inventory.SelectedSlot, slot, amount);
        }

        public bool TryGetMaterials(BlockId block, List<ItemStack> materials)
        {
            // Cleared first, so on false the list is empty.
            materials.Clear();
            // Only the first site recipe that places this block counts.
            foreach (Recipe recipe in Recipes.Recipes)
            {
                if (!recipe.IsMadeBy(MakerId.ConstructionSite))
                    continue;
                if (_simulation.Content.Items.PlacedBlock(recipe.Output.Item) != block)
                    continue;

                foreach (ItemStack input in recipe.Inputs)
                {
                    // A build wants a kind or a whole group; what comes back for a group is
                    // the kind at its head, and bricks come back at half.
                    ItemId item = (ItemGroups.IsGroup(input.Item) ? ItemGroups.MembersOf(input.Item)[0] : input.Item);
                    // Integer halving: 5 bricks come back as 2, and a single brick as none, which
                    // the check below leaves out.
                    int count = item == ItemId.Brick ? input.Count / 2 : input.Count;
                    if (count > 0)
                        materials.Add(new ItemStack(item, count));
                }
                return true;
            }
            return false;
        }

        public void Prepare(BlockPos position, BlockId block)
        {
            // Nothing is prepared at a cell that is not a site or has no inventory.
            if (!_simulation.ContainerBlocks.TryGetMachine(position, out MachineProcess site) || !site.Type.IsSite
                || !_simulation.ContainerBlocks.TryGet(position, out Inventory contents))
                return;

            foreach (Recipe recipe in Recipes.Recipes)
            {
                if (!recipe.IsMadeBy(MakerId.ConstructionSite))
                    continue;
                if (_simulation.Content.Items.PlacedBlock(recipe.Output.Item) != block)
                    continue;

                // Filled with the full inputs, without the halving TryGetMaterials applies; a
                // group is filled with the kind at its head.
                foreach (ItemStack input in recipe.Inputs)
                    contents.Add(new ItemStack(ItemGroups.IsGroup(input.Item) ? ItemGroups.MembersOf(input.Item)[0] : input.Item, input.Count));

                site.Choose(Recipes, recipe.Id);
                site.Restore(new MachineState(recipe.Id, recipe.Ticks, false, 0, 0, recipe.Id, 0, 1000));
                return;
            }
        }

        private void Complete(BlockPos position)
        {
            if (!_simulation.ContainerBlocks.TryGetMachine(position, out MachineProcess site)
                || !InteractionRules.TryGetBuild(Recipes, site.Chosen, out Recipe build))
                return;

            _simulation.ContainerBlocks.TryGet(position, out Inventory contents);
            // What was delivered is used up here, before placing is tried; whatever comes back
            // below is worked out from the recipe, not from these contents.
            contents.Clear();

            BlockId block = _simulation.Content.Items.PlacedBlock(build.Output.Item);
            // The built state is worked out from the state the site cell has now.
            byte state = InteractionRules.BuiltState(World.Blocks, block, World.GetState(position));
            BuildShape shape = World.Blocks.BuildShapeOf(block);
            bool partRefused = false;
            bool stood = shape == null ? _simulation.SetBlockByNobody(position, block, state)
                : Stand(position, block, state, shape, null, out partRefused);
            if (!stood)
            {
                // The build could not stand. Where one of its parts was refused, what it
                // cost and the scaffolding come back on the ground.
                if (partRefused)
                {
                    List<ItemStack> materials = new List<ItemStack>();
                    // Drawn from TryGetMaterials, so bricks come back at half.
                    if (TryGetMaterials(block, materials))
                        foreach (ItemStack material in materials)
                            VoxelGame.Core.Simulation.DroppedItems.PopFrom(_simulation, position, material);
                    VoxelGame.Core.Simulation.DroppedItems.PopFrom(_simulation, position, new ItemStack(ItemId.Scaffolding, 1));
                }
                return;
            }
            // It is put down somewhere rather than handed over, so on the ground.
            VoxelGame.Core.Simulation.DroppedItems.PopFrom(_simulation, position, new ItemStack(ItemId.Scaffolding, 1));
            _simulation.RaiseBuilt(position, block);
        }

        /// <summary>
        /// Places a whole build and then its parts: for a site's own Complete (by nobody)
        /// and for a player placing it whole. If the main cell or any part is refused,
        /// what already stood of it is taken down again.
        /// </summary>
        private bool Stand(BlockPos position, BlockId block, byte state, BuildShape shape, PlayerEntity by, out bool partRefused)
        {
            partRefused = false;
            // Registered before any cell is set, so a change to one of its cells while it goes up
            // is already matched against this build; a refused main cell undoes it at once.
            Register(position, new Standing(block, shape, BuildCells.TurnOf(state)));
            // The main cell is set by the player when one places it; the parts are always set by
            // nobody.
            bool set = by != null ? _simulation.SetBlockBy(by, position, block, state)
                : _simulation.SetBlockByNobody(position, block, state);
            if (!set)
            {
                Unregister(position);
                return false;
            }

            foreach (BlockPos part in shape.Parts(BuildCells.TurnOf(state)))
            {
                if (_simulation.SetBlockByNobody(position + part, BlockId.BuildPart, BuildShape.PartState(part)))
                    continue;

                partRefused = true;
                // The build may already have been taken down by a change to one of its cells, so
                // it is looked up again rather than taken down twice.
                if (_standing.TryGetValue(position, out Standing whole))
                    TakeDown(position, whole);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Whether the build has room now. A single-cell build is asked about every tick.
        /// A multi-cell one that is waiting for room is asked only every 50 ticks, and while
        /// its work is under way only at the start and on the last tick.
        /// </summary>
        private bool RoomNow(BlockPos position, MachineProcess site, Recipe build)
        {
            if (World.Blocks.BuildShapeOf(_simulation.Content.Items.PlacedBlock(build.Output.Item)) == null)
                return HasRoom(position, build);
            // Waiting for room, it asks only on ticks that are multiples of 50.
            if (site.Waiting == MachineWait.NoRoom)
                return _simulation.CurrentTick % 50 == 0 && HasRoom(position, build);
            // With Ticks of 100: progress 0 asks, 1 to 98 count as having room, and 99, the last
            // tick, asks again.
            if (site.ProgressTicks > 0 && site.ProgressTicks + 1 < build.Ticks)
                return true;
            return HasRoom(position, build);
        }

        private bool HasRoom(BlockPos position, Recipe build)
        {
            BlockId block = _simulation.Content.Items.PlacedBlock(build.Output.Item);
            return HasRoomFor(position, block, InteractionRules.BuiltState(World.Blocks, block, World.GetState(position)));
        }

        public bool HasSiteRecipe(BlockId block)
        {
            foreach (Recipe recipe in Recipes.Recipes)
                if (recipe.IsMadeBy(MakerId.ConstructionSite) && _simulation.Content.Items.PlacedBlock(recipe.Output.Item) == block)
                    return true;
            return false;
        }

        /// <summary>
        /// Places a finished multi-cell build whole - a player putting it down where its
        /// other cells have room - using the same Stand a site's own build uses, and raising
        /// the same built event.
        /// </summary>
        public bool TryPlaceWhole(PlayerEntity player, BlockPos position, BlockId block, byte state)
        {
            BuildShape shape = World.Blocks.BuildShapeOf(block);
            // A block without a shape is not placed here. Room for the parts, players included, is
            // checked before any cell is set.
            if (shape == null || !HasRoomFor(position, block, state) || !Stand(position, block, state, shape, player, out _))
                return false;
            _simulation.RaiseBuilt(position, block);
            return true;
        }

        /// <summary>
        /// Whether the build's cells are free: nothing is in the way, and no player
        /// stands in any of its parts.
        /// </summary>
        private bool HasRoomFor(BlockPos position, BlockId block, byte state)
        {
            // _cells is a buffer reused between calls; any cell it holds after this means
            // something is in the way.
            InteractionRules.CellsInTheWay(World, position, block, state, _cells);
            if (_cells.Count > 0)
                return false;
            BuildShape shape = World.Blocks.BuildShapeOf(block);
            if (shape == null)
                return true;
            // Players are checked only against the part cells, not the main cell.
            foreach (BlockPos part in shape.Parts(BuildCells.TurnOf(state)))
                foreach (PlayerEntity player in _simulation.Players)
                    if (InteractionRules.BlockOverlapsPlayer(position + part, player.State.Position, _simulation.Movement))
                        return false;
            return true;
        }

        public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
        {
            if (!_cellToMain.TryGetValue(position, out BlockPos main))
                return;

            Standing whole = _standing[main];
            // The main cell only has to keep its block, whatever its state. A part must stay a
            // BuildPart with the state for its offset from the main cell. Anything else takes the
            // whole build down.
            bool stillOf = position == main ? block == whole.Block
                : block == BlockId.BuildPart && state == BuildShape.PartState(position - main);
            if (!stillOf)
                TakeDown(main, whole);
        }

        public override void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
        {
            // Parts and every block with a Build are both sought, so Restore gets the wholes and
            // any parts left behind.
            sought.Add(BlockId.BuildPart);
            foreach (BlockType block in blocks.Types)
                if (block.Build != null)
                    sought.Add(block.Id);
        }

        public override void Restore(FoundBlocks found)
        {
            // Reset on each restore, so the count covers this open only.
            PartsClearedAtOpen = 0;

            // Copied to a list because TakeDown sets blocks while the found wholes are walked.
            foreach (BlockPos position in new List<BlockPos>(found.Where(id => World.Blocks.BuildShapeOf(id) != null)))
            {
                BlockId block = World.GetBlock(position);
                BuildShape shape = World.Blocks.BuildShapeOf(block);
                // The turn is read from the main cell's stored state, so parts are looked for
                // where that turn puts them.
                Standing whole = new Standing(block, shape, BuildCells.TurnOf(World.GetState(position)));
                Register(position, whole);
                // Any part not where it should be takes the whole down.
                foreach (BlockPos part in shape.Parts(whole.Turn))
                {
                    BlockPos parted = position + part;
                    if (World.GetBlock(parted) != BlockId.BuildPart || World.GetState(parted) != BuildShape.PartState(part))
                    {
                        TakeDown(position, whole);
                        break;
                    }
                }
            }

            // A part with no whole over it is cleared.
            foreach (BlockPos position in new List<BlockPos>(found.Of(BlockId.BuildPart)))
            {
                // Wholes are registered first, so this pass sees every part a whole claims. The
                // block is read again because a take-down above may already have cleared it.
                if (!_cellToMain.ContainsKey(position) && World.GetBlock(position) == BlockId.BuildPart)
                {
                    _simulation.SetBlockByNobody(position, BlockId.Air);
                    PartsClearedAtOpen++;
                }
            }
        }

        /// <summary>How many build parts without a whole were cleared at open.</summary>
        public int PartsClearedAtOpen { get; private set; }

        internal int StandingBuilds => _standing.Count;

        private void Register(BlockPos main, Standing build)
        {
            _standing[main] = build;
            _cellToMain[main] = main;
            foreach (BlockPos part in build.Shape.Parts(build.Turn))
                _cellToMain[main + part] = main;
        }

        private void Unregister(BlockPos main)
        {
            // Unregistering a main that is not standing does nothing.
            if (!_standing.TryGetValue(main, out Standing build))
                return;
            _standing.Remove(main);
            _cellToMain.Remove(main);
            foreach (BlockPos part in build.Shape.Parts(build.Turn))
                _cellToMain.Remove(main + part);
        }

        private void TakeDown(BlockPos main, Standing build)
        {
            // Unregistered first: clearing the cells below can bring OnBlockChanged back here, and
            // with no entry it returns at once instead of taking the build down again.
            Unregister(main);
            foreach (BlockPos part in build.Shape.Parts(build.Turn))
            {
                BlockPos cell = main + part;
                // Only cells that still hold the expected part, or a main cell that still holds
                // the block, are cleared. Anything else there, such as the change that started
                // this, is left as it is.
                if (World.GetBlock(cell) == BlockId.BuildPart && World.GetState(cell) == BuildShape.PartState(part))
                    _simulation.SetBlockByNobody(cell, BlockId.Air);
            }
            if (World.GetBlock(main) == build.Block)
                _simulation.SetBlockByNobody(main, BlockId.Air);
        }

        private void GiveBack(PlayerEntity player, BlockPos position, Inventory contents)
        {
            for (int slot = 0; slot < contents.SlotCount; slot++)
            {
                ItemStack stack = contents.GetSlot(slot);
                if (stack.IsEmpty)
                    continue;
                int remainder = player.Inventory.Add(stack);
                if (remainder < stack.Count)
                    VoxelGame.Core.Simulation.DroppedItems.PopFrom(_simulation, position, stack.WithCount(stack.Count - remainder));
            }
            contents.Clear();
        }

        private static bool IsEmpty(Inventory contents)
        {
            for (int slot = 0; slot < contents.SlotCount; slot++)
            {
                if (!contents.GetSlot(slot).IsEmpty)
                    return false;
            }
            return true;
        }
    }
}
