using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>Per-step water levels, search marks and quiet tracking over cached chunk sections, used by the water simulation.</summary>
internal sealed class WaterGrid
{
    public const int Full = 8;
    public const int Solid = -1;
    public const int SeaFlag = 16;
    public const int UnitsMask = 15;
    public const int SpringCode = -2;
    private const int SeaBit = 32;
    private const int SectionShift = 4;
    private const int SectionSize = 16;
    private const int SectionVolume = SectionSize * SectionSize * SectionSize;

    private const int KeptSlots = 256;
    private readonly GameWorld _world;
    private readonly HeightRange _heights;
    private readonly Dictionary<long, Slot> _slots = new();
    private readonly List<long> _staleSlots = new();
    private readonly List<BlockPos> _changed = new();
    private Slot? _last;
    private long _epoch;
    private long _step;
    // Marks are bumped instead of clearing the per-section arrays between rounds.
    private int _pendingMark = 1;
    /// <summary>
    /// Starting at 1 means freshly zeroed arrays never match a mark before its first use.
    /// </summary>
    private int _visitMark = 1;
    private int _searchMark = 1;

    /// <summary>Whether water carrying the sea bit counts as sea, i.e. reports SeaFlag.</summary>
    public bool EndlessSeas { get; set; } = true;

    /// <summary>Which block ids wash away, indexed by id.</summary>
    private readonly bool[] _washesAway = new bool[256];

    public WaterGrid(GameWorld world)
    {
        _world = world;
        _heights = world.Heights;
        // The table covers every byte value, since lookups cast the id to a byte.
        for (int id = 0; id < _washesAway.Length; id++)
            _washesAway[id] = world.Blocks.WashesAway((BlockId)id);
    }

    /// <summary>Whether the cell lies inside the build height and holds a block that washes away.</summary>
    public bool WashesAway(BlockPos cell) => _heights.Contains(cell.Y) && _washesAway[(byte)_world.GetBlock(cell)];

    public IReadOnlyList<BlockPos> Changed => _changed;

    /// <summary>Invalidates the cached section views so the next reads see the current world.</summary>
    public void BeginEntry() => _epoch++;

    public void BeginStep(long step)
    {
        _step = step;
        // The change list is cleared here and again in EndStep, so callers must read Changed
        // before ending the step.
        _pendingMark++;
        _changed.Clear();
        // Section views cached before this point may predate writes applied between steps.
        _epoch++;
    }

    public void EndStep()
    {
        _pendingMark++;
        _changed.Clear();
        ForgetIdleSlots();
    }

    /// <summary>The cell's code: 0 for air or a block that washes away, the water units plus SeaFlag where it counts as sea,
    /// SpringCode for a spring, Solid for other blocks and outside the build height. Pending writes of the current step win.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public int Code(BlockPos cell)
    {
        // Cells above or below the build height read as Solid, so flow treats the bounds as walls.
        if (cell.Y < _heights.MinY || cell.Y >= _heights.MaxY) return Solid;
        Slot source = SlotOf(cell, out int index);
        // A write made earlier in this step overrides the world. Marks from earlier steps no
        // longer match because BeginStep and EndStep both bump _pendingMark.
        if (source.Pending[index] == _pendingMark) return source.PendingUnits[index];
        BlockId[]? blocks = source.Blocks;
        // Blocks is null for a uniform section; Block and State then hold the one value for every
        // cell.
        BlockId id = blocks != null ? blocks[index] : source.Block;
        if (id == BlockId.Air) return 0;
        if (id != BlockId.Water)
            return _washesAway[(byte)id] ? 0 : id == BlockId.Spring ? SpringCode : Solid;
        byte state = blocks != null ? source.States![index] : source.State;
        // For example, state 5 with the sea bit set gives 5 | 16 = 21 while EndlessSeas is on, and
        // 5 when it is off.
        return (state & UnitsMask) | ((state & SeaBit) != 0 && EndlessSeas ? SeaFlag : 0);
    }

    /// <summary>Water that fills its cell: a sea cell, or exactly Full units.</summary>
    public static bool IsFullCode(int code) => code >= 0 && ((code & SeaFlag) != 0 || (code & UnitsMask) == Full);

    public bool IsOpen(BlockPos cell) => Code(cell) >= 0;

    public bool IsSea(BlockPos cell)
    {
        int code = Code(cell);
        return code >= 0 && (code & SeaFlag) != 0;
    }

    /// <summary>Water units in the cell ignoring the sea flag; 0 for cells that hold no water.</summary>
    public int Units(BlockPos cell)
    {
        int code = Code(cell);
        return code >= 0 ? code & UnitsMask : 0;
    }

    public bool IsFull(BlockPos cell) => IsFullCode(Code(cell));

