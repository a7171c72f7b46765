/*
 * Maker identifiers are stored as a ushort with explicit values, so reordering the members keeps
 * every number. None is 0, the type's default value.
 */
namespace VoxelGame.Core.Items
{
    public enum MakerId : ushort
    {
        None = 0,
        Hand = 1,
        Kiln = 2,
        Crusher = 3,
        Washer = 4,
        ShaftFurnace = 5,
        RefiningFurnace = 6,
        BlastFurnace = 7,
        FineryForge = 8,
        CokeOven = 9,
        DryingRack = 10,
        CementationFurnace = 11,
        MasonryBench = 12,
        Smithy = 13,
        JoinerBench = 14,
        StampMill = 15,
        Sawmill = 16,
        ConstructionSite = 17
    }
}
