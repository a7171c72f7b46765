using System;
using System.Collections.Generic;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.World;

/// <summary>
/// What a machine is allowed to hold and to make: its maker's recipes, the fuel it burns if it burns any,
/// its tank, and the power it takes or gives. A machine's slots are its inputs, then its outputs, then,
/// only if it burns fuel, its fuel slot, in that order.
/// </summary>
public sealed class MachineType
{
    /// <summary>
    /// Bounds a making machine's inputs and its outputs alike, one to four each, so its slot count
    /// is at most 4 + 4 + 1 = 9.
    /// </summary>
    public const int MaxSlotsPerSide = 4;

    /// <summary>
    /// A construction site has exactly this many input slots, no outputs and no fuel slot, so its
    /// slot count is 8.
    /// </summary>
    public const int SiteSlots = 8;

    /// <summary>A machine that makes things by its maker's recipes, and drives, speeds up or pumps by its power.</summary>
    public static MachineType Making(MakerId maker, int inputs, int outputs, int tankLiters = 0,
        bool burnsFuel = true, PowerKind power = PowerKind.None, int powerWatts = 0,
        PowerUse powerUse = PowerUse.Drives, IReadOnlyList<ItemId>? fuels = null, BuildShape? shape = null)
    {
        // Supplies, Lifts and Sends have their own factories, and the constructor would reject a
        // maker with any of them anyway.
        if (powerUse != PowerUse.Drives && powerUse != PowerUse.Speeds && powerUse != PowerUse.Pumps)
            throw new ArgumentException("A machine that makes things drives, speeds up or pumps by its power.", nameof(powerUse));
        // Shape has a private setter, so it can only be given at creation, through an initializer
        // like this one.
        return new MachineType(maker, inputs, outputs, tankLiters, burnsFuel, power, powerWatts, powerUse, fuels) { Shape = shape };
    }

    /// <summary>The build it stands as, if any.</summary>
    public BuildShape? Shape { get; private set; }

    /// <summary>A machine that gives power: it burns fuel, has a tank and makes nothing.</summary>
    public static MachineType PowerSource(PowerKind power, int powerWatts, int tankLiters,
        IReadOnlyList<ItemId>? fuels = null, int fuelTicksFactor = 1, BuildShape? shape = null)
        => new MachineType(MakerId.None, 0, 0, tankLiters, true, power, powerWatts, PowerUse.Supplies, fuels, fuelTicksFactor) { Shape = shape };

    /// <summary>A pump that pushes the liquid along a pipe.</summary>
    public static MachineType PipePump(PowerKind power, int powerWatts, BuildShape? shape = null)
        => new MachineType(MakerId.None, 0, 0, 0, false, power, powerWatts, PowerUse.Lifts) { Shape = shape };

    /// <summary>A dispatch station.</summary>
    public static MachineType Dispatch(PowerKind power, int powerWatts, BuildShape? shape = null)
        => new MachineType(MakerId.None, 0, 0, 0, false, power, powerWatts, PowerUse.Sends) { Shape = shape };

    /// <summary>A construction site, holding only its deliveries.</summary>
    public static MachineType Site()
        => new MachineType(MakerId.ConstructionSite, SiteSlots, 0, 0, false, PowerKind.None, 0, PowerUse.Drives, null, 1, true);

