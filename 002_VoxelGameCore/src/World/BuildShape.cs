using System;
using System.Collections.Generic;
using System.Linq;

namespace VoxelGame.Core.World;

/// <summary>
/// A build's shape: where the blocks the build takes up are around its main one, whose offset is
/// <c>(0, 0, 0)</c>. The main block isn't among the parts.
///
/// Three kinds of cell:
///
/// - A PART is a cell the build takes up, which isn't the main one. Parts are never below the main cell.
/// - An OPEN CELL is a cell the build runs through and nothing's on. It may be one below the main cell,
///   but never on it or on a part.
/// - PORTS are where items, water or drive go in or come out. A port is on the main cell or a part, on a
///   face of it that looks out of the shape.
///
/// All of them turn with the shape in quarter-turns.
/// </summary>
public sealed class BuildShape
{
    /// <summary>How far any cell of a build can be from its middle, +X or +Z; the shape is 5 cells
    /// each way and 9 cells tall from its lowest cell to its highest.</summary>
    public const int MostSide = 2;

    /// <summary>The highest a cell of a build can be above its main one.</summary>
    public const int MostUp = 7;

    /// <summary>The lowest an open cell can be below it; parts never go below.</summary>
    public const int MostDown = 1;

    /// <summary>The shape's extent, side-to-side, which the state says a cell's +X and +Z offsets out of.</summary>
    private const int Across = MostSide * 2 + 1;

    /// <summary>The parts as given, before any turn.</summary>
    private readonly IReadOnlyList<BlockPos> _given;
    /// <summary>
    /// The open cells as given, before any turn. These are kept with the given parts so that
    /// WithPorts can build the shape again at turn 0.
    /// </summary>
    private readonly IReadOnlyList<BlockPos> _givenOpen;

    /// <summary>
    /// Checks every part, open cell and port against the unturned shape, then works out the parts,
    /// open cells, ports, lowest corner and size at all four turns. Nothing is turned later, and
    /// every lookup just indexes by turn &amp; 3.
    /// </summary>
    public BuildShape(
        IReadOnlyList<BlockPos> parts,
        IReadOnlyList<BuildPort>? ports = null,
        IReadOnlyList<BlockPos>? open = null)
    {
        if (parts == null)
        {
            throw new ArgumentNullException(nameof(parts));
        }

        // The set is used to find duplicates and for the open-cell and port checks below. The list
        // itself is kept for its order.
        var given = new HashSet<BlockPos>();

        foreach (var part in parts)
        {
            if (!IsPartOffset(part))
            {
                throw new ArgumentException(
                    $"A part at {part} lies outside a build's bounds or on its main cell.",
                    nameof(parts));
            }

            if (!given.Add(part))
            {
                throw new ArgumentException($"A part at {part} is given twice.", nameof(parts));
            }
        }

        // The list keeps its given order, so the parts at each turn line up index for index with
        // the parts as given.
        _given = parts;

        // A null list of open cells is taken as empty.
        open ??= [];
        var givenOpen = new HashSet<BlockPos>();

        foreach (var cell in open)
        {
            // The main cell is already ruled out by IsOpenOffset, so this adds only that an open
            // cell can't lie on a part.
            if (!IsOpenOffset(cell) || given.Contains(cell))
            {
                throw new ArgumentException(
                    $"An open cell at {cell} lies outside a build's bounds, on its main cell or on a part.",
                    nameof(open));
            }

            if (!givenOpen.Add(cell))
            {
                throw new ArgumentException($"An open cell at {cell} is given twice.", nameof(open));
            }
        }

        _givenOpen = open;

        ports ??= [];

        foreach (var port in ports)
        {
            // A port sits on the main cell or a part, never on an open cell, and is given at turn
            // 0.
            var inShape = port.Cell == new BlockPos(0, 0, 0) || given.Contains(port.Cell);
            var outside = port.Cell + port.Face;
            // A Manhattan length of one leaves only the six unit faces. The cell beyond that face
            // must be outside the build altogether, neither the main cell, a part nor an open
            // cell. For example, a port on a box's middle cell that faces its neighbour part is
            // refused.
            var faces = port.Face.ManhattanLength == 1
                        && outside != new BlockPos(0, 0, 0)
                        && !given.Contains(outside)
                        && !givenOpen.Contains(outside);

            // None and Any are refused here, so every port a shape holds has a definite kind.
            if (!inShape || !faces || port.Kind is PortKind.None or PortKind.Any)
            {
                throw new ArgumentException(
                    $"A port at {port.Cell} towards {port.Face} is not on a face of the shape looking out.",
                    nameof(ports));
            }
        }

        // Turns 0 to 3 are the only ones stored. Any other turn number reaches them through & 3.
        for (var turn = 0; turn < 4; turn++)
        {
            _parts[turn] = Turned(parts, turn);
            _open[turn] = Turned(open, turn);

            var turnedPorts = new BuildPort[ports.Count];

            for (var p = 0; p < ports.Count; p++)
            {
                turnedPorts[p] = ports[p].Turned(turn);
            }

            _ports[turn] = turnedPorts;

            // Both corners start at the main cell's offset. This is what keeps the main cell
            // inside the extent even when a shape has no parts.
            BlockPos lo = default;
            BlockPos hi = default;

            // Open cells count towards the extent just as parts do, while ports add nothing. A
            // water wheel's rim gives lo (-1,-1,0) and hi (1,1,0), so its size is (3,3,1) at turn
            // 0.
            foreach (var cell in new[] { _parts[turn], _open[turn] }.SelectMany(c => c))
            {
                lo = new BlockPos(
                    Math.Min(lo.X, cell.X),
                    Math.Min(lo.Y, cell.Y),
                    Math.Min(lo.Z, cell.Z));
                hi = new BlockPos(
                    Math.Max(hi.X, cell.X),
                    Math.Max(hi.Y, cell.Y),
                    Math.Max(hi.Z, cell.Z));
            }

            // This corner goes below the main cell only through open cells, since parts never go
            // below it.
            _lowest[turn] = lo;

            // The main cell is always in the extent, so a build of one block is one by one by one.
            _size[turn] = hi - lo + new BlockPos(1, 1, 1);
        }
    }

