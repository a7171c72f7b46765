using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using BlockId = VoxelGame.Core.World.BlockId;
using PostWait = VoxelGame.Core.World.PostWait;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// What a block shows about itself right now: one kind, next to the fields that
    /// kind uses. Made through the factory methods only.
    /// </summary>
    public sealed class BlockStatus
    {
        /// <summary>
        /// Every field has a default, so each factory names only the fields its kind uses.
        /// </summary>
        private BlockStatus(BlockStatusKind kind, int torchTicksLeft = 0,
            int saplingGrown = 0, int saplingNeeded = 0,
            SaplingWait saplingWait = SaplingWait.None,
            MachineState machine = default, MachineWait machineWait = MachineWait.None,
            int wellUnits = 0, PowerReading power = default,
            int wheelFalling = 0, int wheelFlowing = 0, int wheelWatts = 0,
            int pipeLiters = 0, int pipePumps = 0, int pipeTargets = 0,
            PumpWait pumpWait = PumpWait.None, int[] siteDelivered = null,
            PostWait postWait = PostWait.Sending, ItemStack postStack = default,
            BlockId postTarget = BlockId.Air, int springLiters = 0)
        {
            Kind = kind;
            SpringLiters = springLiters;
            PostWait = postWait;
            PostStack = postStack;
            PostTarget = postTarget;
            // Null becomes an empty list, so SiteDelivered is never null. AsReadOnly wraps the
            // array without copying, which is why OfSite clones before passing it in.
            SiteDelivered = Array.AsReadOnly(siteDelivered ?? Array.Empty<int>());
            PipeLiters = pipeLiters;
            PipePumps = pipePumps;
            PipeTargets = pipeTargets;
            PumpWait = pumpWait;
            Power = power;
            WheelFalling = wheelFalling;
            WheelFlowing = wheelFlowing;
            WheelWatts = wheelWatts;
            WellUnits = wellUnits;
            TorchTicksLeft = torchTicksLeft;
            SaplingGrown = saplingGrown;
            SaplingNeeded = saplingNeeded;
            SaplingWait = saplingWait;
            Machine = machine;
            MachineWait = machineWait;
        }

        /// Nothing of its own to say - the game prints nothing for it.
        public static BlockStatus Nothing { get; } = new BlockStatus(BlockStatusKind.None);

        /// A torch and the ticks it has left.
        public static BlockStatus OfTorch(int ticksLeft) =>
            new BlockStatus(BlockStatusKind.Torch, torchTicksLeft: ticksLeft);

        /// A sapling: how far it has grown, how far it must, and what it waits for.
        public static BlockStatus OfSapling(int grown, int needed, SaplingWait wait) =>
            new BlockStatus(BlockStatusKind.Sapling,
                saplingGrown: grown, saplingNeeded: needed, saplingWait: wait);

        /// <summary>
        /// A machine seen through its block: its own state, what it waits for, and the
        /// power reading at its position.
        /// </summary>
        public static BlockStatus OfMachine(
            MachineState machine, MachineWait wait, PowerReading power = default) =>
            new BlockStatus(BlockStatusKind.Machine,
                machine: machine, machineWait: wait, power: power);

        /// A power part's own read: the reading off its network.
        public static BlockStatus OfPowerPart(PowerReading power) =>
            new BlockStatus(BlockStatusKind.PowerPart, power: power);

        /// <summary>
        /// A water wheel: the falling and flowing faces that turn it, the watts it
        /// gives, and the reading off its network.
        /// </summary>
        public static BlockStatus OfWaterWheel(
            int falling, int flowing, int watts, PowerReading power) =>
            new BlockStatus(BlockStatusKind.WaterWheel,
                power: power, wheelFalling: falling, wheelFlowing: flowing,
                wheelWatts: watts);

        /// <summary>
        /// Shared by the machine, power part, water wheel, pipe and post kinds; for the rest it
        /// reads as outside any network.
        /// </summary>
        public PowerReading Power { get; }
        public int WheelFalling { get; }
        public int WheelFlowing { get; }
        public int WheelWatts { get; }

        /// <summary>
        /// A pipe: its flow in liters a second, its pumps, the targets it reaches, what
        /// its pumps wait for, and their power reading.
        /// </summary>
        public static BlockStatus OfPipe(
            int litersPerSecond, int pumps, int targets, PumpWait wait, PowerReading power = default) =>
            new BlockStatus(BlockStatusKind.Pipe,
                power: power,
                pipeLiters: litersPerSecond, pipePumps: pumps, pipeTargets: targets,
                pumpWait: wait);

        /// <summary>
        /// These stay zero for every kind but a pipe.
        /// </summary>
        public int PipeLiters { get; }
        public int PipePumps { get; }
        public int PipeTargets { get; }
        public PumpWait PumpWait { get; }

        /// A spring seen from its own place: how many liters a second it hands out.
        public static BlockStatus OfSpring(int litersPerSecond) =>
            new BlockStatus(BlockStatusKind.Spring, springLiters: litersPerSecond);

        public int SpringLiters { get; }

        /// <summary>
        /// A well: how many units of water it holds.
        /// </summary>
        public static BlockStatus OfWell(int units) =>
            new BlockStatus(BlockStatusKind.Well, wellUnits: units);

        public int WellUnits { get; }

        /// <summary>
        /// A site: its work state, what it waits for, and what has been delivered to it
        /// (<see cref="SiteDelivered"/>, a copy of the caller's counts).
        /// </summary>
        public static BlockStatus OfSite(
            MachineState site, MachineWait wait, int[] delivered) =>
            new BlockStatus(BlockStatusKind.Site,
                machine: site, machineWait: wait,
                siteDelivered: (int[])delivered?.Clone());

        public IReadOnlyList<int> SiteDelivered { get; }

        /// <summary>
        /// A post: what it waits for, the stack it handles, the block it aims at, and
        /// the reading off its network.
        /// </summary>
        public static BlockStatus OfPost(
            PostWait wait, ItemStack stack, BlockId target, PowerReading power) =>
            new BlockStatus(BlockStatusKind.Post,
                power: power, postWait: wait, postStack: stack, postTarget: target);

        public PostWait PostWait { get; }
        public ItemStack PostStack { get; }
        public BlockId PostTarget { get; }

        /// <summary>
        /// Kind decides which fields mean anything; fields another kind uses keep their defaults.
        /// </summary>
        public BlockStatusKind Kind { get; }
        public int TorchTicksLeft { get; }
        public int SaplingGrown { get; }
        public int SaplingNeeded { get; }
        public SaplingWait SaplingWait { get; }
        /// <summary>
        /// Used by both the machine and the site kinds.
        /// </summary>
        public MachineState Machine { get; }
        public MachineWait MachineWait { get; }
    }
}
