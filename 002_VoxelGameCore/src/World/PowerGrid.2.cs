namespace VoxelGame.Core.World;

///
/// <summary>
/// The mechanical drive: whether a block carries power from one to the next, which blocks take it, and the
/// connected group a power source belongs to.
/// </summary>
///
/// <remarks>
/// Power is axle-based: an axle passes power along its axis, a part that conducts on all sides passes it in every
/// direction, and a part with <see cref="PowerConduction.None"/> carries none. A machine driven by mechanical power
/// takes it from any conductor that passes power to it.
/// </remarks>
///
public static class PowerGrid
{
    /// <summary>
    /// Whether power passes through the block at <paramref name="block"/> along <paramref name="direction"/> — for
    /// an axle, out of either end.
    /// </summary>
    ///
    /// <param name="blocks">The blocks' properties.</param>
    /// <param name="block">The block.</param>
    /// <param name="state">Its state (orientation).</param>
    /// <param name="direction">Unit offset to a neighbour.</param>
    public static bool Passes(BlockCatalog blocks, BlockId block, byte state, BlockPos direction)
    {
        if (blocks is null)
        {
            throw new System.ArgumentNullException(nameof(blocks));
        }
        // A block the catalogue does not know carries no power.
        if (!blocks.TryGet(block, out BlockType type))
        {
            return false;
        }
        if (type.Conduction == PowerConduction.AllSides)
        {
            return true;
        }

        // An axle passes power only along its axis, either way. An axle of the wrong orientation
        // beside another does not connect.
        return type.Conduction == PowerConduction.Axis && BlockShapes.ShaftAxis(state) is BlockPos axis
            && (direction == axis || direction == new BlockPos(-axis.X, -axis.Y, -axis.Z));
    }

    /// <summary>Whether the block at <paramref name="block"/> is a drive part power can pass through.</summary>
    public static bool IsConductor(BlockCatalog blocks, BlockId block) =>
        blocks.TryGet(block, out BlockType type) && type.Conduction != PowerConduction.None;

    /// <summary>Whether the block at <paramref name="block"/> is a power-taking machine: one driven by mechanical power.</summary>
    public static bool TakesPower(BlockCatalog blocks, BlockId block) =>
        blocks.MachineTypeOf(block) is { Power: PowerKind.Mechanical };

    /// <summary>Whether the block at <paramref name="block"/> is part of the drive — a conductor, or a power-taking machine.</summary>
    public static bool IsPart(BlockCatalog blocks, BlockId block) => IsConductor(blocks, block) || TakesPower(blocks, block);

    /// <summary>
    /// Every conductor in the group containing the conductor at <paramref name="start"/>, and each power-taking
    /// machine one of those conductors passes power to (filled with the conductors and the machines found along
    /// the way).
    /// </summary>
    ///
    /// <param name="visited">Blocks already gathered during a wider search; extended as this group's are gathered too.</param>
    public static void Gather(IBlockView view, BlockPos start, System.Collections.Generic.HashSet<BlockPos> visited,
        System.Collections.Generic.List<BlockPos> conductors, System.Collections.Generic.List<BlockPos> machines)
    {
        if (view is null)
        {
            throw new System.ArgumentNullException(nameof(view));
        }
        BlockCatalog blocks = view.Blocks;
        // The start must be a conductor not yet visited.
        if (!IsConductor(blocks, view.GetBlock(start)) || !visited.Add(start))
        {
            return;
        }

        var queue = new System.Collections.Generic.Queue<BlockPos>();
        // Machines are deduplicated per call but never enter visited, so two groups may each list
        // the same machine.
        var heard = new System.Collections.Generic.HashSet<BlockPos>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            BlockPos position = queue.Dequeue();
            conductors.Add(position);
            BlockId id = view.GetBlock(position);
            byte state = view.GetState(position);
            foreach (BlockPos direction in BlockPos.AllSides)
            {
                // Power leaves only through sides the current block passes it through.
                if (!Passes(blocks, id, state, direction))
                {
                    continue;
                }
                BlockPos neighbour = position + direction;
                BlockId nid = view.GetBlock(neighbour);
                // A power-taking machine is listed and not followed, even if it also conducts, so
                // machines end the search. Otherwise the neighbour must pass power back toward
                // this block, with the reversed direction, to join.
                if (TakesPower(blocks, nid))
                {
                    if (heard.Add(neighbour))
                    {
                        machines.Add(neighbour);
                    }
                }
                else if (Passes(blocks, nid, view.GetState(neighbour), new BlockPos(-direction.X, -direction.Y, -direction.Z))
                    && visited.Add(neighbour))
                {
                    queue.Enqueue(neighbour);
                }
            }
        }
    }
}
