using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// What one machine block is doing this moment — working a recipe, or burning fuel to supply
    /// power — and how far along it is.
    /// </summary>
    public sealed class MachineProcess
    {
        /// <summary>
        /// Progress below one tick, carried between steps. Each step adds the speed, and every 1000
        /// makes a tick. At 1500 that gives 1 tick, then 2; at 250, one tick every fourth step.
        /// </summary>
        private int _progressThousandths;

        /// <summary>Full speed, in thousandths.</summary>
        public const int FullSpeed = 1000;
        /// <summary>
        /// Full speed plus a full speed-up. It is the most a machine sped up by power reaches, and
        /// the cap a saved speed is held to.
        /// </summary>
        public const int MostSpeed = 2000;

        /// <summary>How far the speed must move before a change is announced.</summary>
        public const int SpeedAnnouncedStep = 50;

        /// <summary>The least load, in thousandths, a running engine burns fuel and boils water at.</summary>
        public const int EngineIdleLoad = 100;

        /// <summary>Ticks at full load an engine takes to boil away one liter.</summary>
        public const int EngineTicksPerLiter = 120;

        /// <summary>
        /// Carried like _progressThousandths: each running step adds the load, never below
        /// EngineIdleLoad, and 1000 burns one tick. At idle, one burn tick lasts 10 steps.
        /// </summary>
        private int _burnThousandths;
        /// <summary>
        /// 120 000 boils one liter: 120 steps at full load, 1200 at idle.
        /// </summary>
        private int _boilThousandths;

        /// <summary>A tick value that keeps the recipe search from being cached.</summary>
        public const long AnyTick = -1L;

        /// <summary>
        /// With _foundTick this keeps the last search. Every call with that same tick gets it back,
        /// even if the contents changed since.
        /// </summary>
        private VoxelGame.Core.Items.Recipe _found;

        /// <summary>Why it isn't working right now.</summary>
        public MachineWait Waiting { get; private set; } = MachineWait.NoRecipe;

        /// <summary>How fast it was last going, in thousandths of full speed.</summary>
        public int Speed { get; private set; } = FullSpeed;

        /// <summary>
        /// Starts at AnyTick, which a cached lookup never matches, so the first real tick always
        /// searches.
        /// </summary>
        private long _foundTick = AnyTick;

        public MachineProcess(MachineType type)
        {
            Type = type ?? throw new ArgumentNullException(nameof(type));
        }

        /// <summary>Raised whenever anything visible about it changes.</summary>
        public event Action Changed;

        /// <summary>What this is, and so which recipes it can be given to make.</summary>
        public MachineType Type { get; }

        public MakerId Maker => Type.Maker;

        /// <summary>
        /// The recipe it is working on, or <see cref="RecipeId.None"/> if it has nothing to do right now.
        /// </summary>
        public RecipeId Recipe { get; private set; }

        /// <summary>Ticks of the current recipe already done, 0 up to the recipe's own length.</summary>
        public int ProgressTicks { get; private set; }

        /// <summary>Whether the last step actually ran. False when it had no recipe, or the inputs had run out, or the outputs had nowhere to go.</summary>
        public bool IsWorking { get; private set; }

        /// <summary>Ticks of burn left in the fuel currently going. 0 when the fire is out, or hasn't been lit yet.</summary>
        public int BurnTicksLeft { get; private set; }

        /// <summary>How long the fuel that is burning, or burnt last, lasted in all: the yardstick for <see cref="BurnTicksLeft"/>.</summary>
        public int BurnTicks { get; private set; }

        /// <summary>
        /// What somebody told it to keep making, or <see cref="RecipeId.None"/> to let it pick from what
        /// it holds.
        /// </summary>
        public RecipeId Chosen { get; private set; }

        /// <summary>Water held in its tank.</summary>
        public int WaterLiters { get; private set; }

        /// <summary>How many more liters its tank can hold.</summary>
        public int TankRoom => Math.Max(0, Type.TankLiters - WaterLiters);

        /// <summary>Everything a save needs to put this back in the middle of its process.</summary>
        public MachineState State => new MachineState(
            Recipe, ProgressTicks, IsWorking, BurnTicksLeft, BurnTicks, Chosen, WaterLiters, Speed);

        /// <summary>Puts it back where a save left it.</summary>
        public void Restore(MachineState state)
        {
            Recipe = state.Recipe;
            ProgressTicks = state.ProgressTicks;
            // MachineState holds none of the carried fractions, so a reload drops less than one
            // tick of progress, burn and boil.
            _progressThousandths = 0;
            IsWorking = state.IsWorking;
            BurnTicksLeft = state.BurnTicksLeft;
            BurnTicks = state.BurnTicks;
            Chosen = state.Chosen;
            // Capped so a saved amount larger than this type's tank can't overfill it.
            WaterLiters = Math.Min(state.WaterLiters, Type.TankLiters);
            _burnThousandths = _boilThousandths = 0;
        }

        /// <summary>
        /// Whether a supplier could run now: it has water, and either a burn going or fuel to light.
        /// </summary>
        public bool IsEngineReady(ItemCatalog items, Inventory contents)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (contents == null) throw new ArgumentNullException(nameof(contents));
            if (!Type.IsSupplier || WaterLiters <= 0) return false;
            // The same tests StepEngine uses for its wait reason, short of demand.
            return BurnTicksLeft > 0 || Type.TakesFuel(items, contents.GetSlot(Type.FuelSlot).Item);
        }

        /// <summary>
        /// Half a second of a block that supplies power — an engine — instead of taking it. It never
        /// works a recipe: it burns fuel and boils away water while it runs.
        /// <para>
        /// <paramref name="ready"/> and <paramref name="drawn"/> say whether its network wants it
        /// running; <paramref name="loadPermille"/> is how hard it is being worked.
        /// </para>
        /// </summary>
        public void StepEngine(ItemCatalog items, Inventory contents, bool ready, bool drawn, int loadPermille)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (contents == null) throw new ArgumentNullException(nameof(contents));

            bool changed = false;
            if (Recipe != RecipeId.None)
            {
                // An engine never works a recipe.
                Recipe = RecipeId.None;
                ProgressTicks = 0;
                changed = true;
            }

            // A burn still going counts as fuel. Otherwise only the fuel slot's item is looked at,
            // and nothing is taken yet.
            bool hasFuel = BurnTicksLeft > 0 || Type.TakesFuel(items, contents.GetSlot(Type.FuelSlot).Item);
            // The order sets which reason shows: no water wins over no fuel, and either wins over
            // no demand.
            Waiting = WaterLiters <= 0 ? MachineWait.NoWater
                : !hasFuel ? MachineWait.NoFuel
                : !ready || !drawn ? MachineWait.NoDemand
                : MachineWait.None;
            bool working = Waiting == MachineWait.None;
            if (working != IsWorking)
            {
                IsWorking = working;
                changed = true;
            }

            int speed = Math.Max(0, Math.Min(FullSpeed, loadPermille));
            // Speed only moves in steps of 50 or more, so small load drift doesn't raise Changed.
            // Full and zero are always taken exactly, so it can settle on them. Example: from
            // 1000, a load of 970 leaves Speed at 1000, while 940 sets it.
            if (working && speed != Speed &&
                (Math.Abs(speed - Speed) >= SpeedAnnouncedStep || speed == FullSpeed || speed == 0))
            {
                Speed = speed;
                changed = true;
            }

            // Lit only while working, so an engine without demand or water keeps its fuel in the
            // slot.
            if (BurnTicksLeft <= 0 && working)
            {
                Light(items, contents, ref changed);
            }

            // Raised before burning down, because BurnTicksLeft running down is never announced on
            // its own; only liters boiled are.
            if (changed)
            {
                Changed?.Invoke();
            }

            if (!working || BurnTicksLeft <= 0)
            {
                return;
            }

            // Fuel and water go at the load it is under, but never below the idle load.
            int permille = Math.Max(EngineIdleLoad, speed);
            _burnThousandths += permille;
            // A step adds at most 1000 and the carry stays under 1000, so this takes at most one
            // burn tick per step. Any remainder counts towards the next fuel.
            while (_burnThousandths >= FullSpeed && BurnTicksLeft > 0)
            {
                _burnThousandths -= FullSpeed;
                BurnTicksLeft--;
            }

            _boilThousandths += permille;
            bool boiled = false;
            // Stops at an empty tank. The next step then waits with NoWater instead of boiling
            // more.
            while (_boilThousandths >= EngineTicksPerLiter * 1000 && WaterLiters > 0)
            {
                _boilThousandths -= EngineTicksPerLiter * 1000;
                WaterLiters--;
                boiled = true;
            }
            if (boiled)
            {
                Changed?.Invoke();
            }
        }

        /// <summary>
        /// Pours <paramref name="liters"/> into its tank, and says whether they fit.
        /// </summary>
        public bool AddWater(int liters)
        {
            // All or nothing: with 100 liters of room, 125 is refused whole and the tank is
            // unchanged. Zero and negative amounts are refused too.
            if (liters <= 0 || liters > TankRoom)
            {
                return false;
            }

            WaterLiters += liters;
            Changed?.Invoke();
            return true;
        }

        /// <summary>
        /// Tells it what to keep making, or takes that back with <see cref="RecipeId.None"/>. Says false
        /// when the recipe is unknown or isn't made by this machine.
        /// </summary>
        public bool Choose(RecipeCatalog recipes, RecipeId recipe)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            // None is always accepted; it only hands the choice back to the machine.
            if (recipe != RecipeId.None)
            {
                if (!recipes.TryGet(recipe, out VoxelGame.Core.Items.Recipe found) || !found.IsMadeBy(Maker))
                {
                    return false;
                }
            }

            // Choosing the recipe already chosen still says true, but raises nothing.
            if (recipe != Chosen)
            {
                Chosen = recipe;
                Changed?.Invoke();
            }
            return true;
        }

        /// <summary>
        /// One step of a site process: a block under construction. Says whether the build is done.
        /// </summary>
        internal bool StepSite(VoxelGame.Core.Items.Recipe build, bool delivered, bool roomFree)
        {
            Waiting = build == null ? MachineWait.NoRecipe
                : !delivered ? MachineWait.Missing
                : !roomFree ? MachineWait.NoRoom
                : MachineWait.None;
            bool working = Waiting == MachineWait.None;

            bool changed = false;
            RecipeId id = build != null ? build.Id : RecipeId.None;
            // Progress restarts on a new build, and also whenever delivery lapses after work
            // began. So a site only counts up while everything stays delivered.
            if (id != Recipe || (!delivered && ProgressTicks > 0))
            {
                Recipe = id;
                ProgressTicks = 0;
                changed = true;
            }
            if (working != IsWorking)
            {
                IsWorking = working;
                changed = true;
            }

            if (working)
            {
                // A site goes one tick per step, with no speed and no fire.
                ProgressTicks++;
            }
            if (changed)
            {
                Changed?.Invoke();
            }

            // When build is null, working is false, so build.Ticks is never read. Progress isn't
            // reset here when this says true.
            return working && ProgressTicks >= build.Ticks;
        }

        /// <summary>
        /// Whether a step now would work a recipe: inputs there, water enough, room for every output.
        /// </summary>
        public bool WouldWork(RecipeCatalog recipes, Inventory contents, long tick = AnyTick)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            if (contents == null) throw new ArgumentNullException(nameof(contents));
            Recipe recipe = RecipeOfInputs(recipes, contents, tick);
            // Checks neither fuel nor power.
            return recipe != null && recipe.WaterLiters <= WaterLiters && PutOutputs(contents, recipe, apply: false);
        }

        /// <summary>
        /// Like <see cref="WouldWork"/>, and for a machine that burns fuel also a burn going or fuel to
        /// light one.
        /// </summary>
        public bool WouldWorkWithFire(RecipeCatalog recipes, ItemCatalog items, Inventory contents, long tick = AnyTick)
        {
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (!WouldWork(recipes, contents, tick))
            {
                return false;
            }
            // A burn still going is enough. The fuel slot is only looked at once the fire is out,
            // and nothing is taken from it here.
            if (!Type.BurnsFuel || BurnTicksLeft > 0)
            {
                return true;
            }
            return Type.TakesFuel(items, contents.GetSlot(Type.FuelSlot).Item);
        }

        /// <summary>
        /// Whether it wants power from its network this half second.
        /// </summary>
        public bool DrawsPower(RecipeCatalog recipes, ItemCatalog items, Inventory contents,
            bool waterBeside, long tick = AnyTick)
        {
            switch (Type.PowerUse)
            {
                // Only a machine sped up by power asks for fire before drawing. The default case
                // checks inputs, water and output room alone.
                case PowerUse.Speeds:
                    return WouldWorkWithFire(recipes, items, contents, tick);
                case PowerUse.Supplies:
                    return false;
                case PowerUse.Pumps:
                    // 125 liters is what one pumped unit adds, so a pump draws only while a whole
                    // unit would fit.
                    return TankRoom >= WaterVolume.LitersPerUnit && waterBeside;
                default:
                    return WouldWork(recipes, contents, tick);
            }
        }

        /// <summary>
        /// Whether it pumps this half second: a pump on power while its network turns, a supplier while
        /// it is ready and its network turns.
        /// </summary>
        public bool PumpsNow(bool engineReady, int networkSpeed)
        {
            if (!Type.IsSupplier)
            {
                // A supplier pumps on its own readiness instead of PumpsOnPower.
                return Type.PumpsOnPower && networkSpeed > 0;
            }
            return engineReady && networkSpeed > 0;
        }

        /// <summary>
        /// Whether it is moving this half second, given what its network last said.
        /// </summary>
        public bool MovesOnPower(bool drawing, int networkSpeed)
        {
            switch (Type.PowerUse)
            {
                case PowerUse.Speeds:
                    return IsWorking && networkSpeed > 0;
                case PowerUse.Pumps:
                    return drawing && networkSpeed > 0;
                default:
                    return IsWorking;
            }
        }

        /// <summary>
        /// Half a second of work. Nothing happens with no recipe set, or the inputs run out, or there's
        /// not enough water for one run, or the outputs don't fit — the machine just waits; nothing is
        /// taken from the inputs until a whole run is done and there's room for everything it comes out
        /// as.
        /// <para>
        /// <paramref name="speedPermille"/> is how fast its network drives it. A machine driven by power
        /// works at that speed; one that is only sped up by power works at full speed plus that.
        /// </para>
        /// </summary>
        public void Step(RecipeCatalog recipes, ItemCatalog items, Inventory contents,
            int speedPermille = FullSpeed, long tick = AnyTick)
        {
            if (recipes == null) throw new ArgumentNullException(nameof(recipes));
            if (items == null) throw new ArgumentNullException(nameof(items));
            if (contents == null) throw new ArgumentNullException(nameof(contents));

            // A supplier stepped here gets no demand. It only updates its wait reason and working
            // flag, and never lights or burns.
            if (Type.IsSupplier)
            {
                StepEngine(items, contents, ready: false, drawn: false, 0);
                return;
            }

            Recipe recipe = RecipeOfInputs(recipes, contents, tick);
            RecipeId id = recipe != null ? recipe.Id : RecipeId.None;

            bool changed = false;
            // A different recipe, or none, throws away the progress and its fraction. No inputs
            // are lost, since they're only taken when a run finishes.
            if (id != Recipe)
            {
                Recipe = id;
                ProgressTicks = 0;
                _progressThousandths = 0;
                changed = true;
            }

            bool powered = Type.Power != PowerKind.None && Type.PowerUse == PowerUse.Drives;
            int permille = Math.Max(0, Math.Min(FullSpeed, speedPermille));
            // Driven: the network speed alone, 0–1000. Sped up: 1000 plus it, 1000–2000. Otherwise
            // always 1000, whatever the network says.
            int speed = powered ? permille
                : Type.Power != PowerKind.None && Type.PowerUse == PowerUse.Speeds
                    ? FullSpeed + permille
                    : FullSpeed;

            // Fuel is checked last, and Light is only reached when nothing else blocks, so a fuel
            // item is never used by a machine that couldn't run. Outputs are dry-run every working
            // step, including the one that finishes a run.
            Waiting = recipe == null ? MachineWait.NoRecipe
                : recipe.WaterLiters > WaterLiters ? MachineWait.NoWater
                : !PutOutputs(contents, recipe, apply: false) ? MachineWait.OutputFull
                : powered && speed == 0 ? MachineWait.NoPower
                : Type.BurnsFuel && BurnTicksLeft <= 0 && !Light(items, contents, ref changed) ? MachineWait.NoFuel
                : MachineWait.None;
            bool working = Waiting == MachineWait.None;

            if (working != IsWorking)
            {
                IsWorking = working;
                changed = true;
            }

            // As in StepEngine, small moves aren't announced, and the ends, 1000 and 2000, are
            // always taken exactly. Progress below uses the new speed either way, not Speed.
            if (working && speed != Speed &&
                (Math.Abs(speed - Speed) >= SpeedAnnouncedStep || speed == FullSpeed || speed == FullSpeed + FullSpeed))
            {
                Speed = speed;
                changed = true;
            }

            if (changed)
            {
                Changed?.Invoke();
            }

            if (!working)
            {
                return;
            }

            // Fire burns one tick per working step, whatever the speed. A 10-tick recipe at 2000
            // takes 5 steps and 5 burn ticks; at 500 it takes 20 of each. A Light in this same
            // step already counts as its first tick.
            if (Type.BurnsFuel)
            {
                BurnTicksLeft--;
            }

            _progressThousandths += speed;
            while (_progressThousandths >= FullSpeed)
            {
                _progressThousandths -= FullSpeed;
                ProgressTicks++;
            }
            if (ProgressTicks < recipe.Ticks)
            {
                return;
            }

            ProgressTicks = 0;
            _progressThousandths = 0;
            foreach (ItemStack input in recipe.Inputs)
            {
                TakeInput(contents, input);
            }
            PutOutputs(contents, recipe, apply: true);
            // Waiting checked this step that the tank covers the recipe, so the tank can't go
            // below zero.
            if (recipe.WaterLiters > 0)
            {
                WaterLiters -= recipe.WaterLiters;
                Changed?.Invoke();
            }
        }

        /// <summary>The recipe <paramref name="contents"/> makes this machine work on, or null when it holds enough for none.</summary>
        private Recipe RecipeOfInputs(RecipeCatalog recipes, Inventory contents, long tick)
        {
            // Only a real tick is cached; AnyTick always searches afresh.
            if (tick != AnyTick && tick == _foundTick)
            {
                return _found;
            }

            Recipe found = SearchRecipe(recipes, contents);

            if (tick != AnyTick)
            {
                _found = found;
                _foundTick = tick;
            }
            return found;
        }

        private Recipe SearchRecipe(RecipeCatalog recipes, Inventory contents)
        {
            // A chosen recipe holds the machine once any of its inputs are in: it then waits for
            // the rest rather than making something else. Example: chosen needs 2 of A and 1 of B;
            // holding 1 A gives null even if another recipe could run. Holding none of its inputs,
            // it picks as if nothing were chosen.
            if (Chosen != RecipeId.None && recipes.TryGet(Chosen, out Recipe chosen) && chosen.IsMadeBy(Maker) && HoldsAnyOf(contents, chosen))
            {
                return HoldsEnoughFor(contents, chosen) ? chosen : null;
            }
            // Otherwise the first of its recipes, in catalog order, that it holds enough for.
            IReadOnlyList<Recipe> recipesForMaker = recipes.MadeBy(Maker);
            for (int i = 0; i < recipesForMaker.Count; i++)
            {
                if (HoldsEnoughFor(contents, recipesForMaker[i]))
                {
                    return recipesForMaker[i];
                }
            }
            return null;
        }

        private bool HoldsEnoughFor(Inventory contents, Recipe recipe)
        {
            foreach (ItemStack input in recipe.Inputs)
            {
                if (InputCount(contents, input.Item) < input.Count)
                {
                    return false;
                }
            }
            return true;
        }

        private bool HoldsAnyOf(Inventory contents, Recipe recipe)
        {
            foreach (ItemStack input in recipe.Inputs)
            {
                if (InputCount(contents, input.Item) > 0)
                {
                    return true;
                }
            }
            return false;
        }

        private int InputCount(Inventory contents, ItemId ingredient)
        {
            int count = 0;
            // Counts across every input slot, so one ingredient may be split over several.
            // Matching goes through ItemGroups.Matches, not equal ids.
            for (int i = 0; i < Type.Inputs && i < contents.SlotCount; i++)
            {
                ItemStack stack = contents.GetSlot(Type.InputSlot(i));
                if (!stack.IsEmpty && ItemGroups.Matches(ingredient, stack.Item))
                {
                    count += stack.Count;
                }
            }
            return count;
        }

        private void TakeInput(Inventory contents, ItemStack input)
        {
            int remaining = input.Count;
            // Takes in slot order until the count is met. Needing 5, with 3 and 4 in the first two
            // matching slots, it takes 3 then 2.
            for (int i = 0; i < Type.Inputs && remaining > 0; i++)
            {
                int slot = Type.InputSlot(i);
                ItemStack stack = contents.GetSlot(slot);
                if (stack.IsEmpty || !ItemGroups.Matches(input.Item, stack.Item))
                {
                    continue;
                }
                int taken = Math.Min(remaining, stack.Count);
                contents.RemoveFromSlot(slot, taken);
                remaining -= taken;
            }
        }

        /// <summary>Puts <paramref name="recipe"/>'s outputs in the outputs where they'll fit; says whether they all did. With <paramref name="apply"/> false, changes nothing.</summary>
        private bool PutOutputs(Inventory contents, Recipe recipe, bool apply)
        {
            // One bit per output slot index. Each output gets its own slot, so two outputs never
            // go into one slot, even when they'd stack.
            int usedSlots = 0;
            foreach (ItemStack output in recipe.Outputs)
            {
                int target = -1;
                // A stack it merges into without passing the item's max stack is preferred over an
                // empty slot.
                for (int i = 0; i < Type.Outputs && target < 0; i++)
                {
                    ItemStack existing = contents.GetSlot(Type.OutputSlot(i));
                    if ((usedSlots & (1 << i)) == 0 && existing.StacksWith(output) &&
                        existing.Count + output.Count <= contents.MaxStackOf(output.Item))
                    {
                        target = i;
                    }
                }
                for (int i = 0; i < Type.Outputs && target < 0; i++)
                {
                    if ((usedSlots & (1 << i)) == 0 && contents.GetSlot(Type.OutputSlot(i)).IsEmpty)
                    {
                        target = i;
                    }
                }
                if (target < 0)
                {
                    return false;
                }
                usedSlots |= 1 << target;
                // The dry run and the apply pick slots the same way, and a picked slot isn't
                // picked again. Earlier writes therefore can't change later picks, and a dry run
                // that says true means the apply places everything.
                if (apply)
                {
                    ItemStack existing = contents.GetSlot(Type.OutputSlot(target));
                    contents.SetSlot(Type.OutputSlot(target),
                        existing.IsEmpty ? output : existing.WithCount(existing.Count + output.Count));
                }
            }
            return true;
        }

        /// <summary>Burns one of the fuel stack, if it's there and is fuel. Says whether fire was caught.</summary>
        private bool Light(ItemCatalog items, Inventory contents, ref bool changed)
        {
            // A fuel slot past the end of the inventory means there is nothing to light.
            if (!Type.BurnsFuel || contents.SlotCount <= Type.FuelSlot)
            {
                return false;
            }
            ItemStack stack = contents.GetSlot(Type.FuelSlot);
            // An item the type doesn't take, or one with no fuel ticks, gives 0, and nothing is
            // taken. Example: an item of 8 fuel ticks with a factor of 2 burns 16.
            int ticks = !stack.IsEmpty && Type.TakesFuel(items, stack.Item)
                ? items.FuelTicksOf(stack.Item) * Type.FuelTicksFactor
                : 0;
            if (ticks <= 0)
            {
                return false;
            }
            contents.RemoveFromSlot(Type.FuelSlot, 1);
            // BurnTicks keeps the full length after BurnTicksLeft has run down.
            BurnTicksLeft = BurnTicks = ticks;
            changed = true;
            return true;
        }
    }

    /// <summary>
    /// Everything a machine has done towards the recipe it's on, apart from what the recipe itself says:
    /// enough to put it back where it was after a save.
    /// </summary>
    public readonly struct MachineState : IEquatable<MachineState>
    {
        /// <summary>
        /// Kept as what's missing from full speed, so a default state reads as full speed.
        /// </summary>
        private readonly int _speedLost;

        public MachineState(RecipeId recipe, int progressTicks, bool isWorking, int burnTicksLeft, int burnTicks,
            RecipeId chosen = RecipeId.None, int waterLiters = 0, int speedPermille = MachineProcess.FullSpeed)
        {
            Recipe = recipe;
            ProgressTicks = Math.Max(0, progressTicks);
            IsWorking = isWorking;
            BurnTicks = Math.Max(0, burnTicks);
            // Burn left is kept within the burn's length, and every count below 0 becomes 0.
            BurnTicksLeft = Math.Max(0, Math.Min(burnTicksLeft, BurnTicks));
            Chosen = chosen;
            WaterLiters = Math.Max(0, waterLiters);
            // Speed is clamped to 0–2000, so _speedLost runs from 1000 down to −1000 for a machine
            // sped up past full.
            _speedLost = MachineProcess.FullSpeed - Math.Max(0, Math.Min(MachineProcess.MostSpeed, speedPermille));
        }

        /// <summary>How fast it was going, in thousandths of full speed.</summary>
        public int SpeedPermille => MachineProcess.FullSpeed - _speedLost;

        /// <summary>Water in its tank.</summary>
        public int WaterLiters { get; }
        public RecipeId Recipe { get; }
        public int ProgressTicks { get; }
        public bool IsWorking { get; }
        public int BurnTicksLeft { get; }
        public int BurnTicks { get; }

        /// <summary>What somebody told it to keep making; <see cref="RecipeId.None"/> for being left to choose.</summary>
        public RecipeId Chosen { get; }

        public bool Equals(MachineState other) =>
            Recipe == other.Recipe && ProgressTicks == other.ProgressTicks && IsWorking == other.IsWorking &&
            BurnTicksLeft == other.BurnTicksLeft && BurnTicks == other.BurnTicks && Chosen == other.Chosen &&
            WaterLiters == other.WaterLiters && _speedLost == other._speedLost;

        public override bool Equals(object obj) => obj is MachineState other && Equals(other);
        public override int GetHashCode() =>
            HashCode.Combine(Recipe, ProgressTicks, IsWorking, BurnTicksLeft, BurnTicks, Chosen, WaterLiters, _speedLost);

        /// <summary>
        /// Speed is printed only when below full.
        /// </summary>
        public override string ToString() =>
            $"{Recipe} {ProgressTicks} ticks{(IsWorking ? " working" : "")}, fire {BurnTicksLeft}/{BurnTicks}" +
            $"{(Chosen != RecipeId.None ? $", chosen {Chosen}" : "")}" +
            $"{(WaterLiters > 0 ? $", water {WaterLiters} l" : "")}" +
            $"{(_speedLost > 0 ? $", speed {SpeedPermille}/{MachineProcess.FullSpeed}" : "")}";
    }
}
