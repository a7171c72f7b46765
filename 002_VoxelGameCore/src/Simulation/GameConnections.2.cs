using VoxelGame.Core.Physics;
using VoxelGame.Core.Protocol;

namespace VoxelGame.Core.Simulation {
	public static class GameConnections {
		// The abilities of the local player's mode, or the default when not connected.
		public static ModeAbilities LocalAbilities(this IGameConnection connection) {
			// Without a live connection the default abilities apply, whatever mode the connection
			// holds.
			if (connection == null || !connection.IsConnected) {
				return default(ModeAbilities);
			}
			return GameModes.AbilitiesOf(connection.LocalPlayerMode);
		}


		// The defaults stand in while the connection has none.
		public static GameContent ContentOrDefault(this IGameConnection connection) {
			// Each setting falls back on its own, so the content can be the default while the
			// rules come from the connection.
			return connection == null || connection.Content == null ? GameContent.Default : connection.Content;
		}

		public static GameRules RulesOrDefault(this IGameConnection connection) {
			return connection == null || connection.Rules == null ? GameRules.Default : connection.Rules;
		}

		public static PlayerMovementSettings MovementOrDefault(this IGameConnection connection) {
			return connection == null || connection.Movement == null
				? PlayerMovementSettings.Default
				: connection.Movement;
		}
	}
}
