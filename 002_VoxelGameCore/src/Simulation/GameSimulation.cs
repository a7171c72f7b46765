/*
 * GameSimulation holds the authoritative game state: the world, the players, buffered commands,
 * dropped items, hand crafting and an ordered list of world subsystems. Clients' commands enter
 * through Submit into a per-tick buffer. Each Tick swaps that buffer out, applies the commands,
 * steps movement and healing, then runs items, crafting, every subsystem, block updates and change
 * batching, and finally lets each player's announcers report what changed. All of this writes into
 * one shared Events list, which the host empties with DrainEvents. World block changes come back
 * through OnBlockChanged, which tags each change with the player held in _blockChanger and passes
 * it to every subsystem.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

public sealed class GameSimulation
{
    /// <summary>
    /// The budget gains one per tick in StepMovement, is capped here and pays one per applied move,
    /// so a player can sustain only one move per tick. Example with a full queue: budget 3 pays two
    /// moves and leaves 1; the next tick it rises to 2 and pays two more, leaving 0; after that it
    /// gains and spends exactly one per tick.
    /// </summary>
    private const float MaxInputBudget = 3; // Several moments at once, never a flood.
    public const int MaxInputsPerTick = 2; // § 11.2, D1-1: the budget earns two moments a moment at most.
    /// <summary>
    /// QueueInput enforces this bound by dropping the oldest queued moves, never the newest.
    /// </summary>
    public const int MaxQueuedInputs = 10; // ~0.2 s: a late straggler, not a 10 s silent catch-up.
    /// <summary>
    /// Once a player has gone more than this many ticks in a row without a queued move,
    /// StepMovement takes an empty-input step each tick so physics such as falling still advances.
    /// Example: the 11th tick without a move is the first one with such a step.
    /// </summary>
    public const int MaxStarvedTicks = 10;
    /// <summary>
    /// In Apply, an action that arrives while this many are already waiting is not queued.
    /// </summary>
    private const int MaxDeferredActions = 32; // D2-1: waiting for due moments, bounded like the queue.
    /// <summary>
    /// Counted in _pendingCommandCounts and reset at every Tick, so each player again gets this
    /// many slots per step.
    /// </summary>
    public const int MaxCommandsPerTick = 64; // Per player, per step; the rest of a flood is refused.
    public const int WaterAnnouncedEverySteps = 2;
    private readonly Dictionary<int, PlayerEntity> _players = new();
    /// <summary>
    /// Submit appends to _pendingCommands, and Tick swaps the two lists, so the batch being applied
    /// is never the list Submit is writing to.
    /// </summary>
    private List<(int PlayerId, IPlayerCommand Command)> _pendingCommands = new();
    private List<(int PlayerId, IPlayerCommand Command)> _applyingCommands = new();
    /// <summary>
    /// Holds each player's command count in the current pending buffer. It is cleared when the
    /// buffers swap, and a player's entry is removed when they leave.
    /// </summary>
    private readonly Dictionary<int, int> _pendingCommandCounts = new();
    private readonly DroppedItems _items;
    private readonly HandCrafting _crafting;
    private readonly SaplingGrowth _saplings;
    /// <summary>
    /// Registration order in the constructor is the order in which Tick, OnBlockChanged,
    /// AddJoinSnapshot, StatusOf and the restore steps visit the subsystems. StatusOf takes the
    /// first answer, so this order decides which subsystem wins.
    /// </summary>
    private readonly List<WorldSubsystem> _subsystems = new();
    /// <summary>
    /// Ids start at 1 because _blockChanger uses 0 to mean that no player made the change.
    /// </summary>
    private int _nextPlayerId = 1;
    /// <summary>
    /// ChangeBatch, DroppedItems and SaplingGrowth receive this same list in the constructor, so
    /// their events interleave with the simulation's own in the order they happen.
    /// </summary>
    internal List<IGameEvent> Events { get; } = new();
    internal ChangeBatch Changes { get; }
    /// <summary>
    /// The constructor stores the same ColumnWaterFlow instance in both Water and ColumnWater;
    /// ColumnWater exposes the concrete type for its thread count and model.
    /// </summary>
    internal WaterFlow Water { get; }
    internal ColumnWaterFlow ColumnWater { get; }
    public int WaterThreads
    {
        get => ColumnWater.Threads;
        // Clamped so the value is at least 1: setting 0 or -3 stores 1.
        set => ColumnWater.Threads = Math.Max(1, value);
    }

    public double SlowWaterStepMilliseconds { get; set; } = 10;
    internal BlockContainers ContainerBlocks { get; }
    internal MechanicalPower Power { get; }
    internal MachineActivities Activities { get; }
    internal PipeNetworks Pipes { get; }
    internal TubePost Post { get; }
    internal TorchFires Torches { get; }
    internal FallingTrees Falls { get; }
    internal BlockActions Blocks { get; }
    internal ConstructionSites Sites { get; }

    public event Action<BlockPos, BlockId>? Built;
    /// <summary>
    /// Lets internal code raise the public Built event; with no subscribers, the null-conditional
    /// call does nothing.
    /// </summary>
    internal void RaiseBuilt(BlockPos position, BlockId block) => Built?.Invoke(position, block);

    public GameWorld World { get; }
    internal BlockUpdates Updates { get; }
    public GameRules Rules { get; }
    public GameContent Content { get; }

    // The server's own limits never exceed what the item itself holds (items.json max_stack).
    public int MaxStackOf(ItemId item) => Math.Min(Rules.MaxStackSize, Content.Items.MaxStackOf(item));

    // Console commands. Replies come back through `reply`.
    public void RunConsoleCommand(string line, Action<LocalText> reply)
    {
        // Only reply is checked here; the command line itself goes to Chat.RunFromConsole
        // unchecked.
        if (reply is null) throw new ArgumentNullException(nameof(reply));
        Chat.RunFromConsole(this, line, reply,
            Events);
    }

    public ServerCommands Commands { get; } = ServerCommands.CreateDefault();

    // Empty names never count: the console's and commands aside, a player with no name through the protocol would be an administrator.
    public bool IsAdmin(PlayerEntity player) => player is not null && player.Name.Length > 0 && Admins.Contains(player.Name);

    /// <summary>
    /// The comparer ignores case, so a name matches an admin entry regardless of letter case.
    /// </summary>
    public ISet<string> Admins { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Validates the mode, then returns false with no event when nothing would change. On a real
    /// change it ends any mining in progress and queues a GameModeEvent.
    /// </summary>
    public bool SetMode(PlayerEntity player, GameMode mode)
    {
        if (player is null) throw new ArgumentNullException(nameof(player));
        if (!GameModes.IsDefined(mode)) throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown game mode.");
        if (player.Mode == mode) return false;
        player.Mode = mode;
        player.EndMining();
        Events.Add(new GameModeEvent(player.Id,
            mode));
        return true;
    }

    // Straight to the requested time. Returns how far the clock moved, in ticks.
    public long SetTimeOfDay(double timeOfDay)
    {
        // The range test is negated so that NaN fails it and throws too, since every comparison
        // with NaN is false.
        if (!(timeOfDay >= 0 && timeOfDay <= 1))
            throw new ArgumentOutOfRangeException(nameof(timeOfDay), timeOfDay, "A time of day is 0 to 1.");
        // CurrentTick is advanced by the returned amount, so timers compared against CurrentTick,
        // such as NextHealTick in Heal, see the skipped ticks as elapsed.
        long skipped = DayCycle.TicksUntil(CurrentTick, timeOfDay);
        CurrentTick += skipped;
        return skipped;
    }

    public PlayerMovementSettings Movement { get; }
    public long CurrentTick { get; private set; }
    /// <summary>
    /// A live view of the dictionary values. Adding or removing a player while it is being
    /// enumerated makes the enumeration throw.
    /// </summary>
    public IReadOnlyCollection<PlayerEntity> Players => _players.Values;

    private const int SpawnSpread = 3;
    /// <summary>
    /// SpawnSpread 3 gives a 7 by 7 grid of 49 column offsets, sorted once for every SpawnSpot
    /// call.
    /// </summary>
    private static readonly (int X, int Z)[] SpawnOrder = MakeSpawnOrder();

    /// <summary>
    /// Build order matters. Content must exist before the world is built from its blocks, and
    /// Changes must exist before OnBlockChanged is subscribed, because the handler uses it.
    /// Subsystems are registered in the order they will run each tick.
    /// </summary>
    public GameSimulation(TerrainSettings terrain, GameContent? content = null, GameRules? rules = null,
        PlayerMovementSettings? movement = null, long startTick = 0)
    {
        // A negative starting tick is clamped to 0.
        CurrentTick = Math.Max(0, startTick);
        Content = content ?? GameContent.Default;
        World = new GameWorld(terrain ?? throw new ArgumentNullException(nameof(terrain)), Content.Blocks);
        Updates = new BlockUpdates(World.Heights);
        Rules = rules ?? GameRules.Default;
        Movement = movement ?? PlayerMovementSettings.Default;
        Changes = new ChangeBatch(World, Events, Rules);
        World.BlockChanged += OnBlockChanged;
        _items = new DroppedItems(this, Events);
        _crafting = new HandCrafting(this);
        // Registered first, so water ticks and hears block changes before the other subsystems.
        Water = ColumnWater = Add(new ColumnWaterFlow(this));
        ContainerBlocks = Add(new BlockContainers(this));
        // MachineWork runs as a subsystem, but only its Activities object is kept.
        Activities = Add(new MachineWork(this)).Activities;
        Power = Add(new MechanicalPower(this));
        Pipes = Add(new PipeNetworks(this));
        Post = Add(new TubePost(this));
        Torches = Add(new TorchFires(this));
        _saplings = Add(new SaplingGrowth(this, Events));
        var wells = Add(new WellRefill(this));
        Sites = Add(new ConstructionSites(this));
        Falls = Add(new FallingTrees(this));
        Blocks = Add(new BlockActions(this));
        // WellRefill is both a ticking subsystem and a receiver of block updates.
        Updates.Register(wells);
    }

    /// <summary>
    /// Appends to the subsystem list and returns the same instance typed as T, so the constructor
    /// can register and store it in one expression.
    /// </summary>
    private T Add<T>(T subsystem) where T : WorldSubsystem
    {
        _subsystems.Add(subsystem);
        return subsystem;
    }

    /// <summary>
    /// While ChangeBatch is gathering, a change with no player attached (_blockChanger is 0) is
    /// only held for later. Any other change is announced to the batch, emitted as a
    /// BlockChangedEvent naming its changer, and passed to every subsystem in registration order.
    /// </summary>
    private void OnBlockChanged(BlockPos position, BlockId block, byte state)
    {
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

    /// <summary>
    /// Processor count minus two, clamped to 1 through 6. Examples: 4 processors give 2 threads, 16
    /// give 6, and 2 give 1.
    /// </summary>
    public static int WaterThreadsFor(int processors) => Math.Max(1, Math.Min(6, processors - 2));

    public void Tick()
    {
        // Incremented first, so every event and timer in this tick uses the new tick number.
        CurrentTick++;
        // Swap in the batch already waiting, so commands submitted while we prepare to apply are not drained.
        (_pendingCommands, _applyingCommands) = (_applyingCommands, _pendingCommands);
        _pendingCommands.Clear();
        _pendingCommandCounts.Clear();
        // The finally clears the applied batch even when Apply throws, for example on an unknown
        // command type, so the same commands are not replayed next tick.
        try
        {
            foreach (var (playerId, command) in _applyingCommands)
            {
                // Commands from a player who is no longer in the dictionary are skipped.
                if (_players.TryGetValue(playerId, out var player))
                    Apply(player, command);
            }
        }
        finally
        {
            _applyingCommands.Clear();
        }

        // Movement and healing run together for each player, after every command of this tick has
        // been applied.
        foreach (var player in _players.Values)
        {
            StepMovement(player);
            Heal(player);
        }

        foreach (var player in _players.Values)
        {
            // Reach is measured from OpenedFrom when it is set, otherwise from the container cell
            // itself. A player who moves out of reach has the container closed for them.
            if (player.OpenContainer is { } open && !Blocks.IsInReach(player, player.OpenedFrom ?? player.OpenContainer.Value))
                ContainerBlocks.Close(player);
        }

        _items.Step();

        foreach (var player in _players.Values)
            _crafting.Advance(player);

        // Subsystems tick first, then queued block updates, then the change batch settles. Only
        // after that are water surfaces announced from the positions the batch collected.
        foreach (var subsystem in _subsystems)
            subsystem.Tick();
        Updates.Tick();
        Changes.AfterTick();
        Water.AnnounceSurfaces(Events, Changes.TakeAnnounced());
        // Only what changed, every tick.
        foreach (var player in _players.Values)
            foreach (var announcer in player.Announcers)
                announcer.AnnounceChanges(Events);

        // Every 50 ticks (one second), let go of made chunks no player is near.
        if (CurrentTick % 50 == 0 && World.MadeChunkCount > 0)
        {
            _playerChunks.Clear();
            foreach (var player in _players.Values)
                _playerChunks.Add(VoxelMath.WorldToChunk(player.State.Position));
            World.LetGoOfMadeChunksFarFrom(_playerChunks);
        }
    }

    /// <summary>
    /// Reused by Tick's chunk release and cleared before each refill.
    /// </summary>
    private readonly List<ChunkPos> _playerChunks = new();
    /// <summary>
    /// Moves every queued event into the caller's list, in order, and empties the shared list.
    /// </summary>
    public void DrainEvents(List<IGameEvent> destination)
    {
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        destination.AddRange(Events);
        Events.Clear();
    }

    /// <summary>
    /// Gives a joining player the current state. For every other player it adds a join event and a
    /// state event, skipping the joiner itself, whose own join events AddPlayer already queued.
    /// Then it adds every dropped item, every planted tree, and whatever each subsystem adds.
    /// </summary>
    public void AddJoinSnapshot(int playerId, List<IGameEvent> destination)
    {
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        foreach (var player in _players.Values)
        {
            if (player.Id == playerId) continue;
            destination.Add(new PlayerJoinedEvent(player.Id, player.State, player.Name, player.Inventory.SelectedStack.Item));
            destination.Add(new PlayerStateEvent(player.Id, CurrentTick, player.State, player.LastInputSequence));
        }
        foreach (var item in Items)
            destination.Add(new ItemSpawnedEvent(item.Id, item.Stack, item.Position));
        foreach (var tree in World.PlantedTrees.All)
            destination.Add(new PlantedTreeEvent(tree, planted: true));
        foreach (var subsystem in _subsystems)
            subsystem.AddJoinSnapshot(destination);
    }

    public void AddChunkWater(ChunkPos chunk, List<IGameEvent> destination)
    {
        if (destination is null) throw new ArgumentNullException(nameof(destination));
        Water.AddChunkWater(chunk, destination);
    }

    // A player-caused block lets every adjacent reader know who wrote it; the announcement names them so their own change echo can be ignored.
    private int _blockChanger; // 0 = nobody
    /// <summary>
    /// The finally sets the changer back to 0 even when SetBlock throws.
    /// </summary>
    internal bool SetBlockBy(PlayerEntity player, BlockPos position, BlockId block, byte state = 0)
    {
        _blockChanger = player.Id;
        try { return World.SetBlock(position, block, state); }
        finally { _blockChanger = 0; }
    }

    // Server-initiated change (furnace state, farmland, a leaf though nobody stands near): no player echo.
    internal bool SetBlockByNobody(BlockPos position, BlockId block, byte state = 0)
    {
        // Keeps the previous changer so that a server change made inside a player's write restores
        // that player's attribution afterwards. While the batch is gathering, NoteBefore records
        // the cell first; OnBlockChanged then holds the change because the changer is 0.
        int previous = _blockChanger;
        _blockChanger = 0;
        if (Changes.IsGathering) Changes.NoteBefore(position);
        try { return World.SetBlock(position, block, state); }
        finally { _blockChanger = previous; }
    }

    /// <summary>
    /// When set, AddPlayer uses this column instead of asking the generator for a site near the
    /// requested one.
    /// </summary>
    public (int X, int Z)? SpawnColumn { get; set; }

    /// <summary>
    /// Builds a fresh record carrying only the name and mode: no saved position, slots or crafting,
    /// and health 0.
    /// </summary>
    public PlayerEntity AddPlayer(int spawnBlockX, int spawnBlockZ, string? name = null, GameMode mode = GameMode.Survival)
        => AddPlayer(spawnBlockX, spawnBlockZ, new PlayerRecord(name, null, null, 0, mode, false, 0, null, 0));

    /// <summary>
    /// The spawn column comes from SpawnColumn, or else from the generator near the requested
    /// column, and becomes the player's spawn point. The saved state (health, position, inventory,
    /// crafting) is applied before the player enters the dictionary. After that come the join
    /// events, the join-time announcements and a chat notice to every other player.
    /// </summary>
    public PlayerEntity AddPlayer(int spawnBlockX, int spawnBlockZ, PlayerRecord record)
    {
        if (record is null) throw new ArgumentNullException(nameof(record));
        if (!GameModes.IsDefined(record.Mode))
            throw new ArgumentOutOfRangeException(nameof(record), record.Mode, "Unknown game mode.");
        if (SpawnColumn is { } forced)
            (spawnBlockX, spawnBlockZ) = forced;
        else
        {
            var site = World.Generator.SpawnNear(spawnBlockX, spawnBlockZ);
            spawnBlockX = site.X;
            spawnBlockZ = site.Z;
        }
        // Centres the player in the block column and sets the feet at the standing height.
        var spawn = new Vector3(spawnBlockX + 0.5f, World.GetStandingHeight(spawnBlockX, spawnBlockZ),
            spawnBlockZ + 0.5f);
        // Max health is at least 1, even if the rules give 0 or less.
        int maxHealth = Math.Max(1, Rules.MaxHealth);
        var player = new PlayerEntity(_nextPlayerId++, record.Name, spawn,
            new Inventory(Rules.InventorySlots, Rules.MaxStackSize, Rules.HotbarSlots, Content.Items), record.Mode, maxHealth);
        AddAnnouncers(player);
        // A saved health above 0 is restored but capped at max health; 0 or less keeps the health
        // the new entity starts with.
        if (record.Health > 0) player.Health = Math.Min(record.Health, maxHealth);
        // A new arrival waits the full heal delay before the first regeneration.
        player.NextHealTick = CurrentTick + Rules.HealDelayTicks;
        // A saved position is used only if it is finite, above RespawnY and not inside blocks.
        // Flying is restored only when the player's current abilities allow it; otherwise the spot
        // is searched around the spawn point.
        if (record.Position is { } saved && IsFreeStandingSpot(saved))
            player.State = record.IsFlying && player.Abilities.MayFly
                ? new PlayerState(saved, Vector3.Zero, false, true)
                : PlayerState.At(saved);
        else
            player.State = PlayerState.At(SpawnSpot(spawn, player));
        player.Inventory.SetContents(record.Slots, record.SelectedSlot);
        if (record.CraftOrders.Count > 0) _crafting.Restore(player, record.CraftOrders, record.CraftProgressTicks);
        _players.Add(player.Id, player);
        // Recorded before the join event, so HeldItemEventOf does not re-announce the same item
        // right after joining.
        player.AnnouncedHeldItem = player.Inventory.SelectedStack.Item;
        Events.Add(new PlayerJoinedEvent(player.Id, player.State, player.Name, player.AnnouncedHeldItem));
        Events.Add(new PlayerStateEvent(player.Id, CurrentTick, player.State, player.LastInputSequence));
        foreach (var announcer in player.Announcers)
            announcer.AnnounceAtJoining(Events);
        var chatName = ChatNameOf(player);
        var arrival = LocalText.Of("chat.joined", chatName);
        // The player is already in the dictionary at this point, so it is skipped explicitly and
        // only others receive the arrival message.
        foreach (var other in _players.Values)
        {
            if (other.Id != player.Id)
                Events.Add(new ChatMessageEvent(arrival, other.Id));
        }
        return player;
    }

    // An empty name speaks of "A player" rather than saying so aloud.
    private static LocalText ChatNameOf(PlayerEntity player)
        => player.Name.Length > 0 ? LocalText.Literal(player.Name) : LocalText.Of("chat.a_player");

    // The table below lists each announcer once with its own event maker and cadence.
    private void AddAnnouncers(PlayerEntity player)
    {
        // Inventory.Changed marks two announcers, the full inventory and the held item. atJoining
        // chooses which ones also report during AddPlayer. The container announcer has no event
        // hooked here and is marked directly by the command handlers.
        player.InventoryAnnouncer = player.AddAnnouncer(() => CreateInventoryEvent(player), atJoining: true);
        player.Inventory.Changed += player.InventoryAnnouncer.Mark;
        player.HealthChanged += player.AddAnnouncer(() => CreateHealthEvent(player), atJoining: true).Mark;
        player.CraftQueue.Changed += player.AddAnnouncer(() => CreateCraftQueueEvent(player), atJoining: true).Mark;
        player.MiningChanged += player.AddAnnouncer(() => Blocks.MiningEventOf(player), atJoining: false).Mark;
        player.Inventory.Changed += player.AddAnnouncer(() => HeldItemEventOf(player), atJoining: false).Mark;
        player.ContainerAnnouncer = player.AddAnnouncer(() => ContainerBlocks.EventOf(player), atJoining: false);
    }

    // Observers see which tool a miner holds.
    private static IGameEvent? HeldItemEventOf(PlayerEntity player)
    {
        // Returns null while the selected item is unchanged, so inventory changes that keep the
        // held item emit nothing. Otherwise it records the new item and reports it.
        var held = player.Inventory.SelectedStack.Item;
        if (held == player.AnnouncedHeldItem) return null;
        player.AnnouncedHeldItem = held;
        return new HeldItemEvent(player.Id, held);
    }

    /// <summary>
    /// Closes the player's container while the player is still registered, drops their unapplied
    /// commands and count, and queues the left event. The chat notice is sent only if someone
    /// remains to read it.
    /// </summary>
    public bool RemovePlayer(int playerId)
    {
        if (!_players.TryGetValue(playerId, out var player)) return false;
        ContainerBlocks.Close(player);
        _players.Remove(playerId);
        _pendingCommands.RemoveAll(entry => entry.PlayerId == playerId);
        _pendingCommandCounts.Remove(playerId);
        Events.Add(new PlayerLeftEvent(playerId));
        if (_players.Count > 0)
            Events.Add(new ChatMessageEvent(LocalText.Of("chat.left", ChatNameOf(player)), 0));
        return true;
    }

    public bool TryGetPlayer(int playerId, out PlayerEntity player)
        => _players.TryGetValue(playerId, out player!);

    /// <summary>
    /// Each player gets at most MaxCommandsPerTick submissions per tick. Example: the 65th command
    /// in one tick is silently dropped. Commands for unknown ids are accepted here and skipped in
    /// Tick.
    /// </summary>
    public void Submit(int playerId, IPlayerCommand command)
    {
        if (command is null) throw new ArgumentNullException(nameof(command));
        int count = _pendingCommandCounts.TryGetValue(playerId, out var existing) ? existing : 0;
        if (count >= MaxCommandsPerTick) return; // Full for this step; the rest is dropped.
        _pendingCommandCounts[playerId] = count + 1;
        _pendingCommands.Add((playerId, command));
    }

    /// <summary>
    /// Moves are queued and chat is handled at once. Any other action waits behind the moves
    /// already queued: it is tagged with the newest queued move's sequence, or with the last
    /// applied one if only deferred actions are waiting, and runs after that move. Example: with
    /// moves 7 and 8 queued, a placement is tagged 8 and runs right after move 8 is applied.
    /// </summary>
    private void Apply(PlayerEntity player, IPlayerCommand command)
    {
        if (command is MoveCommand move)
        {
            QueueInput(player, move);
            return;
        }
        if (command is ChatCommand speech)
        {
            Chat.Accept(this, player, speech.Text, Events);
            return;
        }

        // Wait behind the moments already queued (or resting in the quarantine) rather than jump them.
        if (player.PendingInputs.Count > 0 || player.DeferredActions.Count > 0)
        {
            int queuedAfter = player.PendingInputs.Count > 0 ? LastOf(player.PendingInputs).Sequence : player.LastInputSequence;
            // When MaxDeferredActions are already waiting, the action is not queued and never
            // runs.
            if (player.DeferredActions.Count < MaxDeferredActions)
                player.DeferredActions.Enqueue((queuedAfter, command));
            return;
        }
        ApplyAction(player, command);
    }

    /// <summary>
    /// Runs waiting actions in arrival order while the front one's move has been applied. It stops
    /// at the first one still waiting, so later actions never overtake it.
    /// </summary>
    private void RunDueActions(PlayerEntity player)
    {
        while (player.DeferredActions.Count > 0 && player.DeferredActions.Peek().Queued <= player.LastInputSequence)
            ApplyAction(player, player.DeferredActions.Dequeue().Command);
    }

    private void ApplyAction(PlayerEntity player, IPlayerCommand command)
    {
        switch (command)
        {
            case BreakBlockCommand breakBlock:
                // Instant-break modes expressed the same way; the survival clients send start/stop.
                if (player.Abilities.InstantBreak) Blocks.TryBreak(player, breakBlock.Block);
                break;
            case StartMiningCommand mining:
                Blocks.StartMining(player, mining.Block);
                break;
            case StopMiningCommand:
                player.EndMining();
                break;
            case SwingCommand:
                Blocks.TrySwing(player);
                break;
            case PlaceBlockCommand place:
                Blocks.TryPlace(player, place);
                break;
            case ScoopWaterCommand scoop:
                Blocks.TryScoop(player, scoop.Cell);
                break;
            case SelectSlotCommand select:
                // If SelectSlot leaves a different slot selected than the one asked for, the
                // inventory is re-announced so the client's selection is corrected.
                if (select.Slot != player.Inventory.SelectedSlot)
                {
                    player.Inventory.SelectSlot(select.Slot);
                    if (player.Inventory.SelectedSlot != select.Slot)
                        player.InventoryAnnouncer!.Mark();
                }
                break;
            case MoveItemCommand move:
            {
                // The open container's block and its machine's chosen recipe are passed to the
                // move rules; with no container, these are Air and None.
                var openBlock = player.OpenContainer is { } open ? World.GetBlock(open) : BlockId.Air;
                var openFuel = player.OpenContainer is { } fuel && TryGetMachine(fuel, out var proc)
                    ? proc.Chosen : RecipeId.None;
                // On a refused move, the inventory and any open container are marked so the client
                // receives the true contents in place of its guess.
                if (!InteractionRules.TryMove(Content, move, player.Inventory, player.OpenContainerContents, openBlock, openFuel))
                {
                    player.InventoryAnnouncer!.Mark();
                    if (player.OpenContainerContents is not null)
                        player.ContainerAnnouncer!.Mark();
                }
                break;
            }
            case OpenContainerCommand open:
                // The distance check lets the body keep its request simple; outside it the click reads as missing its target.
                if (Blocks.CanReach(player, open.Block))
                    ContainerBlocks.Open(player, BuildCells.MainOf(World, open.Block), open.Block);
                break;
            case CloseContainerCommand:
                ContainerBlocks.Close(player);
                break;
            case ServeBlockCommand serve:
                Serve(player, serve);
                break;
            case StoreAlikeCommand:
                // Only for a plain container that is not a machine. If nothing alike was stored,
                // the player alone is told.
                if (player.OpenContainerContents is not null && player.OpenContainer is { } opened
                    && World.Blocks.MachineTypeOf(World.GetBlock(opened)) == null
                    && InteractionRules.StoreAlike(player.Inventory, player.OpenContainerContents) == 0)
                    Events.Add(new ChatMessageEvent(LocalText.Of("chat.store_nothing_alike"), player.Id));
                break;
            case ChooseRecipeCommand choose:
                if (player.OpenContainer is { } selected && ContainerBlocks.TryGetMachine(selected, out var machine))
                {
                    // A construction site's recipe is chosen through ConstructionSites; any other
                    // machine chooses it directly from the content recipes.
                    if (machine.Type.IsSite) Sites.Choose(player, selected, machine, choose.Recipe);
                    else machine.Choose(Content.Recipes, choose.Recipe);
                }
                break;
            case InspectBlockCommand inspect:
                // Inspection works within reach, or on the container the player already has open.
                if (Blocks.CanReach(player, inspect.Block) || player.OpenContainer == inspect.Block)
                    Events.Add(new BlockStatusEvent(player.Id, inspect.Block, StatusOf(BuildCells.MainOf(World, inspect.Block))));
                break;
            case DropItemCommand drop:
                TryDrop(player, drop);
                break;
            case TakeItemCommand take:
                // A refused take re-announces the inventory to correct the client.
                if (!TryTake(player, take))
                    player.InventoryAnnouncer!.Mark();
                break;
            case CraftCommand craft:
                _crafting.TryCraft(player, craft);
                break;
            case CancelCraftCommand cancel:
                _crafting.TryCancel(player, cancel);
                break;
            default:
                // The throw also stops the rest of this tick's batch; Tick's finally still clears
                // it.
                throw new ArgumentException($"Unknown command type {command.GetType().Name}.", nameof(command));
        }
    }

    /// <summary>
    /// Works on the main cell of a multi-cell build and needs both reach and a container there.
    /// Putting held items goes to a construction site or through the general rules; taking collects
    /// products. When nothing moved, only that player gets a chat message.
    /// </summary>
    private void Serve(PlayerEntity player, ServeBlockCommand serve)
    {
        var cell = BuildCells.MainOf(World, serve.Block);
        if (!Blocks.CanReach(player, serve.Block) || !ContainerBlocks.TryGet(cell, out var contents))
            return;
        var type = World.Blocks.MachineTypeOf(World.GetBlock(cell));
        bool done = serve.Action == ServeAction.PutHeld
            ? type is { IsSite: true }
                ? Sites.TryDeliverHeld(player, cell)
                : InteractionRules.PutHeld(Content, player.Inventory, contents, type) > 0
            : InteractionRules.TakeProducts(contents, type, player.Inventory) > 0;
        if (!done)
            Events.Add(new ChatMessageEvent(LocalText.Of(serve.Action == ServeAction.PutHeld ? "chat.serve_nothing_fits" : "chat.serve_nothing_to_take"), player.Id));
    }

    private void StepMovement(PlayerEntity player)
    {
        // The budget is refilled before any stepping, so a player with queued moves can always
        // take at least one per tick.
        player.InputBudget = Math.Min(player.InputBudget + 1f, MaxInputBudget);
        // Runs here as well as after each move, so actions waiting on already-applied moves still
        // run in ticks with no move to take.
        RunDueActions(player); // Deferred actions whose moment has no steps this tick (starvation).

        int stepped = 0; // D1.1: the budget caps the work, not a player's throughput — a starved stretch cannot buy ~50 steps at once.
        // Each move sets LastInputSequence before stepping, and due actions run right after, so an
        // action sees the position its move produced.
        while (player.PendingInputs.Count > 0 && player.InputBudget >= 1f && stepped < MaxInputsPerTick)
        {
            var move = player.PendingInputs.Dequeue();
            player.InputBudget -= 1f;
            player.LastInputSequence = move.Sequence;
            player.AppliedInputs++;
            StepPlayer(player, move.Input);
            stepped++;
            RunDueActions(player);
        }
        // Resets on any stepped move; otherwise counts up until the idle step in the next lines
        // begins.
        player.StarvedTicks = stepped > 0 ? 0 : player.StarvedTicks + 1;
        if (player.StarvedTicks > MaxStarvedTicks)
            StepPlayer(player, default);

        // Mining advances and a state event is sent every tick, whether or not the player moved.
        Blocks.AdvanceMining(player);
        Events.Add(new PlayerStateEvent(player.Id, CurrentTick, player.State, player.LastInputSequence));
    }

    private void StepPlayer(PlayerEntity player, PlayerInput input)
    {
        // Uses a fixed step of 0.02 seconds, matching the 50 ticks per second implied by Tick's
        // once-per-second chunk release.
        var next = PlayerMovement.Step(player.State, input, 0.02f, World.Queries.Collision, Movement, player.Abilities.MayFly);
        // A step that would drop below RespawnY is not stored. A player who takes damage dies
        // without dropping items; any other mode is simply respawned.
        if (next.Position.Y < RespawnY)
        {
            // Only a hurtable mode hears it: a throw into the void stays a death.
            if (player.Abilities.TakesDamage)
                Die(player, "chat.fell_out_of_world", dropInventory: false);
            else
                Respawn(player);
            return;
        }
        player.State = next;
        player.YawDegrees = input.YawDegrees; // The finalized facing the step was taken with.
        TrackFall(player);
    }

    // The apex of a fall, tracked while a hurtable player is neither grounded nor in water; the landing takes the highest point.
    private void TrackFall(PlayerEntity player)
    {
        // Flying, water, or a mode without damage clears the fall. While airborne, the highest Y
        // is kept. On landing, the drop from that apex to the landing height becomes damage.
        // Example: an apex at 20 and a landing at 12 give an 8-block fall.
        var state = player.State;
        if (state.IsFlying || !player.Abilities.TakesDamage
            || PlayerMovement.IsInWater(state.Position, World.Queries.Collision, Movement))
            player.FallStartY = null;
        else if (!state.IsGrounded)
            player.FallStartY = Math.Max(player.FallStartY ?? state.Position.Y, state.Position.Y);
        else if (player.FallStartY is { } fromY)
        {
            float blocks = fromY - state.Position.Y;
            player.FallStartY = null;
            Hurt(player, FallDamage(blocks, Rules), "chat.fell_from_high");
        }
    }

    // D8.2: whole points, so clients agree exactly; past the safe fall the points are round-half-away-from-zero of the overshoot rate.
    public static int FallDamage(float blocks, GameRules rules)
    {
        if (rules is null) throw new ArgumentNullException(nameof(rules));
        // Example with SafeFallBlocks 3 and FallDamagePerBlock 1.5: a 5.5-block fall overshoots by
        // 2.5, and 3.75 rounds to 4 points. A fall of 3 or fewer blocks gives 0.
        float overshoot = blocks - rules.SafeFallBlocks;
        return overshoot <= 0 ? 0 : (int)Math.Round(overshoot * rules.FallDamagePerBlock, MidpointRounding.AwayFromZero);
    }

    private void Hurt(PlayerEntity player, int damage, string deathKey)
    {
        // Zero or negative damage changes nothing, not even the heal timer.
        if (damage <= 0) return;
        player.NextHealTick = CurrentTick + Rules.HealDelayTicks; // A blow restarts the quiet.
        // Health is clamped at 0. Reaching 0 kills the player and drops their inventory.
        player.Health = Math.Max(0, player.Health - damage);
        if (player.Health == 0)
            Die(player, deathKey, true);
    }

    private void Heal(PlayerEntity player)
    {
        // Only a hurtable mode heals through ticks; a just-switched mode keeps what the old one paid for.
        if (player.Health >= player.MaxHealth || !player.Abilities.TakesDamage || CurrentTick < player.NextHealTick) return;
        player.Health++;
        player.NextHealTick = CurrentTick + Math.Max(1, Rules.HealIntervalTicks);
    }

    private void Die(PlayerEntity player, string deathKey, bool dropInventory)
    {
        // Crafting is cancelled before the slots are thrown, and it receives dropInventory too.
        _crafting.CancelAll(player, dropInventory);
        var middle = player.State.Position + new Vector3(0, Movement.Height * 0.5f, 0);
        int count = 0;
        // Spread by the golden angle.
        for (int slot = 0; slot < player.Inventory.SlotCount && dropInventory; slot++)
        {
            var stack = player.Inventory.GetSlot(slot);
            if (stack.IsEmpty) continue;
            // 2.39996 radians is the golden angle, so successive stacks fan out evenly. Each stack
            // leaves at horizontal speed 2 and upward speed 4 from the body's middle.
            double angle = count++ * 2.39996;
            var velocity = new Vector3((float)Math.Sin(angle) * 2f, 4f, (float)Math.Cos(angle) * 2f);
            SpawnItem(stack, middle, velocity, Rules.ThrownItemPickupDelayTicks);
        }
        // The inventory is cleared even when nothing was dropped, so a fall out of the world loses
        // the items.
        player.Inventory.Clear();
        Events.Add(new PlayerDiedEvent(player.Id, player.State.Position));
        Events.Add(new ChatMessageEvent(LocalText.Of(deathKey, ChatNameOf(player)), 0));
        Respawn(player);
    }

    private void Respawn(PlayerEntity player)
    {
        // Returns to the stored spawn point, clears any tracked fall and mining, and restores full
        // health.
        player.State = PlayerState.At(SpawnSpot(player.SpawnPoint, player));
        player.FallStartY = null;
        player.EndMining();
        player.Health = player.MaxHealth;
    }

    // By increasing distance, then row, then column.
    private static (int X, int Z)[] MakeSpawnOrder()
    {
        // Example order: the offset (0,0) first, then at distance 1 the offsets (0,-1), (-1,0),
        // (1,0) and (0,1).
        var order = new List<(int X, int Z)>();
        for (int dz = -SpawnSpread; dz <= SpawnSpread; dz++)
            for (int dx = -SpawnSpread; dx <= SpawnSpread; dx++)
                order.Add((dx, dz));
        order.Sort((a, b) =>
        {
            int byReach = (a.X * a.X + a.Z * a.Z).CompareTo(b.X * b.X + b.Z * b.Z);
            return byReach != 0 ? byReach : (a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
        });
        return order.ToArray();
    }

    private Vector3 SpawnSpot(Vector3 spawnPoint, PlayerEntity placed)
    {
        // If the spawn column has no standing height below MaxY, the given point is kept as it is.
        // Neighbouring columns are skipped when they have no standing spot or differ by more than
        // one block in height. A candidate must be clear of blocks, not in water and not
        // overlapping another player. If none qualifies, the centre spot is returned anyway.
        int column = (int)Math.Floor(spawnPoint.X), row = (int)Math.Floor(spawnPoint.Z);
        int standing = World.GetStandingHeight(column, row);
        var spot = standing >= World.Heights.MaxY ? spawnPoint : new Vector3(spawnPoint.X, standing, spawnPoint.Z);
        foreach (var (dx, dz) in SpawnOrder)
        {
            var position = spot;
            if (dx != 0 || dz != 0)
            {
                int y = World.GetStandingHeight(column + dx, row + dz);
                if (y >= World.Heights.MaxY || MathF.Abs(y - spot.Y) > 1) continue;
                position = new Vector3(column + dx + 0.5f, y, row + dz + 0.5f);
            }
            if (IsFreeStandingSpot(position)
                && !World.Queries.Collision.HoldsWater(VoxelMath.WorldToBlock(position))
                && !OverlapsAnotherPlayer(position, placed))
                return position;
        }
        return spot;
    }

    /// <summary>
    /// Uses ReferenceEquals so the player being placed is excluded even while already registered,
    /// as in Respawn.
    /// </summary>
    private bool OverlapsAnotherPlayer(Vector3 feet, PlayerEntity placed)
    {
        var ours = PlayerMovement.GetBounds(feet, Movement);
        foreach (var other in _players.Values)
        {
            if (!ReferenceEquals(other, placed)
                && ours.Intersects(PlayerMovement.GetBounds(other.State.Position, Movement)))
                return true;
        }
        return false;
    }

    private static void QueueInput(PlayerEntity player, MoveCommand move)
    {
        // A move whose sequence is not newer than the newest queued or applied one is ignored.
        // Example: with 10 moves queued as 11 to 20, adding 21 drops 11.
        int newestQueued = player.PendingInputs.Count > 0 ? LastOf(player.PendingInputs).Sequence : player.LastInputSequence;
        if (move.Sequence <= newestQueued) return; // Already applied, or queued during a reconnection catch-up overlap.
        player.PendingInputs.Enqueue(move);
        // More queued than this means starved and now behind; drop the oldest.
        while (player.PendingInputs.Count > MaxQueuedInputs)
            player.PendingInputs.Dequeue();
    }

    /// <summary>
    /// Walks the whole queue to reach its tail. Callers use it only after checking that the queue
    /// is not empty.
    /// </summary>
    private static MoveCommand LastOf(Queue<MoveCommand> queue)
    {
        MoveCommand? last = null;
        foreach (var m in queue) last = m;
        return last!;
    }

    // Only a mode that may take any item, only into their own bag.
    private bool TryTake(PlayerEntity player, TakeItemCommand command)
    {
        // Needs the MayTakeAnyItem ability and a known item, and succeeds only if at least one
        // item went into the slot.
        if (!player.Abilities.MayTakeAnyItem || !Content.Items.TryGet(command.Item, out _)) return false;
        return player.Inventory.PutIntoSlot(command.Slot, command.Item, command.Count) > 0;
    }

    // Throws up to the requested count from a slot, from just below the eye, toward the facing.
    private bool TryDrop(PlayerEntity player, DropItemCommand command)
    {
        // Asks for at most the slot's count; with nothing to drop, it returns without touching the
        // inventory. A yaw of 0 throws toward +Z.
        if (command.Slot >= player.Inventory.SlotCount) return false;
        var stack = player.Inventory.GetSlot(command.Slot);
        int count = Math.Min(command.Count, stack.Count);
        if (count <= 0) return false;
        double radians = command.YawDegrees * (Math.PI / 180.0);
        var direction = new Vector3((float)Math.Sin(radians), 0f, (float)Math.Cos(radians));
        var spawn = PlayerMovement.GetEyePosition(player.State.Position, Movement) - new Vector3(0, RenderOffsets.ThrownItemDrop, 0);
        // The throw speed is added to an upward push of 3 and to the player's own velocity, so
        // items thrown while running keep the run's speed.
        var velocity = direction * Rules.ItemThrowSpeed + new Vector3(0, 3, 0) + player.State.Velocity;
        // The stack is taken out of the slot before the item is spawned, so the world never holds
        // the same items twice.
        player.Inventory.RemoveFromSlot(command.Slot, count);
        SpawnItem(stack.WithCount(count), spawn, velocity, Rules.ThrownItemPickupDelayTicks, thrower: player.Id);
        return true;
    }

    // The void safety net's line, below the world's box.
    public float RespawnY => World.Heights.MinY - Rules.RespawnBelowWorld;

    /// <summary>
    /// Rejects NaN and infinite components, so a corrupt saved position fails IsFreeStandingSpot.
    /// </summary>
    internal static bool IsFinite(Vector3 v)
        => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);

    /// <summary>
    /// Requires a finite position above RespawnY where the player's bounding box overlaps no solid
    /// block.
    /// </summary>
    private bool IsFreeStandingSpot(Vector3 feet)
    {
        if (!IsFinite(feet) || feet.Y < RespawnY) return false;
        return !VoxelCollision.Overlaps(PlayerMovement.GetBounds(feet, Movement), World.Queries.Collision);
    }

    private static InventoryEvent CreateInventoryEvent(PlayerEntity player)
        => new(player.Id, player.Inventory.GetSnapshot(), player.Inventory.SelectedSlot);

    private static HealthEvent CreateHealthEvent(PlayerEntity player)
        => new(player.Id, player.Health, player.MaxHealth);

    private static CraftQueueEvent CreateCraftQueueEvent(PlayerEntity player)
        => new(player.Id, player.CraftQueue.GetSnapshot(), player.CraftQueue.ProgressTicks);

    public long WaterSteps => Water.Steps;
    public int WaterElementsAsleep => Water.ElementsAsleep;
    public int WaterElementsAwake => Water.ElementsAwake;
    public int LastWaterStepChanges => Water.LastStepChanges;

    public FarWaterCensus WaterFrozenCensus()
    {
        var model = ColumnWater.Model;
        var (frozenFirst, frozenSecond, frozenThird, frozenFourth) = model.FrozenCensus();
        // The total count is the awake elements plus the sleeping ones.
        return new FarWaterCensus(CurrentTick, model.HasFrozen, Water.ElementsAwake, Water.ElementsAwake + Water.ElementsAsleep,
            frozenFirst, frozenSecond, frozenThird, model.ZoneCount, frozenFourth, model.Thaws, model.FrozenInMotion, model.FrozenTook);
    }

    public ulong WaterFingerprint() => ColumnWater.Model.Fingerprint();
    public int WaterWindow => ColumnWater.Model.Window;
    public double LastWaterStepMilliseconds => Water.LastStepMilliseconds;
    public WaterStepSummary LastWaterStep => Water.LastStep;
    public double WaterStepMillisecondsTotal => Water.TotalStepMilliseconds;
    public int TakeSlowWaterSteps(out WaterStepSummary slowest) => Water.TakeSlowSteps(out slowest);
    public int PendingBlockUpdates => Updates.PendingCount;

    public DroppedItem SpawnItem(ItemStack stack, Vector3 position, Vector3 velocity = default,
        int pickupDelayTicks = 0, int ageTicks = 0, int thrower = 0)
        => _items.Spawn(stack, position, velocity, pickupDelayTicks, ageTicks, thrower);

    public IReadOnlyCollection<DroppedItem> Items => _items.All;
    public bool TryGetItem(int itemId, out DroppedItem item) => _items.TryGet(itemId, out item!);

    public IEnumerable<KeyValuePair<BlockPos, Inventory>> Containers => ContainerBlocks.All;
    public bool TryGetContainer(BlockPos position, out Inventory contents) => ContainerBlocks.TryGet(position, out contents!);
    public bool TryGetMachine(BlockPos position, out MachineProcess process) => ContainerBlocks.TryGetMachine(position, out process!);

    // Whichever subsystem knows the block first.
    public BlockStatus StatusOf(BlockPos position)
    {
        // The first subsystem in registration order that knows the position gives the status.
        foreach (var subsystem in _subsystems)
            if (subsystem.TryGetStatus(position, out var status)) return status;
        return BlockStatus.Nothing;
    }

    public IEnumerable<KeyValuePair<BlockPos, int>> GrowingSaplings => _saplings.All;
    public bool TryGetSaplingGrown(BlockPos position, out int ticks) => _saplings.TryGetGrown(position, out ticks);
    public int SaplingTicksNeeded(BlockPos position) => _saplings.TicksNeeded(position);
    /// <summary>
    /// The same restore with no saved torches.
    /// </summary>
    public void RestorePlants(IEnumerable<KeyValuePair<BlockPos, int>> saplings, IEnumerable<TreeShape> trees)
        => RestoreTorchesAndPlants(Array.Empty<KeyValuePair<BlockPos, int>>(), saplings, trees);

    /// <summary>
    /// Saved torches and saplings are handed over first. Then every subsystem lists the block kinds
    /// it needs, the world is scanned once for all of them, and the scan is timed. FindBlocks'
    /// lists are matched to kinds by index. If two subsystems list the same kind, the later list is
    /// kept. Finally every subsystem restores from the found cells.
    /// </summary>
    public void RestoreTorchesAndPlants(IEnumerable<KeyValuePair<BlockPos, int>>? torches, IEnumerable<KeyValuePair<BlockPos, int>> saplings, IEnumerable<TreeShape> trees)
    {
        Torches.TakeSaved(torches ?? throw new ArgumentNullException(nameof(torches)));
        _saplings.TakeSaved(saplings ?? throw new ArgumentNullException(nameof(saplings)),
            trees ?? throw new ArgumentNullException(nameof(trees)));
        var sought = new List<BlockId>();
        foreach (var subsystem in _subsystems) subsystem.AddSought(World.Blocks, sought);
        long sightingStarted = System.Diagnostics.Stopwatch.GetTimestamp();
        var found = World.FindBlocks(sought.ToArray());
        SoughtMilliseconds = SimulationTime.MillisecondsSince(sightingStarted);
        var byKind = new Dictionary<BlockId, List<BlockPos>>();
        for (int i = 0; i < sought.Count; i++) byKind[sought[i]] = found[i];
        var cells = new FoundBlocks(byKind);
        foreach (var subsystem in _subsystems) subsystem.Restore(cells);
    }

    public int BuildPartsClearedAtOpen => Sites.PartsClearedAtOpen;

    // How long the last restore's sighting took.
    internal double SoughtMilliseconds { get; private set; }
    /// <summary>
    /// Reports zeros unless Water is a ColumnWaterFlow.
    /// </summary>
    internal void WaterReadMilliseconds(out double decoded, out double whole)
        => (decoded, whole) = Water is ColumnWaterFlow native
            ? (native.DecodeMilliseconds, native.ReadMilliseconds) : (0d, 0d);

    public void WaterFlowThrough(BlockPos cell, out int downLitersPerSecond, out int sideLitersPerSecond)
        => Water.FlowThrough(cell, out downLitersPerSecond, out sideLitersPerSecond);

    internal void TakeSavedWater(WaterRecords saved, long savedTick) => Water.TakeSaved(saved, savedTick);
    /// <summary>
    /// Records are prepared with the current tick, and WaterSaveFailed hands the same records back
    /// when writing them fails.
    /// </summary>
    internal WaterRecords PrepareWaterSave() => Water.PrepareSave(CurrentTick);
    internal void WaterSaveFailed(WaterRecords records) => Water.SaveFailed(records);

    public int TakeOverWorldWater() => Water.TakeOverWorldWater();
    public int PipeNetworkCount => Pipes.NetworkCount;
    public bool TryGetPowerNetwork(BlockPos position, out int supplyWatts, out int demandWatts, out int speed)
        => Power.TryGetNetwork(position, out supplyWatts, out demandWatts, out speed);
    public bool TryGetWaterWheel(BlockPos axle, out int fallingLitersPerSecond, out int flowingLitersPerSecond, out int watts)
        => Power.TryGetWheel(axle, out fallingLitersPerSecond, out flowingLitersPerSecond, out watts);

    public IEnumerable<KeyValuePair<BlockPos, int>> BurningTorches => Torches.All;
    public bool TryGetTorchTicksLeft(BlockPos position, out int ticksLeft) => Torches.TryGetTicksLeft(position, out ticksLeft);

    public IEnumerable<TubeCapsule> PostCapsules => Post.Capsules;
    public void RestoreCapsules(IEnumerable<TubeCapsule> capsules)
        => Post.TakeSaved(capsules ?? throw new ArgumentNullException(nameof(capsules)));

    /// <summary>
    /// The machine state defaults to default(MachineState) when none is given.
    /// </summary>
    public void RestoreContainer(BlockPos position, IReadOnlyList<ItemStack> slots, MachineState machine = default)
    {
        if (slots is null) throw new ArgumentNullException(nameof(slots));
        ContainerBlocks.Restore(position, slots, machine);
    }
}
