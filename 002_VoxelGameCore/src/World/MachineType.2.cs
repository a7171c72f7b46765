using System.Collections.Generic;
using VoxelGame.Core.Items;

namespace VoxelGame.Core.World;

///
/// <summary>
/// The fixed nature of a machine block: which maker's recipes it carries out, how many input and output slots it
/// has, whether it burns fuel, what power it takes or gives and whether it has a tank. It is a property of the
/// block — two furnaces are the same — where everything that changes while it runs lives elsewhere.
/// </summary>
///
/// <remarks>
/// <para>
/// What a save holds for a machine is what is in its slots. A save from before a machine had all of its output
/// slots keeps the ones it had, and the newer output slots begin empty; a save from when it still had a fuel slot
/// moves that fuel into an empty output slot, or hands it back — see <see cref="ArrangeSaved"/>.
/// </para>
/// <para>
/// A construction site is one of these too: its maker is <see cref="MakerId.ConstructionSite"/>, and it has
/// <see cref="SiteSlots"/> input slots, no outputs, no fuel and no power.
/// </para>
/// </remarks>
///
public sealed class MachineType
{
    /// <summary>The largest number of input and of output slots a machine can have.</summary>
    public const int MaxSlotsPerSide = 4;

    /// <summary>The input slots of a construction site — each a delivery of one material.</summary>
    public const int SiteSlots = 8;

    /// <summary>
    /// How many output slots a machine had when it was saved, for a count below <see cref="Outputs"/> — or
    /// <see cref="Outputs"/> itself for one that saved every slot.
    /// </summary>
    private readonly int _outputsInOlderSaves;

    /// <summary>
    /// The nature of a machine that makes things — <paramref name="inputs"/> input slots, <paramref name="outputs"/>
    /// output slots — maybe with a tank.
    /// </summary>
    ///
    /// <param name="maker">The maker whose recipes it carries out.</param>
    /// <param name="inputs">How many input slots it has, <see cref="MaxSlotsPerSide"/> at most.</param>
    /// <param name="outputs">How many output slots it has, <see cref="MaxSlotsPerSide"/> at most.</param>
    /// <param name="tankLiters">What its tank holds, zero for a building that has none.</param>
    /// <param name="burnsFuel">A machine with a fire has a fuel slot, and only it can take fuel.</param>
    /// <param name="outputsInOlderSaves">For a building that grew output slots: how many it had when it was saved (zero for every slot).</param>
    /// <param name="power">What drives the machine, if it runs on power.</param>
    /// <param name="powerWatts">What it draws — zero for a machine without power.</param>
    /// <param name="powerUse">
    /// Whether the machine is driven by its power (<see cref="PowerUse.Drives"/>), speeds up by it
    /// (<see cref="PowerUse.Speeds"/>), or takes liquid by it (<see cref="PowerUse.Pumps"/>).
    /// </param>
    /// <param name="fuels">
    /// For a building with a fire: the kinds of fuel it takes, or null for any fuel with a burn time.
    /// </param>
    public static MachineType Making(MakerId maker, int inputs, int outputs, int tankLiters = 0, bool burnsFuel = true, int outputsInOlderSaves = 0,
        PowerKind power = PowerKind.None, int powerWatts = 0, PowerUse powerUse = PowerUse.Drives, IReadOnlyList<ItemId>? fuels = null)
    {
        // Supplies and Lifts are refused here, so a power source or a pipe pump can only come from
        // PowerSource or PipePump, which fix its maker, slots and fire.
        if (powerUse is not (PowerUse.Drives or PowerUse.Speeds or PowerUse.Pumps))
        {
            throw new System.ArgumentException("A machine that makes things drives, speeds up or pumps by its power.", nameof(powerUse));
        }
        return new MachineType(maker, inputs, outputs, tankLiters, burnsFuel, outputsInOlderSaves, power, powerWatts, powerUse, fuels, 1, isSite: false);
    }

