namespace VoxelGame.Core.World;

/// <summary>
/// An opening on a <see cref="BuildShape"/> where items, water or drive go in or come out: a door, a
/// chute, a spout, a shaft. It turns with the shape as the shape's blocks turn.
/// </summary>
public readonly struct BuildPort
{
    /// <summary>
    /// Stores the values as given, with no checks. The BuildShape constructor is what rejects a
    /// port off the shape or of kind None or Any.
    /// </summary>
    public BuildPort(BlockPos cell, BlockPos face, PortKind kind, PortSlots slots = PortSlots.None, string? nameKey = null)
    {
        Cell = cell;
        Face = face;
        Kind = kind;
        Slots = slots;
        NameKey = nameKey;
    }

    /// <summary>
    /// A port of any kind, on the main cell, with no face.
    /// </summary>
    public static readonly BuildPort Any = new(default, default, PortKind.Any, PortSlots.None, null);

    /// <summary>
    /// No port at all: what a shape gives where it has none.
    /// </summary>
    public static readonly BuildPort None = default;

    /// <summary>
    /// The cell the opening is in, relative to the machine's main cell, at the shape's turn.
    /// </summary>
    public BlockPos Cell { get; }

    /// <summary>
    /// The face the opening is on of the cell it's in, at the shape's turn.
    /// </summary>
    public BlockPos Face { get; }

    /// <summary>
    /// Which way things pass. A Door both takes items in and gives them out. A shape refuses None
    /// and Any.
    /// </summary>
    public PortKind Kind { get; }
    /// <summary>
    /// The container slots the port reaches, combined as flags such as Inputs | Fuel. It is None on
    /// ports that fill no slots.
    /// </summary>
    public PortSlots Slots { get; }

    /// <summary>
    /// The text key for the port's name, or null.
    /// </summary>
    public string? NameKey { get; }

    /// <summary>
    /// Whether items pass through this opening, one way or the other.
    /// </summary>
    public bool PassesItems => Kind is PortKind.Any or PortKind.PutsIn or PortKind.TakesOut or PortKind.Door;

    /// <summary>
    /// Whether items go in at it.
    /// </summary>
    public bool TakesIn => Kind is PortKind.Any or PortKind.PutsIn or PortKind.Door;

    /// <summary>
    /// Whether items come out of it.
    /// </summary>
    public bool GivesOut => Kind is PortKind.Any or PortKind.TakesOut or PortKind.Door;

    /// <summary>
    /// Where this port ends up when the shape it's on turns by <paramref name="turn"/> quarter-turns, with it.
    /// </summary>
    public BuildPort Turned(int turn) => new(BuildShape.Turn(Cell, turn), BuildShape.Turn(Face, turn), Kind, Slots, NameKey);
}