    /// <summary>The given offsets, each turned by <paramref name="turn"/> quarter-turns.</summary>
    private static BlockPos[] Turned(IReadOnlyList<BlockPos> offsets, int turn)
    {
        // The order of the given offsets is kept, so the same index means the same cell at every
        // turn.
        var turned = new BlockPos[offsets.Count];

        for (var i = 0; i < offsets.Count; i++)
        {
            turned[i] = Turn(offsets[i], turn);
        }

        return turned;
    }

    /// <summary>The shape's parts at each turn.</summary>
    private readonly BlockPos[][] _parts = new BlockPos[4][];

    /// <summary>
    /// The shape's open cells at each turn: space the build runs through and nothing is on.
    /// </summary>
    private readonly BlockPos[][] _open = new BlockPos[4][];

    /// <summary>The shape's ports at each turn, which turn with it.</summary>
    private readonly BuildPort[][] _ports = new BuildPort[4][];

    /// <summary>The least corner of the shape's extent at each turn — the bounding box's lowest cell.</summary>
    private readonly BlockPos[] _lowest = new BlockPos[4];

    /// <summary>The shape's extent at each turn, in blocks each way.</summary>
    private readonly BlockPos[] _size = new BlockPos[4];

    /// <summary>
    /// Builds a new shape from the unturned parts and open cells, with these ports in place of any
    /// the shape had. The ports are given at turn 0, every check runs again, and this shape is left
    /// as it was.
    /// </summary>
    public BuildShape WithPorts(params BuildPort[] ports) => new(_given, ports, _givenOpen);

    /// <summary>The shape's open cells at <paramref name="turn"/> quarter-turns: space the build runs
    /// through and nothing is on.</summary>
    public IReadOnlyList<BlockPos> Open(int turn) => _open[turn & 3];

