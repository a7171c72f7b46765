using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

// Decides when the changes that MANY cells make in a section while they are released one after another
// may be told to anyone else.
//
// Some spots turn their cells every game tick and keep doing so, like running water re-working its flow
// shape every step. Instead of one block-change for every turn, the cells involved are held and announced
// section by section, once every 2 * WaterStepTicks game ticks while something stays held: every change
// still happens, only the reporting is coarser.
internal sealed class ChangeBatch
{
    // How often something still going on is shown, in announcements: once every this many water steps.
    public const int AnnouncedEverySteps = 2;
    readonly GameWorld _world;
    readonly System.Collections.Generic.List<IGameEvent> _events;
    readonly GameRules _rules;

    readonly System.Collections.Generic.Dictionary<long, HeldCell> _heldCells =
        new System.Collections.Generic.Dictionary<long, HeldCell>();

    // The held cells INSIDE each section as well — a BlockChangesEvent carries one section at a time, so
    // keeping them grouped is what lets a section's announcement be built all at once.
    readonly System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<HeldCell>>
        _heldSections = new System.Collections.Generic.Dictionary<long, System.Collections.Generic.List<HeldCell>>();

    // In the order their sections first turned up, so announcing follows the order the cells were held in.
    readonly System.Collections.Generic.List<(ChunkPos Chunk, int SectionY)> _heldOrder =
        new System.Collections.Generic.List<(ChunkPos, int)>();

    // Chunks copied while something is held — their data may no longer be what it was when their cells
    // were noted, so every held cell in them is announced. Cleared with each announcement.
    readonly System.Collections.Generic.HashSet<ChunkPos> _copiedWhileHeld = new System.Collections.Generic.HashSet<ChunkPos>();

    // Held cells that were already announced, kept for reuse so that holding does not allocate a new one
    // every time.
    readonly System.Collections.Generic.Stack<HeldCell> _freeHeldCells = new System.Collections.Generic.Stack<HeldCell>();

    readonly System.Collections.Generic.List<CellChange> _announcing = new System.Collections.Generic.List<CellChange>();

    public ChangeBatch(GameWorld world, System.Collections.Generic.List<IGameEvent> events, GameRules rules)
    {
        _world = world;
        _events = events;
        _rules = rules;
        // Copies made while nothing is held are not recorded, so the set only grows while an
        // announcement is pending.
        world.ChunkCopied += chunk => { if (_heldCells.Count > 0) _copiedWhileHeld.Add(chunk); };
    }

    // Whether anything was announced since this was last read, resetting as it is read.
    public bool TakeAnnounced()
    {
        bool announced = _announced;
        _announced = false;

        return announced;
    }

    public bool IsGathering { get; private set; }
    public bool HoldsChanges => _heldCells.Count > 0;    // something a later step has noted and others have not seen yet

    // Starts a run of cell-changes. With holdBack, End does not announce what was held; AfterTick does so
    // later.
    public void Begin(bool holdBack = false)
    {
        IsGathering = true;
        _announceAtEnd = !holdBack;
    }

    public void End()
    {
        IsGathering = false;

        if (_announceAtEnd)
            Announce();
    }

    // The block a cell is about to stop being, the step about to turn it. Held until the step is known.
    public void NoteBefore(BlockPos position)
    {
        _beforeBlock = _world.GetBlock(position);
        _beforeState = _world.GetState(position);
    }

    // Asked to set the cell the last NoteBefore named: holds its change instead of announcing it.
    public void Hold(BlockPos position)
    {
        // Cells are keyed by position, so a cell turned several times before an announcement is
        // held once.
        long key = CellKey(position);

        // A repeat keeps the first Known, which is what others were told before this run of turns.
        if (_heldCells.ContainsKey(key))
            return;

        // Held cells come back here after every announcement.
        HeldCell held = _freeHeldCells.Count > 0
                ? _freeHeldCells.Pop()
                : new HeldCell();

        held.Position = position;
        held.Known = _beforeBlock;
        held.KnownState = _beforeState;
        _heldCells.Add(key, held);

        var chunk = VoxelGame.Core.World.VoxelMath.BlockToChunk(position);
        // Sections are 16 blocks tall. The shift floors negative heights, so Y 37 gives section 2
        // and Y -1 gives section -1.
        var section = (chunk, sectionY: position.Y >> 4);

        long sectionKey = SectionKey(section.chunk, section.sectionY);

        if (!_heldSections.TryGetValue(sectionKey, out var cells))
        {
            cells = new System.Collections.Generic.List<HeldCell>();
            _heldSections.Add(sectionKey, cells);
        }

        // Section lists are emptied but kept after an announcement, so an empty list means the
        // section's first cell since then.
        if (cells.Count == 0)
            _heldOrder.Add(section);

        cells.Add(held);
    }

