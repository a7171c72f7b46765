using System;
using System.Collections.Generic;

namespace VoxelGame.Core.World;

/// <summary>
/// What one station's post tubes are: the station, the tubes after it, and the two
/// containers they connect. <see cref="Works"/> is <c>Fault</c> being <c>Sending</c>.
/// </summary>
public sealed class TubeRoute
{
    public TubeRoute(BlockPos station) => Station = station;

    public BlockPos Station { get; }
    public List<BlockPos> Tubes { get; } = [];
    /// <summary>
    /// Stays the receiver cell itself when no container stands behind it.
    /// </summary>
    public BlockPos? Source { get; internal set; }
    public BlockPos? Target { get; internal set; }
    public BuildPort SourcePort { get; internal set; } = BuildPort.Any;
    public BuildPort TargetPort { get; internal set; } = BuildPort.Any;

    /// <summary>Index into <see cref="Tubes"/> of the tube beside the target container;
    /// <c>-1</c> when there is none or more than one.</summary>
    public int TargetTube { get; internal set; } = -1;

    /// <summary>
    /// Gather leaves this at its initial value when it finds no fault.
    /// </summary>
    public PostWait Fault { get; internal set; }

    public bool Works => Fault == PostWait.Sending;
}

/// <summary>
/// Reading the tubes laid from a dispatch station: the chain they form and the containers
/// at its two ends.
/// </summary>
public static class TubeGrid
{
    /// <summary>Whether the block is a post tube.</summary>
    public static bool IsTube(BlockId block) => block == BlockId.PostTube;

    public const int BlocksPerSecond = 4;

    /// <summary>A block whose machine type dispatches.</summary>
    public static bool IsStation(BlockCatalog blocks, BlockId block) =>
        blocks.MachineTypeOf(block)?.IsDispatch == true;

    /// <summary>A block with container slots that is not a building site.</summary>
    public static bool IsContainer(BlockCatalog blocks, BlockId block) =>
        blocks.ContainerSlotsOf(block) > 0 && blocks.MachineTypeOf(block)?.IsSite != true;

    /// <summary>A tube, a station, a container or a build part. <c>false</c> for anything else.</summary>
    public static bool IsPart(BlockCatalog blocks, BlockId block) =>
        IsTube(block) || IsStation(blocks, block) || IsContainer(blocks, block) || block == BlockId.BuildPart;

    /// <summary>
    /// Whether <paramref name="neighbour"/> joins <paramref name="tube"/>: another tube, a
    /// station sending into it, or a container whose port faces it.
    /// </summary>
    public static bool Joins(IBlockView view, BlockPos tube, BlockPos neighbour)
    {
        if (view == null) throw new ArgumentNullException(nameof(view));

        // tube - neighbour is the side of the neighbour that faces the tube.
        return IsTube(view.GetBlock(neighbour)) || StationJoins(view, neighbour, tube)
               || TryContainerAt(view, neighbour, tube - neighbour, out _, out _);
    }

    /// <summary>
    /// Bit mask of the sides of a tube that join another part, passed through
    /// <see cref="BlockShapes.SidesOrLone"/>.
    /// </summary>
    public static int JoinedSides(IBlockView view, BlockPos tube)
    {
        int sides = 0;
        for (int i = 0; i < BlockPos.AllSides.Length; i++)
            if (Joins(view, tube, tube + BlockPos.AllSides[i])) sides |= 1 << i;

        return BlockShapes.SidesOrLone(sides);
    }

    /// <summary>
    /// Whether <paramref name="station"/> is a station whose port toward
    /// <paramref name="tube"/> takes items out.
    /// </summary>
    public static bool StationJoins(IBlockView view, BlockPos station, BlockPos tube)
    {
        return IsStation(view.Blocks, view.GetBlock(station))
               && BuildCells.PortTowards(view, station, tube - station).Kind == PortKind.TakesOut;
    }

    /// <summary>
    /// The container at a cell, found through the cell's main, when the cell's port toward
    /// <paramref name="face"/> passes items.
    /// </summary>
    private static bool TryContainerAt(IBlockView view, BlockPos cell, BlockPos face, out BlockPos container,
        out BuildPort port)
    {
        port = BuildCells.PortTowards(view, cell, face);
        container = BuildCells.MainOf(view, cell);
        return port.PassesItems && IsContainer(view.Blocks, view.GetBlock(container));
    }