    /// <summary>Whether <paramref name="offset"/> is one of the shape's open cells at
    /// <paramref name="turn"/> quarter-turns.</summary>
    public bool HasOpen(int turn, BlockPos offset)
    {
        // This is a straight scan. A shape holds at most a few hundred cells, and the shapes here
        // hold far fewer.
        foreach (var cell in _open[turn & 3])
        {
            if (cell == offset)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Whether the build <i>takes up</i> <paramref name="offset"/> — its main cell, one of its
    /// parts, or one of its open cells — <paramref name="turn"/> quarter-turns from its start.</summary>
    public bool Takes(int turn, BlockPos offset)
        => offset == default(BlockPos) || HasPart(turn, offset) || HasOpen(turn, offset);

    /// <summary>The least corner of the shape's extent at this turn.</summary>
    public BlockPos LowestCorner(int turn) => _lowest[turn & 3];

    /// <summary>The shape's extent at this turn, in blocks each way.</summary>
    public BlockPos Size(int turn) => _size[turn & 3];

    /// <summary>A blast furnace: a box three by three and five high, charged from the top, tapped on
    /// the south, with the bellows on the west.</summary>
    public static readonly BuildShape BlastFurnace = Box(3, 3, 5)
        .WithPorts(
            new BuildPort(new(0, 4, 0), BlockPos.Up, PortKind.PutsIn, PortSlots.Inputs | PortSlots.Fuel, "port.charging"), // charging door
            new BuildPort(new(0, 0, -1), BlockPos.South, PortKind.TakesOut, PortSlots.None, "port.tap"), // the tapping hole
            new BuildPort(new(-1, 0, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.bellows")); // the bellows wheel

    /// <summary>A steam engine: a bed three wide and two high with a stack up its east end.</summary>
    public static readonly BuildShape SteamEngine = SteamEngineShape();

    /// <summary>
    /// A steam engine: a bed three wide and two high in one row, with a stack three more high on its
    /// east end. The flywheel is on the west; the feed water goes in on the east and the fuel in the
    /// firebox on the south of that end.
    /// </summary>
    private static BuildShape SteamEngineShape()
    {
        // The steam engine has eight parts: five in the bed beside the main cell, and three in the
        // stack. With the main cell it takes up 9 cells.
        var parts = new List<BlockPos>();

        for (var y = 0; y < 2; y++)
        {
            for (var x = -1; x <= 1; x++)
            {
                // The main cell is never a part, so the bed skips it.
                if (x != 0 || y != 0)
                {
                    parts.Add(new BlockPos(x, y, 0));
                }
            }
        }

        // The stack carries on the bed's east column from y 2 to 4, which keeps its top within
        // MostUp.
        for (var y = 2; y < 5; y++)
        {
            parts.Add(new BlockPos(1, y, 0));
        }

        return new BuildShape(
            parts,
            new[]
            {
                new BuildPort(new(-1, 0, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.flywheel"), // the flywheel, on the west face
                new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.Water, PortSlots.None, "port.feed"), // the feed water, on the east end
                new BuildPort(new(1, 0, 0), BlockPos.South, PortKind.PutsIn, PortSlots.Fuel, "port.firebox") // the firebox, on the east end's south
            },
            null);
    }

    /// <summary>A coke oven: three wide, two deep and two high, charged through holes in the top and
    /// pushed out on the east.</summary>
    public static readonly BuildShape CokeOven = Box(3, 2, 2)
        .WithPorts(
            new BuildPort(new(0, 1, 0), BlockPos.Up, PortKind.PutsIn, PortSlots.Inputs, "port.charging_holes"), // the charging holes
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.pusher")); // the pusher

    /// <summary>A cementation furnace: a box two by two and three high whose one door, on the south of
    /// the main cell, takes the charge and the fuel and gives the steel.</summary>
    public static readonly BuildShape CementationFurnace = Box(2, 2, 3)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.South, PortKind.Door, PortSlots.Inputs | PortSlots.Fuel, "port.door"));

    /// <summary>A puddling furnace: a row of three with a stack up its east end.</summary>
    public static readonly BuildShape PuddlingFurnace = PuddlingFurnaceShape();

    /// <summary>
    /// A puddling furnace: the main cell with one part either side of it and a stack three high on the
    /// east one. The working door is on the main cell's south, the feed trough on its north, and the
    /// coal bunker on the west cell's west.
    /// </summary>
    private static BuildShape PuddlingFurnaceShape()
    {
        // The puddling furnace has five parts: the two beside the main cell, and a stack of three
        // on the east one from y 1 to 3.
        var parts = new List<BlockPos> { new BlockPos(-1, 0, 0), new BlockPos(1, 0, 0) };

        for (var y = 1; y < 4; y++)
        {
            parts.Add(new BlockPos(1, y, 0));
        }

        return new BuildShape(
            parts,
            new[]
            {
                new BuildPort(new(0, 0, 0), BlockPos.South, PortKind.TakesOut, PortSlots.None, "port.working_door"), // the working door
                new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs, "port.feed_trough"), // the feed trough
                new BuildPort(new(-1, 0, 0), BlockPos.West, PortKind.PutsIn, PortSlots.Inputs, "port.coal_bunker") // the coal bunker
            },
            null);
    }

    /// <summary>A rolling mill: three wide, two deep and two high; the iron goes in on the west and the
    /// bars come out on the east, with the drive at the back.</summary>
    public static readonly BuildShape RollingMill = Box(3, 2, 2)
        .WithPorts(
            new BuildPort(new(-1, 0, 0), BlockPos.West, PortKind.PutsIn, PortSlots.Inputs, "port.mill_input"),  // iron in
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.mill_output"), // bars out
            new BuildPort(new(0, 0, 1), BlockPos.North, PortKind.Shaft, PortSlots.None, "port.mill_drive"));    // drive at the back

    /// <summary>A lime kiln: two by two and four high, charged with limestone and wood through its open
    /// top, with the draw hole on the south of the main cell.</summary>
    public static readonly BuildShape LimeKiln = Box(2, 2, 4)
        .WithPorts(
            new BuildPort(new(0, 3, 0), BlockPos.Up, PortKind.PutsIn, PortSlots.Inputs | PortSlots.Fuel, "port.charging"), // limestone and wood, through the open top
            new BuildPort(new(0, 0, 0), BlockPos.South, PortKind.TakesOut, PortSlots.None, "port.draw_hole"));           // the draw hole

    /// <summary>A crusher: two wide and two high, with the hopper above the spout on its north.</summary>
    public static readonly BuildShape Crusher = Box(2, 1, 2)
        .WithPorts(
            new BuildPort(new(0, 1, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs, "port.hopper"), // the hopper, above
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.TakesOut, PortSlots.None, "port.spout")); // the spout, below it

    /// <summary>A washer: a row of three cells, with the drive and the water feed on the west cell, the
    /// hopper on the middle one and the spout on the east one.</summary>
    public static readonly BuildShape Washer = Box(3, 1, 1)
        .WithPorts(
            new BuildPort(new(-1, 0, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.drive"),  // drive on its west cell
            new BuildPort(new(-1, 0, 0), BlockPos.North, PortKind.Water, PortSlots.None, "port.feed"),  // the water feed, on its west cell
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs, "port.hopper"), // the hopper, on the middle cell
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.spout"));  // the spout, on its east cell

    /// <summary>A shaft furnace: the main cell with a stack cell above it and one more cell east of it.
    /// Fuel and ore go in at the top of the stack, the iron is tapped on the main cell's west, and the
    /// bellows are on the east cell's east.</summary>
    public static readonly BuildShape ShaftFurnace = new(
        new[] { new BlockPos(0, 1, 0), new BlockPos(1, 0, 0) },
        new[]
        {
            new BuildPort(new(0, 1, 0), BlockPos.Up, PortKind.PutsIn, PortSlots.Inputs | PortSlots.Fuel, "port.charging"), // the charging door, at the top of the stack
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.TakesOut, PortSlots.None, "port.tap"), // the tap, on the machine's west
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.Shaft, PortSlots.None, "port.bellows") // the bellows, on the east cell's east
        },
        null);

    /// <summary>A refining furnace: two cells in a row, with the charging door on the main cell's north,
    /// the bellows on its west and the casting bench on the east cell's east; nothing above it.</summary>
    public static readonly BuildShape RefiningFurnace = Box(2, 1, 1)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs | PortSlots.Fuel, "port.charging_door"), // charging door on the machine's north
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.casting_bench"), // casting bench on its east
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.bellows"));   // bellows on its west

    /// <summary>A finery forge: a row of three with one cell above the main one, fed on the main cell's
    /// north, with the bloom chute on the east and the bellows on the west.</summary>
    public static readonly BuildShape FineryForge = new(
        new[] { new BlockPos(0, 1, 0), new BlockPos(-1, 0, 0), new BlockPos(1, 0, 0) },
        new[]
        {
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs | PortSlots.Fuel, "port.feed_trough"), // feed trough on the machine's north
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.bloom_chute"),                 // bloom chute on its east
            new BuildPort(new(-1, 0, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.bellows")                         // bellows on its west
        },
        null);

    /// <summary>A smithy: a row of three cells, with the feed trough on the west cell's north, the parts
    /// crate on the main cell's north and the drive on the east cell's east.</summary>
    public static readonly BuildShape Smithy = Box(3, 1, 1)
        .WithPorts(
            new BuildPort(new(-1, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs | PortSlots.Fuel, "port.feed_trough"), // the feed trough, on the west cell's north
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.TakesOut, PortSlots.None, "port.parts_crate"),                    // the parts crate, on the main cell's north
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.Shaft, PortSlots.None, "port.drive"));                              // drive on the east cell's east

    /// <summary>A masonry bench: two cells in a row, one block tall; stone goes in on the main cell's
    /// west, and the blocks and the chippings come out of the east cell.</summary>
    public static readonly BuildShape MasonryBench = Box(2, 1, 1)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.PutsIn, PortSlots.Inputs, "port.stone_crate"), // the stone crate, on the machine's west
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.blocks"),       // the blocks out on the east cell's east
            new BuildPort(new(1, 0, 0), BlockPos.North, PortKind.TakesOut, PortSlots.None, "port.chippings")); // chippings out on the east cell's north

    /// <summary>A kiln: one cell two high, with the wicket up on the north, the firebox on the main
    /// cell's west and the draw hole on its east.</summary>
    public static readonly BuildShape Kiln = Box(1, 1, 2)
        .WithPorts(
            new BuildPort(new(0, 1, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs, "port.wicket"), // the wicket
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.PutsIn, PortSlots.Fuel, "port.firebox"), // the firebox
            new BuildPort(new(0, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.draw_hole")  // the draw hole
        );

    /// <summary>A mixing trough: two cells in a row; the drive comes into the west cell, the grit goes in
    /// by the hopper on its north, the water in on the east cell's north, and the mortar comes out of
    /// the east cell's east.</summary>
    public static readonly BuildShape MixingTrough = Box(2, 1, 1)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.drive"),            // shaft in on its west cell
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs, "port.mix_hopper"), // the hopper, on its west cell
            new BuildPort(new(1, 0, 0), BlockPos.North, PortKind.Water, PortSlots.None, "port.water_in"),      // the water, on the east cell's north
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.mortar_box")   // the mortar, on the east cell
        );

    /// <summary>A stamp mill: one cell two high, with the hopper on the main cell's north, the spout on
    /// its east, and the drive coming into the upper cell's west.</summary>
    public static readonly BuildShape StampMill = Box(1, 1, 2)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs, "port.hopper"),  // the hopper, on the main cell's north
            new BuildPort(new(0, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.spout"),     // the spout, on the main cell's east
            new BuildPort(new(0, 1, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.drive"));       // the drive, on the upper cell's west

    /// <summary>A sawmill: two cells in a row; the drive comes into the west cell, the logs go in on its
    /// north, and the beams come out of the east cell's east.</summary>
    public static readonly BuildShape Sawmill = Box(2, 1, 1)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.drive"), // shaft in on its west cell
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.PutsIn, PortSlots.Inputs, "port.log_rack"), // the log rack, on the west cell's north
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.beam_stack")); // the beam stack, on the east cell's east

    /// <summary>A drying rack: one cell, with the basket in at its west and the litter box out at its east.</summary>
    public static readonly BuildShape DryingRack = Box(1, 1, 1)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.PutsIn, PortSlots.Inputs, "port.basket"), // the basket
            new BuildPort(new(0, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.litter_box")); // the litter box

    /// <summary>A pump: one cell two high, with the intake on the main cell's north, the outlet on its
    /// east and the drive on the upper cell's west.</summary>
    public static readonly BuildShape Pump = Box(1, 1, 2)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.Intake, PortSlots.None, "port.intake"),
            new BuildPort(new(0, 0, 0), BlockPos.East, PortKind.Outlet, PortSlots.None, "port.outlet"),
            new BuildPort(new(0, 1, 0), BlockPos.West, PortKind.Shaft, PortSlots.None, "port.drive"));

    /// <summary>A dispatch station: one cell, with the source in on its west, the tube out on its east
    /// and the drive on its north.</summary>
    public static readonly BuildShape DispatchStation = Box(1, 1, 1)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.PutsIn, PortSlots.None, "port.source"), // source in on its west
            new BuildPort(new(0, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.tube_out"), // tube out on its east
            new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.Shaft, PortSlots.None, "port.drive")); // drive in on its north

    /// <summary>A well: one cell two high and no ports.</summary>
    public static readonly BuildShape Well = Box(1, 1, 2);

    /// <summary>A water wheel stood on its edge in one row, its rim open cells around the main one.</summary>
    public static readonly BuildShape WaterWheel = WaterWheelShape();

    /// <summary>A water wheel's cells: every cell of a three-by-three square in one row around the main
    /// cell, from one above it to one below, as open cells, with the axle coming out of the main cell
    /// on its north and its south.</summary>
    private static BuildShape WaterWheelShape()
    {
        // The rim is eight open cells and no parts. It may reach one below the main cell only
        // because open cells are let down to MostDown and parts are not.
        var rim = new List<BlockPos>();

        for (var y = 1; y >= -1; y--)
        {
            for (var x = -1; x <= 1; x++)
            {
                if (x != 0 || y != 0)
                {
                    rim.Add(new BlockPos(x, y, 0));
                }
            }
        }

        // With no parts, CellCount is 1, since open cells are not counted.
        return new BuildShape(
            [],
            new[]
            {
                new BuildPort(new(0, 0, 0), BlockPos.North, PortKind.Shaft, PortSlots.None, "port.axle"),
                new BuildPort(new(0, 0, 0), BlockPos.South, PortKind.Shaft, PortSlots.None, "port.axle")
            },
            rim);
    }

    /// <summary>A joiner's bench: two cells in a row; the materials go in at its west face and the goods
    /// come out its east one; nothing of it above the bench.</summary>
    public static readonly BuildShape JoinerBench = Box(2, 1, 1)
        .WithPorts(
            new BuildPort(new(0, 0, 0), BlockPos.West, PortKind.PutsIn, PortSlots.Inputs, "port.beam_trestle"), // the materials in on the machine's west
            new BuildPort(new(1, 0, 0), BlockPos.East, PortKind.TakesOut, PortSlots.None, "port.goods")); // the goods out on its east face

    /// <summary>A box of <paramref name="width"/> cells along X, <paramref name="depth"/> along Z and
    /// <paramref name="height"/> up, with the main cell at its bottom, as near its middle as it goes.</summary>
    public static BuildShape Box(int width, int depth, int height)
    {
        // Any of the three below one throws.
        if (width < 1 || depth < 1 || height < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "A build is at least one cell each way.");
        }

        var parts = new List<BlockPos>();
        // Integer division sets the main cell at the middle for odd sizes and one in from the west
        // for even ones. Width 3 gives west -1 and x from -1 to 1. Width 2 gives west 0 and x from
        // 0 to 1. Width 6 would reach x 3, past MostSide, and the constructor throws, so a box is
        // at most 5 across, 5 deep and 8 high.
        var west = -(width - 1) / 2;
        var back = -(depth - 1) / 2;

        for (var y = 0; y < height; y++)
        {
            for (var z = back; z < back + depth; z++)
            {
                for (var x = west; x < west + width; x++)
                {
                    // The main cell is at (0,0,0) and is never a part.
                    if (x != 0 || y != 0 || z != 0)
                    {
                        parts.Add(new BlockPos(x, y, z));
                    }
                }
            }
        }

        // A box has no ports. The shapes here add theirs with WithPorts, which builds a new shape.
        return new BuildShape(parts, null, null);
    }