    // A cell was announced after all — somewhere else did make it a block-change — so whatever this holding
    // knew about it is what other clients now believe.
    public void Announced(BlockPos position, VoxelGame.Core.World.BlockId block, byte state)
    {
        if (_heldCells.Count > 0 && _heldCells.TryGetValue(CellKey(position), out var held))
        {
            held.Known = block;
            held.KnownState = state;
        }
    }

    // A game tick passed: once something has been held for 2 * WaterStepTicks game ticks, announce it.
    public void AfterTick()
    {
        // The count only runs while something is held. A WaterStepTicks of 5 announces on the 10th
        // tick, and 0 or less still waits 2 ticks.
        if (_heldCells.Count > 0 && ++_ticksHeld >= 2 * System.Math.Max(1, _rules.WaterStepTicks))
            Announce();
    }

    // Hands what the held cells hold to everyone, section by section in the order they were first held.
    // A cell that is back to what others were last told is left out, unless its chunk was copied while
    // held.
    void Announce()
    {
        // This also runs when End announces, so the tick count restarts from there.
        _ticksHeld = 0;
        _announced = true;

        foreach (var (chunk, sectionY) in _heldOrder)
        {
            var cells = _heldSections[SectionKey(chunk, sectionY)];
            bool copied = _copiedWhileHeld.Contains(chunk);

            _announcing.Clear();

            foreach (var held in cells)
            {
                var block = _world.GetBlock(held.Position);
                byte state = _world.GetState(held.Position);

                // A cell turned and then turned back to what was announced produces no change.
                if (copied || block != held.Known || state != held.KnownState)
                    _announcing.Add(new CellChange(CellChange.IndexOf(VoxelGame.Core.World.VoxelMath.BlockToLocal(held.Position)),
                        block, state));

                // Every held cell returns to the pool, announced or not, so none may be used after
                // this.
                _freeHeldCells.Push(held);
            }

            if (_announcing.Count > 0)
                _events.Add(new BlockChangesEvent(chunk, sectionY, _announcing.ToArray()));

            // The list stays in _heldSections for reuse; the count check in Hold relies on it
            // being empty.
            cells.Clear();
        }

        _heldOrder.Clear();
        _heldCells.Clear();
        _copiedWhileHeld.Clear();
    }

    // A section packed into one key: 24 bits each of X and Z, 16 of its height.
    static long SectionKey(ChunkPos chunk, int sectionY) =>
        ((long) (chunk.X & 0xFFFFFF) << 40) | ((long) (chunk.Z & 0xFFFFFF) << 16) | (uint) (sectionY & 0xFFFF);

    /// <summary>
    /// This uses the same packing as SectionKey but with block coordinates. Y is masked to 16 bits,
    /// so negative heights still fit.
    /// </summary>
    static long CellKey(BlockPos position) =>
        ((long) (position.X & 0xFFFFFF) << 40) | ((long) (position.Z & 0xFFFFFF) << 16) | (uint) (position.Y & 0xFFFF);

    sealed class HeldCell
    {
        public BlockPos Position;
        public VoxelGame.Core.World.BlockId Known;
        public byte KnownState;
    }

    bool _announceAtEnd;
    VoxelGame.Core.World.BlockId _beforeBlock;
    byte _beforeState;
    int _ticksHeld;    // game ticks since the last announcement
    bool _announced;    // whether anything was announced since TakeAnnounced was last called
}
