using System;
using System.Collections.Generic;
using VoxelGame.Core.World;

namespace VoxelGame.Looks
{
    /// <summary>
    /// Static lookup of which rendering-only part(s) a block gets. Unregistered blocks have none.
    /// </summary>
    public static class MovingPartLooks
    {
        /// <summary>Spin rate while driven (one full turn takes <c>1/ShaftTurnsPerSecond</c> s).</summary>
        public const float ShaftTurnsPerSecond = 0.6f;

        /// <summary>
        /// Indexed by block id cast to int, so only ids 0 to 255 fit; any other id throws
        /// IndexOutOfRangeException in every lookup below.
        /// </summary>
        private static readonly MovingPartLook[] Lookup = new MovingPartLook[256];

        public static IReadOnlyList<MovingPartLook> All { get; } = Array.AsReadOnly(new[]
        {
            new MovingPartLook(BlockId.Shaft,     MovingModel.Shaft,     PartDrive.Network, turnsOnItsAxis: true,  isOpenModel: true, turnsPerSecond: ShaftTurnsPerSecond),
            new MovingPartLook(BlockId.AngleGear, MovingModel.AngleGear, PartDrive.Network, turnsOnItsAxis: false, isOpenModel: true, turnsPerSecond: ShaftTurnsPerSecond),
            new MovingPartLook(BlockId.Tap,       MovingModel.Tap,       PartDrive.Lever,   turnsOnItsAxis: false, isOpenModel: true, turnsPerSecond: ShaftTurnsPerSecond),
        });

        /// <summary>
        /// Static field initializers run before this body, so both Lookup and All already exist
        /// here.
        /// </summary>
        static MovingPartLooks()
        {
            // If two entries name the same block, the later one overwrites the earlier.
            foreach (MovingPartLook look in All)
                Lookup[(int)look.Block] = look;
        }

        /// <summary>Whether a block has rendering-only parts; null look means none.</summary>
        public static bool TryGet(BlockId block, out MovingPartLook look)
        {
            look = Lookup[(int)block];
            return look != null;
        }

        /// <summary>Whether a block has rendering-only parts.</summary>
        public static bool HasMovingParts(BlockId block) => Lookup[(int)block] != null;

        /// <summary>Whether a block's parts use an open model.</summary>
        public static bool IsOpenModel(BlockId block)
        {
            // An unregistered block yields null, which reports false.
            MovingPartLook look = Lookup[(int)block];
            return look != null && look.IsOpenModel;
        }
    }
}
