namespace VoxelGame.Core.World;

///
/// <summary>
/// Piping liquid: the connected group of pipes a pipe block belongs to, and so the taps, pumps and tanks on it —
/// the same reading as the mechanical drive's shaft group.
/// </summary>
///
/// <remarks>
/// Piping machines reach each other through these groups, as they reach power through <see cref="PowerGrid"/>'s.
/// </remarks>
///
public static class PipeGrid
{
    /// <summary>
    /// Whether the block at <paramref name="block"/> is a copper pipe.
    /// </summary>
    public static bool IsPipe(BlockId block) => block == BlockId.CopperPipe;

    /// <summary>Whether the block at <paramref name="block"/> is a pipe pump.</summary>
    public static bool IsPump(BlockCatalog blocks, BlockId block) => blocks.MachineTypeOf(block)?.IsPipePump == true;

    /// <summary>Whether the block at <paramref name="block"/> is a tank.</summary>
    public static bool IsTank(BlockCatalog blocks, BlockId block) => blocks.MachineTypeOf(block)?.HasTank == true;

    /// <summary>Whether the block at <paramref name="block"/> is anywhere in a piping group: a pipe, a tap, or a building with a tank or a pump.</summary>
    public static bool IsPart(BlockCatalog blocks, BlockId block) =>
        IsPipe(block) || block == BlockId.Tap || IsPump(blocks, block) || IsTank(blocks, block);

    /// <summary>
    /// Whether the block at <paramref name="neighbour"/> — adjacent to a piping block — is piping too: a pipe, a
    /// building with a tank or a pump, or a tap whose spout does not face the piping block.
    /// </summary>
    ///
    /// <param name="blocks">The blocks' properties.</param>
    /// <param name="neighbour">The adjacent block.</param>
    /// <param name="neighbourState">Its state.</param>
    /// <param name="direction">From the piping block to this one.</param>
    public static bool Joins(BlockCatalog blocks, BlockId neighbour, byte neighbourState, BlockPos direction)
    {
        if (blocks is null)
        {
            throw new System.ArgumentNullException(nameof(blocks));
        }
        // Pipes, pumps and tanks join from any side.
        if (IsPipe(neighbour) || IsPump(blocks, neighbour) || IsTank(blocks, neighbour))
        {
            return true;
        }
        if (neighbour != BlockId.Tap)
        {
            return false;
        }

        // The direction runs from the piping block to the tap, so the piping block lies at
        // -direction from it. A spout pointing exactly there does not join. For example, a
        // direction of (1,0,0) and a spout of (-1,0,0) do not join.
        BlockPos spout = BlockShapes.TapFacing(neighbourState);
        return spout.X != -direction.X || spout.Y != -direction.Y || spout.Z != -direction.Z;
    }

    /// <summary>
    /// Every block in the pipe group containing the pipe at <paramref name="start"/>, and the taps, the pumps and the
    /// tanks along it (each filled with the group's blocks found along the way).
    /// </summary>
    ///
    /// <param name="visited">Blocks already gathered during a wider search; extended as this group's are gathered too.</param>
    public static void Gather(IBlockView view, BlockPos start, System.Collections.Generic.HashSet<BlockPos> visited,
        System.Collections.Generic.List<BlockPos> pipes, System.Collections.Generic.List<BlockPos> pumps,
        System.Collections.Generic.List<BlockPos> taps, System.Collections.Generic.List<BlockPos> tanks)
    {
        if (view is null)
        {
            throw new System.ArgumentNullException(nameof(view));
        }
        // The start must be a pipe not yet visited. Starting from a tap, pump or tank gathers
        // nothing.
        if (!IsPipe(view.GetBlock(start)) || !visited.Add(start))
        {
            return;
        }

        BlockCatalog blocks = view.Blocks;
        // Ends are deduplicated per call and never added to visited. A tank touched by several
        // pipes of this group is listed once, but another group's Gather may list it again.
        var ends = new System.Collections.Generic.HashSet<BlockPos>();
        var queue = new System.Collections.Generic.Queue<BlockPos>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            BlockPos position = queue.Dequeue();
            pipes.Add(position);
            foreach (BlockPos direction in BlockPos.AllSides)
            {
                BlockPos neighbour = position + direction;
                BlockId id = view.GetBlock(neighbour);
                // Pipes are followed without Joins, and marked visited when queued, so each is
                // queued only once.
                if (IsPipe(id))
                {
                    if (visited.Add(neighbour))
                    {
                        queue.Enqueue(neighbour);
                    }
                    continue;
                }
                if (!Joins(blocks, id, view.GetState(neighbour), direction) || !ends.Add(neighbour))
                {
                    continue;
                }
                // Taps are checked first, then pumps, and any other joining block is a tank. A
                // pipe pump cannot also have a tank, by MachineType's rules.
                if (id == BlockId.Tap)
                {
                    taps.Add(neighbour);
                }
                else if (IsPump(blocks, id))
                {
                    pumps.Add(neighbour);
                }
                else
                {
                    tanks.Add(neighbour);
                }
            }
        }
    }
}