    public bool IsSupported(BlockPos cell)
    {
        int below = Code(cell + BlockPos.Down);
        // A solid block, a spring or full water below holds the cell's water up.
        return below < 0 || IsFullCode(below);
    }

    /// <summary>One number for the level that lets flow compare surface heights between cells.</summary>
    /// <remarks>
    /// The level of a cell = y * eight + units, so a full water block is worth eight units and
    /// two neighbouring layers differ by eight.
    /// </remarks>
    public int Level(BlockPos cell) => cell.Y * Full + Units(cell);

    public bool InWorld(BlockPos cell) => _heights.Contains(cell.Y);

    /// <summary>Writes the cell's units for the rest of the step and records the cell as changed.</summary>
    public void SetUnits(BlockPos cell, int units)
    {
        Slot slot = SlotOf(cell, out int index);
        if (slot.Pending[index] != _pendingMark)
        {
            slot.Pending[index] = _pendingMark;
            _changed.Add(cell);
        }
        slot.PendingUnits[index] = (byte)units;
    }

    public int PendingUnits(BlockPos cell) => SlotOf(cell, out int index).PendingUnits[index];

    /// <summary>Starts a new round of visits.</summary>
    public void NewVisit() => _visitMark++;

    /// <summary>True for cells visited in this round and for cells outside the build height.</summary>
    public bool IsVisited(BlockPos cell)
    {
        // Cells outside the build height count as visited, so searches never step out of the
        // world.
        if (!InWorld(cell)) return true;
        Slot slot = SlotOf(cell, out int index);
        return slot.Visited[index] == _visitMark;
    }

    /// <summary>True on the first visit.</summary>
    public bool MarkVisited(BlockPos cell)
    {
        if (!InWorld(cell)) return false;
        Slot slot = SlotOf(cell, out int index);
        if (slot.Visited[index] == _visitMark) return false;
        slot.Visited[index] = _visitMark;
        return true;
    }

    /// <summary>Starts a new round of searches.</summary>
    public void NewSearch() => _searchMark++;

    public bool IsSearched(BlockPos cell)
    {
        if (!InWorld(cell)) return true;
        Slot slot = SlotOf(cell, out int index);
        return slot.Searched[index] == _searchMark;
    }

    public void MarkSearched(BlockPos cell)
    {
        if (!InWorld(cell)) return;
        Slot slot = SlotOf(cell, out int index);
        slot.Searched[index] = _searchMark;
    }

    /// <summary>True on the first touch of the cell in this step.</summary>
    public bool MarkTouched(BlockPos cell)
    {
        if (!InWorld(cell)) return false;
        Slot slot = SlotOf(cell, out int index);
        if (slot.Touched[index] == (int)_step) return false;
        slot.Touched[index] = (int)_step;
        return true;
    }

    /// <summary>Marks the cell frozen for the rest of this step.</summary>
    public void MarkFrozen(BlockPos cell)
    {
        Slot slot = SlotOf(cell, out int index);
        slot.Frozen[index] = (int)_step;
    }

    /// <summary>Whether the cell was marked frozen in this step.</summary>
    public bool IsFrozen(BlockPos cell)
    {
        if (!InWorld(cell)) return false;
        Slot slot = SlotOf(cell, out int index);
        return slot.Frozen[index] == (int)_step;
    }

    /// <summary>Records the cell's value for this step and returns the step since which its values have stayed within a band
    /// no wider than spread.</summary>
    /// <remarks>
    /// A value outside the band widens it and restarts the count; if the band then grows wider than spread, it shrinks to the value alone.
    /// </remarks>
    public int Quiet(BlockPos cell, int value, int spread)
    {
        Slot slot = SlotOf(cell, out int index);
        int step = (int)_step;
        // A QuietSeen of 0 means no record, which is also what ForgetQuiet sets.
        if (slot.QuietSeen[index] == 0)
        {
            // Band bounds are stored as bytes, so only values in 0..255 keep their meaning.
            slot.QuietMin[index] = slot.QuietMax[index] = (byte)value;
            slot.QuietSince[index] = step;
        }
        else if (value < slot.QuietMin[index] || value > slot.QuietMax[index])
        {
            int min = Math.Min(slot.QuietMin[index], value);
            int max = Math.Max(slot.QuietMax[index], value);
            // For example, with band 3..5 and spread 2, the value 6 widens it to 3..6. That is
            // wider than 2, so the band becomes 6..6. The value 2 widens it to 2..5, also wider,
            // so it becomes 2..2.
            if (max - min > spread) min = max = value;
            slot.QuietMin[index] = (byte)min;
            slot.QuietMax[index] = (byte)max;
            slot.QuietSince[index] = step;
        }
        slot.QuietSeen[index] = step;
        return slot.QuietSince[index];
    }