    /// <summary>
    /// Follows the tubes from the station's outgoing port, walks the chain end to end and
    /// reports the container at each end. <see cref="TubeRoute.Fault"/> says what is wrong
    /// when the route is not one chain with one target: another station on the chain is
    /// <see cref="PostWait.TwoStations"/>, a branch or several targets
    /// <see cref="PostWait.MoreEnds"/>, no target <see cref="PostWait.LeadsNowhere"/>.
    /// </summary>
    public static TubeRoute Gather(IBlockView view, BlockPos station)
    {
        if (view == null) throw new ArgumentNullException(nameof(view));
        _ = view.Blocks;

        var route = new TubeRoute(station);

        // The cells in front of the station's outgoing and incoming ports.
        BlockPos? firstTube = null, receiverCell = null;
        // If the station cannot be resolved, firstTube stays null and the route reports NoTube.
        if (BuildCells.TryResolve(view, station, out BlockPos main, out BuildShape shape, out int cell))
            foreach (BuildPort port in shape.Ports(cell))
            {
                // If several ports share a kind, the last one listed wins.
                if (port.Kind == PortKind.TakesOut) firstTube = main + port.Cell + port.Face;
                else if (port.Kind == PortKind.PutsIn) receiverCell = main + port.Cell + port.Face;
            }

        if (firstTube == null || !IsTube(view.GetBlock(firstTube.Value)))
        {
            route.Fault = PostWait.NoTube;
            return route;
        }

        var sourceTubes = new List<BlockPos> { firstTube.Value };
        if (receiverCell != null)
        {
            // Set even without a container, so the walk below skips the source end.
            route.Source = receiverCell;
            if (TryContainerAt(view, receiverCell.Value, station - receiverCell.Value,
                    out BlockPos sourceContainer, out BuildPort sourcePort))
            {
                route.Source = sourceContainer;
                route.SourcePort = sourcePort;
            }
        }

        // Flood the connected tubes: any branch or second station spoils the route.
        var taken = new HashSet<BlockPos>(sourceTubes);
        var queue = new Queue<BlockPos>(sourceTubes);
        bool otherStation = false, branches = false;
        while (queue.Count > 0)
        {
            BlockPos tube = queue.Dequeue();
            route.Tubes.Add(tube);
            int links = 0;
            foreach (BlockPos side in BlockPos.AllSides)
            {
                BlockPos neighbour = tube + side;
                if (IsTube(view.GetBlock(neighbour)))
                {
                    links++;
                    // The set stops tubes being queued twice in a loop.
                    if (taken.Add(neighbour)) queue.Enqueue(neighbour);
                }
                else if (StationJoins(view, neighbour, tube))
                {
                    links++;
                    // The own station counts as a link, so the first tube may have only one tube
                    // beside it.
                    if (neighbour != station) otherStation = true;
                }
            }

            // The walk below relies on this: with at most two links, each tube has at most one way
            // forward.
            if (links > 2) branches = true;
        }

        if (otherStation)
        {
            route.Fault = PostWait.TwoStations;
            return route;
        }

        if (branches)
        {
            route.Fault = PostWait.MoreEnds;
            return route;
        }

        // Walk the chain end to end, collecting the containers it reaches.
        route.Tubes.Clear();
        BlockPos previous = station, current = sourceTubes[0];
        var endContainers = new List<BlockPos>();
        BuildPort targetPort = BuildPort.Any;
        while (true)
        {
            route.Tubes.Add(current);
            BlockPos? next = null;
            foreach (BlockPos side in BlockPos.AllSides)
            {
                BlockPos step = current + side;
                if (IsTube(view.GetBlock(step)))
                {
                    if (step != previous) next = step;
                }
                else if (step != receiverCell
                         && TryContainerAt(view, step, current - step, out BlockPos container, out BuildPort containerPort)
                         && container != route.Source && !endContainers.Contains(container))
                {
                    endContainers.Add(container);
                    if (endContainers.Count == 1)
                    {
                        route.TargetTube = route.Tubes.Count - 1;
                        targetPort = containerPort;
                    }
                }
            }

            if (next == null) break;
            previous = current;
            current = next.Value;
        }

        if (endContainers.Count > 1)
        {
            // No single target, so no tube index either.
            route.TargetTube = -1;
            route.Fault = PostWait.MoreEnds;
        }
        else if (endContainers.Count == 0)
        {
            route.Fault = PostWait.LeadsNowhere;
        }
        else
        {
            route.Target = endContainers[0];
            route.TargetPort = targetPort;
            // The target is checked first; a route faulty at both ends reports TargetOnlyGives.
            if (targetPort.Kind == PortKind.TakesOut) route.Fault = PostWait.TargetOnlyGives;
            else if (route.SourcePort.Kind == PortKind.PutsIn) route.Fault = PostWait.SourceOnlyTakes;
        }

        return route;
    }
}
