namespace VoxelGame.Core.Simulation
{
    /// <summary>Reads off an <see cref="IGameConnection"/>, with fallbacks when it is missing.</summary>
    public static class GameConnections
    {
        /// <summary>The local player's rights from her game mode; none when not connected.</summary>
        public static ModeAbilities LocalAbilities(this IGameConnection connection) => connection == null || !connection.IsConnected ? default : GameModes.AbilitiesOf(connection.LocalPlayerMode);

        /// <summary>
        /// These fall back only on a null connection or null property, not on a disconnected one,
        /// unlike the abilities.
        /// </summary>
        public static GameContent ContentOrDefault(this IGameConnection connection) => connection?.Content ?? GameContent.Default;

        public static GameRules RulesOrDefault(this IGameConnection connection) => connection?.Rules ?? GameRules.Default;

        public static VoxelGame.Core.Physics.PlayerMovementSettings MovementOrDefault(this IGameConnection connection) => connection?.Movement ?? VoxelGame.Core.Physics.PlayerMovementSettings.Default;
    }
}
