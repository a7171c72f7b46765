/*
 * Defines the immutable events the simulation emits (each an IGameEvent), the small value structs
 * they carry, and a few simulation pieces: a subsystem that holds dropped stacks until a tick, a
 * census of far water that renders itself as text, content catalogs, per-mode abilities and
 * tunable rules. Event constructors check their arguments, so a built event already obeys its
 * ranges. GameEventRouting then sorts any event into private or shared by its player id and, for
 * water, by tile. FallingTrees takes stacks through Wait and releases them on a later Tick through
 * the simulation's item spawning, reading pop speed and pickup delay from the simulation's rules.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// An immutable pair, built only through its constructor; unlike the other structs here it has
    /// no custom equality.
    /// </summary>
    public readonly struct NetworkTurning
    {
        public NetworkTurning(BlockPos anchor, int turning)
        {
            Anchor = anchor;
            Turning = turning;
        }

        public BlockPos Anchor { get; }
        public int Turning { get; }
    }

    /// <summary>A tree felled by a player, falling as <see cref="Fall"/> describes.</summary>
    public sealed class TreeFellEvent : IGameEvent
    {
        public TreeFellEvent(TreeFall fall)
        {
            Fall = fall;
        }

        public TreeFall Fall { get; }
    }

    public sealed class MechanicalTurningEvent : IGameEvent
    {
        /// <summary>
        /// Throws ArgumentNullException on a null list, while an empty list is accepted. Only the
        /// reference is stored, so later changes to the caller's list show through Networks.
        /// </summary>
        public MechanicalTurningEvent(IReadOnlyList<NetworkTurning> networks, bool complete)
        {
            Networks = networks ?? throw new ArgumentNullException(nameof(networks));
            Complete = complete;
        }

        public IReadOnlyList<NetworkTurning> Networks { get; }

        public bool Complete { get; }
    }

    /// <summary>
    /// Two changes are equal only when both position and activity match, and equal changes give
    /// equal hashes because the hash is built from those same two fields.
    /// </summary>
    public readonly struct MachineActivityChange : IEquatable<MachineActivityChange>
    {
        public MachineActivityChange(BlockPos position, MachineActivity activity)
        {
            Position = position;
            Activity = activity;
        }

        public BlockPos Position { get; }
        public MachineActivity Activity { get; }

        public bool Equals(MachineActivityChange other) =>
            Position == other.Position && Activity == other.Activity;
        public override bool Equals(object obj) => obj is MachineActivityChange c && Equals(c);
        /// <summary>
        /// Multiplies the position's hash by 31 and adds the activity as a byte. Distinct changes
        /// may still collide, which equality settles.
        /// </summary>
        public override int GetHashCode() => Position.GetHashCode() * 31 + (byte)Activity;
        public override string ToString() => $"{Position}: {Activity}";
    }

    public sealed class MachineActivityEvent : IGameEvent
    {
        /// <summary>
        /// Throws on a null list, as MechanicalTurningEvent does; the list is kept by reference.
        /// </summary>
        public MachineActivityEvent(IReadOnlyList<MachineActivityChange> changes, bool complete)
        {
            Changes = changes ?? throw new ArgumentNullException(nameof(changes));
            Complete = complete;
        }

        public IReadOnlyList<MachineActivityChange> Changes { get; }

        public bool Complete { get; }
    }

    /// <summary>
    /// Equality and hashing cover all three fields, so two builds at one position with different
    /// blocks or eighths are distinct values.
    /// </summary>
    public readonly struct SiteBuild : IEquatable<SiteBuild>
    {
        public const int Courses = 8;

        public SiteBuild(BlockPos position, BlockId block, int eighths)
        {
            Position = position;
            Block = block;
            Eighths = eighths;
        }

        public BlockPos Position { get; }

        public BlockId Block { get; }
        public int Eighths { get; }

        public bool Equals(SiteBuild other) =>
            Position.Equals(other.Position) && Block == other.Block && Eighths == other.Eighths;
        public override bool Equals(object obj) => obj is SiteBuild s && Equals(s);
        /// <summary>
        /// Mixes the position hash, the block cast to byte and scaled by 9, and the eighths. Equal
        /// builds always hash equal; unequal ones may collide.
        /// </summary>
        public override int GetHashCode() => Position.GetHashCode() * 31 + (byte)Block * 9 + Eighths;
    }

    public sealed class SitesBuildingEvent : IGameEvent
    {
        public SitesBuildingEvent(IReadOnlyList<SiteBuild> sites)
        {
            // Null is rejected; an empty list is allowed.
            Sites = sites ?? throw new ArgumentNullException(nameof(sites));
        }

        public IReadOnlyList<SiteBuild> Sites { get; }
    }

    /// <summary>
    /// Equal only when station, item, count, progress and speed all match.
    /// </summary>
    public readonly struct CapsuleNews : IEquatable<CapsuleNews>
    {
        public CapsuleNews(BlockPos station, ItemId item, int count, int progress, int speed)
        {
            Station = station;
            Item = item;
            Count = count;
            Progress = progress;
            Speed = speed;
        }

        public BlockPos Station { get; }
        public ItemId Item { get; }
        public int Count { get; }
        public int Progress { get; }
        public int Speed { get; }

        public bool Equals(CapsuleNews other) => Station.Equals(other.Station) &&
            Item == other.Item && Count == other.Count && Progress == other.Progress && Speed == other.Speed;
        public override bool Equals(object obj) => obj is CapsuleNews c && Equals(c);
        /// <summary>
        /// Adds weighted fields onto the station's scaled hash; collisions are possible and
        /// resolved by Equals.
        /// </summary>
        public override int GetHashCode() => Station.GetHashCode() * 31 +
            (int)Item * 7 + Count + Progress * 3 + Speed;
    }

    /// <summary>
    /// Throws on a null list and keeps the caller's list by reference.
    /// </summary>
    public sealed class CapsulesEvent : IGameEvent
    {
        public CapsulesEvent(IReadOnlyList<CapsuleNews> capsules)
        {
            Capsules = capsules ?? throw new ArgumentNullException(nameof(capsules));
        }

        public IReadOnlyList<CapsuleNews> Capsules { get; }
    }

    public readonly struct SurfaceNews : IEquatable<SurfaceNews>
    {
        public const int MostDelta = 31;

        /// <summary>
        /// Private, so values come only from the four factories below. Each factory zeroes the
        /// fields its kind does not use. Column must lie in 0..255 (a 16 by 16 tile), delta in
        /// -31..31 and level in 0..WaterSurfaces.MostLevel; anything else throws
        /// ArgumentOutOfRangeException. Checking first makes the narrowing casts below lossless.
        /// Example: Moved(17, -5) gives column 17, kind Level, delta -5, level 0, flow 0, while
        /// Moved(17, 40) throws.
        /// </summary>
        SurfaceNews(int column, SurfaceNewsKind kind, int delta, int level, byte flow)
        {
            if (column < 0 || column >= 16 * 16)
                throw new ArgumentOutOfRangeException(nameof(column), column, "A column of a tile.");
            if (delta < -MostDelta || delta > MostDelta)
                throw new ArgumentOutOfRangeException(nameof(delta), delta, $"At most {MostDelta} sixty-fourths either way.");
            if (level < 0 || level > WaterSurfaces.MostLevel)
                throw new ArgumentOutOfRangeException(nameof(level), level, "A level in 15 bits.");
            Column = (byte)column;
            Kind = kind;
            Delta = (sbyte)delta;
            Level = (ushort)level;
            Flow = flow;
        }

        /// <summary>
        /// Carries a full level and flow for one column, with no delta.
        /// </summary>
        public static SurfaceNews Whole(int column, int level, byte flow) =>
            new(column, SurfaceNewsKind.Whole, 0, level, flow);

        /// <summary>
        /// Carries only a level change, so Level and Flow are zero.
        /// </summary>
        public static SurfaceNews Moved(int column, int delta) =>
            new(column, SurfaceNewsKind.Level, delta, 0, 0);

        /// <summary>
        /// Carries both a level change and a new flow; Level stays zero.
        /// </summary>
        public static SurfaceNews MovedAndFlows(int column, int delta, byte flow) =>
            new(column, SurfaceNewsKind.LevelAndFlow, delta, 0, flow);

        /// <summary>
        /// Carries a flow alone, with zero delta and level.
        /// </summary>
        public static SurfaceNews Flows(int column, byte flow) =>
            new(column, SurfaceNewsKind.Flow, 0, 0, flow);

        public byte Column { get; }
        public SurfaceNewsKind Kind { get; }

        /// <summary>On <see cref="SurfaceNewsKind.Level"/> and
        /// <see cref="SurfaceNewsKind.LevelAndFlow"/>, of a sixty-fourth.</summary>
        public sbyte Delta { get; }

        /// <summary>On <see cref="SurfaceNewsKind.Whole"/>, of a sixty-fourth.</summary>
        public ushort Level { get; }

        /// <summary>On <see cref="SurfaceNewsKind.Whole"/>,
        /// <see cref="SurfaceNewsKind.LevelAndFlow"/> and
        /// <see cref="SurfaceNewsKind.Flow"/>.</summary>
        public byte Flow { get; }

        /// <summary>
        /// Equality compares all five fields, including the ones a kind leaves at zero.
        /// </summary>
        public bool Equals(SurfaceNews other) => Column == other.Column &&
            Kind == other.Kind && Delta == other.Delta && Level == other.Level && Flow == other.Flow;
        public override bool Equals(object obj) => obj is SurfaceNews n && Equals(n);
        /// <summary>
        /// Packs the fields into one int by shifting them apart and combining with XOR. Equal
        /// values give equal hashes.
        /// </summary>
        public override int GetHashCode() =>
            (Column << 24) ^ ((int)Kind << 22) ^ (Delta << 16) ^ (Level << 1) ^ Flow;
        public override string ToString() =>
            $"{Column}: {Kind} {Delta} {Level} {Flow}";
    }

    /// <summary>
    /// The constructor caps the list at MostNews, so a producer with more columns to report must
    /// split them across several events.
    /// </summary>
    public sealed class WaterSurfaceEvent : IGameEvent
    {
        /// <summary>The most runs one event carries.</summary>
        public const int MostNews = 255;

        /// <summary>
        /// Checks null before the count, so a null list always throws ArgumentNullException and
        /// never reaches the count check. A list of 256 entries throws ArgumentException. Each
        /// entry was already range-checked by SurfaceNews's constructor.
        /// </summary>
        public WaterSurfaceEvent(ChunkPos tile, IReadOnlyList<SurfaceNews> news, bool complete)
        {
            News = news ?? throw new ArgumentNullException(nameof(news));
            if (news.Count > MostNews)
                throw new ArgumentException($"At most {MostNews} entries in one event.", nameof(news));
            Tile = tile;
            Complete = complete;
        }

        /// <summary>Which tile the columns are of.</summary>
        public ChunkPos Tile { get; }

        public IReadOnlyList<SurfaceNews> News { get; }

        /// <summary>
        /// Set by the producer; the constructor attaches no rule to it.
        /// </summary>
        public bool Complete { get; }
    }

    public sealed class ContainerEvent : IGameEvent
    {
        /// <summary>
        /// A null position means the container is closing. The block then becomes Air, Slots
        /// becomes the shared empty array and Machine becomes default, whatever was passed. An open
        /// event with null slots also gets the empty array, so Slots is never null.
        /// </summary>
        public ContainerEvent(int playerId, BlockPos? position, BlockId block, IReadOnlyList<ItemStack> slots,
            MachineState machine = default)
        {
            PlayerId = playerId;
            Position = position;
            Block = position is null ? BlockId.Air : block;
            Slots = position is null || slots is null ? None : slots;
            Machine = position is null ? default : machine;
        }

        public MachineState Machine { get; }

        /// <summary>The block at the position; Air for a close.</summary>
        public BlockId Block { get; }

        public int PlayerId { get; }

        /// <summary>The block that is open, or null when it is closing.</summary>
        public BlockPos? Position { get; }

        public IReadOnlyList<ItemStack> Slots { get; }

        /// <summary>
        /// One shared zero-length array stands for empty slots, so closes allocate nothing.
        /// </summary>
        static readonly ItemStack[] None = new ItemStack[0];
    }

    public sealed class PlayerLeftEvent : IGameEvent
    {
        public PlayerLeftEvent(int playerId)
        {
            PlayerId = playerId;
        }

        public int PlayerId { get; }
    }

    public sealed class PlayerSwungEvent : IGameEvent
    {
        public PlayerSwungEvent(int playerId)
        {
            PlayerId = playerId;
        }

        public int PlayerId { get; }
    }

    public sealed class PlayerDiedEvent : IGameEvent
    {
        public PlayerDiedEvent(int playerId, Vector3 position)
        {
            PlayerId = playerId;
            Position = position;
        }

        public int PlayerId { get; }

        /// <summary>Where the body was.</summary>
        public Vector3 Position { get; }
    }

    public sealed class PlayerStateEvent : IGameEvent
    {
        /// <summary>
        /// Stores its arguments as given; no range is checked.
        /// </summary>
        public PlayerStateEvent(int playerId, long tick, PlayerState state, int lastInputSequence)
        {
            PlayerId = playerId;
            Tick = tick;
            State = state;
            LastInputSequence = lastInputSequence;
        }

        public int PlayerId { get; }
        public long Tick { get; }
        public PlayerState State { get; }
        public int LastInputSequence { get; }
    }

    public sealed class InventoryEvent : IGameEvent
    {
        /// <summary>
        /// Throws on null slots; the selected slot is not checked against the slot count.
        /// </summary>
        public InventoryEvent(int playerId, IReadOnlyList<ItemStack> slots, int selectedSlot)
        {
            PlayerId = playerId;
            Slots = slots ?? throw new ArgumentNullException(nameof(slots));
            SelectedSlot = selectedSlot;
        }

        public int PlayerId { get; }
        public IReadOnlyList<ItemStack> Slots { get; }
        public int SelectedSlot { get; }
    }

    public sealed class HealthEvent : IGameEvent
    {
        public HealthEvent(int playerId, int health, int maxHealth)
        {
            // Max health must be at least 1, and health must lie in 0..maxHealth. With maxHealth
            // 100, health 0 and 100 pass, while -1 and 101 throw.
            if (maxHealth < 1) throw new ArgumentOutOfRangeException(nameof(maxHealth));
            if (health < 0 || health > maxHealth) throw new ArgumentOutOfRangeException(nameof(health));
            PlayerId = playerId;
            Health = health;
            MaxHealth = maxHealth;
        }

        public int PlayerId { get; }
        public int Health { get; }
        public int MaxHealth { get; }
    }

    public sealed class GameModeEvent : IGameEvent
    {
        public GameModeEvent(int playerId, GameMode mode)
        {
            // Rejects any mode other than Survival and Sandbox, using the same test as
            // GameModes.IsDefined.
            if (!GameModes.IsDefined(mode))
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown game mode.");
            PlayerId = playerId;
            Mode = mode;
        }

        public int PlayerId { get; }
        public GameMode Mode { get; }
    }

    public sealed class CraftQueueEvent : IGameEvent
    {
        public CraftQueueEvent(int playerId, IReadOnlyList<CraftOrder> orders, int progressTicks)
        {
            // Rejects negative progress before the null check on orders, so a call with both
            // faults throws ArgumentOutOfRangeException.
            if (progressTicks < 0) throw new ArgumentOutOfRangeException(nameof(progressTicks));
            PlayerId = playerId;
            Orders = orders ?? throw new ArgumentNullException(nameof(orders));
            ProgressTicks = progressTicks;
        }

        public int PlayerId { get; }
        public IReadOnlyList<CraftOrder> Orders { get; }
        public int ProgressTicks { get; }
    }

    /// <summary>
    /// A player's block mining in progress, whole: which block (null when
    /// nothing is being mined) and how far along it is.
    /// </summary>
    public sealed class MiningEvent : IGameEvent
    {
        /// <summary>
        /// Needed ticks must be at least 0, and mined ticks must lie in 0..neededTicks. With needed
        /// 0, only mined 0 passes. The block may be null, and the tick checks apply even then.
        /// </summary>
        public MiningEvent(int playerId, BlockPos? block, int minedTicks, int neededTicks)
        {
            if (neededTicks < 0) throw new ArgumentOutOfRangeException(nameof(neededTicks));
            if (minedTicks < 0 || minedTicks > neededTicks) throw new ArgumentOutOfRangeException(nameof(minedTicks));
            PlayerId = playerId;
            Block = block;
            MinedTicks = minedTicks;
            NeededTicks = neededTicks;
        }

        public int PlayerId { get; }
        public BlockPos? Block { get; }
        public int MinedTicks { get; }
        public int NeededTicks { get; }
    }

    public sealed class ItemSpawnedEvent : IGameEvent
    {
        /// <summary>
        /// A thrower id of 0 is the default when none is given.
        /// </summary>
        public ItemSpawnedEvent(int itemId, ItemStack stack, Vector3 position, int throwerPlayerId = 0)
        {
            ItemId = itemId;
            Stack = stack;
            Position = position;
            ThrowerPlayerId = throwerPlayerId;
        }

        public int ThrowerPlayerId { get; }
        public int ItemId { get; }
        public ItemStack Stack { get; }

        public Vector3 Position { get; }
    }

    public sealed class ItemUpdatedEvent : IGameEvent
    {
        /// <summary>
        /// A collector id of 0 is the default when none is given.
        /// </summary>
        public ItemUpdatedEvent(int itemId, ItemStack stack, Vector3 position, int collectorPlayerId = 0)
        {
            ItemId = itemId;
            Stack = stack;
            Position = position;
            CollectorPlayerId = collectorPlayerId;
        }

        public int CollectorPlayerId { get; }
        public int ItemId { get; }
        public ItemStack Stack { get; }

        public Vector3 Position { get; }
    }

    public sealed class ChatMessageEvent : IGameEvent
    {
        /// <summary>
        /// Rejects sender 0, because 0 marks the server (see IsFromServer), whose lines go through
        /// the notice constructor. A null name or text becomes empty. Notice stays null on this
        /// path.
        /// </summary>
        public ChatMessageEvent(int senderId, string senderName, string text, int recipientId = 0)
        {
            if (senderId == 0)
                throw new ArgumentException(
                    "A player's line needs its player; the server's lines are notices.",
                    nameof(senderId));
            SenderId = senderId;
            SenderName = senderName ?? string.Empty;
            Text = text ?? string.Empty;
            RecipientId = recipientId;
        }

        /// <summary>
        /// SenderId keeps its default of 0, so IsFromServer is true for every event built here. A
        /// null notice becomes LocalText.Empty, and name and text are empty.
        /// </summary>
        public ChatMessageEvent(Localization.LocalText notice, int recipientId = 0)
        {
            SenderName = string.Empty;
            Text = string.Empty;
            Notice = notice ?? Localization.LocalText.Empty;
            RecipientId = recipientId;
        }

        /// <summary>0 when the server itself is speaking rather than
        /// relaying a player's own line.</summary>
        public int SenderId { get; }
        public string SenderName { get; }
        public string Text { get; }

        public Localization.LocalText Notice { get; }

        /// <summary>0 to say it to the whole group; otherwise only the
        /// player with this id.</summary>
        public int RecipientId { get; }

        /// <summary>
        /// True exactly for events from the notice constructor, since the player constructor
        /// refuses sender 0.
        /// </summary>
        public bool IsFromServer => SenderId == 0;
    }

    public static class GameEventRouting
    {
        /// <summary>The player an event is private to, or 0 for every
        /// event of the shared picture.</summary>
        public static int RecipientOf(IGameEvent gameEvent)
        {
            // Events listed here go only to one player; a recipient of 0 means everyone. A chat
            // line with RecipientId 0 therefore stays shared. Every type not matched here falls to
            // 0, including MiningEvent, PlayerStateEvent, PlayerDiedEvent and the item events, so
            // they go to all players.
            switch (gameEvent)
            {
                case InventoryEvent inventory: return inventory.PlayerId;
                case HealthEvent health: return health.PlayerId;
                case GameModeEvent mode: return mode.PlayerId;
                case CraftQueueEvent queue: return queue.PlayerId;
                case ContainerEvent container: return container.PlayerId;
                case ChatMessageEvent chat: return chat.RecipientId;
                case BlockStatusEvent box: return box.PlayerId;
                default: return 0;
            }
        }

        /// <summary>The tile a local event is about, when it has one.</summary>
        public static bool TryGetChunk(IGameEvent gameEvent, out ChunkPos chunk)
        {
            switch (gameEvent)
            {
                // WaterSurfaceEvent is the only event here with a tile. Every other event reports
                // false with a default chunk.
                case WaterSurfaceEvent water: chunk = water.Tile; return true;
                default: chunk = default; return false;
            }
        }
    }

    public sealed class ItemRemovedEvent : IGameEvent
    {
        /// <summary>
        /// Merged-into id defaults to 0 when none is given.
        /// </summary>
        public ItemRemovedEvent(int itemId, int collectorPlayerId, int mergedIntoItemId = 0)
        {
            ItemId = itemId;
            CollectorPlayerId = collectorPlayerId;
            MergedIntoItemId = mergedIntoItemId;
        }

        public int ItemId { get; }
        public int CollectorPlayerId { get; }
        public int MergedIntoItemId { get; }
    }

    /// <summary>
    /// A stack held until Tick, at the position where it will be spawned.
    /// </summary>
    public readonly struct WaitingItem
    {
        public WaitingItem(long tick, ItemStack stack, Vector3 position)
        {
            Tick = tick;
            Stack = stack;
            Position = position;
        }

        public long Tick { get; }
        public ItemStack Stack { get; }
        public Vector3 Position { get; }
    }

    internal sealed class FallingTrees : WorldSubsystem
    {
        readonly GameSimulation _simulation;
        /// <summary>
        /// Held in the order Wait received them; Tick keeps that order for the stacks it does not
        /// release.
        /// </summary>
        readonly System.Collections.Generic.List<WaitingItem> _waiting =
            new System.Collections.Generic.List<WaitingItem>();
        /// <summary>
        /// The smallest tick among held stacks, or long.MaxValue when none are held, so Tick can
        /// return at once on most calls.
        /// </summary>
        long _next = long.MaxValue;

        public FallingTrees(GameSimulation simulation) { _simulation = simulation; }

        public System.Collections.Generic.IReadOnlyList<WaitingItem> Waiting => _waiting;

        /// <summary>Keep these stacks until that tick, then set each one down at
        /// that position.</summary>
        public void Wait(long tick, ItemStack stack, Vector3 at)
        {
            // Empty stacks are dropped rather than held. Each kept stack is set 0.125 lower than
            // asked, and the earliest due tick is lowered to include it.
            if (stack.IsEmpty) return;
            _waiting.Add(new WaitingItem(tick, stack, new Vector3(at.X, at.Y - 0.125f, at.Z)));
            _next = Math.Min(_next, tick);
        }

        public override void Tick()
        {
            // Returns early until the earliest held stack is due, then rebuilds _next from scratch
            // over the survivors.
            long now = _simulation.CurrentTick;
            if (now < _next) return;
            _next = long.MaxValue;
            int kept = 0;
            // Compacts the list in place. Due stacks are spawned with an upward pop at the
            // mined-item speed and the mined-item pickup delay. The rest are moved down to index
            // kept, and the tail is cut off after the loop. Example: stacks due at 10, 30 and 20
            // with now = 20 spawn the first and third, keep the 30 at index 0, set _next to 30,
            // and remove the last two entries.
            for (int i = 0; i < _waiting.Count; i++)
            {
                WaitingItem w = _waiting[i];
                if (w.Tick <= now)
                    _simulation.SpawnItem(
                        w.Stack, w.Position,
                        new Vector3(0, _simulation.Rules.MinedItemPopSpeed, 0),
                        _simulation.Rules.MinedItemPickupDelayTicks);
                else
                {
                    _waiting[kept++] = w;
                    _next = Math.Min(_next, w.Tick);
                }
            }
            _waiting.RemoveRange(kept, _waiting.Count - kept);
        }
    }

    public sealed class FarWaterCensus
    {
        /// <summary>
        /// The scale of FrozenTook: one block is 1,000,000 of its units, and Border divides by
        /// this.
        /// </summary>
        public const long Block = 1000000L;

        /// <summary>
        /// The thaw counts are copied into an array sized by CauseNames. A longer input is cut to
        /// that size, a shorter one leaves zeros in the rest, and null leaves all zeros. Later
        /// changes to the caller's array therefore do not reach the census.
        /// </summary>
        public FarWaterCensus(
            long tick,
            bool hasFrozen,
            int tilesAwake,
            int tilesInModel,
            int frozen,
            int awakeInside,
            int awakeOutside,
            int zones,
            int furthest,
            long[] thaws,
            long frozenInMotion,
            long frozenTook
        )
        {
            Zones = zones;
            Tick = tick;
            HasFrozen = hasFrozen;
            TilesAwake = tilesAwake;
            TilesInModel = tilesInModel;
            Frozen = frozen;
            AwakeInside = awakeInside;
            AwakeOutside = awakeOutside;
            Furthest = furthest;
            _thaws = new long[CauseNames.Length];
            if (thaws != null)
                Array.Copy(thaws, _thaws, Math.Min(thaws.Length, _thaws.Length));
            FrozenInMotion = frozenInMotion;
            FrozenTook = frozenTook;
        }

        public long Tick { get; }

        public bool HasFrozen { get; }

        public int TilesAwake { get; }

        public int TilesInModel { get; }
        public int Frozen { get; }

        public int AwakeInside { get; }

        public int AwakeOutside { get; }

        public int Zones { get; }

        /// <summary>-1 when no awake tile is outside any zone.</summary>
        public int Furthest { get; }

        /// <summary>
        /// Cause is an index into CauseNames, 0..5. Any other value throws
        /// IndexOutOfRangeException.
        /// </summary>
        public long ThawsBy(int cause) => _thaws[cause];

        readonly long[] _thaws;

        /// <summary>The thaws of every one of <see cref="CauseNames"/>, summed.</summary>
        public long Thaws
        {
            // Adds the per-cause counts each time it is read; nothing is cached.
            get { long total = 0; foreach (long v in _thaws) total += v; return total; }
        }

        public long FrozenInMotion { get; }

        public long FrozenTook { get; }

        /// <summary>
        /// Reports totals and, for the period, differences against before. A null before counts as
        /// zero, so the period figures equal the totals. Before any freeze only the awake count is
        /// given. The cause breakdown appears only when the period's thaws are above zero. Example:
        /// 12 thaws now against 9 before prints "in the period 3 thawed" followed by each cause's
        /// own difference.
        /// </summary>
        public string Describe(FarWaterCensus before)
        {
            var invariant = System.Globalization.CultureInfo.InvariantCulture;
            var says = new System.Text.StringBuilder("the far water: ");
            if (!HasFrozen)
                say($"not frozen yet, {TilesAwake} of {TilesInModel} tiles awake");
            else
            {
                say($"{TilesAwake} of {TilesInModel} tiles awake ({AwakeInside} inside the zones, {AwakeOutside} outside");
                // With awake tiles outside and no zones, it says "no zone". With zones and a
                // Furthest of 0 or more, it gives that distance, using the singular for 1. A
                // Furthest of -1 adds nothing.
                if (AwakeOutside > 0 && Zones == 0) say($", no zone");
                else if (AwakeOutside > 0 && Furthest >= 0) say($", the furthest {Furthest} {(Furthest == 1 ? "chunk" : "chunks")} beyond them");
                say($"), {Frozen} frozen; in the period {Thaws - (before != null ? before.Thaws : 0)} thawed");
                if (Thaws - (before != null ? before.Thaws : 0) > 0)
                {
                    say($" (");
                    for (int cause = 0; cause < CauseNames.Length; cause++)
                        say($"{(cause > 0 ? ", " : string.Empty)}{CauseNames[cause]} {_thaws[cause] - (before != null ? before._thaws[cause] : 0)}");
                    say($")");
                }
                say(
                    $", {FrozenInMotion - (before != null ? before.FrozenInMotion : 0)} frozen in motion; the frozen border {Border(FrozenTook - (before != null ? before.FrozenTook : 0), " blocks")} ({Border(FrozenTook, string.Empty)} since the world opened)"
                );
            }
            return says.ToString();

            // Formats each piece with the invariant culture, so numbers read the same whatever the
            // machine's locale.
            void say(FormattableString text) => says.Append(text.ToString(invariant));
        }

        static string Border(long took, string unit)
        {
            // Takes the magnitude, scales it to blocks and rounds it to one decimal, and the sign
            // picks "took" or "gave". Example: -2,340,000 becomes 2.3, giving "gave 2.3 blocks". A
            // value that rounds to 0.0, such as 40,000, gives "gave nothing" even when it is
            // positive.
            double blocks = Math.Round(Math.Abs(took) / (double)Block, 1);
            return blocks == 0 ? "gave nothing" : FormattableString.Invariant($"{(took < 0 ? "gave" : "took")} {blocks:0.0}{unit}");
        }

        /// <summary>
        /// The order fixes each cause's index for ThawsBy and for the constructor's thaws array,
        /// and the length fixes the array's size. Adding a name widens every census.
        /// </summary>
        public static readonly string[] CauseNames =
        {
            "level", "pool", "new water", "held", "changed", "zone"
        };
    }

    public sealed class GameContent
    {
        /// <summary>
        /// Each null catalog falls back to that catalog's Default, so new GameContent() uses all
        /// defaults.
        /// </summary>
        public GameContent(BlockCatalog blocks = null, ItemCatalog items = null,
            RecipeCatalog recipes = null)
        {
            Blocks = blocks ?? BlockCatalog.Default;
            Items = items ?? ItemCatalog.Default;
            Recipes = recipes ?? RecipeCatalog.Default;
        }

        public BlockCatalog Blocks { get; }
        public ItemCatalog Items { get; }
        public RecipeCatalog Recipes { get; }

        /// <summary>
        /// One shared instance built with no arguments, so all three catalogs are the defaults.
        /// </summary>
        public static GameContent Default { get; } = new GameContent();
    }

    /// <summary>
    /// One mode's reply to the things that can be asked of it.
    /// </summary>
    public readonly struct ModeAbilities
    {
        /// <summary>
        /// Takes eleven bools by position. GameModes passes them by name, so a change to the
        /// parameter order must also be carried to every positional caller.
        /// </summary>
        public ModeAbilities(bool mayTakeAnyItem, bool minedBlocksDrop, bool instantBreak,
            bool mayFly, bool breaksAnyBlock, bool takesDamage, bool instantCraft,
            bool toolsWear, bool barrelsStayFull, bool placedBlocksStay, bool stepsSprings)
        {
            StepsSprings = stepsSprings;
            BarrelsStayFull = barrelsStayFull;
            PlacedBlocksStay = placedBlocksStay;
            MayTakeAnyItem = mayTakeAnyItem;
            MinedBlocksDrop = minedBlocksDrop;
            InstantBreak = instantBreak;
            MayFly = mayFly;
            BreaksAnyBlock = breaksAnyBlock;
            TakesDamage = takesDamage;
            InstantCraft = instantCraft;
            ToolsWear = toolsWear;
        }

        public bool ToolsWear { get; }

        public bool BarrelsStayFull { get; }

        public bool PlacedBlocksStay { get; }

        public bool StepsSprings { get; }

        public bool InstantCraft { get; }

        public bool MayTakeAnyItem { get; }

        public bool MinedBlocksDrop { get; }

        public bool InstantBreak { get; }

        public bool MayFly { get; }

        public bool BreaksAnyBlock { get; }

        public bool TakesDamage { get; }
    }

    /// <summary>
    /// How the game modes differ, answered over the mode as a value
    /// rather than by an if at every rule.
    /// </summary>
    public static class GameModes
    {
        public static bool IsDefined(GameMode mode)
        {
            // Only these two values count as defined. Any other cast integer is rejected, as
            // GameModeEvent's constructor shows.
            return mode == GameMode.Survival || mode == GameMode.Sandbox;
        }

        public static ModeAbilities AbilitiesOf(GameMode mode)
        {
            // Any mode other than Sandbox, including an undefined one, gets the survival set. Each
            // Sandbox flag is the opposite of its survival value.
            return mode == GameMode.Sandbox ?
                new ModeAbilities(
                    mayTakeAnyItem: true, minedBlocksDrop: false, instantBreak: true,
                    mayFly: true, breaksAnyBlock: true, takesDamage: false, instantCraft: true,
                    toolsWear: false, barrelsStayFull: true, placedBlocksStay: true,
                    stepsSprings: true) :
                new ModeAbilities(
                    mayTakeAnyItem: false, minedBlocksDrop: true, instantBreak: false,
                    mayFly: false, breaksAnyBlock: false, takesDamage: true, instantCraft: false,
                    toolsWear: true, barrelsStayFull: false, placedBlocksStay: false,
                    stepsSprings: false);
        }

        /// <summary>The name a mode is said by.</summary>
        public static string Name(GameMode mode) => mode == GameMode.Sandbox ? "sandbox" : "survival";
        /// <summary>
        /// Trims the text and compares it without case against each mode's Name, so " Sandbox "
        /// parses. Null is treated as empty. On failure mode is Survival and the result is false.
        /// </summary>
        public static bool TryParse(string text, out GameMode mode)
        {
            var trimmed = text?.Trim() ?? string.Empty;
            foreach (GameMode value in new[] { GameMode.Survival, GameMode.Sandbox })
                if (string.Equals(trimmed, Name(value), StringComparison.OrdinalIgnoreCase))
                {
                    mode = value;
                    return true;
                }
            mode = GameMode.Survival;
            return false;
        }
    }

    /// <summary>
    /// Gameplay numbers that would otherwise live as constants scattered
    /// through the code, with their defaults.
    /// </summary>
    public sealed class GameRules
    {
        /// <summary>
        /// A constant, so unlike the init properties below it cannot differ between rule sets.
        /// </summary>
        public const int WaterZoneRadius = 14;

        /// <summary>
        /// Every property here is init-only, so a rule set is fixed once its object initializer
        /// finishes.
        /// </summary>
        public float Reach { get; init; } = 5.0f;

        public float ReachTolerance { get; init; } = 0.5f;

        public int BlockActionIntervalTicks { get; init; } = 4;

        /// <summary>Player chat: a burst, and how fast words run out.</summary>
        public int ChatBurst { get; init; } = 5;
        public int ChatIntervalTicks { get; init; } = 50;

        /// <summary>
        /// Derived at each read from the two counts below, so with the defaults it is 10 + 30 = 40.
        /// Overriding either count changes it.
        /// </summary>
        public int InventorySlots => HotbarSlots + BackpackSlots;
        public int HotbarSlots { get; init; } = 10;
        public int BackpackSlots { get; init; } = 30;
        public int MaxStackSize { get; init; } = 100;
        public int ThrownItemPickupDelayTicks { get; init; } = 100;

        public int MinedItemPickupDelayTicks { get; init; } = 10;

        public float MinedItemPopSpeed { get; init; } = 3.0f;

        public int ItemDespawnTicks { get; init; } = 15000;
        public float ItemPickupRange { get; init; } = 1.0f;
        public float ItemMergeRange { get; init; } = 0.5f;
        public int ItemMergeIntervalTicks { get; init; } = 10;
        public float ItemThrowSpeed { get; init; } = 6.0f;

        /// <summary>
        /// Most dropped items allowed to exist at once.
        /// </summary>
        public int MaxDroppedItems { get; init; } = 1000;

        /// <summary>How far below the bottom of the world a body may
        /// fall before it is put back at the spawn.</summary>
        public float RespawnBelowWorld { get; init; } = 16.0f;

        public int MaxHealth { get; init; } = 100;

        public float SafeFallBlocks { get; init; } = 3.0f;
        public float FallDamagePerBlock { get; init; } = 5.0f;

        public int HealDelayTicks { get; init; } = 500;
        public int HealIntervalTicks { get; init; } = 150;

        /// <summary>
        /// The tar torch's default is four times the plain torch's, 720000 against 180000.
        /// </summary>
        public int TorchBurnTicks { get; init; } = 180000;
        public int TarTorchBurnTicks { get; init; } = 720000;

        public float SaplingChance { get; init; } = 0.05f;
        /// <summary>
        /// The minimum and maximum are separate settings; nothing here checks that the minimum
        /// stays below the maximum.
        /// </summary>
        public int SaplingGrowMinTicks { get; init; } = 360000;
        public int SaplingGrowMaxTicks { get; init; } = 450000;

        public int WaterStepTicks { get; init; } = 5;

        public bool SeasAreInfinite { get; init; } = true;

        public int WellRefillSeconds { get; init; } = 25;

        public bool WaterSoaksIn { get; init; } = true;
        public int WaterSurfaceSixtyFourths { get; init; } = 2;

        /// <summary>
        /// One shared instance with every default. Since all its properties are init-only, no code
        /// can alter it after construction.
        /// </summary>
        public static GameRules Default { get; } = new();
    }
}
