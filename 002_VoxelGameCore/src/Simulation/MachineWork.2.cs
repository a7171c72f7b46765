using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>Ticks every machine's process one step per tick, off the power grid and the pipes.</summary>
    internal sealed class MachineWork : WorldSubsystem
    {
        private readonly GameSimulation _simulation;

        public MachineWork(GameSimulation simulation) => _simulation = simulation;

        public override void Tick()
        {
            var containers = _simulation.ContainerBlocks;
            var power = _simulation.Power;
            var recipes = _simulation.Content.Recipes;
            var items = _simulation.Content.Items;

            // Each machine's share of the power this tick, asked for before the
            // grid moves.
            power.BeginTick();
            foreach (var position in containers.Machines)
            {
                var machine = containers.MachineAt(position, out var contents);
                // Only mechanical machines add demand. Water beside is looked for only for types
                // that pump on power.
                if (machine.Type.Power == PowerKind.Mechanical && machine.DrawsPower(recipes, items, contents, machine.Type.PumpsOnPower && containers.HasUnitBeside(position))) power.AddDemand(position, machine.Type.PowerWatts);
            }
            // The pipes add their demand after the machines, before the grid moves.
            _simulation.Pipes.AddDemand(power);

            // Machines take in a bucketful of the water beside them only once
            // every 50 ticks.
            var driveWater = _simulation.CurrentTick % 50 == 0;

            // Then every machine's process, one step each, at the speed its grid
            // runs it.
            foreach (var position in containers.Machines)
            {
                var machine = containers.MachineAt(position, out var contents);

                // A site takes its steps elsewhere.
                if (machine.Type.IsSite) continue;

                // Room is checked before water is taken from beside the machine, so a unit is
                // never taken without fitting. AddWater(125) cannot fail here.
                if (driveWater && machine.TankRoom >= 125
                    && machine.PumpsNow(power.IsEngineReady(position), power.SpeedOf(position))
                    && containers.TakeUnitBeside(position))
                    machine.AddWater(125);
                if (machine.Type.IsSupplier)
                {
                    // An engine runs at what the grid asks of it.
                    power.EngineLoad(position,
                        out var ready,
                        out var drawn,
                        out var load);
                    // The grid's load is clamped to 0..1000 inside StepEngine.
                    machine.StepEngine(items, contents, ready, drawn, load);
                    continue;
                }
                // A machine off the mechanical grid gets 1000, which Step treats as full speed.
                var demand = machine.Type.Power == PowerKind.Mechanical ? power.SpeedOf(position) : 1000;
                machine.Step(recipes, items, contents, demand);
            }

            // Then the pipes, after the work.
            _simulation.Pipes.Tick(power);

            // Then whatever the grid has to say, with a full readout every 50 ticks.
            power.Announce(_simulation.Events, _simulation.CurrentTick % 50 == 0);
        }
    }
}
