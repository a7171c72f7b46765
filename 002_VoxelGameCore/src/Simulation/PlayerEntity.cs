using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Items;
using VoxelGame.Core.Physics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>A connected player.</summary>
public sealed class PlayerEntity
{
    private readonly List<StateAnnouncer> _announcers = new();

    internal PlayerEntity(int id, string name, Vector3 spawnPoint, Inventory inventory, GameMode mode, int maxHealth)
    {
        Id = id;
        // A null name is stored as empty, so Name is never null.
        Name = name ?? string.Empty;
        Mode = mode;
        SpawnPoint = spawnPoint;
        State = PlayerState.At(spawnPoint);
        Inventory = inventory;
        MaxHealth = maxHealth;
        // Health starts full through the field, so HealthChanged is not raised during
        // construction.
        _health = maxHealth;
    }

    /// <summary>All status values that are announced to this player.</summary>
    internal IReadOnlyList<StateAnnouncer> Announcers => _announcers;

    /// <summary>Creates an announcer.</summary>
    internal StateAnnouncer AddAnnouncer(Func<IGameEvent> announce, bool atJoining)
    {
        // Announcers stay in the order they were added; this class offers no way to remove one.
        var announcer = new StateAnnouncer(announce, atJoining);
        _announcers.Add(announcer);
        return announcer;
    }

    private int _health;
    /// <summary>Raised when mining begins or ends.</summary>
    internal event Action? MiningChanged;

    /// <summary>Announced exactly when <see cref="Health"/> changes.</summary>
    internal event Action? HealthChanged;

    public int Id { get; }
    public string Name { get; }

    /// <summary>The current play mode.</summary>
    public GameMode Mode { get; internal set; }

    /// <summary>The capabilities that are currently granted.</summary>
    public ModeAbilities Abilities => GameModes.AbilitiesOf(Mode);

    public Vector3 SpawnPoint { get; }

    /// <summary>Server-owned life.</summary>
    public int Health
    {
        get => _health;
        internal set
        {
            // Setting the same value raises nothing, so HealthChanged fires only on a real change.
            if (_health == value) return;
            _health = value;
            HealthChanged?.Invoke();
        }
    }

    public int MaxHealth { get; }
    public PlayerState State { get; internal set; }
    public Inventory Inventory { get; }

    public CraftQueue CraftQueue { get; } = new();

    /// <summary>Last sequence processed in the client's prediction timeline.</summary>
    public int LastInputSequence { get; internal set; }

    /// <summary>Input sequences actually stepped.</summary>
    internal long AppliedInputs { get; set; }

    /// <summary>Unused input-movement budget earned from real passing time.</summary>
    internal float InputBudget { get; set; }

    /// <summary>Consecutive ticks without any input.</summary>
    internal int StarvedTicks { get; set; }

    /// <summary>
    /// Client move commands waiting to be stepped, oldest first.
    /// </summary>
    internal Queue<MoveCommand> PendingInputs { get; } = new();

    // Put and dig do not assume a tick, but arm the action to be carried out after the nearest movement.
    // This makes the placed block no longer orient the movement that it provoked.
    internal Queue<(int Queued, IPlayerCommand Command)> DeferredActions { get; } = new();

    /// <summary>Tick from which the player may chat again.</summary>
    internal long ChatFreeAtTick { get; set; } = long.MinValue / 2;

    /// <summary>Most recent successful placement.</summary>
    internal ActionStamp LastPlace { get; set; } = ActionStamp.Never;

    /// <summary>The same for digging.</summary>
    internal ActionStamp LastBreak { get; set; } = ActionStamp.Never;

    /// <summary>When the player last swung a tool.</summary>
    internal ActionStamp LastSwing { get; set; } = ActionStamp.Never;

    /// <summary>The facing, in degrees, the player's last move was taken with.</summary>
    public float YawDegrees { get; internal set; }

    /// <summary>Item type last named in an announcement.</summary>
    internal ItemId AnnouncedHeldItem { get; set; }

    /// <summary>Airborne fall tracking state that could currently produce a fall report.</summary>
    internal float? FallStartY { get; set; }

    /// <summary>Moment when the next regeneration tick might be carried out.</summary>
    internal long NextHealTick { get; set; }

    /// <summary>Whether the player's chat is currently throttled.</summary>
    internal bool ChatThrottled { get; set; }

    /// <summary>Announces this player's inventory.</summary>
    internal StateAnnouncer InventoryAnnouncer { get; set; } = null!;

    /// <summary>Announces the open container and its contents.</summary>
    internal StateAnnouncer ContainerAnnouncer { get; set; } = null!;

    /// <summary>
    /// Both values are null while no container is open.
    /// </summary>
    internal BlockPos? OpenContainer { get; set; }
    internal Inventory? OpenContainerContents { get; set; }

    /// <summary>The cell the open container was opened from, whose reach keeps it open.</summary>
    internal BlockPos? OpenedFrom { get; set; }

    /// <summary>The single block currently being mined, if there is one, and how long it has taken to dig.</summary>
    internal BlockPos? MiningBlock { get; private set; }
    internal BlockId MiningBlockId { get; private set; }

    /// <summary>
    /// Raises MiningChanged on every call, even when the same block is mined again.
    /// </summary>
    internal void BeginMining(BlockPos position, BlockId block, int minedTicks)
    {
        MiningBlock = position;
        MiningBlockId = block;
        MiningTicks = minedTicks;
        MiningChanged?.Invoke();
    }

    internal void EndMining()
    {
        // Ending when nothing is mined raises no event.
        if (!MiningBlock.HasValue) return;
        // MiningBlockId keeps its last value; only MiningBlock tells whether mining is going on.
        MiningBlock = null;
        MiningTicks = 0;
        MiningChanged?.Invoke();
    }

    internal int MiningTicks { get; set; }
}

/// <summary>The client input and the tick at which action has been applied to it.</summary>
internal readonly struct ActionStamp
{
    public ActionStamp(long tick, long appliedInputs)
    {
        Tick = tick;
        AppliedInputs = appliedInputs;
    }

    /// <summary>
    /// Both fields are half of long.MinValue, so that "ticks or inputs since" differences stay huge
    /// but do not overflow.
    /// </summary>
    public static ActionStamp Never => new(long.MinValue / 2, long.MinValue / 2);

    public long Tick { get; }
    public long AppliedInputs { get; }
}
