using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Localization;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    public sealed class BlockChangedEvent : IGameEvent
    {
        public BlockChangedEvent(BlockPos position, BlockId block, int playerId = 0, byte state = 0)
        {
            Position = position;
            Block = block;
            PlayerId = playerId;
            State = state;
        }

        /// <summary>What the cell carries besides its block.</summary>
        public byte State { get; }

        public int PlayerId { get; }
        public BlockPos Position { get; }
        public BlockId Block { get; }
    }

    /// <summary>
    /// What <see cref="BlockChangesEvent"/> carries per cell.
    /// </summary>
    public readonly struct CellChange : IEquatable<CellChange>
    {
        public CellChange(ushort index, BlockId block, byte state)
        {
            Index = index;
            Block = block;
            State = state;
        }

        public ushort Index { get; }
        public BlockId Block { get; }
        public byte State { get; }

        /// <summary>The cell's coordinates within its section; a
        /// <see cref="Y"/> of 0 is the bottom of the section.</summary>
        public int X => Index % 16;

        /// <summary>
        /// Index = y·256 + z·16 + x, so 291 gives x 3, z 2 and y 1.
        /// </summary>
        public int Y => Index / 256;
        public int Z => Index / 16 % 16;

        /// <summary>The index of a local position within its section.</summary>
        public static ushort IndexOf(BlockPos local) => (ushort)ChunkData.CellIndex(local.X, local.Y & 15, local.Z);

        public bool Equals(CellChange other) => Index == other.Index && Block == other.Block && State == other.State;
        public override bool Equals(object obj) => obj is CellChange c && Equals(c);
        /// <summary>
        /// Only the block's low byte reaches the hash. Equal changes still hash alike; collisions
        /// only cost lookup speed.
        /// </summary>
        public override int GetHashCode() => Index << 16 ^ (byte)Block << 8 ^ State;
    }

    /// <summary>
    /// A batch of cell changes within one section of a chunk.
    /// </summary>
    public sealed class BlockChangesEvent : IGameEvent
    {
        public BlockChangesEvent(ChunkPos chunk, int sectionY, IReadOnlyList<CellChange> cells)
        {
            Chunk = chunk;
            SectionY = sectionY;
            // Null throws, but an empty list is accepted.
            Cells = cells ?? throw new ArgumentNullException(nameof(cells));
        }

        public ChunkPos Chunk { get; }

        /// <summary>The section of <see cref="Chunk"/> the cells are part of.</summary>
        public int SectionY { get; }

        public IReadOnlyList<CellChange> Cells { get; }

        /// <summary>Where a cell is, in world coordinates.</summary>
        public BlockPos PositionOf(CellChange cell)
        {
            // Section Y is 16 cells high, so section 2 with cell Y 5 is 37 above the chunk origin.
            return VoxelMath.ChunkOrigin(Chunk) + new BlockPos(cell.X, SectionY * 16 + cell.Y, cell.Z);
        }
    }

    public sealed class ChunkDataEvent : IGameEvent
    {
        public ChunkDataEvent(ChunkData chunk)
        {
            Chunk = chunk ?? throw new ArgumentNullException(nameof(chunk));
        }

        public ChunkData Chunk { get; }
    }

    public sealed class PlayerJoinedEvent : IGameEvent
    {
        public PlayerJoinedEvent(
            int playerId,
            PlayerState state,
            string name,
            ItemId heldItem = ItemId.None)
        {
            PlayerId = playerId;
            State = state;
            // A null name becomes empty, so readers never see null.
            Name = name ?? string.Empty;
            HeldItem = heldItem;
        }

        public int PlayerId { get; }

        /// <summary>
        /// What the player holds already when it joins.
        /// </summary>
        public ItemId HeldItem { get; }

        /// <summary>
        /// The player's name; empty when none was given.
        /// </summary>
        public string Name { get; }

        public PlayerState State { get; }
    }

    /// <summary>
    /// What a player holds.
    /// </summary>
    public sealed class HeldItemEvent : IGameEvent
    {
        public HeldItemEvent(int playerId, ItemId item)
        {
            PlayerId = playerId;
            Item = item;
        }

        public int PlayerId { get; }
        public ItemId Item { get; }
    }

    /// <summary>
    /// The world's account of how a block <em>is</em> at the position a
    /// player aims at, sent to that player.
    /// </summary>
    public sealed class BlockStatusEvent : IGameEvent
    {
        public BlockStatusEvent(int playerId, BlockPos position, BlockStatus status)
        {
            PlayerId = playerId;
            Position = position;
            // A null status becomes BlockStatus.Nothing.
            Status = status ?? BlockStatus.Nothing;
        }

        public int PlayerId { get; }

        /// <summary>Where the account describes — the client's own aim.</summary>
        public BlockPos Position { get; }

        /// <summary>The account; <see cref="BlockStatus.Nothing"/> when none
        /// was given.</summary>
        public BlockStatus Status { get; }
    }

    /// <summary>
    /// A tree planted from an item: <see cref="Tree"/> is its shape, and
    /// <see cref="Planted"/> whether it was placed.
    /// </summary>
    public sealed class PlantedTreeEvent : IGameEvent
    {
        public PlantedTreeEvent(TreeShape tree, bool planted)
        {
            Tree = tree;
            Planted = planted;
        }

        public TreeShape Tree { get; }
        public bool Planted { get; }
    }

    /// <summary>
    /// One shaft network's turning.
    /// </summary>
    public readonly struct NetworkTurning
    {
        public NetworkTurning(BlockPos anchor, int turning)
        {
            Anchor = anchor;
            Turning = turning;
        }

        /// <summary>The cell that names the network.</summary>
        public BlockPos Anchor { get; }

        public int Turning { get; }
    }

    /// <summary>
    /// The turning of the mechanical networks.
    /// </summary>
    public sealed class MechanicalTurningEvent : IGameEvent
    {
        public MechanicalTurningEvent(IReadOnlyList<NetworkTurning> networks, bool complete)
        {
            Networks = networks ?? throw new ArgumentNullException(nameof(networks));
            Complete = complete;
        }

        /// <summary>Every network's turning, by anchor.</summary>
        public IReadOnlyList<NetworkTurning> Networks { get; }

        /// <summary><see langword="true"/> when this is every network there is — a
        /// reader keeps what is here and drops what is not.</summary>
        public bool Complete { get; }
    }

    /// <summary>
    /// The sites of the powered machines that are working.
    /// </summary>
    public sealed class MachinesWorkingEvent : IGameEvent
    {
        public MachinesWorkingEvent(IReadOnlyList<BlockPos> working)
        {
            Working = working ?? throw new ArgumentNullException(nameof(working));
        }

        /// <summary>The working sites.</summary>
        public IReadOnlyList<BlockPos> Working { get; }
    }

    /// <summary>What a <see cref="SurfaceNews"/> says has changed in a
    /// column.</summary>
    public enum SurfaceNewsKind : byte
    {
        /// <summary>The whole level and flow.</summary>
        Whole,

        /// <summary>The level only.</summary>
        Level,

        /// <summary>The level and the flow.</summary>
        LevelAndFlow,

        /// <summary>The flow only.</summary>
        Flow
    }

    /// <summary>
    /// One column's change to a water surface.
    /// </summary>
    public readonly struct SurfaceNews : IEquatable<SurfaceNews>
    {
        /// <summary>The largest change to the level a message can carry,
        /// either way.</summary>
        public const int MostDelta = 31;

        /// <summary>
        /// The constructor is private, so only the four factories build news, and each sets the
        /// fields its kind ignores to 0. That keeps Equals true for two equal pieces of news.
        /// </summary>
        SurfaceNews(int column, SurfaceNewsKind kind, int delta, int level, byte flow)
        {
            // The column must fit the byte it is stored in: 0 to 255.
            if (column is < 0 or >= 256)
            {
                throw new ArgumentOutOfRangeException(nameof(column), column, "A column of a tile.");
            }

            // The delta is held to ±31, tighter than the sbyte's range.
            if (delta is < -MostDelta or > MostDelta)
            {
                throw new ArgumentOutOfRangeException(nameof(delta), delta, "At most 31 sixty-fourths either way.");
            }

            // The level is 0 to 32,767, so it fits the ushort with the top bit clear.
            if (level is < 0 or > 0x7FFF)
            {
                throw new ArgumentOutOfRangeException(nameof(level), level, "A level in 15 bits.");
            }

            // After the checks above, none of these casts loses bits.
            Column = (byte)column;
            Kind = kind;
            Delta = (sbyte)delta;
            Level = (ushort)level;
            Flow = flow;
        }

        /// <summary>The whole level and flow of a column.</summary>
        public static SurfaceNews Whole(int column, int level, byte flow) =>
            new(column, SurfaceNewsKind.Whole, 0, level, flow);

        /// <summary>A change to the level alone.</summary>
        public static SurfaceNews Moved(int column, int delta) =>
            new(column, SurfaceNewsKind.Level, delta, 0, 0);

        /// <summary>A change to both the level and the flow.</summary>
        public static SurfaceNews MovedAndFlows(int column, int delta, byte flow) =>
            new(column, SurfaceNewsKind.LevelAndFlow, delta, 0, flow);

        /// <summary>A change to the flow alone.</summary>
        public static SurfaceNews Flows(int column, byte flow) =>
            new(column, SurfaceNewsKind.Flow, 0, 0, flow);

        /// <summary>The column, within the tile.</summary>
        public byte Column { get; }

        public SurfaceNewsKind Kind { get; }

        /// <summary>Meaningful for <see cref="SurfaceNewsKind.Level"/> and
        /// <see cref="SurfaceNewsKind.LevelAndFlow"/>: the change to the level.</summary>
        public sbyte Delta { get; }

        /// <summary>Meaningful for <see cref="SurfaceNewsKind.Whole"/>: the
        /// column's level.</summary>
        public ushort Level { get; }

        /// <summary>Meaningful for every kind but
        /// <see cref="SurfaceNewsKind.Level"/>: the column's flow.</summary>
        public byte Flow { get; }

        public bool Equals(SurfaceNews other) =>
            Column == other.Column && Kind == other.Kind && Delta == other.Delta
                && Level == other.Level && Flow == other.Flow;

        public override bool Equals(object obj) => obj is SurfaceNews news && Equals(news);

        public override int GetHashCode() =>
            (Column << 24) ^ ((byte)Kind << 22) ^ (Delta << 16) ^ (Level << 1) ^ Flow;

        public override string ToString() => $"{Column}: {Kind} {Delta} {Level} {Flow}";
    }

    public sealed class WaterSurfaceEvent : IGameEvent
    {
        public const int MostNews = 255;

        public WaterSurfaceEvent(ChunkPos tile, IReadOnlyList<SurfaceNews> news, bool complete)
        {
            // Null throws before the count is checked.
            News = news ?? throw new ArgumentNullException(nameof(news));
            // More than MostNews entries throw, so a caller with more columns must split them
            // across events.
            if (news.Count > MostNews)
            {
                throw new ArgumentException($"At most {MostNews} entries in one event.", nameof(news));
            }

            Tile = tile;
            Complete = complete;
        }

        /// <summary>The tile whose surface these describe.</summary>
        public ChunkPos Tile { get; }

        /// <summary>The changes.</summary>
        public IReadOnlyList<SurfaceNews> News { get; }

        /// <summary>Whether this is every column the tile has.</summary>
        public bool Complete { get; }
    }

    /// <summary>
    /// The contents of a player's open container after a change.
    /// </summary>
    public sealed class ContainerEvent : IGameEvent
    {
        /// <summary>
        /// <paramref name="position"/>, <paramref name="block"/> and
        /// <paramref name="slots"/> are the player's <em>open container's</em>
        /// contents; without a position the player has no container open.
        /// </summary>
        public ContainerEvent(
            int playerId,
            BlockPos? position,
            BlockId block,
            IReadOnlyList<ItemStack> slots,
            MachineState machine = default)
        {
            PlayerId = playerId;
            Position = position;
            // Without a position the block becomes Air, the slots empty and the machine default,
            // whatever was passed in. With one, null slots become empty.
            Block = position.HasValue ? block : BlockId.Air;
            Slots = position.HasValue ? slots ?? None : None;
            Machine = position.HasValue ? machine : default;
        }

        /// <summary>The container's machine state.</summary>
        public MachineState Machine { get; }

        /// <summary>What the container is.</summary>
        public BlockId Block { get; }

        public int PlayerId { get; }

        /// <summary>
        /// The container this describes, if any — none once the player has
        /// walked away or stops addressing a container.
        /// </summary>
        public BlockPos? Position { get; }

        public IReadOnlyList<ItemStack> Slots { get; }

        /// <summary>
        /// Static initializers run before any instance constructor, so None is set before the
        /// constructor above reads it.
        /// </summary>
        static readonly ItemStack[] None = Array.Empty<ItemStack>();
    }

    public sealed class PlayerLeftEvent : IGameEvent
    {
        public PlayerLeftEvent(int playerId)
        {
            PlayerId = playerId;
        }

        public int PlayerId { get; }
    }

    public sealed class PlayerStateEvent : IGameEvent
    {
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

        /// <summary>The last of the player's inputs this state includes.</summary>
        public int LastInputSequence { get; }
    }

    public sealed class InventoryEvent : IGameEvent
    {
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
            // Health must lie between 0 and maxHealth, and maxHealth must be at least 1.
            if (maxHealth < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(maxHealth));
            }

            if (health < 0 || health > maxHealth)
            {
                throw new ArgumentOutOfRangeException(nameof(health));
            }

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
            // Only the two defined modes can be sent.
            if (!GameModes.IsDefined(mode))
            {
                throw new ArgumentOutOfRangeException(nameof(mode), mode, "Unknown game mode.");
            }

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
            if (progressTicks < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(progressTicks));
            }

            PlayerId = playerId;
            Orders = orders ?? throw new ArgumentNullException(nameof(orders));
            ProgressTicks = progressTicks;
        }

        public int PlayerId { get; }
        public IReadOnlyList<CraftOrder> Orders { get; }

        /// <summary>How far the first order has come.</summary>
        public int ProgressTicks { get; }
    }

    public sealed class MiningEvent : IGameEvent
    {
        public MiningEvent(int playerId, BlockPos? block, int minedTicks, int neededTicks)
        {
            // neededTicks of 0 allows only minedTicks of 0.
            if (neededTicks < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(neededTicks));
            }

            if (minedTicks < 0 || minedTicks > neededTicks)
            {
                throw new ArgumentOutOfRangeException(nameof(minedTicks));
            }

            PlayerId = playerId;
            Block = block;
            MinedTicks = minedTicks;
            NeededTicks = neededTicks;
        }

        public int PlayerId { get; }

        /// <summary>The block being mined, if any.</summary>
        public BlockPos? Block { get; }

        public int MinedTicks { get; }
        public int NeededTicks { get; }
    }

    public sealed class ItemSpawnedEvent : IGameEvent
    {
        public ItemSpawnedEvent(int itemId, ItemStack stack, Vector3 position)
        {
            ItemId = itemId;
            Stack = stack;
            Position = position;
        }

        public int ItemId { get; }
        public ItemStack Stack { get; }
        public Vector3 Position { get; }
    }

    public sealed class ItemUpdatedEvent : IGameEvent
    {
        public ItemUpdatedEvent(int itemId, ItemStack stack, Vector3 position, int collectorPlayerId = 0)
        {
            ItemId = itemId;
            Stack = stack;
            Position = position;
            CollectorPlayerId = collectorPlayerId;
        }

        /// <summary>The player that took part of the stack, or 0.</summary>
        public int CollectorPlayerId { get; }

        public int ItemId { get; }
        public ItemStack Stack { get; }
        public Vector3 Position { get; }
    }

    public sealed class ChatMessageEvent : IGameEvent
    {
        public ChatMessageEvent(int senderId, string senderName, string text, int recipientId = 0)
        {
            // Sender id 0 is kept for the server's notices, and IsFromServer depends on it, so a
            // player's line may not use it.
            if (senderId == 0)
            {
                throw new ArgumentException("A player's line needs its player; the server's lines are notices.", nameof(senderId));
            }

            SenderId = senderId;
            // Notice stays null on a player's line; IsFromServer tells the two kinds apart.
            SenderName = senderName ?? string.Empty;
            Text = text ?? string.Empty;
            RecipientId = recipientId;
        }

        /// <summary>A notice from the server.</summary>
        public ChatMessageEvent(LocalText notice, int recipientId = 0)
        {
            // SenderId stays 0, which makes IsFromServer true.
            SenderName = string.Empty;
            Text = string.Empty;
            Notice = notice ?? LocalText.Empty;
            RecipientId = recipientId;
        }

        public int SenderId { get; }
        public string SenderName { get; }
        public string Text { get; }
        public LocalText Notice { get; }

        /// <summary>The one player the line is for, or 0 for everyone.</summary>
        public int RecipientId { get; }

        public bool IsFromServer => SenderId == 0;
    }

    public static class GameEventRouting
    {
        /// <summary>
        /// When an event concerns a single player, the dispatcher sends it
        /// to that player alone rather than broadcasting it to everyone.
        /// Returns 0 for events that belong to the whole game.
        /// </summary>
        public static int RecipientOf(IGameEvent gameEvent)
        {
            // The first matching arm wins. A chat line with recipient 0 fails its guard and falls
            // through to 0, a broadcast.
            return gameEvent switch
            {
                InventoryEvent inventory => inventory.PlayerId,
                HealthEvent health => health.PlayerId,
                GameModeEvent mode => mode.PlayerId,
                CraftQueueEvent queue => queue.PlayerId,
                ContainerEvent container => container.PlayerId,
                ChatMessageEvent private_ when private_.RecipientId != 0 => private_.RecipientId,

                // The world's account of a block is the player's alone: a
                // second player looking at the same block gets its own event
                // with its own aim.
                BlockStatusEvent status => status.PlayerId,
                _ => 0
            };
        }

        /// <summary>
        /// When an event has one world chunk as its address, so it can be sent
        /// only to the connections that have loaded that chunk.
        /// </summary>
        public static bool TryGetChunk(IGameEvent gameEvent, out ChunkPos chunk)
        {
            // Only water surfaces have a chunk as their address. Every other event returns false
            // with a default chunk.
            switch (gameEvent)
            {
                case WaterSurfaceEvent water:
                    chunk = water.Tile;
                    return true;
            }

            chunk = default;
            return false;
        }
    }

    public sealed class ItemRemovedEvent : IGameEvent
    {
        public ItemRemovedEvent(int itemId, int collectorPlayerId, int mergedIntoItemId = 0)
        {
            ItemId = itemId;
            CollectorPlayerId = collectorPlayerId;
            MergedIntoItemId = mergedIntoItemId;
        }

        public int ItemId { get; }

        /// <summary>
        /// The player the item disappeared into, or 0 for a despawn or a
        /// merge.
        /// </summary>
        public int CollectorPlayerId { get; }

        /// <summary>
        /// 0 when the item was not merged. Item ids start at 1, so 0 never names a real item.
        /// </summary>
        public int MergedIntoItemId { get; }
    }
}
