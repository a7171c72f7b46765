using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// The capsules running through the tubes, one per station at most.
    /// </summary>
    internal sealed class TubePost : WorldSubsystem
    {
        /// <summary>The fastest a capsule may be driven.</summary>
        private const int MaxSpeed = 1000;

        /// <summary>How much speed, counted over a tick, makes one unit of progress.</summary>
        private const int SpeedPerProgress = 50;

        /// <summary>Units of progress in one tube.</summary>
        private const int TubeLength = 1000;

        /// <summary>
        /// How much a capsule's speed may change before it is worth telling anyone.
        /// </summary>
        public const int SpeedAnnouncedStep = 50;

        public TubePost(GameSimulation simulation)
        {
            _simulation = simulation;
            BlockCatalog blocks = simulation.World.Blocks;
            _routes = new BlockNetworks<TubeRoute>(
                block => TubeGrid.IsPart(blocks, block),
                position => TubeGrid.IsStation(blocks, simulation.World.GetBlock(position)),
                Build);
            simulation.ContainerBlocks.ContentsChanged += Wake;
        }

        public int RouteCount => _routes.Count;

        public IEnumerable<TubeCapsule> Capsules
        {
            get
            {
                // The stations are sorted by block position so the capsules come out in the same
                // order on every run.
                var stations = new List<BlockPos>(_capsules.Keys);
                stations.Sort(Order);
                foreach (BlockPos station in stations)
                {
                    Capsule capsule = _capsules[station];
                    yield return new TubeCapsule(station, capsule.Stack, capsule.Cell, capsule.Progress);
                }
            }
        }

        public override void OnBlockChanged(BlockPos position, BlockId block, byte state)
        {
            _routes.OnBlockChanged(position, block);
        }

        public override void AddJoinSnapshot(List<IGameEvent> destination)
        {
            // The routes are brought up to date first, so the snapshot never lists a capsule that
            // the next check would drop.
            EnsureRoutes();
            if (_capsules.Count > 0)
                destination.Add(new CapsulesEvent(Now()));
        }

        public override bool TryGetStatus(BlockPos position, out BlockStatus status)
        {
            status = BlockStatus.Nothing;
            BlockCatalog blocks = _simulation.World.Blocks;
            BlockId block = _simulation.World.GetBlock(position);
            if (!TubeGrid.IsTube(block) && !TubeGrid.IsStation(blocks, block))
                return false;
            EnsureRoutes();
            if (!_routes.TryGet(position, out TubeRoute route))
            {
                // A tube with no route is missing its station, and a station with no route is
                // missing its tube.
                PostWait fault = TubeGrid.IsTube(block) ? PostWait.NoStation : PostWait.NoTube;
                status = BlockStatus.OfPost(fault, ItemStack.Empty, BlockId.Air,
                    _simulation.Power.ReadingAt(position));
                return true;
            }

            ItemStack carrying = _capsules.TryGetValue(route.Station, out Capsule capsule)
                ? capsule.Stack : ItemStack.Empty;
            BlockId target = route.Target.HasValue
                ? _simulation.World.GetBlock(route.Target.Value) : BlockId.Air;
            status = BlockStatus.OfPost(WaitOf(route.Station), carrying, target, _simulation.Power.ReadingAt(route.Station));
            return true;
        }


        /// <summary>Where every capsule is, sorted by station.</summary>
        private CapsuleNews[] Now()
        {
            var stations = new List<BlockPos>(_capsules.Keys);
            stations.Sort(Order);
            var now = new CapsuleNews[stations.Count];
            for (int i = 0; i < now.Length; i++)
            {
                Capsule capsule = _capsules[stations[i]];
                now[i] = new CapsuleNews(stations[i], capsule.Stack.Item, capsule.Stack.Count,
                    capsule.Progress, capsule.Speed);
            }
            return now;
        }

        /// <summary>
        /// Tells anyone watching where the capsules are, but only when something has changed.
        /// </summary>
        private void Announce()
        {
            // This flag means the news array is only built on ticks where a capsule actually
            // changed.
            if (!_capsulesChanged)
                return;
            _capsulesChanged = false;

            _told.Begin();
            foreach (CapsuleNews news in Now())
                _told.Add(news);
            // An event is only raised when the compared set differs from what was last told.
            if (_told.Changed())
                _simulation.Events.Add(new CapsulesEvent(_told.NowArray()));
        }

        public override void AddSought(BlockCatalog blocks, ICollection<BlockId> sought)
        {
            foreach (BlockType block in blocks.Types)
                if (TubeGrid.IsPart(blocks, block.Id) && !sought.Contains(block.Id))
                    sought.Add(block.Id);
        }

        public override void Restore(FoundBlocks found)
        {
            BlockCatalog blocks = _simulation.World.Blocks;
            _routes.Restore(found.Where(block => TubeGrid.IsPart(blocks, block)));
        }

        public void TakeSaved(IEnumerable<TubeCapsule> saved)
        {
            foreach (TubeCapsule capsule in saved)
            {
                // Empty saved stacks are skipped, and saved progress below zero is raised to zero.
                if (capsule.Stack.IsEmpty)
                    continue;
                // A capsule whose tube has gone is dealt with once the routes are next worked out.
                _capsules[capsule.Station] = new Capsule
                {
                    Stack = capsule.Stack,
                    Cell = capsule.Cell,
                    Progress = Math.Max(0, capsule.Progress)
                };
            }
            // This makes the next route check look at these capsules even if no block has changed.
            _checkCapsules = true;
        }

        /// <summary>The route out of a station, if there is one.</summary>
        public bool TryGetRoute(BlockPos position, out TubeRoute route)
        {
            EnsureRoutes();
            return _routes.TryGet(position, out route);
        }

        /// <summary>The capsule at a station, if there is one.</summary>
        public bool TryGetCapsule(BlockPos station, out TubeCapsule capsule)
        {
            EnsureRoutes();
            capsule = default;
            if (!_capsules.TryGetValue(station, out Capsule held))
                return false;
            capsule = new TubeCapsule(station, held.Stack, held.Cell, held.Progress);
            return true;
        }

        /// <summary>Why a post is not moving anything, and <see cref="PostWait.Sending"/> if it is.</summary>
        public PostWait WaitOf(BlockPos station)
        {
            EnsureRoutes();
            // Tubes map to the same route as their station, so only the station itself answers for
            // its post.
            if (!_routes.TryGet(station, out TubeRoute route) || route.Station != station)
                return PostWait.NoTube;
            if (!route.Works)
                return route.Fault;
            if (_waits.TryGetValue(station, out PostWait wait))
                return wait;
            return _capsules.ContainsKey(station) ? PostWait.Sending : PostWait.NothingToSend;
        }

        /// <summary>
        /// Adds what every awake post draws from the power, and works out which of them to move.
        /// A post stays asleep until a change in one of its containers wakes it.
        /// </summary>
        public void AddDemand(MechanicalPower power)
        {
            EnsureRoutes();
            _drawing.Clear();
            _stepping.Clear();
            // The awake set is copied because the loop removes from it, and a sorted set cannot
            // change while it is being enumerated.
            _stepping.AddRange(_awake);
            StationsWalked = _stepping.Count;
            foreach (BlockPos station in _stepping)
            {
                // A post with no working route of its own stops its capsule and goes to sleep. The
                // capsule stays until the routes are next checked.
                if (!_routes.TryGet(station, out TubeRoute route) || route.Station != station || !route.Works)
                {
                    if (_capsules.TryGetValue(station, out Capsule grounded))
                        SetSpeed(grounded, 0);
                    _awake.Remove(station);
                    continue;
                }

                if (_capsules.TryGetValue(station, out Capsule held))
                {
                    if (held.Blocked)
                    {
                        // A blocked capsule only tries its destination again; once it is
                        // emptied the post looks for something new to send.
                        Deliver(station, route, held);
                        // If the capsule is still there, the target could only take part of its
                        // load. The post sleeps until one of its containers wakes it.
                        if (_capsules.ContainsKey(station))
                        {
                            _awake.Remove(station);
                            continue;
                        }
                    }
                    else
                    {
                        Draw(power, station);
                        continue;
                    }
                }

                // This only peeks at the source. The stack is taken in Tick, and only if the post
                // is paid any speed.
                if (_simulation.ContainerBlocks.FirstOut(route.Source.Value, route.SourcePort).IsEmpty)
                {
                    _waits[station] = PostWait.NothingToSend;
                    _awake.Remove(station);
                }
                else
                    Draw(power, station);
            }
        }

        private void Draw(MechanicalPower power, BlockPos station)
        {
            var mechanic = _simulation.World.Blocks.MachineTypeOf(_simulation.World.GetBlock(station));
            // A station with no machine type still joins the drawing list, but it adds zero watts.
            power.AddDemand(station, mechanic?.PowerWatts ?? 0);
            _drawing.Add(station);
        }

        /// <summary>Moves every capsule as fast as its station is being paid to.</summary>
        public void Tick(MechanicalPower power)
        {
            foreach (BlockPos station in _drawing)
            {
                if (!_routes.TryGet(station, out TubeRoute route) || !route.Works)
                    continue;

                // Speed is capped at 1000, which is 80 units of progress a tick.
                int speed = Math.Min(power.SpeedOf(station), MaxSpeed);
                _capsules.TryGetValue(station, out Capsule held);
                // An unpaid post marks itself NoPower and its capsule waits where it is.
                if (speed <= 0)
                {
                    _waits[station] = PostWait.NoPower;
                    if (held != null)
                        SetSpeed(held, 0);
                    continue;
                }

                if (held == null)
                {
                    ItemStack stack = _simulation.ContainerBlocks.TakeFirstOut(route.Source.Value, route.SourcePort);
                    // The source may have emptied since AddDemand peeked at it. In that case no
                    // capsule is made this tick.
                    if (stack.IsEmpty)
                        continue;
                    // A new capsule starts in the route's first tube with progress 0.
                    held = new Capsule { Stack = stack, Cell = route.Tubes[0] };
                    _capsules[station] = held;
                    _capsulesChanged = true;
                }
                _waits[station] = PostWait.Sending;
                SetSpeed(held, speed);

                // What is left over after whole units of progress is carried to the next tick.
                int centimetres = 4 * speed + held.Remainder;
                // Worked example at speed 30: 120 gives 2 units with 20 left over, and the next
                // tick 140 gives 2 units with 40 left over.
                held.Remainder = centimetres % SpeedPerProgress;
                held.Progress += centimetres / SpeedPerProgress;

                // For example, a target tube at index 2 ends at 3000. Progress is clamped there,
                // so it never runs past the target.
                int endOfTube = (route.TargetTube + 1) * TubeLength;
                if (held.Progress >= endOfTube)
                {
                    held.Progress = endOfTube;
                    held.Cell = route.Tubes[route.TargetTube];
                    Deliver(station, route, held);
                }
                else
                {
                    // The index is clamped to the last tube. Progress 1000 is tube 0, and 1001 is
                    // tube 1.
                    held.Cell = route.Tubes[Math.Min(TubeIndexOf(held.Progress), route.Tubes.Count - 1)];
                }
            }
            Announce();
        }

        /// <summary>Sets a capsule's speed, marking the capsules changed if it differs.</summary>
        private void SetSpeed(Capsule capsule, int speed)
        {
            if (capsule.Speed == speed)
                return;
            capsule.Speed = speed;

            _capsulesChanged = true;
        }

        /// <summary>Which tube of a route a capsule that far along is in.</summary>
        private static int TubeIndexOf(int progress)
        {
            // Integer division rounds toward zero, so this guard keeps progress below -1000 from
            // giving a negative index.
            if (progress <= 0)
                return 0;

            // A capsule exactly at the end of a tube still counts as in it.
            return (progress - 1) / TubeLength;
        }

        /// <summary>
        /// Puts a capsule's items into its target: all of them if there is room, and otherwise
        /// as much as fits, with the rest blocked until there is more room.
        /// </summary>
        private void Deliver(BlockPos station, TubeRoute route, Capsule capsule)
        {
            int accepted = _simulation.ContainerBlocks.PutIn(route.Target.Value, capsule.Stack, route.TargetPort);
            // Only a full delivery frees the station. A partial one shrinks the stack and leaves
            // the rest blocked with NoRoom.
            if (accepted >= capsule.Stack.Count)
            {
                _capsules.Remove(station);
                _waits.Remove(station);
                _capsulesChanged = true;
                return;
            }

            if (accepted > 0)
            {
                capsule.Stack = capsule.Stack.WithCount(capsule.Stack.Count - accepted);
                _capsulesChanged = true;
            }
            SetSpeed(capsule, 0);
            capsule.Blocked = true;
            _waits[station] = PostWait.Blocked;
        }

        /// <summary>Tells the posts watching a case to look again, because what is in it has changed.</summary>
        private void Wake(BlockPos container)
        {
            // A container that no route watches wakes nobody.
            if (!_watchers.TryGetValue(container, out List<BlockPos> stations))
                return;
            foreach (BlockPos station in stations)
                _awake.Add(station);
        }

        private void EnsureRoutes()
        {
            // Nothing is rebuilt unless Refresh returns true or saved capsules have arrived since
            // the last check.
            if (!_routes.Refresh() && !_checkCapsules)
                return;

            _checkCapsules = false;
            _watchers.Clear();

            // Every station is woken after a rebuild so that each post looks at its containers
            // again.
            _awake.Clear();
            foreach (TubeRoute route in _routes.All)
            {
                _awake.Add(route.Station);

                // Both ends of the route are watched, so a change in either wakes the post.
                if (route.Source.HasValue)
                    Watch(route.Source.Value, route.Station);
                if (route.Target.HasValue)
                    Watch(route.Target.Value, route.Station);
            }

            // A capsule whose cell is no longer on its station's route is dropped where it is.
            var stranded = new List<BlockPos>();
            foreach (KeyValuePair<BlockPos, Capsule> entry in _capsules)
            {
                Capsule capsule = entry.Value;

                // The routes may have changed, so a blocked capsule tries again.
                capsule.Blocked = false;

                // A capsule is kept only if its key is still the head station of a route and its
                // cell is one of that route's tubes.
                int index = _routes.TryGet(entry.Key, out TubeRoute route) && route.Station == entry.Key
                    ? route.Tubes.IndexOf(capsule.Cell) : -1;
                if (index < 0)
                {
                    stranded.Add(entry.Key);
                    continue;
                }

                // The offset within the current tube is kept and moved onto the tube's new index.
                // For example, progress 2350 with the cell now at index 0 becomes 350, and 2000 at
                // index 1 stays 2000.
                capsule.Progress = index * TubeLength + (capsule.Progress - TubeIndexOf(capsule.Progress) * TubeLength);
            }

            // Removal waits until after the loop, because a dictionary cannot change while it is
            // being enumerated.
            foreach (BlockPos station in stranded)
            {
                Capsule capsule = _capsules[station];
                _capsules.Remove(station);
                _waits.Remove(station);
                _capsulesChanged = true;
                DroppedItems.PopFrom(_simulation, capsule.Cell, capsule.Stack);
            }
        }

        private void Watch(BlockPos container, BlockPos station)
        {
            if (!_watchers.TryGetValue(container, out List<BlockPos> stations))
                _watchers[container] = stations = new List<BlockPos>();
            stations.Add(station);
        }

        private TubeRoute Build(BlockPos station, HashSet<BlockPos> visited)
        {
            var route = TubeGrid.Gather(_simulation.World, station);
            // The station and every tube are claimed for the same route, so looking up any of them
            // finds it.
            _routes.Claim(station, route);

            foreach (BlockPos tube in route.Tubes)
                _routes.Claim(tube, route);

            return route;
        }

        private static readonly IComparer<BlockPos> Order = Comparer<BlockPos>.Create(BlockNetworks<TubeRoute>.Compare);
        private readonly GameSimulation _simulation;
        private readonly BlockNetworks<TubeRoute> _routes;
        private readonly Dictionary<BlockPos, Capsule> _capsules = new Dictionary<BlockPos, Capsule>();
        private readonly Dictionary<BlockPos, PostWait> _waits = new Dictionary<BlockPos, PostWait>();

        // Stepping in block position order keeps capsules moving alike from run to run.
        private readonly SortedSet<BlockPos> _awake = new SortedSet<BlockPos>(Order);
        private readonly Dictionary<BlockPos, List<BlockPos>> _watchers = new Dictionary<BlockPos, List<BlockPos>>();
        private readonly List<BlockPos> _drawing = new List<BlockPos>();
        private readonly List<BlockPos> _stepping = new List<BlockPos>();
        /// <summary>
        /// The speeds are compared loosely. 400 and 440 count as equal and 400 and 450 do not, but
        /// stopping or starting always counts as a change.
        /// </summary>
        private readonly ToldSet<CapsuleNews> _told = new ToldSet<CapsuleNews>(true,
            (a, b) => a.Station.Equals(b.Station) && a.Item == b.Item && a.Count == b.Count
                      && (a.Speed == 0) == (b.Speed == 0)
                      && Math.Abs(a.Speed - b.Speed) < SpeedAnnouncedStep);
        private bool _checkCapsules;

        /// <summary>
        /// Whether the capsules have changed since they were last announced.
        /// </summary>
        private bool _capsulesChanged;

        /// <summary>The posts walked in the last run.</summary>
        internal int StationsWalked { get; private set; }

        private sealed class Capsule
        {
            public ItemStack Stack;
            public BlockPos Cell;
            public int Progress;
            /// <summary>
            /// Speed carried forward towards the next unit of progress.
            /// </summary>
            public int Remainder;
            public int Speed;
            public bool Blocked;
        }
    }
}