    /// <summary>
    /// Every rule is checked here; each factory passes the fixed values its kind needs, and the
    /// kind is read from power and power use together.
    /// </summary>
    private MachineType(MakerId maker, int inputs, int outputs, int tankLiters = 0,
        bool burnsFuel = true, PowerKind power = PowerKind.None, int powerWatts = 0,
        PowerUse powerUse = PowerUse.Drives,
        IReadOnlyList<ItemId>? fuels = null, int fuelTicksFactor = 1, bool isSite = false)
    {
        IsSite = isSite;
        // Checked even when power is None, when PumpsOnPower is false.
        if (powerUse == PowerUse.Pumps && tankLiters == 0)
            throw new ArgumentException("A machine that pumps has a tank.", nameof(powerUse));
        PowerUse = powerUse;
        // A power kind and a wattage come together or not at all: Mechanical with 0 watts throws,
        // and so does None with 5 watts.
        if ((power == PowerKind.None) != (powerWatts == 0) || powerWatts < 0)
            throw new ArgumentOutOfRangeException(nameof(powerWatts), "A machine that takes power draws some, and only one that takes it.");
        Power = power;
        PowerWatts = powerWatts;
        if (fuelTicksFactor < 1)
            throw new ArgumentOutOfRangeException(nameof(fuelTicksFactor));
        // Only a machine that burns fuel may name its fuels.
        if (fuels != null && !burnsFuel)
            throw new ArgumentException("Only a machine that burns fuel names its fuels.", nameof(fuels));
        Fuels = fuels;
        FuelTicksFactor = fuelTicksFactor;
        // IsSupplier, IsPipePump and IsDispatch read Power and PowerUse, so those must be assigned
        // above before this branch runs.
        if (IsSupplier)
        {
            // What makes power makes nothing: it draws no resources and makes no products, whatever it burns.
            if (maker != MakerId.None || inputs != 0 || outputs != 0 || !burnsFuel || tankLiters == 0)
                throw new ArgumentException("A machine that gives power makes nothing: no maker, inputs or outputs, a fire and a tank.", nameof(powerUse));
        }
        else if (IsPipePump || IsDispatch)
        {
            // A pump and a dispatch station hold nothing and burn nothing: they move things, that's all.
            if (maker != MakerId.None || inputs != 0 || outputs != 0 || burnsFuel || tankLiters != 0)
                throw new ArgumentException("A pump or a dispatch station holds nothing: no maker, inputs, outputs, fire or tank.", nameof(powerUse));
        }
        // A construction site has eight slots and no fire, tank or power.
        else if (isSite)
        {
            // Site passes PowerUse.Drives with no power, so it never falls into the branches
            // above.
            if (maker != MakerId.ConstructionSite || inputs != SiteSlots || outputs != 0 || burnsFuel || tankLiters != 0 || power != PowerKind.None)
                throw new ArgumentException("A construction site holds only its deliveries.", nameof(isSite));
        }
        else
        {
            // Hand is a maker of recipes but not of any machine.
            if (maker == MakerId.None || maker == MakerId.Hand)
                throw new ArgumentException("A machine makes the recipes of a machine's maker.", nameof(maker));
            if (inputs < 1 || inputs > MaxSlotsPerSide) throw new ArgumentOutOfRangeException(nameof(inputs));
            if (outputs < 1 || outputs > MaxSlotsPerSide) throw new ArgumentOutOfRangeException(nameof(outputs));
        }
        // Checked for every kind after the branches; a supplier with negative liters passes its
        // own nonzero check and is caught here.
        if (tankLiters < 0) throw new ArgumentOutOfRangeException(nameof(tankLiters));
        // Slots run inputs, then outputs, then fuel; for example, 2 inputs, 1 output and a fire
        // give inputs 0–1, output 2, fuel 3, and a slot count of 4.
        Maker = maker;
        Inputs = inputs;
        Outputs = outputs;
        TankLiters = tankLiters;
        BurnsFuel = burnsFuel;
    }

    public PowerKind Power { get; }
    public int PowerWatts { get; }
    public PowerUse PowerUse { get; }

    /// <summary>Whether it pumps by the power it takes.</summary>
    public bool PumpsOnPower => Power != PowerKind.None && PowerUse == PowerUse.Pumps;

    /// <summary>Whether it makes power rather than takes it.</summary>
    public bool IsSupplier => Power != PowerKind.None && PowerUse == PowerUse.Supplies;

    /// <summary>Whether it pushes the liquid along a pipe.</summary>
    public bool IsPipePump => Power != PowerKind.None && PowerUse == PowerUse.Lifts;

    /// <summary>Whether it sends what you send to where you target.</summary>
    public bool IsDispatch => Power != PowerKind.None && PowerUse == PowerUse.Sends;
    public bool IsSite { get; }

    /// <summary>Only these fuels may be burnt — null is any of them.</summary>
    public IReadOnlyList<ItemId>? Fuels { get; }

    /// <summary>
    /// How many times longer a fuel lasts in this machine than the item's own burn time. At least one;
    /// the default is one.
    /// </summary>
    public int FuelTicksFactor { get; }

    /// <summary>Whether this machine may take that item as its fuel.</summary>
    public bool TakesFuel(ItemCatalog? items, ItemId item)
    {
        // An item is fuel only if the catalog gives it a positive burn time; with no catalog,
        // nothing is. A null Fuels list then lets any such item in.
        if (!BurnsFuel || items == null || items.FuelTicksOf(item) <= 0) return false;
        if (Fuels == null) return true;
        for (var i = 0; i < Fuels.Count; i++) if (Fuels[i] == item) return true;
        return false;
    }

    /// <summary>Coal, charcoal and coke.</summary>
    public static readonly IReadOnlyList<ItemId> StrongFuels =
        Array.AsReadOnly([ItemId.Coal, ItemId.Charcoal, ItemId.Coke]);

    /// <summary>Coal and coke.</summary>
    public static readonly IReadOnlyList<ItemId> CoalFuels =
        Array.AsReadOnly([ItemId.Coal, ItemId.Coke]);

    /// <summary>Whether it burns fuel.</summary>
    public bool BurnsFuel { get; }