    /// <summary>The shape's parts at <paramref name="turn"/> quarter-turns: the ones the shape was
    /// defined with, each turned with the build.</summary>
    public IReadOnlyList<BlockPos> Parts(int turn) => _parts[turn & 3];

    /// <summary>The number of cells the build takes up — its parts, plus its main cell.</summary>
    public int CellCount => _parts[0].Length + 1;

    /// <summary>Where this shape's doors and chutes and spouts are, at <paramref name="turn"/>
    /// quarter-turns, with the shape.</summary>
    public IReadOnlyList<BuildPort> Ports(int turn) => _ports[turn & 3];

    /// <summary>The port on <paramref name="offset"/> towards <paramref name="face"/> at
    /// <paramref name="turn"/> quarter-turns, or <see cref="BuildPort.None"/> if there isn't one.</summary>
    public BuildPort PortAt(int turn, BlockPos offset, BlockPos face)
    {
        // If two ports share a cell and a face, the first given is the one returned.
        var ports = _ports[turn & 3];

        for (var i = 0; i < ports.Length; i++)
        {
            if (ports[i].Cell == offset && ports[i].Face == face)
            {
                return ports[i];
            }
        }

        return BuildPort.None;
    }

    /// <summary>Whether the shape has a part at <paramref name="offset"/> with this turn put on,
    /// rather than just an open cell.</summary>
    public bool HasPart(int turn, BlockPos offset)
    {
        // The main cell is never a part, so (0,0,0) always gives false.
        foreach (var part in _parts[turn & 3])
        {
            if (part == offset)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Where <paramref name="offset"/> ends up when turned by <paramref name="turn"/>
    /// quarter-turns about the up axis.</summary>
    public static BlockPos Turn(BlockPos offset, int turn)
    {
        var x = offset.X;
        var z = offset.Z;

        // Using turn & 3 lets negative and large turns wrap: -1 gives 3 and 5 gives 1. Each step
        // maps (x, z) to (z, -x), so (1,0,0) becomes (0,0,-1), then (-1,0,0), then (0,0,1). Y
        // never changes. MostSide is the same on X and Z, so an offset in bounds stays in bounds
        // at every turn.
        for (var i = 0; i < (turn & 3); i++)
        {
            var oldX = x;
            x = z;
            z = -oldX;
        }

        return new BlockPos(x, offset.Y, z);
    }

    /// <summary>Whether the build can have a part at <paramref name="offset"/> — that is, whether it's
    /// inside the build's bounds, not below its main block and isn't its main block's cell.</summary>
    public static bool IsPartOffset(BlockPos offset) =>
        Math.Abs(offset.X) <= MostSide && Math.Abs(offset.Z) <= MostSide && offset.Y >= 0 && offset.Y <= MostUp
        && (offset.X != 0 || offset.Y != 0 || offset.Z != 0);

    /// <summary>Whether the build can have an open cell at <paramref name="offset"/>: inside the build's
    /// bounds, down to <see cref="MostDown"/> below its main block, and not on its main block's cell.</summary>
    public static bool IsOpenOffset(BlockPos offset) =>
        Math.Abs(offset.X) <= MostSide && Math.Abs(offset.Z) <= MostSide && offset.Y >= -MostDown && offset.Y <= MostUp
        && (offset.X != 0 || offset.Y != 0 || offset.Z != 0);

    /// <summary>The state a part at <paramref name="offset"/> is marked with — which block it's in the
    /// shape and so where it stands, whatever turn the whole build is at.</summary>
    public static byte PartState(BlockPos offset)
    {
        // This throws for the main cell and for anything out of bounds, so every state returned is
        // from 0 to 199 and never 12, which would be the main cell.
        if (!IsPartOffset(offset))
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        // X and Z are shifted to run 0 to 4, so the state is x + 5z + 25y. (-2,0,-2) gives 0,
        // (1,0,0) gives 13, (0,1,0) gives 37, and (2,7,2) gives 199. All of them fit in a byte.
        return (byte)(offset.X + MostSide + Across * (offset.Z + MostSide) + Across * Across * offset.Y);
    }

    /// <summary>The offset a part marked with <paramref name="state"/> stands at, if the state is one a
    /// part can have.</summary>
    public static bool TryGetOffset(byte state, out BlockPos offset)
    {
        // This undoes PartState. For example, 37 gives up 1 and rest 12, so x = 0 and z = 0, which
        // is (0,1,0). States 200 to 255 give up 8, which is above MostUp.
        var up = state / (Across * Across);
        var rest = state % (Across * Across);

        offset = new BlockPos(rest % Across - MostSide, up, rest / Across - MostSide);

        // The offset is set even when this returns false, as it does for state 12 and for states
        // of 200 and up. It is only a part's offset when the result is true.
        return IsPartOffset(offset);
    }
}
