using System;
using System.Collections.Generic;
using System.Numerics;
using VoxelGame.Core.Mathematics;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation;

/// <summary>
/// A felled tree's fall. The whole body turns about an axis at its foot, away from the
/// feller. The turning speed picks up with the sine of the turn, and the fall is stepped
/// until a probe of the body meets solid ground or the body lies flat.
/// </summary>
public readonly struct TreeFall
{
    /// <summary>The gravity, m/s².</summary>
    public const double Gravity = 9.81;

    /// <summary>The turn to begin with, radians.</summary>
    public const double StartAngle = 0.035;

    /// <summary>The turning speed to begin with.</summary>
    public const double StartSpeed = 0.1;

    /// <summary>The turn at which the body lies flat: a quarter turn.</summary>
    public const double MostAngle = Math.PI / 2;

    /// <summary>How far above a crown probe the blocks must be solid for the crown to be held, blocks.</summary>
    public const double CrownSinks = 1.4;

    /// <summary>Game ticks the fallen body lies after it comes down.</summary>
    public const int RestTicks = 25;

    /// <summary>Fall steps taken per game tick.</summary>
    public const int StepsPerTick = 4;

    /// <summary>The most game ticks the fall is followed for.</summary>
    private const int MostTicks = 1000;

    /// <summary>How far the probes are shifted along the fall direction, blocks.</summary>
    private const float LeadOut = 0.49f;

    /// <summary>How far past the cut the lead columns reach, blocks.</summary>
    private const double LeadReach = 1;

    public TreeFall(
        TreeShape tree,
        float directionX,
        float directionZ,
        int axisY,
        float angle,
        int impactTicks,
        Vector3 contact)
    {
        Tree = tree;
        DirectionX = directionX;
        DirectionZ = directionZ;
        AxisY = axisY;
        Angle = angle;
        ImpactTicks = impactTicks;
        Contact = contact;
    }

    /// <summary>The tree this is the result for.</summary>
    public TreeShape Tree { get; }

    /// <summary>The X part of the horizontal unit the tree falls along — away from the feller.</summary>
    public float DirectionX { get; }

    /// <summary>The Z part of it.</summary>
    public float DirectionZ { get; }

    /// <summary>The height the axis sits at, whole blocks: the trunk's bottom, raised past solid blocks in the lead columns.</summary>
    public int AxisY { get; }

    /// <summary>The turn at which it comes down, radians.</summary>
    public float Angle { get; }

    /// <summary>Game ticks until it comes down: zero when it cannot fall.</summary>
    public int ImpactTicks { get; }

    /// <summary>Where the body first meets the ground.</summary>
    public Vector3 Contact { get; }

    /// <summary>True when the tree cannot fall.</summary>
    public bool Stands => ImpactTicks == 0;

    /// <summary>Game ticks from the cut until the fall and the rest after it are over.</summary>
    public int ApartTicks => ImpactTicks + RestTicks;

    /// <summary>How far the axis sits out from the trunk's centre along the fall direction.</summary>
    public float AxisOut => 0.5f * (Math.Abs(DirectionX) + Math.Abs(DirectionZ));

    /// <summary>The point the body turns about.</summary>
    public Vector3 Axis => new(Tree.X + 0.5f + DirectionX * AxisOut, AxisY, Tree.Z + 0.5f + DirectionZ * AxisOut);

    /// <summary>The length of the falling body above the axis, at least one block.</summary>
    public double Length => Math.Max(1, Tree.Top + 2.5 - AxisY);

    /// <summary>The pull that speeds the turn up: three times the gravity over twice the length.</summary>
    public double Pull => 29.43 / (2 * Length);

    /// <summary>The turn after the given game ticks of falling, run on between whole steps.</summary>
    public double AngleAtTicks(double ticks)
    {
        // The 29.43 in Pull is 3 × Gravity written out, so changing Gravity leaves it as it is.
        // With Length 8.5 it is about 1.73.
        var pull = Pull;
        // 0.005f is a float, so step is its double widening and slightly off 0.005. Work and
        // SpeedAtTicks use the same literal; all three must match, or the turn here drifts from
        // the tick count Work found.
        const double step = 0.005f;
        var angle = StartAngle;
        var speed = StartSpeed;
        // Part steps: e.g. 2.3 ticks is 9.2 steps, which is 9 whole steps and 0.2 run on at the
        // current speed.
        var steps = Math.Max(0, ticks) * StepsPerTick;
        var whole = (int)Math.Floor(steps);
        // Stops once flat; the last step can carry the angle a little past MostAngle.
        for (var tick = 0; tick < whole && angle < MostAngle; tick++)
        {
            Advance(ref angle, ref speed, pull, step);
        }

        if (angle < MostAngle)
        {
            angle += speed * step * (steps - whole);
        }

        return angle;
    }

    /// <summary>The turning speed after the given game ticks of falling.</summary>
    public double SpeedAtTicks(double ticks)
    {
        var pull = Pull;
        const double step = 0.005f;
        var angle = StartAngle;
        var speed = StartSpeed;
        var steps = (int)Math.Floor(Math.Max(0, ticks) * StepsPerTick);
        for (var tick = 0; tick < steps && angle < MostAngle; tick++)
        {
            Advance(ref angle, ref speed, pull, step);
        }

        return speed;
    }

    /// <summary>One step of the fall.</summary>
    private static void Advance(ref double angle, ref double speed, double pull, double step)
    {
        // The speed is updated first, and the new speed moves the angle.
        speed += pull * DeterministicMath.Sin(angle) * step;
        angle += speed * step;
    }

    /// <summary>Where a point of the body lies with it turned to the given turn.</summary>
    public Vector3 Place(Vector3 point, double angle)
    {
        var axis = Axis;
        var cosine = DeterministicMath.Cos(angle);
        var sine = DeterministicMath.Sin(angle);
        double offsetX = point.X - axis.X;
        double elevation = point.Y - axis.Y;
        double offsetZ = point.Z - axis.Z;
        // down is the horizontal distance along the fall direction and across the part square to
        // it, which the turn leaves as it is; this needs a unit direction. At a quarter turn, a
        // point h above the axis ends h out along the direction, and a point d out ends d below
        // the axis.
        var down = offsetX * DirectionX + offsetZ * DirectionZ;
        var across = offsetX * DirectionZ - offsetZ * DirectionX;
        var turned = down * cosine + elevation * sine;
        var raised = -down * sine + elevation * cosine;
        return new Vector3(
            (float)(axis.X + DirectionX * turned + DirectionZ * across),
            (float)(axis.Y + raised),
            (float)(axis.Z + DirectionZ * turned - DirectionX * across));
    }

    /// <summary>Where a cell of the body comes down to the ground at.</summary>
    public Vector3 Resting(BlockPos cell) => Place(
        new Vector3(cell.X + 0.5f, cell.Y + 0.5f, cell.Z + 0.5f), Angle);

    /// <summary>
    /// Works out how a tree cut by someone standing at <paramref name="feet"/> falls: its
    /// direction, its axis, and the turn and tick at which it first meets solid ground.
    /// Where the feet are at the trunk, the yaw gives the direction.
    /// </summary>
    public static TreeFall Work(
        TreeShape tree,
        IReadOnlyList<BlockPos> cells,
        Vector3 feet,
        float yawDegrees,
        Func<BlockPos, bool> solid)
    {
        if (cells == null) throw new ArgumentNullException(nameof(cells));
        if (solid == null) throw new ArgumentNullException(nameof(solid));

        // Points from the feet to the trunk centre, so the tree falls away from the feller.
        var pointingX = tree.X + 0.5 - feet.X;
        var pointingZ = tree.Z + 0.5 - feet.Z;
        var reach = Math.Sqrt(pointingX * pointingX + pointingZ * pointingZ);
        // Feet within 0.01 of the centre give no usable direction. Then yaw 0 gives (0, 1) and yaw
        // 90 gives (1, 0).
        if (reach < 0.01)
        {
            var yaw = yawDegrees * Math.PI / 180;
            pointingX = DeterministicMath.Sin(yaw);
            pointingZ = DeterministicMath.Cos(yaw);
            reach = Math.Sqrt(pointingX * pointingX + pointingZ * pointingZ);
        }

        var directionX = (float)(pointingX / reach);
        var directionZ = (float)(pointingZ / reach);

        var bottom = int.MaxValue;
        foreach (var cell in cells)
        {
            if (tree.IsTrunk(cell))
            {
                bottom = Math.Min(bottom, cell.Y);
            }
        }

        // With no trunk cell among the cells, the bottom is taken one above Surface.
        if (bottom == int.MaxValue)
        {
            bottom = tree.Surface + 1;
        }

        // The axis is raised past the solid blocks in the columns the tree falls across.
        var axisY = bottom;
        // E.g. two solid blocks from the bottom in one lead column raise the axis by two. A column
        // solid up to Top leaves AxisY above Top, and the tree stands.
        foreach (var (columnX, columnZ) in LeadColumns(directionX, directionZ))
        {
            var raised = bottom;
            while (raised <= tree.Top && solid(new BlockPos(tree.X + columnX, raised, tree.Z + columnZ)))
            {
                raised++;
            }

            axisY = Math.Max(axisY, raised);
        }

        var tried = new TreeFall(
            tree, directionX, directionZ, axisY, 0, 0,
            new Vector3(tree.X + 0.5f, bottom, tree.Z + 0.5f));
        if (axisY > tree.Top)
        {
            return tried;
        }

        var probes = new List<Probe>();
        tried.AddProbes(cells, probes);
        // Already touching at the start turn, the tree stands with ImpactTicks zero.
        if (tried.Hits(probes, StartAngle, solid, out var first))
        {
            return tried;
        }

        var pull = tried.Pull;
        const double step = 0.005f;
        var angle = StartAngle;
        var speed = StartSpeed;
        var clear = StartAngle;
        // Contact is checked once per tick, after four steps, so Work's tick count matches
        // AngleAtTicks.
        for (var tick = 1; tick <= MostTicks; tick++)
        {
            for (var smaller = 0; smaller < StepsPerTick; smaller++)
            {
                Advance(ref angle, ref speed, pull, step);
            }

            // Capped, so an overshooting last step is never probed past flat.
            var turned = Math.Min(angle, MostAngle);
            if (tried.Hits(probes, turned, solid, out var contact))
            {
                var low = clear;
                var high = turned;
                // Bisects between the last clear turn and the hitting one to within 0.0017 rad.
                // high always hits, and contact comes from the last hitting mid, or from the
                // tick's check if none hit.
                while (high - low > 0.0017)
                {
                    var mid = (low + high) * 0.5f;
                    if (tried.Hits(probes, mid, solid, out var again))
                    {
                        high = mid;
                        contact = again;
                    }
                    else
                    {
                        low = mid;
                    }
                }

                return new TreeFall(tree, directionX, directionZ, axisY, (float)high, tick, contact);
            }

            if (angle >= MostAngle)
            {
                // Flat without a hit, the contact is taken at the turned top of the crown.
                return new TreeFall(tree, directionX, directionZ, axisY, (float)(Math.PI / 2),
                    tick, tried.Place(tried.TopOfCrown, MostAngle));
            }

            clear = angle;
        }

        // After MostTicks with neither a hit nor a flat body, the last clear turn is kept.
        return new TreeFall(tree, directionX, directionZ, axisY, (float)clear,
            MostTicks, tried.Place(tried.TopOfCrown, clear));
    }

    /// <summary>The top of the crown, over the trunk's centre.</summary>
    private Vector3 TopOfCrown => new(Tree.X + 0.5f, Tree.CrownTop + 1, Tree.Z + 0.5f);

    /// <summary>
    /// The columns, as offsets from the trunk, that the fall direction crosses within
    /// <see cref="LeadReach"/> of the shifted cut. Where it crosses a corner, both
    /// neighbouring columns are taken too.
    /// </summary>
    private static List<(int X, int Z)> LeadColumns(float directionX, float directionZ)
    {
        var columns = new List<(int, int)>(3);
        // E.g. for direction (1, 0): fromX is 0.99, reachX 0.01 and reachZ infinite. One step
        // gives column (1, 0) with reachX 1.01, so that single column is taken.
        var fromX = 0.5 + LeadOut * directionX;
        var fromZ = 0.5 + LeadOut * directionZ;
        var stepX = Math.Sign(directionX);
        var stepZ = Math.Sign(directionZ);
        var reachX = Next(fromX, directionX);
        var reachZ = Next(fromZ, directionZ);
        var columnX = 0;
        var columnZ = 0;
        while (Math.Min(reachX, reachZ) < LeadReach)
        {
            // A crossing within 0.01 of a corner takes both side columns and the diagonal one.
            if (Math.Abs(reachX - reachZ) < 0.01)
            {
                columns.Add((columnX + stepX, columnZ));
                columns.Add((columnX, columnZ + stepZ));
                columnX += stepX;
                columnZ += stepZ;
                reachX += 1d / Math.Abs(directionX);
                reachZ += 1d / Math.Abs(directionZ);
            }
            else if (reachX < reachZ)
            {
                columnX += stepX;
                reachX += 1d / Math.Abs(directionX);
            }
            else
            {
                columnZ += stepZ;
                reachZ += 1d / Math.Abs(directionZ);
            }

            columns.Add((columnX, columnZ));
        }

        return columns;
    }

    /// <summary>The distance along the direction from a coordinate within a block to the next block boundary.</summary>
    private static double Next(double at, float direction)
    {
        // A zero part never crosses a boundary along that axis.
        if (Math.Abs(direction) < 1e-6f)
        {
            return double.PositiveInfinity;
        }

        return (direction > 0 ? 1 - at : at) / Math.Abs(direction);
    }

    /// <summary>
    /// Adds a probe near the bottom and the top of every cell, shifted along the fall
    /// direction; trunk cells below the axis are left out.
    /// </summary>
    private void AddProbes(IReadOnlyList<BlockPos> cells, List<Probe> probes)
    {
        var shiftX = LeadOut * DirectionX;
        var shiftZ = LeadOut * DirectionZ;
        foreach (var cell in cells)
        {
            var isTrunk = Tree.IsTrunk(cell);
            if (isTrunk && cell.Y < AxisY)
            {
                continue;
            }

            // The 0.49 shift keeps each probe inside its own cell on its leading side; 0.01 and
            // 0.99 keep it inside vertically.
            var pointX = cell.X + 0.5f + shiftX;
            var pointZ = cell.Z + 0.5f + shiftZ;
            probes.Add(new Probe(new Vector3(pointX, cell.Y + 0.01f, pointZ), !isTrunk));
            probes.Add(new Probe(new Vector3(pointX, cell.Y + 0.99f, pointZ), !isTrunk));
        }
    }

    /// <summary>Whether the body meets the ground where turned to a turn.</summary>
    private bool Hits(
        List<Probe> probes,
        double angle,
        Func<BlockPos, bool> solid,
        out Vector3 contact)
    {
        // Probes are tried in list order, so the contact is the first probe that hits, not always
        // the lowest.
        for (var i = 0; i < probes.Count; i++)
        {
            var now = Place(probes[i].Point, angle);
            var x = (int)Math.Floor(now.X);
            var y = (int)Math.Floor(now.Y);
            var z = (int)Math.Floor(now.Z);
            if (!solid(new BlockPos(x, y, z)))
            {
                continue;
            }

            if (probes[i].Crown)
            {
                // A crown probe only hits where the blocks above it, up to CrownSinks, are solid too.
                var ground = (int)Math.Floor(now.Y + CrownSinks);
                var held = true;
                for (var click = y + 1; click <= ground && held; click++)
                {
                    held = solid(new BlockPos(x, click, z));
                }

                if (!held)
                {
                    continue;
                }
            }

            contact = now;
            return true;
        }

        contact = default;
        return false;
    }

    private readonly struct Probe
    {
        public Probe(Vector3 point, bool crown)
        {
            Point = point;
            Crown = crown;
        }

        public Vector3 Point { get; }

        /// <summary>Whether the probe belongs to the crown rather than the trunk.</summary>
        public bool Crown { get; }
    }
}
