using System;
using System.Collections.Generic;

namespace VoxelGame.Core.World;

/// <summary>
/// Connected pipes and the things that work on the liquid in them — the same book-keeping as power's, for
/// the reason <see cref="PowerGrid"/> gives: a run of pipes is gathered from one end of it.
/// </summary>
public static class PipeGrid
{
    /// <summary>Whether a block is a pipe.</summary>
    public static bool IsPipe(BlockId block) => block == BlockId.CopperPipe;

    /// <summary>Whether a block is a pump.</summary>
    public static bool IsPump(BlockCatalog blocks, BlockId block)
        => blocks.MachineTypeOf(block)?.IsPipePump ?? false;
    /// <summary>
    /// Any machine with a positive tank counts, a maker or power source with a tank included, not
    /// only a plain tank.
    /// </summary>
    public static bool IsTank(BlockCatalog blocks, BlockId block)
        => blocks.MachineTypeOf(block)?.HasTank ?? false;
    /// <summary>
    /// A build part counts, so every cell of a multi-block build belongs to the pipe network, not
    /// only its main block.
    /// </summary>
    public static bool IsPart(BlockCatalog blocks, BlockId block)
        => IsPipe(block) || block == BlockId.Tap || IsPump(blocks, block) || IsTank(blocks, block)
           || block == BlockId.BuildPart;

    /// <summary>
    /// Whether the liquid flows between a pipe and the block at a neighbouring position. A build conducts only
    /// through its own holes facing the pipe: a tank at a water hole, a pump at an outlet. <paramref name="end"/>
    /// is the main block of the build at <paramref name="neighbour"/>, else the neighbour itself.
    /// </summary>
    public static bool Joins(IBlockView view, BlockPos pipe, BlockPos neighbour, out BlockPos end)
    {
        if (view == null) throw new ArgumentNullException(nameof(view));
        // A simple block reports itself; only a build reports its main block instead.
        end = neighbour;
        // A build is looked up from the cell that touches the pipe.
        if (BuildCells.TryResolve(view, neighbour, out var mainAt, out var shape, out _))
        {
            // Every hole of one build resolves to the same main position, which is what lets
            // Gather count the build once.
            end = mainAt;
            var machine = view.GetBlock(mainAt);
            // A tank takes the pipe at a hole giving the liquid; a pump gives it at an outlet. 
            var giving = BuildCells.PortTowards(view, neighbour, pipe - neighbour).Kind;
            return (IsTank(view.Blocks, machine) && giving == PortKind.Water)
                   || (IsPump(view.Blocks, machine) && giving == PortKind.Outlet);
        }

        // This overload wants the direction from the pipe towards the block, hence neighbour -
        // pipe.
        return Joins(view.Blocks, view.GetBlock(neighbour), view.GetState(neighbour), neighbour - pipe);
    }

    /// <summary>The sides of a pipe that are plugged into something, as a bitmask.</summary>
    public static int JoinedSides(IBlockView view, BlockPos pipe)
    {
        var mask = 0;
        // Bit i stands for BlockPos.AllSides[i], so the mask depends on that array's order.
        for (var side = 0; side < BlockPos.AllSides.Length; side++)
        {
            // A build at the neighbour counts at its own facing holes, not at a fixed corner.
            if (Joins(view, pipe, pipe + BlockPos.AllSides[side], out _)) mask |= 1 << side;
        }
        // A pipe with nothing plugged in still stands, and must say where.
        return BlockShapes.SidesOrLone(mask);
    }

    /// <summary>
    /// Whether the liquid flows between a pipe and a simple block next to it. <paramref name="blocks"/> must not
    /// be null. <paramref name="direction"/> is from the pipe towards the block.
    /// </summary>
    public static bool Joins(BlockCatalog blocks, BlockId neighbour, byte neighbourState, BlockPos direction)
    {
        if (blocks == null) throw new ArgumentNullException(nameof(blocks));
        // A pipe, pump or tank standing as a single block joins on all six sides.
        if (IsPipe(neighbour) || IsPump(blocks, neighbour) || IsTank(blocks, neighbour)) return true;

        // A tap joins on every side but the one it faces.
        if (neighbour != BlockId.Tap) return false;
        var towards = BlockShapes.TapFacing(neighbourState);
        // Joins unless the tap faces the pipe: with the tap east of the pipe, direction is
        // (1,0,0), and only a tap facing (-1,0,0) refuses.
        return towards.X != -direction.X || towards.Y != -direction.Y || towards.Z != -direction.Z;
    }

    /// <summary>
    /// The pipes joined to <paramref name="start"/> — itself included — with the taps, tanks and pumps they join
    /// (each at most once, however many places the run reaches it at); a build is found at any of its holes that
    /// faces a pipe.
    /// </summary>
    public static void Gather(IBlockView view, BlockPos start, HashSet<BlockPos> visited,
        List<BlockPos> pipes, List<BlockPos> pumps, List<BlockPos> taps, List<BlockPos> tanks)
    {
        if (view == null) throw new ArgumentNullException(nameof(view));
        // The visited set is shared across calls, so a run already gathered from another start is
        // not gathered again.
        if (!IsPipe(view.GetBlock(start)) || !visited.Add(start)) return;
        var blocks = view.Blocks;
        // Holds every joined end, taps and pumps as well as tanks, so each is listed once.
        var reachedTanks = new HashSet<BlockPos>();
        var queue = new Queue<BlockPos>();
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var pipe = queue.Dequeue();
            // A pipe is queued only after it is first added to visited, so it is listed once.
            pipes.Add(pipe);
            foreach (var side in BlockPos.AllSides)
            {
                var neighbour = pipe + side;
                var block = view.GetBlock(neighbour);
                if (IsPipe(block))
                {
                    if (visited.Add(neighbour)) queue.Enqueue(neighbour);
                    continue;
                }

                // Everything else the liquid flows to, each machine once however many of its holes the run reaches.
                if (!Joins(view, pipe, neighbour, out var joined) || !reachedTanks.Add(joined)) continue;
                // A tap is a single block and is known by the neighbour itself; a pump may be a
                // build, so its main block decides. Anything else that joins is taken as a tank.
                if (block == BlockId.Tap) taps.Add(joined);
                else if (IsPump(blocks, view.GetBlock(joined))) pumps.Add(joined);
                else tanks.Add(joined);
            }
        }
    }
}
