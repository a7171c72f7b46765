using System;

namespace VoxelGame.Core.Items
{
    /// <summary>
    /// Crafting stations an item can be produced in.  Stored as a flags enum
    /// so a single definition can include multiple valid stations (e.g. an
    /// item that is both hand-craftable and kiln-cookable).
    /// </summary>
    [Flags]
    public enum CraftedBy : ushort
    {
        /// <summary>
        /// Zero sets no bit, so HasFlag(None) is always true; compare with None instead.
        /// </summary>
        None                 = 0,

        // Manual crafting
        Hand                 = 1 << 0,

        // Machines
        Kiln                 = 1 << 1,
        Crusher              = 1 << 2,
        Washer               = 1 << 3,
        ShaftFurnace         = 1 << 4,
        RefiningFurnace      = 1 << 5,
        BlastFurnace         = 1 << 6,
        FineryForge          = 1 << 7,
        CokeOven             = 1 << 8,
        DryingRack           = 1 << 9,
        CementationFurnace   = 1 << 10,
        MasonryBench         = 1 << 11,
        Smithy               = 1 << 12,
        JoinerBench          = 1 << 13,
        StampMill            = 1 << 14,
        /// <summary>
        /// Last free bit of the ushort; another station needs a wider underlying type, since 1
        /// &lt;&lt; 16 does not fit.
        /// </summary>
        Sawmill              = 1 << 15
    }
}