    /// <summary>What it makes — the recipes it can be asked to run. None makes nothing.</summary>
    public MakerId Maker { get; }

    /// <summary>How many input slots it has.</summary>
    public int Inputs { get; }

    /// <summary>How many output slots it has.</summary>
    public int Outputs { get; }

    /// <summary>How many liters it holds — 0 for a machine that holds none of a liquid.</summary>
    public int TankLiters { get; }

    /// <summary>Whether it holds a liquid at all.</summary>
    public bool HasTank => TankLiters > 0;

    /// <summary>How many slots it has in all — a construction site's are its deliveries.</summary>
    public int SlotCount => Inputs + Outputs + (BurnsFuel ? 1 : 0);

    /// <summary>Which slot holds its fuel — -1 for one that burns none.</summary>
    public int FuelSlot => BurnsFuel ? Inputs + Outputs : -1;

    /// <summary>The slot an input is in, front to back.</summary>
    public int InputSlot(int index) => index;

    /// <summary>The slot an output is in, front to back.</summary>
    public int OutputSlot(int index) => Inputs + index;

    /// <summary>Whether the slot is an output slot — nothing may be put into it.</summary>
    public bool IsOutput(int slot) => slot >= Inputs && slot < Inputs + Outputs;

    /// <summary>Whether the slot is the fuel slot — which only a fuel may be put in.</summary>
    public bool IsFuel(int slot) => BurnsFuel && slot == FuelSlot;

    /// <summary>
    /// The slot a stack goes into in this machine: an input slot if one of its maker's recipes uses it,
    /// else its fuel slot if it burns it; -1 is neither. Among the input slots, one already holding the
    /// item comes first, then the first empty one. A construction site takes anything, into a slot
    /// holding the item, else the first empty one, else the first slot.
    /// </summary>
    public int SlotFor(RecipeCatalog? recipes, ItemCatalog? items, Inventory contents, ItemId item)
    {
        // Only contents must be given; null recipes or items just rule out inputs or fuel.
        if (contents == null) throw new ArgumentNullException(nameof(contents));
        if (IsSite)
        {
            // A slot already holding the item first, then the first empty one.
            var empty = -1;
            // A site looks through every slot of the inventory, not only its own count of slots.
            for (var i = 0; i < contents.SlotCount; i++)
            {
                var stack = contents.GetSlot(i);
                if (!stack.IsEmpty && stack.Item == item) return i;
                if (stack.IsEmpty && empty < 0) empty = i;
            }
            // When every slot holds some other item, slot 0 is returned even though it is taken.
            return empty < 0 ? 0 : empty;
        }
        // Takes throws on null recipes, so the null check has to come first.
        if (recipes != null && Takes(recipes, item))
        {
            var empty = -1;
            // Bounded by the inventory's own slot count too, so a smaller inventory is not read
            // past its end.
            for (var i = 0; i < Inputs && i < contents.SlotCount; i++)
            {
                var stack = contents.GetSlot(i);
                if (!stack.IsEmpty && stack.Item == item) return i;
                if (stack.IsEmpty && empty < 0) empty = i;
            }
            // With the inputs full, a fuel it burns goes to the fuel slot instead.
            if (empty >= 0 || !TakesFuel(items, item)) return empty < 0 ? InputSlot(0) : empty;
        }
        // Reached when the item is no input, or when the inputs are full and it burns; for
        // example, coal with both inputs full of ore goes to the fuel slot. A full input side and
        // no fuel returns the first input slot above instead.
        if (!TakesFuel(items, item)) return -1;
        return FuelSlot; // only the fuels it burns
    }

    /// <summary>
    /// Whether the item may be put into the slot: an input slot takes only what its recipes use; any other
    /// slot, and any slot of a construction site, is not refused here.
    /// </summary>
    public bool InputTakes(RecipeCatalog? recipes, int slot, ItemId item)
        => IsSite || slot < 0 || slot >= Inputs || (recipes != null && Takes(recipes, item));

    /// <summary>Whether it is an input of any of its recipes.</summary>
    public bool Takes(RecipeCatalog? recipes, ItemId item)
    {
        // Unlike InputTakes, this throws on null recipes.
        if (recipes == null) throw new ArgumentNullException(nameof(recipes));
        // A machine with no maker takes no input at all, whatever the recipes hold.
        if (Maker == MakerId.None) return false;
        foreach (var recipe in recipes.Recipes)
        {
            // Only recipes of this machine's maker count; an ingredient may match the item through
            // its group, not just by equality.
            if (!recipe.IsMadeBy(Maker)) continue;
            foreach (var ingredient in recipe.Inputs)
                if (ItemGroups.Matches(ingredient.Item, item)) return true;
        }
        return false;
    }

}
