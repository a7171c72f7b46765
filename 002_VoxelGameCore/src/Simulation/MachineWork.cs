using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// The machines' turn each tick: what they want from their power networks, their steps, the pipes
    /// and posts after them, and what is told about their activity.
    /// </summary>
    internal sealed class MachineWork : WorldSubsystem
    {
        private readonly GameSimulation _simulation;
        private readonly Func<BlockPos, MachineActivity> _worksAndLit;

        public MachineActivities Activities { get; } = new MachineActivities();

        public MachineWork(GameSimulation simulation)
        {
            _simulation = simulation;
            // Made once, not once per tick: `Tell` calls it for every spot that changed.
            _worksAndLit = position => _simulation.ContainerBlocks.WorksAndLitAt(position);
        }

        public override void AddJoinSnapshot(List<IGameEvent> destination)
        {
            // A joining player hears only about machines visibly doing something, and with none,
            // no event is added.
            MachineActivityEvent snapshot = Activities.Snapshot();
            if (snapshot.Changes.Count > 0)
            {
                destination.Add(snapshot);
            }
        }

        public override void Tick()
        {
            BlockContainers containers = _simulation.ContainerBlocks;
            MechanicalPower mechanicalPower = _simulation.Power;
            RecipeCatalog recipes = _simulation.Content.Recipes;
            ItemCatalog itemCatalog = _simulation.Content.Items;
            long tick = _simulation.CurrentTick;

            // Starts the power tick before any machine asks its network anything.
            mechanicalPower.BeginTick();
            Activities.BeginDriven();

            // Every mechanical machine first says whether it wants power, so each network knows its
            // whole demand before any speed is asked for.
            foreach (BlockPos position in containers.Machines)
            {
                // Non-mechanical machines never add demand; they get full speed below.
                MachineProcess process = containers.MachineAt(position, out Inventory contents);
                if (process.Type.Power != PowerKind.Mechanical)
                {
                    continue;
                }

                // DrawsPower only reads this for PowerUse.Pumps; for every other machine it stays
                // false.
                bool waterBeside = process.Type.PumpsOnPower && containers.HasUnitBeside(position);
                // Passing the tick lets Step below reuse this recipe search instead of searching
                // again.
                if (process.DrawsPower(recipes, itemCatalog, contents, waterBeside, tick))
                {
                    mechanicalPower.AddDemand(position, process.Type.PowerWatts);
                }
            }

            // Then pipes and posts add what they draw.
            _simulation.Pipes.AddDemand(mechanicalPower);
            _simulation.Post.AddDemand(mechanicalPower);

            // Pumps take water from beside them only every 50 ticks.
            bool scanWater = tick % 50L == 0L;
            foreach (BlockPos position in containers.Machines)
            {
                MachineProcess process = containers.MachineAt(position, out Inventory contents);
                MachineType type = process.Type;
                // TakeUnitBeside comes last, after the room check, so a unit is only taken once
                // all 125 liters are sure to fit and AddWater can't refuse them.
                if (scanWater && process.TankRoom >= WaterVolume.LitersPerUnit &&
                    process.PumpsNow(mechanicalPower.IsEngineReady(position), mechanicalPower.SpeedOf(position)) &&
                    containers.TakeUnitBeside(position))
                {
                    process.AddWater(WaterVolume.LitersPerUnit);
                }

                // Non-mechanical machines get full speed, and Step ignores the value unless the
                // type is driven or sped up by power.
                int speed = type.Power == PowerKind.Mechanical ? mechanicalPower.SpeedOf(position) : MachineProcess.FullSpeed;
                if (type.Power == PowerKind.Mechanical && speed > 0)
                {
                    Activities.SetDriven(position);
                }

                if (type.IsSupplier)
                {
                    // An engine runs on what its network says about demand for it.
                    mechanicalPower.EngineLoad(position, out bool ready, out bool drawn,
                        out int loadPermille);
                    process.StepEngine(itemCatalog, contents, ready, drawn, loadPermille);
                    continue;
                }
                process.Step(recipes, itemCatalog, contents, speed, tick);
            }

            // Then pipes, then posts.
            _simulation.Pipes.Tick(mechanicalPower);
            _simulation.Post.Tick(mechanicalPower);

            // Announced after the tick's own work, flagged once every 50 ticks.
            mechanicalPower.Announce(_simulation.Events, _simulation.CurrentTick % 50L == 0L);

            // Last, so it sees what the machines, pipes and posts left this tick.
            Activities.Tell(_worksAndLit, _simulation.Events);
        }
    }
}