    /// <summary>A machine that makes nothing, and gives power: fuel, a tank, and what it supplies.</summary>
    public static MachineType PowerSource(PowerKind power, int powerWatts, int tankLiters,
        IReadOnlyList<ItemId>? fuels = null, int fuelTicksFactor = 1) =>
        new(MakerId.None, 0, 0, tankLiters, burnsFuel: true, outputsInOlderSaves: 0, power, powerWatts,
            PowerUse.Supplies, fuels, fuelTicksFactor, isSite: false);

    /// <summary>A machine that makes nothing and holds nothing: a pipe pump.</summary>
    public static MachineType PipePump(PowerKind power, int powerWatts) =>
        new(MakerId.None, 0, 0, 0, burnsFuel: false, outputsInOlderSaves: 0, power, powerWatts, PowerUse.Lifts, null, 1, isSite: false);

    /// <summary>A construction site — its <see cref="SiteSlots"/> input slots, and everything else none.</summary>
    public static MachineType Site() =>
        new(MakerId.ConstructionSite, SiteSlots, 0, 0, burnsFuel: false, outputsInOlderSaves: 0, PowerKind.None, 0,
            PowerUse.Drives, null, 1, isSite: true);

    /// <summary>
    /// PowerUse and Power are assigned before the checks that follow, because IsSupplier and
    /// IsPipePump read both of them. Moving those assignments below the checks would make each
    /// check see PowerKind.None and skip.
    /// </summary>
    private MachineType(MakerId maker, int inputs, int outputs, int tankLiters, bool burnsFuel, int outputsInOlderSaves, PowerKind power, int powerWatts, PowerUse powerUse, IReadOnlyList<ItemId>? fuels, int fuelTicksFactor, bool isSite)
    {
        IsSite = isSite;
        if (powerUse == PowerUse.Pumps && tankLiters == 0)
        {
            throw new System.ArgumentException("A machine that pumps has a tank.", nameof(powerUse));
        }
        PowerUse = powerUse;
        // Power and watts go together: PowerKind.None needs zero watts, any other kind needs a
        // positive draw.
        if ((power == PowerKind.None) != (powerWatts == 0) || powerWatts < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(powerWatts), "A machine that takes power draws some, and only one that takes it.");
        }
        Power = power;
        PowerWatts = powerWatts;
        if (fuelTicksFactor < 1)
        {
            throw new System.ArgumentOutOfRangeException(nameof(fuelTicksFactor));
        }
        if (fuels != null && !burnsFuel)
        {
            throw new System.ArgumentException("Only a machine that burns fuel names its fuels.", nameof(fuels));
        }
        Fuels = fuels;
        FuelTicksFactor = fuelTicksFactor;
        // These checks only fire when Power is not None, since IsSupplier and IsPipePump are false
        // without power.
        if (IsSupplier && ((ushort)maker != 0 || inputs != 0 || outputs != 0 || !burnsFuel || tankLiters == 0))
        {
            throw new System.ArgumentException("A machine that gives power makes nothing: no maker, inputs or outputs, a fire and a tank.", nameof(powerUse));
        }
        if (IsPipePump && ((ushort)maker != 0 || inputs != 0 || outputs != 0 || burnsFuel || tankLiters != 0))
        {
            throw new System.ArgumentException("A pump holds nothing: no maker, inputs, outputs, fire or tank.", nameof(powerUse));
        }
        if (isSite && (maker != MakerId.ConstructionSite || inputs != SiteSlots || outputs != 0 || burnsFuel
            || tankLiters != 0 || power != PowerKind.None))
        {
            throw new System.ArgumentException("A construction site holds only its deliveries.", nameof(isSite));
        }
        // An ordinary making machine needs a real maker other than Hand, and one to
        // MaxSlotsPerSide slots on each side.
        if (!IsSupplier && !IsPipePump && !isSite)
        {
            if ((ushort)maker == 0 || maker == MakerId.Hand)
            {
                throw new System.ArgumentException("A machine makes the recipes of a machine's maker.", nameof(maker));
            }
            if (inputs is < 1 or > MaxSlotsPerSide)
            {
                throw new System.ArgumentOutOfRangeException(nameof(inputs));
            }
            if (outputs is < 1 or > MaxSlotsPerSide)
            {
                throw new System.ArgumentOutOfRangeException(nameof(outputs));
            }
        }
        if (tankLiters < 0)
        {
            throw new System.ArgumentOutOfRangeException(nameof(tankLiters));
        }
        // Zero means the machine saved every output slot. A count above Outputs would make
        // ArrangeSaved write past the output slots.
        if (outputsInOlderSaves < 0 || outputsInOlderSaves > outputs)
        {
            throw new System.ArgumentOutOfRangeException(nameof(outputsInOlderSaves));
        }

