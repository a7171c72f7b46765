using System;
using System.Collections.Generic;

namespace VoxelGame.Core.World;

/// <summary>
/// Mechanical power carried through the world: a chain of blocks along which power reaches
/// the machines it drives. The grid is stateless — the chains are recomputed wherever they are needed,
/// and nothing goes wrong when a conductor is broken: what is no longer reachable simply has no power.
/// </summary>
public static class PowerGrid
{
    /// <summary>Whether power goes from this block towards this neighbour — <paramref name="direction"/> being from the block towards it.</summary>
    public static bool Passes(BlockCatalog blocks, BlockId block, byte state, BlockPos direction)
    {
        // The catalog must be given; an unknown block passes nothing.
        if (blocks == null) throw new ArgumentNullException(nameof(blocks));
        if (!blocks.TryGet(block, out var type)) return false;
        // A shaft passes both ways along its axis only. A build passes on a face only when its
        // type's port there, turned by the state, is a shaft port.
        return type.Conduction switch
        {
            PowerConduction.AllSides => true,
            // A shaft goes along the axis of its state, in both directions.
            PowerConduction.Axis => BlockShapes.ShaftAxis(state) is var axis
                                    && (direction == axis || direction == new BlockPos(-axis.X, -axis.Y, -axis.Z)),
            // A build conducts over its own facings, per the ports of its type and its way of standing.
            PowerConduction.Ports => type.Build != null
                                     && type.Build.PortAt(BuildCells.TurnOf(state), new BlockPos(0, 0, 0), direction).Kind == PortKind.Shaft,
            _ => false,
        };
    }

    /// <summary>
    /// Any block whose type conducts at all counts, whichever sides it conducts on.
    /// </summary>
    public static bool IsConductor(BlockCatalog blocks, BlockId block)
    {
        return blocks.TryGet(block, out var type) && type.Conduction != PowerConduction.None;
    }

    /// <summary>Whether a block is a machine that takes mechanical power.</summary>
    public static bool TakesPower(BlockCatalog blocks, BlockId block)
    {
        var type = blocks.MachineTypeOf(block);
        // Only mechanical power is carried by this grid.
        return type != null && type.Power == PowerKind.Mechanical;
    }

    /// <summary>Whether a block is a part of the grid itself: a conductor, a machine that takes the power, or a part of a build.</summary>
    public static bool IsPart(BlockCatalog blocks, BlockId block)
        => IsConductor(blocks, block) || TakesPower(blocks, block) || block == BlockId.BuildPart;

    /// <summary>
    /// Whether a build is plugged into a conductor at a position and accepts the power from that face — and the main
    /// block to drive: only cells that bear a port for it, or any port, take the power.
    /// </summary>
    public static bool TakesPowerAt(IBlockView view, BlockPos cell, BlockPos face, out BlockPos machine)
    {
        if (view == null) throw new ArgumentNullException(nameof(view));
        machine = BuildCells.MainOf(view, cell);
        if (!TakesPower(view.Blocks, view.GetBlock(machine))) return false;
        // face points from the machine's cell towards the conductor, so the port read is on the
        // touching face.
        var kind = BuildCells.PortTowards(view, cell, face).Kind;
        return kind == PortKind.Any || kind == PortKind.Shaft; // a cell with none takes no power
    }

    /// <summary>
    /// Gathers a chain of connected conductors and the machines taking power through it, starting from
    /// <paramref name="start"/>; nothing is gathered if it is no conductor.
    /// </summary>
    public static void Gather(IBlockView view, BlockPos start, HashSet<BlockPos> visited,
        List<BlockPos> conductors, List<BlockPos> machines)
    {
        if (view == null) throw new ArgumentNullException(nameof(view));
        var blocks = view.Blocks;
        var start_id = view.GetBlock(start);
        // The start must be a conductor and not yet visited; visited is shared so one call per
        // chain is enough.
        if (!IsConductor(blocks, start_id) || !visited.Add(start)) return;
        var queue = new Queue<BlockPos>();
        var taken = new HashSet<BlockPos>(); // a build is one machine with several shafts on one chain
        queue.Enqueue(start);
        while (queue.Count > 0)
        {
            var conductor = queue.Dequeue();
            conductors.Add(conductor);
            var conductor_block = view.GetBlock(conductor);
            var conductor_state = view.GetState(conductor);
            foreach (var side in BlockPos.AllSides)
            {
                // Power leaves a conductor only on the sides it passes to.
                if (!Passes(blocks, conductor_block, conductor_state, side)) continue;
                var next = conductor + side;
                var next_block = view.GetBlock(next);
                // The face on the machine from it, whatever the machine is at — a turned build's faces
                // aren't the compass's.
                var back = new BlockPos(-side.X, -side.Y, -side.Z);
                // A machine is tried first: power stops at a machine that takes it there, and the
                // chain does not go on through it.
                if (TakesPowerAt(view, next, back, out var main))
                {
                    if (taken.Add(main)) machines.Add(main);
                }
                else if (Passes(blocks, next_block, view.GetState(next), back) && visited.Add(next))
                    queue.Enqueue(next);
            }
        }
    }
}
