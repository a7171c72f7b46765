using System;
using VoxelGame.Core.Items;
using VoxelGame.Core.World;

namespace VoxelGame.Core.Simulation
{
    /// <summary>
    /// How a player plays: what the world lets them do.
    /// </summary>
    public enum GameMode : byte
    {
        /// <summary>
        /// The default: blocks drop, mining and crafting take time, tools
        /// wear, and players take damage.
        /// </summary>
        Survival = 0,

        /// <summary>
        /// The creative-style mode: anything can be taken, blocks break at once
        /// and never drop, crafting is instant, players fly, and tools do not
        /// wear.
        /// </summary>
        Sandbox = 1
    }

    /// <summary>
    /// What a mode <em>means</em>, one decision at a time — callers ask these
    /// questions instead of testing the mode themselves, so a third mode is
    /// answered in one place.
    /// </summary>
    public readonly struct ModeAbilities
    {
        /// <summary>
        /// barrelsStayFull is optional, so the survival set can leave it out and get false.
        /// </summary>
        public ModeAbilities(bool mayTakeAnyItem, bool minedBlocksDrop, bool instantBreak, bool mayFly, bool breaksAnyBlock, bool takesDamage, bool instantCraft, bool toolsWear, bool barrelsStayFull = false)
        {
            BarrelsStayFull = barrelsStayFull;
            MayTakeAnyItem = mayTakeAnyItem;
            MinedBlocksDrop = minedBlocksDrop;
            InstantBreak = instantBreak;
            MayFly = mayFly;
            BreaksAnyBlock = breaksAnyBlock;
            TakesDamage = takesDamage;
            InstantCraft = instantCraft;
            ToolsWear = toolsWear;
        }

        public bool ToolsWear { get; }
        public bool BarrelsStayFull { get; }

        public bool InstantCraft { get; }

        public bool MayTakeAnyItem { get; }

        public bool MinedBlocksDrop { get; }
        public bool InstantBreak { get; }
        public bool MayFly { get; }

        public bool BreaksAnyBlock { get; }

        public bool TakesDamage { get; }
    }

    public static class GameModes
    {
        /// <summary>
        /// Only the two declared values count; any other byte cast to GameMode is false.
        /// </summary>
        public static bool IsDefined(GameMode mode) => (byte)mode == 0 || mode == GameMode.Sandbox;

        /// <summary>
        /// Anything but Sandbox, including an undefined value, gets the survival abilities.
        /// </summary>
        public static ModeAbilities AbilitiesOf(GameMode mode) => mode == GameMode.Sandbox
            ? new ModeAbilities(mayTakeAnyItem: true, minedBlocksDrop: false, instantBreak: true, mayFly: true, breaksAnyBlock: true, takesDamage: false, instantCraft: true, toolsWear: false, barrelsStayFull: true)
            : new ModeAbilities(mayTakeAnyItem: false, minedBlocksDrop: true, instantBreak: false, mayFly: false, breaksAnyBlock: false, takesDamage: true, instantCraft: false, toolsWear: true);

        /// <summary>
        /// Any value other than Sandbox is named "survival".
        /// </summary>
        public static string Name(GameMode mode) => mode == GameMode.Sandbox ? "sandbox" : "survival";

        public static bool TryParse(string text, out GameMode mode)
        {
            // Null counts as empty. Surrounding spaces and case are ignored, so " SANDBOX "
            // parses. On failure mode is Survival.
            string value = (text ?? string.Empty).Trim();
            foreach (var candidate in new[] { GameMode.Survival, GameMode.Sandbox })
            {
                if (string.Equals(value, Name(candidate), StringComparison.OrdinalIgnoreCase))
                {
                    mode = candidate;
                    return true;
                }
            }

            mode = GameMode.Survival;
            return false;
        }
    }
}