    /// <summary>The step since which the cell has been quiet, or -1 when it is outside the build height or was not
    /// recorded within the last steps steps.</summary>
    public int QuietSince(BlockPos cell, int steps)
    {
        if (!InWorld(cell)) return -1;
        Slot slot = SlotOf(cell, out int index);
        int seen = slot.QuietSeen[index];
        // For example, a cell last recorded at step 90, read at step 100 with steps 5, gives -1.
        return seen == 0 || (int)_step - seen > steps ? -1 : slot.QuietSince[index];
    }

    public void ForgetQuiet(BlockPos cell)
    {
        Slot slot = SlotOf(cell, out int index);
        slot.QuietSeen[index] = 0;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private Slot SlotOf(BlockPos cell, out int index)
    {
        // Arithmetic shift floors negative coordinates, so x = -1 falls in section -1, not 0.
        int cx = cell.X >> SectionShift, cz = cell.Z >> SectionShift, sy = cell.Y >> SectionShift;
        Slot slot = _last!;
        if (slot is null || slot.X != cx || slot.Z != cz || slot.SectionY != sy)
        {
            long key = SlotKey(cx, sy, cz);
            if (!_slots.TryGetValue(key, out slot!))
            {
                slot = new Slot { X = cx, SectionY = sy, Z = cz };
                _slots.Add(key, slot);
            }
            _last = slot;
        }
        // Every step and entry bumps the epoch, so the first access in a step reloads the view and
        // refreshes LastStep, which ForgetIdleSlots relies on.
        if (slot.Epoch != _epoch)
        {
            slot.Data = _world.ChunkForReading(new ChunkPos(cx, cz));
            // Section arrays are indexed from the lowest section, not from section y zero.
            int vy = sy - _heights.MinSectionY;
            slot.Blocks = slot.Data.SectionBlocks(vy);
            slot.States = slot.Data.SectionStates(vy);
            slot.Block = slot.Data.UniformBlock(vy);
            slot.State = slot.Data.UniformState(vy);
            slot.Epoch = _epoch;
            slot.LastStep = _step;
        }
        // Index within the 16-cube section as (y * 16 + z) * 16 + x, using UnitsMask as the 0..15
        // mask. For example, cell (17, 35, 2) gives (3 * 16 + 2) * 16 + 1 = 801, always inside
        // 0..4095.
        index = ((cell.Y & UnitsMask) * SectionSize + (cell.Z & UnitsMask)) * SectionSize + (cell.X & UnitsMask);
        return slot;
    }

    /// <summary>Once more than KeptSlots views are cached, drops those idle for over 100 steps.</summary>
    private void ForgetIdleSlots()
    {
        // Pruning only starts above 256 cached views, so a small working set is kept however long
        // it sits idle.
        if (_slots.Count <= KeptSlots) return;
        _staleSlots.Clear();
        foreach (var entry in _slots)
            if (_step - entry.Value.LastStep > 100) _staleSlots.Add(entry.Key);
        foreach (long key in _staleSlots) _slots.Remove(key);
        // Cleared even when nothing was removed, so SlotOf never hands out a view that is no
        // longer in the dictionary.
        _last = null;
    }

    /// <summary>
    /// Each field is masked before shifting so a negative coordinate's sign bits cannot spill into
    /// the neighbouring fields.
    /// </summary>
    private static long SlotKey(int cx, int sy, int cz) =>
        ((long)(cx & 0xFFFFFF) << 40) | ((long)(cz & 0xFFFFFF) << 16) | (uint)(sy & 0xFFFF);

    private sealed class Slot
    {
        public int X, SectionY, Z;
        public ChunkData Data = null!;
        public BlockId[]? Blocks;
        public byte[]? States;
        public BlockId Block;
        public byte State;
        public long LastStep;
        /// <summary>
        /// Starts below the grid's first epoch of 0, so the first lookup always loads the view.
        /// </summary>
        public long Epoch = -1;

        /// <summary>Mark of the step whose pending write the cell holds, and the pending units themselves.</summary>
        public readonly int[] Pending = new int[SectionVolume];
        public readonly byte[] PendingUnits = new byte[SectionVolume];

        public readonly int[] Visited = new int[SectionVolume];
        public readonly int[] Searched = new int[SectionVolume];
        public readonly byte[] QuietMin = new byte[SectionVolume];
        public readonly byte[] QuietMax = new byte[SectionVolume];
        public readonly int[] QuietSince = new int[SectionVolume];
        public readonly int[] QuietSeen = new int[SectionVolume];
        public readonly int[] Touched = new int[SectionVolume];
        public readonly int[] Frozen = new int[SectionVolume];
    }
}