        // For example, with 3 outputs, a zero stores 3, and a 1 stores 1, so older saves carry one
        // output slot.
        _outputsInOlderSaves = outputsInOlderSaves == 0 ? outputs : outputsInOlderSaves;
        Maker = maker;
        Inputs = inputs;
        Outputs = outputs;
        TankLiters = tankLiters;
        BurnsFuel = burnsFuel;
    }

    /// <summary>
    /// What power the machine works with — what drives it, or what it gives as a supply.
    /// <see cref="PowerKind.None"/> for a machine that needs none.
    /// </summary>
    public PowerKind Power { get; }

    /// <summary>The power it works with, in watts — zero for a machine without power.</summary>
    public int PowerWatts { get; }

    /// <summary>
    /// How the machine uses its power — driven by it, speeding up by it, taking liquid by it
    /// (<see cref="PowerUse.Pumps"/>), lifting liquid as a pipe pump, or giving it out as a supply.
    /// </summary>
    public PowerUse PowerUse { get; }

    /// <summary>Whether the machine takes liquid by its power (<see cref="PowerUse.Pumps"/>) into its <see cref="TankLiters"/> tank.</summary>
    public bool PumpsOnPower => Power != PowerKind.None && PowerUse == PowerUse.Pumps;

    /// <summary>Whether the machine gives out power, rather than draws it (<see cref="PowerUse.Supplies"/>).</summary>
    public bool IsSupplier => Power != PowerKind.None && PowerUse == PowerUse.Supplies;

    /// <summary>Whether the machine is a pipe pump (<see cref="PowerUse.Lifts"/>).</summary>
    public bool IsPipePump => Power != PowerKind.None && PowerUse == PowerUse.Lifts;

    /// <summary>Whether the machine is a construction site (<see cref="MakerId.ConstructionSite"/>) — whose slots are the deliveries it waits for.</summary>
    public bool IsSite { get; }

    /// <summary>
    /// For a machine with a fire: the kinds of fuel it takes — all of them with a burn time when null.
    /// </summary>
    public IReadOnlyList<ItemId>? Fuels { get; }

    /// <summary>The factor its fuels' burn time is reckoned with in it — one for an ordinary building.</summary>
    public int FuelTicksFactor { get; }

    /// <summary>Whether the machine may take <paramref name="item"/> as its fire's fuel.</summary>
    public bool TakesFuel(ItemCatalog? items, ItemId item)
    {
        // A fuel must have a positive burn time in the catalogue even when Fuels lists it. With no
        // catalogue, nothing counts as fuel.
        if (!BurnsFuel || items is null || items.FuelTicksOf(item) <= 0)
        {
            return false;
        }
        // A null list admits any item with a burn time.
        if (Fuels is null)
        {
            return true;
        }
        for (int index = 0; index < Fuels.Count; index++)
        {
            if (Fuels[index] == item)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Whether the machine has a fire — and a fuel slot, which only it can take fuel into.</summary>
    public bool BurnsFuel { get; }

    /// <summary>The maker whose recipes the machine carries out.</summary>
    public MakerId Maker { get; }

    /// <summary>How many input slots it has.</summary>
    public int Inputs { get; }

    /// <summary>How many output slots it has.</summary>
    public int Outputs { get; }

    /// <summary>What its tank holds, and zero for a building that has none.</summary>
    public int TankLiters { get; }

    /// <summary>Whether the building has a tank for a liquid — <see cref="TankLiters"/> is what it holds.</summary>
    public bool HasTank => TankLiters > 0;

    /// <summary>How many slots it has in all: its inputs, its outputs, and its fuel.</summary>
    public int SlotCount => Inputs + Outputs + (BurnsFuel ? 1 : 0);

    /// <summary>
    /// The index of its fuel slot — behind its inputs and its outputs — or -1 for a machine without a fire.
    /// </summary>
    public int FuelSlot => !BurnsFuel ? -1 : Inputs + Outputs;

    /// <summary>The index of its <paramref name="index"/>th input slot.</summary>
    public int InputSlot(int index) => index;

    /// <summary>The index of its <paramref name="index"/>th output slot.</summary>
    public int OutputSlot(int index) => Inputs + index;

    /// <summary>Whether the slot at <paramref name="slot"/> is one of its outputs — not handed to its maker, but taken from it.</summary>
    public bool IsOutput(int slot) => slot >= Inputs && slot < Inputs + Outputs;

    /// <summary>Whether the slot at <paramref name="slot"/> is its fuel slot.</summary>
    public bool IsFuel(int slot) => BurnsFuel && slot == FuelSlot;

    /// <summary>
    /// Where to put <paramref name="item"/> when it could go into the machine — the first input slot already
    /// holding it, else the first empty input slot if one of its recipes takes the item, else the fuel slot if the
    /// item burns in it — and otherwise the first empty input slot, or 0 if there is none. A construction site puts
    /// it in the first slot holding it, else the first empty slot, else slot 0.
    /// </summary>
    /// <remarks>
    /// Without <paramref name="recipes"/> nothing counts as an input; without <paramref name="items"/> nothing
    /// counts as fuel.
    /// </remarks>
    public int SlotFor(RecipeCatalog? recipes, ItemCatalog? items, Inventory contents, ItemId item)
    {
        if (contents is null)
        {
            throw new System.ArgumentNullException(nameof(contents));
        }
        // A construction site scans every slot of contents, not just Inputs. When all slots are
        // full and none holds the item, it falls back to slot 0.
        if (IsSite)
        {
            int partsWithIt = -1;
            for (int index = 0; index < contents.SlotCount; index++)
            {
                ItemStack slot = contents.GetSlot(index);
                if (!slot.IsEmpty && slot.Item == item)
                {
                    return index;
                }
                if (slot.IsEmpty && partsWithIt < 0)
                {
                    partsWithIt = index;
                }
            }
            return partsWithIt < 0 ? 0 : partsWithIt;
        }
        // Only the first Inputs slots are scanned. A stack of the same item wins even if no recipe
        // takes the item.
        int firstEmpty = -1;
        for (int index = 0; index < Inputs && index < contents.SlotCount; index++)
        {
            ItemStack slot = contents.GetSlot(index);
            if (!slot.IsEmpty && slot.Item == item)
            {
                return index;
            }
            if (slot.IsEmpty && firstEmpty < 0)
            {
                firstEmpty = index;
            }
        }
        // Takes throws on null, so a missing catalogue is treated as "not an input" here.
        bool takesInput = recipes is not null && Takes(recipes, item);
        bool takesFuel = TakesFuel(items, item);
        // An empty input slot is preferred only for a recipe ingredient; fuel goes next. An item
        // that is neither still lands in the first empty input, or 0. FuelSlot's -1 is never
        // returned, since TakesFuel is false without a fire.
        if (takesInput && firstEmpty >= 0)
        {
            return firstEmpty;
        }
        if (takesFuel)
        {
            return FuelSlot;
        }
        return firstEmpty < 0 ? 0 : firstEmpty;
    }

    /// <summary>
    /// Fits the stacks a machine was saved with into its current slots: a save from when the machine still had a
    /// fuel slot — the last of how many it had then — or from before it had all of its output slots. Whatever no
    /// longer has a slot of its own is handed back as <paramref name="leftover"/>, for the player's inventory.
    /// </summary>
    public IReadOnlyList<ItemStack> ArrangeSaved(IReadOnlyList<ItemStack> saved, out ItemStack leftover)
    {
        if (saved is null)
        {
            throw new System.ArgumentNullException(nameof(saved));
        }
        leftover = ItemStack.Empty;
        // Exactly one stack more than SlotCount, on a machine without a fire, is read as an old
        // save whose last slot was fuel.
        if (!BurnsFuel && saved.Count == SlotCount + 1)
        {
            return WithoutFuelSlot(saved, out leftover);
        }
        // A save as long as the layout, or longer, is returned unchanged.
        if (saved.Count >= SlotCount)
        {
            return saved;
        }
        // For example, take 2 inputs, 3 outputs, a fire and 1 older output. SlotCount is 6, and a
        // 4-stack save gives olderInputs = 4 - 1 - 1 = 2. Saved stacks 0 and 1 fill the inputs,
        // stack 2 fills output slot 2, and stack 3 goes to fuel slot 5. Slots 3 and 4 start empty.
        int olderOutputs = _outputsInOlderSaves;
        int olderInputs = saved.Count - olderOutputs - (BurnsFuel ? 1 : 0);
        // A count that fits no older layout is handed back unchanged, shorter than SlotCount.
        if (olderInputs < 1 || olderInputs > Inputs)
        {
            return saved;
        }
        // Every slot starts Empty, so output slots the old save lacked stay empty.
        ItemStack[] arranged = new ItemStack[SlotCount];
        for (int index = 0; index < arranged.Length; index++)
        {
            arranged[index] = ItemStack.Empty;
        }
        for (int index = 0; index < olderInputs; index++)
        {
            arranged[InputSlot(index)] = saved[index];
        }
        for (int index = 0; index < olderOutputs; index++)
        {
            arranged[OutputSlot(index)] = saved[olderInputs + index];
        }
        if (BurnsFuel)
        {
            arranged[FuelSlot] = saved[olderInputs + olderOutputs];
        }
        return arranged;
    }

    /// <summary>
    /// A save from when the machine still had a fuel slot behind its inputs and outputs: that fuel goes into an
    /// empty output slot, or is left over.
    /// </summary>
    private IReadOnlyList<ItemStack> WithoutFuelSlot(IReadOnlyList<ItemStack> saved, out ItemStack leftover)
    {
        // The first SlotCount stacks keep their places. For example, with 1 input, 2 outputs and
        // no fire, a 4-stack save keeps stacks 0 to 2, and stack 3 is the old fuel.
        ItemStack[] arranged = new ItemStack[SlotCount];
        for (int index = 0; index < arranged.Length; index++)
        {
            arranged[index] = saved[index];
        }
        leftover = saved[SlotCount];
        // The old fuel goes into the first empty output slot. If every output is taken, it stays
        // in leftover.
        for (int index = 0; index < Outputs && !leftover.IsEmpty; index++)
        {
            if (arranged[OutputSlot(index)].IsEmpty)
            {
                arranged[OutputSlot(index)] = leftover;
                leftover = ItemStack.Empty;
            }
        }
        return arranged;
    }

    /// <summary>
    /// Whether the machine's maker has a recipe taking <paramref name="item"/> as one of its inputs.
    /// </summary>
    public bool Takes(RecipeCatalog recipes, ItemId item)
    {
        if (recipes is null)
        {
            throw new System.ArgumentNullException(nameof(recipes));
        }
        // A machine with no maker has no recipes, so it takes nothing.
        if ((ushort)Maker == 0)
        {
            return false;
        }
        foreach (Recipe recipe in recipes.Recipes)
        {
            if (!recipe.IsMadeBy(Maker))
            {
                continue;
            }
            foreach (ItemStack ingredient in recipe.Inputs)
            {
                if (ItemGroups.Matches(ingredient.Item, item))
                {
                    return true;
                }
            }
        }
        return false;
    }
}
