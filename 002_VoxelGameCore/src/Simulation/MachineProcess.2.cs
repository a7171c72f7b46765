using System;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// One machine's bookkeeping: on a timer it turns what its store holds into the
    /// things its recipe names, using up whatever those things are made of.
    /// It never looks for its ingredients — they are brought to it.
    /// </summary>
    /// <remarks>
    /// It is given the machine's own stored parts (<see cref="Inventory"/>) rather
    /// than a reference back up into the world's block containers, so it can be
    /// used — and tested — on a loose inventory as well as one in the world.
    /// <para>
    /// Ingredients count by membership (<see cref="ItemGroups"/>) — an input slot
    /// holds one name and takes any other that stands for the same thing — and are
    /// spent from whichever of its input slots hold one.
    /// </para>
    /// </remarks>
    public sealed class MachineProcess
    {
        /// <summary>Full speed, in thousandths.</summary>
        public const int FullSpeed = 1000;

        /// <summary>The most it will be run by, in thousandths: twice full speed.</summary>
        public const int MostSpeed = 2 * FullSpeed;

        /// <summary>
        /// The least change of speed, in thousandths, that is taken up and
        /// announced; reaching full speed or either end of the range always is.
        /// </summary>
        public const int SpeedAnnouncedStep = 50;

        /// <summary>
        /// What the engine spends just to be running, in thousandths of a tick's
        /// fuel — a tenth of full burn.
        /// </summary>
        public const int EngineIdleLoad = 100;

        /// <summary>How many ticks at full load an engine runs on one litre of water.</summary>
        public const int EngineTicksPerLiter = 240;

        /// <summary>
        /// Sub-tick progress toward the next whole recipe tick. It stays under 1000 between steps
        /// and is never saved.
        /// </summary>
        private int _progressThousandths;

        /// <summary>
        /// Where the process is and what it is for, as saving needs it: everything
        /// but the sub-tick counters — at worst a reloaded machine loses under a
        /// tick of its work.
        /// </summary>
        public MachineState State => new MachineState(Recipe, ProgressTicks, IsWorking, BurnTicksLeft, BurnTicks, Chosen, WaterLiters, Speed);

        /// <summary>
        /// Put the process back where a save left it. None of this is announced: it
        /// is as it was, not something that just happened.
        /// </summary>
        public void Restore(MachineState state)
        {
            Recipe = state.Recipe;
            ProgressTicks = state.ProgressTicks;
            // The saved state carries no sub-tick counters, so all three start again from zero. A
            // reloaded machine loses less than a tick of work.
            _progressThousandths = 0;
            IsWorking = state.IsWorking;
            BurnTicksLeft = state.BurnTicksLeft;
            BurnTicks = state.BurnTicks;
            Chosen = state.Chosen;
            // A save may hold more water than this type's tank, so it is cut down to the tank's
            // size.
            WaterLiters = Math.Min(state.WaterLiters, Type.TankLiters);
            Speed = state.SpeedPermille;
            _burnThousandths = 0;
            _boilThousandths = 0;
        }

        /// <summary>A process for a machine of that type.</summary>
        public MachineProcess(MachineType type)
        {
            // Every other member reads Type, so a process cannot exist without one.
            Type = type ?? throw new ArgumentNullException(nameof(type));
        }

        /// <summary>Raised whenever what it is doing changes.</summary>
        public event Action Changed;

        /// <summary>What it is: its type's rules.</summary>
        public MachineType Type { get; }

        /// <summary>The maker who decides what it can be told to make, read off its type.</summary>
        public MakerId Maker => Type.Maker;

        /// <summary>The recipe it is running; <see cref="RecipeId.None"/> while it is not.</summary>
        public RecipeId Recipe { get; private set; }

        /// <summary>How far through the current recipe it is, in whole ticks.</summary>
        public int ProgressTicks { get; private set; }

        /// <summary>Whether it last found what it needed and set about it.</summary>
        public bool IsWorking { get; private set; }

        /// <summary>Ticks left of the fuel it is burning; zero while it is not lit.</summary>
        public int BurnTicksLeft { get; private set; }

        /// <summary>
        /// The burn the current fuel gave in ticks: the bar's measure until the
        /// next fuel is lit.
        /// </summary>
        public int BurnTicks { get; private set; }

        /// <summary>
        /// What the player chose, or <see cref="RecipeId.None"/> for the first match.
        /// </summary>
        public RecipeId Chosen { get; private set; }

        /// <summary>
        /// The water in its tank, in litres — what a supplier's engine runs on
        /// (<see cref="IsEngineReady"/>) and what some recipes use up.
        /// </summary>
        public int WaterLiters { get; private set; }

        /// <summary>How much more it will hold full: its whole tank less what it holds.</summary>
        public int TankRoom => Math.Max(0, Type.TankLiters - WaterLiters);

        /// <summary>Why it is not working; <see cref="MachineWait.None"/> while it is.</summary>
        public MachineWait Waiting { get; private set; } = MachineWait.NoRecipe;

        /// <summary>What it is running at, in thousandths of full speed.</summary>
        public int Speed { get; private set; } = FullSpeed;

        // The burn, kept in thousandths of a tick the way the recipe's progress is.
        private int _burnThousandths;

        // The same counter for the water the running engine boils off.
        private int _boilThousandths;

        /// <summary>It is a supplier, its tank isn't empty, and it is burning or has fuel to light.</summary>
        public bool IsEngineReady(ItemCatalog items, Inventory contents)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (contents == null) throw new ArgumentNullException(nameof(contents));
            return Type.IsSupplier && WaterLiters > 0 && (BurnTicksLeft > 0 || Type.TakesFuel(items, contents.GetSlot(Type.FuelSlot).Item));
        }

        /// <summary>
        /// The supplier's pass of a compute tick: fire and water, and no recipe.
        /// </summary>
        /// <param name="ready">Whether the engine is set going.</param>
        /// <param name="drawn">Whether the power it gives is asked for on the network.</param>
        /// <param name="loadPermille">What the network is running it at, in thousandths; the burn never goes below the idling floor.</param>
        public void StepEngine(ItemCatalog items, Inventory contents, bool ready, bool drawn, int loadPermille)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (contents == null) throw new ArgumentNullException(nameof(contents));
            var changed = false;
            // A supplier never keeps a recipe. A leftover one is dropped once, and that is
            // announced.
            if (Recipe != RecipeId.None) { Recipe = RecipeId.None; ProgressTicks = 0; changed = true; }

            var burning = BurnTicksLeft > 0 || Type.TakesFuel(items, contents.GetSlot(Type.FuelSlot).Item);
            // The first missing thing decides the wait. With an empty tank and no fuel, it reports
            // NoWater.
            Waiting = WaterLiters <= 0 ? MachineWait.NoWater : !burning ? MachineWait.NoFuel : !ready || !drawn ? MachineWait.NoDemand : MachineWait.None;
            var working = Waiting == MachineWait.None;
            if (working != IsWorking) { IsWorking = working; changed = true; }

            // An engine never runs above full speed. The 0..2000 range belongs only to machines
            // the grid speeds up.
            var load = Math.Max(0, Math.Min(FullSpeed, loadPermille));
            // Only a change of at least 50, or reaching 1000 or 0, is taken up. From 1000, a load
            // of 970 leaves Speed at 1000, but 940 sets it. The burn below always uses the actual
            // load, not Speed.
            if (working && load != Speed
                && (Math.Abs(load - Speed) >= SpeedAnnouncedStep || load == FullSpeed || load == 0))
            { Speed = load; changed = true; }

            // Lighting goes ahead of the work: the fuel lit on this tick is the one
            // it runs off.
            if (BurnTicksLeft <= 0 && working) Light(items, contents, ref changed);
            // This is announced before the burn. The burn itself is never announced; only a whole
            // litre of water going is.
            if (changed) Changed?.Invoke();
            // An engine that is not working spends neither fuel nor water, and its sub-tick
            // counters hold.
            if (!working || BurnTicksLeft <= 0) return;

            // The fuel and the water both go at the load it runs at, never less
            // than the idling one's.
            var boiled = Math.Max(EngineIdleLoad, load);
            // The idle floor is 100, so at load 0 one tick of fuel lasts 10 ticks. At 1000, one
            // burn tick goes every tick.
            _burnThousandths += boiled;
            // Once the burn runs out, the leftover thousandths wait here for the next fuel.
            while (_burnThousandths >= FullSpeed && BurnTicksLeft > 0)
            {
                _burnThousandths -= FullSpeed;
                BurnTicksLeft--;
            }
            _boilThousandths += boiled;
            var drank = false;
            // One litre costs 1000 × 240 = 240000 thousandths. That lasts 240 ticks at full load
            // and 2400 at idle.
            while (_boilThousandths >= 1000 * EngineTicksPerLiter && WaterLiters > 0)
            {
                _boilThousandths -= 1000 * EngineTicksPerLiter;
                WaterLiters--;
                drank = true;
            }
            if (drank) Changed?.Invoke();
        }

        /// <summary>Add an amount of water to the tank, if there is room for all of it.</summary>
        public bool AddWater(int liters)
        {
            // Water is taken all or nothing. Zero or less is refused, and so is 125 litres into
            // 100 of room. Nothing is added either way.
            if (liters <= 0 || liters > TankRoom) return false;
            WaterLiters += liters;
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Choose what it works on: one of the recipes that can be made in it — or
        /// <see cref="RecipeId.None"/> to let it settle on the first match.
        /// </summary>
        /// <returns>Whether the recipe was found among those the machine makes.</returns>
        public bool Choose(RecipeCatalog recipes, RecipeId recipe)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            // None is always accepted. An unknown recipe, or one of another maker, is refused and
            // Chosen is left as it was.
            if (recipe != RecipeId.None && (!recipes.TryGet(recipe, out var process) || !process.IsMadeBy(Maker))) return false;
            // Choosing the same recipe again raises nothing.
            if (recipe != Chosen) { Chosen = recipe; Changed?.Invoke(); }
            return true;
        }

        /// <summary>
        /// A site's pass of a compute tick: the part it wants is delivered and
        /// there's room left for it, so its work goes on.
        /// </summary>
        /// <remarks>
        /// There is no power or fuel part at all.
        /// </remarks>
        /// <returns>Whether the build is done.</returns>
        internal bool StepSite(Recipe build, bool delivered, bool roomFree)
        {
            // The first unmet need decides the wait: no build, then no delivery, then no room.
            Waiting = build == null ? MachineWait.NoRecipe : !delivered ? MachineWait.Missing : !roomFree ? MachineWait.NoRoom : MachineWait.None;
            var working = Waiting == MachineWait.None;
            var changed = false;
            var wanted = build != null ? build.Id : RecipeId.None;
            // Progress starts over when the build changes or a delivery lapses partway through. A
            // build must be delivered on every step.
            if (wanted != Recipe || (!delivered && ProgressTicks > 0))
            { Recipe = wanted; ProgressTicks = 0; changed = true; }
            if (working != IsWorking) { IsWorking = working; changed = true; }
            // A site goes one whole tick per call, with no speed.
            if (working) ProgressTicks++;
            if (changed) Changed?.Invoke();
            // Working implies a build, so build is never null here. Progress is not reset on
            // completion.
            return working && ProgressTicks >= build.Ticks;
        }

        /// <summary>
        /// Whether, with the ingredients it holds, there is anything the machine
        /// could be doing: a recipe it makes that the inputs hold one batch of,
        /// whose water it has and whose products fit in its output slots.
        /// </summary>
        public bool WouldWork(RecipeCatalog recipes, Inventory contents)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            if (contents == null) throw new ArgumentNullException(nameof(contents));
            var recipe = RecipeOfInputs(recipes, contents);
            // The outputs are only tried, not placed. Fuel and power are not checked here.
            return recipe != null && recipe.WaterLiters <= WaterLiters && PutOutputs(contents, recipe, apply: false);
        }

        /// <summary>
        /// <see cref="WouldWork"/>, and for a machine that burns fuel, that it is
        /// burning or has fuel to light.
        /// </summary>
        public bool WouldWorkWithFire(RecipeCatalog recipes, ItemCatalog items, Inventory contents)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (!WouldWork(recipes, contents)) return false;
            // A machine that burns no fuel always passes this part.
            return !Type.BurnsFuel || BurnTicksLeft > 0 || Type.TakesFuel(items, contents.GetSlot(Type.FuelSlot).Item);
        }

        /// <summary>Whether, as things stand, it would ask its grid for power.</summary>
        /// <param name="waterBeside">Whether there is water beside the machine for it to pump.</param>
        public bool DrawsPower(RecipeCatalog recipes, ItemCatalog items, Inventory contents, bool waterBeside)
        {
            // The 125 litres match the bucketful MachineWork adds, so a pump asks for power only
            // when a whole one fits.
            switch (Type.PowerUse)
            {
                // A machine the grid speeds up wants power when it could work,
                // fire included.
                case PowerUse.Speeds: return WouldWorkWithFire(recipes, items, contents);

                // A supplier puts power in, it does not draw it.
                case PowerUse.Supplies: return false;

                // A pump wants power while there is water beside it and room for a
                // bucketful in its tank.
                case PowerUse.Pumps: return TankRoom >= 125 && waterBeside;

                // Any other wants it when it has something to work.
                default: return WouldWork(recipes, contents);
            }
        }

        /// <summary>
        /// Whether it takes in water now: a supplier while its engine is ready and
        /// its grid turns, a machine pumping on power while its grid turns, any
        /// other always.
        /// </summary>
        public bool PumpsNow(bool engineReady, int networkSpeed)
            => !Type.IsSupplier ? !Type.PumpsOnPower || networkSpeed > 0 : engineReady && networkSpeed > 0;

        /// <summary>Whether the machine is moving, given whether it draws power and its grid's speed.</summary>
        public bool MovesOnPower(bool drawing, int networkSpeed) => Type.PowerUse switch
        {
            PowerUse.Speeds => IsWorking && networkSpeed > 0,
            PowerUse.Pumps => drawing && networkSpeed > 0,
            _ => IsWorking,
        };

        /// <summary>
        /// One roll of its timer: picks the recipe its inputs make, lights fuel as
        /// it needs it, and puts the products among what it already holds once the
        /// recipe's ticks are done.
        /// </summary>
        public void Step(RecipeCatalog recipes, ItemCatalog items, Inventory contents, int speedPermille = 1000)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (contents == null) throw new ArgumentNullException(nameof(contents));

            // A supplier: no recipe, and no demand on its engine this way.
            if (Type.IsSupplier)
            {
                // With no readiness and no demand, the engine never works or burns through this
                // path. It only updates its wait.
                StepEngine(items, contents, false, false, 0);
                return;
            }

            // The recipe is picked again each step. If the inputs come to make another one, its
            // progress is lost.
            var recipe = RecipeOfInputs(recipes, contents);
            var wanted = recipe != null ? recipe.Id : RecipeId.None;
            var changed = false;
            if (wanted != Recipe)
            {
                Recipe = wanted;
                ProgressTicks = 0;
                _progressThousandths = 0; // a part spun toward one recipe can't speed another
                changed = true;
            }

            // A machine the grid drives runs at the grid's speed; one it speeds up
            // runs at full speed plus the grid's; any other at full speed.
            var drives = Type.Power != PowerKind.None && Type.PowerUse == PowerUse.Drives;
            var load = Math.Max(0, Math.Min(FullSpeed, speedPermille));
            // At a grid speed of 600, a driven machine runs at 600, a sped-up one at 1600, and any
            // other at 1000.
            var speed = drives ? load
                : Type.Power != PowerKind.None && Type.PowerUse == PowerUse.Speeds ? FullSpeed + load
                : FullSpeed;
            // Light is reached only when every earlier need is met, so fuel is used up only when
            // the work can go on. Moving it earlier would burn fuel for a machine that then waits.
            Waiting = recipe == null ? MachineWait.NoRecipe
                : recipe.WaterLiters > WaterLiters ? MachineWait.NoWater
                : !PutOutputs(contents, recipe, apply: false) ? MachineWait.OutputFull
                : drives && speed == 0 ? MachineWait.NoPower
                : Type.BurnsFuel && BurnTicksLeft <= 0 && !Light(items, contents, ref changed) ? MachineWait.NoFuel
                : MachineWait.None;
            var working = Waiting == MachineWait.None;
            if (working != IsWorking) { IsWorking = working; changed = true; }
            // A working machine never has speed 0 here. A driven one at 0 waits for power, and the
            // rest run at 1000 or more.
            if (working && speed != Speed
                && (Math.Abs(speed - Speed) >= SpeedAnnouncedStep || speed == FullSpeed || speed == MostSpeed))
            { Speed = speed; changed = true; }
            if (changed) Changed?.Invoke();
            if (!working) return;

            // The fire burns and the work goes on by the speed's share of a tick.
            if (Type.BurnsFuel) BurnTicksLeft--; // a tick of fuel burnt
            _progressThousandths += speed; // the speed's share of the tick, each compute tick
            // Above full speed, this can add two ticks in one step.
            while (_progressThousandths >= 1000) { _progressThousandths -= 1000; ProgressTicks++; }
            // At speeds over 1000, progress can pass recipe.Ticks by one. The overshoot is dropped
            // below.
            if (ProgressTicks < recipe.Ticks) return;

            ProgressTicks = 0;
            _progressThousandths = 0;
            // The inputs were counted by HoldsEnoughFor earlier this step, before they are taken
            // here.
            foreach (var input in recipe.Inputs) TakeInput(contents, input);
            // The result is not read. Room was checked with a dry run earlier this step.
            PutOutputs(contents, recipe, apply: true);
            // The recipe's water is drunk out of the tank with the rest of it.
            if (recipe.WaterLiters > 0) { WaterLiters -= recipe.WaterLiters; Changed?.Invoke(); }
        }

        /// <summary>The recipe it can make now from what its input slots hold.</summary>
        private Recipe RecipeOfInputs(RecipeCatalog recipes, Inventory contents)
        {
            // The player's pick wins while it holds any of that recipe's inputs —
            // waiting until there is enough of them. When it holds none, the first
            // other recipe the inputs make will do.
            if (Chosen != RecipeId.None && recipes.TryGet(Chosen, out var chosen) && chosen.IsMadeBy(Maker) && HoldsAnyOf(contents, chosen))
            {
                // While the chosen recipe is only partly held, the machine waits rather than
                // falling back. If it holds 2 of 4 needed, nothing is made.
                if (!HoldsEnoughFor(contents, chosen)) return null;
                return chosen;
            }

            // With no usable pick, the catalog's order decides which matching recipe wins.
            foreach (var candidate in recipes.Recipes)
                if (candidate.IsMadeBy(Maker) && HoldsEnoughFor(contents, candidate)) return candidate;
            return null;
        }

        /// <summary>
        /// Each ingredient is counted against the whole input, independently of the others.
        /// </summary>
        private bool HoldsEnoughFor(Inventory contents, Recipe recipe)
        {
            foreach (var input in recipe.Inputs)
                if (InputCount(contents, input.Item) < input.Count) return false;
            return true;
        }

        /// <summary>
        /// A single input of the recipe, in any amount, is enough.
        /// </summary>
        private bool HoldsAnyOf(Inventory contents, Recipe recipe)
        {
            foreach (var input in recipe.Inputs)
                if (InputCount(contents, input.Item) > 0) return true;
            return false;
        }

        /// <summary>What the machine's <b>input</b> slots hold of one ingredient — any item of the ingredient's group counts.</summary>
        private int InputCount(Inventory contents, ItemId ingredient)
        {
            var total = 0;
            for (var i = 0; i < Type.Inputs && i < contents.SlotCount; i++)
            {
                var slot = contents.GetSlot(Type.InputSlot(i));
                // Every item of the ingredient's group counts, summed across all input slots.
                if (!slot.IsEmpty && ItemGroups.Matches(ingredient, slot.Item)) total += slot.Count;
            }
            return total;
        }

        /// <summary>Takes the needed input out of the input slots (it was counted there before this was called).</summary>
        private void TakeInput(Inventory contents, ItemStack input)
        {
            var left = input.Count;
            // Slots are spent in order. If 5 are needed from slots holding 3 and 4, it takes 3 and
            // then 2.
            for (var i = 0; i < Type.Inputs && left > 0; i++)
            {
                var index = Type.InputSlot(i);
                var slot = contents.GetSlot(index);
                if (slot.IsEmpty || !ItemGroups.Matches(input.Item, slot.Item)) continue;
                var take = Math.Min(left, slot.Count);
                contents.RemoveFromSlot(index, take);
                left -= take;
            }
        }

        /// <summary>
        /// Puts the products into the output slots: onto a stack of the same thing
        /// with room for it, else onto an empty slot — but never two products onto
        /// the same slot. A product that finds no slot means there is no room: the
        /// machine halts until something is taken off it.
        /// </summary>
        private bool PutOutputs(Inventory contents, Recipe recipe, bool apply)
        {
            // One bit per output slot, marking slots already given a product this call.
            var used = 0;
            foreach (var output in recipe.Outputs)
            {
                var target = -1;
                // First pass: a stack of the same item with room for the whole amount. A product
                // is never split across slots.
                for (var i = 0; i < Type.Outputs && target < 0; i++)
                {
                    var index = Type.OutputSlot(i);
                    if ((used & (1 << i)) != 0) continue;
                    var slot = contents.GetSlot(index);
                    if (slot.StacksWith(output) && slot.Count + output.Count <= contents.MaxStackOf(output.Item)) target = i;
                }
                // Second pass: the first empty, unused slot.
                for (var i = 0; i < Type.Outputs && target < 0; i++)
                {
                    if ((used & (1 << i)) != 0) continue;
                    if (contents.GetSlot(Type.OutputSlot(i)).IsEmpty) target = i;
                }
                // A single product with nowhere to go fails the whole set. In a dry run nothing
                // has been touched.
                if (target < 0) return false;
                used |= 1 << target;
                // A dry run still marks the slot, so two products can never count on the same one.
                if (!apply) continue;
                var existing = contents.GetSlot(Type.OutputSlot(target));
                contents.SetSlot(Type.OutputSlot(target), existing.IsEmpty ? output : existing.WithCount(existing.Count + output.Count));
            }
            return true;
        }

        /// <summary>
        /// Lights one piece of the stored fuel into the machine's burn, if it takes
        /// that fuel: what the fuel burns for, times the type's multiplier
        /// (<see cref="MachineType.FuelTicksFactor"/>).
        /// </summary>
        private bool Light(ItemCatalog items, Inventory contents, ref bool changed)
        {
            // A fuel slot beyond this inventory's slots means there is nothing to light.
            if (!Type.BurnsFuel || contents.SlotCount <= Type.FuelSlot) return false;
            var slot = contents.GetSlot(Type.FuelSlot);
            // The burn is the fuel's ticks times the type's factor; 80 × 2 gives 160. It is zero
            // for an empty slot or a fuel the type does not take.
            var ticks = !slot.IsEmpty && Type.TakesFuel(items, slot.Item) ? items.FuelTicksOf(slot.Item) * Type.FuelTicksFactor : 0;
            // Fuel with no burn is left in its slot.
            if (ticks <= 0) return false;
            contents.RemoveFromSlot(Type.FuelSlot, 1);
            // BurnTicks keeps the full burn as the bar's measure while BurnTicksLeft counts down.
            BurnTicksLeft = BurnTicks = ticks;
            changed = true;
            return true;
        }
    }
}
