using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    public sealed class GameSimulation
    {
        public const int MaxInputsPerTick = 2;
        public const int MaxQueuedInputs = 10;
        public const int MaxStarvedTicks = 10;
        private const float MaxInputBudget = 3f;
        public const int MaxCommandsPerTick = 64;
        private const int MaxDeferredActions = 32;
        public const int WaterAnnouncedEverySteps = 2;
        private readonly DroppedItems _items;
        private readonly HandCrafting _crafting;
        private readonly SaplingGrowth _saplings;
        private int _blockChanger;
        private readonly Dictionary<int, PlayerEntity> _players = new();
        private List<(int PlayerId, IPlayerCommand Command)> _pendingCommands = new();
        private List<(int PlayerId, IPlayerCommand Command)> _applyingCommands = new();
        private readonly Dictionary<int, int> _pendingCommandCounts = new();
        private readonly List<WorldSubsystem> _subsystems = new();
        /// <summary>
        /// Ids start at 1 because 0 stands for the world as block writer and for the server as chat
        /// sender.
        /// </summary>
        private int _nextPlayerId = 1;

        internal List<IGameEvent> Events { get; } = new();

        public double SlowWaterStepMilliseconds { get; set; } = 10;

        public ServerCommands Commands { get; } = ServerCommands.CreateDefault();

        public ISet<string> Admins { get; } =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public GameSimulation(
            TerrainSettings terrain, GameContent? content = null,
            GameRules? rules = null, PlayerMovementSettings? movement = null,
            long startTick = 0)
        {
            CurrentTick = Math.Max(0, startTick);
            Content = content ?? GameContent.Default;
            World = new GameWorld(
                terrain ?? throw new ArgumentNullException(nameof(terrain)), Content.Blocks);
            Updates = new BlockUpdates(World.Heights);
            Rules = rules ?? GameRules.Default;
            Movement = movement ?? PlayerMovementSettings.Default;
            // The batch must exist before the handler below is attached, since OnBlockChanged
            // reads Changes.
            Changes = new ChangeBatch(World, Events, Rules);
            World.BlockChanged += OnBlockChanged;
            _items = new DroppedItems(this, Events);
            _crafting = new HandCrafting(this);
            // Water and ColumnWater are the same instance. The order of the Add calls is the order
            // subsystems tick, hear of block changes, answer StatusOf (the first one wins),
            // restore and fill join snapshots.
            Water = ColumnWater = Add(new ColumnWaterFlow(this));
            ContainerBlocks = Add(new BlockContainers(this));
            Add(new MachineWork(this));
            Power = Add(new MechanicalPower(this));
            Pipes = Add(new PipeNetworks(this));
            Torches = Add(new TorchFires(this));
            _saplings = Add(new SaplingGrowth(this, Events));
            var wells = Add(new WellRefill(this));
            Sites = Add(new ConstructionSites(this));
            Blocks = Add(new BlockActions(this));
            // The wells take part in block updates as well as in the subsystem list.
            Updates.Register(wells);
        }

        private T Add<T>(T subsystem) where T : WorldSubsystem
        {
            _subsystems.Add(subsystem);
            return subsystem;
        }

        private void OnBlockChanged(BlockPos position, BlockId block, byte state)
        {
            // A change the world makes by itself while a batch is gathering is
            // held apart, so the announcement below carries only changes with
            // a writer.
            if (Changes.IsGathering && _blockChanger == 0)
            {
                Changes.Hold(position);
                return;
            }
            Changes.Announced(position, block, state);
            Events.Add(new BlockChangedEvent(position, block, _blockChanger, state));
            foreach (var subsystem in _subsystems)
                subsystem.OnBlockChanged(position, block, state);
        }


        internal ChangeBatch Changes { get; }

        internal WaterFlow Water { get; }

        internal ColumnWaterFlow ColumnWater { get; }

        /// <summary>
        /// How many threads the water step fans out over (see
        /// <see cref="ColumnWaterFlow.Threads"/>); never less than one.
        /// </summary>

        public int WaterThreads
        {
            get => ColumnWater.Threads;
            // Values below one become one.
            set => ColumnWater.Threads = Math.Max(1, value);
        }

        internal BlockContainers ContainerBlocks { get; }

        internal MechanicalPower Power { get; }

        internal PipeNetworks Pipes { get; }

        internal TorchFires Torches { get; }

        internal BlockActions Blocks { get; }

        internal ConstructionSites Sites { get; }


        /// <summary>
        /// A construction site was completed.
        /// </summary>
        public event Action<BlockPos, BlockId>? Built;


        /// <summary>
        /// Raises <see cref="Built"/> (used by <see cref="ConstructionSites"/>).
        /// </summary>
        internal void RaiseBuilt(BlockPos position, BlockId block) => Built?.Invoke(position, block);


        /// <summary>
        /// Queries about the water, for the operator's console and for
        /// measurements.
        /// </summary>
        public long WaterSteps => Water.Steps;

        public int WaterElementsAsleep => Water.ElementsAsleep;

        public int WaterElementsAwake => Water.ElementsAwake;

        public int LastWaterStepChanges => Water.LastStepChanges;

        /// <summary>
        /// A fingerprint of the water's levels, so two runs can be compared.
        /// </summary>
        public ulong WaterFingerprint() => ColumnWater.Model.Fingerprint();

        public int WaterWindow => ColumnWater.Model.Window;

        public double LastWaterStepMilliseconds => Water.LastStepMilliseconds;

        public WaterStepSummary LastWaterStep => Water.LastStep;

        public double WaterStepMillisecondsTotal => Water.TotalStepMilliseconds;


        /// <summary>
        /// The slow water steps since the last call (see
        /// <see cref="ColumnWaterFlow.TakeSlowSteps"/>).
        /// </summary>
        public int TakeSlowWaterSteps(out WaterStepSummary slowest) =>
            Water.TakeSlowSteps(out slowest);


        /// <summary>
        /// How many block updates are scheduled and not yet run.
        /// </summary>
        public int PendingBlockUpdates => Updates.PendingCount;

        public GameWorld World { get; }

        internal BlockUpdates Updates { get; }

        public GameRules Rules { get; }

        public GameContent Content { get; }

        /// <summary>
        /// The largest stack the rules allow of an item.
        /// </summary>
        public int MaxStackOf(ItemId item) =>
            Math.Min(Rules.MaxStackSize, Content.Items.MaxStackOf(item));

        /// <summary>
        /// Runs a line of the console as though an operator had typed it.
        /// Every answer goes to <paramref name="reply"/>.
        /// </summary>
        public void RunConsoleCommand(string line, Action<LocalText> reply)
        {
            if (reply == null)
                throw new ArgumentNullException(nameof(reply));

            Chat.RunFromConsole(this, line, reply, Events);
        }

        /// <summary>
        /// Whether the player has a name and that name is on the admin list.
        /// </summary>
        public bool IsAdmin(PlayerEntity player) =>
            player != null &&
            player.Name.Length > 0 &&
            Admins.Contains(player.Name);

        /// <summary>
        /// Puts <paramref name="player"/> into <paramref name="mode"/> and
        /// announces it. Changing mode ends the player's digging. Returns true
        /// when something changed.
        /// </summary>
        public bool SetMode(PlayerEntity player, GameMode mode)
        {
            if (player == null)
                throw new ArgumentNullException(nameof(player));
            if (!GameModes.IsDefined(mode))
                throw new ArgumentOutOfRangeException(
                    nameof(mode), mode, "Unknown game mode.");
            if (player.Mode == mode)
                return false;

            player.Mode = mode;
            // The dig ends even though only the mode changed, because the new mode may dig
            // differently.
            player.EndMining();
            Events.Add(new GameModeEvent(player.Id, mode));
            return true;
        }


        /// <summary>
        /// Moves the clock forward to the given time of day (0 to 1) and
        /// returns how many ticks it advanced.
        /// </summary>
        public long SetTimeOfDay(double timeOfDay)
        {
            // Written as negated comparisons so that NaN is rejected too.
            if (!(timeOfDay >= 0) || !(timeOfDay <= 1))
                throw new ArgumentOutOfRangeException(nameof(timeOfDay),
                    timeOfDay,
                    "A time of day is 0 to 1.");

            // The clock only moves forward. Asking for an earlier time of day waits for that time
            // on a later day.
            var ticks = DayCycle.TicksUntil(CurrentTick, timeOfDay);
            CurrentTick += ticks;
            return ticks;
        }

        public PlayerMovementSettings Movement { get; }

        /// <summary>
        /// The tick the simulation has reached.
        /// </summary>
        public long CurrentTick { get; private set; }

        public IReadOnlyCollection<PlayerEntity> Players => _players.Values;

        /// <summary>
        /// Every item lying in the world that nobody has picked up, for a
        /// server to save and for a joiner's snapshot.
        /// </summary>
        public IReadOnlyCollection<DroppedItem> Items => _items.All;

        public bool TryGetItem(int itemId, out DroppedItem item) =>
            _items.TryGet(itemId, out item);

        /// <summary>
        /// Every block that holds a container, and what it holds - for a
        /// server to save and for a joiner's snapshot.
        /// </summary>
        public IEnumerable<KeyValuePair<BlockPos, Inventory>> Containers => ContainerBlocks.All;

        /// <summary>
        /// Whether there is a container there, and what it holds.
        /// </summary>
        public bool TryGetContainer(BlockPos position, out Inventory contents) =>
            ContainerBlocks.TryGet(position, out contents);


        /// <summary>
        /// The machine process at <paramref name="position"/>, if there is one.
        /// </summary>
        public bool TryGetMachine(BlockPos position, out MachineProcess process) =>
            this.ContainerBlocks.TryGetMachine(position, out process);


        /// <summary>
        /// The first subsystem's state at a block (see
        /// <see cref="WorldSubsystem.TryGetStatus"/>), or nothing when no
        /// subsystem holds one.
        /// </summary>
        public BlockStatus StatusOf(BlockPos position)
        {
            foreach (var subsystem in _subsystems)
            {
                if (subsystem.TryGetStatus(position, out var status))
                    return status;
            }
            return BlockStatus.Nothing;
        }

        /// <summary>
        /// Every growing sapling with its tick counter, for persistence.
        /// </summary>
        public IEnumerable<KeyValuePair<BlockPos, int>> GrowingSaplings => _saplings.All;

        /// <summary>
        /// Looks up a sapling's grown-tick count (<see cref="SaplingGrowth.TryGetGrown"/>).
        /// </summary>
        public bool TryGetSaplingGrown(BlockPos position, out int ticks) =>
            _saplings.TryGetGrown(position, out ticks);


        /// <summary>
        /// How many server ticks a sapling at this block needs to become a
        /// tree (<see cref="SaplingGrowth.TicksNeeded"/>).
        /// </summary>
        public int SaplingTicksNeeded(BlockPos position) => _saplings.TicksNeeded(position);

        /// <summary>
        /// A saved world's saplings and trees, taken back, with no torches.
        /// </summary>
        public void RestorePlants(IEnumerable<KeyValuePair<BlockPos, int>> saplings,
            IEnumerable<TreeShape> trees) =>
            RestoreTorchesAndPlants(
                Array.Empty<KeyValuePair<BlockPos, int>>(), saplings, trees);

        /// <summary>
        /// A saved world's torches and plants, taken back. Every subsystem's
        /// sought blocks are gathered together and found in one pass, then
        /// handed to every subsystem to restore from.
        /// </summary>
        public void RestoreTorchesAndPlants(
            IEnumerable<KeyValuePair<BlockPos, int>> torches,
            IEnumerable<KeyValuePair<BlockPos, int>> saplings,
            IEnumerable<TreeShape> trees)
        {
            // Saved torches and saplings are taken before the search, so each subsystem can match
            // them against the blocks found.
            Torches.TakeSaved(torches ?? throw new ArgumentNullException(nameof(torches)));
            _saplings.TakeSaved(
                saplings ?? throw new ArgumentNullException(nameof(saplings)),
                trees ?? throw new ArgumentNullException(nameof(trees)));

            // Sought ids from all subsystems go into one search, and found[i] answers sought[i].
            // An id sought twice maps to the same entry.
            var sought = new List<BlockId>();
            foreach (var subsystem in _subsystems)
                subsystem.AddSought(World.Blocks, sought);
            var watch = Stopwatch.GetTimestamp();
            var found = World.FindBlocks(sought.ToArray());
            SoughtMilliseconds = SimulationTime.MillisecondsSince(watch);
            var map = new Dictionary<BlockId, List<BlockPos>>();
            for (int i = 0; i < sought.Count; i++)
                map[sought[i]] = found[i];
            var answer = new FoundBlocks(map);
            foreach (var subsystem in _subsystems)
                subsystem.Restore(answer);
        }

        /// <summary>
        /// The time the last restore spent finding blocks.
        /// </summary>
        internal double SoughtMilliseconds { get; private set; }

        /// <summary>
        /// How the last water read split between decoding and reading whole.
        /// </summary>
        internal void WaterReadMilliseconds(out double decoded, out double whole)
        {
            // The constructor always makes a ColumnWaterFlow. The zeros cover any other kind of
            // water.
            if (Water is ColumnWaterFlow flow)
            {
                decoded = flow.DecodeMilliseconds;
                whole = flow.ReadMilliseconds;
            }
            else
            {
                decoded = whole = 0;
            }
        }


        /// <summary>
        /// How fast water makes it through a cell, downward and sideways
        /// (see <see cref="WaterFlow.FlowThrough"/>).
        /// </summary>
        public void WaterFlowThrough(BlockPos cell,
            out int downLitersPerSecond, out int sideLitersPerSecond)
        {
            Water.FlowThrough(cell, out downLitersPerSecond, out sideLitersPerSecond);
        }

        /// <summary>
        /// A saved world's water, taken back (<see cref="WaterFlow.TakeSaved"/>).
        /// </summary>
        internal void TakeSavedWater(WaterRecords saved, long savedTick)
        {
            Water.TakeSaved(saved, savedTick);
        }


        /// <summary>
        /// The water's records to write, as of the current tick.
        /// </summary>
        internal WaterRecords PrepareWaterSave() => Water.PrepareSave(CurrentTick);


        /// <summary>
        /// A save attempt of the water has failed.
        /// </summary>
        internal void WaterSaveFailed(WaterRecords records) => Water.SaveFailed(records);


        /// <summary>
        /// Hands the world's water over to the flow simulation, returning a
        /// count for the caller to print.
        /// </summary>
        public int TakeOverWorldWater() => Water.TakeOverWorldWater();


        /// <summary>
        /// How many pipe networks there are - for the console's reports.
        /// </summary>
        public int PipeNetworkCount => this.Pipes.NetworkCount;


        public bool TryGetPowerNetwork(BlockPos position,
            out int supplyWatts, out int demandWatts, out int speed)
        {
            return Power.TryGetNetwork(position,
                out supplyWatts, out demandWatts, out speed);
        }

        public bool TryGetWaterWheel(BlockPos axle,
            out int fallingLitersPerSecond, out int flowingLitersPerSecond,
            out int watts)
        {
            return Power.TryGetWheel(axle,
                out fallingLitersPerSecond, out flowingLitersPerSecond,
                out watts);
        }

        /// <summary>
        /// Every torch burning and how long it has left, for a server to save
        /// and for a joiner's snapshot.
        /// </summary>
        public IEnumerable<KeyValuePair<BlockPos, int>> BurningTorches => Torches.All;

        /// <summary>
        /// Whether a torch there is burning, and for how many more ticks
        /// (<see cref="TorchFires.TryGetTicksLeft"/>).
        /// </summary>
        public bool TryGetTorchTicksLeft(BlockPos position, out int ticksLeft) =>
            Torches.TryGetTicksLeft(position, out ticksLeft);


        /// <summary>
        /// Restores a container a previous run saved, and its machine state;
        /// like <see cref="RestoreTorchesAndPlants"/>, before the first tick
        /// (<see cref="BlockContainers.Restore"/>).
        /// </summary>
        public void RestoreContainer(BlockPos position,
            IReadOnlyList<ItemStack> slots, MachineState machine = default) =>
            ContainerBlocks.Restore(
                position,
                WithTorchWearRounded(
                    slots ?? throw new ArgumentNullException(nameof(slots))),
                machine);
        /// <summary>
        /// Each slot with its torch wear rounded
        /// (<see cref="InteractionRules"/>); no slots stay no slots.
        /// </summary>
        private IReadOnlyList<ItemStack>? WithTorchWearRounded(
            IReadOnlyList<ItemStack>? slots)
        {
            if (slots == null) return null;
            // A new array is built, so the caller's list is left as it was.
            var rounded = new ItemStack[slots.Count];
            for (var i = 0; i < slots.Count; i++)
                rounded[i] = InteractionRules.WithTorchWearRounded(slots[i], Rules);
            return rounded;
        }

        public DroppedItem SpawnItem(
            ItemStack stack, Vector3 position, Vector3 velocity = default,
            int pickupDelayTicks = 0, int ageTicks = 0) =>
            _items.Spawn(stack, position, velocity, pickupDelayTicks, ageTicks);

        public PlayerEntity AddPlayer(
            int spawnBlockX, int spawnBlockZ, string? name = null,
            GameMode mode = GameMode.Survival) =>
            AddPlayer(spawnBlockX, spawnBlockZ,
                new PlayerRecord(name, null, null, 0, mode, false,
                    0, null, 0));

        /// <summary>
        /// Starts a player as the server's record of it says: where it
        /// stands, what it is carrying, its health and its crafting orders.
        /// A record with nothing to say of it is a new player.
        /// </summary>
        public PlayerEntity AddPlayer(
            int spawnBlockX, int spawnBlockZ, PlayerRecord record)
        {
            if (record == null)
                throw new ArgumentNullException(nameof(record));
            if (!GameModes.IsDefined(record.Mode))
                throw new ArgumentOutOfRangeException(
                    nameof(record), record.Mode, "Unknown game mode.");

            // The generator finds the column the player actually lands on,
            // and half a block is added so they do not stand on a block
            // boundary.
            var spawn = World.Generator.SpawnNear(spawnBlockX, spawnBlockZ);
            spawnBlockX = spawn.X;
            spawnBlockZ = spawn.Z;
            var spawnPoint = new Vector3(
                spawnBlockX + 0.5f,
                World.GetStandingHeight(spawnBlockX, spawnBlockZ),
                spawnBlockZ + 0.5f);
            // At least one heart, so a rule of 0 or less cannot start a player dead.
            var hearts = Math.Max(1, Rules.MaxHealth);
            var player = new PlayerEntity(
                _nextPlayerId++, record.Name, spawnPoint,
                new Inventory(Rules.InventorySlots, Rules.MaxStackSize,
                    Rules.HotbarSlots, Content.Items),
                record.Mode, hearts);
            AddAnnouncers(player);
            // A saved health of 0 means nothing was saved, and the player starts full. A saved
            // value above the current maximum is cut to it.
            if (record.Health > 0)
                player.Health = Math.Min(record.Health, hearts);
            player.NextHealTick = CurrentTick + Rules.HealDelayTicks;
            // A saved place the player cannot stand in falls back to the
            // spawn point above.
            if (record.Position is { } at && IsFreeStandingSpot(at))
                player.State = record.IsFlying && player.Abilities.MayFly
                    ? new PlayerState(at, Vector3.Zero, false, true)
                    : PlayerState.At(at);
            player.Inventory.SetContents(
                WithTorchWearRounded(record.Slots), record.SelectedSlot);
            if (record.CraftOrders.Count > 0)
                _crafting.Restore(player, record.CraftOrders, record.CraftProgressTicks);
            // The player is in the table before the join messages go out, so the loop below has to
            // skip it.
            _players.Add(player.Id, player);
            // This is set before the joined event, so the held-item announcer does not send the
            // same item again on the first tick.
            player.AnnouncedHeldItem = player.Inventory.SelectedStack.Item;
            Events.Add(new PlayerJoinedEvent(
                player.Id, player.State, player.Name,
                player.AnnouncedHeldItem));
            Events.Add(new PlayerStateEvent(
                player.Id, CurrentTick, player.State, player.LastInputSequence));
            foreach (var announcer in player.Announcers)
                announcer.AnnounceAtJoining(Events);
            var joined = LocalText.Of(
                "chat.joined", ChatNameOf(player));
            foreach (var other in _players.Values)
            {
                if (other.Id != player.Id)
                    Events.Add(new ChatMessageEvent(joined, other.Id));
            }
            return player;
        }

        private static LocalText ChatNameOf(PlayerEntity player) =>
            player.Name.Length > 0
                ? LocalText.Literal(player.Name)
                : LocalText.Of("chat.a_player");

        private void AddAnnouncers(PlayerEntity player)
        {
            player.InventoryAnnouncer = player.AddAnnouncer(
                () => CreateInventoryEvent(player), runOnAdjust: true);
            player.Inventory.Changed += player.InventoryAnnouncer.Mark;
            var health = player.AddAnnouncer(
                () => CreateHealthEvent(player), runOnAdjust: true);
            player.HealthChanged += health.Mark;
            var crafts = player.AddAnnouncer(
                () => CreateCraftQueueEvent(player), runOnAdjust: true);
            player.CraftQueue.Changed += crafts.Mark;
            // Digging, and the tool that sets its tempo.
            var mining = player.AddAnnouncer(
                () => Blocks.MiningEventOf(player), runOnAdjust: false);
            player.MiningChanged += mining.Mark;
            var held = player.AddAnnouncer(
                () => HeldItemEventOf(player), runOnAdjust: false);
            // The held-item announcer is marked on every inventory change, but it only sends when
            // the hand's item differs from the last one announced.
            player.Inventory.Changed += held.Mark;
            // The container the player has open.
            player.ContainerAnnouncer = player.AddAnnouncer(
                () => ContainerBlocks.EventOf(player), runOnAdjust: false);
        }

        /// <summary>
        /// What the player's hand is holding, once it is different from what
        /// was last announced.
        /// </summary>
        private static IGameEvent? HeldItemEventOf(PlayerEntity player)
        {
            var held = player.Inventory.SelectedStack.Item;
            if (held == player.AnnouncedHeldItem)
                return null;
            player.AnnouncedHeldItem = held;
            return new HeldItemEvent(player.Id, held);
        }

        /// <summary>
        /// Takes a player out of the simulation when its connection closes.
        /// </summary>
        public bool RemovePlayer(int playerId)
        {
            if (!_players.TryGetValue(playerId, out var player))
                return false;

            // The container is closed while the player is still in the table.
            ContainerBlocks.Close(player);
            _players.Remove(playerId);
            // A command left in the queue for someone who has gone is
            // dropped, and the limit's count of them goes too.
            _pendingCommands.RemoveAll(c => c.PlayerId == playerId);
            _pendingCommandCounts.Remove(playerId);
            Events.Add(new PlayerLeftEvent(playerId));
            // The leave message is sent only when someone remains to read it.
            if (_players.Count > 0)
            {
                var left = LocalText.Of(
                    "chat.left", ChatNameOf(player));
                Events.Add(new ChatMessageEvent(left, senderId: 0));
            }
            return true;
        }

        public bool TryGetPlayer(int playerId, out PlayerEntity player) =>
            _players.TryGetValue(playerId, out player);

        /// <summary>
        /// Queues a player's command for the next tick, up to
        /// <see cref="MaxCommandsPerTick"/> a tick a player - a command
        /// over the limit is dropped, not held to a later tick.
        /// </summary>
        public void Submit(int playerId, IPlayerCommand command)
        {
            if (command == null)
                throw new ArgumentNullException(nameof(command));

            // The player id is not checked here. Commands for an unknown player are dropped when
            // the tick applies them.
            var count = _pendingCommandCounts.GetValueOrDefault(playerId, 0);
            if (count >= MaxCommandsPerTick)
                return;
            _pendingCommandCounts[playerId] = count + 1;
            _pendingCommands.Add((playerId, command));
        }

        /// <summary>
        /// Advances one server tick: applies the queued commands, then moves
        /// every player and steps the world.
        /// </summary>
        public void Tick()
        {
            CurrentTick += 1;
            // The two lists swap roles rather than being copied, so a command submitted while this
            // tick's commands are applied lands in the fresh pending list and waits for the next
            // tick. Neither list is reallocated from one tick to the next.
            var pending = _pendingCommands;
            var applying = _applyingCommands;
            _applyingCommands = pending;
            _pendingCommands = applying;
            _pendingCommands.Clear();
            // The per-player limit in Submit counts commands per tick, so the counts start over as
            // soon as the queue is taken.
            _pendingCommandCounts.Clear();
            try
            {
                foreach (var (playerId, command) in _applyingCommands)
                {
                    if (_players.TryGetValue(playerId, out var player))
                        Apply(player, command);
                }
            }
            finally
            {
                // Clearing in finally leaves the list empty even when Apply throws on an unknown
                // command, so the next swap starts from an empty pending list. The commands after
                // the failing one are lost with it.
                _applyingCommands.Clear();
            }

            foreach (var player in _players.Values)
            {
                StepMovement(player);
                Heal(player);
            }
            // A player who wandered out of reach of the container it has open
            // no longer has it open.
            foreach (var player in _players.Values)
                if (player.OpenContainer is { } open && !Blocks.IsInReach(player, open))
                    ContainerBlocks.Close(player);
            _items.Step();
            foreach (var player in _players.Values)
                _crafting.Advance(player);
            foreach (var subsystem in _subsystems)
                subsystem.Tick();
            Updates.Tick();
            Changes.AfterTick();
            // The water surfaces are announced after the block updates and the batch close, so
            // they carry every change from this tick.
            Water.AnnounceSurfaces(Events, Changes.TakeAnnounced());
            // Announcers run last, so each one reports the player's state as the tick left it.
            foreach (var player in _players.Values)
            {
                foreach (var announcer in player.Announcers)
                    announcer.AnnounceChanges(Events);
            }
        }

        public void DrainEvents(List<IGameEvent> destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            // Events are handed over and cleared together, so each event reaches the caller once.
            destination.AddRange(Events);
            Events.Clear();
        }

        /// <summary>
        /// What a player is told when it joins an existing world: the other
        /// players, the items lying about, the planted trees, and what each
        /// subsystem has to say.
        /// </summary>
        public void AddJoinSnapshot(
            int playerId, List<IGameEvent> destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            foreach (var player in _players.Values)
            {
                if (player.Id != playerId)
                {
                    // Other players are sent with their current held item rather than the last one
                    // announced.
                    destination.Add(new PlayerJoinedEvent(
                        player.Id, player.State, player.Name,
                        player.Inventory.SelectedStack.Item));
                    destination.Add(new PlayerStateEvent(
                        player.Id, CurrentTick, player.State,
                        player.LastInputSequence));
                }
            }
            foreach (var item in Items)
                destination.Add(new ItemSpawnedEvent(
                    item.Id, item.Stack, item.Position));
            foreach (var tree in World.PlantedTrees.All)
                destination.Add(new PlantedTreeEvent(tree, true));
            foreach (var subsystem in _subsystems)
                subsystem.AddJoinSnapshot(destination);
        }

        /// <summary>
        /// What a player is told about the water when a chunk comes into
        /// its range.
        /// </summary>
        public void AddChunkWater(ChunkPos chunk, List<IGameEvent> destination)
        {
            if (destination == null)
                throw new ArgumentNullException(nameof(destination));

            Water.AddChunkWater(chunk, destination);
        }


        private void Apply(PlayerEntity player, IPlayerCommand command)
        {
            // Movement and chat are never deferred: movement feeds the input queue itself, and
            // chat does not depend on where the player stands.
            if (command is MoveCommand move)
            {
                QueueInput(player, move);
                return;
            }

            if (command is ChatCommand say)
            {
                Chat.Accept(this, player, say.Text, Events);
                return;
            }

            if (player.PendingInputs.Count > 0 || player.DeferredActions.Count > 0)
            {
                // Keep action order with movement: the action runs once the
                // input it came after has been applied.
                var sequence =
                    player.PendingInputs.Count > 0
                        ? LastOf(player.PendingInputs).Sequence
                        : player.LastInputSequence;
                // Past MaxDeferredActions waiting actions a command is dropped.
                if (player.DeferredActions.Count < MaxDeferredActions)
                    player.DeferredActions.Enqueue((sequence, command));
                return;
            }

            ApplyAction(player, command);
        }

        /// <summary>
        /// A block write attributed to <paramref name="player"/>, so the
        /// change is announced with its writer. The world's own writes carry 0.
        /// </summary>
        internal bool SetBlockBy(
            PlayerEntity player, BlockPos position, BlockId block, byte state = 0)
        {
            // The writer is set only for this one write. The finally returns it to 0 even if the
            // write throws, so later world writes are not credited to this player.
            _blockChanger = player.Id;
            try
            {
                return World.SetBlock(position, block, state);
            }
            finally
            {
                _blockChanger = 0;
            }
        }

        /// <summary>
        /// A block write with no writer (see <see cref="BlockActions.TryScoop"/>),
        /// like the world's own writes.
        /// </summary>
        internal bool SetBlockByNobody(BlockPos position, BlockId block, byte state = 0)
        {
            // The outer writer is saved and put back rather than reset to 0. A nobody-write made
            // inside a player's write therefore leaves that player as the writer of the rest.
            var writer = _blockChanger;
            _blockChanger = 0;
            // With the writer at 0, OnBlockChanged holds this cell apart while a batch gathers, so
            // its prior contents are noted first.
            if (Changes.IsGathering)
                Changes.NoteBefore(position);
            try
            {
                return World.SetBlock(position, block, state);
            }
            finally
            {
                _blockChanger = writer;
            }
        }

        private void RunDueActions(PlayerEntity player)
        {
            while (
                player.DeferredActions.Count > 0 &&
                player.DeferredActions.Peek().Sequence <= player.LastInputSequence)
            {
                ApplyAction(player, player.DeferredActions.Dequeue().Command);
            }
        }

        private void ApplyAction(PlayerEntity player, IPlayerCommand command)
        {
            if (command is BreakBlockCommand start)
            {
                // A break command does anything only for players who break instantly; the others
                // dig through StartMining.
                if (player.Abilities.InstantBreak)
                    Blocks.TryBreak(player, start.Block);
            }
            else if (command is StartMiningCommand mine)
            {
                Blocks.StartMining(player, mine.Block);
            }
            else if (command is StopMiningCommand)
            {
                player.EndMining();
            }
            else if (command is PlaceBlockCommand build)
            {
                Blocks.TryPlace(player, build);
            }
            else if (command is ScoopWaterCommand scoop)
            {
                Blocks.TryScoop(player, scoop.Cell);
            }
            else if (command is SelectSlotCommand select)
            {
                if (select.Slot != player.Inventory.SelectedSlot)
                {
                    player.Inventory.SelectSlot(select.Slot);
                    // A refused selection is announced back to the client.
                    if (player.Inventory.SelectedSlot != select.Slot)
                        player.InventoryAnnouncer.Mark();
                }
            }
            else if (command is MoveItemCommand move)
            {
                var openBlock = player.OpenContainer is { } at
                    ? World.GetBlock(at) : BlockId.Air;
                var chosen =
                    player.OpenContainer is { } open &&
                    ContainerBlocks.TryGetMachine(open, out var machine)
                        ? machine.Chosen
                        : RecipeId.None;
                if (!InteractionRules.TryMove(
                    Content, move, player.Inventory, player.OpenContainerContents,
                    openBlock, chosen))
                {
                    // The move changed nothing - but the client's copy has
                    // already moved, so its edit is taken back by announcing
                    // the real contents again.
                    player.InventoryAnnouncer.Mark();
                    if (player.OpenContainerContents != null)
                        player.ContainerAnnouncer.Mark();
                }
            }
            else if (command is OpenContainerCommand open)
            {
                if (Blocks.CanReach(player, open.Block))
                    ContainerBlocks.Open(player, open.Block);
            }
            else if (command is CloseContainerCommand)
            {
                ContainerBlocks.Close(player);
            }
            else if (command is ChooseRecipeCommand choose)
            {
                if (player.OpenContainer is { } at &&
                    ContainerBlocks.TryGetMachine(at, out var process))
                {
                    if (process.Type.IsSite)
                        Sites.Choose(player, at, process, choose.Recipe);
                    else
                        process.Choose(Content.Recipes, choose.Recipe);
                }
            }
            else if (command is InspectBlockCommand inspect)
            {
                if (Blocks.CanReach(player, inspect.Block))
                    Events.Add(new BlockStatusEvent(
                        player.Id, inspect.Block, StatusOf(inspect.Block)));
            }
            else if (command is DropItemCommand drop)
            {
                TryDrop(player, drop);
            }
            else if (command is TakeItemCommand take)
            {
                // The take succeeds only if at least one item went into the slot.
                if (!TryTake(player, take))
                    // The take changed nothing - the client's copy is set
                    // right again.
                    player.InventoryAnnouncer.Mark();
            }
            else if (command is CraftCommand craft)
            {
                _crafting.TryCraft(player, craft);
            }
            else if (command is CancelCraftCommand cancel)
            {
                _crafting.TryCancel(player, cancel);
            }
            else
            {
                throw new ArgumentException(
                    $"Unknown command type {command.GetType().Name}.",
                    nameof(command));
            }
        }

        private void StepMovement(PlayerEntity player)
        {
            // The budget grows by one a tick and is capped at MaxInputBudget, so in the long run a
            // client gets one input a tick, with room to catch up on a short backlog. Example:
            // after an idle stretch the budget is 3. The ticks then apply 2 inputs (3 to 1), 2 (2
            // to 0), and then 1 a tick.
            player.InputBudget = Math.Min(player.InputBudget + 1, MaxInputBudget);
            // Actions whose input was applied in an earlier tick, or that were tagged with an
            // already applied sequence, run before any new movement.
            RunDueActions(player);
            var applied = 0;
            while (
                player.PendingInputs.Count > 0 &&
                player.InputBudget >= 1 &&
                applied < MaxInputsPerTick)
            {
                var input = player.PendingInputs.Dequeue();
                player.InputBudget -= 1;
                player.LastInputSequence = input.Sequence;
                player.AppliedInputs += 1;
                StepPlayer(player, input.Input);
                applied += 1;
                // Actions tagged with the sequence just applied run now, between this input and
                // the next, in the order the client sent them.
                RunDueActions(player);
            }

            if (applied > 0)
            {
                player.StarvedTicks = 0;
            }
            else
            {
                player.StarvedTicks += 1;
                // A client that stops sending inputs still gets stepped with an empty input once
                // it has been starved past MaxStarvedTicks. Gravity and the void check therefore
                // keep working on it.
                if (player.StarvedTicks > MaxStarvedTicks)
                    StepPlayer(player, default);
            }
            // Digging advances after movement, so reach and position are judged from where the
            // player ended the tick.
            Blocks.AdvanceMining(player);
            Events.Add(new PlayerStateEvent(
                player.Id, CurrentTick, player.State, player.LastInputSequence));
        }

        /// <summary>
        /// Advances one player's state by one tick against the world's
        /// blocks; a fall out of the world kills or respawns the player.
        /// </summary>
        private void StepPlayer(PlayerEntity player, PlayerInput input)
        {
            var after = PlayerMovement.Step(
                player.State, input, 0.02f, World.Queries.Collision,
                Movement, player.Abilities.MayFly);
            if (after.Position.Y < RespawnY)
            {
                if (player.Abilities.TakesDamage)
                    Die(player, "chat.fell_out_of_world", dropInventory: false);
                else
                    Respawn(player);
                return;
            }
            player.State = after;
            TrackFall(player);
        }

        /// <summary>
        /// Records when a fall begins, and hurts a player when it lands.
        /// </summary>
        private void TrackFall(PlayerEntity player)
        {
            var state = player.State;
            if (state.IsFlying ||
                !player.Abilities.TakesDamage ||
                PlayerMovement.IsInWater(state.Position, World.Queries.Collision, Movement))
            {
                player.FallStartY = null;
                return;
            }

            if (!state.IsGrounded)
            {
                // Highest point reached since the last landing.
                player.FallStartY = Math.Max(player.FallStartY ?? state.Position.Y, state.Position.Y);
                return;
            }

            if (player.FallStartY is not {} startY)
                return;

            var drop = startY - state.Position.Y;
            player.FallStartY = null;
            // The drop is measured from the highest point since leaving the ground, so a jump adds
            // its rise to the fall. Flying, wading or immunity clears the start, so a fall broken
            // by water costs nothing.
            Hurt(player, FallDamage(drop, Rules), "chat.fell_from_high");
        }

        /// <summary>
        /// What a fall costs.
        /// </summary>
        public static int FallDamage(float blocks, GameRules rules)
        {
            if (rules == null)
                throw new ArgumentNullException(nameof(rules));
            // Example: with SafeFallBlocks 3 and FallDamagePerBlock 1, a 5.5-block drop is 2.5
            // over and costs 3, because halves round away from zero.
            var over = blocks - rules.SafeFallBlocks;
            return over <= 0f
                ? 0
                : (int)Math.Round(over * rules.FallDamagePerBlock,
                    MidpointRounding.AwayFromZero);
        }

        private void Hurt(PlayerEntity player, int damage, string deathKey)
        {
            if (damage <= 0)
                return;

            // Any damage restarts the wait before healing begins again.
            player.NextHealTick = CurrentTick + Rules.HealDelayTicks;
            player.Health = Math.Max(0, player.Health - damage);
            if (player.Health == 0)
                Die(player, deathKey, dropInventory: true);
        }

        private void Heal(PlayerEntity player)
        {
            // Healing adds one point per eligible tick, then waits HealIntervalTicks. The wait is
            // never under one tick.
            if (
                player.Health >= player.MaxHealth ||
                !player.Abilities.TakesDamage ||
                CurrentTick < player.NextHealTick)
                return;

            player.Health += 1;
            player.NextHealTick =
                CurrentTick + Math.Max(1, Rules.HealIntervalTicks);
        }

        private void Die(PlayerEntity player, string deathKey, bool dropInventory)
        {
            _crafting.CancelAll(player, dropInventory);
            var bodyCenter = player.State.Position +
                new Vector3(0f, Movement.Height * 0.5f, 0f);
            var dropped = 0;
            // The loop also stops when dropInventory is false. The inventory is still cleared
            // below, so a fall out of the world loses everything carried.
            for (var slot = 0; slot < player.Inventory.SlotCount && dropInventory; slot++)
            {
                var stack = player.Inventory.GetSlot(slot);
                if (stack.IsEmpty)
                    continue;

                // Drops fan out around the body.
                var angle = dropped++ * 2.39996;
                var throwVelocity = new Vector3(
                    (float)Math.Sin(angle) * 2f,
                    4f,
                    (float)Math.Cos(angle) * 2f);
                SpawnItem(
                    stack, bodyCenter, throwVelocity,
                    Rules.ThrownItemPickupDelayTicks);
            }
            player.Inventory.Clear();
            Events.Add(new ChatMessageEvent(
                LocalText.Of(deathKey, ChatNameOf(player)), senderId: 0));
            Respawn(player);
        }

        private void Respawn(PlayerEntity player)
        {
            player.State = PlayerState.At(RespawnPosition(player));
            // The fall starts fresh wherever the player lands.
            player.FallStartY = null;
            // A respawn is a new body: the dig is gone.
            player.EndMining();
            // Health is refilled on every respawn, including one that follows a fall out of the
            // world by a player who takes no damage.
            player.Health = player.MaxHealth;
        }

        private Vector3 RespawnPosition(PlayerEntity player)
        {
            var spawn = player.SpawnPoint;
            var standingY = World.GetStandingHeight(
                (int)Math.Floor(spawn.X), (int)Math.Floor(spawn.Z));
            // When the spawn column is filled to the top, the standing height is not usable and
            // the stored spawn point is kept as it is.
            return standingY < World.Heights.MaxY
                ? new Vector3(spawn.X, standingY, spawn.Z)
                : spawn;
        }

        private static void QueueInput(PlayerEntity player, MoveCommand move)
        {
            // Queue only what is newer than everything already held, and
            // past the cap drop the oldest.
            var held = player.PendingInputs.Count > 0
                ? LastOf(player.PendingInputs).Sequence
                : player.LastInputSequence;
            if (move.Sequence <= held)
                return;
            player.PendingInputs.Enqueue(move);
            // Dropping the oldest keeps the queue at MaxQueuedInputs. Deferred actions tagged with
            // a dropped sequence still run, because RunDueActions compares with <= and a later
            // sequence will be applied.
            while (player.PendingInputs.Count > MaxQueuedInputs)
                player.PendingInputs.Dequeue();
        }

        private static MoveCommand LastOf(Queue<MoveCommand> queue)
        {
            // The caller must check that the queue is not empty; on an empty queue this returns
            // null. The walk is linear, but queues stay near MaxQueuedInputs.
            MoveCommand last = null!;
            foreach (var move in queue)
                last = move;
            return last;
        }

        private bool TryTake(PlayerEntity player, TakeItemCommand command)
        {
            if (!player.Abilities.MayTakeAnyItem ||
                !Content.Items.TryGet(command.Item, out _))
                return false;

            return player.Inventory.PutIntoSlot(
                command.Slot, command.Item, command.Count) > 0;
        }

        /// <summary>
        /// Throws part or all of a slot's stack forward: asking for more than
        /// is there just throws what there is.
        /// </summary>
        private bool TryDrop(PlayerEntity player, DropItemCommand command)
        {
            // An empty slot or a non-positive count gives a count of 0 or less below and throws
            // nothing.
            if (command.Slot < 0 || command.Slot >= player.Inventory.SlotCount)
                return false;

            var stack = player.Inventory.GetSlot(command.Slot);
            var count = Math.Min(command.Count, stack.Count);
            if (count <= 0)
                return false;

            var direction = command.YawDegrees * MathF.PI / 180f;
            // A yaw of 0 throws along +Z and 90 along +X.
            var forward = new Vector3(MathF.Sin(direction), 0f, MathF.Cos(direction));
            // Thrown from a little below the eyes.
            var throwOrigin = PlayerMovement.GetEyePosition(
                player.State.Position, Movement) - new Vector3(0f, 0.425f, 0f);
            // The player's own velocity is added, so a running throw carries forward.
            var throwVelocity = forward * Rules.ItemThrowSpeed +
                new Vector3(0f, 3f, 0f) +
                player.State.Velocity;

            // The items leave the slot before the dropped item is spawned from the copy taken
            // above.
            player.Inventory.RemoveFromSlot(command.Slot, count);
            SpawnItem(
                stack.WithCount(count), throwOrigin, throwVelocity,
                Rules.ThrownItemPickupDelayTicks);
            return true;
        }

        /// <summary>
        /// Anything below this height has fallen out of the world.
        /// </summary>
        public float RespawnY =>
            World.Heights.MinY - Rules.RespawnBelowWorld;

        /// <summary>
        /// Whether every component of the vector is finite.
        /// </summary>
        internal static bool IsFinite(Vector3 v) =>
            float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);


        /// <summary>
        /// Whether a position is one a player can be standing at: finite,
        /// above the void, and with nothing solid overlapping the player's
        /// bounds.
        /// </summary>
        private bool IsFreeStandingSpot(Vector3 feet)
        {
            // Non-finite coordinates, NaN among them, fail here before collision is tried.
            if (!IsFinite(feet) || feet.Y < RespawnY)
                return false;

            return !VoxelCollision.Overlaps(
                PlayerMovement.GetBounds(feet, Movement), World.Queries.Collision);
        }

        private static InventoryEvent CreateInventoryEvent(PlayerEntity player) =>
            new(
                player.Id, player.Inventory.GetSnapshot(),
                player.Inventory.SelectedSlot);

        private static HealthEvent CreateHealthEvent(PlayerEntity player) =>
            new(player.Id, player.Health, player.MaxHealth);

        private static CraftQueueEvent CreateCraftQueueEvent(PlayerEntity player) =>
            new(
                player.Id, player.CraftQueue.GetSnapshot(),
                player.CraftQueue.ProgressTicks);
    }
}
